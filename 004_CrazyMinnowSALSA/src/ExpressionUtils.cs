/*
 * Defines the value types and serializable wrapper that carry expression settings into the
 * controllers' event queues. An ExpressionComponent's settings are snapshotted into a
 * QueueExpressionComponent, and QueueData pairs that snapshot with per-item runtime values:
 * progress, start time, an activation flag and an item id. LipsyncExpression builds an Expression
 * either from a given component list or from one default lipsync component. The two small structs
 * carry an expression/component index pair and a configuration result with its messages.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// A struct that contains the indicies for access to the expression and component.
    /// </summary>
    public struct ExpressionDataIndicies
    {
        public int expression;
        public int component;

        public ExpressionDataIndicies(int expression, int component)
        {
            this.expression = expression;
            this.component = component;
        }
    }

    /// <summary>
    /// Meta-data about the expressions configuration.
    /// </summary>
    public struct ExpressionConfigurationState
    {
        /// <summary>
        /// state is the result flag; msg and detail are stored exactly as passed, with no
        /// validation or defaults.
        /// </summary>
        public bool state;
        public string msg;
        public string detail;

        public ExpressionConfigurationState(bool s, string m, string d)
        {
            state = s;
            msg = m;
            detail = d;
        }
    }

    [System.Serializable]
    public class LipsyncExpression
    {
        /// <summary>
        /// Initialized inline, so each constructor below only fills in fields and never has to
        /// create the Expression itself.
        /// </summary>
        [SerializeField] public Expression expData = new Expression();
        public float trigger;

        /// <summary>
        /// Unlike the second constructor, this one does not touch controllerVars, so that list
        /// keeps whatever Expression initializes it to.
        /// </summary>
        public LipsyncExpression(string name, List<ExpressionComponent> components, float trigger, bool inspFoldout = true)
        {
            expData.name = name;
            expData.inspFoldout = inspFoldout;
            // The caller's list is copied into a new list, so later adds or removals on either
            // list don't affect the other; a null list throws ArgumentNullException.
            expData.components = new List<ExpressionComponent>(components);
            this.trigger = trigger;
        }

        public LipsyncExpression(string name, InspectorControllerHelperData firstNewComponent, float trigger, bool inspFoldout = true)
        {
            expData.name = name;
            this.trigger = trigger;
            expData.inspFoldout = inspFoldout;
            // A new expression starts with exactly one component, and the controllerVars list
            // built below also gets exactly one entry, so both lists begin with the same length.
            expData.components = new List<ExpressionComponent>()
            {
                new ExpressionComponent("component 0", 0.08f, 0f, 0.06f,
                ExpressionComponent.ExpressionType.Lipsync, LerpEasings.EasingType.CubicOut, ExpressionComponent.ExpressionHandler.OneWay)
            };
            // With a template, the first controller entry is built from it by
            // InspectorControllerHelperData's copy constructor; with null, a default entry is used
            // instead, so controllerVars is never left empty here.
            if (firstNewComponent != null)
                expData.controllerVars = new List<InspectorControllerHelperData> { new InspectorControllerHelperData(firstNewComponent) };
            else
                expData.controllerVars = new List<InspectorControllerHelperData> { new InspectorControllerHelperData() };
        }
    }

    /// <summary>
    /// Snapshot of one component's queue-relevant settings, copied field by field; controller is an
    /// interface reference, so every snapshot taken from the same component still points at the
    /// same controller object.
    /// </summary>
    public struct QueueExpressionComponent
    {
        public IExpressionController controller;
        public ExpressionComponent.ControlType controlType;
        public float durationDelay;
        public float durationOn;
        public float durationHold;
        public float durationOff;
        public bool isPersistent;
        public ExpressionComponent.ExpressionType expressionType;
        public LerpEasings.EasingType easing;
        public ExpressionComponent.ExpressionHandler expressionHandler;
        public bool isAnimatorControlled;
        public bool useOffset;
        public string name;

        /// <summary>
        /// Copies all thirteen fields from the component, so reassigning those fields on the
        /// component later does not change this snapshot.
        /// </summary>
        public QueueExpressionComponent(ExpressionComponent expEl)
        {
            controller = expEl.controller;
            controlType = expEl.controlType;
            durationDelay = expEl.durationDelay;
            durationOn = expEl.durationOn;
            durationHold = expEl.durationHold;
            durationOff = expEl.durationOff;
            isPersistent = expEl.isPersistent;
            expressionType = expEl.expressionType;
            easing = expEl.easing;
            expressionHandler = expEl.expressionHandler;
            isAnimatorControlled = expEl.isAnimatorControlled;
            useOffset = expEl.useOffset;
            name = expEl.name;
        }

        /// <summary>
        /// Field-for-field copy; for this struct it gives the same result as plain assignment, and
        /// QueueData's constructors use it to copy the snapshot they receive.
        /// </summary>
        public QueueExpressionComponent(QueueExpressionComponent expEl)
        {
            controller = expEl.controller;
            controlType = expEl.controlType;
            durationDelay = expEl.durationDelay;
            durationOn = expEl.durationOn;
            durationHold = expEl.durationHold;
            durationOff = expEl.durationOff;
            isPersistent = expEl.isPersistent;
            expressionType = expEl.expressionType;
            easing = expEl.easing;
            expressionHandler = expEl.expressionHandler;
            isAnimatorControlled = expEl.isAnimatorControlled;
            useOffset = expEl.useOffset;
            name = expEl.name;
        }

        /// <summary>
        /// Builds a snapshot from loose values without any ExpressionComponent; name defaults to
        /// "np" when omitted, the same value QueueData's loose-value constructor passes explicitly.
        /// </summary>
        public QueueExpressionComponent(IExpressionController controller, ExpressionComponent.ControlType controlType, float durDelay, float durOn, float durHold, float durOff, bool isPersistent,
            ExpressionComponent.ExpressionType type, LerpEasings.EasingType easing, ExpressionComponent.ExpressionHandler handler, bool animatorControlled, bool useOffset, string name = "np")
        {
            this.controller = controller;
            this.controlType = controlType;
            durationDelay = durDelay;
            durationOn = durOn;
            durationHold = durHold;
            durationOff = durOff;
            this.isPersistent = isPersistent;
            expressionType = type;
            this.easing = easing;
            expressionHandler = handler;
            isAnimatorControlled = animatorControlled;
            this.useOffset = useOffset;
            this.name = name;
        }
    }

    /// <summary>
    /// QueueData is the container that holds all the data for the
    /// controllers' event queues. Queue items contain all the
    /// information needed for the controllers to dynamically
    /// expand and build wholistic animation data.
    ///
    /// The QueueData allows for flexible sequencing of
    /// expressions, including long overlapping animation
    /// sequences that can be troublesome to manage when
    /// using normal asset-based animation resources. Event
    /// queues also allow for a dynamic system of expression queueing
    /// for lipsync, triggers, etc.
    /// </summary>
    public struct QueueData
    {
        public QueueExpressionComponent queueExpressionComponent;
        /// <summary>
        /// lerpProgress, startTime, isActivating and itemID are stored exactly as given; none of
        /// the constructors compute, clamp or check them.
        /// </summary>
        public float lerpProgress;
        public float startTime;
        public bool isActivating;
        public int itemID;

        /// <summary>
        /// Takes a fresh snapshot of the component, so the queued item keeps the settings the
        /// component had at the moment it was queued.
        /// </summary>
        public QueueData(ExpressionComponent expEl, float lerpProgress, float startTime, bool isActivating, int itemId)
        {
            queueExpressionComponent = new QueueExpressionComponent(expEl);
            this.lerpProgress = lerpProgress;
            this.startTime = startTime;
            this.isActivating = isActivating;
            itemID = itemId;
        }

        /// <summary>
        /// Copies an existing snapshot, so an item's settings can be queued again while new
        /// progress, start time, activation flag and id are supplied.
        /// </summary>
        public QueueData(QueueExpressionComponent expEl, float lerpProgress, float startTime, bool isActivating, int itemId)
        {
            queueExpressionComponent = new QueueExpressionComponent(expEl);
            this.lerpProgress = lerpProgress;
            this.startTime = startTime;
            this.isActivating = isActivating;
            itemID = itemId;
        }

        /// <summary>
        /// Assembles the snapshot from loose values; it is always named "np" because this
        /// constructor takes no name parameter.
        /// </summary>
        public QueueData(IExpressionController controller, ExpressionComponent.ControlType controlType, float durDelay, float durOn, float durHold, float durOff,
            bool persistence, ExpressionComponent.ExpressionType type, LerpEasings.EasingType easing, ExpressionComponent.ExpressionHandler handler, bool animatorControlled, bool useOffset,
            float lerpProgress, float startTime, bool isActivating, int itemId)
        {
            queueExpressionComponent = new QueueExpressionComponent(controller, controlType, durDelay, durOn, durHold, durOff, persistence, type, easing, handler, animatorControlled, useOffset, "np");
            this.lerpProgress = lerpProgress;
            this.startTime = startTime;
            this.isActivating = isActivating;
            itemID = itemId;
        }
    }
}

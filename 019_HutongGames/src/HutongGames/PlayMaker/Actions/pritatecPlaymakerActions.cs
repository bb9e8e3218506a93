/*
 * Tests interaction components (grab, press, rotate, flip and rotary switches, pulling, snapping)
 * or compares world positions inside PlayMaker states, and fires an FSM event when the tested
 * condition holds. Each concrete check resolves its component from an FsmGameObject on every read
 * and implements EvaluateCondition, while the abstract PritatecCheck base drives it from OnEnter
 * and, with everyFrame set, from OnUpdate through RunStateCheck. RunStateCheck writes the result
 * to an optional FsmBool and latches conditionWasMetOnce until OnExit. It then fires sendEvent at
 * once (Sufficient), or only when every other enabled Required check in the same state also
 * passes. That joint test is cached in a static dictionary shared by all FSMs and cleared whenever
 * the frame count changes.
 */
namespace HutongGames.PlayMaker.Actions
{
    using Pritatec;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /*
     Grabbable related conditions that need to be met.
     */
    [HutongGames.PlayMaker.Tooltip("Grabbable related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class GrabbableCheck : PritatecCheck
    {
        /// <summary>
        /// Touched and Untouched read the hover flag, and Grabbed and NotGrabbed read the grab
        /// flag. Released is an edge rather than a level: it is true only on the evaluation where
        /// the grab flag has dropped since the previous Released evaluation.
        /// </summary>
        public enum Condition
        {
            Grabbed,
            Released,
            Touched,
            Untouched,
            NotGrabbed,
        }
        /// <summary>
        /// The graph variable must hold an object carrying a BaseGrabbable; the attributes enforce
        /// this in the editor, and the getter below looks the component up again on each read.
        /// </summary>
        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(BaseGrabbable))]
        [Tooltip("The Grabbable that will be checked.")]
        public FsmGameObject grabbableObject;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        /// <summary>
        /// Looks the component up on every access instead of caching it, so reassigning the
        /// variable takes effect on the next evaluation; returns null when the variable or its
        /// object is empty.
        /// </summary>
        public BaseGrabbable Grabbable
        {
            get
            {
                if (grabbableObject == null || grabbableObject.Value == null)
                {
                    return null;
                }
                return grabbableObject.Value.GetComponent<BaseGrabbable>();
            }
        }

        /// <summary>
        /// Clearing _grabbedLastFrame means a freshly reset action cannot report a release for a
        /// grab it never saw.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            grabbableObject = null;
            condition = Condition.Grabbed;
            _grabbedLastFrame = false;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/

        private bool _grabbedLastFrame;

        public override bool EvaluateCondition()
        {
            // Once a stayMet check has passed during the current state visit, it keeps reporting
            // true without reading the component; the base CheckCondition applies the same
            // shortcut before it calls here.
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.Touched:
                    return Grabbable.IsHovered;
                case Condition.Untouched:
                    return !Grabbable.IsHovered;
                case Condition.Grabbed:
                    return Grabbable.IsGrabbed;
                case Condition.NotGrabbed:
                    return !Grabbable.IsGrabbed;
                case Condition.Released:
                    // Compares with the grab flag stored by the previous Released evaluation, then
                    // stores the current one. Per frame: held (stores true, returns false), let go
                    // (returns true, stores false), still free (returns false). The flag is
                    // written only here, so an evaluation that is skipped, for example while the
                    // stayMet shortcut applies, leaves it unchanged.
                    var releasedThisFrame = !Grabbable.IsGrabbed && _grabbedLastFrame;
                    _grabbedLastFrame = Grabbable.IsGrabbed;
                    return releasedThisFrame;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Exposes the selected enum value through the base class's abstract member, so it can be
        /// read without knowing the concrete check type.
        /// </summary>
        public override Enum GetCondition => condition;

        /// <summary>
        /// Reports the grabbable variable to the base class as this check's main object.
        /// </summary>
        public override FsmGameObject FsmGameObject => grabbableObject;
    }

    /*
     Pressable related conditions that need to be met.
     */
    [HutongGames.PlayMaker.Tooltip("Pressable related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class PressableCheck : PritatecCheck
    {
        /// <summary>
        /// The two conditions are exact complements of the button's pressed flag.
        /// </summary>
        public enum Condition
        {
            IsPressed,
            IsNotPressed,
        }
        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(Pressable))]
        [Tooltip("The Pressable object that will be checked.")]
        public FsmGameObject pressableObject;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        /// <summary>
        /// Resolved on every read; null when the variable or its object is empty.
        /// </summary>
        public Pressable Pressable
        {
            get
            {
                if (pressableObject == null || pressableObject.Value == null)
                {
                    return null;
                }
                return pressableObject.Value.GetComponent<Pressable>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            pressableObject = null;
            condition = Condition.IsPressed;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/
        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.IsPressed:
                    return Pressable.IsButtonPressed;
                case Condition.IsNotPressed:
                    return !Pressable.IsButtonPressed;
                default:
                    break;
            }
            return false;
        }

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => pressableObject;
    }

    /*
     Rotatable related conditions that need to be met.
    */
    [HutongGames.PlayMaker.Tooltip("Rotatable related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class RotatableCheck : PritatecCheck
    {
        /// <summary>
        /// The limit and threshold conditions pass the Rotatable's own flags straight through.
        /// AngleWithinRange and AngleWithinTolerance test TotalTurnedAngle against this action's
        /// float fields.
        /// </summary>
        public enum Condition
        {
            CentralAreaEntered,
            UpperLimitReached,
            LowerLimitReached,
            IsAboveLowerThreshold,
            IsBelowUpperThreshold,
            AngleWithinRange,
            AngleWithinTolerance,
        }

        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(Rotatable))]
        [Tooltip("The Rotatable that will be checked.")]
        public FsmGameObject rotatableObject;
        [UnityEngine.SerializeField] [Tooltip("Select the condition that should be met.")]
        public Condition condition;
        /// <summary>
        /// Inclusive bounds for AngleWithinRange, in the same units as TotalTurnedAngle. If
        /// minAngleRange is above maxAngleRange, no angle can pass.
        /// </summary>
        public float minAngleRange;
        public float maxAngleRange;
        /// <summary>
        /// Target and half-width for AngleWithinTolerance: the accepted band runs from angle minus
        /// tolerance to angle plus tolerance, with both ends included.
        /// </summary>
        public float angle;
        public float tolerance;

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => rotatableObject;

        public Rotatable Rotatable
        {
            get
            {
                if (rotatableObject == null || rotatableObject.Value == null)
                {
                    return null;
                }
                return rotatableObject.Value.GetComponent<Rotatable>();
            }
        }

        /// <summary>
        /// Only the object reference and the condition are restored here; the four angle fields
        /// keep their serialized values.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            rotatableObject = null;
            condition = Condition.CentralAreaEntered;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/

        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.CentralAreaEntered:
                    // The central area is the state where neither threshold flag is set, so this
                    // is true only when IsBelowUpperThreshold and IsAboveLowerThreshold are both
                    // false.
                    return !(Rotatable.IsBelowUpperThreshold || Rotatable.IsAboveLowerThreshold);
                case Condition.UpperLimitReached:
                    return Rotatable.IsUpperLimitReached;
                case Condition.LowerLimitReached:
                    return Rotatable.IsLowerLimitReached;
                case Condition.IsBelowUpperThreshold:
                    return Rotatable.IsBelowUpperThreshold;
                case Condition.IsAboveLowerThreshold:
                    return Rotatable.IsAboveLowerThreshold;
                case Condition.AngleWithinRange:
                    {
                        // Example: with minAngleRange 30 and maxAngleRange 60, a turned angle of
                        // 30 or 60 passes and 60.1 fails.
                        return Rotatable.TotalTurnedAngle <= maxAngleRange && Rotatable.TotalTurnedAngle >= minAngleRange;
                    }

                // Example: angle 90 with tolerance 5 accepts 85 to 95 inclusive; a tolerance of 0
                // requires the turned angle to equal angle exactly.
                case Condition.AngleWithinTolerance:
                    {
                        // check if within tolerance
                        return Rotatable.TotalTurnedAngle <= angle + tolerance && Rotatable.TotalTurnedAngle >= angle - tolerance;
                    }
                default:
                    break;
            }
            return false;
        }
    }

    /*
     FlipSwitch related conditions that need to be met.
     */
    [HutongGames.PlayMaker.Tooltip("FlipSwitch related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class FlipSwitchCheck : PritatecCheck
    {
        /// <summary>
        /// SwitchIsDown is the plain negation of IsUp, so any position that is not up counts as
        /// down.
        /// </summary>
        public enum Condition
        {
            SwitchIsUp,
            SwitchIsDown,
        }

        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(FlipSwitch))]
        [Tooltip("The FlipSwitch that will be checked.")]
        public FsmGameObject flipSwitchObject;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => flipSwitchObject;

        public FlipSwitch FlipSwitch
        {
            get
            {
                if (flipSwitchObject == null || flipSwitchObject.Value == null)
                {
                    return null;
                }
                return flipSwitchObject.Value.GetComponent<FlipSwitch>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            flipSwitchObject = null;
            condition = Condition.SwitchIsUp;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/

        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.SwitchIsUp:
                    return FlipSwitch.IsUp;
                case Condition.SwitchIsDown:
                    return !FlipSwitch.IsUp;
                default:
                    break;
            }
            return false;
        }
    }

    /*
     RotarySwitch related conditions that need to be met.
     */
    [HutongGames.PlayMaker.Tooltip("RotarySwitch related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class RotarySwitchCheck : PritatecCheck
    {
        public enum Condition
        {
            StepSelected,
            StepNotSelected,
        }

        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(RotarySwitch))]
        [Tooltip("The Rotary Switch that will be checked.")]
        public FsmGameObject rotarySwitchObject;
        /// <summary>
        /// Compared for equality with the switch's CurrentStepId; StepNotSelected passes for every
        /// other step.
        /// </summary>
        [Tooltip("Select the step that should be selected.")]
        public int stepID;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => rotarySwitchObject;

        public RotarySwitch RotarySwitch
        {
            get
            {
                if (rotarySwitchObject == null || rotarySwitchObject.Value == null)
                {
                    return null;
                }
                return rotarySwitchObject.Value.GetComponent<RotarySwitch>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            rotarySwitchObject = null;
            condition = Condition.StepSelected;
            stepID = 0;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/
        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            // With no RotarySwitch assigned, both conditions return false, so StepNotSelected does
            // not pass when nothing is wired.
            if (RotarySwitch == null)
            {
                return false;
            }

            // Example: stepID 2 with the switch on step 2 gives true for StepSelected and false
            // for StepNotSelected.
            var conditionMet = RotarySwitch.CurrentStepId == stepID;

            switch (condition)
            {
                case Condition.StepSelected:
                    return conditionMet;
                case Condition.StepNotSelected:
                    return !conditionMet;
                default:
                    break;
            }
            return false;
        }
    }

    /*
     KinematicPullable related conditions that need to be met.
     */
    [HutongGames.PlayMaker.Tooltip("Checks conditions related to a KinematicPullable object.")]
    [ActionCategory("Pritatec")]
    public class KinematicPullableCheck : PritatecCheck
    {
        public enum Condition
        {
            DistanceWithinRange,
            IsFullyExtended,
            IsFullyRetracted,
        }

        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(KinematicPullable))]
        [Tooltip("The KinematicPullable object to check.")]
        public FsmGameObject kinematicPullableObject;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        /// <summary>
        /// Inclusive distance bounds for DistanceWithinRange. Reset sets both to 0, which passes
        /// only at a distance of exactly 0.
        /// </summary>
        public float min;
        public float max;

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => kinematicPullableObject;

        public KinematicPullable KinematicPullable
        {
            get
            {
                if (kinematicPullableObject == null || kinematicPullableObject.Value == null)
                {
                    return null;
                }
                return kinematicPullableObject.Value.GetComponent<KinematicPullable>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            kinematicPullableObject = null;
            condition = Condition.DistanceWithinRange;
            min = 0;
            max = 0;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/

        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.DistanceWithinRange:
                    {
                        return KinematicPullable.distance <= max && KinematicPullable.distance >= min;
                    }
                case Condition.IsFullyExtended:
                    {
                        // Fully extended means distance has reached or passed the pullable's own
                        // maxDistance, not this action's max field.
                        return KinematicPullable.distance >= KinematicPullable.maxDistance;
                    }
                case Condition.IsFullyRetracted:
                    {
                        // Retracted is tested as a distance at or below 0, so a slightly negative
                        // distance also counts.
                        return KinematicPullable.distance <= 0;
                    }
                default:
                    {
                        return false;
                    }
            }
        }
    }

    /*
     Pritatec check	
     */
    [HutongGames.PlayMaker.Tooltip("Snappable related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class SnappableCheck : PritatecCheck
    {
        /// <summary>
        /// Conditions naming a SnapField compare the snappable's CurrentSnapField with the optional
        /// snapFieldObject; the others only ask whether it is snapped anywhere. The Positioned
        /// variants also require the snappable's Grabbable to report ItemPositioned.
        /// </summary>
        public enum Condition
        {
            SnappableSnapped,
            SnappableNotSnapped,
            SnappableSnappedToSnapField,
            SnappableNotSnappedToSnapField,
            SnappablePositioned,
            SnappablePositionedInSnapfield,
        }
        /// <summary>
        /// Optional, because only the conditions that mention a specific SnapField read it.
        /// </summary>
        [Tooltip("The SnapField that will be checked.")]
        [UIHint(UIHint.Variable)]
        public FsmGameObject snapFieldObject;
        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(Snappable))]
        [Tooltip("The Snappable object that will be checked.")]
        public FsmGameObject snappableObject;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        public SnapField SnapField
        {
            get
            {
                if (snapFieldObject == null || snapFieldObject.Value == null)
                {
                    return null;
                }
                return snapFieldObject.Value.GetComponent<SnapField>();
            }
        }

        public Snappable Snappable
        {
            get
            {
                if (snappableObject == null || snappableObject.Value == null)
                {
                    return null;
                }
                return snappableObject.Value.GetComponent<Snappable>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            snapFieldObject = null;
            snappableObject = null;
            condition = Condition.SnappableSnapped;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/
        public override void OnEnter()
        {
            // check if valid references are given
            if (condition == Condition.SnappableSnappedToSnapField || condition == Condition.SnappableNotSnappedToSnapField || condition == Condition.SnappablePositionedInSnapfield)
            {
                // A missing SnapField is only logged, and the check still runs. The comparisons
                // below are then made against null, so SnappableSnappedToSnapField behaves like
                // SnappableNotSnapped and SnappableNotSnappedToSnapField like SnappableSnapped.
                if (SnapField == null)
                {
                    LogError("No SnapField component found!");
                }
            }

            // base.OnEnter performs the first evaluation, so the reference check above runs before
            // it.
            base.OnEnter();
        }

        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.SnappableSnapped:
                    return Snappable.CurrentSnapField != null;
                case Condition.SnappableNotSnapped:
                    return Snappable.CurrentSnapField == null;
                case Condition.SnappableSnappedToSnapField:
                    return Snappable.CurrentSnapField == SnapField;
                case Condition.SnappableNotSnappedToSnapField:
                    return Snappable.CurrentSnapField != SnapField;
                case Condition.SnappablePositioned:
                    // Both parts must hold: the snappable is snapped to some field and the item is
                    // positioned. The && stops before Grabbable is read when nothing is snapped.
                    return Snappable.CurrentSnapField != null && Snappable.Grabbable.ItemPositioned;
                case Condition.SnappablePositionedInSnapfield:
                    return Snappable.CurrentSnapField == SnapField && Snappable.Grabbable.ItemPositioned;
            }
            // Reached only for enum values outside the listed cases.
            return false;
        }

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => snappableObject;
    }

    /*
     SnapField related conditions that need to be met.
     */
    [HutongGames.PlayMaker.Tooltip("SnapField related conditions that need to be met.")]
    [ActionCategory("Pritatec")]
    public class SnapFieldCheck : PritatecCheck
    {
        /// <summary>
        /// The mirror of SnappableCheck, seen from the field: snappedObject is the snappable the
        /// field holds, and it is compared with the optional snappableObject.
        /// </summary>
        public enum Condition
        {
            AnySnappableInSnapfield,
            NoSnappableInSnapField,
            SnappableInSnapfield,
            SnappableNotInSnapfield,
            AnySnappablePositioned,
            SnappablePositioned,
        }

        [RequiredField]
        [UIHint(UIHint.Variable)]
        [CheckForComponent(typeof(SnapField))]
        [Tooltip("The SnapField that will be checked.")]
        public FsmGameObject snapFieldObject;
        /// <summary>
        /// Optional, because only the conditions that name a specific Snappable read it.
        /// </summary>
        [UIHint(UIHint.Variable)]
        [Tooltip("The Snappable object that will be checked.")]
        public FsmGameObject snappableObject;
        [Tooltip("Select the condition that should be met.")]
        public Condition condition;

        public SnapField SnapField
        {
            get
            {
                if (snapFieldObject == null || snapFieldObject.Value == null)
                {
                    return null;
                }
                return snapFieldObject.Value.GetComponent<SnapField>();
            }
        }

        public Snappable Snappable
        {
            get
            {
                if (snappableObject == null || snappableObject.Value == null)
                {
                    return null;
                }
                return snappableObject.Value.GetComponent<Snappable>();
            }
        }

        public override void Reset()
        {
            base.Reset();
            snapFieldObject = null;
            snappableObject = null;
            condition = Condition.AnySnappableInSnapfield;
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/
        public override void OnEnter()
        {
            // check if valid references are given
            if (condition == Condition.SnappableInSnapfield || condition == Condition.SnappableNotInSnapfield || condition == Condition.SnappablePositioned)
            {
                // A missing Snappable is only logged. The comparisons are then made against null,
                // so SnappableInSnapfield behaves like NoSnappableInSnapField and
                // SnappableNotInSnapfield like AnySnappableInSnapfield.
                if (Snappable == null)
                {
                    LogError("No Snappable component found!");
                }
            }

            base.OnEnter();
        }

        public override bool EvaluateCondition()
        {
            if (stayMet && conditionWasMetOnce)
                return true;

            switch (condition)
            {
                case Condition.AnySnappableInSnapfield:
                    return SnapField.snappedObject != null;
                case Condition.NoSnappableInSnapField:
                    return SnapField.snappedObject == null;
                case Condition.SnappableInSnapfield:
                    return SnapField.snappedObject == Snappable;
                case Condition.SnappableNotInSnapfield:
                    return SnapField.snappedObject != Snappable;
                case Condition.AnySnappablePositioned:
                    // Positioned is read from the held object's own Grabbable, so any snapped item
                    // counts once it reports ItemPositioned.
                    return SnapField.snappedObject != null && SnapField.snappedObject.Grabbable.ItemPositioned;
                case Condition.SnappablePositioned:
                    return SnapField.snappedObject == Snappable && Snappable.Grabbable.ItemPositioned;
            }
            return false;
        }

        public override Enum GetCondition => condition;

        public override FsmGameObject FsmGameObject => snapFieldObject;
    }

    /*
     Pritatec check	
     */
    [HutongGames.PlayMaker.Tooltip("Compares the world position of of a GameObject to another GameObject, Vector3 or specified Coordinate.")]
    [ActionCategory("Pritatec")]
    public class PositionCheck : PritatecCheck
    {
        /// <summary>
        /// Equal and notEqual use the tolerance. The ordering conditions ignore it and, for whole
        /// Vector3 values, compare lengths measured from the world origin.
        /// </summary>
        public enum Condition
        {
            Equal,
            notEqual,
            aIsLessThanB,
            aIsGreaterThanB
        }

        /// <summary>
        /// Selects one world axis or the whole position; a single axis goes to the float overload
        /// of doCompare.
        /// </summary>
        public enum ValuesToCompare
        {
            X,
            Y,
            Z,
            Vector3,
        }

        /// <summary>
        /// When true, B is taken from gameObjectB; when false, from vectorB.
        /// </summary>
        [Tooltip("Compare the position of A to another GameObject or to a Variable?")]
        public bool compareToGameObject = true;
        [Tooltip("The first transform position.")]
        [UIHint(UIHint.Variable)]
        [RequiredField]
        public FsmGameObject gameObjectA;
        [UIHint(UIHint.Variable)]
        [Tooltip("The second transform position.")]
        public FsmGameObject gameObjectB;
        [UIHint(UIHint.Variable)]
        [Tooltip("The second Vector3 position.")]
        public FsmVector3 vectorB;
        [UIHint(UIHint.Variable)]
        [Tooltip("The second position value.")]
        public FsmFloat valueB;
        [Tooltip("Select the values to compare.")]
        public ValuesToCompare compare;
        [Tooltip("Define when sendEvent is being fired.")]
        public Condition condition;
        [Tooltip("Tolerance for Equal/NotEqual tests. Tolerance is not used when'A Is Less Than B' or 'A Is Greater Than B' is selected.")]
        [RequiredField]
        public FsmFloat tolerance;

        /// <summary>
        /// World position of A. An empty reference yields Vector3.zero, so the comparison still
        /// runs against the origin. The error is logged only when the field is set directly rather
        /// than bound to a variable, so an empty variable stays silent.
        /// </summary>
        public Vector3 A
        {
            get
            {
                if (gameObjectA == null || gameObjectA.Value == null)
                {
                    if (!gameObjectA.UsesVariable)
                    {
                        LogError("No GameObject A referenced!");
                    }
                    return Vector3.zero;
                }

                return gameObjectA.Value.transform.position;
            }
        }

        /// <summary>
        /// Picks the source of B from compareToGameObject. Both branches fall back to the origin
        /// when their source is empty, with the same logging rule as A.
        /// </summary>
        public Vector3 B
        {
            get
            {
                if (compareToGameObject)
                {
                    if (gameObjectB == null || gameObjectB.Value == null)
                    {
                        if (!gameObjectB.UsesVariable)
                        {
                            LogError("No GameObject B referenced!");
                        }
                        return Vector3.zero;
                    }

                    return gameObjectB.Value.transform.position;
                }

                if (vectorB == null || vectorB.Value == null)
                {
                    LogError("No Vector3 B referenced!");
                    return Vector3.zero;
                }

                return vectorB.Value;
            }
        }
        /// <summary>
        /// Restores the object fields and a zero tolerance, under which Equal needs an exact match;
        /// compare, condition and compareToGameObject keep their values.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            gameObjectA = null;
            gameObjectB = null;
            tolerance = 0;
        }

        public override void OnEnter()
        {
            // IsNone means the field was set to no variable in the editor. This logs when B should
            // come from a GameObject but none is wired; B then falls back to the origin through
            // its getter.
            if (compareToGameObject && gameObjectB.IsNone)
            {
                LogError("GameObject B is None!");
            }

            base.OnEnter();
        }

        /*----------------------------------------------------------------------------------------------------------------------------------
        * MAIN FUNCTIONS
        *----------------------------------------------------------------------------------------------------------------------------------*/
        public override bool EvaluateCondition()
        {
            // There is no stayMet shortcut here, but the base CheckCondition still applies it
            // before calling this method.
            switch (compare)
            {
                case ValuesToCompare.X:
                    return doCompare(A.x, B.x);
                case ValuesToCompare.Y:
                    return doCompare(A.y, B.y);
                case ValuesToCompare.Z:
                    return doCompare(A.z, B.z);
                case ValuesToCompare.Vector3:
                    return doCompare(A, B);
            }
            return false;
        }

        /// <summary>
        /// Example with tolerance 5: A (0,0,0) and B (3,4,0) are 5 apart, so Equal passes and
        /// notEqual fails. For ordering, A (-5,0,0) has length 5 and B (1,0,0) length 1, so
        /// aIsGreaterThanB passes even though A lies further along negative x.
        /// </summary>
        bool doCompare(Vector3 a, Vector3 b)
        {
            switch (condition)
            {
                case Condition.Equal:
                    return Mathf.Abs(Vector3.Distance(a, b)) <= tolerance.Value;
                case Condition.notEqual:
                    return Mathf.Abs(Vector3.Distance(a, b)) > tolerance.Value;
                case Condition.aIsLessThanB:
                    return a.magnitude < b.magnitude;
                case Condition.aIsGreaterThanB:
                    return a.magnitude > b.magnitude;
            }
            return false;
        }

        /// <summary>
        /// Example: a 1.2, b 1.0 and tolerance 0.25 give a difference of 0.2, so Equal passes; with
        /// tolerance 0.1, notEqual passes instead.
        /// </summary>
        bool doCompare(float a, float b)
        {
            switch (condition)
            {
                case Condition.Equal:
                    return Mathf.Abs(a - b) <= tolerance.Value;
                case Condition.notEqual:
                    return Mathf.Abs(a - b) > tolerance.Value;
                case Condition.aIsLessThanB:
                    return a < b;
                case Condition.aIsGreaterThanB:
                    return a > b;
            }
            return false;
        }

        public override Enum GetCondition => condition;

        /// <summary>
        /// A is reported to the base class as this check's main object.
        /// </summary>
        public override FsmGameObject FsmGameObject => gameObjectA;
    }

    /// <summary>
    /// Shared driver for every check. Subclasses supply EvaluateCondition and GetCondition, and
    /// this class decides when to evaluate, what to store and when to fire sendEvent.
    /// conditionWasMetOnce belongs to each instance and lasts for one state visit, while the frame
    /// cache is static and shared.
    /// </summary>
    [ActionCategory("Pritatec")]
    public abstract class PritatecCheck : PritatecStateAction
    {
        /// <summary>
        /// Sufficient fires sendEvent as soon as this check passes. Required fires only when this
        /// check and every other enabled Required check in the same state pass. StoreFsmBoolOnly
        /// never fires and only writes Result.
        /// </summary>
        public enum EvaluationType
        {
            Required,
            Sufficient,
            StoreFsmBoolOnly
        }
        [Tooltip("'Sufficient' means the event will be fired as soon as the condition is met. If set to 'Required' this check will wait for all other required checks and their conditions to be met.")]
        public EvaluationType evaluationType;
        /// <summary>
        /// Optional; it is written on every run of RunStateCheck, whatever the evaluation type.
        /// </summary>
        [Tooltip("The result of this check can be stored here.")]
        public FsmBool Result;
        /// <summary>
        /// The latch behind this is conditionWasMetOnce, which OnExit clears, so it lasts for one
        /// visit to the state.
        /// </summary>
        [Tooltip("When a required condition is met once during this state, it will remain met for this state. (i.e. a grabbable needs to be grabbed, but it can be released afterwards)")]
        public bool stayMet;
        /// <summary>
        /// Reset sets this to FsmEvent.Finished, so without a custom event the state follows its
        /// FINISHED transition.
        /// </summary>
        [Tooltip("Send this event when this action is finished.")]
        public FsmEvent sendEvent;

        /// <summary>
        /// Set by RunStateCheck whenever the check passes, whether or not stayMet is on; it only
        /// changes results when stayMet is enabled.
        /// </summary>
        protected bool conditionWasMetOnce;
        /// <summary>
        /// The cache is static, so it is shared by every check in every FSM. It holds one combined
        /// result per FSM owner, FSM name and state name for the current frame.
        /// </summary>
        protected static Dictionary<string, bool> currentFrameCache = new Dictionary<string, bool>();
        /// <summary>
        /// Frame number the cache was last cleared for. Since -1 matches no frame, the first call
        /// always clears it.
        /// </summary>
        protected static int lastFrameCount = -1;

        public abstract bool EvaluateCondition();

        /// <summary>
        /// everyFrame defaults to true, so the check keeps polling through OnUpdate. Result starts
        /// unbound, so nothing is stored until a variable is chosen.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            everyFrame = true;
            sendEvent = FsmEvent.Finished;
            conditionWasMetOnce = false;
            stayMet = false;
            evaluationType = EvaluationType.Required;
            Result = null;
        }

        /// <summary>
        /// Evaluates once on entry, so a condition that is already true when the state starts can
        /// fire before any update.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            RunStateCheck();
        }

        /// <summary>
        /// With everyFrame off, the check runs only on entry. As a Required check it is still
        /// evaluated by other Required checks in the same state through CheckCondition.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (everyFrame)
            {
                RunStateCheck();
            }
        }

        /// <summary>
        /// Clearing the latch here makes stayMet apply per visit, so re-entering the state starts
        /// unmet again.
        /// </summary>
        public override void OnExit()
        {
            base.OnExit();
            conditionWasMetOnce = false;
        }

        public abstract Enum GetCondition { get; }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (stayMet &amp;&amp; conditionWasMetOnce)
        /// || EvaluateCondition(). While the latch holds, EvaluateCondition is not called at all.
        /// </summary>
        private bool CheckCondition()
        {
            return stayMet && conditionWasMetOnce || EvaluateCondition();
        }

        private void RunStateCheck()
        {
            // Result is written and the latch set before any event fires, so the stored bool
            // reflects this run even when the event changes state.
            var conditionIsMet = CheckCondition();
            if (Result != null)
            {
                Result.Value = conditionIsMet;
            }
            if (conditionIsMet)
            {
                conditionWasMetOnce = true;
            }

            // Sufficient ignores the other checks entirely; Finish stops this action from being
            // updated again in this state.
            if (conditionIsMet && evaluationType == EvaluationType.Sufficient)
            {
                Fsm.Event(sendEvent);
                Finish();
                return;
            }

            // A Required check looks at its siblings only when it passes itself. Example: a state
            // has Required checks X and Y, and both pass in the same frame; whichever runs first
            // finds the other met, fires sendEvent and finishes.
            if (conditionIsMet && evaluationType == EvaluationType.Required)
            {
                if (EvaluateAllConditions())
                {
                    Fsm.Event(sendEvent);
                    Finish();

                    return;
                }
            }
            else if (evaluationType == EvaluationType.StoreFsmBoolOnly && !everyFrame)
            {
                // Reached whenever the check is not a passing Required one. A StoreFsmBoolOnly
                // check without everyFrame therefore writes Result once on entry and finishes;
                // with everyFrame it updates Result every frame and never finishes.
                Finish();
            }

        }


        /// <summary>
        /// Caches the joint result per FSM owner instance, FSM name and state name, so several
        /// Required checks in one state share one scan per frame. The cache is cleared lazily by
        /// the first call in a new frame, not by any per-frame hook.
        /// </summary>
        private bool EvaluateAllConditions()
        {
            // Reset evaluateallConditions every frame
            if (Time.frameCount != lastFrameCount)
            {
                currentFrameCache.Clear();
                lastFrameCount = Time.frameCount;
            }

            // Check if the calculation for the curent frame is already done
            var cacheKey = State.Fsm.GameObject.GetInstanceID() + "/" + State.Fsm.Name + "/" + State.Name;
            // A hit means another passing Required check in this state already scanned its
            // siblings this frame; the stored value is returned without evaluating any condition
            // again.
            if (currentFrameCache.TryGetValue(cacheKey, out var result))
            {
                return result;
            }

            var conditionMet = AreAllRequiredConditionsMet();

            currentFrameCache[cacheKey] = conditionMet;

            return conditionMet;
        }

        /// <summary>
        /// Scans every action of the current state and stops at the first failing sibling. If there
        /// is no other Required check, it returns true, so a lone Required check fires just like a
        /// Sufficient one.
        /// </summary>
        private bool AreAllRequiredConditionsMet()
        {
            foreach (var action in State.Actions)
            {
                // Disabled actions, non-check actions, this check itself and non-Required checks
                // are skipped. Calling CheckCondition on a sibling honours its stayMet latch, and
                // a GrabbableCheck set to Released advances its edge flag here as well.
                if (action.Enabled && action is PritatecCheck check && action != this && check.evaluationType == EvaluationType.Required)
                {
                    if (!check.CheckCondition())
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}

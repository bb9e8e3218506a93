/*
 * Models one entry in Clara's action log: its type, its creation time from Unity's Time.time, an
 * optional object name, a description and a string metadata dictionary. The static factory methods
 * build each kind of event with a fixed German description and store extra data under the keys
 * "hand", "target" and "lectureIndex". ToGermanDescription turns the event into a German line that
 * starts with how long ago it was created, measured against the current Time.time. Of the metadata
 * keys, only ObjectPlaced reads its key back when rendering.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Represents a single event in Clara's event stream.
    /// Events are lightweight action descriptions, not full context dumps.
    /// </summary>
    [System.Serializable]
    public class ClaraContextEvent
    {
        public enum EventType
        {
            ObjectGrabbed,
            ObjectReleased,
            ObjectHovered,
            ObjectPlaced,
            ObjectRemoved,
            StepStarted,
            StepCompleted,
            LectureChanged,
            UserQuery,
            ClaraResponse,
            WrongPlacement,
            ButtonClicked,
            Custom
        }

        public EventType Type;
        public float Timestamp;
        public string ObjectName;
        public string Description; // Compact description

        // Optional metadata
        public System.Collections.Generic.Dictionary<string, string> Metadata;

        public ClaraContextEvent(EventType type, string description)
        {
            Type = type;
            // Time.time counts scene seconds since play started, so the "ago" prefix grows as the
            // game keeps running.
            Timestamp = Time.time;
            Description = description;
            // Metadata is allocated in every constructor, so the factories and ToGermanDescription
            // can index it without a null check.
            Metadata = new System.Collections.Generic.Dictionary<string, string>();
        }

        /// <summary>
        /// Chains to the two-argument constructor first, so Timestamp and Metadata are already set
        /// when ObjectName is assigned.
        /// </summary>
        public ClaraContextEvent(EventType type, string objectName, string description)
            : this(type, description)
        {
            ObjectName = objectName;
        }

        /// <summary>
        /// Gets a compact German description of this event.
        /// </summary>
        public string ToGermanDescription()
        {
            float elapsed = Time.time - Timestamp;
            string timeAgo = FormatElapsedTime(elapsed);

            switch (Type)
            {
                case EventType.ObjectGrabbed:
                    return $"[{timeAgo}] {ObjectName} gegriffen";

                case EventType.ObjectReleased:
                    return $"[{timeAgo}] {ObjectName} losgelassen";

                case EventType.ObjectHovered:
                    return $"[{timeAgo}] {ObjectName} betrachtet";

                case EventType.ObjectPlaced:
                    // Falls back to "Position" when no "target" key was stored, as happens when
                    // the event is built through a constructor instead of ObjectPlacedEvent.
                    string target = Metadata.ContainsKey("target") ? Metadata["target"] : "Position";
                    return $"[{timeAgo}] {ObjectName} in {target} platziert";

                case EventType.ObjectRemoved:
                    return $"[{timeAgo}] {ObjectName} entfernt";

                case EventType.StepStarted:
                    return $"[{timeAgo}] Schritt gestartet: {Description}";

                case EventType.StepCompleted:
                    return $"[{timeAgo}] Schritt abgeschlossen: {Description}";

                case EventType.LectureChanged:
                    return $"[{timeAgo}] Lektion gewechselt: {Description}";

                case EventType.UserQuery:
                    // UserQuery and ClaraResponse print neither ObjectName nor Description, only
                    // the fixed phrase.
                    return $"[{timeAgo}] Nutzer fragte";

                case EventType.ClaraResponse:
                    return $"[{timeAgo}] Clara antwortete";

                case EventType.ButtonClicked:
                    return $"[{timeAgo}] {ObjectName} gedrueckt";

                case EventType.WrongPlacement:
                    return $"[{timeAgo}] {ObjectName} falsch platziert";

                case EventType.Custom:
                // Custom and any value not matched above print only the Description.
                default:
                    return $"[{timeAgo}] {Description}";
            }
        }

        /// <summary>
        /// Buckets the age: under 10 s gives "gerade"; under 60 s gives rounded seconds, e.g. 42.6
        /// → "vor 43s"; under an hour gives floored minutes, e.g. 150 → "vor 2min"; anything else
        /// gives floored hours, e.g. 7300 → "vor 2h".
        /// </summary>
        private string FormatElapsedTime(float seconds)
        {
            if (seconds < 10)
                return "gerade";
            if (seconds < 60)
                return $"vor {Mathf.RoundToInt(seconds)}s";
            if (seconds < 3600)
            {
                int minutes = Mathf.FloorToInt(seconds / 60);
                return $"vor {minutes}min";
            }
            {
                int hours = Mathf.FloorToInt(seconds / 3600);
                return $"vor {hours}h";
            }
        }

        /// <summary>
        /// Creates an event for grabbing an object.
        /// </summary>
        public static ClaraContextEvent ObjectGrabbedEvent(string objectName, int handIndex = 0)
        {
            var evt = new ClaraContextEvent(EventType.ObjectGrabbed, objectName, $"{objectName} aufgenommen");
            // Index 0 maps to "rechts"; any other value, negative ones included, maps to "links".
            evt.Metadata["hand"] = handIndex == 0 ? "rechts" : "links";
            return evt;
        }

        /// <summary>
        /// Creates an event for releasing an object.
        /// </summary>
        public static ClaraContextEvent ObjectReleasedEvent(string objectName)
        {
            return new ClaraContextEvent(EventType.ObjectReleased, objectName, $"{objectName} losgelassen");
        }

        /// <summary>
        /// Creates an event for hovering over an object.
        /// </summary>
        public static ClaraContextEvent ObjectHoveredEvent(string objectName)
        {
            return new ClaraContextEvent(EventType.ObjectHovered, objectName, $"{objectName} betrachtet");
        }

        /// <summary>
        /// Creates an event for placing an object on target.
        /// </summary>
        public static ClaraContextEvent ObjectPlacedEvent(string objectName, string targetName)
        {
            var evt = new ClaraContextEvent(EventType.ObjectPlaced, objectName, $"{objectName} platziert");
            evt.Metadata["target"] = targetName;
            return evt;
        }

        /// <summary>
        /// Creates an event for clicking a button.
        /// </summary>
        public static ClaraContextEvent ButtonClickedEvent(string buttonName)
        {
            return new ClaraContextEvent(EventType.ButtonClicked, buttonName, $"{buttonName} gedrueckt");
        }

        /// <summary>
        /// Creates an event for step progress.
        /// </summary>
        public static ClaraContextEvent StepStartedEvent(string stepDescription)
        {
            // Step events set no ObjectName; the step text goes into Description, which
            // ToGermanDescription prints.
            return new ClaraContextEvent(EventType.StepStarted, stepDescription);
        }

        public static ClaraContextEvent StepCompletedEvent(string stepDescription)
        {
            return new ClaraContextEvent(EventType.StepCompleted, stepDescription);
        }

        /// <summary>
        /// Creates an event for lecture change.
        /// </summary>
        public static ClaraContextEvent LectureChangedEvent(int lectureIndex, string lectureTitle)
        {
            // A negative index yields a "no active lesson" text and ignores lectureTitle, but the
            // raw index is still stored under "lectureIndex".
            string description = lectureIndex < 0
                ? "Keine aktive Lektion mehr"
                : $"Lektion {lectureIndex}: {lectureTitle}";
            var evt = new ClaraContextEvent(EventType.LectureChanged, description);
            evt.Metadata["lectureIndex"] = lectureIndex.ToString();
            return evt;
        }
    }
}

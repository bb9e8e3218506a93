using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Central event stream that tracks Clara-relevant actions.
    /// Maintains both recent detailed events and compressed summaries of older events.
    /// </summary>
    public class ClaraEventStream : MonoBehaviour
    {
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;
        
        [Header("Configuration")]
        [SerializeField, Tooltip("Maximum number of recent (detailed) events to keep")]
        private int maxRecentEvents = 10;
        
        [SerializeField, Tooltip("Time window in seconds for 'recent' events")]
        private float recentWindowSeconds = 60f;
        
        [SerializeField, Tooltip("Maximum number of compressed (summary) events")]
        private int maxCompressedEvents = 20;
        
        public static ClaraEventStream Instance { get; private set; }
        
        private List<ClaraContextEvent> recentEvents = new List<ClaraContextEvent>();
        private List<string> compressedSummaries = new List<string>();
        
        /// <summary>
        /// Event fired when a new event is logged.
        /// </summary>
        public event System.Action<ClaraContextEvent> OnEventLogged;
        
        /// <summary>
        /// Same singleton rule as the conversation history: a duplicate logs an error and is not
        /// registered.
        /// </summary>
        protected virtual void OnEnable()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ClaraEventStream] Multiple instances detected.", this);
                return;
            }
            Instance = this;
        }
        
        protected virtual void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
        
        /// <summary>
        /// Logs a new event to the stream.
        /// </summary>
        /// <param name="evt">The event to log</param>
        public void LogEvent(ClaraContextEvent evt)
        {
            if (evt == null)
            {
                return;
            }
            
            // First, compress old events that are outside the time window
            CompressOldEvents();
            
            // Add new event to recent events
            recentEvents.Add(evt);
            
            // Trim recent events if over limit
            while (recentEvents.Count > maxRecentEvents)
            {
                // Move oldest to compressed before removing
                CompressEvent(recentEvents[0]);
                // The overflow is compressed before it is removed, so count trimming loses detail
                // but not the action.
                recentEvents.RemoveAt(0);
            }
            
            Log($"Event logged: {evt.Type} - {evt.Description}");
            
            OnEventLogged?.Invoke(evt);
        }
        
        /// <summary>
        /// Log an object grab event.
        /// </summary>
        public void LogObjectGrabbed(ClaraContext.ClaraContextProvider obj, int handIndex)
        {
            if (obj == null)
            {
                return;
            }
            
            LogEvent(ClaraContextEvent.ObjectGrabbedEvent(obj.DisplayName, handIndex));
        }
        
        /// <summary>
        /// Log an object release event.
        /// </summary>
        public void LogObjectReleased(ClaraContext.ClaraContextProvider obj, int handIndex)
        {
            if (obj == null)
            {
                return;
            }
            
            LogEvent(ClaraContextEvent.ObjectReleasedEvent(obj.DisplayName));
        }
        
        /// <summary>
        /// Log an object hover event.
        /// </summary>
        public void LogObjectHovered(ClaraContext.ClaraContextProvider obj)
        {
            if (obj == null)
            {
                return;
            }
            
            LogEvent(ClaraContextEvent.ObjectHoveredEvent(obj.DisplayName));
        }
        
        /// <summary>
        /// Log a button click event.
        /// </summary>
        public void LogButtonClicked(ClaraContext.ClaraContextProvider button)
        {
            if (button == null)
            {
                return;
            }
            
            LogEvent(ClaraContextEvent.ButtonClickedEvent(button.DisplayName));
        }
        
        /// <summary>
        /// Log an object placement event.
        /// </summary>
        public void LogObjectPlaced(ClaraContext.ClaraContextProvider obj, string targetName)
        {
            if (obj == null)
            {
                return;
            }
            
            LogEvent(ClaraContextEvent.ObjectPlacedEvent(obj.DisplayName, targetName));
        }
        
        /// <summary>
        /// Log a step started event.
        /// </summary>
        public void LogStepStarted(string stepDescription)
        {
            LogEvent(ClaraContextEvent.StepStartedEvent(stepDescription));
        }
        
        /// <summary>
        /// Log a step completed event.
        /// </summary>
        public void LogStepCompleted(string stepDescription)
        {
            LogEvent(ClaraContextEvent.StepCompletedEvent(stepDescription));
        }
        
        /// <summary>
        /// Log a user query event.
        /// </summary>
        public void LogUserQuery()
        {
            LogEvent(new ClaraContextEvent(ClaraContextEvent.EventType.UserQuery, "Nutzer stellte eine Frage"));
        }
        
        /// <summary>
        /// Log a Clara response event.
        /// </summary>
        public void LogClaraResponse()
        {
            LogEvent(new ClaraContextEvent(ClaraContextEvent.EventType.ClaraResponse, "Clara gab eine Antwort"));
        }
        
        /// <summary>
        /// Clear all events.
        /// </summary>
        public void Clear()
        {
            // Does not raise OnEventLogged or any other notification.
            recentEvents.Clear();
            compressedSummaries.Clear();
            Log("Event stream cleared");
        }
        
        /// <summary>
        /// Build a context description including recent events and compressed summaries.
        /// </summary>
        /// <param name="maxCharacters">Maximum characters to include</param>
        /// <returns>Formatted context description string</returns>
        public string BuildContextDescription(int maxCharacters = 1000)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            // Add recent events (detailed)
            if (recentEvents.Count > 0)
            {
                sb.AppendLine("<recent_actions>");
                foreach (var evt in recentEvents)
                {
                    sb.AppendLine($"- {evt.ToGermanDescription()}");
                }
                sb.AppendLine("</recent_actions>");
            }
            
            // Add compressed summaries (less detailed, covers longer time periods)
            if (compressedSummaries.Count > 0)
            {
                sb.AppendLine("<history_summary>");
                foreach (var summary in compressedSummaries)
                {
                    sb.AppendLine($"- {summary}");
                }
                sb.AppendLine("</history_summary>");
            }
            
            // TrimEnd drops the final line break so the truncation below counts only visible text.
            var result = sb.ToString().TrimEnd();
            
            // Truncate if too long
            if (result.Length > maxCharacters)
            {
                // Cuts at a fixed character count and can split a tag; maxCharacters below 3 makes
                // Substring throw.
                result = result.Substring(0, maxCharacters - 3) + "...";
            }
            
            return result;
        }
        
        /// <summary>
        /// Compress older events outside the recent time window.
        /// </summary>
        private void CompressOldEvents()
        {
            float currentTime = Time.time;
            List<ClaraContextEvent> toCompress = new List<ClaraContextEvent>();
            
            // Find events outside the recent window
            for (int i = recentEvents.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip elements; toCompress therefore ends up
                // newest first.
                if (currentTime - recentEvents[i].Timestamp > recentWindowSeconds)
                {
                    toCompress.Add(recentEvents[i]);
                    recentEvents.RemoveAt(i);
                }
            }
            
            // Compress found events
            foreach (var evt in toCompress)
            {
                CompressEvent(evt);
            }
        }
        
        /// <summary>
        /// Compress a single event into a summary.
        /// </summary>
        private void CompressEvent(ClaraContextEvent evt)
        {
            string summary = GetCompressedSummary(evt);
            
            // Check if we can merge with existing similar summaries
            bool merged = false;
            // Only the last three summaries are tried for a merge, so repeats further apart stay
            // separate entries.
            for (int i = compressedSummaries.Count - 1; i >= 0 && i >= compressedSummaries.Count - 3; i--)
            {
                string merged_summary;
                if (CanMergeSummaries(compressedSummaries[i], summary, out merged_summary))
                {
                    compressedSummaries[i] = merged_summary;
                    merged = true;
                    break;
                }
            }
            
            // Merged events replace an entry in place and never grow the list, so the cap is only
            // enforced on an append.
            if (!merged)
            {
                compressedSummaries.Add(summary);
                
                // Trim compressed events if over limit
                while (compressedSummaries.Count > maxCompressedEvents)
                {
                    compressedSummaries.RemoveAt(0);
                }
            }
        }
        
        /// <summary>
        /// Get a compressed summary for an event.
        /// </summary>
        private string GetCompressedSummary(ClaraContextEvent evt)
        {
            switch (evt.Type)
            {
                case ClaraContextEvent.EventType.ObjectGrabbed:
                case ClaraContextEvent.EventType.ObjectReleased:
                case ClaraContextEvent.EventType.ObjectHovered:
                    // Grab, release and hover all collapse to the same wording so they can merge
                    // below.
                    return $"{evt.ObjectName} untersucht";
                    
                case ClaraContextEvent.EventType.ButtonClicked:
                    return $"{evt.ObjectName} gedrueckt";
                    
                case ClaraContextEvent.EventType.ObjectPlaced:
                    string target = evt.Metadata.ContainsKey("target") ? evt.Metadata["target"] : "Position";
                    return $"{evt.ObjectName} in {target} platziert";
                    
                case ClaraContextEvent.EventType.StepCompleted:
                    return $"Schritt abgeschlossen: {evt.Description}";
                    
                case ClaraContextEvent.EventType.LectureChanged:
                    return $"Lektion gewechselt: {evt.Description}";
                    
                default:
                    return evt.Description;
            }
        }
        
        /// <summary>
        /// Check if two summaries can be merged (e.g., multiple instances of same action).
        /// </summary>
        private bool CanMergeSummaries(string existing, string newSummary, out string merged)
        {
            merged = null;
            
            // Merge "X untersucht" entries
            if (existing.EndsWith(" untersucht") && newSummary.EndsWith(" untersucht"))
            {
                // Replace removes every occurrence, not only the suffix, so an object name
                // containing " untersucht" compares altered.
                string existingObj = existing.Replace(" untersucht", "");
                string newObj = newSummary.Replace(" untersucht", "");
                if (existingObj == newObj)
                {
                    merged = $"{existingObj} mehrfach untersucht";
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Logs a message if debug mode is enabled.
        /// </summary>
        /// <param name="message">The message to log</param>
        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraEventStream] {message}");
            }
        }
    }
}

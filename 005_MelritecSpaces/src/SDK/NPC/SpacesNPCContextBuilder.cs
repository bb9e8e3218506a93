/*
 * Turns an NPC's flagged context layers into a German-headed Markdown text, querying the scene
 * anew on every call. BuildRuntimeContext checks the flags in a fixed order and adds a "###"
 * heading only for layers whose getter returns text; when none does, it returns null. The Session
 * and event-stream layers are cut out of the text built by a scene IClaraContextAggregator, which
 * FindAggregator locates once and caches until that object is destroyed. The workspace, step,
 * focus and objects layers read scene components directly. The functions layer writes call
 * instructions for the active event triggers.
 */
using System;
using System.Text;
using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Builds the runtime context string for an NPC from its SpacesNPC configuration.
    /// Each context layer is evaluated lazily at call time (not cached), because
    /// context changes at runtime (player grabs something, step changes, etc.).
    /// </summary>
    public class SpacesNPCContextBuilder
    {
        /// <summary>
        /// BuildRuntimeContext reads this without a null check, so the config must not be null.
        /// </summary>
        private readonly SpacesNPC npcConfig;
        private IClaraContextAggregator cachedAggregator;
        /// <summary>
        /// Marks that a scan has run. After a scan that finds nothing, FindAggregator returns null
        /// without scanning again, so an aggregator added later is not picked up.
        /// </summary>
        private bool aggregatorSearched;

        /// <summary>
        /// Creates a context builder for a specific NPC configuration.
        /// </summary>
        public SpacesNPCContextBuilder(SpacesNPC npcConfig)
        {
            this.npcConfig = npcConfig;
        }

        /// <summary>
        /// Builds the runtime context string from the NPC's configured context layers.
        /// Returns null if no context layers are enabled or no providers are available.
        /// </summary>
        public string BuildRuntimeContext()
        {
            var layers = npcConfig.ContextLayers;
            // With no layers flagged, nothing is built or searched.
            if (layers == NPCContextLayers.None)
            {
                return null;
            }

            var sb = new StringBuilder();
            // This header text is also what the length check at the end compares against.
            sb.AppendLine("## Laufzeitkontext");

            // Sections always appear in this code order, whatever order the flags were combined
            // in.
            if (layers.HasFlag(NPCContextLayers.Session))
            {
                string sessionCtx = GetSessionContext();
                if (!string.IsNullOrEmpty(sessionCtx))
                {
                    sb.AppendLine("\n### Sitzung");
                    sb.AppendLine(sessionCtx);
                }
            }

            if (layers.HasFlag(NPCContextLayers.Workspace))
            {
                string workspaceCtx = GetWorkspaceContext();
                if (!string.IsNullOrEmpty(workspaceCtx))
                {
                    sb.AppendLine("\n### Arbeitsraum");
                    sb.AppendLine(workspaceCtx);
                }
            }

            if (layers.HasFlag(NPCContextLayers.Step))
            {
                string stepCtx = GetStepContext();
                if (!string.IsNullOrEmpty(stepCtx))
                {
                    sb.AppendLine("\n### Schritt");
                    sb.AppendLine(stepCtx);
                }
            }

            if (layers.HasFlag(NPCContextLayers.Focus))
            {
                string focusCtx = GetFocusContext();
                if (!string.IsNullOrEmpty(focusCtx))
                {
                    sb.AppendLine("\n### Fokus");
                    sb.AppendLine(focusCtx);
                }
            }

            if (layers.HasFlag(NPCContextLayers.Functions))
            {
                string functionsCtx = GetFunctionsContext();
                if (!string.IsNullOrEmpty(functionsCtx))
                {
                    sb.AppendLine("\n### Funktionen");
                    sb.AppendLine(functionsCtx);
                }
            }

            // The Objects flag yields the objects section from the scene's ClaraContextProvider
            // components.
            if (layers.HasFlag(NPCContextLayers.Objects))
            {
                string objectsCtx = GetObjectsContext();
                if (!string.IsNullOrEmpty(objectsCtx))
                {
                    sb.AppendLine("\n### Objekte");
                    sb.AppendLine(objectsCtx);
                }
            }

            if (layers.HasFlag(NPCContextLayers.EventStream))
            {
                string eventStreamCtx = GetEventStreamContext();
                if (!string.IsNullOrEmpty(eventStreamCtx))
                {
                    sb.AppendLine("\n### Ereignisse");
                    sb.AppendLine(eventStreamCtx);
                }
            }

            // After Trim, a header-only result is exactly the header text. Any added section makes
            // it longer, because each section adds at least its heading.
            string result = sb.ToString().Trim();

            // Return null if only the header was written (no actual context)
            if (result.Length <= "## Laufzeitkontext".Length)
            {
                return null;
            }

            return result;
        }

        #region Individual Context Layers

        private string GetSessionContext()
        {
            var aggregator = FindAggregator();
            if (aggregator == null)
            {
                return null;
            }

            // The section heading is "Sitzung". The aggregator check above repeats the one inside
            // the helper.
            return GetContextSectionFromAggregator("Sitzung");
        }

        private string GetWorkspaceContext()
        {
            // Try to find the workspace context holder directly
            var holder = UnityEngine.Object.FindObjectOfType<ClaraWorkspaceContextHolder>();
            // The first holder found is used. If neither its name nor its description is set, the
            // layer contributes nothing.
            if (holder != null && holder.WorkspaceContext != null)
            {
                var ws = holder.WorkspaceContext;
                var sb = new StringBuilder();
                if (!string.IsNullOrEmpty(ws.WorkspaceName))
                {
                    sb.AppendLine($"Name: {ws.WorkspaceName}");
                }
                if (!string.IsNullOrEmpty(ws.WorkspaceDescription))
                {
                    sb.AppendLine($"Beschreibung: {ws.WorkspaceDescription}");
                }

                if (sb.Length > 0)
                {
                    return sb.ToString();
                }
            }

            return null;
        }

        private string GetStepContext()
        {
            // Search for IClaraStepTracker implementations
            var allBehaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            // Scans every active MonoBehaviour on each call. The first tracker that yields any
            // text wins, and trackers with nothing to report are skipped.
            foreach (var mb in allBehaviours)
            {
                if (mb is IClaraStepTracker tracker)
                {
                    var sb = new StringBuilder();
                    // A negative index leaves the lecture line out. Otherwise the raw index is
                    // printed.
                    if (tracker.ActiveLectureIndex >= 0)
                    {
                        sb.AppendLine($"Aktive Lektion: {tracker.ActiveLectureIndex}");
                    }

                    if (!string.IsNullOrEmpty(tracker.CurrentStepDescription))
                    {
                        sb.AppendLine($"Aktueller Schritt: {tracker.CurrentStepDescription}");
                    }

                    if (sb.Length > 0)
                    {
                        return sb.ToString();
                    }
                }
            }

            return null;
        }

        private string GetFocusContext()
        {
            // Search for IClaraFocusProvider implementations
            var allBehaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var mb in allBehaviours)
            {
                if (mb is IClaraFocusProvider provider)
                {
                    var sb = new StringBuilder();

                    // Only argument 0 is queried.
                    var grabbed = provider.GetGrabbedObject(0);
                    if (grabbed != null)
                    {
                        sb.AppendLine($"Greift: {grabbed.DisplayName}");
                    }

                    var hovered = provider.GetHoveredObject();
                    if (hovered != null)
                    {
                        sb.AppendLine($"Zeigt auf: {hovered.DisplayName}");
                    }

                    var gazed = provider.GetGazedObject();
                    if (gazed != null)
                    {
                        sb.AppendLine($"Blickt auf: {gazed.DisplayName}");
                    }

                    // As with the step layer, the first provider that yields any line is used.
                    if (sb.Length > 0)
                    {
                        return sb.ToString();
                    }
                }
            }

            return null;
        }

        private string GetFunctionsContext()
        {
            // Collect all active event triggers.
            var triggers = new System.Collections.Generic.List<ClaraEventTrigger>();
            // Null entries and triggers whose ActiveInContext is false are skipped.
            foreach (var trigger in ClaraEventTrigger.ActiveTriggers)
            {
                if (trigger != null && trigger.ActiveInContext)
                {
                    triggers.Add(trigger);
                }
            }

            // With no usable triggers, the whole block is left out, including the animation_wait
            // instructions.
            if (triggers.Count == 0)
            {
                return null;
            }

            var sb = new StringBuilder();
            // The text is addressed to the language model. It describes inline calls in the form
            // [[name:key=value,...]] and says they are hidden from the user.
            sb.AppendLine("Du kannst Funktionen inline in deiner Antwort aufrufen mit dieser Syntax: [[function:param1=value1,param2=value2]]");
            sb.AppendLine("Funktionen werden ausgefuehrt sobald sie auftauchen und sind fuer den Nutzer NICHT sichtbar.");
            sb.AppendLine();
            sb.AppendLine("#### trigger_event");
            sb.AppendLine("Loest ein Ereignis in der Szene aus (z.B. Animation abspielen, Licht schalten, Tuer oeffnen, Punktzahl melden).");
            sb.AppendLine("WICHTIG: Jede Beschreibung sagt dir, WANN ein Event ausgeloest werden soll. Folge diesen Anweisungen proaktiv — warte nicht, bis der Nutzer dich darum bittet.");
            sb.AppendLine("Parameter:");
            sb.AppendLine("- target (erforderlich): das Attribut event-id des Eintrags");
            sb.AppendLine("- value (optional): typisierter Wert. Erforderlich wenn der Eintrag ein Attribut value-type=\"int|float|string|bool\" hat.");
            sb.AppendLine("Syntax: [[trigger_event:target=EventId]] oder [[trigger_event:target=EventId,value=42]]");
            sb.AppendLine();
            sb.AppendLine("Verfuegbare Ereignisse (lies jede Beschreibung — sie sagt dir wann du es nutzen sollst):");

            foreach (var trigger in triggers)
            {
                // Each trigger supplies its own line, which carries the event-id and optional
                // value-type attributes that the instructions above refer to.
                sb.AppendLine(trigger.BuildContextDescription());
            }

            sb.AppendLine();
            sb.AppendLine("#### animation_wait");
            sb.AppendLine("Pausiert vor dem naechsten queued Function Call. Nutze dies, um mehrere trigger_event-Aufrufe mit Abstand auszuloesen (z.B. Bewegung, kurze Pause, naechste Bewegung).");
            sb.AppendLine("Parameter:");
            sb.AppendLine("- duration (erforderlich): Wartezeit in Sekunden");
            sb.AppendLine("Syntax: [[animation_wait:duration=2]]");
            sb.AppendLine("Beispiel: [[trigger_event:target=move,value=t_shirts]] [[animation_wait:duration=3]] [[trigger_event:target=move,value=spiegel]]");

            return sb.ToString();
        }

        private string GetObjectsContext()
        {
            // Every active provider gets a line, including those without a description, which show
            // only their display name.
            var providers = UnityEngine.Object.FindObjectsOfType<ClaraContextProvider>();
            if (providers.Length == 0)
            {
                return null;
            }

            var sb = new StringBuilder();
            foreach (var provider in providers)
            {
                string description = provider.Description;
                if (!string.IsNullOrEmpty(description))
                {
                    sb.AppendLine($"- {provider.DisplayName}: {description}");
                }
                else
                {
                    sb.AppendLine($"- {provider.DisplayName}");
                }
            }

            return sb.Length > 0 ? sb.ToString() : null;
        }

        private string GetEventStreamContext()
        {
            // Uses the same "Ereignisse" heading that this builder gives the section.
            return GetContextSectionFromAggregator("Ereignisse");
        }

        #endregion

        #region Helpers

        private IClaraContextAggregator FindAggregator()
        {
            if (cachedAggregator != null)
            {
                // A destroyed Unity object still passes a null check through the
                // interface reference, so confirm liveness via UnityEngine.Object.
                if (cachedAggregator is UnityEngine.Object uobj && uobj == null)
                {
                    // Resetting both fields makes the next call scan again instead of returning
                    // the destroyed instance.
                    cachedAggregator = null;
                    aggregatorSearched = false;
                }
                else
                {
                    return cachedAggregator;
                }
            }

            if (aggregatorSearched)
            {
                return null;
            }

            aggregatorSearched = true;
            // Takes the first MonoBehaviour in the scan result that implements the interface.
            var behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var mb in behaviours)
            {
                if (mb is IClaraContextAggregator aggregator)
                {
                    cachedAggregator = aggregator;
                    return aggregator;
                }
            }

            return null;
        }

        private string GetContextSectionFromAggregator(string sectionName)
        {
            var aggregator = FindAggregator();
            if (aggregator == null)
            {
                return null;
            }

            // The aggregator's whole context is rebuilt on every call, so flagging both Session
            // and EventStream builds it twice.
            string fullContext = aggregator.BuildRuntimeContext();
            if (string.IsNullOrEmpty(fullContext))
            {
                return null;
            }

            // Extract the named ### section
            string marker = $"### {sectionName}";
            // Matches the first heading that starts with the name, so the marker "### Sitzung"
            // would also match a longer heading beginning with "Sitzung".
            int startIdx = fullContext.IndexOf(marker);
            if (startIdx < 0)
            {
                return null;
            }

            startIdx += marker.Length;
            // The section ends at the next line that starts with "###", or at the end of the text.
            // Example: "### Sitzung\nUser: A\n### Schritt\n…" yields "User: A".
            int endIdx = fullContext.IndexOf("\n###", startIdx);
            if (endIdx < 0)
            {
                endIdx = fullContext.Length;
            }

            // Trim drops the line break after the marker and any trailing whitespace. A heading
            // with no body gives null.
            string section = fullContext.Substring(startIdx, endIdx - startIdx).Trim();
            return string.IsNullOrEmpty(section) ? null : section;
        }

        #endregion
    }
}

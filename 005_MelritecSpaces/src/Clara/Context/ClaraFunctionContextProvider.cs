/*
 * Builds, on each request, a German-language block wrapped in <local_functions> tags that tells
 * the AI which inline markers such as [[point:...]] it may place in its reply text.
 * BuildContextDescription always writes the sections for pointing, animation, space navigation and
 * screenshots. It adds the event-trigger and context-recall sections only when
 * ClaraEventTrigger.ActiveTriggers and ClaraResponseContextCache.List() yield entries, and ends
 * with the animation state read from a ClaraAnimationQueueController found in the scene. The first
 * enabled component claims the static Instance in OnEnable and releases it in OnDisable, so
 * callers can reach the builder without a scene reference.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Builds the description of the local functions (pointing, event triggers, cached
    /// context recall, animations, space navigation and screenshots) that the AI may
    /// call inline in its response text.
    /// </summary>
    public class ClaraFunctionContextProvider : MonoBehaviour
    {
        /// <summary>
        /// Only the Log helper reads this flag; switching it on leaves the text returned by
        /// BuildContextDescription unchanged.
        /// </summary>
        [SerializeField]
        [Header("Debug")]
        private bool debugMode = false;

        /// <summary>
        /// Null whenever no component holds the slot, so callers must check it. A duplicate that
        /// was enabled while another held the slot stays unregistered after that one is disabled,
        /// until the duplicate itself is re-enabled.
        /// </summary>
        public static ClaraFunctionContextProvider Instance { get; private set; }

        /// <summary>
        /// Returns one string with sections in a fixed order: point, trigger_event, recall_context,
        /// animate, animation_wait, stop_animation, enter_space, take_screenshot, animation_notes,
        /// animation_state. Each section ends with a blank line. The text depends on scene state at
        /// the moment of the call, so it should be rebuilt per turn rather than cached.
        /// </summary>
        public string BuildContextDescription()
        {
            var sb = new StringBuilder();

            sb.AppendLine("<local_functions>");
            // The intro warns the model that functions can be missing from turn to turn, which
            // matches the conditional trigger, recall and animation-state sections below.
            sb.AppendLine("Diese Funktionen rufst du direkt im Antworttext auf. Sie werden ausgeführt, sobald der Stream die jeweilige Markierung erreicht, und sind für den Nutzer nicht sichtbar. Die Liste wird bei jedem Turn frisch aufgebaut — je nach Situation können einzelne Funktionen fehlen, falls sie gerade nicht zutreffen.");
            sb.AppendLine();

            // Built-in: point function
            sb.AppendLine("<function name=\"point\">");
            // Placing the marker before the noun lets the pointing ray start as that word is
            // spoken, because markers run when the stream reaches them.
            sb.AppendLine(
                "Zeigt auf ein Objekt im Raum, indem es markiert wird und falls dein Avatar aktiv ist, du darauf zeigst und ein Strahl von deiner Hand zu dem Objekt erscheint. Platziere die Markierung im Antworttext direkt vor dem Wort, das das Objekt benennt — so beginnt der Strahl, sobald du das Wort aussprichst.");
            sb.AppendLine("Parameter:");
            sb.AppendLine("- target (erforderlich): TargetId des Objekts");
            sb.AppendLine("- duration (optional, Standard: 3.0): Dauer in Sekunden");
            // The examples set the syntax the model copies: double brackets, the function name, a
            // colon, then comma-separated key=value pairs.
            sb.AppendLine("Beispiel: [[point:target=Microscope,duration=2.5]]");
            sb.AppendLine();
            sb.AppendLine("Mehrere Marker hintereinander werden der Reihe nach abgearbeitet:");
            sb.AppendLine("\"Schau zuerst auf das [[point:target=Microscope,duration=3]]Mikroskop, dann auf die [[point:target=Sample,duration=3]]Probe.\"");
            sb.AppendLine();
            sb.AppendLine("Alle Objekte mit ContextProvider sind gültige point-Ziele. Den aktuellen Fokus findest du im <situation>-Block; die vollständige Liste liefert get_objects.");
            sb.AppendLine("</function>");
            sb.AppendLine();

            // ── Event triggers (room-author-defined functions) ────────────────
            // Only triggers that are active in the current context are listed.
            var localTriggers = ClaraEventTrigger.ActiveTriggers
                .Where(t => t != null && t.ActiveInContext)
                .ToList();
            // Null triggers and those not active in the current context are dropped first. If none
            // remain, the whole trigger_event section is left out, so the model is never offered a
            // function with no valid targets.
            if (localTriggers.Count > 0)
            {
                sb.AppendLine("<function name=\"trigger_event\">");
                // The header tells the model to read the event-id and optional value-type
                // attributes from each entry, so every trigger's own description has to provide
                // them.
                sb.AppendLine("Löst ein im Raum hinterlegtes Ereignis aus (Animation abspielen, Lichter schalten, Türen öffnen, Score melden). WICHTIG: Der Inhalt jedes <trigger-event>-Eintrags unten beschreibt, wann du ihn auslösen sollst — handle proaktiv, sobald der Gesprächskontext passt, ohne auf eine explizite Aufforderung zu warten.");
                sb.AppendLine("Parameter:");
                sb.AppendLine("- target (erforderlich): das Attribut event-id des Eintrags");
                sb.AppendLine("- value (optional): Typisierter Wert, falls der Eintrag ein Attribut value-type=\"int|float|string|bool\" hat. Verwende exakt den dort angegebenen Typ.");
                sb.AppendLine("Syntax: [[trigger_event:target=EventId]] oder [[trigger_event:target=EventId,value=42]]");
                sb.AppendLine();
                sb.AppendLine("Verfügbare Event-Trigger (jeden Eintrag aufmerksam lesen — er sagt dir, wann er zu nutzen ist):");
                // One line per trigger, in the order ActiveTriggers yields them after filtering.
                foreach (var trigger in localTriggers)
                    sb.AppendLine(trigger.BuildContextDescription());

                sb.AppendLine("</function>");
                sb.AppendLine();
            }

            // ── recall_context — replay of cached context entries ─────────────
            var cachedContexts = ClaraResponseContextCache.List();
            // Each cached entry is a (key, preview) pair. For example, ("ss_a1b2c3d4", "Bemerkung
            // zum Mikroskop") becomes the line "- ss_a1b2c3d4: Bemerkung zum Mikroskop". With an
            // empty cache the recall function is not offered.
            if (cachedContexts.Count > 0)
            {
                sb.AppendLine("<function name=\"recall_context\">");
                sb.AppendLine("Holt den Kontext zurück, der dir bei einer früheren, von dir selbst initiierten Aussage zugrunde lag (z.B. eine spontane Bemerkung, die du im Verlauf gemacht hast). Nutze dies, wenn der Nutzer wissen will, warum du etwas gesagt hast oder worauf du dich bezogen hast.");
                sb.AppendLine("Parameter:");
                sb.AppendLine("- key (erforderlich): Einer der unten gelisteten Schlüssel");
                sb.AppendLine("Syntax: [[recall_context:key=ss_xxxxxxxx]]");
                sb.AppendLine();
                sb.AppendLine("Verfügbare Kontexte:");
                foreach (var (key, preview) in cachedContexts)
                    sb.AppendLine($"- {key}: {preview}");
                sb.AppendLine("</function>");
                sb.AppendLine();
            }

            // ── Built-in: animation functions ────────────────────────────────
            sb.AppendLine("<function name=\"animate\">");
            // The prompt tells the model that animate calls queue one after another, so chaining
            // several markers plays them in sequence.
            sb.AppendLine("Spielt eine Körper-Animation ab. Deine Gesichts-Animation läuft unabhängig weiter — nur der Körper ist betroffen. Mehrere animate-Aufrufe werden in einer Warteschlange abgearbeitet, jeder wartet, bis der vorherige fertig ist.");
            sb.AppendLine("Parameter:");
            sb.AppendLine("- name (erforderlich): Name der Animation, siehe Liste unten.");
            sb.AppendLine("- duration (optional, Standard: 10): Wie lange eine Loop-Animation läuft (in Sekunden). Bei Einmal-Gesten ignoriert.");
            sb.AppendLine();
            sb.AppendLine("Verfügbare Animationen:");
            // The gesture and dance names are fixed text here. The model can only request names
            // that appear in these two lines.
            sb.AppendLine("- Gesten (einmalig): wave, wave2, wave3, laugh, nod, head_shake, shrug, thumbs_up, thumbs_down, victory, yawn, stumble");
            sb.AppendLine("- Tänze (loopen bis Dauer abgelaufen): chicken_dance, maraschino, hip_hop, hip_hop_2, hip_hop_3, rumba, samba, twist");
            sb.AppendLine();
            sb.AppendLine("Beispiele:");
            sb.AppendLine("  [[animate:name=wave]] — einmal winken");
            sb.AppendLine("  [[animate:name=hip_hop,duration=15]] — 15 Sekunden HipHop tanzen");
            sb.AppendLine("  [[animate:name=thumbs_up]][[animate:name=nod]] — Daumen hoch, dann nicken (in Warteschlange)");
            sb.AppendLine("</function>");
            sb.AppendLine();

            // animation_wait is described as a pause between queued animate calls, and the example
            // shows it sitting between two of them.
            sb.AppendLine("<function name=\"animation_wait\">");
            sb.AppendLine("Fügt eine Pause zwischen zwei animate-Aufrufen ein. Während der Pause läuft deine Sprech-Animation weiter, falls du noch redest.");
            sb.AppendLine("Parameter:");
            sb.AppendLine("- duration (optional, Standard: 2): Pause in Sekunden");
            sb.AppendLine("Beispiel: [[animate:name=wave]][[animation_wait:duration=3]][[animate:name=nod]]");
            sb.AppendLine("</function>");
            sb.AppendLine();

            // This marker takes no parameters, so its syntax has no colon, unlike the other
            // functions.
            sb.AppendLine("<function name=\"stop_animation\">");
            sb.AppendLine("Stoppt die aktuelle Animation sofort und leert die gesamte Warteschlange. Nutze dies, wenn der Nutzer dich auffordert, mit dem Tanzen oder Bewegen aufzuhören.");
            sb.AppendLine("Beispiel: [[stop_animation]]");
            sb.AppendLine("</function>");
            sb.AppendLine();

            sb.AppendLine("<function name=\"enter_space\">");
            // Two modes apply: workspace and content only open the selection popup and leave
            // joining to the user, while campus and startroom move the user directly.
            sb.AppendLine("Öffnet bei workspace und content das Raum-Auswahlmenü mit dem gewählten Space vorausgewählt — genau das gleiche Popup, das auch bei einem Invite-Code oder Klick auf einen Space-Namen erscheint, mit Beschreibung und Einzel-/Mehrspieler-Buttons. Falls das Hauptmenü zu ist, wird es mit aufgeklappt. Der Nutzer klickt den Join-Button selbst.");
            // Both WICHTIG lines pin down the model's behaviour: open the menu without asking, but
            // never claim to enter a workspace or content space directly.
            sb.AppendLine("WICHTIG: Frage NIE nach Erlaubnis, bevor du das Menü öffnest — wenn ein Nutzer einen Space erwähnt, dorthin will, sich umsehen möchte, oder dich nach Details fragt, RUF enter_space direkt auf, OHNE Rückfrage. Das Öffnen des Menüs ist harmlos und sofort rückgängig zu machen.");
            sb.AppendLine("WICHTIG: Bei workspace und content bringst du den Nutzer NIEMALS direkt rein — du öffnest IMMER nur das Menü und überlässt den Join-Klick dem Nutzer. Es gibt keine Möglichkeit, einen Workspace oder Lerninhalt direkt zu betreten; auch wenn der Nutzer ausdrücklich \"bring mich direkt rein\" sagt, öffnest du das Menü und bittest ihn, selbst auf Join zu klicken. (Nur campus und startroom führen direkt hin — siehe unten.)");
            sb.AppendLine("Parameter:");
            sb.AppendLine("- type (erforderlich): workspace | content | startroom | campus");
            sb.AppendLine("- identifier (erforderlich bei workspace/content): Die ID aus list_spaces. Workspace-Identifier für type=workspace, assetBundleName für type=content. Nicht nötig für startroom oder campus.");
            // multiuser is documented as relevant only for the direct campus entry.
            sb.AppendLine("- multiuser (optional, Standard true): true | false. Wird nur beim direkten Campus-Einstieg ausgewertet; beim Menü (workspace/content) wählt der Nutzer selbst.");
            sb.AppendLine("Hinweise:");
            sb.AppendLine("- type=startroom: Es gibt kein Auswahlmenü für den Startraum — der Aufruf führt den Nutzer immer direkt dorthin (wie der Home-Button).");
            sb.AppendLine("- type=campus: Bringt den Nutzer direkt zu seinem Event-Campus (wie der Home-Button, kein Menü).");
            sb.AppendLine("Beispiele (workspace/content — Menü öffnen, der Nutzer klickt Join):");
            sb.AppendLine("  \"Hier ist das Cell Lab — klick auf den Join-Button, wenn du rein willst.\" [[enter_space:type=workspace,identifier=ws-uuid]]");
            sb.AppendLine("  \"Hier ist der Lerninhalts-Raum X.\" [[enter_space:type=content,identifier=19e7d786471c7d9c69f4628fcd88df6f]]");
            sb.AppendLine("Beispiele (campus/startroom — direkter Einstieg, kein Menü):");
            sb.AppendLine("  \"Ich bringe dich zu deinem Campus.\" [[enter_space:type=campus]]");
            sb.AppendLine("  \"Ich bringe dich zurück in den Startraum.\" [[enter_space:type=startroom]]");
            sb.AppendLine("</function>");
            sb.AppendLine();

            sb.AppendLine("<function name=\"take_screenshot\">");
            // The description states that the model never receives the captured image, which keeps
            // it from describing content it cannot see.
            sb.AppendLine("Löst die Screenshot-Funktion der App aus: ein rotes Aufnahmesignal, drei langsame und dann drei schnelle Pieptöne, ein Verschlussgeräusch und ein Blitz; das Bild wird anschließend automatisch ins Medienzentrum des Nutzers hochgeladen. Du bekommst das Bild selbst nicht zu sehen — beschreibe niemals seinen Inhalt. Nutze die Funktion, wenn der Nutzer dich bittet, eine Aufnahme oder Erinnerung zu speichern.");
            sb.AppendLine("Parameter: keine.");
            sb.AppendLine("Beispiel: \"Halt mal kurz still, ich mache einen Screenshot.\" [[take_screenshot]]");
            sb.AppendLine("</function>");
            sb.AppendLine();

            // These notes are always emitted, independent of whether an animation controller
            // exists in the scene.
            sb.AppendLine("<animation_notes>");
            sb.AppendLine("- Du kannst [[point:...]] gleichzeitig mit einer Animation nutzen — Zeigen funktioniert unabhängig.");
            sb.AppendLine("- Deine Gesichts-Animation (Mund, Augen, Blinzeln) läuft während Körper-Animationen immer weiter.");
            sb.AppendLine("- Wenn eine Animation endet und du noch sprichst, läuft deine Sprech-Animation automatisch weiter.");
            sb.AppendLine("- Tanz-Animationen loopen kontinuierlich bis ihre duration abläuft. Gesten laufen einmal.");
            sb.AppendLine("- Manchmal spielst du zufällige Idle-Animationen, wenn du gerade nicht redest oder dich bewegst. Du weißt, welche Animation gerade läuft und welche zuletzt lief. Wenn der Nutzer dich auf deine Bewegung oder einen Tanz anspricht, beziehe dich natürlich darauf. Falls er um eine Wiederholung bittet, nutze [[animate:...]] mit demselben Namen.");
            sb.AppendLine("</animation_notes>");
            sb.AppendLine();

            // Animation state injected directly into function context
            var animController = FindObjectOfType<ClaraAnimationQueueController>();
            // FindObjectOfType runs on every call. If no controller exists, or its state text is
            // null or empty, the animation_state block is omitted entirely.
            if (animController != null)
            {
                string animState = animController.GetAnimationStateContext();
                if (!string.IsNullOrEmpty(animState))
                {
                    sb.AppendLine("<animation_state>");
                    // TrimEnd strips trailing whitespace and newlines so the closing tag follows
                    // directly, with no blank line inside the block.
                    sb.AppendLine(animState.TrimEnd());
                    sb.AppendLine("</animation_state>");
                }
            }

            // Append rather than AppendLine, so the returned string ends exactly at the closing
            // tag with no trailing newline.
            sb.Append("</local_functions>");
            return sb.ToString();
        }

        private void OnEnable()
        {
            // A second enabled instance only logs a warning and leaves the existing registration
            // in place.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[ClaraFunctionContextProvider] Multiple instances detected.");
                return;
            }
            Instance = this;
        }

        private void OnDisable()
        {
            // Only the registered instance clears the slot, so disabling a duplicate does not
            // unregister the active one.
            if (Instance == this)
                Instance = null;
        }

        private void Log(string message)
        {
            // Messages are prefixed with the class name and are written only when debugMode is set
            // in the inspector.
            if (debugMode)
                Debug.Log($"[ClaraFunctionContextProvider] {message}");
        }
    }
}

/*
 * Writes a local text dump of each request sent to Clara while a session-scoped switch is on. A
 * chat message equal to the command flips the switch through Toggle and SetActive. The first
 * activation subscribes to active-scene changes, and any scene change turns the switch back off.
 * While the switch is active, RecordRequest builds a sectioned text file from the message, world,
 * situation and history, writes it under the persistent data folder, prunes the oldest files
 * beyond the cap, and opens the folder once per activation. A failed dump is only logged as a
 * warning.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Pro-Nutzer-Debug-Dump der an Clara gesendeten Anfragen.
    /// Per Chat-Befehl „/debuglog" an/aus (nur für die aktuelle App-/Szenen-Sitzung).
    /// Ist er aktiv, landet der Kontext jeder Anfrage (Nachricht, Verlauf, World,
    /// Situation — ohne die App-internen Funktionsdefinitionen) in einem Ordner unterhalb
    /// des app-persistenten Verzeichnisses; ein Szenenwechsel schaltet ihn wieder ab.
    /// Datenschutzneutral: nur lokale Textdateien, kein automatischer Upload.
    /// </summary>
    public static class ClaraDebugLog
    {
        public const string ChatCommand = "/debuglog";
        const string Subfolder = "ClaraDebug";
        /// <summary>
        /// Cap on the number of files kept in the folder. Prune counts every file there, not only
        /// request dumps, so 203 files means the 3 oldest by name are deleted.
        /// </summary>
        const int MaxFiles = 200;

        /// <summary>
        /// Keeps the scene handler subscribed at most once. It is never unsubscribed, so
        /// HandleSceneChanged ignores changes while the switch is off.
        /// </summary>
        static bool sceneHookInstalled;
        /// <summary>
        /// Reset on every state change, so each new activation opens the folder again at its first
        /// dump.
        /// </summary>
        static bool folderRevealed;
        /// <summary>
        /// Never reset, so numbering continues across activations within the process and keeps
        /// names distinct when two dumps fall in the same second.
        /// </summary>
        static int turnCounter;

        public static bool Active { get; private set; }

        /// <summary>Zielordner der Debug-Dateien (Anzeige in der Nutzerkonfiguration).</summary>
        public static string OutputFolder =>
            Path.Combine(Application.persistentDataPath, Subfolder);

        /// <summary>Erkennt den Chat-Befehl (die ganze Nachricht, ohne Groß-/Kleinschreibung).</summary>
        public static bool IsCommand(string message) =>
            !string.IsNullOrEmpty(message) &&
            string.Equals(message.Trim(), ChatCommand, StringComparison.OrdinalIgnoreCase);

        /// <summary>Invertiert den Schalter; gibt den neuen Zustand zurück.</summary>
        public static bool Toggle()
        {
            SetActive(!Active);
            return Active;
        }

        public static void SetActive(bool value)
        {
            // Returning early keeps repeated calls with the same value from resetting
            // folderRevealed or logging again.
            if (Active == value) return;
            Active = value;
            folderRevealed = false;
            if (Active && !sceneHookInstalled)
            {
                sceneHookInstalled = true;
                SceneManager.activeSceneChanged += HandleSceneChanged;
            }
            Debug.Log($"[ClaraDebugLog] {(Active ? "aktiviert" : "deaktiviert")} — Ordner: {OutputFolder}");
        }

        static void HandleSceneChanged(Scene from, Scene to)
        {
            if (Active) SetActive(false);
        }

        /// <summary>Schreibt eine Datei „JJJJMMTT_HHMMSS_NNN_request.txt" mit dem Inhalt der Anfrage.</summary>
        public static void RecordRequest(string userMessage,
                                         IList<KeyValuePair<string, string>> history,
                                         string world, string situation)
        {
            if (!Active) return;
            try
            {
                string folder = OutputFolder;
                Directory.CreateDirectory(folder);
                // Incremented before the name is built. The 000 format pads to three digits, so 7
                // becomes 007, while values above 999 just grow longer.
                turnCounter++;
                string path = Path.Combine(folder,
                    $"{DateTime.Now:yyyyMMdd_HHmmss}_{turnCounter:000}_request.txt");

                var sb = new StringBuilder();
                sb.AppendLine($"Clara Debug Log — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine($"Szene: {SceneManager.GetActiveScene().name}");
                sb.AppendLine("(Nur inhaltlicher Kontext der Anfrage — App-interne Funktionsdefinitionen, System-Prompt und Header sind nicht enthalten.)");
                sb.AppendLine();
                sb.AppendLine(Section("NACHRICHT DES NUTZERS"));
                // A null message still yields an empty line, so this section is always present,
                // unlike world and situation, which AppendBlock drops when null or empty.
                sb.AppendLine(userMessage ?? "");
                AppendBlock(sb, "WELT (world)", world);
                AppendBlock(sb, "SITUATION (situation)", situation);
                if (history != null && history.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(Section($"VERLAUF ({history.Count} Nachrichten, mitgesendet)"));
                    foreach (var h in history)
                    {
                        sb.AppendLine($"--- {h.Key} ---");
                        sb.AppendLine(h.Value);
                    }
                }
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                // Pruning runs after the write, so the new file counts toward the cap.
                Prune(folder);
                RevealFolderOnce(folder);
                Debug.Log($"[ClaraDebugLog] Anfrage gespeichert → {path}");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ClaraDebugLog] Dump fehlgeschlagen: {e.Message}");
            }
        }

        static void AppendBlock(StringBuilder sb, string title, string body)
        {
            if (string.IsNullOrEmpty(body)) return;
            sb.AppendLine();
            sb.AppendLine(Section(title));
            sb.AppendLine(body);
        }

        static string Section(string title) => $"==================== {title} ====================";

        static void Prune(string folder)
        {
            string[] files = Directory.GetFiles(folder);
            if (files.Length <= MaxFiles) return;
            // Ordinal order is chronological because each name begins with the yyyyMMdd_HHmmss
            // stamp and all paths share the same folder prefix.
            Array.Sort(files, StringComparer.Ordinal); // Zeitstempel am Dateianfang → chronologisch
            for (int i = 0; i < files.Length - MaxFiles; i++)
            {
                // A failed delete is ignored. The file stays and is deleted by a later prune.
                try { File.Delete(files[i]); } catch { }
            }
        }

        static void RevealFolderOnce(string folder)
        {
            if (folderRevealed) return;
            // Set before the attempt, so a failing open is not retried on every later dump.
            folderRevealed = true;
            try
            {
                // Application.OpenURL akzeptiert file://-URLs (macOS/Windows/Linux Desktop).
                var uri = new Uri(Path.GetFullPath(folder));
                // The absolute path is turned into a file URI, which OpenURL hands to the desktop
                // to show the folder.
                Application.OpenURL(uri.AbsoluteUri);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[ClaraDebugLog] Ordner konnte nicht geöffnet werden: {e.Message}");
            }
        }
    }
}

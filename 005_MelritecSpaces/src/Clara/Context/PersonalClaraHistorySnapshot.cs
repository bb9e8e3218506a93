using System.Collections.Generic;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Plain-object stash for the local player's PERSONAL Clara conversation.
    ///
    /// Pure data — no MonoBehaviour. Holds:
    ///   - A deep-copied snapshot of <see cref="ClaraConversationHistory"/>
    ///     created by <see cref="Save"/>.
    ///   - A flag telling whether a snapshot is currently held.
    /// </summary>
    public class PersonalClaraHistorySnapshot
    {
        private List<ClaraConversationHistory.ConversationEntry> savedEntries;
        private bool hasSnapshot;

        /// <summary>True between a Save() and the matching Restore(). Cleared by Restore() itself.</summary>
        public bool HasSnapshot => hasSnapshot;

        /// <summary>
        /// Stash a deep copy of the current personal history.
        /// </summary>
        public void Save()
        {
            var history = ClaraConversationHistory.Instance;
            if (history == null)
            {
                // With no history store nothing is saved and HasSnapshot keeps its previous value,
                // so an older snapshot survives.
                return;
            }
            var src = history.GetHistory();
            // Each entry is rebuilt from its role, content and source, so later edits to the live
            // history don't alter the snapshot.
            savedEntries = new List<ClaraConversationHistory.ConversationEntry>(src.Count);
            foreach (var entry in src)
            {
                savedEntries.Add(new ClaraConversationHistory.ConversationEntry(entry.MessageRole, entry.Content, entry.MessageSource));
            }
            hasSnapshot = true;
        }

        /// <summary>
        /// Restore the saved personal conversation into the
        /// ClaraConversationHistory store, then ask <paramref name="chatManager"/>
        /// to rebuild its visible chat bubbles from the restored entries.
        /// Cleared after restore. The chat manager may be null
        /// (history-only restore).
        /// </summary>
        public void Restore(ClaraChatManager chatManager)
        {
            // Without a snapshot, Restore is a no-op and leaves the live history untouched.
            if (!hasSnapshot || savedEntries == null)
            {
                return;
            }
            ClaraConversationHistory history = ClaraConversationHistory.Instance;
            if (history == null)
            {
                // Returning here keeps the stash, so a later Restore can still succeed once the
                // store exists.
                return;
            }

            // Replace store contents.
            history.Clear();
            foreach (var entry in savedEntries)
            {
                // Entries are re-added through the store's own Add methods, in their original
                // order; System messages drop their source because AddSystemMessage takes none.
                // Roles outside these three are skipped.
                switch (entry.MessageRole)
                {
                    case ClaraConversationHistory.ConversationEntry.Role.User:
                        history.AddUserMessage(entry.Content, entry.MessageSource);
                        break;
                    case ClaraConversationHistory.ConversationEntry.Role.Clara:
                        history.AddClaraMessage(entry.Content, entry.MessageSource);
                        break;
                    case ClaraConversationHistory.ConversationEntry.Role.System:
                        history.AddSystemMessage(entry.Content);
                        break;
                }
            }

            // Rebuild visible chat bubbles via ClaraChatManager.
            chatManager?.RebuildChatFromHistory();

            // Restored — clear the stash.
            savedEntries = null;
            // Clearing makes Restore one-shot: a second call does nothing until Save runs again.
            hasSnapshot = false;
        }
    }
}

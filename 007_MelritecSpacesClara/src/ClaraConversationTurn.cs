using System;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Owner of conversation-turn state.
    ///
    /// A "turn" is a window during which a response is expected.
    /// Subscribers listen to <see cref="OnStarted"/> and <see cref="OnEnded"/>
    /// rather than each holding their own pending-request flags.
    /// </summary>
    internal sealed class ClaraConversationTurn
    {
        /// <summary>True while a turn is active.</summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Fires once when a turn begins.
        /// Subscribers use this to mark themselves as expecting a response.
        /// </summary>
        public event Action OnStarted;

        /// <summary>
        /// Fires when a turn closes.
        /// Subscribers use this to flush & reset their own per-response state.
        /// </summary>
        public event Action OnEnded;

        /// <summary>
        /// Start a turn. No-op if a turn is already active (a second request
        /// during an active turn is dropped without firing a redundant event).
        /// </summary>
        public void Start()
        {
            // The event fires only on an inactive-to-active change, so subscribers are never told
            // twice about the same turn.
            if (IsActive)
            {
                return;
            }

            IsActive = true;
            OnStarted?.Invoke();
        }

        /// <summary>
        /// End the active turn. No-op if no turn is active (idempotent so the
        /// caller doesn't have to check first).
        /// </summary>
        public void End()
        {
            // OnEnded fires at most once per started turn, however often End is called.
            if (!IsActive)
            {
                return;
            }

            IsActive = false;
            OnEnded?.Invoke();
        }

        /// <summary>
        /// End the active turn without notifying subscribers.
        /// </summary>
        public void ResetSilently()
        {
            // Clears the turn without raising OnEnded, so subscribers keep their per-response
            // state until the next OnStarted.
            IsActive = false;
        }
    }
}

/*
 * Provides static player-joined and player-left events and, when a scene instance exists, fires
 * them about 0.1 s late via that instance's Invoke or coroutines. The first GlobalEvents to wake
 * becomes the shared instance. When no instance exists, each send logs a warning and raises its
 * events at once. SendPlayerLeftEvent(player) builds on the parameterless overload, so it also
 * raises OnAnyPlayerLeft.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Spaces.Common
{
    public class GlobalEvents : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and used by the static senders to run delays; while null, every
        /// event fires synchronously.
        /// </summary>
        public static GlobalEvents instance;

        public static event Action<SpacesPlayer> OnPlayerJoined;
        public static event Action<SpacesPlayer> OnPlayerLeft;
        public static event Action OnAnyPlayerLeft;

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                // A later copy destroys its whole GameObject, not just this component, so only one
                // instance keeps running delays.
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Sends an Event with a short Delay to give the UI time to update
        /// </summary>
        public static void SendPlayerLeftEvent()
        {
            if (instance != null)
            {
                // Invoke looks the method up by this string, so renaming
                // SendPlayerLeftEventInternal silently stops the delayed event.
                instance.Invoke("SendPlayerLeftEventInternal", 0.1f);
            }
            else
            {
                Debug.LogWarning("Could not delay event propagation, missing instance!");
                OnAnyPlayerLeft?.Invoke();
            }
        }

        public void SendPlayerLeftEventInternal()
        {
            OnAnyPlayerLeft?.Invoke();
        }

        /// <summary>
        /// Sends the Events for any player left and for the specified player with Delay,
        /// sometimes ui breaks if event is propagated directly.
        /// </summary>
        public static void SendPlayerLeftEvent(SpacesPlayer player)
        {
            if (instance != null)
            {
                instance.StartCoroutine(SendPlayerLeftEventDelayed(player));
            }
            else
            {
                Debug.LogWarning("Could not delay event propagation, missing instance!");

                SendPlayerLeftEvent();
                OnPlayerLeft?.Invoke(player);
            }
        }

        private static IEnumerator SendPlayerLeftEventDelayed(SpacesPlayer player)
        {
            yield return new WaitForSeconds(0.1f);

            // This goes through the delayed overload again, so with an instance OnPlayerLeft fires
            // at about 0.1 s and OnAnyPlayerLeft at about 0.2 s after the call.
            SendPlayerLeftEvent();
            OnPlayerLeft?.Invoke(player);
        }

        public static void SendPlayerJoinedEvent(SpacesPlayer player)
        {
            if (instance != null)
            {
                instance.StartCoroutine(SendPlayerJoinedEventDelayed(player));
            }
            else
            {
                Debug.LogWarning("Could not delay event propagation, missing instance!");
                OnPlayerJoined?.Invoke(player);
            }
        }

        private static IEnumerator SendPlayerJoinedEventDelayed(SpacesPlayer player)
        {
            yield return new WaitForSeconds(0.1f);
            OnPlayerJoined?.Invoke(player);
        }
    }
}

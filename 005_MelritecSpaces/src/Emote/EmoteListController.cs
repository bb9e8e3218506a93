/*
 * Builds one button per emote from the container that matches the selected locale, and rebuilds
 * the buttons whenever the locale changes. Start spawns the first set and then subscribes to
 * locale changes, and OnDestroy unsubscribes. currentButtons records every spawned button so that
 * a refresh can destroy the old set before spawning the new one. A click passes through a shared
 * cooldown and then asks the EmoteSpawner under the local player to spawn the emote by name.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Spaces.Common;

namespace Melritec.Spaces.Emote
{
    public class EmoteListController : MonoBehaviour
    {
        [SerializeField] EmotesContainer[] languageContainers;

        [SerializeField] private GameObject emoteButtonPrefab;
        [SerializeField] private Transform emoteContentHolder;
        /// <summary>
        /// Minimum seconds between accepted clicks, across all buttons. With lastSpawnTime starting
        /// at 0, clicks are accepted once Time.time reaches 0.2.
        /// </summary>
        private float spawnCooldown = 0.2f;
        private float lastSpawnTime = 0f;

        private List<GameObject> currentButtons = new List<GameObject>();

        private EmotesContainer CurrentContainer
        {
            get
            {
                var targetLocale = LocalizationSettings.SelectedLocale;
                foreach (var c in languageContainers)
                {
                    if (c.languageCode == targetLocale.Identifier.Code)
                        return c;
                }
                Debug.LogWarning($"No emote container found for language {targetLocale.Identifier.Code}. Using fallback.");
                // Falls back to the first container. It returns null only when the array is empty,
                // and SpawnEmoteButtons then logs an error and spawns nothing.
                return languageContainers.Length > 0 ? languageContainers[0] : null;
            }
        }

        private void Start()
        {
            SpawnEmoteButtons();
            LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
        }

        private void OnDestroy()
        {
            LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        }

        private void OnLocaleChanged(Locale locale)
        {
            RefreshEmoteButtons();
        }

        private void RefreshEmoteButtons()
        {
            // Clearing first keeps buttons for the previous language from staying next to the new
            // ones.
            ClearCurrentButtons();
            SpawnEmoteButtons();
        }

        private void ClearCurrentButtons()
        {
            foreach (var button in currentButtons)
            {
                Destroy(button);
            }
            currentButtons.Clear();
        }

        private void SpawnEmoteButtons()
        {
            var container = CurrentContainer;
            if (container == null)
            {
                Debug.LogError("No emote container available!");
                return;
            }

            for (int i = 0; i < container.emotes.Count; i++)
            {
                var emote = container.emotes[i];
                GameObject btnGO = Instantiate(emoteButtonPrefab, emoteContentHolder);
                currentButtons.Add(btnGO);
                btnGO.name = emote.name + " Emote Button";

                var images = btnGO.GetComponentsInChildren<Image>();
                // The second Image found in hierarchy order gets the emote sprite. The first one
                // is left as it is, and a prefab with fewer than two Images gets no sprite.
                if (images.Length > 1)
                    images[1].sprite = emote.image;

                var txt = btnGO.GetComponentInChildren<TMP_Text>();
                if (txt != null)
                    txt.text = emote.name;

                // Capture the name locally for the lambda
                string emoteName = container.emotes[i].name;
                Button btn = btnGO.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.AddListener(() => EmoteClicked(emoteName));
                }
            }
        }

        private void EmoteClicked(string emoteName)
        {
            // Example: an accepted click at 5.0 sets lastSpawnTime, so a click at 5.1 is rejected
            // and logs "0.10", while one at 5.2 goes through.
            if (Time.time < lastSpawnTime + spawnCooldown)
            {
                Debug.Log("Emotespawn is on cooldown. Remaining time: " + (lastSpawnTime + spawnCooldown - Time.time).ToString("F2"));
                return;
            }

            Debug.Log("Emote spawning: " + emoteName);
            // The timestamp is set before the player and spawner lookups, so the cooldown starts
            // even when one of those lookups fails.
            lastSpawnTime = Time.time;

            var localPlayer = SpacesPlayer.LocalPlayer;
            if (localPlayer != null)
            {
                EmoteSpawner spawner = localPlayer.GetComponentInChildren<EmoteSpawner>();
                if (spawner != null)
                {
                    spawner.RpcSpawnEmote(emoteName);
                }
                else
                {
                    Debug.LogError("EmoteSpawner component not found on local player!");
                }
            }
            else
            {
                Debug.LogError("Local player not found!");
            }
        }
    }
}

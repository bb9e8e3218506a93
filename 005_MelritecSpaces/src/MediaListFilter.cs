/*
 * Builds one toggle per media type and folds their on/off states into a static bitmask that other
 * code tests through MatchFilter. Awake creates the toggles and then computes the mask. Each
 * toggle change recomputes the mask and raises filterChanged so listeners can rebuild their lists.
 * SetFilterValue writes the mask directly from a list of types and does not raise the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class MediaListFilter : MonoBehaviour
    {
        public Dictionary<MediaController.MediaType, Toggle> toggleDict = new Dictionary<MediaController.MediaType, Toggle>();
        public UnityEvent filterChanged = new UnityEvent();
        public Transform filterPanel;
        public GameObject filterTogglePrefab;
        /// <summary>
        /// Static, so one mask is shared by every instance. All bits are set, so every type with a
        /// nonzero value matches until Awake recomputes the mask.
        /// </summary>
        private static int filterValue = ~0; // -1

        public static int FilterValue
        {
            get { return filterValue; }
        }

        private void Awake()
        {
            InitFilter();
            UpdateFilterValue();
        }

        private void InitFilter()
        {
            MediaController.MediaType[] types = (MediaController.MediaType[])Enum.GetValues(typeof(MediaController.MediaType));

            for (int n = 0; n < types.Length; n++)
            {
                Toggle toggle = Instantiate(filterTogglePrefab, filterPanel).GetComponent<Toggle>();
                toggle.name = types[n].ToString();
                toggle.GetComponentInChildren<TextMeshProUGUI>().text = types[n].ToString();
                toggle.SetIsOnWithoutNotify(true);

                
                toggle.onValueChanged.AddListener((bool o) =>
                {
                    UpdateFilterValue();
                });
               
                toggleDict.Add(types[n], toggle);
            }
        }

        public void UpdateFilterValue()
        {
            // With no toggles the previous mask is kept and listeners are not notified.
            if (toggleDict.Count <= 0) { Debug.LogError("No filter toggles active, abort!"); return; }
            filterValue = 0;

            // Bit n follows the toggle's position in the dictionary. For example, with three
            // toggles where the first and third are on, the mask becomes 1 | 4 = 5.
            for (int n = 0; n < toggleDict.Count; n++)
            {
                if (toggleDict.ElementAt(n).Value.isOn) { filterValue |= (1 << n); }
            }
            filterChanged.Invoke();
        }

        public void SetFilterValue(MediaController.MediaType[] allowedTypes)
        {
            int filter = 0;
            foreach (var mediaType in allowedTypes)
            {
                // The types' integer values are ORed as masks. For example, values 1 and 4 give 5.
                filter = filter | (int)mediaType;
            }
            filterValue = filter;
        }

        public static bool MatchFilter(MediaController.MediaType type)
        {
            return ((filterValue & (int)type) != 0);
        }
    }
}

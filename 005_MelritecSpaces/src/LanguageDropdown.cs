/*
 * Fills a TMP_Dropdown from the serialized supportedLanguages list on first use, keeps its
 * selection in step with the Unity Localization selected locale, and switches that locale when the
 * user picks an option. optionListIndexes maps each dropdown option position to an index in
 * supportedLanguages, because entries with an empty locale code get no option, so the two
 * numberings can drift apart. Every locale change, from the dropdown or elsewhere, moves the
 * selection and is passed on through SpacesHelper.NotifyLanguageChanged.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Localization.Settings;
using System.Collections.Generic;
using UnityEngine.Localization;

namespace Melritec.Spaces
{
    public class LanguageDropdown : MonoBehaviour
    {
        [System.Serializable]
        public class LanguageData
        {
            public string localeCode;
            public string displayName;
            public Sprite flagSprite;
        }

        [SerializeField] private TMP_Dropdown dropdown;
        [SerializeField] private List<LanguageData> supportedLanguages = new();
        
        /// <summary>
        /// Locale code selected in the dropdown when the current locale has no entry in
        /// supportedLanguages.
        /// </summary>
        private const string DEFAULT_LANGUAGE = "en";

        /// <summary>
        /// Set once the options are built; the build happens lazily on the first
        /// SetDropdownSelection call.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// Example: supportedLanguages [en, empty code, de] gives two options and this list [0, 2],
        /// so option 1 maps to de at index 2.
        /// </summary>
        private readonly List<int> optionListIndexes = new();

        /// <summary>
        /// Subscribed in Awake and removed in OnDestroy, so the selection follows locale changes
        /// even while the component is disabled.
        /// </summary>
        public void Awake()
        {
            // Subscribe to locale changes
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        }

        void Start()
        {
        }

        /// <summary>
        /// Each enable resyncs the shown option with the current locale and builds the options the
        /// first time.
        /// </summary>
        void OnEnable()
        {
            SetDropdownSelection();
        }

        public void OnSelectedLocaleChanged(Locale locale)
        {
            SetDropdownSelection();
            // Content (SpacesNetworkEvent's language event) hears of each change of the language.
            SDK.SpacesHelper.NotifyLanguageChanged(locale.Identifier.Code);
        }
        
        private void SetDropdownSelection()
        {
            if (dropdown == null) return;

            if (!isInitialized)
            {
                Initialize();
            }

            // Find the index of the current locale
            string preferredLocale = LocalizationSettings.SelectedLocale.Identifier.Code;

            // This is a position in supportedLanguages; IndexOf on optionListIndexes turns it into
            // the dropdown option position, as in the example above.
            int preferredIndex = supportedLanguages.FindIndex(lang => lang.localeCode == preferredLocale);

            if (preferredIndex >= 0)
            {
                dropdown.value = optionListIndexes.IndexOf(preferredIndex);
                Debug.Log($"Set dropdown selection to index {preferredIndex} for locale {preferredLocale}");
            }
            else
            {
                Debug.LogWarning($"Preferred locale '{preferredLocale}' not found in supported languages");
                
                // Fall back to English
                int enIndex = supportedLanguages.FindIndex(lang => lang.localeCode == DEFAULT_LANGUAGE);
                // If neither the current locale nor the default has an entry, the dropdown value
                // is left unchanged.
                if (enIndex >= 0)
                {
                    dropdown.value = optionListIndexes.IndexOf(enIndex);
                }
            }
        }

        private void Initialize()
        {
            if (isInitialized) return;

            InitializeDropdown();

            isInitialized = true;
        }
        
        /// <summary>
        /// Appends one entry per available project locale, using the locale asset name as display
        /// text and no flag, after any entries already in the list.
        /// </summary>
        private void InitializeLocalesList()
        {
            // Get all available locales
            foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
            {
                supportedLanguages.Add(new LanguageData
                {
                    localeCode = locale.Identifier.Code,
                    displayName = locale.name,
                    flagSprite = null
                });
            }
        }

        private void InitializeDropdown()
        {
            if (dropdown == null)
            {
                Debug.LogError("Dropdown reference is missing!");
                return;
            }

            // Both are cleared together, so the options and their map never keep entries from an
            // earlier build.
            dropdown.ClearOptions();
            optionListIndexes.Clear();

            // With no languages the dropdown stays empty and no change listener is attached.
            if (supportedLanguages.Count == 0)
            {
                Debug.LogWarning("No supported languages configured!");
                return;
            }

            List<TMP_Dropdown.OptionData> options = new();
            foreach (var lang in supportedLanguages)
            {
                if (string.IsNullOrEmpty(lang.localeCode))
                {
                    Debug.LogWarning($"Empty locale code found for language: {lang.displayName}");
                    continue;
                }
                    
                options.Add(new TMP_Dropdown.OptionData(lang.displayName, lang.flagSprite));
                optionListIndexes.Add(supportedLanguages.IndexOf(lang));
                Debug.Log($"Added language option: {lang.displayName} ({lang.localeCode})");
            }

            dropdown.AddOptions(options);
            // Runtime listeners are removed first so the handler is registered exactly once.
            dropdown.onValueChanged.RemoveAllListeners();
            dropdown.onValueChanged.AddListener(OnLanguageSelectedByDropdown);
        }

        private void OnLanguageSelectedByDropdown(int index)
        {
            // index arrives as an option position and is replaced by the supportedLanguages index
            // it maps to.
            if (index < 0 || index >= optionListIndexes.Count) return;
            index = optionListIndexes[index];
            if (index >= 0 && index < supportedLanguages.Count)
            {
                string localeCode = supportedLanguages[index].localeCode;
                if (string.IsNullOrEmpty(localeCode))
                {
                    Debug.LogError($"Invalid locale code for index: {index}");
                    return;
                }
                    
                Debug.Log($"Language selected: {supportedLanguages[index].displayName} ({localeCode})");
                ChangeLocale(localeCode);
            }
        }

        private void ChangeLocale(string localeCode)
        {
            if (string.IsNullOrEmpty(localeCode))
            {
                Debug.LogError("Attempted to change to empty locale code");
                return;
            }
                
            Locale selectedLocale = LocalizationSettings.AvailableLocales.GetLocale(localeCode);
            if (selectedLocale == null)
            {
                if (isInitialized)
                {
                    Debug.LogError($"Could not find locale for code: {localeCode}");
                }
                return;
            }

            Debug.Log($"Changing locale to: {localeCode}");
            LocalizationSettings.SelectedLocale = selectedLocale;
        }

        /// <summary>
        /// Drops the dropdown listeners and the static locale-change subscription, which would
        /// otherwise keep calling this destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (dropdown != null)
            {
                dropdown.onValueChanged.RemoveAllListeners();
            }

            // Unsubscribe from locale change event
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }
    }
}

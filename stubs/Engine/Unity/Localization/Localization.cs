// Stand-in for Unity Localization: locales, the selected locale and its change event, and localized strings answered from string tables set in code (else the entry key).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier
    {
        [SerializeField] string m_Code;
        public LocaleIdentifier(string code) { m_Code = code; }
        public string Code => m_Code;
        public override string ToString() => m_Code;
    }

    public partial class Locale : ScriptableObject
    {
        [SerializeField] LocaleIdentifier m_Identifier;
        public LocaleIdentifier Identifier { get => m_Identifier; set => m_Identifier = value; }

        /// <summary>A locale for the code, named as the language's English name with the code ("German (de)").</summary>
        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = new LocaleIdentifier(code);
            string language;
            try { language = new CultureInfo(code).EnglishName; } catch (CultureNotFoundException) { language = code; }
            locale.name = language + " (" + code + ")";
            return locale;
        }
    }

    /// <summary>A string table entry (table name and key); its text comes from the selected locale's table, else it is the key.</summary>
    [Serializable]
    public partial class LocalizedString
    {
        [SerializeField] string m_TableReference = "";
        [SerializeField] string m_TableEntryReference = "";

        public LocalizedString() { }
        public LocalizedString(string tableReference, string entryReference) { m_TableReference = tableReference; m_TableEntryReference = entryReference; }

        public string TableReference { get => m_TableReference; set => m_TableReference = value; }
        public string TableEntryReference { get => m_TableEntryReference; set => m_TableEntryReference = value; }
        public bool IsEmpty => string.IsNullOrEmpty(m_TableEntryReference);

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(m_TableReference, m_TableEntryReference);
        /// <summary>Already complete: the tables are in memory.</summary>
        public AsyncOperationHandle<string> GetLocalizedStringAsync() => new AsyncOperationHandle<string>(GetLocalizedString());
        public override string ToString() => GetLocalizedString();
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>The string tables, set in code: locale code → table → key → text.</summary>
    public partial class LocalizedStringDatabase
    {
        readonly Dictionary<(string locale, string table, string key), string> entries = new Dictionary<(string, string, string), string>();

        public void AddEntry(string localeCode, string table, string key, string text) => entries[(localeCode, table ?? "", key)] = text;
        internal void Clear() => entries.Clear();

        /// <summary>The entry's text in the selected locale; the key when the table has no such entry.</summary>
        public string GetLocalizedString(string table, string key)
        {
            var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
            return code != null && entries.TryGetValue((code, table ?? "", key), out var text) ? text : key;
        }
    }

    public partial class LocalesProvider
    {
        readonly List<Locale> locales = new List<Locale>();
        public List<Locale> Locales { get { locales.RemoveAll(l => l == null); return locales; } }
        public Locale GetLocale(string code) => Locales.FirstOrDefault(l => l.Identifier.Code == code);
        public void AddLocale(Locale locale) { if (!Locales.Contains(locale)) locales.Add(locale); }
    }

    /// <summary>The available locales (English at the start; code adds others) and the selected one.</summary>
    public static partial class LocalizationSettings
    {
        static Locale selected;
        static LocalesProvider available;
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static event Action<Locale> SelectedLocaleChanged;

        static LocalizationSettings() { Engine.Resetting += () => { selected = null; available = null; StringDatabase.Clear(); SelectedLocaleChanged = null; }; }

        public static LocalesProvider AvailableLocales
        {
            get
            {
                if (available == null || available.Locales.Count == 0)
                {
                    available = new LocalesProvider();
                    available.AddLocale(Locale.CreateLocale("en"));
                }
                return available;
            }
        }

        public static Locale SelectedLocale
        {
            get { if (selected == null) selected = AvailableLocales.Locales[0]; return selected; }
            set
            {
                if (value == selected) return;
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    [Flags] public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    /// <summary>A finished operation's handle: Completed runs at once for a handle already done.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        public AsyncOperationHandle(TObject result) { Result = result; }
        public TObject Result { get; }
        public bool IsDone => true;
        public AsyncOperationStatus Status => AsyncOperationStatus.Succeeded;
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value?.Invoke(this); remove { } }
    }
}

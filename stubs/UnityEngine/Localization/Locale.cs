// Stand-in for UnityEngine.Localization (Locale, LocaleIdentifier) and UnityEngine.Localization.Settings
// (LocalizationSettings, ILocalesProvider). No string tables are loaded; the start program registers its
// locales with LocalizationSettings.AvailableLocales.AddLocale(Locale.CreateLocale("en")).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }

        // Null when the code names no culture known to the runtime.
        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(Code))
                    return null;
                try
                {
                    return CultureInfo.GetCultureInfo(Code);
                }
                catch (CultureNotFoundException)
                {
                    return null;
                }
            }
        }

        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; } = "";

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = ScriptableObject.CreateInstance<Locale>();
            locale.Identifier = identifier;
            // The display name is the culture's English name and code, e.g. "Russian (ru)".
            CultureInfo culture = identifier.CultureInfo;
            string englishName = culture != null && !string.IsNullOrEmpty(culture.EnglishName) ? culture.EnglishName : identifier.Code;
            locale.LocaleName = englishName + " (" + identifier.Code + ")";
            locale.name = locale.LocaleName;
            return locale;
        }

        public override string ToString() => LocaleName;
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        void AddLocale(Locale locale);
    }

    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public void AddLocale(Locale locale)
        {
            if (locale != null && !Locales.Contains(locale))
                Locales.Add(locale);
        }
    }

    public static class LocalizationSettings
    {
        private static Locale _selectedLocale;

        public static ILocalesProvider AvailableLocales { get; } = new LocalesProvider();

        // Raised after the selected locale changes to a different one.
        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>
        /// The getter only returns what was last assigned, so it stays null until the program sets
        /// a locale. In Unity, reading SelectedLocale with none chosen first runs the startup
        /// locale selectors to pick one.
        /// </summary>
        public static Locale SelectedLocale
        {
            get => _selectedLocale;
            set
            {
                if (ReferenceEquals(_selectedLocale, value))
                    return;
                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}

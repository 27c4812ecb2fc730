// Stand-in for the host game's LocalizationManager (global namespace): holds the language the
// player picked, as a Unity Localization locale, following LocalizationSettings.SelectedLocale.
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;

    /// <summary>A selectable language and the locale it maps to.</summary>
    public class LanguageEntry
    {
        public Locale LocaleReference;
    }

    /// <summary>The language in use, or null before one is chosen.</summary>
    public LanguageEntry ActiveLocale;

    private void Awake()
    {
        instance = this;
        OnSelectedLocaleChanged(LocalizationSettings.SelectedLocale);
    }

    private void OnEnable()
    {
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
    }

    private void OnDisable()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    private void OnSelectedLocaleChanged(Locale locale)
    {
        ActiveLocale = locale == null ? null : new LanguageEntry { LocaleReference = locale };
    }
}

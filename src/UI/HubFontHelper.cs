/*
 * Chooses a TextMeshPro font for the hub UI according to the current language. The game's own font
 * is located once, trying three game UI objects first and then name-based searches over loaded
 * font assets. Cyrillic or Noto fonts and an OS-derived font are attached to it as fallbacks. That
 * font is returned for English, or when it covers a Cyrillic sample. Otherwise the OS-derived font
 * is returned, which is built at most once per session from the first usable installed family.
 * Fonts the mod creates carry the "RepoMarketHub_" prefix, so every search skips them.
 */
using System;
using System.Linq;
using RepoMarketHub.Localization;
using TMPro;
using UnityEngine;

namespace RepoMarketHub.UI;

public static class HubFontHelper
{
    /// <summary>
    /// Cached only when a search finds a font. A null result is searched for again on the next
    /// call.
    /// </summary>
    private static TMP_FontAsset? _nativeGameFont;
    private static TMP_FontAsset? _cyrillicFont;
    /// <summary>
    /// Set before the attempt, so a failed OS font build is never retried.
    /// </summary>
    private static bool _attemptedOsFontLoad;
    /// <summary>
    /// SupportsCyrillic accepts a font only if it can supply every character in this string.
    /// </summary>
    private const string CyrillicSample = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    /// <summary>
    /// Tried in this order; the first family that yields an asset wins.
    /// </summary>
    private static readonly string[] PreferredOsFontFamilies =
    {
        "Segoe UI",
        "Arial",
        "Tahoma",
        "Calibri",
        "DejaVu Sans",
        "Liberation Sans",
        "Noto Sans",
    };

    public static TMP_FontAsset? GetFontForCurrentLanguage()
    {
        if (_nativeGameFont == null)
            _nativeGameFont = FindNativeGameFont();

        // The fallback table is refreshed on every call. The Contains checks stop duplicates from
        // piling up.
        if (_nativeGameFont != null)
            AttachFallbackFont(_nativeGameFont);

        // English gets the native font even without Cyrillic glyphs. The OS font is used only when
        // no native font was found.
        if (ModLocalization.CurrentLanguage == ModLanguage.English)
            return _nativeGameFont ?? GetOrCreateDynamicFallbackFont();

        if (_nativeGameFont != null && SupportsCyrillic(_nativeGameFont))
            return _nativeGameFont;

        var dynamicFont = GetOrCreateDynamicFallbackFont();
        // For other languages, the OS font comes first. If it could not be built, the native font
        // is returned even though it failed the Cyrillic check.
        return dynamicFont ?? _nativeGameFont;
    }

    public static void AttachFallbackFont(TMP_FontAsset target)
    {
        if (target == null) return;

        target.fallbackFontAssetTable ??= new System.Collections.Generic.List<TMP_FontAsset>();

        foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            // Skips the target itself and the mod's own fonts, then adds only fonts whose names
            // contain "Cyrillic" or "Noto".
            if (font == null || font == target || font.name.StartsWith("RepoMarketHub_", StringComparison.Ordinal))
                continue;

            if (font.name.IndexOf("Cyrillic", StringComparison.OrdinalIgnoreCase) < 0 &&
                font.name.IndexOf("Noto", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            if (!target.fallbackFontAssetTable.Contains(font))
                target.fallbackFontAssetTable.Add(font);
        }

        var dynamicFont = GetOrCreateDynamicFallbackFont();
        // The OS font is appended after the name-matched fonts, so it comes later in the fallback
        // order.
        if (dynamicFont != null && target != dynamicFont && !target.fallbackFontAssetTable.Contains(dynamicFont))
            target.fallbackFontAssetTable.Add(dynamicFont);
    }

    private static TMP_FontAsset? GetOrCreateDynamicFallbackFont()
    {
        EnsureCyrillicFontLoaded();
        return _cyrillicFont;
    }

    private static void EnsureCyrillicFontLoaded()
    {
        if (_cyrillicFont != null || _attemptedOsFontLoad)
            return;

        _attemptedOsFontLoad = true;

        try
        {
            var installed = new System.Collections.Generic.HashSet<string>(
                Font.GetOSInstalledFontNames() ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase);

            foreach (var family in PreferredOsFontFamilies)
            {
                // If the OS reports no installed fonts the set is empty, and every preferred
                // family is tried anyway.
                if (installed.Count > 0 && !installed.Contains(family))
                    continue;

                var asset = TMP_FontAsset.CreateFontAsset(family, "Regular", 34);
                if (asset == null)
                    continue;

                // For example, "Segoe UI" becomes "RepoMarketHub_SegoeUI_OS". The prefix keeps the
                // font out of the searches above.
                asset.name = "RepoMarketHub_" + family.Replace(" ", string.Empty) + "_OS";
                UnityEngine.Object.DontDestroyOnLoad(asset);
                _cyrillicFont = asset;
                return;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("Failed to build dynamic OS TMP font: " + ex.Message);
        }
    }

    private static TMP_FontAsset? FindNativeGameFont()
    {
        // The first non-null font wins, checked in this order: the cost text, then the currency
        // text (including inactive children), then the shop screen text. After that come the name
        // searches over all loaded font assets.
        if (ShopCostUI.instance != null)
        {
            var costText = ShopCostUI.instance.GetComponent<TextMeshProUGUI>();
            if (costText?.font != null)
                return costText.font;
        }

        if (CurrencyUI.instance != null)
        {
            var currencyText = CurrencyUI.instance.GetComponentInChildren<TextMeshProUGUI>(true);
            if (currencyText?.font != null)
                return currencyText.font;
        }

        var shopScreen = UnityEngine.Object.FindFirstObjectByType<MapShopScreen>();
        if (shopScreen?.text?.font != null)
            return shopScreen.text.font;

        var allFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

        var tekoFont = allFonts.FirstOrDefault(f =>
            f != null &&
            !f.name.StartsWith("RepoMarketHub_", StringComparison.Ordinal) &&
            f.name.IndexOf("Teko", StringComparison.OrdinalIgnoreCase) >= 0);
        if (tekoFont != null)
            return tekoFont;

        // Fallback: first dynamic TMP font, skipping the mod's own fonts and any "Fallback" assets.
        var runtimeFont = allFonts.FirstOrDefault(f =>
            f != null &&
            !f.name.StartsWith("RepoMarketHub_", StringComparison.Ordinal) &&
            f.atlasPopulationMode == AtlasPopulationMode.Dynamic &&
            f.name.IndexOf("Fallback", StringComparison.OrdinalIgnoreCase) < 0);
        if (runtimeFont != null)
            return runtimeFont;

        // As a last resort, returns any loaded font that the mod did not create.
        return allFonts.FirstOrDefault(f => f != null && !f.name.StartsWith("RepoMarketHub_", StringComparison.Ordinal));
    }

    internal static bool SupportsCyrillic(TMP_FontAsset font)
    {
        try
        {
            // The true arguments also search the font's fallbacks and let dynamic atlases add
            // missing glyphs. Any exception counts as no support.
            return font.HasCharacters(CyrillicSample, out _, true, true);
        }
        catch
        {
            return false;
        }
    }
}

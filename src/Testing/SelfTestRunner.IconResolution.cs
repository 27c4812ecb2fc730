/*
 * Runs a self-test coroutine against the live terminal that checks three things. First, a remote
 * pointer's name badge shows Cyrillic and Latin names in full, on one line, under the English and
 * Russian locales. Second, every catalog preset, Resources valuable and black market offer
 * resolves to an icon, and fresh captures have transparent corners and differ from one another.
 * Third, warehouse and black market cards get real icons through per-frame hydration, while an
 * unknown key keeps the fallback. The hub snapshot, locale and pointer layout are saved first and
 * put back in finally blocks, so later tests see the terminal as it was.
 */
using BepInEx.Bootstrap;
using RepoMarketHub.Data;
using RepoMarketHub.Localization;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using RepoMarketHub.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using LocalizationSettings = UnityEngine.Localization.Settings.LocalizationSettings;

namespace RepoMarketHub.Testing;

public sealed partial class SelfTestRunner : MonoBehaviour
{
    /// <summary>
    /// Results are reported only through AssertCheck, under four check names. The coroutine yields
    /// null so that several hydration steps can each run in their own frame.
    /// </summary>
    private IEnumerator VerifyIconResolutionAndNonBlockingHydrationCoroutine()
    {
        HubTerminalController terminal = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>();
        // Nothing is changed before this guard, so an early exit needs no restore and only reports
        // the final check as failed.
        if (terminal == null || !terminal.IsUiInitialized || MarketSync.Instance == null)
        {
            AssertCheck("IconResolutionAndNonBlockingHydration", false, "terminal or MarketSync missing");
            yield break;
        }

        // The state is serialized before any change, so the outer finally can rebuild it from JSON
        // however much the live state is altered below.
        string savedSnapshotJson = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);

        try
        {
            // === A. Cyrillic fallback coverage and pool-safe badge check ===
            IReadOnlyList<ValuableClassification> presets = ValuableCatalog.GetAllGameValuables();

            // With no remote pointer, section A is skipped entirely and
            // CyrillicFontAndFallbackCoverage is never asserted.
            if (terminal.RemotePointers.Count > 0)
            {
                RemotePointerRefs pointer = terminal.RemotePointers[0];
                TextMeshProUGUI pointerNameText = pointer.NameText;
                // The active flags and both rect sizes are captured because the badge update and
                // the deactivation below change them; the inner finally writes them back.
                bool originalPointerRootActive = pointer.Root.gameObject.activeSelf;
                bool originalNameBadgeRootActive = pointer.NameTagRoot.gameObject.activeSelf;
                Vector2 savedNameBadgeSize = pointer.NameTagRoot.sizeDelta;
                Vector2 savedTextRectSize = pointerNameText.rectTransform.sizeDelta;

                IReadOnlyList<Locale> locales = LocalizationSettings.AvailableLocales?.Locales;
                // Locales are matched by code prefix, so both "en" and "en-GB" qualify, and the
                // first match wins; either result may be null, and null entries are skipped in the
                // loop.
                Locale englishLocale = locales?.FirstOrDefault(l => l != null &&
                    l.Identifier.Code.StartsWith("en", StringComparison.OrdinalIgnoreCase));
                Locale russianLocale = locales?.FirstOrDefault(l => l != null &&
                    l.Identifier.Code.StartsWith("ru", StringComparison.OrdinalIgnoreCase));

                Locale originalLocale = LocalizationSettings.SelectedLocale;

                // Gets the private method UpdateRemotePointerNameBadge through reflection
                MethodInfo badgeMethod = typeof(HubTerminalController).GetMethod(
                    "UpdateRemotePointerNameBadge",
                    BindingFlags.NonPublic | BindingFlags.Static);

                bool fontRussianOk = true;
                // The badge check starts as failed when the private method cannot be found, so a
                // missing method cannot pass silently; the null-conditional invoke below still
                // lets the font checks run.
                bool badgeNoTruncOk = badgeMethod != null;

                try
                {
                    foreach (Locale testLocale in new Locale[] { englishLocale, russianLocale })
                    {
                        if (testLocale == null) continue;

                        // The language is refreshed before ApplyFonts so that the font lookup
                        // below reads the fonts for the locale being tested.
                        ModLocalization.RefreshLanguage(testLocale);
                        terminal.ApplyFonts();

                        // Cyrillic coverage of the active font is required only while the Russian
                        // locale is selected.
                        if (testLocale == russianLocale)
                        {
                            TMP_FontAsset activeFont = HubFontHelper.GetFontForCurrentLanguage();
                            if (activeFont == null || !HubFontHelper.SupportsCyrillic(activeFont))
                            {
                                fontRussianOk = false;
                            }
                        }

                        // The badge is updated with the pointer root inactive, so the layout must
                        // come out right even when the pointer is hidden.
                        pointer.Root.gameObject.SetActive(false);

                        // The names include Ё, an all-Latin name and a long underscored name, and
                        // none contains whitespace, so each must show exactly as many visible
                        // glyphs as it has characters.
                        string[] badgeNames = new string[] { "Дима", "Максим", "Ваня", "ПавелЁ", "PlayerQRX", "Пользователь_Длинный" };
                        foreach (string badgeName in badgeNames)
                        {
                            badgeMethod?.Invoke(null, new object[] { pointer, badgeName, 2 });

                            // TextMeshPro's characterInfo array can be longer than characterCount,
                            // so scanning up to the smaller of the two stays inside valid entries.
                            int scanLimit = Math.Min(pointerNameText.textInfo.characterCount, pointerNameText.textInfo.characterInfo.Length);
                            int visibleCharCount = 0;
                            bool hasHeuristicTruncation = false;

                            for (int charIndex = 0; charIndex < scanLimit; charIndex++)
                            {
                                TMP_CharacterInfo charInfo = pointerNameText.textInfo.characterInfo[charIndex];
                                // Either of these characters in the laid-out text is treated as a
                                // sign that the text was shortened.
                                if (charInfo.character == '…' || charInfo.character == '\u0003')
                                {
                                    hasHeuristicTruncation = true;
                                }

                                if (charInfo.isVisible)
                                {
                                    visibleCharCount++;
                                }

                                // Ensures every non-blank character is laid out in the mesh as visible
                                if (!char.IsWhiteSpace(charInfo.character) && !charInfo.isVisible)
                                {
                                    fontRussianOk = false;
                                }
                            }

                            // A name passes only if the text is unchanged, every character is
                            // visible, there is no marker and no truncation, and it fits one line;
                            // for example, "Максим" needs six visible glyphs.
                            if (pointerNameText.text != badgeName ||
                                visibleCharCount != badgeName.Length ||
                                hasHeuristicTruncation ||
                                pointerNameText.isTextTruncated ||
                                pointerNameText.textInfo.lineCount > 1)
                            {
                                badgeNoTruncOk = false;
                            }
                        }
                    }

                    // Put back the original state
                    ModLocalization.RefreshLanguage(originalLocale);
                    // The original locale and fonts are restored before the assert, so a failing
                    // result does not leave the test language selected.
                    terminal.ApplyFonts();

                    AssertCheck("CyrillicFontAndFallbackCoverage", fontRussianOk && badgeNoTruncOk,
                        $"fontRussianOk={fontRussianOk}, badgeNoTruncOk={badgeNoTruncOk}");
                }
                finally
                {
                    // The finally block also restores sizes and active flags if the reflective
                    // call throws, so the pooled pointer keeps its original layout.
                    pointerNameText.rectTransform.sizeDelta = savedTextRectSize;
                    pointer.NameTagRoot.sizeDelta = savedNameBadgeSize;
                    pointer.NameTagRoot.gameObject.SetActive(originalNameBadgeRootActive);
                    pointer.Root.gameObject.SetActive(originalPointerRootActive);
                }
            }

            // === B. Full icon resolution, isolated camera layer and alpha edge check ===
            GameObject[] gameValuableAssets = Resources.LoadAll<GameObject>("Valuables");
            // Failures are tagged by source (Preset:, Res:, BM:), which shows in the assert
            // message where each unresolved key came from.
            List<string> resolvedIcons = new();
            List<string> failedIcons = new();

            foreach (ValuableClassification preset in presets)
            {
                Sprite icon = ItemIconProvider.GetOrCreateValuableIcon(preset.PrefabKey);
                if (icon != null) resolvedIcons.Add(preset.PrefabKey);
                else failedIcons.Add("Preset:" + preset.PrefabKey);
            }

            foreach (GameObject asset in gameValuableAssets)
            {
                if (asset == null) continue;
                // Resources asset names go through the catalog normalizer before lookup; the
                // failure entry shows both the raw and normalized key.
                string normalizedKey = ValuableCatalog.NormalizePrefabKey(asset.name);
                Sprite icon = ItemIconProvider.GetOrCreateValuableIcon(normalizedKey);
                if (icon != null) resolvedIcons.Add(asset.name);
                else failedIcons.Add("Res:" + asset.name + "->" + normalizedKey);
            }

            foreach (BlackMarketOffer offer in BlackMarketService.GetOffers())
            {
                Sprite icon = ItemIconProvider.GetOrCreateShopItemIcon(offer.Item);
                if (icon != null) resolvedIcons.Add(offer.ItemAssetName);
                else failedIcons.Add("BM:" + offer.ItemAssetName);
            }

            // Neither list is deduplicated, so a key found as a preset and again in Resources
            // counts twice toward the 400 minimum.
            AssertCheck("ExhaustiveAllIconsResolved", failedIcons.Count == 0 && resolvedIcons.Count >= 400,
                $"ok={resolvedIcons.Count}, failed=[{string.Join(", ", failedIcons)}]");

            // Layer 31 is isolated and no pointer leaks into the captures
            bool layerIsolated = string.IsNullOrEmpty(LayerMask.LayerToName(31))
                && !UnityEngine.Object.FindObjectsByType<Renderer>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Any(r => r != null && r.gameObject.layer == 31);

            // Each isolated capture is told apart from the others and passes the transparency check
            HashSet<string> distinctFingerprints = new(StringComparer.Ordinal);
            // Reasons are collected per key, so one message lists every missing file, decode
            // failure or failed alpha test.
            List<string> transparencyBad = new();
            string[] sampleKeys = new string[]
            {
                "Museum Toast",
                "Museum duck man",
                "Museum Cocktail",
                "Museum Teeth Bot",
                "Museum Banana Bow",
                "Museum Cube ball",
                "Arctic Laptop",
                "Enemy Valuable - Small"
            };

            foreach (string key in sampleKeys)
            {
                // Evicting both the memory and disk caches forces a fresh render, so the PNG read
                // below comes from this run.
                ItemIconProvider.EvictValuableCacheForTest(key, deleteDiskCache: true);
                Sprite icon = ItemIconProvider.GetOrCreateValuableIcon(key);
                // The expected file name is the Hash128 of the key plus ".png" under the test
                // cache folder; if the provider writes anywhere else, the key is reported as
                // missing.
                string onDiskPath = Path.Combine(_testIconCacheDir, Hash128.Compute(key).ToString() + ".png");

                if (icon == null || !File.Exists(onDiskPath))
                {
                    transparencyBad.Add(key + ":missing");
                    continue;
                }

                byte[] fileBytes = File.ReadAllBytes(onDiskPath);
                // The 2x2 size is only a placeholder: LoadImage resizes the texture to the PNG,
                // and passing false keeps it readable for GetPixels32.
                Texture2D decoded = new(2, 2, TextureFormat.RGBA32, false);
                try
                {
                    if (!ImageConversion.LoadImage(decoded, fileBytes, false))
                    {
                        transparencyBad.Add(key + ":decodeFail");
                        continue;
                    }

                    Color32[] pixels = decoded.GetPixels32();
                    // The four row-major corner indices for a 128x128 image are 0, 127, 16256 and
                    // 16383; all four must have zero alpha.
                    bool cornerTransparent = pixels[0].a == 0
                        && pixels[decoded.width - 1].a == 0
                        && pixels[(decoded.height - 1) * decoded.width].a == 0
                        && pixels[pixels.Length - 1].a == 0;

                    int visiblePixels = 0;
                    long checksum = 0;
                    for (int px = 0; px < pixels.Length; px++)
                    {
                        // Alpha of 12 or more out of 255 counts as visible, and only those pixels
                        // feed the RGBA checksum.
                        if (pixels[px].a >= 12)
                        {
                            visiblePixels++;
                            checksum += pixels[px].r + pixels[px].g + pixels[px].b + pixels[px].a;
                        }
                    }

                    // Fewer than 150 visible pixels, or any opaque corner, marks the capture as
                    // bad.
                    if (!cornerTransparent || visiblePixels < 150)
                    {
                        transparencyBad.Add($"{key}:corner={cornerTransparent},vis={visiblePixels}");
                    }
                    // Identical renders produce equal fingerprints and collapse in the set, so the
                    // check needs one distinct fingerprint per sample key; keys skipped as missing
                    // or undecodable also lower the count.
                    distinctFingerprints.Add($"{pixels.Length}:{visiblePixels}:{checksum}");
                }
                finally
                {
                    // This finally also runs on the continue after a decode failure, so the
                    // temporary texture is always destroyed.
                    UnityEngine.Object.DestroyImmediate(decoded);
                }
            }

            AssertCheck("IconRenderIsolationAndTransparency",
                layerIsolated && transparencyBad.Count == 0 && distinctFingerprints.Count == sampleKeys.Length,
                $"layer31Clean={layerIsolated}, distinct={distinctFingerprints.Count}/{sampleKeys.Length}, bad=[{string.Join(", ", transparencyBad)}]");

            // === C. Biome tier 1/2 and direct bindings, and non-blocking hydration that hands icons back to the UI ===
            string[] directPrefabKeys = new string[] { "Enemy Valuable - Small", "Enemy Valuable - Medium", "Enemy Valuable - Big", "Enemy Valuable Big", "SealedCryptoCase" };
            // Both the direct keys and the biome samples below feed these lists, and the final
            // check needs failedDirect to be empty.
            List<string> resolvedDirect = new();
            List<string> failedDirect = new();

            foreach (string key in directPrefabKeys)
            {
                Sprite icon = ItemIconProvider.GetOrCreateValuableIcon(key);
                if (icon != null) resolvedDirect.Add(key);
                else failedDirect.Add(key);
            }

            // Samples from the Arctic and Desert biome catalogues
            string[] biomeTier1Tier2 = new string[]
            {
                "Arctic Sample", "Arctic Eraser", "Arctic Cryo Pod", "Arctic Coffee Cup",
                "Desert Lighter", "Desert Snake In A Can"
            };
            List<string> biomeSamples = new();
            foreach (string sample in biomeTier1Tier2)
            {
                // Biome names are kept only if the catalog has them (ignoring case), then up to
                // the first eight presets are added without duplicates.
                if (presets.Any(v => string.Equals(v.PrefabKey, sample, StringComparison.OrdinalIgnoreCase)))
                {
                    biomeSamples.Add(sample);
                }
            }
            foreach (ValuableClassification preset in presets.Take(8))
            {
                if (!biomeSamples.Contains(preset.PrefabKey, StringComparer.OrdinalIgnoreCase))
                {
                    biomeSamples.Add(preset.PrefabKey);
                }
            }

            foreach (string sampleKey in biomeSamples)
            {
                Sprite icon = ItemIconProvider.GetOrCreateValuableIcon(sampleKey);
                if (icon != null) resolvedDirect.Add(sampleKey);
                else failedDirect.Add(sampleKey);
            }

            // Temporary WarehouseItems, including one with an invalid PrefabKey to test the fallback image
            HubSnapshot fresh = new HubSnapshot();
            // The checks below treat card 0 as the missing-key item and cards 1 and up as
            // resolvable, which relies on the Default sort keeping insertion order.
            fresh.BlackMarketUnlocked = true;
            fresh.Warehouse.Add(new WarehouseItem
            {
                Id = "icon_missing_0",
                PrefabKey = "__MissingTestValuableKey__",
                DisplayNameEn = "Missing Test",
                DisplayNameRu = "Тест",
                Category = ItemCategory.Misc,
                OriginalValue = 1000f,
                ExtractedValue = 1000f
            });
            fresh.Warehouse.Add(new WarehouseItem
            {
                Id = "icon_enemy_1",
                PrefabKey = "Enemy Valuable - Big",
                DisplayNameEn = "Enemy Valuable Big",
                DisplayNameRu = "Трофей врага",
                Category = ItemCategory.Misc,
                OriginalValue = 5000f,
                ExtractedValue = 5000f
            });
            // At most two biome items are added, worth 6000 for i=0 and 9000 for i=1; the second
            // is evicted first, so its icon has to be rendered during hydration.
            for (int i = 0; i < Math.Min(2, biomeSamples.Count); i++)
            {
                if (i == 1)
                {
                    // Drops the second item's cache so its hydration happens in a later frame
                    ItemIconProvider.EvictValuableCacheForTest(biomeSamples[i], deleteDiskCache: true);
                }
                fresh.Warehouse.Add(new WarehouseItem
                {
                    Id = $"icon_biome_{i}",
                    PrefabKey = biomeSamples[i],
                    DisplayNameEn = biomeSamples[i],
                    DisplayNameRu = biomeSamples[i],
                    Category = i == 0 ? ItemCategory.Misc : ItemCategory.Appliances,
                    OriginalValue = (i + 2) * 3000f,
                    ExtractedValue = (i + 2) * 3000f
                });
            }

            // The state is replaced, the sort and tab are set, and then RefreshAll builds the
            // cards that are indexed below.
            MarketSync.Instance.ReplaceState(fresh);
            terminal.SwitchWarehouseSort(WarehouseSortMode.Default);
            terminal.SwitchTab(TerminalTab.Warehouse);
            terminal.RefreshAll();

            // Every card starts on the fallback sprite, so any real sprite seen afterwards must
            // have been set by the hydration calls.
            Sprite fallback = ShopTerminalBuilder.GetFallbackIconSprite();
            for (int i = 0; i < fresh.Warehouse.Count; i++)
            {
                terminal.WarehouseCards[i].IconImage.sprite = fallback;
            }

            // Twelve single-icon calls, each followed by a frame, give the at most four warehouse
            // cards spare attempts.
            int hydrateIterationBudget = 12;
            for (int hydrateCall = 0; hydrateCall < hydrateIterationBudget; hydrateCall++)
            {
                terminal.InvokeHydrateOneIconForTest();
                yield return null;
            }

            // The missing-key card must still show the fallback, while every other card needs a
            // non-null sprite that is not the fallback.
            bool missingStayedFallback = terminal.WarehouseCards[0].IconImage.sprite == fallback;
            bool subsequentAllHydrated = true;
            for (int i = 1; i < fresh.Warehouse.Count; i++)
            {
                Sprite cardSprite = terminal.WarehouseCards[i].IconImage.sprite;
                if (cardSprite == null || cardSprite == fallback)
                {
                    subsequentAllHydrated = false;
                }
            }

            // With values 9000, 6000, 5000 and 1000, PriceDesc moves the missing-key item to the
            // last card, so the sprites must follow their items after re-sorting.
            terminal.SwitchWarehouseSort(WarehouseSortMode.PriceDesc);
            yield return null;

            bool sortedIconsMatch = true;
            for (int i = 0; i < fresh.Warehouse.Count; i++)
            {
                WarehouseCardRefs card = terminal.WarehouseCards[i];
                if (card.BoundPrefabKey == "__MissingTestValuableKey__")
                {
                    if (card.IconImage.sprite != fallback) sortedIconsMatch = false; continue;
                }
                // Unity compares objects by instance, so each card must hold the very sprite the
                // provider returns for its bound key.
                Sprite originSprite = ItemIconProvider.GetOrCreateValuableIcon(card.BoundPrefabKey);
                if (originSprite == null || card.IconImage.sprite != originSprite)
                {
                    sortedIconsMatch = false;
                }
            }

            terminal.SwitchTab(TerminalTab.BlackMarket);
            terminal.RefreshAll();
            // The budget is the card count plus four, capped at 16: 10 cards give 14 calls, and 20
            // cards give 16.
            for (int fallbackCall = 0; fallbackCall < Math.Min(16, terminal.BlackMarketCards.Count + 4); fallbackCall++)
            {
                terminal.InvokeHydrateOneIconForTest();
                yield return null;
            }

            // Only active cards with a bound item are checked, and an empty card list passes.
            bool bmIconsOk = terminal.BlackMarketCards.Count == 0 || terminal.BlackMarketCards
                .Where(c => c.Root.gameObject.activeSelf && c.BoundItem != null)
                .All(c => c.IconImage.sprite != null && c.IconImage.sprite != fallback);

            AssertCheck("IconResolutionAndNonBlockingHydration",
                failedDirect.Count == 0 && missingStayedFallback && subsequentAllHydrated && sortedIconsMatch && bmIconsOk,
                $"resolved={resolvedDirect.Count}, failed=[{string.Join(",", failedDirect)}], missingCard0Fallback={missingStayedFallback}, cards1PlusHydrated={subsequentAllHydrated}, sortedIconsMatch={sortedIconsMatch}, bmIconsOk={bmIconsOk}");
        }
        finally
        {
            // Put back the original state
            var saved = JsonConvert.DeserializeObject<HubSnapshot>(savedSnapshotJson);
            // A null deserialization result falls back to an empty snapshot, and the view is reset
            // to the default sort on the warehouse tab.
            MarketSync.Instance.ReplaceState(saved ?? new HubSnapshot());
            terminal.SwitchWarehouseSort(WarehouseSortMode.Default);
            terminal.SwitchTab(TerminalTab.Warehouse);
            terminal.RefreshAll();
        }
    }
}

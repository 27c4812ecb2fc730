#if DEBUG
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RepoMarketHub.Data;
using RepoMarketHub.Localization;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using Newtonsoft.Json;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RepoMarketHub.Testing
{
    public sealed partial class SelfTestRunner : MonoBehaviour
    {
        private struct CaptureSpan
        {
            public string captureDir;
        }

        private struct TypographySpan
        {
            public List<string> issues;
            public float minResolvedFont;
            public int measuredCount;
        }

        /// <summary>
        /// Measures one visible label after a mesh rebuild: its auto-sized font must stay at or
        /// above minFontSize, and unless allowEllipsis is set its text must fit its box. Hidden
        /// labels are skipped; a missing one is an issue.
        /// </summary>
        private static void CheckAndAccumulate(string label, TMP_Text text, bool allowEllipsis, float minFontSize, ref TypographySpan span)
        {
            if (text == null)
            {
                span.issues.Add($"{label}.Missing");
                return;
            }
            if (!text.gameObject.activeInHierarchy) return;

            text.ForceMeshUpdate(true);
            span.measuredCount++;
            float resolved = text.fontSize;
            span.minResolvedFont = Mathf.Min(span.minResolvedFont, resolved);
            if (resolved + 0.05f < minFontSize)
                span.issues.Add($"{label}.Font({resolved:F1}<{minFontSize:F0})");
            if (!allowEllipsis && text.isTextOverflowing)
                span.issues.Add($"{label}.Overflow");
        }

        private IEnumerator VerifyTypographyAndBlockFitCoroutine()
        {
            var terminal = FindFirstObjectByType<HubTerminalController>();
            if (terminal == null || !terminal.IsUiInitialized || MarketSync.Instance == null)
            {
                AssertCheck("TerminalTypographyMeasuredFit", false, "terminal or MarketSync missing");
                yield break;
            }

            var locales = UnityEngine.Localization.Settings.LocalizationSettings.AvailableLocales?.Locales;
            var enLocale = locales?.FirstOrDefault(l => l.LocaleName.Contains("English", StringComparison.OrdinalIgnoreCase) || (l.Identifier.Code?.StartsWith("en", StringComparison.OrdinalIgnoreCase) ?? false));
            var ruLocale = locales?.FirstOrDefault(l => l.LocaleName.Contains("Russian", StringComparison.OrdinalIgnoreCase) || (l.Identifier.Code?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ?? false));

            var priorLocale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
            var priorState = JsonConvert.SerializeObject(MarketSync.Instance.CurrentState);
            var priorCash = SemiFunc.StatGetRunCurrency();

            var typography = new TypographySpan
            {
                issues = new List<string>(),
                minResolvedFont = float.MaxValue,
                measuredCount = 0
            };

            try
            {
                // Rich fixture snapshot exercising jackpot story, category drop, expedition escalation 6.
                var fixture = new HubSnapshot
                {
                    PendingDollars = 850,
                    BlackMarketUnlocked = false,
                    ActiveHackItemId = string.Empty,
                    Expeditions = new ExpeditionState { EscalationLevel = 5, NextRunExtractionTier = 1, NextRunMonsterTier = 1 },
                    LastHackResult = new HackResultSnapshot
                    {
                        ResultId = "typo_res_1",
                        Outcome = HackStatus.Jackpot,
                        ActionKind = HackKind.Appraise,
                        ItemNameEn = "Museum Uranium Mug Deluxe",
                        ItemNameRu = "Музейная кружка Уран Делюкс",
                        OldPriceK = 14,
                        NewPriceK = 36,
                        OldPriceDollars = 14200,
                        NewPriceDollars = 36800,
                        Multiplier = 2.6f,
                        MessageEn = "Hidden isotope signature verified! Collectors bid aggressively at auction.",
                        MessageRu = "Скрытая изотопная маркировка подтверждена! Коллекционеры устроили торги."
                    }
                };
                foreach (ItemCategory cat in Enum.GetValues(typeof(ItemCategory)))
                {
                    fixture.CategoryDemands[cat] = new CategoryDemandState
                    {
                        Category = cat,
                        BaseMultiplier = cat == ItemCategory.Appliances ? 1.38f : 0.78f,
                        HubDrift = 0f,
                        RecentSalesCount = cat == ItemCategory.Misc ? 4 : 0
                    };
                }
                fixture.Ticker.Add(new TickerEntry
                {
                    MessageEn = "Archive Consortium bid up Hardware & Tech (+38%)",
                    MessageRu = "Консорциум поднял спрос на Техника и Быт (+38%)",
                    DeltaPercent = 38
                });
                fixture.Ticker.Add(new TickerEntry
                {
                    MessageEn = "Oversupply in Misc Goods (-22% demand cooldown)",
                    MessageRu = "Перенасыщение в категории Разное (-22% к ценам)",
                    DeltaPercent = -22
                });
                fixture.Warehouse.Add(new WarehouseItem
                {
                    Id = "typo_wh_0",
                    PrefabKey = "Museum Uranium Mug Deluxe",
                    DisplayNameEn = "Museum Uranium Mug Deluxe",
                    DisplayNameRu = "Музейная кружка Уран Делюкс",
                    Category = ItemCategory.Appliances,
                    OriginalValue = 25000f,
                    ExtractedValue = 25000f,
                    HackKind = HackKind.Appraise,
                    HackStatus = HackStatus.Unhacked,
                    HackValueMultiplier = 1.0f
                });
                // Crypto case teaser — showcases hack prompt for post-BM unlock Misc case rendering.
                fixture.Warehouse.Add(new WarehouseItem
                {
                    Id = "typo_wh_1",
                    PrefabKey = "SealedCryptoCase",
                    DisplayNameEn = "Sealed Crypto Case",
                    DisplayNameRu = "Опечатанный крипто-кейс",
                    Category = ItemCategory.Misc,
                    OriginalValue = 0f,
                    ExtractedValue = 0f,
                    HackKind = HackKind.CryptoUnlock,
                    HackStatus = HackStatus.Unhacked,
                    HackValueMultiplier = 1f
                });
                fixture.Warehouse.Add(new WarehouseItem
                {
                    Id = "typo_wh_2",
                    PrefabKey = "SealedCryptoCase",
                    DisplayNameEn = "Wrapped Bitcoin (1.58 WBTC)",
                    DisplayNameRu = "Wrapped Bitcoin (1.58 WBTC)",
                    Category = ItemCategory.Misc,
                    OriginalValue = 98000f,
                    ExtractedValue = 98000f,
                    HackKind = HackKind.CryptoUnlock,
                    HackStatus = HackStatus.CryptoOpened,
                    CryptoAmountLabel = "1.58 WBTC",
                    CryptoColorHex = "#FFA229",
                    HackValueMultiplier = 1f
                });

                SemiFunc.StatSetRunCurrency(450);

                MarketSync.Instance.ReplaceState(fixture);

                var contexts = new[] { ("EN", enLocale), ("RU", ruLocale) };
                foreach (var ctxPair in contexts)
                {
                    if (ctxPair.Item2 == null) continue;
                    string key = ctxPair.Item1;
                    ModLocalization.RefreshLanguage(ctxPair.Item2);
                    terminal.ApplyFonts();
                    fixture.BlackMarketUnlocked = false;
                    fixture.ActiveHackItemId = string.Empty;
                    MarketSync.Instance.ReplaceState(fixture);

                    // ---------------- Warehouse tab ----------------
                    terminal.SwitchTab(TerminalTab.Warehouse);
                    terminal.RefreshAll();
                    yield return null;

                    CheckAndAccumulate($"{key}.HeaderTitle", terminal.HeaderTitleText, false, 24f, ref typography);
                    CheckAndAccumulate($"{key}.HeaderCash", terminal.HeaderCashText, false, 24f, ref typography);
                    CheckAndAccumulate($"{key}.HeaderStock", terminal.HeaderStockText, false, 22f, ref typography);
                    CheckAndAccumulate($"{key}.TabWh", terminal.TabWarehouseLabel, false, 20f, ref typography);
                    CheckAndAccumulate($"{key}.TabMarket", terminal.TabMarketLabel, false, 20f, ref typography);
                    CheckAndAccumulate($"{key}.TabBm", terminal.TabBlackMarketLabel, false, 20f, ref typography);
                    CheckAndAccumulate($"{key}.TabExp", terminal.TabExpeditionsLabel, false, 20f, ref typography);
                    CheckAndAccumulate($"{key}.FooterTicker", terminal.FooterTickerText, true, 18f, ref typography);
                    CheckAndAccumulate($"{key}.FooterHint", terminal.FooterHintText, true, 18f, ref typography);

                    CheckAndAccumulate($"{key}.SellAllBtn", terminal.SellAllLabel, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.SellProfitBtn", terminal.SellProfitLabel, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.WhScrollInfo", terminal.WarehouseScrollInfoText, false, 18f, ref typography);

                    CheckAndAccumulate($"{key}.SortDefaultBtn", terminal.SortDefaultLabel, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.SortCoeffBtn", terminal.SortCoeffLabel, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.SortPriceBtn", terminal.SortPriceLabel, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.SortHackBtn", terminal.SortHackLabel, false, 18f, ref typography);

                    CheckAndAccumulate($"{key}.HackAllBtn", terminal.HackAllLabel, false, 18f, ref typography);

                    // Batch hack two-click arm flow.
                    terminal.HackAllBtn.TriggerClick();
                    yield return null;
                    if (!terminal.HackAllArmed) typography.issues.Add($"{key}.HackAllBtn.NotArmed");
                    CheckAndAccumulate($"{key}.HackAllBtn.Armed", terminal.HackAllLabel, false, 18f, ref typography);
                    terminal.SwitchWarehouseSort(WarehouseSortMode.Default);
                    yield return null;

                    for (int i = 0; i < Math.Min(3, terminal.WarehouseCards.Count); i++)
                    {
                        var c = terminal.WarehouseCards[i];
                        CheckAndAccumulate($"{key}.WhCard[{i}].Title", c.TitleText, true, 21f, ref typography);
                        CheckAndAccumulate($"{key}.WhCard[{i}].Meta", c.MetaText, false, 18f, ref typography);
                        CheckAndAccumulate($"{key}.WhCard[{i}].Price", c.PriceText, false, 22f, ref typography);
                        CheckAndAccumulate($"{key}.WhCard[{i}].Sell", c.SellLabel, false, 18f, ref typography);
                        if (c.HackButton.gameObject.activeSelf)
                            CheckAndAccumulate($"{key}.WhCard[{i}].Hack", c.HackLabel, false, 18f, ref typography);
                    }

                    // ---------------- Live market ----------------
                    terminal.SwitchTab(TerminalTab.LiveMarket);
                    terminal.RefreshAll();
                    yield return null;

                    CheckAndAccumulate($"{key}.MktCatHdr", terminal.MarketCategoriesHeader, false, 22f, ref typography);
                    CheckAndAccumulate($"{key}.MktFeedHdr", terminal.MarketFeedHeader, false, 22f, ref typography);
                    foreach (var cat in terminal.CategoryCards)
                    {
                        CheckAndAccumulate($"{key}.CatCard[{cat.Category}].Name", cat.NameText, false, 20f, ref typography);
                        CheckAndAccumulate($"{key}.CatCard[{cat.Category}].Mult", cat.MultiplierText, false, 22f, ref typography);
                        CheckAndAccumulate($"{key}.CatCard[{cat.Category}].Status", cat.StatusText, false, 18f, ref typography);
                    }
                    CheckAndAccumulate($"{key}.MktFeedText", terminal.MarketFeedText, false, 19f, ref typography);

                    CheckAndAccumulate($"{key}.BoardTitle", terminal.BoardTitleText, false, 24f, ref typography);
                    foreach (var tile in terminal.BoardTiles)
                    {
                        CheckAndAccumulate($"{key}.BoardTile[{tile.Category}].Name", tile.NameText, false, 19f, ref typography);
                        CheckAndAccumulate($"{key}.BoardTile[{tile.Category}].Pct", tile.PercentText, false, 26f, ref typography);
                        CheckAndAccumulate($"{key}.BoardTile[{tile.Category}].Mult", tile.MultText, false, 20f, ref typography);
                    }
                    CheckAndAccumulate($"{key}.BoardTicker", terminal.BoardTickerText, true, 20f, ref typography);

                    // ---------------- Black market ----------------
                    fixture.BlackMarketUnlocked = false;
                    MarketSync.Instance.ReplaceState(fixture);
                    terminal.SwitchTab(TerminalTab.BlackMarket);
                    terminal.RefreshAll();
                    yield return null;
                    CheckAndAccumulate($"{key}.BmLockedTitle", terminal.BlackMarketLockedTitle, false, 24f, ref typography);
                    CheckAndAccumulate($"{key}.BmLockedHint", terminal.BlackMarketLockedHint, false, 22f, ref typography);
                    CheckAndAccumulate($"{key}.BmUnlockBtn", terminal.BlackMarketUnlockLabel, false, 22f, ref typography);

                    fixture.BlackMarketUnlocked = true;
                    MarketSync.Instance.ReplaceState(fixture);
                    terminal.RefreshAll();
                    yield return null;
                    CheckAndAccumulate($"{key}.BmHint", terminal.BlackMarketHintText, false, 18f, ref typography);
                    if (terminal.BlackMarketCards.Count > 0)
                    {
                        var b = terminal.BlackMarketCards[0];
                        CheckAndAccumulate($"{key}.BmCard[0].Title", b.TitleText, false, 18f, ref typography);
                        CheckAndAccumulate($"{key}.BmCard[0].Owned", b.OwnedText, false, 18f, ref typography);
                        CheckAndAccumulate($"{key}.BmCard[0].Price", b.PriceText, false, 22f, ref typography);
                        CheckAndAccumulate($"{key}.BmCard[0].Buy", b.BuyLabel, false, 19f, ref typography);
                    }

                    // ---------------- Expeditions page ----------------
                    terminal.SwitchTab(TerminalTab.Expeditions);
                    terminal.RefreshAll();
                    yield return null;
                    CheckAndAccumulate($"{key}.ExpBpTitle", terminal.ExpBlueprintTitleText, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.ExpBpTag", terminal.ExpBlueprintTagText, false, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpExtNode.Title", terminal.ExpExtractionsNode.TitleText, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.ExpExtNode.Tier", terminal.ExpExtractionsNode.TierText, false, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpExtNode.Summary", terminal.ExpExtractionsNode.SummaryText, true, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpExtNode.Cost", terminal.ExpExtractionsNode.CostText, true, 18f, ref typography);
                    CheckAndAccumulate($"{key}.ExpMonNode.Title", terminal.ExpMonstersNode.TitleText, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.ExpMonNode.Summary", terminal.ExpMonstersNode.SummaryText, true, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpSummary", terminal.ExpSummaryText, false, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpEscHdr", terminal.ExpEscalationHeaderText, false, 18f, ref typography);
                    CheckAndAccumulate($"{key}.ExpEscStats", terminal.ExpEscalationStatsText, false, 18f, ref typography);

                    terminal.InvokeSetInspectForTest(ExpeditionInspectKind.NextRunNode, ExpeditionNodeType.Extractions, 1);
                    CheckAndAccumulate($"{key}.ExpInspNode.Title", terminal.ExpInspectTitleText, false, 19f, ref typography);
                    CheckAndAccumulate($"{key}.ExpInspNode.Cost", terminal.ExpInspectCostText, true, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpInspNode.Body", terminal.ExpInspectBodyText, false, 17f, ref typography);
                    terminal.InvokeSetInspectForTest(ExpeditionInspectKind.EscalationStep, ExpeditionNodeType.Extractions, 6);
                    CheckAndAccumulate($"{key}.ExpInspEsc6.Title", terminal.ExpInspectTitleText, false, 19f, ref typography);
                    CheckAndAccumulate($"{key}.ExpInspEsc6.Cost", terminal.ExpInspectCostText, true, 17f, ref typography);
                    CheckAndAccumulate($"{key}.ExpInspEsc6.Body", terminal.ExpInspectBodyText, false, 17f, ref typography);
                    if (terminal.EscalationSteps.Count >= 6)
                    {
                        var step = terminal.EscalationSteps[5];
                        CheckAndAccumulate($"{key}.EscStep6.Top", step.TitleText, false, 19f, ref typography);
                        CheckAndAccumulate($"{key}.EscStep6.Mid", step.BonusText, false, 18f, ref typography);
                        CheckAndAccumulate($"{key}.EscStep6.Bot", step.CostText, false, 18f, ref typography);
                    }

                    // ---------------- Hack overlay & result ----------------
                    fixture.ActiveHackItemId = "typo_wh_0";
                    MarketSync.Instance.ReplaceState(fixture);
                    terminal.RefreshAll();
                    CheckAndAccumulate($"{key}.HackOverlayTitle", terminal.HackOverlayTitle, false, 22f, ref typography);
                    CheckAndAccumulate($"{key}.HackOverlayItem", terminal.HackOverlayItemText, true, 21f, ref typography);

                    fixture.ActiveHackItemId = string.Empty;
                    MarketSync.Instance.ReplaceState(fixture);
                    terminal.SwitchTab(TerminalTab.Warehouse);
                    terminal.RefreshAll();
                    CheckAndAccumulate($"{key}.HackResTitle", terminal.HackResultTitleText, false, 22f, ref typography);
                    CheckAndAccumulate($"{key}.HackResPrice", terminal.HackResultItemPriceText, true, 20f, ref typography);
                    CheckAndAccumulate($"{key}.HackResStory", terminal.HackResultStoryText, false, 21f, ref typography);
                    CheckAndAccumulate($"{key}.HackResOk", terminal.HackResultOkLabel, false, 22f, ref typography);

                    var savedResult = fixture.LastHackResult;
                    fixture.LastHackResult = new HackResultSnapshot
                    {
                        ResultId = "typo_batch_1",
                        Outcome = HackStatus.Success,
                        ActionKind = HackKind.BatchHack,
                        ItemNameEn = "Batch Hack (3 items, -$15K)",
                        ItemNameRu = "Массовый взлом (3 предм., -$15K)",
                        OldPriceK = 24,
                        NewPriceK = 41,
                        OldPriceDollars = 24000,
                        NewPriceDollars = 41500,
                        Multiplier = 1.73f,
                        MessageEn = "Processed 3 items (-$15K): 1 success, 1 jackpot, 1 dud.",
                        MessageRu = "Обработано 3 предм. (-$15K): успех 1, джекпот 1, сбой 1."
                    };
                    MarketSync.Instance.ReplaceState(fixture);
                    terminal.RefreshAll();
                    CheckAndAccumulate($"{key}.BatchResTitle", terminal.HackResultTitleText, false, 22f, ref typography);
                    CheckAndAccumulate($"{key}.BatchResPrice", terminal.HackResultItemPriceText, true, 20f, ref typography);
                    CheckAndAccumulate($"{key}.BatchResStory", terminal.HackResultStoryText, false, 21f, ref typography);
                    fixture.LastHackResult = savedResult;
                }

                AssertCheck("TerminalTypographyMeasuredFit", typography.issues.Count == 0 && typography.measuredCount >= 80,
                    $"measured={typography.measuredCount}, minFont={typography.minResolvedFont:F1}, issues=[{string.Join(", ", typography.issues)}]");
            }
            finally
            {
                // Restore previous market state + cash + language to not leak into live cycle.
                SemiFunc.StatSetRunCurrency(priorCash);
                ModLocalization.RefreshLanguage(priorLocale);
                terminal.ApplyFonts();
                terminal.InvokeSetInspectForTest(ExpeditionInspectKind.None, ExpeditionNodeType.Extractions, 1);
                MarketSync.Instance.ReplaceState(JsonConvert.DeserializeObject<HubSnapshot>(priorState) ?? new HubSnapshot());
                terminal.SwitchWarehouseSort(WarehouseSortMode.Default);
                terminal.SwitchTab(TerminalTab.Warehouse);
                terminal.RefreshAll();
            }
        }
    }
}
#endif

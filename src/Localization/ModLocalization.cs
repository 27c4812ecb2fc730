/*
 * Tracks whether the mod shows English or Russian text and serves its strings. While enabled, the
 * component refreshes the language and listens for locale changes from Unity Localization.
 * RefreshLanguage takes the first locale code it can find from an explicit locale, the selected
 * locale or the game's LocalizationManager, maps codes starting with "ru" to Russian and anything
 * else to English, and fires LanguageChanged only when the result differs. Get reads the fixed
 * table of English and Russian pairs for the current or a given language.
 */
using System;
using System.Collections.Generic;
using RepoMarketHub.Data;
using UnityEngine.Localization;

namespace RepoMarketHub.Localization
{
    public enum ModLanguage
    {
        English,
        Russian
    }

    public sealed class ModLocalization : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// English until RefreshLanguage first runs, which happens when a ModLocalization component
        /// is enabled.
        /// </summary>
        public static ModLanguage CurrentLanguage { get; private set; } = ModLanguage.English;

        /// <summary>
        /// Fired only when the language actually changes, with the new value; subscribers fetch
        /// their strings again.
        /// </summary>
        public static event Action<ModLanguage> LanguageChanged;

        private void OnEnable()
        {
            // Refreshing before subscribing sets the right language even if no locale change event
            // ever fires.
            RefreshLanguage();
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        }

        private void OnDisable()
        {
            // Unsubscribing keeps the static settings event from calling into a disabled
            // component.
            UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }

        private void OnSelectedLocaleChanged(Locale locale)
        {
            RefreshLanguage(locale);
        }

        public static void RefreshLanguage(Locale explicitLocale = null)
        {
            string code = null;
            try
            {
                // The first non-null code wins, and each null-conditional step skips a missing
                // locale, settings object or manager.
                code = explicitLocale?.Identifier.Code
                    ?? UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code
                    ?? LocalizationManager.instance?.ActiveLocale?.LocaleReference?.Identifier.Code;
            }
            catch
            {
                // ignored
            }

            code ??= "en";
            // The match ignores case and looks only at the prefix: "ru-RU" or "RU" give Russian,
            // while "de", "en-US" or the "en" fallback give English.
            ModLanguage language = code.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
                ? ModLanguage.Russian
                : ModLanguage.English;

            // Repeated refreshes with an unchanged result raise nothing.
            if (language != CurrentLanguage)
            {
                CurrentLanguage = language;
                LanguageChanged?.Invoke(language);
            }
        }

        /// <summary>
        /// Reads CurrentLanguage at call time, so text cached by a caller stays in the old language
        /// until LanguageChanged prompts a new call.
        /// </summary>
        public static string Get(string key) => Get(key, CurrentLanguage);

        public static string Get(string key, ModLanguage language)
        {
            // An unknown key comes back unchanged rather than null or empty, so a missing entry
            // shows as its key.
            if (!Texts.TryGetValue(key, out (string En, string Ru) pair))
            {
                return key;
            }

            return language == ModLanguage.Russian ? pair.Ru : pair.En;
        }

        public static string GetActionLabel(HackKind kind)
        {
            // Kinds not listed fall back to the inspect label; BatchHack shares the
            // "action.hack_all" entry with the warehouse button.
            return kind switch
            {
                HackKind.Hack => Get("action.hack"),
                HackKind.Dismantle => Get("action.dismantle"),
                HackKind.Inspect => Get("action.inspect"),
                HackKind.Decode => Get("action.decode"),
                HackKind.Appraise => Get("action.appraise"),
                HackKind.Open => Get("action.open"),
                HackKind.CryptoUnlock => Get("action.crypto_unlock"),
                HackKind.BatchHack => Get("action.hack_all"),
                _ => Get("action.inspect")
            };
        }

        /// <summary>
        /// Each key maps to an English and a Russian string. Index initializers use the setter, so
        /// a repeated key silently replaces the earlier entry instead of throwing. Line breaks and
        /// dollar amounts are plain text inside the strings.
        /// </summary>
        private static readonly Dictionary<string, (string En, string Ru)> Texts = new Dictionary<string, (string, string)>
        {
            // Hub chrome
            ["hub.title"] = ("SYNDICATE EXCHANGE HUB", "БИРЖЕВОЙ ХАБ СИНДИКАТА"),
            ["board.title"] = ("LIVE MARKET QUOTES // SYNDICATE EXCHANGE", "КОТИРОВКИ БИРЖИ // ЖИВОЙ РЫНОК"),
            ["tab.warehouse"] = ("WAREHOUSE", "СКЛАД"),
            ["tab.market"] = ("LIVE MARKET", "РЫНОК"),
            ["tab.blackmarket"] = ("BUYBACK", "ВЫКУП"),
            ["tab.expeditions"] = ("EXPEDITIONS", "ЭКСПЕДИЦИИ"),
            ["tab.locked_tag"] = ("[X]", "[X]"),
            ["tab.open_tag"] = ("[+]", "[+]"),

            ["header.cash"] = ("CASH", "КАССА"),
            ["header.stock"] = ("STOCK", "СКЛАД"),

            // Warehouse
            ["action.sell"] = ("SELL", "ПРОДАТЬ"),
            ["action.sell_locked"] = ("SEALED", "ЗАПЕЧАТАН"),
            ["action.scrap"] = ("SCRAP $0", "СПИСАТЬ $0"),
            ["action.sell_all"] = ("SELL ALL", "ПРОДАТЬ ВСЁ"),
            ["action.sell_all_bulk"] = ("SELL ALL -10%", "ПРОД. ВСЁ -10%"),
            ["action.sell_profitable"] = ("PROFIT >=1.0", "ПЛЮС >=1.0"),
            ["sort.default"] = ("DEFAULT", "НОВЫЕ"),
            ["sort.coeff"] = ("COEFF ↓", "КОЭФФ. ↓"),
            ["sort.price"] = ("PRICE ↓", "ЦЕНА ↓"),
            ["sort.hackable"] = ("HACK ↑", "ВЗЛОМ ↑"),
            ["action.hack_all"] = ("HACK ALL", "ВЗЛОМАТЬ ВСЕ"),
            ["action.hack_all_confirm"] = ("CONFIRM HACK", "ПОДТВЕРДИТЬ?"),

            // Hacking
            ["action.hack"] = ("HACK", "ВЗЛОМ"),
            ["action.dismantle"] = ("DISMANTLE", "РАЗБОР"),
            ["action.inspect"] = ("INSPECT", "ОСМОТР"),
            ["action.decode"] = ("DECODE", "АНАЛИЗ"),
            ["action.appraise"] = ("APPRAISE", "ОЦЕНКА"),
            ["action.open"] = ("OPEN", "ВСКРЫТЬ"),
            ["action.crypto_unlock"] = ("CRACK SEAL", "ВЗЛОМАТЬ"),
            ["action.unlock"] = ("UNLOCK ACCESS", "ОТКРЫТЬ ДОСТУП"),
            ["action.buy"] = ("BUY", "КУПИТЬ"),
            ["action.ok"] = ("OK / CONTINUE", "ОК / ПРОДОЛЖИТЬ"),
            ["warehouse.empty"] = (
                "Warehouse is empty.\nExtract valuables during expeditions to trade them here.",
                "Склад пуст.\nЭвакуируйте ценности на уровне — они появятся здесь для продажи."),
            ["hacking.progress"] = ("PROCESSING...", "ОБРАБОТКА..."),
            ["result.dud"] = ("RESULT: WORTHLESS ($0K)", "РЕЗУЛЬТАТ: ПУСТЫШКА ($0K)"),
            ["result.success"] = ("RESULT: VALUABLE FIND!", "РЕЗУЛЬТАТ: ЦЕННАЯ НАХОДКА!"),
            ["result.jackpot"] = ("RESULT: JACKPOT!!", "РЕЗУЛЬТАТ: ДЖЕКПОТ!!"),
            ["result.key"] = ("RESULT: BLACK MARKET KEY!", "РЕЗУЛЬТАТ: КЛЮЧ ДОСТУПА!"),
            ["result.crypto_low"] = ("CRYPTO UNSEALED: UNDER $30K", "КЕЙС ВСКРЫТ: НЕ ОКУПИЛСЯ"),
            ["result.batch"] = ("RESULT: BATCH HACK COMPLETE", "РЕЗУЛЬТАТ: МАССОВЫЙ ВЗЛОМ"),
            ["status.cond"] = ("COND", "СОСТ"),
            ["status.unhacked"] = ("UNCHECKED", "НЕ ПРОВЕР."),
            ["status.sealed_crypto"] = ("SEALED ($30K TO CRACK)", "ЗАПЕЧАТАН (ВЗЛОМ $30K)"),
            ["status.crypto_opened"] = ("UNSEALED", "ВСКРЫТО"),
            ["status.dud"] = ("DUD ($0)", "ПУСТЫШКА $0"),
            ["status.success"] = ("BONUS x", "БОНУС x"),
            ["status.jackpot"] = ("JACKPOT x", "ДЖЕКПОТ x"),

            // Market
            ["market.categories"] = ("CATEGORY DEMAND", "СПРОС ПО КАТЕГОРИЯМ"),
            ["market.feed"] = ("LIVE EXCHANGE FEED", "ЛЕНТА СДЕЛОК"),
            ["market.saturated"] = ("SATURATED", "ПЕРЕНАСЫЩЕН"),
            ["market.hot"] = ("HOT", "АЖИОТАЖ"),
            ["market.cold"] = ("LOW", "СПАД"),

            // Black market
            ["blackmarket.locked_title"] = ("BLACK MARKET BUYBACK // RESTRICTED", "ЧЁРНЫЙ ВЫКУП // ДОСТУП ЗАКРЫТ"),
            ["blackmarket.locked_hint"] = (
                "Access clearance required.\nPay $200K to unlock Black Market buyback.\n\nOther unlock conditions: [CLASSIFIED / UNKNOWN]",
                "Требуется допуск к закрытому каналу.\nЗаплатите $200K для разблокировки.\n\nОстальные условия открытия: [НЕИЗВЕСТНО]"),
            ["blackmarket.catalog_hint"] = (
                "Smuggled gear spawns right in front of the terminal ($0 in shop tube, bypasses stack limits).",
                "Купленное падает перед терминалом ($0 в кассе магазина, обходит лимит на дубликаты)."),
            ["blackmarket.owned"] = ("OWNED", "ЕСТЬ"),

            // Categories
            ["cat.electronics"] = ("Electronics", "Электроника"),
            ["cat.antiques"] = ("Antiques & Art", "Антиквариат"),
            ["cat.appliances"] = ("Hardware & Tech", "Техника и Быт"),
            ["cat.mystic"] = ("Mystic & Relics", "Артефакты"),
            ["cat.jewelry"] = ("Valuables & Gems", "Драгоценности"),
            ["cat.misc"] = ("Misc Goods", "Разное"),

            // Expeditions
            ["exp.blueprint_title"] = ("NEXT LEVEL SECTOR PLAN (1 RUN ONLY)", "СХЕМА СЛЕД. ЛОКАЦИИ (НА 1 ЗАБЕГ)"),
            ["exp.node.extractions"] = ("EXTRACTIONS", "ЭКСТРАКЦИИ"),
            ["exp.node.rooms"] = ("ROOMS & LOOT", "КОМНАТЫ И ЛУТ"),
            ["exp.node.monsters"] = ("THREATS & VALUABLES", "МОНСТРЫ И КУШ"),
            ["exp.hover_default"] = (
                "Aim at any room schematic node or progression step to inspect modifiers, costs, and quota impact.\n[Quota scales only ~35% of extra value bonus -> high net profit!]",
                "Наведите прицел на узел схемы или шаг шкалы внизу, чтобы увидеть бонусы и риски.\n[Квота растёт всего на ~35% от бонуса цен -> чистая прибыль!]"),
            ["exp.escalation_title"] = (
                "PERMANENT THREAT ESCALATION (WHOLE SAVE)  |  NO ENEMY DAMAGE BUFF",
                "ОБЩАЯ ЭСКАЛАЦИЯ УГРОЗЫ (НА ВСЁ СОХРАНЕНИЕ)  |  БЕЗ УРОНА ВРАГОВ")
        };
    }
}

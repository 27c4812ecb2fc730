/*
 * Turns valuable prefab names, plus a live GameObject when one exists, into classification
 * records. Each record holds a normalized key, English and Russian display names, a category and a
 * hack kind. The class can also resolve a key back to a prefab reference or a loaded GameObject.
 * Names flow from NormalizePrefabKey to FormatEnglishName to TranslateToRussian. Category comes
 * from components first, then ordered regex rules; hack kind comes from a fixed name map first,
 * then components. GetAllGameValuables walks every level's presets and fills PrefabRefCache as it
 * goes, and TryGetPrefabRef depends on that; TryGetValuablePrefab tries several sources in turn
 * and remembers hits in PrefabGoCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RepoMarketHub.Data;

/// <summary>
/// Build a dynamic valuables catalog from the game's actual valuable prefabs.
/// Classifies category from name + components, detects hack type from components
/// and a curated hack-target map, translates names with a Russian word map.
/// </summary>
public static class ValuableCatalog
{
    // ---------- Name normalization ----------

    public static string NormalizePrefabKey(string rawName)
    {
        // Null, empty or whitespace-only names all map to the same placeholder key.
        if (string.IsNullOrWhiteSpace(rawName))
            return "UnknownValuable";
        var key = rawName.Replace("(Clone)", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        // Valuable prefabs often carry an "Valuable - " / "Valuable_" prefix in Resources.
        key = Regex.Replace(key, @"^Valuable\s*[-_]?\s*", string.Empty, RegexOptions.IgnoreCase);
        key = Regex.Replace(key, @"\s+", " ").Trim();
        // A name that was only the prefix, such as "Valuable_", ends up empty and returns
        // "Valuable".
        return string.IsNullOrEmpty(key) ? "Valuable" : key;
    }

    public static ValuableClassification Classify(ValuableObject valuable)
    {
        var rawName = valuable.gameObject.name;
        var key = NormalizePrefabKey(rawName);
        // Uses the live object, so component checks can decide the category and hack kind; the
        // valuable must not be null.
        return ClassifyByNameAndObject(key, valuable.gameObject);
    }

    /// <summary>Classify using only a prefab name (no live component instance).</summary>
    public static ValuableClassification ClassifyByPrefabName(string prefabName)
    {
        var key = NormalizePrefabKey(prefabName);
        return ClassifyByNameAndObject(key, null);
    }

    private static ValuableClassification ClassifyByNameAndObject(string key, GameObject? obj)
    {
        // Only the category rules see the lowercased form. The hack map lookup and the English
        // name use the key's own casing.
        var lowerName = key.ToLowerInvariant();
        var category = DetectCategory(lowerName, obj);
        var hackKind = DetectHackKind(key, obj);
        var english = FormatEnglishName(key);
        // The Russian name is built from the formatted English words, not from the raw key.
        var russian = TranslateToRussian(english);

        return new ValuableClassification(
            prefabKey: key,
            displayNameEn: english,
            displayNameRu: russian,
            category: category,
            hackKind: hackKind);
    }

    // ---------- Categorization ----------

    private static readonly (string pattern, ItemCategory category)[] CategoryRules =
    [
        (@"\b(phone|camera|boombox|laptop|computer|monitor|radio|speaker|teeth\s*bot|teethbot|server|hdd|usb|keycard|calculator|smartwatch|television|flashlight|traffic)\b", ItemCategory.Electronics),
        (@"\b(diamond|emerald|ruby|gem|jewel|ring|crown|tiara|necklace|gold|silver|goblet|chalice|trophy|coin|watch|money|pendant)\b", ItemCategory.Jewelry),
        (@"\b(crystal|potion|wand|broom|wizard|cauldron|cube of knowledge|time\s*glass|timeglass|orpigox|scream|doll|skull|idol|ritual|relic|candle|globe|chomp book|fortune card|unicorn horn|alchemy|goblin|troll|tentacle|eye ball|glowing jar)\b", ItemCategory.Mystic),
        (@"\b(vase|painting|portrait|statue|bust|piano|violin|harp|flute|trumpet|instrument|gramophone|urn|fossil|dinosaur|bone|armor|sword|shield|clock|horse|map|plane|coffin|ocarina|magnifying glass)\b", ItemCategory.Antiques),
        (@"\b(blender|toaster|microwave|fridge|kettle|coffee|fan|saw|jackhammer|extinguisher|flamethrower|lighter|gumball|popcorn|scale|golfcart|snow\s*bike|snowbike|car|barrel|printer|centrifuge|cryo pod|science station|sample cooler|propane)\b", ItemCategory.Appliances),
    ];

    /// <summary>
    /// Checks run in a fixed order: the two exact-name exceptions, then component types, then
    /// CategoryRules in array order. The first match wins, so a name with both "gold" and "skull"
    /// becomes Jewelry, because that rule comes before Mystic.
    /// </summary>
    private static ItemCategory DetectCategory(string lowerName, GameObject? obj)
    {
        // Exceptions that always stay in the misc category.
        if (lowerName is "arctic vhs" or "museum egg")
            return ItemCategory.Misc;

        // Components are the most reliable signal when a live instance is available.
        if (obj != null)
        {
            // Electronics components are checked before the Mystic and Antiques ones, so an object
            // carrying components from several groups gets the earliest group.
            if (obj.GetComponent<PhoneValuable>() != null ||
                obj.GetComponent<ValuableCamera>() != null ||
                obj.GetComponent<ValuableBoombox>() != null ||
                obj.GetComponent<ValuableTeethBot>() != null)
            {
                return ItemCategory.Electronics;
            }

            if (obj.GetComponent<ValuableCubeOfKnowledge>() != null ||
                obj.GetComponent<ValuableCauldronBox>() != null ||
                obj.GetComponent<ValuableEyeOfOrpigox>() != null ||
                obj.GetComponent<ValuableWizardCrystal>() != null ||
                obj.GetComponent<ValuableWizardStaff>() != null ||
                obj.GetComponent<ValuableWizardTimeGlass>() != null ||
                obj.GetComponent<WizardBroomValuable>() != null ||
                obj.GetComponent<ValuableStarWand>() != null ||
                obj.GetComponent<ValuableForeverCandle>() != null ||
                obj.GetComponent<ScreamDollValuable>() != null ||
                obj.GetComponent<CrystalBallValuable>() != null)
            {
                return ItemCategory.Mystic;
            }

            if (obj.GetComponent<ValuableMusicInstrument>() != null ||
                obj.GetComponent<MapValuable>() != null)
            {
                return ItemCategory.Antiques;
            }
        }

        // The patterns use word boundaries, so "earring" does not match "ring" and "smartwatch"
        // does not match the Jewelry "watch".
        foreach (var (pattern, category) in CategoryRules)
        {
            if (Regex.IsMatch(lowerName, pattern, RegexOptions.IgnoreCase))
                return category;
        }

        // With no live object, any name that hits no pattern falls through to Misc.
        return ItemCategory.Misc;
    }

    // ---------- Hack target detection ----------

    private static readonly Dictionary<string, HackKind> CuratedHackTargets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Arctic Phone"] = HackKind.Hack,
        ["Arctic Laptop"] = HackKind.Hack,
        ["Arctic Camera"] = HackKind.Hack,
        ["Arctic 3D Printer"] = HackKind.Dismantle,
        ["Arctic Science Station"] = HackKind.Dismantle,
        ["Manor Old Camera"] = HackKind.Inspect,
        ["Manor Grandfather Clock"] = HackKind.Inspect,
        ["Wizard Cube of Knowledge"] = HackKind.Decode,
        ["Wizard Cauldron Box"] = HackKind.Decode,
        ["Manor Pocket Watch"] = HackKind.Appraise,
        ["Wizard Gem Box"] = HackKind.Appraise,
        ["Arctic VHS"] = HackKind.Open,
        ["Museum Egg"] = HackKind.Open,
    };

    /// <summary>
    /// The curated map is checked first and overrides components; for example, "Manor Old Camera"
    /// gives Inspect whatever components it has. Component checks then run in order: phone, then
    /// cube or cauldron, then egg, then camera.
    /// </summary>
    private static HackKind DetectHackKind(string key, GameObject? obj)
    {
        if (CuratedHackTargets.TryGetValue(key, out var curated))
            return curated;

        if (obj != null)
        {
            if (obj.GetComponent<PhoneValuable>() != null)
                return HackKind.Hack;
            if (obj.GetComponent<ValuableCubeOfKnowledge>() != null || obj.GetComponent<ValuableCauldronBox>() != null)
                return HackKind.Decode;
            if (obj.GetComponent<ValuableEgg>() != null)
                return HackKind.Open;
            if (obj.GetComponent<ValuableCamera>() != null)
                return key.Contains("old", StringComparison.OrdinalIgnoreCase) ? HackKind.Inspect : HackKind.Hack;
        }

        // Classification by prefab name alone can reach only the curated entries or None.
        return HackKind.None;
    }

    // ---------- Prefab reference resolution ----------

    private static readonly Dictionary<string, PrefabRef> PrefabRefCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Find the PrefabRef (bundle+path or resource path) for a valuable prefab key.
    /// Searches the level valuable presets. Returns false if not found.</summary>
    public static bool TryGetPrefabRef(string prefabKey, out PrefabRef prefabRef)
    {
        // The cache is filled on first use by a full catalog scan. If no run manager levels exist,
        // the scan adds nothing, and the next call scans again.
        if (PrefabRefCache.Count == 0)
            GetAllGameValuables(); // populates cache
        // The exact key is tried first. The normalized form is retried only when normalizing
        // changes the key, so "Valuable Arctic Phone" is retried as "Arctic Phone". The cache
        // holds both prefab keys and English display names.
        return PrefabRefCache.TryGetValue(prefabKey, out prefabRef) ||
               !string.Equals(NormalizePrefabKey(prefabKey), prefabKey, StringComparison.OrdinalIgnoreCase) &&
               PrefabRefCache.TryGetValue(NormalizePrefabKey(prefabKey), out prefabRef);
    }

    private static readonly Dictionary<string, GameObject> PrefabGoCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolve an actual GameObject for a valuable prefab key.
    /// Returns false if not found.
    /// </summary>
    public static bool TryGetValuablePrefab(string prefabKey, out GameObject prefabGo)
    {
        // The out value is null on every false return.
        prefabGo = null!;
        if (string.IsNullOrWhiteSpace(prefabKey))
            return false;

        // Unity's null check skips entries whose object has been destroyed, so such keys fall
        // through and are loaded again.
        if (PrefabGoCache.TryGetValue(prefabKey, out var cached) && cached != null)
        {
            prefabGo = cached;
            return true;
        }

        // 1) Try PrefabRef from the level valuable presets
        if (TryGetPrefabRef(prefabKey, out var prefabRef) && prefabRef != null)
        {
            GameObject? loaded = null;
            // The ref's Prefab is used only when the run manager has both pools. Otherwise the
            // asset is loaded from the bundle, or by resource path unless the path is under
            // "AssetBundles/".
            if (RunManager.instance != null && RunManager.instance.singleplayerPool != null && RunManager.instance.multiplayerPool != null)
            {
                loaded = prefabRef.Prefab;
            }
            else if (prefabRef.Bundle != null)
            {
                loaded = prefabRef.Bundle.LoadAsset<GameObject>(prefabRef.resourcePath);
            }
            else if (!string.IsNullOrEmpty(prefabRef.ResourcePath) && !prefabRef.ResourcePath.StartsWith("AssetBundles/", StringComparison.Ordinal))
            {
                loaded = Resources.Load<GameObject>(prefabRef.ResourcePath);
            }

            if (loaded != null)
            {
                // Only the requested key is stored here, not its other name forms.
                PrefabGoCache[prefabKey] = loaded;
                prefabGo = loaded;
                return true;
            }
        }

        // 2) Try AssetManager direct properties (small/medium/big) — covers enemy/surplus prefabs
        var am = AssetManager.instance;
        if (am != null)
        {
            // Each of the six prefabs is stored under its normalized key and its display name.
            // TryAdd means existing entries are not replaced.
            var prefabs = new[]
            {
                am.enemyValuableSmall, am.enemyValuableMedium, am.enemyValuableBig,
                am.surplusValuableSmall, am.surplusValuableMedium, am.surplusValuableBig
            };

            foreach (var p in prefabs)
            {
                if (p == null) continue;
                var nameKey = NormalizePrefabKey(p.name);
                PrefabGoCache.TryAdd(nameKey, p);
                PrefabGoCache.TryAdd(FormatEnglishName(nameKey), p);
            }

            if (PrefabGoCache.TryGetValue(prefabKey, out var amCached) && amCached != null)
            {
                prefabGo = amCached;
                return true;
            }
        }

        // 3) Try SealedCryptoCase by exact key
        if (string.Equals(prefabKey, "SealedCryptoCase", StringComparison.OrdinalIgnoreCase))
        {
            // The registry is asked to register first, and its template prefab is used only if one
            // exists afterwards.
            Crypto.CryptoCaseRegistry.EnsureRegistered(null);
            if (Crypto.CryptoCaseRegistry.TemplatePrefab != null)
            {
                PrefabGoCache[prefabKey] = Crypto.CryptoCaseRegistry.TemplatePrefab;
                prefabGo = Crypto.CryptoCaseRegistry.TemplatePrefab;
                return true;
            }
        }

        // 4) Scan all loaded valuable GameObjects (prefabs or scene instances)
        foreach (var vo in Resources.FindObjectsOfTypeAll<ValuableObject>())
        {
            if (vo == null) continue;
            var nameKey = NormalizePrefabKey(vo.gameObject.name);
            var displayKey = FormatEnglishName(nameKey);

            // Prefer asset prefabs (no scene) over scene instances
            var isPrefabAsset = string.IsNullOrEmpty(vo.gameObject.scene.name);
            // Prefab assets have no scene name and always overwrite. Scene instances fill only
            // empty or destroyed slots, so a prefab found later replaces an instance found
            // earlier.
            if (isPrefabAsset || !PrefabGoCache.TryGetValue(nameKey, out var existingKey) || existingKey == null)
                PrefabGoCache[nameKey] = vo.gameObject;
            if (isPrefabAsset || !PrefabGoCache.TryGetValue(displayKey, out var existingDisplay) || existingDisplay == null)
                PrefabGoCache[displayKey] = vo.gameObject;
        }

        // This full object scan runs again on every miss that reaches this step.
        if (PrefabGoCache.TryGetValue(prefabKey, out var cachedNow) && cachedNow != null)
        {
            prefabGo = cachedNow;
            return true;
        }

        // 5) Resources.Load fallback for prefabs that exist as Resources, e.g.
        // Resources/Valuables/<key>.
        var candidates = new[]
        {
            prefabKey,
            "Valuable " + prefabKey,
            "Valuable - " + prefabKey,
            "Valuable_" + prefabKey
        };

        // Up to 8 folders × 4 name forms = 32 paths are tried, root folder first, such as
        // "Valuables/02 Small/Valuable - Arctic Phone".
        foreach (var folder in ResourceValuableSubfolders)
        {
            foreach (var name in candidates)
            {
                var path = string.IsNullOrEmpty(folder)
                    ? $"Valuables/{name}"
                    : $"Valuables/{folder}/{name}";
                var go = Resources.Load<GameObject>(path);
                if (go != null)
                {
                    PrefabGoCache[prefabKey] = go;
                    prefabGo = go;
                    return true;
                }
            }
        }

        // The bulk load runs at most once per process because the flag is set before loading.
        // Later misses skip it and return false.
        if (!_loadedAllResourceValuables)
        {
            _loadedAllResourceValuables = true;
            foreach (var go in Resources.LoadAll<GameObject>("Valuables"))
            {
                if (go == null) continue;
                var goNameKey = NormalizePrefabKey(go.name);
                var goDisplayKey = FormatEnglishName(goNameKey);
                // Each loaded prefab is reachable by its raw name, normalized key and display
                // name. TryAdd keeps entries that are already there.
                PrefabGoCache.TryAdd(go.name, go);
                PrefabGoCache.TryAdd(goNameKey, go);
                PrefabGoCache.TryAdd(goDisplayKey, go);
            }

            if (PrefabGoCache.TryGetValue(prefabKey, out var loadedCached) && loadedCached != null)
            {
                prefabGo = loadedCached;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Set once by the bulk Resources load and never cleared in this class.
    /// </summary>
    private static bool _loadedAllResourceValuables;

    /// <summary>
    /// The empty entry stands for the Valuables root folder itself.
    /// </summary>
    private static readonly string[] ResourceValuableSubfolders =
    {
        "",
        "01 Tiny",
        "02 Small",
        "03 Medium",
        "04 Big",
        "05 Wide",
        "06 Tall",
        "07 Very Tall"
    };

    /// <summary>All valuables available in the game's level valuable presets.</summary>
    public static IReadOnlyList<ValuableClassification> GetAllGameValuables()
    {
        // Entries are deduplicated case-insensitively by prefab key, and the first prefab ref seen
        // for a key is kept.
        var byKey = new Dictionary<string, ValuableClassification>(StringComparer.OrdinalIgnoreCase);
        // Without levels, an empty list is returned and the caches are left untouched.
        if (RunManager.instance?.levels == null)
        {
            return Array.Empty<ValuableClassification>();
        }

        foreach (var level in RunManager.instance.levels)
        {
            if (level?.ValuablePresets == null) continue;
            foreach (var preset in level.ValuablePresets)
            {
                if (preset == null) continue;
                // The seven size lists are walked from tiny to very tall, and null lists are
                // skipped.
                var sizeLists = new List<PrefabRef>?[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall };
                foreach (var list in sizeLists)
                {
                    if (list == null) continue;
                    foreach (var prefabRef in list)
                    {
                        if (prefabRef == null || !prefabRef.IsValid()) continue;
                        // Classify using the prefab name only.
                        var c = ClassifyByPrefabName(prefabRef.PrefabName);
                        byKey.TryAdd(c.PrefabKey, c);
                        // The ref is stored under both the key and the English name, so
                        // TryGetPrefabRef accepts either form.
                        PrefabRefCache.TryAdd(c.PrefabKey, prefabRef);
                        PrefabRefCache.TryAdd(c.DisplayNameEn, prefabRef);
                    }
                }
            }
        }

        // Results are sorted by the category's enum value, then by English name with the default
        // string comparer.
        return byKey.Values
            .OrderBy(v => v.Category)
            .ThenBy(v => v.DisplayNameEn)
            .ToList();
    }

    /// <summary>
    /// For example, "WizardGemBox" becomes "Wizard Gem Box". Lowercasing before ToTitleCase matters
    /// because ToTitleCase leaves all-caps words unchanged, so "VHS" comes out as "Vhs".
    /// </summary>
    private static string FormatEnglishName(string rawKey)
    {
        var name = rawKey.Replace('_', ' ').Replace('-', ' ');
        // Splits camel case only at a lowercase-to-uppercase change. Digit or capital runs like
        // "3DPrinter" stay joined.
        name = Regex.Replace(name, @"([a-z])([A-Z])", "$1 $2");
        name = Regex.Replace(name, @"\s+", " ").Trim();
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());
    }

    /// <summary>Word-by-word translation. Words missing from the map fall back to English.</summary>
    private static string TranslateToRussian(string englishName)
    {
        // Word order stays English. For example, "Arctic Phone" becomes "Арктический Телефон", and
        // "Manor Lamp" becomes "Поместья Lamp" because "lamp" has no entry.
        var words = englishName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var translatedCount = 0;
        var translated = new string[words.Length];
        for (var i = 0; i < words.Length; i++)
        {
            if (RussianWordMap.TryGetValue(words[i], out var ru))
            {
                translated[i] = ru;
                translatedCount++;
            }
            else
            {
                translated[i] = words[i];
            }
        }

        // If no word was translated, the English name is returned unchanged.
        return translatedCount <= 0 ? englishName : string.Join(" ", translated);
    }

    /// <summary>
    /// Keys match case-insensitively, so title-cased words from FormatEnglishName find their
    /// entries. A value can span several words.
    /// </summary>
    private static readonly Dictionary<string, string> RussianWordMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["phone"] = "Телефон",
        ["camera"] = "Фотокамера",
        ["old"] = "Старая",
        ["boombox"] = "Бумбокс",
        ["laptop"] = "Ноутбук",
        ["computer"] = "Компьютер",
        ["server"] = "Серверная",
        ["rack"] = "стойка",
        ["usb"] = "USB",
        ["stick"] = "флешка",
        ["hdd"] = "Жёсткий диск",
        ["vhs"] = "Видеокассета",
        ["keycard"] = "Ключ-карта",
        ["calculator"] = "Калькулятор",
        ["smartwatch"] = "Смарт-часы",
        ["printer"] = "Принтер",
        ["3d"] = "3D",
        ["science"] = "Научная",
        ["station"] = "станция",
        ["cryo"] = "Крио",
        ["pod"] = "капсула",
        ["centrifuge"] = "Центрифуга",
        ["radio"] = "Радио",
        ["flashlight"] = "Фонарь",
        ["teethbot"] = "Зубастый бот",
        ["teeth"] = "Зубастый",
        ["bot"] = "бот",
        ["blender"] = "Блендер",
        ["toaster"] = "Тостер",
        ["milk"] = "Молоко",
        ["money"] = "Деньги",
        ["diamond"] = "Алмаз",
        ["display"] = "витрина",
        ["goblet"] = "Кубок",
        ["crown"] = "Корона",
        ["ring"] = "Кольцо",
        ["vase"] = "Ваза",
        ["painting"] = "Картина",
        ["statue"] = "Статуя",
        ["clock"] = "Часы",
        ["grandfather"] = "Напольные",
        ["pocket"] = "Карманные",
        ["watch"] = "часы",
        ["globe"] = "Глобус",
        ["snow"] = "Снежный",
        ["crystal"] = "Кристалл",
        ["ball"] = "шар",
        ["potion"] = "Зелье",
        ["small"] = "Малое",
        ["big"] = "Большой",
        ["tiny"] = "Крошечный",
        ["medium"] = "Средний",
        ["wizard"] = "Магический",
        ["arctic"] = "Арктический",
        ["manor"] = "Поместья",
        ["museum"] = "Музейный",
        ["broom"] = "Метла",
        ["staff"] = "Посох",
        ["wand"] = "Жезл",
        ["star"] = "Звёздный",
        ["timeglass"] = "Песочные часы",
        ["cauldron"] = "Котёл",
        ["box"] = "Шкатулка",
        ["gem"] = "Самоцветов",
        ["cube"] = "Куб",
        ["knowledge"] = "Знаний",
        ["egg"] = "Яйцо",
        ["doll"] = "Кукла",
        ["scream"] = "Кричащая",
        ["baby"] = "Кукольная",
        ["head"] = "Голова",
        ["barrel"] = "Бочка",
        ["extinguisher"] = "Огнетушитель",
        ["fire"] = "Огненный",
        ["flamethrower"] = "Огнемёт",
        ["lighter"] = "Зажигалка",
        ["jackhammer"] = "Отбойник",
        ["saw"] = "Пила",
        ["ice"] = "Ледяная",
        ["blade"] = "Лезвие",
        ["gumball"] = "Автомат жвачки",
        ["popcorn"] = "Аппарат попкорна",
        ["stand"] = "Стойка",
        ["scale"] = "Весы",
        ["tray"] = "Поднос",
        ["car"] = "Машинка",
        ["plane"] = "Самолётик",
        ["golfcart"] = "Гольф-кар",
        ["snowbike"] = "Снегоход",
        ["horse"] = "Лошадка",
        ["wheels"] = "на колёсах",
        ["map"] = "Карта",
        ["pills"] = "Таблетки",
        ["cocktail"] = "Коктейль",
        ["candle"] = "Свеча",
        ["forever"] = "Вечная",
        ["love"] = "Любовное",
        ["levitation"] = "Левитации",
        ["spider"] = "Паучье",
        ["eye"] = "Око",
        ["orpigox"] = "Орпигокса",
        ["traffic"] = "Светофор",
        ["light"] = "Фонарь",
        ["music"] = "Музыкальная",
        ["instrument"] = "Инструмент",
        ["cowboy"] = "Ковбой",
        ["shooting"] = "Стреляющий",
        ["springs"] = "Пружины",
        ["rattlesnake"] = "Гремучая змея",
        ["snake"] = "Змея",
        ["can"] = "в банке",
        ["bird"] = "Птичья",
        ["cage"] = "Клетка",
        ["desert"] = "Пустынный",
        ["power"] = "Силовой",
        ["energy"] = "Энерго",
        ["chunk"] = "Осколок",
        ["zero"] = "Нулевой",
        ["grav"] = "Гравитации",
        ["explosive"] = "Взрывная",
        ["tower"] = "Башня",
        ["dynamite"] = "Динамит",
        ["enemy"] = "Трофей врага",
    };
}

// Stand-in for the host game's shop-side content and play: the item assets the install ships
// (Resources/Items), the shop room's fixtures (extraction point, shelves, upgrade stand), a level's
// extraction point, and the player's actions the start program drives (carrying objects into an
// extraction point, buying, dropping a valuable into a valuable box, breaking valuables, switching
// a drone on, saving and loading).
// Not game API: HostGame is the stand-in's own entry point; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static partial class HostGame
{
    private static bool _itemAssetsBuilt;
    private static ExtractionPoint _activeExtraction;

    /// <summary>Centre of the black-market pad; Extract in the shop carries what lies within PadRadius of it.
    /// Null: the loose items (not shop stock) anywhere outside the shop's extraction room.</summary>
    public static Vector3? PadPosition;

    public static float PadRadius = 1.5f;

    /// <summary>True once the extraction started by Extract (or Buy) has finished.</summary>
    public static bool IsExtractionDone => _activeExtraction == null || _activeExtraction.currentState == ExtractionPoint.State.Idle;

    // ---------- item assets ----------

    /// <summary>Registers the item definitions and prefabs under Resources/Items once.</summary>
    internal static void ItemAssetsEnsure()
    {
        if (_itemAssetsBuilt)
        {
            return;
        }

        _itemAssetsBuilt = true;
        ItemAsset("Item Drone Indestructible", SemiFunc.itemType.drone, 3000f, 4000f, 1, 1, new Color(0.2f, 0.6f, 1f), true, typeof(ItemDroneIndestructible));
        ItemAsset("Item Drone Zero Gravity", SemiFunc.itemType.drone, 2500f, 3500f, 1, 1, new Color(0.6f, 0.3f, 1f), true);
        ItemAsset("Item Power Crystal", SemiFunc.itemType.power_crystal, 1500f, 2000f, 10, 2, new Color(1f, 0.9f, 0.2f), false);
        ItemAsset("Item Grenade Explosive", SemiFunc.itemType.grenade, 600f, 800f, 4, 3, new Color(0.9f, 0.2f, 0.1f), false);
        ItemAsset("Item Mine Explosive", SemiFunc.itemType.mine, 700f, 1000f, 4, 2, new Color(0.8f, 0.4f, 0.1f), false);
        ItemAsset("Item Melee Sledge Hammer", SemiFunc.itemType.melee, 2000f, 2500f, 2, 1, new Color(0.5f, 0.5f, 0.5f), false);
        ItemAsset("Item Gun Handgun", SemiFunc.itemType.gun, 4000f, 5000f, 2, 1, new Color(0.3f, 0.3f, 0.3f), false);
        ItemAsset("Item Cart Small", SemiFunc.itemType.cart, 3000f, 4000f, 2, 1, new Color(0.6f, 0.6f, 0.7f), false);
        ItemAsset("Item Cart Laser", SemiFunc.itemType.cart_laser, 6000f, 7000f, 1, 1, new Color(1f, 0.2f, 0.5f), true);
        ItemAsset("Item Valuable Box", SemiFunc.itemType.cart, 1000f, 1500f, 2, 1, new Color(0.7f, 0.5f, 0.3f), false, typeof(ItemValuableBox));
        ItemAsset("Item Health Pack Small", SemiFunc.itemType.healthPack, 500f, 700f, 6, 2, new Color(0.2f, 0.9f, 0.3f), false);
        ItemAsset("Item Upgrade Player Health", SemiFunc.itemType.item_upgrade, 1500f, 2000f, 20, 1, new Color(0.1f, 0.9f, 0.4f), false, typeof(ItemUpgrade));
        ItemAsset("Item Upgrade Player Energy", SemiFunc.itemType.item_upgrade, 1500f, 2000f, 20, 1, new Color(1f, 0.8f, 0.1f), false, typeof(ItemUpgrade));
        ItemAsset("Item Upgrade Player Grab Strength", SemiFunc.itemType.item_upgrade, 2000f, 2500f, 20, 1, new Color(0.9f, 0.3f, 0.9f), false, typeof(ItemUpgrade));
    }

    private static void ItemAsset(string name, SemiFunc.itemType type, float valueMin, float valueMax, int maxAmount, int maxInShop,
        Color color, bool battery, params Type[] extra)
    {
        var preset = ScriptableObject.CreateInstance<ColorPresets>();
        preset.name = "ColorPreset - " + name;
        preset.colorMain = color;
        preset.colorLight = Color.Lerp(color, Color.white, 0.4f);
        preset.colorDark = Color.Lerp(color, Color.black, 0.4f);

        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - " + name;
        value.valueMin = valueMin;
        value.valueMax = valueMax;

        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = name.StartsWith("Item ") ? name.Substring(5) : name;
        item.description = item.itemName;
        item.itemType = type;
        item.colorPreset = preset;
        item.value = value;
        item.maxAmount = maxAmount;
        item.maxAmountInShop = maxInShop;
        item.prefab = new PrefabRef { prefabName = name, resourcePath = "Items/" + name };

        var prefab = EngineLoop.CreatePrefab(name);
        bool drone = type == SemiFunc.itemType.drone;
        var material = new Material(Shader.Find("Standard")) { color = color };
        foreach (var part in drone
                     ? new[] { "Drone", "Drone Triangle", "Drone Pyramid 1", "Drone Pyramid 2", "Drone Pyramid 3", "On Switch" }
                     : new[] { "Mesh" })
        {
            var child = new GameObject(part);
            child.transform.SetParent(prefab.transform, false);
            child.AddComponent<MeshFilter>();
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.4f;
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<PhysGrabObjectImpactDetector>();
        prefab.AddComponent<RoomVolumeCheck>();
        prefab.AddComponent<ItemEquippable>();
        var attributes = prefab.AddComponent<ItemAttributes>();
        attributes.item = item;
        if (battery)
        {
            var batteryVisual = new GameObject("Battery");
            batteryVisual.transform.SetParent(prefab.transform, false);
            batteryVisual.AddComponent<BatteryVisualLogic>();
            prefab.AddComponent<ItemBattery>();
        }

        if (drone)
        {
            var beam = new GameObject("Beam");
            beam.transform.SetParent(prefab.transform, false);
            var line = beam.AddComponent<LineBetweenTwoPoints>();
            var lightObject = new GameObject("Light");
            lightObject.transform.SetParent(prefab.transform, false);
            var itemLight = lightObject.AddComponent<ItemLight>();
            itemLight.itemLight = lightObject.AddComponent<Light>();
            var itemDrone = prefab.AddComponent<ItemDrone>();
            itemDrone.hasBattery = battery;
            itemDrone.droneColor = color;
            itemDrone.lineBetweenTwoPoints = line;
            itemDrone.onSwitchTransform = prefab.transform.Find("On Switch");
            for (int i = 1; i <= 3; i++)
            {
                itemDrone.dronePyramidTransforms.Add(prefab.transform.Find("Drone Pyramid " + i));
            }
        }

        foreach (var type2 in extra)
        {
            prefab.AddComponent(type2);
        }

        EngineLoop.RegisterResource("Items/" + name, prefab);
        EngineLoop.RegisterResource("Items/Data/" + name, item);
    }

    // ---------- fixtures ----------

    /// <summary>
    /// Makes an extraction point at a position: the point itself and its extraction room (a room
    /// volume flagged Extraction with a 4 x 3 x 4 box collider).
    /// </summary>
    internal static ExtractionPoint ExtractionPointCreate(Vector3 position, bool isShop)
    {
        var room = new GameObject(isShop ? "Shop Extraction Room" : "Extraction Room");
        room.transform.position = position;
        room.AddComponent<RoomVolume>().Extraction = true;
        var box = room.AddComponent<BoxCollider>();
        box.size = new Vector3(4f, 3f, 4f);
        box.center = new Vector3(0f, 1.5f, 0f);
        box.isTrigger = true;

        var go = new GameObject(isShop ? "Shop Extraction Point" : "Extraction Point");
        go.transform.position = position;
        go.AddComponent<PhotonView>();
        var point = go.AddComponent<ExtractionPoint>();
        point.isShop = isShop;
        point.roomVolume = room;
        return point;
    }

    /// <summary>Builds the shop room: its extraction point, the item shelves and an upgrade stand.</summary>
    internal static void ShopFixturesBuild(ShopManager shop)
    {
        var point = ExtractionPointCreate(new Vector3(0f, 0f, 8f), true);
        shop.extractionPoint = point.transform;
        shop.fixtures.Add(point.gameObject);
        shop.fixtures.Add(point.roomVolume);

        var shelves = new GameObject("Shop Shelves");
        shelves.transform.position = new Vector3(-6f, 0f, 0f);
        for (int i = 0; i < 16; i++)
        {
            var slot = new GameObject("Item Volume " + i);
            slot.transform.SetParent(shelves.transform, false);
            slot.transform.localPosition = new Vector3((i % 4) * 1.2f, 1f + (i / 8) * 0.8f, ((i / 4) % 2) * 1.5f);
            shop.itemVolumes.Add(slot.transform);
        }

        shop.fixtures.Add(shelves);

        var stand = new GameObject("Upgrade Stand");
        stand.transform.position = new Vector3(6f, 0f, 0f);
        for (int i = 0; i < 3; i++)
        {
            var slot = new GameObject("Upgrade Slot " + i);
            slot.transform.SetParent(stand.transform, false);
            slot.transform.localPosition = new Vector3(i * 1f, 1f, 0f);
        }

        stand.AddComponent<UpgradeStand>();
        shop.fixtures.Add(stand);
    }

    /// <summary>The game's always-present managers of the shop, items and HUD, when the boot did not make them.</summary>
    internal static void ShopManagersEnsure()
    {
        if (ShopManager.instance != null && ItemManager.instance != null && CurrencyUI.instance != null
            && CosmeticWorldObjectUI.instance != null && RoundDirector.instance != null && PhysGrabber.instance != null)
        {
            return;
        }

        var go = new GameObject("Shop And Item Managers");
        UnityEngine.Object.DontDestroyOnLoad(go);
        if (ShopManager.instance == null) go.AddComponent<ShopManager>();
        if (ItemManager.instance == null) go.AddComponent<ItemManager>();
        if (CurrencyUI.instance == null)
        {
            var hud = new GameObject("Currency UI");
            hud.transform.SetParent(go.transform, false);
            hud.AddComponent<TMPro.TextMeshProUGUI>().font = HudFont();
            hud.AddComponent<CurrencyUI>();
        }
        if (RoundDirector.instance == null) go.AddComponent<RoundDirector>();
        if (PhysGrabber.instance == null) go.AddComponent<PhysGrabber>();
        if (CosmeticWorldObjectUI.instance == null)
        {
            var ui = go.AddComponent<CosmeticWorldObjectUI>();
            var element = EngineLoop.CreatePrefab("Cosmetic UI Element");
            // A HUD row: its image shows what was extracted.
            element.AddComponent<UnityEngine.UI.RawImage>();
            element.AddComponent<CosmeticWorldObjectUIElement>();
            ui.elementPrefab = element;
        }
    }

    /// <summary>The HUD's display font: a static asset baked with the printable ASCII characters only (no Cyrillic).</summary>
    private static TMPro.TMP_FontAsset HudFont()
    {
        var font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
        font.name = "Teko";
        font.atlasPopulationMode = TMPro.AtlasPopulationMode.Static;
        for (uint c = 0x20; c < 0x7F; c++)
            font.characterTable.Add(new TMPro.TMP_Character(c));
        font.ReadFontAssetDefinition();
        return font;
    }

    // ---------- player actions ----------

    /// <summary>Puts objects into an extraction room, side by side on its floor.</summary>
    private static void CarryInto(ExtractionPoint point, List<PhysGrabObject> objects)
    {
        var center = point.roomVolume != null ? point.roomVolume.transform.position : point.transform.position;
        for (int i = 0; i < objects.Count; i++)
        {
            var offset = new Vector3((i % 5) * 0.6f - 1.2f, 0.5f + (i / 25) * 0.5f, ((i / 5) % 5) * 0.6f - 1.2f);
            objects[i].transform.position = center + offset;
            var check = objects[i].GetComponent<RoomVolumeCheck>();
            if (check != null)
            {
                check.CheckSet();
            }
        }
    }

    private static ExtractionPoint FirstLevelExtractionPoint()
    {
        return UnityEngine.Object.FindObjectsOfType<ExtractionPoint>()
            .Where(p => p != null && !p.isShop)
            .OrderBy(p => p.GetInstanceID())
            .FirstOrDefault();
    }

    /// <summary>
    /// In a level: carries every valuable, valuable box, cosmetic and other loose grabbable object
    /// (not an item) into the first extraction point and activates it. In the shop: carries the
    /// loose items (on the pad, or all non-stock items) into the shop's extraction point.
    /// </summary>
    public static void Extract()
    {
        ShopManagersEnsure();
        var all = UnityEngine.Object.FindObjectsOfType<PhysGrabObject>().Where(o => o != null).ToList();
        if (SemiFunc.RunIsShop())
        {
            var shop = ShopManager.instance;
            var point = shop != null && shop.extractionPoint != null ? shop.extractionPoint.GetComponent<ExtractionPoint>() : null;
            if (point == null)
            {
                Console.WriteLine("[game] extract: the shop has no extraction point");
                return;
            }

            var loose = all.Where(o => o.GetComponent<ItemAttributes>() != null && !shop.IsStock(o.gameObject)
                                       && (PadPosition == null || Vector3.Distance(o.transform.position, PadPosition.Value) <= PadRadius)).ToList();
            CarryInto(point, loose);
            Activate(point);
            Console.WriteLine($"[game] extract (shop): carried {loose.Count} item(s) into the shop's extraction point");
            return;
        }

        if (!SemiFunc.RunIsLevel())
        {
            Console.WriteLine("[game] extract: not in a level");
            return;
        }

        var extraction = FirstLevelExtractionPoint();
        if (extraction == null)
        {
            Console.WriteLine("[game] extract: the level has no extraction point");
            return;
        }

        var haul = all.Where(o => o.GetComponent<ItemAttributes>() == null || o.GetComponent<ItemValuableBox>() != null).ToList();
        CarryInto(extraction, haul);
        Activate(extraction);
        Console.WriteLine($"[game] extract: carried {haul.Count} object(s) into the extraction point");
    }

    private static void Activate(ExtractionPoint point)
    {
        _activeExtraction = point;
        point.ActivateExtraction();
    }

    /// <summary>In the shop: carries the first shop-stock copy of that item (display or asset name) into the extraction point.</summary>
    public static void Buy(string itemName)
    {
        var shop = ShopManager.instance;
        var point = shop != null && shop.extractionPoint != null ? shop.extractionPoint.GetComponent<ExtractionPoint>() : null;
        if (!SemiFunc.RunIsShop() || point == null)
        {
            Console.WriteLine("[game] buy: not in the shop");
            return;
        }

        var stock = UnityEngine.Object.FindObjectsOfType<ItemAttributes>()
            .Where(a => a != null && shop.IsStock(a.gameObject)
                        && (string.Equals(a.itemName, itemName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(a.itemAssetName, itemName, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(a.itemAssetName, "Item " + itemName, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(a => a.GetInstanceID())
            .FirstOrDefault();
        if (stock == null)
        {
            Console.WriteLine($"[game] buy: no \"{itemName}\" in the shop");
            return;
        }

        var physObject = stock.GetComponent<PhysGrabObject>();
        CarryInto(point, new List<PhysGrabObject> { physObject });
        Activate(point);
        Console.WriteLine($"[game] buy: carried {stock.itemName} (${stock.value}K) into the extraction point, cash ${SemiFunc.StatGetRunCurrency()}K");
    }

    /// <summary>Breaks valuable n (spawn order) with a light, medium or heavy impact.</summary>
    public static void Break(int n, string level)
    {
        var valuable = n >= 0 && n < Valuables.Count ? Valuables[n] : null;
        var detector = valuable != null ? valuable.GetComponent<PhysGrabObjectImpactDetector>() : null;
        if (detector == null)
        {
            Console.WriteLine($"[game] break: no valuable {n}");
            return;
        }

        float before = valuable.dollarValueCurrent;
        var contact = valuable.transform.position;
        switch ((level ?? "").ToLowerInvariant())
        {
            case "light":
                detector.BreakLight(contact);
                break;
            case "heavy":
                detector.BreakHeavy(contact);
                break;
            default:
                detector.BreakMedium(contact);
                break;
        }

        float after = valuable != null ? valuable.dollarValueCurrent : 0f;
        Console.WriteLine($"[game] break {level} {n} ({valuable?.name ?? "destroyed"}): ${before:0} -> ${after:0}");
    }

    /// <summary>Drops valuable n into the level's valuable box, which absorbs it in its next Update.</summary>
    public static void Box(int n)
    {
        var valuable = n >= 0 && n < Valuables.Count ? Valuables[n] : null;
        var box = UnityEngine.Object.FindFirstObjectByType<ItemValuableBox>();
        if (valuable == null || box == null)
        {
            Console.WriteLine(box == null ? "[game] box: no valuable box" : $"[game] box: no valuable {n}");
            return;
        }

        valuable.transform.position = box.transform.position;
    }

    /// <summary>Switches on the first owned drone lying in the level, placed beside valuable n.</summary>
    public static void ActivateDrone(int n)
    {
        var valuable = n >= 0 && n < Valuables.Count ? Valuables[n] : null;
        var target = valuable != null ? valuable.GetComponent<PhysGrabObject>() : null;
        var drone = UnityEngine.Object.FindObjectsOfType<ItemDrone>()
            .Where(d => d != null && !d.itemActivated)
            .OrderBy(d => d.GetInstanceID())
            .FirstOrDefault();
        if (target == null || drone == null)
        {
            Console.WriteLine(target == null ? $"[game] drone: no valuable {n}" : "[game] drone: no idle drone in the level");
            return;
        }

        drone.transform.position = target.transform.position + Vector3.up * 0.8f;
        drone.ItemToggle(true);
        Console.WriteLine($"[game] drone: {drone.name.Replace("(Clone)", "")} switched on beside valuable {n} ({valuable.name.Replace("(Clone)", "")})");
    }

    /// <summary>Saves the run in its save slot (a new slot when none is open).</summary>
    public static void Save()
    {
        var stats = StatsManager.instance;
        if (stats == null)
        {
            Console.WriteLine("[game] save: no stats manager");
            return;
        }

        // A run started without a save slot gets one named now; SaveFileCreate is not used here
        // because creating a slot starts a new game (it resets the run state).
        if (!stats.saveFileReady || string.IsNullOrEmpty(stats.saveFileCurrent))
        {
            stats.saveFileCurrent = StatsManager.SaveFileNameNew();
            stats.teamName = "Team";
            stats.saveVersion = stats.latestSaveVersion;
            stats.saveFileReady = true;
        }

        stats.SaveGame(stats.saveFileCurrent);

        Console.WriteLine($"[game] saved {stats.saveFileCurrent}: cash ${SemiFunc.StatGetRunCurrency()}K, levels {stats.runStats.GetValueOrDefault("level", 0)}");
    }

    /// <summary>Loads a save slot and continues its run on a new level.</summary>
    public static void Load(string saveName)
    {
        var stats = StatsManager.instance;
        if (stats == null || !stats.SaveExists(saveName))
        {
            Console.WriteLine($"[game] load: no save \"{saveName}\"");
            return;
        }

        stats.LoadGame(saveName, new List<string>());
        Console.WriteLine($"[game] loaded {saveName}: cash ${SemiFunc.StatGetRunCurrency()}K, levels {stats.runStats.GetValueOrDefault("level", 0)}");
        if (RunManager.instance != null)
        {
            RunManager.instance.levelsCompleted = stats.runStats.GetValueOrDefault("level", 0);
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        }
    }
}

// Stand-in for the host game's shop classes (global namespace): ShopManager, UpgradeStand,
// ItemUpgrade, ShopKeeper, CosmeticShopMachine, MapShopScreen, ShopCostUI and CurrencyUI.
// Prices are in thousands, as the run currency is.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    /// <summary>Where bought items are extracted; set by the shop level.</summary>
    public Transform extractionPoint;

    /// <summary>The budget the shop stock is rolled against (thousands).</summary>
    public int totalCurrency;

    /// <summary>Cost of everything in the shopping list (thousands).</summary>
    public int totalCost;

    /// <summary>Multiplier from an item's dollar value to its shop price in thousands.</summary>
    public float itemValueMultiplier = 4f;

    /// <summary>Price increase per already-bought copy of an upgrade or crystal.</summary>
    public float upgradeValueIncrease = 0.5f;

    public int itemSpawnTargetAmount = 8;
    public int itemConsumablesAmount = 6;
    public int itemUpgradesAmount = 4;
    public int itemHealthPacksAmount = 2;

    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();
    public List<Item> potentialItemConsumables = new List<Item>();
    public List<Item> potentialItemHealthPacks = new List<Item>();

    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>The shop room's objects (extraction point, shelves, upgrade stand), made by ShopInitialize.</summary>
    internal readonly List<GameObject> fixtures = new List<GameObject>();

    /// <summary>Shelf slots the stock is put on.</summary>
    internal readonly List<Transform> itemVolumes = new List<Transform>();

    /// <summary>The items on sale (shelves and upgrade stand) that were not bought yet.</summary>
    internal readonly List<GameObject> stock = new List<GameObject>();

    internal bool IsStock(GameObject go)
    {
        return go != null && stock.Contains(go);
    }

    /// <summary>
    /// Host: builds the shop room, rolls the stock against the run currency, puts it on the
    /// shelves and fills the upgrade stand. The item spawn list is the clients' copy of the stock
    /// (the stand-in spawns networked items on every machine, so it is not used).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize(List<PunManager.ItemSpawn> _itemSpawns)
    {
        FixturesClear();
        HostGame.ShopFixturesBuild(this);
        shoppingList.Clear();
        totalCost = 0;
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        totalCurrency = SemiFunc.StatGetRunCurrency();
        GetAllItemsFromStatsManager();
        var picks = new List<Item>();
        Pick(potentialItems, itemSpawnTargetAmount, picks);
        Pick(potentialItemConsumables, itemConsumablesAmount, picks);
        Pick(potentialItemHealthPacks, itemHealthPacksAmount, picks);
        Pick(potentialItemUpgrades, itemUpgradesAmount, picks);
        for (int i = 0; i < picks.Count && i < itemVolumes.Count; i++)
        {
            var go = SpawnItem(picks[i], itemVolumes[i].position, itemVolumes[i].rotation);
            if (go != null)
            {
                stock.Add(go);
            }
        }

        int onShelves = stock.Count;
        foreach (var stand in FindObjectsOfType<UpgradeStand>())
        {
            stand.SpawnNewUpgrades();
        }

        Debug.Log($"[shop] stocked {onShelves} item(s) on the shelves, {stock.Count - onShelves} upgrade(s) on the stand; shop budget now ${totalCurrency}K");
    }

    /// <summary>Takes up to amount random entries (each entry once) from a potential list.</summary>
    private static void Pick(List<Item> from, int amount, List<Item> into)
    {
        var pool = new List<Item>(from);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            int index = Random.Range(0, pool.Count);
            into.Add(pool[index]);
            pool.RemoveAt(index);
        }
    }

    /// <summary>Spawns an item (networked as a room object in multiplayer).</summary>
    internal static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.prefab == null)
        {
            return null;
        }

        rotation *= item.spawnRotationOffset;
        if (SemiFunc.IsMultiplayer())
        {
            return Photon.Pun.PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation);
        }

        return item.prefab.Prefab != null ? Instantiate(item.prefab.Prefab, position, rotation) : null;
    }

    private void FixturesClear()
    {
        foreach (var go in fixtures)
        {
            if (go != null)
            {
                Destroy(go);
            }
        }

        foreach (var go in stock)
        {
            if (go != null)
            {
                Destroy(go);
            }
        }

        fixtures.Clear();
        itemVolumes.Clear();
        stock.Clear();
        shoppingList.Clear();
        extractionPoint = null;
    }

    /// <summary>Keeps the shopping list (items lying in the extraction room) and its cost current;
    /// leaving the shop removes its room.</summary>
    private void Update()
    {
        if (!SemiFunc.RunIsShop())
        {
            if (fixtures.Count > 0 || stock.Count > 0)
            {
                FixturesClear();
            }

            return;
        }

        stock.RemoveAll(go => go == null);
        shoppingList.RemoveAll(a => a == null);
        foreach (var attributes in FindObjectsOfType<ItemAttributes>())
        {
            var check = attributes != null ? attributes.GetComponent<RoomVolumeCheck>() : null;
            if (check == null)
            {
                continue;
            }

            bool inList = shoppingList.Contains(attributes);
            if (check.inExtractionPoint && !inList)
            {
                shoppingList.Add(attributes);
            }
            else if (!check.inExtractionPoint && inList)
            {
                shoppingList.Remove(attributes);
            }
        }

        SemiFunc.ShopUpdateCost();
    }

    /// <summary>Base price in thousands of an item definition, before upgrade increases.</summary>
    internal float BasePriceK(Item item)
    {
        float dollars = item.value != null ? item.value.valueMax : 0f;
        return Mathf.Round(dollars / 1000f * itemValueMultiplier);
    }

    /// <summary>
    /// Rebuilds the potential stock: every enabled item whose price fits totalCurrency, once per
    /// allowed shop copy, sorted into upgrades, consumables (grenades, mines) and the rest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        potentialItemUpgrades.Clear();
        potentialItemConsumables.Clear();
        potentialItemHealthPacks.Clear();
        if (StatsManager.instance == null)
        {
            return;
        }

        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.disabled)
            {
                continue;
            }

            float price = BasePriceK(item);
            if (item.itemType == SemiFunc.itemType.item_upgrade)
            {
                price = UpgradeValueGet(price, item);
            }
            else if (item.itemType == SemiFunc.itemType.power_crystal)
            {
                price = CrystalValueGet(price);
            }

            if (price > totalCurrency)
            {
                continue;
            }

            int copies = Mathf.Max(1, item.maxAmountInShop);
            for (int i = 0; i < copies; i++)
            {
                switch (item.itemType)
                {
                    case SemiFunc.itemType.item_upgrade:
                        potentialItemUpgrades.Add(item);
                        break;
                    case SemiFunc.itemType.grenade:
                    case SemiFunc.itemType.mine:
                        potentialItemConsumables.Add(item);
                        break;
                    case SemiFunc.itemType.healthPack:
                        potentialItemHealthPacks.Add(item);
                        break;
                    default:
                        potentialItems.Add(item);
                        break;
                }
            }
        }
    }

    /// <summary>Each copy already bought raises the price by upgradeValueIncrease of the base.</summary>
    public float UpgradeValueGet(float _value, Item _item)
    {
        int bought = StatsManager.instance != null && _item != null
            ? StatsManager.instance.itemsPurchased.GetValueOrDefault(_item.name, 0)
            : 0;
        return _value + _value * upgradeValueIncrease * bought;
    }

    /// <summary>Each power crystal already bought raises the price by upgradeValueIncrease of the base.</summary>
    public float CrystalValueGet(float _value)
    {
        int bought = 0;
        if (StatsManager.instance != null)
        {
            foreach (var item in StatsManager.instance.itemDictionary.Values)
            {
                if (item != null && item.itemType == SemiFunc.itemType.power_crystal)
                {
                    bought += StatsManager.instance.itemsPurchased.GetValueOrDefault(item.name, 0);
                }
            }
        }

        return _value + _value * upgradeValueIncrease * bought;
    }
}

/// <summary>The shop stand that offers upgrades; one spawn point per child transform.</summary>
public class UpgradeStand : MonoBehaviour
{
    private readonly List<GameObject> _spawnedUpgrades = new List<GameObject>();

    /// <summary>
    /// Picks a random affordable upgrade (price at most the run currency) that is not excluded.
    /// Returns null when none fits.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item GetWeightedUpgradeExcluding(List<Item> _excluded)
    {
        if (StatsManager.instance == null)
        {
            return null;
        }

        int budget = SemiFunc.StatGetRunCurrency();
        var shop = ShopManager.instance;
        var candidates = new List<Item>();
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item == null || item.disabled || item.itemType != SemiFunc.itemType.item_upgrade)
            {
                continue;
            }

            if (_excluded != null && _excluded.Contains(item))
            {
                continue;
            }

            float price = shop != null ? shop.UpgradeValueGet(shop.BasePriceK(item), item) : 0f;
            if (price <= budget)
            {
                candidates.Add(item);
            }
        }

        return candidates.Count == 0 ? null : candidates[Random.Range(0, candidates.Count)];
    }

    public void CacheAndDestroyUpgrades()
    {
        foreach (var go in _spawnedUpgrades)
        {
            if (go != null)
            {
                Destroy(go);
            }
        }

        _spawnedUpgrades.Clear();
    }

    public void SpawnNewUpgrades()
    {
        int slots = Mathf.Max(1, transform.childCount);
        var picked = new List<Item>();
        for (int i = 0; i < slots; i++)
        {
            var item = GetWeightedUpgradeExcluding(picked);
            if (item == null || item.prefab == null || item.prefab.Prefab == null)
            {
                break;
            }

            picked.Add(item);
            Transform point = transform.childCount > 0 ? transform.GetChild(i) : transform;
            var go = ShopManager.SpawnItem(item, point.position, point.rotation);
            if (go == null)
            {
                continue;
            }

            _spawnedUpgrades.Add(go);
            if (ShopManager.instance != null)
            {
                ShopManager.instance.stock.Add(go);
            }
        }
    }
}

/// <summary>Marks an item prefab as a player upgrade.</summary>
public class ItemUpgrade : MonoBehaviour
{
}

public class ShopKeeper : MonoBehaviour
{
    public static ShopKeeper instance;

    private void Awake()
    {
        instance = this;
    }
}

public class CosmeticShopMachine : MonoBehaviour
{
}

public class MapShopScreen : MonoBehaviour
{
    public TMPro.TextMeshProUGUI text;
}

public class ShopCostUI : MonoBehaviour
{
    public static ShopCostUI instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The run-currency HUD counter; its text shows the currency.</summary>
public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;

    private TMPro.TextMeshProUGUI _text;
    private int _currency;
    private float _showTimer;

    private void Awake()
    {
        instance = this;
        _text = GetComponent<TMPro.TextMeshProUGUI>();
    }

    public void FetchCurrency()
    {
        _currency = SemiFunc.StatGetRunCurrency();
    }

    /// <summary>Shows the counter for two seconds; the stand-in prints what it shows.</summary>
    public void Show()
    {
        _showTimer = 2f;
        _text.text = $"${_currency}K";
        Debug.Log("[ui] currency " + _text.text);
    }

    private void Update()
    {
        if (_showTimer > 0f)
        {
            _showTimer -= Time.deltaTime;
        }
    }
}

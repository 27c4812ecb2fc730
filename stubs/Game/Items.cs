// Stand-in for the host game's item classes (global namespace): Item, ItemAttributes,
// ItemManager, ColorPresets, the drone parts (ItemDrone, ItemDroneIndestructible, ItemBattery,
// BatteryVisualLogic, ItemLight, ItemEquippable, LineBetweenTwoPoints), ItemValuableBox and
// SemiIconMaker.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>An item definition (shop item, upgrade, drone ...).</summary>
public class Item : ScriptableObject
{
    public enum Status
    {
        Active,
        Disabled,
    }

    public Status status;
    public bool disabled;
    public string itemName = "";
    public string itemNameLocalized;
    public string description = "";
    public SemiFunc.itemType itemType;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public int itemVolume;
    public ColorPresets colorPreset;

    /// <summary>Dollar value range; the shop price derives from it.</summary>
    public Value value;

    public int maxAmount = 1;
    public int maxAmountInShop = 1;
    public bool maxPurchase;
    public int maxPurchaseAmount;
    public int minPlayerCount;
    public PrefabRef prefab;
    public Quaternion spawnRotationOffset = Quaternion.identity;
}

public class ColorPresets : ScriptableObject
{
    public Color colorMain;
    public Color colorLight;
    public Color colorDark;
}

/// <summary>Per-object item data: display name and the rolled shop price (thousands).</summary>
public class ItemAttributes : MonoBehaviourPun
{
    /// <summary>Rendered item icons by item or prefab name.</summary>
    public static Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>();

    public Item item;
    public string itemAssetName = "";
    public string itemName = "";
    public string cachedItemName = "";

    /// <summary>Shop price in thousands.</summary>
    public int value;

    public float itemValueMin;
    public float itemValueMax;
    public ColorPresets colorPreset;
    public Sprite icon;
    public bool iconShared;

    private void Start()
    {
        StartSetup();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSetup()
    {
        if (item != null)
        {
            itemAssetName = item.name;
            if (item.value != null)
            {
                itemValueMin = item.value.valueMin;
                itemValueMax = item.value.valueMax;
            }

            if (colorPreset == null)
            {
                colorPreset = item.colorPreset;
            }
        }

        if (icon != null && !iconShared && !string.IsNullOrEmpty(itemAssetName))
        {
            iconCache[itemAssetName] = icon;
        }

        RefreshLocalizations();
        GetValue();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizations()
    {
        if (item != null)
        {
            itemName = string.IsNullOrEmpty(item.itemNameLocalized) ? item.itemName : item.itemNameLocalized;
        }

        cachedItemName = itemName;
    }

    /// <summary>
    /// Host or single player: rolls a dollar value in the item's range, converts it to the shop
    /// price (with the upgrade or crystal increase) and sends it to the clients.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValue()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        var shop = ShopManager.instance;
        float multiplier = shop != null ? shop.itemValueMultiplier : 4f;
        float price = Mathf.Round(Random.Range(itemValueMin, itemValueMax) / 1000f * multiplier);
        if (shop != null && item != null && item.itemType == SemiFunc.itemType.item_upgrade)
        {
            price = shop.UpgradeValueGet(price, item);
        }
        else if (shop != null && item != null && item.itemType == SemiFunc.itemType.power_crystal)
        {
            price = shop.CrystalValueGet(price);
        }

        value = Mathf.Max(1, Mathf.RoundToInt(price));
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && photonView != null && photonView.ViewID != 0)
        {
            photonView.RPC("GetValueRPC", RpcTarget.Others, value);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetValueRPC(int _value, PhotonMessageInfo _info = default)
    {
        value = _value;
    }
}

/// <summary>Builds the list of items the players own from the purchase counts.</summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public List<Item> purchasedItems = new List<Item>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// One entry per owned copy, capped at each item's maxAmount. Power crystals count only in
    /// the lobby and carts only outside it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        var stats = StatsManager.instance;
        if (stats == null)
        {
            return;
        }

        foreach (var entry in stats.itemsPurchased)
        {
            if (!stats.itemDictionary.TryGetValue(entry.Key, out var item) || item == null || item.disabled)
            {
                continue;
            }

            if ((item.itemType == SemiFunc.itemType.power_crystal && !SemiFunc.RunIsLobby())
                || (item.itemType == SemiFunc.itemType.cart && SemiFunc.RunIsLobby()))
            {
                continue;
            }

            int amount = Mathf.Clamp(entry.Value, 0, item.maxAmount);
            for (int i = 0; i < amount; i++)
            {
                purchasedItems.Add(item);
            }
        }
    }
}

/// <summary>
/// A drone item: switched on, it locks its magnet onto the nearest valuable within magnetRange
/// and keeps it while the target exists; switched off, it lets go.
/// </summary>
public class ItemDrone : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
    }

    public State currentState;
    public Color beamColor = Color.white;
    public Color droneColor = Color.white;
    public Transform onSwitchTransform;
    public List<Transform> dronePyramidTransforms = new List<Transform>();
    public bool hasBattery;
    public bool itemActivated;
    public bool magnetActive;
    public PhysGrabObject magnetTargetPhysGrabObject;
    public LineBetweenTwoPoints lineBetweenTwoPoints;
    public float magnetRange = 3f;

    /// <summary>The player's toggle of the item.</summary>
    public void ItemToggle(bool _on)
    {
        itemActivated = _on;
        if (!_on)
        {
            magnetActive = false;
            magnetTargetPhysGrabObject = null;
        }
    }

    private void Update()
    {
        currentState = itemActivated ? State.Active : State.Idle;
        var battery = GetComponent<ItemBattery>();
        if (hasBattery && battery != null && battery.batteryLife <= 0f)
        {
            magnetActive = false;
            return;
        }

        if (!itemActivated)
        {
            return;
        }

        if (magnetTargetPhysGrabObject == null)
        {
            magnetActive = false;
            MagnetTargetFind();
        }
    }

    private void MagnetTargetFind()
    {
        PhysGrabObject best = null;
        float bestDistance = magnetRange;
        foreach (var valuable in FindObjectsOfType<ValuableObject>())
        {
            var physObject = valuable != null ? valuable.GetComponent<PhysGrabObject>() : null;
            if (physObject == null)
            {
                continue;
            }

            float distance = Vector3.Distance(physObject.transform.position, transform.position);
            if (distance <= bestDistance)
            {
                best = physObject;
                bestDistance = distance;
            }
        }

        if (best != null)
        {
            magnetTargetPhysGrabObject = best;
            magnetActive = true;
            Debug.Log($"[game] drone {name.Replace("(Clone)", "")}: magnet on {best.name.Replace("(Clone)", "")}");
        }
    }
}

/// <summary>The behaviour of the vanilla indestructible drone.</summary>
public class ItemDroneIndestructible : MonoBehaviour
{
}

public class ItemBattery : MonoBehaviour
{
    /// <summary>Charge left, 0 to 100.</summary>
    public float batteryLife = 100f;
}

/// <summary>The battery indicator of an item.</summary>
public class BatteryVisualLogic : MonoBehaviour
{
}

public class ItemLight : MonoBehaviour
{
    public Light itemLight;
}

public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
}

/// <summary>A beam between two points; nothing is drawn, the colour is kept.</summary>
public class LineBetweenTwoPoints : MonoBehaviour
{
    public bool initialized;
    public Color lineColor = Color.white;

    private void Start()
    {
        initialized = true;
    }

    public void SetColor(Color _color)
    {
        lineColor = _color;
    }
}

/// <summary>A box item that absorbs valuables put into it and is extracted for their value.</summary>
public class ItemValuableBox : MonoBehaviour
{
    /// <summary>Dollar value of everything absorbed so far.</summary>
    public float ExtractionValue;

    /// <summary>Valuables closer than this to the box are inside it.</summary>
    public float absorbRadius = 0.35f;

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        foreach (var valuable in FindObjectsOfType<ValuableObject>())
        {
            var physObject = valuable != null ? valuable.GetComponent<PhysGrabObject>() : null;
            if (physObject != null && Vector3.Distance(physObject.transform.position, transform.position) < absorbRadius)
            {
                StartAbsorbLocal(physObject);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAbsorbLocal(PhysGrabObject target)
    {
        if (target == null)
        {
            return;
        }

        var valuable = target.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            ExtractionValue += valuable.dollarValueCurrent;
            Debug.Log($"[game] valuable box absorbed {target.name.Replace("(Clone)", "")} (${valuable.dollarValueCurrent:0}), holds ${ExtractionValue:0}");
        }

        target.DestroyPhysGrabObject();
    }
}

/// <summary>Renders item icons; icons baked at build time live under streaming assets.</summary>
public class SemiIconMaker : MonoBehaviour
{
    /// <summary>Relative path of a baked icon: Icons/category/key.png, with unsafe file-name characters replaced.</summary>
    public static string BakedIconPath(string category, string key)
    {
        var safe = key;
        foreach (char c in "\\/:*?\"<>|")
        {
            safe = safe.Replace(c, '_');
        }

        return Path.Combine("Icons", category, safe + ".png");
    }
}

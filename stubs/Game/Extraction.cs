// Stand-in for the host game's extraction classes (global namespace): ExtractionPoint and
// RoundDirector (haul goal and the list of valuables being hauled).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// An extraction point. Host state machine, started by ActivateExtraction: Active collects the
/// haul (valuables and valuable boxes in the extraction room) for two seconds, Extracting extracts
/// cosmetics, TaxReturn pays the haul out (in the shop: checks the shopping list is affordable),
/// Complete destroys what was extracted (in the shop: charges and counts each bought item) and
/// returns to Idle.
/// </summary>
public class ExtractionPoint : MonoBehaviour
{
    public enum State
    {
        Idle,
        Active,
        Extracting,
        TaxReturn,
        Complete,
    }

    public State currentState = State.Idle;
    public bool isShop;

    /// <summary>The room volume object of the extraction room.</summary>
    public GameObject roomVolume;

    /// <summary>Seconds the point stays Active before extracting.</summary>
    public float activeTime = 2f;

    private float _stateTimer;

    public void StateSet(State _state)
    {
        currentState = _state;
        _stateTimer = 0f;
    }

    /// <summary>A player pressed the point's button: starts the extraction when idle.</summary>
    public void ActivateExtraction()
    {
        if (currentState == State.Idle && SemiFunc.IsMasterClientOrSingleplayer())
        {
            StateSet(State.Active);
        }
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        _stateTimer += Time.deltaTime;
        switch (currentState)
        {
            case State.Active:
                HaulListRefresh();
                if (_stateTimer >= activeTime)
                {
                    StateSet(State.Extracting);
                }

                break;
            case State.Extracting:
                ExtractCosmeticWorldObject(true);
                StateSet(State.TaxReturn);
                break;
            case State.TaxReturn:
                StateTaxReturn();
                break;
            case State.Complete:
                StateComplete();
                break;
        }
    }

    private void HaulListRefresh()
    {
        if (isShop || RoundDirector.instance == null)
        {
            return;
        }

        var haul = RoundDirector.instance.dollarHaulList;
        haul.Clear();
        foreach (var physObject in FindObjectsOfType<PhysGrabObject>())
        {
            if (physObject == null || (physObject.GetComponent<ValuableObject>() == null && physObject.GetComponent<ItemValuableBox>() == null))
            {
                continue;
            }

            var check = physObject.GetComponent<RoomVolumeCheck>();
            if (check != null && check.inExtractionPoint)
            {
                haul.Add(physObject.gameObject);
            }
        }
    }

    /// <summary>
    /// Level: adds the haul's value (thousands) to the run currency. Shop: goes on to Complete only
    /// when the run currency covers the shopping list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateTaxReturn()
    {
        if (isShop)
        {
            var shop = ShopManager.instance;
            SemiFunc.ShopUpdateCost();
            if (shop != null && shop.totalCost > SemiFunc.StatGetRunCurrency())
            {
                SemiFunc.UIBigMessage("NOT ENOUGH MONEY", "", 25f, Color.red, Color.red);
                StateSet(State.Idle);
                return;
            }
        }
        else if (RoundDirector.instance != null)
        {
            float haul = 0f;
            foreach (var go in RoundDirector.instance.dollarHaulList)
            {
                var valuable = go != null ? go.GetComponent<ValuableObject>() : null;
                var box = go != null ? go.GetComponent<ItemValuableBox>() : null;
                haul += valuable != null ? valuable.dollarValueCurrent : box != null ? box.ExtractionValue : 0f;
            }

            int before = SemiFunc.StatGetRunCurrency();
            int after = SemiFunc.StatSetRunCurrency(before + Mathf.RoundToInt(haul / 1000f));
            if (CurrencyUI.instance != null)
            {
                CurrencyUI.instance.FetchCurrency();
                CurrencyUI.instance.Show();
            }

            SemiFunc.UIBigMessage($"+${after - before}K", "", 25f, Color.green, Color.green);
        }

        StateSet(State.Complete);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete()
    {
        if (isShop)
        {
            DestroyAllPhysObjectsInShoppingList();
            if (CurrencyUI.instance != null)
            {
                CurrencyUI.instance.FetchCurrency();
                CurrencyUI.instance.Show();
            }
        }
        else
        {
            DestroyAllPhysObjectsInHaulList();
        }

        StateSet(State.Idle);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        var haul = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
        if (haul == null || haul.Count == 0)
        {
            return;
        }

        var first = haul[0];
        haul.RemoveAt(0);
        var physObject = first != null ? first.GetComponent<PhysGrabObject>() : null;
        if (physObject != null)
        {
            physObject.DestroyPhysGrabObject();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        var haul = RoundDirector.instance != null ? RoundDirector.instance.dollarHaulList : null;
        if (haul == null)
        {
            return;
        }

        for (int guard = haul.Count; guard > 0 && haul.Count > 0; guard--)
        {
            DestroyTheFirstPhysObjectsInHaulList();
        }
    }

    /// <summary>Buys the first item of the shopping list: charges its price, counts the purchase and removes the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInShopList()
    {
        var shop = ShopManager.instance;
        if (shop == null || shop.shoppingList.Count == 0)
        {
            return;
        }

        var first = shop.shoppingList[0];
        shop.shoppingList.RemoveAt(0);
        if (first != null)
        {
            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() - first.value);
            if (first.item != null && StatsManager.instance != null)
            {
                StatsManager.instance.ItemPurchase(first.item.name);
            }

            shop.stock.Remove(first.gameObject);
            Debug.Log($"[shop] bought {first.itemName} for ${first.value}K");
            var physObject = first.GetComponent<PhysGrabObject>();
            if (physObject != null)
            {
                physObject.DestroyPhysGrabObject();
            }
        }

        SemiFunc.ShopUpdateCost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList()
    {
        var shop = ShopManager.instance;
        if (shop == null)
        {
            return;
        }

        for (int guard = shop.shoppingList.Count; guard > 0 && shop.shoppingList.Count > 0; guard--)
        {
            DestroyTheFirstPhysObjectsInShopList();
        }
    }

    /// <summary>
    /// Extracts the cosmetic objects lying in an extraction room: all of them, or only the first
    /// when _extractAll is false. Returns whether anything was extracted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExtractCosmeticWorldObject(bool _extractAll)
    {
        bool extracted = false;
        foreach (var cosmetic in FindObjectsOfType<CosmeticWorldObject>())
        {
            if (cosmetic == null || !cosmetic.inExtraction)
            {
                continue;
            }

            var physObject = cosmetic.GetComponent<PhysGrabObject>();
            if (physObject != null)
            {
                SpawnExtractingVisuals(physObject);
            }

            cosmetic.Extract();
            extracted = true;
            if (!_extractAll)
            {
                break;
            }
        }

        return extracted;
    }

    /// <summary>The extraction beam effect; the engine is not rebuilt, so nothing is drawn.</summary>
    public void SpawnExtractingVisuals(PhysGrabObject _physGrabObject)
    {
    }
}

/// <summary>
/// Holds the level's haul goal. The host starts the round once the level and its valuables are
/// set up: the goal is 70 percent of the valuables' value, rounded to 100, and is sent to the
/// clients through StartRoundRPC.
/// </summary>
public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;

    public int haulGoal;
    public bool debugLowHaul;

    /// <summary>Number of (non-shop) extraction points in the level.</summary>
    public int extractionPoints;

    /// <summary>Valuables currently in an extraction room.</summary>
    public List<GameObject> dollarHaulList = new List<GameObject>();

    private bool _roundStarted;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        var generator = LevelGenerator.Instance;
        if (generator == null || !generator.Generated)
        {
            _roundStarted = false;
            return;
        }

        if (_roundStarted || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()
            || ValuableDirector.instance == null || !ValuableDirector.instance.setupComplete)
        {
            return;
        }

        _roundStarted = true;
        float total = 0f;
        foreach (var valuable in FindObjectsOfType<ValuableObject>())
        {
            total += valuable.dollarValueOriginal;
        }

        int value = debugLowHaul ? 100 : Mathf.RoundToInt(total * 0.7f / 100f) * 100;
        StartRoundLogic(value);
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && view != null)
        {
            view.RPC("StartRoundRPC", RpcTarget.Others, haulGoal);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoundLogic(int value)
    {
        extractionPoints = 0;
        foreach (var point in FindObjectsOfType<ExtractionPoint>())
        {
            if (point != null && !point.isShop)
            {
                extractionPoints++;
            }
        }

        haulGoal = value;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoundRPC(int value)
    {
        StartRoundLogic(value);
    }
}

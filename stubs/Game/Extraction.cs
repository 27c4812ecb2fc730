// Stand-in for the host game's extraction classes (global namespace): ExtractionPoint and
// RoundDirector (haul goal and the list of valuables being hauled).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>
/// An extraction point. Host state machine: Active collects the haul (valuables in the
/// extraction room), Extracting extracts cosmetics, TaxReturn pays out (or charges the shopping
/// list in the shop), Complete destroys what was extracted and returns to Idle.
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

    public void StateSet(State _state)
    {
        currentState = _state;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        switch (currentState)
        {
            case State.Active:
                HaulListRefresh();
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
        foreach (var valuable in FindObjectsOfType<ValuableObject>())
        {
            var check = valuable != null ? valuable.GetComponent<RoomVolumeCheck>() : null;
            if (check != null && check.inExtractionPoint)
            {
                haul.Add(valuable.gameObject);
            }
        }
    }

    /// <summary>Adds the haul's value (thousands) to the run currency, or charges the shop cost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateTaxReturn()
    {
        if (isShop)
        {
            var shop = ShopManager.instance;
            if (shop != null)
            {
                SemiFunc.ShopUpdateCost();
                SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() - shop.totalCost);
                foreach (var item in shop.shoppingList)
                {
                    if (item != null && item.item != null && StatsManager.instance != null)
                    {
                        StatsManager.instance.ItemPurchase(item.item.name);
                    }
                }
            }
        }
        else if (RoundDirector.instance != null)
        {
            float haul = 0f;
            foreach (var go in RoundDirector.instance.dollarHaulList)
            {
                var valuable = go != null ? go.GetComponent<ValuableObject>() : null;
                if (valuable != null)
                {
                    haul += valuable.dollarValueCurrent;
                }
            }

            SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + Mathf.RoundToInt(haul / 1000f));
        }

        StateSet(State.Complete);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateComplete()
    {
        if (isShop)
        {
            DestroyAllPhysObjectsInShoppingList();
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
        var physObject = first != null ? first.GetComponent<PhysGrabObject>() : null;
        if (physObject != null)
        {
            physObject.DestroyPhysGrabObject();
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

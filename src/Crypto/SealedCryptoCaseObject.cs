using System.Collections.Generic;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using UnityEngine;

namespace RepoMarketHub.Crypto;

/// <summary>A sealed crypto case lying in a level. Extraction stores it in the warehouse.</summary>
public sealed class SealedCryptoCaseObject : MonoBehaviour
{
    public static readonly List<SealedCryptoCaseObject> ActiveInstances = new();

    private RoomVolumeCheck? _roomVolumeCheck;

    public bool InExtraction
    {
        get
        {
            if (_roomVolumeCheck == null)
            {
                _roomVolumeCheck = GetComponent<RoomVolumeCheck>();
            }

            return _roomVolumeCheck != null && _roomVolumeCheck.inExtractionPoint;
        }
    }

    private void OnEnable()
    {
        ActiveInstances.Add(this);
    }

    private void OnDisable()
    {
        ActiveInstances.Remove(this);
    }

    /// <summary>
    /// Host only. Stores the case in the warehouse, shows the HUD badge everywhere and removes the
    /// case from the level. A case already captured is not stored again.
    /// </summary>
    public bool TryExtract()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || MarketManager.Instance == null ||
            GetComponent<WarehouseCapturedMarker>() != null)
        {
            return false;
        }

        MarketManager.Instance.CaptureSealedCryptoCase(gameObject);
        MarketSync.Instance.BroadcastCryptoCaseHudBadge();

        GetComponent<PhysGrabObject>().DestroyPhysGrabObject();
        return true;
    }
}

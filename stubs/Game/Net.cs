// Stand-in for the host game's networking classes (global namespace): PunManager (stat RPCs),
// NetworkManager (player spawn RPC) and MultiplayerPool (the Photon prefab pool of a run).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PunManager : MonoBehaviourPun
{
    public static PunManager instance;

    /// <summary>An item the host tells the shop to spawn.</summary>
    [Serializable]
    public class ItemSpawn
    {
    }

    private void Awake()
    {
        instance = this;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunStatRPC(string statName, int value)
    {
        if (StatsManager.instance != null)
        {
            StatsManager.instance.runStats[statName] = value;
        }
    }

    /// <summary>Host: sends every run stat to the other players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncAllDictionaries(bool _final)
    {
        if (!SemiFunc.IsMasterClient() || !PhotonNetwork.InRoom || photonView == null || StatsManager.instance == null)
        {
            return;
        }

        foreach (var stat in new List<KeyValuePair<string, int>>(StatsManager.instance.runStats))
        {
            photonView.RPC("SetRunStatRPC", RpcTarget.Others, stat.Key, stat.Value);
        }
    }
}

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;

    /// <summary>Players that reported their avatar spawned.</summary>
    public int playersSpawned;

    private void Awake()
    {
        instance = this;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        playersSpawned++;
    }
}

/// <summary>
/// Photon prefab pool of a run: prefabs come from ResourceCache (filled by level preparation),
/// else from Resources. Instances are returned inactive, as Photon expects.
/// </summary>
public class MultiplayerPool : IPunPrefabPool
{
    public Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
    {
        if (!ResourceCache.TryGetValue(prefabId, out var prefab) || prefab == null)
        {
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError("MultiplayerPool: no prefab for \"" + prefabId + "\".");
                return null;
            }

            ResourceCache[prefabId] = prefab;
        }

        bool wasActive = prefab.activeSelf;
        if (wasActive)
        {
            prefab.SetActive(false);
        }

        var instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (wasActive)
        {
            prefab.SetActive(true);
        }

        return instance;
    }

    public void Destroy(GameObject gameObject)
    {
        UnityEngine.Object.Destroy(gameObject);
    }
}

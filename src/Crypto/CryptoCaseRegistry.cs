using Photon.Pun;
using RepoMarketHub.UI;
using UnityEngine;

namespace RepoMarketHub.Crypto;

/// <summary>
/// Sealed Crypto Case - a level object built from the embedded crypto case model and registered in
/// both run pools, so it spawns like a valuable but carries no ValuableObject.
/// </summary>
public static class CryptoCaseRegistry
{
    public const string ResourcePath = "Valuables/RepoMarket Crypto Case";

    private static GameObject? _templateHolder;
    private static GameObject? _templatePrefab;

    public static GameObject? TemplatePrefab => _templatePrefab;

    /// <summary>
    /// Builds the template once; later calls only register the pools again. The director is not
    /// needed to build, so null is allowed.
    /// </summary>
    public static void EnsureRegistered(ValuableDirector? director)
    {
        if (_templatePrefab == null)
        {
            BuildTemplate();
        }

        RegisterPools();
    }

    public static void RegisterPools()
    {
        RunManager runManager = RunManager.instance;
        if (_templatePrefab == null || runManager == null)
        {
            return;
        }

        if (runManager.singleplayerPool != null)
        {
            runManager.singleplayerPool[ResourcePath] = _templatePrefab;
        }

        if (runManager.multiplayerPool != null && runManager.multiplayerPool.ResourceCache != null)
        {
            runManager.multiplayerPool.ResourceCache[ResourcePath] = _templatePrefab;
        }
    }

    private static void BuildTemplate()
    {
        if (!EmbeddedModelLoader.TryGetCryptoCaseVisuals(out var mesh, out var material) || mesh == null)
        {
            return;
        }

        if (_templateHolder == null)
        {
            // An inactive holder keeps the template from running in the scene.
            _templateHolder = new GameObject("RepoMarketHub_CryptoCaseTemplates");
            _templateHolder.SetActive(false);
            Object.DontDestroyOnLoad(_templateHolder);
            _templateHolder.hideFlags = HideFlags.HideAndDontSave;
        }

        var template = new GameObject("RepoMarket Crypto Case");
        template.transform.SetParent(_templateHolder.transform, false);
        template.AddComponent<MeshFilter>().sharedMesh = mesh;
        template.AddComponent<MeshRenderer>().sharedMaterial = material;
        var box = template.AddComponent<BoxCollider>();
        box.center = mesh.bounds.center;
        box.size = mesh.bounds.size;
        template.AddComponent<Rigidbody>();
        template.AddComponent<PhotonView>();
        template.AddComponent<PhysGrabObject>();
        template.AddComponent<RoomVolumeCheck>();
        var notValuable = template.AddComponent<NotValuableObject>();
        notValuable.hasHealth = true;
        notValuable.healthMax = 200;
        template.AddComponent<SealedCryptoCaseObject>();

        _templatePrefab = template;
        Plugin.Log?.LogInfo("[CryptoCase] Registered 'RepoMarket Crypto Case' template.");
    }
}

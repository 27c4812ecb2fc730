/*
 * Produces sprite icons for valuables, keyed by prefab name, and for shop items, keyed by item
 * asset name. Each lookup tries an in-memory dictionary, then any ready-made icon source (the
 * game's icon cache, baked PNGs in streaming assets, or a PNG disk cache with hashed file names).
 * Only after those does it render the object in a temporary hidden studio. Rendering clones the
 * visible meshes onto layer 31, frames them with an orthographic camera and two directional
 * lights, reads the pixels back, repairs alpha and saves a PNG. A key is marked failed only once
 * the game's catalogs are loaded, so misses before that stay retryable. All caches are static and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using RepoMarketHub.Data;

namespace RepoMarketHub.UI;

public static class ItemIconProvider
{
    /// <summary>
    /// Case-insensitive cache of valuable icons. Lookups count a hit only when the stored sprite is
    /// non-null, so a destroyed sprite falls through to the disk cache or a re-render.
    /// </summary>
    private static readonly Dictionary<string, Sprite> ValuableIcons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite> ShopItemIcons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Valuable keys that found no source after the catalog loaded. TryHydrateValuableIcon stops
    /// rendering for them, but it still checks the disk cache first. A successful
    /// CaptureFromLiveObject and the test eviction clear the mark.
    /// </summary>
    private static readonly HashSet<string> FailedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Private set that is only ever added to, so a shop item marked failed stays failed for the
    /// life of the process.
    /// </summary>
    private static readonly HashSet<string> FailedShopItemKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Width and height of the render texture, the readback texture and the sprite rect for
    /// rendered icons. Icons loaded from PNG use the file's own size instead.
    /// </summary>
    private const int IconSize = 128;
    /// <summary>
    /// Clones go on this layer, and the camera and both lights cull to it alone. This keeps other
    /// scene objects out of the capture and keeps studio light off them.
    /// </summary>
    private const int StudioLayer = 31;
    /// <summary>
    /// Renaming this folder orphans every existing cached PNG and forces all icons to be rendered
    /// again.
    /// </summary>
    private const string DefaultDiskCacheFolderName = "RepoMarketHub_Icons_v2";

    /// <summary>
    /// When this is null or empty, the folder under Application.persistentDataPath is used.
    /// </summary>
    internal static string DiskCacheDirOverrideForTest { get; set; }

    private static string DiskCacheDir =>
        string.IsNullOrEmpty(DiskCacheDirOverrideForTest)
            ? Path.Combine(Application.persistentDataPath, DefaultDiskCacheFolderName)
            : DiskCacheDirOverrideForTest;

    /// <summary>True when a non-null icon sprite exists for this valuable family.</summary>
    public static bool HasValuableIcon(string prefabKey) =>
        ValuableIcons.TryGetValue(prefabKey, out Sprite sprite) && sprite != null;

    /// <summary>True when icon lookup failed and retry should stop for this key.</summary>
    public static bool IsValuableIconFailed(string prefabKey) =>
        !string.IsNullOrWhiteSpace(prefabKey) && FailedKeys.Contains(prefabKey);

    /// <summary>True when shop item icon lookup failed and retry should stop for this item key.</summary>
    public static bool IsShopItemIconFailed(string itemAssetName) =>
        !string.IsNullOrWhiteSpace(itemAssetName) && FailedShopItemKeys.Contains(itemAssetName);

    /// <summary>True when <paramref name="itemAssetName"/> has a cached non-null shop icon.</summary>
    public static bool TryGetCachedShopItemIcon(string itemAssetName, out Sprite sprite) =>
        ShopItemIcons.TryGetValue(itemAssetName, out sprite) && sprite != null;

    /// <summary>Clear in-memory icon (and optional disk PNG) so tests can retry clean.</summary>
    internal static void EvictValuableCacheForTest(string prefabKey, bool deleteDiskCache = true)
    {
        // A blank key is ignored rather than removed, matching how the lookups treat blank keys.
        if (string.IsNullOrWhiteSpace(prefabKey))
            return;

        ValuableIcons.Remove(prefabKey);
        FailedKeys.Remove(prefabKey);
        if (deleteDiskCache)
        {
            // Delete errors are swallowed. The memory entries are already gone, so the next
            // hydrate reads whatever file is left or renders again.
            try
            {
                string path = GetDiskCachePath(prefabKey);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }

    // ------------------------------------------------------------------
    // Valuable Icons (keyed by prefab asset name)
    // ------------------------------------------------------------------

    public static Sprite GetOrCreateValuableIcon(string prefabKey) =>
        TryHydrateValuableIcon(prefabKey, out Sprite sprite, out _) ? sprite : null;

    /// <summary>
    /// Resolves a cached, disk-cached or freshly rendered icon for the valuable family.
    /// The key is only marked as failed once the level catalog and item dictionary are
    /// loaded, so attempts made before that can be retried.
    /// </summary>
    public static bool TryHydrateValuableIcon(string prefabKey, out Sprite sprite, out bool didRenderWork)
    {
        // Both outputs are reset first so every early return reports no sprite and no work.
        sprite = null;
        didRenderWork = false;
        if (string.IsNullOrWhiteSpace(prefabKey))
            return false;

        if (ValuableIcons.TryGetValue(prefabKey, out var cached) && cached != null)
        {
            sprite = cached;
            return true;
        }

        // The disk cache is checked before FailedKeys, so a PNG on disk is used even for a failed
        // key. didRenderWork becomes true for a disk decode as well as for a render.
        string diskPath = GetDiskCachePath(prefabKey);
        var diskIcon = TryLoadSpriteFromPng(diskPath);
        if (diskIcon != null)
        {
            ValuableIcons[prefabKey] = diskIcon;
            sprite = diskIcon;
            didRenderWork = true;
            return true;
        }

        if (FailedKeys.Contains(prefabKey))
            return false;

        // The source is chosen in order: the catalog prefab first, then for "ValuableBoxBundle"
        // the first item in itemDictionary whose prefab carries ItemValuableBox. That scan runs
        // only when both run pools exist.
        GameObject source = null;
        if (ValuableCatalog.TryGetValuablePrefab(prefabKey, out var catalogPrefab) && catalogPrefab != null)
        {
            source = catalogPrefab;
        }
        else if (string.Equals(prefabKey, "ValuableBoxBundle", StringComparison.OrdinalIgnoreCase))
        {
            if (StatsManager.instance?.itemDictionary != null &&
                RunManager.instance?.singleplayerPool != null &&
                RunManager.instance?.multiplayerPool != null)
            {
                foreach (var item in StatsManager.instance.itemDictionary.Values)
                {
                    GameObject candidate = item?.prefab?.Prefab;
                    if (candidate != null && candidate.GetComponent<ItemValuableBox>() != null)
                    {
                        source = candidate;
                        break;
                    }
                }
            }
        }

        // A source that is found but renders nothing goes straight to the failure check. The
        // SealedCryptoCase branch is an else-if, so it is only reached when no source was found.
        if (source != null)
        {
            didRenderWork = true;
            var rendered = RenderObjectToSprite(prefabKey, source, saveToDisk: true);
            if (rendered != null)
            {
                ValuableIcons[prefabKey] = rendered;
                sprite = rendered;
                return true;
            }
        }
        else if (string.Equals(prefabKey, "SealedCryptoCase", StringComparison.OrdinalIgnoreCase)
            && EmbeddedModelLoader.TryGetCryptoCaseVisuals(out var cryptoMesh, out var cryptoMat)
            && cryptoMesh != null && cryptoMat != null)
        {
            // The temporary object holds only the embedded mesh and material. It is destroyed in
            // finally whether or not the synchronous render succeeded.
            didRenderWork = true;
            var cryptoVisualSource = new GameObject("RepoMarketHub_CryptoIconSource");
            try
            {
                cryptoVisualSource.AddComponent<MeshFilter>().sharedMesh = cryptoMesh;
                var cryptoRenderer = cryptoVisualSource.AddComponent<MeshRenderer>();
                cryptoRenderer.sharedMaterial = cryptoMat;
                var rendered = RenderObjectToSprite(prefabKey, cryptoVisualSource, saveToDisk: true);
                if (rendered != null)
                {
                    ValuableIcons[prefabKey] = rendered;
                    sprite = rendered;
                    return true;
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(cryptoVisualSource);
            }
        }

        // Failure is recorded only when levels, AssetManager and itemDictionary all exist. For
        // example, a call made before levels load returns false without marking the key, so a
        // later call tries again.
        bool catalogHydrated = RunManager.instance?.levels != null && AssetManager.instance != null;
        if (catalogHydrated && StatsManager.instance?.itemDictionary != null)
            FailedKeys.Add(prefabKey);

        return false;
    }

    /// <summary>
    /// Call from a valuable's Start() to capture its icon without the asset pool being
    /// initialized. The valuable is already instantiated in the scene, so we can snapshot
    /// its visual components directly.
    /// </summary>
    public static void CaptureFromLiveObject(string prefabKey, GameObject liveObj)
    {
        if (string.IsNullOrWhiteSpace(prefabKey) || liveObj == null)
            return;

        if (HasValuableIcon(prefabKey))
            return; // Already have one (e.g. from a previous capture or the SP/MP pool).

        // Disk cache first — no need to re-render.
        string diskPath = GetDiskCachePath(prefabKey);
        var diskIcon = TryLoadSpriteFromPng(diskPath);
        if (diskIcon != null)
        {
            ValuableIcons[prefabKey] = diskIcon;
            return;
        }

        // The live object is rendered in its current state, and its skinned meshes are baked in
        // their current pose. This does not check FailedKeys, and success removes the key from it.
        var renderedIcon = RenderObjectToSprite(prefabKey, liveObj, saveToDisk: true);
        if (renderedIcon != null)
        {
            ValuableIcons[prefabKey] = renderedIcon;
            FailedKeys.Remove(prefabKey);
        }
    }

    // ------------------------------------------------------------------
    // Shop Item Icons (keyed by item asset name)
    // ------------------------------------------------------------------

    public static Sprite GetOrCreateShopItemIcon(Item item) =>
        TryHydrateShopItemIcon(item, out Sprite sprite, out _) ? sprite : null;

    /// <summary>
    /// Sources are tried in order: memory, the failed set, the game's ItemAttributes.iconCache, the
    /// baked streaming-assets PNG, the disk cache, then a render. Unlike valuables, the failed
    /// check comes before any file is read.
    /// </summary>
    public static bool TryHydrateShopItemIcon(Item item, out Sprite sprite, out bool didRenderWork)
    {
        sprite = null;
        didRenderWork = false;
        if (item == null)
            return false;

        if (ShopItemIcons.TryGetValue(item.name, out var cached) && cached != null)
        {
            sprite = cached;
            return true;
        }

        if (FailedShopItemKeys.Contains(item.name))
            return false;

        // The prefab's own name is preferred, with item.name used when the prefab reference or its
        // name is empty.
        string prefabName = item.prefab != null && !string.IsNullOrEmpty(item.prefab.PrefabName)
            ? item.prefab.PrefabName
            : item.name;

        // Prefab name is tried before item name. Hits from the game's cache are copied into
        // ShopItemIcons and leave didRenderWork false.
        if (ItemAttributes.iconCache != null)
        {
            if (ItemAttributes.iconCache.TryGetValue(prefabName, out var byPrefab) && byPrefab != null)
            {
                ShopItemIcons[item.name] = byPrefab;
                sprite = byPrefab;
                return true;
            }
            if (ItemAttributes.iconCache.TryGetValue(item.name, out var byName) && byName != null)
            {
                ShopItemIcons[item.name] = byName;
                sprite = byName;
                return true;
            }
        }

        // The baked icon key joins item name and prefab name with '|', so both must match the
        // baked entry.
        string bakedRelativePath = SemiIconMaker.BakedIconPath("Items", item.name + "|" + prefabName);
        string bakedFullPath = Path.Combine(Application.streamingAssetsPath, bakedRelativePath);
        var bakedIcon = TryLoadSpriteFromPng(bakedFullPath);
        if (bakedIcon != null)
        {
            ShopItemIcons[item.name] = bakedIcon;
            sprite = bakedIcon;
            didRenderWork = true;
            return true;
        }

        // The "Item_" prefix gives shop items a different hashed file from a valuable with the
        // same name.
        string diskPath = GetDiskCachePath("Item_" + item.name);
        var diskIcon = TryLoadSpriteFromPng(diskPath);
        if (diskIcon != null)
        {
            ShopItemIcons[item.name] = diskIcon;
            sprite = diskIcon;
            didRenderWork = true;
            return true;
        }

        // A render happens only when both run pools exist. Without them, the method neither
        // renders nor marks the item failed.
        bool localCatalogReady =
            RunManager.instance != null &&
            RunManager.instance.singleplayerPool != null &&
            RunManager.instance.multiplayerPool != null;

        var prefab = localCatalogReady ? item.prefab?.Prefab : null;
        if (prefab != null)
        {
            didRenderWork = true;
            var rendered = RenderObjectToSprite("Item_" + item.name, prefab, saveToDisk: true);
            if (rendered != null)
            {
                ShopItemIcons[item.name] = rendered;
                sprite = rendered;
                return true;
            }
        }

        // Marking needs the pools and itemDictionary. A render that returned null under those
        // conditions marks the item permanently failed.
        if (localCatalogReady && StatsManager.instance?.itemDictionary != null)
            FailedShopItemKeys.Add(item.name);

        return false;
    }

    // ------------------------------------------------------------------
    // Core Studio Rendering Pipeline
    // ------------------------------------------------------------------

    private static Sprite RenderObjectToSprite(string cacheKey, GameObject source, bool saveToDisk)
    {
        // Studio environment lives well below the play area.
        var studio = new GameObject("RepoMarketHub_IconStudio");
        var modelHolder = new GameObject("ModelHolder");
        modelHolder.transform.SetParent(studio.transform, false);

        // These lists record everything the clone pass creates, so the finally block can disable
        // the clones and destroy the baked meshes.
        var bakedMeshes = new List<Mesh>();
        var clonedRenderers = new List<Renderer>();
        Camera studioCam = null;
        RenderTexture rt = null;

        // Fog, ambient light and the active render texture are global. They are saved before any
        // change and restored in finally, including on the early null return and on exceptions.
        bool prevFog = RenderSettings.fog;
        Color prevAmbient = RenderSettings.ambientLight;
        RenderTexture prevActive = RenderTexture.active;

        try
        {
            // Each axis sits at -2500. Together with layer culling, this keeps the clones away
            // from the play area.
            Vector3 studioOrigin = new Vector3(-2500f, -2500f, -2500f);
            studio.transform.position = studioOrigin;

            // 1. Clone visual renderers/meshes
            CopyVisualRenderers(source, modelHolder.transform, clonedRenderers, bakedMeshes);
            // Returning here still runs finally, which destroys the empty studio.
            if (clonedRenderers.Count == 0)
                return null;

            // 2. Center the entire model exactly at the studio origin using its combined world
            //    AABB center.
            Bounds combinedBounds = ComputeCombinedBounds(clonedRenderers);
            // Each child is moved rather than the holder, so the holder's pivot stays at the
            // origin and the rotation below turns about the model's centre. Example: a bounds
            // centre of (-2499, -2498.5, -2500) gives an offset of (-1, -1.5, 0).
            Vector3 offsetToCenter = studioOrigin - combinedBounds.center;
            foreach (Transform child in modelHolder.transform)
                child.position += offsetToCenter;

            // 3. Slight rotation for a three-quarter view.
            modelHolder.transform.localRotation = Quaternion.Euler(15f, -36f, 6f);

            // 4. Re-compute bounds and build an orthographic camera framing the model
            Bounds finalBounds = ComputeCombinedBounds(clonedRenderers);
            // The radius is the largest half-extent, with a floor of 0.08. Example: extents (0.3,
            // 0.5, 0.2) give radius 0.5, so the camera sits 2.5 units back, orthographic size is
            // 0.59 and the far plane is 10.
            float radius = Mathf.Max(0.08f, finalBounds.extents.x, finalBounds.extents.y, finalBounds.extents.z);

            GameObject cameraGO = new GameObject("StudioCam");
            cameraGO.transform.SetParent(studio.transform, false);
            cameraGO.transform.position = finalBounds.center + new Vector3(0f, 0f, -radius * 4f - 0.5f);
            cameraGO.transform.LookAt(finalBounds.center);

            studioCam = cameraGO.AddComponent<Camera>();
            // The camera stays disabled so it never draws on its own. The single Render() call
            // below is the only frame produced.
            studioCam.enabled = false; // Rendered manually via Render()
            studioCam.orthographic = true;
            studioCam.orthographicSize = radius * 1.18f;
            studioCam.aspect = 1f;
            studioCam.nearClipPlane = 0.05f;
            studioCam.farClipPlane = radius * 10f + 5f;
            studioCam.cullingMask = 1 << StudioLayer;
            studioCam.clearFlags = CameraClearFlags.SolidColor;
            // Clearing to transparent black gives the background alpha 0. Both the alpha repair
            // and the visibility check rely on that.
            studioCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            studioCam.allowHDR = false;
            studioCam.allowMSAA = false;
            studioCam.allowDynamicResolution = false;

            // 5. Build dedicated studio lighting rig (key light + cool rim + neutral ambient)
            var keyLightGO = new GameObject("StudioKeyLight");
            keyLightGO.transform.SetParent(studio.transform, false);
            keyLightGO.transform.rotation = Quaternion.Euler(35f, 32f, 0f); // upper-right key
            var keyLight = keyLightGO.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.intensity = 1.25f;
            keyLight.color = new Color(1.0f, 0.98f, 0.94f);
            keyLight.cullingMask = 1 << StudioLayer;

            var rimLightGO = new GameObject("StudioRimLight");
            rimLightGO.transform.SetParent(studio.transform, false);
            rimLightGO.transform.rotation = Quaternion.Euler(-20f, -145f, 0f); // cool rim from behind-left
            var rimLight = rimLightGO.AddComponent<Light>();
            rimLight.type = LightType.Directional;
            rimLight.intensity = 0.65f;
            rimLight.color = new Color(0.65f, 0.88f, 1.0f);
            rimLight.cullingMask = 1 << StudioLayer;

            // These are global settings. Left as they are, scene fog or ambient colour would tint
            // the icon.
            RenderSettings.fog = false;
            RenderSettings.ambientLight = new Color(0.65f, 0.68f, 0.74f); // neutral studio ambient

            // 6. Render isolated mesh with transparent background
            rt = new RenderTexture(IconSize, IconSize, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            rt.Create();

            RenderTexture.active = rt;
            // Clears both depth and colour of the fresh texture before the camera draws.
            GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
            studioCam.targetTexture = rt;
            studioCam.Render();

            // ReadPixels reads from whichever render texture is active, so it is set again right
            // before the readback.
            RenderTexture.active = rt;
            var tex = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, mipChain: false);
            tex.ReadPixels(new Rect(0f, 0f, IconSize, IconSize), 0, 0);
            // The alpha repair edits CPU pixels. Apply afterwards uploads the result, and the PNG
            // encode reads the same data.
            ReconstructAdditiveAndFresnelAlpha(tex);
            tex.Apply();

            // A capture with no pixel at alpha 12 or more counts as a failure. Its texture is
            // freed and the caller receives null.
            if (!HasAnyVisiblePixels(tex))
            {
                UnityEngine.Object.DestroyImmediate(tex);
                return null;
            }

            // The PNG is written before the sprite is created. Write failures are ignored, so the
            // icon is still returned.
            if (saveToDisk)
                TrySavePngToDisk(GetDiskCachePath(cacheKey), tex);
            var icon = Sprite.Create(tex, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f));
            // The texture and sprite survive scene loads and are never destroyed here. The icon
            // dictionaries keep them referenced.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            UnityEngine.Object.DontDestroyOnLoad(icon);
            return icon;
        }
        catch (Exception ex)
        {
            // The warning carries only the key and message. The finally block below still cleans
            // up the studio.
            Plugin.Log.LogWarning($"Icon capture failed for '{cacheKey}': {ex.Message}");
            return null;
        }
        finally
        {
            // 7. Guaranteed cleanup — restore render state and destroy the studio
            if (studioCam != null)
                studioCam.targetTexture = null;

            RenderTexture.active = prevActive;

            if (rt != null)
            {
                rt.Release();
                UnityEngine.Object.DestroyImmediate(rt);
            }

            RenderSettings.fog = prevFog;
            RenderSettings.ambientLight = prevAmbient;

            // Clones are deactivated and disabled before DestroyImmediate, so nothing from the
            // studio draws again.
            studio.SetActive(false);
            foreach (var renderer in clonedRenderers)
            {
                if (renderer != null)
                    renderer.enabled = false;
            }
            UnityEngine.Object.DestroyImmediate(studio);

            // Baked meshes are new objects that the studio does not own, so they are destroyed
            // separately. Shared meshes from the source are only referenced and are left alone.
            foreach (Mesh mesh in bakedMeshes)
            {
                if (mesh != null)
                    UnityEngine.Object.DestroyImmediate(mesh);
            }
        }
    }

    // ------------------------------------------------------------------
    // Postprocess: reconstruct additive and Fresnel alpha from shading luminance
    // ------------------------------------------------------------------

    /// <summary>
    /// Additive or Fresnel-shaded materials can write color without matching alpha. For such
    /// pixels, take the brightest channel as alpha and un-premultiply the color so they stay
    /// visible on a transparent background.
    /// </summary>
    private static void ReconstructAdditiveAndFresnelAlpha(Texture2D tex)
    {
        var pixels = tex.GetPixels32();
        bool anyChanged = false;
        for (int i = 0; i < pixels.Length; i++)
        {
            var px = pixels[i];
            // Luminance is the brightest channel. Pixels darker than 6, or whose alpha already
            // covers the luminance, are left as they are.
            byte lum = System.Math.Max(px.r, System.Math.Max(px.g, px.b));
            if (lum < 6 || px.a >= lum)
                continue;

            byte newAlpha = lum;
            // Un-premultiply with rounding. Example: (100, 50, 20, a=10) gives lum 100,
            // r=(25500+50)/100=255, g=128, b=51 and a=100.
            px.r = (byte)System.Math.Min(255, (px.r * 255 + (newAlpha >> 1)) / newAlpha);
            px.g = (byte)System.Math.Min(255, (px.g * 255 + (newAlpha >> 1)) / newAlpha);
            px.b = (byte)System.Math.Min(255, (px.b * 255 + (newAlpha >> 1)) / newAlpha);
            px.a = newAlpha;
            pixels[i] = px;
            anyChanged = true;
        }

        // The texture is written back only when at least one pixel changed.
        if (anyChanged)
            tex.SetPixels32(pixels);
    }

    private static bool HasAnyVisiblePixels(Texture2D tex)
    {
        var pixels = tex.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            // An alpha of 12 out of 255 is the threshold, so near-invisible fringe pixels alone do
            // not count as an icon.
            if (pixels[i].a >= 12)
                return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Renderer / Mesh Cloning Helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Resolves whether a renderer is really meant to be visible in the current object
    /// state. An enabled MeshRenderer can still sit under a disabled label/helper child;
    /// recursive copying must therefore stop below the first inactive ancestor rather
    /// than trusting Renderer.enabled alone.
    /// </summary>
    private static bool IsActiveRelativeToSource(Transform child, Transform sourceRoot)
    {
        // The walk stops before reaching sourceRoot, so the root's own active flag is never
        // checked. An inactive prefab root still yields renderers, and a child that is the root
        // returns true.
        for (Transform t = child; t != null && t != sourceRoot; t = t.parent)
        {
            if (!t.gameObject.activeSelf)
                return false;
        }
        return true;
    }

    private static void CopyVisualRenderers(GameObject source, Transform holder, List<Renderer> outRenderers, List<Mesh> outBakedMeshes)
    {
        // The fallback pass runs only when the first pass added nothing, so it never duplicates
        // clones.
        CopyVisualRenderersPass(source, holder, outRenderers, outBakedMeshes, skipInactiveChildren: true);

        // Some prefabs keep all of their meshes inside inactive children. Respect those
        // toggles when possible, but fall back to copying everything rather than
        // producing no icon at all.
        if (outRenderers.Count == 0)
            CopyVisualRenderersPass(source, holder, outRenderers, outBakedMeshes, skipInactiveChildren: false);
    }

    private static void CopyVisualRenderersPass(
        GameObject source,
        Transform holder,
        List<Renderer> outRenderers,
        List<Mesh> outBakedMeshes,
        bool skipInactiveChildren)
    {
        // Inactive children are included here so that skipInactiveChildren, not Unity, decides
        // whether they count. A disabled renderer is always skipped.
        var meshRenderers = source.GetComponentsInChildren<MeshRenderer>(true);
        foreach (var mr in meshRenderers)
        {
            if (mr == null || !mr.enabled)
                continue;
            if (skipInactiveChildren && !IsActiveRelativeToSource(mr.transform, source.transform))
                continue;

            // Skip the game's own icon-maker helper geometry.
            if (mr.GetComponentInParent<SemiIconMaker>(true) != null)
                continue;

            // Skip battery visuals, whose look depends on per-renderer state that is not cloned.
            if (mr.GetComponentInParent<BatteryVisualLogic>(true) != null)
                continue;

            var mf = mr.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null)
                continue;

            var cloneGO = new GameObject(mr.name);
            cloneGO.layer = StudioLayer;
            cloneGO.transform.SetParent(holder, false);
            // Position is carried over as an offset from the source root, while rotation and scale
            // stay in world terms. localScale can take lossyScale because the holder is unscaled.
            cloneGO.transform.position = holder.position + (mr.transform.position - source.transform.position);
            cloneGO.transform.rotation = mr.transform.rotation;
            cloneGO.transform.localScale = mr.transform.lossyScale;

            var cloneMF = cloneGO.AddComponent<MeshFilter>();
            cloneMF.sharedMesh = mf.sharedMesh;

            var cloneMR = cloneGO.AddComponent<MeshRenderer>();
            // Materials are shared rather than copied, so the icon shows them in whatever state
            // the source currently has.
            cloneMR.sharedMaterials = mr.sharedMaterials;

            outRenderers.Add(cloneMR);
        }

        var skinnedRenderers = source.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var smr in skinnedRenderers)
        {
            // The SemiIconMaker and battery filters above are not applied to skinned renderers.
            if (smr == null || !smr.enabled || smr.sharedMesh == null)
                continue;
            if (skipInactiveChildren && !IsActiveRelativeToSource(smr.transform, source.transform))
                continue;

            var bakedMesh = new Mesh();
            // BakeMesh writes the current pose into a new mesh. That mesh is listed in
            // outBakedMeshes so the studio cleanup destroys it.
            smr.BakeMesh(bakedMesh);
            outBakedMeshes.Add(bakedMesh);

            var cloneGO = new GameObject(smr.name);
            cloneGO.layer = StudioLayer;
            cloneGO.transform.SetParent(holder, false);
            cloneGO.transform.position = holder.position + (smr.transform.position - source.transform.position);
            cloneGO.transform.rotation = smr.transform.rotation;
            // BakeMesh leaves the renderer's scale out, so the clone carries it as the mesh clones do.
            cloneGO.transform.localScale = smr.transform.lossyScale;

            var cloneMF = cloneGO.AddComponent<MeshFilter>();
            cloneMF.sharedMesh = bakedMesh;

            var cloneMR = cloneGO.AddComponent<MeshRenderer>();
            cloneMR.sharedMaterials = smr.sharedMaterials;

            outRenderers.Add(cloneMR);
        }
    }

    private static Bounds ComputeCombinedBounds(List<Renderer> renderers)
    {
        // Needs at least one renderer, which the caller ensures with its count check. The combined
        // box is built from world-space renderer bounds.
        Bounds b = renderers[0].bounds;
        for (int i = 1; i < renderers.Count; i++)
        {
            b.Encapsulate(renderers[i].bounds);
        }
        return b;
    }

    // ------------------------------------------------------------------
    // Persistent Disk Cache
    // ------------------------------------------------------------------

    private static string GetDiskCachePath(string key)
    {
        // Hashing makes any key a valid file name. The hash is case-sensitive while the
        // dictionaries are not, so "Foo" and "foo" use different files.
        string safeKey = UnityEngine.Hash128.Compute(key).ToString();
        return Path.Combine(DiskCacheDir, safeKey + ".png");
    }

    private static Sprite TryLoadSpriteFromPng(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            byte[] data = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder that LoadImage replaces with the PNG's size.
            // markNonReadable drops the CPU copy, so these textures cannot be read back with
            // GetPixels.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
            if (!ImageConversion.LoadImage(tex, data, markNonReadable: true))
            {
                // An undecodable file yields null, so the caller moves on to its next source.
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            tex.filterMode = FilterMode.Bilinear;
            var icon = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            UnityEngine.Object.DontDestroyOnLoad(tex);
            UnityEngine.Object.DontDestroyOnLoad(icon);
            return icon;
        }
        catch
        {
            // Any read or decode error also returns null rather than stopping the lookup chain.
            return null;
        }
    }

    private static void TrySavePngToDisk(string path, Texture2D tex)
    {
        try
        {
            // Creating the folder on every save is harmless when it already exists. It is needed
            // for the first icon written.
            Directory.CreateDirectory(DiskCacheDir);
            // Encoding works here because rendered textures stay readable. Errors are swallowed
            // and only cost a future re-render.
            byte[] pngData = ImageConversion.EncodeToPNG(tex);
            if (pngData != null && pngData.Length > 0)
                File.WriteAllBytes(path, pngData);
        }
        catch
        {
        }
    }
}

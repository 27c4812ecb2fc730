/*
 * Builds a custom shop drone by cloning a game drone item whose prefab carries
 * ItemDroneIndestructible, swapping that component for ShieldBarrierDrone, tinting the materials
 * orange, and publishing the clone to the stats item dictionary and the run manager's prefab
 * pools. EnsureRegistered is the entry point: it does nothing until the item dictionary has
 * entries, builds the item and prefab only while either cached static is null, then re-inserts the
 * dictionary and pool entries on every call. The template prefab sits under a hidden, inactive,
 * persistent holder object. EvaluateShieldColor separately maps a shield charge ratio to a display
 * color.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using RepoMarketHub;
using RepoMarketHub.Drones;
using RepoMarketHub.Localization;
using UnityEngine;

namespace RepoMarketHub.Drones
{
    // Shield Drone - barrier drone based on 'Item Drone Indestructible'.
    public static class ShieldDroneRegistry
    {
        /// <summary>
        /// Serves as the item dictionary key and as the name given to the cloned item, template
        /// object and prefab reference.
        /// </summary>
        public const string ItemAssetName = "Item Shield Drone";
        /// <summary>
        /// Key under which the template is stored in both run manager pools, and the path recorded
        /// in the item's prefab reference.
        /// </summary>
        public const string ResourcePath = "Items/Item Shield Drone";

        /// <summary>
        /// ChassisOrange drives the color preset, the chassis tint and the emission;
        /// ShieldBlueColor also becomes the preset's dark color.
        /// </summary>
        public static readonly Color ChassisOrange = new Color(1.00f, 0.44f, 0.06f, 1f);
        public static readonly Color ChassisOrangeLight = new Color(1.00f, 0.68f, 0.25f, 1f);
        public static readonly Color ShieldBlueColor = new Color(0.16f, 0.68f, 1.00f, 1f);
        public static readonly Color ShieldMidColor = new Color(1.00f, 0.56f, 0.08f, 1f);
        public static readonly Color ShieldRedColor = new Color(1.00f, 0.14f, 0.10f, 1f);

        /// <summary>
        /// Written to both the Value preset and the template's ItemAttributes, so the two ranges
        /// stay equal.
        /// </summary>
        public const float ShopValueMin = 2800f;
        public const float ShopValueMax = 3200f;

        /// <summary>
        /// Static cache shared by every call; EnsureRegistered treats a null item or prefab here as
        /// "not built yet".
        /// </summary>
        private static GameObject _templateHolder;
        private static GameObject _templatePrefab;
        private static Item _clonedItem;
        private static ColorPresets _colorPreset;
        private static Value _valuePreset;

        public static GameObject TemplatePrefab
        {
            get { return _templatePrefab; }
        }

        public static Item RegisteredItem
        {
            get { return _clonedItem; }
        }

        public static string GetLocalizedDisplayName()
        {
            // Only the returned display text changes with language; itemName on the item is always
            // set to the English name.
            return ModLocalization.CurrentLanguage == ModLanguage.Russian
                ? "Барьерный дрон"
                : "Shield Drone";
        }

        /// <summary>
        /// Four bands after clamping: broken gives a dim red flicker; ratio up to 0.30 gives
        /// pulsing red; below 0.55 goes from orange to light blue; the rest goes from light blue to
        /// ShieldBlueColor. Example: ratio 0.42 gives t = 0.12 / 0.25 = 0.48, about halfway from
        /// orange to light blue.
        /// </summary>
        public static Color EvaluateShieldColor(float ratio, bool isBroken)
        {
            if (isBroken)
            {
                // Brightness swings between 0.28 and 0.46 of the red color, so a broken shield
                // never reaches full brightness.
                float blink = 0.28f + 0.18f * Mathf.Abs(Mathf.Sin(Time.time * 18f));
                return new Color(ShieldRedColor.r * blink, ShieldRedColor.g * blink, ShieldRedColor.b * blink, 1f);
            }

            // Out-of-range input is clamped, so a negative ratio lands in the red band and
            // anything above 1 gives pure ShieldBlueColor.
            ratio = Mathf.Clamp01(ratio);
            if (ratio <= 0.30f)
            {
                float t = ratio / 0.30f;
                // Pulse factor runs from 0.60 to 1.10, so channels can briefly exceed 1.
                float blink = 0.85f + 0.25f * Mathf.Sin(Time.time * 10f);
                // Drifts at most 40% toward orange-red even at the top of the band; ratio exactly
                // 0.30 still uses this band because of the <= test.
                Color stressed = Color.Lerp(ShieldRedColor, new Color(1f, 0.30f, 0.08f, 1f), t * 0.4f);
                return new Color(stressed.r * blink, stressed.g * blink, stressed.b * blink, 1f);
            }

            if (ratio < 0.55f)
            {
                float t = (ratio - 0.30f) / 0.25f;
                return Color.Lerp(ShieldMidColor, new Color(0.24f, 0.78f, 1f, 1f), t);
            }

            float blueT = (ratio - 0.55f) / 0.45f;
            return Color.Lerp(new Color(0.24f, 0.78f, 1f, 1f), ShieldBlueColor, blueT);
        }

        public static void EnsureRegistered(StatsManager stats = null)
        {
            if (stats == null)
            {
                stats = StatsManager.instance;
            }

            // The template search walks the item dictionary, so nothing can be built until it is
            // populated; a later call retries.
            if (stats == null || stats.itemDictionary == null || stats.itemDictionary.Count == 0)
            {
                return;
            }

            // A failed or partial build leaves at least one cache null, which triggers a full
            // rebuild next time.
            if (_clonedItem == null || _templatePrefab == null)
            {
                BuildCustomItemAndPrefab(stats);
            }

            if (_clonedItem != null)
            {
                _clonedItem.itemName = "Shield Drone";
                // Indexer assignment overwrites the entry, so repeated calls never add duplicates.
                stats.itemDictionary[ItemAssetName] = _clonedItem;
            }

            // Runs even when the build failed; RegisterPools returns early if no template exists.
            RegisterPools();
        }

        /// <summary>
        /// Maps ResourcePath to the in-memory template in the single-player pool and the
        /// multiplayer resource cache, each only if present, so a spawn by that path resolves to
        /// the clone.
        /// </summary>
        public static void RegisterPools()
        {
            if (_templatePrefab == null)
            {
                return;
            }

            RunManager runManager = RunManager.instance;
            if (runManager == null)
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

        private static void BuildCustomItemAndPrefab(StatsManager stats)
        {
            // Locate the vanilla Indestructible Drone template
            Item vanillaDrone = FindIndestructibleDroneItem(stats);
            // Leaves the caches untouched so the next EnsureRegistered call tries again.
            if (vanillaDrone == null || vanillaDrone.prefab == null || vanillaDrone.prefab.Prefab == null)
            {
                Plugin.Log.LogWarning("[ShieldDrone] Could not find vanilla Indestructible Drone template in StatsManager.itemDictionary.");
                return;
            }

            GameObject sourcePrefab = vanillaDrone.prefab.Prefab;

            // Setup pool template holder
            if (_templateHolder == null)
            {
                _templateHolder = new GameObject("RepoMarketHub_PrefabTemplates");
                // The inactive parent keeps every child template inactive in the hierarchy, so the
                // clone's scripts do not run; DontDestroyOnLoad keeps it across scene loads.
                _templateHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_templateHolder);
                _templateHolder.hideFlags = HideFlags.HideAndDontSave;
            }

            // Runtime assets
            _colorPreset = ScriptableObject.CreateInstance<ColorPresets>();
            _colorPreset.name = "ColorPreset - Shield Drone";
            _colorPreset.hideFlags = HideFlags.HideAndDontSave;
            _colorPreset.colorMain = ChassisOrange;
            _colorPreset.colorLight = ChassisOrangeLight;
            _colorPreset.colorDark = ShieldBlueColor;

            _valuePreset = ScriptableObject.CreateInstance<Value>();
            _valuePreset.name = "Value - Shield Drone";
            _valuePreset.hideFlags = HideFlags.HideAndDontSave;
            _valuePreset.valueMin = ShopValueMin;
            _valuePreset.valueMax = ShopValueMax;

            // Clone prefab
            GameObject templateInstance = UnityEngine.Object.Instantiate(sourcePrefab, _templateHolder.transform);
            templateInstance.name = ItemAssetName;
            // Activates the clone itself so spawned copies start active, while the inactive holder
            // still keeps this template dormant.
            templateInstance.SetActive(true);
            templateInstance.hideFlags = HideFlags.None;

            ItemDroneIndestructible vanillaComp = templateInstance.GetComponent<ItemDroneIndestructible>();
            if (vanillaComp != null)
            {
                // DestroyImmediate removes the component right away instead of at frame end, so
                // the component set is final before ShieldBarrierDrone is added and the object is
                // used as a template.
                UnityEngine.Object.DestroyImmediate(vanillaComp);
            }

            if (templateInstance.GetComponent<ShieldBarrierDrone>() == null)
            {
                templateInstance.AddComponent<ShieldBarrierDrone>();
            }

            // Clean null observed components to avoid Photon exceptions
            PhotonView[] views = templateInstance.GetComponentsInChildren<PhotonView>(true);
            foreach (PhotonView view in views)
            {
                if (view.ObservedComponents != null)
                {
                    // Drops every observed entry that now compares equal to null, which can
                    // include a component just destroyed above.
                    view.ObservedComponents.RemoveAll(c => c == null);
                }
            }

            // Clone Item and setup properties
            _clonedItem = UnityEngine.Object.Instantiate(vanillaDrone);
            _clonedItem.name = ItemAssetName;
            _clonedItem.hideFlags = HideFlags.HideAndDontSave;
            _clonedItem.status = Item.Status.Active;
            _clonedItem.disabled = false;
            _clonedItem.itemName = "Shield Drone";
            _clonedItem.itemNameLocalized = null;
            _clonedItem.description = "Orange barrier drone that projects a rechargeable protective field around attached valuables.";
            _clonedItem.itemType = SemiFunc.itemType.drone;
            _clonedItem.itemSecretShopType = SemiFunc.itemSecretShopType.none;
            _clonedItem.colorPreset = _colorPreset;
            _clonedItem.value = _valuePreset;
            // Raises limits only: a vanilla maxAmount of 1 becomes 2, while a higher vanilla value
            // is kept.
            _clonedItem.maxAmount = Mathf.Max(2, vanillaDrone.maxAmount);
            _clonedItem.maxAmountInShop = Mathf.Max(1, vanillaDrone.maxAmountInShop);

            PrefabRef itemPrefabRef = new PrefabRef();
            // The prefab reference points at the in-memory template under ResourcePath with no
            // asset bundle, matching the pool keys set in RegisterPools.
            itemPrefabRef.SetPrefab(templateInstance, ResourcePath);
            itemPrefabRef.prefabName = ItemAssetName;
            itemPrefabRef.resourcePath = ResourcePath;
            itemPrefabRef.bundle = null;
            _clonedItem.prefab = itemPrefabRef;

            ItemAttributes attrs = templateInstance.GetComponent<ItemAttributes>();
            if (attrs != null)
            {
                // Links the template back to the cloned item so spawned objects report the new
                // name, value range and colors instead of the vanilla ones.
                attrs.item = _clonedItem;
                attrs.itemName = _clonedItem.itemName;
                attrs.itemAssetName = ItemAssetName;
                attrs.itemValueMin = ShopValueMin;
                attrs.itemValueMax = ShopValueMax;
                attrs.colorPreset = _colorPreset;
                attrs.icon = null;
                attrs.iconShared = false;
            }

            ApplyOrangeTemplateMaterials(templateInstance);
            // Assigned last, so any failure earlier in the build leaves this null and forces a
            // rebuild.
            _templatePrefab = templateInstance;

            Plugin.Log.LogInfo("[ShieldDrone] Registered 'Item Shield Drone' cloned from '" + vanillaDrone.name + "' " +
                string.Format("(ShopValue={0:F0}..{1:F0}, maxAmount={2}, maxShop={3}).",
                    ShopValueMin, ShopValueMax, _clonedItem.maxAmount, _clonedItem.maxAmountInShop));
        }

        /// <summary>
        /// Returns the first drone item, in dictionary enumeration order, whose prefab has
        /// ItemDroneIndestructible; returns null if none match.
        /// </summary>
        private static Item FindIndestructibleDroneItem(StatsManager stats)
        {
            foreach (Item item in stats.itemDictionary.Values)
            {
                // Skips the registered clone so it is never picked as its own template.
                if (item == null || item.name == ItemAssetName)
                {
                    continue;
                }

                if (item.itemType != SemiFunc.itemType.drone || item.prefab == null || !item.prefab.IsValid())
                {
                    continue;
                }

                GameObject prefabObj = null;
                // Reads the prefab through the reference while both pools exist; otherwise it
                // loads from the asset bundle, or from Resources when there is no bundle.
                if (RunManager.instance != null && RunManager.instance.singleplayerPool != null && RunManager.instance.multiplayerPool != null)
                {
                    prefabObj = item.prefab.Prefab;
                }
                else if (item.prefab.Bundle != null)
                {
                    prefabObj = item.prefab.Bundle.LoadAsset<GameObject>(item.prefab.resourcePath);
                }
                else
                {
                    prefabObj = Resources.Load<GameObject>(item.prefab.ResourcePath);
                }

                if (prefabObj != null && prefabObj.GetComponent<ItemDroneIndestructible>() != null)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives every eligible renderer copied materials. Only chassis and wing parts get an
        /// orange tint, but every copy with an emission property gets orange emission. Battery
        /// indicator renderers, on the renderer or its direct parent, keep their materials.
        /// </summary>
        private static void ApplyOrangeTemplateMaterials(GameObject root)
        {
            MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer == null || renderer.GetComponent<BatteryVisualLogic>() != null)
                {
                    continue;
                }

                if (renderer.transform.parent != null && renderer.transform.parent.GetComponent<BatteryVisualLogic>() != null)
                {
                    continue;
                }

                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0)
                {
                    continue;
                }

                bool isChassisOrWing = IsChassisOrWing(renderer.transform);
                Material[] newMaterials = new Material[materials.Length];

                for (int i = 0; i < materials.Length; i++)
                {
                    Material src = materials[i];
                    // A null slot stays null in the new array, keeping material indices aligned
                    // with submeshes.
                    if (src == null)
                    {
                        continue;
                    }

                    // Copying keeps the vanilla drone's shared materials unchanged.
                    Material copy = new Material(src);
                    copy.hideFlags = HideFlags.HideAndDontSave;

                    if (isChassisOrWing)
                    {
                        if (copy.HasProperty("_Color"))
                        {
                            Color original = copy.GetColor("_Color");
                            // Brightness is clamped to 0.5..1 so dark parts do not go black.
                            // Example: white (1,1,1) gives orange = ChassisOrange, and an 85%
                            // blend yields about (1, 0.52, 0.20).
                            float gray = Mathf.Clamp(original.grayscale, 0.5f, 1f);
                            Color orange = new Color(ChassisOrange.r * gray, ChassisOrange.g * gray, ChassisOrange.b * gray, original.a);
                            copy.SetColor("_Color", Color.Lerp(original, orange, 0.85f));
                        }

                        if (copy.HasProperty("_BaseColor"))
                        {
                            Color original = copy.GetColor("_BaseColor");
                            float gray = Mathf.Clamp(original.grayscale, 0.5f, 1f);
                            Color orange = new Color(ChassisOrange.r * gray, ChassisOrange.g * gray, ChassisOrange.b * gray, original.a);
                            copy.SetColor("_BaseColor", Color.Lerp(original, orange, 0.85f));
                        }
                    }

                    if (copy.HasProperty("_EmissionColor"))
                    {
                        // Color times float scales all four channels, alpha included.
                        copy.SetColor("_EmissionColor", ChassisOrange * 1.15f);
                    }

                    newMaterials[i] = copy;
                }

                renderer.sharedMaterials = newMaterials;
            }
        }

        /// <summary>
        /// Walks from the transform up to the root, and the nearest matching name wins, so anything
        /// under "Drone Icon" is excluded even when a higher ancestor is named "Drone". "Drone"
        /// must match exactly, while the triangle and pyramid names match as substrings.
        /// </summary>
        private static bool IsChassisOrWing(Transform tr)
        {
            Transform p = tr;
            while (p != null)
            {
                if (p.name == "Drone Icon")
                {
                    return false;
                }

                if (p.name == "Drone" || p.name.Contains("Drone Triangle") || p.name.Contains("Drone Pyramid"))
                {
                    return true;
                }

                p = p.parent;
            }

            return false;
        }
    }
}

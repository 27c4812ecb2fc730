// Stand-in for the host game's valuable classes (global namespace): ValuableDirector,
// ValuableObject, ValuableVolume, NotValuableObject, SurplusValuable, Value, PrefabRef and the
// per-valuable behaviour components the mod only checks for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    public enum ValuableDebug
    {
        Normal,
        None,
    }

    public enum CosmeticWorldObjectDebug
    {
        Normal,
        ForceZero,
        ForceOne,
    }

    [Serializable]
    public class CosmeticWorldObjectSetup
    {
        public SemiFunc.Rarity rarity;
        public AnimationCurve chanceCurve = new AnimationCurve();
        public ValuableVolume.Type volume = ValuableVolume.Type.Medium;

        /// <summary>The crate spawned for this rarity (resource path "Cosmetics/" + name).</summary>
        public GameObject prefab;
    }

    public ValuableDebug valuableDebug;
    public CosmeticWorldObjectDebug cosmeticWorldObjectDebug;

    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();

    /// <summary>Levels per cosmetic loop.</summary>
    public int cosmeticWorldObjectsLevelLoop = 5;

    /// <summary>Highest loop index that still rolls.</summary>
    public int cosmeticWorldObjectsLevelLoopsMax = 3;

    public AnimationCurve cosmeticWorldObjectsSpawnCurve = new AnimationCurve();
    public int cosmeticWorldObjectTargetAmount;

    public bool setupComplete;

    /// <summary>The box that absorbs valuables; one is put in each run level (resource path "Items/" + name).</summary>
    public GameObject valuableBoxPrefab;

    /// <summary>Value budget of the level, in thousands.</summary>
    public float totalMaxValue;

    /// <summary>Cap on the number of valuables spawned.</summary>
    public int totalMaxAmount = 50;

    // Curve 1 covers the first CurveLevels levels (x = levels / CurveLevels), curve 2 the ones after.
    public AnimationCurve totalMaxValueCurve1 = new AnimationCurve();
    public AnimationCurve totalMaxValueCurve2 = new AnimationCurve();
    public AnimationCurve tinyMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve tinyMaxAmountCurve2 = new AnimationCurve();
    public AnimationCurve smallMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve smallMaxAmountCurve2 = new AnimationCurve();
    public AnimationCurve mediumMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve mediumMaxAmountCurve2 = new AnimationCurve();
    public AnimationCurve bigMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve bigMaxAmountCurve2 = new AnimationCurve();
    public AnimationCurve wideMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve wideMaxAmountCurve2 = new AnimationCurve();
    public AnimationCurve tallMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve tallMaxAmountCurve2 = new AnimationCurve();
    public AnimationCurve veryTallMaxAmountCurve1 = new AnimationCurve();
    public AnimationCurve veryTallMaxAmountCurve2 = new AnimationCurve();

    public List<ValuableVolume> tinyVolumes = new List<ValuableVolume>();
    public List<ValuableVolume> smallVolumes = new List<ValuableVolume>();
    public List<ValuableVolume> mediumVolumes = new List<ValuableVolume>();
    public List<ValuableVolume> bigVolumes = new List<ValuableVolume>();
    public List<ValuableVolume> wideVolumes = new List<ValuableVolume>();
    public List<ValuableVolume> tallVolumes = new List<ValuableVolume>();
    public List<ValuableVolume> veryTallVolumes = new List<ValuableVolume>();

    private const int CurveLevels = 10;

    private void Awake()
    {
        instance = this;
    }

    private static int LevelsCompleted => RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;

    private static float EvaluatePair(AnimationCurve first, AnimationCurve second)
    {
        int levels = LevelsCompleted;
        if (levels < CurveLevels || second == null)
        {
            return first != null ? first.Evaluate(Mathf.Clamp01(levels / (float)CurveLevels)) : 0f;
        }

        return second.Evaluate(Mathf.Clamp01((levels - CurveLevels) / (float)CurveLevels));
    }

    public int CosmeticWorldObjectLevelLoopsGet()
    {
        return LevelsCompleted / Mathf.Max(1, cosmeticWorldObjectsLevelLoop);
    }

    public int CosmeticWorldObjectLevelLoopsClampedGet()
    {
        return Mathf.Min(CosmeticWorldObjectLevelLoopsGet(), cosmeticWorldObjectsLevelLoopsMax);
    }

    private void VolumesCollect()
    {
        var lists = new[] { tinyVolumes, smallVolumes, mediumVolumes, bigVolumes, wideVolumes, tallVolumes, veryTallVolumes };
        foreach (var list in lists)
        {
            list.Clear();
        }

        foreach (var volume in FindObjectsOfType<ValuableVolume>())
        {
            if (volume != null)
            {
                lists[(int)volume.VolumeType].Add(volume);
            }
        }
    }

    /// <summary>
    /// Host: collects the volumes, evaluates the level's value budget and per-size amounts,
    /// spawns valuables from the level presets into shuffled volumes, rolls the cosmetic target,
    /// then marks setup complete.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SetupHost()
    {
        setupComplete = false;
        VolumesCollect();
        totalMaxValue = EvaluatePair(totalMaxValueCurve1, totalMaxValueCurve2);
        var amounts = new[]
        {
            Mathf.RoundToInt(EvaluatePair(tinyMaxAmountCurve1, tinyMaxAmountCurve2)),
            Mathf.RoundToInt(EvaluatePair(smallMaxAmountCurve1, smallMaxAmountCurve2)),
            Mathf.RoundToInt(EvaluatePair(mediumMaxAmountCurve1, mediumMaxAmountCurve2)),
            Mathf.RoundToInt(EvaluatePair(bigMaxAmountCurve1, bigMaxAmountCurve2)),
            Mathf.RoundToInt(EvaluatePair(wideMaxAmountCurve1, wideMaxAmountCurve2)),
            Mathf.RoundToInt(EvaluatePair(tallMaxAmountCurve1, tallMaxAmountCurve2)),
            Mathf.RoundToInt(EvaluatePair(veryTallMaxAmountCurve1, veryTallMaxAmountCurve2)),
        };
        yield return null;

        if (valuableDebug == ValuableDebug.Normal)
        {
            SpawnValuables(amounts);
        }

        yield return null;
        CosmeticWorldObjectTargetRoll();
        CosmeticWorldObjectsSpawn();
        ValuableBoxSpawn();
        setupComplete = true;
        yield return null;
    }

    /// <summary>
    /// Spawns valuables size by size, biggest first, each from a random preset prefab of that
    /// size into a shuffled volume, while the count cap and the value budget (totalMaxValue,
    /// thousands, spent at each prefab's average preset value) allow.
    /// </summary>
    private void SpawnValuables(int[] amounts)
    {
        var level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        if (level == null)
        {
            return;
        }

        var volumeLists = new[] { tinyVolumes, smallVolumes, mediumVolumes, bigVolumes, wideVolumes, tallVolumes, veryTallVolumes };
        int spawned = 0;
        float budget = totalMaxValue * 1000f;
        for (int size = volumeLists.Length - 1; size >= 0; size--)
        {
            var prefabs = new List<PrefabRef>();
            foreach (var preset in level.ValuablePresets)
            {
                var list = preset == null ? null : size switch
                {
                    0 => preset.tiny,
                    1 => preset.small,
                    2 => preset.medium,
                    3 => preset.big,
                    4 => preset.wide,
                    5 => preset.tall,
                    _ => preset.veryTall,
                };
                if (list != null)
                {
                    prefabs.AddRange(list.FindAll(p => p != null && p.IsValid()));
                }
            }

            var volumes = new List<ValuableVolume>(volumeLists[size]);
            for (int i = volumes.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (volumes[i], volumes[j]) = (volumes[j], volumes[i]);
            }

            int count = Mathf.Min(amounts[size], volumes.Count);
            for (int i = 0; i < count && prefabs.Count > 0 && spawned < totalMaxAmount; i++)
            {
                var prefabRef = prefabs[Random.Range(0, prefabs.Count)];
                var prefab = prefabRef.Prefab;
                var preset = prefab != null ? prefab.GetComponent<ValuableObject>()?.valuePreset : null;
                float cost = preset != null ? (preset.valueMin + preset.valueMax) * 0.5f : 0f;
                if (cost > budget)
                {
                    continue;
                }

                var volume = volumes[i];
                GameObject go = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(prefabRef.ResourcePath, volume.transform.position, volume.transform.rotation)
                    : (prefab != null ? Instantiate(prefab, volume.transform.position, volume.transform.rotation) : null);
                if (go != null)
                {
                    spawned++;
                    budget -= cost;
                }
            }
        }
    }

    /// <summary>True when a grabbable object already lies at the volume.</summary>
    private static bool VolumeFree(ValuableVolume volume)
    {
        foreach (var obj in FindObjectsOfType<PhysGrabObject>())
        {
            if ((obj.transform.position - volume.transform.position).sqrMagnitude < 0.25f)
            {
                return false;
            }
        }

        return true;
    }

    private ValuableVolume FreeVolume(ValuableVolume.Type type)
    {
        var lists = new[] { tinyVolumes, smallVolumes, mediumVolumes, bigVolumes, wideVolumes, tallVolumes, veryTallVolumes };
        var free = lists[(int)type].FindAll(v => v != null && VolumeFree(v));
        return free.Count == 0 ? null : free[Random.Range(0, free.Count)];
    }

    private static GameObject SpawnAt(GameObject prefab, string resourceFolder, ValuableVolume volume)
    {
        if (prefab == null || volume == null)
        {
            return null;
        }

        return SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(resourceFolder + prefab.name, volume.transform.position, volume.transform.rotation)
            : Instantiate(prefab, volume.transform.position, volume.transform.rotation);
    }

    /// <summary>
    /// Host: spawns cosmeticWorldObjectTargetAmount crates. Each picks its rarity by a draw in
    /// which every setup rolls below its chance (percent, from its curve at the run progress) and
    /// the highest roll wins (the earlier setup on a tie), and lies in a free volume of the
    /// setup's size.
    /// </summary>
    private void CosmeticWorldObjectsSpawn()
    {
        if (cosmeticWorldObjectSetups.Count == 0)
        {
            return;
        }

        int loopsPerLevel = Mathf.Max(1, cosmeticWorldObjectsLevelLoop);
        float x = (LevelsCompleted % loopsPerLevel) / (float)loopsPerLevel;
        if (CosmeticWorldObjectLevelLoopsGet() > CosmeticWorldObjectLevelLoopsClampedGet())
        {
            x = 1f;
        }

        for (int n = 0; n < cosmeticWorldObjectTargetAmount; n++)
        {
            int best = -1;
            int bestIndex = -1;
            for (int i = 0; i < cosmeticWorldObjectSetups.Count; i++)
            {
                var setup = cosmeticWorldObjectSetups[i];
                int chance = setup == null ? 0 : Mathf.Max(0, Mathf.RoundToInt(setup.chanceCurve.Evaluate(x) * 100f));
                if (chance <= 0)
                {
                    continue;
                }

                int roll = Random.Range(0, chance);
                if (roll > best)
                {
                    best = roll;
                    bestIndex = i;
                }
            }

            if (bestIndex < 0)
            {
                break;
            }

            var chosen = cosmeticWorldObjectSetups[bestIndex];
            var go = SpawnAt(chosen.prefab, "Cosmetics/", FreeVolume(chosen.volume) ?? FreeVolume(ValuableVolume.Type.Medium));
            var cosmetic = go != null ? go.GetComponent<CosmeticWorldObject>() : null;
            if (cosmetic != null)
            {
                cosmetic.rarity = chosen.rarity;
            }
        }
    }

    /// <summary>Host: one valuable box in a free big (else medium) volume.</summary>
    private void ValuableBoxSpawn()
    {
        SpawnAt(valuableBoxPrefab, "Items/", FreeVolume(ValuableVolume.Type.Big) ?? FreeVolume(ValuableVolume.Type.Medium));
    }

    /// <summary>
    /// One roll per loop up to the clamped loop count; each level without a cosmetic raises the
    /// next chance by ten points (bad luck), a hit resets it.
    /// </summary>
    private void CosmeticWorldObjectTargetRoll()
    {
        int amount;
        if (cosmeticWorldObjectDebug == CosmeticWorldObjectDebug.ForceZero)
        {
            amount = 0;
        }
        else if (cosmeticWorldObjectDebug == CosmeticWorldObjectDebug.ForceOne)
        {
            amount = 1;
        }
        else
        {
            amount = 0;
            int loops = CosmeticWorldObjectLevelLoopsGet();
            int clamped = CosmeticWorldObjectLevelLoopsClampedGet();
            int loopsPerLevel = Mathf.Max(1, cosmeticWorldObjectsLevelLoop);
            int badLuck = RunManager.instance != null ? RunManager.instance.cosmeticWorldObjectBadLuckCount : 0;
            for (int loop = 0; loop <= clamped; loop++)
            {
                float x = loop < loops ? 1f : (LevelsCompleted % loopsPerLevel) / (float)loopsPerLevel;
                float chance = cosmeticWorldObjectsSpawnCurve.Evaluate(x) + 0.1f * badLuck;
                if (Random.value < chance)
                {
                    amount++;
                }
            }

            if (RunManager.instance != null)
            {
                RunManager.instance.cosmeticWorldObjectBadLuckCount = amount == 0 ? badLuck + 1 : 0;
            }
        }

        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && view != null)
        {
            view.RPC("CosmeticWorldObjectTargetSetRPC", RpcTarget.All, amount);
        }
        else
        {
            CosmeticWorldObjectTargetSetRPC(amount);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CosmeticWorldObjectTargetSetRPC(int _amount)
    {
        cosmeticWorldObjectTargetAmount = _amount;
    }

    /// <summary>Client: valuables arrive as network instantiations; only the volumes are collected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupClient()
    {
        VolumesCollect();
        setupComplete = true;
    }
}

/// <summary>A valuable: its dollar value is rolled once from its Value preset.</summary>
public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;

    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public bool dollarValueSet;

    private void Start()
    {
        DollarValueSetLogic();
    }

    /// <summary>Host or single player: rolls the value (rounded to 100) once; later calls do nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        if (dollarValueSet || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        if (valuePreset != null)
        {
            dollarValueOriginal = Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax) / 100f) * 100f;
        }

        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

/// <summary>A spawn slot for a valuable of one size.</summary>
public class ValuableVolume : MonoBehaviour
{
    public enum Type
    {
        Tiny,
        Small,
        Medium,
        Big,
        Wide,
        Tall,
        VeryTall,
    }

    public Type VolumeType = Type.Medium;
}

/// <summary>A grabbable level object that is not worth money; it may have health.</summary>
public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth;
    public int healthMax = 100;
}

/// <summary>Marks the valuables dropped as surplus.</summary>
public class SurplusValuable : MonoBehaviour
{
}

/// <summary>A dollar value range.</summary>
public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

/// <summary>
/// A prefab reference by resource path (optionally inside an asset bundle). The prefab is taken
/// from the run pools when present, else loaded from the bundle or Resources.
/// </summary>
[Serializable]
public class PrefabRef
{
    public string prefabName = "";
    public string resourcePath = "";
    public AssetBundle bundle;

    private GameObject _prefab;

    public string PrefabName => prefabName;
    public string ResourcePath => resourcePath;
    public AssetBundle Bundle => bundle;

    public GameObject Prefab
    {
        get
        {
            if (_prefab != null)
            {
                return _prefab;
            }

            var run = RunManager.instance;
            if (run != null && !string.IsNullOrEmpty(resourcePath))
            {
                var pool = SemiFunc.IsMultiplayer() ? run.multiplayerPool.ResourceCache : run.singleplayerPool;
                if (pool != null && pool.TryGetValue(resourcePath, out var pooled) && pooled != null)
                {
                    return pooled;
                }
            }

            if (string.IsNullOrEmpty(resourcePath))
            {
                return null;
            }

            _prefab = bundle != null ? bundle.LoadAsset<GameObject>(resourcePath) : Resources.Load<GameObject>(resourcePath);
            return _prefab;
        }
    }

    public void SetPrefab(GameObject prefab, string path)
    {
        _prefab = prefab;
        prefabName = prefab != null ? prefab.name : "";
        resourcePath = path;
    }

    public bool IsValid()
    {
        return !string.IsNullOrEmpty(resourcePath) || _prefab != null;
    }
}

// Behaviour components of individual valuables; the mod only checks which one an object carries.
public class PhoneValuable : MonoBehaviour { }
public class ValuableCamera : MonoBehaviour { }
public class ValuableBoombox : MonoBehaviour { }
public class ValuableTeethBot : MonoBehaviour { }
public class ValuableCubeOfKnowledge : MonoBehaviour { }
public class ValuableCauldronBox : MonoBehaviour { }
public class ValuableEyeOfOrpigox : MonoBehaviour { }
public class ValuableWizardCrystal : MonoBehaviour { }
public class ValuableWizardStaff : MonoBehaviour { }
public class ValuableWizardTimeGlass : MonoBehaviour { }
public class WizardBroomValuable : MonoBehaviour { }
public class ValuableStarWand : MonoBehaviour { }
public class ValuableForeverCandle : MonoBehaviour { }
public class ScreamDollValuable : MonoBehaviour { }
public class CrystalBallValuable : MonoBehaviour { }
public class ValuableMusicInstrument : MonoBehaviour { }
public class MapValuable : MonoBehaviour { }
public class ValuableEgg : MonoBehaviour { }

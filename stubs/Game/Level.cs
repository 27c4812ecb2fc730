// Stand-in for the host game's level generation classes (global namespace): LevelGenerator,
// RoomVolume, RoomVolumeCheck and TruckSafetySpawnPoint. Generation is a coroutine made of the
// named steps the mod patches (PrefabsPrepare / PrefabsLoad / PrefabsLoadRPC, TileGeneration),
// followed by the valuable setup and the level-done event.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public Level Level;

    /// <summary>Number of room modules of the current layout.</summary>
    public int ModuleAmount;

    /// <summary>Scales the module count; 1 is the normal size.</summary>
    public float DebugLevelSize = 1f;

    /// <summary>Grid size (cells) the modules are laid out on.</summary>
    public int LevelWidth = 5;
    public int LevelHeight = 5;

    /// <summary>Number of dead-end extraction points.</summary>
    public int ExtractionAmount;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        StartCoroutine(Generate());
    }

    internal IEnumerator Generate()
    {
        Generated = false;
        if (Level == null && RunManager.instance != null)
        {
            Level = RunManager.instance.levelCurrent;
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            PrefabsPrepare();
        }
        else
        {
            PrefabsLoad();
        }

        yield return StartCoroutine(TileGeneration());

        if (EnemyDirector.instance != null && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
        {
            EnemyDirector.instance.AmountSetup();
        }

        var valuables = ValuableDirector.instance;
        if (valuables != null && !SemiFunc.RunIsShop())
        {
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                yield return StartCoroutine(valuables.SetupHost());
            }
            else
            {
                valuables.SetupClient();
            }
        }

        if (SemiFunc.RunIsShop() && ShopManager.instance != null)
        {
            ShopManager.instance.ShopInitialize(null);
        }

        Generated = true;
        if (GameDirector.instance != null)
        {
            GameDirector.instance.currentState = GameDirector.gameState.Main;
        }

        SemiFunc.OnLevelGenDone();
    }

    /// <summary>Host: loads the level's prefabs and tells the clients to do the same.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrefabsPrepare()
    {
        PrefabsLoad();
        var view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view != null)
        {
            view.RPC("PrefabsLoadRPC", RpcTarget.Others);
        }
    }

    /// <summary>Puts every valuable prefab of the level's presets into both run pools.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrefabsLoad()
    {
        var run = RunManager.instance;
        if (run == null || Level == null)
        {
            return;
        }

        foreach (var preset in Level.ValuablePresets)
        {
            if (preset == null)
            {
                continue;
            }

            foreach (var list in new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall })
            {
                if (list == null)
                {
                    continue;
                }

                foreach (var prefabRef in list)
                {
                    if (prefabRef == null || !prefabRef.IsValid())
                    {
                        continue;
                    }

                    var prefab = prefabRef.Prefab;
                    if (prefab != null)
                    {
                        run.singleplayerPool[prefabRef.ResourcePath] = prefab;
                        run.multiplayerPool.ResourceCache[prefabRef.ResourcePath] = prefab;
                    }
                }
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrefabsLoadRPC()
    {
        PrefabsLoad();
    }

    /// <summary>
    /// Lays out the modules. The first step sizes the layout: 5 + levels completed modules (at
    /// most 10, plus up to 5 more from level 10), times DebugLevelSize, and the dead-end
    /// extraction count from the module count.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TileGeneration()
    {
        int levelsCompleted = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
        int baseCount = Mathf.Min(5 + Mathf.Max(0, levelsCompleted), 10);
        if (levelsCompleted >= 10)
        {
            baseCount += Mathf.Min(levelsCompleted - 9, 5);
        }

        ModuleAmount = Mathf.CeilToInt(baseCount * Mathf.Max(0.1f, DebugLevelSize));
        ExtractionAmount = ModuleAmount >= 15 ? 4 : ModuleAmount >= 10 ? 3 : ModuleAmount >= 8 ? 2 : ModuleAmount >= 6 ? 1 : 0;
        yield return null;
    }
}

/// <summary>A room's trigger volume; flags say whether it is the truck or an extraction room.</summary>
public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

/// <summary>Tracks which room volumes an object is inside.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public bool inExtractionPoint;

    private void Update()
    {
        CheckSet();
    }

    /// <summary>Recomputes the rooms whose colliders contain this object's position.</summary>
    public void CheckSet()
    {
        CurrentRooms.Clear();
        inExtractionPoint = false;
        var position = transform.position;
        foreach (var room in FindObjectsOfType<RoomVolume>())
        {
            if (room == null)
            {
                continue;
            }

            foreach (var col in room.GetComponentsInChildren<Collider>())
            {
                if (col != null && col.enabled && col.bounds.Contains(position))
                {
                    CurrentRooms.Add(room);
                    inExtractionPoint |= room.Extraction;
                    break;
                }
            }
        }
    }
}

public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake()
    {
        instance = this;
    }
}

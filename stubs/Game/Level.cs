// Stand-in for the host game's level generation classes (global namespace): LevelGenerator,
// RoomVolume, RoomVolumeCheck and TruckSafetySpawnPoint. Generation is a coroutine made of the
// named steps the mod patches (PrefabsPrepare / PrefabsLoad / PrefabsLoadRPC, TileGeneration),
// then enemies, valuables (run levels) or the shop stock (shop), and the level-done event.
// Modules are trigger boxes on a grid; nothing is rendered.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    /// <summary>Side of one grid cell (metres) a module occupies.</summary>
    public const float ModuleSize = 16f;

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

    /// <summary>The room modules laid out by TileGeneration, start module first.</summary>
    public List<RoomVolume> Modules = new List<RoomVolume>();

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

        if (SemiFunc.RunIsLevel())
        {
            if (EnemyDirector.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                EnemyDirector.instance.AmountSetup();
                EnemySpawn();
            }

            var valuables = ValuableDirector.instance;
            if (valuables != null)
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

            if (ItemManager.instance != null && SemiFunc.IsMasterClientOrSingleplayer())
            {
                ItemManager.instance.GetPurchasedItems();
                PurchasedItemsSpawn();
            }
        }

        if (SemiFunc.RunIsShop() && ShopManager.instance != null)
        {
            ShopManager.instance.ShopInitialize(null);
        }

        // Every level starts with the player in the truck, facing ahead.
        if (PlayerAvatar.instance != null && TruckSafetySpawnPoint.instance != null)
        {
            PlayerAvatar.instance.transform.SetPositionAndRotation(TruckSafetySpawnPoint.instance.transform.position, Quaternion.identity);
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
        if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom && view != null)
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

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrefabsLoadRPC()
    {
        PrefabsLoad();
    }

    /// <summary>
    /// Lays out the modules. The first step sizes the layout: 5 + levels completed modules (at
    /// most 10, plus up to 5 more from level 10), times DebugLevelSize, at most one per grid cell
    /// of LevelWidth x LevelHeight, and the dead-end extraction count from the module count. The
    /// second step grows the modules on the grid from the start cell, puts the start extraction
    /// point in the start module and the dead-end ones in the modules farthest apart, and fills
    /// every module with valuable volumes. The shop is one fixed room (its extraction point, shelves
    /// and upgrade stand come with ShopInitialize); menus have none.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator TileGeneration()
    {
        Modules.Clear();
        bool runLevel = SemiFunc.RunIsLevel();
        if (runLevel)
        {
            int levelsCompleted = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            int baseCount = Mathf.Min(5 + Mathf.Max(0, levelsCompleted), 10);
            if (levelsCompleted >= 10)
            {
                baseCount += Mathf.Min(levelsCompleted - 9, 5);
            }

            ModuleAmount = Mathf.CeilToInt(baseCount * Mathf.Max(0.1f, DebugLevelSize));
            ModuleAmount = Mathf.Clamp(ModuleAmount, 1, Mathf.Max(1, LevelWidth * LevelHeight));
            ExtractionAmount = ModuleAmount >= 15 ? 4 : ModuleAmount >= 10 ? 3 : ModuleAmount >= 8 ? 2 : ModuleAmount >= 6 ? 1 : 0;
        }
        else
        {
            ModuleAmount = SemiFunc.RunIsShop() ? 1 : 0;
            ExtractionAmount = 0;
        }

        yield return null;

        if (runLevel)
        {
            BuildRunLayout();
        }
        else if (SemiFunc.RunIsShop())
        {
            BuildShopLayout();
        }

        yield return null;
    }

    private static Vector3 CellPosition(Vector2Int cell)
    {
        return new Vector3(cell.x * ModuleSize, 0f, cell.y * ModuleSize);
    }

    private void BuildRunLayout()
    {
        int width = Mathf.Max(1, LevelWidth);
        int height = Mathf.Max(1, LevelHeight);
        var start = new Vector2Int(width / 2, 0);
        var cells = new List<Vector2Int> { start };
        var taken = new HashSet<Vector2Int> { start };
        var steps = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
        int count = Mathf.Min(Mathf.Max(ModuleAmount, ExtractionAmount + 1), width * height);
        while (cells.Count < count)
        {
            var frontier = new List<Vector2Int>();
            foreach (var cell in cells)
            {
                foreach (var step in steps)
                {
                    var next = cell + step;
                    if (next.x >= 0 && next.x < width && next.y >= 0 && next.y < height && !taken.Contains(next) && !frontier.Contains(next))
                    {
                        frontier.Add(next);
                    }
                }
            }

            if (frontier.Count == 0)
            {
                break;
            }

            var pick = frontier[Random.Range(0, frontier.Count)];
            cells.Add(pick);
            taken.Add(pick);
        }

        ModuleAmount = cells.Count;

        TruckBuild(CellPosition(start) + new Vector3(0f, 0f, -ModuleSize * 0.75f));

        for (int i = 0; i < cells.Count; i++)
        {
            Modules.Add(BuildModule("Module " + i, CellPosition(cells[i]), i));
        }

        // Dead-end extraction points: each the module farthest (grid steps) from the start and
        // from the points already placed; dead ends (one neighbour) win ties.
        var chosen = new List<Vector2Int> { start };
        ExtractionPointBuild(CellPosition(start), 0);
        for (int e = 0; e < ExtractionAmount && chosen.Count < cells.Count; e++)
        {
            int best = -1;
            int bestScore = int.MinValue;
            for (int i = 1; i < cells.Count; i++)
            {
                if (chosen.Contains(cells[i]))
                {
                    continue;
                }

                int distance = int.MaxValue;
                foreach (var c in chosen)
                {
                    distance = Mathf.Min(distance, Mathf.Abs(c.x - cells[i].x) + Mathf.Abs(c.y - cells[i].y));
                }

                int neighbours = 0;
                foreach (var step in steps)
                {
                    if (taken.Contains(cells[i] + step))
                    {
                        neighbours++;
                    }
                }

                int score = distance * 2 + (neighbours == 1 ? 1 : 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            if (best < 0)
            {
                break;
            }

            chosen.Add(cells[best]);
            ExtractionPointBuild(CellPosition(cells[best]), e + 1);
        }
    }

    private void BuildShopLayout()
    {
        TruckBuild(new Vector3(0f, 0f, -14f));

        var module = new GameObject("Module Shop");
        var room = module.AddComponent<RoomVolume>();
        var box = module.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 3f, 0f);
        box.size = new Vector3(20f, 6f, 20f);
        Modules.Add(room);

        // The shop room's solid floor (top face at y 0), which fixtures stand on.
        var floor = new GameObject("Shop Floor");
        var floorBox = floor.AddComponent<BoxCollider>();
        floorBox.center = new Vector3(0f, -0.1f, 0f);
        floorBox.size = new Vector3(20f, 0.2f, 20f);

        var keeper = new GameObject("Shop Keeper");
        keeper.transform.position = new Vector3(3f, 0f, -5f);
        keeper.AddComponent<ShopKeeper>();
        var map = new GameObject("Map Shop Screen");
        map.transform.position = new Vector3(5f, 1.5f, 7f);
        map.AddComponent<MapShopScreen>();
        var cosmetics = new GameObject("Cosmetic Shop Machine");
        cosmetics.transform.position = new Vector3(-6f, 0f, 7f);
        cosmetics.AddComponent<CosmeticShopMachine>();
    }

    /// <summary>The truck: a room volume flagged Truck with the safety spawn point inside.</summary>
    private static void TruckBuild(Vector3 position)
    {
        var truck = new GameObject("Truck");
        truck.transform.position = position;
        truck.AddComponent<RoomVolume>().Truck = true;
        var box = truck.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(4f, 3f, 6f);
        var safety = new GameObject("Truck Safety Spawn Point");
        safety.transform.SetParent(truck.transform, false);
        safety.AddComponent<TruckSafetySpawnPoint>();
    }

    // Volumes per module, by ValuableVolume.Type: a ring around the module centre (the centre is
    // kept free for an extraction point).
    private static readonly int[] VolumesPerModule = { 3, 3, 2, 1, 1, 1, 1 };

    private static RoomVolume BuildModule(string name, Vector3 position, int index)
    {
        var module = new GameObject(name);
        module.transform.position = position;
        var room = module.AddComponent<RoomVolume>();
        var box = module.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 3f, 0f);
        box.size = new Vector3(ModuleSize, 6f, ModuleSize);

        int total = 0;
        for (int type = 0; type < VolumesPerModule.Length; type++)
        {
            total += VolumesPerModule[type];
        }

        int slot = 0;
        for (int type = 0; type < VolumesPerModule.Length; type++)
        {
            int amount = type == (int)ValuableVolume.Type.VeryTall && index % 2 == 0 ? 0 : VolumesPerModule[type];
            for (int i = 0; i < amount; i++, slot++)
            {
                float angle = slot * Mathf.PI * 2f / total;
                float radius = 4.5f + (slot % 2) * 1.5f;
                var go = new GameObject("Valuable Volume " + (ValuableVolume.Type)type);
                go.transform.SetParent(module.transform, false);
                go.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.5f, Mathf.Sin(angle) * radius);
                go.AddComponent<ValuableVolume>().VolumeType = (ValuableVolume.Type)type;
            }
        }

        return room;
    }

    /// <summary>An extraction point with its own extraction room volume (4 x 3 x 4 m).</summary>
    private static ExtractionPoint ExtractionPointBuild(Vector3 position, int index)
    {
        var go = new GameObject("Extraction Point " + index);
        go.transform.position = position;
        var roomGo = new GameObject("Extraction Room Volume");
        roomGo.transform.SetParent(go.transform, false);
        var room = roomGo.AddComponent<RoomVolume>();
        room.Extraction = true;
        var box = roomGo.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(4f, 3f, 4f);
        go.AddComponent<PhotonView>();
        var point = go.AddComponent<ExtractionPoint>();
        point.roomVolume = roomGo;
        return point;
    }

    /// <summary>Host: spawns each picked enemy group's objects in the modules farthest from the start.</summary>
    private void EnemySpawn()
    {
        var director = EnemyDirector.instance;
        if (director == null || Modules.Count == 0)
        {
            return;
        }

        int n = 0;
        foreach (var setup in director.enemyListCurrent)
        {
            if (setup == null)
            {
                continue;
            }

            var module = Modules[Modules.Count - 1 - n % Modules.Count];
            foreach (var prefab in setup.spawnObjects)
            {
                if (prefab == null)
                {
                    continue;
                }

                var position = module.transform.position + new Vector3(0f, 0f, 1.5f * (n / Modules.Count));
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
                {
                    PhotonNetwork.InstantiateRoomObject("Enemies/" + prefab.name, position, Quaternion.identity);
                }
                else
                {
                    Instantiate(prefab, position, Quaternion.identity);
                }
            }

            n++;
        }
    }

    /// <summary>Host: the items the team owns are put in the truck at the level start.</summary>
    private void PurchasedItemsSpawn()
    {
        var truck = TruckSafetySpawnPoint.instance;
        Vector3 origin = truck != null ? truck.transform.position : Vector3.zero;
        int i = 0;
        foreach (var item in ItemManager.instance.purchasedItems)
        {
            var prefab = item != null && item.prefab != null ? item.prefab.Prefab : null;
            if (prefab == null)
            {
                continue;
            }

            var position = origin + new Vector3(-1.5f + (i % 4), 0.5f, -2f + (i / 4));
            if (SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom)
            {
                PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, Quaternion.identity);
            }
            else
            {
                Instantiate(prefab, position, Quaternion.identity);
            }

            i++;
        }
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

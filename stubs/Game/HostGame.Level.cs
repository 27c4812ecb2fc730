// Stand-in for the host game's start-up and its level content: the boot scene's persistent managers,
// the level definitions and valuable / enemy / cosmetic assets the install ships, the level scene
// every level is built in, and the run steps the start program drives (new run, finish a level,
// language). Not game API: HostGame is the stand-in's own entry point; nothing is rendered.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

public static partial class HostGame
{
    private const float FrameTime = 1f / 60f;

    /// <summary>Seconds the splash screen shows before the main menu.</summary>
    private const float SplashSeconds = 1f;

    private static GameObject _managers;
    private static LevelGenerator _readyGenerator;
    private static Value[] _valuePresets;
    private static LevelValuables _genericValuables;
    private static readonly List<EnemySetup>[] _enemySetups = { new List<EnemySetup>(), new List<EnemySetup>(), new List<EnemySetup>() };
    private static readonly Dictionary<SemiFunc.Rarity, GameObject> _cosmeticPrefabs = new Dictionary<SemiFunc.Rarity, GameObject>();

    /// <summary>The current level's valuables in spawn order (filled when the level is ready).</summary>
    public static List<ValuableObject> Valuables { get; } = new List<ValuableObject>();

    /// <summary>True once the current level is generated, its valuables are set up, the round has
    /// started and the level report was printed.</summary>
    public static bool IsLevelReady =>
        _readyGenerator != null && _readyGenerator == LevelGenerator.Instance
        && RunManager.instance != null && !RunManager.instance.restarting;

    // ---------- boot ----------

    /// <summary>
    /// Starts the game as its first scene does: the persistent managers, the player's camera, the
    /// mouse, the locales (English selected), then the splash screen and the main menu. Returns at
    /// the main menu; no run is started.
    /// </summary>
    public static void Boot(string dataDir)
    {
        if (_managers != null)
        {
            return;
        }

        EngineLoop.PersistentDataPath = dataDir;
        LocalesEnsure();
        if (Mouse.current == null)
        {
            InputSystem.AddDevice<Mouse>();
        }

        AssetsBuild();
        EngineLoop.BuildScene = BuildScene;

        _managers = new GameObject("Game Managers");
        UnityEngine.Object.DontDestroyOnLoad(_managers);
        _managers.AddComponent<GameManager>();
        _managers.AddComponent<GameDirector>();
        _managers.AddComponent<StatsManager>();
        _managers.AddComponent<LocalizationManager>();
        _managers.AddComponent<MenuManager>();
        var assets = _managers.AddComponent<AssetManager>();
        AssetManagerFill(assets);
        var run = _managers.AddComponent<RunManager>();
        LevelsFill(run);

        // The game names the local player after the signed-in platform user.
        PhotonNetwork.NickName = "Player";
        var net = new GameObject("Network Managers");
        UnityEngine.Object.DontDestroyOnLoad(net);
        net.AddComponent<PhotonView>().ViewID = 1;
        net.AddComponent<PunManager>();
        net.AddComponent<NetworkManager>();

        var player = new GameObject("Player");
        UnityEngine.Object.DontDestroyOnLoad(player);
        player.AddComponent<PlayerAvatar>();
        var cameraGo = new GameObject("Main Camera");
        cameraGo.tag = "MainCamera";
        cameraGo.transform.SetParent(player.transform, false);
        cameraGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        cameraGo.AddComponent<Camera>();

        _managers.AddComponent<Driver>();
        GameManager.instance.SetGameMode(0);

        run.levelCurrent = run.levelSplashScreen;
        SceneManager.LoadScene(RunManager.LevelSceneName);
        for (int i = 0; i < 60 * 30 && !EngineLoop.QuitRequested; i++)
        {
            EngineLoop.Step(FrameTime);
            if (SemiFunc.IsMainMenu() && IsLevelReady)
            {
                break;
            }
        }
    }

    private static void LocalesEnsure()
    {
        var locales = LocalizationSettings.AvailableLocales;
        Locale english = null;
        foreach (var code in new[] { "en", "ru" })
        {
            var locale = locales.Locales.Find(l => l != null && l.Identifier.Code == code);
            if (locale == null)
            {
                locale = Locale.CreateLocale(code);
                locales.AddLocale(locale);
            }

            if (code == "en")
            {
                english = locale;
            }
        }

        if (LocalizationSettings.SelectedLocale == null)
        {
            LocalizationSettings.SelectedLocale = english;
        }
    }

    // ---------- run steps ----------

    /// <summary>A new single-player run from its first level.</summary>
    public static void NewRun()
    {
        var run = RunManager.instance;
        if (run == null)
        {
            Console.WriteLine("[game] run: the game is not booted");
            return;
        }

        GameManager.instance.SetGameMode(0);
        run.ResetProgress();
        if (StatsManager.instance != null)
        {
            StatsManager.instance.ResetAllStats();
        }

        run.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
    }

    /// <summary>
    /// Finishes the current level and goes to the shop or to the next level. Leaving a run level
    /// counts it as completed (levelsCompleted + 1); leaving the shop or a menu does not.
    /// </summary>
    public static void FinishLevelTo(bool shop)
    {
        var run = RunManager.instance;
        if (run == null)
        {
            Console.WriteLine("[game] finish: the game is not booted");
            return;
        }

        bool completed = SemiFunc.RunIsLevel();
        if (shop)
        {
            run.ChangeLevel(completed, false, completed ? RunManager.ChangeLevelType.Normal : RunManager.ChangeLevelType.Shop);
        }
        else
        {
            run.ChangeLevel(completed, false, RunManager.ChangeLevelType.RunLevel);
        }
    }

    /// <summary>Selects the game language: "en" or "ru".</summary>
    public static void SetLanguage(string code)
    {
        var locale = LocalizationSettings.AvailableLocales.Locales.Find(l => l != null && l.Identifier.Code == code);
        if (locale == null)
        {
            Console.WriteLine($"[game] language: no locale \"{code}\"");
            return;
        }

        LocalizationSettings.SelectedLocale = locale;
        Console.WriteLine($"[game] language {code}");
    }

    // ---------- the level scene ----------

    /// <summary>Builds the level scene for RunManager.levelCurrent: its directors, then the generator.</summary>
    private static void BuildScene(Scene scene)
    {
        if (scene.name != RunManager.LevelSceneName || RunManager.instance == null)
        {
            return;
        }

        Valuables.Clear();
        var level = RunManager.instance.levelCurrent;

        var valuablesGo = new GameObject("Valuable Director");
        valuablesGo.AddComponent<PhotonView>().ViewID = 3;
        ValuableDirectorSetup(valuablesGo.AddComponent<ValuableDirector>());

        var enemies = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        enemies.enemiesDifficulty1.AddRange(_enemySetups[0]);
        enemies.enemiesDifficulty2.AddRange(_enemySetups[1]);
        enemies.enemiesDifficulty3.AddRange(_enemySetups[2]);
        enemies.amountCurve1 = Line(1f, 3f);
        enemies.amountCurve2 = Line(1f, 2f);
        enemies.amountCurve3 = Line(0f, 2f);

        if (level == RunManager.instance.levelMainMenu)
        {
            new GameObject("Main Menu").AddComponent<MainMenuOpen>();
        }

        var generatorGo = new GameObject("Level Generator");
        generatorGo.AddComponent<PhotonView>().ViewID = 2;
        generatorGo.AddComponent<LevelGenerator>().Level = level;
    }

    private static void ValuableDirectorSetup(ValuableDirector director)
    {
        director.totalMaxValueCurve1 = Line(55f, 150f);
        director.totalMaxValueCurve2 = Line(150f, 300f);
        director.tinyMaxAmountCurve1 = Line(6f, 12f);
        director.tinyMaxAmountCurve2 = Line(12f, 16f);
        director.smallMaxAmountCurve1 = Line(6f, 12f);
        director.smallMaxAmountCurve2 = Line(12f, 16f);
        director.mediumMaxAmountCurve1 = Line(4f, 8f);
        director.mediumMaxAmountCurve2 = Line(8f, 12f);
        director.bigMaxAmountCurve1 = Line(2f, 5f);
        director.bigMaxAmountCurve2 = Line(5f, 7f);
        director.wideMaxAmountCurve1 = Line(1f, 3f);
        director.wideMaxAmountCurve2 = Line(3f, 4f);
        director.tallMaxAmountCurve1 = Line(1f, 3f);
        director.tallMaxAmountCurve2 = Line(3f, 4f);
        director.veryTallMaxAmountCurve1 = Line(0f, 2f);
        director.veryTallMaxAmountCurve2 = Line(2f, 3f);
        director.totalMaxAmount = 50;
        director.cosmeticWorldObjectsSpawnCurve = Line(0.15f, 0.6f);
        director.cosmeticWorldObjectSetups.Add(CosmeticSetup(SemiFunc.Rarity.Common, Line(0.8f, 0.5f), ValuableVolume.Type.Small));
        director.cosmeticWorldObjectSetups.Add(CosmeticSetup(SemiFunc.Rarity.Uncommon, Line(0.5f, 0.6f), ValuableVolume.Type.Medium));
        director.cosmeticWorldObjectSetups.Add(CosmeticSetup(SemiFunc.Rarity.Rare, Line(0.2f, 0.35f), ValuableVolume.Type.Big));
        director.cosmeticWorldObjectSetups.Add(CosmeticSetup(SemiFunc.Rarity.Epic, Line(0.05f, 0.15f), ValuableVolume.Type.Big));
        director.cosmeticWorldObjectSetups.Add(CosmeticSetup(SemiFunc.Rarity.Legendary, Line(0.01f, 0.05f), ValuableVolume.Type.Tall));
        director.valuableBoxPrefab = Resources.Load<GameObject>("Items/Item Valuable Box");
    }

    private static ValuableDirector.CosmeticWorldObjectSetup CosmeticSetup(SemiFunc.Rarity rarity, AnimationCurve chance, ValuableVolume.Type volume)
    {
        return new ValuableDirector.CosmeticWorldObjectSetup
        {
            rarity = rarity,
            chanceCurve = chance,
            volume = volume,
            prefab = _cosmeticPrefabs[rarity],
        };
    }

    /// <summary>A straight curve from (0, from) to (1, to).</summary>
    private static AnimationCurve Line(float from, float to)
    {
        float slope = to - from;
        return new AnimationCurve(new Keyframe(0f, from, slope, slope), new Keyframe(1f, to, slope, slope));
    }

    // ---------- assets ----------

    private static void AssetsBuild()
    {
        string[] sizes = { "Tiny", "Small", "Medium", "Big", "Wide", "Tall", "Very Tall" };
        float[,] ranges = { { 400f, 1200f }, { 900f, 2200f }, { 1800f, 4200f }, { 3500f, 6500f }, { 4000f, 7500f }, { 4000f, 7500f }, { 6000f, 11000f } };
        _valuePresets = new Value[sizes.Length];
        for (int i = 0; i < sizes.Length; i++)
        {
            var value = ScriptableObject.CreateInstance<Value>();
            value.name = "Value - " + sizes[i];
            value.valueMin = ranges[i, 0];
            value.valueMax = ranges[i, 1];
            _valuePresets[i] = value;
        }

        _genericValuables = Preset("Valuables - Generic",
            ("Valuable Diamond", ValuableVolume.Type.Tiny, null),
            ("Valuable Ring", ValuableVolume.Type.Tiny, null),
            ("Valuable Goblet", ValuableVolume.Type.Small, null),
            ("Valuable Crystal Orb", ValuableVolume.Type.Small, typeof(CrystalBallValuable)),
            ("Valuable Music Box", ValuableVolume.Type.Medium, null),
            ("Valuable Laptop", ValuableVolume.Type.Medium, null),
            ("Valuable Toaster", ValuableVolume.Type.Medium, null),
            ("Valuable Gramophone", ValuableVolume.Type.Big, null),
            ("Valuable Painting", ValuableVolume.Type.Wide, null),
            ("Valuable Statue", ValuableVolume.Type.Tall, null),
            ("Valuable Piano", ValuableVolume.Type.VeryTall, typeof(ValuableMusicInstrument)));

        foreach (var rarity in (SemiFunc.Rarity[])Enum.GetValues(typeof(SemiFunc.Rarity)))
        {
            var crate = EngineLoop.CreatePrefab("Cosmetic World Object - " + rarity);
            crate.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
            crate.AddComponent<Rigidbody>();
            crate.AddComponent<PhotonView>();
            crate.AddComponent<PhysGrabObject>();
            crate.AddComponent<RoomVolumeCheck>();
            crate.AddComponent<CosmeticWorldObject>().rarity = rarity;
            EngineLoop.RegisterResource("Cosmetics/" + crate.name, crate);
            _cosmeticPrefabs[rarity] = crate;
        }

        (string Name, float Speed, int Health)[][] enemies =
        {
            new[] { ("Crawler", 3f, 60), ("Floater", 2.5f, 50) },
            new[] { ("Hunter", 4f, 120), ("Brute", 3f, 180) },
            new[] { ("Stalker", 5f, 220), ("Titan", 3.5f, 400) },
        };
        for (int difficulty = 0; difficulty < enemies.Length; difficulty++)
        {
            foreach (var (name, speed, health) in enemies[difficulty])
            {
                var prefab = EngineLoop.CreatePrefab("Enemy - " + name);
                prefab.AddComponent<PhotonView>();
                prefab.AddComponent<UnityEngine.AI.NavMeshAgent>().speed = speed;
                prefab.AddComponent<EnemyNavMeshAgent>();
                prefab.AddComponent<EnemyHealth>().health = health;
                EngineLoop.RegisterResource("Enemies/" + prefab.name, prefab);
                var setup = ScriptableObject.CreateInstance<EnemySetup>();
                setup.name = "Enemy Setup - " + name;
                setup.spawnObjects.Add(prefab);
                _enemySetups[difficulty].Add(setup);
            }
        }
    }

    private static LevelValuables Preset(string name, params (string Name, ValuableVolume.Type Size, Type Extra)[] valuables)
    {
        var preset = ScriptableObject.CreateInstance<LevelValuables>();
        preset.name = name;
        var lists = new[] { preset.tiny, preset.small, preset.medium, preset.big, preset.wide, preset.tall, preset.veryTall };
        foreach (var (valuableName, size, extra) in valuables)
        {
            var prefab = ValuablePrefab(valuableName, size, extra);
            var prefabRef = new PrefabRef();
            prefabRef.SetPrefab(prefab, "Valuables/" + valuableName);
            lists[(int)size].Add(prefabRef);
        }

        return preset;
    }

    /// <summary>A valuable prefab: body, grab object, impact detector, room check and its Value preset by size.</summary>
    private static GameObject ValuablePrefab(string name, ValuableVolume.Type size, Type extra)
    {
        float[] edges = { 0.2f, 0.35f, 0.5f, 0.8f, 1.2f, 1f, 1.4f };
        var prefab = EngineLoop.CreatePrefab(name);
        float edge = edges[(int)size];
        prefab.AddComponent<BoxCollider>().size = size == ValuableVolume.Type.Wide ? new Vector3(edge, 0.6f, 0.4f)
            : size >= ValuableVolume.Type.Tall ? new Vector3(0.6f, edge * 1.5f, 0.6f) : new Vector3(edge, edge, edge);
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<ValuableObject>().valuePreset = _valuePresets[(int)size];
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<PhysGrabObjectImpactDetector>();
        prefab.AddComponent<RoomVolumeCheck>();
        if (extra != null)
        {
            prefab.AddComponent(extra);
        }

        EngineLoop.RegisterResource("Valuables/" + name, prefab);
        return prefab;
    }

    private static void AssetManagerFill(AssetManager assets)
    {
        assets.enemyValuableSmall = ValuablePrefab("Enemy Valuable - Small", ValuableVolume.Type.Small, null);
        assets.enemyValuableMedium = ValuablePrefab("Enemy Valuable - Medium", ValuableVolume.Type.Medium, null);
        assets.enemyValuableBig = ValuablePrefab("Enemy Valuable - Big", ValuableVolume.Type.Big, null);
        assets.surplusValuableSmall = ValuablePrefab("Surplus Valuable - Small", ValuableVolume.Type.Small, typeof(SurplusValuable));
        assets.surplusValuableMedium = ValuablePrefab("Surplus Valuable - Medium", ValuableVolume.Type.Medium, typeof(SurplusValuable));
        assets.surplusValuableBig = ValuablePrefab("Surplus Valuable - Big", ValuableVolume.Type.Big, typeof(SurplusValuable));
    }

    private static void LevelsFill(RunManager run)
    {
        run.levelSplashScreen = NewLevel("Level - Splash Screen");
        run.levelMainMenu = NewLevel("Level - Main Menu");
        run.levelLobbyMenu = NewLevel("Level - Lobby Menu");
        run.levelLobby = NewLevel("Level - Lobby");
        run.levelShop = NewLevel("Level - Shop");
        run.levelArena = NewLevel("Level - Arena");
        run.levelTutorial = NewLevel("Level - Tutorial", _genericValuables);
        run.levelRecording = NewLevel("Level - Recording");
        run.levels.Add(NewLevel("Level - Manor", _genericValuables, Preset("Valuables - Manor",
            ("Valuable Manor Pocket Watch", ValuableVolume.Type.Tiny, null),
            ("Valuable Manor Grandfather Clock", ValuableVolume.Type.Tall, null))));
        run.levels.Add(NewLevel("Level - Arctic", _genericValuables, Preset("Valuables - Arctic",
            ("Valuable Arctic Phone", ValuableVolume.Type.Small, typeof(PhoneValuable)),
            ("Valuable Arctic Laptop", ValuableVolume.Type.Medium, null))));
        run.levels.Add(NewLevel("Level - Wizard", _genericValuables, Preset("Valuables - Wizard",
            ("Valuable Wizard Cube of Knowledge", ValuableVolume.Type.Small, typeof(ValuableCubeOfKnowledge)),
            ("Valuable Wizard Broom", ValuableVolume.Type.Tall, typeof(WizardBroomValuable)))));
    }

    private static Level NewLevel(string name, params LevelValuables[] presets)
    {
        var level = ScriptableObject.CreateInstance<Level>();
        level.name = name;
        level.ValuablePresets.AddRange(presets);
        return level;
    }

    // ---------- frame driver ----------

    private static void LevelReport()
    {
        var run = RunManager.instance;
        var generator = LevelGenerator.Instance;
        Valuables.Clear();
        Valuables.AddRange(UnityEngine.Object.FindObjectsOfType<ValuableObject>());
        if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
        {
            return;
        }

        for (int i = 0; i < Valuables.Count; i++)
        {
            Console.WriteLine($"[Level] valuable {i}: {Valuables[i].name.Replace("(Clone)", "").Trim()} ${Mathf.RoundToInt(Valuables[i].dollarValueCurrent)}");
        }

        bool runLevel = SemiFunc.RunIsLevel();
        int extractions = UnityEngine.Object.FindObjectsOfType<ExtractionPoint>().Length;
        int enemies = runLevel && EnemyDirector.instance != null ? EnemyDirector.instance.enemyListCurrent.Count : 0;
        int haulGoal = runLevel && RoundDirector.instance != null ? RoundDirector.instance.haulGoal : 0;
        Console.WriteLine($"[Level] {run.levelCurrent.name}: modules={generator.ModuleAmount} extractions={extractions} "
                          + $"valuables={Valuables.Count} enemies={enemies} haulGoal={haulGoal}");
    }

    /// <summary>Skips the splash screen after a moment, and reports a level one frame after it is
    /// set up (the round starts in that frame's Update).</summary>
    private sealed class Driver : MonoBehaviour
    {
        private LevelGenerator _setUp;

        private void LateUpdate()
        {
            var run = RunManager.instance;
            var generator = LevelGenerator.Instance;
            if (run == null || run.restarting || generator == null || !generator.Generated || generator.Level != run.levelCurrent
                || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main
                || generator == _readyGenerator)
            {
                return;
            }

            if (SemiFunc.IsSplashScreen())
            {
                if (Time.timeSinceLevelLoad >= SplashSeconds)
                {
                    SemiFunc.SplashScreenSkip(false);
                }

                return;
            }

            if (SemiFunc.RunIsLevel() && (ValuableDirector.instance == null || !ValuableDirector.instance.setupComplete))
            {
                return;
            }

            if (_setUp != generator)
            {
                _setUp = generator;
                return;
            }

            _readyGenerator = generator;
            LevelReport();
        }
    }
}

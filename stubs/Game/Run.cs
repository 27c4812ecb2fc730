// Stand-in for the host game's run and session classes (global namespace): RunManager, Level,
// LevelValuables, GameManager, GameDirector, MainMenuOpen, MenuManager, MenuPage, AssetManager
// and PlayerAvatar.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public enum ChangeLevelType
    {
        Normal,
        RunLevel,
        Shop,
        MainMenu,
    }

    public int levelsCompleted;
    public Level levelCurrent;

    /// <summary>The run levels a new level is picked from.</summary>
    public List<Level> levels = new List<Level>();

    public Level levelMainMenu;
    public Level levelSplashScreen;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public Level levelTutorial;
    public Level levelRecording;

    /// <summary>Prefabs by resource path for single player spawns.</summary>
    public Dictionary<string, GameObject> singleplayerPool = new Dictionary<string, GameObject>();

    /// <summary>Prefab pool used by networked spawns.</summary>
    public MultiplayerPool multiplayerPool = new MultiplayerPool();

    public bool restarting;
    public int cosmeticWorldObjectBadLuckCount;

    private void Awake()
    {
        instance = this;
        PhotonNetwork.PrefabPool = multiplayerPool;
    }

    public void ResetProgress()
    {
        levelsCompleted = 0;
        cosmeticWorldObjectBadLuckCount = 0;
    }

    private Level RandomRunLevel()
    {
        return levels.Count == 0 ? null : levels[Random.Range(0, levels.Count)];
    }

    /// <summary>
    /// Picks the next level and restarts the scene on it. A completed run level counts towards
    /// levelsCompleted; a failed level goes to the arena.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        bool wasRunLevel = SemiFunc.RunIsLevel() && !SemiFunc.RunIsArena();
        Level next;
        if (_levelFailed && levelArena != null)
        {
            next = levelArena;
        }
        else
        {
            switch (_changeLevelType)
            {
                case ChangeLevelType.MainMenu:
                    next = levelMainMenu;
                    break;
                case ChangeLevelType.Shop:
                    next = levelShop;
                    break;
                case ChangeLevelType.RunLevel:
                    next = RandomRunLevel();
                    break;
                default:
                    next = wasRunLevel && _completedLevel ? levelShop : RandomRunLevel();
                    break;
            }
        }

        if (_completedLevel && !_levelFailed && wasRunLevel)
        {
            levelsCompleted++;
        }

        levelCurrent = next;
        // Arriving in the shop saves the open save slot; a run with no slot open stays unsaved.
        var stats = StatsManager.instance;
        if (next == levelShop && stats != null && stats.saveFileReady && !string.IsNullOrEmpty(stats.saveFileCurrent))
        {
            stats.SaveGame(stats.saveFileCurrent);
        }

        RestartScene();
    }

    /// <summary>
    /// Reloads the level scene: the scene objects go (DontDestroyOnLoad ones stay) and the new
    /// scene is built for levelCurrent, whose LevelGenerator then generates it.
    /// </summary>
    private void RestartScene()
    {
        restarting = true;
        SemiFunc.OnSceneSwitch();
        if (GameDirector.instance != null)
        {
            GameDirector.instance.currentState = GameDirector.gameState.Load;
        }

        SceneManager.LoadScene(LevelSceneName);
        StartCoroutine(RestartRoutine());
    }

    /// <summary>The one scene every level is built in.</summary>
    public const string LevelSceneName = "Main";

    private IEnumerator RestartRoutine()
    {
        // The load completes at the start of the next frame, before coroutines resume.
        yield return null;
        restarting = false;
    }
}

/// <summary>A level definition.</summary>
public class Level : ScriptableObject
{
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}

/// <summary>The valuable prefabs a level may spawn, by volume size.</summary>
public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    public enum LobbyTypes
    {
        Private,
        Public,
    }

    /// <summary>0 = single player, 1 = multiplayer.</summary>
    public int gameMode;

    public bool connectRandom;
    public LobbyTypes lobbyType;

    private void Awake()
    {
        instance = this;
    }

    public static bool Multiplayer()
    {
        return instance != null && instance.gameMode == 1;
    }

    /// <summary>
    /// Single player runs in Photon's offline mode (master, no room); multiplayer leaves it (a client is not master
    /// until it joins a room). An online room that is already joined is kept.
    /// </summary>
    public void SetGameMode(int mode)
    {
        gameMode = mode;
        if (mode == 0 && !PhotonNetwork.InRoom)
        {
            PhotonNetwork.OfflineMode = true;
        }
        else if (mode == 1 && PhotonNetwork.OfflineMode)
        {
            PhotonNetwork.OfflineMode = false;
        }
    }

    public void SetConnectRandom(bool _connectRandom)
    {
        connectRandom = _connectRandom;
    }

    public void SetLobbyType(LobbyTypes _lobbyType)
    {
        lobbyType = _lobbyType;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public enum gameState
    {
        Load,
        Main,
    }

    public gameState currentState = gameState.Load;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>Present while the main menu is open.</summary>
public class MainMenuOpen : MonoBehaviour
{
    public static MainMenuOpen instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;

    /// <summary>The open menu page, or null when no menu is open.</summary>
    public MenuPage currentMenuPage;

    private void Awake()
    {
        instance = this;
    }
}

public class MenuPage : MonoBehaviour
{
}

/// <summary>Shared prefabs for valuables that do not come from level presets.</summary>
public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;

    public GameObject enemyValuableSmall;
    public GameObject enemyValuableMedium;
    public GameObject enemyValuableBig;
    public GameObject surplusValuableSmall;
    public GameObject surplusValuableMedium;
    public GameObject surplusValuableBig;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The local player's avatar.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public string playerName = "Player";

    private void Awake()
    {
        instance = this;
    }
}

// Stand-in for the host game's SemiFunc helper class and its InputKey enum (global namespace):
// run-state queries, host/client checks, run currency and input shortcuts, computed from the
// stand-in managers (RunManager, GameManager, StatsManager) and the Photon stand-in.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum InputKey
{
    Interact,
}

public static class SemiFunc
{
    public enum itemType
    {
        drone,
        power_crystal,
        grenade,
        melee,
        gun,
        mine,
        cart,
        cart_laser,
        item_upgrade,
        healthPack,
    }

    public enum itemSecretShopType
    {
        none,
    }

    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
    }

    // ---------- host / client ----------

    public static bool IsMultiplayer()
    {
        return GameManager.Multiplayer();
    }

    public static bool IsMasterClient()
    {
        return IsMultiplayer() && PhotonNetwork.IsMasterClient;
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    }

    // ---------- run state ----------

    private static Level CurrentLevel => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    public static bool RunIsShop()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelShop;
    }

    public static bool RunIsLobby()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelLobby;
    }

    public static bool RunIsArena()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelArena;
    }

    public static bool RunIsTutorial()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelTutorial;
    }

    public static bool RunIsRecording()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelRecording;
    }

    public static bool IsMainMenu()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelMainMenu;
    }

    public static bool IsSplashScreen()
    {
        return RunManager.instance != null && CurrentLevel != null && CurrentLevel == RunManager.instance.levelSplashScreen;
    }

    /// <summary>True on any level that is not a menu, the lobby or the shop (tutorial and arena count).</summary>
    public static bool RunIsLevel()
    {
        var run = RunManager.instance;
        var level = CurrentLevel;
        if (run == null || level == null)
        {
            return false;
        }

        return level != run.levelShop && level != run.levelLobby && level != run.levelLobbyMenu
               && level != run.levelMainMenu && level != run.levelSplashScreen;
    }

    public static bool IsLevelShop(Level _level)
    {
        return RunManager.instance != null && _level != null && _level == RunManager.instance.levelShop;
    }

    public static void SplashScreenSkip(bool _instant)
    {
        if (IsSplashScreen())
        {
            RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
        }
    }

    public static void MainMenuSetSingleplayer()
    {
        if (GameManager.instance != null)
        {
            GameManager.instance.SetGameMode(0);
        }
    }

    // ---------- level / scene events (patched by the mod) ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnLevelGenDone()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnSceneSwitch()
    {
    }

    // ---------- stats ----------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int StatGetRunCurrency()
    {
        if (StatsManager.instance == null)
        {
            return 0;
        }

        return StatsManager.instance.runStats.TryGetValue("currency", out var value) ? value : 0;
    }

    /// <summary>Writes the run currency (in thousands) and returns the stored amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int StatSetRunCurrency(int value)
    {
        if (StatsManager.instance == null)
        {
            return value;
        }

        StatsManager.instance.runStats["currency"] = value;
        if (IsMasterClient() && PhotonNetwork.InRoom && PunManager.instance != null)
        {
            PunManager.instance.photonView.RPC("SetRunStatRPC", RpcTarget.Others, "currency", value);
        }

        return StatsManager.instance.runStats["currency"];
    }

    public static void StatSyncAll()
    {
        if (IsMasterClientOrSingleplayer() && PunManager.instance != null)
        {
            PunManager.instance.SyncAllDictionaries(false);
        }
    }

    public static void ShopUpdateCost()
    {
        var shop = ShopManager.instance;
        if (shop == null)
        {
            return;
        }

        int total = 0;
        foreach (var item in shop.shoppingList)
        {
            if (item != null)
            {
                total += item.value;
            }
        }

        shop.totalCost = total;
    }

    // ---------- UI / input ----------

    /// <summary>Shows a big centred message. The engine is not rebuilt: the stand-in prints it.</summary>
    public static void UIBigMessage(string message, string emoji, float size, Color colorMain, Color colorFlash)
    {
        Debug.Log("[ui] big message: " + message);
    }

    /// <summary>The stand-in has no chat or name fields, so no text input is ever active.</summary>
    public static bool NoTextInputsActive()
    {
        return true;
    }

    public static bool InputDown(InputKey _inputKey)
    {
        return Input.GetKeyDown(KeyFor(_inputKey));
    }

    public static bool InputHold(InputKey _inputKey)
    {
        return Input.GetKey(KeyFor(_inputKey));
    }

    private static KeyCode KeyFor(InputKey key)
    {
        switch (key)
        {
            case InputKey.Interact:
            default:
                return KeyCode.E;
        }
    }
}

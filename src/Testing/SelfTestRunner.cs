/*
 * Runs an in-game integration suite for the market mod once the game reaches its main menu, then
 * writes a text report and quits. Awake picks the report path, gives the item-icon disk cache its
 * own temporary folder, patches the vanilla and mod save methods through Harmony so nothing is
 * persisted, and subscribes to Unity's log to collect errors. Start then launches the suite, which
 * drives the game through shop, baseline run level, shop with expedition upgrades bought, upgraded
 * run level and shop again. At each stage it compares what spawned through AssertCheck, which
 * keeps the pass/fail tallies and lines. OnDestroy undoes the icon-cache override, the log
 * subscription and the patches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using RepoMarketHub.Data;
using RepoMarketHub.Services;
using RepoMarketHub.Networking;
using UnityEngine;
using UnityEngine.UI;
using RepoMarketHub.UI;

namespace RepoMarketHub.Testing;

/// <summary>
/// Debug-only self-test harness, activated by REPO_MARKETHUB_SELFTEST=1 (or --repomarkethub-selftest).
/// Runs an automated integration suite once the main menu is ready, then finishes and quits.
/// </summary>
public sealed partial class SelfTestRunner : MonoBehaviour
{
    /// <summary>
    /// Owns the save-guard patches; stays null if creating it throws in InstallSaveGuards, which is
    /// why OnDestroy uses a null-conditional call.
    /// </summary>
    Harmony _testHarmony;
    /// <summary>
    /// Tallies of AssertCheck outcomes, printed as the totals line at the end of the report.
    /// </summary>
    int _passed;
    int _failed;
    // Every [PASS]/[FAIL] line in the order the checks ran, and the Unity errors seen meanwhile;
    // both end up in the report.
    readonly List<string> _lines = new List<string>();
    readonly List<string> _capturedUnityErrors = new List<string>();
    // Set in Awake: <REPO_MARKETHUB_TEST_OUT or persistent data>/latest_report.txt.
    string _reportPath;
    // Per-run icon cache folder, set in Awake and emptied by CleanupTestIconDir.
    string _testIconCacheDir;

    /// <summary>
    /// Only the exact value "1" in the variable enables it; the command-line test is a
    /// case-insensitive substring search over the whole command line, so any argument containing
    /// the flag text also counts.
    /// </summary>
    public static bool IsEnabled
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("REPO_MARKETHUB_SELFTEST");
            if (string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)) return true;
            return Environment.CommandLine.IndexOf("--repomarkethub-selftest", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    void Awake()
    {
        // Only an unset variable falls back to the persistent-data folder; a set variable is used
        // as given.
        var root = Environment.GetEnvironmentVariable("REPO_MARKETHUB_TEST_OUT")
                   ?? Path.Combine(UnityEngine.Application.persistentDataPath, "RepoMarketHub_SelfTest");
        // CreateDirectory also creates missing parents and does nothing when the folder already
        // exists.
        Directory.CreateDirectory(root);
        _reportPath = Path.Combine(root, "latest_report.txt");

        // Isolate the item-icon disk cache per run so stale files from earlier runs
        // don't leak into this one.
        _testIconCacheDir = Path.Combine(Path.GetTempPath(), "RepoMarketHub_SelfTest_Icons_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_testIconCacheDir);
        // A static setting that outlives this component, so OnDestroy must reset it to null.
        RepoMarketHub.UI.ItemIconProvider.DiskCacheDirOverrideForTest = _testIconCacheDir;

        // Awake runs before Start, so the guards are in place before the suite can trigger any
        // save.
        InstallSaveGuards();
        // Paired with the unsubscribe in OnDestroy; the handler only appends to
        // _capturedUnityErrors.
        UnityEngine.Application.logMessageReceived += OnUnityLogReceived;
        Plugin.Log.LogInfo($"[SelfTest] Harness armed! Report target: {_reportPath}");
    }

    void Start()
    {
        // The coroutine belongs to this component and stops if it is destroyed or disabled.
        StartCoroutine(RunSuiteCoroutine());
    }

    void OnDestroy()
    {
        // The override is cleared before the folder is deleted, so the provider stops pointing at
        // a folder that is about to vanish.
        RepoMarketHub.UI.ItemIconProvider.DiskCacheDirOverrideForTest = null;
        CleanupTestIconDir();
        UnityEngine.Application.logMessageReceived -= OnUnityLogReceived;
        // UnpatchSelf removes only the patches registered under this Harmony instance's id.
        _testHarmony?.UnpatchSelf();
    }

    void CleanupTestIconDir()
    {
        // Emptying the field at the end makes repeat calls return here immediately.
        if (string.IsNullOrEmpty(_testIconCacheDir)) return;
        // Any exception from the delete is swallowed so teardown in OnDestroy still reaches the
        // remaining steps.
        try
        {
            if (Directory.Exists(_testIconCacheDir))
                Directory.Delete(_testIconCacheDir, recursive: true);
        }
        catch
        {
            // ignore
        }
        _testIconCacheDir = string.Empty;
    }

    /// <summary>
    /// Keeps Error and Exception entries except the localization one, plus the font-face warning;
    /// every other warning and log type is dropped.
    /// </summary>
    void OnUnityLogReceived(string condition, string stackTrace, LogType type)
    {
        // We explicitly search for warnings, errors, or exceptions.
        if (type == LogType.Warning && condition.Contains("Unable to load font face", StringComparison.OrdinalIgnoreCase))
        {
            // Returns early because warnings would otherwise be rejected by the Error/Exception
            // filter below.
            _capturedUnityErrors.Add($"[{type}] {condition}\n{stackTrace}");
            return;
        }

        if (type != LogType.Exception && type != LogType.Error) return;

        // Ignore a noisy but expected localization error.
        if (condition.Contains("Failed to initialize localization", StringComparison.OrdinalIgnoreCase)) return;

        _capturedUnityErrors.Add($"[{type}] {condition}\n{stackTrace}");
    }

    void InstallSaveGuards()
    {
        try
        {
            // A dedicated id keeps these patches separate from the mod's own Harmony patches when
            // unpatching.
            _testHarmony = new Harmony("com.sampledev.repomarkethub.selftest.guards");

            // AccessTools.Method returns null when the method is not found, so each guard is
            // installed or skipped on its own.
            var saveGameMethod = AccessTools.Method(typeof(StatsManager), "SaveGame");
            if (saveGameMethod != null)
            {
                // A Harmony prefix returning false skips the original method, so SaveGame never
                // runs.
                _testHarmony.Patch(
                    saveGameMethod,
                    prefix: new HarmonyMethod(typeof(SelfTestRunner), nameof(SkipStatsSaveGamePrefix)));
            }

            var saveFileCreateMethod = AccessTools.Method(typeof(StatsManager), "SaveFileCreate");
            if (saveFileCreateMethod != null)
            {
                _testHarmony.Patch(
                    saveFileCreateMethod,
                    prefix: new HarmonyMethod(typeof(SelfTestRunner), nameof(SkipSaveFileCreatePrefix)));
            }

            // The mod's own SaveStorage.Save must not rewrite real player data during tests either.
            var hubSaveMethod = AccessTools.Method(typeof(SaveStorage), "Save");
            if (hubSaveMethod != null)
            {
                _testHarmony.Patch(
                    hubSaveMethod,
                    prefix: new HarmonyMethod(typeof(SelfTestRunner), nameof(SkipHubSavePrefix)));
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged; the suite still runs, without whichever guards were not
            // installed.
            Plugin.Log.LogError($"[SelfTest] Failed installing save guards: {ex}");
        }
    }

    // Vanilla save files live outside the per-run sandbox, so automated tests must never write them.
    static bool SkipStatsSaveGamePrefix() => false;

    /// <summary>
    /// Instead of creating a save file, it fills in the StatsManager fields so the game treats a
    /// save as ready, under the same "__SELFTEST__" name the suite assigns later; returning false
    /// skips the original.
    /// </summary>
    static bool SkipSaveFileCreatePrefix(StatsManager __instance)
    {
        __instance.saveFileCurrent = "__SELFTEST__";
        __instance.teamName = "SELFTEST";
        __instance.saveVersion = __instance.latestSaveVersion;
        __instance.PlayersAddAll();
        __instance.backupIndex = 0;
        __instance.saveFileReady = true;
        return false;
    }

    static bool SkipHubSavePrefix() => false;

    /// <summary>
    /// Never throws or stops the suite; a failed check is recorded and later checks still run, and
    /// _lines keeps them in call order.
    /// </summary>
    void AssertCheck(string name, bool condition, string detail)
    {
        if (condition)
        {
            _passed++;
            var line = $"[PASS] {name}: {detail}";
            _lines.Add(line);
            Plugin.Log.LogInfo($"[SelfTest] {line}");
        }
        else
        {
            _failed++;
            var line = $"[FAIL] {name}: {detail}";
            _lines.Add(line);
            Plugin.Log.LogError($"[SelfTest] {line}");
        }
    }

    /// <summary>
    /// Writes every check line, the captured Unity errors and the totals to the report file, then
    /// quits the game. A failed write is logged and the game still quits.
    /// </summary>
    IEnumerator FinishAndQuitCoroutine()
    {
        // One frame lets log messages raised by the last check reach the capture list.
        yield return null;

        // Report layout: check lines, a blank line, the error count, each captured error with its
        // stack trace, a blank line, then totals such as "12 passed, 1 failed".
        var report = new List<string>(_lines);
        report.Add(string.Empty);
        report.Add($"Unity errors captured: {_capturedUnityErrors.Count}");
        report.AddRange(_capturedUnityErrors);
        report.Add(string.Empty);
        report.Add($"{_passed} passed, {_failed} failed");
        try
        {
            // Overwrites any report from a previous run at the same path.
            File.WriteAllLines(_reportPath, report);
            Plugin.Log.LogInfo($"[SelfTest] Finished: {_passed} passed, {_failed} failed. Report: {_reportPath}");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[SelfTest] Failed writing report '{_reportPath}': {ex}");
        }

        // Quit is reached whether or not the write succeeded; Unity ignores it in the editor.
        UnityEngine.Application.Quit();
    }

    /// <summary>
    /// Drives the whole suite in order; each transition waits with its own time budget and falls
    /// through on timeout, leaving the following checks to record the failure.
    /// </summary>
    IEnumerator RunSuiteCoroutine()
    {
        // A 35-second budget of unscaled time; the loop only breaks once the splash screen is gone
        // and the main-menu level has generated.
        var timeout = 35f;
        while (timeout > 0f)
        {
            if (RunManager.instance != null && StatsManager.instance != null && MainMenuOpen.instance != null)
            {
                if (SemiFunc.IsSplashScreen())
                {
                    // Called on every frame the splash screen is still showing.
                    SemiFunc.SplashScreenSkip(false);
                }
                else if (SemiFunc.IsMainMenu() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated)
                {
                    break;
                }
            }
            timeout -= Time.unscaledDeltaTime;
            yield return null;
        }

        // Breaking out leaves timeout above zero while running out leaves it at or below zero,
        // which selects the detail text; the pass condition itself does not require generation to
        // have finished.
        AssertCheck("BootMainMenu", RunManager.instance != null && StatsManager.instance != null && SemiFunc.IsMainMenu(),
            timeout > 0f ? "Main menu ready" : "Timed out waiting for MainMenu");

        // Later steps dereference these singletons, so without them the suite only reports and
        // quits.
        if (RunManager.instance == null || StatsManager.instance == null)
        {
            yield return FinishAndQuitCoroutine();
            yield break;
        }

        // A short real-time pause after the menu is ready before changing game mode.
        yield return new WaitForSecondsRealtime(0.6f);

        // --- Singleplayer baseline: enter the shop ---
        var prevLevel = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
        GameManager.instance.SetGameMode(0);
        SemiFunc.MainMenuSetSingleplayer();
        RunManager.instance.ResetProgress();
        GameManager.instance.SetConnectRandom(false);
        GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Private);
        StatsManager.instance.ResetAllStats();
        // Uses the same save name that SkipSaveFileCreatePrefix assigns.
        StatsManager.instance.saveFileCurrent = "__SELFTEST__";
        SemiFunc.StatSetRunCurrency(500);

        // The wait below uses a 45-second budget and the same readiness conditions as
        // TransitionToShopCoroutine.
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
        var shopWait = 45f;
        while (shopWait > 0f)
        {
            if (SemiFunc.RunIsShop() && !RunManager.instance.restarting &&
                LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                LevelGenerator.Instance.Level != null && LevelGenerator.Instance.Level != prevLevel &&
                GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main)
                break;
            shopWait -= Time.unscaledDeltaTime;
            yield return null;
        }

        // Gives the shop up to 5 more seconds for a HubTerminalController to appear; its absence
        // is not asserted here.
        var termWait = 5f;
        while (termWait > 0f && UnityEngine.Object.FindFirstObjectByType<HubTerminalController>() == null)
        {
            termWait -= Time.unscaledDeltaTime;
            yield return null;
        }

        // Unlike the wait loop, this check does not require the level to differ from the previous
        // one.
        AssertCheck("ShopLevelLoaded",
            SemiFunc.RunIsShop() && !RunManager.instance.restarting &&
            LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
            GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main,
            $"level={LevelGenerator.Instance?.Level?.name ?? "null"}, shopWaitLeft={shopWait:F1}s");

        if (SemiFunc.RunIsShop())
        {
            yield return VerifyShopSystemsCoroutine();
        }

        // --- Baseline expedition: load a run level with default expedition state
        //     (no expedition upgrades bought yet) and count what spawns in it. ---
        yield return TransitionToRunLevelCoroutine();

        // Baseline metrics; each one falls back to 0 when its director is missing, so a missing
        // director shows up as a failed comparison later.
        var baseModules = LevelGenerator.Instance != null ? LevelGenerator.Instance.ModuleAmount : 0;
        var baseExts = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Length;
        var baseValuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        var baseValCount = baseValuables.Length;
        var baseValTotal = System.Linq.Enumerable.Sum(baseValuables, v => v.dollarValueOriginal);
        var baseEnemies = EnemyDirector.instance != null ? EnemyDirector.instance.enemyListCurrent.Count : 0;
        var baseQuota = RoundDirector.instance != null ? RoundDirector.instance.haulGoal : 0;
        var baseVdMaxVal = ValuableDirector.instance != null ? ValuableDirector.instance.totalMaxValue : 0f;
        Plugin.Log.LogInfo($"[SelfTest] [ExpBaseline] level={RunManager.instance.levelCurrent?.name}, modules={baseModules}, exts={baseExts}, valuables={baseValCount} (${baseValTotal:F0}, vdMax={baseVdMaxVal:F1}K), enemies={baseEnemies}, quota={baseQuota}");
        // Requires at least one valuable, since the later loot checks compare against these
        // baseline figures.
        AssertCheck("ExpeditionLevelLoaded",
            SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && baseValCount > 0,
            $"baseline={RunManager.instance.levelCurrent?.name ?? "null"}, modules={baseModules}, exts={baseExts}, vals={baseValCount}");

        if (SemiFunc.RunIsLevel())
        {
            yield return VerifyShieldDroneCombatCoroutine();
            yield return VerifyCryptoCaseLevelCoroutine();
            yield return VerifyCoopEmulationLevelCoroutine();
        }

        // --- Back to the shop: buy expedition upgrades and escalation steps, then verify
        //     their effect in the next run level. ---
        yield return TransitionToShopCoroutine(completedLevel: true);

        // When MarketManager is missing, the purchases and the ExpeditionsPurchase check are
        // skipped entirely.
        if (MarketManager.Instance != null)
        {
            SemiFunc.StatSetRunCurrency(300);
            // The check below expects these six purchases to leave extraction and monster tiers at
            // 2, room tier at 0 and escalation level 2.
            MarketManager.Instance.UpgradeExpeditionNode("0:1", "SelfTest");
            MarketManager.Instance.UpgradeExpeditionNode("0:2", "SelfTest");
            MarketManager.Instance.UpgradeExpeditionNode("2:1", "SelfTest");
            MarketManager.Instance.UpgradeExpeditionNode("2:2", "SelfTest");
            MarketManager.Instance.BuyEscalationStep("1", "SelfTest");
            MarketManager.Instance.BuyEscalationStep("2", "SelfTest");

            // MarketSync.Instance is read without a null check.
            var boughtState = MarketSync.Instance.CurrentState.Expeditions;
            AssertCheck("ExpeditionsPurchase",
                boughtState.NextRunExtractionTier == 2 && boughtState.NextRunRoomTier == 0 &&
                boughtState.NextRunMonsterTier == 2 && boughtState.EscalationLevel == 2,
                $"ext={boughtState.NextRunExtractionTier}, monsters={boughtState.NextRunMonsterTier}, esc={boughtState.EscalationLevel}");
        }

        yield return TransitionToRunLevelCoroutine();

        var upModules = LevelGenerator.Instance != null ? LevelGenerator.Instance.ModuleAmount : 0;
        var upExts = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None).Length;
        var upValuables = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None);
        var upValCount = upValuables.Length;
        var upValTotal = System.Linq.Enumerable.Sum(upValuables, v => v.dollarValueOriginal);
        var upEnemies = EnemyDirector.instance != null ? EnemyDirector.instance.enemyListCurrent.Count : 0;
        var upDespawnMult = EnemyDirector.instance != null ? EnemyDirector.instance.despawnedTimeMultiplier : 1f;
        var upQuota = RoundDirector.instance != null ? RoundDirector.instance.haulGoal : 0;
        // Guards division by zero; for example 40 valuables totalling $60000 give an average of
        // $1500.
        var baseAvg = baseValCount > 0 ? baseValTotal / baseValCount : 0f;
        var upAvg = upValCount > 0 ? upValTotal / upValCount : 0f;
        var upVdMaxVal = ValuableDirector.instance != null ? ValuableDirector.instance.totalMaxValue : 0f;
        Plugin.Log.LogInfo($"[SelfTest] [ExpUpgraded] level={RunManager.instance.levelCurrent?.name}, modules={baseModules}->{upModules}, exts={baseExts}->{upExts}, valuables={baseValCount}->{upValCount} (${baseValTotal:F0}->${upValTotal:F0}, vdMax={baseVdMaxVal:F1}K->{upVdMaxVal:F1}K, avg ${baseAvg:F0}->${upAvg:F0}), enemies={baseEnemies}->{upEnemies}, despawnMult={upDespawnMult:F2}, quota={baseQuota}->{upQuota}");

        // Requires at least 8 more modules than the baseline and exactly 4 extraction points.
        AssertCheck("ExpeditionRoomsAndExtractionsBoosted",
            upModules >= baseModules + 8 && upExts == 4,
            $"modules {baseModules}->{upModules} (+{upModules - baseModules}), exts {baseExts}->{upExts} (expected 4 on Lv.2 + Ext2)");
        // Example: a $50000 baseline needs an upgraded total above $67500 and also at least
        // $90000, plus either more items or an average more than 1.18 times the old one, so a
        // $2500 average must rise above $2950.
        AssertCheck("ExpeditionLootCountAndValueBoosted",
            upValTotal > baseValTotal * 1.35f && upValTotal >= 90000f && (upValCount > baseValCount || upAvg > baseAvg * 1.18f),
            $"count {baseValCount}->{upValCount}, total ${baseValTotal:F0}->${upValTotal:F0} (vdMax {baseVdMaxVal:F1}K->{upVdMaxVal:F1}K), avg ${baseAvg:F0}->${upAvg:F0}");

        var navAgents = UnityEngine.Object.FindObjectsByType<EnemyNavMeshAgent>(FindObjectsSortMode.None);
        // True when no agents exist; otherwise at least one agent with a default speed above 0.05
        // must run at 1.08 times that speed or more.
        var speedScaled = navAgents.Length == 0 || System.Linq.Enumerable.Any(
            navAgents, a => a != null && a.DefaultSpeed > 0.05f && a.Agent != null && a.Agent.speed >= a.DefaultSpeed * 1.08f);
        // Needs at least 4 more enemies and a despawn time multiplier of at most 0.65.
        AssertCheck("ExpeditionThreatsAndEscalationApplied",
            upEnemies >= baseEnemies + 4 && upDespawnMult <= 0.65f && speedScaled,
            $"enemies {baseEnemies}->{upEnemies}, despawnMult={upDespawnMult:F2}, agents={navAgents.Length}, speedScaled={speedScaled}");

        // --- Back to the shop: next-run tiers must be reset while escalation persists. ---
        yield return TransitionToShopCoroutine(completedLevel: true);
        // After a completed run the next-run tiers must be back at 0 while escalation stays at 2.
        var afterState = MarketSync.Instance.CurrentState.Expeditions;
        AssertCheck("ExpeditionNextRunResetAndEscPersisted",
            afterState.NextRunExtractionTier == 0 && afterState.NextRunRoomTier == 0 &&
            afterState.NextRunMonsterTier == 0 && afterState.EscalationLevel == 2,
            $"ext={afterState.NextRunExtractionTier}, rooms={afterState.NextRunRoomTier}, monsters={afterState.NextRunMonsterTier}, esc={afterState.EscalationLevel}");

        yield return VerifyCryptoCaseWarehouseCoroutine();
        yield return VerifyCoopEmulationShopCoroutine();
        // Runs last because it quits the application.
        yield return FinishAndQuitCoroutine();
    }

    /// <summary>
    /// Go from the shop to a fresh run level and wait until it is generated and its
    /// valuables are set up.
    /// </summary>
    IEnumerator TransitionToRunLevelCoroutine()
    {
        // Waits for any restart in progress before requesting another level change; this loop has
        // no timeout.
        while (RunManager.instance.restarting)
        {
            yield return null;
        }

        var prev = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.RunLevel);
        // A 50-second budget that also requires the valuables setup to have completed; on timeout
        // the coroutine carries on after the settle pause.
        var wait = 50f;
        while (wait > 0f)
        {
            if (SemiFunc.RunIsLevel() && !RunManager.instance.restarting &&
                LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                LevelGenerator.Instance.Level != null && LevelGenerator.Instance.Level != prev &&
                ValuableDirector.instance != null && ValuableDirector.instance.setupComplete &&
                GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main)
                break;
            wait -= Time.unscaledDeltaTime;
            yield return null;
        }

        // Let the ValuableDirector's value-distribution pass fully settle (it finishes a frame or
        // two after generation reports Generated/setupComplete) before sampling/comparing.
        yield return new WaitForSecondsRealtime(0.6f);
    }

    /// <summary>Return to the shop and wait until it is fully loaded.</summary>
    IEnumerator TransitionToShopCoroutine(bool completedLevel)
    {
        while (RunManager.instance.restarting)
        {
            yield return null;
        }

        var prev = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
        // A completed level requests a Normal change and otherwise a Shop change; in both cases
        // the wait below accepts only the shop.
        RunManager.instance.ChangeLevel(completedLevel, false,
            completedLevel ? RunManager.ChangeLevelType.Normal : RunManager.ChangeLevelType.Shop);
        var wait = 45f;
        while (wait > 0f)
        {
            if (SemiFunc.RunIsShop() && !RunManager.instance.restarting &&
                LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                LevelGenerator.Instance.Level != null && LevelGenerator.Instance.Level != prev &&
                GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main)
                break;
            wait -= Time.unscaledDeltaTime;
            yield return null;
        }

        // A shorter settle pause than the run-level transition uses.
        yield return new WaitForSecondsRealtime(0.4f);
    }
}

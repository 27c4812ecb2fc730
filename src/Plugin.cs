/*
 * Runs as the BepInEx plugin entry point. Awake publishes the static Instance and Log, binds six
 * config entries and builds a hidden host object that persists across scenes. The host carries the
 * localization, sync and market components, plus a self-test runner when that is enabled. Awake
 * then applies every Harmony patch in this assembly. The order matters: config entries exist
 * before any runtime component is added or any patch runs. OnDestroy removes only the patches
 * registered under this mod's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RepoMarketHub.Localization;
using RepoMarketHub.Networking;
using RepoMarketHub.Services;
using RepoMarketHub.Testing;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RepoMarketHub;

[BepInPlugin(ModGuid, ModName, ModVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "com.modauthor.repomarkethub";
    public const string ModName = "RepoMarketHub";
    public const string ModVersion = "0.1.5";

    private Harmony? _harmony;
    private GameObject? _runtimeHost;

    /// <summary>
    /// Read once from an assembly metadata attribute keyed "BuildStamp", with "dev" when it is
    /// absent. In that case BuildTag becomes "v0.1.5 [build dev]".
    /// </summary>
    public static string BuildStamp { get; } =
        typeof(Plugin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildStamp")?.Value ?? "dev";
    public static string BuildTag => $"v{ModVersion} [build {BuildStamp}]";

    /// <summary>
    /// Both are null until Awake runs, which is why they are nullable.
    /// </summary>
    public static Plugin? Instance { get; private set; }
    public static ManualLogSource? Log { get; private set; }

    /// <summary>
    /// Each entry stays null until BindConfig runs inside Awake.
    /// </summary>
    public ConfigEntry<int>? BlackMarketUnlockCostK { get; private set; }
    public ConfigEntry<float>? RareBoxUnlockChance { get; private set; }
    public ConfigEntry<float>? HackBlackMarketKeyChance { get; private set; }
    public ConfigEntry<float>? MinimumMarketMultiplier { get; private set; }
    public ConfigEntry<float>? HubMicroTickIntervalSeconds { get; private set; }
    public ConfigEntry<float>? HubMicroDriftRange { get; private set; }

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Binding comes first, so every config entry is set before the runtime components are
        // created on the host.
        BindConfig();
        InitRuntimeHost();

        _harmony = new Harmony(ModGuid);
        // PatchAll scans this assembly for patch classes. The Harmony id is ModGuid, so
        // UnpatchSelf in OnDestroy removes only these patches.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        Log.LogInfo($"{ModName} {BuildTag} initialized (Locale: {ModLocalization.CurrentLanguage}).");
    }

    private void BindConfig()
    {
        BlackMarketUnlockCostK = Config.Bind(
            "BlackMarket",
            "UnlockCostK",
            200,
            "Cost in thousands ($K) to manually unlock the Black Market buyback tab for the current run.");

        RareBoxUnlockChance = Config.Bind(
            "BlackMarket",
            "RareBoxUnlockChance",
            0.20f,
            "Chance (0..1) that extracting a Rare (purple) cosmetic box unlocks the Black Market tab.");

        HackBlackMarketKeyChance = Config.Bind(
            "BlackMarket",
            "HackBlackMarketKeyChance",
            0.03f,
            "Chance (0..1) that hacking/inspecting an item yields a Black Market access key.");

        MinimumMarketMultiplier = Config.Bind(
            "Market",
            "MinimumMultiplier",
            0.5f,
            "Lowest possible demand multiplier so saturated items never drop below this floor.");

        HubMicroTickIntervalSeconds = Config.Bind(
            "Market",
            "HubMicroTickIntervalSeconds",
            7.0f,
            "Interval in seconds between subtle live ticker updates and minor price drift inside the shop hub.");

        HubMicroDriftRange = Config.Bind(
            "Market",
            "HubMicroDriftRange",
            0.04f,
            "Maximum ± percentage drift applied while browsing the hub without leaving.");
    }

    private void InitRuntimeHost()
    {
        _runtimeHost = new GameObject("RepoMarketHub_Runtime");
        // DontDestroyOnLoad keeps the host and its components alive across scene loads.
        // HideAndDontSave keeps it out of the hierarchy view and out of scene saving.
        DontDestroyOnLoad(_runtimeHost);
        _runtimeHost.hideFlags = HideFlags.HideAndDontSave;

        _runtimeHost.AddComponent<ModLocalization>();
        _runtimeHost.AddComponent<MarketSync>();
        _runtimeHost.AddComponent<MarketManager>();
        // The self-test component is attached only when SelfTestRunner.IsEnabled is true.
        if (SelfTestRunner.IsEnabled)
            _runtimeHost.AddComponent<SelfTestRunner>();
    }

    private void OnDestroy()
    {
        // The null-conditional covers the case where Awake never reached the Harmony constructor.
        _harmony?.UnpatchSelf();
    }
}

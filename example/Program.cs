// The start: plays BepInEx's part (the Chainloader loads Plugin from the built mod assembly) and the host
// game's part (the stand-in game boots and runs frame by frame), reading the player's typed commands from
// standard input, one a line. See README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RepoMarketHub.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RepoMarketHub.Example;

public static class Program
{
    private const float FrameTime = 1f / 60f;

    public static int Main(string[] args)
    {
        Boot(Environment.GetEnvironmentVariable("REPO_MARKETHUB_DATA")
             ?? Path.Combine(Directory.GetCurrentDirectory(), "GameData"));

        string? line;
        while (!EngineLoop.QuitRequested && (line = Console.In.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Console.WriteLine($"> {line.Trim()}");
            if (!Run(words)) break;
        }

        // Standard input is over: the game keeps running until it quits by itself (the self-test does).
        for (int i = 0; i < 60 * 600 && SelfTestRunning() && !EngineLoop.QuitRequested; i++)
            EngineLoop.Step(FrameTime);
        return EngineLoop.QuitExitCode;
    }

    /// <summary>BepInEx's part (the Chainloader loads the built mod), then the stand-in game boots to its main menu.</summary>
    public static void Boot(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        EngineLoop.PersistentDataPath = dataDir;

        var modAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RepoMarketHub.dll"));
        Chainloader.LoadPlugin(modAssembly, Path.Combine(dataDir, "BepInEx", "config"));
        HostGame.Boot(dataDir);
        Steps(5);
    }

    private static bool SelfTestRunning() => Testing.SelfTestRunner.IsEnabled;

    private static bool Run(string[] w)
    {
        switch (w[0])
        {
            case "run":
                HostGame.NewRun();
                WaitLevel();
                break;
            case "shop":
            case "level":
                HostGame.FinishLevelTo(w[0] == "shop");
                WaitLevel();
                break;
            case "extract":
                Extract();
                break;
            case "buy":
                HostGame.Buy(string.Join(' ', w.Skip(1)));
                WaitExtraction();
                break;
            case "box":
                HostGame.Box(int.Parse(w[1], CultureInfo.InvariantCulture));
                Steps(3);
                break;
            case "break":
                HostGame.Break(int.Parse(w[1], CultureInfo.InvariantCulture), w.Length > 2 ? w[2] : "medium");
                Steps(10);
                break;
            case "drone":
                HostGame.ActivateDrone(int.Parse(w[1], CultureInfo.InvariantCulture));
                Steps(30);
                break;
            case "aim":
                Aim(int.Parse(w[1], CultureInfo.InvariantCulture));
                Steps(2);
                break;
            case "press":
                EngineLoop.SetKey(KeyCode.E, true);
                EngineLoop.Step(FrameTime);
                EngineLoop.SetKey(KeyCode.E, false);
                Steps(2);
                break;
            case "wheel":
                Mouse.current.scroll.SetValue(new Vector2(0f, float.Parse(w[1], CultureInfo.InvariantCulture)));
                Steps(2);
                break;
            case "screen":
                PrintScreen();
                break;
            case "lang":
                HostGame.SetLanguage(w[1]);
                Steps(5);
                break;
            case "wait":
                Steps((int)(float.Parse(w[1], CultureInfo.InvariantCulture) / FrameTime));
                break;
            case "save":
                HostGame.Save();
                Steps(5);
                break;
            case "load":
                HostGame.Load(w[1]);
                WaitLevel();
                break;
            case "quit":
                return false;
            default:
                Console.WriteLine($"unknown command: {w[0]}");
                break;
        }

        return true;
    }

    /// <summary>Carries the level's loot into the extraction point and lets it run; in the shop, what lies on the
    /// terminal's black-market spawn pad.</summary>
    public static void Extract()
    {
        var pad = Services.BlackMarketService.TerminalSpawnAnchor;
        HostGame.PadPosition = pad != null ? pad.position : null;
        HostGame.Extract();
        WaitExtraction();
    }

    /// <summary>Steps until the extraction that extract or buy started has finished, then half a second more.</summary>
    private static void WaitExtraction()
    {
        for (int i = 0; i < 60 * 60 && !HostGame.IsExtractionDone; i++) EngineLoop.Step(FrameTime);
        Steps(30);
    }

    public static void Steps(int frames)
    {
        for (int i = 0; i < frames && !EngineLoop.QuitRequested; i++) EngineLoop.Step(FrameTime);
    }

    public static void WaitLevel()
    {
        Steps(2);
        for (int i = 0; i < 60 * 120 && !HostGame.IsLevelReady && !EngineLoop.QuitRequested; i++) EngineLoop.Step(FrameTime);
        Steps(60);
    }

    /// <summary>Turns the player's camera to the terminal button with that sync id, from one metre in front of it.</summary>
    private static void Aim(int syncId)
    {
        var button = UnityEngine.Object.FindObjectsByType<HubScreenButton>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.SyncId == syncId && b.gameObject.activeInHierarchy && !ClippedAway((RectTransform)b.transform));
        var cam = Camera.main;
        if (button == null || cam == null)
        {
            Console.WriteLine($"no button {syncId}");
            return;
        }

        var collider = button.GetComponent<Collider>();
        Vector3 target = collider != null ? collider.bounds.center : button.transform.position;
        cam.transform.position = target - button.transform.forward * 1f;
        cam.transform.LookAt(target);
    }

    /// <summary>Prints the terminal's visible texts, top to bottom.</summary>
    private static void PrintScreen()
    {
        var terminal = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>();
        if (terminal == null)
        {
            Console.WriteLine("no terminal");
            return;
        }

        var texts = terminal.GetComponentsInChildren<TMP_Text>(false)
            .Where(t => t.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(t.text) && !ClippedAway(t.rectTransform))
            .OrderByDescending(t => Mathf.Round(t.transform.position.y * 100f))
            .ThenBy(t => t.transform.position.x);
        foreach (var text in texts)
            Console.WriteLine($"[screen] {text.text.Replace('\n', ' ')}");
    }

    /// <summary>True when a RectMask2D above the text hides all of it (a card scrolled out of its viewport).</summary>
    private static bool ClippedAway(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        for (var parent = rect.parent; parent != null; parent = parent.parent)
        {
            if (parent.GetComponent<UnityEngine.UI.RectMask2D>() == null || parent is not RectTransform mask) continue;
            var maskCorners = new Vector3[4];
            mask.GetWorldCorners(maskCorners);
            // Corners run bottom-left, top-left, top-right, bottom-right.
            if (corners[1].y <= maskCorners[0].y || corners[0].y >= maskCorners[1].y) return true;
        }

        return false;
    }
}

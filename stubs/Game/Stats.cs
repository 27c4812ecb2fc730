// Stand-in for the host game's StatsManager (global namespace): the item catalogue, run stats,
// purchase counts and the save slot. Saves are plain "section|key|value" text files under the
// persistent data path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>Item definitions keyed by asset name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    /// <summary>Owned copies per item asset name.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();

    /// <summary>Run-wide stats such as "currency" (in thousands).</summary>
    public Dictionary<string, int> runStats = new Dictionary<string, int>();

    public string saveFileCurrent = "";
    public bool saveFileReady;
    public string teamName = "";
    public int saveVersion;
    public int latestSaveVersion = 1;
    public int backupIndex;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }

        runStats["currency"] = 0;
    }

    private void Start()
    {
        HostGame.ShopManagersEnsure();
        LoadItemsFromFolder();
    }

    /// <summary>Loads every Item asset under Resources/Items into the dictionary.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadItemsFromFolder()
    {
        HostGame.ItemAssetsEnsure();
        foreach (var item in Resources.LoadAll<Item>("Items"))
        {
            if (item == null)
            {
                continue;
            }

            itemDictionary[item.name] = item;
            if (!itemsPurchased.ContainsKey(item.name))
            {
                itemsPurchased[item.name] = 0;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllStats()
    {
        saveFileReady = false;
        runStats.Clear();
        runStats["currency"] = 0;
        itemsPurchased.Clear();
        foreach (var key in itemDictionary.Keys)
        {
            itemsPurchased[key] = 0;
        }
    }

    public void ItemPurchase(string itemName)
    {
        itemsPurchased[itemName] = itemsPurchased.GetValueOrDefault(itemName, 0) + 1;
    }

    /// <summary>The stand-in keeps no per-player stats, so there is nothing to add.</summary>
    public void PlayersAddAll()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate()
    {
        saveFileCurrent = SaveFileNameNew();
        teamName = "Team";
        saveVersion = latestSaveVersion;
        PlayersAddAll();
        backupIndex = 0;
        saveFileReady = true;
        SaveGame(saveFileCurrent);
    }

    internal static string SaveFileNameNew()
    {
        return "SAVE_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
    }

    public bool SaveExists(string fileName)
    {
        return !string.IsNullOrEmpty(fileName) && File.Exists(SavePath(fileName));
    }

    private static string SavePath(string fileName)
    {
        return Path.Combine(Application.persistentDataPath, "saves", fileName, fileName + ".txt");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return;
        }

        var path = SavePath(fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (RunManager.instance != null)
        {
            runStats["level"] = RunManager.instance.levelsCompleted;
        }

        var lines = new List<string>
        {
            "meta|teamName|" + teamName,
            "meta|saveVersion|" + saveVersion,
        };
        foreach (var kv in runStats)
        {
            lines.Add("runStats|" + kv.Key + "|" + kv.Value);
        }

        foreach (var kv in itemsPurchased)
        {
            lines.Add("itemsPurchased|" + kv.Key + "|" + kv.Value);
        }

        File.WriteAllLines(path, lines);
        saveFileCurrent = fileName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName, List<string> backupList)
    {
        var path = SavePath(fileName);
        if (string.IsNullOrEmpty(fileName) || !File.Exists(path))
        {
            return;
        }

        runStats.Clear();
        foreach (var key in new List<string>(itemsPurchased.Keys))
        {
            itemsPurchased[key] = 0;
        }

        foreach (var line in File.ReadAllLines(path))
        {
            var parts = line.Split('|');
            if (parts.Length != 3)
            {
                continue;
            }

            switch (parts[0])
            {
                case "meta" when parts[1] == "teamName":
                    teamName = parts[2];
                    break;
                case "meta" when parts[1] == "saveVersion":
                    int.TryParse(parts[2], out saveVersion);
                    break;
                case "runStats":
                    if (int.TryParse(parts[2], out var stat))
                    {
                        runStats[parts[1]] = stat;
                    }

                    break;
                case "itemsPurchased":
                    if (int.TryParse(parts[2], out var count))
                    {
                        itemsPurchased[parts[1]] = count;
                    }

                    break;
            }
        }

        saveFileCurrent = fileName;
        saveFileReady = true;
    }
}

/*
 * Stores a HubSnapshot as indented JSON in a per-save folder under Unity's persistent data path
 * and reads it back. Save and Load both get their path from GetSaveFilePath. They do nothing when
 * the folder name is blank. Errors are logged and swallowed, so a missing, unreadable or malformed
 * file makes Load return null.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace RepoMarketHub.Data;

public static class SaveStorage
{
    private const string HubFileName = "repo_market_hub.json";

    public static string? GetSaveFilePath(string? saveFolderName)
    {
        // A null, empty or whitespace folder name yields null, which Save and Load treat as having
        // no save to use.
        if (string.IsNullOrWhiteSpace(saveFolderName)) return null;
        return Path.Combine(Application.persistentDataPath, "saves", saveFolderName, HubFileName);
    }

    public static void Save(string? saveFolderName, HubSnapshot snapshot)
    {
        var filePath = GetSaveFilePath(saveFolderName);
        if (filePath is null) return;

        try
        {
            var directory = Path.GetDirectoryName(filePath);
            // The folder is created first because File.WriteAllText throws when the parent
            // directory does not exist.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            var json = JsonConvert.SerializeObject(snapshot, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to save hub state to '{filePath}': {ex}");
        }
    }

    public static HubSnapshot? Load(string? saveFolderName)
    {
        var filePath = GetSaveFilePath(saveFolderName);
        if (filePath is null || !File.Exists(filePath)) return null;

        try
        {
            var json = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<HubSnapshot>(json);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Failed to load hub state from '{filePath}': {ex}");
            return null;
        }
    }
}

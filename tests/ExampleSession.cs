using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RepoMarketHub.Tests;

/// <summary>
/// Runs the start program (example/) as a player would: the Chainloader loads the mod, the stand-in game boots, and
/// the given commands arrive on standard input. Each session has its own game data folder.
/// </summary>
public sealed class ExampleSession
{
    public string DataDir { get; }
    public string Output { get; private set; } = "";

    public ExampleSession(string? dataDir = null)
    {
        DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "repomarkethub-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
    }

    public string Run(string commands, params (string Key, string Value)[] environment)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RepoMarketHub.Example.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = DataDir,
        };
        start.Environment["REPO_MARKETHUB_DATA"] = DataDir;
        foreach (var (key, value) in environment) start.Environment[key] = value;

        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(commands.Replace("\r", ""));
        process.StandardInput.Close();
        Output = process.StandardOutput.ReadToEnd() + stderr.Result;
        if (!process.WaitForExit(TimeSpan.FromMinutes(5))) process.Kill(true);
        return Output;
    }

    /// <summary>What the program printed after the n-th time the given command was typed, up to the next command.</summary>
    public static string After(string output, string command, int n = 1)
    {
        var parts = output.Split("\n> ");
        return parts.Where(p => p.TrimEnd() == command || p.StartsWith(command + "\n")).ElementAt(n - 1);
    }
}

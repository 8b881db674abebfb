/*
 * Lists every running process once, disposing each after it is read, and builds one ProcessRecord
 * for each process whose name could still be read. Classify tags a process by its name alone,
 * testing in a fixed order: a known game, then Pit House, then Steam, then the FfbTools table. The
 * first match wins, and a name that matches none gets null for both category and note. The path
 * and version are read after that and stay null when the process cannot be opened.
 */
using System.Diagnostics;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Moza;

namespace FfbDoctor.Core.Processes;

/// <summary>Lists the running processes and tags the ones that touch the wheel or the game.</summary>
public static class ProcessScanner
{
    /// <summary>Programs that can shape or take over the force, by process name.</summary>
    private static readonly Dictionary<string, string> FfbTools = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SimHubWPF"] = "SimHub: its wheel effects add forces on top of the game's",
        ["irFFB"] = "irFFB: replaces the game's force with its own",
        ["vJoyFeeder"] = "vJoy feeder: a virtual wheel that can receive the game's force instead",
    };

    public static IReadOnlyList<ProcessRecord> Scan()
    {
        var records = new List<ProcessRecord>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string name;
                try
                {
                    name = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    continue; // ended while being listed
                }

                var (category, note) = Classify(name);
                string? path = null;
                FileVersionInfo? version = null;
                try
                {
                    path = process.MainModule?.FileName;
                    version = path is null ? null : FileVersionInfo.GetVersionInfo(path);
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException
                    or NotSupportedException or UnauthorizedAccessException or FileNotFoundException)
                {
                    // Another user's or a protected process: its name is all there is.
                }

                // The record is added even when path and version stayed null, so a protected game
                // or tool is still tagged by its name.
                records.Add(new ProcessRecord(name, path, category, note,
                    NullIfEmpty(version?.ProductName), NullIfEmpty(version?.FileVersion), NullIfEmpty(version?.CompanyName)));
            }
        }

        return records;
    }

    internal static (string? Category, string? Note) Classify(string name)
    {
        // Games are tested first, so a name that is both a known game and a listed tool is
        // reported as the game.
        if (KnownGames.ByProcessName(name) is { } game)
        {
            return ("game:" + game.Key, game.DisplayName + " is running");
        }

        if (MozaSystemScanner.LooksLikePitHouse(name))
        {
            return ("moza", "MOZA Pit House: sets the base and switches presets per game");
        }

        if (string.Equals(name, "steam", StringComparison.OrdinalIgnoreCase))
        {
            return ("launcher", "Steam");
        }

        // The lookup ignores case, so a process named "simhubwpf" still matches SimHubWPF;
        // ProcessName carries no ".exe", which is why the keys have none.
        return FfbTools.TryGetValue(name, out var tool) ? ("ffb-tool", tool) : (null, null);
    }

    /// <summary>
    /// A blank or whitespace-only version field becomes null, so readers test for just one kind of
    /// missing value.
    /// </summary>
    private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}

/*
 * Holds a fixed catalogue of four sims and looks one up by id, process name or Steam app id. Each
 * lookup scans All in order and returns the first match. Get throws when nothing matches, while
 * the other two lookups return null.
 */
using System.IO;

namespace FfbDoctor.Core.Games;

/// <summary>The sims the app knows how to recognise and read.</summary>
public static class KnownGames
{
    /// <summary>
    /// Ac1, Rally and Competizione share the acpmf prefix, so the prefix alone cannot tell them
    /// apart; only their process names and app ids differ.
    /// </summary>
    public static GameInfo Ac1 { get; } = new(
        GameId.Ac1,
        Key: "ac1",
        DisplayName: "Assetto Corsa",
        SteamAppId: "244210",
        ProcessNames: ["acs", "acs_x86"],
        SharedMemoryPrefix: AcpmfPrefix,
        IsSupported: true);

    /// <summary>
    /// Shared-memory prefix published as Local\acpmf_* by AC1, Rally and Competizione.
    /// </summary>
    public const string AcpmfPrefix = @"Local\acpmf_";

    /// <summary>Shared-memory prefix published by Assetto Corsa EVO.</summary>
    public const string AcEvoPrefix = @"Local\acevo_pmf_";

    public static GameInfo AcEvo { get; } = new(
        GameId.AcEvo,
        Key: "acevo",
        DisplayName: "Assetto Corsa EVO",
        SteamAppId: "3058630",
        ProcessNames: ["AssettoCorsaEVO"],
        SharedMemoryPrefix: AcEvoPrefix,
        IsSupported: true);

    public static GameInfo AcRally { get; } = new(
        GameId.AcRally,
        Key: "acrally",
        DisplayName: "Assetto Corsa Rally",
        SteamAppId: "3917090",
        ProcessNames: ["acr", "acr-Win64-Shipping"],
        SharedMemoryPrefix: AcpmfPrefix,
        IsSupported: true);

    public static GameInfo Acc { get; } = new(
        GameId.Acc,
        Key: "acc",
        DisplayName: "Assetto Corsa Competizione",
        SteamAppId: "805550",
        // Match either process name.
        ProcessNames: ["acc", "AC2-Win64-Shipping"],
        SharedMemoryPrefix: AcpmfPrefix,
        IsSupported: false);

    public static IReadOnlyList<GameInfo> All { get; } = [Ac1, AcEvo, AcRally, Acc];

    /// <summary>
    /// First throws InvalidOperationException for an id that has no entry in All.
    /// </summary>
    public static GameInfo Get(GameId id) => All.First(g => g.Id == id);

    /// <summary>Match a process name case-insensitively, dropping ".exe".</summary>
    public static GameInfo? ByProcessName(string processName)
    {
        // Also strips any directory and any final extension, not only ".exe": "C:\Games\acs.exe"
        // becomes "acs". A null name becomes empty and so matches nothing.
        var name = Path.GetFileNameWithoutExtension(processName ?? string.Empty);
        return All.FirstOrDefault(g =>
            g.ProcessNames.Any(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Compares ordinally and case-sensitively, so the id must equal the stored string exactly.
    /// </summary>
    public static GameInfo? BySteamAppId(string appId) => All.FirstOrDefault(g => g.SteamAppId == appId);
}

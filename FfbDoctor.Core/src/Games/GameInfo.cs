namespace FfbDoctor.Core.Games;

/// <summary>
/// IsSupported marks whether the game is within the current supported set.
/// </summary>
public sealed record GameInfo(
    GameId Id,
    string Key,
    string DisplayName,
    string? SteamAppId,
    IReadOnlyList<string> ProcessNames,
    string? SharedMemoryPrefix,
    bool IsSupported);

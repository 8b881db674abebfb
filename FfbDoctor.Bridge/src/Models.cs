/*
 * Immutable records carrying bridge state: app and game status, setting changes since a point, and
 * single fix edits.
 */
using FfbDoctor.Bridge.Usage;

namespace FfbDoctor.Bridge;

public sealed record GameState(string Id, string Name, bool Installed, bool Running);

/// <summary>
/// Usage, Update and Ai default to null when they are not supplied.
/// </summary>
public sealed record AppState(
    string Version, string Host, bool Unlocked,
    IReadOnlyList<GameState> Games, AccountState Account,
    UsageState? Usage = null, UpdateNotice? Update = null,
    AiState? Ai = null);

public sealed record SettingChange(string Id, string Name, string Layer, string From, string To);
public sealed record SettingChanges(string Since, IReadOnlyList<SettingChange> Items);

/// <summary>
/// Locates one edit by file, section and key, with its old and new value.
/// </summary>
public sealed record FixChange(string SettingId, string Name, string File, string Section, string Key, string From, string To);

using System.Text.Json.Serialization;
using FfbDoctor.Core;

namespace FfbDoctor.Bridge;

public sealed record AiAnswer(
    string Id,
    string Kind,
    string Question,
    string Text,
    string CreatedAt,
    AiState Ai);

public sealed record UpdateNotice(string Version, string ReleaseDate);

public sealed record AccountState(
    bool Available,
    string Status,
    string? Email,
    string? DeviceName,
    string Licence,
    bool Supporter,
    string BuildDate,
    string? LastChecked,
    bool Offline,
    string? Message)
{
    /// <summary>
    /// Fallback when account data can't be loaded: signed out with no licence, not offline, and
    /// only the build date carried through so it can still be shown.
    /// </summary>
    public static AccountState Unavailable(string buildDate) =>
        new(false, "signedOut", null, null, "none", false, buildDate, null, false, null);
}

/// <summary>
/// Shared record for requesting a wheel capture; nullable SDK path may be omitted.
/// </summary>
public sealed record CaptureRequest(
    string Label,
    double Seconds,
    double Delay,
    string? MozaSdkPath,
    bool SharedMemory);

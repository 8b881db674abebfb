using System.Text.Json.Serialization;
using FfbDoctor.Core;

namespace FfbDoctor.Bridge;

/// <summary>
/// One AI answer as AiService builds it: the text, the issues in the order the site ranked them,
/// where it ran, the month's count and a note; a refusal is an empty text with its sentence as note.
/// </summary>
public sealed record AiAnswer(
    string Text,
    IReadOnlyList<string> IssuesOrdered,
    AiSource Source,
    int UsedThisMonth,
    bool Cached,
    string Note);

/// <summary>Where an answer came from; Unavailable when none came.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AiSource>))]
public enum AiSource { Unavailable, Local, Online }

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

/*
 * Immutable records describe a planned fix with its changes and blockers, an applied fix with its
 * undo fields, a live session's status, and clipping time per speed band.
 */
using FfbDoctor.Core;
namespace FfbDoctor.Bridge;

public sealed record FixPlan(string FindingId, string RuleId, string Title,
    IReadOnlyList<FixChange> Changes, string BlockedBy, IReadOnlyList<string> ReadOnlyFiles);

public sealed record FixRecord(string Id, string Game, string FindingId, string RuleId, string Title,
    string AppliedAt, IReadOnlyList<FixChange> Changes, string? UndoneAt, string? UndoBlockedBy);

public sealed record SessionStatus(string State, string? Game, string? StartedAt, double DrivingSeconds,
    double? LiveClippingPct, double? LiveForce, string? Message)
{
    /// <summary>
    /// One shared idle status with zero driving seconds and every optional field null.
    /// </summary>
    public static SessionStatus Idle { get; } = new("idle", null, null, 0, null, null, null);
}

public sealed record SpeedBand(double FromKmh, double? ToKmh, double Seconds, double ClippingPct);

namespace FfbDoctor.Core.Telemetry;

/// <summary>Live state of a drive session as reported while it runs.</summary>
public sealed record DriveStatus(
    string State,
    DateTime? StartedUtc,
    double DrivingSeconds,
    double? LiveForce,
    double? LiveClippingPct,
    string Message);

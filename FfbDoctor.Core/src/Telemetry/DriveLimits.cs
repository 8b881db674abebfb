namespace FfbDoctor.Core.Telemetry;

/// <summary>Bounds and pacing for one drive session.</summary>
public sealed record DriveLimits
{
    /// <summary>Longest a drive may run before it is stopped.</summary>
    public TimeSpan MaxDuration { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>Largest amount of captured data, in bytes (200 MiB).</summary>
    public long MaxBytes { get; init; } = 200L * 1024 * 1024;

    /// <summary>Delay between polls of the wheel.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(1);

    /// <summary>Delay between status reports.</summary>
    public TimeSpan StatusInterval { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Delay before retrying to open the session.</summary>
    public TimeSpan OpenRetry { get; init; } = TimeSpan.FromSeconds(1);
}

using FfbDoctor.Core.Processes;

namespace FfbDoctor.Core.Fanatec;

/// <summary>
/// The configuration the Fanatec App publishes over MQTT.
/// </summary>
public static class FanatecApp
{
    // The Fanatec App's local message broker.
    public const string BrokerHost = "127.0.0.1";
    /// <summary>
    /// Also quoted in the error text that ListenAsync returns.
    /// </summary>
    public const int BrokerPort = 1883;

    // The subjects the app publishes the base's settings on.
    public const string TuningTopic = "HW_UI_TuningsSettings_GET";
    public const string DeviceInfoTopic = "HW_UI_DeviceInfo_GET";
    public const string MaxTorqueTopic = "HW_UI_MaxTorque_GET";
    public const string ActiveProfileTopic = "HW_UI_ActiveProfile_GET";
    public const string ProfileSummaryTopic = "HW_UI_ProfileSummary_GET";
    public const string SteeringWheelTopic = "HW_UI_SteeringWheel_GET";
    public const string DynamicFfbTopic = "HW_UI_DynamicFFB_GET";

    /// <summary>
    /// All of these go out in one SUBSCRIBE, in this order.
    /// </summary>
    public static IReadOnlyList<string> Topics { get; } =
    [
        TuningTopic, DeviceInfoTopic, MaxTorqueTopic, ActiveProfileTopic,
        ProfileSummaryTopic, SteeringWheelTopic, DynamicFfbTopic,
    ];

    /// <summary>
    /// "FanatecService" is the core that brokers the wheel; "GameControlService"
    /// is the UI. Matched by exact name, case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> ServiceProcesses { get; } = ["FanatecService", "GameControlService"];

    /// <summary>True when the App or its service is running.</summary>
    public static bool IsRunning(IEnumerable<ProcessRecord> processes) =>
        processes.Any(p => ServiceProcesses.Any(s => string.Equals(s, p.Name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Subscribe to the known subjects and listen for a while.</summary>
    public static async Task<FanatecLiveRead> ListenAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        // Messages heard before a failure are kept and returned alongside the error.
        var result = await MqttListener.ListenAsync(BrokerHost, BrokerPort, Topics, duration, cancellationToken).ConfigureAwait(false);
        // Adds context only when the listener reported an error. A null error means the listen ran
        // to its end or the broker closed the connection cleanly.
        var error = result.Error is null
            ? null
            : $"The Fanatec App's message broker could not be read: {result.Error} " +
              $"It runs as part of the Fanatec App on port {BrokerPort}.";
        // ListenedFor is zero when the connect or the CONNACK failed.
        return new FanatecLiveRead(result.Messages, error, result.ListenedFor);
    }
}

/// <summary>What was heard from the Fanatec App's own configuration channel.</summary>
public sealed record FanatecLiveRead(
    IReadOnlyList<MqttMessage> Messages,
    string? Error,
    TimeSpan ListenedFor);

// Stands in for the MOZA SDK's managed API (MOZA_API_CSharp.dll), which talks through Pit House to
// the wheelbase. Every answer comes from moza-base.json beside this DLL, which describes the base:
//   { "wheelbase": "<name>", "values": { "<getter>": <number or object>, ... } }
// A base with every value 0 is one that is switched off; a getter missing from "values" answers
// PARAMETERERR, and no state file at all is an SDK that could not reach Pit House.
using System.Text.Json;

namespace MozaApi;

/// <summary>What every SDK call reports beside its value.</summary>
public enum ERRORCODE
{
    NORMAL,
    NOINSTALLSDK,
    NODEVICES,
    PARAMETERERR,
}

/// <summary>A device the SDK lists.</summary>
public sealed record DeviceInfo(string Product, string Name);

// The objects' figures are nullable so one the state file leaves out stays out instead of reading 0.

/// <summary>The steering angle: the base's own limit and the one a game may ask for.</summary>
public sealed record LimitAngle(int? limitAngle, int? gameMaxAngle);

/// <summary>The six-band equaliser's amplitudes.</summary>
public sealed record EqualizerAmp(
    int? EqualizerAmp7_5, int? EqualizerAmp13, int? EqualizerAmp22_5,
    int? EqualizerAmp39, int? EqualizerAmp55, int? EqualizerAmp100);

public static class Sdk
{
    public const string StateFile = "moza-base.json";

    private static State? _state;

    /// <summary>Connects to the base: here, reads the state file, so each install sees the latest one.</summary>
    public static ERRORCODE installMozaSDK()
    {
        var path = Path.Combine(Path.GetDirectoryName(typeof(Sdk).Assembly.Location)!, StateFile);
        _state = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) : null;
        return _state is null ? ERRORCODE.NOINSTALLSDK : ERRORCODE.NORMAL;
    }

    public static void removeMozaSDK() => _state = null;

    public static string getReadyState() => _state is null ? "NOT_READY" : "READY";

    /// <summary>A switched-off base is still listed; only a state without a wheelbase lists none.</summary>
    public static DeviceInfo[] getDeviceList(out ERRORCODE error)
    {
        error = _state is null ? ERRORCODE.NOINSTALLSDK
            : string.IsNullOrWhiteSpace(_state.wheelbase) ? ERRORCODE.NODEVICES : ERRORCODE.NORMAL;
        return error == ERRORCODE.NORMAL ? [new DeviceInfo("PRODUCT_WHEELBASE", _state!.wheelbase!)] : [];
    }

    public static int getMotorFfbStrength(out ERRORCODE error) => Get<int>(nameof(getMotorFfbStrength), out error);
    public static int getMotorRoadSensitivity(out ERRORCODE error) => Get<int>(nameof(getMotorRoadSensitivity), out error);
    public static int getMotorFfbReverse(out ERRORCODE error) => Get<int>(nameof(getMotorFfbReverse), out error);
    public static int getMotorLimitWheelSpeed(out ERRORCODE error) => Get<int>(nameof(getMotorLimitWheelSpeed), out error);
    public static int getMotorNaturalDamper(out ERRORCODE error) => Get<int>(nameof(getMotorNaturalDamper), out error);
    public static int getMotorNaturalFriction(out ERRORCODE error) => Get<int>(nameof(getMotorNaturalFriction), out error);
    public static int getMotorNaturalInertia(out ERRORCODE error) => Get<int>(nameof(getMotorNaturalInertia), out error);
    public static int getMotorNaturalInertiaRatio(out ERRORCODE error) => Get<int>(nameof(getMotorNaturalInertiaRatio), out error);
    public static int getMotorSpringStrength(out ERRORCODE error) => Get<int>(nameof(getMotorSpringStrength), out error);
    public static int getMotorSpeedDamping(out ERRORCODE error) => Get<int>(nameof(getMotorSpeedDamping), out error);
    public static int getMotorSpeedDampingStartPoint(out ERRORCODE error) => Get<int>(nameof(getMotorSpeedDampingStartPoint), out error);
    public static int getMotorHandsOffProtection(out ERRORCODE error) => Get<int>(nameof(getMotorHandsOffProtection), out error);
    public static int getMotorPeakTorque(out ERRORCODE error) => Get<int>(nameof(getMotorPeakTorque), out error);
    public static LimitAngle? getMotorLimitAngle(out ERRORCODE error) => Get<LimitAngle>(nameof(getMotorLimitAngle), out error);
    public static EqualizerAmp? getMotorEqualizerAmp(out ERRORCODE error) => Get<EqualizerAmp>(nameof(getMotorEqualizerAmp), out error);

    private static T? Get<T>(string getter, out ERRORCODE error)
    {
        if (_state is null)
        {
            error = ERRORCODE.NOINSTALLSDK;
            return default;
        }

        if (_state.values is null || !_state.values.TryGetValue(getter, out var value))
        {
            error = ERRORCODE.PARAMETERERR;
            return default;
        }

        error = ERRORCODE.NORMAL;
        return value.Deserialize<T>();
    }

    private sealed record State(string? wheelbase, Dictionary<string, JsonElement>? values);
}

using System.Text.Json;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Readers;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Tests;

/// <summary>
/// The dumper reads the SDK's stand-in (built beside the tests) from a folder, and MozaSdkReader
/// turns what it read into settings; every figure comes from the state file written here.
/// </summary>
public sealed class MozaSdkTests : IDisposable
{
    private static readonly string[] Bands = ["EqualizerAmp7_5", "EqualizerAmp13", "EqualizerAmp22_5", "EqualizerAmp39", "EqualizerAmp55", "EqualizerAmp100"];

    private readonly string _folder = Directory.CreateTempSubdirectory("moza-sdk-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task LiveValuesBecomeSdkSettingsWithTheBasesName()
    {
        // Each figure differs, so a row read from the wrong getter or band would show.
        var state = StateFile("MOZA R12", i => 11 + i);
        var (outcome, b) = await ReadBase(state);

        Assert.Null(outcome.Error);
        Assert.Equal("READY", outcome.Result!.ReadyState);
        Assert.Contains("getMotorPeakTorque", outcome.ProcessOutput, StringComparison.Ordinal);
        Assert.True(b.BaseConnected);
        Assert.Equal("MOZA R12", b.Base);
        Assert.Empty(b.NotRead);

        // 13 plain getters, the two angles and six bands.
        Assert.Equal(21, b.Settings.Count);
        var values = JsonDocument.Parse(state).RootElement.GetProperty("values");
        Assert.All(b.Settings, s =>
        {
            Assert.Equal(SourceKind.Sdk, s.Source.Kind);
            // Plain getters name themselves in Key; the objects put the getter in Section.
            var figure = s.Source.Section is null
                ? values.GetProperty(s.Source.Key)
                : values.GetProperty(s.Source.Section).GetProperty(s.Source.Key);
            Assert.Equal(figure.GetDouble(), s.Number);
        });
        Assert.Equal(1102d, b.Settings.Single(s => s.Id == "moza.steering_angle").Number);
    }

    [Fact]
    public async Task ABaseAnsweringZerosIsSwitchedOffWithNoLiveRows()
    {
        var (outcome, b) = await ReadBase(StateFile("MOZA R5", _ => 0));

        // The SDK answered every getter and still listed the base; only the base is silent.
        Assert.All(outcome.Result!.Values, v => Assert.Equal("NORMAL", v.Error));
        Assert.Contains(outcome.Result.Devices, d => d.Id == "PRODUCT_WHEELBASE" && d.Name == "MOZA R5");
        Assert.False(b.BaseConnected);
        Assert.Empty(b.Settings);
        Assert.Contains("switch the base on", Assert.Single(b.NotRead).Reason, StringComparison.Ordinal);
    }

    [Fact]
    public void AnAnswerThatIsNoNumberAddsNoRowAndTheOthersStay()
    {
        var b = new SnapshotBuilder(PathRedactor.None);
        MozaSdkReader.Read(b, Dump("""{"limitAngle":900,"gameMaxAngle":"900"}""", """{"EqualizerAmp13":null,"EqualizerAmp39":40}"""), null);
        Assert.Equal([("moza.eq_39hz", 40d), ("moza.max_torque", 80d), ("moza.steering_angle", 900d)],
            b.Settings.Select(s => (s.Id, s.Number!.Value)).OrderBy(s => s.Id, StringComparer.Ordinal));

        // An angle that is no number is a base that did not answer.
        var off = new SnapshotBuilder(PathRedactor.None);
        MozaSdkReader.Read(off, Dump("""{"limitAngle":"900"}""", "{}"), null);
        Assert.False(off.BaseConnected);

        static MozaSdkDumpResult Dump(string angle, string bands) => new(
            [new("getMotorLimitAngle", JsonDocument.Parse(angle).RootElement, "NORMAL"),
             new("getMotorEqualizerAmp", JsonDocument.Parse(bands).RootElement, "NORMAL"),
             new("getMotorFfbStrength", JsonDocument.Parse("true").RootElement, "NORMAL"),
             new("getMotorPeakTorque", 80, "NORMAL")],
            [], "READY", []);
    }

    [Fact]
    public void AFolderWithoutTheWholeSdkResolvesToNothing()
    {
        Assert.Null(MozaSdk.ResolveFolder(_folder));
        // The managed library alone is not enough: it needs its native libraries beside it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, MozaSdk.ManagedLibrary), Path.Combine(_folder, MozaSdk.ManagedLibrary));
        Assert.Null(MozaSdk.ResolveFolder(_folder));
    }

    private async Task<(MozaSdkDumpOutcome Outcome, SnapshotBuilder Builder)> ReadBase(string state)
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, MozaSdk.ManagedLibrary), Path.Combine(_folder, MozaSdk.ManagedLibrary));
        foreach (var native in MozaSdk.NativeLibraries)
        {
            File.WriteAllBytes(Path.Combine(_folder, native), []);
        }

        File.WriteAllText(Path.Combine(_folder, "moza-base.json"), state);
        var folder = MozaSdk.ResolveFolder(_folder);
        Assert.Equal(_folder, folder);

        var outcome = await new PitHouseMozaSdkDumper().DumpAsync(folder!, CancellationToken.None);
        var b = new SnapshotBuilder(PathRedactor.None);
        MozaSdkReader.Read(b, outcome.Result, outcome.Error);
        return (outcome, b);
    }

    /// <summary>The stand-in's state: the base's name and every getter's answer from <paramref name="figure"/>.</summary>
    private static string StateFile(string wheelbase, Func<int, int> figure)
    {
        var values = PitHouseMozaSdkDumper.Getters.Select((g, i) => (g, i)).ToDictionary(p => p.g, p => p.g switch
        {
            "getMotorLimitAngle" => new Dictionary<string, int> { ["limitAngle"] = figure(1091), ["gameMaxAngle"] = figure(889) },
            "getMotorEqualizerAmp" => Bands.Select((band, j) => (band, j)).ToDictionary(x => x.band, x => figure(100 + x.j)),
            _ => (object)figure(p.i),
        });
        return JsonSerializer.Serialize(new { wheelbase, values });
    }
}

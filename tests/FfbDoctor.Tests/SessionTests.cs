using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FfbDoctor.Bridge;
using FfbDoctor.Bridge.Sessions;
using FfbDoctor.Core.Telemetry;
using FfbDoctor.GameStub;

namespace FfbDoctor.Tests;

/// <summary>
/// Recording a drive: the bridge over the game stand-in, then the measuring, the advice and the
/// keeping of drives, each against figures worked out from what was driven.
/// </summary>
public sealed class SessionTests
{
    /// <summary>The share of the time driven (5 km/h or more) with |finalFF| at 0.98 or more, in percent.</summary>
    internal static double ClippingPct(IEnumerable<DriveSegment> script)
    {
        var driven = script.Where(s => s.SpeedKmh >= 5).ToList();
        return 100 * driven.Where(s => Math.Abs(s.Force) >= 0.98f).Sum(s => s.Seconds) / driven.Sum(s => s.Seconds);
    }

    [Fact]
    public async Task ADriveRecordedThroughTheBridgeIsMeasuredKeptAuditedListedAndDeleted()
    {
        TestHome.Fresh();
        // AC's own FFB gain at 90 %, so the suggestion has a figure to scale.
        TestHome.Write(Path.Combine("Documents", "Assetto Corsa", "cfg", "controls.ini"), "[STEER]\nFF_GAIN=0.9\n");
        // Out of the pits, then 0.8 of 2 s driven at the limit, once each way; the peak is 0.99.
        DriveSegment[] lap = [new(0.2, 0, 0), new(0.8, 140, 0.6f), new(0.4, 185, 0.99f), new(0.4, 90, -0.985f), new(0.4, 60, 0.45f)];
        var game = new ScriptedDrive(lap, "ks_mazda_mx5_cup", "magione");
        // Joined as Program.cs joins them, with the game's pages from the stand-in and no account service.
        var bridge = new TestBridge(openView: game.Open, limits: new DriveLimits { StatusInterval = TimeSpan.FromMilliseconds(100) });
        Task<JsonNode> Call(string method, string args) => bridge.Call(method, JsonNode.Parse(args));
        static string[] Gaps(JsonNode audit) => [.. audit["gaps"]!.AsArray().Select(g => (string)g!)];
        const string NoDrive = "no drive of this game was recorded";

        Assert.Contains(Gaps(await Call("runAudit", """{"game":"ac1"}""")), g => g.Contains(NoDrive, StringComparison.Ordinal));
        // The game is already running, so the recorder may have found its pages before the answer.
        var armed = await Call("startSession", """{"game":"ac1"}""");
        Assert.Equal("ac1", (string?)armed["game"]);
        Assert.Contains((string?)armed["state"], new[] { "waiting", "recording" });
        // The script plays from the moment the recorder opens the pages.
        for (var i = 0; i < 1000 && !game.Finished; i++) await Task.Delay(20);
        var live = await Call("getSessionStatus", "{}");
        Assert.Equal("recording", (string?)live["state"]);
        Assert.True((double)live["drivingSeconds"]! > 1);
        Assert.Contains(bridge.Events, e => (string?)e["evt"] == "session" && (string?)e["payload"]!["state"] == "recording");
        var drive = await Call("stopSession", "{}");

        Assert.Equal(ClippingPct(lap), (double)drive["clippingPct"]!, 1.5);
        Assert.Equal(0.99, (double)drive["peak"]!);
        Assert.Equal(("ks_mazda_mx5_cup", "magione"), ((string?)drive["car"], (string?)drive["track"]));
        // 40 % clipped is past what can be read, so the advice is the first step down from 90 %.
        var suggestion = drive["suggestion"]!;
        Assert.Equal(("ac1.ffb_gain", 0.8, "72 %"), ((string?)suggestion["settingId"], (double)suggestion["factor"]!, (string?)suggestion["suggested"]));

        var id = (string)drive["id"]!;
        var json = Path.Combine(SessionService.DefaultFolder(), id + ".json");
        var zip = Path.Combine(SessionService.DefaultFolder(), id + ".zip");
        Assert.Equal(id, JsonNode.Parse(File.ReadAllText(json))!["id"]!.GetValue<string>());
        var raw = SessionAnalysis.AnalyzeFile(zip);
        Assert.Equal((double)drive["clippingPct"]!, raw.ClippingPct, 0.1);
        Assert.Equal("magione", raw.Track);

        var audit = await Call("runAudit", """{"game":"ac1"}""");
        Assert.DoesNotContain(Gaps(audit), g => g.Contains(NoDrive, StringComparison.Ordinal));
        var clipping = audit["settings"]!.AsArray().Single(s => (string?)s!["id"] == "session.clipping_pct")!;
        Assert.Equal(((double)drive["clippingPct"]!).ToString("0.## '%'", CultureInfo.InvariantCulture), (string?)clipping["value"]);
        Assert.Equal(id, (string?)Assert.Single((await Call("listSessions", "{}")).AsArray())!["id"]);

        Assert.True((bool)(await Call("deleteSession", $$"""{"id":"{{id}}"}"""))["ok"]!);
        Assert.Empty((await Call("listSessions", "{}")).AsArray());
        Assert.False(File.Exists(json) || File.Exists(zip));
    }

    [Fact]
    public void TheAccumulatorWeighsWhatCountsAndTheAdviceFollowsTheMeasuredDrive()
    {
        var acc = new SessionAccumulator();
        for (var i = 0; i < 100; i++) acc.Add(i * 0.01, 0.5f, 100);
        // Over ±1 is counted clipped at 1; its 3 s gap to the next sample counts as ten steps.
        acc.Add(1.00, -1.2f, 100);
        acc.Add(4.00, float.NaN, 100);
        acc.Add(4.01, 0.3f, 3);
        acc.Complete();
        var m = SessionAnalysis.Measure(acc, "ac1", null, null, 4.02);
        Assert.Equal((1.1, 9.09, 1.0, 2L, 103), (m.DrivingSeconds, m.ClippingPct, m.Peak, acc.OutOfRangeSamples, m.Samples));
        Assert.Equal((0.9091, 0.0909), (m.Histogram[10], m.Histogram[19]));
        Assert.Equal((60.0, 1.1, 9.09), (m.SpeedBands[1].FromKmh, m.SpeedBands[1].Seconds, m.SpeedBands[1].ClippingPct));

        // Nothing driven: nothing to advise.
        var parked = Drive((5, 3, 0.5f));
        Assert.Null(GainAdvisor.Advise(parked));
        Assert.Contains(parked.Notes, n => n.Contains("never went faster", StringComparison.Ordinal));

        var raise = GainAdvisor.Advise(Drive((30, 100, 0.7f)))!;
        Assert.Equal("raise", raise.Kind);
        Assert.InRange(raise.Factor, 1.3, 1.4);

        // 1 s of 70 at the limit, in a last minute too short to be shown on its own.
        var strong = Drive((69, 100, 0.95f), (1, 100, 1f));
        Assert.Equal([0.0], strong.PerMinute);
        Assert.Equal(("keep", 1.0), (GainAdvisor.Advise(strong)!.Kind, GainAdvisor.Advise(strong)!.Factor));

        var lower = GainAdvisor.Advise(Drive((16, 100, 0.5f), (3, 100, 0.85f), (1, 100, 1f)))!;
        Assert.Equal("lower", lower.Kind);
        Assert.InRange(lower.Factor, GainAdvisor.MinEstimated, 0.95);

        var first = GainAdvisor.Advise(Drive((8, 100, 0.6f), (2, 100, -1f)))!;
        Assert.Equal(("first-step", GainAdvisor.FirstStep), (first.Kind, first.Factor));
    }

    [Fact]
    public void OldDrivesArePrunedAndDeleteRefusesIdsThatAreNotDriveNames()
    {
        TestHome.Fresh();
        var folder = Path.Combine(TestHome.Root, "drives");
        Directory.CreateDirectory(folder);
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        string At(string name) => Path.Combine(folder, name);
        // 31 older drives an hour apart; the newest two have their raw zips, 1 MiB and 10 bytes.
        var measured = Drive((1, 100, 0.5f));
        for (var k = 1; k <= 31; k++)
            File.WriteAllText(At($"old-{k:00}.json"), JsonSerializer.Serialize(
                SessionService.Build($"old-{k:00}", "ac1", DateTime.UtcNow.AddHours(-k), measured, []), json));
        using (var big = File.Create(At("old-01.zip"))) big.SetLength(1 << 20);
        File.WriteAllBytes(At("old-02.zip"), new byte[10]);
        static string[] Notes(string path) => [.. JsonNode.Parse(File.ReadAllText(path))!["notes"]!.AsArray().Select(n => (string)n!)];

        // Only the newest two keep their zips; past the newest 30 a drive goes whole.
        var first = Record(new SessionService(folder, openView: Game().Open) { KeepRaw = 2 });
        Assert.Equal(30, Directory.GetFiles(folder, "*.json").Length);
        Assert.False(File.Exists(At("old-30.json")) || File.Exists(At("old-31.json")));
        Assert.True(File.Exists(At(first + ".zip")) && File.Exists(At("old-01.zip")));
        Assert.False(File.Exists(At("old-02.zip")));
        Assert.Contains(SessionService.RawRemovedNote, Notes(At("old-02.json")));

        // Within the newest five, the zips that would take the total past the budget go.
        var second = Record(new SessionService(folder, openView: Game().Open) { MaxRawBytes = 1 << 20 });
        Assert.True(File.Exists(At(second + ".zip")) && File.Exists(At(first + ".zip")));
        Assert.False(File.Exists(At("old-01.zip")) || File.Exists(At("old-29.json")));
        Assert.Contains(SessionService.RawRemovedNote, Notes(At("old-01.json")));

        // Ids become file names: a path or a name past 64 characters is never looked for.
        var service = new SessionService(folder);
        var outside = TestHome.Write("outside.json", "{}");
        var longest = new string('a', 64);
        foreach (var id in new[] { longest, longest + "a" }) File.WriteAllText(At(id + ".json"), "{}");
        Assert.False(service.Delete("../outside") || service.Delete(longest + "a"));
        Assert.True(File.Exists(outside) && File.Exists(At(longest + "a.json")));
        Assert.True(service.Delete(longest));
    }

    private static ScriptedDrive Game() => new([new(0.1, 100, 0.5f)], "ks_bmw_m3_e30", "vallelunga");

    /// <summary>Arms a drive, lets the short script play and stops it; returns the drive's id.</summary>
    private static string Record(SessionService service)
    {
        service.Start("ac1");
        Thread.Sleep(300);
        return service.Stop().Id;
    }

    /// <summary>Stretches of (seconds, km/h, finalFF) fed at a 0.01 s step, then measured.</summary>
    private static SessionMetrics Drive(params (double Seconds, float Speed, float Ff)[] stretches)
    {
        var acc = new SessionAccumulator();
        var step = 0;
        foreach (var (seconds, speed, ff) in stretches)
            for (var n = 0; n < Math.Round(seconds * 100); n++) acc.Add(step++ * 0.01, ff, speed);
        acc.Complete();
        return SessionAnalysis.Measure(acc, "ac1", null, null, step * 0.01);
    }
}

/*
 * Runs the live audit on files written into the test home: an Assetto Corsa controls.ini, plus a
 * MOZA Pit House preset zip with the config.ini that names it. The first test calls runAudit twice
 * through the bridge and changes the steering lock between runs. It then compares the second
 * report with the first: score, previous score, the single change and the lock finding now
 * resolved. The second test drives PitHouseReader straight into a SnapshotBuilder to show that
 * preset values of the wrong JSON kind are skipped while the rest is read. PitHousePreset is
 * public so other tests can lay down the same preset.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Readers;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Tests;

public class AuditTests
{
    /// <summary>A Pit House preset the base has loaded: the .mzpreset zip and config.ini naming it.</summary>
    public static void PitHousePreset(string deviceParams, string devices = "[\"R5\"]")
    {
        var motor = Path.Combine(TestHome.Paths.Documents, "MOZA Pit House", "Presets", "Motor");
        Directory.CreateDirectory(motor);
        // The zip is disposed at the end of this block, which finishes the archive on disk before
        // anything reads it.
        using (var zip = ZipFile.Open(Path.Combine(motor, "p1.mzpreset"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("preset.json").Open()))
        {
            writer.Write($"{{\"id\":\"p1\",\"name\":\"Sunday\",\"devices\":{devices},\"deviceParams\":{deviceParams}}}");
        }

        TestHome.Write("Documents/MOZA Pit House/Presets/config.ini", "[LastUsedPreset]\nR5=p1\n[IsAutoLoadPreset]\nMotor=false\n");
    }

    /// <summary>
    /// Single throws unless exactly one setting carries the id.
    /// </summary>
    private static JsonObject Setting(JsonNode audit, string id) =>
        audit["settings"]!.AsArray().Single(s => s!["id"]!.GetValue<string>() == id)!.AsObject();

    [Fact]
    public async Task A_live_audit_reads_the_files_fires_rules_and_reports_what_changed_since()
    {
        TestHome.Fresh();
        // LOCK 900 in the game against 540 in the preset is the mismatch the first run should
        // flag.
        var controls = TestHome.Write("Documents/Assetto Corsa/cfg/controls.ini", "[STEER]\nFF_GAIN=0.8\nLOCK=900\n[FF_TWEAKS]\nMIN_FF=0.05\n");
        PitHousePreset("{\"maximumSteeringAngle\":540,\"gameForceFeedbackStrength\":100}");
        var bridge = new TestBridge();

        var first = await bridge.Call("runAudit", new { game = "ac1" });
        Assert.Equal(("live", "MOZA R5", "Sunday"), (first["dataSource"]!.GetValue<string>(), first["base"]!["model"]!.GetValue<string>(), first["pitHousePreset"]!.GetValue<string>()));
        // MIN_FF 0.05 is shown as "5 %".
        Assert.Equal(("5 %", "controls.ini [FF_TWEAKS] MIN_FF", "file"), Shown(Setting(first, "ac1.min_force")));
        Assert.Equal(("540 deg", "Pit House preset maximumSteeringAngle", "pithouse"), Shown(Setting(first, "moza.steering_angle")));
        var lockFinding = first["findings"]!.AsArray().Single(f => f!["ruleId"]!.GetValue<string>() == "ac1-steering-lock")!;
        // The lock finding cites two pieces of evidence.
        Assert.Equal(("critical", 2), (lockFinding["severity"]!.GetValue<string>(), lockFinding["evidence"]!.AsArray().Count));
        Assert.Equal("critical", first["layerStatus"]!["baseEffects"]!.GetValue<string>());
        // The critical lock finding costs 18 and another finding costs 2; the 18 goes away in the
        // second run and the 2 stays.
        Assert.Equal(100 - 18 - 2, first["score"]!.GetValue<int>());
        // The home is fresh, so there is no earlier audit to score against.
        Assert.Null(first["previousScore"]);
        Assert.Contains(first["gaps"]!.AsArray(), g => g!.GetValue<string>().StartsWith("AC1 install folder: Not found through Steam", StringComparison.Ordinal));

        // LOCK now matches the preset's 540.
        File.WriteAllText(controls, "[STEER]\nFF_GAIN=0.8\nLOCK=540\n[FF_TWEAKS]\nMIN_FF=0.05\n");
        var second = await bridge.Call("runAudit", new { game = "ac1" });
        // 80 is the first run's score.
        Assert.Equal(80, second["previousScore"]!.GetValue<int>());
        Assert.Equal(100 - 2, second["score"]!.GetValue<int>());
        // Exactly one setting changed, shown with its " deg" unit on both sides.
        var change = Assert.Single(second["changes"]!["items"]!.AsArray())!;
        Assert.Equal(("ac1.steer_lock", "900 deg", "540 deg"), (change["id"]!.GetValue<string>(), change["from"]!.GetValue<string>(), change["to"]!.GetValue<string>()));
        Assert.Contains(second["findings"]!.AsArray(), f => f!["ruleId"]!.GetValue<string>() == "ac1-steering-lock" && f["status"]!.GetValue<string>() == "resolved");
    }

    [Fact]
    public void A_preset_value_of_another_kind_is_passed_over_and_the_rest_is_read()
    {
        TestHome.Fresh();
        // roadGainV3_1 is a string, forceFeedbackMaping holds a value the reader does not take,
        // and devices mixes a number in beside "R5".
        PitHousePreset("{\"maximumSteeringAngle\":540,\"roadGainV3_1\":\"50\",\"forceFeedbackMaping\":7}", devices: "[\"R5\",1]");
        var b = new SnapshotBuilder(PathRedactor.None);
        new PitHouseReader(Path.Combine(TestHome.Paths.Documents, "MOZA Pit House", "Presets")).Read(b, GameId.Ac1);

        Assert.Equal(("MOZA R5", "Sunday"), (b.Base, b.PitHousePreset!.Name));
        Assert.Equal(540d, b.Settings.Single(s => s.Id == "moza.steering_angle").Number);
        // Both odd values are skipped, while the angle and the base are still read.
        Assert.DoesNotContain(b.Settings, s => s.Id is "moza.road_eq" or "moza.ffb_curve");
    }

    /// <summary>
    /// Gives the displayed value, the source text and the source kind.
    /// </summary>
    private static (string, string, string) Shown(JsonObject s) =>
        (s["value"]!.GetValue<string>(), s["source"]!.GetValue<string>(), s["sourceKind"]!.GetValue<string>());
}

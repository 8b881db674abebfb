/*
 * Covers support capture. startCapture copies config files from the test home into a zip with a
 * manifest of SHA-256 hashes and profile-free paths, and streams its log as events. cancelCapture
 * ends a capture as failed and leaves no file. FileCollector applies a source's include, exclude,
 * depth, size and count limits. The cancel test runs the game stub's scripted drive. In one case
 * it also runs a local Fanatec broker on a free port, swapping the capture's process scan and
 * listener so the capture takes its Fanatec branch. TestBridge.Captured returns events up to one
 * matching its predicate, and the tests read that match as the last item.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using FfbDoctor.Core.Capture;
using FfbDoctor.Core.Fanatec;
using FfbDoctor.Core.Processes;
using FfbDoctor.Core.Telemetry;
using FfbDoctor.FanatecBroker;
using FfbDoctor.GameStub;

namespace FfbDoctor.Tests;

public class CaptureTests
{
    [Fact]
    public async Task StartCaptureZipsTheHomesConfigFilesWithHashesAndNoProfilePath()
    {
        // Four files in the places the capture looks: two AC1 cfg files, the ACR Input.ini under
        // .local/share, and a Pit House preset.
        TestHome.Fresh();
        TestHome.Write("Documents/Assetto Corsa/cfg/controls.ini", "[FF]\nGAIN=0.85\nFILTER=0.2\n");
        TestHome.Write("Documents/Assetto Corsa/cfg/ff_post_process.ini", "[HEADER]\nENABLED=1\nTYPE=LUT\n");
        var input = TestHome.Write(".local/share/acr/Saved/Config/Windows/Input.ini", "[/script/dmengine.dminputsettings]\nForceFeedbackMultiplier=1.2\n");
        TestHome.Write("Documents/MOZA Pit House/Presets/Assetto Corsa.json", """{"ffbStrength":70,"damper":20}""");
        var bridge = new TestBridge();

        // startCapture answers at once, and the work then reports through events.
        Assert.True((bool)(await bridge.Call("startCapture", new { label = "support" }))["started"]!);
        var events = await bridge.Captured(e => (string?)e["type"] is "done" or "failed");

        var end = events[^1];
        Assert.Equal("done", (string?)end["type"]);
        // Every event before the final one is a line of log.
        Assert.All(events[..^1], e => Assert.Equal("line", (string?)e["type"]));
        var zipPath = (string)end["zip"]!;
        using var zip = ZipFile.OpenRead(zipPath);
        var texts = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        // Superset requires these entries and allows others beside them.
        Assert.Superset(new HashSet<string>
        {
            "manifest.json", "processes.json", "moza/devices.json", "capture-log.txt",
            "games/ac1/documents-cfg/controls.ini", "games/ac1/documents-cfg/ff_post_process.ini",
            "games/acrally/config/Windows/Input.ini", "moza/data/documents-moza-pit-house/Presets/Assetto Corsa.json",
        }, texts.Keys.ToHashSet());
        Assert.Equal(File.ReadAllText(input), texts["games/acrally/config/Windows/Input.ini"]);

        // Every collected file is listed with the hash of the bytes that went into the zip.
        var manifest = JsonNode.Parse(texts["manifest.json"])!;
        var files = manifest["files"]!.AsArray();
        // Four entries, one for each config file written; manifest, process, device and log
        // entries are not counted here.
        Assert.Equal(4, files.Count);
        foreach (var file in files)
        {
            using var bytes = zip.GetEntry((string)file!["zipPath"]!)!.Open();
            // The hash is taken over the entry as stored in the zip, in lower-case hex.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), (string?)file["sha256"]);
            // The home folder is replaced by %USERPROFILE%/ in every original path.
            Assert.StartsWith("%USERPROFILE%/", (string?)file["originalPath"]);
        }

        var found = manifest["sources"]!.AsArray().Where(s => (bool)s!["exists"]!).Select(s => (string)s!["id"]!);
        Assert.Superset(new HashSet<string> { "ac1.documents-cfg", "acrally.config", "moza.data.documents-moza-pit-house" }, found.ToHashSet());
        // The log the zip keeps is the lines the events carried, so the person saw what support gets.
        Assert.Equal(events[..^1].Select(e => (string)e["line"]!), texts["capture-log.txt"].TrimEnd('\n').Split('\n'));
        // The "2 file(s)" are the two AC1 cfg files.
        Assert.Contains("[found]   ac1.documents-cfg: 2 file(s)", texts["capture-log.txt"], StringComparison.Ordinal);
        // No text in the zip may contain the home root, in any letter case.
        Assert.All(texts, t => Assert.DoesNotContain(TestHome.Root, t.Value, StringComparison.OrdinalIgnoreCase));

        // revealPath accepts the zip but refuses the config file it was copied from.
        Assert.True((bool)(await bridge.Call("revealPath", new { path = zipPath }))["ok"]!);
        Assert.False((bool)(await bridge.Call("revealPath", new { path = input }))["ok"]!);
        // Opened records reveals too, so only the zip was shown.
        Assert.Equal([zipPath], bridge.Opened);
    }

    /// <summary>
    /// The two cases cancel at different points: during the countdown line before recording, or
    /// while the Fanatec listener is running.
    /// </summary>
    [Theory]
    [InlineData(false, "Recording starts in")]
    [InlineData(true, "Fanatec App: listening")]
    public async Task CancelCaptureEndsItAsFailedAndLeavesNoZip(bool fanatecRunning, string cancelAt)
    {
        TestHome.Fresh();
        // A game standing in the pits, so the capture reaches its countdown to recording.
        var game = new ScriptedDrive([new DriveSegment(60, 0, 0)], "ks_mazda_mx5_cup", "magione");
        // Or, before that, the Fanatec App's broker, listened to while its service is seen running.
        var port = FanatecTests.FreePort();
        await using var broker = await Broker.StartAsync(port, new Dictionary<string, string>());
        // The deps record is copied with only two members replaced: the process scan then reports
        // a FanatecService, and the listener is pointed at the local broker's port.
        var bridge = new TestBridge(openView: game.Open, captureWith: deps => !fanatecRunning ? deps : deps with
        {
            ScanProcesses = () => [new ProcessRecord("FanatecService", null, null, null, null, null, null)],
            ListenFanatec = async (time, ct) =>
            {
                // The listener's result is mapped into the shape the capture expects.
                var heard = await MqttListener.ListenAsync(FanatecApp.BrokerHost, port, FanatecApp.Topics, time, ct);
                return new FanatecLiveRead(heard.Messages, heard.Error, heard.ListenedFor);
            },
        });

        // The long delay keeps the capture in its countdown long enough to cancel it there.
        await bridge.Call("startCapture", new { sharedMemory = true, seconds = 5, delay = 60 });
        // Waits for the first line that starts with cancelAt, compared ordinally.
        await bridge.Captured(e => ((string?)e["line"])?.StartsWith(cancelAt, StringComparison.Ordinal) == true);
        Assert.True((bool)(await bridge.Call("cancelCapture"))["cancelled"]!);

        var end = (await bridge.Captured(e => (string?)e["type"] is "done" or "failed"))[^1];
        Assert.Equal("failed", (string?)end["type"]);
        // Nothing is running any more, so a second cancel reports false.
        Assert.False((bool)(await bridge.Call("cancelCapture"))["cancelled"]!);
        // Nothing half-written is left for someone to send.
        Assert.Empty(Directory.GetFiles(TestBridge.CaptureFolder));
    }

    [Fact]
    public void FileCollectorKeepsToTheSourcesLimits()
    {
        TestHome.Fresh();
        // a and b are 10 bytes and big is 60; skip.ini matches Exclude, notes.txt misses Include,
        // sub/deep is past MaxDepth 1, and Cache is an excluded folder matched regardless of case.
        var root = Path.Combine(TestHome.Root, "cfg");
        TestHome.Write("cfg/a.ini", "0123456789");
        TestHome.Write("cfg/b.ini", "0123456789");
        TestHome.Write("cfg/big.ini", new string('x', 60));
        TestHome.Write("cfg/skip.ini", "excluded by name");
        TestHome.Write("cfg/notes.txt", "not included");
        TestHome.Write("cfg/sub/c.ini", "0123456789");
        TestHome.Write("cfg/sub/deep/d.ini", "below MaxDepth");
        TestHome.Write("cfg/Cache/e.ini", "in an excluded folder");
        var source = new CaptureSource
        {
            Id = "t", Description = "t", Root = root, ZipFolder = "t",
            Include = ["*.INI"], Exclude = ["skip*"], MaxDepth = 1, ExcludeDirectories = ["cache"],
            MaxFileBytes = 50, MaxTotalBytes = 25,
        };

        // a and b make 20 bytes; big is over the 50-byte file limit; c would bring the total to
        // 30, over 25.
        var r = FileCollector.Collect(source);
        Assert.Equal(["a.ini", "b.ini"], r.Files.Select(f => f.RelativePath));
        Assert.Equal([("big.ini", "larger than 50 B"), ("c.ini", "source total over 25 B")],
            r.Skipped.Select(s => (Path.GetFileName(s.FullPath), s.Reason)));
        // Each line's last two-space field is the path. The listing holds every file in depth and
        // outside excluded folders, sorted, whatever Include and Exclude say, so notes.txt and
        // skip.ini appear while d.ini and e.ini do not.
        var listed = r.Listing!.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split("  ")[^1]);
        Assert.Equal(["a.ini", "b.ini", "big.ini", "notes.txt", "skip.ini", "sub/c.ini"], listed);

        // With MaxFiles 1 only a is kept, and both remaining 10-byte files, b and c, are skipped
        // for the count; big is filtered out by size before the count applies.
        var counted = FileCollector.Collect(source with { MaxTotalBytes = 1000, MaxFiles = 1 });
        Assert.Equal(["a.ini"], counted.Files.Select(f => f.RelativePath));
        Assert.Equal(["more than 1 files", "more than 1 files"], counted.Skipped.Where(s => s.Size == 10).Select(s => s.Reason));

        // ListingOnly collects and skips nothing but keeps the same listing.
        var listingOnly = FileCollector.Collect(source with { Mode = CaptureMode.ListingOnly });
        Assert.Equal((0, 0, r.Listing), (listingOnly.Files.Count, listingOnly.Skipped.Count, listingOnly.Listing));

        // A root that is a file collects that one file, named by itself.
        var single = FileCollector.Collect(source with { Root = Path.Combine(root, "sub", "c.ini") });
        Assert.Equal(("c.ini", 10L), (single.Files.Single().RelativePath, single.Files.Single().Size));

        // A missing root yields no listing and no files rather than an error.
        var missing = FileCollector.Collect(source with { Root = Path.Combine(root, "gone") });
        Assert.Equal((false, null, 0), (missing.Exists, missing.Listing, missing.Files.Count));
    }
}

using System.IO.Compression;
using System.Text;
using FfbDoctor.Core.Capture;
using FfbDoctor.Core.Processes;
using FfbDoctor.Core.Telemetry;
using FfbDoctor.GameStub;

namespace FfbDoctor.Tests;

/// <summary>A capture with shared memory on, over the game stand-in, read back as a drive.</summary>
public sealed class SharedMemoryTests
{
    [Fact]
    public async Task SharedMemoryCapturedIntoTheZipReadsBackAsTheScriptedDrive()
    {
        var paths = TestHome.Fresh();
        // 22 s of script played twenty times as fast: 5 of the 20 s driven at the limit.
        DriveSegment[] script = [new(2, 0, 0), new(10, 160, 0.7f), new(3, 230, 1f), new(5, 120, -0.4f), new(2, 80, -1f)];
        var game = new ScriptedDrive(script, "ks_ferrari_488_gt3", "monza", pace: 20);
        // The machine's wiring, but with the game's pages and its process running, so the pages are
        // put down to AC.
        var deps = CaptureDependencies.ForThisMachine("test", null, []) with
        {
            ScanProcesses = () => [new ProcessRecord("acs.exe", null, "game:ac1", "Assetto Corsa", null, null, null)],
            OpenSharedMemory = game.Open,
        };

        // Past the script's 1.1 s, with room for a busy machine (the drive waits for its reader).
        var result = await new CaptureRunner(deps).RunAsync(new CaptureOptions
        {
            OutputDirectory = Path.Combine(paths.Documents, "captures"),
            SharedMemory = true,
            SharedMemoryDuration = TimeSpan.FromSeconds(2.5),
        }, TextWriter.Null);

        Assert.True(game.Finished);
        var drive = SessionAnalysis.AnalyzeFile(result.ZipPath);
        Assert.Equal(SessionTests.ClippingPct(script), drive.ClippingPct, 1.5);
        Assert.Equal(("ac1", "ks_ferrari_488_gt3", "monza", 1.0), (drive.Game, drive.Car, drive.Track, drive.Peak));
        // The player's name never reaches the zip.
        using var zip = ZipFile.OpenRead(result.ZipPath);
        using var statik = new MemoryStream();
        zip.GetEntry("shm/acpmf_static.ffbshm")!.Open().CopyTo(statik);
        Assert.Equal(-1, statik.ToArray().AsSpan().IndexOf(Encoding.Unicode.GetBytes(game.Player.Split(' ')[1])));
    }
}

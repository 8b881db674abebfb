/*
 * Collects one game's machine inputs and passes them to SnapshotRunner.Take: running processes,
 * Steam apps, a MOZA SDK dump and a Fanatec live read. Process and Steam scans run only on Windows
 * and stay empty elsewhere. The Fanatec read depends on the process list, so processes are scanned
 * first. Take blocks on each async call, so the caller waits for all of them.
 */
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Processes;
using FfbDoctor.Core.Snapshot;
using FfbDoctor.Core.Steam;
using FfbDoctor.Core.Fanatec;

namespace FfbDoctor.Bridge;

/// <summary>Reads this machine's settings — the real work behind the bridge's <c>audit</c> verb.</summary>
public sealed class MachineSnapshots
{
    private readonly IMozaSdkDumper _dumper;
    private readonly IReadOnlyList<string> _sdkFolders;

    /// <param name="dumper">Asks the MOZA SDK directly.</param>
    /// <param name="sdkFolders">
    /// Places to look for the MOZA SDK, in order; the first that resolves is used.
    /// </param>
    public MachineSnapshots(IMozaSdkDumper dumper, IReadOnlyList<string> sdkFolders)
    {
        _dumper = dumper;
        _sdkFolders = sdkFolders;
    }

    /// <summary>One snapshot of the current user's machine for <paramref name="game"/>.</summary>
    public SettingsSnapshot Take(GameId game)
    {
        // Off Windows this list is empty, so the Fanatec check below never sees the app running.
        IReadOnlyList<ProcessRecord> processes = OperatingSystem.IsWindows()
            ? ProcessScanner.Scan()
            : [];

        IReadOnlyList<SteamApp> steamApps = [];
        if (OperatingSystem.IsWindows()
            && SteamLibrary.FindSteamRoot() is { } steamRoot)
        {
            steamApps = SteamLibrary.FindApps(SteamLibrary.FindLibraries(steamRoot));
        }

        MozaSdkDumpResult? dump = null;
        string? sdkReason = null;

        // Folders are tried in the given order and the first one that resolves wins; an empty list
        // gives null.
        string? sdkFolder = _sdkFolders.Select(MozaSdk.ResolveFolder).FirstOrDefault(f => f is not null);
        if (sdkFolder is null)
        {
            sdkReason = "The MOZA SDK is not installed next to FFB Doctor, so the base was not asked directly. Its values come from the Pit House preset on disk.";
        }
        else
        {
            // Blocks with no cancellation, so Take returns only after the dump completes.
            MozaSdkDumpOutcome outcome = _dumper.DumpAsync(
                sdkFolder, CancellationToken.None).GetAwaiter().GetResult();
            dump = outcome.Result;
            // A failed dump still yields a snapshot, with the error text as the reason; a
            // successful dump leaves the reason null.
            sdkReason = dump is null ? "The MOZA SDK reader failed: " + outcome.Error : null;
        }

        // Runs only when the Fanatec app is among the scanned processes, passing the listener a
        // 2.5-second span.
        FanatecLiveRead? fanatec = FanatecApp.IsRunning(processes)
            ? FanatecApp.ListenAsync(TimeSpan.FromSeconds(2.5)).GetAwaiter().GetResult()
            : null;

        return SnapshotRunner.Take(game, new SnapshotInputs
        {
            Paths = SystemPaths.ForCurrentUser(),
            ToolVersion = BridgeHost.Version,
            SteamApps = steamApps,
            SdkDump = dump,
            SdkMissingReason = sdkReason,
            Processes = processes,
            Fanatec = fanatec,
        });
    }
}

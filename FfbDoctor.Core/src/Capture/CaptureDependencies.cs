using FfbDoctor.Core.Fanatec;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Processes;
using FfbDoctor.Core.Steam;
using FfbDoctor.Core.Telemetry;

namespace FfbDoctor.Core.Capture;

/// <summary>Everything capture reaches the operating system through. The CLI builds this from
/// the real scanners; tests hand it fakes, which is why nothing in
/// <see cref="CaptureRunner"/> touches the filesystem, a process or the clock directly.
/// </summary>
public sealed record CaptureDependencies
{
    /// <summary>Well-known paths. The records directory is the capture destination: losing the
    /// "doctor watches that directory" convention for the sake of saving a keystroke would be
    /// the wrong trade.</summary>
    public required SystemPaths Paths { get; init; }

    /// <summary>Full process snapshot; [SteamGameClassifier] reads it to place "Running: ...".
    /// </summary>
    public required Func<IReadOnlyList<ProcessRecord>> ScanProcesses { get; init; }

    /// <summary>Captured as `moza-system.txt`. The second argument is the load-bearing one:
    /// without the redactor every user profile path inside it ships verbatim, and that rule has
    /// no other enforcement.</summary>
    public required Func<IReadOnlyList<ProcessRecord>, PathRedactor, MozaSystemInfo> ScanMoza { get; init; }

    /// <summary>
    /// Returns a nullable root, so callers must cope with no Steam install being found. It is
    /// injected like the other scanners so tests never search the real filesystem.
    /// </summary>
    public required Func<string?> FindSteamRoot { get; init; }

    /// <summary>Null when the named mapping is not there: the game is not to blame for not
    /// running, so that is recorded rather than fatal.</summary>
    public required Func<string, ISharedMemoryView?> OpenSharedMemory { get; init; }

    /// <summary>Business logic lives in [PitHouseMozaSdkDumper]; this is only the launch.
    /// Null means bare-wheel capture, which still produces a zip.</summary>
    public IMozaSdkDumper? MozaSdkDumper { get; init; }

    /// <summary>Listens for up to <c>duration</c> and returns the captured frames. CLI-only:
    /// the pipe is agent-wide and does not depend on the active profile, so whichever doctor
    /// run holds it owns it and the orchestrator is given no FFB.exe reader to slot it into.
    /// Null when Fanatec looks unwanted outright.</summary>
    public Func<TimeSpan, CancellationToken, Task<FanatecLiveRead>>? ListenFanatec { get; init; }

    /// <summary>Where the SDK is expected on this OS, in discovery order. Injected rather than
    /// computed here because Core does not know the platform, the environment, or whether a
    /// project checkout exists (Capture -> Ffb -> Moza is a one-way dependency). The CLI builds
    /// both lists.</summary>
    public IReadOnlyList<string> DefaultMozaSdkLocations { get; init; } = Array.Empty<string>();

    /// <summary>For `session.tool_version`, so a zip records which build produced it.</summary>
    public string ToolVersion { get; init; } = "dev";

    /// <summary>Start/end cue: "begin recording" is announced but
    /// never the ending, which later frames would cut short. kind is "start" or "end". Default
    /// is the Windows console beep; SSH and CI leave it silent when console output is
    /// redirected. Injected for the same reason [Sleep] is: tests must not make a sound.</summary>
    public Action<string> Beep { get; init; } = _ => { };

    /// <summary>The production wiring. Doctor's own capture keeps its `OperatingSystem guard;
    /// passing a null view there would make [ShmLookup] choke on a field it expects to be
    /// present.</summary>
    public static CaptureDependencies ForThisMachine(
        string toolVersion,
        IMozaSdkDumper? mozaSdkDumper,
        IReadOnlyList<string> defaultMozaSdkLocations)
    {
        // Shared memory is only opened on Windows; elsewhere the delegate returns null, which
        // capture records as a missing mapping rather than failing. The out value from TryOpen is
        // discarded, so only a null view reaches the orchestrator. The beep is guarded the same
        // way, because Console.Beep with a frequency and duration is supported only on Windows in
        // .NET. A "start" cue is a short high tone, 880 Hz for 150 ms. Any other kind, including
        // "end", gets a longer low tone, 440 Hz for 400 ms, so the two can be told apart by ear.
        // ListenFanatec is always wired here, so it is null only when a caller builds the record
        // without it.
        return new CaptureDependencies
        {
            Paths = SystemPaths.ForCurrentUser(),
            ScanProcesses = ProcessScanner.Scan,
            ScanMoza = MozaSystemScanner.Scan,
            FindSteamRoot = SteamLibrary.FindSteamRoot,
            OpenSharedMemory = name => OperatingSystem.IsWindows()
                ? WindowsSharedMemoryView.TryOpen(name, out _)
                : null,
            MozaSdkDumper = mozaSdkDumper,
            ListenFanatec = FanatecApp.ListenAsync,
            DefaultMozaSdkLocations = defaultMozaSdkLocations,
            ToolVersion = toolVersion,
            Beep = kind => { if (OperatingSystem.IsWindows()) Console.Beep(kind == "start" ? 880 : 440, kind == "start" ? 150 : 400); },
        };
    }
}

/*
 * Produces one diagnostic zip per run by running a fixed sequence of stages and passing data
 * forward. The process scan yields running games, which later decide how shared-memory recordings
 * are tagged. Steam discovery and the MOZA scan feed the config-file sources, and the Fanatec
 * listen uses the process list. Each stage writes into one `CaptureBundle` and reports through one
 * `CaptureLog`, and both share a redactor built from the user profile path. Most stages only log a
 * warning when they fail, but cancellation deletes the half-written zip and is rethrown. On
 * success the bundle is finished and a `CaptureResult` carries the zip path, warnings, quick looks
 * and the MOZA SDK result.
 */
using System.Globalization;
using System.IO.Compression;
using FfbDoctor.Core.Fanatec;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Processes;
using FfbDoctor.Core.Steam;
using FfbDoctor.Core.Telemetry;

namespace FfbDoctor.Core.Capture;

/// <summary>
/// Runs a capture: scans processes and Steam, collects the FFB route's files,
/// records the shared memory streams while you drive, and seals it into a zip.
/// The platform pieces are injected through <see cref="CaptureDependencies"/>.
/// </summary>
public sealed class CaptureRunner
{
    /// <summary>How long the Fanatec App's local broker is listened to.</summary>
    public static readonly TimeSpan FanatecListenTime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Supplies every platform-specific operation (process scan, Steam lookup, MOZA scan, shared
    /// memory, listeners, beep), so this class holds no platform code of its own.
    /// </summary>
    private readonly CaptureDependencies _deps;

    public CaptureRunner(CaptureDependencies deps)
    {
        // A null dependency set fails at construction rather than partway through a capture.
        _deps = deps ?? throw new ArgumentNullException(nameof(deps));
    }

    public async Task<CaptureResult> RunAsync(
        CaptureOptions options,
        TextWriter console,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The same redactor goes to the log, the bundle and the manifest's `mozaSdk` option, so
        // paths under the user profile are handled alike everywhere they appear.
        var redactor = new PathRedactor(_deps.Paths.UserProfile);
        var log = new CaptureLog(console, redactor);

        // Local time is used for the file name, while the manifest stores the same instant as UTC.
        var created = DateTime.Now;
        var zipPath = UniqueZipPath(options.OutputDirectory, created, options.Label);
        var manifest = new CaptureManifest
        {
            ToolVersion = _deps.ToolVersion,
            CreatedUtc = created.ToUniversalTime(),
            Label = options.Label,
            Options = new Dictionary<string, string>
            {
                ["sharedMemory"] = options.SharedMemory ? "on" : "off",
                ["sharedMemorySeconds"] = options.SharedMemoryDuration.TotalSeconds.ToString(CultureInfo.InvariantCulture),
                ["delaySeconds"] = options.Delay.TotalSeconds.ToString(CultureInfo.InvariantCulture),
                ["pollIntervalMs"] = options.PollIntervalMs.ToString(CultureInfo.InvariantCulture),
                ["mozaSdk"] = options.MozaSdkPath is null ? "auto" : redactor.Redact(options.MozaSdkPath),
            },
        };

        log.Info("FFB Doctor capture " + _deps.ToolVersion);
        log.Info("Writing " + zipPath);

        using var bundle = new CaptureBundle(zipPath, manifest, redactor);

        // Starts empty so that if the scan throws inside `Stage`, the game detection and reporting
        // below still run and simply find nothing.
        IReadOnlyList<ProcessRecord> processes = [];
        Stage(log, "process scan", () =>
        {
            processes = _deps.ScanProcesses();
            bundle.AddJson("processes.json", processes, "Running processes; known games, MOZA software and FFB tools are tagged with a category");
        });

        // A category such as `game:xyz` yields the key `xyz`, and `Distinct` collapses several
        // processes of one game into one entry.
        var runningGames = processes.Where(p => p.Category?.StartsWith("game:", StringComparison.Ordinal) == true)
            .Select(p => p.Category![("game:".Length)..])
            .Distinct()
            .ToList();
        // The manifest is filled in after the bundle was created, so it is still being changed
        // while stages run.
        manifest.DetectedGames.AddRange(runningGames);
        ReportProcesses(log, processes, runningGames, options);

        // These stay null or empty if discovery fails or finds nothing, and the catalog below is
        // then built without Steam data.
        string? steamRoot = null;
        IReadOnlyList<SteamApp> steamApps = [];
        Stage(log, "Steam discovery", () =>
        {
            // An explicit `--steam` folder replaces automatic discovery.
            steamRoot = options.SteamRoot ?? _deps.FindSteamRoot();
            if (steamRoot is null)
            {
                log.Warn("Steam not found; pass --steam <folder> or the game folders (--ac1, --acevo, --acrally).");
                return;
            }

            steamApps = SteamLibrary.FindApps(SteamLibrary.FindLibraries(steamRoot));
            foreach (var relevant in steamApps.Where(CaptureSourceCatalog.IsRelevantSteamApp))
            {
                log.Info($"Steam: {relevant.Name} (app {relevant.AppId}, build {relevant.BuildId ?? "?"}) at {relevant.InstallPath}");
            }
        });

        // If the MOZA scan throws, `moza` stays null and the environment gets no Pit House
        // folders.
        MozaSystemInfo? moza = null;
        Stage(log, "MOZA registry scan", () =>
        {
            moza = _deps.ScanMoza(processes, redactor);
            bundle.AddJson("moza/devices.json", moza, "Pit House installs, MOZA USB/HID device nodes (VID 346E), COM ports, DirectInput OEM entries");
            foreach (var install in moza.PitHouseInstalls)
            {
                log.Info($"Pit House: {install.DisplayName} {install.Version} ({install.FoundBy})");
            }

            log.Info($"MOZA USB/HID device entries: {moza.UsbDevices.Count}");
        });

        log.Info("Config files:");
        var environment = new CaptureEnvironment
        {
            Paths = _deps.Paths,
            SteamRoot = steamRoot,
            SteamApps = steamApps,
            InstallOverrides = options.InstallOverrides,
            PitHouseInstallDirs = moza is null ? [] : MozaSystemScanner.InstallFolders(moza),
            ExtraPaths = options.ExtraPaths,
        };
        // Each source runs in its own `Stage`, so a source that throws is logged under its `Id`
        // and the remaining sources are still collected.
        foreach (var source in CaptureSourceCatalog.Build(environment))
        {
            Stage(log, source.Id, () => bundle.AddCollected(FileCollector.Collect(source), log));
        }

        MozaSdkDumpResult? mozaSdkResult;
        // Stays empty when shared memory is off or its stage fails, and is returned as is.
        var looks = new List<ShmQuickLook>();
        try
        {
            // The MOZA SDK and Fanatec steps are not wrapped in `Stage`; they catch their own
            // errors but let cancellation reach the handler below.
            mozaSdkResult = await ReadMozaSdkAsync(options, bundle, log, cancellationToken).ConfigureAwait(false);

            // The Fanatec App's local broker, only listened to while the app is running.
            await ListenFanatecAsync(processes, bundle, log, cancellationToken).ConfigureAwait(false);

            // Shared memory is recorded last, after the other reads, and this is where the
            // user-facing delay and beeps happen.
            if (options.SharedMemory)
            {
                Stage(log, "shared memory", () => looks.AddRange(RecordSharedMemory(options, bundle, log, runningGames, cancellationToken)));
            }
            else
            {
                log.Info("Shared memory: skipped (--no-shm).");
            }

            log.Info(string.Empty);
            log.Info("Review the zip before sharing it: logs and configs can contain your Steam or player name.");
            // A cancel that a stage swallowed still ends the capture here.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // A cancelled capture ends as failed, wherever the cancel lands, and leaves no zip
            // without its manifest behind.
            bundle.Dispose();
            File.Delete(zipPath);
            throw;
        }

        // Only reached when no cancellation occurred, so a returned path always points at a
        // finished bundle.
        bundle.Finish(log);

        return new CaptureResult(zipPath, log.Warnings, looks, mozaSdkResult);
    }

    /// <summary>
    /// Logs what the process scan means for this capture and warns about conditions that make the
    /// capture less useful. It does not change any state.
    /// </summary>
    private static void ReportProcesses(
        CaptureLog log,
        IReadOnlyList<ProcessRecord> processes,
        List<string> runningGames,
        CaptureOptions options)
    {
        // Tagged processes are listed once per name, ignoring case, and anything whose name starts
        // with `steam` is left out.
        foreach (var tagged in processes
            .Where(p => p.Category is not null && !p.Name.StartsWith("steam", StringComparison.OrdinalIgnoreCase))
            .DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            log.Info($"Running: {tagged.Name} [{tagged.Category}] {tagged.Note}");
        }

        // With no game, the warning differs depending on whether a shared-memory recording will
        // still be attempted.
        if (runningGames.Count == 0)
        {
            log.Warn(options.SharedMemory
                ? "No supported game is running, so shared memory will be empty. Start the game and get on track for telemetry."
                : "No supported game is running.");
        }
        else if (runningGames.Count > 1)
        {
            // Several games at once is flagged because their shared mapping names cannot be told
            // apart; `GameForMapping` then reports them as ambiguous.
            log.Warn("More than one game is running (" + string.Join(", ", runningGames) + "); AC1, ACC and AC Rally share mapping names.");
        }

        if (!processes.Any(p => p.Category == "moza"))
        {
            log.Warn("Pit House is not running. Its per-game preset is chosen when a game starts, and the MOZA SDK needs it.");
        }

        foreach (var tool in processes.Where(p => p.Category == "ffb-tool"))
        {
            log.Warn(tool.Name + " is running and can shape or grab FFB (" + tool.Note + ").");
        }
    }

    /// <summary>
    /// Save what the Fanatec App's service publishes on its local MQTT broker while
    /// the app is running. Listen-only: nothing is sent to the base.
    /// </summary>
    private async Task ListenFanatecAsync(
        IReadOnlyList<ProcessRecord> processes,
        CaptureBundle bundle,
        CaptureLog log,
        CancellationToken ct)
    {
        // A null listener means the current platform provides none, and the step is skipped
        // without any log line.
        if (_deps.ListenFanatec is null)
        {
            return;
        }

        if (!FanatecApp.IsRunning(processes))
        {
            log.Info("Fanatec App: not running, so its broker was not asked.");
            return;
        }

        log.Info($"Fanatec App: listening on its local broker for {FanatecListenTime.TotalSeconds:0} s (listen-only, nothing is sent to the base)...");

        try
        {
            // Cancellation from the listener propagates; any other exception becomes a warning in
            // the catch below.
            var read = await _deps.ListenFanatec(FanatecListenTime, ct).ConfigureAwait(false);
            bundle.AddJson(
                "fanatec/mqtt-messages.json",
                read,
                "Messages the Fanatec App's service published to its UI on the local MQTT broker (FFB Doctor only listened)");

            // The messages file is written before this check, so a partial read with an error is
            // still kept in the zip.
            if (read.Error is not null)
            {
                log.Warn(read.Error);
                return;
            }

            log.Info($"Fanatec App: heard {read.Messages.Count} message(s) on {read.Messages.Select(m => m.Topic).Distinct().Count()} topic(s).");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.Warn("Fanatec App: " + e.Message);
        }
    }

    /// <summary>
    /// The official MOZA SDK gives a structured wheelbase snapshot (read-only
    /// getters). The dumper does the reading; this saves its output and its
    /// result, and reports what came out.
    /// </summary>
    private async Task<MozaSdkDumpResult?> ReadMozaSdkAsync(
        CaptureOptions options,
        CaptureBundle bundle,
        CaptureLog log,
        CancellationToken ct)
    {
        // An explicit path is resolved on its own; otherwise the default locations are tried in
        // order and the first that resolves wins.
        var folder = options.MozaSdkPath is not null
            ? MozaSdk.ResolveFolder(options.MozaSdkPath)
            : _deps.DefaultMozaSdkLocations.Select(MozaSdk.ResolveFolder).FirstOrDefault(f => f is not null);

        if (folder is null)
        {
            // A bad explicit path is a warning because the user asked for it; an absent SDK in
            // auto mode is only informational.
            if (options.MozaSdkPath is not null)
            {
                log.Warn($"--moza-sdk: no x64 {MozaSdk.ManagedLibrary} + {string.Join(" + ", MozaSdk.NativeLibraries)} found under {options.MozaSdkPath}.");
            }
            else
            {
                log.Info("MOZA SDK: not provided, so live base settings were not read (see README: --moza-sdk).");
            }

            return null;
        }

        if (_deps.MozaSdkDumper is null)
        {
            log.Warn("MOZA SDK found but no reader is available in this build.");
            return null;
        }

        log.Info("MOZA SDK: reading wheelbase parameters via " + folder + " (takes ~10 s)...");
        try
        {
            var outcome = await _deps.MozaSdkDumper.DumpAsync(folder, ct).ConfigureAwait(false);
            // Reader output is saved only when it is non-empty, while `Error` and `Result` are
            // handled independently, so a run can produce a log, an error and a result together.
            if (outcome.ProcessOutput.Length > 0)
            {
                bundle.AddText(
                    "moza/sdk-dump.log",
                    outcome.ProcessOutput,
                    "Output of the MOZA SDK reader process");
            }

            if (outcome.Error is not null)
            {
                log.Warn("MOZA SDK: " + outcome.Error);
            }

            var result = outcome.Result;
            if (result is not null)
            {
                bundle.AddJson(
                    "moza/sdk-dump.json",
                    result,
                    "Wheelbase parameters read through the official MOZA SDK (read-only getters)");
                // Only values whose `Error` equals `NORMAL` count as read. For example, 12 values
                // with 9 `NORMAL` log as 9/12.
                var responded = result.Values.Count(v => v.Error == "NORMAL");
                log.Info($"MOZA SDK: {responded}/{result.Values.Count} parameters read; ready state {result.ReadyState ?? "?"}.");
                foreach (var problem in result.Errors)
                {
                    log.Warn("MOZA SDK: " + problem);
                }

                if (responded == 0)
                {
                    log.Warn("MOZA SDK returned no values. Is Pit House running and the base connected?");
                }
            }

            // The result is returned even when `outcome.Error` was set, so callers may get both a
            // warning and data.
            return outcome.Result;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.Warn("MOZA SDK: " + e.Message);
            return null;
        }
    }

    private List<ShmQuickLook> RecordSharedMemory(
        CaptureOptions options,
        CaptureBundle bundle,
        CaptureLog log,
        List<string> runningGames,
        CancellationToken ct)
    {
        // Every opened view is collected here so the `finally` block disposes it, on the early
        // return and on exceptions alike.
        var views = new List<ISharedMemoryView>();
        try
        {
            foreach (var mapping in SharedMemoryNames.All)
            {
                // A null view means that mapping is not currently present; missing mappings are
                // skipped without comment.
                var view = _deps.OpenSharedMemory(mapping);
                if (view is not null)
                {
                    views.Add(view);
                }
            }

            if (views.Count == 0)
            {
                log.Info("Shared memory: no game mappings found (game not running, or not loaded into a session yet).");
                return [];
            }

            log.Info("Shared memory: found " + string.Join(", ", views.Select(v => $"{SharedMemoryNames.ShortName(v.Name)} ({v.Size} B)")) + ".");
            if (options.Delay > TimeSpan.Zero)
            {
                log.Info($"Recording starts in {options.Delay.TotalSeconds:0} s: switch to the game and drive. A beep marks start and end.");
                // Waits for the delay or until cancellation, whichever comes first, without
                // throwing; the token is checked again later in `RunAsync`.
                ct.WaitHandle.WaitOne(options.Delay);
            }

            log.Info($"Recording shared memory for {options.SharedMemoryDuration.TotalSeconds:0.#} s...");
            _deps.Beep?.Invoke("start");
            // Each mapping is tagged with a game key, or with null or an `ambiguous:` label,
            // through `GameForMapping` and the running-games list.
            var recordings = SharedMemorySampler.Record(
                views,
                options.SharedMemoryDuration,
                options.PollIntervalMs,
                mapping => GameForMapping(mapping, runningGames),
                ct);
            _deps.Beep?.Invoke("end");

            var looks = new List<ShmQuickLook>();
            foreach (var recording in recordings)
            {
                // Player names are removed before anything is written or analysed, so both the raw
                // entry and the quick look use the cleaned recording.
                var cleaned = ShmAnalysis.RedactPlayerNames(recording);
                var shortName = SharedMemoryNames.ShortName(cleaned.Header.Mapping);
                // The entry is disposed before the next one is opened, so each recording is fully
                // written to its own `shm/<shortName>.ffbshm` entry.
                using (var entry = bundle.OpenEntry("shm/" + shortName + ".ffbshm", "Raw " + cleaned.Header.Mapping + " samples (format: see ShmRecording)"))
                {
                    cleaned.WriteTo(entry);
                }

                var quickLook = ShmAnalysis.QuickLook(cleaned);
                looks.Add(quickLook);
                log.Info("  " + Describe(quickLook));
                foreach (var note in quickLook.Notes)
                {
                    log.Info("    note: " + note);
                }
            }

            bundle.AddJson(
                "shm/summary.json",
                looks,
                "Provisional decode of the recordings (offsets from published docs, to be verified)");
            LogSession(recordings, log);
            return looks;
        }
        finally
        {
            foreach (var view in views)
            {
                view.Dispose();
            }
        }
    }

    /// <summary>
    /// The short, useful answer for a physics recording: how long you drove and
    /// how often the force was clipped. Quiet when there is no physics recording
    /// with samples.
    /// </summary>
    internal static void LogSession(IReadOnlyList<ShmRecording> recordings, CaptureLog log)
    {
        // Picks the non-empty recording whose short name ends in `physics` and has the most
        // samples, and ignores the others.
        var physics = recordings
            .Where(r => SharedMemoryNames.ShortName(r.Header.Mapping).EndsWith("physics", StringComparison.Ordinal) && r.Samples.Count > 0)
            .OrderByDescending(r => r.Samples.Count)
            .FirstOrDefault();
        if (physics is null)
        {
            return;
        }

        var shortName = SharedMemoryNames.ShortName(physics.Header.Mapping);
        // Strips `physics` from the end of the short name, so a short name `xphysics` gives prefix
        // `x` and the matching static recording is looked up as `xstatic`, which may be absent.
        var prefix = shortName[..^"physics".Length];
        var statics = recordings.FirstOrDefault(r => SharedMemoryNames.ShortName(r.Header.Mapping) == prefix + "static");
        // The 5 is the same figure the no-driving message below reports as km/h, so the two should
        // change together.
        var session = SessionAnalysis.Analyze(physics, statics, 5);
        var invariant = CultureInfo.InvariantCulture;
        log.Info(session.DrivingSeconds > 0
            ? $"Session: {(session.DrivingSeconds / 60.0).ToString("0.#", invariant)} min of driving, clipped {session.ClippingPct.ToString("0.##", invariant)} % of the time, peak {session.Peak.ToString("0.###", invariant)} (provisional offsets; 'ffbdoctor session <zip>' for the force spread)."
            : "Session: no driving in this recording (speed stayed under 5 km/h).");
        // Notes containing `never went faster` are dropped, leaving that case to the Session line
        // above.
        foreach (var note in session.Notes.Where(n => !n.Contains("never went faster", StringComparison.Ordinal)))
        {
            log.Info("    note: " + note);
        }
    }

    /// <summary>Mapping name to game key. Different per-game files carry the same mapping.</summary>
    internal static string? GameForMapping(string mapping, IReadOnlyList<string> runningGames)
    {
        // ACE mappings are distinctive, so we can say which game is reporting.
        if (mapping.StartsWith(KnownGames.AcEvoPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // An AC EVO mapping is attributed only when AC EVO is among the running games;
            // otherwise it is null even if other games run.
            return runningGames.Contains(KnownGames.AcEvo.Key) ? KnownGames.AcEvo.Key : null;
        }

        // AC1/ACC/AC Rally reuse the same mapping names, so they are shared rather than guessed.
        var candidates = runningGames.Where(g => g != KnownGames.AcEvo.Key).ToList();
        // For the shared names, AC EVO is left out of the candidates. One candidate is returned as
        // is, none gives null, and for example `a` and `b` give `ambiguous:a+b`.
        return candidates.Count switch
        {
            0 => null,
            1 => candidates[0],
            _ => "ambiguous:" + string.Join('+', candidates),
        };
    }

    /// <summary>
    /// Builds one log line for a quick look: the mapping is padded to 20 characters and the sample
    /// count to 6, then the fields follow.
    /// </summary>
    internal static string Describe(ShmQuickLook look)
    {
        var head = $"{look.Mapping,-20} {look.Samples,6} changes ({look.ChangesPerSecond:0.#}/s)";
        // A `finalFfMin` field marks a physics-style decode, which gets a fixed layout of packet
        // rate, force range, clipping share and top speed.
        if (look.Fields.ContainsKey("finalFfMin"))
        {
            return $"{head}  packets {R("packetRateHz", "0.#")}/s  finalFF {R("finalFfMin", "0.00")}..{R("finalFfMax", "0.00")}  " +
                $"|ff|>=0.98 in {R("clippingPct", "0.#")}% of samples  speed max {R("speedKmhMax", "0")} km/h";
        }

        // For other mappings every field is printed as `key=value`; sequences of strings are
        // joined with `/`, and a plain string, which is not a sequence of strings, goes through
        // `Convert.ToString`.
        var tail = string.Join("  ", look.Fields.Select(kv => kv.Key + "=" + (kv.Value as IEnumerable<string> is { } list ? string.Join('/', list) : Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
        // Trimming removes the trailing spaces left when there are no fields.
        return (head + "  " + tail).TrimEnd();

        // Formats a field in invariant culture with the given pattern, and gives `?` when the key
        // is missing or the value is not formattable.
        string R(string key, string format = "0.###")
        {
            return look.Fields.TryGetValue(key, out var value) && value is IFormattable number
                ? number.ToString(format, CultureInfo.InvariantCulture)
                : "?";
        }
    }

    // One faulting source must not abort the capture.
    private static void Stage(CaptureLog log, string name, Action action)
    {
        // Every exception is caught, cancellation included, which is why `RunAsync` checks the
        // token again after the stages.
        try
        {
            action();
        }
        catch (Exception e)
        {
            log.Warn($"{name} failed: {e.GetType().Name}: {e.Message}");
        }
    }

    // Never overwrites an earlier capture, even if two start in the same second.
    private static string UniqueZipPath(string directory, DateTime created, string? label)
    {
        // The trimmed label has every character other than an ASCII letter, digit, `-` or `_`
        // replaced with `-`. For example, `my run!` becomes the suffix `-my-run-`.
        var suffix = string.IsNullOrWhiteSpace(label) ? string.Empty : "-" + new string(label.Trim().Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
        var stem = "ffb-capture-" + created.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + suffix;
        var path = Path.Combine(directory, stem + ".zip");
        // The first collision uses `-2`, then `-3` and so on, so the name without a number is the
        // first capture of that second.
        var attempt = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(directory, $"{stem}-{attempt}.zip");
            attempt++;
        }

        // The full path is returned so the log line and the `CaptureResult` name the file
        // unambiguously, even for a relative output directory.
        return Path.GetFullPath(path);
    }
}

using System.Globalization;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Snapshot;
using FfbDoctor.Core.Telemetry;
using System.Text.Json;

namespace FfbDoctor.Bridge.Sessions;

/// <summary>
/// Records a drive, and keeps it as a small JSON file + the raw zip.
/// </summary>
public sealed class SessionService
{
    /// <summary>The most drives to keep.</summary>
    public const int Keep = 30;
    /// <summary>Why a drive has a JSON file but no zip.</summary>
    public const string RawRemovedNote = "The raw recording of this drive was removed to save space; the measurements stay.";
    public const string RawNotSavedNote = "The raw recording of this drive could not be saved; the measurements stay.";

    private readonly string _folder;
    private readonly Func<string, IReadOnlyList<Setting>>? _settingsAtStart;
    private readonly Func<string, ISharedMemoryView?>? _open;
    private readonly DriveLimits? _limits;
    private Active? _active;
    private readonly object _gate = new();
    private volatile SessionStatus _status = SessionStatus.Idle;

    public SessionService(string? folder = null, Func<string, IReadOnlyList<Setting>>? settingsAtStart = null,
        Func<string, ISharedMemoryView?>? openView = null, DriveLimits? limits = null)
    {
        _folder = folder ?? DefaultFolder();
        _settingsAtStart = settingsAtStart;
        _open = openView ?? OpenWindowsView;
        _limits = limits;
        ClearLeftovers();
    }

    /// <summary>A drive recorded more recently than this is the one the latest-drive line is built on.</summary>
    public static readonly TimeSpan DriveCountsFor = TimeSpan.FromDays(14);

    public event Action<SessionStatus>? Changed;

    public SessionStatus Status => _status;

    /// <summary>How many of the newest drives keep the raw recording.</summary>
    public int KeepRaw { get; init; } = 5;

    /// <summary>How much raw recording to keep altogether.</summary>
    public long MaxRawBytes { get; init; } = 1L << 30;

    /// <summary>Where drives are kept by default.</summary>
    public static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FFB Doctor", "sessions");

    /// <summary>Arms a drive for the named game.</summary>
    public SessionStatus Start(string game)
    {
        var info = KnownGames.All.FirstOrDefault(g => g.Key == game && g.IsSupported)
                   ?? throw new BridgeException($"Unknown game '{game}'.");
        lock (_gate)
        {
            // Starting the same game again while armed returns the current status rather than a
            // second recorder; a different game is refused.
            if (_active is { } current)
            {
                if (current.Game != game) throw new BridgeException("A drive is already being recorded. Stop it before starting another.");
                return _status;
            }
            Directory.CreateDirectory(_folder);
            var id = NewId(game);
            var recorder = new DriveRecorder(game, info.SharedMemoryPrefix, Path.Combine(_folder, id + ".parts"), _open!, _limits);
            var read = _settingsAtStart;
            // Reading the gains runs off the caller's thread so Start returns at once; with no
            // reader the drive keeps an empty gain list.
            var gains = read is null
                ? Task.FromResult<IReadOnlyList<Setting>>(Array.Empty<Setting>())
                : Task.Run(() => ReadGains(game, read));
            var active = new Active(id, game, DateTime.UtcNow, recorder, gains);
            // The recorder's status reaches Changed through Map, so subscribers see "waiting" or
            // "recording" and never the recorder's own states.
            recorder.Changed += status => Publish(Map(active, status));
            _active = active;
            recorder.Start();
            // Published after the recorder starts, so this status follows whatever the recorder
            // reported while starting.
            Publish(new SessionStatus("waiting", game, null, 0, null, null, null));
            return _status;
        }
    }

    /// <summary>Stops the drive being recorded, measures and keeps it, and returns it.</summary>
    public RecordedSession Stop()
    {
        lock (_gate)
        {
            var active = _active ?? throw new BridgeException("No drive is being recorded.");
            try
            {
                var metrics = active.Recorder.Stop();
                // A drive with nothing measured says so and is not kept: it would stand in the
                // next audit as a drive of 0 minutes.
                if (metrics.DrivingSeconds <= 0)
                {
                    return Build(active.Id, active.Game, active.ArmedUtc, metrics, Array.Empty<Setting>());
                }

                var notes = new List<string>();
                try
                {
                    active.Recorder.SaveBundle(ZipPath(active.Id));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    TryDelete(ZipPath(active.Id));
                    notes.Add(RawNotSavedNote + " " + Plain(e) + ".");
                }

                // The gains were read when the drive was armed; a reader still busy after GainsWait
                // leaves the drive without them rather than holding up the result.
                var gains = active.Gains.Wait(GainsWait) && active.Gains.IsCompletedSuccessfully
                    ? active.Gains.Result
                    : Array.Empty<Setting>();
                var session = Build(active.Id, active.Game, active.Recorder.Status.StartedUtc ?? active.ArmedUtc, metrics, gains);
                session = session with { Notes = [.. session.Notes, .. notes] };
                File.WriteAllText(JsonPath(active.Id), JsonSerializer.Serialize(session, Json));
                Prune();
                return session;
            }
            finally
            {
                active.Recorder.Dispose();
                _active = null;
                Publish(SessionStatus.Idle);
            }
        }
    }

    /// <summary>The drives on disk, newest first; a JSON file that no longer reads is left on disk and skipped.</summary>
    public IReadOnlyList<RecordedSession> List()
    {
        if (!Directory.Exists(_folder)) return Array.Empty<RecordedSession>();
        // Only *.json files are read; an unreadable one turns into null and is dropped by OfType.
        return Directory.EnumerateFiles(_folder, "*.json").Select(Read).OfType<RecordedSession>()
            .OrderByDescending(s => s.StartedAt, StringComparer.Ordinal).ToList();
    }

    public RecordedSession? Get(string id) => ValidId(id) && File.Exists(JsonPath(id)) ? Read(JsonPath(id)) : null;

    public bool Delete(string id)
    {
        if (!ValidId(id)) return false;
        var removed = false;
        foreach (var path in new[] { JsonPath(id), ZipPath(id) })
        {
            // A drive with only one of its two files still counts as removed.
            if (!File.Exists(path)) continue;
            File.Delete(path);
            removed = true;
        }
        return removed;
    }

    private void Publish(SessionStatus status)
    {
        // The status is stored before subscribers run, so a handler reading Status sees the value
        // it was given.
        _status = status;
        Changed?.Invoke(status);
    }

    /// <summary>
    /// The summary of a drive: what was measured, the gain suggestion and the gains at its start.
    /// </summary>
    public static RecordedSession Build(string id, string game, DateTime startedUtc, SessionMetrics metrics,
        IReadOnlyList<Setting> gains)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(gains);
        var speedBands = new List<SpeedBand>();
        speedBands.AddRange(metrics.SpeedBands.Select(b => new SpeedBand(b.FromKmh, b.ToKmh, b.Seconds, b.ClippingPct)));
        var suggestion = SessionGains.Suggest(game, GainAdvisor.Advise(metrics), gains);
        var gainsAtStart = new List<GainAtStart>();
        gainsAtStart.AddRange(gains.Select(s => new GainAtStart(s.Id, s.Name, s.Display)));
        return new RecordedSession(
            id,
            game,
            metrics.Car,
            metrics.Track,
            startedUtc.ToString("o", CultureInfo.InvariantCulture),
            Math.Round(metrics.DrivingSeconds / 60.0, 1),
            metrics.ClippingPct,
            metrics.Peak,
            metrics.Histogram,
            [.. speedBands],
            metrics.PerMinute,
            suggestion,
            [.. gainsAtStart],
            metrics.Notes);
    }

    private static SessionStatus Map(Active active, DriveStatus status)
    {
        // Every state but "recording" shows as waiting, with no start time, zero seconds and no
        // live figures; only the message carries over.
        if (status.State != "recording")
            return new SessionStatus("waiting", active.Game, null, 0, null, null, status.Message);
        return new SessionStatus(
            "recording",
            active.Game,
            status.StartedUtc?.ToString("o", CultureInfo.InvariantCulture),
            status.DrivingSeconds,
            status.LiveClippingPct,
            status.LiveForce,
            status.Message);
    }

    private static IReadOnlyList<Setting> ReadGains(string game, Func<string, IReadOnlyList<Setting>> read)
    {
        try
        {
            return SessionGains.Pick(game, read(game));
        }
        catch
        {
            return Array.Empty<Setting>();
        }
    }

    /// <summary>
    /// A date and the game, numbered when a drive of that second is already on disk.
    /// </summary>
    private string NewId(string game)
    {
        // Local time makes the id, while StartedAt in the JSON file is UTC; sorting uses StartedAt,
        // not the id.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + game;
        var candidate = stamp;
        // Any of the JSON file, the zip or the scratch folder holds the name, so a drive still
        // recording in the same second gets "-2", then "-3".
        for (var n = 2; Path.Exists(JsonPath(candidate)) || Path.Exists(ZipPath(candidate)) || Path.Exists(Path.Combine(_folder, candidate + ".parts")); n++)
            candidate = $"{stamp}-{n}";
        return candidate;
    }

    internal void Prune()
    {
        long rawSoFar = 0;
        var sessions = List();
        for (var i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            try
            {
                // Drives past the newest Keep lose both files; List is newest first, so index 30
                // onward are the oldest.
                if (i >= Keep) { Delete(session.Id); continue; }
                var raw = new FileInfo(ZipPath(session.Id));
                if (!raw.Exists) continue;
                // Bytes are counted before the keep test, so a zip that is kept still counts
                // toward the total for older drives.
                rawSoFar += raw.Length;
                if (i == 0) continue;
                // The newest drive always keeps its zip, even over MaxRawBytes; the others keep
                // theirs only while both among the first KeepRaw and within the running byte
                // total. With the 1 GiB default and five 300 MB zips, the second and third stay
                // and the fourth goes.
                if (i < KeepRaw && rawSoFar <= MaxRawBytes) continue;
                // Forgetting the recording must not forget the measurements: the JSON file says why it went.
                raw.Delete();
                // The note is added once; a second prune of the same drive finds it already there
                // and leaves the JSON file alone.
                if (!session.Notes.Contains(RawRemovedNote, StringComparer.Ordinal))
                {
                    var path = JsonPath(session.Id);
                    var updated = session with
                    {
                        Notes = [.. session.Notes, RawRemovedNote],
                    };
                    File.WriteAllText(path, JsonSerializer.Serialize(updated, Json));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
    }

    private static string Plain(Exception e) => new PathRedactor(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).Redact(e.Message).TrimEnd('.');

    /// <summary>
    /// Removes the scratch folders of drives that never finished.
    /// </summary>
    private void ClearLeftovers()
    {
        if (!Directory.Exists(_folder)) return;
        foreach (var folder in Directory.EnumerateDirectories(_folder, "*.parts"))
        {
            // Any scratch folder found at construction belongs to a drive that did not finish,
            // since no recorder has started yet.
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* best effort */ }
        }
    }

    private static RecordedSession? Read(string path)
    {
        try { return JsonSerializer.Deserialize<RecordedSession>(File.ReadAllText(path), Json); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false };

    /// <summary>
    /// Adds the newest drive of the snapshot's game that is recent enough as dynamic settings; the snapshot
    /// comes back unchanged when there is no such drive or it already holds a drive's settings.
    /// </summary>
    public FfbDoctor.Core.Snapshot.SettingsSnapshot WithLatestDrive(FfbDoctor.Core.Snapshot.SettingsSnapshot snapshot, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var latest = List().FirstOrDefault(s => s.Game == snapshot.Game.Key
            && DateTimeOffset.TryParse(s.StartedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var started)
            && now - started <= DriveCountsFor);
        // Any "session." setting already present means a drive was added before, so a second call
        // cannot add the rows twice.
        if (latest is null || snapshot.Settings.Any(s => s.Id.StartsWith("session.", StringComparison.Ordinal)))
            return snapshot;
        var started = DateTimeOffset.Parse(latest.StartedAt, CultureInfo.InvariantCulture);
        var when = started.UtcDateTime.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        var where = $"Recorded drive, {when}";
        // The session's three rows: the clipping, the peak and the driving time.
        SettingSource SessionSource(string key) => new(SourceKind.Session, where, "finalFF", key);
        // For 12.6 minutes of driving in a named car on a named track this reads "Over 12.6 min of
        // driving in Car at Track, 3 Mar 2025."; a missing car or track drops its part.
        var note = $"Over {latest.DrivingMinutes.ToString("0.#", CultureInfo.InvariantCulture)} min of driving" +
            (latest.Car is null ? string.Empty : $" in {latest.Car}") +
            (latest.Track is null ? string.Empty : $" at {latest.Track}") + $", {when}.";
        Setting[] added =
        [
            new()
            {
                Id = "session.clipping_pct", Layer = ChainLayer.Dynamic, Name = "Time clipped while driving",
                Value = latest.ClippingPct.ToString("0.##", CultureInfo.InvariantCulture),
                Number = latest.ClippingPct, Unit = "%",
                Source = SessionSource("|finalFF| >= 0.98"),
                Note = note,
            },
            new()
            {
                Id = "session.peak", Layer = ChainLayer.Dynamic, Name = "Peak force (1 = the game's maximum)",
                Value = latest.Peak.ToString("0.###", CultureInfo.InvariantCulture), Number = latest.Peak, Unit = "x",
                Source = SessionSource("max |finalFF|"),
            },
            new()
            {
                Id = "session.driving_minutes", Layer = ChainLayer.Dynamic, Name = "Driving time measured",
                Value = latest.DrivingMinutes.ToString("0.#", CultureInfo.InvariantCulture),
                Number = latest.DrivingMinutes, Unit = "min",
                Source = SessionSource("speed >= 5 km/h"),
            },
        ];
        return snapshot with
        {
            Settings = [.. snapshot.Settings, .. added],
        };
    }

    private string JsonPath(string id) => Path.Combine(_folder, id + ".json");
    private string ZipPath(string id) => Path.Combine(_folder, id + ".zip");

    /// <summary>
    /// Ids become file names, so only ASCII letters, digits and '-' up to 64 characters pass;
    /// anything else is treated as absent.
    /// </summary>
    private static bool ValidId(string id) => !string.IsNullOrEmpty(id) && id.Length <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static readonly TimeSpan GainsWait = TimeSpan.FromSeconds(15);

    /// <summary>The shared-memory view of the given name on Windows; nothing elsewhere.</summary>
    private static WindowsSharedMemoryView? OpenWindowsView(string name)
    {
        // Other systems have no such view, so recording there waits without data.
        if (!OperatingSystem.IsWindows()) return null;
        return WindowsSharedMemoryView.TryOpen(name, out _);
    }

    /// <summary>The drive being recorded.</summary>
    private sealed record Active(string Id, string Game, DateTime ArmedUtc, DriveRecorder Recorder, Task<IReadOnlyList<Setting>> Gains);
}

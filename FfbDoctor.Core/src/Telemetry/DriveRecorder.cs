/*
 * Records a game's shared-memory telemetry during one drive and measures it. A background thread
 * waits for the physics mapping, then polls it at the configured interval. Each read is
 * timestamped and appended to a compressed part file for its mapping, and the force and speed go
 * into the session accumulator. Graphics and static mappings are read on slower timers and stored
 * only when their bytes change. Start launches the thread, Stop joins it and measures the drive,
 * SaveBundle turns the part files into zip entries with headers, and Dispose deletes the work
 * folder.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace FfbDoctor.Core.Telemetry;

/// <summary>
/// Records the shared-memory mappings during a drive, saves them as a .ffbshm bundle and measures
/// the session.
/// </summary>
public sealed class DriveRecorder : IDisposable
{
    /// <summary>How much of each mapping is stored.</summary>
    public const int PhysicsStoredBytes = 1024;
    public const int OtherStoredBytes = 4096;     // graphics and static

    private static readonly TimeSpan GraphicsInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan StaticInterval = TimeSpan.FromSeconds(1);

    private readonly string _game;
    private readonly string _prefix;
    private readonly string _workFolder;
    private readonly Func<string, ISharedMemoryView?> _open;
    private readonly DriveLimits _limits;
    private readonly TelemetryLayout _layout;
    /// <summary>
    /// Fed only by RecordPhysics; Publish reads its live figures, and Stop completes it before
    /// handing it to SessionAnalysis.Measure.
    /// </summary>
    private readonly SessionAccumulator _accumulator = new(5.0, null);
    /// <summary>
    /// Keyed by the full mapping name. Writers are created lazily on the first stored sample, so a
    /// mapping that was never read has no part file and no bundle entry.
    /// </summary>
    private readonly Dictionary<string, BlockWriter> _writers = new(StringComparer.Ordinal);
    private Thread? _thread;
    /// <summary>
    /// Set by the caller's thread and read by the recording loop, so it is volatile.
    /// </summary>
    private volatile bool _stopRequested;
    private volatile DriveStatus _status = new("waiting", null, 0, null, null, null);
    private DateTime? _startedUtc;
    private double _recordedSeconds;
    /// <summary>
    /// The last stored static block, already redacted; it is the change-detection baseline and the
    /// source for CarAndTrack after Stop.
    /// </summary>
    private byte[]? _lastStatic;
    private string? _message;
    /// <summary>
    /// Set by CheckLimits, and it ends the polling loop.
    /// </summary>
    private bool _capped;
    private long _polls;

    /// <param name="open">
    /// Opens a mapping by name relative to the prefix, or returns null if it is not there.
    /// </param>
    public DriveRecorder(string game, string prefix, string workFolder,
        Func<string, ISharedMemoryView?> open, DriveLimits? limits = null)
    {
        _game = game;
        _prefix = prefix;
        _workFolder = workFolder;
        _open = open;
        _limits = limits ?? new DriveLimits();
        _layout = TelemetryLayouts.For(game);
    }

    /// <summary>Raised on the recording thread when a new status is published.</summary>
    public event Action<DriveStatus>? Changed;

    /// <summary>The current state.</summary>
    public DriveStatus Status => _status;

    /// <summary>Starts recording on its own thread.</summary>
    public void Start()
    {
        // A recorder runs once; a second Start is rejected.
        if (_thread is not null) throw new InvalidOperationException("This recorder was already started.");
        // BlockWriter creates its .part files here, so the folder must exist before the thread
        // writes.
        Directory.CreateDirectory(_workFolder);
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "FFB Doctor drive recorder",
            Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    /// <summary>Stops recording, waits for the thread, and returns the measurement of what was captured.</summary>
    public SessionMetrics Stop()
    {
        _stopRequested = true;
        // Joining first means no write is in progress when the writers are closed below; an
        // IOException on one writer does not block the measurement.
        _thread?.Join();
        foreach (var writer in _writers.Values) try { writer.Close(); } catch (IOException) { }
        _accumulator.Complete();
        var (car, track) = CarAndTrack();
        // The with-expression keeps the last figures and message and changes only the state.
        _status = _status with { State = "stopped" };
        return SessionAnalysis.Measure(_accumulator, _game, car, track, Math.Round(_recordedSeconds, 3));
    }

    /// <summary>
    /// Saves the bundle: one compressed .ffbshm entry per mapping, each with its recording header.
    /// </summary>
    public void SaveBundle(string zipPath)
    {
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (mapping, writer) in _writers)
        {
            using var stream = archive.CreateEntry($"shm/{SharedMemoryNames.ShortName(mapping)}.ffbshm",
                CompressionLevel.Fastest).Open();
            writer.CopyRecording(stream, new ShmRecordingHeader
            {
                Mapping = mapping,
                Game = _game,
                ViewSize = writer.StoredBytes,
                StartedUtc = _startedUtc ?? DateTime.UtcNow,
                DurationSeconds = Math.Round(_recordedSeconds, 3),
                StopwatchFrequency = Stopwatch.Frequency,
                PollIntervalMs = (int)_limits.PollInterval.TotalMilliseconds,
                Polls = _polls,
                Samples = writer.Samples,
                Truncated = _capped,
                Redacted = SharedMemoryNames.ShortName(mapping) == "acpmf_static"
                    ? "playerName, playerSurname, playerNick (bytes 200-397) zeroed"
                    : null,
            });
        }
    }

    public void Dispose()
    {
        // Disposing without Stop still signals and joins a running thread before its writers are
        // closed.
        if (_thread is { IsAlive: true }) { _stopRequested = true; _thread.Join(); }
        foreach (var writer in _writers.Values) writer.Dispose();
        _writers.Clear();
        // Removes the .part files; a locked or denied folder is left in place without an error.
        try { if (Directory.Exists(_workFolder)) Directory.Delete(_workFolder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The recording thread: waits for the game's blocks, then polls them until Stop or a limit.
    /// </summary>
    private void Run()
    {
        ISharedMemoryView? physics = null, graphics = null, statik = null;
        try
        {
            using var resolution = TimerResolution.OneMillisecond();
            var waited = Stopwatch.StartNew();
            // The game publishes its blocks only once it runs; until then the drive waits for it.
            while (!_stopRequested && (physics = _open(_prefix + "physics")) is null)
            {
                // Each failed open republishes "waiting", carrying any message.
                Publish(false);
                waited.Restart();
                while (!_stopRequested && waited.Elapsed < _limits.OpenRetry) Thread.Sleep(20);
            }
            // Reached with physics still null only when Stop came before the game published it.
            if (physics is null) return;
            // Graphics and static are optional; when a view is null its branch in the loop is
            // skipped.
            graphics = _open(_prefix + "graphics");
            statik = _open(_prefix + "static");

            _startedUtc = DateTime.UtcNow;
            var clock = Stopwatch.StartNew();
            var physicsBuffer = new byte[physics.Size];
            var graphicsBuffer = graphics is null ? null : new byte[graphics.Size];
            var staticBuffer = statik is null ? null : new byte[statik.Size];
            byte[]? lastGraphics = null;
            // Zero makes the first poll record graphics and static at once.
            var nextGraphics = TimeSpan.Zero;
            var nextStatic = TimeSpan.Zero;
            var nextStatus = TimeSpan.Zero;
            while (!_stopRequested && !_capped)
            {
                // Taken before any read, so every sample of one poll shares this timestamp.
                var ticks = clock.ElapsedTicks;
                var elapsed = clock.Elapsed;
                physics.Read(physicsBuffer);
                RecordPhysics(ticks, physicsBuffer);
                if (graphics is not null && elapsed >= nextGraphics)
                {
                    lastGraphics = RecordOther(graphics, graphicsBuffer!, lastGraphics, ticks);
                    // The next read is due relative to this poll, so lateness shifts the schedule
                    // rather than being caught up; a poll at 503 ms sets the next one to 1003 ms.
                    nextGraphics = elapsed + GraphicsInterval;
                }
                if (statik is not null && elapsed >= nextStatic)
                {
                    _lastStatic = RecordOther(statik, staticBuffer!, _lastStatic, ticks);
                    nextStatic = elapsed + StaticInterval;
                }

                _polls++;
                _recordedSeconds = clock.Elapsed.TotalSeconds;
                // May set _capped; the loop still publishes and sleeps once before it exits.
                CheckLimits(clock.Elapsed);
                if (clock.Elapsed >= nextStatus)
                {
                    Publish(true);
                    nextStatus = clock.Elapsed + _limits.StatusInterval;
                }

                // The sleep follows the work, so the real period is the poll interval plus the
                // time each poll takes.
                Thread.Sleep(_limits.PollInterval);
            }

            // The last word: a limit's message, or the figures at the moment Stop was pressed.
            Publish(true);
        }
        finally
        {
            // Views are released even when the loop throws.
            physics?.Dispose();
            graphics?.Dispose();
            statik?.Dispose();
        }
    }

    private void RecordPhysics(long ticks, byte[] buffer)
    {
        // A 2048-byte physics view stores 1024 bytes, and an 800-byte view stores all 800.
        var stored = buffer.AsSpan(0, Math.Min(buffer.Length, PhysicsStoredBytes));
        Writer(_prefix + "physics", stored.Length).Write(ticks, stored);

        // Too short a prefix is still recorded but contributes nothing to the measurement.
        if (stored.Length >= _layout.MinPhysicsBytes)
            _accumulator.Add(ticks / (double)Stopwatch.Frequency,
                BinaryPrimitives.ReadSingleLittleEndian(stored[_layout.PhysicsFinalFf..]),
                BinaryPrimitives.ReadSingleLittleEndian(stored[_layout.PhysicsSpeedKmh..]));
    }

    private byte[]? RecordOther(ISharedMemoryView view, byte[] buffer, byte[]? last, long ticks)
    {
        view.Read(buffer);
        // Copied because the array outlives this call as the next baseline, while the buffer is
        // reused by the next read.
        var stored = buffer.AsSpan(0, Math.Min(view.Size, OtherStoredBytes)).ToArray();

        // 398 = 200 + 198, so the cleared range lies inside the stored bytes.
        if (SharedMemoryNames.ShortName(view.Name) == "acpmf_static" && stored.Length >= 398)
            // playerName, playerSurname and playerNick: three 33-wchar fields, 198 bytes.
            stored.AsSpan(200, 198).Clear();

        // Returning the old array keeps the baseline and writes nothing for an unchanged block.
        if (last is not null && stored.AsSpan().SequenceEqual(last)) return last;

        // The writer takes the first sample's length as StoredBytes; it stays constant because the
        // view size is fixed.
        Writer(view.Name, stored.Length).Write(ticks, stored);
        return stored;
    }

    private BlockWriter Writer(string mapping, int storedBytes)
    {
        if (!_writers.TryGetValue(mapping, out var writer))
        {
            writer = new BlockWriter(Path.Combine(_workFolder,
                SharedMemoryNames.ShortName(mapping) + ".part"), storedBytes);
            _writers[mapping] = writer;
        }
        return writer;
    }

    private void CheckLimits(TimeSpan elapsed)
    {
        // Duration is checked first, so when both limits are passed the duration message wins.
        if (elapsed >= _limits.MaxDuration)
        {
            _capped = true;
            _message = $"Recording stopped at the {_limits.MaxDuration.TotalMinutes:0}-minute limit. Press Stop to see the result.";
            return;
        }
        // Counts what has reached each part file so far.
        if (_writers.Values.Sum(w => w.CompressedBytes) >= _limits.MaxBytes)
        {
            _capped = true;
            // For example, a MaxBytes of 209,715,200 reads as 200 MB.
            _message = $"Recording stopped at the {_limits.MaxBytes / 1024 / 1024} MB size limit. Press Stop to see the result.";
        }
    }

    private void Publish(bool flowing)
    {
        // A limit message takes precedence over the zero-force warning.
        var message = _message;
        if (message is null && flowing
            && _accumulator.ZeroForceDrivingSeconds >= SessionAnalysis.ZeroForceWarningSeconds)
            // A stuck FFB reads as exactly 0 for tens of seconds while the car is being driven.
            message = "The force has stayed at exactly 0 for 20 s"
                + " of driving: this game may not publish its force in shared memory yet.";

        // The waiting status carries no figures, only the message.
        _status = flowing
            ? new DriveStatus("recording", _startedUtc, Math.Round(_accumulator.DrivingSeconds, 1),
                Math.Round(_accumulator.LastForce, 3), Math.Round(_accumulator.RecentClippingPct, 1), message)
            : new DriveStatus("waiting", null, 0, null, null, message);
        // Handlers run on the recording thread, and polling resumes only after they return.
        Changed?.Invoke(_status);
    }

    private (string? Car, string? Track) CarAndTrack()
    {
        if (_lastStatic is null) return (null, null);
        // Wraps the last static block as a one-sample recording so the analysis parser can read
        // car and track from it; the player fields are already zeroed.
        return SessionAnalysis.CarAndTrack(new ShmRecording
        {
            Header = new ShmRecordingHeader { Mapping = _prefix + "static", Game = _game,
                ViewSize = _lastStatic.Length, Samples = 1 },
            Samples = [new ShmSample(0, _lastStatic)],
        });
    }

    /// <summary>
    /// Append-only: the compressed stream grows on disk, nothing is held in memory beyond one stream.
    /// </summary>
    private sealed class BlockWriter : IDisposable
    {
        private readonly string _path;
        private readonly FileStream _file;
        private readonly DeflateStream _deflate;
        private readonly BinaryWriter _writer;
        private bool _closed;

        /// <summary>
        /// The leaveOpen chain lets Close dispose the writer, then the deflate stream, then the
        /// file, so the final compressed block is flushed before the handle closes.
        /// </summary>
        public BlockWriter(string path, int storedBytes)
        {
            _path = path;
            StoredBytes = storedBytes;
            _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            _deflate = new DeflateStream(_file, CompressionLevel.Fastest, leaveOpen: true);
            _writer = new BinaryWriter(_deflate, Encoding.UTF8, leaveOpen: true);
        }

        public int StoredBytes { get; }
        public int Samples { get; private set; }
        /// <summary>
        /// While open, the file position; after Close, the size on disk.
        /// </summary>
        public long CompressedBytes => _closed ? new FileInfo(_path).Length : _file.Position;

        public void Write(long ticks, ReadOnlySpan<byte> bytes)
        {
            ShmRecording.WriteSample(_writer, ticks, bytes);
            Samples++;
        }

        public void Close()
        {
            // Idempotent, so Stop, CopyRecording and Dispose can each call it.
            if (_closed) return;
            _closed = true;
            // The finally releases the file handle even when flushing the compressed stream
            // throws.
            try { _writer.Dispose(); _deflate.Dispose(); }
            finally { _file.Dispose(); }
        }

        /// <summary>
        /// Each entry holds the header followed by the decompressed samples; compression comes from
        /// the zip entry itself.
        /// </summary>
        public void CopyRecording(Stream target, ShmRecordingHeader header)
        {
            Close();
            // The inner using flushes the header before the samples are copied after it, and
            // leaveOpen keeps the target usable.
            using (var writer = new BinaryWriter(target, Encoding.UTF8, leaveOpen: true))
                ShmRecording.WriteHeader(writer, header);
            using var source = File.OpenRead(_path);
            using var deflate = new DeflateStream(source, CompressionMode.Decompress);
            deflate.CopyTo(target);
        }

        public void Dispose() => Close();
    }
}

// Stands in for a running Kunos game (Assetto Corsa, AC Rally, or AC EVO under its own prefix)
// and the shared memory it publishes while it runs on Windows: the physics, graphics and static
// pages FFB Doctor opens by name (Local\acpmf_physics, _graphics, _static). Every page is computed
// when it is read, from a scripted drive: stretches of speed and finalFF, and the car and track.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Telemetry;

namespace FfbDoctor.GameStub;

/// <summary>One stretch of the drive: Seconds at SpeedKmh with finalFF held at Force (±1 is the game's limit).</summary>
public sealed record DriveSegment(double Seconds, float SpeedKmh, float Force);

/// <summary>
/// A game with a scripted drive loaded. The drive begins when the first page is opened, so a
/// short script is never half over before anything records it; after the last stretch the car
/// stands still (speed and force 0) and the session stays live, as a car parked in the pits.
/// </summary>
public sealed class ScriptedDrive
{
    /// <summary>Bytes of each page: the physics page reaches past finalFF at 0x134, the static one past the names.</summary>
    public const int PageBytes = 1024;
    /// <summary>AC's physics rate: the physics page changes on a physics step, not on every read.</summary>
    public const double PhysicsHz = 333;
    /// <summary>The graphics page changes once a frame.</summary>
    public const double GraphicsHz = 60;

    /// <summary>
    /// The most real time the drive moves on between two reads. A reader held up by a busy
    /// machine finds the drive where it left it, as if the game had stalled with it, so whatever
    /// reads steadily sees the whole script however loaded the machine is.
    /// </summary>
    public static readonly TimeSpan MaxStep = TimeSpan.FromMilliseconds(10);

    private readonly IReadOnlyList<DriveSegment> _segments;
    private readonly double _pace;
    private readonly Stopwatch _watch = new();
    private readonly object _gate = new();
    private TimeSpan _lastRead;
    private double _seconds;

    /// <param name="pace">Script seconds per real second: at 20 a test plays a 22 s script in about a second.</param>
    public ScriptedDrive(IReadOnlyList<DriveSegment> segments, string car, string track,
        string game = "ac1", string player = "Sam Driver", double pace = 1)
    {
        _segments = segments ?? throw new ArgumentNullException(nameof(segments));
        Car = car;
        Track = track;
        Player = player;
        _pace = pace;
        Prefix = KnownGames.All.First(g => g.Key == game).SharedMemoryPrefix!;
    }

    public string Car { get; }
    public string Track { get; }
    public string Player { get; }

    /// <summary>
    /// The game's mapping prefix: Local\acpmf_, or Local\acevo_pmf_ for EVO, whose pages keep the
    /// classic layout here (the real EVO writes its static strings in ASCII).
    /// </summary>
    public string Prefix { get; }

    /// <summary>Whether the script has been driven to its end, so a reader may stop.</summary>
    public bool Finished
    {
        get { lock (_gate) return _seconds >= _segments.Sum(s => s.Seconds); }
    }

    /// <summary>
    /// The opener SessionService and CaptureDependencies take: the named page, or null for a name
    /// this game does not publish, which is what Windows answers for a mapping nobody created.
    /// </summary>
    public ISharedMemoryView? Open(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var block = name.StartsWith(Prefix, StringComparison.Ordinal) ? name[Prefix.Length..] : null;
        if (block is not ("physics" or "graphics" or "static")) return null;
        lock (_gate) if (!_watch.IsRunning) _watch.Start();
        return new Page(this, name, block);
    }

    /// <summary>Moves the drive on by the real time since the last read, up to MaxStep; returns script seconds.</summary>
    private double Advance()
    {
        lock (_gate)
        {
            var now = _watch.Elapsed;
            _seconds += Math.Min((now - _lastRead).TotalSeconds, MaxStep.TotalSeconds) * _pace;
            _lastRead = now;
            return _seconds;
        }
    }

    /// <summary>The stretch being driven t seconds in; past the script, the car standing still.</summary>
    private DriveSegment At(double t)
    {
        foreach (var segment in _segments)
        {
            if (t < segment.Seconds) return segment;
            t -= segment.Seconds;
        }
        return new DriveSegment(0, 0, 0);
    }

    private void Fill(string block, Span<byte> page)
    {
        var t = Advance();
        page.Clear();
        switch (block)
        {
            case "physics":
                var now = At(t);
                // packetId counts physics steps, so a reader polling faster sees repeated pages.
                BinaryPrimitives.WriteInt32LittleEndian(page, (int)(t * PhysicsHz));
                BinaryPrimitives.WriteSingleLittleEndian(page[0x1C..], now.SpeedKmh);
                BinaryPrimitives.WriteSingleLittleEndian(page[0x134..], now.Force);
                break;
            case "graphics":
                BinaryPrimitives.WriteInt32LittleEndian(page, (int)(t * GraphicsHz));
                BinaryPrimitives.WriteInt32LittleEndian(page[4..], 2); // status: AC_LIVE
                break;
            default:
                // The classic static page: fixed UTF-16 fields, versions first, then the counts,
                // the car and track, and the player's name, surname and nick at 200, 266 and 332.
                Utf16(page, 0, 15, "1.7");
                Utf16(page, 30, 15, "1.16.4");
                BinaryPrimitives.WriteInt32LittleEndian(page[60..], 1); // numberOfSessions
                BinaryPrimitives.WriteInt32LittleEndian(page[64..], 1); // numCars
                Utf16(page, 68, 33, Car);
                Utf16(page, 134, 33, Track);
                var names = Player.Split(' ', 2);
                Utf16(page, 200, 33, names[0]);
                Utf16(page, 266, 33, names.Length > 1 ? names[1] : string.Empty);
                Utf16(page, 332, 33, names[0]);
                break;
        }
    }

    /// <summary>A fixed field of maxChars UTF-16 units; the last one stays the terminating zero.</summary>
    private static void Utf16(Span<byte> page, int offset, int maxChars, string text)
    {
        var cut = text.Length < maxChars ? text : text[..(maxChars - 1)];
        Encoding.Unicode.GetBytes(cut, page[offset..]);
    }

    /// <summary>One opened mapping; each open is its own handle, as with the game's real blocks.</summary>
    private sealed class Page(ScriptedDrive game, string name, string block) : ISharedMemoryView
    {
        public string Name => name;

        public int Size => PageBytes;

        public void Read(byte[] buffer)
        {
            ArgumentNullException.ThrowIfNull(buffer);
            Span<byte> page = stackalloc byte[PageBytes];
            game.Fill(block, page);
            page[..Math.Min(buffer.Length, PageBytes)].CopyTo(buffer);
        }

        public void Dispose() { }
    }
}

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Telemetry;

/// <summary>Conclusions read out of shared memory while somebody drives.</summary>
public static class SessionAnalysis
{
    /// <summary>Fixed-width histogram over |finalFF|: twenty 5% bins across 0..1.</summary>
    public const int Bins = 20;

    /// <summary>Driving with the force at 0 for this long is worth saying plainly.</summary>
    public const double ZeroForceWarningSeconds = 20;

    /// <summary>
    /// Run the driving filter, the speed bands and the per-minute strips over one recording.
    /// The car and the track come from the game's static block.
    /// </summary>
    /// <param name="physics">A recording of one game's physics block.</param>
    /// <param name="statik">The same game's static block, when the recording has it.</param>
    public static SessionMetrics Analyze(ShmRecording physics, ShmRecording? statik = null, double minSpeedKmh = 5)
    {
        // Physics is required; statik may be null, and then the car and track come back null.
        ArgumentNullException.ThrowIfNull(physics);
        var header = physics.Header;
        var layout = TelemetryLayouts.For(header.Game);

        // Truncated captures keep the samples that contain the force.
        var samples = physics.Samples.Where(s => s.Bytes.Length >= layout.MinPhysicsBytes).ToList();
        // An empty filtered list still yields a full record: zero driving, an all-zero histogram
        // of Bins entries and one explanatory note, so callers never get a null or an exception
        // for a short capture.
        if (samples.Count == 0)
        {
            var missing = new List<string>
            {
                "The recording has no physics samples with a finalFF field.",
            };
            return new SessionMetrics(header.Game, null, null, header.DurationSeconds, 0, 0, 0, 0, new double[Bins], missing)
            {
                OffsetsConfirmed = layout.Confirmed,
            };
        }

        // Poll spacing fixes the per-minute buckets.
        var frequency = header.StopwatchFrequency > 0 ? header.StopwatchFrequency : 1;
        // Gaps of zero or less (identical or reordered ticks) are dropped so they cannot pull the
        // median down.
        var gaps = samples.Zip(samples.Skip(1), (a, b) => (b.ElapsedTicks - a.ElapsedTicks) / (double)frequency)
            .Where(g => g > 0)
            .ToList();
        // Median gap, not mean, so one long pause does not stretch every sample: gaps of 0.01,
        // 0.01, 0.5 s give 0.01. With one sample there are no gaps and the spacing is 0.
        var deltaSeconds = gaps.Count > 0
            ? gaps.Order().ElementAt(gaps.Count / 2)
            : 0.0;

        var accumulator = new SessionAccumulator(minSpeedKmh, deltaSeconds);
        foreach (var sample in samples)
        {
            var buffer = sample.Bytes.AsSpan();
            // Both reads are in range because every kept sample has at least MinPhysicsBytes
            // bytes.
            accumulator.Add(
                sample.ElapsedTicks / (double)frequency,
                BinaryPrimitives.ReadSingleLittleEndian(buffer[layout.PhysicsFinalFf..]),
                BinaryPrimitives.ReadSingleLittleEndian(buffer[layout.PhysicsSpeedKmh..]));
        }
        // Complete runs after the last sample and before anything reads the totals.
        accumulator.Complete();

        var (car, track) = CarAndTrack(statik);
        return Measure(accumulator, header.Game, car, track, header.DurationSeconds, minSpeedKmh);
    }

    /// <summary>
    /// Turn an accumulator into the record, with the warnings: nothing driven, zero force
    /// while driving, force values outside 0..1 and offsets not yet checked on a real drive.
    /// </summary>
    public static SessionMetrics Measure(SessionAccumulator accumulator, string? game, string? car, string? track, double recordedSeconds, double minSpeedKmh = 5)
    {
        ArgumentNullException.ThrowIfNull(accumulator);
        var layout = TelemetryLayouts.For(game);
        var warnings = new List<string>();

        var driving = accumulator.DrivingSeconds;
        // Zero-force is only reported when there was driving, so one recording never carries both
        // warnings.
        if (driving <= 0)
        {
            warnings.Add($"The car never went faster than {minSpeedKmh} km/h in this recording, so there is nothing to measure.");
        }
        else if (!accumulator.AnyForce)
        {
            warnings.Add("finalFF stayed at 0 while driving: this game may not publish its force in shared memory.");
        }

        if (accumulator.OutOfRangeSamples > 0)
        {
            warnings.Add($"Force values outside 0..1 were seen in {accumulator.OutOfRangeSamples} samples: this game's offsets may be wrong. They count as 1 here (or are left out when not a number), so the peak shows 1 at most.");
        }
        // The unconfirmed-offsets warning is only raised when something was driven; otherwise it
        // would add nothing.
        if (driving > 0 && !layout.Confirmed)
        {
            warnings.Add("Where " + GameName(game) + " keeps its force and speed in shared memory comes from published layouts and is not checked on a real drive yet.");
        }

        return new SessionMetrics(
            game,
            car,
            track,
            recordedSeconds,
            Math.Round(driving, 2),
            accumulator.Samples,
            Math.Round(accumulator.ClippingPct, 2),
            Math.Round(accumulator.Peak, 3),
            accumulator.Histogram,
            warnings)
        {
            SpeedBands = accumulator.SpeedBands,
            PerMinute = accumulator.PerMinute,
            ForceDistribution = accumulator.FineDistribution,
            OffsetsConfirmed = layout.Confirmed,
        };
    }

    /// <summary>The tested car and track for a game, read from its static recording.</summary>
    public static (string? Car, string? Track) CarAndTrack(ShmRecording? statik)
    {
        // Only the acpmf_ static block is read for names; any other mapping, including an
        // acevo_pmf_ one, gives no car or track.
        if (statik is null || statik.Samples is not { Count: > 0 } || SharedMemoryNames.ShortName(statik.Header.Mapping) != "acpmf_static")
        {
            return (null, null);
        }
        // The last snapshot is used, since the static block holds the car and track loaded most
        // recently.
        var last = statik.Samples[^1];
        // 200 bytes covers both strings: 134 + 33 UTF-16 characters × 2 = 200.
        return last is not null && last.Bytes.Length >= 200
            ? (NullIfEmpty(ShmAnalysis.ReadUtf16(last.Bytes, 68, 33)),
               NullIfEmpty(ShmAnalysis.ReadUtf16(last.Bytes, 134, 33)))
            : (null, null);
    }

    private static string GameName(string? game)
        => KnownGames.All.FirstOrDefault(g => string.Equals(g.Key, game, StringComparison.Ordinal))?.DisplayName ?? "this game";

    /// <summary>
    /// Analyze a bundle or a single .ffbshm file, with no shared memory mapping involved.
    /// </summary>
    public static SessionMetrics AnalyzeFile(string path, double minSpeedKmh = 5)
    {
        ArgumentNullException.ThrowIfNull(path);
        var recordings = new List<ShmRecording>();
        // A .zip is a bundle whose recordings live under shm/; anything else is read as one
        // .ffbshm file.
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(path);
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("shm/", StringComparison.Ordinal) && e.Name.EndsWith(".ffbshm", StringComparison.Ordinal)))
            {
                using var stream = entry.Open();
                // The entry is copied to a MemoryStream, which can seek, before being parsed.
                using var copy = new MemoryStream();
                stream.CopyTo(copy);
                copy.Position = 0;
                recordings.Add(ShmRecording.ReadFrom(copy));
            }
        }
        else
        {
            using var stream = File.OpenRead(path);
            recordings.Add(ShmRecording.ReadFrom(stream));
        }

        // The physics block of whichever prefix has the most samples wins when a bundle holds
        // several games.
        var physics = recordings
            .Where(r => SharedMemoryNames.ShortName(r.Header.Mapping).EndsWith(SharedMemoryNames.Blocks[0], StringComparison.Ordinal))
            .OrderByDescending(r => r.Samples.Count)
            .FirstOrDefault()
            ?? throw new InvalidDataException(Path.GetFileName(path) + " has no physics recording: capture while driving, with shared memory on.");
        var shortName = SharedMemoryNames.ShortName(physics.Header.Mapping);
        // The physics suffix is cut off to get the game's prefix, e.g. "acpmf_physics" → "acpmf_",
        // which then finds the matching "acpmf_static".
        var prefix = shortName[..^SharedMemoryNames.Blocks[0].Length];
        var statik = recordings.FirstOrDefault(r => SharedMemoryNames.ShortName(r.Header.Mapping) == prefix + SharedMemoryNames.Blocks[2]);
        return Analyze(physics, statik, minSpeedKmh);
    }

    /// <summary>
    /// Chain entries for the measured clipping, the measured peak and the driving time, each
    /// with its number, its unit and its source. The layer is Physics because this measures
    /// FFB force, not the game's steering settings.
    /// </summary>
    public static IReadOnlyList<Setting> ToSettings(SessionMetrics metrics, string source)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        SettingSource Source(string key) => new(SourceKind.SharedMemory, source, "finalFF", key);
        return
        [
            new Setting
            {
                Id = "session.clipping_pct",
                Layer = ChainLayer.Physics,
                Name = "Time clipped while driving",
                Value = metrics.ClippingPct.ToString("0.##", CultureInfo.InvariantCulture),
                Number = metrics.ClippingPct,
                Unit = "%",
                Source = Source("|finalFF| >= 0.98"),
                Note = $"Over {Math.Round(metrics.DrivingSeconds / 60, 1)} min of driving" + (metrics.Car is null ? string.Empty : " in " + metrics.Car) + (metrics.Track is null ? string.Empty : " at " + metrics.Track) + ".",
            },
            new Setting
            {
                Id = "session.peak",
                Layer = ChainLayer.Physics,
                Name = "Peak force (1 = the game's maximum)",
                Value = metrics.Peak.ToString("0.###", CultureInfo.InvariantCulture),
                Number = metrics.Peak,
                Unit = "x",
                Source = Source("max |finalFF|"),
            },
            new Setting
            {
                Id = "session.driving_minutes",
                Layer = ChainLayer.Physics,
                Name = "Driving time measured",
                Value = (Math.Round(metrics.DrivingSeconds / 60, 1)).ToString(CultureInfo.InvariantCulture),
                Number = Math.Round(metrics.DrivingSeconds / 60, 1),
                Unit = "min",
                Source = Source("speed >= 5 km/h"),
            },
        ];
    }

    /// <summary>
    /// Whitespace-only names become null so the note leaves out " in " and " at ".
    /// </summary>
    private static string? NullIfEmpty(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}

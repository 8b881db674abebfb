using System.Diagnostics;

namespace FfbDoctor.Core.Telemetry;

/// <summary>One named shared memory block.</summary>
public interface ISharedMemoryView : IDisposable
{
    string Name { get; }

    int Size { get; }

    /// <summary>Copy the first <see cref="Size"/> bytes of the block into <paramref name="buffer"/>.</summary>
    void Read(byte[] buffer);
}

/// <summary>
/// Sample named blocks while the player drives and keep their distinct snapshots, numbered
/// against a stopwatch.
/// </summary>
public static class SharedMemorySampler
{
    /// <summary>
    /// Cap on one block's stored distinct snapshots, so a long driving session can never fill
    /// the disk; snapshots past it are dropped and the recording is marked truncated.
    /// </summary>
    public const long MaxBytesPerBlock = 96L * 1024 * 1024;

    public static IReadOnlyList<ShmRecording> Record(IReadOnlyList<ISharedMemoryView> views, TimeSpan duration, int pollIntervalMs, Func<string, string?> gameForMapping, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(gameForMapping);

        var startedUtc = DateTime.UtcNow;
        // One buffer per view, sized once; Read fills it on every poll.
        var buffers = views.Select(v => new byte[v.Size]).ToArray();
        var last = new byte[views.Count][];
        var samples = views.Select(_ => new List<ShmSample>()).ToArray();
        var stored = new long[views.Count];
        var truncated = new bool[views.Count];
        long polls = 0;
        double elapsed;

        using (TimerResolution.OneMillisecond())
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed < duration && !cancellationToken.IsCancellationRequested)
            {
                for (var i = 0; i < views.Count; i++)
                {
                    views[i].Read(buffers[i]);
                    // Store only when the block changed: any difference over the view's
                    // whole width counts.
                    var previous = last[i];
                    // Comparing against the last stored snapshot, not the last read, means a
                    // dropped snapshot is retried on every poll.
                    if (previous is null || !buffers[i].AsSpan().SequenceEqual(previous))
                    {
                        // Once the cap is hit a block stops growing but keeps being polled, and
                        // other blocks keep recording.
                        if (stored[i] + buffers[i].Length > MaxBytesPerBlock)
                        {
                            truncated[i] = true;
                        }
                        else
                        {
                            // A copy is stored because buffers[i] is overwritten by the next Read.
                            var snapshot = buffers[i].ToArray();
                            // Ticks are raw Stopwatch ticks; the header's StopwatchFrequency turns
                            // them into seconds.
                            samples[i].Add(new ShmSample(clock.ElapsedTicks, snapshot));
                            stored[i] += snapshot.Length;
                            last[i] = snapshot;
                        }
                    }
                }

                // Polls counts passes over all views, so it is the same in every block's header.
                polls++;
                if (pollIntervalMs > 0)
                {
                    Thread.Sleep(pollIntervalMs);
                }
            }

            // Real elapsed time, which can fall short of duration when cancelled.
            elapsed = clock.Elapsed.TotalSeconds;
        }

        return views.Select((view, i) => new ShmRecording
        {
            Header = new ShmRecordingHeader
            {
                Mapping = view.Name,
                Game = gameForMapping(view.Name),
                ViewSize = view.Size,
                StopwatchFrequency = Stopwatch.Frequency,
                StartedUtc = startedUtc,
                DurationSeconds = Math.Round(elapsed, 3),
                PollIntervalMs = pollIntervalMs,
                Polls = polls,
                Samples = samples[i].Count,
                Truncated = truncated[i],
            },
            Samples = samples[i],
        }).ToList();
    }
}

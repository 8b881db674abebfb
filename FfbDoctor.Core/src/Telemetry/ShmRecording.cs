/*
 * Defines a recording of one shared-memory block and its file format. A file holds the magic, an
 * int32 header length, the header as UTF-8 JSON, and then, for each sample, an int64 tick count,
 * an int32 length and the bytes, all little-endian. WriteHeader and WriteSample also allow a file
 * to be written piece by piece, and every reader and writer leaves the caller's stream open.
 */
using System.Text.Json;

namespace FfbDoctor.Core.Telemetry;

/// <summary>
/// One frozen shared-memory page: its byte contents and when (in stopwatch ticks from the
/// recording's start) it was captured.
/// </summary>
public sealed record ShmSample(long ElapsedTicks, byte[] Bytes);

public sealed record ShmRecordingHeader
{
    public string Mapping { get; init; } = string.Empty;
    public string Game { get; init; } = string.Empty;
    public int ViewSize { get; init; }
    public long StopwatchFrequency { get; init; }
    public DateTime StartedUtc { get; init; }
    public double DurationSeconds { get; init; }
    public int PollIntervalMs { get; init; }
    public long Polls { get; init; }
    /// <summary>
    /// ReadFrom reads exactly this many samples after the header, and WriteTo overwrites it with
    /// the real count.
    /// </summary>
    public int Samples { get; init; }
    public bool Truncated { get; init; }
    public string? Redacted { get; init; }
}

/// <summary>
/// A recording of a Windows shared-memory block over time, viewable and analysable without a
/// game. One file = one block.
/// </summary>
public sealed class ShmRecording
{
    public static ReadOnlySpan<byte> Magic => "FFBSHM01"u8;

    public required ShmRecordingHeader Header { get; init; }
    public required IReadOnlyList<ShmSample> Samples { get; init; }

    public void WriteTo(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        WriteHeader(writer, Header with { Samples = Samples.Count });
        foreach (var sample in Samples)
        {
            WriteSample(writer, sample.ElapsedTicks, sample.Bytes);
        }
    }

    /// <summary>
    /// Unlike WriteTo, this writes the header as given, so a caller writing piece by piece must
    /// already put the number of samples that follow into it.
    /// </summary>
    public static void WriteHeader(BinaryWriter writer, ShmRecordingHeader header)
    {
        ArgumentNullException.ThrowIfNull(writer);
        var json = JsonSerializer.SerializeToUtf8Bytes(header, JsonOptions);
        writer.Write(Magic);
        writer.Write(json.Length);
        writer.Write(json);
    }

    public static void WriteSample(BinaryWriter writer, long elapsedTicks, ReadOnlySpan<byte> bytes)
    {
        ArgumentNullException.ThrowIfNull(writer);
        writer.Write(elapsedTicks);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    public static ShmRecording ReadFrom(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        // A stream shorter than the magic returns fewer bytes, which fails the comparison too.
        if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
        {
            throw new InvalidDataException("Not an FFB Doctor shared-memory recording.");
        }
        var headerLength = reader.ReadInt32();
        var header = JsonSerializer.Deserialize<ShmRecordingHeader>(reader.ReadBytes(headerLength), JsonOptions)
            ?? throw new InvalidDataException("Missing recording header.");
        // The header count sets the list size and the number of loop passes. A sample cut off
        // inside its bytes throws InvalidDataException, while a cut inside the tick or length
        // fields throws EndOfStreamException from BinaryReader.
        var samples = new List<ShmSample>(header.Samples);
        for (var i = 0; i < header.Samples; i++)
        {
            var ticks = reader.ReadInt64();
            var length = reader.ReadInt32();
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new InvalidDataException($"Recording is cut off at sample {i}.");
            }
            samples.Add(new ShmSample(ticks, bytes));
        }
        return new ShmRecording { Header = header, Samples = samples };
    }

    /// <summary>
    /// The web defaults write camelCase names and match names case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };
}

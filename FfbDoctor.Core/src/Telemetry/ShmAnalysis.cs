/*
 * Turns recorded shared-memory pages into diagnostics without a running game. RedactPlayerNames
 * builds a new recording with the static-block name bytes zeroed. QuickLook chooses a decoder from
 * the short mapping name: physics pages go to DecodePhysics, graphics pages give their distinct
 * status values, and static pages give version and session strings. Findings collect in a field
 * dictionary and a list of notes, which QuickLook packs into an ShmQuickLook along with figures
 * from the header. Values are read little-endian at fixed byte offsets, so a wrong offset gives
 * wrong numbers rather than an error.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace FfbDoctor.Core.Telemetry;

/// <summary>
/// Pure analyses over a recording, testable without a game: the driver-name redaction and the
/// decoding that proves "which bytes FFB moves" on real files.
/// </summary>
public static class ShmAnalysis
{
    /// <summary>
    /// The three name fields are each 33 UTF-16 chars, or 66 bytes, so together they cover the 198
    /// bytes from 200 to 397.
    /// </summary>
    private const int PlayerNamesOffset = 200;
    private const int NameFieldChars = 33;
    private const int FinalFfOffset = 308;
    private const int SpeedKmhOffset = 28;
    private const int KerbVibrationOffset = 784;
    private const int SlipVibrationsOffset = 788;
    private const int RoadVibrationsOffset = 792;
    private const int AbsVibrationsOffset = 796;

    /// <summary>
    /// A copy of the recording with the static-block driver names zeroed. Names are PII; what we
    /// verify is the layout, and the layout lives in the surrounding bytes.
    /// </summary>
    public static ShmRecording RedactPlayerNames(ShmRecording recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        // When the block is not the static one, or the view cannot hold all 198 bytes, the same
        // instance is returned unchanged and gets no Redacted note.
        if (SharedMemoryNames.ShortName(recording.Header.Mapping) != "acpmf_static"
            || recording.Header.ViewSize < PlayerNamesOffset + NameFieldChars * 2 * 3)
        {
            return recording;
        }
        var redacted = recording.Samples
            .Select(s =>
            {
                // ToArray copies each sample's bytes, so clearing the copy leaves the caller's
                // recording as it was.
                var bytes = s.Bytes.ToArray();
                bytes.AsSpan(PlayerNamesOffset,
                    NameFieldChars * 2 * 3).Clear();
                return s with { Bytes = bytes };
            })
            .ToList();
        return new ShmRecording
        {
            Header = recording.Header with
            {
                Redacted = $"playerName, playerSurname, playerNick " +
                    $"(bytes {PlayerNamesOffset}-" +
                    $"{PlayerNamesOffset + NameFieldChars * 2 * 3 - 1}) zeroed"
            },
            Samples = redacted
        };
    }

    /// <summary>What a recording contains. The first thing to look at after a capture.</summary>
    public static ShmQuickLook QuickLook(ShmRecording recording)
    {
        ArgumentNullException.ThrowIfNull(recording);
        var header = recording.Header;
        var samples = recording.Samples;
        var fields = new Dictionary<string, object?>();
        var notes = new List<string>();
        // All is true for an empty list, so an empty recording also reports allZero as true,
        // although its note says "No samples."
        var allZero = samples.All(s => !s.Bytes.AsSpan().ContainsAnyExcept((byte)0));
        // This counts recorded samples, not game packets. For example, 600 samples over 10 s gives
        // 60.0. DecodePhysics stores its own rate, based on distinct packet IDs.
        var packetRateHz = header.DurationSeconds > 0
            ? Math.Round(samples.Count / header.DurationSeconds, 1)
            : 0.0;

        var name = SharedMemoryNames.ShortName(header.Mapping);
        var evo = name.StartsWith("acevo_", StringComparison.Ordinal);

        // The branches are tried in order, so empty or all-zero recordings never reach a decoder.
        // Evo graphics pages get no fields.
        if (samples.Count == 0)
        {
            notes.Add("No samples.");
        }
        else if (allZero)
        {
            notes.Add("Block is all zeros: the game is in the menus, or does not publish this block.");
        }
        else if (name.EndsWith("physics", StringComparison.Ordinal))
        {
            DecodePhysics(samples, header, evo, fields, notes);
        }
        else if (name.EndsWith("graphics", StringComparison.Ordinal) && !evo)
        {
            // Status at the same offset (4), int32, on every game since Assetto Corsa 1.
            var statuses = samples
                .Where(s => s.Bytes.Length >= 8)
                .Select(s => BinaryPrimitives.ReadInt32LittleEndian(s.Bytes.AsSpan(4)))
                .Distinct()
                .Select(v => v switch
                {
                    0 => "off",
                    1 => "replay",
                    2 => "live",
                    3 => "pause",
                    _ => v.ToString(CultureInfo.InvariantCulture)
                })
                .ToList();
            // Distinct keeps values in order of first appearance, and unknown codes show as their
            // number.
            fields["status"] = statuses;
            if (!statuses.Contains("live"))
            {
                notes.Add("Graphics status never 'live': drive on track during the capture to get FFB data.");
            }
        }
        else if (name.EndsWith("static", StringComparison.Ordinal))
        {
            var bytes = samples[^1].Bytes;
            if (evo)
            {
                // Evo stores these as 15 single-byte ASCII chars, so gameVersion starts at 15. The
                // classic branch uses UTF-16, where 15 chars take 30 bytes.
                fields["smVersion"] = ShmAnalysis.ReadAscii(bytes, 0, 15);
                fields["gameVersion"] = ShmAnalysis.ReadAscii(bytes,
                    15, 15);
            }
            else
            {
                fields["smVersion"] = ShmAnalysis.ReadUtf16(bytes, 0, 15);
                fields["gameVersion"] = ShmAnalysis.ReadUtf16(bytes,
                    30, 15);
                fields["carModel"] = ShmAnalysis.ReadUtf16(bytes, 68, 33);
                fields["track"] = ShmAnalysis.ReadUtf16(bytes, 134, 33);
            }
        }

        return new ShmQuickLook(
            SharedMemoryNames.ShortName(header.Mapping), header.Game, header.ViewSize,
            samples.Count, header.Polls, header.DurationSeconds, packetRateHz,
            allZero, fields, notes);
    }

    private static void DecodePhysics(
        IReadOnlyList<ShmSample> samples,
        ShmRecordingHeader header,
        bool evo,
        Dictionary<string, object?> fields,
        List<string> notes)
    {
        // Samples shorter than 312 bytes (308 plus 4) are left out of every figure below, instead
        // of making a read fail.
        var sized = samples.Where(s => s.Bytes.Length >= FinalFfOffset + sizeof(float)).ToList();
        if (sized.Count == 0)
        {
            notes.Add($"Block smaller than {FinalFfOffset + sizeof(float)} bytes; finalFF not readable.");
            return;
        }

        // Repeated polls of an unchanged page share the same leading int32, so the distinct count
        // is lower than the sample count.
        int packetIds = sized.Select(s => BinaryPrimitives.ReadInt32LittleEndian(s.Bytes))
            .Distinct().Count();
        var ff = sized.Select(s =>
            BinaryPrimitives.ReadSingleLittleEndian(s.Bytes.AsSpan(FinalFfOffset))).ToList();
        var speed = sized.Select(s =>
            BinaryPrimitives.ReadSingleLittleEndian(s.Bytes.AsSpan(SpeedKmhOffset))).ToList();

        fields["packetIds"] = packetIds;
        fields["packetRateHz"] = header.DurationSeconds > 0
            ? Math.Round(packetIds / header.DurationSeconds, 1) : 0.0;
        // NaN and infinity are dropped only after packetIds is taken, so a bad float cannot skew
        // Min, Max or the mean.
        ff = ff.Where(float.IsFinite).ToList();
        speed = speed.Where(float.IsFinite).ToList();
        if (ff.Count > 0)
        {
            fields["finalFfMin"] = Math.Round(ff.Min(), 3);
            fields["finalFfMax"] = Math.Round(ff.Max(), 3);
            fields["finalFfMeanAbs"] = Math.Round(ff.Average(Math.Abs), 3);
            fields["finalFfNonZeroPct"] = Percent(ff.Count(v => v != 0f), ff.Count);
            // Values with a magnitude of 0.98 or more count as clipping. For example, 3 of 8 gives
            // 37.5.
            fields["clippingPct"] = Percent(ff.Count(v => Math.Abs(v) >= 0.98f), ff.Count);
            if (ff.All(v => v == 0f))
            {
                notes.Add("finalFF is always 0: the game may not publish it (open question for AC Rally), " +
                    "or the car was not moving.");
            }
        }

        if (speed.Count > 0)
        {
            fields["speedKmhMax"] = Math.Round(speed.Max(), 1);
        }

        // The vibration fields end at byte 800. If any sized sample is shorter than that, all four
        // fields are left out.
        if (evo && sized.All(s => s.Bytes.Length >= AbsVibrationsOffset + sizeof(float)))
        {
            fields["kerbVibrationMax"] = MaxFloat(sized, KerbVibrationOffset);
            fields["slipVibrationsMax"] = MaxFloat(sized, SlipVibrationsOffset);
            fields["roadVibrationsMax"] = MaxFloat(sized, RoadVibrationsOffset);
            fields["absVibrationsMax"] = MaxFloat(sized, AbsVibrationsOffset);
        }
    }

    /// <summary>
    /// If no value at the offset is finite, the result is 0.
    /// </summary>
    private static double MaxFloat(IEnumerable<ShmSample> samples, int offset)
        => Math.Round(samples.Select(s =>
                BinaryPrimitives.ReadSingleLittleEndian(s.Bytes.AsSpan(offset)))
            .Where(float.IsFinite).DefaultIfEmpty(0f).Max(), 3);

    private static double Percent(int part, int total) => total == 0 ? 0 : Math.Round(100.0 * part / total, 1);

    /// <summary>
    /// UTF-16 shared-memory strings are stored as a fixed-size buffer of 16-bit units terminated
    /// by a zero. Read the whole buffer up to the first zero unit; if there is none, the field is
    /// not terminated and the whole buffer is returned.
    /// </summary>
    internal static string ReadUtf16(byte[] bytes, int offset, int maxChars)
    {
        // The length is clamped to the bytes left and then rounded down to whole 16-bit units. For
        // example, with 15 chars and 25 bytes left, min(30, 25) = 25, which is masked to 24 bytes,
        // or 12 chars.
        int byteCount = Math.Min(maxChars * 2, Math.Max(0, bytes.Length - offset)) & ~1;
        string raw = Encoding.Unicode.GetString(bytes, offset, byteCount);
        int terminator = raw.IndexOf('\0', StringComparison.Ordinal);
        return terminator < 0 ? raw : raw[..terminator];
    }

    internal static string ReadAscii(byte[] bytes, int offset, int maxChars)
    {
        int count = Math.Min(maxChars, Math.Max(0, bytes.Length - offset));
        var span = bytes.AsSpan(offset, count);
        int terminator = span.IndexOf((byte)0);
        return Encoding.ASCII.GetString(terminator < 0 ? span : span[..terminator]);
    }
}

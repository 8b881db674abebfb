using System.Text.Json;

namespace FfbDoctor.Core.Readers;

/// <summary>Pit House profile preset.</summary>
public sealed record PitHousePreset(
    string Id,
    string Name,
    bool IsOfficial,
    IReadOnlyList<string> Devices,
    IReadOnlyList<int> GameIds,
    string LastModified,
    IReadOnlyDictionary<string, JsonElement> Params,
    string Path);

/// <summary>Decoded FFB response curve. Pit House stores it as a string of
/// 12 characters, one byte each: in0,out0, in1,out1, ..., in5,out5. The last
/// in-point is always taken as 100.</summary>
public sealed record FfbCurve(IReadOnlyList<(int In, int Out)> Points)
{
    /// <summary>
    /// True only if every point, including the forced (100, out) end, has equal in and out.
    /// </summary>
    public bool IsLinear => Points.All(p => p.In == p.Out);
    public int EndOutput => Points[^1].Out;

    public override string ToString() => IsLinear
        ? "linear"
        : string.Join("  ", Points.Skip(1).Select(p => $"{p.In}->{p.Out}"));

    /// <summary>Latin-1 encoded 12 chars -> 12 bytes; any other length gives
    /// no curve.</summary>
    public static FfbCurve? Decode(string? raw)
    {
        if (raw is null) return null;
        // Latin-1 maps each char U+0000..U+00FF to one byte, so 12 chars give 12 bytes; other
        // chars become '?', and the values stay 0..255.
        var bytes = System.Text.Encoding.Latin1.GetBytes(raw);
        if (bytes.Length != 12) return null;
        var points = new List<(int, int)> { (bytes[0], bytes[1]) };
        for (var i = 2; i < 10; i += 2) points.Add((bytes[i], bytes[i + 1]));
        // The last in-point is forced to 100, so bytes[10] is read by nothing; only the end output
        // comes from the string.
        points.Add((100, bytes[11]));
        return new FfbCurve(points);
    }
}

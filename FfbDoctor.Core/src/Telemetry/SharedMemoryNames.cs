namespace FfbDoctor.Core.Telemetry;

/// <summary>The shared memory names the telemetry probes read.</summary>
public static class SharedMemoryNames
{
    /// <summary>The blocks each game publishes: physics (finalFF), graphics, static (tested car and track).</summary>
    public static IReadOnlyList<string> Blocks { get; } = ["physics", "graphics", "static"];

    /// <summary>Every block under the Local\acpmf_ and Local\acevo_pmf_ prefixes.</summary>
    public static IReadOnlyList<string> All { get; }

    static SharedMemoryNames()
    {
        var names = new List<string>();
        // All holds six names: three blocks under each of the two prefixes.
        foreach (var prefix in new[] { "Local\\acpmf_", "Local\\acevo_pmf_" })
        {
            names.AddRange(Blocks.Select(block => prefix + block));
        }
        All = [.. names];
    }

    /// <summary>Strip everything up to the last backslash: "Local\acpmf_physics" → "acpmf_physics".</summary>
    public static string ShortName(string mapping)
    {
        // With no backslash LastIndexOf returns -1, so the whole name is returned as it is.
        var backslash = mapping.LastIndexOf('\\');
        return mapping[(backslash + 1)..];
    }
}

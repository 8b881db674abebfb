using System.Text.Json.Nodes;

namespace FfbDoctor.Bridge;

/// <summary>Sample audits that run with no hardware attached.</summary>
/// <remarks>
/// audits.json ships as an embedded resource. What a sample chooses per game is when it was
/// captured (<c>capturedMinutesAgo</c>) and which FFB layers were not read (<c>unreadLayers</c>);
/// both are turned into the finished audit's fields here.
/// </remarks>
public sealed class SampleAudits
{
    private readonly JsonObject _root;

    private SampleAudits(JsonObject root) => _root = root;

    /// <summary>The sample audits compiled into this build.</summary>
    public static SampleAudits Load()
    {
        using Stream stream = typeof(SampleAudits).Assembly
                                  .GetManifestResourceStream("FfbDoctor.Bridge.audits.json")
            ?? throw new InvalidOperationException("Embedded sample audits are missing.");
        return new SampleAudits(JsonNode.Parse(stream)!.AsObject());
    }

    /// <summary>The keys of <c>snapshots</c>, which are the sample game ids.</summary>
    public IEnumerable<string> Games => _root["snapshots"]!.AsObject().Select(kv => kv.Key);

    /// <summary>The canonical FFB chain in order, as stored.</summary>
    public JsonArray Layers => _root["layers"]!.DeepClone().AsArray();

    /// <summary>
    /// A finished audit for <paramref name="game"/>, rebuilt around <paramref name="now"/>.
    /// </summary>
    public JsonObject Build(string game, DateTimeOffset now)
    {
        JsonObject? stored = _root["snapshots"]?[game]?.AsObject();
        if (stored is null)
        {
            throw new BridgeException($"No audit for game '{game}'.");
        }

        var source = stored.DeepClone().AsObject();
        JsonArray layers = _root["layers"]!.DeepClone().AsArray();

        // A sample without capturedMinutesAgo is dated at now itself.
        int minutesAgo = source["capturedMinutesAgo"]?.GetValue<int>() ?? 0;
        HashSet<string> unread = source["unreadLayers"]?.AsArray()
            .Select(n => n!.GetValue<string>()).ToHashSet() ?? new HashSet<string>();

        // Both authoring fields are removed so the finished audit carries only the fields derived
        // from them.
        source.Remove("capturedMinutesAgo");
        source.Remove("unreadLayers");

        JsonArray findings = source["findings"]!.AsArray();

        // Each layer reports its worst open finding: a critical is never overwritten.
        var layerStatus = new JsonObject();
        foreach (JsonNode? layer in layers)
        {
            string layerId = layer!["id"]!.GetValue<string>();
            // Every layer starts unread or clear; unread layers can still be raised by a severe
            // finding below.
            layerStatus[layerId] = unread.Contains(layerId) ? "unread" : "clear";
        }

        foreach (JsonNode? finding in findings)
        {
            string severity = finding!["severity"]!.GetValue<string>();
            // Only open findings that are critical or overlap colour a layer; others leave it
            // clear or unread.
            if (finding["status"]!.GetValue<string>() != "open" || !Severe.Contains(severity))
            {
                continue;
            }

            foreach (JsonNode? layer in finding["layers"]!.AsArray())
            {
                string layerId = layer!.GetValue<string>();
                // A critical is never downgraded, but overlap replaces anything else, so the last
                // overlap wins over an earlier one of equal rank. A finding naming a layer absent
                // from the chain fails here with a null reference.
                if (layerStatus[layerId]!.GetValue<string>() != "critical")
                {
                    layerStatus[layerId] = severity;
                }
            }
        }

        source["dataSource"] = "sample";
        // For example, 90 minutes ago with now at 12:00 gives a capture time of 10:30, in
        // round-trip format.
        source["capturedAt"] = now.AddMinutes(-minutesAgo).ToString("O");
        source["layers"] = layers;
        source["layerStatus"] = layerStatus;

        return source;
    }

    private static readonly string[] Severe = ["critical", "overlap"];
}

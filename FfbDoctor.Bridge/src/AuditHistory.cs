using System.Text.Json;
using System.Text.Json.Nodes;

namespace FfbDoctor.Bridge;

/// <summary>Remembers past audits and the settings FFB Doctor showed, in one small JSON file.</summary>
public sealed class AuditHistory
{
    /// <summary>How many audits a finding stays remembered after it stops appearing.</summary>
    /// <remarks>It bounds the file: a resolution that has been gone this long is not news.</remarks>
    public const int KeepResolvedFor = 5;

    private string _path;
    private readonly object _lock;

    public AuditHistory(string path)
    {
        _path = path;
        _lock = new object();
    }

    /// <summary>Where the history lives for this user.</summary>
    public static string DefaultPath()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "FFB Doctor", "audit-history.json");
    }

    /// <summary>
    /// Compares this audit with the last one and, when <paramref name="record"/> is set, files it.
    /// One lock covers both, so a caller that passes <paramref name="record"/> as false reads
    /// without writing anything.
    /// </summary>
    public Comparison Compare(string game, int score,
        IReadOnlyList<JsonObject> open, bool record,
        IReadOnlyList<ShownSetting>? settings = null)
    {
        ArgumentNullException.ThrowIfNull(open);

        lock (_lock)
        {
            JsonObject all = Read();

            JsonObject? previous = all[game] as JsonObject;
            // A missing, non-numeric or out-of-range score reads as no previous score rather than
            // failing the comparison.
            int? previousScore = (previous?["score"] as JsonValue) is { } scoreValue
                && scoreValue.TryGetValue<int>(out int value) ? value : null;

            // Settings are compared only when the caller supplies them; null means the caller did
            // not show any, not that none changed.
            SettingChanges? changed = settings is null ? null : Changes(previous, settings);

            // A finding without a ruleId counts as the empty id, so all such findings collapse
            // into one entry here.
            var openNow = open.Select(RuleId).ToHashSet(StringComparer.Ordinal);
            var resolved = new List<(JsonObject Finding, int Audits)>();

            // Findings open last time but absent now start at zero audits; they are listed first
            // so the carry-forward below can skip them.
            foreach (JsonObject f in ReadObjects(previous, "open").Where(f => !openNow.Contains(RuleId(f))))
            {
                resolved.Add((f, 0));   // closed cleanly: no longer there at all
            }

            foreach (JsonObject seen in ReadObjects(previous, "resolved"))
            {
                // A previous resolution is carried forward unless the finding is open again
                // or already listed above.
                if (seen["finding"] is not JsonObject f) continue;

                string id = RuleId(f);
                if (openNow.Contains(id)) continue;
                if (resolved.Any(x => RuleId(x.Finding) == id)) continue;

                int audits = (seen["audits"] as JsonValue) is { } n
                    && n.TryGetValue<int>(out int count) ? count : 0;
                // The count grows only when this audit is filed, so a read-only comparison shows
                // the same note as the last recorded one.
                resolved.Add((f, audits + (record ? 1 : 0)));
            }

            // Past the window, a disappearance stops being news.
            resolved.RemoveAll(x => x.Audits > KeepResolvedFor);

            if (record)
            {
                // The whole entry is replaced, so settings from an earlier audit vanish when this
                // call passes none.
                all[game] = new JsonObject
                {
                    ["score"] = score,
                    ["at"] = DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    // Clones, not the caller's nodes: JsonNode has a single parent.
                    ["open"] = new JsonArray([.. open.Select(f => f.DeepClone())]),
                    ["resolved"] = new JsonArray([.. resolved.Select(x =>
                        (JsonNode)new JsonObject { ["finding"] = x.Finding.DeepClone(), ["audits"] = x.Audits })]),
                };

                if (settings is not null)
                {
                    var shown = new JsonObject();
                    foreach (ShownSetting s in settings)
                    {
                        // Keyed by Id, a later setting with the same Id overwrites an earlier one,
                        // matching the DistinctBy in Changes.
                        shown[s.Id] = new JsonObject { ["n"] = s.Name, ["l"] = s.Layer, ["v"] = s.Value };
                    }
                    ((JsonObject)all[game]!)["settings"] = shown;
                }

                // Only written when recording; a failed write is swallowed, so the next Read may
                // see the older file.
                Write(all);
            }

            List<JsonObject> result = [.. resolved.Select(x =>
            {
                // Cloned because the finding may still belong to the list just written into the
                // history tree.
                var finding = (JsonObject)x.Finding.DeepClone();
                finding["status"] = "resolved";
                finding.Remove("fixable");   // you cannot fix last week's problem — fix this week's
                // Audits, never days: "3 days ago" would be a false claim about the scanner's cadence.
                finding["resolvedNote"] = x.Audits switch
                {
                    0 => "Resolved since the last audit",
                    1 => "Resolved last audit",
                    _ => $"Resolved {x.Audits} audits ago",
                };
                return finding;
            })];

            return new Comparison(previousScore, result, changed);
        }
    }

    private static SettingChanges? Changes(JsonObject? entry, IReadOnlyList<ShownSetting> settings)
    {
        // An entry written without settings or a time confirms nothing, and says so rather than
        // reporting every setting as new.
        if (entry?["settings"] is not JsonObject previous
            || entry["at"] is not JsonValue at || !at.TryGetValue<string>(out string? when))
        {
            return null;
        }

        var changed = new List<SettingChange>();
        // Duplicate ids keep the first occurrence; ToDictionary would otherwise throw.
        var now = settings.DistinctBy(s => s.Id).ToDictionary(s => s.Id, StringComparer.Ordinal);

        foreach (ShownSetting s in now.Values)
        {
            JsonNode? before = previous[s.Id];
            string? value = ReadString(before, "v");
            // A missing or non-string stored value compares as null, so it always counts as
            // changed.
            if (before is null || value != s.Value)
            {
                // A new setting reports its old value as null, the same as an unreadable one.
                changed.Add(new SettingChange(s.Id, s.Name, s.Layer, before is null ? null : value, s.Value));
            }
        }

        // A setting that was shown last time and is gone now is a change too.
        foreach ((string id, JsonNode? seen) in previous.Where(kv => !now.ContainsKey(kv.Key)))
        {
            // A removed setting reports a null new value; name and layer fall back to the id and
            // "game" when unreadable.
            changed.Add(new SettingChange(id, ReadString(seen, "n") ?? id, ReadString(seen, "l") ?? "game", ReadString(seen, "v"), null));
        }

        // An empty list returns null, so callers treat "no changes" and "nothing to compare"
        // alike.
        return changed.Count == 0 ? null : new SettingChanges(when, changed);
    }

    private static string RuleId(JsonObject finding) =>
        finding["ruleId"]?.GetValue<string>() ?? string.Empty;

    /// <summary>
    /// Clones, so the returned findings can be reattached to a new tree without a parent conflict.
    /// </summary>
    private static List<JsonObject> ReadObjects(JsonObject? entry, string name) =>
        entry?[name] is not JsonArray array
            ? []
            : [.. array.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone())];

    private JsonObject Read()
    {
        try
        {
            // A file whose root is valid JSON but not an object reads as empty history.
            return File.Exists(_path)
                ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? []
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt, locked or unwritable location: an audit must not fail for remembering.
            return [];
        }
    }

    private void Write(JsonObject root)
    {
        try
        {
            // The folder may not exist on first run; File.WriteAllText does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>For a JSON scalar only: <c>GetValue</c> throws on anything else, and a malformed
    /// history file isn't worth failing an audit over.</summary>
    internal static string? ReadString(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue<string>(out string? value) ? value : null;

    /// <param name="PreviousScore">Score of the previous audit of this game.</param>
    /// <param name="Resolved">Audited findings that were open last time and are gone now.</param>
    /// <param name="Changes">What changed in the shown settings since that audit.</param>
    public sealed record Comparison(int? PreviousScore, IReadOnlyList<JsonObject> Resolved,
        SettingChanges? Changes = null);

    /// <summary>One row of the audit's Settings Check as the customer saw it.</summary>
    public sealed record ShownSetting(string Id, string Name, string Layer, string Value);
}

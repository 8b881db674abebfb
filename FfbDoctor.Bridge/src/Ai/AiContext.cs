/*
 * Builds a reduced copy of the audit and session JSON for the model, reading each permitted field
 * by name and never copying input nodes as they are. Trim hands each section to TrimAudit or
 * TrimSession, which map it field by field through Clean, OneOf and Number. Those three turn any
 * value of the wrong kind into null, and Objects, Strings and Numbers cap arrays at the counts
 * declared at the top. Compact then strips the null-valued properties from each object it is
 * given, so a field that fails its check disappears instead of appearing as null.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FfbDoctor.Bridge.Ai;

/// <summary>
/// What the model is allowed to see.
///
/// What arrives is rebuilt before it reaches anyone: field names are re-read against an
/// allow-list, strings are stripped and cut, repeated things are cut off. Nothing is
/// added back: where the caller omits a field, it stays out.
/// </summary>
public static partial class AiContext
{
    /// <summary>
    /// ShortText and Text are character limits handed to Clean; the remaining constants cap how
    /// many array elements are read from each list.
    /// </summary>
    public const int ShortText = 120;
    public const int Text = 600;
    public const int Settings = 150;
    public const int Findings = 30;
    public const int Evidence = 10;
    public const int Gains = 16;
    public const int Gaps = 24;
    public const int Bands = 16;
    public const int Histogram = 20;
    public const int PerMinute = 180;
    public const int GainsAtStart = 16;
    public const int Notes = 12;

    /// <summary>
    /// OneOf matches these sets exactly and case-sensitively, so "AC1" or "Physics" is dropped
    /// rather than normalised.
    /// </summary>
    private static readonly HashSet<string> LayerIds = ["physics", "game", "post", "dinput", "baseInput", "baseEffects", "motor"];
    private static readonly HashSet<string> Severities = ["critical", "overlap", "info"];
    private static readonly HashSet<string> Statuses = ["open", "resolved"];
    private static readonly HashSet<string> Games = ["ac1", "acevo", "acrally"];

    public static JsonObject Trim(JsonObject context)
    {
        // Only audit and session are carried over, and any other top-level key is ignored; a null
        // context yields an empty object.
        var result = new JsonObject();

        if (context?["audit"] is JsonObject audit)
        {
            result["audit"] = TrimAudit(audit);
        }
        if (context?["session"] is JsonObject session)
        {
            result["session"] = TrimSession(session);
        }

        return result;
    }

    /// A string without control characters, account folders or e-mail addresses,
    /// cut to the room it is offered.
    public static string? Clean(JsonNode? node, int max)
    {
        // Numbers, booleans, objects and arrays all return null here, so a number sent for a text
        // field vanishes instead of being converted.
        if (node is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        // Tab, line feed and carriage return survive ControlChars; the other C0 controls and DEL
        // are removed before the other patterns run.
        var text = ControlChars().Replace(value.GetValue<string>(), "");
        // The pattern stops at the first separator after the account folder, so
        // "C:\Users\x\Documents\a.txt" becomes "%USERPROFILE%\Documents\a.txt".
        text = ProfileFolder().Replace(text, "%USERPROFILE%");
        text = Email().Replace(text, "[email]").Trim();
        // Cutting to max - 1 and appending the ellipsis keeps the result at exactly max
        // characters: a 200-character name under ShortText becomes 119 characters plus "…". The
        // length is checked after trimming.
        return text.Length <= max ? text : string.Concat(text.AsSpan(0, max - 1), "…");
    }

    private static JsonObject TrimAudit(JsonObject audit)
    {
        var result = new JsonObject();

        if (audit["game"] is JsonObject game)
        {
            result["game"] = Compact(new JsonObject
            {
                ["id"] = OneOf(game["id"], Games),
                ["name"] = Clean(game["name"], ShortText),
                ["build"] = Clean(game["build"], ShortText),
            });
        }
        if (audit["base"] is JsonObject wheel)
        {
            result["base"] = Compact(new JsonObject
            {
                ["model"] = Clean(wheel["model"], ShortText),
                ["torqueNm"] = Number(wheel["torqueNm"]),
                ["firmware"] = Clean(wheel["firmware"], ShortText),
            });
        }
        // Unlike the blocks above, this property is set unconditionally; the Compact at the end
        // removes it again when Clean returned null.
        result["pitHousePreset"] = Clean(audit["pitHousePreset"], ShortText);

        result["settings"] = Objects(audit["settings"], Settings, s => new JsonObject
        {
            ["id"] = Clean(s["id"], ShortText),
            ["name"] = Clean(s["name"], ShortText),
            ["value"] = Clean(s["value"], ShortText),
            ["layer"] = OneOf(s["layer"], LayerIds),
            ["source"] = Clean(s["source"], Text),
        });

        result["findings"] = Objects(audit["findings"], Findings, f => new JsonObject
        {
            ["ruleId"] = Clean(f["ruleId"], ShortText),
            ["title"] = Clean(f["title"], Text),
            ["plain"] = Clean(f["plain"], Text),
            ["severity"] = OneOf(f["severity"], Severities),
            ["layers"] = Strings(f["layers"], 7, n => OneOf(n, LayerIds)),
            ["evidence"] = Objects(f["evidence"], Evidence, e => new JsonObject
            {
                ["label"] = Clean(e["label"], ShortText),
                ["value"] = Clean(e["value"], ShortText),
                ["source"] = Clean(e["source"], Text),
            }),
            ["why"] = Clean(f["why"], Text),
            ["fix"] = Clean(f["fix"], Text),
            ["status"] = OneOf(f["status"], Statuses),
        });

        result["gains"] = Objects(audit["gains"], Gains, g => new JsonObject
        {
            ["id"] = Clean(g["id"], ShortText),
            ["name"] = Clean(g["name"], ShortText),
            ["value"] = Number(g["value"]),
            ["layer"] = OneOf(g["layer"], LayerIds),
            ["source"] = Clean(g["source"], Text),
        });

        result["gaps"] = Strings(audit["gaps"], Gaps, n => Clean(n, Text));

        return Compact(result);
    }

    private static JsonObject TrimSession(JsonObject session)
    {
        // Every key is written here even when it is missing from the input. Compact at the end
        // removes the ones that came back null, while absent arrays remain as empty arrays.
        var result = new JsonObject
        {
            ["game"] = OneOf(session["game"], Games),
            ["car"] = Clean(session["car"], ShortText),
            ["track"] = Clean(session["track"], ShortText),
            ["drivingMinutes"] = Number(session["drivingMinutes"]),
            ["clippingPct"] = Number(session["clippingPct"]),
            ["peak"] = Number(session["peak"]),
            ["histogram"] = Numbers(session["histogram"], Histogram),
            ["speedBands"] = Objects(session["speedBands"], Bands, b => new JsonObject
            {
                ["fromKmh"] = Number(b["fromKmh"]),
                ["toKmh"] = Number(b["toKmh"]),
                ["seconds"] = Number(b["seconds"]),
                ["clippingPct"] = Number(b["clippingPct"]),
            }),
            ["perMinute"] = Numbers(session["perMinute"], PerMinute),
            ["gainsAtStart"] = Objects(session["gainsAtStart"], GainsAtStart, g => new JsonObject
            {
                ["settingId"] = Clean(g["settingId"], ShortText),
                ["name"] = Clean(g["name"], ShortText),
                ["value"] = Clean(g["value"], ShortText),
            }),
            ["notes"] = Strings(session["notes"], Notes, n => Clean(n, Text)),
        };

        // The suggestion is included only when it is a JSON object; any other value leaves the key
        // out.
        if (session["suggestion"] is JsonObject suggestion)
        {
            result["suggestion"] = Compact(new JsonObject
            {
                ["settingId"] = Clean(suggestion["settingId"], ShortText),
                ["name"] = Clean(suggestion["name"], ShortText),
                ["current"] = Clean(suggestion["current"], ShortText),
                ["factor"] = Number(suggestion["factor"]),
                ["suggested"] = Clean(suggestion["suggested"], ShortText),
                ["targetClippingPct"] = Number(suggestion["targetClippingPct"]),
                ["note"] = Clean(suggestion["note"], Text),
            });
        }

        return Compact(result);
    }

    private static string? OneOf(JsonNode? node, HashSet<string> allowed) =>
        node is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.String && allowed.Contains(value.GetValue<string>())
            ? value.GetValue<string>()
            : null;

    /// <summary>
    /// Only genuine JSON numbers pass, so a numeric string such as "12" gives null. The raw JSON
    /// text is parsed with the invariant culture, non-finite results are rejected, and the value is
    /// rounded to three decimals, so 1.23456 becomes 1.235.
    /// </summary>
    private static double? Number(JsonNode? node) =>
        node is JsonValue value
        && value.GetValueKind() == System.Text.Json.JsonValueKind.Number
        && double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? Math.Round(d, 3)
            : null;

    /// <summary>
    /// Take runs before OfType, so non-object elements still use up the limit: with max 30 and five
    /// strings among the first 30 entries, only 25 objects come out. A missing or non-array node
    /// yields an empty array.
    /// </summary>
    private static JsonArray Objects(JsonNode? node, int max, Func<JsonObject, JsonObject> map) =>
        new(
            (node as JsonArray ?? [])
            .Take(max)
            .OfType<JsonObject>()
            .Select(o => (JsonNode?)Compact(map(o)))
            .ToArray());

    /// <summary>
    /// As in Objects, the limit counts input entries before map and the null filter, so a rejected
    /// value is not replaced by a later one.
    /// </summary>
    private static JsonArray Strings(JsonNode? node, int max, Func<JsonNode?, string?> map) =>
        new(
            (node as JsonArray ?? [])
            .Take(max)
            .Select(map)
            .Where(s => s is not null)
            .Select(s => (JsonNode?)JsonValue.Create(s))
            .ToArray());

    /// <summary>
    /// Each element passes through Number, so non-numeric entries are dropped after the first max
    /// entries have been taken.
    /// </summary>
    private static JsonArray Numbers(JsonNode? node, int max) =>
        new(
            (node as JsonArray ?? [])
            .Take(max)
            .Select(Number)
            .Where(n => n is not null)
            .Select(n => (JsonNode?)JsonValue.Create(n!.Value))
            .ToArray());

    private static JsonObject Compact(JsonObject o)
    {
        // The keys are copied into a list first because removing from the JsonObject while
        // enumerating it would throw. Only null-valued properties go; empty arrays and objects
        // stay.
        foreach (var key in o.Where(kv => kv.Value is null).Select(kv => kv.Key).ToList())
        {
            o.Remove(key);
        }

        return o;
    }

    [GeneratedRegex(@"[\u0000-\u0008\u000b\u000c\u000e-\u001f\u007f]")]
    private static partial Regex ControlChars();

    [GeneratedRegex(@"[A-Za-z]:[\\/]+Users[\\/]+[^\\/\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex ProfileFolder();

    [GeneratedRegex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();
}

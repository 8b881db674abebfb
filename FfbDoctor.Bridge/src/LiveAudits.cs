/*
 * Builds the UI's camel-cased JSON audit object for one game from a settings snapshot and the rule
 * engine's findings. Build first calls the static Audit, which turns the game key into a GameId
 * and calls the injected snapshot delegate. It then shapes settings, findings and gain stages. The
 * shaped findings and the score go to the history comparison, which supplies findings resolved
 * since the last audit, a previous score and a change list. The overlap map is computed once in
 * the constructor and reused by every Build.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Rules;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Bridge;

/// <summary>Builds the AuditResult wire object the UI draws.</summary>
public sealed class LiveAudits {
    /// <summary>
    /// These gaps are appended to every result, whatever the snapshot read.
    /// </summary>
    private static readonly string[] StandingGaps = [
        "DirectInput condition effects (spring, damper, friction the game sends over USB) need a USB capture, planned for a later version.",
    ];
    private const string NoDrive = "The live FFB signal: no drive of this game was recorded in the last 14 days. Record one on the Session screen to measure clipping.";

    /// <summary>
    /// A base matches an entry when the base name contains the model text, ignoring case, and the
    /// first match wins; with no match the default tuple gives a torqueNm of 0.
    /// </summary>
    private static readonly (string Model, double Nm)[] Torque = [("R5", 5.5)];

    private static readonly JsonSerializerOptions ContractJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly Func<GameId, SettingsSnapshot> takeSnapshot;
    private readonly RuleSet rules;
    private readonly AuditHistory history;
    private readonly JsonArray layers;
    /// <summary>
    /// Filled once from rules.Overlaps() at construction, keyed by setting id.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlySet<string>> _overlaps;

    public LiveAudits(
        Func<GameId, SettingsSnapshot> takeSnapshot,
        RuleSet rules,
        AuditHistory history,
        JsonArray layers) {
        this.takeSnapshot = takeSnapshot;
        this.rules = rules;
        this.history = history;
        this.layers = layers;
        _overlaps = rules.Overlaps();
    }

    /// <summary>
    /// record is only forwarded to history.Compare along with the score, the shaped findings and
    /// the displayed setting values.
    /// </summary>
    public JsonObject Build(string game, bool record = true) {
        AuditResult audit = Audit(takeSnapshot, rules, game);
        SettingsSnapshot snapshot = audit.Snapshot;
        int score = RuleEngine.Score(audit.Findings);

        // An overlap with a setting that was not read is not an interaction anyone can act on.
        // Only names the view will draw are offered.
        HashSet<string> present = snapshot.Settings.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        // A setting with no overlap entry gets an empty list; linked ids are kept only if present
        // in this snapshot and are sorted ordinally, so the output order is stable.
        JsonArray settings = new(snapshot.Settings.Select(s => (JsonNode)new JsonObject {
            ["id"] = s.Id,
            ["layer"] = LayerId(s.Layer),
            ["name"] = s.Name,
            ["value"] = ShownValue(s),
            ["source"] = s.Source.ToString(),
            ["sourceKind"] = SourceKindId(s.Source.Kind),
            ["plain"] = SettingText.For(s),
            ["overlapsWith"] = new JsonArray((_overlaps.TryGetValue(s.Id, out IReadOnlySet<string>? linked) ? linked : new HashSet<string>())
                .Where(present.Contains).Order(StringComparer.Ordinal).Select(o => (JsonNode)JsonValue.Create(o)!).ToArray()),
        }).ToArray());

        // Every finding starts as open. It is fixable only when a rule with the same id exists and
        // FixTargets.Resolve finds at least one target in this snapshot.
        List<JsonObject> findings = [.. audit.Findings.Select(f => new JsonObject {
            ["id"] = f.Id,
            ["ruleId"] = f.RuleId,
            ["title"] = f.Title,
            ["plain"] = f.Plain,
            ["severity"] = Severity(f.Severity),
            ["layers"] = new JsonArray(f.Layers.Select(l => (JsonNode)JsonValue.Create(LayerId(l))!).ToArray()),
            ["evidence"] = new JsonArray(f.Evidence.Select(e => (JsonNode)new JsonObject {
                ["label"] = e.Label, ["value"] = e.Value, ["source"] = e.Source,
            }).ToArray()),
            ["why"] = f.Why,
            ["fix"] = f.Fix,
            ["status"] = "open",
            ["fixable"] = rules.Rules.FirstOrDefault(r => r.Id == f.RuleId) is { } rule && FixTargets.Resolve(rule, snapshot).Count > 0,
        })];

        // The comparison sees the same value text the UI shows, including any " (default)" suffix.
        List<AuditHistory.ShownSetting> shownForCompare = [.. snapshot.Settings.Select(s => new AuditHistory.ShownSetting(s.Id, s.Name, LayerId(s.Layer), ShownValue(s)))];
        AuditHistory.Comparison comparison = history.Compare(game, score, findings, record, shownForCompare);

        // The findings are cloned because a JsonNode can have only one parent and the originals
        // were handed to history.Compare; resolved findings come after the current ones.
        JsonArray findingsWithResolved = new([.. findings.Select(f => f.DeepClone()), .. comparison.Resolved.Select(f => (JsonNode)f)]);

        // sourcesRead counts distinct source locations, ignoring case. The shared layers array is
        // cloned on each call so the stored copy never gets a parent.
        return new JsonObject {
            ["id"] = $"live-{game}-{snapshot.TakenAt.ToUnixTimeSeconds()}",
            ["dataSource"] = "live",
            ["game"] = new JsonObject {
                ["id"] = game,
                ["name"] = snapshot.Game.Name,
                ["build"] = BuildText(snapshot),
            },
            ["base"] = new JsonObject {
                ["model"] = snapshot.Base ?? "Wheelbase not identified",
                ["torqueNm"] = Torque.FirstOrDefault(t => snapshot.Base?.Contains(t.Model, StringComparison.OrdinalIgnoreCase) == true).Nm,
                ["firmware"] = string.Empty,
            },
            ["pitHousePreset"] = snapshot.PitHousePreset?.Name ?? "not read",
            ["capturedAt"] = snapshot.TakenAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["sourcesRead"] = snapshot.Settings.Select(s => s.Source.Location).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            ["score"] = score,
            ["previousScore"] = comparison.PreviousScore,
            ["layers"] = layers.DeepClone(),
            ["layerStatus"] = LayerStatus(snapshot, audit),
            ["settings"] = settings,
            ["findings"] = findingsWithResolved,
            ["gains"] = Gains(snapshot),
            ["gaps"] = new JsonArray(snapshot.NotRead.Select(n => n.What + ": " + n.Reason)
                .Concat(snapshot.Settings.Any(s => s.Id.StartsWith("session.", StringComparison.Ordinal)) ? [] : [NoDrive])
                .Concat(StandingGaps).Select(g => (JsonNode)JsonValue.Create(g)!).ToArray()),
            ["session"] = null,
            ["changes"] = comparison.Changes is { } c ? JsonSerializer.SerializeToNode(c, ContractJson) : null,
        };
    }

    /// <summary>
    /// The game key must exist in KnownGames.All, or First throws; only the delegate is
    /// null-checked.
    /// </summary>
    public static AuditResult Audit(Func<GameId, SettingsSnapshot> takeSnapshot, RuleSet rules, string game) {
        ArgumentNullException.ThrowIfNull(takeSnapshot);
        GameId id = KnownGames.All.First(g => g.Key == game).Id;
        SettingsSnapshot snapshot = takeSnapshot(id);
        return RuleEngine.Audit(snapshot, rules);
    }

    /// <summary>
    /// For example, a default setting whose Display is "75" is shown as "75 (default)".
    /// </summary>
    private static string ShownValue(Setting s) => s.IsDefault ? s.Display + " (default)" : s.Display;

    /// <summary>
    /// Each layer starts as "clear" if any setting was read from it, else "unread". Non-info
    /// findings then overwrite it with their severity, except that "critical" is never replaced.
    /// For example, a warning then a critical finding gives critical, and so does critical then
    /// warning.
    /// </summary>
    private static JsonObject LayerStatus(SettingsSnapshot snapshot, AuditResult audit) {
        JsonObject status = new();
        foreach (ChainLayer layer in Enum.GetValues<ChainLayer>()) {
            status[LayerId(layer)] = snapshot.Settings.Any(s => s.Layer == layer) ? "clear" : "unread";
        }
        foreach (Finding f in audit.Findings.Where(f => f.Severity != FfbDoctor.Core.Rules.Severity.Info)) {
            foreach (string layer in f.Layers.Select(LayerId)) {
                if (status[layer]?.GetValue<string>() != "critical") status[layer] = Severity(f.Severity);
            }
        }
        return status;
    }

    /// <summary>
    /// Percent-style values are scaled by 0.01 and the multiplier by 1. Missing or non-numeric
    /// settings are skipped, and each stage is rounded to 4 decimals. For example, an intensity of
    /// 80 gives 0.8.
    /// </summary>
    private static JsonArray Gains(SettingsSnapshot snapshot) {
        List<(Setting Setting, double Stage)> stages = [];
        void add(string id, double scale) {
            if (snapshot.Get(id) is { Number: not null } s) stages.Add((s, s.Number!.Value * scale));
        }

        add("ac1.ffb_gain", 0.01);
        add("acrally.ini.overallmultiplier", 1);
        add("moza.game_ffb_intensity", 0.01);
        add("moza.max_torque", 0.01);

        return new JsonArray(stages.Select(x => (JsonNode)new JsonObject {
            ["id"] = x.Setting.Id,
            ["layer"] = LayerId(x.Setting.Layer),
            ["name"] = x.Setting.Name,
            ["value"] = Math.Round(x.Stage, 4),
            ["source"] = x.Setting.Source.ToString(),
        }).ToArray());
    }

    /// <summary>
    /// Returns an empty string when neither the build nor the CSP version is known.
    /// </summary>
    private static string BuildText(SettingsSnapshot s) {
        List<string> parts = [];
        if (s.Game.SteamBuild is { } build) parts.Add("build " + build);
        if (s.Get("ac1.csp_version") is { } csp) parts.Add("CSP " + csp.Value);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Lowercases the leading part of the enum name, so member names and JSON layer ids stay in
    /// step.
    /// </summary>
    public static string LayerId(ChainLayer layer) => JsonNamingPolicy.CamelCase.ConvertName(layer.ToString());

    /// <summary>
    /// LayerStatus compares against the lowercase text this returns, so "critical" must stay the
    /// name form of that severity.
    /// </summary>
    private static string Severity(FfbDoctor.Core.Rules.Severity severity) => severity.ToString().ToLowerInvariant();

    /// <summary>
    /// Session sources are reported as "process". Any kind not listed, including new ones, falls
    /// back to "file".
    /// </summary>
    private static string SourceKindId(SourceKind kind) => kind switch {
        SourceKind.PitHousePreset => "pithouse",
        SourceKind.Sdk => "sdk",
        SourceKind.SharedMemory => "sharedMemory",
        SourceKind.Session => "process",
        SourceKind.FanatecApp => "fanatec",
        _ => "file",
    };
}

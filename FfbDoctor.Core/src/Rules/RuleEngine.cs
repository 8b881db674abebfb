using System.Text.RegularExpressions;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Rules;

/// <summary>
/// Runs a rule set against a snapshot. Each rule either fires (its condition holds) or it does
/// not, and a fired rule becomes a finding carrying the values that made it fire - the console
/// renders those findings, the UI binds to the same objects, --json returns them serialized.
/// There is one engine, so the two front ends cannot tell different stories.
/// </summary>
public static partial class RuleEngine
{
    /// <summary>Each finding's price off a 100-point start. Criticals hurt most, infos least.</summary>
    public static int Score(IEnumerable<Finding> findings) =>
        Math.Max(0, 100 - (findings ?? Array.Empty<Finding>()).Sum(f => f.Severity switch
        {
            Severity.Critical => 18,
            Severity.Overlap => 8,
            _ => 2,
        }));

    public static AuditResult Audit(SettingsSnapshot snapshot, RuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(rules);

        // RulesChecked counts only rules that apply to this game, not the whole set.
        var applies = rules.Rules.Where(r => r.AppliesTo(snapshot.Game.Key)).ToList();
        var findings = new List<Finding>();

        foreach (var rule in applies)
        {
            // A fresh Match per rule keeps one rule's matched settings and programs out of
            // another's evidence.
            var match = new Match();
            if (rule.When.Test(snapshot, match))
            {
                findings.Add(ToFinding(snapshot, rule, match));
            }
        }

        // Stable sort: ties keep the order the rules were loaded in.
        IReadOnlyList<Finding> ordered = [.. findings.OrderBy(f => f.Severity)];

        return new AuditResult(
            snapshot,
            ordered,
            applies.Count);
    }

    private static Finding ToFinding(SettingsSnapshot snapshot, Rule rule, Match match)
    {
        // Evidence is what the match found plus the settings the rule names as evidence,
        // deduplicated by id, then the running programs it caught.
        var evidence = match.Settings
            .Concat(rule.Evidence.Select(snapshot.Get).OfType<Setting>())
            .DistinctBy(s => s.Id)
            .Select(s => new Evidence(s.Name, s.Display, s.Source.ToString()))
            .Concat(match.Programs.Select(p => new Evidence("Running", p.Name, p.Note)))
            .ToList();

        return new Finding(
            snapshot.Game.Key + "-" + rule.Id,
            rule.Id,
            rule.Title,
            Fill(rule.Plain, snapshot, match),
            rule.Severity,
            rule.Layers,
            evidence,
            Fill(rule.Why, snapshot, match),
            Fill(rule.Fix, snapshot, match));
    }

    /// <summary>
    /// Fills the {setting_id}, {matched} and {programs} placeholders with the values the run found.
    /// </summary>
    internal static string Fill(string template, SettingsSnapshot snapshot, Match match) =>
        Placeholder().Replace(template, m =>
        {
            var key = m.Groups[1].Value;
            return key switch
            {
                "matched" => string.Join(", ", match.Settings.Select(s => s.Name + " " + s.Display)),
                "programs" => string.Join(", ", match.Programs.Select(p => p.Note)),
                _ => snapshot.Get(key)?.Display ?? "?",
            };
        });

    /// <summary>
    /// Placeholders use only lowercase letters, digits, '_' and '.'; other braces are left as
    /// written.
    /// </summary>
    [GeneratedRegex(@"\{([a-z0-9_.]+)\}")]
    private static partial Regex Placeholder();
}

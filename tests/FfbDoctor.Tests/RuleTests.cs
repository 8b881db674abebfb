/*
 * Exercises the rule engine: a shipped rule from the embedded set run on a snapshot read from a
 * written controls.ini, the condition operators evaluated through a small rule parsed from YAML,
 * the ordering and scoring of findings, and the messages RuleSet.Parse gives when it refuses a
 * rule file. S and Snap build in-memory game-layer settings and snapshots, so most tests need no
 * files.
 */
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Rules;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Tests;

public class RuleTests
{
    [Fact]
    public void A_shipped_rule_fires_on_what_the_ac1_reader_read()
    {
        TestHome.Fresh();
        TestHome.Write("Documents/Assetto Corsa/cfg/controls.ini", "[STEER]\r\nFF_GAIN=0.8\r\n[FF_TWEAKS]\r\nMIN_FF=0.05 ; felt dead\r\n");

        // The snapshot is read from the test home, so MIN_FF=0.05 here is what the rule sees.
        var snapshot = SnapshotRunner.Take(GameId.Ac1, new SnapshotInputs { Paths = TestHome.Paths, ToolVersion = "test" });
        var audit = RuleEngine.Audit(snapshot, RuleSet.LoadEmbedded());

        var finding = Assert.Single(audit.Findings, f => f.RuleId == "ac1-min-force");
        var evidence = Assert.Single(finding.Evidence);
        // The fraction 0.05 is shown to the user as a percentage, "5 %", with its file, section
        // and key as the source.
        Assert.Equal(("Minimum force", "5 %", "controls.ini [FF_TWEAKS] MIN_FF"), (evidence.Label, evidence.Value, evidence.Source));
        Assert.StartsWith("AC adds 5 % to every force", finding.Plain);
        // The stored location starts with %USERPROFILE% in place of the real home path.
        Assert.StartsWith("%USERPROFILE%", snapshot.Get("ac1.ffb_gain")!.Source.Location);
    }

    /// <summary>
    /// The value text is written with the invariant culture, so 10.4 reads "10.4" whatever the
    /// machine's culture.
    /// </summary>
    private static Setting S(string id, double number) => new()
    {
        Id = id, Layer = ChainLayer.Game, Name = id, Value = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Number = number, Source = new SettingSource(SourceKind.File, "x.ini", "S", id),
    };

    private static SettingsSnapshot Snap(params Setting[] settings) => new()
    {
        ToolVersion = "test", TakenAt = DateTimeOffset.UnixEpoch, Game = new GameRef("ac1", "AC", null, "."), Settings = settings,
    };

    private static string Run(string when, SettingsSnapshot snapshot)
    {
        // Wraps the condition in the smallest rule that parses; the text passed in must be
        // indented two spaces to sit under when.
        var rule = RuleSet.Parse("r.yaml", "id: r\ntitle: t\nseverity: info\nlayers: [game]\nplain: p\nwhy: w\nfix: f\nwhen:\n" + when);
        var match = new Match();
        // What the test said, then the settings it left as evidence: "True a,c".
        return rule.When.Test(snapshot, match) + " " + string.Join(",", match.Settings.Select(s => s.Id));
    }

    [Fact]
    public void Conditions_combine_and_only_a_holding_condition_leaves_evidence()
    {
        var snap = Snap(S("a", 10), S("b", 10.4), S("c", 0));

        // a is 10 > 5 and c at 0 counts as off, so both hold and both are evidence.
        Assert.Equal("True a,c", Run("  all:\n    - {setting: a, gt: 5}\n    - {setting: c, is: \"off\"}", snap));
        // c is not on, so all fails, and a leaves no evidence though its own test held.
        Assert.Equal("False ", Run("  all:\n    - {setting: a, gt: 5}\n    - {setting: c, is: \"on\"}", snap));
        // a < 5 fails and 10.4 >= 10.4 holds, so only b is evidence.
        Assert.Equal("True b", Run("  any:\n    - {setting: a, lt: 5}\n    - {setting: b, gte: 10.4}", snap));
        // a is not 3, so not holds; what it negates left no evidence.
        Assert.Equal("True ", Run("  not: {setting: a, eq: 3}", snap));
        // Only b > 10 holds: a equals 10 and the test on the missing setting does not count as
        // holding, one short of two.
        Assert.Equal("False ", Run("  at_least: 2\n  of:\n    - {setting: a, ne: 10}\n    - {setting: b, gt: 10}\n    - {setting: missing, ne: 1}", snap));
        // differs_from compares two settings beyond the tolerance, and a quiet test is never evidence.
        Assert.Equal("False ", Run("  {setting: a, differs_from: b, tolerance: 0.5}", snap));
        // With no tolerance the 0.4 gap is enough, and both settings are evidence.
        Assert.Equal("True a,b", Run("  {setting: a, differs_from: b}", snap));
        Assert.Equal("True ", Run("  {setting: a, exists: true, quiet: yes}", snap));
        Assert.Equal("True ", Run("  {setting: missing, exists: false}", snap));
    }

    [Fact]
    public void A_findings_list_is_worst_first_and_the_score_pays_for_each()
    {
        // The doubled braces leave {a} in the YAML, a placeholder the finding's plain text fills
        // from the setting.
        var rules = new RuleSet([.. new[] { ("i", "info"), ("c", "critical"), ("o", "overlap") }.Select(r => RuleSet.Parse(r.Item1 + ".yaml",
            $"id: {r.Item1}\ntitle: t\nseverity: {r.Item2}\nlayers: [game]\nplain: a is {{a}}\nwhy: w\nfix: f\nwhen: {{setting: a, exists: true}}"))]);
        var audit = RuleEngine.Audit(Snap(S("a", 1)), rules);

        // Critical comes first, then overlap, then info, whatever order the rules were given in.
        Assert.Equal(["c", "o", "i"], audit.Findings.Select(f => f.RuleId));
        Assert.Equal("a is 1", audit.Findings[0].Plain);
        // Each finding costs by severity: 18 for critical, 8 for overlap and 2 for info, so 100
        // falls to 72.
        Assert.Equal(100 - 18 - 8 - 2, RuleEngine.Score(audit.Findings));
    }

    [Theory]
    [InlineData("id: other\n", "must match the file name")]
    [InlineData("severity: bad\n", "severity must be")]
    [InlineData("layers: [engine]\n", "unknown layer")]
    [InlineData("colour: red\n", "unknown key 'colour'")]
    [InlineData("when: {setting: a, gt: lots}\n", "needs a number")]
    [InlineData("when: {setting: a, is: maybe}\n", "is must be on or off")]
    [InlineData("when: {setting: a, eq: 1, tolerance: 1}\n", "tolerance goes with differs_from")]
    [InlineData("apply: [{setting: moza.max_torque, set: 90}]\n", "can only change a game file")]
    [InlineData("apply: [{setting: ac1.x, set: \"1 ; [x]\"}]\n", "plain value on one line")]
    [InlineData("apply: [{setting: ac1.x, set: 1, remove: section}]\n", "either set or remove")]
    public void A_bad_rule_file_is_refused_with_its_reason(string change, string reason)
    {
        // A rule that parses as it stands; each case changes or adds one key.
        var good = new Dictionary<string, string>
        {
            ["id"] = "r", ["title"] = "t", ["severity"] = "info", ["layers"] = "[game]",
            ["when"] = "{setting: a, gt: 1}", ["plain"] = "p", ["why"] = "w", ["fix"] = "f",
        };
        // The key is the text before the first colon; "colour" is not in good, so it is added as
        // an extra key.
        var key = change[..change.IndexOf(':')];
        good[key] = change[(change.IndexOf(':') + 1)..].Trim();
        var yaml = string.Concat(good.Select(kv => kv.Key + ": " + kv.Value + "\n"));

        Assert.Contains(reason, Assert.Throws<RuleException>(() => RuleSet.Parse("r.yaml", yaml)).Message);
    }
}

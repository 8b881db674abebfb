using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Rules;

/// <summary>
/// A diagnosis: when its condition holds against the machine state, the rule
/// fires and explains the problem and how to fix it.
/// </summary>
public sealed record Rule
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required Severity Severity { get; init; }
    public IReadOnlyList<string> Games { get; init; } = Array.Empty<string>();
    public required IReadOnlyList<ChainLayer> Layers { get; init; }
    public required Condition When { get; init; }
    public required string Plain { get; init; }
    public required string Why { get; init; }
    public required string Fix { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = Array.Empty<string>();
    public IReadOnlyList<FixAction> Apply { get; init; } = Array.Empty<FixAction>();
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// A rule with no games listed applies to every game.
    /// </summary>
    public bool AppliesTo(string gameKey) =>
        Games.Count == 0 || Games.Contains(gameKey, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Evidence a condition collects as it tests: which settings it read, and which
/// programs it saw.
/// </summary>
public sealed class Match
{
    public List<Setting> Settings { get; } = [];
    public List<RunningProgram> Programs { get; } = [];

    /// <summary>
    /// Fold another match into this one, for conditions whose evidence has to be
    /// discarded wholesale when they fail.
    ///
    /// De-duplicate so two branches that read the same setting do not list it
    /// twice in the evidence block.
    /// </summary>
    public void Add(Match other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Settings are de-duplicated by Id, not by instance, and the first one seen is kept.
        // Evidence order follows the order the branches were folded in.
        foreach (var setting in other.Settings.Where(s => !Settings.Any(x => x.Id == s.Id)))
        {
            Settings.Add(setting);
        }

        // Programs are de-duplicated with Contains, so RunningProgram's own equality decides what
        // counts as a duplicate.
        Programs.AddRange(other.Programs.Where(p => !Programs.Contains(p)));
    }
}

/// <summary>
/// A predicate over the machine state. A rule fires when this holds.
/// </summary>
public abstract record Condition
{
    /// <summary>
    /// Evaluate against the snapshot. Fills `match` with everything consumed,
    /// so explain-mode can show the user exactly what fired a rule.
    /// </summary>
    public abstract bool Test(SettingsSnapshot snapshot, Match match);

    /// <summary>
    /// Setting ids this condition reads.
    /// </summary>
    public abstract IEnumerable<string> SettingIds();

    /// <summary>
    /// Every test in this condition tree, however nested.
    /// </summary>
    public abstract IEnumerable<SettingTest> Tests();
}

/// <summary>
/// Every member holds.
/// </summary>
public sealed record AllOf(IReadOnlyList<Condition> Items) : Condition
{
    public override bool Test(SettingsSnapshot snapshot, Match match)
    {
        ArgumentNullException.ThrowIfNull(match);

        // Evidence is committed only once every member holds.
        var inner = new Match();
        // All stops at the first member that fails, so later members are never tested. Whatever
        // the earlier members recorded is thrown away with inner.
        if (!Items.All(c => c.Test(snapshot, inner)))
        {
            return false;
        }

        match.Add(inner);
        return true;
    }

    /// <summary>
    /// Ids are not de-duplicated here, so an id read by several members appears once for each.
    /// </summary>
    public override IEnumerable<string> SettingIds() => Items.SelectMany(c => c.SettingIds());

    public override IEnumerable<SettingTest> Tests() => Items.SelectMany(c => c.Tests());
}

/// <summary>
/// At least `Count` members hold.
/// </summary>
public sealed record AtLeast(int Count, IReadOnlyList<Condition> Items) : Condition
{
    public override bool Test(SettingsSnapshot snapshot, Match match)
    {
        ArgumentNullException.ThrowIfNull(match);

        int held = 0;
        var kept = new List<Match>();

        // Unlike AllOf, every member is tested even after Count is reached, so the evidence covers
        // every member that holds. With Count 2 and three members holding, all three are reported.
        foreach (var member in Items)
        {
            var evidence = new Match();
            if (member.Test(snapshot, evidence))
            {
                held++;
                kept.Add(evidence);
            }
        }

        // When Count is zero or less, this check always passes, even with no members.
        if (held < Count)
        {
            return false;
        }

        // Evidence is committed only once enough members hold. Whatever the
        // failing members happened to read is not a reason the rule fired, so it
        // stays out of the report.
        kept.ForEach(match.Add);
        return true;
    }

    public override IEnumerable<string> SettingIds() => Items.SelectMany(c => c.SettingIds());

    public override IEnumerable<SettingTest> Tests() => Items.SelectMany(c => c.Tests());
}

/// <summary>
/// Negation.
/// </summary>
public sealed record NotOf(Condition Inner) : Condition
{
    public override bool Test(SettingsSnapshot snapshot, Match match) =>
        // Negation reports no settings. "X is not set to Y" is the absence
        // of a value, so there is nothing to cite.
        !Inner.Test(snapshot, new Match());

    public override IEnumerable<string> SettingIds() =>
        // Negated ids still need collecting: "x is not set to..." still reads x.
        Inner.SettingIds();

    public override IEnumerable<SettingTest> Tests() => Inner.Tests();
}

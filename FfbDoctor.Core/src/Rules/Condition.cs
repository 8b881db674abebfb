using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Rules;

/// <summary>Tests the setting <see cref="Id"/> with <see cref="Op"/>.</summary>
/// <param name="Id">Canonical setting ID.</param>
/// <param name="Op">The comparison to perform.</param>
/// <param name="Operand">The value, or for <see cref="TestOp.DiffersFrom"/> the other setting's ID.</param>
/// <param name="Tolerance">For DiffersFrom only: the difference up to which the two count as the same.</param>
/// <param name="Quiet">Never credit this test as evidence.</param>
public sealed record SettingTest(string Id, TestOp Op, string Operand, double Tolerance = 0, bool Quiet = false)
    : Condition
{
    public override bool Test(SettingsSnapshot snapshot, Match match)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(match);
        var setting = snapshot.Get(Id);

        // Null when the operand is not a number.
        double? operand = double.TryParse(Operand, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

        Setting? other = null;
        bool holds;
        switch (Op)
        {
            case TestOp.Exists:
            {
                // Any operand other than "true" or "yes" asks for absence, and an absent setting
                // is never recorded as evidence.
                bool want = Operand is "true" or "yes";
                holds = (setting is not null) == want;
                if (setting is not null && want && !Quiet) match.Settings.Add(setting);
                return holds;
            }

            // Every test after Exists needs the setting present; a missing setting fails the test
            // even for Ne, so absence is never read as "differs".
            case var _ when setting is null:
                return false;
            case TestOp.Is:
            {
                bool wantOn = Operand is "on" or "true" or "yes";
                holds = setting!.IsOn == wantOn;
                break;
            }

            case TestOp.Gt or TestOp.Gte or TestOp.Lt or TestOp.Lte:
                if (setting?.Number is not { } a || operand is not { } b) return false;
                holds = Op switch
                {
                    TestOp.Gt => a > b,
                    TestOp.Gte => a >= b,
                    TestOp.Lt => a < b,
                    _ => a <= b,
                };
                break;

            case TestOp.Eq or TestOp.Ne:
            {
                // Compares as numbers only when both sides parse, with a fixed 1e-9 epsilon;
                // otherwise falls back to a case-insensitive text compare, so "ON" equals "on".
                bool same = setting?.Number is { } m && operand is { } n
                    ? Math.Abs(m - n) < 1e-9
                    : string.Equals(setting?.Value, Operand, StringComparison.OrdinalIgnoreCase);
                holds = Op == TestOp.Eq ? same : !same;
                break;
            }

            case TestOp.DiffersFrom:
                other = snapshot.Get(Operand);
                // Both settings must be present and numeric; otherwise the test fails rather than
                // treating a missing peer as a difference.
                if (other?.Number is not { } x || setting?.Number is not { } y) return false;
                // Strictly greater than Tolerance: with Tolerance 0.5, values 1.0 and 1.5 count as
                // the same and do not hold.
                holds = Math.Abs(y - x) > Tolerance;
                break;

            default:
                return false;
        }

        // Record what matched as evidence only when the condition holds: evidence must be what
        // proves the finding, never an account of what was tried.
        if (holds && !Quiet)
        {
            if (setting is not null) match.Settings.Add(setting);
            if (other is not null) match.Settings.Add(other);
        }
        return holds;
    }

    /// <summary>
    /// DiffersFrom reads two settings, so both IDs are reported as inputs.
    /// </summary>
    public override IEnumerable<string> SettingIds() =>
        Op == TestOp.DiffersFrom ? [Id, Operand] : [Id];

    public override IEnumerable<SettingTest> Tests() => [this];
}

/// <summary>
/// Holds when a running program belongs to any of the given categories. Each matching program is
/// recorded as evidence.
/// </summary>
public sealed record ProgramTest(IReadOnlyList<string> Categories) : Condition
{
    public override bool Test(SettingsSnapshot snapshot, Match match)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(match);
        var matching = snapshot.Programs
            .Where(p => Categories.Contains(p.Category, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Programs are added before the result is known, but any added means the test holds, so
        // evidence still only backs a true result.
        match.Programs.AddRange(matching);
        return matching.Count > 0;
    }

    public override IEnumerable<string> SettingIds() => [];
    public override IEnumerable<SettingTest> Tests() => [];
}

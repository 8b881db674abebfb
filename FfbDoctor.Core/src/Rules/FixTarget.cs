using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Rules;

/// <summary>
/// One concrete edit a fix resolves to: an action that hasn't been done yet.
/// </summary>
public sealed record FixTarget(FixAction Action, Setting Setting);

/// <summary>
/// Which of a rule's fix actions still have work to do against this machine.
///
/// An action is skipped when the named setting is already at its target. Without
/// that, a rule whose settings all match would still report itself broken.
/// </summary>
public static class FixTargets
{
    /// <summary>
    /// The actions the user would actually see doing anything.
    ///
    /// An action the tool would not take is not reported as one either. A rule
    /// over a setting the tool refuses to edit would otherwise sit open with
    /// an Apply button that can only ever fail.
    ///
    /// All or nothing. When any action with work left cannot be edited, the rule resolves to
    /// nothing rather than to the rest.
    /// </summary>
    public static IReadOnlyList<FixTarget> Resolve(Rule rule, SettingsSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(snapshot);

        var targets = new List<FixTarget>();

        foreach (var action in rule.Apply)
        {
            var setting = snapshot.Get(action.SettingId);
            if (setting is null)
            {
                // A setting missing from the snapshot is skipped, not counted as uneditable, so it
                // never blocks the rule's other actions.
                continue;
            }

            // A section removal is done once the setting is off. Any other action is done once the
            // value matches, compared by SameValue. An action already done needs no edit, so it
            // blocks nothing either.
            var alreadyDone = action.RemoveSection
                ? !setting.IsOn
                : SameValue(setting.Value, action.Set);

            if (!alreadyDone && !Editable(setting, action))
            {
                // Returning here drops any targets already gathered, which keeps the result all or
                // nothing.
                return Array.Empty<FixTarget>();
            }

            if (!alreadyDone)
            {
                targets.Add(new FixTarget(action, setting));
            }
        }

        return targets;
    }

    /// <summary>
    /// Whether the tool will take this edit. Only settings read from a named
    /// section of a file, and not defaults, qualify. Setting a value is further
    /// refused when the key calls a function or points at another file.
    /// </summary>
    public static bool Editable(Setting setting, FixAction action)
    {
        ArgumentNullException.ThrowIfNull(setting);
        ArgumentNullException.ThrowIfNull(action);

        var source = setting.Source;
        if (source.Kind == SourceKind.File
            && !string.IsNullOrEmpty(source.Section)
            && !setting.IsDefault)
        {
            // Removing a section is allowed whatever the key looks like. The key-character refusal
            // applies only to setting a value.
            return action.RemoveSection || source.Key.IndexOfAny(['(', '<', '/', '*']) < 0;
        }

        return false;
    }

    /// <summary>
    /// The value's number, where it has one, else its words. Numeric first matters
    /// because the same setting may be written "30" or "30.0", and the strings
    /// say those are two different things.
    /// </summary>
    public static bool SameValue(string? a, string? b)
    {
        if (a is null || b is null)
        {
            // Two nulls count as equal. One null against a value never does.
            return a is null && b is null;
        }

        if (double.TryParse(a, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var x)
            && double.TryParse(b, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var y))
        {
            // Both sides must parse for a numeric comparison, so "30" and "30.0" compare equal as
            // 30. "30" against "thirty" falls through to the text comparison.
            return x == y;
        }

        // The text comparison ignores surrounding whitespace and case, so " On" matches "on".
        return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

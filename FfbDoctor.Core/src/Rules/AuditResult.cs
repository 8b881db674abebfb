using System.Text.Json;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Rules;

/// <summary>Everything one audit produced: what was read, what was found, what was checked.</summary>
public sealed record AuditResult(
    SettingsSnapshot Snapshot,
    IReadOnlyList<Finding> Findings,
    int RulesChecked)
{
    /// <summary>
    /// Serialized with the snapshot's shared options, so the findings and snapshot use the same
    /// JSON conventions.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, SnapshotJson.Options);
}

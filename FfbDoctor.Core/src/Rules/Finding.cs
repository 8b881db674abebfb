using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Rules;

/// <summary>
/// What a matched rule becomes once rendered: the rule ID, the chain layers, the evidence proving
/// it, the explanation of why, and the fix.
/// </summary>
public sealed record Finding(
    string Id,
    string RuleId,
    string Title,
    string Plain,
    Severity Severity,
    IReadOnlyList<ChainLayer> Layers,
    IReadOnlyList<Evidence> Evidence,
    string Why,
    string Fix);

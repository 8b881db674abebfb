namespace FfbDoctor.Core.Rules;

/// <summary>
/// One labeled fact named in a finding's detail pane. <see cref="Value"/> is the offending value
/// as matched; <see cref="Source"/> is where it came from.
/// </summary>
public sealed record Evidence(string Label, string Value, string Source);

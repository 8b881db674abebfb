namespace FfbDoctor.Core.Rules;

/// <summary>
/// One setting change a finding would make. <see cref="SettingId"/> is the catalog key and
/// <see cref="Set"/> is the value to write; <see cref="RemoveSection"/> marks a fix that deletes
/// the setting's whole section.
/// </summary>
public sealed record FixAction(string SettingId, string? Set, bool RemoveSection);

namespace FfbDoctor.Core.Moza;

/// <summary>What Windows knows about MOZA: Pit House installs and the device entries games enumerate.</summary>
public sealed record MozaSystemInfo(
    IReadOnlyList<PitHouseInstall> PitHouseInstalls,
    IReadOnlyList<RegistryKeyDump> UsbDevices,
    IReadOnlyDictionary<string, object?> SerialPorts,
    IReadOnlyList<RegistryKeyDump> DirectInputOem,
    IReadOnlyList<string> Errors);

/// <summary>One Pit House install and how it was found (a running process or an uninstall entry).</summary>
public sealed record PitHouseInstall(
    string DisplayName,
    string? Version,
    string? Publisher,
    string? InstallLocation,
    string FoundBy);

/// <summary>A registry key's values (already redacted) and the keys read below it.</summary>
public sealed record RegistryKeyDump(
    string Path,
    IReadOnlyDictionary<string, object?> Values,
    IReadOnlyList<RegistryKeyDump> Children);

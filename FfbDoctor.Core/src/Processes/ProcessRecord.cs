namespace FfbDoctor.Core.Processes;

/// <summary>
/// One running process. Category and Note are set only for what FFB Doctor knows: a game
/// ("game:&lt;key&gt;"), Pit House ("moza"), the Steam launcher ("launcher") or an FFB tool
/// ("ffb-tool").
/// </summary>
public sealed record ProcessRecord(
    string Name,
    string? Path,
    string? Category,
    string? Note,
    string? ProductName,
    string? FileVersion,
    string? CompanyName);

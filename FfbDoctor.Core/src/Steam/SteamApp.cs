namespace FfbDoctor.Core.Steam;

/// <summary>One installed Steam app (a game).</summary>
/// <param name="AppId">The numeric Steam app ID, kept as text.</param>
/// <param name="Name">The game's display name.</param>
/// <param name="InstallDir">The folder name under <c>steamapps/common</c>.</param>
/// <param name="BuildId">The build the game was installed at, if known.</param>
/// <param name="LibraryPath">The Steam root that contains this app.</param>
/// <param name="ManifestPath">The <c>appmanifest_*.acf</c> file that describes it.</param>
public sealed record SteamApp(
    string AppId,
    string Name,
    string InstallDir,
    string? BuildId,
    string LibraryPath,
    string ManifestPath)
{
    /// <summary>The folder the game's files live in.</summary>
    public string InstallPath =>
        Path.Combine(LibraryPath, "steamapps", "common", InstallDir);
}

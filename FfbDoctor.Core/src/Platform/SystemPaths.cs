namespace FfbDoctor.Core.Platform;

/// <summary>
/// The user's well-known folders, gathered once and passed in, so readers never ask the system
/// themselves and a test can point them at a made-up home.
/// </summary>
public sealed record SystemPaths(
    string UserProfile,
    string Documents,
    string SavedGames,
    string LocalAppData,
    string RoamingAppData,
    string LocalLowAppData,
    string ProgramData)
{
    /// <summary>The folders of the user running FFB Doctor.</summary>
    public static SystemPaths ForCurrentUser()
    {
        var profile = Folder(Environment.SpecialFolder.UserProfile);
        // Windows has no SpecialFolder for Saved Games or LocalLow; both sit in the profile.
        return new SystemPaths(
            profile,
            Folder(Environment.SpecialFolder.MyDocuments),
            Path.Combine(profile, "Saved Games"),
            Folder(Environment.SpecialFolder.LocalApplicationData),
            Folder(Environment.SpecialFolder.ApplicationData),
            Path.Combine(profile, "AppData", "LocalLow"),
            Folder(Environment.SpecialFolder.CommonApplicationData));
    }

    // A folder that does not exist yet is still named, so a reader can say it is missing.
    private static string Folder(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
}

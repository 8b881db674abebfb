using System.Globalization;
using System.Reflection;

namespace FfbDoctor.Bridge.Licensing;

/// <summary>Facts about this build that the account panel shows.</summary>
/// <remarks>
/// Nothing here unlocks anything: whether the diagnostics run is the site's answer alone
/// (<see cref="AccountService.HasFullLicence"/>). A date is shown, never compared with a licence.
/// </remarks>
public static class LicenceRules
{
    /// <summary>The day <paramref name="assembly"/> (null: the bridge itself) was built.</summary>
    /// <remarks>
    /// Read from an <c>AssemblyMetadata("BuildDate", "yyyy-MM-dd")</c> the build stamps; a build
    /// without the stamp falls back to the day its file was written.
    /// </remarks>
    public static DateOnly BuildDate(Assembly? assembly)
    {
        assembly ??= typeof(LicenceRules).Assembly;
        var stamped = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        if (DateOnly.TryParseExact(stamped, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date;
        }

        // A single-file build has no Location; the program file then carries the date.
        var file = assembly.Location is { Length: > 0 } location ? location : Environment.ProcessPath;
        return DateOnly.FromDateTime(file is not null && File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.UtcNow);
    }
}

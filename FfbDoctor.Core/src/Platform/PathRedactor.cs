using System.Text.RegularExpressions;

namespace FfbDoctor.Core.Platform;

/// <summary>
/// Puts %USERPROFILE% where the user's profile folder stands, so nothing that leaves the PC names
/// the person. The profile is matched as plain text and as it reads inside JSON, where each
/// backslash is doubled.
/// </summary>
public sealed class PathRedactor
{
    public const string Marker = "%USERPROFILE%";

    private readonly Regex? _profile;

    public PathRedactor(string? userProfile)
    {
        var profile = userProfile?.TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(profile))
        {
            return;
        }

        // The profile must end at a separator or the end of a word, so C:\Users\bo leaves
        // C:\Users\bob alone.
        var plain = Regex.Escape(profile);
        var json = Regex.Escape(profile.Replace("\\", "\\\\", StringComparison.Ordinal));
        _profile = new Regex($"(?:{json}|{plain})(?![A-Za-z0-9_-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>Leaves every text as it is.</summary>
    public static PathRedactor None { get; } = new(null);

    public string Redact(string text)
    {
        if (_profile is null || string.IsNullOrEmpty(text))
        {
            return text;
        }

        return _profile.Replace(text, Marker);
    }
}

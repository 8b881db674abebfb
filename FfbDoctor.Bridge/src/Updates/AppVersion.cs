using System.Globalization;

namespace FfbDoctor.Bridge.Updates;

/// <summary>
/// A plain <c>MAJOR.MINOR.PATCH</c> version as the website puts it in <c>version.json</c>. Owned here
/// rather than taken from <c>System.Version</c>: that one also parses a fourth part and <c>+</c>
/// build metadata, and what arrives from the network is never something to be liberal with.
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch) : IComparable<AppVersion>
{
    // Enough for any real version and not wide enough to overflow.
    private const int MaxDigits = 6;

    /// <summary>The version, or null if <paramref name="text"/> is not one.</summary>
    public static AppVersion? Parse(string? text)
    {
        // Null and empty both mean "no version", so a build without one never compares as older or
        // newer than anything.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var parts = text.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        Span<int> numbers = stackalloc int[3];
        for (var i = 0; i < 3; i++)
        {
            var part = parts[i];

            // Digits only: no sign and no plus.
            if (part.Length is > MaxDigits or 0 || !part.All(char.IsAsciiDigit))
            {
                return null;
            }

            // Cannot fail or overflow here: at most six ASCII digits, so the largest value is
            // 999999.
            numbers[i] = int.Parse(part, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        return new(numbers[0], numbers[1], numbers[2]);
    }

    public int CompareTo(AppVersion other)
    {
        // Lexicographic by part, so 1.10.0 is newer than 1.9.9 even though it sorts lower as text.
        return Major != other.Major ? Major.CompareTo(other.Major)
          : Minor != other.Minor ? Minor.CompareTo(other.Minor)
          : Patch.CompareTo(other.Patch);
    }

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}

/*
 * Parses INI text into a case-insensitive map of section to keys to values, read-only after
 * parsing, and keeps the order in which sections first appear. Load reads the file, runs Parse,
 * then hands the parsed maps to a new instance that also carries the path. Parse works line by
 * line, strips ';' comments and trims each line. Repeated sections merge, and a later duplicate
 * key overwrites an earlier one.
 */
using System.Globalization;

namespace FfbDoctor.Core.Config;

/// <summary>
/// The games' INI files are Boost.PropertyTree files: sections in [brackets],
/// keys as key=value, ; comments. A BOM and CRLF line endings are both tolerated.
/// </summary>
public sealed class IniFile
{
    private readonly Dictionary<string, Dictionary<string, string>> _sections =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds each section name once, at its first header, so Sections follows file order without
    /// relying on dictionary enumeration order.
    /// </summary>
    private readonly List<string> _order = [];
    public string? Path { get; private init; }

    public static IniFile Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return new(Parse(File.ReadAllText(path))) { Path = path };
    }

    /// <summary>
    /// Returns null only when the file is absent; any other read failure still throws from Load.
    /// </summary>
    public static IniFile? TryLoad(string path) => File.Exists(path) ? Load(path) : null;

    /// <summary>Sections in file order, as written.</summary>
    public IReadOnlyList<string> Sections => _order;

    /// <summary>
    /// Shares the parsed instance's dictionaries by reference rather than copying them.
    /// </summary>
    private IniFile(IniFile parsed)
    {
        _sections = parsed._sections;
        _order = parsed._order;
    }

    private IniFile()
    {
    }

    public static IniFile Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var ini = new IniFile();
        Dictionary<string, string>? current = null;

        foreach (var raw in text.Split('\n'))
        {
            // Trim also drops the '\r' left by splitting CRLF text on '\n'. A ';' inside a value
            // cuts it short, so "a=1;x" reads as "1".
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            if (line[0] == '[' && line[^1] == ']')
            {
                var name = line[1..^1].Trim();
                // A repeated header reopens the existing map, so split sections merge. Names
                // differing only in case count as one section.
                if (!ini._sections.TryGetValue(name, out current))
                {
                    current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    ini._sections[name] = current;
                    ini._order.Add(name);
                }
                continue;
            }

            var eq = line.IndexOf('=', StringComparison.Ordinal);
            // Lines without a key or '=' are skipped, as are entries before the first header.
            // Assignment means the last duplicate wins: "x=1" then "x=2" gives "2".
            if (eq > 0 && current is not null)
            {
                current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        return ini;
    }

    public bool HasSection(string section) => _sections.ContainsKey(section);

    public string? Get(string section, string key)
    {
        return _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// An unknown section yields an empty dictionary, not null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Keys(string section) =>
        _sections.TryGetValue(section, out var s) ? s : new Dictionary<string, string>();

    /// <summary>Parses a game-file number ("1.0", "0.300"); null when absent or non-numeric.</summary>
    public static double? ToNumber(string? value) =>
        value is not null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n
            : null;

    private static string StripComment(string line)
    {
        var semi = line.IndexOf(';', StringComparison.Ordinal);
        return semi < 0 ? line : line[..semi];
    }
}

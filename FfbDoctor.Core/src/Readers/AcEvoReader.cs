using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Core.Readers;

/// <summary>
/// Assetto Corsa EVO's wheel state: a small curve file, and a menu that does not show the file's values.
/// </summary>
/// <remarks>
/// The curve file is <c>ffb.lut</c> in Saved Games (or Saved Games\ACE), one <c>strength|input|output</c>
/// line per point.
/// </remarks>
public sealed class AcEvoReader
{
    private readonly SystemPaths _paths;

    public AcEvoReader(SystemPaths paths)
    {
        _paths = paths;
    }

    public void Read(SnapshotBuilder b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var roots = new[]
        {
            Path.Combine(_paths.SavedGames, "ACE"),
            Path.Combine(_paths.Documents, "ACE"),
        };
        var luts = new[]
        {
            Path.Combine(_paths.SavedGames, "ffb.lut"),
            Path.Combine(_paths.SavedGames, "ACE", "ffb.lut"),
        };

        // A curve file that changes what the wheel sends is a setting the report must show, count of
        // points and nothing more.
        foreach (var lut in luts.Where(File.Exists))
        {
            // Only lines containing '|' count as points, so blank lines and any text without the
            // separator do not inflate the count.
            var points = File.ReadLines(lut).Count(l => l.Contains('|', StringComparison.Ordinal));
            b.Add(new Setting
            {
                Id = "acevo.hidden_lut",
                Layer = ChainLayer.Post,
                Name = "Hidden ffb.lut",
                Value = $"present ({points} points)",
                Number = 1,
                Source = new SettingSource(SourceKind.File, b.Redact(lut), null, "(file)"),
                Note = "EVO reshapes its FFB through this file, and the menu does not show it.",
            });
        }

        // When neither path exists, one "none" row is still added, so the report states there is
        // no file rather than leaving the setting out.
        if (!b.Settings.Any(s => s.Id == "acevo.hidden_lut"))
        {
            b.Add(new Setting
            {
                Id = "acevo.hidden_lut",
                Layer = ChainLayer.Post,
                Name = "Hidden ffb.lut",
                Value = "none",
                Number = 0,
                Source = new SettingSource(SourceKind.File, b.Redact(luts[0]), null, "(file)"),
            });
        }

        // The first existing folder in list order is named, Saved Games\ACE before Documents\ACE;
        // if neither exists, the Saved Games path is named.
        var root = roots.FirstOrDefault(Directory.Exists);
        // The menu values are always reported as missing, whether or not a folder exists, because
        // their file is not identified.
        b.Missing(
            "AC EVO menu FFB settings",
            root is null
                ? "AC EVO has no settings folder in Saved Games\\ACE or Documents\\ACE, and the "
                  + "file that holds its FFB menu values is not identified yet."
                : "The file in this folder that holds EVO's FFB menu values is not identified yet, so "
                  + "they are not shown rather than guessed.",
            root ?? roots[0]);
    }
}

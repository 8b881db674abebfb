using System.Text.Json;

namespace FfbDoctor.Bridge.Updates;

/// <summary>
/// What the checker saw last time it looked and what it has learned since. Worth keeping: a check
/// that finds nothing "newer" on launch day asks again tomorrow, not on every launch for the rest
/// of the week.
/// </summary>
public sealed record UpdateCheckRecord(DateTimeOffset LastChecked, string? Latest, DateOnly? ReleaseDate);

/// <summary>
/// Persists <see cref="UpdateCheckRecord"/> as JSON, by default in <c>%LOCALAPPDATA%\FFB Doctor\</c>.
/// </summary>
public sealed class UpdateStore(string path)
{
    /// <summary>The file the bridge keeps for itself: <c>%LOCALAPPDATA%\FFB Doctor\update-check.json</c>.</summary>
    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "FFB Doctor", "update-check.json");

    /// <summary>Null when there is no record yet or the file is unreadable.</summary>
    public UpdateCheckRecord? Load()
    {
        try
        {
            // A file that holds JSON null also deserialises to null, the same as no record.
            return File.Exists(path)
              ? JsonSerializer.Deserialize<UpdateCheckRecord>(File.ReadAllBytes(path), BridgeHost.Json)
              : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
          or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public void Save(UpdateCheckRecord record)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a side file and then moving it over the real one means a crash mid-write
            // leaves the old record whole rather than a truncated file.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(record, BridgeHost.Json));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Losing a check's memory is not worth disturbing anyone.
        }
    }
}

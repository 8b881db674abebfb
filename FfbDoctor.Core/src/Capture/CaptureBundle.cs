using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using FfbDoctor.Core.Platform;

namespace FfbDoctor.Core.Capture;

/// <summary>
/// A capture bundle under construction: a zip archive plus the manifest it describes.
/// Files go through <see cref="AddFile"/>, which copies bytes, hashes them and records the
/// entry in one pass.
/// </summary>
public sealed class CaptureBundle : IDisposable
{
    private readonly ZipArchive _zip;
    private readonly PathRedactor _redactor;
    private bool _finished;
    private readonly HashSet<string> _entryNames = new(StringComparer.OrdinalIgnoreCase);

    public CaptureBundle(string zipPath, CaptureManifest manifest, PathRedactor redactor)
    {
        ArgumentException.ThrowIfNullOrEmpty(zipPath);
        Manifest = manifest ?? throw new ArgumentNullException(nameof(manifest));
        _redactor = redactor ?? PathRedactor.None;
        ZipPath = Path.GetFullPath(zipPath);
        // GetFullPath above guarantees a rooted path, so the directory part is non-null unless the
        // bundle path is a filesystem root.
        Directory.CreateDirectory(Path.GetDirectoryName(ZipPath)!);
        // FileMode.CreateNew refuses to overwrite an existing bundle and throws instead;
        // FileShare.None keeps other processes off the zip until it is disposed.
        _zip = new ZipArchive(new FileStream(ZipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None), ZipArchiveMode.Create);
    }

    public string ZipPath { get; }
    public CaptureManifest Manifest { get; }

    /// <summary>Adds one source's contents, its listing file where applicable, and records it.</summary>
    public void AddCollected(CollectResult result, CaptureLog log)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(log);
        var source = result.Source;

        string? listingEntry = null;
        if (result.Exists && result.Listing.Length > 0)
        {
            // Listings live under listings/ so they don't collide with captured files.
            listingEntry = "listings/" + source.Id + ".txt";
            AddText(listingEntry,
                "# " + source.Description + "\n" +
                "# " + _redactor.Redact(source.Root) + "\n" +
                result.Listing);
        }

        int filesAdded = 0;
        long bytesAdded = 0;
        var readFailures = 0;
        foreach (var file in result.Files)
        {
            // Backslashes become '/' because zip entry names use forward slashes; the TrimEnd
            // avoids a doubled separator when ZipFolder already ends in '/'.
            var zipPath = source.ZipFolder.TrimEnd('/') + "/" + file.RelativePath.Replace('\\', '/');
            try
            {
                // A file that fails to read is recorded as skipped rather than aborting the whole
                // source; any other exception type still propagates.
                AddFile(file.FullPath, zipPath, source.Id);
                filesAdded++;
                // The counter adds the size the collector reported, which can differ from the
                // bytes actually copied if the file changed in between; the manifest's FileRecord
                // holds the copied count.
                bytesAdded += file.Size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only the redacted path reaches the manifest; the exception message is stored as
                // given.
                Manifest.Skipped.Add(new SkippedRecord(source.Id, _redactor.Redact(file.FullPath), "read failed: " + ex.Message, file.Size));
                readFailures++;
            }
        }

        foreach (var skipped in result.Skipped)
        {
            Manifest.Skipped.Add(new SkippedRecord(source.Id, _redactor.Redact(skipped.FullPath), skipped.Reason, skipped.Size));
        }

        Manifest.Sources.Add(new SourceRecord(
            Id: source.Id,
            Description: source.Description,
            Path: _redactor.Redact(source.Root),
            Exists: result.Exists,
            Mode: source.Mode == CaptureMode.Contents ? "contents" : "listing",
            FilesCaptured: filesAdded,
            BytesCaptured: bytesAdded,
            FilesSkipped: result.Skipped.Count + readFailures,
            ListingEntry: listingEntry));

        // The log gets the same numbers so the user can see at capture time, not only after
        // unpacking the bundle.
        if (result.Exists)
        {
            var summary = source.Mode == CaptureMode.Contents
                ? $"{filesAdded} file(s), {FileCollector.FormatBytes(bytesAdded)}" +
                  (result.Skipped.Count + readFailures > 0 ? $", {result.Skipped.Count + readFailures} skipped" : string.Empty)
                : "listing only";
            log.Info("  [found]   " + source.Id + ": " + summary);
        }
        else
        {
            // The root is passed through the log unredacted here because CaptureLog.Write redacts
            // every line itself.
            log.Info("  [missing] " + source.Id + ": " + source.Root);
        }
    }

    /// <summary>
    /// Copies <paramref name="sourcePath"/> into the archive at <paramref name="zipPath"/>,
    /// hashing the exact bytes that land in the zip. No post-close re-reads, no re-opens.
    /// </summary>
    public void AddFile(string sourcePath, string zipPath, string sourceId)
    {
        var info = new FileInfo(sourcePath);
        // The name is reserved before the source is opened, so a failed read still consumes it and
        // a later entry with the same path gets a "~2" suffix.
        var name = UniqueName(zipPath);
        // Sharing write and delete lets the copy proceed while a game or driver still has the log
        // open; the bytes hashed are whatever was read at that moment. The source is opened before
        // the entry is created, so a file that cannot be opened leaves no empty entry behind.
        using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var entry = _zip.CreateEntry(name, CompressionLevel.Optimal);
        // Windows local time is used because zip DOS timestamps are local and have no zone.
        entry.LastWriteTime = ClampZipTime(info.LastWriteTime);

        string sha;
        long written = 0;
        using (var stream = entry.Open())
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[80 * 1024];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Hashing the same buffer that is written keeps the recorded SHA-256 matching the
                // zip contents even if the file grows during the copy.
                hash.AppendData(buffer, 0, read);
                written += read;
                stream.Write(buffer, 0, read);
            }
            sha = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }

        Manifest.Files.Add(new FileRecord(
            ZipPath: name,
            SourceId: sourceId,
            OriginalPath: _redactor.Redact(sourcePath),
            Size: written,
            LastWriteUtc: info.LastWriteTimeUtc,
            Attributes: info.Attributes.ToString(),
            ReadOnly: (info.Attributes & FileAttributes.ReadOnly) != 0,
            Sha256: sha));
    }

    /// <summary>Adds a UTF-8 text entry directly.</summary>
    public void AddText(string zipPath, string text, string? description = null)
        => AddBytes(zipPath, Encoding.UTF8.GetBytes(text), description);

    /// <summary>Serializes and adds a JSON entry (redacted).</summary>
    public void AddJson<T>(string zipPath, T value, string? description = null)
        => AddText(zipPath, _redactor.Redact(JsonSerializer.Serialize(value, JsonOptions)), description);

    /// <summary>Adds an entry from in-memory bytes (e.g. a downloaded file).</summary>
    public void AddBytes(string zipPath, ReadOnlySpan<byte> bytes, string? description = null)
    {
        using var target = OpenEntry(zipPath, description);
        target.Write(bytes);
    }

    /// <summary>
    /// Opens a writable stream for an entry. A supplied description is recorded in the
    /// manifest's entry list. The entry name is believed literally; redaction, if
    /// needed, is the caller's defense (use <see cref="AddJson{T}"/>).
    /// </summary>
    /// <param name="zipPath">The entry name, believed literally.</param>
    /// <param name="description">What this entry contains, or null to leave it undescribed.</param>
    public Stream OpenEntry(string zipPath, string? description = null)
    {
        var name = UniqueName(zipPath);
        if (description is not null)
        {
            // A repeated call with the same unique name cannot happen, so the indexer only ever
            // inserts.
            Manifest.Entries[name] = description;
        }
        return _zip.CreateEntry(name, CompressionLevel.Optimal).Open();
    }

    /// <summary>
    /// Writes the capture log plus the manifest, then closes the zip. After this the bundle
    /// is complete.
    /// </summary>
    public void Finish(CaptureLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        if (_finished)
        {
            return;
        }
        // Warnings are copied before the manifest is serialized so they appear in manifest.json as
        // well as in the log.
        Manifest.Warnings.AddRange(log.Warnings);
        AddText("capture-log.txt", string.Join('\n', log.Lines) + '\n');
        // The manifest goes last so its Files and Entries lists include everything written before
        // it, apart from the manifest entry itself.
        AddJson("manifest.json", Manifest);
        // The flag is set before disposal so a later Dispose does not close the archive a second
        // time.
        _finished = true;
        _zip.Dispose();
    }

    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public void Dispose()
    {
        if (!_finished)
        {
            _finished = true;
            _zip.Dispose();
        }
    }

    /// <summary>Zip entry names are case-insensitive-safe and never can collide accidentally.</summary>
    private string UniqueName(string zipPath)
    {
        var name = SanitizeEntryName(zipPath);
        var candidate = name;
        var n = 2;
        // Comparison ignores case, so "Log.txt" and "log.txt" get distinct names; e.g. a third
        // "a/b.log" becomes "a/b~3.log".
        while (!_entryNames.Add(candidate))
        {
            var ext = Path.GetExtension(name);
            // The suffix goes before the extension so the file still opens with the same program;
            // with no extension, ext is empty and the suffix goes at the end.
            candidate = string.Create(CultureInfo.InvariantCulture, $"{name[..^ext.Length]}~{n}{ext}");
            n++;
        }
        return candidate;
    }

    /// <summary>
    /// No ':' and no wildcards in entry names: unsafe for Windows tooling that unzips via shell.
    /// Also no empty components and no ./ or ../ segments.
    /// </summary>
    internal static string SanitizeEntryName(string zipPath)
    {
        // Dropping "." and ".." segments and empty components prevents an entry from escaping the
        // extraction folder; an input made only of those yields an empty name.
        var parts = zipPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p is not "." and not "..")
            .Select(p => new string(p.Select(c => c is '"' or '*' or ':' or '<' or '>' or '?' or '|' || char.IsControl(c) ? '_' : c).ToArray()));
        return string.Join('/', parts);
    }

    /// <summary>ZIP DOS timestamps cover 1980..2107. Files outside that range would throw on Write.</summary>
    private static DateTimeOffset ClampZipTime(DateTime local)
    {
        var floor = new DateTime(1980, 1, 2, 0, 0, 0, DateTimeKind.Local);
        var ceiling = new DateTime(2107, 12, 30, 0, 0, 0, DateTimeKind.Local);
        // The bounds sit a day inside the DOS range so converting between local time and UTC
        // cannot push a value outside it.
        return new DateTimeOffset(local < floor ? floor : local > ceiling ? ceiling : local);
    }
}

/// <summary>
/// Lines that go into capture-log.txt (and are also shown live). Kept here so every collector
/// and host writes the same, greppable format.
/// </summary>
public sealed class CaptureLog
{
    private readonly List<string> _lines = new();
    private readonly object _gate = new();
    private readonly TextWriter? _echo;
    private readonly PathRedactor _redactor;

    // Prefix for warning entries: greppable, and Warnings picks them back out.
    private const string WarnPrefix = "WARNING: ";

    public CaptureLog(TextWriter? echo, PathRedactor redactor)
    {
        _echo = echo;
        _redactor = redactor ?? PathRedactor.None;
    }

    public IReadOnlyList<string> Lines { get { lock (_gate) return _lines.ToArray(); } }

    /// <summary>Lines written with <see cref="Warn"/>.</summary>
    public IReadOnlyList<string> Warnings
    {
        get
        {
            lock (_gate)
            {
                // Warnings are recovered from the stored lines, so the prefix must stay exactly as
                // written by Warn and redaction must not alter it.
                return _lines.Where(l => l.StartsWith(WarnPrefix, StringComparison.Ordinal))
                    .Select(l => l[WarnPrefix.Length..])
                    .ToArray();
            }
        }
    }

    public void Info(string message) => Write(message);

    public void Warn(string message) => Write(WarnPrefix + message);

    private void Write(string message)
    {
        // The log goes verbatim into capture-log.txt, so it gets the same redaction discipline
        // as every other text artifact in the bundle.
        var line = _redactor.Redact(message);
        // The lock keeps the line order in the list identical to the echoed order when several
        // threads log at once.
        lock (_gate)
        {
            _lines.Add(line);
            _echo?.WriteLine(line);
        }
    }
}

/*
 * Appends timestamped, redacted entries to one log file per day and deletes the older files. Write
 * reserves an entry slot under the lock, formats and redacts the entry outside it, then takes the
 * lock again to append. On the first write under a new date stamp it also prunes old files. The
 * per-run counter and the last pruned stamp live on the instance, so separate instances count and
 * prune independently.
 */
using System.Globalization;
using System.Text;
using FfbDoctor.Core.Platform;

namespace FfbDoctor.Bridge.Diagnostics;

/// <summary>Rolling daily log that redacts anything user-specific before it touches disk.</summary>
public sealed class AppLog
{
    public const int KeepFiles = 5;
    public const int MaxEntryChars = 8_000;

    public const int MaxEntriesPerRun = 300;

    private readonly PathRedactor _redactor;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private string? _prunedFor;
    private int _written;

    public AppLog(string folder, PathRedactor redactor, Func<DateTimeOffset>? now = null)
    {
        Folder = folder;
        _redactor = redactor;
        // The same clock reading names the file and stamps the line, so an entry and the file it
        // goes into always carry the same date.
        _now = now ?? (() => DateTimeOffset.Now);
    }

    public static AppLog Default { get; } = new(DefaultFolder(), new PathRedactor(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));

    public static string DefaultFolder() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FFB Doctor", "logs");

    public string Folder { get; }

    public string FolderForDisplay => _redactor.Redact(Folder);

    public void Info(string message) => Write("INFO", message, null);
    public void Error(string where, Exception error) => Write("ERROR", where, error);

    private void Write(string level, string message, Exception? error)
    {
        var now = _now();

        lock (_gate)
        {
            // With the 300th call, _written rises to 300 and the entry is written normally. The
            // 301st call raises it to 301 and writes one notice in place of its own message, and
            // each later call returns here.
            if (_written > MaxEntriesPerRun)
            {
                return;
            }

            _written++;
            if (_written > MaxEntriesPerRun)
            {
                level = "ERROR";
                message = $"more than {MaxEntriesPerRun} entries in this run: the rest are left out until FFB Doctor restarts";
                error = null;
            }
        }

        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(' ')
            .Append(level)
            .Append(' ')
            .Append(message);
        if (error is not null)
        {
            line.AppendLine().Append(error);
        }

        // Redaction covers the exception text as well, and the cap applied afterwards keeps at
        // most 8,000 characters plus the six-character marker.
        var cleaned = _redactor.Redact(line.ToString());
        if (cleaned.Length > MaxEntryChars)
        {
            cleaned = string.Concat(cleaned.AsSpan(0, MaxEntryChars), " [cut]");
        }

        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);

                var stamp = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                File.AppendAllText(Path.Combine(Folder, "ffbdoctor-" + stamp + ".log"), cleaned + Environment.NewLine, Encoding.UTF8);

                // The stamp is set before Prune, so pruning is tried once per date per instance,
                // even if it throws. Pruning runs after the append, so today's file counts among
                // the five kept.
                if (_prunedFor != stamp)
                {
                    _prunedFor = stamp;
                    Prune();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // A log that cannot be written must never take the application down.
            }
        }
    }

    private void Prune()
    {
        var files = Directory.GetFiles(Folder, "ffbdoctor-*.log")
            .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal);
        foreach (var stale in files.Skip(KeepFiles))
        {
            File.Delete(stale);
        }
    }
}

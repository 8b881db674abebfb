using System.Text.Json;
using FfbDoctor.Core.Config;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Rules;

namespace FfbDoctor.Bridge.Fixes;

/// <summary>Makes the values that a found fact was read from, puts the old values back, and
/// says what has been made.</summary>
/// <remarks>
/// The rule names the files and the values: this does no guessing, and it writes nothing
/// until Apply is called, which the UI does only after the preview.
///
/// A fix is backed up before it is written, kept under the program's folder with the list of what
/// was changed and what each value was. Undo puts exactly the old values back, and goes only as far
/// as the files: a value the game has already saved again is not written over.
/// Sequential, one lock held through check, backup and write.
/// </remarks>
public sealed class FixService
{
    /// <summary>How many applied fixes keep their backups; the rest are taken off, newest first.</summary>
    public const int Keep = 100;

    /// <summary>The pseudo-key recorded when a whole section is removed.</summary>
    private const string SectionKey = "(section)";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly Func<string, AuditResult> _audit;
    private readonly RuleSet _rules;
    private readonly string _folder;
    private readonly Func<IReadOnlyCollection<string>> _processes;
    private readonly TimeProvider _time;
    private readonly string _userProfile;
    private readonly Action<string> _checkWrite;

    /// <summary>The notice the fixes-list file left behind, when one was sent aside.</summary>
    private string? _storeNotice;

    /// <summary>Makes the fix service. <paramref name="audit"/> re-reads one game, <paramref name="rules"/> says what a fix does, <paramref name="folder"/> holds the list of applied fixes and the backups.</summary>
    public FixService(Func<string, AuditResult> audit, RuleSet rules, string folder,
        Func<IReadOnlyCollection<string>>? processes = null, TimeProvider? time = null, string? userProfile = null,
        Action<string>? checkWrite = null)
    {
        _audit = audit;
        _rules = rules;
        _folder = folder;
        _processes = processes ?? RunningProcessNames;
        _time = time ?? TimeProvider.System;
        _userProfile = userProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _checkWrite = checkWrite ?? CheckWrite;
    }

    /// <summary>Where the list of applied fixes and the backups are kept.</summary>
    public static string DefaultFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FFB Doctor");

    /// <summary>The list of applied fixes.</summary>
    private string StorePath => Path.Combine(_folder, "fixes.json");

    private readonly object _lock = new();

    /// <summary>Shows what a fix would change before anything is trusted.</summary>
    public FixPlan Preview(string game, string findingId)
    {
        lock (_lock)
            return Plan(game, findingId).Plan;
    }

    /// <summary>Makes the proposed values and keeps the old ones first. <paramref name="game"/> is the game key, <paramref name="findingId"/> is the finding the fix belongs to.</summary>
    public FixRecord Apply(string game, string findingId)
    {
        lock (_lock)
        {
            var (plan, edits, rule) = Plan(game, findingId);
            if (plan.BlockedBy is { } blocked)
                throw new BridgeException(blocked);
            if (plan.Changes.Count == 0)
                throw new BridgeException("Nothing to change: the files already hold what the fix would write.");
            CheckPlan(rule!, plan.Changes);
            var store = Read(forWrite: true);
            var now = _time.GetUtcNow();
            var id = now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-"
                + Guid.NewGuid().ToString("N")[..6];
            var folder = Path.Combine(_folder, "fix-backups", id);
            var done = new List<StoredFile>();
            var written = new List<(string Path, byte[] Bytes)>();
            try
            {
                Directory.CreateDirectory(folder);
                // one backup and one write per file, no matter how many entries the fix wrote there
                foreach (var (file, group) in edits.GroupBy(e => e.Change.File, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (g.Key, g.ToList())))
                {
                    var path = Expand(file);
                    var old = File.ReadAllBytes(path);
                    var backup = done.Count + 1 + "-" + Path.GetFileName(path);
                    File.WriteAllBytes(Path.Combine(folder, backup), old);
                    var editor = IniEditor.FromBytes(old);
                    foreach (var edit in group)
                    {
                        if (edit.Change.Key == SectionKey) editor.RemoveSection(edit.Change.Section);
                        else editor.Set(edit.Change.Section, edit.Change.Key, edit.Change.To!);
                    }
                    var bytes = editor.ToBytes();
                    written.Add((path, old));
                    AtomicFile.Write(path, bytes);
                    done.Add(new StoredFile(file, backup, Hash(bytes)));
                }
                var applied = new FixRecord(id, game, plan.FindingId, plan.RuleId, plan.Title,
                    now.ToString("O", System.Globalization.CultureInfo.InvariantCulture), plan.Changes, null, null);
                // the new fix goes to the top and the oldest past the cap are taken off first, so
                // the backups still on disk are the same set the list keeps
                store.Insert(0, new StoredFix(applied, done));
                Save(store);
                return applied;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // what went to disk goes back; what could not be put back is said plainly
                // beside the backups already on disk
                var stuck = written.Where(w => !TryRestore(w.Path, w.Bytes)).Select(w => Path.GetFileName(w.Path)).ToList();
                if (stuck.Count > 0)
                    throw new BridgeException($"The fix could not be written ({e.Message}), and {string.Join(" and ", stuck)} could not be put back. " +
                        $"The old files are in {folder}.");
                TryDeleteFolder(folder);
                throw new BridgeException("The fix could not be written (" + e.Message + "). Every file is back as it was.");
            }
        }
    }

    /// <summary>Makes sure each edit changes a setting the named rule names from what it is now to what the rule says otherwise.</summary>
    private static void CheckPlan(Rule rule, IReadOnlyList<FixChange> changes)
    {
        foreach (var change in changes)
        {
            var matched = rule.Apply.Any(a => a.SettingId == change.SettingId
                && (a.RemoveSection
                    ? change.Key == SectionKey && change.To == null
                    : change.Key != SectionKey && string.Equals(a.Set, change.To, StringComparison.Ordinal)));
            if (!matched)
                throw new BridgeException("The fix for " + change.Name + " is not the one this finding's rule describes, so nothing was changed.");
        }
    }

    /// <summary>Puts the values back, refusing where the files are not what the fix left.</summary>
    public FixRecord Undo(string id)
    {
        lock (_lock)
        {
            var store = Read(forWrite: true);
            var index = store.FindIndex(f => f.Record.Id == id);
            if (index < 0) throw new BridgeException("That fix is no longer in this PC's list.");
            var stored = store[index];
            if (stored.Record.UndoneAt != null) throw new BridgeException("That fix was undone already.");
            if (BlockedBy(stored.Record.Game, stored.Record.Changes.Select(c => c.File)) is { } blocked)
                throw new BridgeException(blocked);
            // every file is checked and put together before the first write, so a file that cannot
            // be put back stops the undo instead of leaving the others changed
            var (plan, blockedBy) = UndoWrites(stored);
            blockedBy ??= plan.Select(w => WriteBlocked(w.Path)).FirstOrDefault(b => b != null);
            if (blockedBy != null)
                throw new BridgeException(blockedBy);
            var overwritten = new List<(string Path, byte[] Bytes)>();
            try
            {
                foreach (var (path, bytes) in plan)
                {
                    var current = File.ReadAllBytes(path);
                    overwritten.Add((path, current));
                    AtomicFile.Write(path, bytes);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // what went back is put back the way it was; what could not be is said plainly
                var stuck = overwritten.Where(w => !TryRestore(w.Path, w.Bytes)).Select(w => Path.GetFileName(w.Path)).ToList();
                if (stuck.Count > 0)
                    throw new BridgeException($"Undo could not write the files ({e.Message}), and {string.Join(" and ", stuck)} could not be put back.");
                throw new BridgeException("Undo could not write the files (" + e.Message +
                    "). They are as they were before you pressed undo.");
            }
            var undone = stored.Record with { UndoneAt = _time.GetUtcNow().ToString("O", System.Globalization.CultureInfo.InvariantCulture), UndoBlockedBy = null };
            store[index] = stored with { Record = undone };
            Save(store);
            return undone;
        }
    }

    /// <summary>The fixes made here, newest first, with whether each could still be undone.</summary>
    public IReadOnlyList<FixRecord> List()
    {
        lock (_lock)
            return Read(forWrite: false)
                .Select(f => f.Record.UndoneAt == null
                    ? f.Record with { UndoBlockedBy = UndoWrites(f).Blocked }
                    : f.Record).ToList();
    }

    // ---- planning -------------------------------------------------------------------------------

    /// <summary>Looks up the game and the finding, asks the rule what it wants, and prepares the edits.</summary>
    private (FixPlan Plan, List<Edit> Edits, Rule? Rule) Plan(string game, string findingId)
    {
        var info = KnownGames.All.FirstOrDefault(g => g.Key == game)
            ?? throw new BridgeException($"Unknown game '{game}'.");
        var result = _audit(info.Key);
        var finding = result.Findings.FirstOrDefault(f => f.Id == findingId)
            ?? throw new BridgeException("That finding is not in this audit any more. Run the audit again.");
        // the rule, and each setting it reads back for this game, is the fact and its target
        var rule = _rules.Rules.FirstOrDefault(r => r.Id == finding.RuleId);
        var targets = rule != null
            ? FixTargets.Resolve(rule, result.Snapshot)
            : Array.Empty<FixTarget>();
        if (rule == null || targets.Count == 0)
            throw new BridgeException("FFB Doctor cannot make this fix itself. The fix text says what to change.");
        var edits = new List<Edit>();
        var readOnlyFiles = new List<string>();
        foreach (var (action, setting) in targets)
        {
            var file = setting.Source.Location;
            var path = Expand(file);
            if (!File.Exists(path)) throw new BridgeException(Path.GetFileName(path) + " is gone since the audit. Run the audit again.");
            var editor = IniEditor.FromBytes(File.ReadAllBytes(path));
            var section = setting.Source.Section;
            FixChange change;
            if (action.RemoveSection)
            {
                // the whole section is one change
                var before = editor.SectionKeys(section);
                if (!editor.HasSection(section)) continue;
                var was = before.Count == 0 ? "(empty)" : string.Join(", ", before.Select(k => k.Key + "=" + k.Value));
                change = new FixChange(setting.Id, setting.Name, file, section, SectionKey, was, null);
            }
            else
            {
                var was = editor.Get(section, setting.Source.Key);
                if (FixTargets.SameValue(was, action.Set)) continue; // already holds what the rule says
                change = new FixChange(setting.Id, setting.Name, file, section, setting.Source.Key, was, action.Set);
            }
            edits.Add(new Edit(change));
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly) && !readOnlyFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
                readOnlyFiles.Add(file);
        }
        var changes = edits.Select(e => e.Change).ToList();
        var blocked = BlockedBy(info.Key, changes.Select(c => c.File));
        blocked ??= changes.Select(c => c.File).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(f => WriteBlocked(Expand(f))).FirstOrDefault(b => b != null)
            // a list that could not be read is kept by name with a fresh one started, or left
            // untouched, so writing through it now would bury it in silence
            ?? StoreBlocked();
        // the notice is shown once: this plan carries it, and the next check goes ahead
        if (blocked != null && blocked == _storeNotice) _storeNotice = null;
        var plan = new FixPlan(finding.Id, finding.RuleId, finding.Title, changes, blocked, readOnlyFiles);
        return (plan, edits, rule);
    }

    /// <summary>Throws when the file could not be written right now: a program holding it open or
    /// the permissions Windows set say no before the fix starts.</summary>
    public static void CheckWrite(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly))
        {
            using var check = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        }
        // A file the user has marked read-only is not opened for writing; its folder is tried with
        // a file made and taken off at once
        using var probe = new FileStream(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            ".ffbdoctor-" + Guid.NewGuid().ToString("N") + ".tmp"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    /// <summary>Why the file could not be changed right now, as words for someone who never opened an ini; null when it can.</summary>
    private string? WriteBlocked(string path)
    {
        var name = Path.GetFileName(path);
        try
        {
            _checkWrite(path);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            // Windows keeps some folders away from writing even for this person, so there is no
            // change to make from here; the way round is the ini by hand, which the fix text names
            return $"Windows does not let FFB Doctor change {name} where it is " +
                $"({Path.GetDirectoryName(new PathRedactor(_userProfile).Redact(path))}). " +
                "Make this change by hand: the fix text says how.";
        }
        catch (IOException blocked)
        {
            return $"FFB Doctor cannot write {name} now ({blocked.Message}). " +
                "If another program has it open, close that program and check again.";
        }
    }

    /// <summary>Why the fixes list could not be read or moved yet, or null.</summary>
    private string? StoreBlocked()
    {
        try
        {
            Read(forWrite: true);
        }
        catch (BridgeException blocked)
        {
            return blocked.Message;
        }
        return _storeNotice;
    }

    /// <summary>Why these files cannot be changed right now, as words for someone who never opened an ini; null when they can. Nothing is written until this returns null.</summary>
    private string? BlockedBy(string game, IEnumerable<string> files)
    {
        var info = KnownGames.All.FirstOrDefault(g => g.Key == game);
        var names = files.Select(f => Path.GetFileName(f.Replace('\\', '/'))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var which = names.Count == 0 ? "its settings" : string.Join(" and ", names);
        var running = _processes();
        if (info != null && running.Any(p => info.ProcessNames.Contains(Path.GetFileNameWithoutExtension(p), StringComparer.OrdinalIgnoreCase)))
            return $"Close {info.DisplayName} first: it saves {which} when it exits and would undo the fix.";
        if (game == KnownGames.Ac1.Key && running.Any(p => p.Contains("content manager", StringComparison.OrdinalIgnoreCase) || p.Contains("acmanager", StringComparison.OrdinalIgnoreCase)))
            return "Close Content Manager first: it rewrites " + which + " and would undo the fix.";
        return null;
    }

    // ---- undo -----------------------------------------------------------------------------------

    private (List<(string Path, byte[] Bytes)> Plan, string? Blocked) UndoWrites(StoredFix stored)
    {
        var plan = new List<(string, byte[])>();
        var folder = Path.Combine(_folder, "fix-backups", stored.Record.Id);
        foreach (var file in stored.Files)
        {
            var path = Expand(file.File);
            var name = Path.GetFileName(path);
            var backup = Path.Combine(folder, file.Backup);
            if (!File.Exists(backup)) return (new List<(string, byte[])>(), "The backup of " + name + " is gone, so this fix cannot be undone here.");
            if (!File.Exists(path)) return (new List<(string, byte[])>(), name + " is gone since the fix, so undo would not know where to put the old values.");
            var original = File.ReadAllBytes(backup);
            var current = File.ReadAllBytes(path);
            if (Hash(current) == file.AfterSha256)
            {
                plan.Add((path, original)); // untouched since the fix: straight back to the old bytes
                continue;
            }
            // the game, or another tool, has saved the file after the fix: only the lines the fix
            // wrote are put back, when the file still holds what the fix wrote there
            var changes = stored.Record.Changes.Where(c => string.Equals(c.File, file.File, StringComparison.OrdinalIgnoreCase)).ToList();
            var editor = IniEditor.FromBytes(current);
            var old = IniEditor.FromBytes(original);
            foreach (var change in changes)
            {
                var section = change.Section;
                if (change.Key == SectionKey)
                {
                    // a removed section is put back from the backup, unless the file has it again
                    if (editor.HasSection(section)) return (new List<(string, byte[])>(), $"The [{section}] section is back in {name} since the fix. Undo would add it twice, so it left the file alone.");
                    var text = old.SectionText(section);
                    if (text != null) editor.AppendText(text);
                    continue;
                }
                var now = editor.Get(section, change.Key);
                if (!FixTargets.SameValue(now, change.To)) return (new List<(string, byte[])>(), $"{change.Key} in {name} changed since the fix (now {now ?? "not set"}). Undo would overwrite that change, so it left the file alone.");
                if (change.From == null) editor.RemoveKey(section, change.Key);
                else editor.Set(section, change.Key, change.From);
            }
            plan.Add((path, editor.ToBytes()));
        }
        return (plan, null);
    }

    private string Expand(string location)
    {
        const string marker = "%USERPROFILE%";
        return location.StartsWith(marker, StringComparison.OrdinalIgnoreCase)
            ? _userProfile + location[marker.Length..]
            : location;
    }

    private static bool TryRestore(string path, byte[] bytes)
    {
        try
        {
            AtomicFile.Write(path, bytes);
            return true;
        }
        catch (Exception blocked) when (blocked is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void TryDeleteFolder(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch (Exception blocked) when (blocked is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));

    private static List<string> RunningProcessNames()
    {
        var names = new List<string>();
        foreach (var process in System.Diagnostics.Process.GetProcesses())
            using (process) names.Add(process.ProcessName);
        return names;
    }

    // ---- the list of fixes ----------------------------------------------------------------------

    private sealed record Edit(FixChange Change);

    private sealed record StoredFile(string File, string Backup, string AfterSha256);

    private sealed record StoredFix(FixRecord Record, IReadOnlyList<StoredFile> Files);

    /// <summary>Reads the list; <paramref name="forWrite"/> decides whether an unreadable list fails
    /// (writing would bury it) or is said about and passed over (showing it often).</summary>
    private List<StoredFix> Read(bool forWrite)
    {
        if (!File.Exists(StorePath)) return new List<StoredFix>();
        string text;
        try
        {
            text = File.ReadAllText(StorePath);
        }
        catch (Exception blocked) when (blocked is IOException or UnauthorizedAccessException)
        {
            if (!forWrite) return new List<StoredFix>();
            // the one file that tracks what was changed cannot be read, so this fix writes nothing
            // and the file is where it always was
            throw new BridgeException("The list of earlier fixes (" + "fixes.json" + ") could not be opened (" + blocked.Message + "). Nothing was changed; try again.");
        }
        try
        {
            var fixes = JsonSerializer.Deserialize<List<StoredFix>>(text, Json) ?? new List<StoredFix>();
            if (fixes.Any(f => f?.Record?.Id == null || f.Record.Changes == null || f.Files == null))
                throw new JsonException("A fix in the list is incomplete.");
            return fixes;
        }
        catch (JsonException)
        {
            // not a list any more (hand-edited, or written by something else): left beside the
            // file under its own name and its backups left where they are, then a fresh
            // list is started here
            var sent = StorePath + ".bad-" + _time.GetUtcNow().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                File.Move(StorePath, sent);
            }
            catch (Exception blocked) when (blocked is IOException or UnauthorizedAccessException)
            {
                // nothing was read out: the fix refuses to change anything
                if (!forWrite) return new List<StoredFix>();
                throw new BridgeException("The list of earlier fixes (" + "fixes.json" + ") could not be read, nor moved aside (" + blocked.Message + "). Nothing was changed.");
            }
            _storeNotice = $"The list of earlier fixes could not be read; it was kept as {Path.GetFileName(sent)} in {_folder}. " +
                "The backups of those fixes are still in fix-backups there. Check again to go ahead with this fix.";
            return new List<StoredFix>();
        }
    }

    private void Save(List<StoredFix> fixes)
    {
        // when the list goes past the cap, the oldest are taken off beside it: the backups named
        // in the list are never left without their list, and never kept past that either
        foreach (var old in fixes.Skip(Keep))
            TryDeleteFolder(Path.Combine(_folder, "fix-backups", old.Record.Id));
        Directory.CreateDirectory(_folder);
        AtomicFile.Write(StorePath, System.Text.Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(fixes.Take(Keep).ToList(), Json)));
    }
}

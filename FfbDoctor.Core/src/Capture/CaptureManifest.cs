using System.Runtime.InteropServices;

namespace FfbDoctor.Core.Capture;

/// <summary>
/// manifest.json inside a capture zip: what was bundled, from where, and with what hashes.
/// This lets a maintainer see at a glance what a user sent.
/// </summary>
public sealed class CaptureManifest
{
    /// <summary>
    /// The manifest shape is versioned so readers can tell which layout a bundle uses.
    /// </summary>
    public int FormatVersion { get; init; } = 1;
    public string Tool { get; init; } = "ffbdoctor";
    public string ToolVersion { get; init; } = string.Empty;

    /// <summary>
    /// No default is set; the creator must supply it, or it serializes as DateTime.MinValue.
    /// </summary>
    public DateTime CreatedUtc { get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// The defaults read the runtime at construction, so a manifest describes the machine that
    /// built it.
    /// </summary>
    public MachineInfo Machine { get; init; } = new();

    /// <summary>The settings the user chose for this bundle.</summary>
    public Dictionary<string, string> Options { get; init; } = new();

    /// <summary>Games that were detected on this machine.</summary>
    public List<string> DetectedGames { get; init; } = new();

    public List<SourceRecord> Sources { get; init; } = new();
    public List<FileRecord> Files { get; init; } = new();
    public List<SkippedRecord> Skipped { get; init; } = new();

    /// <summary>Every warning the log recorded.</summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// Zip entries that were added with a description, keyed by entry name, with a one-line
    /// description of their contents.
    /// </summary>
    public Dictionary<string, string> Entries { get; init; } = new();
}

public sealed class MachineInfo
{
    public string OsDescription { get; init; } = RuntimeInformation.OSDescription;
    public string ProcessArchitecture { get; init; } = RuntimeInformation.ProcessArchitecture.ToString();
    public string Runtime { get; init; } = RuntimeInformation.FrameworkDescription;
}

/// <summary>
/// One configured source and what happened to it. Recorded even when the source did not exist,
/// so "I clicked the button and nothing came back" is distinguishable from "we forgot to look".
/// </summary>
public sealed record SourceRecord(
    string Id,
    string Description,
    string Path,
    bool Exists,
    string Mode,
    int FilesCaptured,
    long BytesCaptured,
    int FilesSkipped,
    string? ListingEntry);

/// <summary>One captured file: where it went in the zip, where it came from, and its fingerprint.</summary>
public sealed record FileRecord(
    string ZipPath,
    string SourceId,
    string OriginalPath,
    long Size,
    DateTime LastWriteUtc,
    string Attributes,
    bool ReadOnly,
    string Sha256);

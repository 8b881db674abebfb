namespace FfbDoctor.Core.Capture;

/// <summary>
/// RelativePath is relative to the source root, not to the archive.
/// </summary>
public sealed record CollectedFile(string FullPath, string RelativePath, long Size, DateTime LastWriteUtc, FileAttributes Attributes);

/// <summary>
/// Reason records which limit or rule excluded the file.
/// </summary>
public sealed record SkippedFile(string FullPath, string Reason, long Size);

/// <summary>
/// Listing is null when the source produced no listing.
/// </summary>
public sealed record CollectResult(
    CaptureSource Source,
    bool Exists,
    IReadOnlyList<CollectedFile> Files,
    IReadOnlyList<SkippedFile> Skipped,
    string? Listing);

namespace FfbDoctor.Core.Capture;

/// <summary>A row of skipped.jsonl: a file that was present but not bundled, and why. Skipping
/// is not an error -- a suspended title has no current marker, and a replay does not need the
/// heartbeat -- but "not collected" must never be mistaken for "not there".</summary>
public sealed record SkippedRecord(string SourceId, string Path, string Reason, long Size);

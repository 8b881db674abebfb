using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Telemetry;

namespace FfbDoctor.Core.Capture;

/// <summary>What one run produced. Returned rather than logged so the CLI decides how to
/// present it and tests can assert on the same values the user sees.</summary>
public sealed record CaptureResult(
    string ZipPath,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<ShmQuickLook> SharedMemory,
    MozaSdkDumpResult? MozaSdk);

namespace FfbDoctor.Core.Capture;

/// <summary>Whether a source's files are copied into the zip or only listed.</summary>
public enum CaptureMode
{
    Contents,
    ListingOnly,
}

namespace FfbDoctor.Core.Moza;

/// <summary>Where the MOZA SDK is, when a folder holds it.</summary>
public static class MozaSdk
{
    /// <summary>The SDK's managed library, which the dumper loads.</summary>
    public const string ManagedLibrary = "MOZA_API_CSharp.dll";

    /// <summary>The native libraries the managed library calls; they must stand beside it.</summary>
    public static IReadOnlyList<string> NativeLibraries { get; } = ["MOZA_API_C.dll", "MOZA_SDK.dll"];

    /// <summary>
    /// The folder holding the x64 SDK: the path itself, its x64 subfolder, or the folder of a path
    /// that names the managed library. Null when none holds the library with its native ones.
    /// </summary>
    public static string? ResolveFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var folder = File.Exists(path) ? Path.GetDirectoryName(Path.GetFullPath(path))! : Path.GetFullPath(path);
        // The SDK ships one build per architecture; the x64 one is preferred where both are there.
        return new[] { Path.Combine(folder, "x64"), folder }.FirstOrDefault(HoldsSdk);
    }

    private static bool HoldsSdk(string folder) =>
        File.Exists(Path.Combine(folder, ManagedLibrary))
        && NativeLibraries.All(n => File.Exists(Path.Combine(folder, n)));
}

/// <summary>Reads the wheelbase's live settings through the SDK found in a folder.</summary>
public interface IMozaSdkDumper
{
    Task<MozaSdkDumpOutcome> DumpAsync(string folder, CancellationToken cancellationToken);
}

/// <summary>
/// What one read produced: the result when the SDK answered at all, a sentence when the read
/// failed, and what the reader printed while it ran.
/// </summary>
public sealed record MozaSdkDumpOutcome(MozaSdkDumpResult? Result, string? Error, string ProcessOutput);

/// <summary>Every getter's answer, the devices the SDK lists and its ready state.</summary>
public sealed record MozaSdkDumpResult(
    IReadOnlyList<MozaSdkValue> Values,
    IReadOnlyList<MozaSdkDevice> Devices,
    string? ReadyState,
    IReadOnlyList<string> Errors);

/// <summary>One getter's answer. Error is "NORMAL" when it answered.</summary>
public sealed record MozaSdkValue(string Method, object? Value, string Error);

/// <summary>A device the SDK lists, such as PRODUCT_WHEELBASE with its name.</summary>
public sealed record MozaSdkDevice(string Id, string Name);

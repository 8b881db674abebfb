using System.Buffers;
using System.Globalization;
using System.Text.Json;

namespace FfbDoctor.Bridge.Updates;

/// <summary>
/// The version on offer: <c>{"version":"1.1.0","releaseDate":"2026-07-17"}</c>, which is everything
/// <c>version.json</c> on the website says.
/// </summary>
/// <remarks>
/// Read for what it says -- nothing here asks the network for anything. The size limit is a line
/// of defence against a page far larger than any manifest.
/// </remarks>
public sealed record UpdateManifest(AppVersion Version, DateOnly? ReleaseDate)
{
    public const int MaxBytes = 4096;

    /// <summary>The manifest, or null if <paramref name="utf8"/> is empty, too large, or not the shape it says it is.</summary>
    public static UpdateManifest? Parse(ReadOnlySpan<byte> utf8)
    {
        // Checked before parsing so an oversized body costs nothing; a 4097-byte body is refused
        // even if it is valid JSON.
        if (utf8.IsEmpty || utf8.Length > MaxBytes)
        {
            return null;
        }

        try
        {
            // A depth of 8 is ample for a flat object and refuses deeply nested input early.
            using var document = JsonDocument.Parse(utf8.ToArray(), new() { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
              || !root.TryGetProperty("version", out var versionElement)
              || versionElement.ValueKind != JsonValueKind.String
              || AppVersion.Parse(versionElement.GetString()) is not { } version)
            {
                return null;
            }

            // A missing or malformed date does not reject the manifest; only the version is
            // required.
            DateOnly? releaseDate = null;
            if (root.TryGetProperty("releaseDate", out var dateElement)
              && dateElement.ValueKind == JsonValueKind.String
              && DateOnly.TryParseExact(dateElement.GetString(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                releaseDate = date;
            }

            return new(version, releaseDate);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

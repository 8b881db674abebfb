namespace FfbDoctor.Bridge.Licensing;

/// <summary>Where the website lives: its account API, its pages and its AI answers.</summary>
public static class AccountSite
{
    /// <summary>
    /// <c>https://helpdesk.example/</c>, unless FFBDOCTOR_SITE names another http(s) site, so a run
    /// can be pointed at the site's stand-in on this machine. Always ends in a slash, because
    /// every caller joins a relative path to it and <c>new Uri(base, "x")</c> drops a last segment
    /// that has none.
    /// </summary>
    /// <remarks>
    /// Pointing this elsewhere changes which site is asked, never what an answer is worth: the
    /// licence is still whatever that site says, and the stand-in never says full.
    /// </remarks>
    public static Uri Default { get; } = From(Environment.GetEnvironmentVariable("FFBDOCTOR_SITE"));

    private static Uri From(string? setting)
    {
        // A setting that is not an absolute http(s) address is ignored rather than guessed at.
        if (!Uri.TryCreate(setting?.Trim(), UriKind.Absolute, out var site)
            || (site.Scheme != Uri.UriSchemeHttps && site.Scheme != Uri.UriSchemeHttp))
        {
            return new Uri("https://helpdesk.example/");
        }

        var builder = new UriBuilder(site) { Query = "", Fragment = "" };
        if (!builder.Path.EndsWith('/'))
        {
            builder.Path += "/";
        }

        return builder.Uri;
    }
}

using System.Globalization;
using System.Net.Http.Json;

namespace FfbDoctor.Bridge.Updates;

/// <summary>
/// Tells the user when there is a newer FFB Doctor than the one running. Asks once a day, quietly,
/// and only about the version -- the site has nothing else to say.
/// </summary>
/// <remarks>
/// This installs nothing: it downloads <c>version.json</c>, reads the version on offer, and only
/// then puts anything in front of the user.
/// </remarks>
public sealed class UpdateChecker : IDisposable
{
    // HTTPS to the site the downloads live on.
    public static Uri ManifestUrl { get; } = new("https://downloads.example/version.json");
    public static Uri DownloadPage { get; } = new("https://downloads.example/");

    /// <summary>How often to ask. A day is often enough to catch a release and rare enough not to nag.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>How often to look, for a date.</summary>
    /// <remarks>There is no wall-clock timer: a laptop that sleeps through midnight would miss "every 24 hours".</remarks>
    public static readonly TimeSpan Wake = TimeSpan.FromHours(1);

    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly UpdateStore _store;
    private readonly AppVersion? _current;
    private readonly TimeProvider _time;
    private readonly TimeSpan _timeout;

    private UpdateCheckRecord? _record;
    private ITimer? _timer;
    private volatile bool _disposed;

    // Capacity 1, not a mutex: a second caller is turned away rather than queued behind the first,
    // so the timer, the menu item and Start() can all ask without piling up.
    private readonly SemaphoreSlim _running = new(1, 1);

    /// <summary>
    /// Raised on the thread that asked, when <see cref="Notice"/> changes after a check: the new
    /// notice when it finds something newer, null when there no longer is one.
    /// </summary>
    public event Action<UpdateNotice?>? Changed;

    /// <summary>
    /// What to show, or null: nothing is due, this build already is the latest, or this build has
    /// no version at all.
    /// </summary>
    public UpdateNotice? Notice
    {
        get
        {
            var record = _record;
            // A record whose stored Latest no longer parses reads as "nothing newer", the same as
            // having no record.
            if (_current is not { } current
              || AppVersion.Parse(record?.Latest) is not { } latest || latest <= current)
            {
                return null;
            }

            // Latest parsed, so the record is non-null here.
            return new(latest.ToString(), record!.ReleaseDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// True once a day has passed since the last look. A clock that has gone backwards does not
    /// silence the checker; and nothing is due at all for a build with no version.
    /// </summary>
    public bool IsDue
    {
        get
        {
            if (_current is null)
            {
                return false;
            }

            var now = _time.GetUtcNow();
            // A last check more than five minutes in the future means the clock went back;
            // treating it as due stops the checker staying silent until the clock catches up. The
            // five minutes let small clock corrections pass.
            return _record?.LastChecked is not { } last || now - last >= Interval || last > now + TimeSpan.FromMinutes(5);
        }
    }

    public UpdateChecker(HttpMessageHandler handler, UpdateStore store, string currentVersion,
        TimeProvider? time = null, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _current = AppVersion.Parse(currentVersion);
        _time = time ?? TimeProvider.System;
        _timeout = timeout ?? DefaultTimeout;

        // One client for the manifest; the checker outlives every request it makes.
        _http = new(handler, disposeHandler: false) { Timeout = _timeout + TimeSpan.FromSeconds(5) };

        // No version, no checker: it would have nothing to compare with and nothing due to say.
        _record = _current is not null ? store.Load() : null;
    }

    /// <summary>Start checking in the background.</summary>
    public void Start()
    {
        if (_current is null || _timer is not null)
        {
            return;
        }

        // Due time zero checks once straight away; after that it wakes hourly and CheckAsync
        // decides whether a day has passed.
        _timer = _time.CreateTimer(OnTimer, null, TimeSpan.Zero, Wake);
    }

    /// <summary>Check now if a day has passed and another check is not already running.</summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        // A zero wait returns false at once when another check holds the semaphore, so this caller
        // simply skips.
        if (_disposed || !IsDue || !await _running.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // Checked again inside the semaphore: another check may have finished and saved a
            // fresh record between the first test and getting the slot.
            if (!IsDue)
            {
                return;
            }

            // Taken before the fetch so that only a real change in what is shown raises Changed.
            var before = Notice;
            var now = _time.GetUtcNow();
            var manifest = await FetchAsync(ct).ConfigureAwait(false);

            // A failed fetch still stamps the time, so a site that is down is asked again tomorrow
            // rather than every hour; the last known version is kept.
            _record = manifest is null
              ? new(now, _record?.Latest, _record?.ReleaseDate)
              : new(now, manifest.Version.ToString(), manifest.ReleaseDate);
            _store.Save(_record);

            var notice = Notice;
            if (notice != before)
            {
                Changed?.Invoke(notice);
            }
        }
        finally
        {
            _running.Release();
        }
    }

    /// <summary>
    /// True when <paramref name="url"/> is an address on the site we publish our downloads from:
    /// exactly the download page's host, over https, nothing riding along in the userinfo,
    /// default https port. No subdomain, and not "starts with", which would let a longer host
    /// that merely begins with ours through.
    /// </summary>
    public static bool IsSiteAddress(Uri? url) =>
        url is { IsAbsoluteUri: true }
      && url.Scheme == Uri.UriSchemeHttps
      && string.Equals(url.Host, DownloadPage.Host, StringComparison.OrdinalIgnoreCase)
      && url.IsDefaultPort
      && string.IsNullOrEmpty(url.UserInfo);

    /// <summary>The manifest on offer, or null when the site could not be asked or said nothing readable.</summary>
    private async Task<UpdateManifest?> FetchAsync(CancellationToken ct)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_timeout);
            using var response = await _http.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            // One byte past the limit is read, so an oversized page is seen as such and refused.
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            var buffer = new byte[UpdateManifest.MaxBytes + 1];
            var read = 0;
            int got;
            while (read < buffer.Length && (got = await stream.ReadAsync(buffer.AsMemory(read), timeout.Token).ConfigureAwait(false)) > 0)
            {
                read += got;
            }

            return UpdateManifest.Parse(buffer.AsSpan(0, read));
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fire and forget: the timer callback cannot await, and CheckAsync returns early after
    /// Dispose.
    /// </summary>
    private void OnTimer(object? state) => _ = CheckAsync();

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
        _http.Dispose();
    }
}

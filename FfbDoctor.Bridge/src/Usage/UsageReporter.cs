using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FfbDoctor.Bridge.Usage;

/// <summary>A person's answer. Asked is once only; nothing is sent until the
/// person has answered.</summary>
public sealed record UsageState(bool Asked, bool Enabled);

/// <summary>Sends a fixed set of events, in batches, through Measurement
/// Protocol. Whether they arrived is a property of the Netlify function that
/// forwards them, and is not known here.</summary>
public sealed class UsageReporter : IAsyncDisposable
{
    // The database is closed to arbitrary events and keeps only what is declared
    // in it. Anything outside this set is refused here rather than dropped later.
    public static readonly IReadOnlySet<string> Events = new HashSet<string>(StringComparer.Ordinal)
    {
        "analytics_opt_in", "app_open", "sign_in_complete", "screen_view", "audit_run",
        "finding_open", "capture_saved", "donate_click", "link_open", "app_error",
        "fix_apply", "fix_undo", "session_record", "ai_answer", "report_copy",
    };

    // GA4's limits, enforced here as well so a huge batch cannot be sent.
    public const int MaxBatch = 25;
    /// <summary>
    /// ParseParams rejects an object with more than 15 entries outright; it does not trim it.
    /// engagement_time_msec is added after that check, so a stored event can hold 16 parameters.
    /// </summary>
    public const int MaxParams = 15;
    /// <summary>
    /// This counts UTF-16 characters. The Value pattern only allows ASCII, so this is also the byte
    /// count.
    /// </summary>
    public const int MaxString = 100;

    // A soft cap. Messages that will not send are a few bytes each, so an
    // unbounded queue across many sessions would grow without limit.
    public const int MaxQueue = 200;

    /// <summary>
    /// An event more than 30 minutes after the previous one starts a new session id.
    /// </summary>
    public static readonly TimeSpan SessionGap = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan DefaultFlushEvery = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Regex objects are built again on every call. The patterns are anchored, so a key is checked
    /// in full, and the length rule allows 1 to 40 characters.
    /// </summary>
    private static Regex Name() => new("^[a-z][a-z0-9_]{0,39}$");
    private static Regex Value() => new("^[A-Za-z0-9 ._+()-]*$");
    private static Regex Version() => new("^[0-9A-Za-z.+-]{1,20}$");

    private readonly string _path;
    private readonly Func<HttpClient> _http;
    private readonly Uri _endpoint;
    private readonly string _version;
    private readonly TimeProvider _time;
    private readonly ITimer? _timer;

    private readonly object _gate = new();
    private readonly List<Queued> _queue = [];
    private readonly SemaphoreSlim _sending = new(1, 1);
    private Stored _stored;
    private long _session;
    private DateTimeOffset _last = DateTimeOffset.MinValue;

    public UsageReporter(string path, Func<HttpClient> http, Uri site, string version,
        TimeProvider? time = null, TimeSpan? flushEvery = null)
    {
        ArgumentNullException.ThrowIfNull(site);
        _path = path;
        _http = http;
        _endpoint = new Uri(site, "api/app-events");
        // If the version fails the pattern, it is replaced with "0.0.0" rather than throwing.
        _version = Version().IsMatch(version) ? version : "0.0.0";
        _time = time ?? TimeProvider.System;
        _stored = Load(path);

        TimeSpan every = flushEvery ?? DefaultFlushEvery;
        // Passing Timeout.InfiniteTimeSpan turns off periodic flushing. Then only explicit
        // FlushAsync calls and DisposeAsync send anything. The timer callback discards the task,
        // so a fault in it is not observed.
        if (every != Timeout.InfiniteTimeSpan)
            _timer = _time.CreateTimer(_ => _ = FlushAsync(), null, every, every);
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FFB Doctor", "usage.json");

    public UsageState State { get { lock (_gate) return new UsageState(_stored.Asked, _stored.Enabled); } }

    internal string? ClientId { get { lock (_gate) return _stored.ClientId; } }
    internal int Waiting { get { lock (_gate) return _queue.Count; } }

    public UsageState SetEnabled(bool enabled)
    {
        lock (_gate)
        {
            if (enabled && !_stored.Enabled)
            {
                // A fresh identifier is made on every opt-in. Turning off and on again never
                // reuses the old id, because disabling stores null.
                _stored = new Stored(true, true, Guid.NewGuid().ToString("D"));
                Save();
                // The opt-in event is queued under the same lock as the state change, so it is
                // always the first event of the new consent.
                EnqueueLocked("analytics_opt_in", []);
            }
            else if (!enabled)
            {
                _queue.Clear(); // nothing already collected is transmitted after refusing
                _stored = new Stored(true, false, null);
                Save();
            }
            return new UsageState(_stored.Asked, _stored.Enabled);
        }
    }

    /// <summary>Records an event, if the person has turned usage on and the event
    /// is in the closed set. Returns whether it was accepted.</summary>
    public bool Track(string? name, JsonObject? parameters)
    {
        // The event name is checked and the parameters are parsed outside the lock. Only the
        // consent check and the enqueue need _gate.
        if (name is null || !Events.Contains(name)) return false;
        Dictionary<string, object>? clean = ParseParams(parameters);
        if (clean is null) return false;

        lock (_gate)
        {
            // Consent is read under the lock, so a Track call racing SetEnabled(false) cannot
            // queue after the queue is cleared.
            if (!_stored.Enabled) return false;
            EnqueueLocked(name, clean);
            return true;
        }
    }

    private void EnqueueLocked(string name, Dictionary<string, object> parameters)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // _session == 0 means no event has happened since construction. The new session id is the
        // current Unix time in seconds.
        if (_session == 0 || now - _last > SessionGap)
        {
            _session = now.ToUnixTimeSeconds();
            _last = now;
        }

        // This is the time since the previous event, clamped to 1 ms to 5 minutes. The first event
        // of a session has a gap of 0, so it gets 1. A 10-minute gap within a session gets 300000.
        long msec = (long)Math.Clamp((now - _last).TotalMilliseconds, 1, 5 * 60_000);
        _last = now;

        // GA4 ignores events with no engagement time, so every event carries one, and its session.
        parameters["engagement_time_msec"] = msec;
        parameters["session_id"] = _session;

        // A full queue drops new events silently. Track still returns true for them.
        if (_queue.Count < MaxQueue)
            _queue.Add(new Queued(_session, name, parameters));
    }

    internal static Dictionary<string, object>? ParseParams(JsonObject? parameters)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        if (parameters is null) return result;
        // A null object yields an empty but valid dictionary. An oversized one yields null, which
        // rejects the event.
        if (parameters.Count > MaxParams) return null;

        foreach ((string key, JsonNode? node) in parameters)
        {
            // Reserved prefixes and the two keys this class sets itself are refused, so a caller
            // cannot overwrite session_id or engagement_time_msec.
            if (!Name().IsMatch(key) || key.StartsWith("ga_", StringComparison.Ordinal) ||
                key.StartsWith("google_", StringComparison.Ordinal) ||
                key.StartsWith("firebase_", StringComparison.Ordinal) ||
                key is "session_id" or "engagement_time_msec")
                return null;

            if (node is not JsonValue v) return null;
            switch (v.GetValueKind())
            {
                case JsonValueKind.String:
                    string s = v.GetValue<string>();
                    if (s.Length > MaxString || !Value().IsMatch(s)) return null;
                    result[key] = s;
                    break;
                case JsonValueKind.Number:
                    double d = v.GetValue<double>();
                    if (!double.IsFinite(d)) return null;
                    // Whole numbers below 1e15 are stored as long, so 3.0 is sent as 3. A value
                    // such as 2.5, or one of 1e15 or more, stays a double.
                    result[key] = d == Math.Floor(d) && Math.Abs(d) < 1e15 ? (long)d : d;
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    result[key] = v.GetValue<bool>();
                    break;
                default:
                    return null; // null, objects and arrays are not event parameters
            }
        }
        return result;
    }

    /// <summary>Sends what is queued. A failed batch stays queued.</summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        // A zero timeout means a second caller returns at once instead of waiting. A timer tick
        // during a flush is skipped, not delayed.
        if (!await _sending.WaitAsync(0, ct).ConfigureAwait(false)) return; // one flush at a time

        try
        {
            string? id;
            Queued[] batch;
            lock (_gate)
            {
                id = _stored.Enabled ? _stored.ClientId : null;
                long session = _queue.Count > 0 ? _queue[0].Session : 0;
                // Only events from the oldest session are sent, at most 25. Two sessions never
                // share one request. Later sessions go out on later flushes.
                batch = [.. _queue.Where(q => q.Session == session).Take(MaxBatch)];
            }
            // With consent off, nothing is sent and nothing is removed.
            if (id is null || batch.Length == 0) return;

            var body = new
            {
                clientId = id,
                events = batch.Select(q => new { name = q.Name, @params = q.Params }).ToArray(),
            };

            HttpClient http = _http();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each request is given 10 seconds, whatever deadline the caller's token carries.
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            using HttpResponseMessage response = await http
                .PostAsJsonAsync(_endpoint, body, JsonSerializerOptions.Default, cts.Token)
                .ConfigureAwait(false);

            // Anything the function will not have, retrying will not change, so it is
            // dropped rather than sent again forever.
            if ((int)response.StatusCode >= 500) return;

            lock (_gate)
            {
                // Removal goes by record reference, so it leaves any events queued during the
                // await in place.
                foreach (Queued q in batch)
                    _queue.Remove(q);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or TimeoutException) { }
        finally
        {
            _sending.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The timer is stopped first, so no tick can start a flush that competes with the final
        // one.
        if (_timer is not null) await _timer.DisposeAsync().ConfigureAwait(false);
        // A flush the timer started may still be waiting on the server (10 s at most): it is let
        // finish, so the final flush is not skipped and the semaphore is not disposed under it.
        await _sending.WaitAsync().ConfigureAwait(false);
        _sending.Release();

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        // The final flush is limited to 3 seconds and sends at most one batch.
        await FlushAsync(cts.Token).ConfigureAwait(false);
        _sending.Dispose();
    }

    private static Stored Load(string path)
    {
        try
        {
            JsonObject? o = JsonNode.Parse(File.ReadAllText(path))?.AsObject();
            bool asked = o?["asked"]?.GetValue<bool>() is true;
            bool enabled = o?["enabled"]?.GetValue<bool>() is true;
            string? id = o?["clientId"]?.GetValue<string>();

            // A record of consent without an identifier means nothing, and an
            // identifier without consent means the person never agreed to one.
            if (enabled && (id is null || !Guid.TryParseExact(id, "D", out _)))
            { enabled = false; asked = false; }

            // The id is kept only while enabled, so a stored id without consent is discarded on
            // load.
            return new Stored(asked, enabled, enabled ? id : null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or FormatException)
        {
            // A missing, unreadable or malformed file counts as never asked, so the person is
            // asked again.
            return new Stored(false, false, null);
        }
    }

    private void Save()
    {
        try
        {
            // The path must have a directory part. A bare path yields null here, which the
            // null-forgiving operator does not catch.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var o = new JsonObject
            {
                ["asked"] = _stored.Asked,
                ["enabled"] = _stored.Enabled,
                ["clientId"] = _stored.ClientId,
                ["changed"] = _time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
            // A failed write leaves the choice in effect in memory only. It is not reported to the
            // caller.
            File.WriteAllText(_path, o.ToJsonString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Stored(bool Asked, bool Enabled, string? ClientId);
    private sealed record Queued(long Session, string Name, Dictionary<string, object> Params);
}

using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using FfbDoctor.Bridge.Licensing;

namespace FfbDoctor.Bridge.Ai;

/// <summary>The web app's AI answers, seen from the tray.</summary>
/// <remarks>
/// This service does not decide what the buyer can see. It asks the website "will you answer
/// this one for this device?" and shows what comes back; this class keeps its own summary for
/// the banner line only.
///
/// This program holds no model key: it sends the question and one device token, and reads back
/// an answer and how many it has used this month.
/// </remarks>
public sealed class AiService
{
    /// <summary>How long the banner line is kept before it is asked again.</summary>
    public static readonly TimeSpan DefaultRefreshEvery = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The 40-second limit covers one whole request, so a slow model answer ends up in the
    /// TaskCanceledException handlers as unreachable.
    /// </summary>
    private static readonly Lazy<HttpClient> OwnHttp = new(() => new HttpClient
    {
        // A model call can be slow.
        Timeout = TimeSpan.FromSeconds(40),
    });

    private readonly Func<string?> _deviceToken;
    private readonly Func<HttpClient> _http;
    private readonly Uri _site;
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly TimeSpan _refreshEvery;
    private readonly object _gate = new();

    private Stored _stored;
    private string? _message;
    private DateTimeOffset _lastRefresh = DateTimeOffset.MinValue;
    private int _refreshing;

    /// <summary>Use the tray's own sign-in to ask the website for answers.</summary>
    /// <param name="site">The site root. Never null.</param>
    public AiService(
        AccountService account,
        Uri site,
        Func<HttpClient>? http = null,
        string? path = null,
        TimeProvider? time = null)
        : this(DeviceTokenOf(account), site, http, path, time)
    {
    }

    /// <remarks>For a caller, such as a test, that has no account object.</remarks>
    public AiService(
        Func<string?> deviceToken,
        Uri site,
        Func<HttpClient>? http = null,
        string? path = null,
        TimeProvider? time = null,
        TimeSpan? refreshEvery = null)
    {
        _deviceToken = deviceToken ?? throw new ArgumentNullException(nameof(deviceToken));
        _site = site ?? throw new ArgumentNullException(nameof(site));
        // Without a supplied factory, every instance shares one lazily created client.
        _http = http ?? (() => OwnHttp.Value);
        _path = path ?? DefaultPath();
        _time = time ?? TimeProvider.System;
        _refreshEvery = refreshEvery ?? DefaultRefreshEvery;
        _stored = Load(_path);
    }

    private static Func<string?> DeviceTokenOf(AccountService account)
    {
        ArgumentNullException.ThrowIfNull(account);

        // Without a full licence there is nothing to ask the server about.
        return () => account.HasFullLicence ? account.DeviceToken : null;
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FFB Doctor",
        "ai.json");

    /// <summary>What the banner says, and it says it without leaving the tray.</summary>
    /// <remarks>
    /// This getter kicks off <see cref="RefreshAsync"/> itself when the last check is older than
    /// <c>refreshEvery</c>, so a tray surface gets a fresh line by reading it and never has to
    /// remember to ask. The refresh is fire-and-forget: the line returned is whatever was last
    /// known, and the next read after the answer lands carries the new one. A buyer with consent
    /// off, or no full licence, gets no call at all.
    /// </remarks>
    public AiState State
    {
        get
        {
            // With an account this is null whenever the licence is not full, so such a buyer is
            // treated as signed out.
            bool signedIn = _deviceToken() is not null;
            AiState state;

            lock (_gate)
            {
                Stored current = Current();
                state = new AiState(
                    signedIn, current.Consent, current.UsedThisMonth, current.MonthlyLimit, current.Resting,
                    signedIn ? _message : "Sign in to use AI answers.");

                // Timeout.InfiniteTimeSpan as refreshEvery turns off the automatic refresh.
                // Without a token or consent the getter returns without any network call.
                if (!signedIn || !current.Consent || _refreshEvery == Timeout.InfiniteTimeSpan)
                {
                    return state;
                }

                // Throttle: with the default of three minutes, a read two minutes after the last
                // start returns the cached line and sends nothing.
                if (_time.GetUtcNow() - _lastRefresh < _refreshEvery)
                {
                    return state;
                }

                // The clock is stamped before the refresh starts, not when it ends, so reads that
                // arrive while the request is in flight do not start more refreshes.
                _lastRefresh = _time.GetUtcNow();
            }

            // The refresh runs on a background thread, so the getter stays fast.
            _ = Task.Run(() => RefreshAsync(default));
            return state;
        }
    }

    /// <summary>Allow or stop the call itself, which is what the banner's toggle does.</summary>
    public AiState SetConsent(bool enabled)
    {
        lock (_gate)
        {
            // Current() is used so a month rollover also resets the count that is saved with the
            // new consent.
            _stored = Current() with { Consent = enabled };
            _message = null;
            // Resetting the clock to MinValue makes the State read below start a refresh at once
            // when consent is on.
            _lastRefresh = DateTimeOffset.MinValue;
            Save();
        }

        return State;
    }

    /// <summary>Ask the server what the buyer can see, and remember what it said.</summary>
    /// <remarks>
    /// Without a device token nothing is sent and the banner line is cleared.
    /// </remarks>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Only one refresh runs at a time; a call that finds one already running returns at once
        // rather than waiting, and the flag is released in the finally block even when the request
        // throws.
        if (Interlocked.CompareExchange(ref _refreshing, 1, 0) != 0)
        {
            return;
        }

        try
        {
            if (_deviceToken() is null)
            {
                lock (_gate)
                {
                    _message = null;
                }

                return;
            }

            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_site, "account/ai"));
            request.Headers.TryAddWithoutValidation("X-Device-Token", _deviceToken());

            using HttpResponseMessage response =
                await _http().SendAsync(request, ct).ConfigureAwait(false);

            JsonObject? body = await ReadBody(response, ct).ConfigureAwait(false);

            lock (_gate)
            {
                // A 401 clears the line but leaves the stored count as it was.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // The site forgot the device, or the sign-in was from another computer.
                    _message = null;
                }
                else if (body is null)
                {
                    // A reply that is not a JSON object counts as unreachable, but the line is
                    // shown only to a buyer who has consent on.
                    _message = Current().Consent ? "Could not reach helpdesk.example." : null;
                }
                else
                {
                    Remember(body);
                    string? said = Str(body["message"]);

                    _message = string.IsNullOrWhiteSpace(said) ? null : said;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            // Offline is the normal case for some buyers, not an error.
            lock (_gate)
            {
                _message = Current().Consent ? "Could not reach helpdesk.example." : null;
            }
        }
        finally
        {
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    /// <summary>Ask the website about one question and show the buyer what came back.</summary>
    public async Task<AiAnswer> AnswerAsync(
        string kind,
        string question,
        JsonObject? context,
        CancellationToken ct = default)
    {
        if (_deviceToken() is null)
        {
            return new AiAnswer(string.Empty, [], AiSource.Unavailable, 0, false, "Sign in to use AI answers.");
        }

        // The banner's toggle stops the call itself: with consent off, nothing is sent.
        lock (_gate)
        {
            if (!Current().Consent)
            {
                return new AiAnswer(string.Empty, [], AiSource.Unavailable, 0, false, "AI answers are off. Turn them on to ask.");
            }
        }

        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_site, "account/ai"));
        request.Headers.TryAddWithoutValidation("X-Device-Token", _deviceToken());
        request.Content = JsonContent.Create(new JsonObject { ["kind"] = kind, ["question"] = question, ["context"] = AiContext.Trim(context!) });

        HttpClient http = _http();
        HttpResponseMessage response;
        JsonObject? body;

        try
        {
            using HttpResponseMessage owned = await http.SendAsync(request, ct).ConfigureAwait(false);
            response = owned;
            body = await ReadBody(owned, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            return new AiAnswer(string.Empty, [], AiSource.Unavailable, 0, false, "Could not reach helpdesk.example.");
        }

        if (body is not null)
        {
            lock (_gate)
            {
                Remember(body);
            }
        }

        // With no body or no valid count, the answer reports 0 used.
        int used = Int(body?["usedThisMonth"]) ?? 0;
        string note = Str(body?["note"]) ?? string.Empty;
        JsonObject? result = body?["answer"] as JsonObject;

        if (response.IsSuccessStatusCode && result is not null)
        {
            string text = Str(result["answer"]) ?? string.Empty;
            IReadOnlyList<string> issues = result["issuesOrdered"] as JsonArray is { } list
                ? list.Select(Str).OfType<string>().ToArray()
                : [];
            // Only a source of exactly "local" counts as Local; a missing or different source
            // counts as Online.
            bool isLocal = result["source"] as JsonValue is { } sourceValue
                && sourceValue.TryGetValue(out string? source)
                && source == "local";

            return new AiAnswer(text, issues, isLocal ? AiSource.Local : AiSource.Online, used, false, note);
        }

        return new AiAnswer(string.Empty, [], AiSource.Unavailable, used, false,
            ErrorMessage(response.StatusCode, body));
    }

    /// <summary>What a non-success status says to the buyer, not what JSON it sent back.</summary>
    private static string ErrorMessage(HttpStatusCode status, JsonObject? body)
    {
        // HTML must never reach the UI, so a body is used only when it is short text.
        string? sent = Str(body?["message"]);
        // Only a non-empty message of 1 to 300 characters is shown; a longer or empty one falls
        // back to the fixed text for that status.
        string? said = sent is { Length: > 0 and <= 300 } ? sent : null;

        return status switch
        {
            HttpStatusCode.Unauthorized =>
                "This PC is no longer connected to an account. Sign in again to use AI answers.",
            HttpStatusCode.Forbidden => said ?? "This account cannot use AI answers.",
            HttpStatusCode.TooManyRequests => said ?? "Too many questions at once. Wait a little and try again.",
            HttpStatusCode.ServiceUnavailable => said ?? "AI answers are unavailable right now. Try again later.",
            HttpStatusCode.RequestEntityTooLarge =>
                "This audit is too large to send. Try again after the next audit.",
            _ when (int)status is >= 400 and < 500 && said is not null => said,
            _ => $"helpdesk.example answered {(int)status}. Try again in a minute.",
        };
    }

    private static async Task<JsonObject?> ReadBody(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A body that is valid JSON but not an object also gives null; an empty or non-JSON
            // body throws JsonException and gives null as well.
            return JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))
                as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Remember(JsonObject body)
    {
        int? used = Int(body["usedThisMonth"]);
        int? limit = Int(body["monthlyLimit"]);

        // A body without both a valid usedThisMonth and a valid monthlyLimit leaves the stored
        // counts unchanged.
        if (used is null || limit is null)
        {
            return;
        }

        bool resting = body["resting"] is JsonValue value && value.TryGetValue(out bool yes) && yes;

        // The consent already stored is kept; only the server's counts and the current month
        // replace the old values.
        _stored = new Stored(_stored.Consent, Month(), used.Value, limit.Value, resting);
        Save();
    }

    /// <summary>Drop last month's count the first time this month is asked about.</summary>
    private Stored Current() => _stored.Month == Month()
        ? _stored
        : _stored with { Month = Month(), UsedThisMonth = 0, Resting = false };

    /// <summary>
    /// The month key is taken from UTC in the form "yyyy-MM", so the rollover happens at UTC month
    /// boundaries rather than local ones.
    /// </summary>
    private string Month() => _time.GetUtcNow().ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for anything that is not a JSON string, including numbers and JSON null.
    /// </summary>
    private static string? Str(JsonNode? node) => node is JsonValue value
        && value.GetValueKind() == JsonValueKind.String
        ? value.GetValue<string>()
        : null;

    /// <summary>
    /// Accepts only a JSON number that fits in an int and is not negative; strings, fractions and
    /// negative values all give null.
    /// </summary>
    private static int? Int(JsonNode? node) => node is JsonValue value
        && value.GetValueKind() == JsonValueKind.Number
        && value.TryGetValue(out int n)
        && n >= 0
            ? n
            : null;

    private static Stored Load(string path)
    {
        try
        {
            JsonObject? o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            // Consent is on only for a JSON true; a missing, string or other value reads as off.
            bool consent = o?["consent"] is JsonValue c && c.TryGetValue(out bool yes) && yes;

            return new Stored(
                consent,
                Str(o?["month"]),
                Int(o?["usedThisMonth"]) ?? 0,
                Int(o?["monthlyLimit"]) ?? 0,
                o?["resting"] is JsonValue r && r.TryGetValue(out bool rested) && rested);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            // If the file is missing, unreadable or malformed, the service starts with consent off
            // and no counts.
            return new Stored(false, null, 0, 0, false);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            JsonObject o = new()
            {
                ["consent"] = _stored.Consent,
                ["changed"] = _time.GetUtcNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["month"] = _stored.Month,
                ["usedThisMonth"] = _stored.UsedThisMonth,
                ["monthlyLimit"] = _stored.MonthlyLimit,
                ["resting"] = _stored.Resting,
            };

            // Writing to a side file and then moving it over the real one means a failed write
            // leaves the previous ai.json in place.
            string next = _path + ".tmp";
            File.WriteAllText(next, o.ToJsonString());
            File.Move(next, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not saving only loses the locally kept count.
        }
    }

    private sealed record Stored(bool Consent, string? Month, int UsedThisMonth, int MonthlyLimit, bool Resting);
}

using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FfbDoctor.Bridge.Licensing;

/// <summary>A sign-in the API turned down, with the words the site shows.</summary>
public sealed class SignInRefusedException(string message) : Exception(message);

/// <summary>The account is unreachable, so a seat cannot be changed; nothing in it is.</summary>
public sealed class AccountOfflineException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Nobody connected this machine to an account, or someone disconnected it.</summary>
public sealed class DeviceRevokedException() : Exception("This PC is no longer connected to an account.");

/// <summary>A sign-in the site has opened: the code its page shows, and the secret only this PC polls with.</summary>
/// <remarks>
/// Two values, not one: the code travels in a browser address (history, screenshots), so whoever
/// sees it must not be able to collect the device token with it.
/// </remarks>
public sealed record SignInStart(string Code, string Secret);

/// <summary>What the site says about the account this PC is connected to.</summary>
public sealed record AccountInfo(string? Email, string? DeviceName, LicenceStatus Licence, bool Supporter);

/// <summary>The site's account API: JSON over HTTP, the device token in the X-Device-Token header.</summary>
/// <remarks>
/// <list type="bullet">
/// <item><c>POST api/sign-in/start</c> {deviceName} → {code, secret}; the page is <c>sign-in?code=…</c>.</item>
/// <item><c>POST api/sign-in/poll</c> {secret} → {status:"pending"} or {status:"signedIn", deviceToken}; 410 once it expired.</item>
/// <item><c>GET api/account</c> → {email, deviceName, licence, supporter}; 401 for a device the site forgot.</item>
/// <item><c>DELETE api/device</c> → 204; the site forgets this device.</item>
/// </list>
/// Every failure leaves as one of the exceptions above, with a sentence a person can read.
/// </remarks>
public sealed class AccountClient
{
    // One request never waits longer than this; a hung site reads as offline, not as a frozen sidebar.
    private static readonly Lazy<HttpClient> OwnHttp = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(20) });

    private readonly Uri _site;
    private readonly Func<HttpClient> _http;

    public AccountClient(Uri site, Func<HttpClient>? http = null)
    {
        _site = site ?? throw new ArgumentNullException(nameof(site));
        _http = http ?? (() => OwnHttp.Value);
    }

    /// <summary>The page the person completes in the browser; <paramref name="create"/> opens it on a new account.</summary>
    public Uri SignInPage(string code, bool create) =>
        new(_site, "sign-in?code=" + Uri.EscapeDataString(code) + (create ? "&new=1" : ""));

    public async Task<SignInStart> StartSignInAsync(string deviceName, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Post, "api/sign-in/start", null, new JsonObject { ["deviceName"] = deviceName }, ct)
            .ConfigureAwait(false);
        return Text(body, "code") is { } code && Text(body, "secret") is { } secret
            ? new SignInStart(code, secret)
            : throw Unreadable();
    }

    /// <summary>The device token once the person has finished the page; null while they have not.</summary>
    public async Task<string?> PollSignInAsync(string secret, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Post, "api/sign-in/poll", null, new JsonObject { ["secret"] = secret }, ct)
            .ConfigureAwait(false);
        return Text(body, "status") switch
        {
            "pending" => null,
            "signedIn" => Text(body, "deviceToken") ?? throw Unreadable(),
            _ => throw Unreadable(),
        };
    }

    public async Task<AccountInfo> GetAccountAsync(string deviceToken, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get, "api/account", deviceToken, null, ct).ConfigureAwait(false)
            ?? throw Unreadable();
        // Only the exact word counts: a missing, misspelt or unexpected licence is no licence.
        var licence = Text(body, "licence") switch
        {
            "full" => LicenceStatus.Full,
            "suspended" => LicenceStatus.Suspended,
            _ => LicenceStatus.None,
        };
        var supporter = body["supporter"] is JsonValue v && v.TryGetValue(out bool yes) && yes;
        return new AccountInfo(Text(body, "email"), Text(body, "deviceName"), licence, supporter);
    }

    public Task ForgetDeviceAsync(string deviceToken, CancellationToken ct) =>
        SendAsync(HttpMethod.Delete, "api/device", deviceToken, null, ct);

    private async Task<JsonObject?> SendAsync(HttpMethod method, string path, string? deviceToken, JsonObject? content,
        CancellationToken ct)
    {
        using HttpRequestMessage request = new(method, new Uri(_site, path));
        if (deviceToken is not null)
        {
            request.Headers.TryAddWithoutValidation("X-Device-Token", deviceToken);
        }

        if (content is not null)
        {
            request.Content = JsonContent.Create(content);
        }

        try
        {
            using var response = await _http().SendAsync(request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonObject? body = null;
            try
            {
                body = text.Length == 0 ? null : JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                // An error page in HTML is judged by its status alone.
            }

            if (response.IsSuccessStatusCode)
            {
                return body;
            }

            var status = (int)response.StatusCode;
            // The site's own words reach the person only when they are a short sentence.
            var said = Text(body, "message") is { Length: > 0 and <= 300 } m ? m : null;
            throw status switch
            {
                401 => new DeviceRevokedException(),
                >= 500 => new AccountOfflineException(
                    $"{_site.Host} answered {status.ToString(CultureInfo.InvariantCulture)}. Try again in a minute."),
                _ => new SignInRefusedException(said ?? "The site turned the sign-in down. Try again."),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new AccountOfflineException(
                $"Could not reach {_site.Host}. Check the internet connection and try again.", ex);
        }
    }

    private AccountOfflineException Unreadable() =>
        new($"{_site.Host} sent an answer FFB Doctor could not read. Try again later.");

    private static string? Text(JsonObject? body, string name) =>
        body?[name] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
}

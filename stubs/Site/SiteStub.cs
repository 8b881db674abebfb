// Stands in for the product's website (helpdesk.example), which cannot be reached from here: its
// account sign-in for a PC, the licence check, the usage-count endpoint and the AI answers. It
// keeps everything in memory for one run and computes every answer from what it is sent.
// It never grants a licence: the account it reports always has the licence "none".
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FfbDoctor.SiteStub;

public sealed class SiteStub : IAsyncDisposable
{
    public const int DefaultAiLimit = 10;

    // A sign-in page left open longer than this has to be started again, as on the real site.
    private static readonly TimeSpan SignInLifetime = TimeSpan.FromMinutes(15);

    private static readonly Dictionary<string, int> SeverityRank = new() { ["critical"] = 0, ["overlap"] = 1, ["info"] = 2 };

    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = [];
    private readonly Dictionary<string, Device> _devices = [];
    private readonly Dictionary<string, int> _aiUsed = [];
    private readonly int _aiLimit;
    private int _batches;
    private int _events;

    private SiteStub(WebApplication app, int aiLimit)
    {
        App = app;
        _aiLimit = aiLimit;
    }

    public WebApplication App { get; }

    /// <summary>The bound address with a trailing slash, the real port even when started on port 0.</summary>
    public Uri Address => new(App.Urls.First().TrimEnd('/') + "/");

    /// <summary>Builds and starts the site on <paramref name="url"/>, e.g. http://127.0.0.1:0.</summary>
    public static async Task<SiteStub> StartAsync(string url, int aiMonthlyLimit = DefaultAiLimit)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var site = new SiteStub(builder.Build(), aiMonthlyLimit);
        site.Map();
        await site.App.StartAsync();
        return site;
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }

    private void Map()
    {
        var app = App;
        foreach (var page in new[] { "/", "/account/", "/support/", "/privacy/", "/terms" })
        {
            app.MapGet(page, () => Html("FFB Doctor " + page.Trim('/'), "<p>The site stand-in's " + page + " page.</p>"));
        }

        app.MapPost("/api/sign-in/start", async (HttpRequest r) =>
        {
            var body = await Body(r);
            var code = Token(6);
            lock (_gate)
            {
                _pending[code] = new Pending(Token(32), Str(body?["deviceName"]) ?? "This PC", DateTimeOffset.UtcNow, null);
                return Results.Json(new { code, secret = _pending[code].Secret });
            }
        });

        // The page SignInAsync opens in the browser; a person (or a test) completes it with a plain form post.
        app.MapGet("/sign-in", (string? code, string? @new) =>
        {
            var pending = Find(code);
            return pending is null
                ? Html("Sign-in expired", "<p>This sign-in has expired. Start it again from FFB Doctor.</p>", 404)
                : Html(@new == "1" ? "Create your account" : "Sign in",
                    "<p>Connect " + WebUtility.HtmlEncode(pending.DeviceName) + " to your account.</p>"
                    + "<form method=\"post\" action=\"sign-in\"><input type=\"hidden\" name=\"code\" value=\""
                    + WebUtility.HtmlEncode(code) + "\"><label>E-mail <input name=\"email\" type=\"email\" required></label>"
                    + "<button>Connect this PC</button></form>");
        });

        app.MapPost("/sign-in", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            string code = form["code"].ToString(), email = form["email"].ToString().Trim();
            if (!email.Contains('@'))
            {
                return Html("Sign in", "<p>Enter the e-mail address of your account.</p>", 400);
            }

            lock (_gate)
            {
                if (Find(code) is not { Token: null } pending)
                {
                    return Html("Sign-in expired", "<p>This sign-in has expired. Start it again from FFB Doctor.</p>", 404);
                }

                var token = Token(32);
                _devices[token] = new Device(email, pending.DeviceName);
                _pending[code] = pending with { Token = token };
            }

            return Html("Connected", "<p>This PC is connected to " + WebUtility.HtmlEncode(email)
                + ". You can close this page and go back to FFB Doctor.</p>");
        });

        app.MapPost("/api/sign-in/poll", async (HttpRequest r) =>
        {
            var secret = Str((await Body(r))?["secret"]);
            lock (_gate)
            {
                var (code, pending) = _pending.FirstOrDefault(p => p.Value.Secret == secret);
                if (secret is null || pending is null || Find(code) is null)
                {
                    return Results.Json(new { message = "This sign-in has expired. Start it again from FFB Doctor." }, statusCode: 410);
                }

                if (pending.Token is null)
                {
                    return Results.Json(new { status = "pending" });
                }

                // Handed out once: the sign-in is over when the PC has its token.
                _pending.Remove(code);
                return Results.Json(new { status = "signedIn", deviceToken = pending.Token });
            }
        });

        app.MapGet("/api/account", (HttpRequest r) => Signed(r) is { } device
            // The licence server's stand-in never grants a licence, whatever it is asked.
            ? Results.Json(new { email = device.Email, deviceName = device.DeviceName, licence = "none", supporter = false })
            : Unknown());

        app.MapDelete("/api/device", (HttpRequest r) =>
        {
            lock (_gate)
            {
                return _devices.Remove(r.Headers["X-Device-Token"].ToString()) ? Results.NoContent() : Unknown();
            }
        });

        app.MapPost("/api/app-events", async (HttpRequest r) =>
        {
            var body = await Body(r);
            // The shape UsageReporter sends; anything else is refused, as the real endpoint does.
            if (!Guid.TryParseExact(Str(body?["clientId"]), "D", out _)
                || body?["events"] is not JsonArray { Count: > 0 and <= 25 } events
                || !events.All(e => e is JsonObject o && Str(o["name"]) is not null && o["params"] is JsonObject))
            {
                return Results.Json(new { message = "Not a batch of app events." }, statusCode: 400);
            }

            lock (_gate)
            {
                _batches++;
                _events += events.Count;
            }

            return Results.NoContent();
        });

        app.MapGet("/api/app-events/count", () =>
        {
            lock (_gate)
            {
                return Results.Json(new { batches = _batches, events = _events });
            }
        });

        app.MapGet("/account/ai", (HttpRequest r) =>
        {
            if (Signed(r) is null)
            {
                return Unknown();
            }

            var used = Used(r, take: false) ?? _aiLimit;
            return Results.Json(new { usedThisMonth = used, monthlyLimit = _aiLimit, resting = used >= _aiLimit,
                message = used >= _aiLimit ? Resting() : null });
        });

        app.MapPost("/account/ai", async (HttpRequest r) =>
        {
            if (Signed(r) is null)
            {
                return Unknown();
            }

            var body = await Body(r);
            var kind = Str(body?["kind"]);
            if (kind is not ("explain" or "ask" or "debrief"))
            {
                return Results.Json(new { message = "Ask, explain or debrief." }, statusCode: 400);
            }

            if (Used(r, take: true) is not { } used)
            {
                return Results.Json(new { message = Resting(), usedThisMonth = _aiLimit, monthlyLimit = _aiLimit, resting = true },
                    statusCode: 429);
            }

            var (text, issues) = Answer(kind, Str(body?["question"]), body?["context"] as JsonObject);
            return Results.Json(new
            {
                answer = new { answer = text, issuesOrdered = issues, source = "online" },
                usedThisMonth = used,
                monthlyLimit = _aiLimit,
                note = string.Create(CultureInfo.InvariantCulture, $"{used} of {_aiLimit} answers used this month."),
            });
        });
    }

    /// <summary>The answer, from the audit's open findings, most severe first, and the question or drive.</summary>
    private static (string Text, string[] Issues) Answer(string kind, string? question, JsonObject? context)
    {
        var audit = context?["audit"] as JsonObject;
        var game = Str(audit?["game"]?["name"]) ?? Str(audit?["game"]?["id"]) ?? "This game";
        var findings = (audit?["findings"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Where(f => Str(f["status"]) != "resolved" && Str(f["title"]) is not null)
            .OrderBy(f => SeverityRank.GetValueOrDefault(Str(f["severity"]) ?? "", 3))
            .ToList();
        var issues = findings.Select(f => Str(f["title"])!).ToArray();
        string About(JsonObject f) => $"{Str(f["title"])} ({Str(f["severity"]) ?? "note"}): {Str(f["plain"])} {Str(f["fix"])}".TrimEnd();

        var summary = audit is null ? ""
            : findings.Count == 0 ? $"{game}: the audit found nothing to change."
            : $"{game}: {findings.Count} open finding(s), most severe first: {string.Join("; ", issues)}.";
        var text = kind switch
        {
            "ask" => Ask(question ?? "", findings, About) + " " + summary,
            "debrief" => Debrief(context?["session"] as JsonObject) + " " + summary,
            _ => summary + (findings.Count > 0 ? " Start with " + About(findings[0]) : ""),
        };
        return (text.Trim(), issues);
    }

    private static string Ask(string question, List<JsonObject> findings, Func<JsonObject, string> about)
    {
        // The finding sharing most words with the question is the one it is about.
        var words = Words(question);
        var best = findings.Select(f => (f, score: Words(about(f)).Count(words.Contains)))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).Select(x => x.f).FirstOrDefault();
        return $"You asked: \"{question}\". " + (best is null
            ? "None of the findings speaks to that directly."
            : "The finding closest to it is " + about(best));
    }

    private static string Debrief(JsonObject? s)
    {
        if (s is null)
        {
            return "No drive was sent.";
        }

        var clipping = Num(s["clippingPct"]);
        var text = string.Create(CultureInfo.InvariantCulture,
            $"Over {Num(s["drivingMinutes"]):0.#} minutes in {Str(s["car"]) ?? "the car"} at {Str(s["track"]) ?? "the track"}, the force clipped {clipping:0.#}% of the time (peak {Num(s["peak"]):0.##}).");
        return text + (s["suggestion"] is JsonObject g && Str(g["suggested"]) is { } to
            ? $" Set {Str(g["name"])} from {Str(g["current"])} to {to}."
            : clipping < 2 ? " That is little enough to leave the gain as it is." : "");
    }

    private static HashSet<string> Words(string text) =>
        text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim('.', ',', '?', '!', ':', '(', ')', '"')).Where(w => w.Length >= 4).ToHashSet();

    /// <summary>
    /// This device's count for this month, one more when <paramref name="take"/> asks for an answer;
    /// null once the month's answers are used up, so a refused question costs nothing.
    /// </summary>
    private int? Used(HttpRequest r, bool take)
    {
        var key = r.Headers["X-Device-Token"] + "/" + DateTime.UtcNow.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        lock (_gate)
        {
            var used = _aiUsed.GetValueOrDefault(key);
            return used >= _aiLimit ? null : _aiUsed[key] = used + (take ? 1 : 0);
        }
    }

    private string Resting()
    {
        var now = DateTime.UtcNow;
        return string.Create(CultureInfo.InvariantCulture,
            $"All {_aiLimit} AI answers for this month are used. They come back on {new DateTime(now.Year, now.Month, 1).AddMonths(1):d MMMM}.");
    }

    private Device? Signed(HttpRequest r)
    {
        lock (_gate)
        {
            return _devices.GetValueOrDefault(r.Headers["X-Device-Token"].ToString());
        }
    }

    private Pending? Find(string? code)
    {
        lock (_gate)
        {
            return code is not null && _pending.TryGetValue(code, out var p) && DateTimeOffset.UtcNow - p.Started < SignInLifetime
                ? p
                : null;
        }
    }

    private static IResult Unknown() =>
        Results.Json(new { message = "This PC is not connected to an account." }, statusCode: 401);

    private static IResult Html(string title, string body, int status = 200) => Results.Content(
        "<!doctype html><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title><h1>"
        + WebUtility.HtmlEncode(title) + "</h1>" + body, "text/html; charset=utf-8", statusCode: status);

    private static async Task<JsonObject?> Body(HttpRequest r)
    {
        try
        {
            return await JsonNode.ParseAsync(r.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    private static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : 0;

    private static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private sealed record Pending(string Secret, string DeviceName, DateTimeOffset Started, string? Token);

    private sealed record Device(string Email, string DeviceName);
}

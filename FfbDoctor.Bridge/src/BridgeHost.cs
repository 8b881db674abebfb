/*
 * Turns JSON request strings into JSON response strings, and pushes event strings out through an
 * injected post callback. HandleAsync parses each message, reads its id and method, passes the
 * method and params to DispatchAsync, and wraps the result or the exception message in a response
 * that echoes the id. DispatchAsync is one switch over method names. Most diagnostic branches call
 * RequireUnlocked first, and the optional services are reached through guard properties that turn
 * a missing service into a readable refusal. The constructor subscribes to those services' Changed
 * events, so their state changes go out as events without any request. DetectGames combines a
 * Steam library scan with the running processes to build the game list.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using FfbDoctor.Bridge.Ai;
using FfbDoctor.Bridge.Diagnostics;
using FfbDoctor.Bridge.Fixes;
using FfbDoctor.Bridge.Licensing;
using FfbDoctor.Bridge.Sessions;
using FfbDoctor.Bridge.Updates;
using FfbDoctor.Bridge.Usage;
using FfbDoctor.Core.Capture;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Rules;
using FfbDoctor.Core.Steam;

namespace FfbDoctor.Bridge;

/// <summary>
/// Answers the requests the Electron main process forwards and emits capture
/// progress. Knows nothing about Electron; the transport is injected as plain
/// strings, which keeps it testable.
/// </summary>
public sealed class BridgeHost
{
    /// <summary>Refusal text sent for methods called without a sign-in.</summary>
    public const string SignInRequired = "Sign in to use FFB Doctor.";

    /// <summary>
    /// Loaded once in the constructor. It serves every audit when _live is null, and it is also
    /// handed to the live factory.
    /// </summary>
    private readonly SampleAudits _samples;
    /// <summary>
    /// Null means this run serves recorded samples. When set, it is one of the conditions behind
    /// Unlocked, Usage and Ai, and applyFix requires it.
    /// </summary>
    private readonly LiveAudits? _live;
    private readonly IDesktopServices _desktop;
    private readonly CaptureSession _capture;
    /// <summary>
    /// Invoked on every getAppState, so the list reflects installs and running games at the moment
    /// of the request.
    /// </summary>
    private readonly Func<IReadOnlyList<GameState>> _games;
    /// <summary>
    /// Resolved on each startCapture rather than once, and the folder is created at that point.
    /// </summary>
    private readonly Func<string> _captureFolder;
    /// <summary>
    /// Stamps sample audits and drives the 0.7 s runAudit pause, so a fake TimeProvider can replace
    /// both in tests.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly AccountService? _account;
    private readonly UsageReporter? _usage;
    private readonly UpdateChecker? _updates;
    private readonly FixService? _fixes;
    private readonly SessionService? _sessions;
    private readonly AiService? _ai;
    /// <summary>
    /// Carries only unsolicited event messages; replies to requests are returned from HandleAsync
    /// instead.
    /// </summary>
    private readonly Action<string> _post;

    public BridgeHost(
        IDesktopServices desktop,
        Action<string> post,
        Func<CaptureRunner> captureRunner,
        Func<IReadOnlyList<GameState>>? games = null,
        Func<string>? captureFolder = null,
        TimeProvider? time = null,
        Func<SampleAudits, LiveAudits?>? live = null,
        AccountService? account = null,
        UsageReporter? usage = null,
        UpdateChecker? updates = null,
        FixService? fixes = null,
        SessionService? sessions = null,
        AiService? ai = null)
    {
        ArgumentNullException.ThrowIfNull(post);
        _post = post;
        _desktop = desktop ?? throw new ArgumentNullException(nameof(desktop));
        // Must run before the live factory is invoked, because the factory receives the loaded
        // samples.
        _samples = SampleAudits.Load();
        _live = live?.Invoke(_samples);
        _games = games ?? DetectGames;
        _captureFolder = captureFolder ?? DefaultCaptureFolder;
        _time = time ?? TimeProvider.System;
        // Capture progress goes out as an envelope with type "event", evt "capture" and the
        // payload. The three subscriptions below use the same shape with their own evt name.
        _capture = new CaptureSession(captureRunner, payload => post(JsonSerializer.Serialize(
            new { type = "event", evt = "capture", payload }, Json)));
        _account = account;
        _usage = usage;
        if (_account is not null)
        {
            _account.Changed += state => _post(JsonSerializer.Serialize(
                new { type = "event", evt = "account", payload = state }, Json));
        }

        _updates = updates;
        if (_updates is not null)
        {
            _updates.Changed += notice => _post(JsonSerializer.Serialize(
                new { type = "event", evt = "update", payload = notice }, Json));
        }

        _fixes = fixes;
        _sessions = sessions;
        if (_sessions is not null)
        {
            _sessions.Changed += status => _post(JsonSerializer.Serialize(
                new { type = "event", evt = "session", payload = status }, Json));
        }

        _ai = ai;
    }

    /// <summary>
    /// Whether the diagnostic methods work this run (licence active or restored).
    /// A build without the licence service offers everything.
    /// </summary>
    public bool Unlocked => _live is null || _account is not { Available: true } || _account.HasFullLicence;

    /// <summary>State of the website account for the sidebar; never throws.</summary>
    public AccountState Account => _account?.State
        ?? AccountState.Unavailable(LicenceRules.BuildDate(null).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>The opt-in diagnostic usage counts for this run, when built in.</summary>
    public UsageState? Usage => _usage is not null && _live is not null && _account is { Available: true }
        ? _usage.State
        : null;

    /// <summary>State of the AI answers for this run, when built in.</summary>
    public AiState? Ai => _ai is not null && _live is not null && _account is { Available: true }
        ? _ai.State
        : null;

    /// <summary>Whether audits are real this run rather than the bundled samples.</summary>
    public bool IsLive => _live is not null;

    /// <summary>Support log; null in tests, which had nowhere safe to write.</summary>
    public AppLog? Log { get; init; }

    /// <summary>Message sent for an exception nobody anticipated: plain language, no stack trace.</summary>
    public string UnexpectedMessage => Log is null
        ? "Something went wrong in FFB Doctor. Please try again."
        : "Something went wrong in FFB Doctor. The details are in the log in " + Log.FolderForDisplay
          + "; send the newest file to support@helpdesk.example and we will look into it.";

    /// <summary>The real version, not the package's, which says 0.0.0.</summary>
    public static string Version => (typeof(BridgeHost).Assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()
            ?.InformationalVersion.Split('+')[0])
        ?? "0.0.0";

    /// <summary>
    /// Always answers with a response string, unless the exception is OutOfMemoryException.
    /// Example: {"id":7,"method":"getAccount"} yields
    /// {"type":"response","id":7,"ok":true,"result":{...}}, while an unknown method yields ok false
    /// with the error text.
    /// </summary>
    public async Task<string> HandleAsync(string message)
    {
        JsonNode? id = null;
        string? method = null;
        try
        {
            // Malformed JSON throws JsonException, a non-object root such as an array makes
            // AsObject throw InvalidOperationException, and a literal null becomes a
            // BridgeException. The first catch answers all three with ok false.
            var request = JsonNode.Parse(message)?.AsObject()
                ?? throw new BridgeException("Empty message.");
            // DeepClone detaches the id from the request tree. A JsonNode can have only one
            // parent, so the original node could not be placed into the response object.
            id = request["id"]?.DeepClone();
            // A non-string method makes GetValue throw, which is answered as an ordinary error
            // reply with the id already captured.
            method = request["method"]?.GetValue<string>()
                ?? throw new BridgeException("Missing method.");

            var result = await DispatchAsync(method, request["params"]).ConfigureAwait(false);
            return Respond(id, true, result, null);
        }
        catch (Exception ex) when (ex is BridgeException or JsonException or InvalidOperationException
            or FormatException or IOException or UnauthorizedAccessException or RuleException)
        {
            // A BridgeException is a deliberate refusal worded for the user, so only the other
            // expected kinds are logged. All of them send their own Message back.
            if (ex is not BridgeException)
            {
                Log?.Error("bridge " + (method ?? "(no method)"), ex);
            }

            return Respond(id, false, null, ex.Message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The backstop: a bug in the engine on one person's PC reaches the log and
            // comes back as a sentence, instead of an Electron dialog with a stack trace.
            Log?.Error("bridge " + (method ?? "(no method)") + ": unexpected", ex);

            // The reply uses UnexpectedMessage, so the exception text itself never reaches the
            // page on this path.
            return Respond(id, false, null, UnexpectedMessage);
        }
    }

    /// <summary>May never throw: each branch already clamps what the page sent.</summary>
    private async Task<JsonNode?> DispatchAsync(string method, JsonNode? p)
    {
        switch (method)
        {
            // This branch is not gated by RequireUnlocked, so the page can always learn whether
            // the run is unlocked. Usage and Ai come back null unless the run is live with an
            // available account.
            case "getAppState":
                return JsonSerializer.SerializeToNode(
                    new AppState(Version, "desktop", Unlocked, _games(), Account, Usage, _updates?.Notice,
                        Ai), Json);
            case "getSnapshot":
            case "runAudit":
                {
                    RequireUnlocked();
                    // Game validation happens after the unlock check, so a locked run refuses
                    // before it looks at params at all.
                    var game = Game(p);
                    if (_live is not null)
                    {
                        // Reading a file routinely takes a second or two, which is far more than a paint.
                        var live = _live;
                        // The builder receives true only for runAudit. getSnapshot builds the same
                        // result with false.
                        var record = method == "runAudit";
                        // The field is copied to a local first, so the closure running on the pool
                        // thread captures a fixed non-null reference.
                        return await Task.Run(() => live.Build(game, record)).ConfigureAwait(false);
                    }

                    // A recorded sample: everything's already computed and the button pauses
                    // for 0.7 s, so it doesn't look like nothing happened.
                    if (method == "runAudit")
                    {
                        // The delay goes through _time, so a fake TimeProvider can complete it
                        // without real waiting.
                        await Task.Delay(TimeSpan.FromMilliseconds(700), _time).ConfigureAwait(false);
                    }

                    // Samples are stamped with the current UTC time from _time rather than any
                    // recorded time.
                    return _samples.Build(game, _time.GetUtcNow());
                }

            case "startCapture":
                {
                    RequireUnlocked();
                    // A JSON null for params is refused with a readable message instead of
                    // reaching the capture session.
                    var request = JsonSerializer.Deserialize<CaptureRequest>(p, Json)
                        ?? throw new BridgeException("Missing capture options.");
                    var folder = _captureFolder();
                    Directory.CreateDirectory(folder);

                    // Clamping example: Seconds 0 becomes 1 s and 900 becomes 600 s, while Delay
                    // -5 becomes 0. A blank label or SDK path becomes null, and any other value is
                    // trimmed.
                    var started = _capture.Start(new CaptureOptions
                    {
                        OutputDirectory = folder,
                        Label = string.IsNullOrWhiteSpace(request.Label) ? null : request.Label.Trim(),
                        SharedMemory = request.SharedMemory,
                        SharedMemoryDuration = TimeSpan.FromSeconds(Math.Clamp(request.Seconds, 1, 600)),
                        Delay = TimeSpan.FromSeconds(Math.Clamp(request.Delay, 0, 600)),
                        MozaSdkPath = string.IsNullOrWhiteSpace(request.MozaSdkPath)
                            ? null
                            : request.MozaSdkPath.Trim(),
                    });
                    return new JsonObject { ["started"] = started };
                }

            case "cancelCapture":
                // This branch is not gated by the unlock check, so a capture already running can
                // always be stopped.
                return new JsonObject { ["cancelled"] = _capture.Cancel() };

            case "pickFolder":
                RequireUnlocked();
                // Falls back to a generic title when the page sends none.
                var picked = await _desktop.PickFolderAsync(p?["title"]?.GetValue<string>() ?? "Choose a folder")
                    .ConfigureAwait(false);
                return new JsonObject { ["path"] = picked };

            case "revealPath":
            {
                // A non-string path throws during GetValue, which is also answered as an error
                // reply.
                var path = p?["path"]?.GetValue<string>()
                    ?? throw new BridgeException("Missing path.");
                // Only a file the app produced: this must not become "open an arbitrary path".
                var revealed = File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                // Example: an existing file ending in ".ZIP" is revealed, whatever its case. A
                // folder, a missing file or a .txt gets ok false and nothing is opened.
                if (revealed)
                {
                    _desktop.Reveal(path);
                }

                return new JsonObject { ["ok"] = revealed };
            }

            // --- Website account, usage counts, updates ---

            case "getAccount":
                return JsonSerializer.SerializeToNode(Account, Json);

            case "signIn":
                {
                    // The browser comes up on its own thread so this answer goes back at once.
                    var account = _account;
                    // A missing or unavailable account service answers started false rather than
                    // an error.
                    if (account is null || !account.Available)
                    {
                        return new JsonObject { ["started"] = false };
                    }

                    // The create flag defaults to false when absent.
                    var create = p?["create"]?.GetValue<bool>() ?? false;
                    // The task is discarded. The outcome reaches the page through the account
                    // event subscribed in the constructor, not through this reply.
                    _ = Task.Run(() => account.SignInAsync(_desktop.OpenUrl, create));
                    return new JsonObject { ["started"] = true };
                }

            case "cancelSignIn":
                // Answers with the account state whether or not a sign-in was in progress.
                _account?.CancelSignIn();
                return JsonSerializer.SerializeToNode(Account, Json);

            case "signOut":
                if (_account is not null)
                {
                    await _account.SignOutAsync().ConfigureAwait(false);
                }

                return JsonSerializer.SerializeToNode(Account, Json);

            case "refreshAccount":
                if (_account is not null)
                {
                    // force: true asks for a refresh even when the service would otherwise skip
                    // it.
                    await _account.RefreshAsync(force: true).ConfigureAwait(false);
                }

                return JsonSerializer.SerializeToNode(Account, Json);

            case "setUsageSharing":
            {
                // Usage is null unless a reporter exists, the run is live and the account is
                // available.
                if (Usage is null)
                {
                    throw new BridgeException("Usage counts are not offered in this build.");
                }

                // Only a boolean true turns sharing on; a missing value or false turns it off.
                var enabled = p?["enabled"] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
                // Usage being non-null implies _usage is set, which is what the ! relies on.
                return JsonSerializer.SerializeToNode(_usage!.SetEnabled(enabled), Json);
            }

            case "trackUsage":
            {
                // Short-circuits: Track runs only when sharing is enabled and the run is unlocked,
                // otherwise the reply is ok false. A non-string name is passed as null, and params
                // that are not an object are passed as null.
                var allowed = Usage is { Enabled: true } && Unlocked
                              && _usage!.Track(
                                  p?["name"] is JsonValue value && value.TryGetValue<string>(out var name) ? name : null,
                                  p?["params"] as JsonObject);
                return new JsonObject { ["ok"] = allowed };
            }

            case "openSite":
            {
                // A whitelist, not a URL from the page: this call reaches into the shell.
                var page = p?["page"] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
                // Example: "privacy" maps to "privacy/#app". Any unknown or missing page,
                // including "account", falls to "account/", resolved against AccountSite.Default.
                var path = page switch
                {
                    "support" => "support/",
                    "privacy" => "privacy/#app",
                    "terms" => "terms",
                    _ => "account/",
                };
                _desktop.OpenUrl(new Uri(AccountSite.Default, path));
                return new JsonObject { ["ok"] = true };
            }

            case "openDownloadPage":
            {
                // Only our own site, never a link the file asked for.
                var page = UpdateChecker.DownloadPage;
                // The reply is ok false when no update checker was supplied or the address fails
                // IsSiteAddress, and nothing opens in that case.
                var ok = _updates is not null && UpdateChecker.IsSiteAddress(page);
                if (ok)
                {
                    _desktop.OpenUrl(page);
                }

                return new JsonObject { ["ok"] = ok };
            }

            // --- One-click fixes ---

            case "previewFix":
            {
                RequireUnlocked();
                var game = Game(p);
                var findingId = Required(p, "findingId");
                // Throws the "not offered" refusal when no fix service was supplied.
                var fixes = Fixes;
                // Reading the file to work out why it was refused takes a moment.
                return await Task.Run<JsonNode?>(() =>
                    JsonSerializer.SerializeToNode(fixes.Preview(game, findingId), Json)).ConfigureAwait(false);
            }

            case "applyFix":
            {
                RequireUnlocked();
                var game = Game(p);
                var findingId = Required(p, "findingId");
                var fixes = Fixes;
                // Checked before any work starts, so a sample run never gets as far as applying
                // anything.
                var live = _live ?? throw new BridgeException("Fixes need a real audit, not the sample.");
                return await Task.Run<JsonNode?>(() =>
                {
                    // Apply runs first, then a non-recording audit, so the returned snapshot is
                    // built after the change.
                    var record = fixes.Apply(game, findingId);
                    return new JsonObject
                    {
                        ["record"] = JsonSerializer.SerializeToNode(record, Json),
                        ["snapshot"] = live.Build(game, false),
                    };
                }).ConfigureAwait(false);
            }

            case "undoFix":
            {
                RequireUnlocked();
                // Undo is keyed by the record id, not by game and finding, so no game validation
                // happens here.
                var record = Fixes.Undo(Required(p, "id"));
                return JsonSerializer.SerializeToNode(record, Json);
            }

            case "listFixes":
                RequireUnlocked();
                // A missing service yields an empty list rather than the refusal the other fix
                // methods give.
                return JsonSerializer.SerializeToNode(_fixes?.List() ?? [], Json);

            // --- Drive recordings ---

            case "getSessionStatus":
                // Reports Idle when recording is not built in, instead of refusing.
                return JsonSerializer.SerializeToNode(_sessions?.Status ?? SessionStatus.Idle, Json);

            case "startSession":
                RequireUnlocked();
                // The Sessions receiver is evaluated before the Game argument, so a missing
                // service is reported ahead of a bad game.
                return JsonSerializer.SerializeToNode(Sessions.Start(Game(p)), Json);

            case "stopSession":
            {
                RequireUnlocked();
                var sessions = Sessions;
                // Stop runs on a pool thread and its result is serialized once it completes.
                return JsonSerializer.SerializeToNode(
                    await Task.Run(sessions.Stop).ConfigureAwait(false), Json);
            }

            case "listSessions":
                RequireUnlocked();
                return JsonSerializer.SerializeToNode(_sessions?.List() ?? [], Json);

            case "deleteSession":
                RequireUnlocked();
                // Replies with whatever Delete returns as ok.
                return new JsonObject { ["ok"] = Sessions.Delete(Required(p, "id")) };

            // --- Answers ---

            case "getAiState":
                // Falls back to AiState.Unavailable(null) whenever Ai is null.
                return JsonSerializer.SerializeToNode(Ai ?? AiState.Unavailable(null), Json);

            case "setAiConsent":
            {
                RequireUnlocked();
                // Same parsing as usage sharing: only a boolean true grants consent.
                var enabled = p?["enabled"] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
                return JsonSerializer.SerializeToNode(AiOrThrow.SetConsent(enabled), Json);
            }

            case "explainAudit":
            case "askAi":
            {
                RequireUnlocked();
                // Ai being non-null requires _live to be set, which is what the live! below relies
                // on.
                var ai = AiOrThrow;
                var game = Game(p);
                string? question = null;
                if (method == "askAi")
                {
                    // The question is trimmed before the length check, so surrounding spaces don't
                    // count. A 501-character question is refused, and a blank one already fails in
                    // Required.
                    question = Required(p, "question").Trim();
                    if (question.Length is > 500 or 0)
                    {
                        throw new BridgeException("Ask in 1 to 500 characters.");
                    }
                }

                // Building the audit takes a moment, so it runs off this thread.
                var live = _live;
                // For explainAudit the question stays null and the kind sent is "explain".
                var audit = await Task.Run(() => live!.Build(game, false)).ConfigureAwait(false);
                var context = new JsonObject { ["audit"] = audit };
                return JsonSerializer.SerializeToNode(
                    await ai.AnswerAsync(method == "askAi" ? "ask" : "explain", question, context)
                        .ConfigureAwait(false), Json);
            }

            case "debriefSession":
            {
                RequireUnlocked();
                var ai = AiOrThrow;
                // The audit below uses the game stored with the session, not any game in params.
                var session = Sessions.Get(Required(p, "sessionId"))
                              ?? throw new BridgeException("That drive is no longer on this PC.");
                var live = _live;
                var audit = await Task.Run(() => live!.Build(session.Game, false)).ConfigureAwait(false);
                var context = new JsonObject
                {
                    ["audit"] = audit,
                    ["session"] = JsonSerializer.SerializeToNode(session, Json),
                };
                return JsonSerializer.SerializeToNode(await ai.AnswerAsync("debrief", null, context)
                    .ConfigureAwait(false), Json);
            }

            default:
                // Unknown names become a BridgeException, so the caller receives a plain ok false
                // reply.
                throw new BridgeException($"Unknown method '{method}'.");
        }
    }

    /// <summary>
    /// Example: a game key that is listed but not supported gets the same "Unknown game" message as
    /// a key that isn't listed.
    /// </summary>
    private static string Game(JsonNode? p)
    {
        var game = p?["game"]?.GetValue<string>()
                   ?? throw new BridgeException("Missing game.");
        if (!KnownGames.All.Any(g => g.Key == game && g.IsSupported))
        {
            throw new BridgeException($"Unknown game '{game}'.");
        }

        return game;
    }

    /// <summary>
    /// Guard used by the fix branches; a build without the service refuses with this text.
    /// </summary>
    private FixService Fixes => _fixes
        ?? throw new BridgeException("One-click fixes are not offered in this build.");

    /// <summary>
    /// Guard for the session branches that cannot fall back to an idle or empty answer.
    /// </summary>
    private SessionService Sessions => _sessions
        ?? throw new BridgeException("Recording a drive is not offered in this build.");

    /// <summary>
    /// Relies on the Ai property, so it also refuses when the service exists but the run isn't live
    /// or the account is unavailable.
    /// </summary>
    private AiService AiOrThrow => Ai is null
        ? throw new BridgeException("AI answers are not offered in this build.")
        : _ai!;

    /// <summary>
    /// A missing, non-string or whitespace-only value all give the same "Missing name." message.
    /// Otherwise the text is returned untrimmed.
    /// </summary>
    private static string Required(JsonNode? p, string name)
    {
        var text = p?[name] is JsonValue value && value.TryGetValue<string>(out var s)
            ? s
            : null;
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new BridgeException("Missing " + name + ".");
        }

        return text;
    }

    /// <summary>
    /// The refusal text is the public SignInRequired constant, so the page can recognise this case.
    /// </summary>
    private void RequireUnlocked()
    {
        if (!Unlocked)
        {
            throw new BridgeException(SignInRequired);
        }
    }

    /// <summary>
    /// On success the result key is written even when result is null, and error is omitted. On
    /// failure result is omitted. A missing id is written as JSON null.
    /// </summary>
    private static string Respond(JsonNode? id, bool ok, JsonNode? result, string? error)
    {
        var response = new JsonObject { ["type"] = "response", ["id"] = id, ["ok"] = ok };
        if (ok)
        {
            response["result"] = result;
        }
        else
        {
            response["error"] = error;
        }

        return response.ToJsonString(Json);
    }

    /// <summary>
    /// Resolves to Documents\FFB Doctor\Captures under the current user's profile.
    /// </summary>
    public static string DefaultCaptureFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "FFB Doctor",
        "Captures");

    public static IReadOnlyList<GameState> DetectGames()
    {
        // It stays empty when Steam isn't found or the scan fails, so every game is then reported
        // as not installed.
        var installed = new HashSet<string>();
        try
        {
            var root = SteamLibrary.FindSteamRoot();
            if (root is not null)
            {
                // Collects the app ids from every library folder; membership is tested against
                // each game's SteamAppId below.
                installed = SteamLibrary.FindApps(SteamLibrary.FindLibraries(root)).Select(a => a.AppId).ToHashSet();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // A locked or half-written manifest is "not sure", not an error.
        }

        // Disposed, so a long session doesn't quietly build up open process handles.
        var running = Process.GetProcesses()
            .Select(p =>
            {
                // The using block disposes each Process right after its name is read.
                using (p)
                {
                    return KnownGames.ByProcessName(p.ProcessName)?.Key;
                }
            })
            .Where(k => k is not null)
            .ToHashSet();

        // iRacing sorts first and AC1 second. OrderBy is stable, so the remaining supported games
        // keep their order from KnownGames.All.
        return KnownGames.All
            .Where(g => g.IsSupported)
            .OrderBy(g => g.Id is GameId.IRacing ? 0 : g.Id is GameId.Ac1 ? 1 : 2)
            .Select(g => new GameState(g.Key, g.DisplayName, installed.Contains(g.SteamAppId), running.Contains(g.Key)))
            .ToList();
    }

    /// <summary>
    /// Camel case. Property names match what the web page reads.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

}

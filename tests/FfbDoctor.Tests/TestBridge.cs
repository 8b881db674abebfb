/*
 * Builds a BridgeHost wired much like the app's own, with itself as the desktop services, so tests
 * can drive the host with JSON requests and watch what it posts. Every line the host posts is
 * parsed and queued in Events. Captured drains that queue until it finds the capture payload it
 * waits for, while Send, Call and Refusal pass one request through HandleAsync and hand back the
 * response. Snapshots, audits, sessions, fixes and live audits all share one rule set and one
 * machine snapshot source.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using FfbDoctor.Bridge;
using FfbDoctor.Bridge.Fixes;
using FfbDoctor.Bridge.Sessions;
using FfbDoctor.Core.Capture;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Rules;
using FfbDoctor.Core.Snapshot;

namespace FfbDoctor.Tests;

/// <summary>
/// BridgeHost joined as Program.cs joins it, but without the account service: the build
/// BridgeHost's own comment describes, where the diagnostic methods are not behind the licence.
/// </summary>
public sealed class TestBridge : IDesktopServices
{
    /// <summary>
    /// Filled by the host's post callback, one parsed object per posted line. Captured dequeues
    /// from it, so any event it reads, capture or not, is gone for later readers.
    /// </summary>
    public ConcurrentQueue<JsonObject> Events { get; } = new();
    /// <summary>
    /// Paths given to Reveal and URLs given to OpenUrl, kept in call order for tests to assert on.
    /// </summary>
    public List<string> Opened { get; } = [];
    public BridgeHost Host { get; }
    public SessionService Sessions { get; }

    /// <summary>
    /// openView, when given, serves both the session service and the capture runner's
    /// OpenSharedMemory. captureWith edits the capture wiring before openView is laid over it.
    /// Passing live as false leaves the host with no live audits.
    /// </summary>
    public TestBridge(Func<IReadOnlyCollection<string>>? processes = null, Func<string, FfbDoctor.Core.Telemetry.ISharedMemoryView?>? openView = null,
        FfbDoctor.Core.Telemetry.DriveLimits? limits = null, bool live = true, Func<CaptureDependencies, CaptureDependencies>? captureWith = null)
    {
        var dumper = new PitHouseMozaSdkDumper();
        string[] sdkFolders = [Path.Combine(TestHome.Root, "no-sdk")];
        var machine = new MachineSnapshots(dumper, sdkFolders);
        var rules = RuleSet.LoadEmbedded();
        var capture = CaptureDependencies.ForThisMachine("test", dumper, sdkFolders);
        capture = captureWith?.Invoke(capture) ?? capture;
        // Snapshot reads this through its closure, so it must be assigned before any snapshot is
        // taken.
        SessionService? sessions = null;
        // The machine's settings for the game, with the latest recorded drive merged in and
        // stamped with the current time.
        SettingsSnapshot Snapshot(GameId game) => sessions!.WithLatestDrive(machine.Take(game), DateTimeOffset.Now);
        AuditResult Audit(string game) => LiveAudits.Audit(Snapshot, rules, game);
        Sessions = sessions = new SessionService(settingsAtStart: game => Audit(game).Snapshot.Settings, openView: openView, limits: limits);
        // The capture factory builds a new CaptureRunner on each call.
        Host = new BridgeHost(this, line => Events.Enqueue(JsonNode.Parse(line)!.AsObject()),
            () => new CaptureRunner(openView is null ? capture : capture with { OpenSharedMemory = openView }),
            captureFolder: () => CaptureFolder,
            live: live ? samples => new LiveAudits(Snapshot, rules, new AuditHistory(AuditHistory.DefaultPath()), samples.Layers) : null,
            fixes: new FixService(Audit, rules, FixService.DefaultFolder(), processes),
            sessions: sessions)
        {
            Log = FfbDoctor.Bridge.Diagnostics.AppLog.Default,
        };
    }

    public static string CaptureFolder => Path.Combine(TestHome.Root, "Captures");

    /// <summary>The capture events' payloads, waited for up to the first that <paramref name="last"/> matches.</summary>
    public async Task<List<JsonNode>> Captured(Func<JsonNode, bool> last)
    {
        var seen = new List<JsonNode>();
        // Polls every 20 ms for up to 60 s; the deadline is checked before each pass over the
        // queue.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < deadline; await Task.Delay(20))
        {
            while (Events.TryDequeue(out var e))
            {
                if ((string?)e["evt"] != "capture") continue;
                seen.Add(e["payload"]!);
                if (last(seen[^1])) return seen;
            }
        }

        // The message lists every capture payload seen, to show how far the capture got.
        throw new TimeoutException("The capture did not get there: " + string.Join(" | ", seen.Select(s => s.ToJsonString())));
    }

    /// <summary>One request as the shell sends it; the whole response comes back.</summary>
    public async Task<JsonObject> Send(string method, object? parameters = null)
    {
        // The id is always 7. A null parameters object leaves params as JSON null.
        var request = new JsonObject { ["id"] = 7, ["method"] = method, ["params"] = System.Text.Json.JsonSerializer.SerializeToNode(parameters) };
        return JsonNode.Parse(await Host.HandleAsync(request.ToJsonString()))!.AsObject();
    }

    /// <summary>The result of a request that must succeed.</summary>
    public async Task<JsonNode> Call(string method, object? parameters = null)
    {
        var response = await Send(method, parameters);
        // On failure the assertion message carries the host's error text.
        Assert.True(response["ok"]!.GetValue<bool>(), response["error"]?.ToString());
        return response["result"]!;
    }

    /// <summary>The sentence a request that must fail came back with.</summary>
    public async Task<string> Refusal(string method, object? parameters = null)
    {
        var response = await Send(method, parameters);
        Assert.False(response["ok"]!.GetValue<bool>());
        return response["error"]!.GetValue<string>();
    }

    /// <summary>
    /// The folder picker always acts as if the user cancelled.
    /// </summary>
    public Task<string?> PickFolderAsync(string title) => Task.FromResult<string?>(null);
    public void Reveal(string path) => Opened.Add(path);
    public void OpenUrl(Uri url) => Opened.Add(url.ToString());
}

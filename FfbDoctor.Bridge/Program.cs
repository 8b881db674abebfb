using System.Text.Json;
using FfbDoctor.Bridge;
using FfbDoctor.Bridge.Ai;
using FfbDoctor.Bridge.Diagnostics;
using FfbDoctor.Bridge.Fixes;
using FfbDoctor.Bridge.Licensing;
using FfbDoctor.Bridge.Sessions;
using FfbDoctor.Bridge.Updates;
using FfbDoctor.Bridge.Usage;
using FfbDoctor.Core.Capture;
using FfbDoctor.Core.Games;
using FfbDoctor.Core.Moza;
using FfbDoctor.Core.Rules;
using FfbDoctor.Core.Snapshot;

// The bridge the desktop shell starts: one JSON request a line on standard input, one response or
// event a line on standard output, until the input ends.
var version = BridgeHost.Version;
var dumper = new PitHouseMozaSdkDumper();
// The MOZA SDK is looked for beside the bridge itself.
string[] sdkFolders = [AppContext.BaseDirectory];
var machine = new MachineSnapshots(dumper, sdkFolders);
var rules = RuleSet.LoadEmbedded();

SessionService? sessions = null;
// Every audit reads the machine, then adds the newest recorded drive of that game.
SettingsSnapshot Snapshot(GameId game) => sessions!.WithLatestDrive(machine.Take(game), DateTimeOffset.Now);
AuditResult Audit(string game) => LiveAudits.Audit(Snapshot, rules, game);
sessions = new SessionService(settingsAtStart: game => Audit(game).Snapshot.Settings);

var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
var account = new AccountService(new AccountClient(AccountSite.Default, () => http),
    new MachineDataProtector(MachineDataProtector.DefaultKeysFolder()));
var usage = new UsageReporter(UsageReporter.DefaultPath(), () => http, AccountSite.Default, version);
var updates = new UpdateChecker(new HttpClientHandler(), new UpdateStore(UpdateStore.DefaultPath()), version);
var ai = new AiService(account, AccountSite.Default);

var gate = new object();
void Post(string line)
{
    // Responses and events come from several threads; each goes out whole, on its own line.
    lock (gate) Console.Out.WriteLine(line);
}

var host = new BridgeHost(
    new DesktopServices(),
    Post,
    () => new CaptureRunner(CaptureDependencies.ForThisMachine(version, dumper, sdkFolders)),
    live: samples => new LiveAudits(Snapshot, rules, new AuditHistory(AuditHistory.DefaultPath()), samples.Layers),
    account: account,
    usage: usage,
    updates: updates,
    fixes: new FixService(Audit, rules, FixService.DefaultFolder()),
    sessions: sessions,
    ai: ai)
{
    Log = AppLog.Default,
};

AppLog.Default.Info("FFB Doctor bridge " + version + " started");
updates.Start();
_ = account.RefreshAsync(force: false);

// Requests are answered in the order they come; the long jobs (capture, sign-in, a drive) run
// in the background and report through events.
while (await Console.In.ReadLineAsync() is { } line)
{
    if (line.Length > 0)
    {
        Post(await host.HandleAsync(line));
    }
}

updates.Dispose();
await usage.DisposeAsync();

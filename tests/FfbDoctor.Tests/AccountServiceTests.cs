/*
 * Runs sign-in end to end against a local site stub. The bridge's signIn request makes it open a
 * browser page, and SiteSignIn posts that page's form the way a person would. Once the account
 * service's poll sees the sign-in, the bridge pushes an "account" event. The test then checks that
 * a signed-in account without a licence is still refused an audit. A second service over the same
 * root reads the stored device token, and after signOut a forced refresh reports the device as
 * disconnected. Desktop and SiteSignIn stand in for the shell and the browser.
 */
using System.Text.Json.Nodes;
using FfbDoctor.Bridge;
using FfbDoctor.Bridge.Licensing;
using FfbDoctor.Core.Rules;
using FfbDoctor.SiteStub;

namespace FfbDoctor.Tests;

public class AccountServiceTests
{
    [Fact]
    public async Task Signing_in_through_the_site_page_still_leaves_the_audit_behind_the_licence()
    {
        // Reset before any service is built, because every service here keeps its state under
        // TestHome.Root.
        TestHome.Fresh();
        // Port 0 lets the system choose a free port, and site.Address carries the one actually
        // bound.
        await using var site = await SiteStub.SiteStub.StartAsync("http://127.0.0.1:0");
        // A local factory, so each call builds a new service over the same key folder and root, as
        // a restart would; polling every 20 ms keeps the wait for the sign-in short.
        AccountService Account() => new(new AccountClient(site.Address),
            new MachineDataProtector(new DirectoryInfo(Path.Combine(TestHome.Root, "keys"))), TestHome.Root,
            pollEvery: TimeSpan.FromMilliseconds(20));
        var account = Account();
        // opened receives the address the bridge asks the desktop to open, and signedIn receives
        // the payload of the first account event whose status is signedIn.
        var opened = new TaskCompletionSource<Uri>();
        var signedIn = new TaskCompletionSource<JsonNode>();
        // Every line the bridge emits is parsed, and only signedIn account events complete the
        // source; TrySetResult lets a repeat event pass without throwing. The capture and audit
        // delegates throw, so the test fails if the licence gate lets runAudit reach them.
        var host = new BridgeHost(new Desktop(opened.SetResult), line =>
            {
                if (JsonNode.Parse(line) is { } e && (string?)e["evt"] == "account" && (string?)e["payload"]!["status"] == "signedIn")
                    signedIn.TrySetResult(e["payload"]!);
            },
            () => throw new InvalidOperationException("no capture here"), games: () => [],
            live: samples => new LiveAudits(_ => throw new InvalidOperationException("the audit must not run"),
                RuleSet.LoadEmbedded(), new AuditHistory(Path.Combine(TestHome.Root, "history.json")), samples.Layers),
            account: account);

        // signIn only starts the flow; the page address arrives later through Desktop.OpenUrl.
        await host.HandleAsync("""{"id":1,"method":"signIn","params":{}}""");
        await SiteSignIn.CompletePageAsync(await opened.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var state = await signedIn.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The email is the one SiteSignIn posts; a new account carries licence "none".
        Assert.Equal(("driver@example.com", "none"), ((string?)state["email"], (string?)state["licence"]));
        // Signed in but with licence "none", runAudit comes back as an error reply and the
        // throwing audit delegate never runs.
        Assert.Equal("Sign in to use FFB Doctor.",
            (string?)JsonNode.Parse(await host.HandleAsync("""{"id":2,"method":"runAudit","params":{"game":"ac1"}}"""))!["error"]);

        // The next start finds the stored sign-in; once the site forgets the device, it reads as signed out.
        var nextStart = Account();
        // Built after the first service stored its token, so it reads the same token back.
        Assert.Equal(account.DeviceToken, nextStart.DeviceToken);
        var signedOut = JsonNode.Parse(await host.HandleAsync("""{"id":3,"method":"signOut"}"""))!["result"]!;
        Assert.Equal("signedOut", (string?)signedOut["status"]);
        // nextStart still holds the old token, and asking the site now finds the device forgotten.
        await nextStart.RefreshAsync(force: true);
        Assert.Equal(("signedOut", "This PC is no longer connected to an account."), (nextStart.State.Status, nextStart.State.Message));
        // A third service finds no stored token at all.
        Assert.Null(Account().DeviceToken);
    }
}

/// <summary>The shell's opener, handing each address it is asked to open to the test.</summary>
internal sealed class Desktop(Action<Uri> open) : IDesktopServices
{
    /// <summary>
    /// Returns null, as a cancelled folder pick would.
    /// </summary>
    public Task<string?> PickFolderAsync(string title) => Task.FromResult<string?>(null);
    public void Reveal(string path) { }
    public void OpenUrl(Uri url) => open(url);
}

/// <summary>What a person does in the browser: completes the site's sign-in page with a form post.</summary>
internal static class SiteSignIn
{
    /// <summary>
    /// Takes the text after the first "code=" up to the next '&amp;' and unescapes it, so
    /// "?code=ab%2Bc&amp;x=1" gives "ab+c"; a page without "code=" makes the [1] index throw.
    /// "sign-in" is resolved against the page, replacing its last path segment.
    /// </summary>
    public static async Task CompletePageAsync(Uri page)
    {
        var code = Uri.UnescapeDataString(page.Query.Split("code=")[1].Split('&')[0]);
        using var http = new HttpClient();
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["email"] = "driver@example.com" });
        (await http.PostAsync(new Uri(page, "sign-in"), form)).EnsureSuccessStatusCode();
    }

    /// <summary>A device token the site knows, got the way the bridge gets one.</summary>
    public static async Task<string> TokenAsync(Uri site)
    {
        // Uses the same start, page and poll steps as the bridge, with a single poll after the
        // page is completed; a null token becomes an exception.
        var client = new AccountClient(site);
        var start = await client.StartSignInAsync("test PC", default);
        await CompletePageAsync(client.SignInPage(start.Code, create: false));
        return await client.PollSignInAsync(start.Secret, default) ?? throw new InvalidOperationException("not signed in");
    }
}

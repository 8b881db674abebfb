/*
 * Drives the bridge through TestBridge. It checks the app state the bridge reports, and that
 * unknown methods, malformed JSON and missing or unknown games come back as error replies. It also
 * checks the sample audits served when live audits are off, and where openSite and
 * openDownloadPage send the browser.
 */
using System.Text.Json.Nodes;
using FfbDoctor.Bridge.Licensing;

namespace FfbDoctor.Tests;

public class BridgeTests
{
    [Fact]
    public async Task The_bridge_answers_lines_of_json_and_turns_bad_ones_into_errors()
    {
        TestHome.Fresh();
        var bridge = new TestBridge();

        var state = await bridge.Call("getAppState");
        Assert.Equal(BridgeHostVersion, state["version"]!.GetValue<string>());
        // Three games are in scope, in this order.
        Assert.Equal(["ac1", "acevo", "acrally"], state["games"]!.AsArray().Select(g => g!["id"]!.GetValue<string>()));
        // The test bridge reports unlocked even while the account is signed out.
        Assert.True(state["unlocked"]!.GetValue<bool>());
        Assert.Equal("signedOut", state["account"]!["status"]!.GetValue<string>());

        // The request's id is echoed back even for an unknown method.
        var unknown = JsonNode.Parse(await bridge.Host.HandleAsync("{\"id\":\"a1\",\"method\":\"brew\"}"))!;
        Assert.Equal(("a1", false, "Unknown method 'brew'."), (unknown["id"]!.GetValue<string>(), unknown["ok"]!.GetValue<bool>(), unknown["error"]!.GetValue<string>()));

        // Truncated JSON gives no readable id, so the reply carries none.
        var broken = JsonNode.Parse(await bridge.Host.HandleAsync("{\"id\": 3, \"method\""))!;
        Assert.False(broken["ok"]!.GetValue<bool>());
        Assert.Null(broken["id"]);
        // An expected failure goes to the support log, with the profile folder taken out.
        var log = File.ReadAllText(Directory.GetFiles(FfbDoctor.Bridge.Diagnostics.AppLog.Default.Folder).Single());
        Assert.Contains("ERROR bridge (no method)", log);
        // The profile root is shown as %USERPROFILE%, with forward slashes.
        Assert.Equal("%USERPROFILE%/.local/share/FFB Doctor/logs", FfbDoctor.Bridge.Diagnostics.AppLog.Default.FolderForDisplay);
        Assert.Equal("Missing game.", await bridge.Refusal("runAudit"));
        Assert.Equal("Unknown game 'acc'.", await bridge.Refusal("runAudit", new { game = "acc" }));
    }

    private static string BridgeHostVersion => FfbDoctor.Bridge.BridgeHost.Version;

    [Fact]
    public async Task Without_live_audits_each_game_in_scope_answers_with_its_sample()
    {
        var bridge = new TestBridge(live: false);
        foreach (var game in new[] { "ac1", "acevo", "acrally" })
        {
            var audit = await bridge.Call("getSnapshot", new { game });
            Assert.Equal(("sample", game), (audit["dataSource"]!.GetValue<string>(), audit["game"]!["id"]!.GetValue<string>()));
            // Every sample reports seven layer statuses.
            Assert.Equal(7, audit["layerStatus"]!.AsObject().Count);
        }

        // applyFix is refused while the data is a sample.
        Assert.Equal("Fixes need a real audit, not the sample.", await bridge.Refusal("applyFix", new { game = "ac1", findingId = "ac1-curve-twice" }));
    }

    [Fact]
    public async Task Site_pages_open_on_the_site_and_any_other_page_opens_the_account_page()
    {
        TestHome.Fresh();
        var bridge = new TestBridge();
        // "support" and "privacy" are site pages; anything else, a full outside URL included, maps
        // to account/.
        foreach (var page in new[] { "support", "privacy", "https://elsewhere.example/" })
        {
            Assert.True((bool)(await bridge.Call("openSite", new { page }))["ok"]!);
        }

        // The paths are resolved against AccountSite.Default in the order they were requested, and
        // privacy gains the "#app" fragment.
        Assert.Equal(new[] { "support/", "privacy/#app", "account/" }.Select(path => new Uri(AccountSite.Default, path).ToString()), bridge.Opened);
        // The download page is only offered by a bridge that checks for updates.
        Assert.False((bool)(await bridge.Call("openDownloadPage"))["ok"]!);
    }
}

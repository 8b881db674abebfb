/*
 * Checks the update path end to end against a stubbed download site whose manifest names a newer
 * version than the running one. After one CheckAsync, the test confirms which URL was fetched,
 * that the host posted exactly one update event, that getAppState reports the update, and that
 * openDownloadPage hands the download page to the desktop.
 */
using System.Net;
using System.Text.Json.Nodes;
using FfbDoctor.Bridge;
using FfbDoctor.Bridge.Updates;

namespace FfbDoctor.Tests;

public class UpdateCheckerTests
{
    [Fact]
    public async Task A_newer_version_on_the_site_reaches_the_shell_as_an_update_event()
    {
        TestHome.Fresh();
        var site = new Manifest("""{"version":"99.0.0","releaseDate":"2031-02-03"}""");
        using var updates = new UpdateChecker(site, new UpdateStore(Path.Combine(TestHome.Root, "update-check.json")), "1.0.0");
        var posted = new List<string>();
        var opened = new List<Uri>();
        // The capture factory throws, so the test fails if anything here tries to start a capture.
        var host = new BridgeHost(new Desktop(opened.Add), posted.Add, () => throw new InvalidOperationException("no capture here"),
            games: () => [], updates: updates);

        await updates.CheckAsync();

        Assert.Equal(UpdateChecker.ManifestUrl, site.Asked);
        var update = JsonNode.Parse(Assert.Single(posted))!;
        Assert.Equal(("update", "99.0.0", "2031-02-03"),
            ((string?)update["evt"], (string?)update["payload"]!["version"], (string?)update["payload"]!["releaseDate"]));
        // The host keeps the update it was told of, so a later getAppState still reports it.
        var state = JsonNode.Parse(await host.HandleAsync("""{"id":1,"method":"getAppState"}"""))!;
        Assert.Equal("99.0.0", (string?)state["result"]!["update"]!["version"]);
        await host.HandleAsync("""{"id":2,"method":"openDownloadPage"}""");
        Assert.Equal([UpdateChecker.DownloadPage], opened);
    }

    /// <summary>The download site, serving one version.json.</summary>
    private sealed class Manifest(string json) : HttpMessageHandler
    {
        public Uri? Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked = request.RequestUri;
            // Every request gets a 200 with the same body, whatever its URL. Asked holds only the
            // latest URL.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }
}

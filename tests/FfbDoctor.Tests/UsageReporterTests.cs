/*
 * Tests the opt-in usage reporter. The first test sends batches to a local site stub and reads
 * back the stub's running totals of batches and events. The second feeds a table of event names
 * and parameter objects to Track and checks which ones it accepts.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FfbDoctor.Bridge.Usage;

namespace FfbDoctor.Tests;

public class UsageReporterTests
{
    [Fact]
    public async Task Shared_counts_reach_the_site_in_a_batch_and_turning_off_drops_the_queue()
    {
        TestHome.Fresh();
        // Port 0 lets the system pick a free port; site.Address is then used for every later
        // request.
        await using var site = await SiteStub.SiteStub.StartAsync("http://127.0.0.1:0");
        using var http = new HttpClient();
        // An infinite flush interval means events are sent only when FlushAsync is called.
        await using var usage = new UsageReporter(Path.Combine(TestHome.Root, "usage.json"), () => http, site.Address, "1.2.3",
            flushEvery: Timeout.InfiniteTimeSpan);
        async Task<(int, int)> Counted()
        {
            var count = await http.GetFromJsonAsync<JsonObject>(new Uri(site.Address, "api/app-events/count"));
            return ((int)count!["batches"]!, (int)count["events"]!);
        }

        // The reporter starts turned off, so Track refuses the event.
        Assert.False(usage.Track("audit_run", null));
        usage.SetEnabled(true);
        Assert.True(usage.Track("audit_run", new JsonObject { ["game"] = "ac1" }));
        await usage.FlushAsync();
        // One batch with two events: turning on queues an opt-in event of its own, and it goes out
        // together with audit_run.
        Assert.Equal((1, 2), await Counted());

        Assert.True(usage.Track("fix_apply", null));
        usage.SetEnabled(false);
        usage.SetEnabled(true);
        await usage.FlushAsync();
        // Only the new opt-in went out: the fix_apply queued before turning off was dropped.
        Assert.Equal((2, 3), await Counted());
    }

    [Fact]
    public void Only_closed_set_events_with_plain_short_parameters_are_accepted()
    {
        // The client factory throws, so this test only passes if Track never tries to send.
        var usage = new UsageReporter(Path.Combine(TestHome.Fresh().LocalAppData, "usage.json"), () => throw new InvalidOperationException(),
            new Uri("http://127.0.0.1:9/"), "1.0.0", flushEvery: Timeout.InfiniteTimeSpan);
        usage.SetEnabled(true);
        // Builds an object with n numeric parameters, p0 up to p(n-1). Fifteen are accepted and
        // sixteen are refused, which puts the limit at fifteen.
        string Many(int n) => "{" + string.Join(",", Enumerable.Range(0, n).Select(i => $"\"p{i}\":{i}")) + "}";
        (string Name, string Params, bool Accepted)[] cases =
        [
            ("audit_run", """{"game":"ac1","score":3.0,"ratio":0.5,"fixable":true,"label":"Gain (FFB) 1.5-x_y+z"}""", true),
            ("audit_run", Many(15), true),
            ("audit_run", Many(16), false),
            ("made_up_event", "{}", false),
            ("audit_run", """{"Game":"ac1"}""", false),
            ("audit_run", """{"ga_source":"x"}""", false),
            ("audit_run", """{"firebase_id":"x"}""", false),
            ("audit_run", """{"session_id":"x"}""", false),
            ("audit_run", """{"engagement_time_msec":1}""", false),
            ("audit_run", """{"game":"C:/Users/jo"}""", false),
            ("audit_run", $$"""{"game":"{{new string('a', 101)}}"}""", false),
            ("audit_run", """{"game":null}""", false),
            ("audit_run", """{"game":{"id":"ac1"}}""", false),
            ("audit_run", """{"game":["ac1"]}""", false),
        ];

        // Every case runs against the same enabled reporter, and the assertion message names the
        // case that failed.
        foreach (var (name, parameters, accepted) in cases)
        {
            Assert.True(usage.Track(name, JsonNode.Parse(parameters)!.AsObject()) == accepted, name + " " + parameters);
        }
    }
}

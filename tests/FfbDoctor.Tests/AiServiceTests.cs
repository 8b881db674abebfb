/*
 * Checks the AI answer service against a site stub that allows one answer a month, and checks how
 * AiContext trims the context it sends. The first test signs in once for a device token. It then
 * builds a new AiService for every call over the same ai.json, so anything carried between calls,
 * such as consent, goes through that file or the site. It checks that consent off sends nothing
 * and that an answer lists open findings worst first. It also checks that the second answer hits
 * the limit and that an unknown device gets a sign-in note. The second test feeds Trim disallowed
 * fields and oversized values and checks what survives.
 */
using System.Text.Json.Nodes;
using FfbDoctor.Bridge;
using FfbDoctor.Bridge.Ai;

namespace FfbDoctor.Tests;

public class AiServiceTests
{
    [Fact]
    public async Task An_answer_is_built_from_the_audit_sent_and_refusals_come_back_as_sentences()
    {
        TestHome.Fresh();
        await using var site = await SiteStub.SiteStub.StartAsync("http://127.0.0.1:0", aiMonthlyLimit: 1);
        var token = await SiteSignIn.TokenAsync(site.Address);
        // An infinite refresh interval keeps any timed refresh from running during the test.
        AiService Ai(string device) => new(() => device, site.Address, path: Path.Combine(TestHome.Root, "ai.json"),
            refreshEvery: Timeout.InfiniteTimeSpan);
        // One open info finding, one open critical finding and one resolved critical finding; only
        // the two open ones should reach the answer, critical first.
        var context = JsonNode.Parse("""
            {"audit":{"game":{"id":"ac1","name":"Assetto Corsa"},"findings":[
              {"title":"Minimum force adds a floor","severity":"info","status":"open"},
              {"title":"Gain clips","severity":"critical","plain":"The top of the force is cut off.","fix":"Lower the gain.","status":"open"},
              {"title":"Old clipping","severity":"critical","status":"resolved"}]}}
            """)!.AsObject();

        // With consent off nothing is sent: the one answer the month allows is still there after.
        var off = await Ai(token).AnswerAsync("explain", null, context);
        // Consent is still off, so the month's single allowed answer stays unused; the later
        // Online answer with UsedThisMonth 1 shows it was not spent here.
        Assert.Equal((AiSource.Unavailable, "AI answers are off. Turn them on to ask."), (off.Source, off.Note));
        Ai(token).SetConsent(true);

        var answer = await Ai(token).AnswerAsync("explain", null, context);
        // The resolved "Old clipping" is left out, and critical comes before info.
        Assert.Equal(["Gain clips", "Minimum force adds a floor"], answer.IssuesOrdered);
        Assert.Contains("Assetto Corsa: 2 open finding(s)", answer.Text);
        // The lead sentence joins the title, the severity, the plain text and the fix of the worst
        // open finding.
        Assert.Contains("Start with Gain clips (critical): The top of the force is cut off. Lower the gain.", answer.Text);
        Assert.Equal((AiSource.Online, 1), (answer.Source, answer.UsedThisMonth));

        // A second request in the same month goes over aiMonthlyLimit 1, so Text is empty and only
        // the Note explains.
        var overLimit = await Ai(token).AnswerAsync("ask", "Why does it clip?", context);
        Assert.Equal((AiSource.Unavailable, ""), (overLimit.Source, overLimit.Text));
        Assert.StartsWith("All 1 AI answers for this month are used.", overLimit.Note);

        // A token the site never issued.
        var stranger = await Ai("not-a-device").AnswerAsync("explain", null, context);
        Assert.Equal("This PC is no longer connected to an account. Sign in again to use AI answers.", stranger.Note);
    }

    [Fact]
    public void The_context_keeps_only_allowed_fields_cleaned_and_cut()
    {
        // Holds fields that should go: a top-level user, a game owner, a control character in the
        // name, a profile path and a layer in settings, a long decimal gain, and session keys
        // beside a mixed histogram.
        var context = JsonNode.Parse("""
            {"user":"jo","audit":{
              "game":{"id":"ac1","name":"AC\u0007","owner":"jo"},
              "settings":[{"id":"g","source":"C:\\Users\\Jo Smith\\Documents\\AC\\controls.ini","layer":"kitchen"}],
              "findings":[],
              "gains":[{"value":1.23456}]},
             "session":{"game":"gt7","peak":"high","histogram":[1,"x",2]}}
            """)!.AsObject();
        var findings = context["audit"]!["findings"]!.AsArray();
        // 31 findings, one over the cap of 30, each with a 700-character title, an email, an
        // unknown severity and an unknown layer.
        for (var i = 0; i < 31; i++)
        {
            findings.Add(new JsonObject { ["title"] = new string('x', 700), ["plain"] = "mail jo@example.com", ["severity"] = "bogus",
                ["layers"] = new JsonArray("game", "kitchen") });
        }

        var trimmed = AiContext.Trim(context);
        var audit = trimmed["audit"]!;
        var finding = audit["findings"]![0]!;

        // "user" is dropped, and audit and session keep their order.
        Assert.Equal(["audit", "session"], trimmed.Select(kv => kv.Key));
        Assert.Equal("""{"id":"ac1","name":"AC"}""", audit["game"]!.ToJsonString());
        // "C:\Users\Jo Smith" becomes %USERPROFILE%, and the layer field is removed.
        Assert.Equal("""{"id":"g","source":"%USERPROFILE%\\Documents\\AC\\controls.ini"}""", audit["settings"]![0]!.ToJsonString());
        Assert.Equal(30, audit["findings"]!.AsArray().Count);
        // The title is cut to 600 characters including the ellipsis, the email is masked, and the
        // unknown severity is removed.
        Assert.Equal((600, "mail [email]", null), (((string)finding["title"]!).Length, (string?)finding["plain"], finding["severity"]));
        Assert.EndsWith("…", (string)finding["title"]!);
        Assert.Equal("""["game"]""", finding["layers"]!.ToJsonString());
        // Numbers are rounded to three decimals: 1.23456 gives 1.235.
        Assert.Equal(1.235, (double)audit["gains"]![0]!["value"]!);
        // Session keeps only numeric histogram entries, drops game and peak, and adds its missing
        // arrays empty.
        Assert.Equal("""{"histogram":[1,2],"speedBands":[],"perMinute":[],"gainsAtStart":[],"notes":[]}""", trimmed["session"]!.ToJsonString());
    }
}

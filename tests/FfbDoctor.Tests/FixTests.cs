/*
 * Drives the fix workflow through TestBridge against a controls.ini written into a fresh test
 * home: the audit marks a finding fixable, previewFix lists the planned change, applyFix writes it
 * and records it, listFixes shows the record and undoFix restores the file. Call returns the JSON
 * answer of a bridge method and Refusal returns the message of a refused call. The second test
 * covers refusals while the game runs, an undo that keeps edits made after the fix, an undo
 * blocked because the fixed value itself changed, and a fix that removes a whole INI section.
 */
using System.Text.Json.Nodes;

namespace FfbDoctor.Tests;

public class FixTests
{
    /// <summary>
    /// CRLF line endings, a leading comment line and an inline comment after FF_GAIN, so the
    /// byte-exact comparisons below prove a fix rewrites only the MIN_FF value and leaves the rest
    /// of the layout as it was.
    /// </summary>
    private const string Controls = "; written by AC\r\n[STEER]\r\nFF_GAIN=0.8 ; strong\r\n\r\n[FF_TWEAKS]\r\nMIN_FF=0.05\r\nCENTER_BOOST_GAIN=0\r\n";

    [Fact]
    public async Task A_fix_previews_applies_is_listed_and_undoes_to_the_same_bytes()
    {
        TestHome.Fresh();
        var path = TestHome.Write("Documents/Assetto Corsa/cfg/controls.ini", Controls);
        var bridge = new TestBridge();
        // The finding id pairs the game id with the rule id "ac1-min-force"; previewFix, applyFix
        // and the audit all look it up this way.
        var fix = new { game = "ac1", findingId = "ac1-ac1-min-force" };
        var audit = await bridge.Call("runAudit", new { game = "ac1" });
        Assert.True(audit["findings"]!.AsArray().Single(f => f!["id"]!.GetValue<string>() == fix.findingId)!["fixable"]!.GetValue<bool>());

        var plan = await bridge.Call("previewFix", fix);
        var change = Assert.Single(plan["changes"]!.AsArray())!;
        Assert.Equal(("FF_TWEAKS", "MIN_FF", "0.05", "0"), (change["section"]!.GetValue<string>(), change["key"]!.GetValue<string>(), change["from"]!.GetValue<string>(), change["to"]!.GetValue<string>()));
        Assert.Null(plan["blockedBy"]);

        var applied = await bridge.Call("applyFix", fix);
        // Only 0.05 becomes 0; the CRLF endings and the "; strong" comment on another line come
        // through untouched.
        Assert.Equal(Controls.Replace("MIN_FF=0.05", "MIN_FF=0"), File.ReadAllText(path));
        Assert.DoesNotContain(applied["snapshot"]!["findings"]!.AsArray(), f => f!["id"]!.GetValue<string>() == fix.findingId && f["status"]!.GetValue<string>() == "open");

        var listed = Assert.Single((await bridge.Call("listFixes")).AsArray())!;
        Assert.Null(listed["undoBlockedBy"]);
        var undone = await bridge.Call("undoFix", new { id = listed["id"]!.GetValue<string>() });
        Assert.NotNull(undone["undoneAt"]);
        // Undo puts back the exact original text, not just an equal value.
        Assert.Equal(Controls, File.ReadAllText(path));
        // A record can be undone only once; the second call is refused with this message.
        Assert.Equal("That fix was undone already.", await bridge.Refusal("undoFix", new { id = listed["id"]!.GetValue<string>() }));
    }

    [Fact]
    public async Task A_fix_is_refused_where_it_would_be_lost_and_undo_keeps_what_others_saved()
    {
        TestHome.Fresh();
        var path = TestHome.Write("Documents/Assetto Corsa/cfg/controls.ini", Controls);
        var fix = new { game = "ac1", findingId = "ac1-ac1-min-force" };

        // A running game saves its files on exit and would undo the fix.
        var running = new TestBridge(processes: () => ["acs"]);
        Assert.StartsWith("Close Assetto Corsa first", (await running.Call("previewFix", fix))["blockedBy"]!.GetValue<string>());
        Assert.StartsWith("Close Assetto Corsa first", await running.Refusal("applyFix", fix));

        var bridge = new TestBridge();
        // The game saved again since the fix, changing another key: undo puts back only the fixed one.
        var first = (await bridge.Call("applyFix", fix))["record"]!["id"]!.GetValue<string>();
        // Stands in for the game saving again after the fix, touching a key the fix did not
        // change.
        File.WriteAllText(path, File.ReadAllText(path).Replace("FF_GAIN=0.8", "FF_GAIN=0.7"));
        await bridge.Call("undoFix", new { id = first });
        // MIN_FF goes back to 0.05 while FF_GAIN keeps the 0.7 saved after the fix.
        Assert.Equal(Controls.Replace("FF_GAIN=0.8", "FF_GAIN=0.7"), File.ReadAllText(path));

        // Someone changed the fixed value itself: undo leaves the file alone.
        var second = (await bridge.Call("applyFix", fix))["record"]!["id"]!.GetValue<string>();
        // Here the fixed key itself is changed, so undo cannot tell whose value should win.
        File.WriteAllText(path, File.ReadAllText(path).Replace("MIN_FF=0", "MIN_FF=0.1"));
        // The refusal names the key, the file and the value found now.
        Assert.StartsWith("MIN_FF in controls.ini changed since the fix (now 0.1)", await bridge.Refusal("undoFix", new { id = second }));
        // The listing carries the same block, so it can be shown before an undo is tried.
        Assert.Contains("changed since the fix", (await bridge.Call("listFixes")).AsArray()[0]!["undoBlockedBy"]!.GetValue<string>());

        // AC Rally's fix removes the whole section, and its undo puts the section back.
        const string input = "[/Script/Engine.InputSettings]\nbEnableMouseSmoothing=False\n[/script/dmengine.dminputsettings]\nOverallMultiplier=1.5\n";
        // LF line endings here, unlike controls.ini; the restored file must match them too.
        var ini = TestHome.Write(".local/share/acr/Saved/Config/Windows/Input.ini", input);
        var rally = (await bridge.Call("applyFix", new { game = "acrally", findingId = "acrally-acrally-input-overrides" }))["record"]!;
        // The dminputsettings section goes with its header and its key, and the section before it
        // stays.
        Assert.Equal("[/Script/Engine.InputSettings]\nbEnableMouseSmoothing=False\n", File.ReadAllText(ini));
        await bridge.Call("undoFix", new { id = rally["id"]!.GetValue<string>() });
        Assert.Equal(input, File.ReadAllText(ini));
    }
}

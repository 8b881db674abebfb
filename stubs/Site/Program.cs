// Stands in for the product's website (helpdesk.example): starts SiteStub on the address given
// with --urls (http://127.0.0.1:5080 by default) until Ctrl+C. Point the bridge at it with
// FFBDOCTOR_SITE set to the address printed below.
using FfbDoctor.SiteStub;

var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
var limit = int.TryParse(args.SkipWhile(a => a != "--ai-limit").Skip(1).FirstOrDefault(), out var n) ? n : SiteStub.DefaultAiLimit;

await using var site = await SiteStub.StartAsync(url, limit);
Console.WriteLine("FFB Doctor site stand-in on " + site.Address + " (the licence it reports is always none)");
await site.App.WaitForShutdownAsync();

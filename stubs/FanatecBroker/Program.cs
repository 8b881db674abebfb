// Stands in for the Fanatec App's service: its process is named FanatecService (the assembly name),
// so a capture or an audit sees the App running, and it keeps the App's broker on 127.0.0.1 with
// the messages of a file until Ctrl+C or a stop signal.
//   dotnet run --project stubs/FanatecBroker -- [--port 1883] [--messages fanatec-app.json]
// Without --messages it publishes fanatec-app.json from beside the program.
using System.Globalization;
using FfbDoctor.FanatecBroker;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var port = Arg("--port") is { } p ? int.Parse(p, CultureInfo.InvariantCulture) : 1883;
var file = Arg("--messages") ?? Path.Combine(AppContext.BaseDirectory, "fanatec-app.json");
var messages = Broker.LoadMessages(file);

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();

await using var broker = await Broker.StartAsync(port, messages);
Console.WriteLine($"Fanatec App broker stand-in on 127.0.0.1:{broker.Port}, holding {messages.Count} retained topic(s): "
    + string.Join(", ", messages.Keys));
await stop.Task;

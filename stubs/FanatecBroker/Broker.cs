// Stands in for the local MQTT broker that the Fanatec App's service (FanatecService) keeps on
// 127.0.0.1:1883, where it publishes the base's settings to its own UI. This one is MQTTnet's
// broker, and what it publishes is whatever the messages file says: each topic's payload is held
// as a retained message, so a client that subscribes gets it at once, as the App's UI does.
using System.Net;
using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace FfbDoctor.FanatecBroker;

public sealed class Broker : IAsyncDisposable
{
    private readonly MqttServer _server;

    private Broker(MqttServer server, int port)
    {
        _server = server;
        Port = port;
    }

    public int Port { get; }

    /// <summary>
    /// Starts the broker on 127.0.0.1:<paramref name="port"/> holding <paramref name="messages"/>
    /// (topic to payload text) as retained messages; disposing stops it.
    /// </summary>
    public static async Task<Broker> StartAsync(int port, IReadOnlyDictionary<string, string> messages)
    {
        ArgumentNullException.ThrowIfNull(messages);
        var factory = new MqttServerFactory();
        // Loopback only, and no IPv6 listener: the App's broker is not reachable from the network,
        // and neither is this one.
        var options = factory.CreateServerOptionsBuilder()
            .WithDefaultEndpoint()
            .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
            .WithDefaultEndpointBoundIPV6Address(IPAddress.None)
            .WithDefaultEndpointPort(port)
            .Build();
        var server = factory.CreateMqttServer(options);
        // Loaded while the broker starts, so no client can connect before the messages are held.
        server.LoadingRetainedMessageAsync += e =>
        {
            e.LoadedRetainedMessages = messages
                .Select(m => new MqttApplicationMessageBuilder()
                    .WithTopic(m.Key)
                    .WithPayload(Encoding.UTF8.GetBytes(m.Value))
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                    .WithRetainFlag()
                    .Build())
                .ToList();
            return Task.CompletedTask;
        };
        await server.StartAsync().ConfigureAwait(false);
        return new Broker(server, port);
    }

    /// <summary>
    /// Reads a messages file: one JSON object of topic to payload. An object or array payload is
    /// published as its JSON text; a string payload as the string itself, so a payload that is not
    /// JSON, or one the App sends wrapped as a string, can be written too.
    /// </summary>
    public static IReadOnlyDictionary<string, string> LoadMessages(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        return doc.RootElement.EnumerateObject().ToDictionary(
            p => p.Name,
            p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText(),
            StringComparer.Ordinal);
    }

    public async ValueTask DisposeAsync()
    {
        await _server.StopAsync().ConfigureAwait(false);
        _server.Dispose();
    }
}

using System.Net;
using System.Net.Sockets;
using FfbDoctor.Core.Fanatec;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Readers;
using FfbDoctor.Core.Snapshot;
using FfbDoctor.FanatecBroker;

namespace FfbDoctor.Tests;

public class FanatecTests
{
    [Fact]
    public async Task WhatTheAppsBrokerHoldsBecomesSettingsAndASilentPortAGap()
    {
        var port = FreePort();
        var messages = new Dictionary<string, string>
        {
            [FanatecApp.DeviceInfoTopic] = """{"DeviceData":{"DeviceName":"CSL DD","IsConnected":true,"IsBoostKitConnected":false}}""",
            [FanatecApp.MaxTorqueTopic] = """{"CurrentMaxTorque":8,"IsHighTorqueMode":true}""",
            [FanatecApp.TuningTopic] = """{"SimplifiedMode":false,"AdvancedTuningSettings":[{"UserIndex":3,"FFB":85,"NDP":35,"SHO":60,"IsSHOVisible":false}]}""",
            ["HW_UI_NotSubscribed_GET"] = """{"FFB":1}""",
        };

        MqttListenResult heard;
        await using (await Broker.StartAsync(port, messages))
        {
            heard = await MqttListener.ListenAsync(FanatecApp.BrokerHost, port, FanatecApp.Topics, TimeSpan.FromSeconds(1));
        }

        Assert.Null(heard.Error);
        // Retained, so they came in answer to the subscription, as the App's UI gets them.
        Assert.All(heard.Messages, m => Assert.True(m.Retained));
        // The topic nobody subscribed to stays with the broker.
        Assert.Equal([FanatecApp.DeviceInfoTopic, FanatecApp.MaxTorqueTopic, FanatecApp.TuningTopic],
            heard.Messages.Select(m => m.Topic).Order(StringComparer.Ordinal));
        var b = Read(heard);
        Assert.Equal(("Fanatec CSL DD", true), (b.Base, b.BaseConnected));
        // SHO is left out: the App hides it on this base.
        Assert.Equal([("fanatec.boost_kit", 0d), ("fanatec.ff", 85d), ("fanatec.max_torque", 8d), ("fanatec.ndp", 35d)],
            b.Settings.Select(s => (s.Id, s.Number!.Value)).OrderBy(s => s.Id, StringComparer.Ordinal));
        Assert.StartsWith("High torque mode is on.", b.Settings.Single(s => s.Id == "fanatec.max_torque").Note, StringComparison.Ordinal);
        Assert.Empty(b.NotRead);

        // The broker is gone: the same listen finds nothing on the port and the audit says so.
        var silent = Read(await MqttListener.ListenAsync(FanatecApp.BrokerHost, port, FanatecApp.Topics, TimeSpan.FromSeconds(1)));
        var gap = Assert.Single(silent.NotRead);
        Assert.Equal(("Fanatec base settings", $"Nothing answered on 127.0.0.1:{port}."), (gap.What, gap.Reason));
        Assert.Empty(silent.Settings);
    }

    [Fact]
    public async Task ABrokerWithNothingToPublishIsStillPinged()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        // A broker that answers CONNECT and SUBSCRIBE, then publishes nothing: it waits 20 s for a
        // PINGREQ (0xC0), as a real one drops a client that stays silent past its keep-alive.
        var broker = Task.Run(async () =>
        {
            using var peer = await server.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            var buffer = new byte[256];
            await stream.ReadAsync(buffer);
            await stream.WriteAsync(new byte[] { 0x20, 2, 0, 0 });
            await stream.ReadAsync(buffer);
            using var quiet = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { return await stream.ReadAsync(buffer, quiet.Token) > 0 && buffer[0] == 0xC0; }
            catch (OperationCanceledException) { return false; }
        });

        await MqttListener.ListenAsync(FanatecApp.BrokerHost, ((IPEndPoint)server.LocalEndpoint).Port, FanatecApp.Topics, TimeSpan.FromSeconds(25));
        server.Stop();

        Assert.True(await broker);
    }

    private static SnapshotBuilder Read(MqttListenResult heard)
    {
        var b = new SnapshotBuilder(PathRedactor.None);
        FanatecReader.Read(b, new FanatecLiveRead(heard.Messages, heard.Error, heard.ListenedFor));
        return b;
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

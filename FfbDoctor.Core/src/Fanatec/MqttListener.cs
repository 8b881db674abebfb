using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FfbDoctor.Core.Fanatec;

/// <summary>
/// A subscribe-only MQTT 3.1.1 client, built to read the broker the Fanatec App
/// keeps on <c>127.0.0.1:1883</c>.
///
/// It only ever subscribes; nothing here publishes.
/// </summary>
public static class MqttListener
{
    /// <summary>
    /// 1 MiB cap on the remaining length, so a bad header cannot make the reader allocate up to the
    /// 268,435,455 bytes that four length bytes can encode.
    /// </summary>
    public const int MaxPacketBytes = 1 << 20;

    public static async Task<MqttListenResult> ListenAsync(
        string host,
        int port,
        IReadOnlyList<string> topics,
        TimeSpan duration,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(topics);

        var messages = new List<MqttMessage>();
        var started = DateTimeOffset.Now;

        using var client = new TcpClient { NoDelay = true };
        try
        {
            // The filter lets the caller's own cancellation propagate. Only a refused connection
            // or this 2 s timeout becomes an error result.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(2));
            await client.ConnectAsync(host, port, connectTimeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            return new MqttListenResult(messages, $"Nothing answered on {host}:{port}.", TimeSpan.Zero);
        }

        var stream = client.GetStream();
        using var listen = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Overall budget for the whole session, including CONNACK and SUBACK, so a broker that
        // never answers cannot stall the listen for more than duration + 2 s.
        listen.CancelAfter(duration + TimeSpan.FromSeconds(2));

        try
        {
            // Random suffix of 8 hex characters. A broker drops an existing session when a second
            // client connects with the same id, so parallel runs must not share one.
            var clientId = "ffbdoctor-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            // 30 s keep-alive, which the 15 s ping below must stay inside.
            await stream.WriteAsync(MqttPackets.Connect(clientId, 30), listen.Token).ConfigureAwait(false);

            var ack = await ReadPacketAsync(stream, listen.Token).ConfigureAwait(false);
            // Type 2 is CONNACK. Its second body byte is the return code, so the body needs at
            // least 2 bytes.
            if (ack is null || ack.Type != 2 || ack.Body.Length < 2)
                return new MqttListenResult(messages, "The broker did not accept the connection (no CONNACK).", TimeSpan.Zero);
            if (ack.Body[1] != 0)
                return new MqttListenResult(messages, $"The broker refused the connection: {ConnackReason(ack.Body[1])}.", TimeSpan.Zero);

            await stream.WriteAsync(MqttPackets.Subscribe(packetId: 1, topics), listen.Token).ConfigureAwait(false);

            // The listening window starts after SUBSCRIBE, so retained messages sent in reply
            // still count.
            var deadline = DateTimeOffset.Now + duration;
            var lastSent = DateTimeOffset.Now;
            while (DateTimeOffset.Now < deadline)
            {
                var remaining = deadline - DateTimeOffset.Now;
                // The read also wakes when the next ping is due, so a broker that publishes nothing
                // for a while is still pinged.
                var untilPing = lastSent + TimeSpan.FromSeconds(15) - DateTimeOffset.Now;
                if (untilPing < remaining) remaining = untilPing;
                using var read = CancellationTokenSource.CreateLinkedTokenSource(listen.Token);
                // Clamps a negative remainder to zero. Hitting the deadline cancels the read, and
                // the loop's condition turns that into a clean stop.
                read.CancelAfter(remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining);
                Packet? packet;
                var woken = false;
                try { packet = await ReadPacketAsync(stream, read.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { packet = null; woken = true; }
                // A null packet that no wake-up explains means the broker closed the stream. The
                // listen then ends without an error.
                if (packet is null && !woken) break;

                // Type 3 is PUBLISH. Every other packet, such as SUBACK and PINGRESP, is read and
                // dropped.
                if (packet?.Type == 3)
                {
                    var message = MqttPackets.ParsePublish(packet.Flags, packet.Body);
                    if (message is not null)
                        messages.Add(message with { ReceivedAt = DateTimeOffset.Now });
                }

                // Ping well inside the 30 s keep-alive so the broker keeps the connection.
                if (DateTimeOffset.Now - lastSent > TimeSpan.FromSeconds(15))
                {
                    await stream.WriteAsync(MqttPackets.PingRequest, listen.Token).ConfigureAwait(false);
                    lastSent = DateTimeOffset.Now;
                }
            }

            // Uses no token, so DISCONNECT is still sent after the listen budget has expired.
            await stream.WriteAsync(MqttPackets.Disconnect, CancellationToken.None).ConfigureAwait(false);
            return new MqttListenResult(messages, Error: null, DateTimeOffset.Now - started);
        }
        catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException
            || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new MqttListenResult(messages, $"The connection to {host}:{port} broke off: {ex.Message}",
                DateTimeOffset.Now - started);
        }
    }

    private static string ConnackReason(byte code) => code switch
    {
        1 => "unsupported protocol version",
        2 => "client id rejected",
        3 => "server unavailable",
        4 => "a user name and password are required",
        5 => "not authorised",
        _ => $"code {code}",
    };

    // Fixed header: one type/flags byte, then the remaining length as a
    // variable-length integer (7 bits per byte, top bit continues).
    private static async Task<Packet?> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[1];
        // A zero-byte read means the peer closed the connection.
        if (await stream.ReadAsync(header, ct).ConfigureAwait(false) == 0) return null;

        var length = 0;
        var multiplier = 1;
        // Example: length bytes 0xC1 0x02 give 65 + 2 × 128 = 321.
        for (var i = 0; ; i++)
        {
            // MQTT allows at most 4 length bytes. A fifth continuation is rejected.
            if (i == 4) throw new InvalidDataException("Malformed MQTT remaining length.");
            var one = new byte[1];
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0) return null;
            length += (one[0] & 0x7f) * multiplier;
            multiplier *= 128;
            if ((one[0] & 0x80) == 0) break;
        }
        if (length > MaxPacketBytes)
            throw new InvalidDataException($"MQTT packet of {length} bytes is larger than {MaxPacketBytes}.");

        var body = new byte[length];
        // Throws EndOfStreamException, an IOException, if the stream ends mid-body. That surfaces
        // as the broke-off error.
        await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return new Packet(header[0] >> 4, header[0] & 0x0f, body);
    }

    private sealed record Packet(int Type, int Flags, byte[] Body);
}

/// <summary>One retained/published MQTT message, raw JSON preserved.</summary>
public sealed record MqttMessage(string Topic, string Payload, bool Retained, DateTimeOffset ReceivedAt);

/// <summary>What a listen produced, and why it stopped if not cleanly.</summary>
public sealed record MqttListenResult(IReadOnlyList<MqttMessage> Messages, string? Error, TimeSpan ListenedFor);

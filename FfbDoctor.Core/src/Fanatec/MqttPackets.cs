using System.Text;

namespace FfbDoctor.Core.Fanatec;

/// <summary>
/// Hand-rolled MQTT 3.1.1 packet construction and framing -- just the four
/// packet types a Conect session needs, so the module keeps its zero
/// dependencies instead of taking an MQTT library for one quirk of one
/// firmware. A session is: CONNECT, SUBSCRIBE to every topic, then periodic
/// pings while the wheel streams telemetry.
/// </summary>
internal static class MqttPackets
{
    public const byte ConnectType = 1;
    public const byte SubscribeType = 8;
    public const byte PingRequestType = 12;
    public const byte DisconnectType = 14;

    /// <summary>
    /// Both are fixed headers with remaining length 0: 0xC0 is type 12 and 0xE0 is type 14.
    /// </summary>
    public static byte[] PingRequest { get; } = [0xC0, 0x00];
    public static byte[] Disconnect { get; } = [0xE0, 0x00];

    /// <summary>
    /// CONNECT: protocol "MQTT" level 4, clean session, and a keep-alive the
    /// caller keeps pinging within -- the broker drops a silent client.
    /// </summary>
    public static byte[] Connect(string clientId, ushort keepAliveSeconds)
    {
        var body = new List<byte>();
        AddString(body, "MQTT");
        body.Add(0x04);                 // protocol level 3.1.1
        body.Add(0x02);                 // clean session
        // Keep-alive is big-endian seconds, so 60 becomes 0x00 0x3C.
        body.Add((byte)(keepAliveSeconds >> 8));
        body.Add((byte)keepAliveSeconds);
        AddString(body, clientId);
        return Frame(0x10, body);
    }

    /// <summary>
    /// SUBSCRIBE at QoS 0 to every topic, one packet. Topics the firmware
    /// doesn't implement simply never publish anything.
    /// </summary>
    public static byte[] Subscribe(ushort packetId, IReadOnlyList<string> topics)
    {
        var body = new List<byte> { (byte)(packetId >> 8), (byte)packetId };
        foreach (var topic in topics)
        {
            AddString(body, topic);
            body.Add(0x00);             // requested QoS 0
        }
        // MQTT 3.1.1 requires flags 0010 on SUBSCRIBE, hence 0x82 rather than 0x80.
        return Frame(0x82, body);
    }

    /// <summary>
    /// Splits a PUBLISH packet back into its topic and payload. QoS > 0 carries
    /// a packet id between the two -- unused against this broker, but skipped
    /// rather than folded into the payload if a firmware ever publishes with it.
    /// </summary>
    public static MqttMessage? ParsePublish(int flags, byte[] body)
    {
        if (body.Length < 2)
        {
            return null;
        }

        var topicLength = body[0] << 8 | body[1];
        if (2 + topicLength > body.Length)
        {
            return null;
        }
        var topic = Encoding.UTF8.GetString(body, 2, topicLength);

        // QoS is in flag bits 1–2 and retain is in bit 0. Flags 0b0011 mean QoS 1, retained.
        var qos = flags >> 1 & 0b11;
        // With QoS 1 and a five-byte topic, the payload starts at 2 + 5 + 2 = 9.
        var payloadStart = 2 + topicLength + (qos > 0 ? 2 : 0);
        if (payloadStart > body.Length)
        {
            return null;
        }

        var payload = Encoding.UTF8.GetString(body, payloadStart, body.Length - payloadStart);
        return new MqttMessage(topic, payload, (flags & 1) != 0, DateTimeOffset.MinValue);
    }

    /// <summary>
    /// The packet types in a chunk of stream, in order. The broker is chatty --
    /// every joystick movement drags PUBLISHes along -- so this is what lets a
    /// caller tell "the handshake never happened" from "it happened, quietly".
    /// </summary>
    public static IReadOnlyList<int> TypesIn(byte[] stream)
    {
        var types = new List<int>();
        var offset = 0;
        while (offset < stream.Length)
        {
            types.Add(stream[offset] >> 4);

            var length = 0;
            var factor = 1;
            var i = offset + 1;
            byte b;
            // This decodes the same remaining length Frame writes, so 0xC1 0x02 reads back as 321.
            do
            {
                b = stream[i++];
                length += (b & 0x7F) * factor;
                factor *= 128;
            }
            while ((b & 0x80) != 0);

            // Jumps over the whole body, so only fixed headers are read here.
            offset = i + length;
        }
        return types;
    }

    private static void AddString(List<byte> into, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The prefix counts UTF-8 bytes, not chars, so "MQTT" is sent as 00 04 followed by four
        // bytes.
        into.Add((byte)(bytes.Length >> 8));
        into.Add((byte)bytes.Length);
        into.AddRange(bytes);
    }

    /// <summary>
    /// The remaining length is base-128, low seven bits first, with the high bit meaning "more
    /// follows". A 321-byte body goes out as 0xC1 0x02 (65 + 2×128).
    /// </summary>
    private static byte[] Frame(byte header, List<byte> body)
    {
        var packet = new List<byte> { header };
        var length = body.Count;
        do
        {
            var encoded = (byte)(length % 128);
            length /= 128;
            if (length > 0)
            {
                encoded |= 0x80;
            }
            packet.Add(encoded);
        }
        while (length > 0);
        packet.AddRange(body);
        return [.. packet];
    }
}

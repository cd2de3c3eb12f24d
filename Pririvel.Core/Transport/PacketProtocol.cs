/*
 * Defines the 12-byte header that starts every packet and the helpers that write it, read it back
 * and split off the payload. BuildPacket and ParseHeader use the same offsets, and seq and
 * timestamp go through BitConverter in the machine's byte order.
 */
namespace Pririvel.Core.Transport;

/// <summary>
/// Бинарный протокол пакетов WorkAudio.
/// Формат: [магия(2)][версия(1)][тип(1)][seq(4)][timestamp(4)][payload]
/// </summary>
public static class PacketProtocol
{
    public const byte Magic0 = 0x57; // 'W'
    public const byte Magic1 = 0x4D; // 'M'
    public const byte Version = 0x01;
    public const int HeaderSize = 12;

    // Типы пакетов
    public const byte TypeHello = 0x01;
    public const byte TypeHelloAck = 0x02;
    /// <summary>
    /// Of these types, ConnectionManager acts only on TypeAudioOpus and TypeBye, and the others
    /// pass through its switch with no effect.
    /// </summary>
    public const byte TypeAudioOpus = 0x10;
    public const byte TypeHeartbeat = 0x20;
    public const byte TypeStats = 0x21;
    public const byte TypeBye = 0xF0;

    /// <summary>Собирает пакет: заголовок + payload.</summary>
    public static byte[] BuildPacket(byte type, uint seq, uint timestampMs, byte[]? payload = null)
    {
        // A null payload yields a header-only packet of exactly HeaderSize bytes.
        payload ??= [];
        var packet = new byte[HeaderSize + payload.Length];
        packet[0] = Magic0;
        packet[1] = Magic1;
        packet[2] = Version;
        packet[3] = type;
        BitConverter.GetBytes(seq).CopyTo(packet, 4);
        BitConverter.GetBytes(timestampMs).CopyTo(packet, 8);
        payload.CopyTo(packet, HeaderSize);
        return packet;
    }

    /// <summary>Парсит заголовок из датаграммы. Null если магия неверна.</summary>
    public static PacketHeader? ParseHeader(byte[] data)
    {
        // Only the length and the two magic bytes are checked, and the version byte is returned as
        // it is.
        if (data.Length < HeaderSize) return null;
        if (data[0] != Magic0 || data[1] != Magic1) return null;

        return new PacketHeader(
            Version: data[2],
            Type: data[3],
            Seq: BitConverter.ToUInt32(data, 4),
            TimestampMs: BitConverter.ToUInt32(data, 8));
    }

    /// <summary>Извлекает payload из датаграммы (после заголовка).</summary>
    public static byte[] GetPayload(byte[] data)
    {
        // For example, a 172-byte datagram gives a 160-byte payload, and one of 12 bytes or fewer
        // gives an empty array.
        if (data.Length <= HeaderSize) return [];
        var payload = new byte[data.Length - HeaderSize];
        Array.Copy(data, HeaderSize, payload, 0, payload.Length);
        return payload;
    }
}

/// <summary>Заголовок пакета.</summary>
public record PacketHeader(byte Version, byte Type, uint Seq, uint TimestampMs);

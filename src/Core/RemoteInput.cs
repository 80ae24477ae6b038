using System.Buffers.Binary;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl;

/// <summary>Input packets: [2][kind][int32 x][int32 y][int32 value], little-endian. Kinds: 0 move
/// (x, y in 0..65535 of the image), 1 button down, 2 button up (1 left, 2 right, 3 middle),
/// 3 wheel delta, 4 key down, 5 key up (virtual key), 6 release all, 7 one UTF-16 text unit.</summary>
public static class RemoteInput
{
    public const int Length = 14;

    public static byte[] Packet(int kind, int x, int y, int value)
    {
        byte[] packet = new byte[Length];
        packet[0] = WireProtocol.Input;
        packet[1] = checked((byte)kind);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(2), x);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(6), y);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(10), value);
        return packet;
    }

    /// <summary>Reads a packet that Packet wrote: kind 0..7, a move's x and y in 0..65535.</summary>
    public static (int Kind, int X, int Y, int Value) Read(byte[] packet)
    {
        if (packet.Length != Length || packet[0] != WireProtocol.Input || packet[1] > 7)
            throw new InvalidDataException("Saisie distante invalide.");
        int x = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(2)), y = BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(6));
        if (packet[1] == 0 && (x is < 0 or > 65535 || y is < 0 or > 65535))
            throw new InvalidDataException("Saisie distante invalide.");
        return (packet[1], x, y, BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(10)));
    }
}

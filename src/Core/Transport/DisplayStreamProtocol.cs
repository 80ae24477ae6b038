using System.Buffers.Binary;
using System.Text;

namespace Crm.RemoteControl.Transport;

/// <summary>Screen-window packets on the shared relay: [16][int32 LE view id] + inner packet.</summary>
public static class DisplayStreamProtocol
{
    public const byte Stream = 16;

    public static byte[] Wrap(int id, byte[] packet)
    {
        byte[] wrapped = new byte[packet.Length + 5];
        wrapped[0] = Stream;
        BinaryPrimitives.WriteInt32LittleEndian(wrapped.AsSpan(1), id);
        packet.CopyTo(wrapped, 5);
        return wrapped;
    }

    public static int Id(byte[] packet) => BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(1));

    /// <summary>Checks the frame and its inner type: a host sends video, catalogs and stops to a
    /// view; a viewer sends opens, closes, quality, selection and display input.</summary>
    public static void Validate(byte[] packet, bool incoming)
    {
        if (packet.Length < 6 || packet[0] != Stream || Id(packet) < 0)
            throw new InvalidDataException("Paquet d’écran invalide.");
        bool allowed = incoming
            ? packet[5] is WireProtocol.Video or WireProtocol.Stop or WireProtocol.DisplayCatalog
            : packet[5] is WireProtocol.DisplayCatalog or WireProtocol.Stop or WireProtocol.Quality
                or WireProtocol.DisplaySelect or WireProtocol.DisplayInput;
        if (!allowed) throw new InvalidDataException("Paquet d’écran invalide.");
    }

    public static byte[] OpenPacket(int id, string display) =>
        Wrap(id, [WireProtocol.DisplayCatalog, .. Encoding.UTF8.GetBytes(display)]);

    public static byte[] ClosePacket(int id) => Wrap(id, [WireProtocol.Stop]);
}

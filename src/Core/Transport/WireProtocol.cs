using System.Buffers.Binary;

namespace Crm.RemoteControl.Transport;

/// <summary>Length-free transport packets with one-byte type prefixes. Video payload:
/// int32 LE width, int32 LE height, then the encoded frame bytes.</summary>
public static class WireProtocol
{
    /// <summary>Largest peer message accepted by either endpoint.</summary>
    public const int MaximumMessageBytes = 4 * 1024 * 1024;
    public const byte Video = 1, Input = 2, Stop = 3;
    public const byte Clipboard = 4;
    public const byte Quality = 5, ClipboardMode = 6, Ready = 7;
    public const byte ClipboardAck = 8;
    /// <summary>Display topology request/response.</summary>
    public const byte DisplayCatalog = 9;
    /// <summary>The viewer's choice of display: [10][generation][index].</summary>
    public const byte DisplaySelect = 10;
    /// <summary>Input aimed at one display generation: [11][generation] + an input packet.</summary>
    public const byte DisplayInput = 11;
    /// <summary>Small viewer-initiated file browser command.</summary>
    public const byte FileRequest = 12;
    /// <summary>Small host reply to a file browser command.</summary>
    public const byte FileResponse = 13;
    /// <summary>A viewer takes [1] or releases [0] mouse and keyboard control.</summary>
    public const byte ControlRequest = 14;
    /// <summary>The host's control state (JSON of HostControlState), sent to each viewer.</summary>
    public const byte ControlState = 15;
    /// <summary>Largest control message accepted, such as a display catalog.</summary>
    public const int MaximumControlBytes = 64 * 1024;

    public static byte[] VideoPacket(int width, int height, byte[] frame)
    {
        ValidateDimensions(width, height);
        // Nine bytes of header (type, width, height) must also fit, so the frame can be at most
        // 4194295 bytes.
        if (frame.Length > MaximumMessageBytes - 9) throw new InvalidDataException("Image trop volumineuse.");
        byte[] packet = new byte[frame.Length + 9];
        packet[0] = Video;
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(1), width);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5), height);
        frame.CopyTo(packet, 9);
        return packet;
    }

    public static void ValidateDimensions(int width, int height)
    {
        // Both sides must be even, between 2 and 4096, with at most 9,000,000 pixels; for example
        // 4096×2160 (8,847,360 pixels) passes, while 4096×4096 (16,777,216) fails.
        if (width < 2 || height < 2 || width > 4096 || height > 4096 || (long)width * height > 9_000_000 ||
            (width & 1) != 0 || (height & 1) != 0)
            throw new InvalidDataException("Dimensions vidéo invalides.");
    }

    /// <summary>Reads a complete WebSocket message; null indicates a graceful remote close.</summary>
    public static async Task<byte[]?> ReceiveAsync(System.Net.WebSockets.WebSocket socket, CancellationToken cancellation,
                                                   int maximumBytes = MaximumMessageBytes)
    {
        using var message = new MemoryStream();
        byte[] buffer = new byte[16 * 1024];
        System.Net.WebSockets.WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
            // A close frame in the middle of a message still counts as a graceful close and
            // discards the partial data.
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
            // The size is checked before each fragment is appended, so memory never grows past
            // maximumBytes.
            if (result.MessageType != System.Net.WebSockets.WebSocketMessageType.Binary
                || message.Length + result.Count > maximumBytes)
                throw new InvalidDataException("Message distant invalide.");
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return message.ToArray();
    }
}

/*
 * Builds and reads the display packets a viewer and host exchange. Validate runs on both the
 * catalog writer and reader, so a catalog that breaks its rules is neither sent nor accepted.
 * Selection and input packets carry a catalog generation, so each one names the catalog it was
 * made from.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Crm.RemoteControl.Transport;

public sealed record RemoteDisplay(string DeviceName, int Width, int Height, bool Primary);

/// <summary>The host's displays; Generation rises with each change, Selected is the one streamed.</summary>
public sealed record RemoteDisplayCatalog(int Generation, int Selected, RemoteDisplay[] Displays);

/// <summary>Display packets: catalog [9] + UTF-8 JSON, selection [10][int32 generation][int32 index],
/// input [11][int32 generation] + an input packet; ints little-endian.</summary>
public static class RemoteDisplays
{
    public const int MaximumDisplays = 16;
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so writer and reader
    /// must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] CatalogPacket(RemoteDisplayCatalog catalog) =>
        [WireProtocol.DisplayCatalog, .. JsonSerializer.SerializeToUtf8Bytes(Validate(catalog), Json)];

    public static RemoteDisplayCatalog ReadCatalog(byte[] packet)
    {
        // The size bound is checked before any JSON parsing.
        if (packet.Length < 2 || packet.Length > WireProtocol.MaximumControlBytes || packet[0] != WireProtocol.DisplayCatalog)
            throw new InvalidDataException("Catalogue d’écrans invalide.");
        try
        {
            // A JSON null deserializes to null, which Validate rejects like any other bad catalog.
            return Validate(JsonSerializer.Deserialize<RemoteDisplayCatalog>(packet.AsSpan(1), Json));
        }
        catch (JsonException cause)
        {
            throw new InvalidDataException("Catalogue d’écrans invalide.", cause);
        }
    }

    private static RemoteDisplayCatalog Validate(RemoteDisplayCatalog? catalog)
    {
        // Example: two displays with Selected 2 fail because 2 is not below Length 2, and
        // Generation 0 fails too. Each width and height must lie in 1..65536.
        if (catalog is not { Generation: >= 1, Displays: { Length: >= 1 and <= MaximumDisplays } displays } ||
            catalog.Selected < 0 || catalog.Selected >= displays.Length ||
            displays.Any(display => display is null || string.IsNullOrEmpty(display.DeviceName) ||
                                    display.Width is < 1 or > 65536 || display.Height is < 1 or > 65536))
            throw new InvalidDataException("Catalogue d’écrans invalide.");
        return catalog;
    }

    public static byte[] SelectionPacket(int generation, int index)
    {
        // Nine bytes: the type byte, the generation at offset 1 and the index at offset 5.
        byte[] packet = new byte[9];
        packet[0] = WireProtocol.DisplaySelect;
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(1), generation);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(5), index);
        return packet;
    }

    /// <summary>
    /// Only the length and type are checked here; generation and index are returned unchecked.
    /// </summary>
    public static (int Generation, int Index) ReadSelection(byte[] packet) =>
        packet.Length == 9 && packet[0] == WireProtocol.DisplaySelect
            ? (BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(1)), BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(5)))
            : throw new InvalidDataException("Sélection d’écran invalide.");

    public static byte[] InputPacket(int generation, byte[] packet)
    {
        // A five-byte header goes before the input, so a 14-byte RemoteInput packet becomes 19
        // bytes. ReadInput needs more than 5 bytes, so an empty input cannot be read back.
        byte[] wrapped = new byte[packet.Length + 5];
        wrapped[0] = WireProtocol.DisplayInput;
        BinaryPrimitives.WriteInt32LittleEndian(wrapped.AsSpan(1), generation);
        packet.CopyTo(wrapped, 5);
        return wrapped;
    }

    /// <summary>The generation the input was aimed at and the input packet it carries.</summary>
    public static (int Generation, byte[] Input) ReadInput(byte[] packet) =>
        packet.Length > 5 && packet[0] == WireProtocol.DisplayInput
            ? (BinaryPrimitives.ReadInt32LittleEndian(packet.AsSpan(1)), packet[5..])
            : throw new InvalidDataException("Saisie d’écran invalide.");
}

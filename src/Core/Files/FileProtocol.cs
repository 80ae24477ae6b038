using System.Security.Cryptography;
using System.Text.Json;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Files;

/// <summary>One file-channel request: an operation and the fields it reads.</summary>
public sealed record FileCommand(string Id, string Op, string? Path = null, string? Target = null,
    string? Token = null, int Count = 0, long Offset = 0L, long Length = 0L, byte[]? Data = null,
    string? Hash = null);

/// <summary>The answer to one FileCommand; Total &gt; 0 means more entries follow.</summary>
public sealed record FileReply(string Id, string? Path, FileEntry[]? Entries, string? Error,
    byte[]? Data, int Total, string? Name, string? Hash);

/// <summary>One file or folder; Modified is in UTC ticks, 0 when unknown.</summary>
public sealed record FileEntry(string Name, string Path, bool Directory, long Length, long Modified);

public static class FileProtocol
{
    public static string Id() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>[12] + UTF-8 JSON of the command.</summary>
    public static byte[] Request(FileCommand command) => Packet(WireProtocol.FileRequest, command);

    /// <summary>[13] + UTF-8 JSON of the reply.</summary>
    public static byte[] Response(FileReply reply) => Packet(WireProtocol.FileResponse, reply);

    public static FileCommand ReadRequest(byte[] packet) => Read<FileCommand>(WireProtocol.FileRequest, packet);

    public static FileReply ReadResponse(byte[] packet) => Read<FileReply>(WireProtocol.FileResponse, packet);

    private static byte[] Packet<T>(byte type, T value) => [type, .. JsonSerializer.SerializeToUtf8Bytes(value)];

    private static T Read<T>(byte type, byte[] packet)
    {
        if (packet.Length < 2 || packet[0] != type) throw new InvalidDataException("Paquet de fichiers invalide.");
        try
        {
            return JsonSerializer.Deserialize<T>(packet.AsSpan(1)) ?? throw new InvalidDataException("Paquet de fichiers invalide.");
        }
        catch (JsonException cause) { throw new InvalidDataException("Paquet de fichiers invalide.", cause); }
    }
}

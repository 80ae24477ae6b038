using System.Security.Cryptography;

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
}

using System.Security;
using System.Security.Cryptography;

namespace Crm.RemoteControl.Files;

/// <summary>Runs one file-channel command on this PC: the viewer's local pane and the host agent
/// both answer with it. A file-system failure becomes the reply's Error.</summary>
public static class FileCommands
{
    /// <summary>Entries per list reply.</summary>
    public const int PageSize = 500;
    /// <summary>Largest read; its base64 JSON stays far below WireProtocol.MaximumMessageBytes.</summary>
    public const int ChunkBytes = 256 * 1024;

    /// <summary>
    /// list: Path folder (empty: the starting folder in Path), Offset first entry; Total counts the
    /// entries after this page. info: Path, the one entry in Entries. read: Path, Offset, Length
    /// (at most ChunkBytes), the bytes in Data. write: Path folder, Target name; Offset 0 creates
    /// the file under a free name, later chunks append at Offset; Hash (SHA-256 of the whole file)
    /// on the last chunk checks it. create-folder: Path folder, Target name. write and
    /// create-folder answer the path used in Path and the name used in Name.
    /// </summary>
    public static FileReply Handle(FileCommand command, string home)
    {
        try
        {
            return command.Op switch
            {
                "list" => List(command, home),
                "info" => new(command.Id, command.Path, [Entry(Info(command.Path!))], null, null, 0, null, null),
                "read" => Read(command),
                "write" => Write(command),
                "create-folder" => CreateFolder(command),
                _ => throw new InvalidDataException("Opération de fichiers inconnue : " + command.Op)
            };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or InvalidDataException or SecurityException)
        {
            return new(command.Id, null, null, error.Message, null, 0, null, null);
        }
    }

    private static FileReply List(FileCommand command, string home)
    {
        if (string.IsNullOrEmpty(command.Path)) return new(command.Id, home, [], null, null, 0, null, null);
        var folder = new DirectoryInfo(command.Path);
        // Folders first, then by name, so that every page request sees the same order.
        FileSystemInfo[] all = folder.EnumerateFileSystemInfos()
            .OrderBy(entry => entry is FileInfo).ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        int offset = (int)Math.Clamp(command.Offset, 0, all.Length);
        FileEntry[] page = all.Skip(offset).Take(PageSize).Select(Entry).ToArray();
        return new(command.Id, folder.FullName, page, null, null, all.Length - offset - page.Length, null, null);
    }

    private static FileReply Read(FileCommand command)
    {
        using var stream = new FileStream(command.Path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Position = command.Offset;
        byte[] buffer = new byte[Math.Clamp(command.Length, 0, ChunkBytes)];
        int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return new(command.Id, command.Path, null, null, buffer[..read], 0, null, null);
    }

    private static FileReply Write(FileCommand command)
    {
        string path = command.Offset == 0 ? Free(command.Path!, command.Target!, false) : Path.Combine(command.Path!, command.Target!);
        bool matches = true;
        using (var stream = new FileStream(path, command.Offset == 0 ? FileMode.CreateNew : FileMode.Open, FileAccess.ReadWrite))
        {
            // Chunks only append to the file this transfer created, so existing bytes are never overwritten.
            if (stream.Length != command.Offset) throw new IOException("Morceau de fichier hors séquence.");
            stream.Position = stream.Length;
            stream.Write(command.Data ?? []);
            if (command.Hash is not null)
            {
                stream.Position = 0;
                matches = Convert.ToHexString(SHA256.HashData(stream)).Equals(command.Hash, StringComparison.OrdinalIgnoreCase);
            }
        }
        if (!matches)
        {
            File.Delete(path);
            throw new InvalidDataException("Le fichier copié ne correspond pas à l’original.");
        }
        return new(command.Id, path, null, null, null, 0, Path.GetFileName(path), null);
    }

    private static FileReply CreateFolder(FileCommand command)
    {
        string path = Free(command.Path!, command.Target!, true);
        Directory.CreateDirectory(path);
        return new(command.Id, path, null, null, null, 0, Path.GetFileName(path), null);
    }

    /// <summary>The path for name in folder, or "name (2).ext", "name (3).ext"… when it is taken.</summary>
    private static string Free(string folder, string name, bool directory)
    {
        string stem = directory ? name : Path.GetFileNameWithoutExtension(name), extension = directory ? "" : Path.GetExtension(name);
        string path = Path.Combine(folder, name);
        for (int copy = 2; File.Exists(path) || Directory.Exists(path); copy++)
            path = Path.Combine(folder, $"{stem} ({copy}){extension}");
        return path;
    }

    private static FileSystemInfo Info(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return info.Exists ? info : throw new FileNotFoundException("Fichier introuvable.", path);
    }

    private static FileEntry Entry(FileSystemInfo info) =>
        new(info.Name, info.FullName, info is DirectoryInfo, info is FileInfo file ? file.Length : 0, info.LastWriteTimeUtc.Ticks);
}

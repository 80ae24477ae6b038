using System.Security.Cryptography;

namespace Crm.RemoteControl.Files;

/// <summary>Copies files and folders from one endpoint to another in chunks. It resumes on the
/// caller's context, so progress runs on the window's thread.</summary>
public static class FileTransferMonitor
{
    /// <summary>Copies paths of source, folders with their content, into destinationFolder of
    /// destination; taken names get a new one. Returns the status text for the window.</summary>
    public static async Task<string> RunAsync(FileEndpoint source, FileEndpoint destination, string[] paths,
        string destinationFolder, Action<FileProgress> progress, CancellationToken cancellation)
    {
        long bytes = 0, total = 0;
        int completed = 0, count = 0, renamed = 0;
        // The whole selection is listed first, so the totals are known and a folder copied into
        // itself does not take in its own copy.
        var items = new List<Item>();
        foreach (string path in paths)
        {
            FileReply info = await source.Invoke(new("", "info", path), cancellation);
            items.Add(await Scan(info.Entries?.FirstOrDefault() ?? throw new InvalidDataException()));
        }
        foreach (Item item in items) await Copy(item, destinationFolder);
        string text = L.T("Transfert terminé :") + " " + completed + " " + L.T("fichier(s) copié(s).");
        return renamed == 0 ? text : text + " " + renamed + " " + L.T("copie(s) renommée(s) pour conserver les éléments existants.");

        async Task<Item> Scan(FileEntry entry)
        {
            var children = new List<Item>();
            if (!entry.Directory) { total += entry.Length; count++; return new(entry, children); }
            FileReply page;
            do
            {
                page = await source.Invoke(new("", "list", entry.Path, Offset: children.Count), cancellation);
                foreach (FileEntry child in page.Entries ?? []) children.Add(await Scan(child));
            } while (page.Total > 0 && page.Entries is { Length: > 0 });
            return new(entry, children);
        }

        async Task Copy(Item item, string folder)
        {
            cancellation.ThrowIfCancellationRequested();
            if (item.Entry.Directory)
            {
                FileReply made = await destination.Invoke(new("", "create-folder", folder, item.Entry.Name), cancellation);
                if (made.Name != item.Entry.Name) renamed++;
                foreach (Item child in item.Children) await Copy(child, made.Path!);
                return;
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            string name = item.Entry.Name;
            long offset = 0;
            bool last;
            do
            {
                FileReply chunk = await source.Invoke(
                    new("", "read", item.Entry.Path, Offset: offset, Length: FileCommands.ChunkBytes), cancellation);
                byte[] data = chunk.Data ?? [];
                hash.AppendData(data);
                // A short read ends the file; the last write carries the hash the destination checks.
                last = data.Length < FileCommands.ChunkBytes;
                FileReply written = await destination.Invoke(new("", "write", folder, name, Offset: offset, Data: data,
                    Hash: last ? Convert.ToHexString(hash.GetHashAndReset()) : null), cancellation);
                if (offset == 0 && written.Name != name) renamed++;
                name = written.Name ?? throw new InvalidDataException();
                offset += data.Length;
                bytes += data.Length;
                if (last) completed++;
                progress(new(item.Entry.Name, bytes, total, completed, count));
            } while (!last);
        }
    }

    private sealed record Item(FileEntry Entry, List<Item> Children);
}

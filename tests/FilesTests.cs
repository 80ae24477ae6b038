/*
 * Tests the file-transfer commands end to end in one process. A FileSession's send callback runs
 * each request through FileCommands.Handle on a temporary remote folder and feeds the reply back
 * through Receive. Each test gets two fresh temporary folders, a local source and a remote target,
 * and Dispose deletes both along with the session. The tests check four things: a transfer copies
 * a tree by renaming rather than replacing existing items, cancellation stops a transfer partway,
 * listing pages through a large folder, and host errors reach the caller as exceptions.
 */
using System.Security.Cryptography;
using Crm.RemoteControl.Files;
using Xunit;

namespace Crm.RemoteControl.Tests;

public sealed class FilesTests : IDisposable
{
    private readonly string local = Folder(), remote = Folder();
    private readonly FileSession session;

    public FilesTests()
    {
        // The relay loop: each [12] request runs through the handler on the remote folder and its
        // [13] reply comes back through Receive, as the host agent answers it.
        session = new((packet, _) =>
        {
            // The lambda reads the session field only when a request is sent, which is after the
            // constructor has assigned it; hence the null-forgiving operator.
            session!.Receive(FileProtocol.Response(FileCommands.Handle(FileProtocol.ReadRequest(packet), remote)));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task TransferCopiesTheTreeAndKeepsExistingItems()
    {
        // One chunk plus 1000 bytes, so this file has to cross in at least two write chunks.
        byte[] big = RandomNumberGenerator.GetBytes(FileCommands.ChunkBytes + 1000);
        File.WriteAllText(Path.Combine(local, "a.txt"), "new");
        Directory.CreateDirectory(Path.Combine(local, "sub", "deep", "empty"));
        File.WriteAllBytes(Path.Combine(local, "sub", "big.bin"), big);
        File.WriteAllText(Path.Combine(local, "sub", "deep", "c.txt"), "");
        File.WriteAllText(Path.Combine(remote, "a.txt"), "old");
        Directory.CreateDirectory(Path.Combine(remote, "sub"));
        var seen = new List<FileProgress>();

        // seen.Add collects every progress report, and only the last one is checked below.
        string status = await FileTransferMonitor.RunAsync(new(session.LocalCall), new(session.Call),
            [Path.Combine(local, "a.txt"), Path.Combine(local, "sub")], remote, seen.Add, CancellationToken.None);

        Assert.Equal("old", File.ReadAllText(Path.Combine(remote, "a.txt")));
        // The remote folder already holds a.txt, so the copy lands as "a (2).txt" and the old
        // content stays.
        Assert.Equal("new", File.ReadAllText(Path.Combine(remote, "a (2).txt")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(remote, "sub")));
        // An existing "sub" likewise sends the whole tree into "sub (2)", which leaves the
        // original sub empty.
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(remote, "sub (2)", "big.bin")));
        Assert.Equal("", File.ReadAllText(Path.Combine(remote, "sub (2)", "deep", "c.txt")));
        Assert.True(Directory.Exists(Path.Combine(remote, "sub (2)", "deep", "empty")));
        // Final totals: big.Length bytes plus 3 for "new" and 0 for the empty c.txt, across 3
        // files (a.txt, big.bin, c.txt); the empty folder adds no file.
        Assert.Equal((big.Length + 3L, big.Length + 3L, 3, 3), (seen[^1].Bytes, seen[^1].Total, seen[^1].Completed, seen[^1].Count));
        // The 2 renamed copies are a.txt and sub.
        Assert.Equal("Transfert terminé : 3 fichier(s) copié(s). 2 copie(s) renommée(s) pour conserver les éléments existants.", status);
    }

    [Fact]
    public async Task CancellationStopsATransfer()
    {
        // Two full chunks plus one byte. The progress callback cancels on its first report, so the
        // file cannot finish.
        File.WriteAllBytes(Path.Combine(local, "big.bin"), new byte[FileCommands.ChunkBytes * 2 + 1]);
        File.WriteAllText(Path.Combine(local, "next.txt"), "next");
        using var cancel = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => FileTransferMonitor.RunAsync(new(session.Call),
            new(session.LocalCall), [Path.Combine(local, "big.bin"), Path.Combine(local, "next.txt")], remote,
            _ => cancel.Cancel(), cancel.Token));

        // The partial remote file stays shorter than the source, and the second item is never
        // started.
        Assert.True(new FileInfo(Path.Combine(remote, "big.bin")).Length < FileCommands.ChunkBytes * 2 + 1);
        Assert.False(File.Exists(Path.Combine(remote, "next.txt")));
    }

    [Fact]
    public async Task ListingPagesThroughAFolderAndHostErrorsReachTheCaller()
    {
        // PageSize + 1 files, so one page cannot hold the listing.
        for (int i = 0; i <= FileCommands.PageSize; i++) File.WriteAllText(Path.Combine(remote, $"{i}.txt"), "");
        // A list request with an empty path reports the folder the handler was given.
        Assert.Equal(remote, (await session.Call(new("", "list"), CancellationToken.None)).Path);
        var names = new List<string>();
        FileReply page;
        do
        {
            // Offset is the number of names collected so far, so each call asks for the next page;
            // the loop stops on the first reply whose Total is 0.
            page = await session.Call(new("", "list", remote, Offset: names.Count), CancellationToken.None);
            names.AddRange(page.Entries!.Select(entry => entry.Name));
        } while (page.Total > 0);
        // The distinct count shows that no name repeats across pages and none is lost.
        Assert.Equal(FileCommands.PageSize + 1, names.Distinct().Count());

        // A missing folder on the handler's side surfaces here as an IOException.
        await Assert.ThrowsAsync<IOException>(() => session.Call(new("", "list", Path.Combine(remote, "missing")), CancellationToken.None));
        // An existing file is never written over, even by a chunk that claims to follow it.
        await Assert.ThrowsAsync<IOException>(() => session.Call(new("", "write", remote, "0.txt", Offset: 1, Data: [1]), CancellationToken.None));
    }

    public void Dispose()
    {
        session.Dispose();
        Directory.Delete(local, true);
        Directory.Delete(remote, true);
    }

    /// <summary>
    /// Each test instance gets its own "files-" folders, and Dispose deletes them with their
    /// contents.
    /// </summary>
    private static string Folder() => Directory.CreateTempSubdirectory("files-").FullName;
}

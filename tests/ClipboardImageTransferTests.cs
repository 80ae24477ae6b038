/*
 * Drives ClipboardImageTransfer end to end in memory: Send's command stream is fed straight into a
 * receiver's Handle, whose apply callback records the image it would place on the clipboard. The
 * tests check a full delivery, that a stale transfer stops early, and that the receiver refuses a
 * bad hash, an out-of-order chunk or a foreign token, applying nothing.
 */
using System.Security.Cryptography;
using Crm.RemoteControl.Files;

namespace Crm.RemoteControl.Tests;

public class ClipboardImageTransferTests
{
    private readonly ClipboardImageTransfer receiver = new();
    private byte[]? applied;

    /// <summary>
    /// applied stays null unless the receiver reaches a complete, verified image.
    /// </summary>
    private Task<FileReply> Handle(FileCommand command) =>
        receiver.Handle(command, image => { applied = image; return Task.CompletedTask; });

    [Fact]
    public async Task SendDeliversTheImageThroughHandle()
    {
        byte[] image = RandomNumberGenerator.GetBytes(70000);
        await ClipboardImageTransfer.Send(image, (command, _) => Handle(command), () => true, CancellationToken.None);
        Assert.Equal(image, applied);
    }

    [Fact]
    public async Task SendStopsOnceTheTransferIsStale()
    {
        // The staleness check turns false once two commands have gone, and Send throws before a
        // third; seeing begin and a single chunk shows 70000 bytes span more than one chunk and
        // that nothing was committed.
        List<string> ops = [];
        await Assert.ThrowsAsync<OperationCanceledException>(() => ClipboardImageTransfer.Send(
            new byte[70000], (command, _) => { ops.Add(command.Op); return Handle(command); },
            () => ops.Count < 2, CancellationToken.None));
        Assert.Equal(["clipboard-image-begin", "clipboard-image-chunk"], ops);
        Assert.Null(applied);
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("order")]
    [InlineData("token")]
    public async Task HandleRefusesABrokenTransfer(string fault)
    {
        byte[] image = RandomNumberGenerator.GetBytes(30);
        string token = FileProtocol.Id();
        // The hash fault hashes the image without its first byte, so the data arrives intact but
        // fails verification at commit.
        string hash = Convert.ToHexString(SHA256.HashData(fault == "hash" ? image[1..] : image));
        // The order fault sends only a chunk starting at offset 10, so that chunk is itself the
        // failing step; the token fault commits under a fresh token the receiver never began.
        FileCommand[] steps = fault == "order"
            ? [new("", "clipboard-image-chunk", Token: token, Offset: 10, Data: image[10..])]
            : [new("", "clipboard-image-chunk", Token: token, Data: image),
               new("", "clipboard-image-commit", Token: fault == "token" ? FileProtocol.Id() : token)];
        await Handle(new("", "clipboard-image-begin", Token: token, Length: 30, Hash: hash));
        // Every step but the last must be accepted, which pins the refusal to the final one.
        foreach (FileCommand step in steps[..^1]) await Handle(step);
        await Assert.ThrowsAsync<InvalidDataException>(() => Handle(steps[^1]));
        Assert.Null(applied);
    }
}

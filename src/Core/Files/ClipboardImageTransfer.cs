/*
 * Moves one image as begin, ordered chunks and commit, and passes it to the callback only once its
 * length and SHA-256 match what begin declared; Send drives the same steps from the sending side.
 * Handle holds a single transfer in its fields, and a new begin discards the old one. Each later
 * command must carry the begin's token and arrive before an expiry that every accepted chunk
 * pushes two minutes ahead.
 */
using System.Security.Cryptography;

namespace Crm.RemoteControl.Files;

/// <summary>Bounded out-of-band one-image clipboard commands; asset bytes never ride ordinary clipboard JSON.</summary>
public sealed class ClipboardImageTransfer : IDisposable
{
    public const int MaximumBytes = 32 * 1024 * 1024;
    private MemoryStream? buffer;
    private string? token, hash;
    private long length;
    private DateTime expires;

    public async Task<FileReply> Handle(FileCommand command, Func<byte[], Task> apply)
    {
        if (command.Op == "clipboard-image-begin")
        {
            // The token must be 32 hex digits, the hash 64, and the size from 24 bytes to
            // MaximumBytes; a rejected begin leaves any transfer already in progress untouched.
            if (command.Token is not { Length: 32 } || !command.Token.All(char.IsAsciiHexDigit) ||
                command.Hash is not { Length: 64 } || !command.Hash.All(char.IsAsciiHexDigit) ||
                command.Length is < 24 or > MaximumBytes)
                throw new InvalidDataException();
            Dispose();
            token = command.Token;
            hash = command.Hash;
            length = command.Length;
            buffer = new MemoryStream();
            expires = DateTime.UtcNow.AddMinutes(2);
            return new(command.Id, null, null, null, null, 0, null, null);
        }
        // A wrong token or a passed deadline also discards the bytes buffered so far.
        if (buffer is null || command.Token != token || DateTime.UtcNow > expires)
        {
            Dispose();
            throw new InvalidDataException();
        }
        if (command.Op == "clipboard-image-chunk")
        {
            // The offset must equal the bytes held so far, so chunks arrive in order with no gap
            // or overlap; a rejected chunk keeps the transfer.
            if (command.Data is not { Length: > 0 } data || data.Length > 32768 ||
                command.Offset != buffer.Length || buffer.Length + data.Length > length)
                throw new InvalidDataException();
            buffer.Write(data);
            expires = DateTime.UtcNow.AddMinutes(2);
            return new(command.Id, null, null, null, null, 0, null, null);
        }
        // Commit needs exactly the declared length, and any other op name is rejected here too.
        if (command.Op != "clipboard-image-commit" || buffer.Length != length)
            throw new InvalidDataException();
        byte[] image = buffer.ToArray();
        if (!Convert.ToHexString(SHA256.HashData(image)).Equals(
            hash, StringComparison.OrdinalIgnoreCase)) { Dispose(); throw new InvalidDataException(); }
        await apply(image);
        Dispose();
        return new(command.Id, null, null, null, null, 0, null, null);
    }

    public static async Task Send(byte[] image,
        Func<FileCommand, CancellationToken, Task<FileReply>> call,
        Func<bool> current, CancellationToken cancellation)
    {
        if (image.Length is < 24 or > MaximumBytes)
            throw new InvalidDataException("Clipboard image is too large.");
        string id = FileProtocol.Id();
        async Task Step(FileCommand command)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!current()) throw new OperationCanceledException();
            await call(command, cancellation);
        }
        await Step(new("", "clipboard-image-begin", null, null, id, 0, 0,
            image.LongLength, null, Convert.ToHexString(SHA256.HashData(image))));
        // A 70000-byte image goes as offsets 0, 32768 and 65536 with sizes 32768, 32768 and 4464,
        // within the receiver's per-chunk limit.
        for (int offset = 0; offset < image.Length; offset += 32768)
            await Step(new("", "clipboard-image-chunk", null, null, id, 0, offset,
                0, image.AsSpan(offset, Math.Min(32768, image.Length - offset)).ToArray(), null));
        await Step(new("", "clipboard-image-commit", null, null, id, 0, 0, 0, null, null));
    }

    public void Dispose()
    {
        buffer?.Dispose();
        buffer = null;
        token = hash = null;
        length = 0;
    }
}

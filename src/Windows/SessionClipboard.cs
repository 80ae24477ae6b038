using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Crm.RemoteControl.Client;
using Crm.RemoteControl.Files;
using Crm.RemoteControl.Transport;

namespace Crm.RemoteControl.Windows;

/// <summary>
/// Shares this PC's clipboard with the other end of a session while enabled: text both ways as
/// [4] + UTF-8, answered by [8]; images, when a file channel is given, through
/// ClipboardImageTransfer on it. The host uses it with no file channel: it shares text the same
/// way and applies the images it receives itself (ClipboardImageTransfer.Handle).
/// </summary>
public sealed class SessionClipboard : IDisposable
{
    // Keeps a packet well inside the relay's 4 MiB message limit.
    private const int MaximumTextBytes = 1024 * 1024;
    private readonly Func<byte[], CancellationToken, Task> send;
    private readonly FileSession? files;
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer timer;
    private readonly CancellationTokenSource stop = new();
    private bool enabled;
    private uint seen;
    private uint imageSent;
    private int imageTransfer;
    private string? shared;

    public SessionClipboard(Func<byte[], CancellationToken, Task> send, FileSession? files)
    {
        this.send = send;
        this.files = files;
        // The clipboard is used on the application's UI thread, whichever thread builds this.
        dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => Poll();
    }

    public event Action<string>? ImageTransferFailed;
    public event Action<string>? ImageTransferStatus;

    public void SetEnabled(bool value) => dispatcher.Invoke(() =>
    {
        if (stop.IsCancellationRequested || enabled == value)
        {
            return;
        }

        enabled = value;
        // Enabling looks at the clipboard again, so a copy made meanwhile is shared; text already
        // shared and an image already sent are not sent twice.
        seen = 0;
        if (value)
        {
            timer.Start();
        }
        else
        {
            timer.Stop();
        }
    });

    /// <summary>Takes a [4] text from the other end onto this clipboard and acknowledges it with [8].</summary>
    public async Task ApplyAsync(byte[] packet)
    {
        if (packet.Length < 2 || packet[0] != WireProtocol.Clipboard)
        {
            return;
        }

        var text = Encoding.UTF8.GetString(packet, 1, packet.Length - 1);
        var applied = await dispatcher.InvokeAsync(() =>
        {
            if (!enabled || stop.IsCancellationRequested)
            {
                return false;
            }

            // Remembered first, so the change it makes to the clipboard is not sent back.
            shared = text;
            try
            {
                ClipboardText.Set(text);
                return true;
            }
            catch (ExternalException error)
            {
                Diagnostics.Record("clipboard.apply", error);
                return false;
            }
        });
        if (applied)
        {
            await send([WireProtocol.ClipboardAck], stop.Token);
        }
    }

    /// <summary>Puts the paths selected on the remote PC on this clipboard as text; they are not sent back.</summary>
    public Task CopyRemoteSelectionAsync(string[] paths) => dispatcher.InvokeAsync(() =>
    {
        var text = string.Join(Environment.NewLine, paths);
        shared = text;
        ClipboardText.Set(text);
    }).Task;

    public void Dispose()
    {
        if (stop.IsCancellationRequested)
        {
            return;
        }

        stop.Cancel();
        dispatcher.InvokeAsync(() =>
        {
            enabled = false;
            timer.Stop();
        });
    }

    private void Poll()
    {
        var sequence = VirtualFileClipboard.GetClipboardSequenceNumber();
        if (!enabled || sequence == seen)
        {
            return;
        }

        try
        {
            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                if (text != shared && Encoding.UTF8.GetByteCount(text) <= MaximumTextBytes)
                {
                    shared = text;
                    _ = SendTextAsync(text);
                }
            }
            else if (files is not null && sequence != imageSent && Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using var png = new MemoryStream();
                encoder.Save(png);
                // The image replaces the text on the other end, so the same text copied again is sent.
                shared = null;
                _ = SendImageAsync(files, png.ToArray(), sequence);
            }

            seen = sequence;
        }
        catch (Exception error)
        {
            // A busy clipboard is tried again on the next tick; content that cannot be read is
            // skipped.
            if (error is ExternalException)
            {
                return;
            }

            Diagnostics.Record("clipboard.read", error);
            seen = sequence;
        }
    }

    private async Task SendTextAsync(string text)
    {
        try
        {
            await send([WireProtocol.Clipboard, .. Encoding.UTF8.GetBytes(text)], stop.Token);
        }
        catch (Exception error)
        {
            if (!stop.IsCancellationRequested)
            {
                Diagnostics.Record("clipboard.send", error);
            }
        }
    }

    private async Task SendImageAsync(FileSession channel, byte[] png, uint sequence)
    {
        // A later image, disabling or disposing stops this transfer between two steps.
        var transfer = ++imageTransfer;
        ImageTransferStatus?.Invoke(L.T("Envoi de l’image du presse-papiers…"));
        try
        {
            await ClipboardImageTransfer.Send(png, channel.Call,
                () => enabled && transfer == imageTransfer && !stop.IsCancellationRequested, stop.Token);
            imageSent = sequence;
            ImageTransferStatus?.Invoke(L.T("Image copiée dans le presse-papiers distant."));
        }
        catch (Exception error)
        {
            if (error is OperationCanceledException || stop.IsCancellationRequested)
            {
                return;
            }

            Diagnostics.Record("clipboard.image", error);
            ImageTransferFailed?.Invoke("Image clipboard transfer failed. " + error.Message);
        }
    }
}

public static class ClipboardText
{
    /// <summary>Sets the clipboard's text, trying again briefly while another program holds the clipboard.</summary>
    public static void Set(string text)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return;
            }
            catch (ExternalException) when (attempt < 5)
            {
                Thread.Sleep(50);
            }
        }
    }
}

public static class VirtualFileClipboard
{
    /// <summary>Changes on every change of the clipboard's content.</summary>
    [DllImport("user32.dll")]
    public static extern uint GetClipboardSequenceNumber();
}

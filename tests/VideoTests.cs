/*
 * Round-trips video through the codec: a BGRA frame is H.264-encoded, wrapped as a video packet,
 * decoded by VideoPayloadDecoder and converted back to BGRA for comparison. Other tests check that
 * malformed payloads are refused while an empty one just yields no picture. A last test checks
 * that the video choice stored under LocalApplicationData gates CodecRuntime.EnsureReady.
 */
using Crm.RemoteControl.Transport;
using Crm.RemoteControl.Video;
using H264Sharp;
using Xunit;

namespace Crm.RemoteControl.Tests;

public class VideoTests
{
    [Fact]
    public void HostFrameComesBackThroughTheViewerDecoder()
    {
        const int width = 16, height = 8;
        byte[] original = new byte[width * height * 4];
        for (int i = 0; i < original.Length; i += 4)
        {
            // x is the pixel index modulo the width, and y the row. Every channel varies with
            // position, so a misplaced or swapped pixel would show.
            int x = i / 4 % width, y = i / 4 / width;
            (original[i], original[i + 1], original[i + 2], original[i + 3]) = ((byte)(40 + x * 8), (byte)(200 - y * 10), (byte)(90 + x * 4 + y * 6), 255);
        }
        using H264Decoder decoder = new();
        decoder.Initialize();
        // The buffer starts empty, and Decode grows it through ref and keeps it between calls.
        byte[] buffer = [], pixels = new byte[original.Length];
        using RgbImage rgb = new(ImageFormat.Bgra, width, height, pixels);

        byte[] packet = WireProtocol.VideoPacket(width, height, H264Encoder.Encode(original, width, height, false));
        Assert.True(VideoPayloadDecoder.Decode(decoder, packet, ref buffer, out _, out var decoded));
        Assert.Equal((width, height), (decoded.Width, decoded.Height));
        Converter.Yuv2Rgb(decoded, rgb);
        // The codec is lossy, so each channel may differ by up to 8.
        for (int i = 0; i < pixels.Length; i++) Assert.InRange(pixels[i] - original[i], -8, 8);

        // Grey quality keeps the brightness and drops the colour; the payload buffer is reused.
        byte[] reused = buffer;
        packet = WireProtocol.VideoPacket(width, height, H264Encoder.Encode(original, width, height, true));
        Assert.True(VideoPayloadDecoder.Decode(decoder, packet, ref buffer, out _, out decoded));
        Assert.Same(reused, buffer);
        Converter.Yuv2Rgb(decoded, rgb);
        // In grey mode blue, green and red come out equal in every pixel.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            Assert.Equal(pixels[i], pixels[i + 1]);
            Assert.Equal(pixels[i], pixels[i + 2]);
        }
    }

    [Fact]
    public void BadPayloadsAreRefusedAndAnEmptyOneGivesNoPicture()
    {
        using H264Decoder decoder = new();
        decoder.Initialize();
        byte[] buffer = [], frame = H264Encoder.Encode(new byte[4 * 4 * 4], 4, 4, false);
        // Refused: an 8-byte header one byte short of the 9-byte video header, a frame cut to 6
        // bytes, a frame missing its last byte, and a frame with one byte too many.
        byte[][] refused =
        [
            [WireProtocol.Video, 4, 0, 0, 0, 4, 0, 0],
            WireProtocol.VideoPacket(4, 4, frame[..6]),
            WireProtocol.VideoPacket(4, 4, frame[..^1]),
            WireProtocol.VideoPacket(4, 4, [.. frame, 0]),
        ];
        foreach (byte[] packet in refused)
            Assert.Throws<InvalidDataException>(() => VideoPayloadDecoder.Decode(decoder, packet, ref buffer, out _, out _));
        // An empty frame is not an error; Decode just reports no picture.
        Assert.False(VideoPayloadDecoder.Decode(decoder, WireProtocol.VideoPacket(4, 4, []), ref buffer, out _, out _));
    }

    [Fact]
    public async Task VideoChoicePersistsAndGatesTheViewer()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VELRILOR", "RemoteControl", "video.enabled");
        // The current choice is saved and put back in finally, so the test leaves the stored
        // setting as it found it.
        bool before = CodecRuntime.IsEnabled;
        try
        {
            CodecRuntime.Disable();
            Assert.False(CodecRuntime.IsEnabled);
            Assert.Throws<InvalidOperationException>(CodecRuntime.EnsureReady);
            await CodecRuntime.EnableAsync();
            // Enabling writes the video.enabled file, which is where the choice persists.
            Assert.True(File.Exists(file));
            CodecRuntime.EnsureReady();
        }
        finally
        {
            if (before) await CodecRuntime.EnableAsync();
            else CodecRuntime.Disable();
        }
    }
}

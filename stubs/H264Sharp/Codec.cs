// Stand-in for the H264Sharp package, which is not served: a plain codec that does NOT encode
// H.264. Its "bitstream" is [int32 LE width][int32 LE height] + the raw I420 planes (Y, then U and
// V at half width and height, rounded up), colours by BT.601 full range.
using System.Buffers.Binary;

namespace H264Sharp;

public enum ImageFormat { Bgra }

/// <summary>Decoder outcome; any value but Clean means the bitstream was refused.</summary>
public enum DecodeState { Clean = 0, Corrupt = 4 }

/// <summary>A decoded I420 picture inside the decoder's input buffer, valid until that buffer
/// changes.</summary>
public readonly struct DecodedPicture(byte[] buffer, int offset, int width, int height)
{
    public int Width => width;
    public int Height => height;
    internal ReadOnlySpan<byte> Planes => buffer.AsSpan(offset, (int)Codec.I420Length(width, height));
}

/// <summary>A BGRA picture written into the caller's buffer, which the caller owns.</summary>
public sealed class RgbImage : IDisposable
{
    internal readonly int Width, Height;
    internal readonly byte[] Buffer;

    public RgbImage(ImageFormat format, int width, int height, byte[] buffer)
    {
        if (width <= 0 || height <= 0 || buffer.Length < (long)width * height * 4)
            throw new ArgumentException("Image size and buffer do not match.");
        (Width, Height, Buffer) = (width, height, buffer);
    }

    public void Dispose() { }
}

public static class H264Encoder
{
    /// <summary>Turns a BGRA picture (stride width × 4) into the stand-in bitstream; grey gives
    /// neutral chroma.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> bgra, int width, int height, bool grey)
    {
        if (width <= 0 || height <= 0 || bgra.Length < (long)width * height * 4)
            throw new ArgumentException("Image size and buffer do not match.");
        int chromaWidth = (width + 1) / 2, chromaHeight = (height + 1) / 2, chroma = chromaWidth * chromaHeight;
        byte[] frame = new byte[8 + Codec.I420Length(width, height)];
        BinaryPrimitives.WriteInt32LittleEndian(frame, width);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), height);
        Span<byte> y = frame.AsSpan(8, width * height), u = frame.AsSpan(8 + y.Length, chroma),
            v = frame.AsSpan(8 + y.Length + chroma, chroma);
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                int i = (row * width + column) * 4;
                y[row * width + column] = Codec.Clamp((7471 * bgra[i] + 38470 * bgra[i + 1] + 19595 * bgra[i + 2] + 32768) >> 16);
            }
        for (int row = 0; row < chromaHeight; row++)
            for (int column = 0; column < chromaWidth; column++)
            {
                // Each chroma sample takes the mean colour of its 2 × 2 block (clipped at the edges).
                int b = 0, g = 0, r = 0, n = 0;
                for (int dy = 0; dy < 2 && row * 2 + dy < height; dy++)
                    for (int dx = 0; dx < 2 && column * 2 + dx < width; dx++, n++)
                    {
                        int i = ((row * 2 + dy) * width + column * 2 + dx) * 4;
                        b += bgra[i]; g += bgra[i + 1]; r += bgra[i + 2];
                    }
                (b, g, r) = (b / n, g / n, r / n);
                int at = row * chromaWidth + column;
                u[at] = grey ? (byte)128 : Codec.Clamp(((-11059 * r - 21709 * g + 32768 * b + 32768) >> 16) + 128);
                v[at] = grey ? (byte)128 : Codec.Clamp(((32768 * r - 27439 * g - 5329 * b + 32768) >> 16) + 128);
            }
        return frame;
    }
}

public sealed class H264Decoder : IDisposable
{
    private bool ready;

    public void Initialize() => ready = true;

    /// <summary>Reads one frame; false with Clean when there is nothing to show, false with
    /// Corrupt when the frame is shorter than its header or does not fit its size.</summary>
    public bool Decode(byte[] encoded, int offset, int count, out DecodeState state, out DecodedPicture yuv)
    {
        if (!ready) throw new InvalidOperationException("The decoder is not initialised.");
        ReadOnlySpan<byte> data = encoded.AsSpan(offset, count);
        yuv = default;
        state = DecodeState.Clean;
        if (count == 0) return false;
        int width = count < 8 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(data);
        int height = count < 8 ? 0 : BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        if (width <= 0 || height <= 0 || count - 8 != Codec.I420Length(width, height))
        {
            state = DecodeState.Corrupt;
            return false;
        }
        yuv = new DecodedPicture(encoded, offset + 8, width, height);
        return true;
    }

    public void Dispose() => ready = false;
}

public static class Converter
{
    public static void Yuv2Rgb(DecodedPicture yuv, RgbImage rgb)
    {
        int width = yuv.Width, height = yuv.Height, chromaWidth = (width + 1) / 2;
        if (width != rgb.Width || height != rgb.Height) throw new ArgumentException("Image sizes differ.");
        ReadOnlySpan<byte> planes = yuv.Planes;
        int chroma = chromaWidth * ((height + 1) / 2);
        ReadOnlySpan<byte> y = planes[..(width * height)], u = planes.Slice(y.Length, chroma), v = planes.Slice(y.Length + chroma, chroma);
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                int luma = y[row * width + column], at = row / 2 * chromaWidth + column / 2;
                int cb = u[at] - 128, cr = v[at] - 128, i = (row * width + column) * 4;
                rgb.Buffer[i] = Codec.Clamp(luma + ((116130 * cb + 32768) >> 16));
                rgb.Buffer[i + 1] = Codec.Clamp(luma - ((22554 * cb + 46802 * cr + 32768) >> 16));
                rgb.Buffer[i + 2] = Codec.Clamp(luma + ((91881 * cr + 32768) >> 16));
                rgb.Buffer[i + 3] = 255;
            }
    }
}

internal static class Codec
{
    /// <summary>Bytes of the three I420 planes; long so that a huge header cannot wrap.</summary>
    internal static long I420Length(int width, int height) =>
        (long)width * height + 2L * ((width + 1) / 2) * ((height + 1) / 2);

    internal static byte Clamp(int value) => (byte)Math.Clamp(value, 0, 255);
}

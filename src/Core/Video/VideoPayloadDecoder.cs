using H264Sharp;

namespace Crm.RemoteControl.Video;

public static class VideoPayloadDecoder
{
    /// <summary>Decodes the frame after the 9-byte header of a video packet. The frame is copied
    /// into <paramref name="encodedPayload"/>, which grows only when too small and which the
    /// decoded picture points into. False when the decoder has no picture yet.</summary>
    public static bool Decode(H264Decoder decoder, byte[] data, ref byte[] encodedPayload,
                              out DecodeState state, out DecodedPicture decoded)
    {
        if (data.Length < 9) throw new InvalidDataException("Paquet vidéo invalide.");
        int count = data.Length - 9;
        if (encodedPayload.Length < count) encodedPayload = new byte[count];
        data.AsSpan(9).CopyTo(encodedPayload);
        bool picture = decoder.Decode(encodedPayload, 0, count, out state, out decoded);
        if (state != DecodeState.Clean) throw new InvalidDataException("Flux vidéo invalide.");
        return picture;
    }
}

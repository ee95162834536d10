// Stand-in for the SIPSorcery packages (not served here): a VP8 key frame is a lossy WebP's "VP8 " chunk.
using Sdcb.SimdCodecs.Abstractions;
using Sdcb.SimdCodecs.Webp;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
    public enum VideoCodecsEnum { VP8 }
    public enum VideoPixelFormatsEnum { Bgr }
    public record VideoFormat(VideoCodecsEnum Codec, int PayloadType, int ClockRate, string? Parameters);
    public record VideoSample(uint Width, uint Height, byte[] Sample);
}

namespace SIPSorceryMedia.Encoders
{
    public sealed class VpxVideoEncoder : IDisposable
    {
        public byte[] EncodeVideo(int breedte, int hoogte, byte[] bgr, VideoPixelFormatsEnum formaat, VideoCodecsEnum codec)
        {
            var webp = WebpEncoder.EncodeLossy(bgr, breedte, hoogte, PixelFormat.Bgr24);
            // Every call encodes a standalone key frame and ignores formaat and codec, unlike
            // SIPSorcery's encoder, which keeps libvpx state and emits inter frames after the
            // first key frame.
            return webp[20..(20 + BitConverter.ToInt32(webp, 16))];
        }

        public IEnumerable<VideoSample> DecodeVideo(byte[] frame, VideoPixelFormatsEnum formaat, VideoCodecsEnum codec)
        {
            var pad = new byte[frame.Length % 2]; // a RIFF chunk is padded to an even length
            byte[] webp = [.. "RIFF"u8, .. BitConverter.GetBytes(12 + frame.Length + pad.Length), .. "WEBPVP8 "u8,
                .. BitConverter.GetBytes(frame.Length), .. frame, .. pad];
            var (breedte, hoogte, _, _, _) = WebpDecoder.ReadInfo(webp);
            var bgr = new byte[breedte * hoogte * 3];
            if (WebpImageDecoder.TryDecodeInto(webp, bgr, breedte * 3, PixelFormat.Bgr24))
                yield return new VideoSample((uint)breedte, (uint)hoogte, bgr);
        }

        /// <summary>
        /// Empty here; the real encoder frees its native libvpx context.
        /// </summary>
        public void Dispose() { }
    }
}

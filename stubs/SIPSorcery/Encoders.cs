// Stand-in for SIPSorceryMedia.Encoders, which the NuGet registry here does not serve.
// VideoEncoderEndPoint is a pass-through codec: an "encoded" sample is the raw BGRA frame behind
// its width and height, so every sample is whole and needs no key frame.
using System.Buffers.Binary;
using System.Net;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Encoders;

public sealed class VideoEncoderEndPoint : IDisposable
{
    private volatile bool _source, _sink;

    public event Action<uint, byte[]>? OnVideoSourceEncodedSample;
    public event Action<byte[], uint, uint, int, VideoPixelFormatsEnum>? OnVideoSinkDecodedSample;

    // A pass-through codec takes any negotiated format as it is.
    public void SetVideoSourceFormat(VideoFormat format) { }
    public void SetVideoSinkFormat(VideoFormat format) { }
    public void StartVideo() => _source = true;
    public void StartVideoSink() => _sink = true;
    public void ForceKeyFrame() { }
    public void CloseVideo() => _source = _sink = false;
    public void Dispose() => CloseVideo();

    /// <summary>Takes a BGRA frame; the sample carries width, height and the pixels.</summary>
    public void ExternalVideoSourceRawSample(uint durationMilliseconds, int width, int height, byte[] sample, VideoPixelFormatsEnum pixelFormat)
    {
        if (!_source) return;
        var encoded = new byte[8 + width * height * 4];
        BinaryPrimitives.WriteInt32LittleEndian(encoded, width);
        BinaryPrimitives.WriteInt32LittleEndian(encoded.AsSpan(4), height);
        sample.AsSpan(0, width * height * 4).CopyTo(encoded.AsSpan(8));
        OnVideoSourceEncodedSample?.Invoke(durationMilliseconds * 90, encoded);   // 90 kHz RTP clock
    }

    public void GotVideoFrame(IPEndPoint remoteEndPoint, uint timestamp, byte[] frame, VideoFormat format)
    {
        if (!_sink) return;
        int width = BinaryPrimitives.ReadInt32LittleEndian(frame), height = BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(4));
        OnVideoSinkDecodedSample?.Invoke(frame[8..], (uint)width, (uint)height, width * 4, VideoPixelFormatsEnum.Bgra);
    }
}

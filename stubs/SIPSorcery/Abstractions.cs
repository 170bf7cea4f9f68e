// Stand-in for SIPSorceryMedia.Abstractions, which the NuGet registry here does not serve:
// only the types WebRtcPeer uses.
namespace SIPSorceryMedia.Abstractions;

public enum VideoCodecsEnum { H264, VP8 }

public enum VideoPixelFormatsEnum { Bgra }

public readonly struct VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate, string parameters)
{
    public VideoCodecsEnum Codec { get; } = codec;
    public int FormatID { get; } = formatID;
    public int ClockRate { get; } = clockRate;
    public string Parameters { get; } = parameters;
}

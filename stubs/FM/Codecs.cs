// Stand-in for FM.IceLink's codec and processing packages (Opus, PCMA, PCMU, VP8, VP9, libyuv image converter, AEC): the app only creates and configures them.
namespace FM.IceLink.Opus
{
    public class Encoder : AudioEncoder
    {
        public Encoder(AudioConfig config) { }
        /// <summary>kbit/s.</summary>
        public int TargetBitrate { get; set; }
    }

    public class Decoder : AudioDecoder
    {
        public Decoder(AudioConfig config) { }
    }
}

namespace FM.IceLink.Pcma
{
    public class Decoder : AudioDecoder
    {
        public Decoder(AudioConfig config) { }
    }
}

namespace FM.IceLink.Pcmu
{
    public class Decoder : AudioDecoder
    {
        public Decoder(AudioConfig config) { }
    }
}

namespace FM.IceLink.Vp8
{
    public class Encoder : VideoEncoder
    {
        /// <summary>0 to 1.</summary>
        public double Quality { get; set; }
    }

    public class Decoder : VideoDecoder { }
}

namespace FM.IceLink.Vp9
{
    public class Decoder : VideoDecoder { }
}

namespace FM.IceLink.Vpx
{
    /// <summary>Placeholder: the app only imports this namespace.</summary>
    public static class Placeholder { }
}

namespace FM.IceLink.AndroidExtensions
{
    /// <summary>Placeholder: the app only imports this namespace.</summary>
    public static class Placeholder { }
}

namespace FM.IceLink.Yuv
{
    /// <summary>Converts frames to the output format; I420 is the only format here, so frames pass through unchanged.</summary>
    public class ImageConverter : VideoPipe
    {
        public ImageConverter(VideoFormat outputFormat) : base(VideoFormat.I420, outputFormat) { }

        public override string Label { get { return "Yuv Image Converter"; } }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            if (inputBuffer.Format.Name != OutputFormat.Name) throw new System.NotSupportedException("Only I420 frames are converted.");
            RaiseFrame(frame);
        }
    }
}

namespace FM.IceLink.AudioProcessing
{
    public class AecProcessor : AecPipe
    {
        /// <summary>bufferDelay: the echo path delay in ms.</summary>
        public AecProcessor(AudioConfig config, int bufferDelay) { }
    }
}

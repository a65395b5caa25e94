/*
 * Supplies the app's choices for IceLink's local media pipeline: a custom PCM audio source, the
 * Yuv image converter, a Matroska file recorder for video, an Opus encoder and a VP8 encoder.
 * Factory methods that return null leave that component out, so no audio recorder, H.264 encoder
 * or VP9 encoder is built. Subclasses add the video source and view, using the stored Android
 * context.
 */
using System.Text;
using Android.Content;
using FM.IceLink;
using FM.IceLink.Android;
using Java.Lang;

using FM.IceLink.Opus;
using FM.IceLink.Vp8;
using FM.IceLink.Yuv;

namespace valrevan.WebCam
{
    public abstract class LocalMedia<TView> : FM.IceLink.RtcLocalMedia<TView>
    {

        protected Context context;

        public LocalMedia(Context context, bool disableAudio, bool disableVideo, AecContext aecContext) :
        	base(disableAudio, disableVideo, aecContext)
		{
			this.context = context;
        }

        protected override AudioSink CreateAudioRecorder(AudioFormat inputFormat)
        {
            return null;
        }

        public IceLinkCustomAudioRecordSource Cas { get; set; }

        protected override AudioSource CreateAudioSource(AudioConfig config)
        {
            
            var format = new AudioFormat(AudioFormat.PcmName, config);
         
            // The source is kept in Cas so callers can reach the live audio capture afterwards.
            Cas = new IceLinkCustomAudioRecordSource(format);

            return Cas;
        }

        protected override VideoPipe CreateImageConverter(VideoFormat outputFormat)
        {
         
            return new FM.IceLink.Yuv.ImageConverter(outputFormat);
        }

        protected override AudioEncoder CreateOpusEncoder(AudioConfig config)
        {
            var encoder = new FM.IceLink.Opus.Encoder(config);
            encoder.TargetBitrate = 48;
            return encoder;
        }

        protected override FM.IceLink.VideoSink CreateVideoRecorder(VideoFormat inputFormat)
        {
            return new FM.IceLink.Matroska.VideoSink(ServiceFunctionsDroid.GetTempVideoPathFilename());
        }

        protected override VideoEncoder CreateH264Encoder()
        {
            return null;
        }

        protected override VideoEncoder CreateVp8Encoder()
        {

            var encoder = new FM.IceLink.Vp8.Encoder();

            // VP8 quality is set low, at 0.2 of the 0 to 1 range, trading picture detail for
            // bitrate.
            encoder.Quality = 0.2;

            return encoder;

        }

        protected override VideoEncoder CreateVp9Encoder()
        {
            return null;
        }

    }
}

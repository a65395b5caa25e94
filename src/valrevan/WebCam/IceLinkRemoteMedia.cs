using System;
using System.IO;
using System.Text;
using Android.Content;
using Android.Widget;
using FM.IceLink;
using FM.IceLink.AndroidExtensions;

namespace valrevan.WebCam
{
	public class IceLinkRemoteMedia : RtcRemoteMedia<FrameLayout>
	{
        private Context context;
        private IceLinkCustomAudioSink ats;
        /// <summary>
        /// Creates a new instance of the IceLinkRemoteMedia class.
        /// </summary>
        /// <param name="context">The app context.</param>
        /// <param name="disableAudio">Disable audio.</param>
        /// <param name="disableVideo">Disable video.</param>
        /// <param name="aecContext">The AEC context, if AEC is enabled.</param>
        public IceLinkRemoteMedia(Context context, bool disableAudio, bool disableVideo, AecContext aecContext = null)
            : base(disableAudio, disableVideo, aecContext)
        {
            this.context = context;
            // Must follow the context assignment; Initialize creates the sinks, decoders and view,
            // and the view sink reads the context.
            Initialize();
        }

        /// <summary>
        /// Creates a new audio recorder.
        /// </summary>
        /// <returns>The audio recorder.</returns>
        protected override FM.IceLink.AudioSink CreateAudioRecorder(AudioFormat inputFormat)
        {
            // Files go to the Personal folder and are named from Id, the word "remote-audio" and
            // the lower-cased format name, so a recording from the same media instance and format
            // overwrites the earlier file.
            return new FM.IceLink.Matroska.AudioSink(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), Id + "-remote-audio-" + inputFormat.Name.ToLower() + ".mkv"));
        }

        /// <summary>
        /// Creates a new audio sink.
        /// </summary>
        /// <param name="config">The audio config.</param>
        /// <returns>The audio sink.</returns>
        protected override AudioSink CreateAudioSink(AudioConfig config)
        {
            // Only the first call gets a sink; every later call returns null, so a second audio
            // track has no playback sink while the first keeps the same instance.
            if (ats == null)
            {
                ats = new IceLinkCustomAudioSink(config);
                return ats;
            }
            return null;
        }

        /// <summary>
        /// Creates a new PCMA decoder.
        /// </summary>
        /// <returns>The PCMA decoder.</returns>
        protected override AudioDecoder CreatePcmaDecoder(AudioConfig config)
        {
            return new FM.IceLink.Pcma.Decoder(config);
        }

        /// <summary>
        /// Creates a new PCMU decoder.
        /// </summary>
        /// <returns>The PCMU decoder.</returns>
        protected override AudioDecoder CreatePcmuDecoder(AudioConfig config)
        {
            return new FM.IceLink.Pcmu.Decoder(config);
        }

        /// <summary>
        /// Creates a new H.264 decoder.
        /// </summary>
        /// <returns>The H.264 decoder.</returns>
        protected override VideoDecoder CreateH264Decoder()
        {
            // Returning null means this media supplies no H.264 decoder, so only VP8 and VP9 video
            // is decoded here.
            return null;
        }

        /// <summary>
        /// Creates a new image converter.
        /// </summary>
        /// <returns>The image converter.</returns>
        protected override VideoPipe CreateImageConverter(VideoFormat outputFormat)
        {
            return new FM.IceLink.Yuv.ImageConverter(outputFormat);
        }

        /// <summary>
        /// Creates a new Opus decoder.
        /// </summary>
        /// <returns>The Opus decoder.</returns>
        protected override AudioDecoder CreateOpusDecoder(AudioConfig config)
        {
            return new FM.IceLink.Opus.Decoder(config);
        }

        /// <summary>
        /// Creates a new video recorder.
        /// </summary>
        /// <returns>The video recorder.</returns>
        protected override FM.IceLink.VideoSink CreateVideoRecorder(VideoFormat inputFormat)
        {
            // Same naming as the audio recorder with "remote-video", so audio and video of one
            // instance land in separate .mkv files side by side.
            return new FM.IceLink.Matroska.VideoSink(
                Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), Id + "-remote-video-" + inputFormat.Name.ToLower() + ".mkv")
            );
        }

        /// <summary>
        /// Creates a new view sink.
        /// </summary>
        /// <returns>The view sink.</returns>
        protected override ViewSink<FrameLayout> CreateViewSink()
        {
            // The view sink is built with the context stored before Initialize runs, which is why
            // the constructor assigns it first.
            return new IceLinkCustomOpenGLSink(context);
        }

        /// <summary>
        /// Creates a new VP8 decoder.
        /// </summary>
        /// <returns>The VP8 decoder.</returns>
        protected override VideoDecoder CreateVp8Decoder()
        {
            return new FM.IceLink.Vp8.Decoder();
        }

        /// <summary>
        /// Creates a new VP9 decoder.
        /// </summary>
        /// <returns>The VP9 decoder.</returns>
        protected override VideoDecoder CreateVp9Decoder()
        {
            return new FM.IceLink.Vp9.Decoder();
        }
    }
}

// Stand-in for FM.IceLink's media model: formats, buffers, frames, sources, sinks, pipes, codec bases and the local/remote media that wire them.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace FM.IceLink
{
    public class Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    public class AudioConfig
    {
        public AudioConfig(int clockRate, int channelCount) { ClockRate = clockRate; ChannelCount = channelCount; }
        public int ClockRate { get; }
        public int ChannelCount { get; }
    }

    public class AudioFormat
    {
        public const string PcmName = "PCM";
        public AudioFormat(string name, AudioConfig config) { Name = name; ClockRate = config.ClockRate; ChannelCount = config.ChannelCount; }
        public string Name { get; }
        public int ClockRate { get; }
        public int ChannelCount { get; }
    }

    public class VideoConfig
    {
        public VideoConfig(int width, int height, double frameRate) { Width = width; Height = height; FrameRate = frameRate; }
        public int Width { get; }
        public int Height { get; }
        public double FrameRate { get; }
    }

    public class VideoFormat
    {
        public const string I420Name = "I420";
        /// <summary>
        /// I420 is the only format in this stub, and the private constructor lets no other be made,
        /// whereas IceLink also has formats such as RGB and NV12.
        /// </summary>
        public static VideoFormat I420 { get; } = new VideoFormat(I420Name);
        private VideoFormat(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>A slice (Index, Length) of a byte array.</summary>
    public class DataBuffer
    {
        public byte[] Data { get; private set; }
        public int Index { get; private set; }
        public int Length { get; private set; }

        public static DataBuffer Allocate(int length) { return Wrap(new byte[length]); }
        public static DataBuffer Wrap(byte[] data) { return new DataBuffer { Data = data, Length = data.Length }; }

        /// <summary>Managed memory: the garbage collector frees it.</summary>
        public void Free() { }

        public void WriteBytes(byte[] bytes) { Buffer.BlockCopy(bytes, 0, Data, Index, Math.Min(bytes.Length, Length)); }
    }

    public class VideoBuffer
    {
        public VideoBuffer(int width, int height, DataBuffer[] dataBuffers, VideoFormat format)
        {
            Width = width; Height = height; DataBuffers = dataBuffers; Format = format;
            Strides = new[] { width, (width + 1) / 2, (width + 1) / 2 };
        }
        public int Width { get; }
        public int Height { get; }
        public VideoFormat Format { get; }
        public DataBuffer[] DataBuffers { get; }
        public DataBuffer DataBuffer { get { return DataBuffers[0]; } }
        public int[] Strides { get; set; }
        public int Orientation { get; set; }
    }

    public class VideoFrame
    {
        public VideoFrame(VideoBuffer buffer) { Buffer = buffer; }
        public VideoBuffer Buffer { get; }
    }

    public class AudioBuffer
    {
        public AudioBuffer(DataBuffer dataBuffer, AudioFormat format) { DataBuffer = dataBuffer; Format = format; }
        public DataBuffer DataBuffer { get; }
        public AudioFormat Format { get; }
    }

    public class AudioFrame
    {
        public AudioFrame(AudioBuffer buffer) { Buffer = buffer; }
        public AudioBuffer Buffer { get; }
    }

    public class SourceInput
    {
        public SourceInput(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }

    /// <summary>Raises frames: first to OnRaiseFrame's handlers (which may change the frame), then to the media's sinks.</summary>
    public abstract class MediaSource<TFrame, TFormat>
    {
        internal readonly List<Action1<TFrame>> Outputs = new List<Action1<TFrame>>();

        protected MediaSource(TFormat outputFormat) { OutputFormat = outputFormat; }

        public TFormat OutputFormat { get; }
        public event Action1<TFrame> OnRaiseFrame;
        public abstract string Label { get; }
        internal bool IsStarted { get; private set; }

        protected abstract Future<object> DoStart();
        protected abstract Future<object> DoStop();

        public Future<object> Start() { return DoStart().Then(o => { IsStarted = true; }); }
        public Future<object> Stop() { return DoStop().Then(o => { IsStarted = false; }); }

        /// <summary>Hands a frame on; a test or an example may call it to feed a source.</summary>
        public virtual void RaiseFrame(TFrame frame)
        {
            OnRaiseFrame?.Invoke(frame);
            Action1<TFrame>[] outputs;
            lock (Outputs) outputs = Outputs.ToArray();
            foreach (var o in outputs) o(frame);
        }
    }

    public abstract class AudioSource : MediaSource<AudioFrame, AudioFormat>
    {
        protected AudioSource(AudioFormat outputFormat) : base(outputFormat) { }
    }

    public interface IVideoOutput
    {
        VideoFormat OutputFormat { get; }
        event Action1<VideoFrame> OnRaiseFrame;
    }

    public abstract class VideoSource : MediaSource<VideoFrame, VideoFormat>, IVideoOutput
    {
        private readonly Queue<long> raised = new Queue<long>();

        protected VideoSource(VideoFormat outputFormat) : base(outputFormat) { }

        public SourceInput Input { get; set; }

        /// <summary>Frames raised during the last second.</summary>
        public int AverageFrameRate
        {
            get { lock (raised) { Trim(); return raised.Count; } }
        }

        private void Trim()
        {
            long now = Stopwatch.GetTimestamp();
            while (raised.Count > 0 && now - raised.Peek() > Stopwatch.Frequency) raised.Dequeue();
        }

        public virtual Future<SourceInput[]> GetInputs() { return Promise<SourceInput[]>.ResolveNow(new SourceInput[0]); }

        public override void RaiseFrame(VideoFrame frame)
        {
            lock (raised) { raised.Enqueue(Stopwatch.GetTimestamp()); Trim(); }
            base.RaiseFrame(frame);
        }
    }

    public abstract class CameraSourceBase : VideoSource
    {
        protected CameraSourceBase(VideoFormat outputFormat, VideoConfig targetConfig) : base(outputFormat)
        {
            TargetConfig = targetConfig;
            Config = targetConfig;
        }

        private VideoConfig TargetConfig { get; }
        /// <summary>What the camera actually delivers.</summary>
        public VideoConfig Config { get; set; }
        public double TargetFrameRate { get { return TargetConfig.FrameRate; } }
        public Size TargetSize { get { return new Size(TargetConfig.Width, TargetConfig.Height); } }
    }

    public abstract class VideoSink
    {
        private volatile bool destroyed;

        protected VideoSink(VideoFormat inputFormat) { InputFormat = inputFormat; }

        public VideoFormat InputFormat { get; }
        public abstract string Label { get; }

        internal void ProcessFrame(VideoFrame frame) { if (!destroyed) DoProcessFrame(frame, frame.Buffer); }

        protected abstract void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer);

        internal virtual void Destroy() { destroyed = true; }
    }

    public abstract class AudioSink
    {
        private volatile bool destroyed;

        protected AudioSink(AudioFormat inputFormat) { InputFormat = inputFormat; }

        public AudioFormat InputFormat { get; }
        public abstract string Label { get; }

        internal void ProcessFrame(AudioFrame frame) { if (!destroyed) DoProcessFrame(frame, frame.Buffer); }

        protected abstract void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer);

        internal virtual void Destroy() { destroyed = true; }
    }

    /// <summary>A sink that shows the frames in a view of type TView.</summary>
    public abstract class ViewSink<TView> : VideoSink
    {
        protected ViewSink(VideoFormat inputFormat) : base(inputFormat) { }
        protected ViewSink(IVideoOutput input) : base(input.OutputFormat) { input.OnRaiseFrame += ProcessFrame; }
        protected ViewSink(IVideoOutput[] inputs) : base(inputs[0].OutputFormat) { foreach (var i in inputs) i.OnRaiseFrame += ProcessFrame; }

        public abstract TView View { get; }
        public abstract LayoutScale ViewScale { get; set; }
        public abstract bool ViewMirror { get; set; }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer) { RenderBuffer(inputBuffer); }

        protected abstract void RenderBuffer(VideoBuffer buffer);
    }

    /// <summary>A sink that raises what it processes.</summary>
    public abstract class VideoPipe : VideoSink, IVideoOutput
    {
        protected VideoPipe(VideoFormat inputFormat, VideoFormat outputFormat) : base(inputFormat) { OutputFormat = outputFormat; }
        public VideoFormat OutputFormat { get; }
        public event Action1<VideoFrame> OnRaiseFrame;
        protected void RaiseFrame(VideoFrame frame) { OnRaiseFrame?.Invoke(frame); }
    }

    /// <summary>
    /// These bases are empty in this stub, so no frame is ever encoded or decoded; in IceLink,
    /// encoders and decoders transform the frames that pass through them.
    /// </summary>
    public abstract class AudioEncoder { }
    public abstract class AudioDecoder { }
    public abstract class VideoEncoder { }
    public abstract class VideoDecoder { }

    /// <summary>Echo cancellation between the microphone and the speaker.</summary>
    public abstract class AecPipe { }

    /// <summary>
    /// The media in this stub never call these Create methods and ignore the aecContext passed to
    /// them, so no echo is cancelled, unlike IceLink.
    /// </summary>
    public abstract class AecContext
    {
        protected abstract AecPipe CreateProcessor();
        protected abstract AudioSink CreateOutputMixerSink(AudioConfig config);
    }

    public abstract class LocalMedia
    {
        public AudioSource AudioSource { get; protected set; }
        public VideoSource VideoSource { get; protected set; }

        /// <summary>Starts the audio source, then the video source.</summary>
        public Future<LocalMedia> Start()
        {
            Future<object> f = Promise<object>.ResolveNow<object>(null);
            if (AudioSource != null) f = f.Then(o => AudioSource.Start());
            if (VideoSource != null) f = f.Then(o => VideoSource.Start());
            return f.Then(o => Promise<LocalMedia>.ResolveNow<LocalMedia>(this));
        }

        public Future<LocalMedia> Stop()
        {
            Future<object> f = Promise<object>.ResolveNow<object>(null);
            if (VideoSource != null) f = f.Then(o => VideoSource.Stop());
            if (AudioSource != null) f = f.Then(o => AudioSource.Stop());
            return f.Then(o => Promise<LocalMedia>.ResolveNow<LocalMedia>(this));
        }

        public virtual void Destroy() { }
    }

    /// <summary>
    /// Camera/microphone media: Initialize asks the Create* overrides for the source, the view sink, the image converter and
    /// the encoders; the source's frames go to the view sink and, while recording, to the recorder from CreateVideoRecorder.
    /// </summary>
    public abstract class RtcLocalMedia<TView> : LocalMedia
    {
        private readonly bool disableAudio, disableVideo;
        private readonly object recordingLock = new object();
        private VideoSink videoRecorder;
        private ViewSink<TView> viewSink;

        protected RtcLocalMedia(bool disableAudio, bool disableVideo, AecContext aecContext)
        {
            this.disableAudio = disableAudio;
            this.disableVideo = disableVideo;
        }

        public TView View { get { return viewSink == null ? default(TView) : viewSink.View; } }
        public bool IsRecordingVideo { get { return videoRecorder != null; } }

        protected abstract AudioSource CreateAudioSource(AudioConfig config);
        protected abstract AudioSink CreateAudioRecorder(AudioFormat inputFormat);
        protected abstract AudioEncoder CreateOpusEncoder(AudioConfig config);
        protected abstract VideoSource CreateVideoSource();
        protected abstract ViewSink<TView> CreateViewSink();
        protected abstract VideoPipe CreateImageConverter(VideoFormat outputFormat);
        protected abstract VideoSink CreateVideoRecorder(VideoFormat inputFormat);
        protected abstract VideoEncoder CreateH264Encoder();
        protected abstract VideoEncoder CreateVp8Encoder();
        protected abstract VideoEncoder CreateVp9Encoder();

        /// <summary>
        /// The Opus encoder, the image converter and the video encoders made here are discarded, so
        /// the source's frames reach the view sink and the recorder unconverted and unencoded; in
        /// IceLink these parts form the path that sends media.
        /// </summary>
        public void Initialize()
        {
            if (!disableAudio)
            {
                var config = new AudioConfig(48000, 2);
                AudioSource = CreateAudioSource(config);
                CreateOpusEncoder(config);
            }
            if (!disableVideo)
            {
                VideoSource = CreateVideoSource();
                viewSink = CreateViewSink();
                CreateImageConverter(VideoFormat.I420);
                CreateVp8Encoder();
                CreateVp9Encoder();
                CreateH264Encoder();
                if (VideoSource != null) lock (VideoSource.Outputs) VideoSource.Outputs.Add(OnVideoFrame);
            }
        }

        private void OnVideoFrame(VideoFrame frame)
        {
            viewSink?.ProcessFrame(frame);
            lock (recordingLock) videoRecorder?.ProcessFrame(frame);
        }

        public Future<SourceInput[]> GetVideoSourceInputs()
        {
            return VideoSource == null ? Promise<SourceInput[]>.ResolveNow(new SourceInput[0]) : VideoSource.GetInputs();
        }

        /// <summary>A started source is restarted on the new input.</summary>
        public Future<object> ChangeVideoSourceInput(SourceInput input)
        {
            if (!VideoSource.IsStarted)
            {
                VideoSource.Input = input;
                return Promise<object>.ResolveNow<object>(null);
            }
            return VideoSource.Stop().Then(o => { VideoSource.Input = input; return VideoSource.Start(); });
        }

        /// <summary>Starts a recorder, or stops the running one (its file is complete when this returns).</summary>
        public void ToggleVideoRecording()
        {
            lock (recordingLock)
            {
                if (videoRecorder == null)
                {
                    // This stub only ever calls CreateVideoRecorder; CreateAudioRecorder is never
                    // called, so recording covers video only.
                    videoRecorder = CreateVideoRecorder(VideoFormat.I420);
                }
                else
                {
                    videoRecorder.Destroy();
                    videoRecorder = null;
                }
            }
        }

        public override void Destroy()
        {
            lock (recordingLock)
            {
                videoRecorder?.Destroy();
                videoRecorder = null;
            }
            if (VideoSource != null) lock (VideoSource.Outputs) VideoSource.Outputs.Remove(OnVideoFrame);
            viewSink?.Destroy();
        }
    }

    public abstract class RemoteMedia
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public bool AudioMuted { get; set; }
        public virtual void Destroy() { }
    }

    /// <summary>Remote media: Initialize asks the Create* overrides for the audio sink, the decoders and the view sink.</summary>
    public abstract class RtcRemoteMedia<TView> : RemoteMedia
    {
        private readonly bool disableAudio, disableVideo;
        private AudioSink audioSink;
        private ViewSink<TView> viewSink;

        protected RtcRemoteMedia(bool disableAudio, bool disableVideo, AecContext aecContext)
        {
            this.disableAudio = disableAudio;
            this.disableVideo = disableVideo;
        }

        public TView View { get { return viewSink == null ? default(TView) : viewSink.View; } }

        protected abstract AudioSink CreateAudioSink(AudioConfig config);
        protected abstract AudioSink CreateAudioRecorder(AudioFormat inputFormat);
        protected abstract AudioDecoder CreateOpusDecoder(AudioConfig config);
        protected abstract AudioDecoder CreatePcmaDecoder(AudioConfig config);
        protected abstract AudioDecoder CreatePcmuDecoder(AudioConfig config);
        protected abstract ViewSink<TView> CreateViewSink();
        protected abstract VideoPipe CreateImageConverter(VideoFormat outputFormat);
        protected abstract VideoSink CreateVideoRecorder(VideoFormat inputFormat);
        protected abstract VideoDecoder CreateH264Decoder();
        protected abstract VideoDecoder CreateVp8Decoder();
        protected abstract VideoDecoder CreateVp9Decoder();

        /// <summary>
        /// The decoders and the converter made here are discarded, and nothing in this stub hands
        /// frames to the audio sink or the view sink, since connections carry no media; in IceLink,
        /// remote frames are decoded and played through them. Only their Destroy is ever called.
        /// </summary>
        public void Initialize()
        {
            if (!disableAudio)
            {
                var config = new AudioConfig(48000, 2);
                audioSink = CreateAudioSink(config);
                CreateOpusDecoder(config);
                CreatePcmaDecoder(new AudioConfig(8000, 1));
                CreatePcmuDecoder(new AudioConfig(8000, 1));
            }
            if (!disableVideo)
            {
                viewSink = CreateViewSink();
                CreateImageConverter(VideoFormat.I420);
                CreateVp8Decoder();
                CreateVp9Decoder();
                CreateH264Decoder();
            }
        }

        public override void Destroy()
        {
            audioSink?.Destroy();
            viewSink?.Destroy();
        }
    }
}

// Stand-in for Android.Media: ImageReader (YUV_420_888 images made from the camera's frames), a microphone fed by the sound a test or example hands it, and silent players.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Java.Nio;

namespace Android.Media
{
    public class Image : Java.Lang.Object
    {
        readonly ImageReader reader;
        readonly Plane[] planes;
        internal Image(ImageReader reader, int width, int height, Plane[] planes) { this.reader = reader; Width = width; Height = height; this.planes = planes; }
        public int Width { get; }
        public int Height { get; }
        public Plane[] GetPlanes() => planes;
        public void Close() => reader.Release();

        public class Plane : Java.Lang.Object
        {
            internal Plane(ByteBuffer buffer, int pixelStride, int rowStride) { Buffer = buffer; PixelStride = pixelStride; RowStride = rowStride; }
            public ByteBuffer Buffer { get; }
            public int PixelStride { get; }
            public int RowStride { get; }
        }
    }

    public class ImageReader : Java.Lang.Object
    {
        readonly int width, height, maxImages;
        readonly Queue<Image> ready = new Queue<Image>();
        int held;
        IOnImageAvailableListener listener;
        Handler handler;
        bool closed;

        ImageReader(int width, int height, int maxImages) { this.width = width; this.height = height; this.maxImages = maxImages; Surface = new Surface(this); }

        public static ImageReader NewInstance(int width, int height, ImageFormatType format, int maxImages) => new ImageReader(width, height, maxImages);
        public Surface Surface { get; }

        public interface IOnImageAvailableListener : Android.Runtime.IJavaObject
        {
            void OnImageAvailable(ImageReader reader);
        }

        public void SetOnImageAvailableListener(IOnImageAvailableListener listener, Handler handler) { lock (ready) { this.listener = listener; this.handler = handler; } }
        public Image AcquireNextImage() { lock (ready) return ready.Count > 0 ? ready.Dequeue() : null; }
        public void Close() { lock (ready) { closed = true; ready.Clear(); } }
        internal void Release() { lock (ready) held--; }

        /// <summary>
        /// The frame becomes an image of the reader's size laid out as a phone lays out NV21 as YUV_420_888: the Y plane, then
        /// U and V planes that interleave (pixel stride 2). With all maxImages images out, the frame is dropped.
        /// </summary>
        internal void Capture(byte[] nv21, int frameWidth, int frameHeight)
        {
            var data = Android.Hardware.Camera.Fit(nv21, frameWidth, frameHeight, width, height);
            int y = width * height, chroma = y / 2 - 1;
            ByteBuffer Plane(int offset, int length) { var b = ByteBuffer.AllocateDirect(length); System.Buffer.BlockCopy(data, offset, b.Bytes, 0, length); return b; }
            var image = new Image(this, width, height, new[] { new Image.Plane(Plane(0, y), 1, width), new Image.Plane(Plane(y + 1, chroma), 2, width), new Image.Plane(Plane(y, chroma), 2, width) });
            IOnImageAvailableListener l; Handler h;
            lock (ready)
            {
                if (closed || held >= maxImages) return;
                held++;
                ready.Enqueue(image);
                l = listener; h = handler;
            }
            if (l != null) (h ?? new Handler(Looper.MainLooper)).Post(() => l.OnImageAvailable(this));
        }
    }

    public enum Stream { VoiceCall = 0, System = 1, Ring = 2, Music = 3, Alarm = 4, Notification = 5 }

    public class AudioAttributes : Java.Lang.Object { }

    /// <summary>The volumes are the ones a new phone starts with.</summary>
    public class AudioManager : Java.Lang.Object
    {
        internal AudioManager() { }
        public int GetStreamVolume(Stream streamType) => 5;
    }

    /// <summary>Sounds play on no speaker.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        MediaPlayer() { }
        public static MediaPlayer Create(Android.Content.Context context, int resid) => new MediaPlayer();
        public void Start() { }
    }

    public enum AudioSource { Default = 0, Mic = 1, VoiceCommunication = 7 }
    public enum ChannelIn { Mono = 16, Stereo = 12 }
    public enum Encoding { Pcm16bit = 2 }

    /// <summary>
    /// The microphone: Read gives, at the pace of real time, the sound handed to DeliverSound (16-bit PCM at the recording's
    /// rate and channels) and silence when none is waiting, as a quiet room does.
    /// </summary>
    public class AudioRecord : Java.Lang.Object
    {
        static readonly List<AudioRecord> recording = new List<AudioRecord>();
        readonly int bytesPerSecond;
        readonly Queue<byte> sound = new Queue<byte>();
        readonly Stopwatch clock = new Stopwatch();
        long delivered;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            bytesPerSecond = sampleRateInHz * (channelConfig == ChannelIn.Stereo ? 2 : 1) * 2;
        }

        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) => sampleRateInHz * (channelConfig == ChannelIn.Stereo ? 2 : 1) * 2 / 25;

        public static void DeliverSound(byte[] pcm)
        {
            AudioRecord[] all; lock (recording) all = recording.ToArray();
            foreach (var r in all) lock (r.sound) foreach (var b in pcm) r.sound.Enqueue(b);
        }

        public void StartRecording() { delivered = 0; clock.Restart(); lock (recording) recording.Add(this); }
        public void Stop() { lock (recording) recording.Remove(this); clock.Stop(); }
        public void Release() => Stop();

        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (!clock.IsRunning) return -3;
            var due = (delivered + sizeInBytes) * 1000 / bytesPerSecond - clock.ElapsedMilliseconds;
            if (due > 0) Thread.Sleep((int)due);
            lock (sound) for (int i = 0; i < sizeInBytes; i++) audioData[offsetInBytes + i] = sound.Count > 0 ? sound.Dequeue() : (byte)0;
            delivered += sizeInBytes;
            return sizeInBytes;
        }
    }
}

// Stand-in for FM.IceLink.Matroska's recorders: frames are piped raw to Debian's ffmpeg, which writes the .mkv file (video as MJPEG, audio as PCM).
using System;
using System.Diagnostics;
using System.IO;

namespace FM.IceLink.Matroska
{
    /// <summary>An ffmpeg process reading raw media on its standard input and writing one file.</summary>
    internal sealed class FfmpegWriter
    {
        private readonly Process process;
        private readonly System.IO.Stream input;
        private bool failed;

        public FfmpegWriter(string path, string[] inputArgs, string[] outputArgs)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // Unlike IceLink's recorders, which write the file themselves, this stub needs an
            // ffmpeg program on the PATH, and Process.Start throws if none is found.
            var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-nostdin", "-v", "error", "-y" }) psi.ArgumentList.Add(a);
            foreach (var a in inputArgs) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add("-i");
            psi.ArgumentList.Add("-");
            foreach (var a in outputArgs) psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(path);
            process = Process.Start(psi);
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log.Error("ffmpeg: " + e.Data); };
            process.BeginErrorReadLine();
            input = process.StandardInput.BaseStream;
        }

        public void Write(byte[] data, int offset, int count)
        {
            if (failed) return;
            try { input.Write(data, offset, count); }
            catch (IOException ex) { failed = true; Log.Error("Recording stopped: ffmpeg ended.", ex); }
        }

        /// <summary>Ends the input and waits until ffmpeg has finished the file.</summary>
        public void Close()
        {
            try { input.Close(); } catch (IOException) { }
            process.WaitForExit();
        }
    }

    public class VideoSink : FM.IceLink.VideoSink
    {
        private readonly object sync = new object();
        private FfmpegWriter writer;
        private int width, height;

        public VideoSink(string path) : base(VideoFormat.I420) { Path = path; }

        public string Path { get; }
        /// <summary>The rate the frames are timed at: the cameras' capture rate.</summary>
        private const int FrameRate = 15;
        public override string Label { get { return "Matroska Video Sink"; } }

        /// <summary>The first frame fixes the size; frames of another size are skipped.</summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer buffer)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    width = buffer.Width; height = buffer.Height;
                    writer = new FfmpegWriter(Path,
                        new[] { "-f", "rawvideo", "-pix_fmt", "yuv420p", "-s", width + "x" + height, "-r", FrameRate.ToString() },
                        new[] { "-c:v", "mjpeg", "-q:v", "5", "-f", "matroska" });
                }
                if (buffer.Width != width || buffer.Height != height) return;
                for (int p = 0; p < 3; p++)
                {
                    // The U and V planes of I420 are half size, rounded up, so a 641 x 481 frame
                    // writes rows of 641 bytes for Y and 321 bytes for U and V.
                    int w = p == 0 ? width : (width + 1) / 2, h = p == 0 ? height : (height + 1) / 2;
                    var db = buffer.DataBuffers[p];
                    int stride = buffer.Strides != null ? buffer.Strides[p] : w;
                    for (int y = 0; y < h; y++) writer.Write(db.Data, db.Index + y * stride, w);
                }
            }
        }

        internal override void Destroy()
        {
            base.Destroy();
            lock (sync) { writer?.Close(); writer = null; }
        }
    }

    public class AudioSink : FM.IceLink.AudioSink
    {
        private readonly object sync = new object();
        private FfmpegWriter writer;

        public AudioSink(string path) : base(new AudioFormat(AudioFormat.PcmName, new AudioConfig(48000, 2))) { Path = path; }

        public string Path { get; }
        public override string Label { get { return "Matroska Audio Sink"; } }

        /// <summary>16-bit little-endian PCM in the format of the first frame.</summary>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer buffer)
        {
            lock (sync)
            {
                var f = buffer.Format ?? InputFormat;
                if (writer == null)
                    writer = new FfmpegWriter(Path,
                        new[] { "-f", "s16le", "-ar", f.ClockRate.ToString(), "-ac", f.ChannelCount.ToString() },
                        new[] { "-c:a", "pcm_s16le", "-f", "matroska" });
                writer.Write(buffer.DataBuffer.Data, buffer.DataBuffer.Index, buffer.DataBuffer.Length);
            }
        }

        internal override void Destroy()
        {
            base.Destroy();
            lock (sync) { writer?.Close(); writer = null; }
        }
    }
}

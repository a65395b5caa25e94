using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FM.IceLink;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using valrevan.WebCam;
using valrevan.WebCam.Controls;
using Xunit;

namespace TelbenoCam.Tests
{
    /// <summary>Frames converted to other forms: I420 to pixels, a zoom's crop scaled, the preview painted, a clip rotated.</summary>
    public class FrameConversionTests
    {
        static VideoBuffer I420(int w, int h, Func<int, int, byte> y) =>
            new VideoBuffer(w, h, new[] {
                DataBuffer.Wrap(Enumerable.Range(0, w * h).Select(i => y(i % w, i / w)).ToArray()),
                DataBuffer.Wrap(new byte[w * h / 4]), DataBuffer.Wrap(new byte[w * h / 4]) }, VideoFormat.I420);

        [Fact]
        public unsafe void PlanarFramesBecomePixels()
        {
            // 4x4 I420 in one piece (Y, U, V): black, with the lower chroma row at full blue.
            byte[] frame = new byte[16 + 4 + 4];
            Array.Fill(frame, (byte)16, 0, 16);
            Array.Fill(frame, (byte)128, 16, 8);
            frame[18] = frame[19] = 255;
            byte[] argb = new byte[16 * 4];
            fixed (byte* f = frame) fixed (byte* p = argb) VideoLib.I420ToArgb(p, f, f + 16, f + 20, 4, 4);
            for (int i = 0; i < 16; i++)
                Assert.Equal(i < 8 ? new byte[] { 0, 0, 0, 255 } : new byte[] { 0, 0, 255, 255 }, argb.Skip(i * 4).Take(4).ToArray());

            // A zoom's crop running over the right and bottom edges of an 8x4 frame: its part inside (4x2) is taken as it is.
            var full = I420(8, 4, (x, y) => (byte)(10 * x + y));
            var dst = I420(4, 2, (x, y) => 0);
            VideoLib.ScaleI420Native(full.DataBuffers[0], full.DataBuffers[1], full.DataBuffers[2], 8, 4, dst, 4, 8, 2, 4, LibYuv.FilterMode.kFilterNone);
            Assert.Equal(new byte[] { 42, 52, 62, 72, 43, 53, 63, 73 }, dst.DataBuffers[0].Data);
        }

        sealed class Preview : SkiaVideoPreview
        {
            /// <summary>Paints on a surface of the given size, as the view does, and returns the colour painted at each corner.</summary>
            public SKColor[] Paint(int width, int height)
            {
                var info = new SKImageInfo(width, height);
                using var surface = SKSurface.Create(info);
                OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                using var shot = SKBitmap.FromImage(surface.Snapshot());
                return new[] { shot.GetPixel(0, 0), shot.GetPixel(width - 1, 0), shot.GetPixel(0, height - 1), shot.GetPixel(width - 1, height - 1) };
            }
        }

        [Fact]
        public void ThePreviewShowsTheFrameAtItsSize()
        {
            var grey = new SKColor(128, 128, 128, 255);
            IntPtr frame = Marshal.AllocHGlobal(64);
            try
            {
                Marshal.Copy(Enumerable.Repeat((byte)128, 64).Select((b, i) => i % 4 == 3 ? (byte)255 : b).ToArray(), 0, frame, 64);
                var preview = new Preview { BmpBufPtr = frame, BmpBufLength = 32, W = 4, H = 2 };
                Assert.All(preview.Paint(4, 2), c => Assert.Equal(grey, c));
                Assert.Equal(128, Marshal.ReadByte(frame));
                // The frame grows taller (4x4): all of it is shown.
                preview.BmpBufLength = 64;
                preview.H = 4;
                Assert.All(preview.Paint(4, 4), c => Assert.Equal(grey, c));
            }
            finally
            {
                Marshal.FreeHGlobal(frame);
            }
        }

        static string Run(string program, string arguments)
        {
            using var p = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        [Fact]
        public async System.Threading.Tasks.Task ClipsAreRotatedByTheAskedAngle()
        {
            string dir = Directory.CreateTempSubdirectory("telbeno-rotate").FullName;
            try
            {
                // A 32x16 clip, black but for its top left 8x8 corner.
                File.WriteAllBytes(Path.Combine(dir, "in.raw"), Enumerable.Range(0, 32 * 16).Select(i => i % 32 < 8 && i / 32 < 8 ? (byte)255 : (byte)0).ToArray());
                Run("ffmpeg", $"-v error -f rawvideo -pix_fmt gray -s 32x16 -r 8 -i {dir}/in.raw -frames:v 8 -pix_fmt yuv420p {dir}/src.mkv");
                // 180: upside down, the corner at the bottom right; 270 (= 90 clockwise, as 90 turns counterclockwise): the corner at the top right.
                foreach (var (degrees, size, whiteX, whiteY) in new[] { (180, "32,16", 28, 12), (270, "16,32", 12, 4) })
                {
                    await new Transcoder().TranscodeRotateAsync($"{dir}/src.mkv", $"{dir}/out{degrees}.mkv", 8, degrees);
                    Assert.Equal(size, Run("ffprobe", $"-v error -show_entries stream=width,height -of csv=p=0 {dir}/out{degrees}.mkv").Trim());
                    Run("ffmpeg", $"-v error -i {dir}/out{degrees}.mkv -frames:v 1 -f rawvideo -pix_fmt gray {dir}/out{degrees}.raw");
                    var pixels = File.ReadAllBytes($"{dir}/out{degrees}.raw");
                    int width = int.Parse(size.Split(',')[0]);
                    Assert.True(pixels[whiteY * width + whiteX] > 200 && pixels[4 * width + 4] < 50, $"{degrees}: the corner is where it turns to");
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}

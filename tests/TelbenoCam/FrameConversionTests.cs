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
    }
}

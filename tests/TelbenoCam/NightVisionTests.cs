/*
 * Runs the native night-vision and chroma-repacking routines on small pinned buffers and checks
 * the exact bytes they leave, at full and at half strength.
 */
using valrevan.WebCam;
using Xunit;

namespace TelbenoCam.Tests
{
    public class NightVisionTests
    {
        [Fact]
        public unsafe void NightVisionBrightensDarkPixelsAndKeepsTheEnds()
        {
            byte[] y = { 0, 16, 64, 255 };
            byte[] half = (byte[])y.Clone();
            fixed (byte* p = y) LibVideoLib.YuvToNightVision(p, 2, 2, 100);
            fixed (byte* p = half) LibVideoLib.YuvToNightVision(p, 2, 2, 50);
            Assert.Equal(new byte[] { 0, 64, 128, 255 }, y);
            // At half strength each value lands midway between its input and the full-strength
            // result: 16 becomes 40, halfway to 64, and 64 becomes 96, halfway to 128.
            Assert.Equal(new byte[] { 0, 40, 96, 255 }, half);

            byte[] argb = { 16, 64, 0, 7, 255, 255, 255, 255 };
            fixed (byte* p = argb) LibVideoLib.ArgbToNightVision(p, 2, 1);
            // Only the first pixel's first two bytes change, as in the luma case. Its 0 and 7 and
            // the all-255 second pixel stay as they were.
            Assert.Equal(new byte[] { 64, 128, 0, 7, 255, 255, 255, 255 }, argb);
        }

        [Fact]
        public unsafe void InterleavedChromaIsRepackedPlanar()
        {
            // 4x4 image: 2x2 U samples at pixel stride 2 (V between them), rows padded to 6 bytes.
            byte[] src = { 1, 9, 2, 9, 0, 0, 3, 9, 4 };
            byte[] dst = new byte[4];
            fixed (byte* s = src) fixed (byte* d = dst) LibVideoLib.ConvertStride2To1(2, 6, 4, 4, d, s);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, dst);
        }
    }
}

using System;

namespace valrevan.WebCam
{
    /// <summary>
    /// Pixel loops on raw frame memory: night-vision brightening and the repacking of Camera2's
    /// chroma planes. The callers own and size the buffers.
    /// </summary>
    public static class LibVideoLib
    {
        /// <summary>
        /// Full night light lifts every level v to 255 * sqrt(v / 255): dark parts gain most, 0 and
        /// 255 stay. For example 16 becomes 64 and 64 becomes 128.
        /// </summary>
        private static readonly byte[] nightLight = CreateNightLight();

        private static byte[] CreateNightLight()
        {
            var lut = new byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = (byte)Math.Round(255 * Math.Sqrt(v / 255.0));
            return lut;
        }

        /// <summary>
        /// Brightens the Y plane (w * h bytes) in place; percent (0..100) fades from the frame as
        /// it is to the full night light, so the colours (U, V) stay.
        /// </summary>
        unsafe public static void YuvToNightVision(byte* y, int w, int h, int percent)
        {
            if (percent <= 0)
                return;
            if (percent > 100)
                percent = 100;
            byte* lut = stackalloc byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = (byte)(v + (nightLight[v] - v) * percent / 100);
            int size = w * h;
            for (int i = 0; i < size; i++)
                y[i] = lut[y[i]];
        }

        /// <summary>
        /// Gives 4-byte pixels (R, G, B, A in memory) the full night light; alpha stays.
        /// </summary>
        unsafe public static void ArgbToNightVision(byte* argb, int w, int h)
        {
            int size = w * h * 4;
            for (int i = 0; i < size; i += 4)
            {
                argb[i] = nightLight[argb[i]];
                argb[i + 1] = nightLight[argb[i + 1]];
                argb[i + 2] = nightLight[argb[i + 2]];
            }
        }

        /// <summary>
        /// Packs one chroma plane of a width x height image (width/2 x height/2 samples, rowStride
        /// bytes a row, pixelStride bytes from one sample to the next, 2 when U and V are
        /// interleaved) into dst at width/2 bytes a row.
        /// </summary>
        unsafe public static void ConvertStride2To1(int pixelStride, int rowStride, int height, int width, byte* dst, byte* src)
        {
            int w = width / 2;
            int h = height / 2;
            for (int row = 0; row < h; row++)
            {
                byte* s = src + row * rowStride;
                for (int col = 0; col < w; col++)
                    *dst++ = s[col * pixelStride];
            }
        }
    }
}

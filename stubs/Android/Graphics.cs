// Stand-in for Android.Graphics: bitmaps, matrices and JPEG encoding done with SkiaSharp.
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>
    /// Bitmaps are SkiaSharp bitmaps kept as premultiplied RGBA whatever Config is passed, and JPEG
    /// encoding goes through Skia's encoder.
    /// </summary>
    public enum ImageFormatType { Nv21 = 17, Yuv420888 = 35 }

    public static class ImageFormat
    {
        public static int GetBitsPerPixel(ImageFormatType format) => format == ImageFormatType.Nv21 || format == ImageFormatType.Yuv420888 ? 12 : -1;
    }

    public class SurfaceTexture : Java.Lang.Object
    {
        internal int Width, Height;
        public void SetDefaultBufferSize(int width, int height) { Width = width; Height = height; }
    }

    public class Rect : Java.Lang.Object
    {
        public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left, Top, Right, Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    /// <summary>Transforms applied after the ones before (Android's post-concatenation).</summary>
    public class Matrix : Java.Lang.Object
    {
        internal SKMatrix Value = SKMatrix.Identity;
        public bool PostScale(float sx, float sy) { Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy)); return true; }
        public bool PostRotate(float degrees) { Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees)); return true; }
    }

    /// <summary>ARGB_8888 keeps its bytes in R, G, B, A order, as on Android.</summary>
    public class Bitmap : Java.Lang.Object
    {
        internal readonly SKBitmap Skia;
        Bitmap(SKBitmap skia) { Skia = skia; }
        public int Width => Skia.Width;
        public int Height => Skia.Height;

        public sealed class Config : Java.Lang.Object
        {
            Config() { }
            public static readonly Config Argb8888 = new Config();
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SKEncodedImageFormat Format;
            CompressFormat(SKEncodedImageFormat format) { Format = format; }
            public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);
        }

        public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul)));

        /// <summary>The part of source within (x, y, width, height), transformed by m; the result is as large as the transformed part.</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var bounds = m.Value.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap(new SKImageInfo((int)System.Math.Round(bounds.Width), (int)System.Math.Round(bounds.Height), SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(result))
            using (var paint = new SKPaint { FilterQuality = filter ? SKFilterQuality.Medium : SKFilterQuality.None })
            {
                canvas.SetMatrix(SKMatrix.CreateTranslation(-bounds.Left, -bounds.Top).PreConcat(m.Value));
                canvas.DrawBitmap(source.Skia, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height), paint);
            }
            return new Bitmap(result);
        }

        public void CopyPixelsFromBuffer(Java.Nio.Buffer src)
        {
            var size = Skia.ByteCount;
            if (src.Bytes.Length - src.Pos < size) throw new Java.Lang.Exception("Buffer not large enough for pixels");
            // Android moves the buffer's position past the copied pixels; this stub leaves Pos
            // unchanged, so a second call reads the same bytes.
            Marshal.Copy(src.Bytes, src.Pos, Skia.GetPixels(), size);
            Skia.NotifyPixelsChanged();
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (var data = Skia.Encode(format.Format, quality)) { if (data == null) return false; data.SaveTo(stream); return true; }
        }

        internal static Bitmap Decode(Stream stream) { var b = SKBitmap.Decode(stream); return b == null ? null : new Bitmap(b); }

        protected override void Dispose(bool disposing) { if (disposing) Skia.Dispose(); base.Dispose(disposing); }
    }

    public static class BitmapFactory
    {
        public static Task<Bitmap> DecodeFileAsync(string pathName) => Task.Run(() => { try { using (var f = File.OpenRead(pathName)) return Bitmap.Decode(f); } catch (System.Exception e) when (e is IOException || e is System.ArgumentException) { return null; } });
        public static Task<Bitmap> DecodeStreamAsync(Stream stream) => Task.Run(() => Bitmap.Decode(stream));
    }
}

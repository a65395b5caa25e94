/*
 * Paints a raw video frame given as a pixel buffer pointer with its W, H and byte length. The
 * frame is copied into a cached bitmap, rotated and scaled by Rotate into a second cached bitmap,
 * and drawn centered on the canvas. Callers set these properties before the surface is
 * invalidated; a W of 0 draws nothing.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;

namespace valrevan.WebCam.Controls
{
    public class SkiaVideoPreview : SKCanvasView
    {
        SKBitmap bitmap;
        int lastWidth;
        SKBitmap rotatedBitmap;
        public IntPtr BmpBufPtr { get; set; }
        public int BmpBufLength { get; set; }
        public int H { get; set; }

        public SkiaVideoPreview()
        {
        }

        public int W { get; set; }

        public float Degree { get; set; }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            base.OnPaintSurface(e);
            SKImageInfo info = e.Info;
            e.Surface.Canvas.Clear();
            if (W == 0)
            {
                return;
            }
            // The bitmap is reallocated when the frame's width or height changes.
            if (bitmap == null || bitmap.Width != W || bitmap.Height != H)
            {
                bitmap?.Dispose();
                bitmap = new SKBitmap(W, H);
            }
            unsafe
            {
                // BmpBufLength bytes are copied, so it must not exceed the bitmap's W×H pixel
                // storage.
                Buffer.MemoryCopy((void*)BmpBufPtr, (void*)bitmap.PeekPixels().GetPixels(), BmpBufLength, BmpBufLength);
            }
            bitmap.SetPixels(BmpBufPtr);
            // At 90 degrees the frame's height becomes the drawn width, so H is fitted to the
            // canvas width and the image is centered vertically; e.g. a 1080×1920 canvas and a
            // 640×480 frame give a scale of 2.25 and an image 1440 high starting at 240.
            if (Degree == 90)
            {
                float scale = (float)info.Width / (float)H;
                float topOffset = (info.Height - (bitmap.Width * scale)) / 2;
                e.Surface.Canvas.DrawBitmap(Rotate(bitmap, Degree, scale), new SKPoint(0, topOffset));
            }
            else
            {
                // Any other angle fits H to the canvas height and centers the image horizontally.
                float scale = (float)info.Height / (float)H;
                float leftOffset = (info.Width - (bitmap.Width  * scale)) / 2;
                e.Surface.Canvas.DrawBitmap(Rotate(bitmap, Degree, scale), new SKPoint(leftOffset, 0));
            }
        }

        /// <summary>
        /// Returns a bitmap sized to the bounding box of the scaled rotation. The bitmap is reused
        /// across frames and replaced only when that size changes, so each call overwrites what the
        /// previous call returned.
        /// </summary>
        SKBitmap Rotate(SKBitmap bitmap, double angle, float scale)
        {
            double radians = Math.PI * angle / 180;
            float sine = (float)Math.Abs(Math.Sin(radians));
            float cosine = (float)Math.Abs(Math.Cos(radians));
            int originalWidth = bitmap.Width;
            int originalHeight = bitmap.Height;
            int rotatedWidth = (int)((cosine * originalWidth + sine * originalHeight) * scale);
            int rotatedHeight = (int)((cosine * originalHeight + sine * originalWidth) * scale);
            if (rotatedBitmap == null || rotatedBitmap.Width != rotatedWidth || rotatedBitmap.Height != rotatedHeight)
            {
                rotatedBitmap?.Dispose();
                rotatedBitmap = new SKBitmap(rotatedWidth, rotatedHeight);
            }
            using (SKCanvas surface = new SKCanvas(rotatedBitmap))
            {
                // The canvas transforms apply to the drawing in reverse order: the frame's center
                // is moved to the origin, then rotated, then scaled, then moved to the target's
                // center.
                surface.Translate(rotatedWidth / 2, rotatedHeight / 2);
                surface.Scale(scale);
                surface.RotateDegrees((float)angle);
                surface.Translate(-originalWidth / 2, -originalHeight / 2);
                surface.DrawBitmap(bitmap, new SKPoint());
            }
            return rotatedBitmap;
        }
    }
}

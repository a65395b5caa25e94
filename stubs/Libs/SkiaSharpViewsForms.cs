// Stands in for SkiaSharp.Views.Forms: SKCanvasView paints through PaintSurface/OnPaintSurface on a real SkiaSharp raster surface of the view's size.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) { Surface = surface; Info = info; }
        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }

    public enum SKTouchAction { Pressed, Moved, Released, Cancelled }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location) { Id = id; ActionType = type; Location = location; }
        public long Id { get; }
        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }

    public class SKCanvasView : View
    {
        readonly object paintLock = new object();
        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public bool EnableTouchEvents { get; set; }

        /// <summary>Paints at once on a new surface as large as the view (its laid-out size, else its size request); a view without a size is not painted.</summary>
        public void InvalidateSurface()
        {
            int w = (int)(Width > 0 ? Width : WidthRequest), h = (int)(Height > 0 ? Height : HeightRequest);
            if (w <= 0 || h <= 0) return;
            var info = new SKImageInfo(w, h, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            lock (paintLock)
                using (var surface = SKSurface.Create(info))
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        /// <summary>Hands a touch to the view as the platform's touch handler does; ignored unless EnableTouchEvents is set. Returns Handled.</summary>
        public bool SendTouch(SKTouchEventArgs e)
        {
            if (!EnableTouchEvents) return false;
            OnTouch(e);
            return e.Handled;
        }

        protected virtual void OnTouch(SKTouchEventArgs e) { }
    }
}

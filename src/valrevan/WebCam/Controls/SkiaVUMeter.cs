/*
 * Draws a horizontal level meter: a background bar across the middle half of the height, then a
 * filled bar whose length is Vol as a fraction of the width. When Threshold is above zero, it also
 * draws a marker at Threshold's position and a label whose color depends on whether Vol exceeds
 * it.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace valrevan.WebCam.Controls
{
    public class SkiaVUMeter : SKCanvasView
	{
		/// <summary>
		/// The field is volatile so a value written from another thread is read fresh by the next
		/// paint.
		/// </summary>
		private volatile float vol = 1.0f;
		public float Vol {
			get
			{
				return vol;
			}
			set
			{
				vol = value;
			}
		}
		public float Threshold { get; set; } = -1.0f;
        SKPaint paint = new SKPaint();

		public SkiaVUMeter()
		{
		}

		protected override void OnPaintSurface(SKPaintSurfaceEventArgs args)
		{
            ServiceFunctions.LogWriteLine("OnPaintSurface1()");
            float w = args.Info.Width;
			float h = args.Info.Height;
			// Device pixels per layout unit; the marker width and text size are multiplied by it
			// so they keep the same layout size on any screen density.
			var pixel = w / (float)this.Width;
			base.OnPaintSurface(args);
			args.Surface.Canvas.Clear();
            paint.IsAntialias = true;
            paint.Style = SKPaintStyle.Fill;
            paint.StrokeWidth = 0;
			var y = h / 4;
			var vUMeter = Vol * w;
            var mark = pixel * 6;
            // Positions run over w - mark so that a Threshold of 1 keeps the marker inside the
            // canvas; e.g. with w 600 and pixel 2, mark is 12 and a Threshold of 0.5 gives markmp
            // 294.
            var markmp = Threshold * (w - mark);
            paint.Color = SKColor.Parse("90404040");
            args.Surface.Canvas.DrawRect(new SKRect(0, y, (int)w, (int)(y * 3)), paint);
            paint.Color = SKColor.Parse("ff00ff00");
            args.Surface.Canvas.DrawRect(new SKRect(0, y, (int)vUMeter, (int)(y * 3)), paint);
            if(Threshold > 0)
            {
                paint.Color = SKColor.Parse("ffffffff");
                args.Surface.Canvas.DrawRect(new SKRect((int)markmp, 0, (int)markmp + mark, (int)h), paint);
                paint.TextAlign = SKTextAlign.Left;
                paint.TextSize = pixel * 10;
                if(Vol > Threshold)
                {
                    paint.Color = SKColor.Parse("ffff0000");
                }
                else
                {
                    paint.Color = SKColor.Parse("ffffffff");
                }
                var translation = App.Instance.GetTranslation("txtBabyPhoneLevelText");
                args.Surface.Canvas.DrawText(translation, ((int)markmp + mark + (pixel * 10)), (y + (paint.TextSize / 2)), paint);
            }
            ServiceFunctions.LogWriteLine("OnPaintSurface2()");
        }
    }
}

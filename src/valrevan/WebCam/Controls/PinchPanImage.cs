using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.IO;
using Timer = System.Timers.Timer;

namespace valrevan.WebCam.Controls
{
    /// <summary>
    /// Touch-driven photo viewer: the first finger pans, a second finger pinch-zooms around the
    /// midpoint of the two fingers, and a double tap restores the identity transform.
    /// </summary>
    public class PinchPanImage : SKCanvasView
    {
	    //pan fields
	    private bool isScaling;
		private float prevMoveX;
		private float prevMoveY;

		//pinch fields		
		private float prevDistance;
		private float startPinchAnchorX;
		private float startPinchAnchorY;
        private SKBitmap bitmap;

		//fields related to pinch and pan functionality
		private float totalPinchScale = 1f;
		/// <summary>
		/// Holds the total scale from before the latest move, so a move that would leave the 1x to
		/// 4x range can be undone.
		/// </summary>
		private float lastTotalPinchScale = 1f;
		/// <summary>
		/// Scale committed by all finished pinches; each new pinch multiplies onto it when checking
		/// the 1x to 4x limit.
		/// </summary>
		private float activePinchScale = 1f;
		private float pinchScale = 1f;
	    private SKMatrix activeMatrix = SKMatrix.MakeIdentity();
	    private SKMatrix startPanMatrix = SKMatrix.MakeIdentity();
	    private SKMatrix startPinchMatrix = SKMatrix.MakeIdentity();

        /// <summary>
        /// Latest position of finger 0, kept so that finger 1 events can measure the distance and
        /// midpoint between the two fingers.
        /// </summary>
        private float coordX0, coordY0;

        // pinching timer to disable other actions
        private Timer pinchTimer;

        // timer to recognizing double tap
        private Timer doubleTapTimer;

        public PinchPanImage()
        {
            // Without this, OnTouch never receives events.
            EnableTouchEvents = true;
        }

        // source setter that decodes the bitmap for the photo
		public string Source
        {
			set
            {
				// The photo shown before is released with its native memory.
				bitmap?.Dispose();
				bitmap = SKBitmap.Decode(value);
                // A new photo starts unzoomed and unpanned.
                Reset();
            }
		}

		protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
            base.OnPaintSurface(e);
            e.Surface.Canvas.Clear();
            if (bitmap == null)
                return;

            using (new SKAutoCanvasRestore(e.Surface.Canvas))
			{
				// set the matrix for the canvas
				e.Surface.Canvas.SetMatrix(activeMatrix);

                var videoDimensions = new SKSize(bitmap.Width, bitmap.Height);
                // The bitmap is fitted inside the view at scale 1, so the matrix's zoom is
                // relative to that fitted size.
                var bitmapRect = SKRect.Create(e.Info.Width, e.Info.Height).AspectFit(videoDimensions);

                // draw image to canvas
                e.Surface.Canvas.DrawBitmap(bitmap, bitmapRect);
			}
		}

		protected override void OnTouch(SKTouchEventArgs e)
		{
			base.OnTouch(e);

            // Both timers are single-shot: each starts once and stops after its interval.
            if (pinchTimer == null)
            {
                pinchTimer = new Timer();
                // For 100 ms after a pinch ends, all touches are ignored, so lifting the second
                // finger and then the first does not cause a sudden pan jump.
                pinchTimer.Interval = 100;
                pinchTimer.AutoReset = false;
            }

            if (doubleTapTimer == null)
            {
                doubleTapTimer = new Timer();
                // A second press of finger 0 within 200 ms of the first counts as a double tap.
                doubleTapTimer.Interval = 200;
                doubleTapTimer.AutoReset = false;
            }

			// disable all actions if pinching is currently going on
            if (pinchTimer.Enabled)
                return;

			switch (e.ActionType)
			{
				case SKTouchAction.Pressed:

					// if it's the first finger down, we're in panning mode
					if (e.Id == 0)
                    {
                        if (doubleTapTimer.Enabled)
                        {
                            // double tap occured
                            Reset();
                        }
                        else
                        {
                            doubleTapTimer.Start();
                        }

                        coordX0 = e.Location.X;
                        coordY0 = e.Location.Y;

					    // capture the image transformation matrix at the beginning of panning 
					    // this will serve as the base transformation for all pan updates during panning
					    startPanMatrix = activeMatrix;

					    // capture the event location at the beginning of panning
					    // this will serve as the base for all pan updates during the panning
					    prevMoveX = e.Location.X;
					    prevMoveY = e.Location.Y;
					}
				    // if it's the second finger down, we're in pinching mode
					else if (e.Id == 1)
					{
					    // find origin coordinates the event is close to
					    var originX0 = Math.Max(coordX0, e.Location.X);
					    // Taking min and max first keeps the midpoint the same whichever finger is
					    // left or right.
					    var originX1 = Math.Min(coordX0, e.Location.X);
					    var originY0 = Math.Max(coordY0, e.Location.Y);
					    var originY1 = Math.Min(coordY0, e.Location.Y);

						// find the center of pinching and capture it
						startPinchAnchorX = originX1 + (originX0 - originX1) / 2;               
						startPinchAnchorY = originY1 + (originY0 - originY1) / 2;

						// capture the image transformation matrix at the beginning of pinching
						// this will serve as basis for all transformation updates during the pinching
						startPinchMatrix = activeMatrix;

						// reset the pinch scale
						totalPinchScale = 1f;

						// capture the distance between the first two fingers at the beginning of the pinching
						// calculate the distance between the first two fingers currently pinching
						var distance = Distance(coordX0, e.Location.X, coordY0, e.Location.Y);
						// capture the distance as the initial distance for the pinching
						prevDistance = distance;

						// we're now in the pinching
						isScaling = true;
					}
					break;
				case SKTouchAction.Moved:

					// update coordinates of first finger but do not update canvas
					if (e.Id == 0)
					{
						coordX0 = e.Location.X;
						coordY0 = e.Location.Y;

						// make sure that the current touch is not in pinching mode
						if (!isScaling)
						{
							// calculate the translation of the image from the beginning of the panning 
							// this will both update the amount of the translation as well as the direction 
							// for the translation, based on current event location compared to that 
							// at the beginning of the panning
							var tx = -(prevMoveX - e.Location.X);
							// The offset is measured from the press point (or from where the finger
							// was when a pinch ended), not from the previous move, so it is applied
							// to startPanMatrix and not accumulated onto activeMatrix.
							var ty = -(prevMoveY - e.Location.Y);                        

							// calculate translation matrix
							var translation = SKMatrix.MakeTranslation(tx, ty);

							// update active matrix with concatenation of translation matrix and panning  
							// matrix [the one captured during panning was pressed event]
							SKMatrix.Concat(ref activeMatrix, ref translation, ref startPanMatrix);

							// invalidate to draw to canvas
							InvalidateSurface();
						}
					}

					// if the second finger is moving, and we're in pinching mode
					else if (e.Id == 1 && isScaling)
					{
						// calculate the distance between the first two fingers currently pinching
						var distance = Distance(coordX0, e.Location.X, coordY0, e.Location.Y);

						// calculate the scaling ratio by dividing the current distance between the initial one
						var diff = distance / prevDistance;

						// update the previous distance and the last total pinch scale
						prevDistance = distance;
						// A zero starting distance, meaning both fingers on the same point, would
						// give an infinite ratio here; the range check below then rejects it.
						lastTotalPinchScale = totalPinchScale;

						// update the total pinch scale with the taken difference
						totalPinchScale *= diff;

						// calculate the scale factor of all previous pinches
						pinchScale = activePinchScale * totalPinchScale;

						// make sure that image cannot be inched smaller than its original size, and not more than 4x it's original size
						if (pinchScale >= 1f && pinchScale <= 4f)
						{
							// scale the matrix on the pinching anchor
							var scale = SKMatrix.MakeScale(totalPinchScale, totalPinchScale, startPinchAnchorX, startPinchAnchorY);

							// update current transormation matrix by concat it with the scale matrix
							SKMatrix.Concat(ref activeMatrix, ref scale, ref startPinchMatrix);

							// invalidate to draw to canvas
							InvalidateSurface();
						}
						else
						{
							// if the image is pinched to be smaller than its original size, or larger than 4x, 
							// reset the pinch scale calculations
                            totalPinchScale = lastTotalPinchScale;
						}
					}
					break;
				case SKTouchAction.Released:
				case SKTouchAction.Cancelled:

					// if the touch was in pinching mode stop the mode
					if (isScaling)
					{
						// reset the values for the pinch and flip off pinch mode
						if (e.Id == 1)
						{
							startPinchMatrix = SKMatrix.MakeIdentity();
							startPinchAnchorX = 0f;
							startPinchAnchorY = 0f;
							// Commit the scale this pinch applied (a rejected last move is not in
							// totalPinchScale); the next pinch's limits are checked against it.
							activePinchScale *= totalPinchScale;
                            totalPinchScale = 1f;
							isScaling = false;                            
							// A pan by the remaining finger goes on from the zoomed picture and
							// from where that finger is now.
							startPanMatrix = activeMatrix;
							prevMoveX = coordX0;
							prevMoveY = coordY0;
                            // Starts the quiet period that keeps the remaining finger from
                            // panning.
                            pinchTimer.Start();
						}
					}

					// reset panning values only on first finger release
					else if (e.Id == 0)
					{
						// update the inital panning matrix transform to identity matrix
						startPanMatrix = SKMatrix.MakeIdentity();
					}

					// invalidate to draw to canvas
					InvalidateSurface();
					break;
			}
			e.Handled = true;
		}

        private void Reset()
        {
	        startPinchMatrix = SKMatrix.MakeIdentity();
	        activeMatrix = SKMatrix.MakeIdentity();
	        startPinchAnchorX = 0f;
	        startPinchAnchorY = 0f;
	        totalPinchScale = 1f;
	        activePinchScale = 1f;
            InvalidateSurface();
            // pinchScale is not reset here; it is recomputed on the next pinch move from
            // activePinchScale, which is reset to 1.
            isScaling = false;
		}

        private float Distance(float fX0, float fX1, float fY0, float fY1)
        {
	        var dfDiffX = fX0 - fX1;
	        var dfDiffY = fY0 - fY1;
	        // Euclidean distance; the arguments are both X values first, then both Y values, not
	        // point by point.
	        return (float)Math.Sqrt((dfDiffX * dfDiffX) + (dfDiffY * dfDiffY));
        }
    }
}

/*
 * Turns touch gestures on a video grid into zoom and pan values stored in a DeviceInfoItemBase.
 * Pinch changes Zoom, a 0–100 percent mapped to a scale from 1 to ZoomMax. Pan changes TransX and
 * TransY, offsets as fractions of the view that CalcCrop keeps inside the frame. While a gesture
 * runs, UpdateScaleRunning is called at most once per 100 clock ticks, and at its end
 * UpdateScaleComplete(true) is called. A double tap resets the view, and a single tap calls
 * UpdateOnTap1.
 */
using System;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class PinchPanVideo
    {
        /// <summary>
        /// Baseline of the current gesture, taken by SetLastValues or at the end of a pan. Pan adds
        /// its total movement to _lastTransX/_lastTransY, and pinch scales its increments by
        /// _startPinchScale.
        /// </summary>
        float _startPinchScale;
        float _lastTransX;
        float _lastTransY;
        /// <summary>
        /// Size of the displayed video in grid units, computed by GetCameraSize before each gesture
        /// update.
        /// </summary>
        float width;
        float height;
        Action<bool> UpdateScaleComplete;
        Action UpdateScaleRunning;
        Action UpdateOnTap1;
        DeviceInfoItemBase dii;
        Grid gridMain;
        // The recognizers Ini adds; the grid's own (the page's tap that closes the menu) stay.
        IGestureRecognizer[] recognizers = new IGestureRecognizer[0];

        public bool PinchPanIsRunning { get; private set; }
        public PinchPanVideo(DeviceInfoItemBase dii, Action<bool> UpdateScaleComplete, Action UpdateScaleRunning, Action updateOnTap1)
        {
            this.dii = dii;
            this.UpdateScaleComplete = UpdateScaleComplete;
            this.UpdateScaleRunning = UpdateScaleRunning;
            this.UpdateOnTap1 = updateOnTap1;
        }

        /// <summary>
        /// The baseline is updated only while no gesture runs, so an outside change does not shift
        /// a gesture in progress.
        /// </summary>
        public void SetLastValues()
        {
            if (!PinchPanIsRunning)
            {
                _lastTransX = dii.TransX;
                _lastTransY = dii.TransY;
                _startPinchScale = CurrentScale;
            }
        }

        Timer timerToast;
        public void Ini(Grid gridMain)
        {
            // Without a grid, no recognizers are added and all gesture handlers stay unused.
            if (gridMain == null)
            {
                return;
            }
            this.gridMain = gridMain;

            PinchGestureRecognizer pg = new PinchGestureRecognizer();
            pg.PinchUpdated += OnPinchUpdated;
            gridMain.GestureRecognizers.Add(pg);

            PanGestureRecognizer pg2 = new PanGestureRecognizer();
            pg2.PanUpdated += OnPanUpdated;
            gridMain.GestureRecognizers.Add(pg2);

            TapGestureRecognizer tg1 = new TapGestureRecognizer();
            tg1.Tapped += OnTapped2;
            tg1.NumberOfTapsRequired = 2;
            gridMain.GestureRecognizers.Add(tg1);

            TapGestureRecognizer tg2 = new TapGestureRecognizer();
            tg2.Tapped += OnTapped1;
            tg2.NumberOfTapsRequired = 1;
            gridMain.GestureRecognizers.Add(tg2);
            recognizers = new IGestureRecognizer[] { pg, pg2, tg1, tg2 };
        }

        bool GetCameraSize()
        {
            if (dii ==null || dii.DeviceInfo == null || dii.DeviceInfo.cameraWidth == 0)
            {
                height = 0;
                width = 0;
                return false;
            }

            // Fits the camera's aspect ratio to the grid. Example: a 400×800 grid and a 640×480
            // camera give width 400 and height 400·640/480 ≈ 533. A landscape grid keeps its
            // height and scales the width instead.
            if (gridMain.Height > gridMain.Width)
            {
                height = (float)gridMain.Width * (dii.DeviceInfo.cameraWidth / (float)dii.DeviceInfo.cameraHeight);
                width = (float)gridMain.Width;
            }
            else
            {
                height = (float)gridMain.Height;
                width = (float)gridMain.Height * (dii.DeviceInfo.cameraWidth / (float)dii.DeviceInfo.cameraHeight);
            }
            return true;
        }

        public void ClearRecognizers()
        {
            // Only the four recognizers from Ini are removed; before Ini, the array is empty and
            // nothing happens.
            foreach (var recognizer in recognizers)
                gridMain.GestureRecognizers.Remove(recognizer);
        }

        /// <summary>
        /// The new values are also taken as the baseline for the next gesture before
        /// UpdateScaleComplete is called with send.
        /// </summary>
        public void ResetView(bool send, float transX, float transY, float zoomPercent)
        {
            dii.TransX = transX;
            dii.TransY = transY;
            dii.Zoom = zoomPercent;
            SetLastValues();
            UpdateScaleComplete.Invoke(send);
        }

        private void OnTapped2(object sender, EventArgs e)
        {
            // Zoom 0 maps to scale 1 with no offset, which shows the full, centred frame.
            ResetView(true, 0, 0, 0);
            RestartLockScreenTimerIfCamera();
        }

        private void OnTapped1(object sender, EventArgs e)
        {
            RestartLockScreenTimerIfCamera();
            UpdateOnTap1.Invoke();
        }

        long timestamp;
        System.Timers.Timer pinchTimer;
        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // For 500 ms after a pinch ends, pan events are ignored, so a pinch does not turn into
            // a pan as its fingers lift.
            if (pinchTimer != null && pinchTimer.Enabled)
            {
                return;
            }

            if (gridMain == null || dii.DeviceInfo == null || dii.DeviceInfo.cameraWidth == 0)
            {
                return;
            }
            if (!GetCameraSize())
            {
                return;
            }
            switch (e.StatusType)
            {

                case GestureStatus.Started:
                    PinchPanIsRunning = true;
                    RestartLockScreenTimerIfCamera();
                    break;

                case GestureStatus.Running:

                    int zoomW = (int)width;
                    int zoomH = (int)height;
                    var zm = this.CurrentScale;
                    if (zm < 1f)
                    {
                        zm = 1f;
                    }
                    // The finger movement is divided by the scale, so the image follows the
                    // finger. Example: a width of 400, scale 2 and a 100-unit pan add 100 / 2 /
                    // 400 = 0.125.
                    float transX = System.Math.Clamp(_lastTransX + ((float)e.TotalX / zm / width), -0.5f, 0.5f);
                    float transY = System.Math.Clamp(_lastTransY + ((float)e.TotalY / zm / height), -0.5f, 0.5f);
                    // CalcCrop pulls the offsets back so the zoomed window stays inside the frame;
                    // only the corrected offsets are used.
                    CalcCrop(ref transX, ref transY, zoomW, zoomH, zm, out float _, out float _, out float cropX, out float cropY);
                    dii.TransX = transX;
                    dii.TransY = transY;
                    SendZoomToDevice();
                    break;

                // A gesture the system interrupts ends as one that is completed.
                case GestureStatus.Canceled:
                case GestureStatus.Completed:
                    _lastTransX = dii.TransX;
                    _lastTransY = dii.TransY;
                    ServiceFunctions.LogWriteLine($"TransX={dii.TransX}, TransY={dii.TransY}");
                    UpdateScaleComplete.Invoke(true);
                    // Resetting the timestamp makes the first update of the next gesture go out at
                    // once.
                    timestamp = 0;
                    PinchPanIsRunning = false;
                    break;
            }
        }
        private void SendZoomToDevice()
        {
            // Throttle: the first update after a reset always fires; later ones fire only when
            // more than 100 ticks of ServiceFunctions.GetSystemClock have passed since the last.
            if (timestamp == 0 || (timestamp + 100) < ServiceFunctions.GetSystemClock())
            {
                UpdateScaleRunning.Invoke();
                timestamp = ServiceFunctions.GetSystemClock();
            }
        }

        void RestartLockScreenTimerIfCamera()
        {
            if (App.Instance.MyDeviceInfo.rule == Rule.Camera)
            {
                VideoRecorderPage.Instance.RestartLockScreenTimer(); 
            }
        }

        float CurrentScale
        {
            get
            {
                // Maps Zoom 0–100 linearly to scale 1–ZoomMax. Example: ZoomMax 4 and Zoom 50 give
                // 0.5·3 + 1 = 2.5. The setter is the inverse mapping.
                return ((float)dii.Zoom / 100) * (dii.ZoomMax - 1) + 1;
            }
            set
            {
                dii.Zoom = ((value - 1) / (dii.ZoomMax - 1)) * 100;
            }
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (gridMain == null || dii.DeviceInfo == null || dii.DeviceInfo.cameraWidth == 0)
            {
                return;
            }
            if (!GetCameraSize())
            {
                return;
            }
            if (e.Status == GestureStatus.Started)
            {
                PinchPanIsRunning = true;
                RestartLockScreenTimerIfCamera();
            }

            if (e.Status == GestureStatus.Running)
            {
                // Calculate the scale factor to be applied.
                CurrentScale += ((float)e.Scale - 1) * _startPinchScale;
                // The result is clamped to 1–ZoomMax, which keeps Zoom within 0–100.
                CurrentScale = Math.Max(1f, CurrentScale);
                CurrentScale = Math.Min(CurrentScale, dii.ZoomMax);
                ServiceFunctions.LogWriteLine("this.CurrentScale: " + CurrentScale.ToString());

                SendZoomToDevice();
            }

            if (e.Status == GestureStatus.Completed || e.Status == GestureStatus.Canceled)
            {
                UpdateScaleComplete.Invoke(true);
                PinchPanIsRunning = false;
                if (pinchTimer == null)
                {
                    pinchTimer = new Timer();
                    pinchTimer.Interval = 500;
                    pinchTimer.AutoReset = false;
                }
                pinchTimer.Start();
            }
        }

        public static void CalcCrop(ref float transX, ref float transY, float fullW, float fullH, float zoomMult, out float zoomW, out float zoomH, out float cropX, out float cropY)
        {
            // The crop window is the full size divided by the zoom, centred, then shifted by
            // trans·full. It is pushed back inside on both edges, and trans is recomputed from the
            // final window. Example: fullW 400 and zoom 2 give zoomW 200. transX 0.4 gives cropX
            // 260, which is pulled back to 200, so transX becomes 0.25. In general, |trans| ends
            // at most (1 − 1/zoom)/2, and 0 at zoom 1.
            zoomW = (fullW / zoomMult);
            zoomH = (fullH / zoomMult);

            cropX = ((fullW - zoomW) / 2) + transX * fullW;
            cropY = ((fullH - zoomH) / 2) + transY * fullH;
            if (zoomW + cropX > fullW)
            {
                cropX -= (zoomW + cropX - fullW);
            }
            if (zoomH + cropY > fullH)
            {
                cropY -= (zoomH + cropY - fullH);
            }
            if (cropX < 0)
            {
                cropX = 0;
            }
            if (cropY < 0)
            {
                cropY = 0;
            }

            transX = (cropX + (zoomW / 2) - (fullW / 2)) / fullW;
            transY = (cropY + (zoomH / 2) - (fullH / 2)) / fullH;
        }

        public static void CorrectOrientation(ref float transX, ref float transY, int orientation)
        {
            // Rotates the offset by the orientation: 0 negates both axes, 90 maps (x, y) to (−y,
            // x), and 180 leaves it unchanged. Any other value is handled like 90.
            switch (orientation)
            {
                case 0:
                    {
                        transX *= -1;
                        transY *= -1;
                    }
                    break;
                case 90:
                    {
                        var tmp = transX;
                        transX = transY * -1;
                        transY = tmp;
                    }
                    break;
                case 180:
                    break;
                default:
                    {
                        var tmp = transX;
                        transX = transY * -1;
                        transY = tmp;
                    }
                    break;
            }
        }

    }
}

/*
 * Processes each camera preview frame and keeps state between frames in its fields. A watchdog
 * timer restarts the local camera when frames stop arriving. Each frame writes its size into the
 * device info, and zoom data is synced once the SignalR connection is up. Dark frames are
 * brightened by a night-vision filter that fades in and out. On a thinned-out subset of frames,
 * two greyscale copies are compared to detect motion. A detected motion, or a request flag set
 * from outside (thumb, snapshot, recording), becomes calls on the video recorder view model, and
 * the volatile calculate flag stops a second call from entering the analysis while one is running.
 */
using System;
using System.Timers;
using FM.IceLink;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;

namespace valrevan.WebCam
{
    public class MotionDetection
    {
        /// <summary>
        /// Greyscale copies of the last two analysed frames. Each analysis overwrites the older
        /// one, chosen by bw1orbw2, and the difference is taken as an absolute value, so which
        /// buffer holds the newer frame does not matter.
        /// </summary>
        byte[] bw1;
        byte[] bw2;
        bool bw1orbw2;
        int warmUpCounter = 0;
        int counter = 0;
        volatile bool calculate = false;
        /// <summary>
        /// Number of consecutive analyses whose difference sum exceeded the threshold. It is reset
        /// to zero on a quiet analysis, when a motion is reported, and while the night-vision level
        /// is changing.
        /// </summary>
        int triggerCounter;

        System.Timers.Timer counterTimer;
        /// <summary>
        /// One-shot 10 s timer started whenever a thumb is sent. While it runs, no further thumb
        /// goes out, which limits thumbs to one per 10 s.
        /// </summary>
        public System.Timers.Timer motionDetectionSendThumbTimer;
        /// <summary>
        /// Camera watchdog: every frame rearms it, so it fires only after 5 s without frames.
        /// </summary>
        System.Timers.Timer restartCameraTimer;

        public bool DoSendThumb { get; set; }
        public bool DoSendSnapshot { get; set; }
        public bool DoStartRecording { get; set; }

        public MotionDetection()
        {
            motionDetectionSendThumbTimer = new Timer();
            motionDetectionSendThumbTimer.Interval = 10000;
            motionDetectionSendThumbTimer.AutoReset = false;

            restartCameraTimer = new Timer();
            restartCameraTimer.Interval = 5000;
            restartCameraTimer.AutoReset = false;
            restartCameraTimer.Elapsed += (o, e) =>
            {
                // The restart runs on the main thread, and only while the camera is meant to be
                // running and is not being stopped.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    if (IceLinkContext.Instance.cameraStarted && !IceLinkContext.Instance.stoppingLocalMedia)
                    {
                        ServiceFunctions.LogWriteLine("restartCamera");
                        // Start runs only after the asynchronous Stop has completed. The timer is
                        // then rearmed, so a camera that still delivers no frames is restarted
                        // again after another 5 s.
                        IceLinkContext.Instance.LocalCameraMedia.Stop().Then((m) =>
                        {
                            IceLinkContext.Instance.LocalCameraMedia.Start();
                            restartCameraTimer.Stop();
                            restartCameraTimer.Start();
                        });
                    }
                    else
                    {
                        // When the camera is off or being stopped on purpose, the watchdog ends
                        // without a restart.
                        restartCameraTimer.Stop();
                    }
                });
            };
        }


        /// <summary>
        /// Brightness at the last automatic light switch, used as the hysteresis reference. The
        /// value 100, set while night vision is off, means that after a switch to auto the first
        /// reading below 20 turns the light on, because the drop then exceeds 5.
        /// </summary>
        public float lastAvgBrightnessPercent = 100;
        /// <summary>
        /// Filter strength in percent. It moves 20 points per frame toward 0 or 100, so a full fade
        /// takes five frames; a value strictly between 0 and 100 means a fade is in progress.
        /// </summary>
        int nightVisionYuvLightPercent;
        /// <summary>
        /// True if the previous analysis fell inside a fade; the following analysis then still uses
        /// the raised threshold and the extra trigger.
        /// </summary>
        bool lastNightVisionActive;
        bool zoomInfoUpdated;
        private CameraVersionEnum lastCameraVersion;

        public unsafe void OnPreviewFrame(VideoFrame vf)
        {
            // Zoom data is synced once per camera version, and again whenever the device info
            // reports a max zoom of 0. Nothing happens until the SignalR connection is up, so the
            // check repeats on every frame until then.
            if (!zoomInfoUpdated || lastCameraVersion != App.Instance.MyDeviceInfo.cameraVersion || App.Instance.MyDeviceInfo.zoomMax == 0)
            {
                if (App.Instance.SignalRService.ConnectionState == ConnectionState.Connected)
                {
                    zoomInfoUpdated = true;
                    lastCameraVersion = App.Instance.MyDeviceInfo.cameraVersion;
                    App.Instance.VideoRecorderModelHolder.LblZoom = "";
                    App.Instance.VideoRecorderModelHolder.ZoomSetFromCode = App.Instance.MyDeviceInfo.zoomPercent;
                    App.Instance.VideoRecorderModelHolder.Zoom = App.Instance.MyDeviceInfo.zoomPercent;

                    App.Instance.MyDeviceInfo.zoomMax = IceLinkContext.Instance.GetCameraMaxZoom();
                    // The device info is sent after a 1 s pause on a pool thread, so the frame
                    // callback does not wait for it.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        ServiceFunctions.Sleep(1000);
                        App.Instance.SendMyDeviceInfoAndSaveLocal();
                    });
                }
            }

            if (IceLinkContext.Instance.cameraStarted && !IceLinkContext.Instance.stoppingLocalMedia)
            {
                restartCameraTimer.Stop();
                restartCameraTimer.Start();
            }

            VideoBuffer vb = vf.Buffer;

            int width = vb.Width;
            int height = vb.Height;

            // The frame size is stored on every frame. The resolution label is refreshed only when
            // the new width differs from the stored one.
            if (App.Instance.MyDeviceInfo != null)
            {
                int w = App.Instance.MyDeviceInfo.cameraWidth;
                App.Instance.MyDeviceInfo.cameraWidth = width;
                App.Instance.MyDeviceInfo.cameraHeight = height;
                if (w != width)
                {
                    App.Instance.VideoRecorderModelHolder.RefreshLblResolution();
                }
            }


            float avgBrightnessPercent = 0;
            // The average brightness is read from the local video source, which is cast to the
            // source type matching the camera version.
            if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c2) {
                avgBrightnessPercent = ((IceLinkCustomCamera2Source)IceLinkContext.Instance.LocalCameraMedia.VideoSource).AvgBrightnessPercent;
            } else {
                avgBrightnessPercent = ((IceLinkCustomCameraSource)IceLinkContext.Instance.LocalCameraMedia.VideoSource).AvgBrightnessPercent;
            }
            // The decision starts from the value stored in the view model and is written back
            // below, so the light state carries over from frame to frame.
            bool nightVisionYuvLight = App.Instance.VideoRecorderModelHolder.NightVisionYuvLight;

            switch (App.Instance.MyDeviceInfo.nightVision2)
            {
                case NightVisionEnum.off:
                    lastAvgBrightnessPercent = 100;
                    nightVisionYuvLight = false;
                    break;
                // Hysteresis example: with the reference at 100, a reading of 15 turns the light
                // on and sets the reference to 15. A later reading of 22 (7 above) turns it off,
                // but 19 changes nothing; between two switches the brightness must move more than
                // 5 points.
                case NightVisionEnum.auto:
                    if (avgBrightnessPercent<20)
                    {
                        if (!nightVisionYuvLight && lastAvgBrightnessPercent - avgBrightnessPercent > 5)
                        {
                            lastAvgBrightnessPercent = avgBrightnessPercent;
                            nightVisionYuvLight = true;
                        }
                    }
                    else
                    {
                        if (nightVisionYuvLight && avgBrightnessPercent - lastAvgBrightnessPercent > 5)
                        {
                            lastAvgBrightnessPercent = avgBrightnessPercent;
                            nightVisionYuvLight = false;
                        }
                    }
                    break;
                case NightVisionEnum.on:
                    nightVisionYuvLight = true;
                    break;
            }

            // While on, the filter ramps 20 points per frame up to 100 and is applied to every
            // frame. While off, it ramps down 80, 60, 40, 20, 0 and is applied only on those
            // steps, after which frames pass through unfiltered.
            if (nightVisionYuvLight)
            {
                if (nightVisionYuvLightPercent < 100)
                {
                    nightVisionYuvLightPercent += 20;
                }
                VideoLib.YuvNightVision(vb, nightVisionYuvLightPercent);
            }
            else
            {
                if (nightVisionYuvLightPercent > 0)
                {
                    nightVisionYuvLightPercent -= 20;
                    VideoLib.YuvNightVision(vb, nightVisionYuvLightPercent);
                }
            }

            App.Instance.VideoRecorderModelHolder.NightVisionYuvLight = nightVisionYuvLight;

            // Together with warmUpCounter this skips the first roughly 40 frames (4 × 10). After that,
            // every 4th frame is analysed, which is about 160 ms at 40 ms per frame.
            counter++;
            if (counter < 4) //each frame ~40 msec
            {
                return;
            }
            counter = 0;

            // Ends without analysis when detection is not running, no recording or snapshot is
            // requested, and the thumb timer is running. A pending thumb alone is served only
            // after that timer has stopped.
            if (!App.Instance.VideoRecorderModelHolder.IsMotionDetectionRunning && !DoStartRecording && motionDetectionSendThumbTimer.Enabled && !DoSendSnapshot)
            {
                return;
            }
            // Returns while an earlier call is still inside the analysis below.
            if (calculate)
            {
                return;
            }
            warmUpCounter++;
            if (warmUpCounter < 10) //each frame ~40 msec
            {
                return;
            }
            // Pinning the counter at 100 lets every later analysis pass the warm-up check without
            // the counter growing.
            warmUpCounter = 100;
            calculate = true;

            int numpixel = width * height;
            // The buffers are reallocated when the resolution changes. Both start with this
            // frame, so the first comparison is not made against an all-zero buffer.
            if (bw1 == null || bw1.Length != numpixel)
            {
                bw1 = new byte[numpixel];
                bw2 = new byte[numpixel];
                fixed (byte* ptrYuv = vb.DataBuffer.Data)
                {
                    VideoLib.I420ToBw(bw1, ptrYuv, width, height);
                    VideoLib.I420ToBw(bw2, ptrYuv, width, height);
                }
            }
            int x, y, i;
            bool motion = false;

            // In any mode other than Motion, the comparison is skipped and motion stays false, but
            // the thumb, snapshot and recording requests below are still served.
            if (App.Instance.MyDeviceInfo.motionOrBabyphone == MotionOrBabyphoneEnum.Motion)
            {

                fixed (byte* ptrYuv = vb.DataBuffer.Data)
                {
                    // The newest frame replaces the older buffer in turn: first bw1, then bw2,
                    // then bw1 again.
                    if (!bw1orbw2)
                    {
                        bw1orbw2 = true;
                        VideoLib.I420ToBw(bw1, ptrYuv, width, height);
                    }
                    else
                    {
                        bw1orbw2 = false;
                        VideoLib.I420ToBw(bw2, ptrYuv, width, height);
                    }
                }

                // The frames are sampled on a fixed 320×240 grid. The steps are whole-number
                // ratios (width / 320 is integer division): a 640×480 frame gives steps of 2, so
                // every second pixel of every second row is sampled, 76800 samples in all.
                int sum = 0;
                int blocksizeX = 320;
                int blocksizeY = 240;
                double stepx = width / blocksizeX;
                double stepy = height / blocksizeY;

                fixed (byte* ptr1 = bw1)
                fixed (byte* ptr2 = bw2)
                    for (y = 0; y < blocksizeY; y++)
                    {
                        int yWidth = y * width;
                        for (x = 0; x < blocksizeX; x++)
                        {
                            // Example for 1280×720: stepx 4 and stepy 3, so the last sample is
                            // 239·1280·3 + 319·4 = 919036, inside the 921600 pixels.
                            i = (int)(yWidth * stepy + x * stepx);
                            // An index past the buffer is clamped to the last pixel, so reads stay
                            // inside both buffers.
                            if (i >= numpixel)
                            {
                                i = numpixel - 1;
                            }
                            byte vor = ptr1[i];
                            byte ein = ptr2[i];

                            int dif = Math.Abs(vor - ein);
                            // Differences below 20 grey levels count as noise and add nothing;
                            // larger ones add their full value.
                            if (dif < 20)
                            {
                                dif = 0;
                            }
                            sum += dif;
                        }
                    }

                int sumFactor = 6000;
                if(nightVisionYuvLightPercent>0 || lastNightVisionActive)
                {
                    sumFactor = 12000;
                }
                // Example: a sensitivity of 100 gives (120 − 100) · 6000 = 120000, or 240000 while
                // night vision is active. A higher sensitivity lowers the threshold.
                int sumLevel = (120 - (int)App.Instance.MyDeviceInfo.motionDetectionSensitivity) * sumFactor;
                ServiceFunctions.LogWriteLine("sum: " + sum.ToString());
                motion = (sum > sumLevel);

                if (!motion)
                {
                    triggerCounter = 0;
                }
                else
                {
                    triggerCounter++;
                }

                int ignoreCounts = 0;
                if(nightVisionYuvLightPercent>0 || lastNightVisionActive)
                {
                    ignoreCounts = 1;
                }
                // With ignoreCounts at 0, one analysis above the threshold reports motion. With
                // night vision it is 1, so two in a row are needed. The counter restarts after
                // each report.
                motion = (triggerCounter > ignoreCounts);
                if (motion)
                {
                    triggerCounter = 0;
                }

                if (nightVisionYuvLightPercent != 0 && nightVisionYuvLightPercent != 100){
                    //ignore if camera light is switching
                    triggerCounter = 0;
                    motion = false;
                    // This is remembered so the next analysis, which still compares against a
                    // frame taken during the fade, keeps the doubled threshold and the extra
                    // trigger.
                    lastNightVisionActive = true;
                }
                else
                {
                    lastNightVisionActive = false;
                }

                // Each further motion while the stop timer runs restarts it, extending the
                // recording by one more interval.
                if (App.Instance.VideoRecorderModelHolder.StopRecordTimer != null)
                {
                    if (motion && App.Instance.VideoRecorderModelHolder.StopRecordTimer.Enabled)
                    {
                        App.Instance.VideoRecorderModelHolder.StopRecordTimer.Stop();
                        App.Instance.VideoRecorderModelHolder.StopRecordTimer.Start();
                    }
                }
            }

            if (motion || DoSendThumb || DoSendSnapshot || DoStartRecording)
            {
                // An explicit recording request takes priority over motion. It is cleared only
                // when no recording is running, so it stays pending while one is.
                if (DoStartRecording && !IceLinkContext.Instance.IsRecording)
                {
                    DoStartRecording = false;

                    App.Instance.VideoRecorderModelHolder.TakeThumbAndStartRecording(vb);
                }
                else if (App.Instance.VideoRecorderModelHolder.IsMotionDetectionRunning && motion && !IceLinkContext.Instance.IsRecording)
                {
                    {
                        ServiceFunctions.LogWriteLine("OnPreviewFrame motion detected,sum > sumLevel----------------------------------------------------------------------------------------------");
                        // The stop timer is created once and reused. When it elapses, it calls
                        // StopRecordAndSendToMyDeviceInfo.
                        if (App.Instance.VideoRecorderModelHolder.StopRecordTimer == null)
                        {
                            App.Instance.VideoRecorderModelHolder.StopRecordTimer = new Timer();
                            App.Instance.VideoRecorderModelHolder.StopRecordTimer.AutoReset = false;
                            App.Instance.VideoRecorderModelHolder.StopRecordTimer.Elapsed += (o, e) =>
                            {
                                ServiceFunctions.LogWriteLine("Stop recording --------------------");
                                App.Instance.VideoRecorderModelHolder.StopRecordAndSendToMyDeviceInfo();
                            };
                        }
                        // Recording length after the last motion: 15 s for the Snapshot action, 2
                        // s for any other action.
                        if (App.Instance.MyDeviceInfo.motionDetectionAction == MotionDetectionActionEnum.Snapshot)
                        {
                            App.Instance.VideoRecorderModelHolder.StopRecordTimer.Interval = 15000;
                        }
                        else
                        {
                            App.Instance.VideoRecorderModelHolder.StopRecordTimer.Interval = 2000;
                        }
                        App.Instance.VideoRecorderModelHolder.StopRecordTimer.Stop();
                        App.Instance.VideoRecorderModelHolder.StopRecordTimer.Start();
                        App.Instance.VideoRecorderModelHolder.TakeThumbAndStartRecording(vb);

                        App.Instance.SignalRService.SendCamMessage(MotionOrBabyphoneEnum.Motion);
                    }
                }

                // A snapshot request is served independently of the branches above and cleared
                // once taken.
                if (DoSendSnapshot)
                {
                    DoSendSnapshot = false;

                    App.Instance.VideoRecorderModelHolder.TakePictureAndSendSnapshot(vb);
                }

                // Any trigger sends a thumb if the 10 s timer is idle and SignalR is connected.
                // DoSendThumb is cleared only here, so a thumb request stays pending while
                // disconnected.
                if (!motionDetectionSendThumbTimer.Enabled && App.Instance.SignalRService.ConnectionState == ConnectionState.Connected)
                {
                    motionDetectionSendThumbTimer.Start();

                    App.Instance.VideoRecorderModelHolder.TakePictureAndSendThumb(vb);
                    DoSendThumb = false;
                }

            }

            // Releases the analysis guard; every path after it was set reaches this line.
            calculate = false;




        }
    }
}

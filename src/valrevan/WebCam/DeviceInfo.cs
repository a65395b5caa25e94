/*
 * Holds one camera device's settings and status as public fields, plus two timers. The refresh
 * timer starts at construction and fires once after 24 minutes unless ResetTimer restarts it; it
 * then raises DeviceInfoElapsed with the device name. The live-time timer is created on first use
 * and, while on, adds one to liveCamTimeSec every second and saves the value through App.Instance.
 * Dispose stops and releases both timers.
 */
using System;
using System.Timers;

namespace valrevan.WebCam {
    public class DeviceInfo : MessageR, IDisposable {
        private System.Timers.Timer refreshTimer;
        private byte[] jpgThumb;
        private System.Timers.Timer liveCamTotalTimeTimer;
        public bool connected;
        public string token;
        public string name;
        public string deviceName;
        public int sdkVersion;
        public Rule rule;
        public CameraVersionEnum cameraVersion;
        public DriveEnum drive;
        public int appVersion;
        public string appVersion2;
        public int batteryCharche;
        public float batteryTemperature;
        public bool record { get; set; }
        public string errorMsg;
        public bool timerDeactivated;
        public bool motionDetection;
        public bool flash;
        /// <summary>
        /// volatile so that a read on one thread sees the latest write from another without a lock.
        /// </summary>
        public volatile NightVisionEnum nightVision2;
        public bool amp;
        public bool isInBackground;
        public bool audioOn;
        public bool inAppChanged;
        public bool inAppRestart;
        public bool restart;
        public bool setFromOptions;
        public bool inAppWrongAccount;
        public CameraPostion cameraPosition;
        public Resolution selectedResolution;
        public int cameraWidth;
        public int cameraHeight;
        public int selectedCompressionID;
        public int videoDuration;
        public double motionDetectionSensitivity;
        public float zoomPercent;
        public float zoomMax { get; set; }
        public float transX;
        public float transY;
        public int liveCamTimeSec;
        public MotionOrBabyphoneEnum motionOrBabyphone;
        public MotionDetectionActionEnum motionDetectionAction;
        public LibYuv.FilterMode avgScaleFilter;
        public int avgScaleTime = 0;
        public int avgScaleTime2 = 0;
        public bool restartCamera1;
        public string errorCamera;
        public event EventHandler<DeviceInfoElapsedArgs> DeviceInfoElapsed;
        public DeviceInfo() {
            if (refreshTimer == null) {
                refreshTimer = new System.Timers.Timer();
                refreshTimer.AutoReset = false;
                // 24 minutes, in milliseconds.
                refreshTimer.Interval = 24 * 60 * 1000;
                refreshTimer.Elapsed += RefreshTimer_Elapsed;
                refreshTimer.Start();
            }
        }
        /// <summary>
        /// Stopping and then starting begins a full new interval. This needs refreshTimer, so it
        /// must not be called after Dispose.
        /// </summary>
        public void ResetTimer() {
            refreshTimer.Stop();
            refreshTimer.Start();
        }
        /// <summary>
        /// Elapsed runs on a thread-pool thread, so the count, the log line and the save all happen
        /// there. Turning the timer off keeps the total, and the next start resumes counting from
        /// it.
        /// </summary>
        public void SetLiveCamTotalTimeTimerOn(bool timerOn) {
            if (liveCamTotalTimeTimer == null) {
                liveCamTotalTimeTimer = new System.Timers.Timer();
                liveCamTotalTimeTimer.Interval = 1000;
                liveCamTotalTimeTimer.AutoReset = true;
                liveCamTotalTimeTimer.Elapsed += (o, e) => {
                    liveCamTimeSec++;
                    ServiceFunctions.LogWriteLine("liveCamTimeSec: " + this.liveCamTimeSec + ", DeviceName: " + this.deviceName);
                    App.Instance.SaveMyDeviceInfoLiveCamTimeSec();
                };
            }
            if (timerOn) {
                liveCamTotalTimeTimer.Start();
            } else {
                liveCamTotalTimeTimer.Stop();
            }
        }
        /// <summary>
        /// With AutoReset false the timer has already stopped, so the event fires once per start.
        /// </summary>
        private void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e) {
            refreshTimer.Stop();
            DeviceInfoElapsed?.Invoke(this, new DeviceInfoElapsedArgs(this.deviceName));
        }
        /// <summary>
        /// Keeps the array reference as given; the same array comes back from GetJpgBuf.
        /// </summary>
        public void SetJpgBuf(byte[] jpgBuf) {
            jpgThumb = jpgBuf;
        }
        public byte[] GetJpgBuf() {
            return jpgThumb;
        }
        public class DeviceInfoElapsedArgs : EventArgs {
            public string DeviceName { get; private set;}
            public DeviceInfoElapsedArgs(string deviceName) : base() {
                this.DeviceName = deviceName;
            }
        }
        /// <summary>
        /// Each timer is set to null after disposal, so a second Dispose call does nothing.
        /// </summary>
        public void Dispose() {
            if (refreshTimer != null) {
                refreshTimer.Stop();
                refreshTimer.Dispose();
                refreshTimer = null;
            }
            if (liveCamTotalTimeTimer != null) {
                liveCamTotalTimeTimer.Stop();
                liveCamTotalTimeTimer.Dispose();
                liveCamTotalTimeTimer = null;
            }
        }
        public class LiveCamTimerArgs : EventArgs {
            public int liveCamTimeSec { get; private set; }
            public LiveCamTimerArgs(int liveCamTimeSec) : base() {
                this.liveCamTimeSec = liveCamTimeSec; 
            }
        }
    }
    public abstract class DeviceInfoItemBase {
        public DeviceInfo DeviceInfo { get; set; }
        public string DeviceName { get; set; }
        public abstract double Zoom { get; set; }
        public abstract float ZoomMax { get; set; }
        public abstract float TransX { get; set; }
        public abstract float TransY { get; set; }
    }
}

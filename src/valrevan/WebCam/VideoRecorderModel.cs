/*
 * The view model behind the local camera screen: it exposes bindable labels, icons and button
 * states through PropertyChanged, and it drives the camera, recording and motion detection through
 * IceLinkContext.Instance and App.Instance. Device-info updates arrive through OnUpdateDeviceInfos
 * on the main thread. They sync the detection and record flags, apply flash, night vision,
 * amplifier and zoom, and then UpdateUI rebuilds every label. Motion detection starts after a
 * ten-second countdown with one-second ticks. Recording starts in TakeThumbAndStartRecording once
 * a thumbnail JPEG exists, and stops through StopRecord, which is called from the duration
 * counter, a seven-second one-shot timer, device info or the user. Frame captures share one ARGB
 * buffer under argbLock, while StoppingLock and the startStop event make a stop wait until about
 * four seconds after the last start.
 */
using FM.IceLink.AudioProcessing;
using valrevan.WebCam.Controls;
using valrevan.WebCam.Droid;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    /// <summary>
    /// Overrides TransX, TransY, ZoomMax and Zoom from DeviceInfoItemBase and raises
    /// PropertyChanged itself for every bindable value, so derived properties such as icon sources
    /// must be notified by hand next to the value they depend on.
    /// </summary>
    public class VideoRecorderModel : DeviceInfoItemBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until the first LoadPinPanVideo call builds it, which is why
        /// OnUpdateDeviceInfos calls SetLastValues through a null-conditional.
        /// </summary>
        public PinchPanVideo pinchPanVideo;
        /// <summary>
        /// Starts true and is overwritten with GlobalOptions.productTimerPurchased on every
        /// UpdateUI.
        /// </summary>
        bool timerOnEnabled = true;
        string lblMotionDetectionDescription;
        View localCameraView;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// IsTimerOn and TimerOnSource both read GlobalOptions directly and have no backing field
        /// here, so after the option is saved both names must be raised by hand, or bound views
        /// keep showing the old state and icon.
        /// </summary>
        public void UpdateGlobalOptionIsTimerOn()
        {
            App.Instance.SaveGlobalOptions();
            App.Instance.UpdateDetectionTimer();
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsTimerOn"));
                PropertyChanged(this, new PropertyChangedEventArgs("TimerOnSource"));
            }
        }

        string lblMotionStartTimeTxt;
        MotionOrBabyphoneEnum motionOrBabyphone;
        bool lblMotionStartIsVisible;
        string lblMotionDetectionOnTxt;
        bool lblMotionDetectionOnIsVisible;
        string btnMotionIconSource;
        bool btnMotionIsEnabled = true;
        string lblRecTimeTxt;
        bool lblRecIsVisible;
        bool record;
        /// <summary>
        /// Volatile because this flag has no lock and may be written and read on different threads;
        /// each read then sees the latest write.
        /// </summary>
        volatile bool nightVisionYuvLight;
        NightVisionEnum nightVision2;
        bool ampOn;
        bool flash;
        bool btnRecIsEnabled = true;
        bool btnShIsEnabled = true;
        bool btnNightVisionIsEnabled = true;
        bool btnAmpIsEnabled = true;
        bool btnFlashIsEnabled = true;
        /// <summary>
        /// One frame's pixels at 4 bytes each; reused by all three capture methods, and it is only
        /// read or replaced while argbLock is held.
        /// </summary>
        byte[] argb;
        readonly object argbLock = new object();

        /// <summary>
        /// Only wires events and builds the timers; none is started here. Both App events are
        /// raised outside this class, and both handlers switch to the main thread before touching
        /// bound properties.
        /// </summary>
        public VideoRecorderModel()
        {
            App.Instance.OnUpdateConnectionStateMyDevice += App_Instance_OnUpdateConnectionStateMyDevice;
            App.Instance.OnUpdateDeviceInfos += App_Instance_OnUpdateDeviceInfos;
            MotionDetectionRecorderTimer = new System.Timers.Timer();
            // One-shot: after 7000 ms MotionDetectionTimer_Elapsed stops the recording once and
            // the timer does not rearm itself.
            MotionDetectionRecorderTimer.Interval = 7000;
            MotionDetectionRecorderTimer.AutoReset = false;
            MotionDetectionRecorderTimer.Elapsed += MotionDetectionTimer_Elapsed;
            motionDetectionRecorderCameraStopTimer = new System.Timers.Timer();
            // Repeats once the interval is set; StartRecord sets 1000 ms and restarts it, so
            // CameraTimer_Elapsed counts whole seconds of the current recording.
            motionDetectionRecorderCameraStopTimer.AutoReset = true;
            motionDetectionRecorderCameraStopTimer.Elapsed += CameraTimer_Elapsed;
        }

        /// <summary>
        /// Builds the pinch and pan handler only once; later calls do nothing, so a second grid
        /// passed in is ignored.
        /// </summary>
        public void LoadPinPanVideo(Grid gridMain)
        {
            if (pinchPanVideo == null)
            {
                DeviceInfo = App.Instance.MyDeviceInfo;
                // The first callback copies the current TransX, TransY and Zoom into MyDeviceInfo
                // and sends it; the second pushes the same values straight to the camera; the
                // third flips ButtonsEnabled, which shows or dims the controls.
                pinchPanVideo = new PinchPanVideo(this, send =>
                {
                    App.Instance.MyDeviceInfo.transX = TransX;
                    App.Instance.MyDeviceInfo.transY = TransY;
                    App.Instance.MyDeviceInfo.zoomPercent = (float)Zoom;
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }, () =>
                {
                    IceLinkContext.Instance.CameraZoom((float)Zoom, TransX, TransY);
                },
                () =>
                {
                    ButtonsEnabled = !ButtonsEnabled;
                });
                // Assigning Zoom here also calls CameraZoom and fills LblZoom, so the saved zoom
                // percent is on the camera and in the label before the handler is set up.
                Zoom = App.Instance.MyDeviceInfo.zoomPercent;
                pinchPanVideo.Ini(gridMain);
                pinchPanVideo.SetLastValues();
            }
        }

        /// <summary>
        /// Has no field of its own: it is true only while OpaHidden is exactly 1f, and setting it
        /// changes OpaHidden and IsNotClickable, which are what bound views react to. If
        /// App.OpaHidden were 1f, setting false would still read back true.
        /// </summary>
        public bool ButtonsEnabled
        {
            get
            {
                return OpaHidden == 1f;
            }
            set
            {
                if (value)
                {
                    OpaHidden = 1f;
                    IsNotClickable = false;
                }
                else
                {
                    OpaHidden = App.OpaHidden;
                    IsNotClickable = true;
                }
            }
        }

        /// <summary>
        /// The value lives in App.Instance.GlobalOptions; assigning the current value does nothing,
        /// and a real change clears timerDeactivated, saves and refreshes the detection timer, and
        /// sends both the global options and the device info.
        /// </summary>
        public bool IsTimerOn
        {
            get
            {
                return App.Instance.GlobalOptions.timerOn;
            }
            set
            {
                if (value != App.Instance.GlobalOptions.timerOn)
                {
                    App.Instance.GlobalOptions.timerOn = value;
                    App.Instance.MyDeviceInfo.timerDeactivated = false;
                    UpdateGlobalOptionIsTimerOn();
                    App.Instance.SendGlobalOptions();
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
        }
        public bool TimerOnEnabled
        {
            get
            {
                return timerOnEnabled;
            }

            set
            {
                if (value != timerOnEnabled)
                {
                    timerOnEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TimerOnEnabled"));
                }
            }
        }
        /// <summary>
        /// Derived from IsTimerOn; the empty setter lets a two-way binding write to it without
        /// effect.
        /// </summary>
        public string TimerOnSource
        {
            get
            {
                if (IsTimerOn)
                {
                    return "timerActive.png";
                }
                else
                {
                    return "timerInactive.png";
                }
            }
            set
            {
            }
        }
        public string LblMotionDetectionDescription
        {
            get
            {
                return lblMotionDetectionDescription;
            }
            set
            {
                if (value != lblMotionDetectionDescription)
                {
                    lblMotionDetectionDescription = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblMotionDetectionDescription"));
                }
            }
        }

        public View LocalCameraView
        {
            get
            {
                return localCameraView;
            }

            set
            {
                if (value != localCameraView)
                {
                    localCameraView = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LocalCameraView"));
                }
            }
        }

        public string LblMotionStartTimeTxt
        {
            get
            {
                return lblMotionStartTimeTxt;
            }

            set
            {
                if (value != lblMotionStartTimeTxt)
                {
                    lblMotionStartTimeTxt = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblMotionStartTimeTxt"));
                }
            }
        }

        /// <summary>
        /// LblBtnDetection is chosen from this value, so its change is raised here as well.
        /// </summary>
        public MotionOrBabyphoneEnum MotionOrBabyphone
        {
            get
            {
                return motionOrBabyphone;
            }

            set
            {
                if (value != motionOrBabyphone)
                {
                    motionOrBabyphone = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionOrBabyphone"));
                        PropertyChanged(this, new PropertyChangedEventArgs("LblBtnDetection"));
                    }
                }
            }
        }

        /// <summary>
        /// Copied from MyDeviceInfo at the end of UpdateUI; StopRecord reads
        /// MyDeviceInfo.motionDetectionAction directly instead of this property.
        /// </summary>
        public MotionDetectionActionEnum MotionDetectionAction { get; private set; }

        public string LblBtnDetection
        {
            get
            {
                if (MotionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                {
                    return App.Instance.GetTranslation("lblBtnMotionDetection");
                }
                else
                {
                    return App.Instance.GetTranslation("lblBtnBabyphoneDetection");
                }
            }
        }

        public bool LblMotionStartIsVisible
        {
            get
            {
                return lblMotionStartIsVisible;
            }

            set
            {
                if (value != lblMotionStartIsVisible)
                {
                    lblMotionStartIsVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblMotionStartIsVisible"));
                }
            }
        }

        public string LblMotionDetectionOnTxt
        {
            get
            {
                return lblMotionDetectionOnTxt;
            }

            set
            {
                if (value != lblMotionDetectionOnTxt)
                {
                    lblMotionDetectionOnTxt = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblMotionDetectionOnTxt"));
                }
            }
        }
        public bool LblMotionDetectionOnIsVisible
        {
            get
            {
                return lblMotionDetectionOnIsVisible;
            }

            set
            {
                if (value != lblMotionDetectionOnIsVisible)
                {
                    lblMotionDetectionOnIsVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblMotionDetectionOnIsVisible"));
                }
            }
        }

        public string BtnMotionIconSource
        {
            get
            {
                return btnMotionIconSource;
            }

            set
            {
                if (value != btnMotionIconSource)
                {
                    btnMotionIconSource = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnMotionIconSource"));
                }
            }
        }

        public bool BtnMotionIsEnabled
        {
            get
            {
                return btnMotionIsEnabled;
            }

            set
            {
                if (value != btnMotionIsEnabled)
                {
                    btnMotionIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnMotionIsEnabled"));
                }
            }
        }

        public string LblRecTimeTxt
        {
            get
            {
                return lblRecTimeTxt;
            }

            set
            {
                if (value != lblRecTimeTxt)
                {
                    lblRecTimeTxt = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblRecTimeTxt"));
                }
            }
        }

        /// <summary>
        /// LblResolution has no backing field, so callers must use this after camera size or
        /// Orientation changes for bound views to refresh.
        /// </summary>
        public void RefreshLblResolution()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblResolution"));
        }
        public string LblResolution
        {
            get
            {
                string s = "";
                // Orientation 2 swaps the order: with cameraWidth 640 and cameraHeight 480 it
                // gives "480*640", any other value gives "640*480".
                if (Orientation == 2)
                {
                    s = App.Instance.MyDeviceInfo.cameraHeight.ToString() + "*" + App.Instance.MyDeviceInfo.cameraWidth.ToString();
                }
                else
                {
                    s = App.Instance.MyDeviceInfo.cameraWidth.ToString() + "*" + App.Instance.MyDeviceInfo.cameraHeight.ToString();
                }
                return s;
            }
        }

        public bool LblRecIsVisible
        {
            get
            {
                return lblRecIsVisible;
            }

            set
            {
                if (value != lblRecIsVisible)
                {
                    lblRecIsVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblRecIsVisible"));
                }
            }
        }

        /// <summary>
        /// The model's own record flag, separate from IceLinkContext.Instance.IsRecording; it
        /// becomes true only in StartRecord after the camera reports a started recording.
        /// BtnRecIconSource is derived from it and is raised too.
        /// </summary>
        public bool Record
        {
            get
            {
                return record;
            }

            set
            {
                if (value != record)
                {
                    record = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Record"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnRecIconSource"));
                }
            }
        }

        public bool BtnRecIsEnabled
        {
            get
            {
                return btnRecIsEnabled;
            }

            set
            {
                if (value != btnRecIsEnabled)
                {
                    btnRecIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnRecIsEnabled"));
                }
            }
        }

        public bool BtnShIsEnabled
        {
            get
            {
                return btnShIsEnabled;
            }

            set
            {
                if (value != btnShIsEnabled)
                {
                    btnShIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnShIsEnabled"));
                }
            }
        }

        public string BtnRecIconSource
        {
            get
            {
                if (Record)
                {
                    return "recActive.png";
                }
                else
                {
                    return "rec.png";
                }
            }
        }
        /// <summary>
        /// Plain volatile flag with no change notification, so bindings to it never refresh on
        /// their own.
        /// </summary>
        public bool NightVisionYuvLight
        {
            get
            {
                return nightVisionYuvLight;
            }
            set
            {
                nightVisionYuvLight = value;
            }
        }

        /// <summary>
        /// The icon is raised only on a real change, but SaveMyDeviceInfoNightVision runs on every
        /// assignment, including each device-info update that writes the same value.
        /// </summary>
        public NightVisionEnum NightVision2
        {
            get
            {
                return nightVision2;
            }

            set
            {
                if (value != nightVision2)
                {
                    nightVision2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NightVision2"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnNightVisionIconSource"));
                }
                App.Instance.SaveMyDeviceInfoNightVision(value);
            }
        }

        public string BtnNightVisionIconSource
        {
            get
            {
                // Values outside the three cases give null, which leaves the bound image without a
                // source.
                switch (nightVision2)
                {
                    case NightVisionEnum.on:
                        return "nightvisionActive.png";
                    case NightVisionEnum.auto:
                        return "nightvisionAuto.png";
                    case NightVisionEnum.off:
                        return "nightvision.png";
                    default:
                        return null;
                }
            }
        }

        public bool BtnNightVisionIsEnabled
        {
            get
            {
                return btnNightVisionIsEnabled;
            }

            set
            {
                if (value != btnNightVisionIsEnabled)
                {
                    btnNightVisionIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnNightVisionIsEnabled"));
                }
            }
        }

        /// <summary>
        /// On a real change the audio capture is restarted with the new value, but only when a
        /// local camera media exists; the value is persisted on every assignment either way.
        /// </summary>
        public bool AmpOn
        {
            get
            {

                return ampOn;
            }

            set
            {
                if (value != ampOn)
                {
                    ampOn = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AmpOn"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnAmpIconSource"));
                    if (IceLinkContext.Instance.LocalCameraMedia != null)
                    {
                        IceLinkContext.Instance.LocalCameraMedia.Cas.RestartCapture(value);
                    }
                }
                App.Instance.SaveMyDeviceInfoAmpOn(value);
            }
        }

        public string BtnAmpIconSource
        {
            get
            {
                if (ampOn)
                {
                    return "earActive.png";
                }
                else
                {
                    return "ear.png";
                }
            }
        }
        public bool BtnAmpIsEnabled
        {
            get
            {
                return btnAmpIsEnabled;
            }

            set
            {
                if (value != btnAmpIsEnabled)
                {
                    btnAmpIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnAmpIsEnabled"));
                }
            }
        }

        public bool Flash
        {
            get
            {
                return flash;
            }

            set
            {
                if (value != flash)
                {
                    flash = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Flash"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnFlashIconSource"));
                }
            }
        }
        public bool BtnFlashIsEnabled
        {
            get
            {
                return btnFlashIsEnabled;
            }

            set
            {
                if (value != btnFlashIsEnabled)
                {
                    btnFlashIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnFlashIsEnabled"));
                }
            }
        }

        public string BtnFlashIconSource
        {
            get
            {
                if (Flash)
                {
                    return "flashActive.png";
                }
                else
                {
                    return "flash.png";
                }
            }
        }

        /// <summary>
        /// Fields for the connection, naming, sensitivity, zoom and detection-countdown state bound
        /// below.
        /// </summary>
        string lblConnectionStateTxt;
        bool isNotClickable;
        float opaHidden;
        bool imgConnectedIsVisible;
        string name;
        string deviceStatus;
        bool progressConnectionIsVisible;
        double motionDetectionSensitivity;
        string lblMotionDetectionPercent;
        double zoom;
        string lblZoom;
        /// <summary>
        /// Created lazily on the first countdown and reused after that; it ticks every second.
        /// </summary>
        System.Timers.Timer timerUntilStartMotionDetection;
        /// <summary>
        /// Seconds left in the countdown: 10 when it starts, down to 0 when detection switches on,
        /// and -1 before any countdown has run.
        /// </summary>
        public int startMotionDetectionSec = -1;
        /// <summary>
        /// True only between the start of a countdown and its last tick, or until it is cancelled.
        /// </summary>
        bool isMotionDetectionStartTime;
        /// <summary>
        /// Volatile because the countdown tick sets it on a timer thread while UpdateUI reads it on
        /// the main thread.
        /// </summary>
        volatile bool isMotionDetectionRunning;

        public string LblConnectionStateTxt
        {
            get
            {
                return lblConnectionStateTxt;
            }
            set
            {
                if (value != lblConnectionStateTxt)
                {
                    lblConnectionStateTxt = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblConnectionStateTxt"));
                }
            }
        }
        public bool IsNotClickable
        {
            get
            {
                return isNotClickable;
            }

            set
            {
                if (value != isNotClickable)
                {
                    isNotClickable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotClickable"));
                }
            }
        }
        public float OpaHidden
        {
            get
            {
                return opaHidden;
            }

            set
            {
                if (value != opaHidden)
                {
                    opaHidden = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OpaHidden"));
                }
            }
        }
        public bool ImgConnectedIsVisible
        {
            get
            {
                return imgConnectedIsVisible;
            }

            set
            {
                if (value != imgConnectedIsVisible)
                {
                    imgConnectedIsVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ImgConnectedIsVisible"));
                }
            }
        }

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                if (value != name)
                {
                    name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }

        public string DeviceStatus
        {
            get
            {
                return deviceStatus;
            }

            set
            {
                if (value != deviceStatus)
                {
                    deviceStatus = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DeviceStatus"));
                }
            }
        }

        public bool ProgressConnectionIsVisible
        {
            get
            {
                return progressConnectionIsVisible;
            }

            set
            {
                if (value != progressConnectionIsVisible)
                {
                    progressConnectionIsVisible = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressConnectionIsVisible"));
                }
            }
        }
        /// <summary>
        /// Setting it also rebuilds LblMotionDetectionPercent before raising its own change, so
        /// both labels stay in step.
        /// </summary>
        public double MotionDetectionSensitivity
        {
            get
            {
                return motionDetectionSensitivity;
            }

            set
            {
                if (value != motionDetectionSensitivity)
                {
                    motionDetectionSensitivity = value;
                    // Integer arithmetic keeps only the whole-number part of value: 37.5 gives
                    // (int)3750 / 100 = 37, so "37%"; 0.42 gives 42 / 100 = 0, so "0%".
                    LblMotionDetectionPercent = ((int)(value * 100) / 100).ToString() + "%";
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionDetectionSensitivity"));
                    }
                }
            }
        }
        public string LblMotionDetectionPercent
        {
            get
            {
                return lblMotionDetectionPercent;
            }

            set
            {
                if (value != lblMotionDetectionPercent)
                {
                    lblMotionDetectionPercent = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblMotionDetectionPercent"));
                    }
                }
            }
        }
        /// <summary>
        /// A copy of LblZoom taken on each Zoom assignment, without change notification.
        /// </summary>
        public string ZoomMultiplicator { get; private set; }
        public override float TransX { get; set; }
        public override float TransY { get; set; }
        /// <summary>
        /// Holds the zoom percent last received from device info; OnUpdateDeviceInfos assigns it
        /// just before Zoom.
        /// </summary>
        public double ZoomSetFromCode { get; set; }
        /// <summary>
        /// Read-only in practice: the getter asks the camera for its maximum zoom, and any
        /// assignment throws.
        /// </summary>
        public override float ZoomMax
        {
            get => IceLinkContext.Instance.GetCameraMaxZoom();
            set => throw new Exception("Not implemented");
        }

        /// <summary>
        /// The camera call and the label run on every assignment, even with an unchanged value, so
        /// assigning the same zoom still reapplies the current TransX and TransY; only the Zoom
        /// notification depends on a change.
        /// </summary>
        public override double Zoom
        {
            get
            {
                return zoom;
            }

            set
            {
                IceLinkContext.Instance.CameraZoom((float)value, TransX, TransY);
                // Zoom is a percent, so it is divided by 100 before the factor lookup; the label
                // keeps one decimal, so a factor of 2.5 shows "2.5X" and 2 shows "2.0X".
                var factor = IceLinkContext.Instance.GetCameraZoomFactor(value / 100);
                LblZoom = String.Format("{0:0.0}{1}", factor, "X");
                ZoomMultiplicator = LblZoom;
                if (value != zoom)
                {
                    zoom = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Zoom"));
                    }
                }
            }
        }
        /// <summary>
        /// IsEnabledZoom has no backing field, so its change is raised together with this label
        /// whenever a new zoom factor changes the text.
        /// </summary>
        public string LblZoom
        {
            get
            {
                return lblZoom;
            }

            set
            {
                if (value != lblZoom)
                {
                    lblZoom = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblZoom"));
                        PropertyChanged(this, new PropertyChangedEventArgs("IsEnabledZoom"));
                    }
                }
            }
        }
        public bool IsEnabledZoom
        {
            get
            {
                // Zoom counts as unavailable only when the camera reports -1f as its maximum zoom.
                return IceLinkContext.Instance.GetCameraMaxZoom() != -1f;
            }
        }


        /// <summary>
        /// Rebuilds all labels, icons and visibility flags from the detection flags,
        /// IceLinkContext.Instance.IsRecording and MyDeviceInfo. Each call shown in this class runs
        /// on the main thread, either through Device.BeginInvokeOnMainThread or inside such a
        /// block, because the setters raise PropertyChanged for bound views.
        /// </summary>
        public void UpdateUI()
        {
            // Idle means neither counting down nor running; only then are the countdown and the
            // detection-on labels both hidden, and the recording text depends only on whether the
            // camera records.
            if (!IsMotionDetectionRunning && !isMotionDetectionStartTime)
            {
                LblMotionStartIsVisible = false;
                LblMotionDetectionOnIsVisible = false;
                if (IceLinkContext.Instance.IsRecording)
                {
                    ShowRecText();
                }
                else
                {
                    LblRecIsVisible = false;
                }
                // The icon branches read the MotionOrBabyphone property, which is copied from
                // MyDeviceInfo only at the end of this method, while the texts below read
                // MyDeviceInfo.motionOrBabyphone directly.
                if (MotionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                {
                    BtnMotionIconSource = "motionInactive.png";
                }
                else
                {
                    BtnMotionIconSource = "babyphone.png";
                }
            }
            else
            {
                if (MotionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                {
                    BtnMotionIconSource = "motionActive.png";
                }
                else
                {
                    BtnMotionIconSource = "babyphoneActive.png";
                }

                // Priority while active: the countdown label wins over the recording text, and the
                // recording text wins over the detection-on text, so only one of the three is
                // visible at a time.
                if (isMotionDetectionStartTime)
                {
                    LblMotionStartIsVisible = true;
                    LblMotionDetectionOnIsVisible = false;
                    LblRecIsVisible = false;
                    if (App.Instance.MyDeviceInfo.motionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                    {
                        LblMotionStartTimeTxt = App.Instance.GetTranslation("startMotionDetectionTime", startMotionDetectionSec.ToString());
                    }
                    else
                    {
                        LblMotionStartTimeTxt = App.Instance.GetTranslation("startBabyphoneDetectionTime", startMotionDetectionSec.ToString());
                    }
                }
                else if (IceLinkContext.Instance.IsRecording)
                {
                    LblMotionStartIsVisible = false;
                    LblMotionDetectionOnIsVisible = false;
                    ShowRecText();
                }
                else
                {
                    LblMotionStartIsVisible = false;
                    LblRecIsVisible = false;
                    if (IsMotionDetectionRunning)
                    {
                        LblMotionDetectionOnIsVisible = true;

                        if (App.Instance.MyDeviceInfo.motionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                        {
                            LblMotionDetectionOnTxt = App.Instance.GetTranslation("motionDetectionOn");

                        }
                        else
                        {
                            LblMotionDetectionOnTxt = App.Instance.GetTranslation("babyphoneDetectionOn");
                        }
                    }
                    else
                    {
                        LblMotionDetectionOnIsVisible = false;
                    }
                }
            }
            LblConnectionStateTxt = App.Instance.GetConnectionStateText();
            // The connected image and the progress indicator are always opposites.
            if (App.Instance.IsConnectedMyDevice)
            {
                ImgConnectedIsVisible = true;
                ProgressConnectionIsVisible = false;
            }
            else
            {
                ImgConnectedIsVisible = false;
                ProgressConnectionIsVisible = true;
            }
            Name = App.Instance.MyDeviceInfo.name;
            if (App.Instance.MyDeviceInfo.motionOrBabyphone == MotionOrBabyphoneEnum.Motion)
            {
                LblMotionDetectionDescription = App.Instance.GetTranslation("lblMotionDetectionDescription");
            }
            else
            {
                LblMotionDetectionDescription = App.Instance.GetTranslation("lblBabyphoneDescription");
            }
            string s = "";
            // hh shows only the hours part of the span: 5400 s prints "01:30", and 90000 s (25 h)
            // prints "01:00" because the day is dropped.
            TimeSpan ts = TimeSpan.FromSeconds(App.Instance.MyDeviceInfo.liveCamTimeSec);
            // Without the live camera purchase the label shows used time over licensed time, for
            // example "01:30/02:00"; with it only the used time.
            if (!App.Instance.GlobalOptions.productLiveCamPurchased)
            {
                s = App.Instance.GetTranslation("lblLiveCameraTime", ts.ToString("hh\\:mm") + "/" + App.Instance.LiveLicenseTime.ToString("hh\\:mm"));
            }
            else
            {
                s = App.Instance.GetTranslation("lblLiveCameraTime", ts.ToString("hh\\:mm"));
            }
            DeviceStatus = s;
            TimerOnEnabled = App.Instance.GlobalOptions.productTimerPurchased;
            MotionOrBabyphone = App.Instance.MyDeviceInfo.motionOrBabyphone;
            MotionDetectionAction = App.Instance.MyDeviceInfo.motionDetectionAction;
        }

        /// <summary>
        /// Shows the seconds counted so far against the configured videoDuration, for example 12 of
        /// 30, and logs the resulting text.
        /// </summary>
        void ShowRecText()
        {
            LblRecIsVisible = true;
            LblRecTimeTxt = App.Instance.GetTranslation("recTime", ActualCameraTimerTime.ToString(), App.Instance.MyDeviceInfo.videoDuration.ToString());
            ServiceFunctions.LogWriteLine("ShowRecText: " + LblRecTimeTxt);
        }

        /// <summary>
        /// No equality check: every assignment persists the flag through
        /// SaveMyDeviceInfoMotionDetection and raises the change, including the ones made on each
        /// device-info update.
        /// </summary>
        public bool IsMotionDetectionRunning
        {
            get
            {
                return isMotionDetectionRunning;
            }

            set
            {
                isMotionDetectionRunning = value;
                App.Instance.SaveMyDeviceInfoMotionDetection(isMotionDetectionRunning);
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("IsMotionDetectionRunning"));
                }
            }
        }

        /// <summary>
        /// Applies a device-info update to this model. Devices with the Viewer rule skip it
        /// entirely; everything else runs in one queued block on the main thread, so its property
        /// changes reach bound views on that thread.
        /// </summary>
        private void App_Instance_OnUpdateDeviceInfos(object sender, EventArgs e)
        {
            if (App.Instance.MyDeviceInfo.rule == Rule.Viewer)
            {
                return;
            }
            // The awaits let the main thread keep running while StopRecord and the delayed send
            // work on the thread pool; the rest of the block then continues.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Both conditions together mean the model is running but device info now says
                // detection is off, so detection is turned off and any recording stopped, and the
                // result is reported back.
                if (IsMotionDetectionRunning != App.Instance.MyDeviceInfo.motionDetection && !App.Instance.MyDeviceInfo.motionDetection)
                {
                    // if false, motionDetectionRunning = false
                    IsMotionDetectionRunning = false;
                    // stop recording if running
                    Record = false;
                    // MyDeviceInfo.record is cleared before the stop so the device info sent
                    // afterwards already carries false.
                    App.Instance.MyDeviceInfo.record = false;
                    await StartStopRecordingAsync(App.Instance.MyDeviceInfo.record);
                    await Task.Run(() =>
                    {
                        // The send runs on the thread pool after a 500 ms pause, so the main
                        // thread isn't held during either.
                        ServiceFunctions.Sleep(500);
                        App.Instance.SendMyDeviceInfoAndSaveLocal();
                    });
                }
                else
                {
                    // Otherwise the remote detection flag is adopted as is, and the recording is
                    // started or stopped only when the model's Record differs from the remote one.
                    IsMotionDetectionRunning = App.Instance.MyDeviceInfo.motionDetection;
                    if (Record != App.Instance.MyDeviceInfo.record)
                    {
                        Record = App.Instance.MyDeviceInfo.record;
                        await StartStopRecordingAsync(App.Instance.MyDeviceInfo.record);
                    }
                }
                // Once detection runs, any countdown still pending is cancelled so its tick can't
                // switch detection on a second time.
                if (IsMotionDetectionRunning)
                {
                    startMotionDetectionSec = 0;
                    isMotionDetectionStartTime = false;
                    if (timerUntilStartMotionDetection != null)
                    {
                        timerUntilStartMotionDetection.Stop();
                    }
                }
                UpdateUI();

                // The Flash setter only notifies bindings, so the light and night vision are
                // switched on the camera directly before the bindable values are updated.
                IceLinkContext.Instance.FlashLightOnOff(App.Instance.MyDeviceInfo.flash);
                IceLinkContext.Instance.NightVisionOnOff(App.Instance.MyDeviceInfo.nightVision2);
                Flash = App.Instance.MyDeviceInfo.flash;
                NightVision2 = App.Instance.MyDeviceInfo.nightVision2;
                AmpOn = App.Instance.MyDeviceInfo.amp;
                MotionDetectionSensitivity = App.Instance.MyDeviceInfo.motionDetectionSensitivity;
                // TransX and TransY are set before Zoom because the Zoom setter passes the current
                // pan values to CameraZoom.
                TransX = App.Instance.MyDeviceInfo.transX;
                TransY = App.Instance.MyDeviceInfo.transY;
                ZoomSetFromCode = App.Instance.MyDeviceInfo.zoomPercent;
                Zoom = App.Instance.MyDeviceInfo.zoomPercent;
                pinchPanVideo?.SetLastValues();
            });
        }

        /// <summary>
        /// A true value does not call StartRecord; it only raises the DoStartRecording flag on
        /// IceLinkContext.Instance.MotionDetection. False runs StopRecord on the thread pool
        /// because StopRecord can block for up to about four seconds waiting on startStop.
        /// </summary>
        public async Task StartStopRecordingAsync(bool record)
        {

            if (record)
            {
                IceLinkContext.Instance.MotionDetection.DoStartRecording = true;
            }
            else
            {
                await Task.Run(() =>
                {
                    StopRecord();
                });
            }
        }

        /// <summary>
        /// Connection changes only affect the labels, so a full UpdateUI on the main thread is
        /// enough.
        /// </summary>
        private void App_Instance_OnUpdateConnectionStateMyDevice(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// Works as a toggle. When idle it starts a ten-second countdown; during a countdown or
        /// while detection runs, it cancels everything, turns detection and recording off and
        /// reports it. This method itself doesn't call UpdateUI; the countdown label first appears
        /// on the next tick, one second later.
        /// </summary>
        public async Task StartMotionDetectionTimerOrStopMotionDetectionAsync()
        {
            if (!isMotionDetectionStartTime && !IsMotionDetectionRunning)
            {
                isMotionDetectionStartTime = true;
                startMotionDetectionSec = 10;
                if (timerUntilStartMotionDetection == null)
                {
                    timerUntilStartMotionDetection = new System.Timers.Timer();
                    timerUntilStartMotionDetection.Interval = 1000;
                    timerUntilStartMotionDetection.AutoReset = true;
                    timerUntilStartMotionDetection.Elapsed += TimerMotionDetection_Elapsed;
                }
                // Stop before Start restarts the interval on a reused timer, so the first tick
                // always comes a full second after this call.
                timerUntilStartMotionDetection.Stop();
                timerUntilStartMotionDetection.Start();
            }
            else
            {
                if (timerUntilStartMotionDetection != null)
                {
                    timerUntilStartMotionDetection.Stop();
                }
                if (IsMotionDetectionRunning)
                {
                    // timerDeactivated is set only when detection was actually running, not when a
                    // countdown is cancelled.
                    App.Instance.MyDeviceInfo.timerDeactivated = true;
                }
                isMotionDetectionStartTime = false;
                IsMotionDetectionRunning = false;
                App.Instance.MyDeviceInfo.motionDetection = false;
                Record = false;
                App.Instance.MyDeviceInfo.record = false;
                await StartStopRecordingAsync(App.Instance.MyDeviceInfo.record);
                App.Instance.SendMyDeviceInfoAndSaveLocal();
            }
        }
        /// <summary>
        /// Runs on a timer thread once per second. Starting from 10, the tenth tick reaches 0,
        /// stops the timer, switches detection on and sends the device info; every tick queues
        /// UpdateUI so the label counts 9, 8, down to the detection-on text.
        /// </summary>
        void TimerMotionDetection_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            startMotionDetectionSec--;
            if (startMotionDetectionSec == 0)
            {
                if (timerUntilStartMotionDetection != null)
                {
                    timerUntilStartMotionDetection.Stop();
                }
                if (!IsMotionDetectionRunning)
                {
                    // Marks timerDeactivated only if detection wasn't already running when the
                    // countdown ended.
                    App.Instance.MyDeviceInfo.timerDeactivated = true;
                }
                isMotionDetectionStartTime = false;
                IsMotionDetectionRunning = true;
                App.Instance.MyDeviceInfo.motionDetection = true;
                App.Instance.SendMyDeviceInfoAndSaveLocal();
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// Expects data to hold w*h*4 ARGB bytes. It scales and rotates the frame with the shared
        /// matrix, then writes a quality-80 JPEG to the path. Any exception, for example a buffer
        /// too small for CopyPixelsFromBuffer, is logged and gives false; otherwise success is
        /// judged by whether the file exists afterwards.
        /// </summary>
        public static bool ConvertBitmapToJPEGFile(byte[] data, int w, int h, string thumbnailPathFileName, bool doScale)
        {
            Android.Graphics.Matrix matrix;
            float scale;
            float degrees;
            VideoRecorderModel.GetMatrixToTransformBmp(w, doScale, out matrix, out scale, out degrees);
            ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile thumbnailPathFileName: " + thumbnailPathFileName + " ,w:" + w.ToString() + " ,h:" + h.ToString() + ", rotoate: " + degrees.ToString() + ", scale: " + scale.ToString());
            using (var bmp = Android.Graphics.Bitmap.CreateBitmap(w, h, Android.Graphics.Bitmap.Config.Argb8888))
            {

                try
                {
                    ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile CreateBitmap successful");
                    bmp.CopyPixelsFromBuffer(Java.Nio.ByteBuffer.Wrap(data));
                    // The matrix may change the output size: with doScale and w 640 the frame is
                    // halved, and a 90 degree rotation then swaps width and height.
                    using (var bmp2 = Android.Graphics.Bitmap.CreateBitmap(bmp, 0, 0, w, h, matrix, true))
                    {
                        ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile CopyPixelsFromBuffer successful");
                        // FileMode.Create overwrites a file already at that path rather than
                        // failing.
                        using (var stream = new FileStream(thumbnailPathFileName, FileMode.Create))
                        {
                            bmp2.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 80, stream);
                            stream.Close();
                            ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile bmp.Compress successful");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile Error: " + ex.Message);
                    return false;
                }
            }
            if (File.Exists(thumbnailPathFileName))
            {
                ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile Successful");
                return true;
            }
            else
            {
                ServiceFunctions.LogWriteLine("ConvertBitmapToJPEGFile Not successful");
                return false;
            }
        }
        /// <summary>
        /// PostScale then PostRotate means the scale is applied first, then the rotation from
        /// MainActivity.GetOrientationDegree. With doScale the width is brought to 320: w 640 gives
        /// scale 0.5, so 640x480 becomes 320x240 before rotating; without doScale the scale stays
        /// 1.
        /// </summary>
        public static void GetMatrixToTransformBmp(int w, bool doScale, out Android.Graphics.Matrix matrix, out float scale, out float degrees)
        {
            matrix = new Android.Graphics.Matrix();
            scale = 1f;
            if (doScale)
            {
                scale = 320f / w;
            }
            matrix.PostScale(scale, scale);
            degrees = MainActivity.GetOrientationDegree();
            matrix.PostRotate(degrees);
        }
        /// <summary>
        /// The in-memory version of ConvertBitmapToJPEGFile with the same scale and rotation;
        /// jpgBuffer stays null when it returns false.
        /// </summary>
        private bool ConvertBitmapToJPEG(byte[] data, int w, int h, out byte[] jpgBuffer, bool doScale)
        {
            jpgBuffer = null;
            Android.Graphics.Matrix matrix;
            float scale;
            float degrees;
            VideoRecorderModel.GetMatrixToTransformBmp(w, doScale, out matrix, out scale, out degrees);
            ServiceFunctions.LogWriteLine("ConvertBitmapToJPEG:  ,w:" + w.ToString() + " ,h:" + h.ToString() + ", rotoate: " + degrees.ToString() + ", scale: " + scale.ToString());
            using (var bmp = Android.Graphics.Bitmap.CreateBitmap(w, h, Android.Graphics.Bitmap.Config.Argb8888))
            {
               
                try
                {
                    ServiceFunctions.LogWriteLine("ConvertBitmapToJPEG CreateBitmap successful");
                    bmp.CopyPixelsFromBuffer(Java.Nio.ByteBuffer.Wrap(data));
                    using (var bmp2 = Android.Graphics.Bitmap.CreateBitmap(bmp, 0, 0, w, h, matrix, true))
                    {
                        ServiceFunctions.LogWriteLine("ConvertBitmapToJPEG CopyPixelsFromBuffer successful");
                        using (MemoryStream stream = new MemoryStream())
                        {
                            bmp2.Compress(Android.Graphics.Bitmap.CompressFormat.Jpeg, 80, stream);
                            // Compress leaves the stream position at the end, so it is moved back
                            // to 0 before the bytes are read into jpgBuffer.
                            stream.Position = 0;
                            jpgBuffer = new byte[(int)stream.Length];
                            stream.Read(jpgBuffer, 0, (int)stream.Length);
                            stream.Close();
                            ServiceFunctions.LogWriteLine("ConvertBitmapToJPEG bmp.Compress successful");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("ConvertBitmapToJPEG Error: " + ex.Message);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Both paths are set by TakeThumbAndStartRecording for the next recording; StopRecord
        /// deletes the thumbnail if saving the video fails.
        /// </summary>
        public string VideoPathFileName { get; set; }
        public string ThumbnailPathFileName { get; set; }

        /// <summary>
        /// The IsRecording check runs before the background work, and the frame is converted later
        /// on the thread pool. Each start builds fresh names from DateTime.Now, stores the video
        /// and thumbnail paths, writes a scaled thumbnail, and calls StartRecord only if that
        /// thumbnail was written.
        /// </summary>
        public void TakeThumbAndStartRecording(FM.IceLink.VideoBuffer vb)
        {
            if (IceLinkContext.Instance.IsRecording)
                return;

            int w = vb.Width;
            int h = vb.Height;
            Task.Run(() =>
            {
                // One ARGB buffer, 4 bytes per pixel, is allocated on first use and then shared by
                // all three capture methods, one at a time. Example: 640x480 gives 1,228,800
                // bytes. It is allocated again when the frame size changes.
                bool res;
                lock (argbLock)
                {
                    if (argb == null || argb.Length != w * h * 4)
                    {
                        argb = new byte[w * h * 4];
                    }
                    VideoLib.YUV420SPToArgbSafe(vb, argb);
                    string fnThumb;
                    string fnVideo;
                    string fnThumbSh;
                    string fnSh;
                    ServiceFunctions.GetVideoAndThumbAndShFileName(out fnVideo, out fnThumb, out fnThumbSh, out fnSh, DateTime.Now);
                    VideoPathFileName = ServiceFunctionsDroid.GetLocalFolderSend() + fnVideo;
                    ThumbnailPathFileName = ServiceFunctionsDroid.GetLocalFolderSend() + fnThumb;
                    res = ConvertBitmapToJPEGFile(argb, w, h, ThumbnailPathFileName, true);
                }
                // StartRecord runs outside argbLock so the start, which waits on StoppingLock,
                // does not hold up other frame captures.
                if (res)
                {
                    StartRecord();
                    // Record is true only if the camera actually started recording, so device info
                    // reports the real outcome.
                    App.Instance.MyDeviceInfo.record = Record;
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            });
        }

        /// <summary>
        /// Does not check IsRecording, so a snapshot can be taken while a recording runs.
        /// </summary>
        public void TakePictureAndSendSnapshot(FM.IceLink.VideoBuffer vb)
        {
            int w = vb.Width;
            int h = vb.Height;
            Task.Run(() =>
            {
                bool res;
                string snapshotPathFileName;
                string thumbnailShPathFileName;
                lock (argbLock)
                {
                    if (argb == null || argb.Length != w * h * 4)
                    {
                        argb = new byte[w * h * 4];
                    }
                    VideoLib.YUV420SPToArgbSafe(vb, argb);
                    string fnThumb;
                    string fnVideo;
                    string fnThumbSh;
                    string fnSh;
                    ServiceFunctions.GetVideoAndThumbAndShFileName(out fnVideo, out fnThumb, out fnThumbSh, out fnSh, DateTime.Now);
                    snapshotPathFileName = ServiceFunctionsDroid.GetLocalFolderSend() + fnSh;
                    thumbnailShPathFileName = ServiceFunctionsDroid.GetLocalFolderSend() + fnThumbSh;
                    // The && means the full-size picture is written only if the thumbnail succeeded.
                    // Both must exist before the upload starts. Note that the snapshot uses the
                    // thumbSh and sh file names in its own locals, so a recording that is running
                    // keeps its VideoPathFileName and ThumbnailPathFileName.
                    res = ConvertBitmapToJPEGFile(argb, w, h, thumbnailShPathFileName, true) && ConvertBitmapToJPEGFile(argb, w, h, snapshotPathFileName, false);
                }
                // The upload runs outside argbLock so a slow upload does not block the next frame
                // conversion.
                if (res)
                {
                    App.Instance.UploadVideoFileAndSendNotifications(snapshotPathFileName, thumbnailShPathFileName);
                }

            });
        }

        /// <summary>
        /// Converts one frame to a scaled JPEG in memory and sends it to the device's group. If the
        /// conversion fails, jpgBuffer stays null and the log line shows an empty length. Wait()
        /// blocks this pool thread until the send completes and rethrows a failure as an
        /// AggregateException.
        /// </summary>
        public void TakePictureAndSendThumb(FM.IceLink.VideoBuffer vb)
        {
            int w = vb.Width;
            int h = vb.Height;
            Task.Run(() =>
            {
                byte[] jpgBuffer = null;
                lock (argbLock)
                {
                    if (argb == null || argb.Length != w * h * 4)
                    {
                        argb = new byte[w * h * 4];
                    }
                    VideoLib.YUV420SPToArgbSafe(vb, argb);

                    ConvertBitmapToJPEG(argb, w, h, out jpgBuffer, true);
                }
                ServiceFunctions.LogWriteLine("TakePictureAndSendThumb jpgBuffer.Length: " + jpgBuffer?.Length.ToString());
                App.Instance.SignalRService.SendThumbAsync(App.Instance.SignalRService.GroupName, App.GetUniqueDeviceName(), jpgBuffer).Wait();
            });
        }

        /// <summary>
        /// Stopped at the start of every StopRecord call, when one is set.
        /// </summary>
        public System.Timers.Timer StopRecordTimer { get; set; }

        /// <summary>
        /// One-shot 4000 ms timer started with each recording; when it fires it sets startStop,
        /// which releases a waiting StopRecord.
        /// </summary>
        System.Timers.Timer startStopTimer;
        /// <summary>
        /// Created unset on each successful start; StopRecord waits on it so a recording is not
        /// closed before about four seconds have passed.
        /// </summary>
        ManualResetEvent startStop;
        /// <summary>
        /// Held by StartRecord and by the Video branch of StopRecord, so a start and a stop never
        /// overlap, and a stop waiting on startStop also holds back a new start.
        /// </summary>
        public object StoppingLock = new Object();
        /// <summary>
        /// Starts the camera recording under StoppingLock. Only if that succeeds does it arm the
        /// four-second minimum, reset and start the seconds counter, and set Record. UpdateUI is
        /// queued either way, so a failed start still refreshes the labels.
        /// </summary>
        void StartRecord()
        {
            lock (StoppingLock)
            {
                if (IceLinkContext.Instance.StartRecord())
                {
                    startStop = new ManualResetEvent(false);
                    if (startStopTimer == null)
                    {
                        startStopTimer = new System.Timers.Timer();
                        startStopTimer.Interval = 4000;
                        startStopTimer.AutoReset = false;
                        // The handler reads the startStop field when it fires, so the timer built
                        // on the first start always sets the event of the latest start.
                        startStopTimer.Elapsed += (object o, System.Timers.ElapsedEventArgs e) =>
                        {
                            startStop.Set();
                        };
                    }
                    startStopTimer.Start();

                    motionDetectionRecorderCameraStopTimer.Interval = 1000;
                    ActualCameraTimerTime = 0;
                    motionDetectionRecorderCameraStopTimer.Start();
                    Record = true;
                }
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUI();
            });
        }
        /// <summary>
        /// Does nothing beyond stopping StopRecordTimer when the camera isn't recording, and in
        /// that case Record keeps its value. Every exception is logged and swallowed, so callers
        /// can't tell whether the stop worked.
        /// </summary>
        internal void StopRecord(bool forceStop=false)
        {
            try
            {
                if (StopRecordTimer != null)
                {
                    StopRecordTimer.Stop();
                }
                if (!IceLinkContext.Instance.IsRecording)
                {
                    return;
                }
                Record = false;
                // Only the Video action writes a video file. For the other actions,
                // stopping just halts the ShTimer.
                if (App.Instance.MyDeviceInfo.motionDetectionAction == MotionDetectionActionEnum.Video)
                {
                    lock (StoppingLock)
                    {
                        // With AutoReset off the timer's Enabled turns false after its single
                        // Elapsed, so this waits only for the rest of the four seconds: a stop 1.5
                        // s after the start waits about 2.5 s; forceStop skips the wait.
                        if (startStopTimer != null && startStopTimer.Enabled && !forceStop)
                        {
                            startStop?.WaitOne();
                        }
                        ServiceFunctions.LogWriteLine("StopRecord() VideoPathFileName: " + VideoPathFileName);
                        // Both timers stop before the recording is closed, so neither the seconds
                        // counter nor the seven-second timer can call StopRecord again for this
                        // recording.
                        if (motionDetectionRecorderCameraStopTimer != null)
                        {
                            motionDetectionRecorderCameraStopTimer.Stop();
                        }
                        if (MotionDetectionRecorderTimer != null)
                        {
                            MotionDetectionRecorderTimer.Stop();
                        }
                        IceLinkContext.Instance.LocalCameraMedia.ToggleVideoRecording();
                        IceLinkContext.Instance.CloseAudioRecording();
                        // If saving or queueing fails, the thumbnail is removed so no thumbnail is
                        // left without its video.
                        if (!IceLinkContext.Instance.SaveVideoAudioFilesAndAddToTranscodeQueue())
                        {
                            if (File.Exists(ThumbnailPathFileName))
                            {
                                File.Delete(ThumbnailPathFileName);
                            }
                        }
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            UpdateUI();
                        });
                    }
                }
                else
                {
                    if (IceLinkContext.Instance.ShTimer != null)
                    {
                        IceLinkContext.Instance.ShTimer.Stop();
                    }
                }
            }
            catch (Exception ex)
            {

                ServiceFunctions.LogWriteLine("StopRecord error " + ex.Message);
            }
        }
        /// <summary>
        /// The seven-second one-shot timer created in the constructor; its Elapsed handler is the
        /// method below.
        /// </summary>
        public System.Timers.Timer MotionDetectionRecorderTimer { get; set; }
        /// <summary>
        /// Reports Record after the stop: it is false when StopRecord got past its IsRecording
        /// check, otherwise the earlier value is sent.
        /// </summary>
        public void MotionDetectionTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            StopRecord();
            App.Instance.MyDeviceInfo.record = Record;
            App.Instance.SendMyDeviceInfoAndSaveLocal();
        }
        System.Timers.Timer motionDetectionRecorderCameraStopTimer;
        /// <summary>
        /// Seconds counted for the current recording; reset to 0 by StartRecord and shown by
        /// ShowRecText.
        /// </summary>
        public int ActualCameraTimerTime { get; set; }
        /// <summary>
        /// Runs on a timer thread once per second while a recording lasts and refreshes the
        /// recording label on every tick. The stop happens only on the tick where the count equals
        /// videoDuration exactly: with videoDuration 30, the thirtieth tick stops the recording.
        /// </summary>
        private void CameraTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ActualCameraTimerTime++;
            if (ActualCameraTimerTime == App.Instance.MyDeviceInfo.videoDuration)
            {
                if (IceLinkContext.Instance.IsRecording)
                {
                    // Captured before StopRecord because StopRecord sets Record to false.
                    bool wasRecording = Record;
                    StopRecord();
                    // A manual recording with detection off is continued: DoStartRecording is
                    // raised so a new segment starts. Otherwise the stop is final and device info
                    // reports record false.
                    if (wasRecording && !App.Instance.VideoRecorderModelHolder.IsMotionDetectionRunning)
                    {
                        IceLinkContext.Instance.MotionDetection.DoStartRecording = true;
                    }
                    else
                    {
                        App.Instance.MyDeviceInfo.record = false;
                        App.Instance.SendMyDeviceInfoAndSaveLocal();
                    }
                }
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// StopRecord runs on the caller's thread here and can block for up to about four seconds;
        /// device info then reports record false whatever the stop did.
        /// </summary>
        public void StopRecordAndSendToMyDeviceInfo()
        {
            StopRecord();
            App.Instance.MyDeviceInfo.record = false;
            App.Instance.SendMyDeviceInfoAndSaveLocal();
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateUI();
            });
        }

        /// <summary>
        /// Passed to StartCameraAndJoin as the preview container, so it has to be set before
        /// StartCamera.
        /// </summary>
        public AbsoluteLayout ALPreviewCamera { get; set; }

        public SkiaVUMeter VUMeter
        {
            get;
            internal set;
        }

        /// <summary>
        /// Read by LblResolution; it raises no change, so RefreshLblResolution has to be called
        /// after it changes.
        /// </summary>
        public int Orientation { get; set; }

        /// <summary>
        /// Receives audio but not video, and sends both, using the device name as both Name and
        /// SessionId. These are set before StartCameraAndJoin so they are in place when it runs;
        /// the controls are then shown at full opacity.
        /// </summary>
        public void StartCamera(Action cameraStarted)
        {
            IceLinkContext.Instance.EnableAudioReceive = true;
            IceLinkContext.Instance.EnableVideoReceive = false;
            IceLinkContext.Instance.EnableVideoSend = true;
            IceLinkContext.Instance.EnableAudioSend = true;
            IceLinkContext.Instance.Name = App.Instance.MyDeviceInfo.deviceName;
            IceLinkContext.Instance.SessionId = App.Instance.MyDeviceInfo.deviceName;

            IceLinkContext.Instance.StartCameraAndJoin(ALPreviewCamera, cameraStarted);
            ButtonsEnabled = true;
        }
        /// <summary>
        /// The doLayoutManager flag goes straight to StopCameraAndLeave; the controls are then
        /// dimmed to App.OpaHidden and made not clickable.
        /// </summary>
        public void StopCamera(bool doLayoutManager)
        {
            IceLinkContext.Instance.StopCameraAndLeave(doLayoutManager);
            ButtonsEnabled = false;
        }
    }
}

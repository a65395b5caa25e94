/*
 * Shows the live stream of one remote camera, whose DeviceInfoItem is also the page's binding
 * context. On appearing it sets IceLink to receive audio and video and send only audio, and joins
 * the session named after the camera. It then frees the orientation, removes window dimming and
 * attaches pinch-and-pan to gridMain. On disappearing it leaves, may restore the zoom and pan
 * captured at construction, switches the remote microphone off and drops the pinch-pan object.
 * Button handlers change a property on the item and send the new value through App. Two timers
 * restore the snapshot button's look and debounce the sensitivity slider.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using valrevan.WebCam.Controls;

using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Timers;

namespace valrevan.WebCam
{
    public partial class VideoLive : ContentPage2
    {
        /// <summary>
        /// Set by each constructor and not cleared in this page, so Instance refers to the page
        /// built last, even after it has closed.
        /// </summary>
        private static VideoLive videoLive;
        public static VideoLive Instance { get { return videoLive; } }

        /// <summary>
        /// Pan and zoom as they were when the page was built. OnDisappearing puts them back when
        /// zoomReset is Off.
        /// </summary>
        private float openTransX;
        private float openTransY;
        private float openZoomPercent;

        /// <summary>
        /// Both timers are created on first use and then reused. They stay null until their handler
        /// first runs.
        /// </summary>
        Timer shutterTimer;
        Timer timerSliderMotionDetectionSensitivity;

        public VideoLive(DeviceInfoItem deviceInfoItem)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();    // von XAML abgeleitet

            lblLiveTitle.Text = App.Instance.GetTranslation("lblLiveTitle");

            btnRec.TextStr = App.Instance.GetTranslation("lblBtnRecord");
            btnSh.TextStr = App.Instance.GetTranslation("lblBtnSnapshot");
            btnFlashOn.TextStr = App.Instance.GetTranslation("lblBtnFlash");
            btnNightVision.TextStr = App.Instance.GetTranslation("lblBtnNightVision");
            btnAmpOn.TextStr = App.Instance.GetTranslation("lblBtnAudioAmp");
            btnMicOn.TextStr = App.Instance.GetTranslation("lblBtnMicOn");

            // Every handler casts BindingContext back to DeviceInfoItem, so it has to remain that
            // type for the page's life.
            BindingContext = deviceInfoItem;

            videoLive = this;

            openTransX = deviceInfoItem.TransX;
            openTransY = deviceInfoItem.TransY;
            openZoomPercent = (float)deviceInfoItem.Zoom;
        }

        protected override void OnAppearing() 
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            deviceInfoItem.OpaHidden = 1;
            deviceInfoItem.IsNotClickable = false;
            deviceInfoItem.CircProgressVisible = true;

            StartLive();

            Android.App.Activity currentActivity = Xamarin.Essentials.Platform.CurrentActivity;
            // Unspecified leaves orientation to the system. LayoutChildren then switches the grid
            // between its landscape and portrait forms.
            currentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
            WindowManagerLayoutParams lp = currentActivity.Window.Attributes;
            //Tweak the lighting for the dimming. The default is 0.75f:
            lp.DimAmount = 0;
            //Apply attributes to the window:
            currentActivity.Window.Attributes = lp;


            // Runs after StartLive. Until pinchPanVideo is set, SliderZoom_ValueChanged returns at
            // its null check.
            deviceInfoItem.LoadPinPanVideo(gridMain);

            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // The session is left first, before the item's view, microphone and pinch-pan state
            // are reset below.
            StopLive();

            base.OnDisappearing();

            var deviceinfoitem = (DeviceInfoItem)BindingContext;

            // With zoomReset Off, ZoomSetFromCode is set before ResetView. If the slider then
            // moves to that zoom, SliderZoom_ValueChanged matches the value and returns instead of
            // sending it.
            if (App.Instance.GlobalOptions.zoomReset == ZoomResetEnum.Off)
            {
                // Not sent: the zoom slider takes this change as the code's.
                deviceinfoitem.ZoomSetFromCode = openZoomPercent;
                deviceinfoitem.pinchPanVideo.ResetView(false, openTransX, openTransY, openZoomPercent);
            }

            // Leaving always switches the camera's microphone off and tells the device, whatever
            // its state was.
            deviceinfoitem.MicOn = false;
            App.Instance.SendUpdateDeviceInfoAudioOn(deviceinfoitem.DeviceName, deviceinfoitem.MicOn);

            Xamarin.Essentials.Platform.CurrentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;
                        
            // After this, SliderZoom_ValueChanged returns at its null check until LoadPinPanVideo
            // runs again.
            deviceinfoitem.pinchPanVideo.ClearRecognizers();
            deviceinfoitem.pinchPanVideo = null;
        }

        private async void btnBack_Click()
        {
            await Navigation.PopAsync();
        }

        public void StartLive()
        {
            // The flags are set before StartCameraAndJoin: this device receives the camera's audio
            // and video and sends only audio back.
            IceLinkContext.Instance.EnableAudioReceive = true;
            IceLinkContext.Instance.EnableVideoReceive = true;
            IceLinkContext.Instance.EnableVideoSend = false;
            IceLinkContext.Instance.EnableAudioSend = true;

            var deviceInfoItem = (DeviceInfoItem)BindingContext;

            // The own device name becomes the chat name and the camera's DeviceName the session
            // id, which are the two values TextChat shows.
            IceLinkContext.Instance.Name = App.Instance.MyDeviceInfo.deviceName;
            IceLinkContext.Instance.SessionId = deviceInfoItem.DeviceName;

            IceLinkContext.Instance.StartCameraAndJoin(previewLive);
        }

        public void StopLive()
        {
            IceLinkContext.Instance.StopCameraAndLeave(true);
        }

        private async void btnHelp_Click()
        {
            Help help = new Help();
            await Navigation.PushAsync(help);
            // GoTo runs only after PushAsync has completed, so the Help page is already on the
            // stack.
            help.GoTo("sethref('#livepreview');");
        }

        private async void btnOptions_Click()
        {
            var deviceinfoitem = (DeviceInfoItem)this.BindingContext;
            // The holder is filled before the Options page is created and pushed.
            App.Instance.OptionsModelHolder.DeviceInfo = deviceinfoitem.DeviceInfo;
            App.Instance.OptionsModelHolder.Rule = Rule.OptionRemoteCamera;

            Options options = new Options();
            await Navigation.PushAsync(options);
        }

        private void btnMicOn_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            // As in the other toggle handlers, the item is changed first and the value sent is the
            // new one.
            deviceInfoItem.MicOn = !deviceInfoItem.MicOn;
            App.Instance.SendUpdateDeviceInfoAudioOn(deviceInfoItem.DeviceName, deviceInfoItem.MicOn);
        }

        private void btnNightVision_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;

            // Cycles off → auto → on → off. Any other value is left unchanged but is still sent.
            switch (deviceInfoItem.NightVision2)
            {
                case NightVisionEnum.off:
                    deviceInfoItem.NightVision2 = NightVisionEnum.auto;
                    break;
                case NightVisionEnum.auto:
                    deviceInfoItem.NightVision2 = NightVisionEnum.on;
                    break;
                case NightVisionEnum.on:
                    deviceInfoItem.NightVision2 = NightVisionEnum.off;
                    break;
            }

            App.Instance.SendUpdateDeviceInfoNightVisionOn(deviceInfoItem.DeviceName, deviceInfoItem.NightVision2);
        }

        private void btnFlashOn_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            deviceInfoItem.FlashOn = !deviceInfoItem.FlashOn;
            App.Instance.SendUpdateDeviceInfoFlashOn(deviceInfoItem.DeviceName, deviceInfoItem.FlashOn);
        }

        private void btnAmpOn_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            deviceInfoItem.AmpOn = !deviceInfoItem.AmpOn;
            App.Instance.SendUpdateDeviceInfoAmpOn(deviceInfoItem.DeviceName, deviceInfoItem.AmpOn);
        }

        private void btnRec_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            deviceInfoItem.Record = !deviceInfoItem.Record;
            App.Instance.SendUpdateDeviceInfoRecord(deviceInfoItem.DeviceName, deviceInfoItem.Record);
        }

        private void btnMotion_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            deviceInfoItem.MotionDetection = !deviceInfoItem.MotionDetection;
            App.Instance.SendUpdateDeviceInfoMotionDetection(deviceInfoItem.DeviceName, deviceInfoItem.MotionDetection);
        }

        private void btnSh_Click()
        {
            var deviceInfoItem = (DeviceInfoItem)BindingContext;
            App.Instance.SendShRequest(deviceInfoItem.DeviceName);

            ServiceFunctionsDroid.PlayShutterClick();
            // The button is dimmed to half opacity. The one-shot 300 ms timer sets it back to 1,
            // posting to the main thread because System.Timers.Timer raises Elapsed on a
            // thread-pool thread.
            btnSh.Opacity = .5;

            if (shutterTimer == null)
            {
                shutterTimer = new Timer();
                shutterTimer.Interval = 300;
                shutterTimer.AutoReset = false;
                shutterTimer.Elapsed += (o, e) =>
                {
                    Device.BeginInvokeOnMainThread(() => { btnSh.Opacity = 1; });
                };
            }
            shutterTimer.Start();
        }

        void SliderZoom_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            DeviceInfoItem deviceInfoItem = this.BindingContext as DeviceInfoItem;
            if (deviceInfoItem.pinchPanVideo == null)
            {
                return;
            }

            // wenn gerade gepintscht wurde, dann reagiert dieser event nicht
            if (deviceInfoItem.pinchPanVideo.PinchPanIsRunning)
            {
                return;
            }

            // A value equal to ZoomSetFromCode is taken as the code's own change. For example,
            // OnDisappearing sets 150, the slider reports 150, the marker becomes -1 and nothing
            // is sent.
            if (deviceInfoItem.ZoomSetFromCode == e.NewValue)
            {
                deviceInfoItem.ZoomSetFromCode = -1;
                return;
            }
            // A move of the user's is sent to the camera as a pinch's end is.
            deviceInfoItem.pinchPanVideo.ResetView(true, deviceInfoItem.TransX, deviceInfoItem.TransY, (float)e.NewValue);
        }

        /// <summary>
        /// Debounces the slider: each change stops and restarts the 500 ms one-shot timer. Moves at
        /// 0, 200 and 400 ms give one send at about 900 ms.
        /// </summary>
        private void SliderMotionDetectionSensitivity_ValueChanged(object sender, ValueChangedEventArgs e)
        {

            // Timer erst nach Timeout von 500ms, resetten nach jedem ValueChanged

            if (timerSliderMotionDetectionSensitivity == null)
            {
                timerSliderMotionDetectionSensitivity = new Timer();
                timerSliderMotionDetectionSensitivity.Interval = 500;
                timerSliderMotionDetectionSensitivity.AutoReset = false;
                timerSliderMotionDetectionSensitivity.Elapsed += (o, ee) =>
                {
                // Runs on a thread-pool thread. It sends the item's MotionDetectionSensitivity as
                // it is then, not the ValueChanged event's value.
                DeviceInfoItem deviceInfoItem = this.BindingContext as DeviceInfoItem;
                        App.Instance.SendUpdateDeviceInfoMotionDetectionSensitivity(deviceInfoItem.DeviceName, deviceInfoItem.MotionDetectionSensitivity);

                        ServiceFunctions.LogWriteLine("SliderMotionDetectionSensitivity_ValueChanged DeviceName: " + deviceInfoItem.DeviceName + ", MotionDetectionSensitivity: " + deviceInfoItem.MotionDetectionSensitivity.ToString());
                };
            }
            timerSliderMotionDetectionSensitivity.Stop();
            timerSliderMotionDetectionSensitivity.Start();
        }

        protected override void LayoutChildren(double x, double y, double width, double height) 
        {
            base.LayoutChildren(x, y, width, height);
            // A square area counts as portrait. In landscape, column 0 gets 200 units and row 0
            // collapses; in portrait, column 0 collapses and row 0 takes a star share.
            if (width > height) 
            {
                // A wider-than-tall width means we're in landscape mode:
                this.portraitLabel.IsVisible = false;
                this.landscapeLabel.IsVisible = true;

                col0GridMiddle.Width = new GridLength(200);
                row0GridMiddle.Height = new GridLength(0);

            } else 
            {
                // Otherwise, we're in portrait mode:
                this.portraitLabel.IsVisible = true;
                this.landscapeLabel.IsVisible = false;

                col0GridMiddle.Width = new GridLength(0);
                row0GridMiddle.Height = new GridLength(0, GridUnitType.Star);
            }
        }
    }
}

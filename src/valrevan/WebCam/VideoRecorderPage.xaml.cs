/*
 * Runs the camera screen. On appearing, it waits for any earlier shutdown and for the options page
 * to close. It then gives the preview view and the stored device settings to the shared recorder
 * model, starts a three-minute inactivity lock, restarts the camera after three seconds and, on
 * SDK 26 and above, starts a foreground service. On disappearing, it stops recording and the
 * camera, clears the pinch-pan handler, stops the service, and exits the process after a confirmed
 * double back press. Button handlers flip a setting on the shared model, copy it into the device
 * info, then send and save it.
 */
using System.Threading.Tasks;
using FM.IceLink;
using System;
using Xamarin.Forms;
using valrevan.WebCam.Controls;
using Java.Security;
using Android.OS;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Essentials;
using System.Threading;
using Android.Runtime;
using System.Timers;
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace valrevan.WebCam
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class VideoRecorderPage : ContentPage
	{
		/// <summary>
		/// Assigned in the constructor, so Instance returns the most recently constructed page, or
		/// null before the first one.
		/// </summary>
		static VideoRecorderPage videoRecorderPage;
		public static VideoRecorderPage Instance
		{
			get
			{
				return videoRecorderPage;
			}
		}

		/// <summary>
		/// Layout only ever yields 1 or 2, so -1 makes the first layout count as a change and
		/// assign a VU meter to the model.
		/// </summary>
		int lastOrientation = -1;

		public MenuService menuService;

		System.Timers.Timer timerLockScreen = null;

		/// <summary>
		/// Set during OnDisappearing's awaited shutdown. OnAppearing polls it so that a camera
		/// restart never overlaps a stop still in progress.
		/// </summary>
		volatile bool stopRecordingStopCameraBusy = false;
		System.Timers.Timer startCameraTimer = null;
		System.Timers.Timer closeTimer = null;
		System.Timers.Timer shutterTimer;

		/// <summary>
		/// Zero means no brightness has been captured yet, so unlocking then leaves the window
		/// brightness unchanged.
		/// </summary>
		float lastScreenBrightness = 0;

		System.Timers.Timer timerSliderMotionDetectionSensitivity = null;

		public bool ScreenLock { get; set; } = false;

		Android.Content.Intent backgroundIntent = null;

		/// <summary>
		/// Set by the second back press within the close window. OnDisappearing then stops the app
		/// and exits the process.
		/// </summary>
		bool isDoubleTapBack = false;

		/// <summary>
		/// True from OnAppearing to OnDisappearing; OnAppearing's setup after an await goes on only
		/// while the page is still shown.
		/// </summary>
		bool isShown = false;

		public VideoRecorderPage()
		{
			InitializeComponent();

			NavigationPage.SetHasNavigationBar(this, false);

			if (menuService == null)
			{
				menuService = new MenuService(popUpMenu);
				// Receives menu commands by name, and unknown names do nothing. Changing the rule
				// puts the main page into login wait, pops this page (which runs OnDisappearing),
				// waits a second, then stops SignalR and drive before clearing the wait.
				menuService.ClickMenuListItem = async (cmd) =>
				{
					switch (cmd)
					{
						case "menuItemChangeRule":
							App.Instance.mainPage.LoginWaitModus = MainPage.LoginWaitModusEnum.Login;
							App.Instance.mainPage.Wait = true;

							await Navigation.PopAsync();
							await ServiceFunctions.SleepAsync(1000);
							await App.Instance.StopSignalRAndDriveAsnc();
							App.Instance.mainPage.Wait = false;
							break;
						case "menuItemOptions":
							App.Instance.OptionsModelHolder.DeviceInfo = App.Instance.MyDeviceInfo;
							App.Instance.OptionsModelHolder.Rule = Rule.Camera;
							await Navigation.PushAsync(new Options());
							break;
						case "menuItemHelp":
							await Navigation.PushAsync(new Help());
							break;
						case "menuItemPrivacyPolicy":
							await Navigation.PushAsync(new PrivacyPolicy());
							break;
						case "menuItemAbout":
							await Navigation.PushAsync(new About());
							break;
					}
				};
			}

			//Klick to close menu Stackpanel
			TapGestureRecognizer tapGestureRecognizerClick = new TapGestureRecognizer();
			tapGestureRecognizerClick.Tapped += (o2, e2) =>
			{
				menuService?.CloseMenu();
			};
			gridMain.GestureRecognizers.Add(tapGestureRecognizerClick);

			TapGestureRecognizer tapGestureLockScreen = new TapGestureRecognizer();
			tapGestureLockScreen.Tapped += (o2, e2) =>
			{
				LockScreen(false);
			};
			lockScreen.GestureRecognizers.Add(tapGestureLockScreen);

			videoRecorderPage = this;

			// The bound controls show the shared model, so whatever the handlers write to it
			// appears in the XAML.
			this.BindingContext = App.Instance.VideoRecorderModelHolder;

			btnRec.TextStr = App.Instance.GetTranslation("lblBtnRecord");
			btnSh.TextStr = App.Instance.GetTranslation("lblBtnSnapshot");
			btnFlash.TextStr = App.Instance.GetTranslation("lblBtnFlash");
			btnNightVision.TextStr = App.Instance.GetTranslation("lblBtnNightVision");
            btnAmp.TextStr = App.Instance.GetTranslation("lblBtnAudioAmp");
			btnLockScreen.TextStr = App.Instance.GetTranslation("lblBtnLockStreen");
		}

		protected async override void OnAppearing()
		{
			isShown = true;
			// Keeps the screen on, frees the orientation so LayoutChildren can switch layouts, and
			// sets the dim amount behind the window to zero.
			Android.App.Activity activity = Xamarin.Essentials.Platform.CurrentActivity;
			activity.Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
			activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Unspecified;

			Android.Views.WindowManagerLayoutParams winParams = activity.Window.Attributes;
			winParams.DimAmount = 0;
			activity.Window.Attributes = winParams;

			// Polls every 100 ms until the previous OnDisappearing has finished and the options
			// page is closed. If the page was left during the wait, the rest of the setup is
			// skipped.
			while (stopRecordingStopCameraBusy || App.Instance.OptionsModelHolder.OptionOpen)
				await ServiceFunctions.SleepAsync(100);
			if (!isShown)
				return;

			App.Instance.VideoRecorderModelHolder.ALPreviewCamera = previewCamera;

			App.Instance.VideoRecorderModelHolder.NightVision2 = App.Instance.MyDeviceInfo.nightVision2;

			App.Instance.VideoRecorderModelHolder.AmpOn = App.Instance.MyDeviceInfo.amp;

			//3 Minuten ohne Touch wird Screen gesperrt
			if (timerLockScreen == null)
			{
				// Created once and reused: a one-shot of 3 * 60 * 1000 = 180000 ms. Elapsed runs
				// on a timer thread, so locking is marshalled to the main thread.
				timerLockScreen = new System.Timers.Timer();
				timerLockScreen.AutoReset = false;
				timerLockScreen.Interval = 3 * 60 * 1000;
				timerLockScreen.Elapsed += (object o, System.Timers.ElapsedEventArgs e) =>
				{
					Device.BeginInvokeOnMainThread(() => LockScreen(true));
				};
			}
			// Unlocking also restarts the countdown, so each appearance begins a fresh
			// three-minute idle period.
			LockScreen(false);

			App.Instance.VideoRecorderModelHolder.LoadPinPanVideo(gridMain);

			base.OnAppearing();

			await App.Instance.UpdatePurchasedProductStatesAsync(true, true);
			// Checked again because leaving the page during the purchase update must not restart
			// the camera.
			if (!isShown)
				return;

			// Stops the camera now and starts it 3000 ms later. Stop before Start resets the
			// countdown, so quick repeated appearances start the camera once, three seconds after
			// the last one.
			App.Instance.VideoRecorderModelHolder.StopCamera(true);

			if (startCameraTimer == null)
			{
				startCameraTimer = new System.Timers.Timer(3000);
				startCameraTimer.AutoReset = false;
				startCameraTimer.Elapsed += (object o, System.Timers.ElapsedEventArgs e) =>
				{
					Device.InvokeOnMainThreadAsync(() => { App.Instance.VideoRecorderModelHolder.StartCamera(null); });
				};
			}
			startCameraTimer.Stop();
			startCameraTimer.Start();

			// The foreground service and its channel are only created on SDK 26 and above;
			// OnDisappearing stops the same intent under the same condition, once it was made.
			if ((int)Build.VERSION.SdkInt >= 26)
			{
				NotificationChannelSevice.CreateNotificationChannelBackground();
				backgroundIntent = new Android.Content.Intent(Xamarin.Essentials.Platform.AppContext, typeof(TelbenoCamService2));
				Xamarin.Essentials.Platform.AppContext.StartForegroundService(backgroundIntent);
			}
		}

		protected async override void OnDisappearing()
		{
			// Raised first so that an OnAppearing arriving during the awaited shutdown waits for
			// it. It is lowered at the end, but on the double-tap path the process exits first.
			stopRecordingStopCameraBusy = true;
			isShown = false;

			base.OnDisappearing();

			Xamarin.Essentials.Platform.CurrentActivity.Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
			timerLockScreen?.Stop();

			// Awaited, so the record flag is sent and the handler cleared only after recording and
			// the camera have stopped.
			await App.StopRecordingStopCameraAsync(true);

			App.Instance.MyDeviceInfo.record = false;
			App.Instance.SendMyDeviceInfoAndSaveLocal();

			App.Instance.VideoRecorderModelHolder.pinchPanVideo?.ClearRecognizers();
			// With no handler, SliderZoom_ValueChanged returns early until OnAppearing loads a new
			// one.
			App.Instance.VideoRecorderModelHolder.pinchPanVideo = null;
			startCameraTimer?.Stop();

			// backgroundIntent exists only if OnAppearing ran on SDK 26 or above, so older devices
			// skip the stop.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 26 && backgroundIntent != null)
			{
				Xamarin.Essentials.Platform.AppContext.StopService(backgroundIntent);
			}

			if (isDoubleTapBack == true)//OnBackButtonPressed DoubleTap
			{
				await App.Instance.StopApp();
				Java.Lang.JavaSystem.Exit(0);
			}

			stopRecordingStopCameraBusy = false;
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			// Width greater than height is landscape (1); anything else, including a square, is
			// portrait (2). For example, turning 1080x1920 to 1920x1080 gives 1, which differs
			// from the last value of 2, so the model switches to the landscape VU meter.
			int actualOrientation = 0;
			if (width > height)
			{
				actualOrientation = 1;
				//landscape

				portraitLabel.IsVisible = false;
				landscapeLabel.IsVisible = true;
				// Landscape gives the middle grid a 200-wide first column and a collapsed first
				// row; portrait collapses the column and sizes the row to its content.
				col0GridMiddle.Width = new GridLength(200);
				row0GridMiddle.Height = new GridLength(0);
				vuMeterLandscape.WidthRequest = 150;
				vuMeterLandscape.IsVisible = true;
				vuMeterPortrait.IsVisible = false;
				if (lastOrientation != actualOrientation)
				{
					App.Instance.VideoRecorderModelHolder.VUMeter = vuMeterLandscape;
				}
			}
			else
			{
				actualOrientation = 2;
				//portrait
				portraitLabel.IsVisible = true;
				landscapeLabel.IsVisible = false;
				col0GridMiddle.Width = new GridLength(0);
				row0GridMiddle.Height = new GridLength(0, GridUnitType.Auto);
				vuMeterPortrait.WidthRequest = width;
				vuMeterPortrait.IsVisible = true;
				vuMeterLandscape.IsVisible = false;
				if (lastOrientation != actualOrientation)
				{
					App.Instance.VideoRecorderModelHolder.VUMeter = vuMeterPortrait;
				}
			}
			App.Instance.VideoRecorderModelHolder.Orientation = actualOrientation;
			lastOrientation = actualOrientation;

			base.LayoutChildren(x, y, width, height);
		}

		private void btnHamburger_Click()
		{
			menuService.OpenMenu();
		}

		/// <summary>
		/// With the menu open, back only closes it. Otherwise the first press arms CloseApp for
		/// three seconds and shows a toast; a second press in that window marks the double tap and
		/// lets the base back handling run.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			if (popUpMenu.IsVisible == true)
			{
				menuService?.CloseMenu();
				return true;
			}

			if (closeTimer == null)
			{
				closeTimer = new System.Timers.Timer(3000);
				closeTimer.AutoReset = false;
				closeTimer.Elapsed += (object o, System.Timers.ElapsedEventArgs e) =>
				{
					App.Instance.CloseApp = false;
				};
			}

			if (App.Instance.CloseApp == false)
			{
				// The one-shot timer clears CloseApp 3000 ms after the first press, so a second
				// press after that counts as a first press again.
				closeTimer.Start();
				App.Instance.CloseApp = true;
				ServiceFunctions.ShowToast(App.Instance.GetTranslation("backButton"), tl.kurz);
				return true;
			}
			else
			{
				App.Instance.mainPage.LoginWaitModus = MainPage.LoginWaitModusEnum.Blank;
				try
				{
					isDoubleTapBack = true;
				}
				catch (Exception ex)
				{
					ServiceFunctions.LogWriteLine("Navigation.RemovePage(App.Instance.mainPage) error " + ex.Message);
				}
				return base.OnBackButtonPressed();
			}
		}

		private async void btnMotion_Click()
		{
			await App.Instance.VideoRecorderModelHolder.StartMotionDetectionTimerOrStopMotionDetectionAsync();
			App.Instance.VideoRecorderModelHolder.UpdateUI();
		}

		private async Task StartStopRecordingAsync(bool record)
		{
			// The model flag and device info are updated and sent before the actual start or stop
			// is awaited.
			App.Instance.VideoRecorderModelHolder.Record = record;
			App.Instance.MyDeviceInfo.record = App.Instance.VideoRecorderModelHolder.Record;
			App.Instance.SendMyDeviceInfoAndSaveLocal();

			await App.Instance.VideoRecorderModelHolder.StartStopRecordingAsync(App.Instance.MyDeviceInfo.record);
		}

		private async void btnRec_Click()
		{
			await StartStopRecordingAsync(!App.Instance.VideoRecorderModelHolder.Record);
		}

		private void btnSh_Click()
		{
            // Only sets a request flag on the motion detection object. The button fades to half
            // opacity and is restored on the main thread after 300 ms.
            IceLinkContext.Instance.MotionDetection.DoSendSnapshot = true;
			ServiceFunctionsDroid.PlayShutterClick();
			btnSh.Opacity = 0.5;

			if (shutterTimer == null)
			{
				shutterTimer = new System.Timers.Timer();
				shutterTimer.Interval = 300;
				shutterTimer.AutoReset = false;
				shutterTimer.Elapsed += (object o, System.Timers.ElapsedEventArgs e) =>
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						btnSh.Opacity = 1;
					});
				};
			}
			shutterTimer.Start();
		}

		private void btnFlash_Click()
		{
			App.Instance.VideoRecorderModelHolder.Flash = !App.Instance.VideoRecorderModelHolder.Flash;
			App.Instance.MyDeviceInfo.flash = App.Instance.VideoRecorderModelHolder.Flash;
			App.Instance.SendMyDeviceInfoAndSaveLocal();

			IceLinkContext.Instance.FlashLightOnOff(App.Instance.MyDeviceInfo.flash);
		}

		private void btnNightVision_Click()
		{
			// Cycles off, auto, on, then off again; any other value stays unchanged. The result is
			// copied to the device info, and the model is then reread from it.
			switch (App.Instance.VideoRecorderModelHolder.NightVision2)
			{
				case NightVisionEnum.off:
					App.Instance.VideoRecorderModelHolder.NightVision2 = NightVisionEnum.auto;
					break;
				case NightVisionEnum.auto:
					App.Instance.VideoRecorderModelHolder.NightVision2 = NightVisionEnum.on;
					break;
				case NightVisionEnum.on:
					App.Instance.VideoRecorderModelHolder.NightVision2 = NightVisionEnum.off;
					break;
			}

			App.Instance.MyDeviceInfo.nightVision2 = App.Instance.VideoRecorderModelHolder.NightVision2;
			App.Instance.SendMyDeviceInfoAndSaveLocal();
			App.Instance.VideoRecorderModelHolder.NightVision2 = App.Instance.MyDeviceInfo.nightVision2;
		}

		private void btnAmp_Click()
		{
			// Same round trip as night vision: toggle the model, copy it to the device info, send
			// and save, then reread it into the model.
			App.Instance.VideoRecorderModelHolder.AmpOn = !App.Instance.VideoRecorderModelHolder.AmpOn;
			App.Instance.MyDeviceInfo.amp = App.Instance.VideoRecorderModelHolder.AmpOn;
			App.Instance.SendMyDeviceInfoAndSaveLocal();
            App.Instance.VideoRecorderModelHolder.AmpOn = App.Instance.MyDeviceInfo.amp;
		}

		private void btnLockScreen_Click()
		{
			LockScreen(true);
		}

		/// <summary>
		/// Locking shows the overlay, saves the current brightness, dims to 0.01, hides the status
		/// bar and stops the idle timer. Unlocking reverses each step and restarts the countdown.
		/// Any exception is logged and swallowed.
		/// </summary>
		public void LockScreen(bool lk)
		{
			//transparent sperren, bzw. entsperren
			try
			{
				Android.Views.Window window = Xamarin.Essentials.Platform.CurrentActivity.Window;
				Android.Views.WindowManagerLayoutParams winParams = window.Attributes;

				ScreenLock = lk;
				if (lk == true)
				{
					lockScreen.IsVisible = true;
					lastScreenBrightness = winParams.ScreenBrightness;
					winParams.ScreenBrightness = 0.01f;
					window.Attributes = winParams;
					window.DecorView.SystemUiVisibility = Android.Views.StatusBarVisibility.Hidden;
					timerLockScreen?.Stop();
				}
				else
				{
					lockScreen.IsVisible = false;
					if (lastScreenBrightness != 0)
						winParams.ScreenBrightness = lastScreenBrightness;
					window.Attributes = winParams;
					window.DecorView.SystemUiVisibility = Android.Views.StatusBarVisibility.Visible;
					RestartLockScreenTimer();
					App.Instance.VideoRecorderModelHolder.OpaHidden = 1;
					App.Instance.VideoRecorderModelHolder.IsNotClickable = false;
				}
			}
			catch (Exception e)
			{
				ServiceFunctions.LogWriteLine(e.Message);
			}
		}

		public void RestartLockScreenTimer()
		{
			// Stop then Start restarts the full interval from zero. Before OnAppearing creates the
			// timer, both calls do nothing.
			timerLockScreen?.Stop();
			timerLockScreen?.Start();
		}

		private void btnTimerOn_Click()
		{
			App.Instance.VideoRecorderModelHolder.IsTimerOn = !App.Instance.VideoRecorderModelHolder.IsTimerOn;
		}

		private async void btnHelp_Click()
		{
			Help help;

			help = new Help();
			await Navigation.PushAsync(help);
			// Runs after the push completes, so the help page is on the stack before it is asked
			// to jump to the camera section.
			help.GoTo("sethref('#camera');");
		}


		private void SliderZoom_ValueChanged(object sender, Xamarin.Forms.ValueChangedEventArgs e)
		{
			if (App.Instance.VideoRecorderModelHolder.pinchPanVideo == null)
				return;

			if (App.Instance.VideoRecorderModelHolder.pinchPanVideo.PinchPanIsRunning == true)
				return;

			if (App.Instance.VideoRecorderModelHolder == null)
				return;

			// Code that moves the slider stores the value in ZoomSetFromCode. The matching event
			// is consumed, and the marker is reset to -1 so the next user move passes through.
			if (App.Instance.VideoRecorderModelHolder.ZoomSetFromCode == e.NewValue)
			{
				App.Instance.VideoRecorderModelHolder.ZoomSetFromCode = -1;
				return;
			}
			// A move of the user's is stored and sent as a pinch's end is.
			App.Instance.VideoRecorderModelHolder.pinchPanVideo.ResetView(true, App.Instance.VideoRecorderModelHolder.TransX, App.Instance.VideoRecorderModelHolder.TransY, (float)e.NewValue);
		}

		private void SliderMotionDetectionSensitivity_ValueChanged(object sender, Xamarin.Forms.ValueChangedEventArgs e)
		{
			// Debounces sending: each change restarts a 500 ms one-shot timer. Changes at 0, 100
			// and 200 ms give a single send at 700 ms. The send runs on a timer thread and reads
			// the model's current sensitivity.
			if (timerSliderMotionDetectionSensitivity == null)
			{
				timerSliderMotionDetectionSensitivity = new System.Timers.Timer();
				timerSliderMotionDetectionSensitivity.Interval = 500;
				timerSliderMotionDetectionSensitivity.AutoReset = false;
				timerSliderMotionDetectionSensitivity.Elapsed += (object o, System.Timers.ElapsedEventArgs ee) =>
				{
					App.Instance.MyDeviceInfo.motionDetectionSensitivity = App.Instance.VideoRecorderModelHolder.MotionDetectionSensitivity;
					App.Instance.SendMyDeviceInfoAndSaveLocal();
				};
			}
			timerSliderMotionDetectionSensitivity.Stop();
			timerSliderMotionDetectionSensitivity.Start();
		}
	}
}

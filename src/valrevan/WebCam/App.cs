/*
 * Acts as the single application object: it loads localized help, privacy and translation texts,
 * wires the SignalR, drive and IceLink services, and keeps the state every page shares. Control
 * starts in OnStart, which waits for permissions and either asks for a login or calls
 * OpenVideoRecorderOrVideoListPage; that starts the drive and SignalR connection and pushes the
 * camera or viewer page. The device acts as Camera or Viewer, and incoming SignalR events merge
 * other devices' DeviceInfo into deviceInfos or apply remote changes to MyDeviceInfo. Settings
 * round-trip through ServiceFunctionsDroid keys, GlobalOptions travels as JSON, and in-app billing
 * purchases set the product flags in GlobalOptions.
 */
using DLToolkit.Forms.Controls;
using Firebase;
using FM.IceLink;
using FM.WebSync;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using Plugin.InputKit.Shared;
using valrevan.WebCam.Droid;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Stream = System.IO.Stream;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Auth;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static valrevan.WebCam.App;


namespace valrevan.WebCam
{
    public partial class App : Application
    {
        public const string
            errorMsgDeviceDiskQuotaError = "DeviceDiskQuotaError##",
            errorMsgDropBoxDiskQuotaError = "DropBoxDiskQuotaError##",
            errorMsgUploadError = "UploadError##",
            errorMsgCameraError = "CameraError##";

        /// <summary>
        /// Other devices of the group, matched by deviceName; the handlers that add entries skip
        /// this device's own name. The list object itself is the lock that the readers and writers
        /// in this class take.
        /// </summary>
        public List<DeviceInfo> deviceInfos = new List<DeviceInfo>();
        
        /// <summary>
        /// Created once in OpenVideoRecorderOrVideoListPage with a 10 second auto-reset interval.
        /// It is stopped in StopSignalRAndDriveAsnc and started again at the end of
        /// StartSignalRAndDriveConnection.
        /// </summary>
        System.Timers.Timer timerActualSendMyDeviceInfo;
        System.Timers.Timer timerRestart;

        /// <summary>
        /// Translation key to text, filled from the language's XML resource in the constructor and
        /// read by GetTranslation.
        /// </summary>
        private Dictionary<string, string> translations;

        /// <summary>
        /// Set while OnSleep runs, so that OnResume can poll until the sleep work has finished
        /// before it reconnects.
        /// </summary>
        private volatile bool sleepBusy = false;
        public volatile bool destroyed = false;
        
        /// <summary>
        /// Assigned first thing in the constructor; LoadMyDeviceInfo and the static helpers reach
        /// the running app through it.
        /// </summary>
        static App app;
        /// <summary>
        /// Keeps IniIceLink from setting the IceLink license more than once per App instance.
        /// </summary>
        bool loaded = false;

        /// <summary>
        /// Number of app starts counted for the rating prompt, read from and saved to the
        /// "RequestForRating" setting.
        /// </summary>
        private int startCounter;
        /// <summary>
        /// DateTime ticks of the last counted start. It begins at 0, so the first call in a process
        /// always counts.
        /// </summary>
        private long startLastTime;


        /// <summary>
        /// Minimum seconds between two full DeviceInfo sends from the 10 second timer, so roughly
        /// every sixth tick sends.
        /// </summary>
        public const int sendTotalCamTimeEveryInSec = 60;
        private DateTime lastActualSendMyDeviceInfo;
        /// <summary>
        /// The result of the previous timer window check. A manually overridden motion detection
        /// (timerDeactivated) is only replaced when the window state flips relative to this value.
        /// </summary>
        bool lastWithinTime = false;

        public static App Instance
        {
            get
            {
                return app;
            }
        }

        public bool RemoteConnected { get; set; }
        /// <summary>
        /// True only when the recorder page has the screen locked, no remote peer is connected and
        /// IceLink is not recording. All three conditions must hold.
        /// </summary>
        public bool ReducedFrameRate {
            get
            {
                if (VideoRecorderPage.Instance.ScreenLock && !RemoteConnected && !IceLinkContext.Instance.IsRecording)
                    return true;
                else
                    return false;
            }
        }

        public DeviceInfo MyDeviceInfo { get; set; }

        public bool CloseApp { get; set; }

        public TimeSpan LiveLicenseTime { get; set; } = new TimeSpan(1, 0, 0);

        public CameraResolutions CameraResolutionsHolder { get; set; }
        
        public Transcoder TranscoderHolder { get; set; }
       
        public GlobalOptions GlobalOptions { get; set; }
        
        public VideoListModel VideoListModelHolder { get; set; }
        public VideoRecorderModel VideoRecorderModelHolder { get; set; }
        public OptionsModel OptionsModelHolder { get; set; }

        public string HtmlHelp { get; set; }
        public string HtmlPrivacyPolicy { get; set; }

        /// <summary>
        /// Resource and service setup that must exist before OnStart. LoadMyDeviceInfo reads
        /// CameraResolutionsHolder, and LoadGlobalOptions writes into OptionsModelHolder.
        /// </summary>
        public App()
        {
            // Set before InitializeComponent, so that Instance is valid for everything created
            // afterwards.
            App.app = this;

            InitializeComponent();

            // Any UI language other than de, it, pt, fr or es falls back to "en". For example,
            // "nl" loads the en resources.
            var localelanguage = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (localelanguage != "de" && localelanguage != "it" && localelanguage != "pt" && localelanguage != "fr" && localelanguage != "es")
            {
                localelanguage = "en";
            }


            string translationResourcePath = "";
            string resourceHelpFilePath = "";
            string resourcePrivacyPolicyFilePath = "";

            var prefix = "valrevan.WebCam.translations.";

            Assembly assembly;

            assembly = Assembly.GetExecutingAssembly();

            // The three manifest resource names are the prefix, the language and a fixed suffix.
            // For "fr" the help file resolves to the prefix followed by "fr.help.html".
            resourceHelpFilePath = prefix + localelanguage + ".help.html";
            resourcePrivacyPolicyFilePath = prefix + localelanguage + ".privacyPolicy.html";
            translationResourcePath = prefix + localelanguage + ".translation.xml";

            // Each resource must exist for the chosen language: the StreamReader constructor
            // throws when GetManifestResourceStream returns null.
            using (Stream stream = assembly.GetManifestResourceStream(resourceHelpFilePath))
            using (StreamReader reader = new StreamReader(stream))
            {
                HtmlHelp = reader.ReadToEnd();
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourcePrivacyPolicyFilePath))
            using (StreamReader reader = new StreamReader(stream))
            {
                HtmlPrivacyPolicy = reader.ReadToEnd();
            }


            using (Stream stream = assembly.GetManifestResourceStream(translationResourcePath))
            using (StreamReader reader = new StreamReader(stream))
            {
                // Each child element of the root becomes one entry, with its "name" attribute as
                // the key and its text as the value. ToDictionary throws on a repeated or missing
                // name, which would fail the constructor.
                XElement rootElement = XElement.Parse(reader.ReadToEnd());
                translations = rootElement.Elements().ToDictionary(x => (string)x.Attribute("name"), x => x.Value);
            }
            

            VideoListModelHolder = new VideoListModel();
            VideoRecorderModelHolder = new VideoRecorderModel();
            OptionsModelHolder = new OptionsModel();

            CameraResolutionsHolder = new CameraResolutions();

            TranscoderHolder = new Transcoder();
            // FFmpeg is initialized once here, before any transcoding thread is started from
            // OnStart.
            TranscoderHolder.IniFFmpeg();
        }

        /// <summary>
        /// The order matters. IceLink and the stored device info and options load first, then the
        /// main page is shown in Wait mode, and the events are wired before any connection is made.
        /// Only after permissions are granted does the callback choose between Login and opening
        /// the main pages.
        /// </summary>
        protected override async void OnStart()
        {
            
            IniIceLink();

            LoadMyDeviceInfo();

            LoadGlobalOptions();

            mainPage = new MainPage();
            
            // Wait mode shows the page while permissions are still pending; the permission
            // callback below may switch it to Login.
            mainPage.LoginWaitModus = valrevan.WebCam.MainPage.LoginWaitModusEnum.Wait;

            MainPage = new NavigationPage(mainPage);
            

            SignalRService = new SignalRService();
            SignalRService.OnZoom += SignalRService_OnZoom;
            SignalRService.OnThumb += SignalRService_OnThumb;
            SignalRService.OnCamMessage += SignalRService_OnCamMessage;
            SignalRService.OnDeviceInfo += SignalRService_OnDeviceInfo;
            SignalRService.OnUpdateConnectionState += SignalRService_OnUpdateConnectionState;
            SignalRService.OnUpdateConnectionStateMyDevice += SignalRService_OnUpdateConnectionStateMyDevice;
            SignalRService.OnGlobalOptions += SignalRService_OnGlobalOptions;

            GoogleDriveService.Instance.OnLoginSuccessful += Instance_OnLoginSuccessful;
            
            
            
            await MainActivity.Instance.GetPermissionsCompatAsync(new System.Action(() =>
            {
                string accessToken;

                // Dropbox and Google keep their access tokens under different setting keys, so the
                // key follows the stored drive choice.
                if (MyDeviceInfo.drive == DriveEnum.DropBox)
                {
                    ServiceFunctionsDroid.GetSetting("AccessToken", out accessToken);
                }
                else
                {
                    ServiceFunctionsDroid.GetSetting("google_accessToken", out accessToken);
                }
                // With no stored token the user must log in. With a token but no chosen role
                // (Rule.NS) the login page is still shown, so that a role can be picked.
                if (string.IsNullOrEmpty(accessToken))
                {
                    mainPage.LoginWaitModus = valrevan.WebCam.MainPage.LoginWaitModusEnum.Login;
                }
                else
                {
                    if (App.Instance.MyDeviceInfo.rule == Rule.NS)
                    {
                        mainPage.LoginWaitModus = valrevan.WebCam.MainPage.LoginWaitModusEnum.Login;
                    }
                    else
                    {
                        mainPage.LoginWaitModus = valrevan.WebCam.MainPage.LoginWaitModusEnum.Wait;
                        OpenVideoRecorderOrVideoListPage();
                    }
                    

                }

                // Leftover transcode files are removed before the transcode thread starts,
                // whatever branch was taken above.
                IceLinkContext.Instance.DeleteLocalFolderTranscode();
                IceLinkContext.Instance.StartTranscodeThread();


            }));

        }

        /// <summary>
        /// A camera stays connected in the background and only reports isInBackground = true to the
        /// group. A viewer drops its SignalR and drive connection completely. The buttons are
        /// disabled either way until the pages re-enable them.
        /// </summary>
        protected override async void OnSleep()
        {
            sleepBusy = true;

            if (MyDeviceInfo.rule == Rule.Camera)
            {
                Instance.MyDeviceInfo.isInBackground = true;
                Instance.SendMyDeviceInfoAndSaveLocal();
            }
            else
            {
                await Instance.StopSignalRAndDriveAsnc();
            }
            

            VideoRecorderModelHolder.ButtonsEnabled = false;


            sleepBusy = false;
        }

        /// <summary>
        /// Stops the connection first, then the restart timer, then the transcode thread.
        /// </summary>
        public async Task StopApp()
        {
            await Instance.StopSignalRAndDriveAsnc();
            timerRestart?.Stop();
            IceLinkContext.Instance.StopTranscodeThread();
        }

        /// <summary>
        /// Polls every 100 ms until any running OnSleep has finished, so the disconnect of sleep
        /// cannot run after the reconnect below.
        /// </summary>
        protected override async void OnResume()
        {
            while (sleepBusy)
                await ServiceFunctions.SleepAsync(100);

            // When a Dropbox login result came back while the app was away, its foreground service
            // is stopped and the flag is cleared so this happens once.
            if (DropBoxService.Instance.LoginResultReceived)
            {
                DropBoxService.Instance.LoginResultReceived = false;
                DropBoxService.Instance.StopForgroundService(); 
            }

            // In Login mode the pages open only if the Dropbox login succeeded. Otherwise the
            // camera is restarted (camera role only), the connection restarted, the screen
            // unlocked and the foreground state sent to the group.
            if (Instance.mainPage.LoginWaitModus == valrevan.WebCam.MainPage.LoginWaitModusEnum.Login)
            {
                if (DropBoxService.Instance.LoginSuccessfull)
                {
                    DropBoxService.Instance.LoginSuccessfull = false;
                    Instance.OpenVideoRecorderOrVideoListPage();
                }
            }
            else
            {
                if (MyDeviceInfo.rule == Rule.Camera)
                {
                    Instance.VideoRecorderModelHolder.StartCamera(null);
                }

                Instance.StartSignalRAndDriveConnection();

                VideoRecorderPage.Instance?.LockScreen(false);

                Instance.MyDeviceInfo.isInBackground = false;
                Instance.SendMyDeviceInfoAndSaveLocal();
            }

            if (Instance.MyDeviceInfo.rule == Rule.Camera)
            {
                timerRestart?.Start();
            }
        }

        private void Instance_OnLoginSuccessful(object sender, EventArgs e)
        {
            OpenVideoRecorderOrVideoListPage();
        }

        /// <summary>
        /// Shared by the permission callback in OnStart, the Google login event and the Dropbox
        /// path in OnResume. It clears the device list (and tells the UI), starts the connection,
        /// pushes the role page and sets up the periodic DeviceInfo timer.
        /// </summary>
        public void OpenVideoRecorderOrVideoListPage()
        {
            mainPage.LoginWaitModus = valrevan.WebCam.MainPage.LoginWaitModusEnum.Wait;
            // A fresh empty list drops devices from any earlier session. FireUpdateDeviceInfos
            // lets bound views redraw empty.
            deviceInfos = new List<DeviceInfo>();
            FireUpdateDeviceInfos();
            StartSignalRAndDriveConnection();
            // The page push waits 500 ms on a pool thread and then runs on the main thread, as
            // Xamarin navigation requires. A role of NS matches no case and pushes nothing.
            Task.Run(() =>
            {
                ServiceFunctions.Sleep(500);

                Device.BeginInvokeOnMainThread(async () => {

                    switch (Instance.MyDeviceInfo.rule)
                    {
                        case Rule.Camera:
                            await MainPage.Navigation.PushAsync(new VideoRecorderPage());
                            timerRestart?.Start();
                            break;
                        case Rule.Viewer:
                            await MainPage.Navigation.PushAsync(new VideoListViewPage());
                            break;
                    }
                });
            });

            RequestForRating();

            // The null check makes repeated calls reuse one timer instead of adding more Elapsed
            // handlers.
            if (timerActualSendMyDeviceInfo == null)
            {
                timerActualSendMyDeviceInfo = new System.Timers.Timer(10000);
                timerActualSendMyDeviceInfo.AutoReset = true;
                timerActualSendMyDeviceInfo.Elapsed += TimerActualSendMyDeviceInfo_Elapsed;
                timerActualSendMyDeviceInfo.Start();
            }
        }

        

        /// <summary>
        /// A certificate is generated on every call. The license key is applied once, and a failure
        /// there is only logged, so startup continues.
        /// </summary>
        private void IniIceLink()
        {
            IceLinkContext.GenerateCertificate();
            if (!loaded)
            {
                try
                {
                    FM.IceLink.License.SetKey("YOUR_ICELINK_LICENSE_KEY");
                }
                catch (Exception)
                {
                    ServiceFunctions.LogWriteLine("Invalid License KeyPlease check your license key");
                }
                loaded = true;
            }
        }

        
        /// <summary>
        /// Recording is stopped first. The camera is stopped 500 ms later on a pool thread so the
        /// recording can finish, and any exception from either step is logged and swallowed.
        /// </summary>
        public static async Task StopRecordingStopCameraAsync(bool doLayoutManager)
        {
            try
            {
                await Instance.VideoRecorderModelHolder.StartStopRecordingAsync(false);
                await Task.Run(() =>
                {
                    ServiceFunctions.Sleep(500);
                    Instance.VideoRecorderModelHolder.StopCamera(doLayoutManager);
                });
            }
            catch(Exception e)
            {
                ServiceFunctions.LogWriteLine("StopRecordingStopCameraAsync error " + e.Message);
            }
        }
        

        /// <summary>
        /// A missing key raises KeyNotFoundException, which is caught. The caller then gets the
        /// fixed text "GetTranslation Error" instead of an exception.
        /// </summary>
        public string GetTranslation(string key)
        {
            try
            {
                return translations[key];
            }
            catch(Exception e)
            {
                ServiceFunctions.LogWriteLine("GetTranslation Error: " + e.Message);
                return "GetTranslation Error";
            }
        }
        /// <summary>
        /// The values fill the {0}, {1}… placeholders of the translated text, so callers must pass
        /// as many values as the text's placeholders use. A missing key formats the error text,
        /// which has no placeholders, and returns it unchanged.
        /// </summary>
        public string GetTranslation(string key, params string[] para)
        {
            return string.Format(GetTranslation(key), para);
        }

        public MainPage mainPage { get; set; }
        
        public SignalRService SignalRService { get; set; }
        

        /// <summary>
        /// Counts as connected only when the SignalR connection is Connected and the drive service
        /// reports connected too. It is false before OnStart has created SignalRService.
        /// </summary>
        public bool IsConnectedMyDevice
        {
            get
            {
                if (SignalRService == null)
                    return false;

                return (SignalRService.ConnectionState == Microsoft.AspNet.SignalR.Client.ConnectionState.Connected && DriveService.Instance.IsConnected);
            }
        }

        /// <summary>
        /// Starts less than 15 s apart count once, because 150,000,000 ticks of 100 ns make 15 s.
        /// The prompt shows on the 4th and 11th counted start, and the counter is saved back every
        /// time.
        /// </summary>
        void RequestForRating()
        {
            ServiceFunctionsDroid.GetSetting("RequestForRating", out startCounter);
            if (DateTime.Now.Ticks - startLastTime > 150000000) //15 sec
                startCounter++;
            startLastTime = DateTime.Now.Ticks;
            if (startCounter == 4 || startCounter == 11)
                ServiceFunctions.MsgBox(Instance.GetTranslation("messageBoxRequestForRatingTitle"), Instance.GetTranslation("messageBoxRequestForRating"), Instance.GetTranslation("messageBoxRequestForRating5Stars"), Instance.GetTranslation("messageBoxRequestForRatingNoThanks"),
                        () =>
                        {
                            ServiceFunctions.OpenAppGoogleStore();
                        }
                    );
            ServiceFunctionsDroid.SaveSetting("RequestForRating", startCounter);
        }


        /// <summary>
        /// Runs every 10 s on a timer thread. Once 60 s have passed since the last full send it
        /// refreshes the battery data and sends MyDeviceInfo; otherwise it only re-evaluates the
        /// motion detection schedule. lastActualSendMyDeviceInfo starts at DateTime.MinValue, so
        /// the first tick always sends.
        /// </summary>
        private void TimerActualSendMyDeviceInfo_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ServiceFunctions.LogWriteLine("TimerActualSendMyDeviceInfo_Elapsed");
            if (DateTime.Now.Subtract(lastActualSendMyDeviceInfo) >= TimeSpan.FromSeconds(sendTotalCamTimeEveryInSec))
            {
                lastActualSendMyDeviceInfo = DateTime.Now;
                ServiceFunctions.LogWriteLine("TimerActualSendMyDeviceInfo_Elapsed batteryCharche: " + MyDeviceInfo.batteryCharche.ToString() + ", liveCamTimeSec: " + MyDeviceInfo.liveCamTimeSec.ToString());
                UpdateMyDeviceInfo();
                SignalRService.SendMessage(MyDeviceInfo);
            }
            else
            {
                ServiceFunctions.LogWriteLine("TimerActualSendMyDeviceInfo_Elapsed UpdateDetectionTimer");
                UpdateDetectionTimer();
            }
        }

        /// <summary>
        /// Does nothing unless the schedule is switched on in GlobalOptions. When it runs, the UI
        /// is notified after the check, because the check may change MyDeviceInfo.
        /// </summary>
        public void UpdateDetectionTimer()
        {
            if (
                GlobalOptions.timerOn
                )
            {
                CheckMotionDetectionTimer();
                FireUpdateDeviceInfos();
            }
        }

        /// <summary>
        /// Decides whether now lies in any scheduled window for today and turns motion detection on
        /// or off to match. A manual override from a viewer (timerDeactivated) holds until the
        /// window state changes relative to the previous check.
        /// </summary>
        private void CheckMotionDetectionTimer()
        {

            var isDayOn = false;

            // DayOfWeek numbers Sunday as 0 through Saturday as 6, matching the day flags checked
            // below.
            var dayID = (int)DateTime.Now.DayOfWeek;

            if (GlobalOptions.daySu && dayID == 0)
                isDayOn = true;
            if (GlobalOptions.dayMo && dayID == 1)
                isDayOn = true;
            if (GlobalOptions.dayTu && dayID == 2)
                isDayOn = true;
            if (GlobalOptions.dayWe && dayID == 3)
                isDayOn = true;
            if (GlobalOptions.dayTh && dayID == 4)
                isDayOn = true;
            if (GlobalOptions.dayFr && dayID == 5)
                isDayOn = true;
            if (GlobalOptions.daySa && dayID == 6)
                isDayOn = true;


            var withinTime = false;

            if (isDayOn)
            {
                // withinTime becomes true if any timer matches and is never set back to false
                // inside the loop.
                foreach (var o in GlobalOptions.motionDetectionTimers)
                {
                    var timerStartTime = o.start.TotalHours;
                    var timerEndTime = o.stop.TotalHours;

                    // Current time as fractional hours. For example, 14:30 gives 14.5; seconds are
                    // ignored.
                    var time = DateTime.Now.Hour + DateTime.Now.Minute / 60.0;

                    // A stop at or before the start wraps past midnight by adding 24. Start 22,
                    // stop 6 gives an end of 30: 23.5 falls inside directly and 02:00 falls inside
                    // as 2 + 24 = 26. Start 8, stop 17 stays at 8–17. Equal start and stop, such
                    // as 8 and 8, gives 8–32, which covers the whole day.
                    if (timerStartTime >= timerEndTime)
                        timerEndTime = 24.0 + timerEndTime;
                    var diffenece = timerStartTime - timerEndTime;
                    diffenece = Math.Abs(diffenece);
                    timerEndTime = timerStartTime + diffenece;

                    // A window over midnight holds the hours after midnight too (time + 24).
                    if ((time >= timerStartTime && time < timerEndTime) || (time + 24 >= timerStartTime && time + 24 < timerEndTime))
                        withinTime = true;

                }
            }

            // With an override active, motionDetection is only changed when the window state
            // flips. The override is then cleared so the schedule is in charge again.
            if (MyDeviceInfo.timerDeactivated)
            {
                if (withinTime != lastWithinTime)
                {
                    MyDeviceInfo.motionDetection = withinTime;
                    if (!MyDeviceInfo.motionDetection)
                        MyDeviceInfo.record = false;
                    MyDeviceInfo.timerDeactivated = false;
                    Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
            else
            {
                // Without an override the schedule sets motionDetection directly. A send happens
                // only when the value actually changed, and turning detection off also stops
                // recording.
                var motionDetection = MyDeviceInfo.motionDetection;
                MyDeviceInfo.motionDetection = withinTime;
                if (motionDetection != withinTime)
                {
                    if (!MyDeviceInfo.motionDetection)
                        MyDeviceInfo.record = false;
                    Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }

            lastWithinTime = withinTime;
        }


        /// <summary>
        /// Sends MyDeviceInfo to the group and then writes its persisted fields to the settings
        /// through SaveMyDeviceInfo.
        /// </summary>
        public void SendMyDeviceInfoAndSaveLocal()
        {

            ServiceFunctions.LogWriteLine("SendMyDeviceInfo from MyDeviceInfo.Name = " + MyDeviceInfo.name);

            SignalRService.SendMessage(MyDeviceInfo);
            
            SaveMyDeviceInfo();
        }

       

        internal void SendShRequest(string destDeviceName)
        {

            ServiceFunctions.LogWriteLine("SendShRequest destDeviceName: " + destDeviceName);

            var msg = new SendShRequest();
            msg.destDeviceName = destDeviceName;

            SignalRService.SendMessage(msg);
        }

        /// <summary>
        /// Unlike the other update senders, this one searches all known devices, not only cameras.
        /// When the viewer has the schedule on, the change is marked timerDeactivated, so the
        /// camera's CheckMotionDetectionTimer keeps the manual value until the next window change.
        /// </summary>
        internal void SendUpdateDeviceInfoMotionDetection(string deviceName, bool motionDetection)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoMotionDetection motionDetection: " + motionDetection.ToString() + ", deviceName:" + deviceName);

            var di = deviceInfos.Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                if(VideoListModelHolder.IsTimerOn)
                    di.timerDeactivated = true;
                di.motionDetection = motionDetection;
                SignalRService.SendMessage(di);
            }
        }

        /// <summary>
        /// This and the following senders change the shared DeviceInfo entry of the named camera in
        /// place and send the whole object. An unknown name, or a device that is not a camera,
        /// sends nothing.
        /// </summary>
        internal void SendUpdateDeviceInfoRecord(string deviceName, bool record)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoRecord audioOn: " + record.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.record = record;
                SignalRService.SendMessage(di);
            }
        }

        internal void SendUpdateDeviceInfoMotionDetectionSensitivity(string deviceName, double motionDetectionSensitivity)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoMotionDetectionSensitivity motionDetectionSensitivity: " + motionDetectionSensitivity.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.motionDetectionSensitivity = motionDetectionSensitivity;
                SignalRService.SendMessage(di);
            }
        }

        /// <summary>
        /// With send false only the local copy is updated, so repeated zoom steps can be applied
        /// locally before one final send.
        /// </summary>
        internal void SendUpdateDeviceInfoZoom(string deviceName, float zoomPercent, float transX, float transY, bool send)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoZoom zoomPercent: " + zoomPercent.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.zoomPercent = zoomPercent;
                di.transX = transX;
                di.transY = transY;

                if(send)
                    SignalRService.SendMessage(di);
            }
        }

        internal void SendUpdateDeviceInfoAudioOn(string deviceName, bool audioOn)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoAudioOn audioOn: " + audioOn.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.audioOn = audioOn;
                SignalRService.SendMessage(di);
            }
        }

        internal void SendUpdateDeviceInfoNightVisionOn(string deviceName, NightVisionEnum nightVision2)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoNightVisionOn nightVision2: " + nightVision2.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.nightVision2 = nightVision2;
                SignalRService.SendMessage(di);
            }
        }

        internal void SendUpdateDeviceInfoFlashOn(string deviceName, bool flashOn)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoFlashOn flashOn: " + flashOn.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.flash = flashOn;
                SignalRService.SendMessage(di);
            }
        }

        internal void SendUpdateDeviceInfoAmpOn(string deviceName, bool ampOn)
        {

            ServiceFunctions.LogWriteLine("SendUpdateDeviceInfoAmpOn ampOn: " + ampOn.ToString() + ", deviceName:" + deviceName);

            var di = GetDeviceInfos(Rule.Camera).Find(o => o.deviceName == deviceName);
            if (di != null)
            {
                di.amp = ampOn;
                SignalRService.SendMessage(di);
            }
        }

        

        /// <summary>
        /// Marks each other camera as having changed purchases and sends them one by one, 1 s
        /// apart. The list lock is held through those pauses, so with three cameras, other handlers
        /// that lock deviceInfos wait about 3 s.
        /// </summary>
        public void SendInAppUpdate(bool restart)
        {
            lock (deviceInfos)
            {
                foreach (var di in deviceInfos)
                {
                    if (di.deviceName != MyDeviceInfo.deviceName && di.rule == Rule.Camera)
                    {
                        di.inAppChanged = true;
                        di.inAppRestart = restart;
                        ServiceFunctions.LogWriteLine("SendInAppUpdate to " + di.name);
                        SignalRService.SendMessage(di);
                        ServiceFunctions.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// setFromOptions tells the receiving camera to also take the option fields (resolution,
        /// name, position and so on) in its own-device branch of SignalRService_OnDeviceInfo.
        /// Devices that are not cameras are ignored.
        /// </summary>
        public void SendOptionsToCamera(DeviceInfo di, bool restart)
        {
            lock (deviceInfos)
            {
                if (di.rule == Rule.Camera)
                {
                    di.setFromOptions = true;
                    di.restart = restart;
                    ServiceFunctions.LogWriteLine("SendRestartCamera to " + di.name);
                    SignalRService.SendMessage(di);
                }
            }
        }

        internal void SendGlobalOptions()
        {
            SignalRService.SendMessage(App.Instance.GlobalOptions);
        }


        /// <summary>
        /// 0 when no connection is running and 1 once one start has claimed it. It is reset by
        /// StopSignalRAndDriveAsnc.
        /// </summary>
        int started = 0;
        /// <summary>
        /// Lets only one "different storage service" message box be open at a time, however many
        /// mismatching devices report.
        /// </summary>
        bool msgBoxOpen = false;
        /// <summary>
        /// Runs in the background and the caller does not wait for it. The order is: create the
        /// drive client, start both send threads, wait until the drive is connected, create the
        /// folder, connect SignalR, ask for TURN credentials and start the DeviceInfo timer.
        /// SignalR only connects after the drive is reachable.
        /// </summary>
        public void StartSignalRAndDriveConnection()
        {
            _ = Task.Run(async () =>
            {
                // Only the first of starts made at once goes on (e.g. page opening and app resume).
                if (Interlocked.Exchange(ref started, 1) == 0)
                {
                    await DriveService.Instance.CreateDriveClientAsync();

                    SignalRService.StartSendThread();
                    DriveService.Instance.StartSendThread();
                    // Sleeps 100 ms per pass and queries the drive state, e-mail and free space
                    // every 22 passes (loop runs 0 to 21), so about every 2.2 s plus the query
                    // time. There is no limit on passes: it waits until IsConnected is true.
                    var loop = 0;
                    do
                    {
                        if (loop++ > 20)
                        {
                            loop = 0;
                            await DriveService.Instance.GetEMailAndIsConnectStateAndFreeSpaceAsync();
                        }
                        ServiceFunctions.Sleep(100);
                    } while (!DriveService.Instance.IsConnected);

                    await DriveService.Instance.CreateFolderAsync();

                    await App.Instance.SignalRService.ConnectAsync(true);

                    SignalRService.SendMessage(new TurnPasswordRequest());

                    timerActualSendMyDeviceInfo?.Start();
                }
            });
        }


        /// <summary>
        /// Runs on a pool thread: stops SignalR, the DeviceInfo timer and the drive send thread and
        /// connection, then clears started so a later StartSignalRAndDriveConnection can run again.
        /// </summary>
        public Task StopSignalRAndDriveAsnc()
        {
            return Task.Run(() =>
            {
                SignalRService?.Stop();
                timerActualSendMyDeviceInfo?.Stop();

                DriveService.Instance.StopSendThread();
                DriveService.Instance.Disconnect();
                DriveService.Instance.StopTimerRefreshAccessToken();

                started = 0;
            });
        }

        /// <summary>
        /// The group name prefixes the translated state. With no SignalRService the group name is
        /// null and concatenates as empty.
        /// </summary>
        public string GetConnectionStateText()
        {
            string text = "";
            
            var groupName = SignalRService?.GroupName;

            if (Instance.IsConnectedMyDevice)
            {
                text = groupName + Instance.GetTranslation("connected");
            }
            else
            {
                text = groupName + Instance.GetTranslation("notConnected");
            }
            return text;
        }


        /// <summary>
        /// Only viewers pass camera messages on as notifications; a camera ignores them.
        /// </summary>
        private void SignalRService_OnCamMessage(object sender, CamMessage cmsg)
        {
            if (Instance.MyDeviceInfo.rule == Rule.Viewer)
            {
                OnNotification?.Invoke(this, cmsg);
            }
        }

        /// <summary>
        /// Updates only the connected flag of a device that is already known. The device's own name
        /// is skipped, and an unknown name is only logged, not added.
        /// </summary>
        private void SignalRService_OnUpdateConnectionState(object sender, DeviceInfo di)
        {
            ServiceFunctions.LogWriteLine("SignalRService_OnUpdateConnectionState");
            
            lock (deviceInfos)
            {
                if (di.deviceName != MyDeviceInfo.deviceName)
                {
                    if (deviceInfos.Exists(o => o.deviceName == di.deviceName))
                    {
                        deviceInfos.Find(o => o.deviceName == di.deviceName).connected = di.connected;
                        
                        ServiceFunctions.LogWriteLine("SignalRService_OnUpdateConnectionState DeviceInfo.Update deviceName: " + di.deviceName + ", connected: " + di.connected);
                        
                        FireUpdateDeviceInfos();
                    }
                    else
                    {
                        ServiceFunctions.LogWriteLine("SignalRService_OnUpdateConnectionState should not appear. deviceName: " + di.deviceName + ", connected: " + di.connected);
                    }
                }
            }
        }

        // GlobalOptions is replaced under this lock, so the lock is not taken on GlobalOptions itself.
        readonly object lockGlobalOptions = new object();
        /// <summary>
        /// The options are replaced and saved, and the schedule is re-checked at once, so a changed
        /// timer takes effect without waiting for the next tick. The UI models are refreshed on the
        /// main thread under the same lock, so they read one consistent GlobalOptions.
        /// </summary>
        private void SignalRService_OnGlobalOptions(object sender, GlobalOptions go)
        {
            lock (lockGlobalOptions)
            {
                GlobalOptions = go;
            }

            SaveGlobalOptions();

            UpdateDetectionTimer();

            Device.BeginInvokeOnMainThread(() => {
                
                lock (lockGlobalOptions)
                {
                    OptionsModelHolder.UpdateGlobalOptions(GlobalOptions);
                    VideoRecorderModelHolder.UpdateGlobalOptionIsTimerOn();
                    VideoListModelHolder.RefreshGlobalOptionProperties();
                }
            });
        }

        private void SignalRService_OnUpdateConnectionStateMyDevice(object sender, object e)
        {
            OnUpdateConnectionStateMyDevice?.Invoke(this, null);
        }

        /// <summary>
        /// Zoom values arrive on a SignalR thread; the camera zoom is applied on the main thread.
        /// </summary>
        private void SignalRService_OnZoom(object sender, ZoomInfo e)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                IceLinkContext.Instance.CameraZoom(e.zoomPercent, e.transX, e.transY);
            });

        }

        /// <summary>
        /// Only viewers store thumbnails. The JPEG goes into the matching device entry, if there is
        /// one, and OnThumb is raised either way so open views can redraw.
        /// </summary>
        private void SignalRService_OnThumb(object sender, Thumb thumb)
        {
            if (Instance.MyDeviceInfo.rule == Rule.Viewer)
            {
                lock (deviceInfos)
                {
                    if (deviceInfos.Exists(o => o.deviceName == thumb.deviceName))
                        deviceInfos.Find(o => o.deviceName == thumb.deviceName).SetJpgBuf(thumb.jpgBuffer);
                }


                OnThumb?.Invoke(this, thumb);
            }
        }

        /// <summary>
        /// Merges a DeviceInfo from the group. Another device's entry is updated in place or added,
        /// while a message about this device applies the remote-controlled fields to MyDeviceInfo.
        /// Afterwards restart and purchase-change requests are acted on, and the UI is always
        /// notified.
        /// </summary>
        private void SignalRService_OnDeviceInfo(object sender, DeviceInfo newDi)
        {

            ServiceFunctions.LogWriteLine("SignalRService_OnDeviceInfo: Update DeviceInfos on device");

            lock (deviceInfos)
            {
                // Known devices get field-by-field copies instead of a new object, so any
                // reference the UI holds to the entry stays current. ResetTimer keeps the entry
                // from expiring.
                if (newDi.deviceName != MyDeviceInfo.deviceName)
                {
                    if (deviceInfos.Exists(o => o.deviceName == newDi.deviceName))
                    {
                        var di = deviceInfos.Find(o => o.deviceName == newDi.deviceName);
                        di.ResetTimer();
                        di.rule = newDi.rule;
                        di.name = newDi.name;
                        di.connected = newDi.connected;
                        di.batteryCharche = newDi.batteryCharche;
                        di.batteryTemperature = newDi.batteryTemperature;
                        di.motionDetection = newDi.motionDetection;
                        di.motionOrBabyphone = newDi.motionOrBabyphone;
                        di.motionDetectionAction = newDi.motionDetectionAction;
                        di.timerDeactivated = newDi.timerDeactivated;
                        di.flash = newDi.flash;
                        di.nightVision2 = newDi.nightVision2;
                        di.amp = newDi.amp;
                        di.record = newDi.record;
                        di.isInBackground = newDi.isInBackground;
                        di.errorMsg = newDi.errorMsg;

                        di.motionDetectionSensitivity = newDi.motionDetectionSensitivity;
                        di.zoomPercent = newDi.zoomPercent;
                        di.transX = newDi.transX;
                        di.transY = newDi.transY;
                        di.zoomMax = newDi.zoomMax;
                        di.liveCamTimeSec = newDi.liveCamTimeSec;

                        di.inAppChanged = newDi.inAppChanged;
                        di.inAppRestart = newDi.inAppRestart;
                        di.restart = newDi.restart;

                        di.setFromOptions = newDi.setFromOptions;
                        di.inAppWrongAccount = newDi.inAppWrongAccount;

                        // A missing resolution object is created first, so the three values can be
                        // copied into it.
                        if (di.selectedResolution == null)
                            di.selectedResolution = new Resolution();

                        di.selectedResolution.Height = newDi.selectedResolution.Height;
                        di.selectedResolution.Width = newDi.selectedResolution.Width;
                        di.selectedResolution.FrameRate = newDi.selectedResolution.FrameRate;


                        di.cameraHeight = newDi.cameraHeight;
                        di.cameraWidth = newDi.cameraWidth;
                        di.cameraPosition = newDi.cameraPosition;
                        di.cameraVersion = newDi.cameraVersion;
                        di.drive = newDi.drive;
                        di.appVersion = newDi.appVersion;
                        di.appVersion2 = newDi.appVersion2;
                        // A viewer showing up in the group switches on thumbnail sending in motion
                        // detection.
                        if (newDi.rule == Rule.Viewer)
                            IceLinkContext.Instance.MotionDetection.DoSendThumb = true;

                        ServiceFunctions.LogWriteLine("SignalRService_OnDeviceInfo DeviceInfo.Update deviceName: " + newDi.deviceName + ", rule: " + newDi.rule.ToString() + ", connected: " + newDi.connected);
                    }
                    else
                    {
                        // A device without a drive choice (NS) counts as Dropbox on both sides. A
                        // new device on a different storage service is not added and only triggers
                        // the message box; one on the same service is added.
                        var newDrive = (newDi.drive == DriveEnum.NS) ? DriveEnum.DropBox : newDi.drive;
                        var myDrive = (MyDeviceInfo.drive == DriveEnum.NS) ? DriveEnum.DropBox : MyDeviceInfo.drive;

                        if (newDrive != myDrive)
                        {
                            string myDeviceDrive = "";
                            string newDeviceDrive = "";

                            if (myDrive == DriveEnum.DropBox)
                                myDeviceDrive = "DropBox";
                            else
                                myDeviceDrive = "Google drive";

                            if (newDrive == DriveEnum.DropBox)
                                newDeviceDrive = "DropBox";
                            else
                                newDeviceDrive = "Google drive";

                            // The message box runs on the main thread, and msgBoxOpen stops a
                            // second box while one is still open.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                if (!msgBoxOpen)
                                {
                                    msgBoxOpen = true;
                                    await ServiceFunctions.MsgBoxAsync(
                                        Instance.GetTranslation("msgBoxNotTheSameStorageServiceTitle"), 
                                        Instance.GetTranslation("msgBoxNotTheSameStorageService", myDeviceDrive, newDi.name, newDeviceDrive), 
                                        "OK", ""
                                    );
                                    msgBoxOpen = false;
                                }
                            });
                        }
                        else
                        {
                            deviceInfos.Add(newDi);
                            // When the entry's own timer elapses without a fresh DeviceInfo, it is
                            // removed from the list and disposed.
                            newDi.DeviceInfoElapsed += new EventHandler<DeviceInfo.DeviceInfoElapsedArgs>((object o, DeviceInfo.DeviceInfoElapsedArgs e) =>
                            {
                                var di = deviceInfos.Find(oo => oo.deviceName == e.DeviceName);
                                if (di != null)
                                {
                                    deviceInfos.Remove(di);
                                    di.Dispose();
                                }
                            });
                        }
                        ServiceFunctions.LogWriteLine("SignalRService_OnDeviceInfo DeviceInfo.Add deviceName: " + newDi.deviceName + ", rule: " + newDi.rule.ToString() + ", connected: " + newDi.connected);
                    }
                }
                else
                {

                    // These fields are the ones viewers may change remotely, so they are taken
                    // from the group message every time.
                    MyDeviceInfo.motionDetection = newDi.motionDetection;
                    MyDeviceInfo.timerDeactivated = newDi.timerDeactivated;
                    MyDeviceInfo.audioOn = newDi.audioOn;
                    MyDeviceInfo.record = newDi.record;
                    MyDeviceInfo.flash = newDi.flash;
                    MyDeviceInfo.nightVision2 = newDi.nightVision2;
                    MyDeviceInfo.amp = newDi.amp;
                    MyDeviceInfo.motionDetectionSensitivity = newDi.motionDetectionSensitivity;
                    MyDeviceInfo.zoomPercent = newDi.zoomPercent;
                    MyDeviceInfo.transX = newDi.transX;
                    MyDeviceInfo.transY = newDi.transY;
                    MyDeviceInfo.inAppChanged = newDi.inAppChanged;
                    MyDeviceInfo.inAppRestart = newDi.inAppRestart;
                    MyDeviceInfo.inAppWrongAccount = newDi.inAppWrongAccount;

                    // The option fields are only taken when a viewer sent them through
                    // SendOptionsToCamera. Without a restart request the camera confirms by
                    // sending back its updated info and saving it.
                    if (newDi.setFromOptions)
                    {
                        newDi.setFromOptions = false;
                        MyDeviceInfo.restart = newDi.restart;
                        MyDeviceInfo.cameraPosition = newDi.cameraPosition;
                        MyDeviceInfo.videoDuration = newDi.videoDuration;
                        MyDeviceInfo.motionOrBabyphone = newDi.motionOrBabyphone;
                        MyDeviceInfo.motionDetectionAction = newDi.motionDetectionAction;
                        MyDeviceInfo.name = newDi.name;

                        if (MyDeviceInfo.selectedResolution == null)
                            MyDeviceInfo.selectedResolution = new Resolution();

                        MyDeviceInfo.selectedResolution.Height = newDi.selectedResolution.Height;
                        MyDeviceInfo.selectedResolution.Width = newDi.selectedResolution.Width;
                        MyDeviceInfo.selectedResolution.FrameRate = newDi.selectedResolution.FrameRate;

                        MyDeviceInfo.cameraVersion = newDi.cameraVersion;

                        if (!newDi.restart)
                            SendMyDeviceInfoAndSaveLocal();
                    }

                    // On a camera, remote audio is muted or unmuted on every IceLink remote media
                    // to follow the audioOn value just received.
                    if (MyDeviceInfo.rule == Rule.Camera)
                    {
                        for (int i = 0; i < IceLinkContext.Instance.RemoteMedias.Count; i++)
                        {
                            var remoteMedia = IceLinkContext.Instance.RemoteMedias.ValueAt(i);
                            if (remoteMedia != null)
                            {
                                remoteMedia.AudioMuted = !newDi.audioOn;
                            }
                        }
                    }
                    
                }
            }

            // The restart flag is cleared before it is sent, so the group sees the request as
            // handled. The camera and recording are then stopped on the main thread, the state is
            // sent once more after 1 s, and the app restarts.
            if (MyDeviceInfo.restart)
            {
                MyDeviceInfo.restart = false;
                SendMyDeviceInfoAndSaveLocal();
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await StopRecordingStopCameraAsync(false);

                    await ServiceFunctions.SleepAsync(1000);
                    SendMyDeviceInfoAndSaveLocal();
                    ServiceFunctionsDroid.RestartApp(MainActivity.Instance);
                });
            }
            else
            {
                // A purchase change is acknowledged by clearing the flag. Only with inAppRestart
                // set is the cleared state sent back to the group.
                if (MyDeviceInfo.inAppChanged)
                {
                    MyDeviceInfo.inAppChanged = false;
                    if (MyDeviceInfo.inAppRestart)
                    {
                        MyDeviceInfo.inAppRestart = false;
                        SendMyDeviceInfoAndSaveLocal();
                    }
                }
            }


            FireUpdateDeviceInfos();
        }

        public void FireUpdateDeviceInfos()
        {
            OnUpdateDeviceInfos?.Invoke(this, null);
        }

        /// <summary>
        /// An empty setting, invalid JSON or a JSON null all give default GlobalOptions. The result
        /// is pushed to the options model either way, so the model is never left without options.
        /// </summary>
        internal void LoadGlobalOptions()
        {
            ServiceFunctionsDroid.GetSetting("GlobalOptions", out string goString);

            if (!string.IsNullOrEmpty(goString))
            {
                try
                {
                    GlobalOptions = JsonConvert.DeserializeObject<GlobalOptions>(goString);
                }
                catch(Exception e)
                {
                    GlobalOptions = null;
                    ServiceFunctions.LogWriteLine("LoadGlobalOptions error: " + e.Message);
                }

                if (GlobalOptions == null)
                {
                    GlobalOptions = new GlobalOptions();
                    ServiceFunctions.LogWriteLine("LoadGlobalOptions null");
                }
            }
            else
            {
                GlobalOptions = new GlobalOptions();
            }

            OptionsModelHolder.UpdateGlobalOptions(GlobalOptions);
        }
        internal void SaveGlobalOptions()
        {
            var goString = JsonConvert.SerializeObject(GlobalOptions);
            ServiceFunctionsDroid.SaveSetting("GlobalOptions", goString);
        }

        /// <summary>
        /// Writes the role as its integer value under "RuleCameraOrViewer", the key
        /// LoadMyDeviceInfo reads, and updates the in-memory value too.
        /// </summary>
        public void SaveMyDeviceInfoRule(Rule value)
        {
            ServiceFunctionsDroid.SaveSetting("RuleCameraOrViewer", (int)value);
            MyDeviceInfo.rule = value;
        }

        /// <summary>
        /// Writes the drive as its integer value and updates MyDeviceInfo. LoadMyDeviceInfo calls
        /// this for its first-run default.
        /// </summary>
        public void SaveMyDeviceInfoDrive(DriveEnum value)
        {
            ServiceFunctionsDroid.SaveSetting("GoogleDropBox", (int)value);
            MyDeviceInfo.drive = value;
        }


        /// <summary>
        /// The timerDeactivated value is saved together with motionDetection, so an override
        /// survives a restart along with the value it overrides.
        /// </summary>
        public void SaveMyDeviceInfoMotionDetection(bool md)
        {
            ServiceFunctionsDroid.SaveSetting("MotionDetection", md);
            ServiceFunctionsDroid.SaveSetting("TimerDeactivated", MyDeviceInfo.timerDeactivated);
        }

        internal void SaveMyDeviceInfoNightVision(NightVisionEnum nightVision2)
        {
            ServiceFunctionsDroid.SaveSetting("NightVision2", (int)nightVision2);
        }

        internal void SaveMyDeviceInfoAmpOn(bool amp)
        {
            ServiceFunctionsDroid.SaveSetting("Amp", amp);
        }

        public void SaveMyDeviceInfoLiveCamTimeSec()
        {
            ServiceFunctionsDroid.SaveSetting("LiveCamTimeSec", MyDeviceInfo.liveCamTimeSec);
        }

        /// <summary>
        /// The keys must match those read in LoadMyDeviceInfo exactly, spelling included. The
        /// sensitivity is stored truncated to an int, so 62.7 is saved as 62.
        /// </summary>
        public void SaveMyDeviceInfo()
        {
            ServiceFunctionsDroid.SaveSetting("Zoom", MyDeviceInfo.zoomPercent);
            ServiceFunctionsDroid.SaveSetting("TransX", MyDeviceInfo.transX);
            ServiceFunctionsDroid.SaveSetting("TransY", MyDeviceInfo.transY);
            ServiceFunctionsDroid.SaveSetting("motionDetectionSensitivity", (int)MyDeviceInfo.motionDetectionSensitivity);
            ServiceFunctionsDroid.SaveSetting("SelectedResolutionWidth", MyDeviceInfo.selectedResolution.Width);
            ServiceFunctionsDroid.SaveSetting("SelectedResolutionHeigth", MyDeviceInfo.selectedResolution.Height);
            ServiceFunctionsDroid.SaveSetting("SelectedResolutionFrameRate", MyDeviceInfo.selectedResolution.FrameRate);
            ServiceFunctionsDroid.SaveSetting("SelectedCompressionID", MyDeviceInfo.selectedCompressionID);
            ServiceFunctionsDroid.SaveSetting("VideoDuration", MyDeviceInfo.videoDuration);
            ServiceFunctionsDroid.SaveSetting("DeviceName", MyDeviceInfo.name);
            ServiceFunctionsDroid.SaveSetting("CameraPosition", (int)MyDeviceInfo.cameraPosition);
            ServiceFunctionsDroid.SaveSetting("MotionOrBabyphone", (int)MyDeviceInfo.motionOrBabyphone);
            ServiceFunctionsDroid.SaveSetting("CameraVersion", (int)MyDeviceInfo.cameraVersion);
            ServiceFunctionsDroid.SaveSetting("MotionDetectionAction", (int)MyDeviceInfo.motionDetectionAction);
        }

        /// <summary>
        /// Builds MyDeviceInfo from the stored settings. A stored -1 is treated as unset and
        /// replaced by a default, and battery data is read last.
        /// </summary>
        internal void LoadMyDeviceInfo()
        {


            MyDeviceInfo = new DeviceInfo();
            MyDeviceInfo.errorMsg = "";
            // The unique name identifies this device across the group. The separate display name
            // comes from the "DeviceName" setting.
            MyDeviceInfo.deviceName = GetUniqueDeviceName();

            MyDeviceInfo.name = GetSavedDeviceName();

            MyDeviceInfo.sdkVersion = (int)Android.OS.Build.VERSION.SdkInt;

            MyFirebaseMessagingService.GetMyToken();

            // An unset role becomes Rule.NS, which OnStart answers with the login page.
            ServiceFunctionsDroid.GetSetting("RuleCameraOrViewer", out int ruleInt);
            if (ruleInt == -1)
            {
                ruleInt = (int)Rule.NS;
            }
            MyDeviceInfo.rule = (Rule)ruleInt;

            ServiceFunctionsDroid.GetSetting("MotionDetection", out bool motionDetection);
            MyDeviceInfo.motionDetection = motionDetection;

            ServiceFunctionsDroid.GetSetting("TimerDeactivated", out bool timerDeactivated);
            MyDeviceInfo.timerDeactivated = timerDeactivated;

            var r = new Resolution();
            ServiceFunctionsDroid.GetSetting("SelectedResolutionWidth", out r.Width);
            ServiceFunctionsDroid.GetSetting("SelectedResolutionHeigth", out r.Height);
            ServiceFunctionsDroid.GetSetting("SelectedResolutionFrameRate", out r.FrameRate);
            // A stored resolution is kept only if it is exactly one of the supported width, height
            // and frame rate triples. Otherwise it falls back to 640 x 480 at 8 fps.
            var found = false;
            foreach (var rr in Instance.CameraResolutionsHolder.SupportedVideoResolutions)
            {
                if (rr.Height == r.Height && rr.Width == r.Width && rr.FrameRate == r.FrameRate)
                    found = true;
            }
            if (!found)
                r.Width = -1;

            if (r.Width == -1)
            {
                r.Width = 640;
                r.Height = 480;
                r.FrameRate = 8;
            }
            MyDeviceInfo.selectedResolution = r;

            ServiceFunctionsDroid.GetSetting("SelectedCompressionID", out int compressionID);
            MyDeviceInfo.selectedCompressionID = compressionID;


            // Unset duration becomes 100. A stored 20 is replaced by 100 and saved while
            // "VideoDurationUpdate" reads -1; otherwise the 20 is kept and that flag is written as
            // 1.
            ServiceFunctionsDroid.GetSetting("VideoDuration", out int videoDuration);
            if (videoDuration == -1)
            {

                videoDuration = 100;
            }

            if (videoDuration == 20)
            {
                ServiceFunctionsDroid.GetSetting("VideoDurationUpdate", out int videoDurationUpdate);
                if (videoDurationUpdate == -1)
                {
                    videoDuration = 100;
                    ServiceFunctionsDroid.SaveSetting("VideoDuration", videoDuration);
                }
                else
                {
                    ServiceFunctionsDroid.SaveSetting("VideoDurationUpdate", 1);
                }
            }
            MyDeviceInfo.videoDuration = videoDuration;

            ServiceFunctionsDroid.GetSetting("motionDetectionSensitivity", out int motionDetectionSensitivity);
            if (motionDetectionSensitivity == -1)
                motionDetectionSensitivity = 50;
            MyDeviceInfo.motionDetectionSensitivity = motionDetectionSensitivity;

            // Zoom and pan values of -1 or NaN reset to 0, so the camera starts unzoomed and
            // centered.
            ServiceFunctionsDroid.GetSetting("Zoom", out float zoomPercent);
            if (zoomPercent == -1 || float.IsNaN(zoomPercent))
                zoomPercent = 0;
            MyDeviceInfo.zoomPercent = zoomPercent;

            ServiceFunctionsDroid.GetSetting("TransX", out float transX);
            if (transX == -1 || float.IsNaN(transX))
                transX = 0;
            MyDeviceInfo.transX = transX;

            ServiceFunctionsDroid.GetSetting("TransY", out float transY);
            if (transY == -1 || float.IsNaN(transY))
                transY = 0;
            MyDeviceInfo.transY = transY;

            ServiceFunctionsDroid.GetSetting("CameraPosition", out int cameraPosition);
            CameraPostion position;
            if (cameraPosition == -1)
                position = CameraPostion.NS;
            else
                position = (CameraPostion)cameraPosition;
            MyDeviceInfo.cameraPosition = position;


            ServiceFunctionsDroid.GetSetting("CameraVersion", out int cameraVersion);
            CameraVersionEnum cameraVersionEnum;
            // Devices that are not Camera2-compatible always use c1, whatever is stored. An unset
            // value on compatible devices also defaults to c1.
            if (!ServiceFunctionsDroid.IsCamera2Compatible())
                cameraVersionEnum = CameraVersionEnum.c1;
            else if (cameraVersion == -1)
                cameraVersionEnum = CameraVersionEnum.c1;
            else
                cameraVersionEnum = (CameraVersionEnum)cameraVersion;
            MyDeviceInfo.cameraVersion = cameraVersionEnum;

            // With no stored drive, the app version with its dots removed is read as an integer. A
            // result of 12100 or below selects Dropbox and anything above selects Google, and the
            // choice is saved. int.Parse throws if other characters remain.
            ServiceFunctionsDroid.GetSetting("GoogleDropBox", out int dropBoxGoogle);
            if (dropBoxGoogle == -1)
            {
                if (int.Parse(ServiceFunctionsDroid.GetVersion().Replace(".", "")) <= 12100)
                {
                    Instance.SaveMyDeviceInfoDrive(DriveEnum.DropBox);
                }
                else
                {
                    Instance.SaveMyDeviceInfoDrive(DriveEnum.Google);
                }
            }
            else
            {
                MyDeviceInfo.drive = (DriveEnum)dropBoxGoogle;
            }

            MyDeviceInfo.appVersion = ServiceFunctionsDroid.GetCompatVersion();
            MyDeviceInfo.appVersion2 = ServiceFunctionsDroid.GetVersion();

            ServiceFunctionsDroid.GetSetting("MotionOrBabyphone", out int motionOrBabyphone);
            MotionOrBabyphoneEnum motionOrBabyphoneEnum;
            if (motionOrBabyphone == -1)
                motionOrBabyphoneEnum = MotionOrBabyphoneEnum.Motion;
            else
                motionOrBabyphoneEnum = (MotionOrBabyphoneEnum)motionOrBabyphone;
            MyDeviceInfo.motionOrBabyphone = motionOrBabyphoneEnum;
            

            ServiceFunctionsDroid.GetSetting("LiveCamTimeSec", out int liveCamTimeSec);
            if (liveCamTimeSec == -1)
                MyDeviceInfo.liveCamTimeSec = 0;
            else
                MyDeviceInfo.liveCamTimeSec = liveCamTimeSec;
            
            ServiceFunctionsDroid.GetSetting("NightVision2", out int nightVision2);
            if (nightVision2 == -1)
                MyDeviceInfo.nightVision2 = NightVisionEnum.off;
            else
                MyDeviceInfo.nightVision2 = (NightVisionEnum)nightVision2;

            ServiceFunctionsDroid.GetSetting("Amp", out bool amp);
            MyDeviceInfo.amp = amp;

            ServiceFunctionsDroid.GetSetting("MotionDetectionAction", out int motionDetectionAction);
            if (motionDetectionAction == -1)
                MyDeviceInfo.motionDetectionAction = MotionDetectionActionEnum.Video;
            else
                MyDeviceInfo.motionDetectionAction = (MotionDetectionActionEnum)motionDetectionAction;



            UpdateMyDeviceInfo();
        }
        
        internal void UpdateMyDeviceInfo()
        {
            MyDeviceInfo.batteryCharche = ServiceFunctionsDroid.GetBatteryCharching();
            MyDeviceInfo.batteryTemperature = ServiceFunctionsDroid.GetBatteryTemperature();
        }

        /// <summary>
        /// Returns a new list of other devices with the given role. Callers may hold the DeviceInfo
        /// objects, but the list itself is a snapshot taken under the lock.
        /// </summary>
        public List<DeviceInfo> GetDeviceInfos(Rule filter)
        {
            var list = new List<DeviceInfo>();
            lock (deviceInfos)
            {
                foreach (var di in deviceInfos)
                {
                    if (di.deviceName != MyDeviceInfo.deviceName && di.rule == filter)
                        list.Add(di);
                }
            }
            return list;
        }

        public static string UnitTestDeviceName { get; set; }
        /// <summary>
        /// Without an App instance, as in unit tests, the preset UnitTestDeviceName is returned.
        /// Otherwise the cleaned device model name is joined by "_" to the persistent random id.
        /// </summary>
        public static string GetUniqueDeviceName()
        {

            if (Instance == null)
                return UnitTestDeviceName;


            return ServiceFunctions.GetSaveDeviceName(ServiceFunctionsDroid.GetDeviceName()) + "_" + GetUUIdAndRandom();
        }

        /// <summary>
        /// The id is created once, as a 32-digit GUID without dashes followed by a random integer
        /// that may carry a minus sign. It is then saved, so later calls and later runs return the
        /// same value.
        /// </summary>
        public static string GetUUIdAndRandom()
        {
            ServiceFunctionsDroid.GetSetting("UUIdAndRandom", out string UUIdAndRandomString);
            
            if (string.IsNullOrEmpty(UUIdAndRandomString))
            {
                UUIdAndRandomString = Guid.NewGuid().ToString("N") + new FM.IceLink.Randomizer().Next(
                    int.MinValue,
                    int.MaxValue
                ).ToString();
                ServiceFunctionsDroid.SaveSetting("UUIdAndRandom", UUIdAndRandomString);
            }
            return UUIdAndRandomString;
        }

        /// <summary>
        /// Falls back to the system device name and saves it, so the name stays stable until a new
        /// one is stored.
        /// </summary>
        public string GetSavedDeviceName()
        {

            var deviceName = "";

            ServiceFunctionsDroid.GetSetting("DeviceName", out deviceName);

            if (string.IsNullOrEmpty(deviceName))
            {
                deviceName = ServiceFunctionsDroid.GetDeviceName();
                ServiceFunctionsDroid.SaveSetting("DeviceName", deviceName);
            }

            return deviceName;
        }



        /// <summary>
        /// Both paths must be given, or nothing is uploaded. The thumbnail goes first and its
        /// errors are only logged; exceptions from the video upload are not caught here. A path
        /// whose file is missing is skipped.
        /// </summary>
        public void UploadVideoFileAndSendNotifications(string videoPathFileName, string thumbnailPathFileName)
        {

            if (string.IsNullOrEmpty(videoPathFileName) || string.IsNullOrEmpty(thumbnailPathFileName))
            { 
                return;
            }

            if (File.Exists(thumbnailPathFileName))
            {
                try
                {
                    DriveService.Instance.UploadFileToDriveAndSendNotification(thumbnailPathFileName);
                }
                catch (Exception e)
                {
                    ServiceFunctions.LogWriteLine("SaveVideoFileAndSendNotifications Error: " + e.Message);
                }

            }

            if (File.Exists(videoPathFileName))
            {
                DriveService.Instance.UploadFileToDriveAndSendNotification(videoPathFileName);
            }

        }


        public const string
            ProductIdFull = "valrevan.lexiscam.full",
            ProductIdResolution = "valrevan.webcam.resolution",
            ProductIdTimer = "valrevan.webcam.timer",
            ProductIdLiveCam = "valrevan.webcam.live",
            ProductIdBabyphone = "valrevan.lexiscam.babyphone";

        public InAppBillingProduct ProductInfo { get; set; }
        public InAppBillingProduct ProductTimerInfo { get; set; }
        public InAppBillingProduct ProductLiveCamInfo { get; set; }
        public InAppBillingProduct ProductBabyphoneInfo { get; set; }
        public InAppBillingProduct ProductFullInfo { get; set; }
        
        /// <summary>
        /// Returns the purchase Id on success and an empty string in every other case: not
        /// connected, cancelled (null), a state other than Purchased, an acknowledgement that
        /// failed twice, or any exception. The billing connection is closed in the finally block on
        /// every path.
        /// </summary>
        public async Task<string> MakePurchaseAsync(string productId)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                // Without a store connection the user is told to sign in to the store and the
                // method returns early. The finally block still disconnects.
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    await ServiceFunctions.MsgBoxAsync(Instance.GetTranslation("msgBoxPlayStoreNotSignInTitle"), Instance.GetTranslation("msgBoxPlayStoreNotSignIn"), Instance.GetTranslation("msgBoxOK"), null);
                    return ""; 
                }


                //purchase or restore item
                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, null, null);

                //possibility that a null came through.
                if (purchase == null)
                {
                    //did not purchase
                    return "";
                }
                else if (purchase.State == PurchaseState.Purchased)
                {
                    // An unacknowledged purchase is finalized. If the result for this transaction
                    // is false, it is tried once more after 1 s; a second failure returns an empty
                    // string.
                    if (!purchase.IsAcknowledged.Value)
                    {
                        var result = (await billing.FinalizePurchaseAsync(purchase.TransactionIdentifier).ConfigureAwait(false)).First(a => a.Item1 == purchase.TransactionIdentifier).Item2;
                        if (!result)
                        {
                            await Task.Delay(1000).ConfigureAwait(false);
                            result = (await billing.FinalizePurchaseAsync(purchase.TransactionIdentifier).ConfigureAwait(false)).First(a => a.Item1 == purchase.TransactionIdentifier).Item2;
                        }

                        if (!result)
                        {
                            return "";
                        }
                        
                    }
                    
                    return purchase.Id;

                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string errordescription = string.Empty;
                // Only these four errors produce a message box. Any other purchase error,
                // including a cancel, returns an empty string silently.
                switch (purchaseEx.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                    case PurchaseError.ServiceUnavailable:
                        errordescription = Instance.GetTranslation("messageAppstoreUnavailable");
                        break;
                    case PurchaseError.BillingUnavailable:
                        errordescription = Instance.GetTranslation("messageBillingUnavailable");
                        break;
                    case PurchaseError.PaymentInvalid:
                        errordescription = Instance.GetTranslation("messagePaymentInvalide");
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        errordescription = Instance.GetTranslation("messagePaymentNotAllowed");
                        break;
                }

                if (string.IsNullOrWhiteSpace(errordescription))
                {
                    return "";
                }


                ServiceFunctions.MsgBox(Instance.GetTranslation("messageBoxError"), errordescription, Instance.GetTranslation("messageBoxOk"));
                return "";

            }
            catch (Exception pEx)
            {
                //Something else has gone wrong, log it
                ServiceFunctions.LogWriteLine("Issue connecting: " + pEx);
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            return "";
        }


        /// <summary>
        /// Only a successful purchase changes anything. The date and the matching product flag and
        /// order id are set, then the options are sent to the group, saved, and the cameras are
        /// told of the change. The Full product also sets every other product flag.
        /// </summary>
        public async Task<bool> MakePurchaseAndSendGlobalOptionAsync(string productId)
        {
            var purchaseResult = "";
            purchaseResult = await MakePurchaseAsync(productId);

            if (!string.IsNullOrEmpty(purchaseResult))
            {
                GlobalOptions.dateTimeProductPurchased = DateTime.Now;

                switch (productId)
                {
                    case ProductIdFull:
                        GlobalOptions.productFullPurchased = true;
                        GlobalOptions.productBabyphonePurchased = true;
                        GlobalOptions.productLiveCamPurchased = true;
                        GlobalOptions.productResolutionPurchased = true;
                        GlobalOptions.productTimerPurchased = true;
                        GlobalOptions.productFullPurchasedOrderId = purchaseResult; 
                        break;
                    case ProductIdBabyphone:
                        GlobalOptions.productBabyphonePurchased = !string.IsNullOrEmpty(purchaseResult); 
                        GlobalOptions.productBabyphonePurchasedOrderId = purchaseResult; 
                        GlobalOptions.productBabyphonePurchased = true;
                        break;
                    case ProductIdLiveCam:
                        GlobalOptions.productLiveCamPurchased = !string.IsNullOrEmpty(purchaseResult); 
                        GlobalOptions.productLiveCamPurchasedOrderId = purchaseResult; 
                        GlobalOptions.productLiveCamPurchased = true;
                        break;
                    case ProductIdResolution:
                        GlobalOptions.productResolutionPurchased = !string.IsNullOrEmpty(purchaseResult); 
                        GlobalOptions.productResolutionPurchasedOrderId = purchaseResult; 
                        GlobalOptions.productResolutionPurchased = true;
                        break;
                    case ProductIdTimer:
                        GlobalOptions.productTimerPurchased = !string.IsNullOrEmpty(purchaseResult); 
                        GlobalOptions.productTimerPurchasedOrderId = purchaseResult; 
                        GlobalOptions.productTimerPurchased = true;
                        break;
                }

                // The order matters for the group: options first, so cameras already hold the new
                // flags when SendInAppUpdate asks them to react.
                SendGlobalOptions();
                SaveGlobalOptions();
                SendInAppUpdate(false);
            }

            return !string.IsNullOrEmpty(purchaseResult);
        }

        //to after software update products might be reset, thus check again
        public async Task UpdatePurchasedProductStatesAsync(bool updateProductInfo, bool changed)
        {
            // Runs in the background after 3 s and only when changed is true. It checks each
            // product with the store and only ever sets flags to true, never back to false, before
            // sending and saving the options. The method does not wait for this task.
            _ = Task.Run(async () =>
            {
                ServiceFunctions.Sleep(3000);

                if (changed)
                {
                    var sw = new Stopwatch();
                    sw.Start();

                    var productResolutionPurchased = await WasItemPurchasedAsync(ProductIdResolution);
                    var productTimerPurchased = await WasItemPurchasedAsync(ProductIdTimer);
                    var productLiveCamPurchased = await WasItemPurchasedAsync(ProductIdLiveCam);
                    var productBabyphonePurchased = await WasItemPurchasedAsync(ProductIdBabyphone);
                    var productFullPurchased = await WasItemPurchasedAsync(ProductIdFull);

                    if (productResolutionPurchased)
                        GlobalOptions.productResolutionPurchased = true;
                    if (productTimerPurchased)
                        GlobalOptions.productTimerPurchased = true;
                    if (productLiveCamPurchased)
                        GlobalOptions.productLiveCamPurchased = true;
                    if (productBabyphonePurchased)
                        GlobalOptions.productBabyphonePurchased = true;

                    if (productFullPurchased)
                    {
                        GlobalOptions.productFullPurchased = true;
                        GlobalOptions.productResolutionPurchased = true;
                        GlobalOptions.productTimerPurchased = true;
                        GlobalOptions.productLiveCamPurchased = true;
                        GlobalOptions.productBabyphonePurchased = true;
                    }

                    SendGlobalOptions();
                    SaveGlobalOptions();

                    sw.Stop();
                    ServiceFunctions.LogWriteLine("UpdatePurchasedProductStatesAsync time ms: " + sw.ElapsedMilliseconds.ToString());
                }
            });


            // The product details are fetched one after another, while the background check above
            // may run at the same time.
            if (updateProductInfo)
            {
                ProductInfo = await GetInAppBillingProductAsync(ProductIdResolution);
                ProductTimerInfo = await GetInAppBillingProductAsync(ProductIdTimer);
                ProductLiveCamInfo = await GetInAppBillingProductAsync(ProductIdLiveCam);
                ProductBabyphoneInfo = await GetInAppBillingProductAsync(ProductIdBabyphone);
                ProductFullInfo = await GetInAppBillingProductAsync(ProductIdFull);
            }

        }

        /// <summary>
        /// Asks the store for all five product ids and returns the one matching productId, so each
        /// call fetches every product. The result is null when not connected, when the product is
        /// not found, or on any error.
        /// </summary>
        public async Task<InAppBillingProduct> GetInAppBillingProductAsync(string productId)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                    return null;

                var productInfo = (await billing.GetProductInfoAsync(
                    ItemType.InAppPurchase,
                    new string[] { ProductIdResolution, ProductIdTimer, ProductIdLiveCam, ProductIdBabyphone, ProductIdFull })
                )?.FirstOrDefault(p => p.ProductId == productId);

                if (productInfo != null)
                {
                    return productInfo;
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                ServiceFunctions.LogWriteLine("Error: " + purchaseEx);
            }
            catch (Exception)
            {
                //should not be logged, because it happens frequently when not connected to the internet
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            return null;
        }

        /// <summary>
        /// True only when a store purchase with this product id is found. Not connected, a null
        /// purchase list or any error gives false.
        /// </summary>
        public async Task<bool> WasItemPurchasedAsync(string productId)
        {
            var billing = CrossInAppBilling.Current;

            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                    return false;

                //Check purchases
                var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);

                //Check for null if it is not connected to the Store 
                var purchase = purchases?.Any(p => p.ProductId == productId);
                if (purchase == true)
                {
                    //purchase found, return true
                    return true;
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                ServiceFunctions.LogWriteLine("Error: " + purchaseEx);
            }
            catch (Exception)
            {
                //should not be logged, because it happens frequently when not connected to the internet
            }
            finally
            {
                await billing.DisconnectAsync();
            }
            //no purchases found
            return false;
        }

        /// <summary>
        /// Raised with null event arguments whenever the device list or its entries change.
        /// </summary>
        public event EventHandler OnUpdateDeviceInfos;
        public event EventHandler OnUpdateConnectionStateMyDevice;
        public event EventHandler<CamMessage> OnNotification;
        public event EventHandler<Thumb> OnThumb;

        public static float OpaHidden = 0.2f;
        
    }
}

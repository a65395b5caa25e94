using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using valrevan;
using valrevan.WebCam;
using valrevan.WebCam.Controls;
using Xamarin.Forms;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    /// <summary>
    /// The camera's jobs on VideoRecorderPage, on frames handed to the camera stand-in and sound handed to the
    /// microphone: with settings of its own, the app is started as a camera on Google, as a user does on MainPage.
    /// </summary>
    [Collection("App")]
    public class CameraTests : IClassFixture<CameraTests.Session>
    {
        /// <summary>The camera's settings in a folder of its own and the CamHub replacement (a child process) the app's hub address points at.</summary>
        public sealed class Session : IDisposable
        {
            readonly string data = Directory.CreateTempSubdirectory("telbeno-camera").FullName;
            readonly string otherData;
            readonly Process hub;

            public Session()
            {
                _ = system;
                otherData = Environment.GetEnvironmentVariable("ANDROID_DATA");
                Environment.SetEnvironmentVariable("ANDROID_DATA", data);
                hub = StartHub(out hubUrl);
            }

            public void Dispose()
            {
                if (app != null && CurrentPage is VideoRecorderPage)
                    Leave(Xamarin.Essentials.Platform.CurrentActivity);
                viewer?.Connection.Stop();
                viewer = null;
                hub.Kill();
                Environment.SetEnvironmentVariable("TELBENO_SIGNALR_URL", NoHub);
                Environment.SetEnvironmentVariable("ANDROID_DATA", otherData);
                try { Directory.Delete(data, true); } catch (IOException) { }
            }
        }

        static string hubUrl;
        static Viewer viewer;

        /// <summary>A viewer of the camera's group: a second client of the hub, speaking as SignalRService does.</summary>
        sealed class Viewer
        {
            public readonly HubConnection Connection = new HubConnection(hubUrl);
            readonly IHubProxy proxy;
            public readonly BlockingCollection<CamMessage> Messages = new BlockingCollection<CamMessage>();
            public readonly BlockingCollection<string> Thumbs = new BlockingCollection<string>();
            public readonly BlockingCollection<DeviceInfo> Infos = new BlockingCollection<DeviceInfo>();
            static string Group => app.SignalRService.GroupName;
            const string Name = "Viewer";

            public Viewer()
            {
                proxy = Connection.CreateHubProxy("CamHub");
                proxy.On<string, string, string, string>("addCamMessage", (g, device, file, json) =>
                {
                    Messages.Add(JsonConvert.DeserializeObject<CamMessage>(json));
                    proxy.Invoke("CamMessageSuccessfulReceived", g, "", device, file);
                });
                proxy.On<string, string, string>("addThumb", (g, device, json) => Thumbs.Add(device));
                proxy.On<string, string, string, string, bool>("addDeviceInfo", (g, device, from, json, connected) => Infos.Add(JsonConvert.DeserializeObject<DeviceInfo>(json)));
                Connection.Start().Wait();
                var info = new DeviceInfo { rule = Rule.Viewer, deviceName = Name, name = "Viewer", drive = DriveEnum.Google, connected = true };
                proxy.Invoke("JoinGroup", Group, "", info.deviceName, JsonConvert.SerializeObject(info)).Wait();
            }

            /// <summary>Zooms the camera's picture live, as a viewer's pinch does.</summary>
            public void Zoom(float percent) => proxy.Invoke("SendZoom", Group, "", app.MyDeviceInfo.deviceName, JsonConvert.SerializeObject(new ZoomInfo { zoomPercent = percent })).Wait();

            public System.Threading.Tasks.Task RequestSnapshot() => proxy.Invoke("SendShRequest", Group, "", Name, app.MyDeviceInfo.deviceName);

            /// <summary>Sends the camera its settings changed, as a viewer's controls do.</summary>
            public void Command(Action<DeviceInfo> change)
            {
                var info = JsonConvert.DeserializeObject<DeviceInfo>(JsonConvert.SerializeObject(app.MyDeviceInfo));
                change(info);
                proxy.Invoke("SendDeviceInfo", Group, "", Name, JsonConvert.SerializeObject(info)).Wait();
            }

            public CamMessage Message(Func<CamMessage, bool> which, string what)
            {
                var until = DateTime.Now.AddSeconds(20);
                while (Messages.TryTake(out var m, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                    if (which(m))
                        return m;
                Assert.Fail(what + " does not reach the viewer");
                return null;
            }
        }

        static App app => App.Instance;
        static VideoRecorderModel Model => App.Instance.VideoRecorderModelHolder;
        static VideoRecorderPage Page => (VideoRecorderPage)CurrentPage;
        const int W = 640, H = 480;

        /// <summary>The app as a camera with its camera running: started through MainActivity, Camera and Google chosen on MainPage.</summary>
        static void EnsureCamera()
        {
            if (app?.MyDeviceInfo?.rule == Rule.Camera && OnMain(() => CurrentPage is VideoRecorderPage) && IceLinkContext.Instance.cameraStarted && IceLinkContext.Instance.LocalCameraMedia != null && viewer != null && app.SignalRService.ConnectionState == ConnectionState.Connected)
                return;
            if (app != null && (CurrentPage is VideoRecorderPage || IceLinkContext.Instance.cameraStarted))
                Leave(Xamarin.Essentials.Platform.CurrentActivity);
            Start();
            WaitUntil(() => app.mainPage?.LoginWaitModus == MainPage.LoginWaitModusEnum.Login || CurrentPage is VideoRecorderPage, "the app has started");
            if (!(CurrentPage is VideoRecorderPage))
                system.RunOnMainSync(() =>
                {
                    var main = app.mainPage;
                    Tap(main.FindByName<View>("lblCamera"));
                    Tap(main.FindByName<View>("optGoogle"));
                    ((IButtonController)main.FindByName<Button>("btnStart")).SendClicked();
                });
            WaitUntil(() => CurrentPage is VideoRecorderPage && IceLinkContext.Instance.cameraStarted, "the camera's page starts the camera");
            WaitUntil(() => app.SignalRService.ConnectionState == ConnectionState.Connected, "the camera is connected to the hub");
            // Pages of the app's earlier starts in this process may still stop and restart the camera once (3 s later).
            Thread.Sleep(4000);
            WaitUntil(() => IceLinkContext.Instance.cameraStarted && IceLinkContext.Instance.LocalCameraMedia != null, "the camera keeps running");
            viewer?.Connection.Stop();
            viewer = new Viewer();
        }

        /// <summary>
        /// Lets the hub hand back the device's own last states first: the app takes each DeviceInfo of its own that the hub
        /// relays (its receipt) as the device's state, so a button pressed meanwhile would be undone by an older one.
        /// </summary>
        static void Settle()
        {
            Thread.Sleep(1500);
            Delivered();
        }

        static void Tap(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(v);
        /// <summary>Presses the button once the hub has answered the last press (a late answer would bring back the older state).</summary>
        static void Press(string name)
        {
            Delivered();
            Click(Button(name));
        }
        static void Click(PictureButtonControlWithoutBorder b) => system.RunOnMainSync(() => ((IButtonController)b.But).SendClicked());
        static PictureButtonControlWithoutBorder Button(Func<string, bool> icon) => OnMain(() => Page.Descendants().OfType<PictureButtonControlWithoutBorder>().First(b => icon(b.IconSource)));
        static PictureButtonControlWithoutBorder Button(string name) => OnMain(() => Page.FindByName<PictureButtonControlWithoutBorder>(name));

        /// <summary>An NV21 picture of one grey (chroma neutral) whose rows from top to bottom (fractions of the height) are lit to other.</summary>
        static byte[] Picture(byte grey, double top = 0, double bottom = 0, byte other = 0)
        {
            var f = new byte[W * H * 3 / 2];
            Array.Fill(f, grey, 0, W * H);
            Array.Fill(f, other, (int)(top * H) * W, (int)((bottom - top) * H) * W);
            Array.Fill(f, (byte)128, W * H, W * H / 2);
            return f;
        }

        /// <summary>Shows the camera the picture for a while, at 15 frames a second.</summary>
        static void Show(byte[] picture, int frames = 15)
        {
            for (int i = 0; i < frames; i++)
            {
                Android.Hardware.Camera.DeliverFrame(picture, W, H);
                Thread.Sleep(66);
            }
        }

        static void ShowUntil(byte[] picture, Func<bool> condition, string what)
        {
            for (int i = 0; i < 300 && !condition(); i++)
                Show(picture, 1);
            Assert.True(condition(), what);
        }

        static string[] Drive(string pattern) => Directory.GetFiles(Environment.GetEnvironmentVariable("TELBENO_DRIVE_ROOT"), pattern, SearchOption.AllDirectories);

        /// <summary>Sound of 440 Hz at the given loudness (0..1) for the given seconds, in the microphone's format.</summary>
        static void Hear(double loudness, double seconds)
        {
            var format = IceLinkContext.Instance.LocalCameraMedia.AudioSource.OutputFormat;
            int samples = (int)(format.ClockRate * seconds) * format.ChannelCount;
            var pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
                BitConverter.TryWriteBytes(new Span<byte>(pcm, i * 2, 2), (short)(loudness * short.MaxValue * Math.Sin(2 * Math.PI * 440 * (i / format.ChannelCount) / format.ClockRate)));
            Android.Media.AudioRecord.DeliverSound(pcm);
            Thread.Sleep((int)(seconds * 1000) + 300);
        }

        [Fact]
        public void DetectionAlertsTheViewerAndRecordsAClipThatIsTranscodedAndUploaded()
        {
            EnsureCamera();
            var motion = Button(icon => icon.StartsWith("motion") || icon.StartsWith("babyphone"));

            // A viewer sets babyphone and switches detection on: a quiet sound is let be, a loud one for 2 s alerts the viewer.
            viewer.Command(di => { di.setFromOptions = true; di.motionOrBabyphone = MotionOrBabyphoneEnum.Babyphone; di.motionDetection = true; di.motionDetectionSensitivity = 50; });
            WaitUntil(() => Model.IsMotionDetectionRunning && Model.BtnMotionIconSource == "babyphoneActive.png", "the viewer switches the babyphone on");
            Hear(0.1, 2.5);
            Assert.Empty(viewer.Messages);
            Hear(0.4, 2.5);
            var alert = viewer.Message(m => m.videoFileName == SignalRService.NotificationTypeDirect, "the babyphone's alert");
            Assert.Equal(app.GetTranslation("notificationBabyBody"), alert.notificationTitle);
            viewer.Command(di => { di.setFromOptions = true; di.motionOrBabyphone = MotionOrBabyphoneEnum.Motion; di.motionDetection = false; });
            WaitUntil(() => !Model.IsMotionDetectionRunning, "the viewer switches it off");

            // Motion detection from its button, after a 10 s countdown.
            var before = Drive("*video*.mkv").Length;
            Click(motion);
            WaitUntil(() => Model.LblMotionStartIsVisible && Model.LblMotionStartTimeTxt.Contains("10"), "the countdown starts at 10 s");
            var still = Picture(100);
            ShowUntil(still, () => Model.IsMotionDetectionRunning, "detection runs after the countdown");
            Assert.Equal("motionActive.png", motion.IconSource);
            Assert.True(app.MyDeviceInfo.motionDetection);

            // A detector that starts anew, as at the app's start, sees no motion in its first picture (the old one's watchdog is stopped).
            var started = IceLinkContext.Instance.MotionDetection;
            IceLinkContext.Instance.MotionDetection = new MotionDetection();
            ((System.Timers.Timer)typeof(MotionDetection).GetField("restartCameraTimer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(started)).Stop();
            for (int i = 0; i < 60; i++)
            {
                Show(still, 1);
                Assert.False(IceLinkContext.Instance.IsRecording, "a new detector's first picture starts a recording");
            }

            // Noise (a difference under 20) and a change of a small part of the picture stay under the threshold.
            Show(Picture(110), 30);
            Show(Picture(100, 0.9, 0.94, 200), 30);
            Assert.False(IceLinkContext.Instance.IsRecording);
            Assert.NotEmpty(viewer.Thumbs);

            // A person walks into the lower half: a recording with its thumbnail starts.
            ShowUntil(Picture(100, 0.5, 1, 200), () => IceLinkContext.Instance.IsRecording, "motion starts a recording");
            Assert.True(File.Exists(Model.ThumbnailPathFileName));
            WaitUntil(() => Model.LblRecIsVisible, "the page shows the recording");

            // Two seconds without motion end the clip; it goes through the transcoder to the drive, and the viewer hears of it.
            ShowUntil(still, () => !IceLinkContext.Instance.IsRecording, "the recording stops when the motion ends");
            ShowUntil(still, () => Drive("*video*.mkv").Length > before, "the clip is uploaded");
            var clip = Path.GetFileName(Drive("*video*.mkv").OrderBy(File.GetLastWriteTime).Last());
            Assert.NotNull(viewer.Message(m => m.videoFileName == clip, "the clip's message").thumbnailArray);

            Click(motion);
            WaitUntil(() => !Model.IsMotionDetectionRunning && Model.BtnMotionIconSource == "motionInactive.png", "detection is switched off");
        }

        [Fact]
        public void ButtonsSnapshotAndSwitchFlashNightVisionAmplifierAndLock()
        {
            EnsureCamera();
            var still = Picture(100);

            // Snapshot: the picture and its thumbnail go to the drive.
            var (before, thumbs) = (Drive("*_snapshot_*.jpg").Length, Drive("*_thumbnailSnapshot_*.jpg").Length);
            Click(Button("btnSh"));
            ShowUntil(still, () => Drive("*_snapshot_*.jpg").Length > before, "the snapshot is uploaded");
            WaitUntil(() => Drive("*_thumbnailSnapshot_*.jpg").Length > thumbs, "its thumbnail is uploaded");
            // A frame of a larger resolution (the camera's changed) makes its snapshot as well (a second later: a name of its own).
            Thread.Sleep(1000);
            before = Drive("*_snapshot_*.jpg").Length;
            Model.TakePictureAndSendSnapshot(new FM.IceLink.VideoBuffer(1280, 720, new[] { FM.IceLink.DataBuffer.Allocate(1280 * 720), FM.IceLink.DataBuffer.Allocate(640 * 360), FM.IceLink.DataBuffer.Allocate(640 * 360) }, FM.IceLink.VideoFormat.I420));
            ShowUntil(still, () => Drive("*_snapshot_*.jpg").Length > before, "the larger frame's snapshot is uploaded");

            // Record by hand: a clip of at least 4 s, uploaded when stopped.
            var clips = Drive("*video*.mkv").Length;
            Settle();
            Click(Button("btnRec"));
            ShowUntil(still, () => IceLinkContext.Instance.IsRecording && Model.LblRecIsVisible, "the button starts a recording");
            // A snapshot a second into the recording leaves the clip the name of its start, which its thumbnail has.
            Thread.Sleep(1000);
            before = Drive("*_snapshot_*.jpg").Length;
            Press("btnSh");
            ShowUntil(still, () => Drive("*_snapshot_*.jpg").Length > before, "the snapshot during the recording is uploaded");
            if (Model.Record)
                Press("btnRec");
            ShowUntil(still, () => Drive("*video*.mkv").Length > clips, "the clip is uploaded");
            var clip = Path.GetFileName(Drive("*video*.mkv").OrderBy(File.GetLastWriteTime).Last());
            Assert.Single(Drive(DriveService.GetThumbFileNameFromVideoName(clip)));
            Assert.False(app.MyDeviceInfo.record);

            // Flash: the back camera's torch.
            var camera = ((IceLinkCustomCameraSource)IceLinkContext.Instance.LocalCameraMedia.VideoSource).Camera;
            Press("btnFlash");
            Assert.True(app.MyDeviceInfo.flash);
            Assert.Equal(("torch", "flashActive.png"), (camera.GetParameters().FlashMode, Button("btnFlash").IconSource));
            Press("btnFlash");
            Assert.Equal("off", camera.GetParameters().FlashMode);

            // Night vision goes off -> auto -> on -> off.
            OnMain(() => Model.NightVision2 = app.MyDeviceInfo.nightVision2 = NightVisionEnum.off);
            foreach (var (mode, icon) in new[] { (NightVisionEnum.auto, "nightvisionAuto.png"), (NightVisionEnum.on, "nightvisionActive.png"), (NightVisionEnum.off, "nightvision.png") })
            {
                Press("btnNightVision");
                Assert.Equal((mode, icon), (app.MyDeviceInfo.nightVision2, Button("btnNightVision").IconSource));
            }

            // The amplifier doubles the microphone's sound (as the VU meter shows).
            Assert.False(Model.AmpOn);
            Press("btnAmp");
            Assert.True(Model.AmpOn && app.MyDeviceInfo.amp);
            Assert.Equal("earActive.png", Button("btnAmp").IconSource);
            Press("btnAmp");
            Assert.False(app.MyDeviceInfo.amp);

            // Lock darkens the screen behind a black cover; a tap on it unlocks.
            Press("btnLockScreen");
            var cover = OnMain(() => Page.FindByName<StackLayout>("lockScreen"));
            var window = Xamarin.Essentials.Platform.CurrentActivity.Window;
            Assert.True(Page.ScreenLock && cover.IsVisible);
            Assert.Equal(0.01f, window.Attributes.ScreenBrightness);
            system.RunOnMainSync(() => Tap(cover));
            Assert.False(Page.ScreenLock || cover.IsVisible);
            Assert.NotEqual(0.01f, window.Attributes.ScreenBrightness);
        }

        [Fact]
        public void UntouchedTheScreenLocksItselfAndATouchPutsThatOff()
        {
            EnsureCamera();
            var page = Page;
            var idle = (System.Timers.Timer)typeof(VideoRecorderPage).GetField("timerLockScreen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(page);
            Assert.Equal(3 * 60 * 1000, idle.Interval);
            var grid = OnMain(() => page.FindByName<Grid>("gridMain"));
            void Touch() => system.RunOnMainSync(() => { foreach (var t in grid.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired == 1).ToList()) t.SendTapped(grid); });
            // The three minutes, shortened to three seconds: each touch starts them anew.
            idle.Interval = 3000;
            try
            {
                page.RestartLockScreenTimer();
                Thread.Sleep(1500);
                Touch();
                Thread.Sleep(1500);
                Touch();
                Thread.Sleep(1500);
                Assert.False(page.ScreenLock);
                WaitUntil(() => page.ScreenLock && OnMain(() => page.FindByName<StackLayout>("lockScreen").IsVisible), "untouched, the screen locks");
                system.RunOnMainSync(() => Tap(page.FindByName<StackLayout>("lockScreen")));
                Assert.False(page.ScreenLock);
            }
            finally
            {
                idle.Interval = 3 * 60 * 1000;
            }
        }

        [Fact]
        public void BackTwiceStopsTheCameraAndEndsTheApp()
        {
            EnsureCamera();
            using var ended = new ManualResetEventSlim();
            Java.Lang.JavaSystem.OnExit = status => ended.Set();
            try
            {
                // The phone's back key goes to the navigation page, as Android hands it on: once a toast, twice the end.
                system.RunOnMainSync(() => Xamarin.Forms.Application.Current.MainPage.SendBackButtonPressed());
                Assert.True(app.CloseApp && CurrentPage is VideoRecorderPage);
                system.RunOnMainSync(() => Xamarin.Forms.Application.Current.MainPage.SendBackButtonPressed());
                Assert.True(ended.Wait(20000), "the app ends");
                Assert.False(IceLinkContext.Instance.cameraStarted || app.IsConnectedMyDevice, "the camera, SignalR and the drive are stopped");
            }
            finally
            {
                Java.Lang.JavaSystem.OnExit = Environment.Exit;
                app.CloseApp = false;
            }
        }

        [Fact]
        public void AViewerControlsTheCamera()
        {
            EnsureCamera();
            var camera = ((IceLinkCustomCameraSource)IceLinkContext.Instance.LocalCameraMedia.VideoSource).Camera;
            Settle();
            viewer.Command(di => { di.flash = true; di.nightVision2 = NightVisionEnum.on; di.amp = true; di.motionDetectionSensitivity = 70; });
            WaitUntil(() => Model.Flash && Model.NightVision2 == NightVisionEnum.on && Model.AmpOn && Model.MotionDetectionSensitivity == 70, "the camera takes the viewer's settings");
            Assert.Equal("torch", camera.GetParameters().FlashMode);
            Assert.Equal("70%", Model.LblMotionDetectionPercent);
            ShowUntil(Picture(150), () => Model.NightVisionYuvLight, "night vision on lights the picture");

            // The viewer's snapshot button: the camera's next picture goes to the drive.
            var before = Drive("*_snapshot_*.jpg").Length;
            system.RunOnMainSync(() => _ = viewer.RequestSnapshot());
            ShowUntil(Picture(150), () => Drive("*_snapshot_*.jpg").Length > before, "the requested snapshot is uploaded");

            // Its record button: a clip, uploaded once the viewer stops it.
            var clips = Drive("*video*.mkv").Length;
            viewer.Command(di => di.record = true);
            ShowUntil(Picture(150), () => IceLinkContext.Instance.IsRecording && Model.Record, "the viewer starts a recording");
            viewer.Command(di => di.record = false);
            ShowUntil(Picture(150), () => Drive("*video*.mkv").Length > clips, "the viewer's clip is uploaded");

            // Its zoom slider and live pinch zoom the camera.
            viewer.Command(di => di.zoomPercent = 50);
            ShowUntil(Picture(150), () => camera.GetParameters().Zoom == 15 && Model.LblZoom == "2.5X", "the viewer's zoom reaches the camera");
            viewer.Zoom(100);
            ShowUntil(Picture(150), () => camera.GetParameters().Zoom == 30, "the viewer's pinch zooms the camera");

            viewer.Command(di => { di.flash = false; di.nightVision2 = NightVisionEnum.off; di.amp = false; di.motionDetectionSensitivity = 50; di.zoomPercent = 0; });
            ShowUntil(Picture(150), () => !Model.Flash && Model.NightVision2 == NightVisionEnum.off && camera.GetParameters().Zoom == 0, "and its settings back");
        }

        [Fact]
        public void SlidersPinchAndPanZoomAndSetTheSensitivity()
        {
            EnsureCamera();
            var camera = ((IceLinkCustomCameraSource)IceLinkContext.Instance.LocalCameraMedia.VideoSource).Camera;
            var sliders = OnMain(() => Page.Descendants().OfType<Slider>().ToList());
            var grid = OnMain(() => Page.FindByName<Grid>("gridMain"));
            // Frames go on (else the camera is reopened) while the hub hands back the device's last states.
            void Rest() => Show(Picture(100), 23);
            Rest();

            // The sensitivity slider is stored and sent once it rests (moved again if a state the hub hands back meanwhile set it back).
            system.RunOnMainSync(() => sliders[0].Value = 30);
            Assert.Equal("30%", Model.LblMotionDetectionPercent);
            WaitUntil(() => (sliders[0].Value = 30) == app.MyDeviceInfo.motionDetectionSensitivity, "the sensitivity is stored");
            Rest();
            // The zoom slider zooms the camera (4x at most) and is stored at once.
            system.RunOnMainSync(() => sliders[1].Value = 50);
            Assert.Equal((15, "2.5X", 50f), (camera.GetParameters().Zoom, Model.LblZoom, app.MyDeviceInfo.zoomPercent));

            // Spreading two fingers by half zooms in further; panning moves the picture; a double tap resets both.
            system.RunOnMainSync(() =>
            {
                grid.Layout(new Rectangle(0, 0, W, H));
                var pinch = (IPinchGestureController)grid.GestureRecognizers.OfType<PinchGestureRecognizer>().Single();
                pinch.SendPinchStarted(grid, new Point(0.5, 0.5));
                pinch.SendPinch(grid, 1.5, new Point(0.5, 0.5));
                pinch.SendPinchEnded(grid);
            });
            Assert.True(camera.GetParameters().Zoom > 15 && app.MyDeviceInfo.zoomPercent > 50);
            Rest();
            system.RunOnMainSync(() =>
            {
                var pan = (IPanGestureController)grid.GestureRecognizers.OfType<PanGestureRecognizer>().Single();
                pan.SendPanStarted(grid, 1);
                pan.SendPan(grid, W / 4, 0, 1);
                pan.SendPanCompleted(grid, 1);
            });
            Assert.True(app.MyDeviceInfo.transX > 0);
            system.RunOnMainSync(() => grid.GestureRecognizers.OfType<TapGestureRecognizer>().Single(t => t.NumberOfTapsRequired == 2).SendTapped(grid));
            Assert.Equal((0, 0f, 0f), (camera.GetParameters().Zoom, app.MyDeviceInfo.zoomPercent, app.MyDeviceInfo.transX));
            Rest();
            WaitUntil(() => (sliders[0].Value = 50) == app.MyDeviceInfo.motionDetectionSensitivity, "the sensitivity is set back");
            Rest();
        }


        [Fact]
        public void TheSendFolderIsUploadedOldestFirst()
        {
            EnsureCamera();
            // Two snapshots whose names sort the other way round than they were made.
            string Name(int minutes) { ServiceFunctions.GetVideoAndThumbAndShFileName(out _, out _, out _, out var sh, DateTime.Now.AddMinutes(minutes)); return sh; }
            var (older, newer) = (Name(10), Name(-10));
            var send = ServiceFunctionsDroid.GetLocalFolderSend();
            var made = Directory.CreateDirectory(Path.Combine(send, "../made")).FullName;
            File.WriteAllBytes(Path.Combine(made, older), new byte[100]);
            Thread.Sleep(50);
            File.WriteAllBytes(Path.Combine(made, newer), new byte[100]);
            File.Move(Path.Combine(made, older), Path.Combine(send, older));
            File.Move(Path.Combine(made, newer), Path.Combine(send, newer));
            Directory.Delete(made);
            DriveService.Instance.UploadFileToDriveAndSendNotification(send + older);

            Assert.Equal(older, viewer.Message(m => m.videoFileName == older || m.videoFileName == newer, "the snapshots' messages").videoFileName);
            viewer.Message(m => m.videoFileName == newer, "the newer snapshot's message");
            Assert.Single(Drive(older));
            Assert.Single(Drive(newer));
        }

        [Fact]
        public void TheBatteryIsReadAndSentToTheViewersEveryMinute()
        {
            EnsureCamera();
            // A level the phone no longer has: within a minute the status is read again and sent, unasked.
            app.MyDeviceInfo.batteryCharche = -1;
            Settle();
            while (viewer.Infos.TryTake(out _)) { }
            var until = DateTime.Now.AddSeconds(75);
            DeviceInfo info = null;
            while (viewer.Infos.TryTake(out info, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)) && (info.deviceName != app.MyDeviceInfo.deviceName || info.batteryCharche == -1)) { }
            Assert.Equal(ServiceFunctionsDroid.GetBatteryCharching(), info?.batteryCharche);
        }

        [Fact]
        public void TheCameraIsRestartedWhenItsFramesStop()
        {
            EnsureCamera();
            Show(Picture(100), 5);
            var source = (IceLinkCustomCameraSource)IceLinkContext.Instance.LocalCameraMedia.VideoSource;
            var camera = source.Camera;
            WaitUntil(() => source.Camera != null && source.Camera != camera, "5 s without frames reopen the camera");
            WaitUntil(() => Android.Hardware.Camera.DeliverFrame(Picture(100), W, H) == 1, "the reopened camera takes frames");
        }

        [Fact]
        public void NightVisionAutoLightsOnlyADarkPicture()
        {
            EnsureCamera();
            OnMain(() => Model.NightVision2 = app.MyDeviceInfo.nightVision2 = NightVisionEnum.auto);
            Show(Picture(150), 5);
            Assert.False(Model.NightVisionYuvLight);
            ShowUntil(Picture(20), () => Model.NightVisionYuvLight, "a dark picture (8 %) turns the light on");
            // Brighter by less than 5 points stays lit; bright turns it off.
            Show(Picture(30), 10);
            Assert.True(Model.NightVisionYuvLight);
            ShowUntil(Picture(150), () => !Model.NightVisionYuvLight, "a bright picture turns it off");
            OnMain(() => Model.NightVision2 = app.MyDeviceInfo.nightVision2 = NightVisionEnum.off);
        }

        [Fact]
        public void TimerNeedsItsPurchaseAndSwitchesDetectionInItsWindows()
        {
            EnsureCamera();
            Settle();
            var timer = Button(icon => icon.StartsWith("timer"));
            var options = app.GlobalOptions;
            options.daySu = options.dayMo = options.dayTu = options.dayWe = options.dayTh = options.dayFr = options.daySa = true;
            options.motionDetectionTimers.Clear();
            var now = DateTime.Now.TimeOfDay;
            TimeSpan At(double hours) => TimeSpan.FromHours((now.TotalHours + hours + 24) % 24);

            // Unpaid, the button does nothing (unless another test of this process has bought the timer).
            OnMain(() => { Model.UpdateUI(); return 0; });
            if (!options.productTimerPurchased)
            {
                Assert.False(timer.Enabled);
                Click(timer);
                Assert.False(Model.IsTimerOn);
            }

            Plugin.InAppBilling.CrossInAppBilling.SetPurchased(App.ProductIdTimer);
            app.UpdatePurchasedProductStatesAsync(false, true).Wait();
            WaitUntil(() => options.productTimerPurchased, "the purchase is read");
            // The options the purchase sends come back from the hub and would undo a switch made meanwhile.
            Settle();
            OnMain(() => { Model.UpdateUI(); return 0; });
            Assert.True(timer.Enabled);

            // On, in a window around now: detection runs.
            options.motionDetectionTimers.Add(new OptionMotionDetectionTimer { start = At(-1), stop = At(1) });
            Click(timer);
            Assert.True(Model.IsTimerOn);
            Assert.Equal("timerActive.png", timer.IconSource);
            WaitUntil(() => Model.IsMotionDetectionRunning, "the window switches detection on");

            // Windows: one that has not begun yet, one that ended, one over midnight that began yesterday.
            foreach (var (start, stop, within) in new[] { (2, 3, false), (-3, -2, false), (2, 1, true) })
            {
                options.motionDetectionTimers.Clear();
                options.motionDetectionTimers.Add(new OptionMotionDetectionTimer { start = At(start), stop = At(stop) });
                app.UpdateDetectionTimer();
                Assert.True(app.MyDeviceInfo.motionDetection == within, $"{At(start)}-{At(stop)} at {now}");
            }
            WaitUntil(() => Model.IsMotionDetectionRunning, "the page follows the timer");

            Settle();
            Click(timer);
            Assert.False(Model.IsTimerOn);
            options.motionDetectionTimers.Clear();
            OnMain(() => Model.StartMotionDetectionTimerOrStopMotionDetectionAsync()).Wait();
            WaitUntil(() => !Model.IsMotionDetectionRunning, "detection is off again");
        }
    }
}

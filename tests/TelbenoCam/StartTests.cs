using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android;
using Android.App;
using Android.Content.PM;
using valrevan.WebCam;
using valrevan.WebCam.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using Xunit.Abstractions;

// The app, once started, stays in the process: its tests run alone and after the others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("TelbenoCam.Tests.AppStartsLast", "TelbenoCam.Tests")]

namespace TelbenoCam.Tests
{
    public class AppStartsLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName == "App" ? 1 : 0);
    }

    [CollectionDefinition("App")]
    public class AppCollection { }

    [Collection("App")]
    public class StartTests
    {
        internal static readonly Instrumentation system = new Instrumentation();
        internal const string NoHub = "http://127.0.0.1:9/";
        static readonly List<string> bindingErrors = new List<string>();

        static StartTests()
        {
            var data = Directory.CreateTempSubdirectory("telbeno-start").FullName;
            Environment.SetEnvironmentVariable("ANDROID_DATA", Path.Combine(data, "android"));
            Environment.SetEnvironmentVariable("TELBENO_DRIVE_ROOT", Path.Combine(data, "drive"));
            // No hub unless a test starts one: the hub and WebSync addresses go to a closed port of this machine, not to the code's own.
            Environment.SetEnvironmentVariable("TELBENO_SIGNALR_URL", NoHub);
            Environment.SetEnvironmentVariable("TELBENO_WEBSYNC_URL", NoHub + "websync.ashx");
            // The app's send, receive and temp folders are under MyVideos, "" (the root) when that folder is missing.
            Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Directory.CreateDirectory(Path.Combine(data, "Videos")).FullName);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(data, true); } catch (IOException) { } };
            Log.Listeners.Add(new DelegateLogListener((category, message) => { if (category == "Binding") lock (bindingErrors) bindingErrors.Add(message); }));
            PackageManager.Grant(Manifest.Permission.Camera, Manifest.Permission.RecordAudio, Manifest.Permission.WriteExternalStorage, Manifest.Permission.ReadExternalStorage);
        }

        internal static MainActivity Start()
        {
            var activity = new MainActivity();
            system.CallActivityOnCreate(activity, null);
            system.CallActivityOnStart(activity);
            system.CallActivityOnResume(activity);
            return activity;
        }

        /// <summary>The user leaves the app (the system ends its activity): the page goes, and with it the camera.</summary>
        internal static void Leave(Activity activity)
        {
            system.CallActivityOnPause(activity);
            system.CallActivityOnStop(activity);
            system.CallActivityOnDestroy(activity);
            WaitUntil(() => !IceLinkContext.Instance.cameraStarted, "leaving the app stops the camera");
        }

        internal static T OnMain<T>(Func<T> f)
        {
            T result = default;
            system.RunOnMainSync(() => result = f());
            return result;
        }

        /// <summary>The CamHub replacement (built beside the tests) as a child process on a free port of 127.0.0.1, the app's hub address pointed at it.</summary>
        internal static System.Diagnostics.Process StartHub(out string url)
        {
            var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/CamHub/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/CamHub.dll"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            var hub = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{dll}\" {url}") { RedirectStandardOutput = true });
            Assert.StartsWith("CamHub listening", hub.StandardOutput.ReadLine());
            Environment.SetEnvironmentVariable("TELBENO_SIGNALR_URL", url);
            return hub;
        }

        internal static Page CurrentPage => OnMain(() => ((NavigationPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage);

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            for (var i = 0; i < 150 && !OnMain(condition); i++)
                Thread.Sleep(100);
            Assert.True(OnMain(condition), what);
        }

        /// <summary>
        /// Waits until the hub has handed back all the app has sent: an answer still on its way drops the app's later
        /// queued DeviceInfo of the same device and brings back the older state, as for a user pressing faster than the hub answers.
        /// </summary>
        internal static void Delivered()
        {
            var queue = (System.Collections.IList)typeof(SignalRService).GetField("listMessageR", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(App.Instance.SignalRService);
            WaitUntil(() => { lock (App.Instance.SignalRService) return queue.Count == 0; }, "the hub has answered all the app sent");
        }

        [Fact]
        public void StartThroughMainActivityOpensThePageOfTheChosenRole()
        {
            var first = Start();
            var main = OnMain(() => App.Instance.mainPage);
            WaitUntil(() => main.LoginWaitModus == MainPage.LoginWaitModusEnum.Login, "MainPage asks for a role");

            // Start with no role chosen keeps MainPage.
            system.RunOnMainSync(() => ((IButtonController)main.FindByName<Button>("btnStart")).SendClicked());
            Thread.Sleep(1000);
            Assert.Same(main, CurrentPage);

            system.RunOnMainSync(() =>
            {
                var camera = main.FindByName<Label>("lblCamera");
                camera.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(camera);
                var google = main.FindByName<View>("optGoogle");
                google.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(google);
                Assert.Equal(1, main.FindByName<Image>("imgCheckedCamera").Opacity);
                ((IButtonController)main.FindByName<Button>("btnStart")).SendClicked();
            });
            WaitUntil(() => CurrentPage is VideoRecorderPage, "Camera opens VideoRecorderPage");
            WaitUntil(() => IceLinkContext.Instance.cameraStarted, "the page starts the camera");

            // The next start reads the choice back and opens the camera's page at once; leaving the app stops the camera.
            Leave(first);
            // Another app holds the cameras: that start fails, and keeps no later start out.
            var held = new[] { Android.Hardware.Camera.Open(0), Android.Hardware.Camera.Open(1) };
            App.Instance.MyDeviceInfo.errorCamera = null;
            var second = Start();
            WaitUntil(() => CurrentPage is VideoRecorderPage && App.Instance.MyDeviceInfo.rule == Rule.Camera && App.Instance.MyDeviceInfo.drive == DriveEnum.Google, "the choice is read back");
            WaitUntil(() => App.Instance.MyDeviceInfo.errorCamera != null, "the held camera fails the start");
            foreach (var camera in held)
                camera.Release();
            Leave(second);
            Start();
            WaitUntil(() => IceLinkContext.Instance.cameraStarted, "a later start opens the camera");
        }

        [Fact]
        public void EveryPageIsShownWithItsBindingsResolved()
        {
            if (App.Instance == null)
                Start();
            WaitUntil(() => App.Instance.MyDeviceInfo != null && App.Instance.mainPage != null, "the app has started");
            lock (bindingErrors) bindingErrors.Clear();
            // Another camera page comes up only after this one has let the camera go (its start stops a running camera on the main thread).
            if (CurrentPage is VideoRecorderPage)
                OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
            WaitUntil(() => !IceLinkContext.Instance.cameraStarted, "the camera is let go");

            foreach (var create in new Func<Page>[] { () => new VideoRecorderPage(), () => new VideoListViewPage(), () => new VideoLive(new DeviceInfoItem(App.Instance.MyDeviceInfo)), () => new VideoPreview() })
            {
                var page = OnMain(create);
                OnMain(() => App.Instance.MainPage.Navigation.PushAsync(page, false)).Wait();
                WaitUntil(() => CurrentPage == page, page.GetType().Name + " is up");
                if (page is VideoRecorderPage recorder)
                    // The camera's menu opens the other pages.
                    foreach (var (command, type) in new[] { ("menuItemOptions", typeof(Options)), ("menuItemHelp", typeof(Help)), ("menuItemPrivacyPolicy", typeof(PrivacyPolicy)), ("menuItemAbout", typeof(About)) })
                    {
                        system.RunOnMainSync(() => recorder.menuService.ClickMenuListItem(command));
                        WaitUntil(() => CurrentPage.GetType() == type, type.Name + " is up");
                        OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
                    }
                OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
            }
            Assert.True(VideoPlayer_CustomRenderer.Instance != null, "VideoPreview's player has its renderer");
            lock (bindingErrors) Assert.True(bindingErrors.Count == 0, string.Join("\n", bindingErrors.Distinct()));
        }
    }
}

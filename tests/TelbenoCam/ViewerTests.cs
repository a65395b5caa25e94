/*
 * Drives the app as a viewer through its real pages, with the hub running as a child process, a
 * local drive folder, and a scripted second SignalR client playing a camera of the same group.
 * EnsureViewer brings the app into the viewer's list page; each test then acts on tiles, lists or
 * buttons and waits for the outcome. Outcomes are read from the app's models, its console output,
 * its alerts, or the DeviceInfos that reach the camera. The hub process, the app and the shared
 * FakeCamera are static and carry over from test to test, so tests reset the camera fields they
 * rely on. Session keeps the viewer's settings in a folder of its own and starts the app again for
 * the other tests when the class ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using SkiaSharp;
using valrevan;
using valrevan.WebCam;
using valrevan.WebCam.Controls;
using valrevan.WebCam.Droid;
using Xamarin.Forms;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    /// <summary>
    /// The viewer role: the app started through MainActivity as a viewer on Google, against the CamHub
    /// replacement (a child process) and the drive replacement; the camera is a second SignalR client of the hub.
    /// </summary>
    [Collection("App")]
    public class ViewerTests : IClassFixture<ViewerTests.Session>
    {
        /// <summary>
        /// The viewer keeps its settings in a folder of its own, so the other tests' app settings stay as they are; when
        /// the class is done, the user leaves the viewer, the hub stops and the app starts again with the other settings.
        /// </summary>
        public sealed class Session : IDisposable
        {
            /// <summary>
            /// A fresh temporary folder per test class, so the viewer's first start always finds no
            /// saved role and goes through MainPage.
            /// </summary>
            readonly string data = Directory.CreateTempSubdirectory("telbeno-viewer").FullName;
            /// <summary>
            /// The value ANDROID_DATA had before, put back in Dispose; it may be null, in which
            /// case setting it removes the variable again.
            /// </summary>
            readonly string otherData;

            public Session()
            {
                // system is read before ANDROID_DATA changes, so whatever initialization reading
                // it triggers still sees the other tests' folder.
                _ = system;
                otherData = Environment.GetEnvironmentVariable("ANDROID_DATA");
                Environment.SetEnvironmentVariable("ANDROID_DATA", data);
            }

            public void Dispose()
            {
                // activity is only set once EnsureViewer has started the app as a viewer, so a
                // class whose tests never did so skips leaving.
                if (activity != null)
                    LeaveViewer();
                // IsValueCreated keeps Dispose from starting a hub just to kill it.
                if (hub.IsValueCreated)
                {
                    hub.Value.Kill();
                    // The address is pointed back at NoHub so later starts do not try the killed
                    // process.
                    Environment.SetEnvironmentVariable("TELBENO_SIGNALR_URL", NoHub);
                }
                Environment.SetEnvironmentVariable("ANDROID_DATA", otherData);
                // A file still held open leaves the folder behind; that is ignored rather than
                // failing the class.
                try { Directory.Delete(data, true); } catch (IOException) { }
                // The app is started again with the other tests' settings, as they left it.
                Start();
                // Either outcome counts: the other tests' settings may hold no role yet (MainPage
                // waits at Login) or a camera role (VideoRecorderPage).
                WaitUntil(() => App.Instance.mainPage != null && (App.Instance.mainPage.LoginWaitModus == MainPage.LoginWaitModusEnum.Login || CurrentPage is VideoRecorderPage), "the app is back as the other tests left it");
            }
        }

        /// <summary>
        /// Started on first use only, by EnsureViewer, so a run without viewer tests starts no hub.
        /// </summary>
        static readonly Lazy<Process> hub = new Lazy<Process>(StartHub);
        /// <summary>
        /// Set by StartTests.StartHub through its out parameter when hub is first read; FakeCamera
        /// connects to it, so it is read only after hub.Value.
        /// </summary>
        static string hubUrl;
        /// <summary>
        /// The MainActivity this class started as the viewer; compared against
        /// MainActivity.Instance to tell whether another test's app is running.
        /// </summary>
        static MainActivity activity;
        /// <summary>
        /// One camera shared by the tests that use it; building it calls EnsureViewer first,
        /// because its group name is read from the running viewer.
        /// </summary>
        static readonly Lazy<FakeCamera> camera = new Lazy<FakeCamera>(() => new FakeCamera("Cam-1", "Garden"));
        static VideoListModel Model => App.Instance.VideoListModelHolder;
        static VideoListViewPage Page => VideoListViewPage.Instance;

        /// <summary>CamHub on a free port of 127.0.0.1, the app's hub address pointed at it.</summary>
        static Process StartHub()
        {
            // The out parameter fills hubUrl before the Lazy returns, so every later reader of
            // hub.Value finds the address set.
            var p = StartTests.StartHub(out hubUrl);
            // Kills the hub when the test process exits even if Dispose never ran;
            // InvalidOperationException comes when the process has already gone.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { p.Kill(); } catch (InvalidOperationException) { } };
            return p;
        }

        static void Run(string file, string args)
        {
            // Both streams are redirected so ffmpeg's output stays out of the test log; standard
            // output is read to its end before waiting for exit.
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The command line is the assertion message, so a failing tool names itself.
            Assert.True(p.ExitCode == 0, file + " " + args);
        }

        /// <summary>
        /// The app as a viewer with settings of its own: started through MainActivity, Viewer and Google chosen on
        /// MainPage at the first start; a later start (after the app was left) reads the choice back.
        /// </summary>
        static void EnsureViewer()
        {
            // Reading hub.Value starts the hub (and sets the app's hub address) before the app is
            // started or checked.
            _ = hub.Value;
            // The fast path needs three things: the viewer role, a live connection, and the list
            // page somewhere on the stack; otherwise the app is started afresh.
            if (App.Instance?.MyDeviceInfo?.rule == Rule.Viewer && App.Instance.IsConnectedMyDevice && OnMain(() => App.Instance.MainPage.Navigation.NavigationStack.OfType<VideoListViewPage>().Any()))
            {
                // A test that failed half-way may have left a page open.
                while (!(CurrentPage is VideoListViewPage))
                    OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
                return;
            }
            // An app left running by another test class would compete for SignalR and the drive,
            // so it is left before the viewer starts.
            if (MainActivity.Instance != null && MainActivity.Instance != activity)
                Leave(MainActivity.Instance);   // the app another test started (a camera, say) is left first
            activity = Start();
            // A first start stops at MainPage in Login mode; a start with a saved viewer role goes
            // straight to VideoListViewPage.
            WaitUntil(() => App.Instance.mainPage != null && (App.Instance.mainPage.LoginWaitModus == MainPage.LoginWaitModusEnum.Login || CurrentPage is VideoListViewPage), "the app has started");
            // Only the first start in this settings folder shows MainPage; afterwards the saved
            // choice is read back.
            if (CurrentPage is MainPage main)
                system.RunOnMainSync(() =>
                {
                    // The role label and the drive option are chosen by tapping them as a user
                    // would, and only then is Start clicked.
                    foreach (var name in new[] { "lblViewer", "optGoogle" })
                    {
                        var view = main.FindByName<View>(name);
                        // Single() asserts each of these views has exactly one tap recognizer.
                        view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view);
                    }
                    ((IButtonController)main.FindByName<Button>("btnStart")).SendClicked();
                });
            // Waits for the page and the role together, because the page alone could still belong
            // to an older instance.
            WaitUntil(() => CurrentPage is VideoListViewPage && App.Instance.MyDeviceInfo.rule == Rule.Viewer, "the viewer opens VideoListViewPage");
            // IsConnectedMyDevice is awaited separately; the list page can appear before hub and
            // drive are connected.
            WaitUntil(() => App.Instance.IsConnectedMyDevice, "the viewer is connected to hub and drive");
        }

        /// <summary>The user leaves the viewer: it leaves SignalR and the drive (the drive service is one for the process).</summary>
        static void LeaveViewer()
        {
            // Leave ends the activity; the wait checks DriveService.Instance as well as SignalR,
            // since the drive service outlives the activity.
            Leave(activity);
            WaitUntil(() => !DriveService.Instance.IsConnected && App.Instance.SignalRService.ConnectionState == ConnectionState.Disconnected, "the viewer has left hub and drive");
        }

        /// <summary>A camera of the viewer's group: a second client of the hub, speaking as SignalRService does.</summary>
        sealed class FakeCamera
        {
            readonly HubConnection connection;
            readonly IHubProxy proxy;
            public readonly DeviceInfo Info;
            /// <summary>
            /// DeviceInfos the viewer sent for this camera, in arrival order; Command takes from
            /// here.
            /// </summary>
            public readonly BlockingCollection<DeviceInfo> Commands = new BlockingCollection<DeviceInfo>();
            /// <summary>
            /// The device names that asked this camera for a snapshot.
            /// </summary>
            public readonly BlockingCollection<string> Snapshots = new BlockingCollection<string>();
            /// <summary>
            /// File names from addCamMessageResponse, with no filter by device.
            /// </summary>
            public readonly BlockingCollection<string> Receipts = new BlockingCollection<string>();
            public readonly BlockingCollection<GlobalOptions> Options = new BlockingCollection<GlobalOptions>();
            /// <summary>
            /// Read from the viewer's own SignalRService on every call, so the camera always speaks
            /// into the group the running viewer is in.
            /// </summary>
            string Group => App.Instance.SignalRService.GroupName;

            public FakeCamera(string deviceName, string name)
            {
                // The viewer must be running before the group name can be read.
                EnsureViewer();
                connection = new HubConnection(hubUrl);
                Info = new DeviceInfo { rule = Rule.Camera, deviceName = deviceName, name = name, drive = DriveEnum.Google, connected = true, appVersion = ServiceFunctionsDroid.GetCompatVersion(), appVersion2 = ServiceFunctionsDroid.GetVersion(), batteryCharche = 55, cameraWidth = 640, cameraHeight = 480, zoomMax = 4, selectedResolution = new Resolution { Width = 640, Height = 480 } };
                proxy = connection.CreateHubProxy("CamHub");
                // A DeviceInfo about this camera from another sender is a command for it; one
                // whose sender describes itself marks that device as joined. The camera's own echo
                // (device == from == deviceName) only marks itself joined.
                proxy.On<string, string, string, string, bool>("addDeviceInfo", (g, device, from, json, connected) => { if (device == deviceName && from != deviceName) Commands.Add(JsonConvert.DeserializeObject<DeviceInfo>(json)); else if (device == from) joined[device] = true; });
                proxy.On<string, string, string>("sendShResponse", (g, from, dest) => { if (dest == deviceName) Snapshots.Add(from); });
                proxy.On<string, string, string>("addCamMessageResponse", (g, device, file) => Receipts.Add(file));
                proxy.On<string, string, string>("sendOptionsResponse", (g, from, json) => Options.Add(JsonConvert.DeserializeObject<GlobalOptions>(json)));
                // Start and Join block, so the camera is in the group before the constructor
                // returns.
                connection.Start().Wait();
                Join();
            }

            /// <summary>
            /// Device names seen announcing themselves; Sync waits for the viewer's name here.
            /// </summary>
            readonly ConcurrentDictionary<string, bool> joined = new ConcurrentDictionary<string, bool>();
            /// <summary>
            /// Starts at the battery level Info is built with; Sync moves it on each call.
            /// </summary>
            int battery = 55;

            /// <summary>
            /// Waits until the viewer has joined the group and the hub's answers to that are through: a DeviceInfo the
            /// viewer queues before then gives way to the camera's own (as SignalRService drops outdated ones).
            /// </summary>
            public DeviceInfoItem Sync()
            {
                // The viewer's own announcement is what shows it is in the group, so DeviceInfos
                // sent after this reach it.
                WaitUntil(() => joined.ContainsKey(App.Instance.MyDeviceInfo.deviceName), "the viewer has joined the group");
                // level runs through 41 to 80 and always differs from the level the previous Sync
                // chose: 55 gives 56, then 57, and 80 gives 41. The tile showing it proves the
                // viewer has taken this DeviceInfo and none older.
                var level = battery = battery % 40 + 41;
                Send(di => di.batteryCharche = level);
                var tile = Tile(this);
                WaitUntil(() => tile.BatteryCharche == level, "the camera's DeviceInfo is through");
                return tile;
            }

            /// <summary>
            /// Stopping the connection lets the hub treat the camera as gone; the viewer's tile for
            /// it turns red.
            /// </summary>
            public void Leave() => connection.Stop();

            /// <summary>
            /// Used again after a reconnect as well as from the constructor; blocks until the hub
            /// answers.
            /// </summary>
            public void Join() => proxy.Invoke("JoinGroup", Group, "", Info.deviceName, JsonConvert.SerializeObject(Info)).Wait();

            public void Send(Action<DeviceInfo> change)
            {
                // The change lands on the shared Info before sending, so it is kept for every
                // later Send from this camera.
                change(Info);
                proxy.Invoke("SendDeviceInfo", Group, "", Info.deviceName, JsonConvert.SerializeObject(Info)).Wait();
            }

            /// <summary>
            /// deviceName names the camera the thumbnail is for, which can differ from the sender,
            /// as the unlisted-camera test uses.
            /// </summary>
            public void SendThumb(string deviceName, byte[] jpg) => proxy.Invoke("SendThumb", Group, "", Info.deviceName, JsonConvert.SerializeObject(new Thumb { deviceName = deviceName, jpgBuffer = jpg })).Wait();

            /// <summary>
            /// The clip's file name travels as its own argument next to the serialized message.
            /// </summary>
            public void SendCamMessage(CamMessage message) => proxy.Invoke("SendCamMessage", Group, "", Info.deviceName, message.videoFileName, JsonConvert.SerializeObject(message)).Wait();

            /// <summary>Waits for the viewer's DeviceInfo for this camera that shows the change.</summary>
            public void Command(Func<DeviceInfo, bool> change, string what)
            {
                // One ten-second deadline for the whole search, not per DeviceInfo.
                var until = DateTime.Now.AddSeconds(10);
                // TryTake gets the time still left, clamped at zero so an overdue deadline makes
                // one last non-blocking try instead of an error.
                while (Commands.TryTake(out var di, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                    if (change(di))
                    {
                        Delivered();
                        return;
                    }
                Assert.Fail(what + " does not reach the camera");
            }
        }

        /// <summary>
        /// Waits for the tile, then fetches it on the main thread, where the observable collection
        /// is changed.
        /// </summary>
        static DeviceInfoItem Tile(FakeCamera cam)
        {
            WaitUntil(() => Model.ItemsDeviceInfoOC.Any(o => o.DeviceName == cam.Info.deviceName), "the camera's tile is shown");
            return OnMain(() => Model.ItemsDeviceInfoOC.First(o => o.DeviceName == cam.Info.deviceName));
        }

        /// <summary>
        /// A solid dark green picture of the given size, encoded as JPEG at quality 80.
        /// </summary>
        static byte[] Jpeg(int w, int h)
        {
            using var bitmap = new SKBitmap(w, h);
            bitmap.Erase(SKColors.DarkGreen);
            return bitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
        }

        /// <summary>
        /// A 10-second, 160×120 test pattern at 5 frames a second, encoded as MJPEG in Matroska; it
        /// is made once and its bytes are reused for every uploaded clip.
        /// </summary>
        static readonly Lazy<byte[]> clip = new Lazy<byte[]>(() =>
        {
            var file = Path.Combine(Path.GetTempPath(), "telbeno-viewer-clip.mkv");
            Run("ffmpeg", $"-y -loglevel error -f lavfi -i testsrc=duration=10:size=160x120:rate=5 -c:v mjpeg \"{file}\"");
            return File.ReadAllBytes(file);
        });

        /// <summary>Puts a clip or a snapshot with its thumbnail into the drive replacement under the names a camera's upload gives them.</summary>
        static string Upload(string device, DateTime time, bool video)
        {
            // The name parts come from the app's own helpers, so the listing parses these files
            // exactly as it would a camera's upload.
            string pre = ServiceFunctions.GetPreDeviceNameFileName(device), post = "_" + ServiceFunctions.GetPostFileName(time);
            string file = pre + (video ? DriveService.videoPreFileName + post + ".mkv" : DriveService.snapshotPreFileName + post + ".jpg");
            // The thumbnail name is derived by the same DriveService helpers the app uses to find
            // a file's thumbnail.
            string thumb = video ? DriveService.GetThumbFileNameFromVideoName(file) : DriveService.GetThumbFileNameFromSnapshotFileName(file);
            // The folder is created when missing, so an upload into an empty drive root works.
            var folder = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("TELBENO_DRIVE_ROOT"), "GoogleDrive", "TelbenoCam", video ? DriveService.folderNameVideo : DriveService.folderNameSnapshot)).FullName;
            // A clip gets the ffmpeg bytes; a snapshot gets a 320×240 JPEG. Its thumbnail is
            // always a 160×120 JPEG.
            File.WriteAllBytes(Path.Combine(folder, file), video ? clip.Value : Jpeg(320, 240));
            File.WriteAllBytes(Path.Combine(folder, thumb), Jpeg(160, 120));
            // Only the file name is returned, which is what the list items' VideoFileName holds.
            return file;
        }

        static void ClearDrive()
        {
            // Creating the folders first keeps GetFiles from throwing on a drive root that has
            // never had uploads.
            foreach (var folder in new[] { DriveService.folderNameVideo, DriveService.folderNameSnapshot })
                foreach (var f in Directory.GetFiles(Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("TELBENO_DRIVE_ROOT"), "GoogleDrive", "TelbenoCam", folder)).FullName))
                    File.Delete(f);
        }

        /// <summary>
        /// Runs the model's reload on the main thread and blocks until its task completes, so the
        /// lists are filled when this returns.
        /// </summary>
        static void Reload() => OnMain(() => Model.UpdateItemsAsync(true, false)).Wait();

        /// <summary>
        /// First() takes the first matching control in the logical tree and throws when none
        /// matches; the click goes to the control's inner Button named btn.
        /// </summary>
        static void Press(Element root, Func<PictureButtonControlWithoutBorder, bool> which) => system.RunOnMainSync(() =>
            ((IButtonController)Descendants(root).OfType<PictureButtonControlWithoutBorder>().First(which).FindByName<Button>("btn")).SendClicked());

        /// <summary>The texts of the list's template made for the item, as its rows show them.</summary>
        static string[] Shown(string list, Func<DLToolkit.Forms.Controls.FlowListView, DataTemplate> template, object item) => OnMain(() =>
        {
            // Builds the template's content on the main thread, outside the list, just to read
            // what it binds.
            var content = template(Page.FindByName<DLToolkit.Forms.Controls.FlowListView>(list)).CreateContent();
            // A template may produce either a ViewCell or a bare View; both are handled.
            var view = content as View ?? ((ViewCell)content).View;
            view.BindingContext = item;
            // Labels come in logical-tree order; a label with no bound text gives null.
            return Descendants(view).OfType<Label>().Select(l => l.Text).ToArray();
        });

        /// <summary>
        /// Pre-order depth-first walk: the element, then each logical child's subtree.
        /// </summary>
        static IEnumerable<Element> Descendants(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Descendants));

        /// <summary>What the app writes to the console (the stand-ins' toasts, share intents) while the action runs and the condition is awaited.</summary>
        static string Output(Action action, Func<string, bool> until)
        {
            // The console writer in use before, restored in finally even when the action or
            // condition throws.
            var old = Console.Out;
            var tee = new StringWriter();
            // Output still reaches the original writer while a copy is kept; Synchronized
            // serializes writes from the app's threads.
            Console.SetOut(TextWriter.Synchronized(new Tee(old, tee)));
            try
            {
                action();
                // Polls at most 100 times, 100 ms apart, so about 10 seconds; the text is returned
                // whether or not the condition came true, and callers assert on it.
                for (var i = 0; i < 100 && !until(tee.ToString()); i++)
                    Thread.Sleep(100);
                return tee.ToString();
            }
            finally { Console.SetOut(old); }
        }

        /// <summary>
        /// Writes every character or string to both writers; the lock on b guards the copy that
        /// Output reads.
        /// </summary>
        sealed class Tee : TextWriter
        {
            readonly TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override System.Text.Encoding Encoding => a.Encoding;
            public override void Write(char value) { a.Write(value); lock (b) b.Write(value); }
            public override void Write(string value) { a.Write(value); lock (b) b.Write(value); }
            /// <summary>
            /// WriteLine(string) is overridden too so each line reaches a in one call.
            /// </summary>
            public override void WriteLine(string value) { a.WriteLine(value); lock (b) b.WriteLine(value); }
        }

        /// <summary>The alerts the app shows (DisplayAlert), each answered with the given choice.</summary>
        static List<string> Alerts(Action action, bool answer)
        {
            var alerts = new List<string>();
            // A private subscriber key, so the Unsubscribe below removes only this subscription.
            var key = new object();
            // Every DisplayAlert is answered at once with answer, so the app never waits on a
            // dialog; messages are collected under a lock because alerts come from other threads.
            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.AlertArguments>(key, Xamarin.Forms.Page.AlertSignalName, (p, a) => { lock (alerts) alerts.Add(a.Message); a.SetResult(answer); });
            try
            {
                action();
                // Waits up to 5 seconds, 50 × 100 ms, for the first alert, then 300 ms more so an
                // alert right after it is still caught.
                for (var i = 0; i < 50 && alerts.Count == 0; i++)
                    Thread.Sleep(100);
                Thread.Sleep(300);
                // A copy is returned under the lock, so alerts arriving later do not change it.
                lock (alerts) return alerts.ToList();
            }
            finally { MessagingCenter.Unsubscribe<Page, Xamarin.Forms.Internals.AlertArguments>(key, Xamarin.Forms.Page.AlertSignalName); }
        }

        static void Back()
        {
            // Pops without animation; callers use this from pages pushed over the list.
            OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
            WaitUntil(() => CurrentPage is VideoListViewPage, "back on the list");
        }

        /// <summary>
        /// The groupings are enumerated on the main thread, where the app changes them.
        /// </summary>
        static List<VideoListItem> Items(IEnumerable<VideoListGrouping> groups) => OnMain(() => groups.SelectMany(g => g).ToList());

        [Fact]
        public void DeviceTilesShowTheCamerasOfTheGroupWithBatteryAndConnection()
        {
            // Battery 55 maps to the 50 percent icon; the connection colour shows the camera as
            // online.
            EnsureViewer();
            var cam = camera.Value;
            cam.Send(di => di.batteryCharche = 55);
            var tile = Tile(cam);
            WaitUntil(() => tile.Name == "Garden" && tile.BatterySource == "mobileBattery50Percenticon.png" && tile.ConnectionColor == Color.LightGreen, "name, battery and connection");
            // The tile's template must show the camera's name, not just the model hold it.
            Assert.Contains("Garden", Shown("listDevices", l => l.FlowColumnTemplate, tile));

            cam.Send(di => di.batteryCharche = 10);
            WaitUntil(() => tile.BatterySource == "mobileEmptyBatteryicon.png", "the battery follows the camera's DeviceInfo");
            // With the camera listed, the loading text is empty.
            Assert.Equal("", Model.DeviceLoadingText);

            // A second camera goes offline: its tile turns red.
            var porch = new FakeCamera("Cam-2", "Porch");
            var porchTile = Tile(porch);
            WaitUntil(() => porchTile.ConnectionColor == Color.LightGreen, "the second camera is online");
            porch.Leave();
            // Once the camera has left, its tile shows offline and the flash control is disabled.
            WaitUntil(() => porchTile.ConnectionColor == Color.Red && !porchTile.FlashOnEnabled, "the camera that left shows offline");
        }

        [Fact]
        public void ClipsAndSnapshotsAreGroupedByDayNewestFirst()
        {
            EnsureViewer();
            ClearDrive();
            // Ten o'clock today, with yesterday's clips at 08:00 and 10:00, so each day has a
            // known order.
            var today = DateTime.Today.AddHours(10);
            var a = Upload("Garden", today.AddDays(-1).AddHours(-2), true);
            var b = Upload("Garden", today.AddDays(-1), true);
            // c is today's clip; sh is a snapshot with the same time, which must go to the
            // snapshot list only.
            var c = Upload("Garden", today, true);
            var sh = Upload("Garden", today, false);
            Reload();

            // Each group's date key with its clip names in the model's order.
            var groups = OnMain(() => Model.ItemsVideoListGroupingOC.Select(g => (g.Key, Files: g.Select(i => i.VideoFileName).ToArray())).ToList());
            // Days come newest first: today, then yesterday.
            Assert.Equal(new[] { today.Date, today.Date.AddDays(-1) }, groups.Select(g => g.Key));
            Assert.Equal(new[] { c }, groups[0].Files);
            // Within a day clips are also newest first: b at 10:00 before a at 08:00.
            Assert.Equal(new[] { b, a }, groups[1].Files);
            Assert.Equal(new[] { sh }, Items(Model.ItemsSnapshotListGroupingOC).Select(i => i.VideoFileName));
            // A clip's Detail shows the camera name from the file name.
            Assert.Equal("Garden", Items(Model.ItemsVideoListGroupingOC)[0].Detail);
            // The lists show each day's date over its items' titles and cameras.
            Assert.Equal(new[] { today.ToShortDateString() }, Shown("MyListView", l => l.GroupHeaderTemplate, OnMain(() => Model.ItemsVideoListGroupingOC[0])));
            // The item template shows the camera too; the header above shows only the date.
            Assert.Contains("Garden", Shown("MyListView", l => l.FlowColumnTemplate, Items(Model.ItemsVideoListGroupingOC)[0]));
            Assert.Equal(new[] { today.ToShortDateString() }, Shown("MyListViewSh", l => l.GroupHeaderTemplate, OnMain(() => Model.ItemsSnapshotListGroupingOC[0])));
            Assert.Contains("Garden", Shown("MyListViewSh", l => l.FlowColumnTemplate, Items(Model.ItemsSnapshotListGroupingOC)[0]));
        }

        [Fact]
        public void TabsListTheDriveAndThumbnailsAreDownloadedInTheBackground()
        {
            EnsureViewer();
            ClearDrive();
            // One clip and one snapshot a few minutes old, so both land in today's group.
            var clipName = Upload("Garden", DateTime.Now.AddMinutes(-5), true);
            var shName = Upload("Garden", DateTime.Now.AddMinutes(-4), false);
            Reload();
            var page = Page;

            // Tapping the Snapshots tab label switches the visible list at once; the check right
            // after needs no wait.
            system.RunOnMainSync(() => { var tab = page.FindByName<Label>("btnSnapshotList"); tab.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(tab); });
            Assert.True(OnMain(() => page.FindByName<View>("MyListViewSh").IsVisible && !page.FindByName<View>("MyListView").IsVisible), "the Snapshots tab shows its list");
            // Single() asserts the snapshot list holds exactly the one uploaded file.
            var shot = Items(Model.ItemsSnapshotListGroupingOC).Single();
            Assert.Equal(shName, shot.VideoFileName);
            system.RunOnMainSync(() => { var tab = page.FindByName<Label>("btnVideoList"); tab.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(tab); });
            Assert.True(OnMain(() => page.FindByName<View>("MyListView").IsVisible), "the Videos tab shows its list");

            // A tile asks for its thumbnail when it is shown; the loader fetches it from the drive.
            var item = Items(Model.ItemsVideoListGroupingOC).Single();
            Assert.Equal(clipName, item.VideoFileName);
            // The thumbnail's local path in the receive folder; deleting it makes the next read
            // start a download.
            var local = ServiceFunctionsDroid.GetLocalFolderReceive() + item.ThumbFileName;
            File.Delete(local);
            // Reading ThumbnailPathFileName on the main thread is what asks the loader for the
            // thumbnail, as a tile being shown would.
            OnMain(() => item.ThumbnailPathFileName);
            // Both the path and the file are awaited, because the path can be set before the file
            // is written.
            WaitUntil(() => item.ThumbnailPathFileName == local && File.Exists(local), "the thumbnail is downloaded");
        }

        [Fact]
        public void TheLocalCacheIsTrimmedToItsLimitOldestClipsFirst()
        {
            EnsureViewer();
            var folder = ServiceFunctionsDroid.GetLocalFolderReceive();
            // Creates a sparse file of the given length in the receive folder; the 20 ms pause
            // gives each file a later write time than the one before, so the three have a known
            // age order.
            string Sparse(string name, long size) { var f = folder + name; using (var s = File.Create(f)) s.SetLength(size); Thread.Sleep(20); return f; }
            // Two 60 MiB clips (60L << 20 bytes) and a 1 MiB thumbnail, named with a date far in
            // the past.
            var old = Sparse("Garden_video_20000101000000.mkv", 60L << 20);
            var thumb = Sparse("Garden_thumbnail_20000101000000.jpg", 1 << 20);
            var newer = Sparse("Garden_video_20000101000001.mkv", 60L << 20);
            try
            {
                // Trimming must drop the oldest clip and keep the newer clip and the thumbnail.
                Model.DeleteOldFilesAsync().Wait();
                Assert.False(File.Exists(old), "the oldest clip goes");
                Assert.True(File.Exists(newer) && File.Exists(thumb), "the newer clip and the thumbnails stay");
            }
            finally { foreach (var f in new[] { old, thumb, newer }) File.Delete(f); }
        }

        [Fact]
        public void TappingAClipOpensThePreviewThatDownloadsPlaysSeeksSharesAndSteps()
        {
            EnsureViewer();
            ClearDrive();
            // Two clips ten minutes apart; older is second in the newest-first list.
            var older = Upload("Garden", DateTime.Now.AddMinutes(-20), true);
            var newer = Upload("Garden", DateTime.Now.AddMinutes(-10), true);
            Reload();
            // Local copies are deleted, so opening a clip has to download it first.
            foreach (var f in new[] { older, newer }) File.Delete(ServiceFunctionsDroid.GetLocalFolderReceive() + f);
            var item = Items(Model.ItemsVideoListGroupingOC).Single(i => i.VideoFileName == older);

            // FlowPerformTap drives the list's own tap handling, which opens the preview for the
            // item.
            system.RunOnMainSync(() => Page.FindByName<DLToolkit.Forms.Controls.FlowListView>("MyListView").FlowPerformTap(item));
            WaitUntil(() => CurrentPage is VideoPreview, "the preview opens");
            var preview = (VideoPreview)CurrentPage;
            // Play is reached only after the download, which the file check next confirms.
            WaitUntil(() => preview.PreviewState == VideoPreview.PreviewStateEnum.Play, "the clip is downloaded and plays");
            Assert.True(File.Exists(ServiceFunctionsDroid.GetLocalFolderReceive() + older));
            // The counter shows the clip's place in the list: the older clip is second of two.
            Assert.Equal("2/2", OnMain(() => preview.FindByName<Label>("lblVideoNumberCount").Text));

            // Tap pauses; the slider seeks.
            system.RunOnMainSync(() => { var l = preview.FindByName<View>("relativeLayoutMain"); l.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(l); });
            WaitUntil(() => preview.PreviewState == VideoPreview.PreviewStateEnum.Pause, "a tap pauses");
            // The slider runs over 0 to 100 here, so 50 asks for the middle of the clip.
            system.RunOnMainSync(() => preview.FindByName<Slider>("sliderVideo").Value = 50);
            // The player's position must land within 300 of half its duration.
            WaitUntil(() => Math.Abs(VideoPlayer_CustomRenderer.Instance.CurrentPosition - VideoPlayer_CustomRenderer.Instance.Duration / 2) < 300, "the slider seeks to the middle");

            // Sharing starts an activity, which is seen in the console output the Output helper
            // captures.
            var shared = Output(() => Press(preview, b => b.IconSource == "share.png"), o => o.Contains("StartActivity"));
            Assert.Contains("StartActivity", shared);

            // Previous goes to the newer clip, which sits before the older one in the list, and
            // downloads it too.
            Press(preview, b => b.IconSource == "previous.png");
            WaitUntil(() => preview.VideoFileName == newer && preview.PreviewState == VideoPreview.PreviewStateEnum.Play, "previous plays the newer clip");
            Assert.True(File.Exists(ServiceFunctionsDroid.GetLocalFolderReceive() + newer));
            Press(preview, b => b.IconSource == "next.png");
            WaitUntil(() => preview.VideoFileName == older && preview.PreviewState == VideoPreview.PreviewStateEnum.Play, "next plays the older clip again");
            // Returns to the list so the next test starts there.
            Back();
        }

        [Fact]
        public void LeavingThePreviewAtOnceNeitherDownloadsNorPlaysTheClip()
        {
            EnsureViewer();
            ClearDrive();
            var clip = Upload("Garden", DateTime.Now.AddMinutes(-3), true);
            Reload();
            var local = ServiceFunctionsDroid.GetLocalFolderReceive() + clip;
            // Deleting the local copy means any file found afterwards was downloaded by this
            // preview.
            File.Delete(local);
            var item = Items(Model.ItemsVideoListGroupingOC).Single(i => i.VideoFileName == clip);
            system.RunOnMainSync(() => Page.FindByName<DLToolkit.Forms.Controls.FlowListView>("MyListView").FlowPerformTap(item));
            WaitUntil(() => CurrentPage is VideoPreview, "the preview opens");
            var preview = (VideoPreview)CurrentPage;
            Back();
            // Gives a download or playback that was started in the background 2.5 seconds to show
            // up before the checks.
            Thread.Sleep(2500);
            Assert.False(File.Exists(local), "the clip of the page that was left is not downloaded");
            // The page that was left must not be playing.
            Assert.NotEqual(VideoPreview.PreviewStateEnum.Play, preview.PreviewState);
        }

        /// <summary>The app's log (Debug output) while it is listened to.</summary>
        sealed class Log : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// A lock guards Lines, because the app writes from its own threads while the test
            /// reads.
            /// </summary>
            public override void Write(string message) { lock (Lines) Lines.Add(message); }
            public override void WriteLine(string message) => Write(message);
        }

        [Fact]
        public void AThumbnailOfACameraNotListedYetIsPassedOver()
        {
            EnsureViewer();
            var cam = camera.Value;
            // Sync makes sure the viewer is in the group and holds the camera's current DeviceInfo
            // before thumbnails are sent.
            var tile = cam.Sync();
            var log = new Log();
            Trace.Listeners.Add(log);
            try
            {
                // The tile's stream before the new thumbnail, so a change can be detected.
                var shown = tile.ConnectionThumbnailStream;
                // A thumbnail for a device the viewer has no tile for; it must be passed over
                // without failing.
                cam.SendThumb("Cam-9", Jpeg(16, 12));
                // The hub delivers the two in order, so once the listed camera's thumbnail shows,
                // the first one has been handled too.
                cam.SendThumb(cam.Info.deviceName, Jpeg(16, 12));
                WaitUntil(() => tile.ConnectionThumbnailStream != shown, "the listed camera's thumbnail is shown");
                // new NullReferenceException().Message gives the runtime's own default text, so
                // the check does not depend on the language of the message.
                lock (log.Lines) Assert.DoesNotContain(log.Lines, l => l.Contains(new NullReferenceException().Message));
            }
            finally { Trace.Listeners.Remove(log); }
        }

        [Fact]
        public void TappingACameraOpensTheLiveViewWhoseControlsReachTheCamera()
        {
            EnsureViewer();
            var cam = camera.Value;
            // Every control starts off and the live time at zero, because the shared camera keeps
            // whatever earlier tests sent.
            cam.Send(di => { di.liveCamTimeSec = 0; di.flash = false; di.record = false; di.nightVision2 = NightVisionEnum.off; di.motionDetection = false; di.amp = false; di.audioOn = false; });
            var tile = cam.Sync();
            // LicenseTimeOver false means the free time is not used up; FlashOnEnabled shows the
            // tile as connected.
            WaitUntil(() => !tile.LicenseTimeOver && tile.FlashOnEnabled, "the camera is connected and in its free time");
            // Drains older commands, so each Command below can only be satisfied by a DeviceInfo
            // from this test's presses.
            while (cam.Commands.TryTake(out _)) { }

            system.RunOnMainSync(() => Page.FindByName<DLToolkit.Forms.Controls.FlowListView>("listDevices").FlowPerformTap(tile));
            // The live view must also have joined the session named after the camera's device
            // name.
            WaitUntil(() => CurrentPage is VideoLive && IceLinkContext.Instance.SessionId == cam.Info.deviceName, "the live view opens and joins the camera's session");
            var live = (VideoLive)CurrentPage;

            // Each press is followed by the DeviceInfo the camera must receive; the pairs go in
            // order, since Command drops anything it skips.
            Press(live, b => b.IconSource == "flash.png");
            cam.Command(d => d.flash, "flash");
            Press(live, b => b.IconSource == "nightvision.png");
            cam.Command(d => d.nightVision2 == NightVisionEnum.auto, "night vision auto");
            Press(live, b => b.IconSource == "ear.png");
            cam.Command(d => d.amp, "amp");
            Press(live, b => b.IconSource == "rec.png");
            cam.Command(d => d.record, "record");
            Press(live, b => b.IconSource == "motionInactive.png");
            cam.Command(d => d.motionDetection, "motion");
            Press(live, b => b.IconSource == "mic.png");
            cam.Command(d => d.audioOn, "talk-back");
            Press(live, b => b.IconSource == "tppress.png");
            // The snapshot button sends a request to the camera rather than a DeviceInfo, so it is
            // awaited on Snapshots, for up to 10 seconds.
            Assert.True(cam.Snapshots.TryTake(out _, 10000), "the snapshot request reaches the camera");

            // The first slider in tree order sets motion sensitivity and the second sets zoom.
            var sliders = OnMain(() => Descendants(live).OfType<Slider>().ToList());
            system.RunOnMainSync(() => sliders[0].Value = 42);
            cam.Command(d => d.motionDetectionSensitivity == 42, "sensitivity");
            system.RunOnMainSync(() => sliders[1].Value = 30);
            // Zoom is left at 30, so the pinch below has a known value to go above.
            cam.Command(d => d.zoomPercent == 30, "zoom slider");

            // Pinch on the picture zooms the remote camera.
            var grid = live.FindByName<Grid>("gridMain");
            system.RunOnMainSync(() =>
            {
                var pinch = (IPinchGestureController)grid.GestureRecognizers.OfType<PinchGestureRecognizer>().Single();
                // A pinch that scales by 1.5 around the middle of the picture must raise the
                // remote zoom above the slider's 30.
                pinch.SendPinchStarted(grid, new Point(0.5, 0.5));
                pinch.SendPinch(grid, 1.5, new Point(0.5, 0.5));
                pinch.SendPinchEnded(grid);
            });
            cam.Command(d => d.zoomPercent > 30, "pinch zoom");

            Press(live, b => b.IconSource == "options.png");
            // The options opened from the live view are those of the remote camera, shown by the
            // rule.
            WaitUntil(() => CurrentPage is Options && App.Instance.OptionsModelHolder.Rule == Rule.OptionRemoteCamera, "Options of the remote camera");
            OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
            Press(live, b => b.IconSource == "helpWhite.png");
            WaitUntil(() => CurrentPage is Help, "Help");
            OnMain(() => App.Instance.MainPage.Navigation.PopAsync(false)).Wait();
            WaitUntil(() => CurrentPage is VideoLive, "back on the live view");
            // Leaving the live view by its back button has to turn talk-back off on the camera,
            // since the mic was switched on above.
            Press(live, b => b.IconSource == "back.png");
            WaitUntil(() => CurrentPage is VideoListViewPage, "back leaves the live view");
            cam.Command(d => !d.audioOn, "talk-back off on leaving");
        }

        [Fact]
        public void WithTheFreeLiveTimeUsedUpAndNothingBoughtTheLiveViewIsRefused()
        {
            EnsureViewer();
            var cam = camera.Value;
            // 3601 seconds is one second past the free hour.
            cam.Send(di => di.liveCamTimeSec = 3601);
            var tile = Tile(cam);
            WaitUntil(() => tile.LicenseTimeOver, "the free hour is used up");
            // The refusal depends on nothing being bought; this checks that precondition.
            Assert.False(App.Instance.GlobalOptions.productLiveCamPurchased);

            // The alert is answered with false, so the purchase offer is declined and the app
            // stays on the list.
            var alerts = Alerts(() => system.RunOnMainSync(() => Page.FindByName<DLToolkit.Forms.Controls.FlowListView>("listDevices").FlowPerformTap(tile)), false);
            Assert.Equal(new[] { App.Instance.GetTranslation("inAppLiveCamActivation") }, alerts);
            Assert.IsType<VideoListViewPage>(CurrentPage);
            // The live time is reset, so later tests with this camera start in the free time.
            cam.Send(di => di.liveCamTimeSec = 0);
            WaitUntil(() => !tile.LicenseTimeOver, "in the free time again");
        }

        [Fact]
        public void TheLiveTimeIsCountedAgainstOneHourUnlessLiveCamIsBought()
        {
            EnsureViewer();
            var cam = camera.Value;
            var tile = Tile(cam);
            cam.Send(di => di.liveCamTimeSec = 3600);
            // 3600 seconds shows as 01:00 used of a 01:00 allowance.
            WaitUntil(() => tile.DeviceStatus.Contains("01:00/01:00"), "the used time against the free hour");
            // Exactly one hour is still free; only time past it counts as over.
            Assert.False(tile.LicenseTimeOver, "the full hour itself is still free");
            // 3660 seconds, one minute past the hour, shows 01:01 and is over.
            cam.Send(di => di.liveCamTimeSec = 3660);
            WaitUntil(() => tile.LicenseTimeOver && tile.DeviceStatus.Contains("01:01/01:00"), "a minute over");
            cam.Send(di => di.liveCamTimeSec = 0);
            WaitUntil(() => !tile.LicenseTimeOver, "in the free time again");
        }

        [Fact]
        public void ACamMessageShowsItsToastListsTheClipAndFromANotificationOpensIt()
        {
            EnsureViewer();
            var cam = camera.Value;
            // The camera must be listed before its message arrives.
            Tile(cam);
            ClearDrive();
            // The lists are emptied first, so the clip can only appear through the message.
            Reload();
            var time = DateTime.Now.AddSeconds(-30);
            var file = Upload("Garden", time, true);
            var message = new CamMessage { videoFileName = file, name = "Garden", deviceName = cam.Info.deviceName, notificationTitle = "Motion", dateTime = time, thumbnailArray = Jpeg(160, 120) };

            // The toast text carries the message's title and the clip's file name.
            var output = Output(() => cam.SendCamMessage(message), o => o.Contains("Toast: Motion " + file));
            Assert.Contains("Toast: Motion " + file, output);
            // The receipt comes back through the hub to the sending camera, for up to 10 seconds.
            Assert.True(cam.Receipts.TryTake(out var receipt, 10000) && receipt == file, "the viewer acknowledges the message");
            WaitUntil(() => Items(Model.ItemsVideoListGroupingOC).Any(i => i.VideoFileName == file), "the clip is listed");
            // The thumbnail bytes from the message are kept under the name the app derives from
            // the clip's name.
            Assert.True(File.Exists(ServiceFunctionsDroid.GetLocalFolderReceive() + DriveService.GetThumbFileNameFromVideoName(file)), "the message's thumbnail is kept");
            // A clip's message without thumbnail bytes is alerted and listed as well.
            var bare = Upload("Garden", time.AddSeconds(1), true);
            Assert.Contains("Toast: Motion " + bare, Output(() => cam.SendCamMessage(new CamMessage { videoFileName = bare, name = "Garden", deviceName = cam.Info.deviceName, notificationTitle = "Motion", dateTime = time.AddSeconds(1) }), o => o.Contains("Toast: Motion " + bare)));
            WaitUntil(() => Items(Model.ItemsVideoListGroupingOC).Any(i => i.VideoFileName == bare), "the clip without thumbnail bytes is listed");

            // The user has left the app; tapping the clip's notification starts it with the clip and the camera, and the
            // list opens the clip's preview.
            LeaveViewer();
            // The intent carries the clip's name and the camera's name as extras, as a
            // notification tap would.
            activity = new MainActivity { Intent = new Android.Content.Intent(Android.App.Application.Context, typeof(MainActivity)).PutExtra("videoFileName", file).PutExtra("deviceName", cam.Info.deviceName) };
            // Create, start and resume are driven by hand, in the order Android would call them.
            system.CallActivityOnCreate(activity, null);
            system.CallActivityOnStart(activity);
            system.CallActivityOnResume(activity);
            WaitUntil(() => CurrentPage is VideoPreview p && p.VideoFileName == file && p.PreviewState == VideoPreview.PreviewStateEnum.Play, "the notification opens the clip and plays it");
            // The notification's clip name is cleared once the preview has taken it, so a later
            // resume does not open it again.
            Assert.Null(activity.NotificationVideoFileName);
            Back();

            // A babyphone alert ("Direct", no clip) opens the camera's live view.
            cam.Send(di => di.liveCamTimeSec = 0);
            // A Direct message has no clip; its toast names the title and the camera.
            var direct = Output(() => cam.SendCamMessage(new CamMessage { videoFileName = "Direct", name = "Garden", deviceName = cam.Info.deviceName, notificationTitle = "Baby" }), o => o.Contains("Toast: Baby Garden"));
            Assert.Contains("Toast: Baby Garden", direct);
            WaitUntil(() => CurrentPage is VideoLive, "the alert opens the live view");
            Back();
        }

        [Fact]
        public void TimerOnOffNeedsTheTimerPurchase()
        {
            EnsureViewer();
            var cam = camera.Value;
            var page = Page;
            var button = OnMain(() => page.FindByName<PictureButtonControlWithoutBorder>("btnTimerOn"));
            // Not bought: the button is off and a press changes nothing.
            system.RunOnMainSync(() => { App.Instance.GlobalOptions.productTimerPurchased = false; Model.UpdateUI(); });
            var before = Model.IsTimerOn;
            Press(page, b => b == button);
            // The press must leave the timer state as it was.
            Assert.Equal(before, Model.IsTimerOn);

            // Bought: the purchase check finds it, the next device update enables the button, a press switches the timer for the group.
            Plugin.InAppBilling.CrossInAppBilling.SetPurchased(App.ProductIdTimer);
            // Not awaited; the wait below watches for the flag it sets.
            _ = App.Instance.UpdatePurchasedProductStatesAsync(false, true);
            WaitUntil(() => App.Instance.GlobalOptions.productTimerPurchased, "the purchase is found");
            // A device update is what re-enables the button, so Sync sends one and waits until it
            // is through.
            cam.Sync();
            WaitUntil(() => button.IsEnabled, "the timer button is on");
            // Drains earlier options, so the one taken below comes from this press.
            while (cam.Options.TryTake(out _)) { }
            Press(page, b => b == button);
            Assert.Equal(!before, Model.IsTimerOn);
            // The new timer setting must reach the camera within 10 seconds.
            Assert.True(cam.Options.TryTake(out var options, 10000) && options.timerOn == !before, "the timer setting reaches the camera");
            // A second press switches the timer back, so later tests see its earlier state.
            Press(page, b => b == button);
        }

        [Fact]
        public void TheHamburgerMenuOpensItsPages()
        {
            EnsureViewer();
            var page = Page;
            Press(page, b => b.IconSource == "hamburger.png");
            // The hamburger button shows the popup menu.
            Assert.True(OnMain(() => page.FindByName<View>("popUpMenu").IsVisible), "the menu opens");
            var menu = OnMain(() => Descendants(page).OfType<MenuPopUp>().Single());
            foreach (var (cmd, type) in new[] { ("menuItemOptions", typeof(Options)), ("menuItemHelp", typeof(Help)), ("menuItemPrivacyPolicy", typeof(PrivacyPolicy)), ("menuItemAbout", typeof(About)) })
            {
                // Choosing an item is done by setting the selected item to the entry with the
                // given command.
                system.RunOnMainSync(() => menu.MenuListView.SelectedItem = ((IEnumerable<MenuListItem>)menu.MenuListView.ItemsSource).Single(i => i.Cmd == cmd));
                // The page type must match exactly, not only derive from the expected type.
                WaitUntil(() => CurrentPage.GetType() == type, type.Name + " opens");
                Back();
            }
            // The help button on the list page opens Help as well.
            Press(page, b => b.IconSource == "helpWhite.png");
            WaitUntil(() => CurrentPage is Help, "the help button opens Help");
            Back();
        }

        [Fact]
        public void BackTwiceLeavesTheApp()
        {
            EnsureViewer();
            var page = Page;
            // The first back is handled by the page, which returns true, and shows a toast asking
            // for a second press.
            var first = Output(() => Assert.True(OnMain(() => page.SendBackButtonPressed())), o => o.Contains("Toast"));
            Assert.Contains("Toast: " + App.Instance.GetTranslation("backButton"), first);
            // CloseApp records that the next back leaves the app.
            Assert.True(App.Instance.CloseApp);
            system.RunOnMainSync(() => page.SendBackButtonPressed());
            // The second back stops SignalR and the drive, so the next EnsureViewer starts the app
            // afresh.
            Assert.False(App.Instance.IsConnectedMyDevice, "SignalR and the drive are stopped");
            // MainPage is no longer on the list page's stack.
            Assert.DoesNotContain(App.Instance.mainPage, OnMain(() => page.Navigation.NavigationStack.ToList()));
            // The flag is cleared so a later back press is not treated as a second one.
            App.Instance.CloseApp = false;
        }
    }
}

/*
 * UI tests that drive the running app (App.Instance) through helpers imported from StartTests:
 * Start, WaitUntil, OnMain, CurrentPage, StartHub, Leave and NoHub. Each message box the app
 * raises through Page.AlertSignalName is caught by MessagingCenter, recorded in alerts and
 * answered by the current answer function, so tests can both check what was shown and choose the
 * button. Open reaches a page through the camera page's hamburger menu and Back leaves it through
 * its back.png button; most tests start with Open and end with Back. Tests that change settings,
 * purchases or the role put the earlier values back and save them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Plugin.InAppBilling;
using Plugin.InputKit.Shared.Controls;
using valrevan;
using valrevan.WebCam;
using valrevan.WebCam.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    /// <summary>The camera's menu pages (Options, About, Help, Privacy policy) and the purchases and rating prompt they rest on.</summary>
    [Collection("App")]
    public class MenuTests : IDisposable
    {
        // The message boxes the app shows, answered as the user would (true = the first button).
        readonly List<AlertArguments> alerts = new List<AlertArguments>();
        /// <summary>
        /// Defaults to false (the second button) for every test, because xUnit builds a new
        /// instance of the class for each test. A test must set it before the box it wants answered
        /// appears.
        /// </summary>
        Func<AlertArguments, bool> answer = a => false;

        public MenuTests()
        {
            // SetResult completes the task the app awaits for the box, so without it the app's
            // code would stay blocked on the alert. The list is locked because the callback and
            // the test's checks may run on different threads.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => { lock (alerts) alerts.Add(a); a.SetResult(answer(a)); });
        }

        /// <summary>
        /// Unsubscribing stops this finished test's instance from recording and answering the boxes
        /// of later tests.
        /// </summary>
        public void Dispose() => MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);

        /// <summary>
        /// Read anew on each use, so after Start creates another App the helpers see the new
        /// instance.
        /// </summary>
        static App app => App.Instance;
        static string T(string key) => app.GetTranslation(key);
        /// <summary>
        /// Matches the message text exactly, so callers pass the translated string, not the key.
        /// </summary>
        bool Shown(string message) { lock (alerts) return alerts.Any(a => a.Message == message); }

        /// <summary>
        /// Depth-first walk over the logical tree that yields the element itself first. It is used
        /// to find controls by type or icon anywhere in a page.
        /// </summary>
        static IEnumerable<Element> All(Element e) => new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(All));
        /// <summary>
        /// Clicks are raised on the main thread. The lambda returns 0 only because OnMain takes a
        /// function with a result.
        /// </summary>
        static void Click(Button b) => OnMain(() => { ((IButtonController)b).SendClicked(); return 0; });
        /// <summary>
        /// The picture button is clicked through its inner Button named "btn".
        /// </summary>
        static void Click(PictureButtonControlWithoutBorder b) => Click(b.FindByName<Button>("btn"));
        /// <summary>
        /// Fires the view's first tap recognizer. First throws if the view has none.
        /// </summary>
        static void Tap(View v) => OnMain(() => { v.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(v); return 0; });

        /// <summary>Opens a page from the camera's menu, through its hamburger button and list (the camera's page is pushed if the app stands elsewhere).</summary>
        static TPage Open<TPage>(string command) where TPage : Page
        {
            if (app == null)
                Start();
            // Both the device info and the main page must exist before the camera page can be
            // pushed or its menu used.
            WaitUntil(() => app.MyDeviceInfo != null && app.mainPage != null, "the app has started");
            // Pushed without animation, and Wait blocks until the push has finished, so
            // CurrentPage is the recorder on the next line.
            if (!(CurrentPage is VideoRecorderPage))
                OnMain(() => app.MainPage.Navigation.PushAsync(new VideoRecorderPage(), false)).Wait();
            var recorder = (VideoRecorderPage)CurrentPage;
            // The menu button is found by its icon; the first match wins if the page holds
            // several.
            Click(All(recorder).OfType<PictureButtonControlWithoutBorder>().First(b => b.IconSource == "hamburger.png"));
            // Single requires exactly one MenuPopUp on the page.
            var menu = All(recorder).OfType<MenuPopUp>().Single().MenuListView;
            // Selecting the list item whose Cmd matches is what opens the page. Single throws when
            // no item or several items carry the command.
            OnMain(() => menu.SelectedItem = menu.ItemsSource.Cast<MenuListItem>().Single(i => i.Cmd == command));
            WaitUntil(() => CurrentPage is TPage, typeof(TPage).Name + " is up");
            // As a user would, let the camera's page finish leaving (it stops the camera) before going back to it.
            WaitUntil(() => app.VideoRecorderModelHolder.pinchPanVideo == null, "the camera's page has gone");
            return (TPage)CurrentPage;
        }

        static void Back(Page page)
        {
            // The back button is identified by its back.png icon.
            Click(All(page).OfType<PictureButtonControlWithoutBorder>().First(b => b.IconSource == "back.png"));
            // Returns only once another page is on top, so the next Open or check sees the page
            // that lies underneath.
            WaitUntil(() => CurrentPage != page, page.GetType().Name + " goes back");
        }

        [Fact]
        public void RatingIsAskedOnTheFourthAndEleventhStart()
        {
            // Rating prompts are told apart from other boxes by their translated title.
            int Asked() { lock (alerts) return alerts.Count(a => a.Title == T("messageBoxRequestForRatingTitle")); }
            // A start counts when it opens the page of the chosen role; the role is chosen as StartTests does, and unchosen after.
            var chosenHere = app?.MyDeviceInfo?.rule != Rule.Camera;
            if (chosenHere)
                new StartTests().StartThroughMainActivityOpensThePageOfTheChosenRole();
            try
            {
                // Each pair is the saved count before a start and whether that start asks. Count 3
                // gives start 4, which asks; 4 gives start 5, which does not; 10 gives start 11,
                // which asks.
                foreach (var (before, asked) in new[] { (3, true), (4, false), (10, true) })
                {
                    // Setting the counter directly places the next Start at the wanted start
                    // number without running many starts.
                    ServiceFunctionsDroid.SaveSetting("RequestForRating", before);
                    var n = Asked();
                    Start();
                    // Start raises the saved counter by one, so waiting for before + 1 confirms
                    // this start was counted before the prompt is checked.
                    WaitUntil(() => { ServiceFunctionsDroid.GetSetting("RequestForRating", out int count); return count == before + 1; }, "the start is counted");
                    if (asked)
                        WaitUntil(() => Asked() == n + 1, "rating is asked at start " + (before + 1));
                    else
                        Assert.Equal(n, OnMain(() => Asked()));
                }
            }
            finally
            {
                // The role is cleared only when this test chose it, so a camera role set by
                // another test is kept.
                if (chosenHere)
                    app.SaveMyDeviceInfoRule(Rule.NS);
            }
        }

        [Fact]
        public void TheCameraPageLeftAgainWhileComingBackStartsNoCamera()
        {
            if (app == null)
                Start();
            WaitUntil(() => app.MyDeviceInfo != null && app.mainPage != null, "the app has started");
            if (!(CurrentPage is VideoRecorderPage))
                OnMain(() => app.MainPage.Navigation.PushAsync(new VideoRecorderPage(), false)).Wait();
            // The test needs the camera running first, so that it can see the stop and any later
            // start.
            WaitUntil(() => IceLinkContext.Instance.cameraStarted, "the camera runs");
            // The user leaves the camera's page, comes back and leaves again while the page still waits for the camera to stop.
            var navigation = OnMain(() => app.MainPage.Navigation);
            var other = new ContentPage();
            // Push, pop and push run in one main-thread callback, so the camera page is left,
            // shown again and left again before its first stop has completed.
            OnMain(() => { navigation.PushAsync(new ContentPage(), false); navigation.PopAsync(false); return navigation.PushAsync(other, false); }).Wait();
            WaitUntil(() => !IceLinkContext.Instance.cameraStarted, "the camera stops");
            // Gives a delayed camera start time to appear, so the next check can catch one.
            System.Threading.Thread.Sleep(5000);
            Assert.False(IceLinkContext.Instance.cameraStarted, "the page that is not shown starts no camera");
            Assert.Null(app.VideoRecorderModelHolder.pinchPanVideo);
            // Popping the other page shows the camera page again, which should now start the
            // camera.
            OnMain(() => navigation.PopAsync(false)).Wait();
            WaitUntil(() => IceLinkContext.Instance.cameraStarted, "the page shown again starts the camera");
            // The page's own tap on the picture still closes the menu (leaving took only the zoom's gestures away).
            var page = (VideoRecorderPage)CurrentPage;
            var menu = OnMain(() => page.FindByName<StackLayout>("popUpMenu"));
            OnMain(() =>
            {
                // The menu is opened first, so the single tap on gridMain has a visible menu to
                // close.
                page.menuService.OpenMenu();
                var grid = page.FindByName<Grid>("gridMain");
                grid.GestureRecognizers.OfType<TapGestureRecognizer>().First(t => t.NumberOfTapsRequired == 1).SendTapped(grid);
                return 0;
            });
            Assert.False(OnMain(() => menu.IsVisible), "a tap on the picture closes the menu");
        }

        [Fact]
        public void OptionsAreWrittenToTheDeviceAndSaved()
        {
            var options = Open<Options>("menuItemOptions");
            var model = app.OptionsModelHolder;
            var di = app.MyDeviceInfo;
            // The original values are kept so the end of the test can restore and save them.
            var (name, duration, resolution, compression, zoomReset) = (di.name, di.videoDuration, di.selectedResolution, di.selectedCompressionID, app.GlobalOptions.zoomReset);
            Assert.Equal(app.CameraResolutionsHolder.SupportedVideoResolutions.Count, model.Resolutions.Count);
            Assert.Equal(3, model.Compressions.Count);
            // The normal resolution is 640 wide whatever the current selection is.
            Assert.Equal(640, model.GetNormalResolution().Width);
            Assert.Equal(resolution.Width, model.SelectedResolution.Width);

            var entries = All(options).OfType<Entry>().ToArray();
            var pickers = All(options).OfType<Picker>().ToArray();
            // The controls are taken in tree order: the first entry is the name and the second the
            // duration. Picker index 3 is the resolution checked as 320 wide, and index 2 in the
            // second picker is compression ID 3.
            OnMain(() =>
            {
                entries[0].Text = "Garden";
                entries[1].Text = "30";
                pickers[0].SelectedIndex = 3;
                pickers[1].SelectedIndex = 2;
                All(options).OfType<RadioButtonGroupView>().Last().SelectedIndex = (int)ZoomResetEnum.On;
                return 0;
            });
            // Leaving the page is what writes the values to the device info and saves them, as the
            // next checks show.
            Back(options);

            Assert.Equal(("Garden", 30, 320, 3), (di.name, di.videoDuration, di.selectedResolution.Width, di.selectedCompressionID));
            ServiceFunctionsDroid.GetSetting("DeviceName", out string savedName);
            ServiceFunctionsDroid.GetSetting("GlobalOptions", out string savedGlobal);
            Assert.Equal("Garden", savedName);
            // zoomReset is saved in the GlobalOptions JSON as its enum number.
            Assert.Contains("\"zoomReset\":" + (int)ZoomResetEnum.On, savedGlobal);

            (di.name, di.videoDuration, di.selectedResolution, di.selectedCompressionID, app.GlobalOptions.zoomReset) = (name, duration, resolution, compression, zoomReset);
            // The restored values are saved too, so the settings stored on disk match those that
            // held before the test.
            app.SaveMyDeviceInfo();
            app.SaveGlobalOptions();
        }

        [Fact]
        public void ANonDigitTypedIntoTheDurationIsDropped()
        {
            var options = Open<Options>("menuItemOptions");
            // The duration field is the only entry with a numeric keyboard.
            var duration = All(options).OfType<Entry>().Single(e => e.Keyboard == Keyboard.Numeric);
            var before = duration.Text;
            // A non-digit is removed as soon as it is typed, so the field and the model both keep
            // the earlier text.
            OnMain(() => duration.Text = before + "x");
            Assert.Equal(before, OnMain(() => duration.Text));
            Assert.Equal(before, app.OptionsModelHolder.VideoDuration);
            Back(options);
        }

        [Fact]
        public void BabyphoneIsRefusedWithoutItsPurchase()
        {
            // Answering the first button accepts the purchase offer, so the test reaches the
            // store's refusal.
            answer = a => true; // "Buy"
            var options = Open<Options>("menuItemOptions");
            var mode = All(options).OfType<RadioButtonGroupView>().First();
            // The second radio button is the babyphone mode.
            Tap(mode.Children.OfType<Plugin.InputKit.Shared.Controls.RadioButton>().ElementAt(1));
            WaitUntil(() => Shown(T("messageBillingUnavailable")), "the store's refusal is shown");
            Assert.True(Shown(T("inAppBabyphoneActivation")), "the purchase is offered");
            // Once the purchase is refused, the mode returns to index 0, motion detection.
            WaitUntil(() => mode.SelectedIndex == 0, "the mode goes back to motion detection");
            Assert.False(app.GlobalOptions.productBabyphonePurchased);
            Back(options);
        }

        [Fact]
        public void APurchaseRefusedByTheStoreUnlocksNothing()
        {
            answer = a => true;
            var about = Open<About>("menuItemAbout");
            var resolution = about.FindByName<Button>("btnBuyResolution");
            Click(resolution);
            WaitUntil(() => Shown(T("messageBillingUnavailable")), "the store's refusal is shown");
            Assert.False(app.GlobalOptions.productResolutionPurchased);
            // The buy button stays enabled after the refusal, so the purchase can be tried again.
            Assert.True(OnMain(() => resolution.IsEnabled));
            Back(about);
        }

        [Fact]
        public void ATimerBoughtInAboutUnlocksTimeWindowsAndDays()
        {
            // The billing plugin reports the timer as already owned, so the click on Buy succeeds.
            CrossInAppBilling.SetPurchased(App.ProductIdTimer);
            var about = Open<About>("menuItemAbout");
            var timer = about.FindByName<Button>("btnBuyTimer");
            Click(timer);
            // A successful purchase relabels the button and disables it.
            WaitUntil(() => timer.Text == T("btnBuyTimerPurchased") && !timer.IsEnabled, "the purchase shows");
            Assert.True(app.GlobalOptions.productTimerPurchased);
            ServiceFunctionsDroid.GetSetting("GlobalOptions", out string saved);
            Assert.Contains("\"productTimerPurchased\":true", saved);
            Back(about);

            var options = Open<Options>("menuItemOptions");
            var model = app.OptionsModelHolder;
            var windows = app.GlobalOptions.motionDetectionTimers.Count;
            var (start, stop) = (model.Start, model.Stop);
            // The + button adds a time window built from the model's current Start and Stop
            // values.
            Click(All(options).OfType<Button>().Single(b => b.Text == "+"));
            Assert.Equal(windows + 1, app.GlobalOptions.motionDetectionTimers.Count);
            Assert.Contains(model.MotionDetectionsOC, t => t.Start == start && t.Stop == stop);

            // The first label in stackDays is Monday; tapping it flips dayMo.
            var monday = options.FindByName<StackLayout>("stackDays").Children.OfType<Label>().First();
            var mo = app.GlobalOptions.dayMo;
            Tap(monday);
            Assert.NotEqual(mo, app.GlobalOptions.dayMo);

            var list = options.FindByName<ListView>("listMotionDetectionTimes");
            // The added window's row is found by its Start time, and the cell at that index is
            // taken from the list's templated items.
            var row = OnMain(() => (ViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[model.MotionDetectionsOC.ToList().FindIndex(t => t.Start == start)]);
            // The row's only image is its delete control.
            Tap(((Grid)row.View).Children.OfType<Image>().Single());
            Assert.Equal(windows, app.GlobalOptions.motionDetectionTimers.Count);
            Back(options);
            ServiceFunctionsDroid.GetSetting("GlobalOptions", out saved);
            // The flipped day is saved only after Back, as a lowercase JSON boolean.
            Assert.Contains("\"dayMo\":" + (!mo).ToString().ToLowerInvariant(), saved);
        }

        [Fact]
        public void DeletingAllFilesNeedsTheConnection()
        {
            var options = Open<Options>("menuItemOptions");
            // The default setup points the app at NoHub, so it is not connected when this test
            // runs.
            Assert.NotEqual(Microsoft.AspNet.SignalR.Client.ConnectionState.Connected, app.SignalRService.ConnectionState);
            Click(options.FindByName<Button>("btnDelete"));
            WaitUntil(() => Shown(T("msgBoxDeleteNoConntectionText")), "the missing connection is told");
            Back(options);
        }

        [Fact]
        public void OptionsReachTheOtherDevicesThroughTheHubAndDeleteAllEmptiesTheDrive()
        {
            // The CamHub replacement (a child process) as the app's hub; the app started as a camera on Google connects to it.
            using var hub = StartHub(out var hubUrl);
            // A second hub client stands in for a viewer in the camera's group.
            var viewer = new HubConnection(hubUrl);
            // Read before anything starts, so the finally block can restore dayMo even if the
            // start fails.
            var mo = app?.GlobalOptions?.dayMo;
            try
            {
                // The camera's page takes up the purchase (3 s after it shows, and again each time it shows).
                CrossInAppBilling.SetPurchased(App.ProductIdTimer);
                new StartTests().StartThroughMainActivityOpensThePageOfTheChosenRole();
                WaitUntil(() => app.SignalRService.ConnectionState == ConnectionState.Connected && app.GlobalOptions.productTimerPurchased, "the camera is connected to the hub");
                mo = app.GlobalOptions.dayMo;
                // A viewer of the camera's group: a second client of the hub.
                var received = new BlockingCollection<GlobalOptions>();
                var proxy = viewer.CreateHubProxy("CamHub");
                proxy.On<string, string, string>("sendOptionsResponse", (g, from, json) => received.Add(JsonConvert.DeserializeObject<GlobalOptions>(json)));
                viewer.Start().Wait();
                var info = new valrevan.WebCam.DeviceInfo { rule = Rule.Viewer, deviceName = "Viewer", name = "Viewer", drive = DriveEnum.Google, connected = true };
                proxy.Invoke("JoinGroup", app.SignalRService.GroupName, "", info.deviceName, JsonConvert.SerializeObject(info)).Wait();
                // The camera's page sends them with its purchases 3 s after it shows: that send is let through first.
                var until = DateTime.Now.AddSeconds(8);
                // Discards messages until one carries the timer purchase or 8 s pass. Math.Max
                // keeps the timeout at 0 or more, because a TryTake timeout of -1 means wait
                // forever and other negative values throw.
                while (received.TryTake(out var sent, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)) && !sent.productTimerPurchased) { }
                System.Threading.Thread.Sleep(1000);
                // The sleep lets any last queued sends arrive, and this loop drops them, so the
                // next wait sees only the send made by leaving Options.
                while (received.TryTake(out _)) { }

                var options = Open<Options>("menuItemOptions");
                Tap(options.FindByName<StackLayout>("stackDays").Children.OfType<Label>().First());
                Back(options);
                // Leaving Options sends them at once, before the camera's page sends them again with its purchases.
                until = DateTime.Now.AddSeconds(2.5);
                GlobalOptions go = null;
                // When the 2.5 s run out, TryTake leaves go null, and the assert reports that
                // case. A message with the old dayMo is skipped.
                while (received.TryTake(out go, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)) && go.dayMo == mo) { }
                Assert.True(go != null && go.dayMo != mo && go.productTimerPurchased, "the changed day and the timer purchase reach the viewer");

                // Connected, "delete all" (answered "Yes") empties the drive's video and snapshot folders.
                var folders = new[] { DriveService.folderNameVideo, DriveService.folderNameSnapshot }.Select(f => Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("TELBENO_DRIVE_ROOT"), "GoogleDrive", "TelbenoCam", f)).FullName).ToArray();
                foreach (var folder in folders)
                    File.WriteAllBytes(Path.Combine(folder, "old.jpg"), new byte[] { 1 });
                // Answers "Yes" to the delete confirmation.
                answer = a => true;
                options = Open<Options>("menuItemOptions");
                Click(options.FindByName<Button>("btnDelete"));
                // The progress label ends with "Done" and the button is enabled again only once
                // the deletion has finished.
                WaitUntil(() => app.OptionsModelHolder.LblProgress?.EndsWith("Done") == true && app.OptionsModelHolder.BtnDeleteIsEnable, "the files are deleted");
                Assert.All(folders, f => Assert.Empty(Directory.GetFiles(f)));
                Back(options);
            }
            finally
            {
                viewer.Stop();
                hub.Kill();
                // Points later starts at no hub again, as the other tests expect.
                Environment.SetEnvironmentVariable("TELBENO_SIGNALR_URL", NoHub);
                if (app?.MyDeviceInfo?.rule == Rule.Camera)
                {
                    // Falls back to the current value when mo was never read.
                    app.GlobalOptions.dayMo = mo ?? app.GlobalOptions.dayMo;
                    app.SaveGlobalOptions();
                    app.SaveMyDeviceInfoRule(Rule.NS);
                    // Started again, the app has no role and no hub connection, as the other tests expect.
                    Leave(Xamarin.Essentials.Platform.CurrentActivity);
                    Start();
                }
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndMailsSupport()
        {
            var about = Open<About>("menuItemAbout");
            var version = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0).VersionName;
            Assert.Equal(version, about.FindByName<Label>("AboutFlyoutContentVersion").Text);
            // The mail's SEND intent is written to standard output, so output is captured while
            // the label is tapped, and the writer is always put back.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { Tap(about.FindByName<Label>("AboutFlyoutContentInfo")); }
            finally { Console.SetOut(console); }
            Assert.Contains("android.intent.action.SEND", output.ToString());
            Assert.Contains(About.eMail, output.ToString());
            Back(about);
        }

        [Fact]
        public void HelpJumpsToTheCamerasPartAndPrivacyPolicyShows()
        {
            var privacy = Open<PrivacyPolicy>("menuItemPrivacyPolicy");
            Assert.Equal(app.HtmlPrivacyPolicy, ((HtmlWebViewSource)privacy.FindByName<WebView>("webViewPrivacyPolicy").Source).Html);
            Back(privacy);

            var recorder = (VideoRecorderPage)CurrentPage;
            var scripts = new List<string>();
            var navigation = (NavigationPage)OnMain(() => app.MainPage);
            // The handler is attached when Help is pushed, so EvalRequested is subscribed before
            // the page asks its WebView to jump.
            EventHandler<NavigationEventArgs> pushed = (s, e) => { if (e.Page is Help h) h.FindByName<WebView>("webViewHelp").EvalRequested += (w, r) => scripts.Add(r.Script); };
            navigation.Pushed += pushed;
            try
            {
                Click(All(recorder).OfType<PictureButtonControlWithoutBorder>().First(b => b.IconSource == "helpWhite.png"));
                WaitUntil(() => scripts.Count > 0, "Help jumps to an anchor");
            }
            finally { navigation.Pushed -= pushed; }
            var help = (Help)CurrentPage;
            Assert.Equal(app.HtmlHelp, ((HtmlWebViewSource)help.FindByName<WebView>("webViewHelp").Source).Html);
            // Exactly one script is run, and it jumps to the camera part of the help page.
            Assert.Equal("sethref('#camera');", scripts.Single());
            Assert.Contains("id=\"camera\"", app.HtmlHelp);
            Assert.Contains("function sethref(", app.HtmlHelp);
            Back(help);
        }
    }
}

/*
 * Shows recorded videos, snapshots and devices in flow lists bound to the shared
 * App.Instance.VideoListModelHolder, and lets the user switch between the video and snapshot
 * lists. The constructor builds the item templates, creates the pop-up menu and wires its
 * commands, and attaches tap handlers that change the shared video/snapshot choice and restyle
 * through UpdateOptVideoOrSnapshot. OnAppearing waits for the options page to close, starts
 * thumbnail loading, deletes old files and refreshes the lists, while OnDisappearing stops
 * thumbnail loading again. The back button first closes an open menu, and otherwise needs a second
 * press within three seconds before it stops SignalR and the drive and leaves.
 */
using System;
using Android.Content.PM;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VideoListViewPage : ContentPage
    {
        /// <summary>
        /// Set to the most recently constructed page, so Instance returns null until a page has
        /// been built.
        /// </summary>
        private static VideoListViewPage videoListViewPage;
        public MenuService menuService;
        /// <summary>
        /// Becomes true on the first OnAppearing so the two UpdateItemsAsync loads run only once
        /// per page.
        /// </summary>
        bool appeared;
        /// <summary>
        /// Created lazily on the first back press and reused afterwards; when it fires it clears
        /// App.Instance.CloseApp, which ends the double-press window.
        /// </summary>
        private System.Timers.Timer closeTimer;
        public static VideoListViewPage Instance
        {
            get
            {
                return videoListViewPage;
            }
        }

        public VideoListViewPage()
        {
            InitializeComponent();
            listDevices.FlowColumnTemplate = CreateDeviceItemTemplate();
            MyListView.GroupHeaderTemplate = CreateGroupHeaderTemplate();
            MyListView.FlowColumnTemplate = CreateVideoItemTemplate();
            MyListViewSh.GroupHeaderTemplate = GroupHeaderTemplate();
            MyListViewSh.FlowColumnTemplate = ItemTemplate();

            NavigationPage.SetHasNavigationBar(this, false);

            videoListViewPage = this;

            // The field has no initializer, so this is always null here and the menu is created
            // once per page.
            if (menuService == null)
            {
                menuService = new MenuService(popUpMenu);
                menuService.ClickMenuListItem = async cmd =>
                {
                    // Commands arrive as string ids; any id not listed falls through the switch
                    // and does nothing.
                    switch (cmd)
                    {
                        case "menuItemChangeRule":
                            // Logout path: the main page is put into login mode and shown as
                            // waiting before popping back to it, and Wait is cleared only after
                            // SignalR and the drive have been stopped.
                            App.Instance.mainPage.LoginWaitModus = MainPage.LoginWaitModusEnum.Login;
                            App.Instance.mainPage.Wait = true;
                            await Navigation.PopAsync();
                            await App.Instance.StopSignalRAndDriveAsnc();
                            App.Instance.mainPage.Wait = false;
                            break;
                        case "menuItemOptions":
                            // The Options page reads its device info and rule from the shared
                            // OptionsModelHolder, so both are set before it is pushed.
                            App.Instance.OptionsModelHolder.DeviceInfo = App.Instance.MyDeviceInfo;
                            App.Instance.OptionsModelHolder.Rule = Rule.Viewer;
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

            TapGestureRecognizer tapGestureRecognizerTappedHamburger = new TapGestureRecognizer();
            // Tapping anywhere on the main layout closes the menu.
            tapGestureRecognizerTappedHamburger.Tapped += (o2, e2) =>
            {
                menuService?.CloseMenu();
            };
            stackLayoutMain.GestureRecognizers.Add(tapGestureRecognizerTappedHamburger);


            BindingContext = App.Instance.VideoListModelHolder;

            TapGestureRecognizer tapGestureRecognizerTappedBtnVideo = new TapGestureRecognizer();
            tapGestureRecognizerTappedBtnVideo.Tapped += async (o2, e2) =>
            {
                App.Instance.VideoListModelHolder.OptVideoOrSnapshot = VideoListModel.VideoOrSnapshotEnum.video;
                UpdateOptVideoOrSnapshot();
            };
            btnVideoList.GestureRecognizers.Add(tapGestureRecognizerTappedBtnVideo);

            TapGestureRecognizer tapGestureRecognizerTappedBtnSnapshot = new TapGestureRecognizer();
            tapGestureRecognizerTappedBtnSnapshot.Tapped += async (o2, e2) =>
            {
                App.Instance.VideoListModelHolder.OptVideoOrSnapshot = VideoListModel.VideoOrSnapshotEnum.Snapshot;
                UpdateOptVideoOrSnapshot();
            };
            btnSnapshotList.GestureRecognizers.Add(tapGestureRecognizerTappedBtnSnapshot);

            // Video is the initial choice; the buttons are styled for it when OnAppearing calls
            // UpdateOptVideoOrSnapshot.
            App.Instance.VideoListModelHolder.OptVideoOrSnapshot = VideoListModel.VideoOrSnapshotEnum.video;

            Translate();
        }

        void Translate()
        {
            btnVideoList.Text = App.Instance.GetTranslation("optVideo");
            btnSnapshotList.Text = App.Instance.GetTranslation("optSnapshot");
        }

        public void UpdateOptVideoOrSnapshot()
        {
            // Active text and active background share one color, and the inactive background is
            // transparent, so only the selected tab shows a colored bar.
            Color ActiveTextColor = Color.FromHex("4050a0");
            Color InActiveTextColor = Color.Gray;
            Color ActiveBackgroundColor = Color.FromHex("4050a0");
            Color InActiveBackgroundColor = Color.Transparent;

            // Exactly one of MyListView and MyListViewSh is left visible, matching the chosen
            // option.
            switch (App.Instance.VideoListModelHolder.OptVideoOrSnapshot)
            {
                case VideoListModel.VideoOrSnapshotEnum.video:
                {
                    btnVideoList.TextColor = ActiveTextColor;
                    btnSnapshotList.TextColor = InActiveTextColor;

                    stackVideoList.BackgroundColor = ActiveBackgroundColor;
                    stackSnapshotList.BackgroundColor = InActiveBackgroundColor;

                    MyListView.IsVisible = true;
                    MyListViewSh.IsVisible = false;
                    break;
                }

                case VideoListModel.VideoOrSnapshotEnum.Snapshot:
                {
                    btnVideoList.TextColor = InActiveTextColor;
                    btnSnapshotList.TextColor = ActiveTextColor;

                    stackVideoList.BackgroundColor = InActiveBackgroundColor;
                    stackSnapshotList.BackgroundColor = ActiveBackgroundColor;

                    MyListView.IsVisible = false;
                    MyListViewSh.IsVisible = true;
                }
                break;
            }
            // Lets the model refresh its no-video text after the choice has changed.
            App.Instance.VideoListModelHolder.UpdateNoVideoText();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            // Lifts any orientation lock on the current Android activity so this page can rotate.
            Xamarin.Essentials.Platform.CurrentActivity.RequestedOrientation = ScreenOrientation.Unspecified;

            // Polls every 100 ms while the options page is flagged open, so loading waits until it
            // has closed.
            while (App.Instance.OptionsModelHolder.OptionOpen)
            {
                await ServiceFunctions.SleepAsync(100);
            }

            App.Instance.VideoListModelHolder.StartLoadThumbsFromDriveThread();

            await App.Instance.VideoListModelHolder.DeleteOldFilesAsync();

            if (!appeared)
            {
               appeared = true;
               // Called twice, first with the second argument true and then false.
               await App.Instance.VideoListModelHolder.UpdateItemsAsync(true, true);
               await App.Instance.VideoListModelHolder.UpdateItemsAsync(true, false);
            }

            // Runs on every appearance, unlike the one-time loads above.
            App.Instance.VideoListModelHolder.UpdateItemsDevice();
            App.Instance.VideoListModelHolder.UpdateUI();

            UpdateOptVideoOrSnapshot();

            await App.Instance.UpdatePurchasedProductStatesAsync(true, true);
       }

       protected async override void OnDisappearing()
       {
            base.OnDisappearing();

            // The thumbnail loader started in OnAppearing is stopped here, pairing each appearance
            // with one start and one stop.
            await App.Instance.VideoListModelHolder.StopLoadThumbsFromDriveThreadAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            // With the menu open, back only closes it and consumes the press.
            if (popUpMenu.IsVisible)
            {
                menuService?.CloseMenu();
                return true;
            }

            if (closeTimer == null)
            {
                closeTimer = new System.Timers.Timer(3000);
                closeTimer.AutoReset = false;
                closeTimer.Elapsed += (o, e) =>
                {
                    App.Instance.CloseApp = false;
                };
            }

            // First press starts the 3000 ms timer, sets CloseApp, shows a toast and consumes the
            // press. Example: a press at 0 s shows the toast and a press at 2 s exits, but a press
            // at 4 s counts as a first press again because the timer cleared the flag at 3 s.
            if (!App.Instance.CloseApp)
            {
                closeTimer.Start(); 
                App.Instance.CloseApp = true;
                ServiceFunctions.ShowToast(App.Instance.GetTranslation("backButton"), tl.kurz);
                return true;
            }
            // Second press within the window: the main page is set to blank mode and the call
            // blocks until SignalR and the drive are stopped.
            App.Instance.mainPage.LoginWaitModus = MainPage.LoginWaitModusEnum.Blank;
            App.Instance.StopSignalRAndDriveAsnc().Wait();
            try
            {
                // Removes the main page from the stack so leaving this page does not reveal it; a
                // failure is only logged and the back press still proceeds.
                base.Navigation.RemovePage(App.Instance.mainPage);
            }
            catch (Exception ex)
            {
                ServiceFunctions.LogWriteLine("Navigation.RemovePage(App.Instance.mainPage) error " + ex.Message);
            }
            return base.OnBackButtonPressed();
        }

        private void btnHamburger_Click()
        {
            menuService.OpenMenu();
        }

        /// <summary>
        /// Flips the shared IsTimerOn flag on the model.
        /// </summary>
        private void btnTimerOn_Click()
        {
            App.Instance.VideoListModelHolder.IsTimerOn = !App.Instance.VideoListModelHolder.IsTimerOn;
        }

        private async void btnHelp_Click()
        {
            Help h = new Help();
            // The Help page is pushed first so that GoTo runs its script only after navigation has
            // finished.
            await base.Navigation.PushAsync(h);
            h.GoTo("sethref('#viewer');");
        }
    }
}

/*
 * Shows one item of the app's video or snapshot list full screen and picks its layout and visible
 * controls from the item and from PreviewState. Each time the page appears, it finds the item's
 * position by file name in the flattened list and refreshes the UI. After a one-second one-shot
 * delay it calls PlayVideoOrShowSnapshotAsync on the main thread. A repeating 100 ms timer then
 * moves the slider and refreshes the time labels. List updates and the renderer's play-completion
 * event feed back into PreviewState and the UI. OnDisappearing undoes the fullscreen flag, stops
 * the timers, removes the event handlers and cancels the shared DriveService token.
 */
using DLToolkit.Forms.Controls;
using FM.IceLink;
using Newtonsoft.Json;
using valrevan.WebCam.Controls;
using valrevan.WebCam.Droid;
using Rg.Plugins.Popup.Services;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VideoPreview : ContentPage2
    {
        /// <summary>
        /// One-shot 1000 ms delay between the page appearing and the play-or-snapshot step; it is
        /// created once and restarted on every OnAppearing.
        /// </summary>
        private Timer playTimer;
        /// <summary>
        /// Repeating 100 ms timer that moves the slider; UpdateUIAsync creates it lazily, so it
        /// exists after the first non-timer refresh.
        /// </summary>
        private Timer timerSlider;
        /// <summary>
        /// True only while SliderTimer_Elapsed assigns sliderVideo.Value, which marks that span as
        /// a change made from code.
        /// </summary>
        private bool sliderSetFromCode;
        /// <summary>
        /// Pixel size of the current thumbnail; it drives the aspect ratio in LayoutChildren, and a
        /// width of 0 makes layout skip all sizing.
        /// </summary>
        private System.Drawing.Size picPreviewSize;
        /// <summary>
        /// Thumbnail path whose size is stored in picPreviewSize, so the image size is read again
        /// only when the thumbnail changes.
        /// </summary>
        private string picPreviewThumbFileNameLast;
        /// <summary>
        /// While this timer exists and is enabled, SliderTimer_Elapsed leaves the slider and labels
        /// untouched.
        /// </summary>
        private Timer timerSliderVideo;

        public int VideoNr { get; set; }
        public string VideoFileName { get; set; }

        public PreviewStateEnum PreviewState { get; set; }

        public VideoPreview()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            // A tap anywhere on the main layout calls PauseVideo, refreshes the controls and stops
            // the slider updates. timerSlider already exists here because OnAppearing's refresh
            // creates it.
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += async (o, e) =>
            {
                PauseVideo();
                await UpdateUIAsync();
                timerSlider.Stop();
            };
            relativeLayoutMain.GestureRecognizers.Add(tap);

        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Xamarin.Essentials.Platform.CurrentActivity.Window.SetFlags(Android.Views.WindowManagerFlags.Fullscreen, Android.Views.WindowManagerFlags.Fullscreen);

            // The state is reset on every appearance, so returning to the page always starts from
            // the thumbnail with the progress circle.
            PreviewState = PreviewStateEnum.StartForm;
            // Must run before UpdateUIAsync, which indexes the list with VideoNr.
            VideoNrFromVideoName();
            await UpdateUIAsync();
            // The Elapsed handler is attached only when the timer is created, so repeated
            // appearances never attach it twice.
            if (playTimer == null)
            {
                playTimer = new Timer(1000);
                playTimer.AutoReset = false;
                playTimer.Elapsed += PlayTimer_Elapsed;
            }
            playTimer.Start();
            // These subscriptions are paired with the removals in OnDisappearing, which keeps a
            // single handler per appearance.
            App.Instance.VideoListModelHolder.OnUpdateItems += App_Instance_OnUpdateItems;
            VideoPlayer_CustomRenderer.Instance.OnPlay_Completion += OnPlay_Completion;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Xamarin.Essentials.Platform.CurrentActivity.Window.ClearFlags(Android.Views.WindowManagerFlags.Fullscreen);
            StopVideo();
            // A play step still pending must not start playback or a download for the page left;
            // OnAppearing starts it again.
            playTimer?.Stop();
            App.Instance.VideoListModelHolder.OnUpdateItems -= App_Instance_OnUpdateItems;
            VideoPlayer_CustomRenderer.Instance.OnPlay_Completion -= OnPlay_Completion;
            timerSlider?.Stop();
            // Fires cancellation on the shared DriveService token if one is set.
            DriveService.Instance.CancelToken?.FireCancel();
        }

        /// <summary>
        /// Only changes the state; the controls show it at the next UpdateUIAsync call.
        /// </summary>
        private void OnPlay_Completion(object sender, EventArgs e)
        {
            PreviewState = PreviewStateEnum.Pause;
        }
        private void PlayTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            playTimer.Stop();
            // System.Timers raises Elapsed on a pool thread, so the play-or-snapshot step is
            // marshalled to the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await PlayVideoOrShowSnapshotAsync();
            });
        }

        /// <summary>
        /// The list may have been reordered or grown, so the index is found again by file name
        /// before the refresh.
        /// </summary>
        private async void App_Instance_OnUpdateItems(object sender, EventArgs e)
        {
            ServiceFunctions.LogWriteLine($"App_Instance_OnUpdateItems");
            VideoNrFromVideoName();
            await UpdateUIAsync();
        }

        /// <summary>
        /// Sizes the preview views to the thumbnail's aspect ratio: portrait fills the screen
        /// width, and landscape fills the screen height.
        /// </summary>
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // No thumbnail size has been read yet, so the base layout is skipped as well until a
            // later pass.
            if (picPreviewSize.Width == 0)
                return;

            // Height over width, e.g. a 640x480 thumbnail gives 0.75. With ScreenWidth 1080,
            // heightOther is 0.75 * 1080 = 810.
            double screenRatio = ((double)picPreviewSize.Height) / ((double)picPreviewSize.Width);
            double verticalMargin = 0;
            double heightOther = screenRatio * ServiceFunctionsDroid.ScreenWidth;
            double widthOther = ServiceFunctionsDroid.ScreenHeight / screenRatio;
            // When width equals height, neither branch runs and the icons get a bottom margin of
            // 0.
            if (width > height)    //Landscape
            {
                // Both branches here assign the same requests, so the wider-or-higher test does
                // not change the landscape result.
                if (picPreviewSize.Width > picPreviewSize.Height)    //Frame is wider
                {
                    vvPreview.WidthRequest = widthOther;
                    vvPreview.HeightRequest = ServiceFunctionsDroid.ScreenHeight;
                    picPreview.WidthRequest = widthOther;
                    picPreview.HeightRequest = ServiceFunctionsDroid.ScreenHeight;
                    gridPlay.WidthRequest = widthOther;
                    gridSlider.WidthRequest = widthOther;
                    gridButtonSh.WidthRequest = widthOther;
                }
                else    //Frame is higher
                {
                    vvPreview.WidthRequest = widthOther;
                    vvPreview.HeightRequest = ServiceFunctionsDroid.ScreenHeight;
                    picPreview.WidthRequest = widthOther;
                    picPreview.HeightRequest = ServiceFunctionsDroid.ScreenHeight;
                    gridPlay.WidthRequest = widthOther;
                    gridSlider.WidthRequest = widthOther;
                    gridButtonSh.WidthRequest = widthOther;
                }
                // In landscape the icons sit at a fixed 30 above the bottom.
                verticalMargin = 30;
            }
            else if (width < height)   //Portrait
            {
                if (picPreviewSize.Width > picPreviewSize.Height)    //Frame is wider
                {
                    picPreview.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    picPreview.HeightRequest = heightOther;
                    vvPreview.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    vvPreview.HeightRequest = heightOther;
                    gridPlay.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    gridSlider.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    gridButtonSh.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    }
                else    //Frame is higher
                {
                    picPreview.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    picPreview.HeightRequest = heightOther;
                    vvPreview.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    vvPreview.HeightRequest = heightOther;
                    gridPlay.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    gridSlider.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                    gridButtonSh.WidthRequest = ServiceFunctionsDroid.ScreenWidth;
                }
                // Centres the icon grid in the space left below the picture. For example, with
                // ScreenHeight 1920, a picture height of 810 and an icon grid height of 60, the
                // margin is (1920 - 810) / 2 - 30 = 525.
                verticalMargin = (ServiceFunctionsDroid.ScreenHeight - (int)picPreview.HeightRequest) / 2 - gridIcons.HeightRequest / 2;
            }
            // The margin is set before base.LayoutChildren, so this same layout pass already uses
            // it.
            SetIconMarginBottom(verticalMargin);
            base.LayoutChildren(x, y, width, height);
        }

        public void SetIconMarginBottom(double marginBottom)
        {
            // Only the bottom margin is set, and the progress stack is asked to lay itself out
            // again.
            gridIcons.Margin = new Thickness(0, 0, 0, marginBottom);
            stackLayoutVideoProgress.ForceLayout();
        }

        /// <summary>
        /// List with videos or snapshots (one onscreen list)
        /// </summary>
        private List<VideoListItem> GetVideoListItemList()
        {
            // Builds a new list on every call by flattening the groups in display order. VideoNr
            // is an index into this flat order, not into a group.
            List< VideoListItem> vliList = new List<VideoListItem>();

            ObservableCollection<VideoListGrouping> obcVlgList;
            // The list mode decides whether video or snapshot groups are used.
            if (App.Instance.VideoListModelHolder.OptVideoOrSnapshot ==
                VideoListModel.VideoOrSnapshotEnum.video)
            {
                obcVlgList = App.Instance.VideoListModelHolder.ItemsVideoListGroupingOC;
            }
            else
            {
                obcVlgList = App.Instance.VideoListModelHolder.ItemsSnapshotListGroupingOC;
            }
            foreach (var vlg in obcVlgList)
            {
                foreach(var vli in vlg)
                {
                    vliList.Add(vli);
                }
            }
            return vliList;
        }

        /// <summary>
        /// fromTimer refreshes only the time labels, while a full call also reloads the item's
        /// thumbnail size, text and navigation buttons. In both cases it then sets visibility for
        /// the current mode and state. Any exception, including an out-of-range VideoNr, is logged
        /// and stops the refresh partway.
        /// </summary>
        public async Task UpdateUIAsync(bool fromTimer = false)
        {
            try
            {
                bool fileLoaded = false;
                List<VideoListItem> vliList;

                if (fromTimer)
                {
                    // Duration and position are divided by 1000 and shown with one decimal, e.g.
                    // 12345 is shown as "12.3".
                    lblDuration.Text = $"{ (VideoPlayer_CustomRenderer.Instance.Duration / 1000f ):0.0}";
                    lblCurrentPosition.Text = $"{ (VideoPlayer_CustomRenderer.Instance.CurrentPosition / 1000f ):0.0}";
                    // The timer path always counts the file as loaded, so the play button, slider
                    // and share button stay enabled during playback.
                    fileLoaded = true;
                }
                else
                {
                    ServiceFunctions.LogWriteLine("UpdateUIAsync start");

                    vliList = GetVideoListItemList();

                    // The slider timer is created here but not started; Elapsed calls UI code
                    // through the main thread.
                    if (timerSlider == null)
                    {
                        timerSlider = new Timer();
                        timerSlider.AutoReset = true;
                        timerSlider.Interval = 100;
                        timerSlider.Elapsed += SliderTimer_Elapsed;
                    }

                    // If VideoNr is -1 (no name match), this index throws and the catch below logs
                    // it.
                    if (vliList[VideoNr].ThumbnailPathFileName != picPreviewThumbFileNameLast)
                    {
                        System.Drawing.Size sizeF = await ServiceFunctionsDroid.GetImageSizeAsync(vliList[VideoNr].ThumbnailPathFileName);
                        // A height of -1 from GetImageSizeAsync falls back to 640x480.
                        if (sizeF.Height == -1)
                        {
                            sizeF = new System.Drawing.Size(640, 480);
                        }
                        picPreviewSize = sizeF;
                        picPreviewThumbFileNameLast = vliList[VideoNr].ThumbnailPathFileName;
                    }
                    else if (vliList[VideoNr].ThumbnailPathFileName == null)
                    {
                        picPreviewSize = new System.Drawing.Size(640, 480);
                    }

                    // One-based position, e.g. index 2 of 5 items shows "3/5".
                    string videoNumberCount = $"{VideoNr + 1}/{vliList.Count}";
                    string dateTimeDevice = $"{vliList[VideoNr].DateTime.ToShortDateString() + " " + vliList[VideoNr].DateTime.ToLongTimeString()} / {vliList[VideoNr].Detail}";
                    lblDateTimeDevice.Text = dateTimeDevice;
                    // The Sh controls are the snapshot-mode copies shown in the else branch below,
                    // so both sets get the same text.
                    lblDateTimeDeviceSh.Text = dateTimeDevice;

                    lblVideoNumberCount.Text = videoNumberCount;
                    lblVideoNumberCountSh.Text = videoNumberCount;

                    // The item counts as loaded only if its file exists in the local receive
                    // folder, which is the folder path followed by the file name.
                    if (System.IO.File.Exists(ServiceFunctionsDroid.GetLocalFolderReceive() + vliList[VideoNr].VideoFileName))
                    {
                        fileLoaded = true;
                    }
                    //Show / unshow arrows
                    btnPrevious.IsEnabled = VideoNr == 0 ? false : true;
                    // Previous is disabled on the first item and Next on the last; a single-item
                    // list disables both.
                    btnPreviousSh.IsEnabled = VideoNr == 0 ? false : true;
                    btnNext.IsEnabled = VideoNr == vliList.Count - 1 ? false : true;
                    btnNextSh.IsEnabled = VideoNr == vliList.Count - 1 ? false : true;
                    ServiceFunctions.LogWriteLine("UpdateUIAsync end");
                    lblDownload.Text = App.Instance.GetTranslation("downloadMessage");
                    lblDownloadSh.Text = App.Instance.GetTranslation("downloadMessage");

                }
                // The list is read again because the timer path never assigned vliList, and the
                // state cases below index it.
                vliList = GetVideoListItemList();

                if (App.Instance.VideoListModelHolder.OptVideoOrSnapshot ==
                    VideoListModel.VideoOrSnapshotEnum.video)
                {
                    stackLayoutSnapshotDownloadError.IsVisible = false;
                    stackLayoutSnapshotTitle.IsVisible = false;
                    stackLayoutSnapshotButtons.IsVisible = false;
                    stackLayoutSnapshotPreview.IsVisible = false;
                    stackLayoutVideoProgress.IsVisible = true;

                    // Play keeps btnPlay visible but makes the overlay grid transparent.
                    // DownloadFile and StartForm show the progress circle over the thumbnail, and
                    // only DownloadFile shows the download text. The default case, reached for
                    // example after OnPlay_Completion sets Pause, shows the play button and leaves
                    // the video view's visibility as it was.
                    switch (PreviewState)
                    {
                        case PreviewStateEnum.Play:
                            gridPlay.Opacity = 0;
                            btnPlay.IsVisible = true;
                            circProgress.IsVisible = false;
                            circProgress.IsVisibleCircular = false;
                            lblError.IsVisible = false;
                            lblDownload.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = false;
                            stackLayoutVideoPreview.IsVisible = true;
                            break;
                        case PreviewStateEnum.DownloadFile:
                            gridPlay.Opacity = 1;
                            circProgress.IsVisible = true;
                            circProgress.IsVisibleCircular = true;
                            btnPlay.IsVisible = false;
                            lblError.IsVisible = false;
                            lblDownload.IsVisible = true;
                            stackLayoutVideoPreview.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = true;
                            picPreview.Source = vliList[VideoNr].ThumbnailPathFileName;
                            break;
                        case PreviewStateEnum.StartForm:
                            gridPlay.Opacity = 1;
                            circProgress.IsVisible = true;
                            circProgress.IsVisibleCircular = true;
                            btnPlay.IsVisible = false;
                            lblError.IsVisible = false;
                            lblDownload.IsVisible = false;
                            stackLayoutVideoPreview.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = true;
                            picPreview.Source = vliList[VideoNr].ThumbnailPathFileName;
                            break;
                        case PreviewStateEnum.Error:
                            gridPlay.Opacity = 1;
                            btnPlay.IsVisible = true;
                            circProgress.IsVisible = false;
                            circProgress.IsVisibleCircular = false;
                            lblError.IsVisible = true;
                            lblDownload.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = false;
                            stackLayoutVideoPreview.IsVisible = true;
                            break;
                        default:
                            gridPlay.Opacity = 1;
                            btnPlay.IsVisible = true;
                            circProgress.IsVisible = false;
                            circProgress.IsVisibleCircular = false;
                            lblError.IsVisible = false;
                            lblDownload.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = false;
                            break;
                    }
                }
                else
                {
                    // Snapshot mode hides every video control, and its states only switch the Sh
                    // controls and the snapshot panels.
                    stackLayoutVideoPreview.IsVisible = false;
                    stackLayoutVideoProgress.IsVisible = false;

                    switch (PreviewState)
                    {
                        case PreviewStateEnum.DownloadFile:
                            circProgressSh.IsVisible = true;
                            circProgressSh.IsVisibleCircular = true;
                            lblErrorSh.IsVisible = false;
                            lblDownloadSh.IsVisible = true;
                            stackLayoutSnapshotPreview.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = true;

                            stackLayoutSnapshotButtons.IsVisible = true;
                            stackLayoutSnapshotTitle.IsVisible = true;
                            // The download-error stack is shown during download as well as on
                            // error.
                            stackLayoutSnapshotDownloadError.IsVisible = true;
                            picPreview.Source = vliList[VideoNr].ThumbnailPathFileName;
                            break;

                        case PreviewStateEnum.StartForm:
                            circProgressSh.IsVisible = true;
                            circProgressSh.IsVisibleCircular = true;
                            lblErrorSh.IsVisible = false;
                            lblDownloadSh.IsVisible = false;
                            stackLayoutSnapshotPreview.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = true;
                            stackLayoutSnapshotButtons.IsVisible = true;
                            stackLayoutSnapshotTitle.IsVisible = true;
                            stackLayoutSnapshotDownloadError.IsVisible = false;
                            picPreview.Source = vliList[VideoNr].ThumbnailPathFileName;
                            break;

                        case PreviewStateEnum.Error:
                            circProgressSh.IsVisible = false;
                            circProgressSh.IsVisibleCircular = false;
                            lblErrorSh.IsVisible = true;
                            lblDownloadSh.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = false;
                            stackLayoutSnapshotPreview.IsVisible = true;
                            stackLayoutSnapshotButtons.IsVisible = true;
                            stackLayoutSnapshotTitle.IsVisible = true;
                            stackLayoutSnapshotDownloadError.IsVisible = true;

                            break;
                        case PreviewStateEnum.Snapshot:
                            circProgressSh.IsVisible = false;
                            circProgressSh.IsVisibleCircular = false;
                            lblErrorSh.IsVisible = false;
                            lblDownloadSh.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = false;
                            stackLayoutSnapshotPreview.IsVisible = true;
                            stackLayoutSnapshotButtons.IsVisible = true;
                            stackLayoutSnapshotTitle.IsVisible = true;
                            stackLayoutSnapshotDownloadError.IsVisible = false;
                            // The downloaded file itself, not the thumbnail, is shown once the
                            // state is Snapshot.
                            picSnapshot.Source = ServiceFunctionsDroid.GetLocalFolderReceive() + vliList[VideoNr].VideoFileName;
                            break;
                        default:
                            circProgressSh.IsVisible = false;
                            circProgressSh.IsVisibleCircular = false;
                            lblErrorSh.IsVisible = false;
                            lblDownloadSh.IsVisible = false;
                            stackLayoutThumbPreview.IsVisible = false;
                            stackLayoutSnapshotPreview.IsVisible = true;
                            stackLayoutSnapshotButtons.IsVisible = true;
                            stackLayoutSnapshotTitle.IsVisible = true;
                            stackLayoutSnapshotDownloadError.IsVisible = false;

                            break;
                    }

                }
                // The enabled state of these three controls follows only fileLoaded, whatever the
                // state.
                btnPlay.Enabled = fileLoaded;
                sliderVideo.IsEnabled = fileLoaded;
                btnShare.Enabled = fileLoaded;

            }
            catch (Exception ex)
            {
                ServiceFunctions.LogWriteLine($"UpdateUI Error: {ex.Message}");
            }
        }

        /// <summary>
        /// A linear scan where the last match wins. If nothing matches or the list is empty,
        /// VideoNr stays -1.
        /// </summary>
        private void VideoNrFromVideoName()
        {
            VideoNr = -1;
            int i = 0;
            List<VideoListItem> vliList = GetVideoListItemList();
            foreach (var vl in vliList)
            {
                if (vl.VideoFileName == VideoFileName)
                {
                    VideoNr = i;
                }
                i++;
            }
        }
        /// <summary>
        /// Runs every 100 ms on a pool thread, and the work is marshalled to the UI thread.
        /// </summary>
        private void SliderTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (timerSliderVideo == null || !timerSliderVideo.Enabled)
                {
                    sliderSetFromCode = true;
                    // The slider value is the position as a percentage of the duration, e.g. 3000
                    // of 12000 gives 25.
                    sliderVideo.Value = ((double)(VideoPlayer_CustomRenderer.Instance.CurrentPosition * 100)) / VideoPlayer_CustomRenderer.Instance.Duration;
                    sliderSetFromCode = false;
                    // Only the time labels are refreshed here, not the full UI.
                    await UpdateUIAsync(true);
                }
            });
        }
    }
}

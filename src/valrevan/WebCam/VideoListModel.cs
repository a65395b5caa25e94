/*
 * Serves as the bindable view model for the camera list and for the clip and snapshot lists. It
 * listens to App.Instance events. Device updates rebuild ItemsDeviceInfoOC, and a reconnect
 * refreshes texts and reloads the file list. Notifications store thumbnails and reload the lists
 * or open the live view, and thumbnail events replace device previews. UpdateItemsAsync gathers
 * items from the drive or the local receive folder and groups them by day. A background loop
 * started by StartLoadThumbsFromDriveThread downloads the thumbnails that ActualItem queues,
 * sharing the queue under a lock on this. DeleteOldFilesAsync trims the receive folder once it
 * grows past 100 MiB.
 */
using Microsoft.AspNet.SignalR.Client;
using valrevan.WebCam.Droid;
using Rg.Plugins.Popup.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class VideoListModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Holds one entry per camera, matched by DeviceName. UpdateItemsDevice keeps it in step
        /// with App.Instance.GetDeviceInfos(Rule.Camera).
        /// </summary>
        public ObservableCollection<DeviceInfoItem> ItemsDeviceInfoOC { get; set; }
        /// <summary>
        /// Clip groups, one per calendar day, newest day first; it is rebuilt or extended at the
        /// top by UpdateItemsAsync.
        /// </summary>
        public ObservableCollection<VideoListGrouping> ItemsVideoListGroupingOC { get; set; }
        /// <summary>
        /// Snapshot groups, built the same way as the clip groups.
        /// </summary>
        public ObservableCollection<VideoListGrouping> ItemsSnapshotListGroupingOC { get; set; }

        /// <summary>
        /// Starts true, so the timer switch is usable until UpdateUI reads productTimerPurchased.
        /// </summary>
        private bool timerOnEnabled = true;
        /// <summary>
        /// Set while a clip preview is being opened, so a second tap during that navigation is
        /// ignored.
        /// </summary>
        private bool videoPreviewIni;
        /// <summary>
        /// Set while OpenLiveVideo runs, so repeated taps or notifications push no second live
        /// page.
        /// </summary>
        private bool liveIni;
        private VideoOrSnapshotEnum optVideoOrSnapshot;
        /// <summary>
        /// These four counts hold the groups and items seen in the previous UpdateItemsAsync pass.
        /// An incremental pass compares against them to find how many new entries arrived at the
        /// top.
        /// </summary>
        private int itemsVideoListGroupingLast;
        private int videoListItemsLast;
        private int itemsSnapshotListGroupingLast;
        private int snapshotListItemsLast;

        private string deviceLoadingText;
        public string DeviceLoadingText
        {
            get => deviceLoadingText;
            set
            {
                if (value != deviceLoadingText)
                {
                    deviceLoadingText = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("DeviceLoadingText"));
                    }
                }
            }
        }

        private string lblActivecameras;
        public string LblActivecameras
        {
            get => lblActivecameras;
            set
            {
                if (value != lblActivecameras)
                {
                    lblActivecameras = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblActivecameras"));
                    }
                }
            }
        }

        private string videoListLoadingText;
        public string VideoListLoadingText
        {
            get => videoListLoadingText;
            set
            {
                if (value != videoListLoadingText)
                {
                    videoListLoadingText = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("VideoListLoadingText"));
                    }
                }
            }
        }

        private string connectionStateText;
        public string ConnectionStateText
        {
            get => connectionStateText;
            set
            {
                if (value != connectionStateText)
                {
                    connectionStateText = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ConnectionStateText"));
                    }
                }
            }
        }

        private bool isConnected;
        /// <summary>
        /// Has no field of its own, so the IsConnected setter raises the change event for this
        /// property as well.
        /// </summary>
        public bool IsNotConnected
        {
            get => !isConnected;
        }
        public bool IsConnected
        {
            get => isConnected;
            set
            {
                if (value != isConnected)
                {
                    isConnected = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("IsConnected"));
                        PropertyChanged(this, new PropertyChangedEventArgs("IsNotConnected"));
                    }
                }
            }
        }

        /// <summary>
        /// Announces the two properties that read App.Instance.GlobalOptions directly, after those
        /// options have changed elsewhere. The model keeps no copy it could compare against.
        /// </summary>
        public void RefreshGlobalOptionProperties()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsTimerOn"));
                PropertyChanged(this, new PropertyChangedEventArgs("TimerOnSource"));
            }
        }

        /// <summary>
        /// Backed by the shared global options, not by a field. A change goes through
        /// HandleTimerOn, which sends and saves the options, before the change events fire.
        /// </summary>
        public bool IsTimerOn
        {
            get => App.Instance.GlobalOptions.timerOn;
            set
            {
                if (value != App.Instance.GlobalOptions.timerOn)
                {
                    App.Instance.GlobalOptions.timerOn = value;
                    HandleTimerOn();
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("IsTimerOn"));
                        PropertyChanged(this, new PropertyChangedEventArgs("TimerOnSource"));
                    }
                }
            }
        }

        public void HandleTimerOn()
        {
            App.Instance.SendGlobalOptions();
            App.Instance.SaveGlobalOptions();

            // Switching the timer clears each camera's timerDeactivated flag, whichever way the
            // timer was switched.
            foreach (DeviceInfo di in App.Instance.GetDeviceInfos(Rule.Camera))
            {
                di.timerDeactivated = false;
            }
        }

        public void UpdateUI()
        {
            // The timer switch is enabled only once the timer product has been purchased.
            TimerOnEnabled = App.Instance.GlobalOptions.productTimerPurchased;
        }

        public bool TimerOnEnabled
        {
            get => timerOnEnabled;
            set
            {
                if (value != timerOnEnabled)
                {
                    timerOnEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimerOnEnabled)));
                }
            }
        }

        /// <summary>
        /// The image name is derived from IsTimerOn. Its change event is raised together with
        /// IsTimerOn's, since it has no state of its own.
        /// </summary>
        public string TimerOnSource
        {
            get
            {
                if (IsTimerOn == true)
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

        public ICommand ItemDeviceTappedCommand { get; set; }
        public object LastDeviceTappedItem { get; set; }

        public ICommand ItemTappedCommand { get; set; }
        public object LastTappedItem { get; set; }
        /// <summary>
        /// Raised at the end of every UpdateItemsAsync pass that is not cut short, with null event
        /// arguments.
        /// </summary>
        public event EventHandler OnUpdateItems;
        public enum VideoOrSnapshotEnum { video, Snapshot };
        /// <summary>
        /// Read by UpdateNoVideoText through App.Instance.VideoListModelHolder to pick which
        /// empty-list text to show.
        /// </summary>
        public VideoOrSnapshotEnum OptVideoOrSnapshot
        {
            get => optVideoOrSnapshot;
            set
            {
                optVideoOrSnapshot = value;
            }
        }

        /// <summary>
        /// Stores clip and snapshot notifications whose files may not be in the next drive listing
        /// yet. UpdateItemsAsync adds them to the lists until one listing contains them all.
        /// </summary>
        List<CamMessage> notUpdatedVideosFromNotification = new List<CamMessage>();

        public VideoListModel()
        {
            ItemsVideoListGroupingOC = new ObservableCollection<VideoListGrouping>();
            ItemsSnapshotListGroupingOC = new ObservableCollection<VideoListGrouping>();
            ItemsDeviceInfoOC = new ObservableCollection<DeviceInfoItem>();

            // A tap on a camera opens its live view with no notification title.
            ItemDeviceTappedCommand = new Command(async (param) =>
            {
                await OpenLiveVideo(param as DeviceInfoItem, null);
            });

            ItemTappedCommand = new Command(async (param) =>
            {
                // The flag is cleared only after PushAsync completes, so taps are ignored for the
                // whole navigation. A parameter that is not a VideoListItem sets and clears the
                // flag without doing anything.
                if (videoPreviewIni == true)
                {
                    return;
                }

                videoPreviewIni = true;

                VideoListItem video = param as VideoListItem;
                if (video != null)
                {
                    ServiceFunctionsDroid.PlayClickSound();
                    VideoListViewPage.Instance.menuService?.CloseMenu();

                    var videoPreview = new VideoPreview { VideoFileName = video.VideoFileName };
                    await VideoListViewPage.Instance.Navigation.PushAsync(videoPreview);
                }

                videoPreviewIni = false;
            });

            // Subscribes to the app-wide events for device data, this phone's connection state,
            // camera notifications and device thumbnails.
            App.Instance.OnUpdateDeviceInfos += App_Instance_UpdateDeviceInfos;
            App.Instance.OnUpdateConnectionStateMyDevice += App_Instance_OnUpdateConnectionStateMyDevice;
            App.Instance.OnNotification += App_Instance_OnNotification;
            App.Instance.OnThumb += Instance_OnThumb;

            DeviceLoadingText = App.Instance.GetTranslation("loadingCameraiInformations");
            UpdateMyConnectionStateText();
            LblActivecameras = App.Instance.GetTranslation("lblActivecameras");
            OptVideoOrSnapshot = VideoOrSnapshotEnum.video;
        }

        /// <summary>
        /// Opens the live page for a camera, with early returns. Nothing opens if a live page is
        /// already being opened or is on the navigation stack. Nothing opens if the licence time is
        /// over without the live purchase, or if the camera's app version is below the
        /// compatibility version. A null item does nothing. A given notificationTitle is shown as a
        /// toast before the page is pushed.
        /// </summary>
        public async Task OpenLiveVideo(DeviceInfoItem tappedDeviceItem, string notificationTitle)
        {
            if (tappedDeviceItem != null)
            {
                if (liveIni == true)
                {
                    return;
                }

                // Every return path below resets liveIni; if it stayed set, all later calls would
                // return at once.
                liveIni = true;

                ServiceFunctionsDroid.PlayClickSound();
                VideoListViewPage.Instance.menuService?.CloseMenu();

                // LicenseTimeOver is set in UpdateItemsDevice from the camera's used live time.
                // The purchase starts only from the buy button of the message box, and this call
                // returns without waiting for it.
                if (tappedDeviceItem.LicenseTimeOver == true && App.Instance.GlobalOptions.productLiveCamPurchased == false)
                {
                    ServiceFunctions.MsgBox(App.Instance.GetTranslation("inAppMsgBoxTitle"), App.Instance.GetTranslation("inAppLiveCamActivation"),
                        App.Instance.GetTranslation("inAppButtonBuy"), App.Instance.GetTranslation("inAppButtonNotBuy"),
                        async () =>
                        {
                            await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.webcam.live");
                        });
                    liveIni = false;
                    return;
                }

                bool found = false;
                // A page whose BindingContext is a DeviceInfoItem is taken as an open live page.
                // When one is found nothing is pushed and the flag is just cleared.
                foreach (Page p in VideoListViewPage.Instance.Navigation.NavigationStack)
                {
                    if (p.BindingContext is DeviceInfoItem)
                    {
                        found = true;
                        break;
                    }
                }

                if (found == false)
                {
                    if (!string.IsNullOrEmpty(notificationTitle))
                    {
                        ServiceFunctionsDroid.PlayNotifyClick();
                        ServiceFunctions.ShowToast(notificationTitle + " " + tappedDeviceItem.Name, tl.lang);
                    }

                    var videoLive = new VideoLive(tappedDeviceItem);
                    // The page is created first so its binding context can be checked. Cameras
                    // running an app version below ServiceFunctionsDroid.GetCompatVersion get a
                    // message box instead.
                    if (((DeviceInfoItem)videoLive.BindingContext).DeviceInfo.appVersion < ServiceFunctionsDroid.GetCompatVersion())
                    {
                        await ServiceFunctions.MsgBoxAsync(App.Instance.GetTranslation("messageBoxVersionTitle"),
                            App.Instance.GetTranslation("messageBoxVersion"), App.Instance.GetTranslation("messageBoxOk"));
                        liveIni = false;
                        return;
                    }

                    await VideoListViewPage.Instance.Navigation.PushAsync(videoLive);
                }

                liveIni = false;
            }
        }

        public static void SetMarkColor(VideoListItem vli)
        {
        }

        /// <summary>
        /// Rebuilds ItemsDeviceInfoOC on the main thread. Existing entries, matched by deviceName,
        /// are updated in place so bound views keep their items. New cameras are appended, and
        /// entries for cameras no longer reported are removed. Afterwards a notification stored at
        /// app start may be acted on.
        /// </summary>
        public void UpdateItemsDevice()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                ServiceFunctions.LogWriteLine("UpdateItemsDevice");
                List<DeviceInfo> deviceInfos = App.Instance.GetDeviceInfos(Rule.Camera);

                foreach (DeviceInfo di in deviceInfos)
                {
                    string deviceStatus = "";
                    // liveCamTimeSec is the used live time in seconds; 5400, for example, shows as
                    // 01:30. Without the live purchase, the licence time is appended after a
                    // slash, as in 01:30/02:00.
                    var spanTime = System.TimeSpan.FromSeconds(di.liveCamTimeSec);

                    if (App.Instance.GlobalOptions.productLiveCamPurchased == false)
                    {
                        deviceStatus = App.Instance.GetTranslation("lblLiveCameraTime", new string[] { spanTime.ToString(@"hh\:mm") + "/" + App.Instance.LiveLicenseTime.ToString(@"hh\:mm") });
                    }
                    else
                    {
                        deviceStatus = App.Instance.GetTranslation("lblLiveCameraTime", new string[] { spanTime.ToString(@"hh\:mm") });
                    }

                    // The dot is green for a connected camera and red otherwise. An error message
                    // turns it yellow with black text and replaces the status text. If this phone
                    // itself is not connected, the dot is orange whatever the camera reports.
                    Color connectionTextColor = Color.White;
                    Color connectionColor = di.connected == true ? Color.LightGreen : Color.Red;
                    if (!string.IsNullOrEmpty(di.errorMsg))
                    {
                        connectionTextColor = Color.Black;
                        connectionColor = Color.Yellow;
                        try
                        {
                            deviceStatus = di.errorMsg;
                        }
                        catch { }
                    }

                    if (App.Instance.IsConnectedMyDevice == false)
                    {
                        connectionColor = Color.Orange;
                    }

                    var connectionThumbnail = ServiceFunctionsDroid.GetImageSource(di.GetJpgBuf());
                    // FirstOrDefault picks the entry for this deviceName; if no entry matches, a
                    // new one is created from the DeviceInfo and appended.
                    DeviceInfoItem dii = ItemsDeviceInfoOC.FirstOrDefault(o => o.DeviceName == di.deviceName);
                    if (dii == null)
                    {
                        dii = new DeviceInfoItem(di);
                        ItemsDeviceInfoOC.Add(dii);
                    }

                    dii.ConnectionColor = connectionColor;
                    dii.ConnectionTextColor = connectionTextColor;
                    dii.Name = di.name;

                    if (di.motionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                    {
                        dii.LblMotionDetectionDescription = App.Instance.GetTranslation("lblMotionDetectionDescription");
                    }
                    else
                    {
                        dii.LblMotionDetectionDescription = App.Instance.GetTranslation("lblBabyphoneDescription");
                    }

                    dii.DeviceName = di.deviceName;
                    dii.DeviceStatus = deviceStatus;
                    dii.MotionDetection = di.motionDetection;
                    dii.MotionOrBabyphone = di.motionOrBabyphone;
                    dii.MotionDetectionAction = di.motionDetectionAction;

                    // Controls are enabled only while both the camera and this phone are
                    // connected. Amp also needs audio off, and zoom needs a zoomMax other than -1.
                    dii.MotionIsEnabled = di.connected && App.Instance.IsConnectedMyDevice;
                    dii.ShIsEnabled = di.connected && App.Instance.IsConnectedMyDevice;

                    dii.MicOn = di.audioOn;
                    dii.FlashOn = di.flash;
                    dii.NightVision2 = di.nightVision2;
                    dii.AmpOn = di.amp;
                    dii.IsEnabledZoom = di.connected && App.Instance.IsConnectedMyDevice && di.zoomMax != -1;

                    dii.MicOnEnabled = di.connected && App.Instance.IsConnectedMyDevice;
                    dii.FlashOnEnabled = di.connected && App.Instance.IsConnectedMyDevice;
                    dii.BtnNightVisionIsEnabled = di.connected && App.Instance.IsConnectedMyDevice;
                    dii.BtnAmpIsEnabled = di.connected && App.Instance.IsConnectedMyDevice && di.audioOn == false;

                    // The dots are removed and the remaining digits are read as one integer. For
                    // example, "1.31.16" becomes 13116, which is above 13115 and enables the
                    // options. An empty string leaves the options disabled.
                    var appVersion2Digits = di.appVersion2.Replace(".", "");
                    if (!string.IsNullOrEmpty(appVersion2Digits) && int.Parse(appVersion2Digits) > 13115)
                    {
                        dii.OptionEnabled = di.connected && App.Instance.IsConnectedMyDevice;
                    }
                    else
                    {
                        dii.OptionEnabled = false;
                    }

                    dii.Record = di.record;
                    dii.RecEnabled = di.connected && App.Instance.IsConnectedMyDevice;
                    dii.MotionDetectionSensitivity = di.motionDetectionSensitivity;
                    dii.ConnectionThumbnailStream = connectionThumbnail;

                    // True once the used live time exceeds App.Instance.LiveLicenseTime;
                    // OpenLiveVideo then offers the purchase instead of the live page.
                    dii.LicenseTimeOver = App.Instance.LiveLicenseTime < spanTime;

                    // The zoom about to be assigned is stored in ZoomSetFromCode, so the zoom
                    // slider tells this change apart from a user's move and does not send it back.
                    dii.ZoomSetFromCode = di.zoomPercent;
                    dii.Zoom = di.zoomPercent;
                    dii.ZoomMax = di.zoomMax;
                    dii.TransX = di.transX;
                    dii.TransY = di.transY;

                    dii.BatteryCharche = di.batteryCharche;
                    dii.BatteryTemperature = di.batteryTemperature;

                    // Once the new zoom and pan values are stored, an attached pinch and pan
                    // handler takes them as its last values.
                    dii.pinchPanVideo?.SetLastValues();

                    // The orientation of the current preview JPEG decides the order of the
                    // numbers. A landscape image shows width*height, such as 640*480; any other
                    // shows height*width, such as 480*640.
                    var si = await ServiceFunctionsDroid.GetImageSizeAsync(di.GetJpgBuf());
                    if (si.Height < si.Width)
                    {
                        dii.LblResolution = di.cameraWidth.ToString() + "*" + di.cameraHeight.ToString();
                    }
                    else
                    {
                        dii.LblResolution = di.cameraHeight.ToString() + "*" + di.cameraWidth.ToString();
                    }
                }

                // Removals are collected first, because the collection cannot be changed while it
                // is being enumerated.
                List<DeviceInfoItem> toDel = new List<DeviceInfoItem>();
                foreach (DeviceInfoItem dii in ItemsDeviceInfoOC)
                {
                    if (deviceInfos.Any(o => o.deviceName == dii.DeviceName) == false)
                    {
                        toDel.Add(dii);
                    }
                }

                foreach (var d in toDel)
                {
                    ItemsDeviceInfoOC.Remove(d);
                }

                if (ItemsDeviceInfoOC.Count == 0)
                {
                    DeviceLoadingText = App.Instance.GetTranslation("noCamerasOnlines");
                }
                else
                {
                    DeviceLoadingText = "";
                }

                // A babyphone notification needs only the camera list; a motion notification also
                // needs at least one loaded clip group.
                if (ItemsDeviceInfoOC.Count > 0)
                {
                    await DoActionAfterNotification(MotionOrBabyphoneEnum.Babyphone);
                    // A clip's notification whose list was loaded before its camera was known opens now.
                    if (ItemsVideoListGroupingOC.Count > 0)
                    {
                        await DoActionAfterNotification(MotionOrBabyphoneEnum.Motion);
                    }
                }
            });
        }

        /// <summary>
        /// Acts once on the notification stored in MainActivity. For a babyphone camera and the
        /// name "Direct", it opens the live page. For a motion camera and a file name, it plays the
        /// file in an open VideoPreview or pushes a new one. Once the camera is found and its mode
        /// equals mode, both stored values are cleared, whichever branch ran.
        /// </summary>
        private async Task DoActionAfterNotification(MotionOrBabyphoneEnum mode)
        {
            // Only acts when a notification was stored in MainActivity, for example when the app
            // was started from it.
            // The page of this start has to be up (it is pushed half a second after the start) to
            // open anything on it; until then the notification stays stored.
            if (string.IsNullOrEmpty(MainActivity.Instance.NotificationVideoFileName) || VideoListViewPage.Instance?.BindingContext != this)
            {
                return;
            }

            // check babyphone, from start receiving (Direct)
            DeviceInfoItem tappedDeviceItem = App.Instance.VideoListModelHolder.ItemsDeviceInfoOC.FirstOrDefault(x => x.DeviceName == MainActivity.Instance.NotificationDeviceName);
            // A camera not yet listed leaves the values stored for a later UpdateItemsDevice.
            if (tappedDeviceItem == null)
            {
                return;
            }

            if (mode != tappedDeviceItem.MotionOrBabyphone)
            {
                return;
            }

            if (MainActivity.Instance.NotificationVideoFileName == "Direct" && mode == MotionOrBabyphoneEnum.Babyphone)
            {
                if (tappedDeviceItem != null)
                {
                    await App.Instance.VideoListModelHolder.OpenLiveVideo(tappedDeviceItem, null);
                }
            }
            else if (mode == MotionOrBabyphoneEnum.Motion && MainActivity.Instance.NotificationVideoFileName != "Direct")
            {
                // open video for motion
                VideoPreview vp = null;
                // The last VideoPreview on the stack is reused, so the new file replaces the clip
                // being watched instead of stacking a second preview.
                foreach (Page p in VideoListViewPage.Instance.Navigation.NavigationStack)
                {
                    if (p is VideoPreview)
                    {
                        vp = (VideoPreview)p;
                    }
                }

                if (vp != null)
                {
                    await vp.PlayNewFile(MainActivity.Instance.NotificationVideoFileName);
                }
                else
                {
                    var videoPreview = new VideoPreview { VideoFileName = MainActivity.Instance.NotificationVideoFileName };
                    await VideoListViewPage.Instance.Navigation.PushAsync(videoPreview);
                }
            }

            MainActivity.Instance.NotificationVideoFileName = null;
            MainActivity.Instance.NotificationDeviceName = null;
        }

        private void Instance_OnThumb(object sender, Thumb thumb)
        {
            DeviceInfoItem dii = ItemsDeviceInfoOC.FirstOrDefault(o => o.DeviceName == thumb.deviceName);
            // A thumbnail of a camera not yet in the list is passed over.
            if (dii != null)
            {
                dii.ConnectionThumbnailStream = ServiceFunctionsDroid.GetImageSource(thumb.jpgBuffer);
            }
        }

        /// <summary>
        /// Device data changed: rebuild the camera entries and re-read the timer purchase.
        /// </summary>
        private void App_Instance_UpdateDeviceInfos(object sender, object x)
        {
            UpdateItemsDevice();
            UpdateUI();
        }

        /// <summary>
        /// Holds the combined drive and SignalR state from the previous connection event, to detect
        /// the moment of reconnecting.
        /// </summary>
        bool lastIsConnected = false;

        private void App_Instance_OnUpdateConnectionStateMyDevice(object sender, object x)
        {
            UpdateItemsDevice();
            UpdateMyConnectionStateText();

            // Laden FileListe bei Wieder-Verbindung notwendig, da Telefon die Verbindung zwar verliert
            // aber Tablet noch da, aber FileListe nach Tablet nölig. Falls keine Änderung, dann kein Problem
            bool isConnected = DriveService.Instance.IsConnected && App.Instance.SignalRService.ConnectionState == ConnectionState.Connected;
            // Reloads only on a change from not connected to connected. For example, false then
            // true reloads once; true then true does nothing.
            if (isConnected == true && lastIsConnected != isConnected)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // The reload from the drive runs on the main thread because it changes bound
                    // collections.
                    await UpdateItemsAsync(true, false);
                });
            }

            lastIsConnected = isConnected;
        }

        /// <summary>
        /// Both properties are set on the main thread, since they are bound to the view.
        /// </summary>
        public void UpdateMyConnectionStateText()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ConnectionStateText = App.Instance.GetConnectionStateText();
                IsConnected = App.Instance.IsConnectedMyDevice;
            });
        }

        /// <summary>
        /// Handles a camera message. "Direct" opens the live page of that babyphone camera, with
        /// the title as a toast. Any other name is a clip or snapshot: its thumbnail bytes are
        /// stored in the receive folder and the lists are reloaded from the drive.
        /// DeleteOldFilesAsync starts as soon as this work is posted, not after it has run.
        /// </summary>
        private async void App_Instance_OnNotification(object sender, CamMessage cm)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                DeviceInfoItem tappedDeviceItem;

                // 1. Baby: check babyphone, from start receiving (Direct)
                if (cm.videoFileName == "Direct")// CamMessage without video --> (motionOrBabyphone == "Babyphone")
                {
                    ServiceFunctions.LogWriteLine("App_Instance_OnNotification baby CamMessages.Add deviceName: " + cm.deviceName);

                    tappedDeviceItem = App.Instance.VideoListModelHolder.ItemsDeviceInfoOC.FirstOrDefault(x => x.DeviceName == cm.deviceName);
                    if (tappedDeviceItem != null)
                    {
                        await App.Instance.VideoListModelHolder.OpenLiveVideo(tappedDeviceItem, cm.notificationTitle);
                    }
                }
                else // 2. Motion: CamMessage with video
                {
                    ServiceFunctions.LogWriteLine("App_Instance_OnNotification motion CamMessages.Add deviceName: " + cm.name + " , videoFileName: " + cm.videoFileName);

                    //Receive a thumbnail from camera
                    try
                    {
                        string thumbFileName = "";

                        if (DriveService.IsVideoFileName(cm.videoFileName))
                        {
                            thumbFileName = DriveService.GetThumbFileNameFromVideoName(cm.videoFileName);
                            VideoListViewPage.Instance.UpdateOptVideoOrSnapshot();
                        }
                        else if (DriveService.IsSnapshotFileName(cm.videoFileName))
                        {
                            thumbFileName = DriveService.GetThumbFileNameFromSnapshotFileName(cm.videoFileName);
                            VideoListViewPage.Instance.UpdateOptVideoOrSnapshot();
                        }

                        // A name that contains a folder part differs from its Path.GetFileName
                        // result and is rejected, so the bytes are written directly inside the
                        // receive folder.
                        if (thumbFileName != Path.GetFileName(thumbFileName))
                        {
                            throw new ArgumentException("Invalid thumbnail file name: " + thumbFileName);
                        }

                        string fileName = ServiceFunctionsDroid.GetLocalFolderReceive() + thumbFileName;
                        // An existing thumbnail is not overwritten. Only the first copy of a
                        // repeated notification writes the file, and a message without thumbnail
                        // bytes writes none.
                        if (!System.IO.File.Exists(fileName) && cm.thumbnailArray != null)
                        {
                            System.IO.File.WriteAllBytes(fileName, cm.thumbnailArray);
                        }

                        // The message is kept so its item appears even when the drive listing
                        // fetched next does not list the file yet.
                        notUpdatedVideosFromNotification.Add(cm);

                        // If the drive is not connected, the reload returns without changes and
                        // the stored message waits for a later load.
                        await UpdateItemsAsync(true, false);

                        if (!string.IsNullOrEmpty(cm.notificationTitle))
                        {
                            ServiceFunctionsDroid.PlayNotifyClick();
                            ServiceFunctions.ShowToast(cm.notificationTitle + " " + cm.videoFileName, tl.lang);
                        }
                    }
                    catch (Exception e)
                    {
                        ServiceFunctions.LogWriteLine("App_Instance_OnNotification Error: " + e.Message);
                    }

                    // Checked after every clip or snapshot message; a value below maxFileSize
                    // shows a warning whose button does nothing further.
                    long mem = ServiceFunctions.FreeMemory();
                    if (mem < maxFileSize)
                    {
                        ServiceFunctions.MsgBox(App.Instance.GetTranslation("warningToLessMemoryFreeTitle"), App.Instance.GetTranslation("warningToLessMemoryFree", new[] { mem.ToString() }), App.Instance.GetTranslation("warningToLessMemoryFreeOk"), null, () => { });
                    }
                }
            });
            await App.Instance.VideoListModelHolder.DeleteOldFilesAsync();
        }

        /// <summary>
        /// Builds the clip and snapshot lists. With loadAllNew, items come from the drive, or from
        /// the local folder when loadLocal is set, and both grouped collections are rebuilt.
        /// Without it, items come from the local folder and only groups and items beyond the last
        /// pass's counts are put at the top. The method returns with no change when the drive is
        /// not connected or its listing fails.
        /// </summary>
        public async Task UpdateItemsAsync(bool loadAllNew, bool loadLocal)
        {
            ServiceFunctions.LogWriteLine("UpdateItemsAsync loadAllNew=" + loadAllNew.ToString());
            List<VideoListItem> videoListItems = new List<VideoListItem>();

            if (loadAllNew == true)
            {
                if (loadLocal == true)
                {
                    await GetTumbListItemsFromLocalFileSystemAsync(videoListItems);
                }
                else
                {
                    // If no connection to the drive, abort the attempt
                    if (DriveService.Instance.IsConnected == false)
                    {
                        return;
                    }

                    // Attempt to get thumbnails from drive, abort on failure
                    if (await DriveService.Instance.GetThumbListItemsFromDriveAsync(videoListItems) == false)
                    {
                        return;
                    }

                    // Local thumbnails that the drive listing no longer contains are deleted with
                    // their clip or snapshot, so the folder follows the drive. Only thumbnail
                    // names are checked here.
                    string folder = ServiceFunctionsDroid.GetLocalFolderReceive();
                    string[] fileEntries = Directory.GetFiles(folder);
                    List<string> toDelFilesLocal = new List<string>();

                    foreach (string fileName in fileEntries)//delete local files no longer on drive
                    {
                        string mfileName = Path.GetFileName(fileName);

                        if (DriveService.IsThumbnailVideoFileName(mfileName) || DriveService.IsThumbnailShFileName(mfileName))
                        {
                            if (videoListItems.Any(o => o.ThumbFileName == mfileName) == false)
                            {
                                toDelFilesLocal.Add(fileName);
                            }
                        }
                    }

                    // to be deleted Items
                    foreach (string thumbFileName in toDelFilesLocal)
                    {
                        // delete Thumbnail
                        File.Delete(thumbFileName);

                        // delete vieo or Snapshot
                        string mfileName = Path.GetFileName(thumbFileName);
                        // Both a clip name and a snapshot name are derived from the same thumbnail
                        // name, and whichever file exists is deleted.
                        string videoFileName = DriveService.GetVideoFileNameFromThumbFileName(mfileName);
                        string videoFileNameFull = folder + videoFileName;
                        if (File.Exists(videoFileNameFull))
                        {
                            File.Delete(videoFileNameFull);
                        }

                        string snapshotFileName = DriveService.GetSnapshotFileNameFromThumbFileName(mfileName);
                        string snapshotFileNameFull = folder + snapshotFileName;
                        if (File.Exists(snapshotFileNameFull))
                        {
                            File.Delete(snapshotFileNameFull);
                        }
                    }
                }
            }
            else
            {
                await GetTumbListItemsFromLocalFileSystemAsync(videoListItems);
            }

            // handle paket-losses from notification
            if (notUpdatedVideosFromNotification.Count > 0)
            {
                // found records whether any stored message is still absent from the listing; such
                // items are built from the file name alone. The store is cleared only when none is
                // absent, so a message stays until the drive lists its file.
                bool found = false;

                foreach (CamMessage cm in notUpdatedVideosFromNotification)
                {
                    if (videoListItems.Exists(o => o.VideoFileName == cm.videoFileName) == false)
                    {
                        ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(cm.videoFileName, out DateTime dt, out string detail);
                        string thumbFileName = "";

                        if (DriveService.IsVideoFileName(cm.videoFileName))
                        {
                            thumbFileName = DriveService.GetThumbFileNameFromVideoName(cm.videoFileName);
                        }
                        else if (DriveService.IsSnapshotFileName(cm.videoFileName))
                        {
                            thumbFileName = DriveService.GetThumbFileNameFromSnapshotFileName(cm.videoFileName);
                        }

                        // add Items not already updated from notification
                        videoListItems.Add(new VideoListItem { ThumbFileName = thumbFileName, VideoFileName = cm.videoFileName, DateTime = dt, Detail = detail, Title = dt.ToShortTimeString() });

                        found = true;
                    }
                }

                if (found == false)
                {
                    notUpdatedVideosFromNotification.Clear();
                }
            }

            // Items are split into clips and snapshots by file name, sorted newest first and
            // grouped by calendar day, with a column count of 4. Because of the descending order,
            // the first groups and items are the newest.
            List<VideoListItem> videoItems = videoListItems.Where(item => DriveService.IsVideoFileName(item.VideoFileName)).ToList();
            List<VideoListGrouping> itemsVideoListGrouping = videoItems.OrderByDescending(item => item.DateTime)
                                                                       .GroupBy(item => item.DateTime.Date)
                                                                       .Select(itemGroup => new VideoListGrouping(itemGroup.Key, itemGroup, 4))
                                                                       .ToList();

            if (loadAllNew == true)
            {
                ItemsVideoListGroupingOC.Clear();
            }

            int cntAll = 0;
            int cnt = 0;
            // An incremental pass expects new entries at the front. Example: 2 groups last time
            // and 3 now. At cntAll 0, 2 < 3 holds and the newest group is inserted at index 0; at
            // cntAll 1, 2 < 2 fails, so nothing more is inserted.
            foreach (VideoListGrouping itemGrouping in itemsVideoListGrouping)
            {
                if (loadAllNew == true)
                {
                    ItemsVideoListGroupingOC.Add(itemGrouping);
                }
                else if (itemsVideoListGroupingLast < itemsVideoListGrouping.Count - cntAll)
                {
                    ItemsVideoListGroupingOC.Insert(0, itemGrouping);
                }

                foreach (VideoListItem item in itemGrouping.ToList())
                {
                    SetMarkColor(item);
                    // Each item is tested against the previous item count. With 5 items before and
                    // 6 now, only the first and newest item passes 5 < 6, and index 0 is replaced
                    // by its group so the view shows the changed group.
                    if (loadAllNew == false && videoListItemsLast < videoItems.Count - cnt)
                    {
                        ItemsVideoListGroupingOC[0] = itemGrouping;
                        ServiceFunctions.LogWriteLine("UpdateItemsAsync itemsVideoList.Insert at pos 0. ThumbFileName: " + item.ThumbFileName);
                    }
                    cnt++;
                }
                cntAll++;
            }

            // The next incremental pass compares against these counts.
            videoListItemsLast = cnt;
            itemsVideoListGroupingLast = cntAll;

            //Snapshot
            List<VideoListItem> snapshotItems = videoListItems.Where(item => DriveService.IsSnapshotFileName(item.VideoFileName)).ToList();
            List<VideoListGrouping> itemsSnapshotListGrouping = snapshotItems.OrderByDescending(item => item.DateTime)
                                                                             .GroupBy(item => item.DateTime.Date)
                                                                             .Select(itemGroup => new VideoListGrouping(itemGroup.Key, itemGroup, 4))
                                                                             .ToList();

            if (loadAllNew == true)
            {
                ItemsSnapshotListGroupingOC.Clear();
            }

            cntAll = 0;
            cnt = 0;
            foreach (VideoListGrouping itemGrouping in itemsSnapshotListGrouping)
            {
                if (loadAllNew == true)
                {
                    ItemsSnapshotListGroupingOC.Add(itemGrouping);
                }
                else if (itemsSnapshotListGroupingLast < itemsSnapshotListGrouping.Count - cntAll)
                {
                    ItemsSnapshotListGroupingOC.Insert(0, itemGrouping);
                }

                foreach (VideoListItem item in itemGrouping.ToList())
                {
                    SetMarkColor(item);
                    if (loadAllNew == false && snapshotListItemsLast < snapshotItems.Count - cnt)
                    {
                        ItemsSnapshotListGroupingOC[0] = itemGrouping;
                        ServiceFunctions.LogWriteLine("UpdateItemsAsync itemsSnapshotList.Insert at pos 0. ThumbFileName: " + item.ThumbFileName);
                    }
                    cnt++;
                }
                cntAll++;
            }

            snapshotListItemsLast = cnt;
            itemsSnapshotListGroupingLast = cntAll;

            OnUpdateItems?.Invoke(this, null);
            UpdateNoVideoText();

            // A stored motion notification is opened only when loadLocal is false and at least one
            // clip group exists.
            if (loadLocal == false && ItemsVideoListGroupingOC.Count > 0)
            {
                await DoActionAfterNotification(MotionOrBabyphoneEnum.Motion);
            }
        }

        /// <summary>
        /// Scans the receive folder on a pool thread. It adds one item per thumbnail whose name
        /// parses into a date and a device detail, deriving the clip or snapshot name from the
        /// thumbnail name. Other files and names that fail to parse are skipped. The list is filled
        /// on that thread, so callers await the task before reading it.
        /// </summary>
        private Task GetTumbListItemsFromLocalFileSystemAsync(List<VideoListItem> videoListItems)
        {
            return Task.Run(() =>
            {
                string folder = ServiceFunctionsDroid.GetLocalFolderReceive();
                string[] fileEntries = Directory.GetFiles(folder);
                foreach (string fileName in fileEntries)
                {
                    string mfileName = Path.GetFileName(fileName);

                    if (DriveService.IsThumbnailVideoFileName(mfileName))
                    {
                        DateTime dt = new DateTime();
                        string detail = "";
                        if (ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(mfileName, out dt, out detail))
                        {
                            VideoListItem listItem = new VideoListItem
                            {
                                Detail = detail,
                                Title = dt.ToString("H:mm"),
                                DateTime = dt,
                                VideoFileName = DriveService.GetVideoFileNameFromThumbFileName(mfileName),
                                ThumbFileName = mfileName
                            };
                            videoListItems.Add(listItem);
                        }
                    }
                    else if (DriveService.IsThumbnailShFileName(mfileName))
                    {
                        DateTime dt = new DateTime();
                        string detail = "";
                        if (ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(mfileName, out dt, out detail))
                        {
                            VideoListItem listItem = new VideoListItem
                            {
                                Detail = detail,
                                Title = dt.ToString("H:mm"),
                                DateTime = dt,
                                VideoFileName = DriveService.GetSnapshotFileNameFromThumbFileName(mfileName),
                                ThumbFileName = mfileName
                            };
                            videoListItems.Add(listItem);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Shows the empty-list text for the kind selected in OptVideoOrSnapshot and clears the
        /// text when that list has groups.
        /// </summary>
        internal void UpdateNoVideoText()
        {
            if (App.Instance.VideoListModelHolder.OptVideoOrSnapshot == VideoOrSnapshotEnum.video)
            {
                if (this.ItemsVideoListGroupingOC.Count == 0)
                {
                    VideoListLoadingText = App.Instance.GetTranslation("videoListLoadingText");
                }
                else
                {
                    VideoListLoadingText = "";
                }
            }
            else
            {
                if (this.ItemsSnapshotListGroupingOC.Count == 0)
                {
                    VideoListLoadingText = App.Instance.GetTranslation("snapshotListLoadingText");
                }
                else
                {
                    VideoListLoadingText = "";
                }
            }
        }

        /// <summary>
        /// Stored in ThumbFileName once a download brought no file. Such items are not queued again
        /// and get an empty thumbnail path.
        /// </summary>
        string notFoundOnServer = "Not_Found_On_Server";

        /// <summary>
        /// Called from VideoListItem.ThumbnailPathFileName while the path is empty. A thumbnail
        /// already in the receive folder is set at once. A missing one is queued under the lock on
        /// this, and the loader loop is woken with Monitor.Pulse. A null item does nothing.
        /// </summary>
        public void ActualItem(VideoListItem vli)
        {
            if (vli != null)
            {
                ServiceFunctions.LogWriteLine("ActualItem.ThumbFileName = " + vli.ThumbFileName);

                if (vli.ThumbFileName != notFoundOnServer)
                {
                    string localThumbPathFileName = ServiceFunctionsDroid.GetLocalFolderReceive() + vli.ThumbFileName;
                    if (!File.Exists(localThumbPathFileName))
                    {
                        lock (this)
                        {
                            queueThumbListItem.Enqueue(vli);

                            Monitor.Pulse(this);
                        }
                    }
                    else
                    {
                        vli.ThumbnailPathFileName = localThumbPathFileName;
                    }
                }
                else
                {
                    vli.ThumbnailPathFileName = "";
                }
            }
        }

        /// <summary>
        /// Written by Start and Stop and read by the loader loop on another thread.
        /// </summary>
        volatile bool abortThread;
        Task loadThumbsFromDriveThread;
        CancellationTokenSource loadThumbsFromDriveThreadTs;
        /// <summary>
        /// Shared by ActualItem and the loader loop. It is touched only inside lock (this), the
        /// same object that Monitor.Wait and Monitor.Pulse use.
        /// </summary>
        Queue<VideoListItem> queueThumbListItem = new Queue<VideoListItem>();

        /// <summary>
        /// Starts a loop that handles queued items one at a time. A missing thumbnail is downloaded
        /// and deleted again when its image height reads -1; a readable one has its path set on the
        /// main thread. An item that brings no file is marked notFoundOnServer, and the loop pauses
        /// 500 ms. With an empty queue, the loop waits on the monitor until ActualItem or
        /// StopLoadThumbsFromDriveThreadAsync pulses. Each call replaces the stored task and token
        /// source.
        /// </summary>
        public void StartLoadThumbsFromDriveThread()
        {
            abortThread = false;
            loadThumbsFromDriveThreadTs = new CancellationTokenSource();
            CancellationToken ct = loadThumbsFromDriveThreadTs.Token;

            loadThumbsFromDriveThread = Task.Run(async () =>
            {
                do
                {
                    VideoListItem vi = null;
                    lock (this)
                    {
                        if (queueThumbListItem.Count > 0)
                        {
                            vi = queueThumbListItem.Dequeue();
                        }
                    }

                    if (vi != null)
                    {
                        // Items whose path was set in the meantime, or that are already marked as
                        // not found, are skipped. Reading the path here goes through its getter,
                        // which calls ActualItem while the path is empty.
                        if (string.IsNullOrEmpty(vi.ThumbnailPathFileName) && vi.ThumbFileName != notFoundOnServer)
                        {
                            string localThumbPathFileName = ServiceFunctionsDroid.GetLocalFolderReceive() + vi.ThumbFileName;
                            if (!File.Exists(localThumbPathFileName))
                            {
                                string thumbFileName = await DriveService.Instance.DownloadFileFromDriveAsync(vi.ThumbFileName, false, null, true);
                                if (File.Exists(thumbFileName))
                                {
                                    //Check if the thumbnail from the drive is complete, if not, delete and download again later...
                                    var sizeEntscheidung = await ServiceFunctionsDroid.GetImageSizeAsync(thumbFileName);
                                    // Deleting the file leaves the item's path empty, so a later
                                    // read of the item queues it for another download.
                                    if (sizeEntscheidung.Height == -1)
                                    {
                                        File.Delete(thumbFileName);
                                    }
                                    else
                                    {
                                        // The path is set on the main thread because its setter
                                        // raises change events for bound views.
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            vi.ThumbnailPathFileName = thumbFileName;
                                        });
                                    }
                                }
                                else
                                {
                                    // The mark makes ActualItem set an empty path for this item
                                    // instead of queueing it again.
                                    vi.ThumbFileName = notFoundOnServer;
                                    ServiceFunctions.Sleep(500);
                                }
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    vi.ThumbnailPathFileName = localThumbPathFileName;
                                });
                            }
                        }
                    }
                    else
                    {
                        lock (this)
                        {
                            // The queue and the abort flag are checked again under the lock: a
                            // pulse given between the check above and this lock found nobody
                            // waiting and is lost.
                            if (queueThumbListItem.Count == 0 && abortThread == false)
                            {
                                ServiceFunctions.LogWriteLine("StartLoadPicsFromDriveThread Monitor.Wait");
                                // Monitor.Wait releases the lock while waiting and takes it back
                                // before returning, so the queue is checked again under the lock.
                                Monitor.Wait(this);
                                ServiceFunctions.LogWriteLine("StartLoadPicsFromDriveThread Monitor.Wait end");
                            }
                        }
                    }

                    ServiceFunctions.LogWriteLine("StartLoadPicsFromDriveThread loop this.abortThread=" + abortThread.ToString());
                } while (abortThread == false);

                ServiceFunctions.LogWriteLine("StartLoadPicsFromDriveThread aborted");
            }, ct);
        }

        /// <summary>
        /// Wakes the loader loop and waits on a pool thread for it to end. The running loop ends
        /// through abortThread; Cancel stops the task only if it has not started yet, and Wait then
        /// throws. Any exception here is logged, not passed on.
        /// </summary>
        public Task StopLoadThumbsFromDriveThreadAsync()
        {
            // Set the abort flag before pulsing, so the woken loop sees it at the while test and
            // exits instead of waiting again. It is set at once, not on the pool thread, so a
            // StartLoadThumbsFromDriveThread that follows (the page shown again) is not undone.
            abortThread = true;

            return Task.Run(() =>
            {
                try
                {
                    lock (this)
                    {
                        Monitor.Pulse(this);
                    }

                    loadThumbsFromDriveThreadTs.Cancel();
                    loadThumbsFromDriveThread.Wait();
                }
                catch (Exception e)
                {
                    ServiceFunctions.LogWriteLine("StopLoadThumbsFromDriveThread error: " + e.Message);
                }
            });
        }

        /// <summary>
        /// 100 * 1024 * 1024 = 104857600. It is the size limit for the receive folder and also the
        /// threshold for the low-memory warning.
        /// </summary>
        const long maxFileSize = 100 * 1024 * 1024;

        /// <summary>
        /// Sums the sizes of all files in the receive folder on a pool thread. Above maxFileSize,
        /// it deletes clips and snapshots, oldest creation time first, until the total drops below
        /// the limit. Files with other names count toward the total but are not deleted. Example:
        /// 120 MiB with three 10 MiB clips. Two deletions reach 100 MiB, which is not below the
        /// limit, so the third runs and the loop stops at 90 MiB.
        /// </summary>
        public Task DeleteOldFilesAsync()
        {
            return Task.Run(() =>
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                string folder = ServiceFunctionsDroid.GetLocalFolderReceive();
                if (!Directory.Exists(folder))
                {
                    return;
                }

                Dictionary<string, DateTime> files = new Dictionary<string, DateTime>();
                long fileLenOverAll = 0;
                string[] fileEntries = Directory.GetFiles(folder);
                foreach (string fileName in fileEntries)
                {
                    DateTime dt = File.GetCreationTime(fileName);
                    // Keys are full paths from Directory.GetFiles, so each file appears once.
                    files.Add(fileName, dt);

                    long fileLen = new FileInfo(fileName).Length;
                    fileLenOverAll += fileLen;
                }

                if (fileLenOverAll > maxFileSize)
                {
                    foreach (KeyValuePair<string, DateTime> kvp in files.OrderBy(i => i.Value))
                    {
                        // The size is read before deleting so it can be subtracted; a failed
                        // delete leaves the total as it was.
                        long fileLen = new FileInfo(kvp.Key).Length;

                        if (DriveService.IsVideoFileName(kvp.Key) || DriveService.IsSnapshotFileName(kvp.Key))
                        {
                            try
                            {
                                File.Delete(kvp.Key);

                                fileLenOverAll -= fileLen;
                            }
                            catch { }
                        }

                        if (fileLenOverAll < maxFileSize)
                            break;
                    }
                }

                sw.Stop();
                ServiceFunctions.LogWriteLine("DeleteOldFilesAsync uses ms: " + sw.ElapsedMilliseconds.ToString());
            });
        }
    }
}

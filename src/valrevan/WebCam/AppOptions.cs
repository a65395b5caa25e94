/*
 * Supplies the options screen's pieces: a template for day chips, a TimeSpan display converter, a
 * digits-only Entry behavior, and OptionsModel, the view model behind the screen. OptionsModel
 * keeps observable copies of the motion-detection timers and weekday flags for binding.
 * UpdateGlobalOptions fills those copies from a GlobalOptions object, and the add, delete and
 * day-select methods write each user change back into App.Instance.GlobalOptions. After every
 * change to the timer list, the list is re-sorted by start time and a next free start/stop window
 * is suggested. Timer and babyphone features ask for an in-app purchase before they take effect.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using System.Globalization;
using Plugin.InputKit.Shared.Controls;
using System.Collections.Generic;
using Android.Net;
using Microsoft.AspNet.SignalR.Client;
using Android.App;
using Android.Views;
using valrevan.WebCam.Controls;
using DLToolkit.Forms.Controls;
using System.Linq;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Services;
using System.ComponentModel;
using FM.WebSync.Subscribers;
using FM;

namespace valrevan.WebCam
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class Options : ContentPage2
    {
        /// <summary>
        /// Each item in the day list gets its own fresh Label built by this factory. The label and
        /// tap command bind to the item's properties by name, so renaming Txt, BackColor or
        /// Day_Tabbed on the item type breaks the binding silently instead of failing to compile.
        /// </summary>
        internal static DataTemplate CreateDayItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Xamarin.Forms.Label
                {
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    TextColor = Color.Black,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.HeadTruncation,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                label.SetBinding(Xamarin.Forms.Label.TextProperty, "Txt");
                label.SetBinding(VisualElement.BackgroundColorProperty, "BackColor");

                var tapGesture = new TapGestureRecognizer();
                // The tap runs whatever command the bound item exposes, so the label itself holds
                // no click logic and each day handles its own toggling.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "Day_Tabbed");
                label.GestureRecognizers.Add(tapGesture);

                return label;
            });
        }
    }

    /// <summary>
    /// This converter is one-way only, because ConvertBack throws, so it may only be used in OneWay
    /// bindings. A TimeSpan of 7 h 30 min shows as "07:30". The hh format takes only the hours
    /// component, so days are dropped: 1 day 2 h 5 min also shows as "02:05". Any value that is not
    /// a TimeSpan is passed through unchanged.
    /// </summary>
    public class TimeSpanToStringConverter : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is TimeSpan)
            {
                return ((TimeSpan)value).ToString(@"hh\:mm");
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The handler is static and keeps no state, so one behavior instance can be attached to
    /// several entries. Detaching unsubscribes the handler so the entry no longer holds a reference
    /// to it.
    /// </summary>
    public class NumericValidationBehavior : Behavior<Xamarin.Forms.Entry>
    {
        protected override void OnAttachedTo(Xamarin.Forms.Entry entry)
        {
            entry.TextChanged += OnEntryTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Xamarin.Forms.Entry entry)
        {
            entry.TextChanged -= OnEntryTextChanged;
            base.OnDetachingFrom(entry);
        }

        /// <summary>
        /// Writing Text from inside TextChanged raises TextChanged again. The second pass sees only
        /// digits and leaves the value as it is, so the recursion stops after one extra call. For
        /// example, "12a3" becomes "123". Empty or whitespace-only text is left untouched, so "  "
        /// stays as it is, but "1 2" becomes "12". char.IsDigit also accepts Unicode decimal digits
        /// from other scripts.
        /// </summary>
        static void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            if (!string.IsNullOrWhiteSpace(args.NewTextValue))
            {
                // A value counts as valid only if every character is a digit. Otherwise the
                // non-digits are dropped wherever they were typed.
                bool isValid = args.NewTextValue.ToCharArray().All(x => char.IsDigit(x)); //Make sure all characters are numbers
                ((Xamarin.Forms.Entry)sender).Text = isValid ? args.NewTextValue : new string(args.NewTextValue.Where(x => char.IsDigit(x)).ToArray());
            }
        }
    }

    public class OptionsModel : INotifyPropertyChanged
    {
        public ObservableCollection<Resolution> Resolutions { get; set; }
        public ObservableCollection<Compression> Compressions { get; set; }
        public ObservableCollection<TimerItem> MotionDetectionsOC { get; set; }
        public ObservableCollection<DayItem> ItemsDaysOC { get; set; }

        /// <summary>
        /// SetFromProgram lets code set RadioMotionOrBabyphone to 1, for example when loading saved
        /// values, without opening the babyphone purchase prompt.
        /// </summary>
        public bool OptionOpen { get; set; } = false;
        public bool SetFromProgram { get; set; } = false;

        // field
        private Resolution selectedResolution;

        public Resolution SelectedResolution
        {
            get => selectedResolution;
            set
            {
                if (value != selectedResolution)
                {
                    selectedResolution = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedResolution"));
                }
            }
        }

        /// <summary>
        /// Returns the first resolution in list order whose width is at most 640, not the largest
        /// such one. For example, widths [1920, 1280, 640, 320] give 640, while [320, 640] give
        /// 320. Returns null when no entry qualifies.
        /// </summary>
        public Resolution GetNormalResolution()
        {
            foreach(Resolution res in Resolutions)
            {
                if(res.Width <= 640)
                {
                    return res;
                }
            }
            return null;
        }
        private int radioMotionDetectionAction;
        public int RadioMotionDetectionAction
        {
            get => radioMotionDetectionAction;
            set
            {
                if (value != radioMotionDetectionAction)
                {
                    radioMotionDetectionAction = value;
               PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RadioMotionDetectionAction"));
                }
            }
        }

        private int radioCameraVersion;
        public int RadioCameraVersion
        {
            get => radioCameraVersion;
            set
            {
                if (value != radioCameraVersion)
                {
                    radioCameraVersion = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RadioCameraVersion"));
                }
            }
        }

        /// <summary>
        /// This property has no backing field. It reads and writes GlobalOptions.zoomReset through
        /// an int cast, so any integer is stored, even one that matches no ZoomResetEnum member.
        /// </summary>
        public int ZoomReset
        {
            get => (int)(App.Instance.GlobalOptions.zoomReset);
            set
            {
                if (value != (int)(App.Instance.GlobalOptions.zoomReset))
                {
                    App.Instance.GlobalOptions.zoomReset = (ZoomResetEnum)value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ZoomReset"));
                }
            }
        }

        private int radioMotionOrBabyphone;
        public int RadioMotionOrBabyphone
        {
            get => radioMotionOrBabyphone;
            set
            {
                if (value != radioMotionOrBabyphone)
                {
                    radioMotionOrBabyphone = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged.Invoke(this, new PropertyChangedEventArgs("RadioMotionOrBabyphone"));
                        // The purchase prompt only appears when the value is 1, at least one
                        // PropertyChanged subscriber exists, the value was not set from code and
                        // the babyphone product is not owned. The value stays 1 while the dialog
                        // is open.
                        if(value == 1 && !SetFromProgram)
                        {
                            if (!App.Instance.GlobalOptions.productBabyphonePurchased)
                            {
                                ServiceFunctions.MsgBox(App.Instance.GetTranslation("inAppMsgBoxTitle"), App.Instance.GetTranslation("inAppBabyphoneActivation"),
                                    App.Instance.GetTranslation("inAppButtonBuy"),
                                    App.Instance.GetTranslation("inAppButtonNotBuy"),
                                    async () =>
                                    {
                                        // If the purchase fails, or the user declines in the
                                        // second callback, the selection goes back to 0. That
                                        // re-enters this setter, raises the change and shows no
                                        // prompt, because the value is 0.
                                        var success = await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.lexiscam.babyphone");
                                        if (!success)
                                            RadioMotionOrBabyphone = 0;
                                    }, () => 
                                    { 
                                        RadioMotionOrBabyphone = 0;
                                    });
                            }
                        }
                    }
                }
            }
        } 

        private string lblMotionDetectionDescription;
        public string LblMotionDetectionDescription
        {
            get => lblMotionDetectionDescription;
            set
            {
                if (value != lblMotionDetectionDescription)
                {
                    lblMotionDetectionDescription = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblMotionDetectionDescription"));
                }
            }
        }

        private string lblProgress;
        public string LblProgress
        {
            get => lblProgress;
            set
            {
                if (value != lblProgress)
                {
                    lblProgress = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LblProgress"));
                }
            }
        }

        private bool btnDeleteIsEnable;
        public bool BtnDeleteIsEnable
        {
            get => btnDeleteIsEnable;
            set
            {
                if (value != btnDeleteIsEnable)
                {
                    btnDeleteIsEnable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnDeleteIsEnable"));
                }
            }
        }


        // field
        private Compression selectedCompression;

        public Compression SelectedCompression
        {
            get => selectedCompression;
            set
            {
                if (value != selectedCompression)
                {
                    selectedCompression = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedCompression"));
                }
            }
        }

        private string videoDuration;
        public string VideoDuration
        {
            get => videoDuration;
            set
            {
                if (value != videoDuration)
                {
                    videoDuration = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("VideoDuration"));
                }
            }
        }

        private string name;

        public string Name
        {
            get => name;
            set
            {
                if (value != name)
                {
                    name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name"));
                }
            }
        }
        private TimeSpan start;

        public TimeSpan Start
        {
            get => start;
            set
            {
                if (value != start)
                {
                    start = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Start"));
                }
            }
        }

        private TimeSpan stop;

        public TimeSpan Stop
        {
            get => stop;
            set
            {
                if (value != stop)
                {
                    stop = value;
                    // Any exception thrown by a Stop change handler is discarded here, so the new
                    // value is kept even if a subscriber fails.
                    try
                    {
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Stop"));
                    }
                    catch { }
                }
            }
        }

        public Rule Rule { get; internal set; }

        public DeviceInfo DeviceInfo { get; internal set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// MotionDetectionsOC must exist before SetStartTimePicker reads it. With an empty list,
        /// the suggested window starts as Start 01:00 and Stop 06:00.
        /// </summary>
        public OptionsModel()
        {
            MotionDetectionsOC = new ObservableCollection<TimerItem>();
            SetStartTimePicker();
            ItemsDaysOC = new ObservableCollection<DayItem>();

            Resolutions = new ObservableCollection<Resolution>();
            Compressions = new ObservableCollection<Compression>();

            BtnDeleteIsEnable = true;
        }

        /// <summary>
        /// Rebuilds both collections from the given options object rather than from
        /// App.Instance.GlobalOptions. The day items are added Monday to Sunday, and each ID is the
        /// key that SelectDay later switches on. The timers are then sorted and the suggested
        /// window is recomputed from the new list.
        /// </summary>
        internal void UpdateGlobalOptions(GlobalOptions go)
        {
            MotionDetectionsOC.Clear();
            foreach(OptionMotionDetectionTimer omdt in go.motionDetectionTimers)
            {
                MotionDetectionsOC.Add(new TimerItem() 
                {
                    Start = omdt.start,
                    Stop = omdt.stop
                });
            }
            ItemsDaysOC.Clear();
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("Mo"), ID = "Mo", Selected = go.dayMo });
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("Tu"), ID = "Tu", Selected = go.dayTu });
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("We"), ID = "We", Selected = go.dayWe });
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("Th"), ID = "Th", Selected = go.dayTh });
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("Fr"), ID = "Fr", Selected = go.dayFr });
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("Sa"), ID = "Sa", Selected = go.daySa });
            ItemsDaysOC.Add(new DayItem() { Txt = App.Instance.GetTranslation("Su"), ID = "Su", Selected = go.daySu });
            OrderMotionDetectionOC();
            SetStartTimePicker();
        }

        /// <summary>
        /// When the timer product is not owned, only the purchase prompt is shown and the method
        /// returns. The requested window is not added, even if the purchase then succeeds, so the
        /// user must add it again. Otherwise the window is added to the view list, which is
        /// re-sorted, and appended unsorted to GlobalOptions. Overlapping or duplicate windows are
        /// not checked.
        /// </summary>
        internal void AddMotionDetectionItem(TimeSpan start, TimeSpan stop)
        {
            if (!App.Instance.GlobalOptions.productTimerPurchased)
            {
                ServiceFunctions.MsgBox(App.Instance.GetTranslation("inAppMsgBoxTitle"), App.Instance.GetTranslation("inAppTimerActivation"),
                    App.Instance.GetTranslation("inAppButtonBuy"),
                    App.Instance.GetTranslation("inAppButtonNotBuy"),
                    async () =>
                    {
                        await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.webcam.timer");
                    }, null);
                return;
            }
            App.Instance.MyDeviceInfo.timerDeactivated = false;
            
            MotionDetectionsOC.Add(new TimerItem() { Start = start, Stop = stop });
            OrderMotionDetectionOC();
            SetStartTimePicker();
            App.Instance.GlobalOptions.motionDetectionTimers.Add(new OptionMotionDetectionTimer()
            {
                start = start,
                stop = stop
            });

            
        }

        /// <summary>
        /// Deleting works only while the SignalR connection is Connected. Otherwise a single-button
        /// notice is shown and nothing is deleted.
        /// </summary>
        internal void DeleteVideosAndSnapshots()
        {
            if(App.Instance.SignalRService.ConnectionState != ConnectionState.Connected)
            {
                ServiceFunctions.MsgBox(App.Instance.GetTranslation("msgBoxDeleteNoConntectionTitle"), App.Instance.GetTranslation("msgBoxDeleteNoConntectionText"),
                    App.Instance.GetTranslation("msgBoxDeleteNoConntectionOK"), "",
                    null);
                return;
            }
            ServiceFunctions.MsgBox(App.Instance.GetTranslation("msgBoxDeleteTitle"), App.Instance.GetTranslation("msgBoxDeleteText"),
                App.Instance.GetTranslation("msgBoxDeleteYes"), App.Instance.GetTranslation("msgBoxDeleteNo"),
                async() => 
                {
                    var activity = Xamarin.Essentials.Platform.CurrentActivity;
                    // The screen stays on while files are deleted and the list is refreshed. The
                    // flag is cleared only after both awaits finish, or one of them fails.
                    activity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                    BtnDeleteIsEnable = false;
                    try
                    {
                        // Each progress report from the delete call shows the translated
                        // "moveToRecycleBin" text followed by the reported item. The button is
                        // disabled again on every report, so nothing else can turn it back on
                        // before the finally block runs.
                        await DriveService.Instance.DeleteFilesAsync((str) =>
                        {
                            BtnDeleteIsEnable = false;
                            LblProgress = App.Instance.GetTranslation("moveToRecycleBin") + " " + str;
                        });
                        await App.Instance.VideoListModelHolder.UpdateItemsAsync(true, false);
                    }
                    finally
                    {
                        BtnDeleteIsEnable = true;
                        activity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                    }
                }, () => { });
        }

        /// <summary>
        /// The view item is removed by reference. In GlobalOptions, only the first entry whose
        /// start and stop both match is removed, so one of two identical windows remains. If no
        /// entry matches, Find yields null and the Remove call changes nothing.
        /// </summary>
        internal void DeleteMotionDetectionItem(TimerItem motionDetectionItem)
        {
            App.Instance.MyDeviceInfo.timerDeactivated = false;
            MotionDetectionsOC.Remove(motionDetectionItem);

            OrderMotionDetectionOC();

            SetStartTimePicker();

            OptionMotionDetectionTimer temOp = App.Instance.GlobalOptions.motionDetectionTimers.Find(o => o.start == motionDetectionItem.Start && o.stop == motionDetectionItem.Stop);
            App.Instance.GlobalOptions.motionDetectionTimers.Remove(temOp);
        }

        /// <summary>
        /// Copies the item's Selected flag into the GlobalOptions weekday field that matches its
        /// ID. An unknown ID changes no day, but it still clears timerDeactivated.
        /// </summary>
        internal void SelectDay(DayItem dayItem)
        {
            App.Instance.MyDeviceInfo.timerDeactivated = false;
            switch (dayItem.ID)
            {
                case "Mo":
                    App.Instance.GlobalOptions.dayMo = dayItem.Selected;
                    break;
                case "Tu":
                    App.Instance.GlobalOptions.dayTu = dayItem.Selected;
                    break;
                case "We":
                    App.Instance.GlobalOptions.dayWe = dayItem.Selected;
                    break;
                case "Th":
                    App.Instance.GlobalOptions.dayTh = dayItem.Selected;
                    break;
                case "Fr":
                    App.Instance.GlobalOptions.dayFr = dayItem.Selected;
                    break;
                case "Sa":
                    App.Instance.GlobalOptions.daySa = dayItem.Selected;
                    break;
                case "Su":
                    App.Instance.GlobalOptions.daySu = dayItem.Selected;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sorts in place so the same collection instance stays attached to its bindings. The
        /// sorted items are buffered first because OrderBy is lazy: clearing the source before
        /// enumerating it would leave nothing to add back. Items with equal start times keep their
        /// previous relative order.
        /// </summary>
        private void OrderMotionDetectionOC()
        {
            var sortedByStart = MotionDetectionsOC.OrderBy(o => o.Start);

            var myOC = new ObservableCollection<TimerItem>();
            foreach(TimerItem sbs in sortedByStart)
            {
                myOC.Add(sbs);
            }

            MotionDetectionsOC.Clear();
            foreach(TimerItem myItem in myOC)
            {
                MotionDetectionsOC.Add(myItem);
            }
        }

        /// <summary>
        /// Suggests the next window: Start is the latest Stop plus one hour, and Stop is Start plus
        /// five hours, each wrapped past midnight. For example, a latest stop of 22:30 gives Start
        /// 23:30 and Stop 28:30, which wraps to 04:30. A latest stop of 23:15 gives Start 00:15 and
        /// Stop 05:15. The maximum is taken over Stop values only, so a window ending at 02:00
        /// after midnight counts as 02:00.
        /// </summary>
        private void SetStartTimePicker()
        {
            TimeSpan maxTime = new TimeSpan(0, 0, 0);
            if (MotionDetectionsOC.Count > 0)
            {
                maxTime = MotionDetectionsOC.Max(o => o.Stop);
            }
            Start = maxTime + new TimeSpan(1, 0, 0);
            if (Start >= new TimeSpan(1, 0, 0, 0))
            {
                Start = TimeSpan.FromHours(Start.TotalHours - 24);
            }
            Stop = Start + new TimeSpan(5, 0, 0);
            if (Stop >= new TimeSpan(1, 0, 0, 0))
            {
                Stop = TimeSpan.FromHours(Stop.TotalHours - 24);
            }
        }

        /// <summary>
        /// Fills the collection of App.Instance.OptionsModelHolder rather than this instance's own
        /// collection, so it changes this object only when this object is that holder. It holds
        /// three fixed entries with IDs 1 to 3.
        /// </summary>
        public void UpdateCompressinList()
        {
            App.Instance.OptionsModelHolder.Compressions.Clear();
            App.Instance.OptionsModelHolder.Compressions.Add(new Compression() { ID = 1, Text = "Hight" });
            App.Instance.OptionsModelHolder.Compressions.Add(new Compression() { ID = 2, Text = "Middle" });
            App.Instance.OptionsModelHolder.Compressions.Add(new Compression() { ID = 3, Text = "Low" });
        }

        /// <summary>
        /// Copies each supported video resolution into a new Resolution object, again on the holder
        /// instance. A previously selected Resolution is not one of the new objects.
        /// </summary>
        public void UpdateResolutionList()
        {
            App.Instance.OptionsModelHolder.Resolutions.Clear();
            foreach (Resolution resolution in App.Instance.CameraResolutionsHolder.SupportedVideoResolutions)
            {
                App.Instance.OptionsModelHolder.Resolutions.Add(new Resolution() { Width = resolution.Width, Height = resolution.Height, FrameRate = resolution.FrameRate });
            }
        }

    }
}

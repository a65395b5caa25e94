/*
 * Serves as the bindable view model for one camera device tile. It combines state inherited from
 * DeviceInfoItemBase with properties for status, battery, detection mode, recording, mic,
 * amplifier, flash, night vision and zoom. Most setters raise PropertyChanged only on a real
 * change, and also raise the computed icon, opacity or label properties that depend on them, so
 * Xamarin.Forms bindings refresh together. Tap commands built in the constructor toggle motion
 * detection or recording and push the new value through App.Instance. LoadPinPanVideo lazily
 * creates a PinchPanVideo whose callbacks send zoom and pan values and toggle the overlay, and
 * setting MicOn also changes and sends AmpOn.
 */
using DLToolkit.Forms.Controls;
using Microsoft.AspNet.SignalR.Client;
using Rg.Plugins.Popup.Extensions;
using System;
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class DeviceInfoItem : DeviceInfoItemBase, INotifyPropertyChanged
    {
        /// <summary>
        /// In this class it is set only by the overlay toggle in LoadPinPanVideo, always together
        /// with OpaHidden. It is true while the overlay is dimmed and false while it is at full
        /// opacity.
        /// </summary>
        bool isNotClickable;
        public bool IsNotClickable
        {
            get => isNotClickable;
            set
            {
                if (value != isNotClickable)
                {
                    isNotClickable = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNotClickable)));
                }
            }
        }

        /// <summary>
        /// Starts at 0, so the first toggle from the PinchPanVideo callback takes the else branch
        /// and sets it to 1. That callback compares with == 1, so only an exact 1 counts as full
        /// opacity.
        /// </summary>
        float opaHidden;
        public float OpaHidden
        {
            get => opaHidden;
            set
            {
                if (value != opaHidden)
                {
                    opaHidden = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OpaHidden)));
                }
            }
        }

        /// <summary>
        /// The setters here often raise this several times per change: once for the property itself
        /// and once for each computed property derived from it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string name;
        private string deviceStatus;
        private int batteryCharche;        
        private float batteryTemperature;
        private MotionOrBabyphoneEnum motionOrBabyphone;
        /// <summary>
        /// Public and created at most once, by LoadPinPanVideo. It is null until that method has
        /// run.
        /// </summary>
        public PinchPanVideo pinchPanVideo;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (value != name)
                {
                    name = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Name"));
                    }
                }
            }
        }


        public string DeviceStatus
        {
            get
            {
                return deviceStatus;
            }
            set
            {
                if (value != deviceStatus)
                {
                    deviceStatus = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("DeviceStatus"));
                    }
                }
            }
        }



        /// <summary>
        /// Also raises BatterySource, whose icon is derived from this value and has no setter of
        /// its own.
        /// </summary>
        public int BatteryCharche
        {
            get
            {
                return batteryCharche;
            }
            set
            {
                if (value != batteryCharche)
                {
                    batteryCharche = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("BatteryCharche"));
                        PropertyChanged(this, new PropertyChangedEventArgs("BatterySource"));
                    }
                }
            }
        }

        /// <summary>
        /// Picks an icon by band: above 87 is full, 63 to 87 is three quarters, 38 to 62 is half,
        /// 13 to 37 is a quarter, and 12 or less (including negatives) is empty. Example: 62 fails
        /// &gt; 62 but passes &gt; 37, so the half icon is returned.
        /// </summary>
        public string BatterySource
        {
            get
            {
                if (BatteryCharche > 87)
                {
                    return "mobileFullBatteryicon.png";
                }
                else if (BatteryCharche > 62)
                {
                    return "mobileBattery75Percenticon.png";
                }
                else if (BatteryCharche > 37)
                {
                    return "mobileBattery50Percenticon.png";
                }
                else if (BatteryCharche > 12)
                {
                    return "mobileBattery25Percenticon.png";
                }
                else if (BatteryCharche <= 12)
                {
                    return "mobileEmptyBatteryicon.png";
                }
                else
                {
                    return "";
                }
            }
        }

        public float BatteryTemperature
        {
            get
            {
                return batteryTemperature;
            }
            set
            {
                if (value != batteryTemperature)
                {
                    batteryTemperature = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("BatteryTemperature"));
                    }
                }
            }
        }

        /// <summary>
        /// Plain auto-property: assigning it raises no PropertyChanged, so bindings are not told
        /// about new values.
        /// </summary>
        public MotionDetectionActionEnum MotionDetectionAction
        { get; set; }

        public MotionOrBabyphoneEnum MotionOrBabyphone
        {
            get
            {
                return motionOrBabyphone;
            }
            set
            {
                if (value != motionOrBabyphone)
                {
                    motionOrBabyphone = value;
                    if (PropertyChanged != null)
                    {
                        // Also notifies the dependent MotionSource and LblBtnDetection, since both
                        // the icon and the button caption change with the mode.
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionSource"));
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionOrBabyphone"));
                        PropertyChanged(this, new PropertyChangedEventArgs("LblBtnDetection"));
                    }
                }
            }
        }


        public string LblBtnDetection
        {
            get
            {
                // Only the Motion value gets the motion caption; every other mode value falls to
                // the babyphone caption. The translation is looked up afresh on each read.
                if (this.MotionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                {
                    return App.Instance.GetTranslation("lblBtnMotionDetection");
                }
                else
                {
                    return App.Instance.GetTranslation("lblBtnBabyphoneDetection");
                }
            }
        }


        public ICommand MotionDetection_Tabbed
        { get; set; }

        public ICommand Rec_Tabbed
        { get; set; }

        public DeviceInfoItem(DeviceInfo deviceInfo)
        {
            // DeviceInfo is declared on the base class, and the commands below read the inherited
            // DeviceName when sending.
            this.DeviceInfo = deviceInfo;
            //  pogrammaticaly binding of commands  
            MotionDetection_Tabbed = new Command((param) =>
            {
                // Checks the backing field behind MotionIsEnabled, so a tap while disabled does
                // nothing at all: no sound, no toggle and no message.
                if (motionIsEnabled)
                {
                    ServiceFunctionsDroid.PlayClickSound();
                    this.MotionDetection = !this.MotionDetection;
                    // Sends the value after toggling, so the value sent matches the state the tile
                    // now shows.
                    App.Instance.SendUpdateDeviceInfoMotionDetection(this.DeviceName, MotionDetection);
                }
            });

            Rec_Tabbed = new Command((param) =>
            {
                // Uses the same kind of gate as above, with the field behind RecEnabled;
                // RecOpacity dims the button by the same flag.
                if (recEnabled)
                {
                    ServiceFunctionsDroid.PlayClickSound();
                    this.Record = !this.Record;
                    // Record already holds the toggled value here, so the message and RecSource
                    // agree.
                    App.Instance.SendUpdateDeviceInfoRecord(this.DeviceName, Record);
                }

            });
        }

        /// <summary>
        /// Builds the pinch-and-pan video control for this device, on the first call only. It hands
        /// the control this item plus three callbacks: one reports zoom and pan through
        /// App.Instance with a send flag supplied by the control, one sends them asynchronously
        /// through the SignalR service to its current group, and one toggles the overlay state.
        /// Later calls return without using gridMain.
        /// </summary>
        public void LoadPinPanVideo(Grid gridMain)
        {
            if (pinchPanVideo == null)
            {
                pinchPanVideo = new PinchPanVideo(
                   this,
                   (send) =>
                   {
                       // Reads Zoom, TransX and TransY at call time, so the values sent are
                       // whatever the properties hold at that moment. Zoom is narrowed from double
                       // to float.
                       App.Instance.SendUpdateDeviceInfoZoom(this.DeviceName, (float)this.Zoom, this.TransX, this.TransY, send);
                   },
                   async () =>
                   {
                       // Awaited inside the callback. The group comes from
                       // SignalRService.GroupName at the time of the call.
                       await App.Instance.SignalRService.SendZoomAsync(App.Instance.SignalRService.GroupName, this.DeviceName, (float)this.Zoom, TransX, TransY);
                   },
                   () =>
                   {
                       // Toggles between two states: opacity 1 and clickable, or App.OpaHidden and
                       // not clickable. Starting from the default 0, the first call yields 1 with
                       // IsNotClickable false, and the next yields App.OpaHidden with true.
                       if (this.OpaHidden == 1)
                       {
                           this.OpaHidden = App.OpaHidden;
                           this.IsNotClickable = true;
                       }
                       else
                       {
                           this.OpaHidden = 1;
                           this.IsNotClickable = false;
                       }
                   }
               );
                // Ini takes the grid and is called before SetLastValues; both run only when the
                // control has just been created.
                pinchPanVideo.Ini(gridMain);
                pinchPanVideo.SetLastValues();

            }
        }

        private string lblResolution;
        public string LblResolution
        {
            get
            {
                return lblResolution;
            }
            set
            {
                if (value != lblResolution)
                {
                    lblResolution = value;

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblResolution"));
                    }
                }
            }
        }

        /// <summary>
        /// Raises MotionSource too, since the icon shows active or inactive from this flag.
        /// MotionDetection_Tabbed flips this property and then sends it.
        /// </summary>
        private bool motionDetection;
        public bool MotionDetection
        {
            get
            {
                return motionDetection;
            }
            set
            {
                if (value != motionDetection)
                {
                    motionDetection = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionDetection"));
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionSource"));
                    }
                }
            }
        }

        private bool circProgressVisible;
        public bool CircProgressVisible
        {
            get
            {
                return circProgressVisible;
            }
            set
            {
                if (value != circProgressVisible)
                {
                    circProgressVisible = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("CircProgressVisible"));
                    }
                }
            }
        }

        /// <summary>
        /// Has no setter; MotionIsEnabled raises this name, so the button dims to 0.5 whenever taps
        /// on it are ignored.
        /// </summary>
        public double MotionOpacity
        {
            get
            {
                if (this.MotionIsEnabled)
                {
                    return 1;
                }
                else
                {
                    return 0.5;
                }
            }
        }

        private bool motionIsEnabled;
        public bool MotionIsEnabled
        {
            get
            {
                return motionIsEnabled;
            }
            set
            {
                if (value != motionIsEnabled)
                {
                    motionIsEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionIsEnabled"));
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionOpacity"));
                    }
                }
            }
        }


        private string lblMotionDetectionDescription;
        public string LblMotionDetectionDescription
        {
            get
            {
                return lblMotionDetectionDescription;
            }
            set
            {
                if (value != lblMotionDetectionDescription)
                {
                    lblMotionDetectionDescription = value;

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblMotionDetectionDescription"));
                    }
                }
            }
        }

        private string lblMotionDetectionPercent;
        public string LblMotionDetectionPercent
        {
            get
            {
                return lblMotionDetectionPercent;
            }
            set
            {
                if (value != lblMotionDetectionPercent)
                {
                    lblMotionDetectionPercent = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblMotionDetectionPercent"));
                    }
                }
            }
        }

        /// <summary>
        /// Chooses one of four icons from two inputs: the mode picks motion or babyphone art, and
        /// MotionDetection picks active or inactive. Example: babyphone mode with detection off
        /// gives babyphone.png.
        /// </summary>
        public string MotionSource
        {
            get
            {
                if (this.MotionOrBabyphone == MotionOrBabyphoneEnum.Motion)
                {
                    if (this.MotionDetection)
                    {
                        return "motionActive.png";
                    }
                    else
                    {
                        return "motionInactive.png";
                    }
                }
                else
                {
                    if (this.MotionDetection)
                    {
                        return "babyphoneActive.png";
                    }
                    else
                    {
                        return "babyphone.png";
                    }
                }
            }
        }

        private bool shIsEnabled;
        public bool ShIsEnabled
        {
            get
            {
                return shIsEnabled;
            }
            set
            {
                if (value != shIsEnabled)
                {
                    shIsEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ShIsEnabled"));
                    }
                }
            }
        }

        /// <summary>
        /// Read-only like the other opacity properties: it is 1 when enabled and 0.5 otherwise, and
        /// the MicOnEnabled setter refreshes it.
        /// </summary>
        public double MicOnOpacity
        {
            get
            {
                if (this.MicOnEnabled)
                {
                    return 1;
                }
                else
                {
                    return 0.5;
                }
            }
        }

        public double FlashOnOpacity
        {
            get
            {
                if (this.FlashOnEnabled)
                {
                    return 1;
                }
                else
                {
                    return 0.5;
                }
            }
        }

        /// <summary>
        /// Follows the same 1 or 0.5 rule, driven by RecEnabled, the flag that also gates
        /// Rec_Tabbed.
        /// </summary>
        public double RecOpacity
        {
            get
            {
                if (this.RecEnabled)
                {
                    return 1;
                }
                else
                {
                    return 0.5;
                }
            }
        }

        private bool recEnabled;
        public bool RecEnabled
        {
            get
            {
                return recEnabled;
            }
            set
            {
                if (value != recEnabled)
                {
                    recEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("RecEnabled"));
                        PropertyChanged(this, new PropertyChangedEventArgs("RecOpacity"));
                    }
                }
            }
        }


        /// <summary>
        /// Refreshed through the Record setter, which raises this name alongside its own.
        /// </summary>
        public string RecSource
        {
            get
            {
                if (this.Record)
                {
                    return "recActive.png";
                }
                else
                {
                    return "rec.png";
                }
            }
        }

        private bool record;
        public bool Record
        {
            get
            {
                return record;
            }
            set
            {
                // Also raises RecSource. Rec_Tabbed toggles this property before sending the new
                // value.
                if (value != record)
                {
                    record = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Record"));
                        PropertyChanged(this, new PropertyChangedEventArgs("RecSource"));
                    }
                }
            }
        }

        private bool micOnEnabled;
        /// <summary>
        /// Only drives MicOnOpacity; the MicOn setter does not check it in this class.
        /// </summary>
        public bool MicOnEnabled
        {
            get
            {
                return micOnEnabled;
            }
            set
            {
                if (value != micOnEnabled)
                {
                    micOnEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MicOnEnabled"));
                        PropertyChanged(this, new PropertyChangedEventArgs("MicOnOpacity"));
                    }
                }
            }
        }


        /// <summary>
        /// Holds the AmpOn value saved when the mic was turned on; it starts false.
        /// </summary>
        private bool lastAmp;
        private bool micOn;
        public bool MicOn
        {
            get
            {
                return micOn;
            }
            set
            {
                // All side effects sit inside this check, so assigning the current value neither
                // touches AmpOn nor sends anything.
                if (value != micOn)
                {
                    micOn = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MicOn"));
                        PropertyChanged(this, new PropertyChangedEventArgs("MicSource"));
                    }

                    // The mic and the amplifier exclude each other, whether or not a view is bound.
                    // Turning the mic on saves AmpOn, forces it off and locks its button. Turning
                    // the mic off unlocks the button and restores the saved value.
                    if (value)
                    {
                        this.BtnAmpIsEnabled = false;
                        // Must come before AmpOn is forced off; in the other order the saved value
                        // would always be false.
                        this.lastAmp = this.AmpOn;
                        this.AmpOn = false;
                    }
                    else
                    {
                        this.BtnAmpIsEnabled = true;
                        this.AmpOn = lastAmp;
                    }

                    // Sent on every mic change, carrying AmpOn after it was forced off or
                    // restored. Example: with AmpOn true, turning the mic on sets lastAmp true and
                    // AmpOn false, and false is sent. Turning the mic off makes AmpOn true again,
                    // and true is sent.
                    App.Instance.SendUpdateDeviceInfoAmpOn(this.DeviceName, AmpOn);
                }
            }
        }


        /// <summary>
        /// Derived from MicOn and refreshed by its setter, which raises this name before the
        /// amplifier state changes.
        /// </summary>
        public string MicSource
        {
            get
            {
                if (this.MicOn)
                {
                    return "micActive.png";
                }
                else
                {
                    return "mic.png";
                }
            }
        }

        private bool optionEnabled;
        public bool OptionEnabled
        {
            get
            {
                return optionEnabled;
            }
            set
            {
                if (value != optionEnabled)
                {
                    optionEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("OptionEnabled"));
                    }
                }
            }
        }

        private bool flashOnEnabled;
        public bool FlashOnEnabled
        {
            get
            {
                return flashOnEnabled;
            }
            set
            {
                if (value != flashOnEnabled)
                {
                    flashOnEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("FlashOnEnabled"));
                        PropertyChanged(this, new PropertyChangedEventArgs("FlashOnOpacity"));
                    }
                }
            }
        }

        private bool flashOn;
        /// <summary>
        /// Raises FlashSource so the flash icon follows. Unlike Record and MotionDetection, no
        /// command here sends this value.
        /// </summary>
        public bool FlashOn
        {
            get
            {
                return flashOn;
            }
            set
            {
                if (value != flashOn)
                {
                    flashOn = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("FlashOn"));
                        PropertyChanged(this, new PropertyChangedEventArgs("FlashSource"));
                    }
                }
            }
        }

        public string FlashSource
        {
            get
            {
                if (this.FlashOn)
                {
                    return "flashActive.png";
                }
                else
                {
                    return "flash.png";
                }
            }
        }

        /// <summary>
        /// TransX, TransY and ZoomMax override base members as plain auto-properties, so setting
        /// them raises no PropertyChanged. A new ZoomMax reaches LblZoom only when Zoom is next
        /// assigned.
        /// </summary>
        public override float TransX
        {
            get; set;
        }

        public override float TransY
        {
            get; set;
        }

        public override float ZoomMax
        {
            get; set;
        }

        public string ZoomMultiplicator
        {
            get; set;
        }

        public double ZoomSetFromCode
        {
            get; set;
        }

        double zoom;
        public override double Zoom
        {
            get
            {
                return zoom;
            }
            set
            {

                // Maps Zoom, treated as a percent from 0 to 100, onto the range 1 to ZoomMax, with
                // one decimal and an X suffix. Example: with ZoomMax 4 and value 50, 50 / 100 * 3
                // + 1 = 2.5, giving 2.5X. Value 0 gives 1.0X and 100 gives 4.0X.
                LblZoom = string.Format("{0:0.0}{1}", (float)(value / 100 * (ZoomMax - 1d)) + 1f, "X");

                // The label is rebuilt before this check. Reassigning an unchanged zoom therefore
                // still refreshes LblZoom after ZoomMax has changed, while the Zoom notification
                // itself is skipped.
                if (value != zoom)
                {
                    zoom = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Zoom"));
                    }
                }
            }
        }

        string lblZoom;
        public string LblZoom
        {
            get
            {
                return lblZoom;
            }
            set
            {
                if (value != lblZoom)
                {
                    lblZoom = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("LblZoom"));
                    }
                }
            }
        }

        bool isEnabledZoom;
        public bool IsEnabledZoom
        {
            get
            {
                return isEnabledZoom;
            }
            set
            {
                if (value != isEnabledZoom)
                {
                    isEnabledZoom = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("IsEnabledZoom"));
                    }
                }
            }
        }

        NightVisionEnum nightVision2;
        public NightVisionEnum NightVision2
        {
            get
            {
                return nightVision2;
            }
            set
            {
                if (value != nightVision2)
                {
                    nightVision2 = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NightVision2)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BtnNightVisionIconSource)));
                }
            }                
        }

        public string BtnNightVisionIconSource
        {
            get
            {
                // Switches on the backing field. NightVision2 raises this name on each change, so
                // the icon follows the mode.
                switch (nightVision2)
                {
                    case NightVisionEnum.on:
                        return "nightvisionActive.png";

                    case NightVisionEnum.auto:
                        return "nightvisionAuto.png";

                    case NightVisionEnum.off:
                        return "nightvision.png";

                    default:
                        break;
                }
                // Reached for any enum value other than on, auto and off, giving a null image
                // source.
                return null;
            }
        }

        /// <summary>
        /// Starts enabled, unlike most flags here, which start at their default false.
        /// </summary>
        bool btnNightVisionIsEnabled = true;
        public bool BtnNightVisionIsEnabled
        {
            get => btnNightVisionIsEnabled;
            set
            {
                if(value != btnNightVisionIsEnabled)
                {
                    btnNightVisionIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BtnNightVisionIsEnabled)));
                }
            }
        }


        bool ampOn;
        public bool AmpOn
        {
            get
            {
                return ampOn;
            }
            set
            {
                if (value != ampOn)
                {
                    ampOn = value;
                    // Also raises BtnAmpIconSource. The MicOn setter assigns this property, so
                    // these notifications also fire from there.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AmpOn)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BtnAmpIconSource)));
                }
            }
        }

        public string BtnAmpIconSource
        {
            get
            {
                if (ampOn)
                {
                    return "earActive.png";
                }
                else
                {
                    return "ear.png";
                }
            }
        }

        /// <summary>
        /// Starts true. In this class only MicOn changes it: false while the mic is on and true
        /// after it is turned off.
        /// </summary>
        bool btnAmpIsEnabled = true;
        public bool BtnAmpIsEnabled
        {
            get => btnAmpIsEnabled;
            set
            {
                if (value != btnAmpIsEnabled)
                {
                    btnAmpIsEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BtnAmpIsEnabled)));
                }
            }
        }

        Color connectionTextColor;
        public Color ConnectionTextColor
        {
            get
            {
                return connectionTextColor;
            }
            set
            {
                // Color is a struct, so this compares color values rather than references.
                if (value != connectionTextColor)
                {
                    connectionTextColor = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ConnectionTextColor"));
                    }
                }
            }
        }

        Color connectionColor;
        public Color ConnectionColor
        {
            get
            {
                return connectionColor;
            }
            set
            {
                if (value != connectionColor)
                {
                    connectionColor = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ConnectionColor"));
                    }
                }
            }
        }

        public bool LicenseTimeOver
        {
            // Plain auto-property with no notification.
            get; set;
        }

        ImageSource connectionThumbnailStream;
        public ImageSource ConnectionThumbnailStream
        {
            get
            {
                return connectionThumbnailStream;
            }
            set
            {
                // Has no equality check: every assignment raises the event, even when the same
                // ImageSource is set again.
                connectionThumbnailStream = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("ConnectionThumbnailStream"));
                }
            }
        }

        double motionDetectionSensitivity;
        public double MotionDetectionSensitivity
        {
            get
            {
                return motionDetectionSensitivity;
            }
            set
            {
                // The percent label is refreshed only inside this check, so it stays null until
                // the first non-zero sensitivity is set.
                if (value != motionDetectionSensitivity)
                {
                    

                    motionDetectionSensitivity = value;
                    // Fills LblMotionDetectionPercent with the whole-number part of value, because
                    // (int)(value * 100) / 100 is integer division. Example: 42.7 gives 4270, then
                    // 42, shown as 42%.
                    LblMotionDetectionPercent = ((int)(value * 100)/100).ToString() + "%";

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MotionDetectionSensitivity"));
                    }
                }
            }
        }
    }
}

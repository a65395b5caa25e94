/*
 * Static Android helpers for the shared app code: typed settings kept in one private
 * SharedPreferences file, package version and signature lookups, device naming, image sizing,
 * screen and density conversions, battery level and ambient temperature readings, sound playback,
 * app restart and exit, and folder paths for recordings. Most helpers reach Android through
 * Platform.CurrentActivity, so an activity must be current when they are called. Several members
 * create objects on first use and keep them in static fields for the life of the process: the
 * window manager, sensor listener, media players and folder paths. Later calls reuse these and
 * skip creation and directory checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Telephony;
using Android.Util;
using Android.Views;
using Java.IO;
using Java.Util;
using valrevan.WebCam.Droid;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using File = System.IO.File;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;
using Size = System.Drawing.Size;
using Environment = System.Environment;
using Application = Xamarin.Forms.Application;

namespace valrevan.WebCam
{
    public class ServiceFunctionsDroid
    {
        /// <summary>
        /// Name of the SharedPreferences file used by every SaveSetting and GetSetting overload;
        /// changing it makes previously saved settings unreachable.
        /// </summary>
        private const string AppName = "MyApp";
        /// <summary>
        /// Filled by GetWindowManager on its first call; being public, it can also be set or read
        /// directly from elsewhere.
        /// </summary>
        public static IWindowManager windowManager;
        /// <summary>
        /// Sensor callback that keeps only the most recent ambient temperature reading, which
        /// GetBatteryTemperature polls.
        /// </summary>
        public class SensorAmbientTemperatureListener : Java.Lang.Object, Android.Hardware.ISensorEventListener
        {
            /// <summary>
            /// Starts at -100, the same value GetBatteryTemperature returns on error, so callers
            /// see -100 until the first sensor event arrives.
            /// </summary>
            public float Ambient_temperature { get; set; } = -100;

            public void OnSensorChanged(Android.Hardware.SensorEvent evt)
            {
                try
                {
                    // The ambient temperature sensor reports a single value; an exception here
                    // leaves the previous reading in place.
                    Ambient_temperature = evt.Values[0];
                }
                catch
                {
                }
            }

            public void OnAccuracyChanged(Android.Hardware.Sensor sensor, Android.Hardware.SensorStatus sensorStatus)
            {
            }
        }

        /// <summary>
        /// Created with sensorManager on the first GetBatteryTemperature call; stays null when the
        /// device has no ambient temperature sensor.
        /// </summary>
        private static SensorAmbientTemperatureListener sal;
        private static Android.Hardware.SensorManager sensorManager;
        /// <summary>
        /// Created lazily by PlayShutterClick and PlayNotifyClick and reused, so each sound is
        /// loaded once per process.
        /// </summary>
        private static MediaPlayer shootMP, notifyMP;
        /// <summary>
        /// This field and localFolderTranscode, localFolderSend, localFolderTemp and
        /// localFolderTest cache the paths returned by the matching GetLocalFolder methods; each
        /// cached path ends with a slash, so callers can append a file name directly.
        /// </summary>
        private static string localFolderReceive;
        public const string tempVideoRecFileNameWithoutExtension = "temprec_video";
        public const string tempVideoRecFileNameExtension = ".mkv";
        /// <summary>
        /// Resolves to temprec_video.mkv; GetTempVideoPathFilename places it in the MyVideos
        /// folder.
        /// </summary>
        public const string tempVideoRecFileName = tempVideoRecFileNameWithoutExtension + tempVideoRecFileNameExtension;
        public const string tempAudioRecFileNameWithoutExtension = "temprec_audio";
        public const string tempAudioRecFileNameExtension = ".pcm";
        /// <summary>
        /// Resolves to temprec_audio.pcm; GetTempAudioPathFilename places it in the MyVideos
        /// folder.
        /// </summary>
        public const string tempAudioRecFileName = tempAudioRecFileNameWithoutExtension + tempAudioRecFileNameExtension;
        private static string localFolderTranscode, localFolderSend;
        private static string localFolderTemp;
        private static string localFolderTest;

        /// <summary>
        /// Each SaveSetting overload opens the private preferences file, stores one typed value
        /// under key and commits synchronously, so the value is on disk when the method returns.
        /// Reading a key back through a GetSetting overload of a different type makes Android throw
        /// ClassCastException.
        /// </summary>
        public static void SaveSetting(string key, string value)
        {
            var prefsEditor = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private).Edit();
            prefsEditor.PutString(key, value);
            prefsEditor.Commit();
        }

        public static void SaveSetting(string key, long value)
        {
            var prefsEditor = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private).Edit();
            prefsEditor.PutLong(key, value);
            prefsEditor.Commit();
        }

        public static void SaveSetting(string key, float value)
        {
            var prefsEditor = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private).Edit();
            prefsEditor.PutFloat(key, value);
            prefsEditor.Commit();
        }

        public static void SaveSetting(string key, int value)
        {
            var prefsEditor = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private).Edit();
            prefsEditor.PutInt(key, value);
            prefsEditor.Commit();
        }

        public static void SaveSetting(string key, bool value)
        {
            var prefsEditor = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private).Edit();
            prefsEditor.PutBoolean(key, value);
            prefsEditor.Commit();
        }

        /// <summary>
        /// Each GetSetting overload falls back when the key is absent: null for string, -1 for
        /// long, float and int, and false for bool. A stored -1 or false therefore reads the same
        /// as a missing key.
        /// </summary>
        public static void GetSetting(string key, out string value)
        {
            var prefs = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private);
            value = prefs.GetString(key, null);
        }

        public static void GetSetting(string key, out long value)
        {
            var prefs = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private);
            value = prefs.GetLong(key, -1);
        }

        public static void GetSetting(string key, out float value)
        {
            var prefs = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private);
            value = prefs.GetFloat(key, -1);
        }

        public static void GetSetting(string key, out int value)
        {
            var prefs = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private);
            value = prefs.GetInt(key, -1);
        }

        public static void GetSetting(string key, out bool value)
        {
            var prefs = Platform.CurrentActivity.GetSharedPreferences(AppName, FileCreationMode.Private);
            value = prefs.GetBoolean(key, false);
        }

        /// <summary>
        /// Date.Time is milliseconds since the Unix epoch, so the conversion goes through
        /// FromUnixTime.
        /// </summary>
        public static DateTime GetDateTime(Date date)
        {
            return FromUnixTime(date.Time);
        }

        /// <summary>
        /// Adds the milliseconds to the UTC epoch and returns a DateTime with Kind Utc. For
        /// example, 86,400,000 gives midnight one day after the epoch, and negative values fall
        /// before it.
        /// </summary>
        public static DateTime FromUnixTime(long unixTimeMillis)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddMilliseconds(unixTimeMillis);
        }

        /// <summary>
        /// Reads the signing certificates of this app's own package from the package manager.
        /// </summary>
        public static IList<Android.Content.PM.Signature> GetSignatures()
        {
            return Platform.CurrentActivity.PackageManager.GetPackageInfo(Platform.CurrentActivity.PackageName,
                Android.Content.PM.PackageInfoFlags.Signatures).Signatures;
        }

        /// <summary>
        /// Joins the first two dot-separated parts of the version name into an integer, so version
        /// 2.15.3 gives 215. The version name needs at least one dot: a null from GetVersion or a
        /// name without a dot throws.
        /// </summary>
        public static int GetCompatVersion()
        {
            var ver = GetVersion();
            var verParts = ver.Split('.');
            return int.Parse(verParts[0] + verParts[1]);
        }

        /// <summary>
        /// Returns the VersionName of this package, or logs and returns null when the package
        /// manager cannot find it.
        /// </summary>
        public static string GetVersion()
        {
            try
            {
                var activity = Platform.CurrentActivity;
                return activity.PackageManager.GetPackageInfo(activity.PackageName, 0).VersionName;
            }
            catch (Android.Content.PM.PackageManager.NameNotFoundException e)
            {
                ServiceFunctions.LogWriteLine("GetVersion " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Combines Build.Manufacturer and Build.Model: manufacturer "acme" with model "X1 plus"
        /// gives "Acme X1 plus". A model that already starts with the manufacturer is returned
        /// alone, run through Capitalize. The StartsWith check is case-sensitive.
        /// </summary>
        public static string GetDeviceName()
        {
            var manufacturer = Android.OS.Build.Manufacturer;
            var model = Android.OS.Build.Model;
            if (model.StartsWith(manufacturer))
            {
                return Capitalize(model);
            }

            return Capitalize(manufacturer) + " " + model;
        }

        /// <summary>
        /// Uppercases the first letter at the start and after any whitespace, and copies every
        /// other character unchanged, so "acme phone" becomes "Acme Phone". Non-letters before a
        /// word's first letter keep the flag set, so "-x y" becomes "-X Y". Null and empty input
        /// come back as given.
        /// </summary>
        private static string Capitalize(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            var arr = str.ToCharArray();
            var capitalize = true;
            var newStr = "";
            foreach (var c in arr)
            {
                if (capitalize && char.IsLetter(c))
                {
                    newStr += char.ToUpper(c);
                    capitalize = false;
                }
                else
                {
                    if (char.IsWhiteSpace(c))
                    {
                        capitalize = true;
                    }

                    newStr += c;
                }
            }

            return newStr;
        }

        /// <summary>
        /// Decodes the whole bitmap only to read its dimensions; returns -1 by -1 when the file
        /// cannot be decoded.
        /// </summary>
        public static async Task<Size> GetImageSizeAsync(string pathFileName)
        {
            var imageBitmap = await BitmapFactory.DecodeFileAsync(pathFileName);
            if (imageBitmap == null)
            {
                return new Size(-1, -1);
            }

            return new Size(imageBitmap.Width, imageBitmap.Height);
        }

        /// <summary>
        /// Same as the path overload but reads from an in-memory buffer; a null buffer also yields
        /// -1 by -1.
        /// </summary>
        public static async Task<Size> GetImageSizeAsync(byte[] jpgBuf)
        {
            if (jpgBuf == null)
            {
                return new Size(-1, -1);
            }

            var imageBitmap = await BitmapFactory.DecodeStreamAsync(new MemoryStream(jpgBuf));
            if (imageBitmap == null)
            {
                return new Size(-1, -1);
            }

            return new Size(imageBitmap.Width, imageBitmap.Height);
        }

        /// <summary>
        /// The stream factory runs each time the image source loads. A null thumbnail therefore
        /// resolves to the embedded placeholder at load time, and every load gets a fresh
        /// MemoryStream over the same array.
        /// </summary>
        public static ImageSource GetImageSource(byte[] jpgThumb)
        {
            return ImageSource.FromStream(() =>
            {
                if (jpgThumb == null)
                {
                    var name = "valrevan.WebCam.embedded.noThumb.png";
                    return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                }
                else
                {
                    return new MemoryStream(jpgThumb);
                }
            });
        }

        /// <summary>
        /// Fetches the window service from the current activity once and caches it in
        /// windowManager.
        /// </summary>
        public static IWindowManager GetWindowManager()
        {
            if (windowManager == null)
            {
                windowManager = Platform.CurrentActivity.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
            }
            return windowManager;
        }

        /// <summary>
        /// Fills a DisplayMetrics from the default display of the cached window manager.
        /// </summary>
        private static DisplayMetrics GetDisplaymetrics()
        {
            var realmetrics = new DisplayMetrics();
            GetWindowManager().DefaultDisplay.GetMetrics(realmetrics);
            return realmetrics;
        }

        /// <summary>
        /// Converts the main page size from Forms units to pixels by multiplying by display
        /// density, so a 400 by 800 page at density 2.5 gives 1000 by 2000. MainPage must already
        /// be laid out, because its Width and Height are -1 before layout.
        /// </summary>
        public static Size ScreenSizePixel => new Size(
            (int)(Application.Current.MainPage.Width * Platform.CurrentActivity.Resources.DisplayMetrics.Density),
            (int)(Application.Current.MainPage.Height * Platform.CurrentActivity.Resources.DisplayMetrics.Density));

        /// <summary>
        /// Converts the pixel height back to density-independent units after subtracting half a
        /// pixel: 2000 px at density 2.5 gives 799.8.
        /// </summary>
        public static double ScreenHeight
        {
            get
            {
                var height = ScreenSizePixel.Height;
                double density = Platform.CurrentActivity.Resources.DisplayMetrics.Density;
                return (height - 0.5f) / density;
            }
        }

        /// <summary>
        /// Applies the same conversion as ScreenHeight to the width.
        /// </summary>
        public static double ScreenWidth
        {
            get
            {
                var width = ScreenSizePixel.Width;
                double density = Platform.CurrentActivity.Resources.DisplayMetrics.Density;
                return (width - 0.5f) / density;
            }
        }

        /// <summary>
        /// Scales by the ratio of pixel height to page height and rounds to nearest by adding 0.5
        /// before truncating. With 2000 px over an 800-unit page the ratio is 2.5, so 9 units give
        /// 22.5 + 0.5, which is 23 pixels.
        /// </summary>
        public static int FdpToPixHeight(float fdp)
        {
            float heightScreen = ScreenSizePixel.Height;
            float heightFdp = (float) Application.Current.MainPage.Height;
            var hp = heightScreen / heightFdp;
            return (int)(fdp * hp + 0.5f);
        }

        /// <summary>
        /// The inverse of FdpToPixHeight: page height over pixel height.
        /// </summary>
        public static float PixToFdpHeight(float pix)
        {
            float heightScreen = ScreenSizePixel.Height;
            float fdpPerPix = (float) Application.Current.MainPage.Height / heightScreen;
            return pix * fdpPerPix;
        }

        /// <summary>
        /// Registering a null receiver returns the last sticky battery broadcast without
        /// subscribing to later ones. Level is then scaled by scale using integer division: level
        /// 37 of scale 100 gives 37, and level 3 of scale 4 gives 75.
        /// </summary>
        public static int GetBatteryCharching()
        {
            var filter = new IntentFilter("android.intent.action.BATTERY_CHANGED");
            var intent = Platform.CurrentActivity.RegisterReceiver(null, filter);
            int levelPercent = intent.GetIntExtra("level", -1);
            int scalePercent = intent.GetIntExtra("scale", -1);
            return levelPercent * 100 / scalePercent;
        }

        /// <summary>
        /// Reads the ambient temperature sensor through SensorAmbientTemperatureListener. The first
        /// call creates the sensor manager and registers the listener, and later calls only read
        /// the last value; the result is -100 until a reading arrives. Without the sensor, sal
        /// stays null, so the read throws and the catch logs and returns -100 on every call,
        /// because sensorManager is already set and registration is not tried again.
        /// </summary>
        public static float GetBatteryTemperature()
        {
            try
            {
                if (sensorManager == null)
                {
                    sensorManager = (Android.Hardware.SensorManager)(Android.App.Application.Context.GetSystemService(Context.SensorService));
                    var ambient_temperature = sensorManager.GetDefaultSensor(Android.Hardware.SensorType.AmbientTemperature);
                    if (ambient_temperature != null)
                    {
                        sal = new SensorAmbientTemperatureListener();
                        sensorManager.RegisterListener(sal, ambient_temperature, Android.Hardware.SensorDelay.Normal);
                    }
                }

                return sal.Ambient_temperature;
            }
            catch (Exception e)
            {
                ServiceFunctions.LogWriteLine("GetBatteryTemperature error " + e.Message);
            }

            return -100;
        }

        /// <summary>
        /// Turns on sound effects for the activity's content view, then plays the system click on
        /// it; the system sound settings still decide whether the click is heard.
        /// </summary>
        public static void PlayClickSound()
        {
            var view = MainActivity.Instance.FindViewById<Android.Views.View>(Android.Resource.Id.Content);
            view.SoundEffectsEnabled = true;
            view.PlaySoundEffect(SoundEffects.Click);
        }

        /// <summary>
        /// Delegates to PlayShutterClick, so it plays the shutter sound.
        /// </summary>
        public static void Beep()
        {
            PlayShutterClick();
        }


        /// <summary>
        /// Plays only when the notification stream volume is above zero. The player is created once
        /// and started again on later calls. MediaPlayer.Create returns null when the resource
        /// cannot be prepared; the null check then skips playback, and creation is tried again on
        /// the next call.
        /// </summary>
        public static void PlayShutterClick()
        {
            var audioManager = (AudioManager)Platform.CurrentActivity.GetSystemService(Context.AudioService);
            if (audioManager.GetStreamVolume(Android.Media.Stream.Notification) != 0)
            {
                if (shootMP == null)
                {
                    shootMP = MediaPlayer.Create(Platform.CurrentActivity, Resource.Raw.shutter);
                }

                if (shootMP != null)
                {
                    shootMP.Start();
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as PlayShutterClick, using the notify resource and its own
        /// cached player.
        /// </summary>
        public static void PlayNotifyClick()
        {
            var audioManager = (AudioManager)Platform.CurrentActivity.GetSystemService(Context.AudioService);
            if (audioManager.GetStreamVolume(Android.Media.Stream.Notification) != 0)
            {
                if (notifyMP == null)
                {
                    notifyMP = MediaPlayer.Create(Platform.CurrentActivity, Resource.Raw.notify);
                }

                if (notifyMP != null)
                {
                    notifyMP.Start();
                }
            }
        }

        /// <summary>
        /// Returns MyVideos plus /Receive/, creating the folder on first use and caching the path
        /// so later calls skip the directory check. If the folder is removed afterward, the cached
        /// path is still returned.
        /// </summary>
        public static string GetLocalFolderReceive()
        {
            if (string.IsNullOrEmpty(localFolderReceive))
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                folder += "/Receive/";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                localFolderReceive = folder;
                return folder;
            }

            return localFolderReceive;
        }

        /// <summary>
        /// True on API level 23 and later.
        /// </summary>
        public static bool IsCamera2Compatible()
        {
            int sdk = (int)Android.OS.Build.VERSION.SdkInt;
            return sdk > 22;
        }

        public static void RestartCamera()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
            });
        }

        /// <summary>
        /// Asks the system for this process's importance; anything other than Foreground, including
        /// visible but unfocused, counts as background.
        /// </summary>
        public static bool IsAppInBackground()
        {
            var info = new ActivityManager.RunningAppProcessInfo();
            ActivityManager.GetMyMemoryState(info);
            return info.Importance != Importance.Foreground;
        }

        /// <summary>
        /// Builds an intent that clears the task and relaunches the package's launch activity,
        /// starts it, then exits the current process with status 0. The launch intent is null for a
        /// package without a launcher activity, and the Component access then throws.
        /// </summary>
        public static void RestartApp(Context context)
        {
            var intent = Intent.MakeRestartActivityTask(context.PackageManager.GetLaunchIntentForPackage(context.PackageName)
                .Component);
            context.StartActivity(intent);
            Java.Lang.Runtime.GetRuntime().Exit(0);
        }

        /// <summary>
        /// Ends the process at once with status 0 through the Java runtime, so no activity
        /// lifecycle callbacks run.
        /// </summary>
        public static void KillApp(Context context)
        {
            Java.Lang.Runtime.GetRuntime().Exit(0);
        }

        /// <summary>
        /// Path of the temporary video recording in the MyVideos folder; the folder is not created
        /// here.
        /// </summary>
        public static string GetTempVideoPathFilename()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), tempVideoRecFileName);
        }

        /// <summary>
        /// Audio counterpart of GetTempVideoPathFilename.
        /// </summary>
        public static string GetTempAudioPathFilename()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), tempAudioRecFileName);
        }

        /// <summary>
        /// Returns the cached MyVideos/Transcode/ folder, created on first use in the same way as
        /// GetLocalFolderReceive.
        /// </summary>
        public static string GetLocalFolderTranscode()
        {
            if (string.IsNullOrEmpty(localFolderTranscode))
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                folder += "/Transcode/";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                localFolderTranscode = folder;
                return folder;
            }

            return localFolderTranscode;
        }

        /// <summary>
        /// Public Pictures directory on external storage plus a trailing slash; the path is neither
        /// cached nor created.
        /// </summary>
        public static string GetLocalFolderPictures()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures) + "/";
        }

        /// <summary>
        /// Public Movies directory on external storage plus a trailing slash; the path is neither
        /// cached nor created.
        /// </summary>
        public static string GetLocalFolderMovies()
        {
            return Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryMovies) + "/";
        }

        /// <summary>
        /// Returns the cached MyVideos/TelbenoCamSend/ folder, created on first use.
        /// </summary>
        public static string GetLocalFolderSend()
        {
            if (string.IsNullOrEmpty(localFolderSend))
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                folder += "/TelbenoCamSend/";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                localFolderSend = folder;
                return folder;
            }

            return localFolderSend;
        }

        /// <summary>
        /// Returns the cached MyVideos/TelbenoCamTemp/ folder, created on first use.
        /// </summary>
        public static string GetLocalFolderTemp()
        {
            if (string.IsNullOrEmpty(localFolderTemp))
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                folder += "/TelbenoCamTemp/";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                localFolderTemp = folder;
                return folder;
            }

            return localFolderTemp;
        }

        /// <summary>
        /// Returns the cached MyVideos/Test/ folder, created on first use.
        /// </summary>
        public static string GetLocalFolderTest()
        {
            if (string.IsNullOrEmpty(localFolderTest))
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                folder += "/Test/";
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                localFolderTest = folder;
                return folder;
            }

            return localFolderTest;
        }
    }
}

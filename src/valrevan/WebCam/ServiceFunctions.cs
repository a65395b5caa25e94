using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Widget;
using valrevan.WebCam;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace valrevan
{
    /// <summary>
    /// Platform-neutral helpers: logging, sleeping, message boxes and toasts, the free storage and
    /// the names of the recorded files.
    /// </summary>
    public static class ServiceFunctions
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// File names are {device}_{kind}_{yyyyMMddHHmmss}.{ext}, kind being video, thumbnail,
        /// thumbnailSnapshot or snapshot. The device part is made safe, so it holds no '_'.
        /// </summary>
        private const string postFileNameFormat = "yyyyMMddHHmmss";

        public static void LogWriteLine(string txt)
        {
            System.Diagnostics.Debug.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + txt);
        }

        public static void LogTxtFileWriteLine(string txt)
        {
            lock (logLock)
            {
                File.AppendAllText(ServiceFunctionsDroid.GetLocalFolderTest() + "log.txt", DateTime.Now.ToString("HH:mm:ss.fff ") + txt + "\n");
            }
        }

        public static void Sleep(int ms)
        {
            Thread.Sleep(ms);
        }

        public static Task SleepAsync(int ms)
        {
            return Task.Delay(ms);
        }

        /// <summary>
        /// Shows the box without waiting for it. With no cancel text there is one button, and
        /// closing the box runs ok; otherwise the button pressed picks ok or cancel.
        /// </summary>
        public static void MsgBox(string title, string msg, string okText, string cancelText = null, Action ok = null, Action cancel = null)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (await MsgBoxAsync(title, msg, okText, cancelText))
                    ok?.Invoke();
                else
                    cancel?.Invoke();
            });
        }

        public static Task<bool> MsgBoxAsync(string title, string msg, string okText, string cancelText = null)
        {
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                var page = Application.Current.MainPage;
                if (string.IsNullOrEmpty(cancelText))
                {
                    await page.DisplayAlert(title, msg, okText);
                    return true;
                }
                return await page.DisplayAlert(title, msg, okText, cancelText);
            });
        }

        public static Task ShowAlertAsync(string title, string msg, Page page)
        {
            return Device.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, msg, "OK"));
        }

        public static void ShowToast(string msg, tl length)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                MyToast.Show(Xamarin.Essentials.Platform.CurrentActivity, msg, length == tl.lang ? ToastLength.Long : ToastLength.Short);
            });
        }

        /// <summary>
        /// Milliseconds of a monotonic clock, for measuring intervals.
        /// </summary>
        public static long GetSystemClock()
        {
            return Environment.TickCount64;
        }

        /// <summary>
        /// Free bytes on the storage that holds the app's video folders.
        /// </summary>
        public static long FreeMemory()
        {
            return new DriveInfo(ServiceFunctionsDroid.GetLocalFolderSend()).AvailableFreeSpace;
        }

        public static Task<bool> IsChromeInstalled()
        {
            return Task.Run(() =>
            {
                try
                {
                    Xamarin.Essentials.Platform.CurrentActivity.PackageManager.GetPackageInfo("com.android.chrome", 0);
                    return true;
                }
                catch (Android.Content.PM.PackageManager.NameNotFoundException)
                {
                    LogWriteLine("IsChromeInstalled: Chrome is not installed");
                    return false;
                }
            });
        }

        public static void SendEMail(string to, string subject)
        {
            var intent = new Intent(Intent.ActionSend);
            intent.SetType("message/rfc822");
            intent.PutExtra(Intent.ExtraEmail, new[] { to });
            intent.PutExtra(Intent.ExtraSubject, subject);
            Xamarin.Essentials.Platform.CurrentActivity.StartActivity(Intent.CreateChooser(intent, to));
        }

        public static void OpenAppGoogleStore()
        {
            var activity = Xamarin.Essentials.Platform.CurrentActivity;
            activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + activity.PackageName)));
        }

        /// <summary>
        /// Keeps letters, digits, blanks, '-' and '.', and turns every other character into '-',
        /// so the name can stand in a file name and before the '_' separators.
        /// </summary>
        public static string GetSaveDeviceName(string deviceName)
        {
            return new string(deviceName.Select(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '.' ? c : '-').ToArray());
        }

        public static string GetPreDeviceNameFileName(string deviceName)
        {
            return GetSaveDeviceName(deviceName) + "_";
        }

        public static string GetVideoPreString()
        {
            return DriveService.videoPreFileName + "_";
        }

        public static string GetPostFileName(DateTime dateTime)
        {
            return dateTime.ToString(postFileNameFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The names of one recording or snapshot: the video, its thumbnail, the snapshot's
        /// thumbnail (fnThumbSh) and the snapshot, all of this device and this time.
        /// </summary>
        public static void GetVideoAndThumbAndShFileName(out string fnVideo, out string fnThumb, out string fnThumbSh, out string fnSh, DateTime dateTime)
        {
            string pre = GetPreDeviceNameFileName(App.Instance == null ? App.UnitTestDeviceName : App.Instance.GetSavedDeviceName());
            string post = "_" + GetPostFileName(dateTime);
            fnVideo = pre + DriveService.videoPreFileName + post + ".mkv";
            fnThumb = pre + DriveService.thumbnailVideoPreFileName + post + ".jpg";
            fnThumbSh = pre + DriveService.thumbnailShPreFileName + post + ".jpg";
            fnSh = pre + DriveService.snapshotPreFileName + post + ".jpg";
        }

        /// <summary>
        /// Reads back the time and the device name from a name the helpers above made; a path is
        /// allowed. Returns false for any other name.
        /// </summary>
        public static bool GetDateTimeAndDeviceNameFromFileName(string fileName, out DateTime dateTime, out string deviceName)
        {
            dateTime = new DateTime();
            deviceName = "";
            var parts = Path.GetFileNameWithoutExtension(fileName ?? "").Split('_');
            if (parts.Length < 3 || !DateTime.TryParseExact(parts[parts.Length - 1], postFileNameFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime))
                return false;
            deviceName = string.Join("_", parts, 0, parts.Length - 2);
            return true;
        }
    }
}

using System;
using System.Linq;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content.PM;
using Android.OS;
using valrevan.WebCam.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace valrevan.WebCam.Droid
{
    /// <summary>
    /// The program's start: loads App, asks for the camera, microphone and storage permissions and keeps the
    /// notification a start came from.
    /// </summary>
    [Activity(Label = "Telbeno Cam", Icon = "@drawable/icon", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        const int PermissionsRequestCode = 1;
        static readonly string[] permissions = { Manifest.Permission.Camera, Manifest.Permission.RecordAudio, Manifest.Permission.WriteExternalStorage, Manifest.Permission.ReadExternalStorage };

        Action permissionsGrantedAction;
        TaskCompletionSource<bool> permissionsResult;

        public static MainActivity Instance { get; private set; }

        public string NotificationVideoFileName { get; set; }
        public string NotificationDeviceName { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Instance = this;
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            Registrar.Registered.Register(typeof(FMView), typeof(FMViewRenderer));
            Registrar.Registered.Register(typeof(VideoPlayerView), typeof(VideoPlayer_CustomRenderer));

            // A tapped notification starts the app with the video and the camera it tells of.
            NotificationVideoFileName = Intent?.GetStringExtra("videoFileName");
            NotificationDeviceName = Intent?.GetStringExtra("deviceName");

            LoadApplication(new App());
        }

        /// <summary>
        /// Runs granted once every permission is granted; the task ends with the answer.
        /// </summary>
        public Task GetPermissionsCompatAsync(Action granted)
        {
            permissionsGrantedAction = granted;
            permissionsResult = new TaskCompletionSource<bool>();
            var missing = permissions.Where(p => CheckCallingOrSelfPermission(p) != Permission.Granted).ToArray();
            if (missing.Length == 0)
                PermissionsAnswered(true);
            else
                RequestPermissions(missing, PermissionsRequestCode);
            return permissionsResult.Task;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            if (requestCode == PermissionsRequestCode)
                PermissionsAnswered(grantResults.All(r => r == Permission.Granted));
        }

        void PermissionsAnswered(bool granted)
        {
            var action = permissionsGrantedAction;
            permissionsGrantedAction = null;
            if (granted)
                action?.Invoke();
            permissionsResult?.TrySetResult(granted);
        }

        /// <summary>
        /// Degrees a frame of the back camera (sensor at 90) turns to stand upright on the screen as it is held now.
        /// </summary>
        public static int GetOrientationDegree()
        {
            var rotation = (int)ServiceFunctionsDroid.GetWindowManager().DefaultDisplay.Rotation;
            return (90 - rotation * 90 + 360) % 360;
        }
    }
}

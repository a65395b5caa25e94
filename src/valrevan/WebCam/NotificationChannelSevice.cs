/*
 * Registers the app's two Android notification channels: a silent, low-importance one for the
 * background service and a high-importance one for motion detection alerts, whose texts are
 * translated. Each method must run before notifications are posted to its channel.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace valrevan.WebCam
{
    class NotificationChannelSevice
    {
        static readonly string CHANNEL_ID = "motion_detection";

        //Lexiscam/Babyphone background service
        public static void CreateNotificationChannelBackground()
        {
            // Notification channels exist only from Android API level 26 on, so older systems skip
            // channel creation.
            if ((int)Build.VERSION.SdkInt < 26)
            {
                return;
            }

            var name = "TelbenoCam";
            var description = "";
            // Importance None, no sound and private lock-screen visibility keep the background
            // service's persistent notification silent.
            NotificationChannel channel = new NotificationChannel("com.valrevan.lexiscam.Channel", name, NotificationImportance.None)
            {
                Description = description,
                LockscreenVisibility = NotificationVisibility.Private
            };
            channel.SetSound(null, null);
            NotificationManager notificationManager = (NotificationManager)Xamarin.Essentials.Platform.AppContext.GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        //Motion detection notifications
        public static void CreateNotificationChannel()
        {
            if ((int)Build.VERSION.SdkInt < 26)
            {
                return;
            }

            var name = App.Instance.GetTranslation("notificationChannelName"); 
            var description = App.Instance.GetTranslation("notificationChannelDescription");
            // High importance lets motion alerts appear as prominent notifications. The channel is
            // registered under CHANNEL_ID.
            NotificationChannel channel = new NotificationChannel(CHANNEL_ID, name, NotificationImportance.High)
            {
                Description = description
            };
            NotificationManager notificationManager = (NotificationManager)Xamarin.Essentials.Platform.AppContext.GetSystemService(Context.NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }
    }
}

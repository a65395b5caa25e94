/*
 * Foreground service declared for camera and microphone use. It only posts an ongoing notification
 * with id 101 on the same channel as TelbenoCamService and starts no work of its own.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using valrevan.WebCam;
namespace valrevan.WebCam
{
    /// <summary>
    /// These types declare to Android that the app may use the camera and microphone while this
    /// service is in the foreground.
    /// </summary>
    [Service(Exported =true, ForegroundServiceType = Android.Content.PM.ForegroundService.TypeCamera | Android.Content.PM.ForegroundService.TypeMicrophone)]
    public class TelbenoCamService2 : Service
    {
	    /// <summary>
	    /// Same value as TelbenoCamService's channel id, so both notifications go to one channel.
	    /// </summary>
	    public const string ANDROID_CHANNEL_ID = "com.valrevan.lexiscam.Channel";

	    public override void OnCreate()
	    {
		    base.OnCreate();
	    }

	    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
	    {
		    Notification notification = new NotificationCompat.Builder(this, ANDROID_CHANNEL_ID)
                .SetOngoing(true)
				.SetSmallIcon(Resource.Drawable.icon)
			    .SetContentTitle("Telbeno Cam")
			    .SetContentText($"Telbeno Cam is running")
			    .SetPriority((int)NotificationPriority.High)
			    .SetOngoing(true)
			    .SetCategory("service")
			    .Build();
		    
		    // The notification id must not be 0. It differs from the 1 used by TelbenoCamService,
		    // so both notifications can be shown.
		    StartForeground(101, notification);

		    return base.OnStartCommand(intent, flags, startId);	    
	    }

	    public override IBinder OnBind(Intent intent)
	    {
		    return null;
	    }
    }
}

/*
 * Android started service that puts itself in the foreground with notification id 1 and then
 * launches the DropBoxService HTTP listener in the background.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;

namespace valrevan.WebCam
{
    [Service(Exported =true)]
    public class TelbenoCamService : Service
    {
	    public const string ANDROID_CHANNEL_ID = "com.valrevan.lexiscam.Channel";

    public override void OnCreate()
	    {
		    base.OnCreate();
	    }

	    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
	    {
		    NotificationCompat.Builder builder = new NotificationCompat.Builder(this, ANDROID_CHANNEL_ID)
			    .SetSmallIcon(Resource.Drawable.icon)
			    .SetContentTitle("Telbeno Cam")
			    .SetContentText($"Telbeno Cam is running")
			    .SetAutoCancel(true)
				.SetPriority((int)NotificationPriority.High)
				.SetCategory("service");

		    Notification notification = builder.Build();
		    StartForeground(1, notification);

		    	// Not awaited, so OnStartCommand returns while the listener keeps running on the
		    	// thread pool.
		    	Task.Run(async () =>
			    {
				    await DropBoxService.Instance.ListenHttpPort();
			    });


			return base.OnStartCommand(intent, flags, startId);
	    }

	    public override IBinder OnBind(Intent intent)
	    {
		    // Returning null means clients cannot bind; the service runs only when started.
		    return null;
	    }
    }
}

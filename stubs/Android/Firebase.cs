// Stand-in for Firebase Cloud Messaging and Google Play services tasks: no push service here; the token is this install's own id.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Firebase
{
    // The app only imports this namespace.
    internal class Placeholder { }
}

namespace Firebase.Messaging
{
    public abstract class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token) { }
        public virtual void OnMessageReceived(RemoteMessage message) { }
        public override IBinder OnBind(Intent intent) => null;
    }

    public class FirebaseMessaging : Java.Lang.Object
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        /// <summary>The token names this install: made once and kept in the app's data folder.</summary>
        public Android.Gms.Tasks.Task GetToken() => new Android.Gms.Tasks.Task(Task.Run<Java.Lang.Object>(() =>
        {
            var file = Path.Combine(Context.DataDir, "files", "fcm_token");
            lock (Instance)
            {
                if (!File.Exists(file)) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllText(file, Guid.NewGuid().ToString("N")); }
                return new Java.Lang.String(File.ReadAllText(file));
            }
        }));
    }

    public class RemoteMessage : Java.Lang.Object
    {
        public string From { get; internal set; }
        /// <summary>No push service delivers a message here, so none carries a notification.</summary>
        public Notification GetNotification() => null;

        public class Notification : Java.Lang.Object
        {
            public string Title { get; internal set; }
            public string Body { get; internal set; }
        }
    }
}

namespace Android.Gms.Tasks
{
    public class Task : Java.Lang.Object
    {
        internal readonly Task<Java.Lang.Object> Result;
        internal Task(Task<Java.Lang.Object> result) { Result = result; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static async Task<TResult> AsAsync<TResult>(this Android.Gms.Tasks.Task task) where TResult : Java.Lang.Object => (TResult)await task.Result;
    }
}

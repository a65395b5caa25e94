// Stand-in for Android.App: activities, services and the application object, run on the stand-in main looper by Instrumentation.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Application : Context
    {
        static Application context;
        /// <summary>The process's application object (made on first use, as Android makes it before any activity).</summary>
        public static Context Context { get { lock (typeof(Application)) return context ??= new Application(); } }
    }

    public class Activity : Context
    {
        Window window;
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;
        public Window Window => window ??= new Window(this);
        public Intent Intent { get; set; }
        public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

        internal bool Paused = true;
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }

        internal void Lifecycle(int step, Bundle state)
        {
            if (step == 0 || step == 2) Xamarin.Essentials.Platform.Current = this;
            Paused = step != 2;
            switch (step) { case 0: PackageManager.App ??= GetType().Assembly; OnCreate(state); break; case 1: OnStart(); break; case 2: OnResume(); break; case 3: OnPause(); break; case 4: OnStop(); break; default: OnDestroy(); break; }
        }

        /// <summary>The user answers at once: what was granted (PackageManager.Grant) is reported granted, the rest denied.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var results = Array.ConvertAll(permissions, CheckCallingOrSelfPermission);
            new Handler(Looper.MainLooper).Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }
    }

    /// <summary>What the system does to an activity, as Android's test instrumentation does it: each call runs on the main looper and returns when done.</summary>
    public class Instrumentation : Java.Lang.Object
    {
        public void CallActivityOnCreate(Activity activity, Bundle icicle) => RunOnMainSync(() => activity.Lifecycle(0, icicle));
        public void CallActivityOnStart(Activity activity) => RunOnMainSync(() => activity.Lifecycle(1, null));
        public void CallActivityOnResume(Activity activity) => RunOnMainSync(() => activity.Lifecycle(2, null));
        public void CallActivityOnPause(Activity activity) => RunOnMainSync(() => activity.Lifecycle(3, null));
        public void CallActivityOnStop(Activity activity) => RunOnMainSync(() => activity.Lifecycle(4, null));
        public void CallActivityOnDestroy(Activity activity) => RunOnMainSync(() => activity.Lifecycle(5, null));

        public void RunOnMainSync(Action runner)
        {
            if (Looper.MainLooper.IsCurrentThread) { runner(); return; }
            System.Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Looper.MainLooper.Post(() => { try { runner(); } catch (System.Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }
    }

    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }
    public enum StartCommandResult { StickyCompatibility = 0, NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        /// <summary>
        /// This stub only writes a line to the console; on Android, StartForeground makes the
        /// service a foreground service and shows the notification.
        /// </summary>
        public void StartForeground(int id, Notification notification) => Console.WriteLine("Foreground service " + GetType().Name + ": " + notification);

        static readonly Dictionary<Type, Service> running = new Dictionary<Type, Service>();
        static int startId;
        /// <summary>Makes the service on its first start, then hands it each start command, on the main looper, as Android does.</summary>
        internal static ComponentName Start(Intent intent)
        {
            var type = intent.Component.Type;
            new Handler(Looper.MainLooper).Post(() =>
            {
                Service service; bool created = false;
                lock (running) { if (!running.TryGetValue(type, out service)) { running[type] = service = (Service)Activator.CreateInstance(type); created = true; } }
                if (created) service.OnCreate();
                service.OnStartCommand(intent, 0, Interlocked.Increment(ref startId));
            });
            return intent.Component;
        }
        /// <summary>
        /// This stub only forgets the instance and never calls a destroy callback on it; on
        /// Android, stopping a running service destroys it through onDestroy.
        /// </summary>
        internal static bool Stop(Intent intent) { lock (running) return intent?.Component != null && running.Remove(intent.Component.Type); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
        public ForegroundService ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        internal readonly string[] Actions;
    }

    public class Notification : Java.Lang.Object
    {
        internal string Text;
        public override string ToString() => Text;
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }
    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }
    public enum NotificationPriority { Min = -2, Low = -1, Default = 0, High = 1, Max = 2 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        internal readonly string Id, Name;
        internal readonly NotificationImportance Importance;
        public string Description { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        /// <summary>
        /// This stub ignores both arguments; on Android, SetSound sets the sound the channel's
        /// notifications play.
        /// </summary>
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        internal NotificationManager() { }
        /// <summary>As on Android, recreating an existing channel keeps it as it was.</summary>
        public void CreateNotificationChannel(NotificationChannel channel) { lock (channels) channels.TryAdd(channel.Id, channel); }
    }

    public enum Importance { Foreground = 100, Visible = 200, Service = 300, Cached = 400, Gone = 1000 }

    public class ActivityManager : Java.Lang.Object
    {
        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }

        /// <summary>The app is in the foreground while its current activity is resumed.</summary>
        public static void GetMyMemoryState(RunningAppProcessInfo outState)
            => outState.Importance = Xamarin.Essentials.Platform.Current != null && !Xamarin.Essentials.Platform.Current.Paused ? Importance.Foreground : Importance.Cached;
    }
}

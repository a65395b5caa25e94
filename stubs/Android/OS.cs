// Stand-in for Android.OS and Android.Util: a looper is a thread running posted work; the main looper is the UI thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        static Looper main;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal readonly Thread Thread;

        internal Looper(string name)
        {
            Thread = new Thread(Loop) { IsBackground = true, Name = name };
            Thread.Start();
        }

        /// <summary>The UI thread: Xamarin.Forms' BeginInvokeOnMainThread and timers run here, with a synchronization context that posts back to it.</summary>
        public static Looper MainLooper { get { lock (typeof(Looper)) return main ??= new Looper("main"); } }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (System.Exception ex) { Console.Error.WriteLine("Unhandled exception on looper " + Thread.Name + ": " + ex); }
            }
        }

        internal bool Post(Action work) { try { queue.Add(work); return true; } catch (InvalidOperationException) { return false; } }
        internal void Quit() => queue.CompleteAdding();
        internal bool IsCurrentThread => Thread.CurrentThread == Thread;

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;
            public LooperSynchronizationContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using (var done = new ManualResetEventSlim()) { looper.Post(() => { try { d(state); } finally { done.Set(); } }); done.Wait(); }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;
        public Handler(Looper looper) { this.looper = looper; }
        internal Looper Looper => looper;
        public bool Post(Action action) => looper.Post(action);
    }

    public class HandlerThread : Java.Lang.Object
    {
        readonly string name;
        public HandlerThread(string name) { this.name = name; }
        public Looper Looper { get; private set; }
        public void Start() => Looper = new Looper(name);
        public bool QuitSafely() { Looper?.Quit(); return Looper != null; }
    }

    public interface IBinder : Android.Runtime.IJavaObject { }

    public enum BuildVersionCodes { Lollipop = 21, M = 23, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33 }

    public static class Build
    {
        /// <summary>This machine stands for the phone; a test or example may name the device otherwise.</summary>
        public static string Manufacturer { get; set; } = "Linux";
        public static string Model { get; set; } = System.Environment.MachineName;
        public static class VERSION
        {
            /// <summary>
            /// SdkInt can be set here and starts at Tiramisu (33); on Android it is the device's
            /// read-only API level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
        }
    }

    public static class SystemClock
    {
        public static long ElapsedRealtime() => System.Environment.TickCount64;
    }

    public enum ThreadPriority { UrgentAudio = -19, Audio = -16, Display = -4, Default = 0, Background = 10, Lowest = 19 }

    public static class Process
    {
        [ThreadStatic] static ThreadPriority priority;
        /// <summary>
        /// Gives the managed thread id, not the kernel thread id that Android returns.
        /// </summary>
        public static int MyTid() => System.Environment.CurrentManagedThreadId;
        /// <summary>
        /// Only the calling thread's priority is known here, and any other tid reads as Default,
        /// where Android reports that thread's own priority.
        /// </summary>
        public static ThreadPriority GetThreadPriority(int tid) => tid == MyTid() ? priority : ThreadPriority.Default;
        public static void SetThreadPriority(ThreadPriority threadPriority)
        {
            priority = threadPriority;
            // Android sets the thread's nice value; here it only maps onto .NET priorities: Lowest
            // (19) to Lowest, Background and above to BelowNormal, and everything else, audio and
            // display priorities too, to Normal.
            Thread.CurrentThread.Priority = threadPriority >= ThreadPriority.Lowest ? System.Threading.ThreadPriority.Lowest
                : threadPriority >= ThreadPriority.Background ? System.Threading.ThreadPriority.BelowNormal : System.Threading.ThreadPriority.Normal;
        }
    }

    /// <summary>External storage is the folder $EXTERNAL_STORAGE names (as on a phone), else the user's home folder.</summary>
    public static class Environment
    {
        public const string DirectoryPictures = "Pictures";
        public const string DirectoryMovies = "Movies";
        internal static string ExternalStorage => System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") is string s && s != "" ? s
            : System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(System.IO.Path.Combine(ExternalStorage, type));
    }

    public sealed class Bundle : Java.Lang.Object { }
}

namespace Android.Util
{
    public sealed class Size : Java.Lang.Object
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        public override string ToString() => Width + "x" + Height;
    }

    public sealed class Range : Java.Lang.Object
    {
        public Range(Java.Lang.Object lower, Java.Lang.Object upper) { Lower = lower; Upper = upper; }
        public Java.Lang.Object Lower { get; }
        public Java.Lang.Object Upper { get; }
    }

    /// <summary>The screen of the stand-in phone: 1080x1920 pixels at density 3.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; internal set; } = 3f;
        internal int WidthPixels = 1080, HeightPixels = 1920;
    }
}

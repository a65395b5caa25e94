// Stand-in for Android.Views and Android.Widget: a view tree with bounds and layout params but no drawing; toasts are logged.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.OS;

namespace Android.Views
{
    public enum SoundEffects { Click = 0 }
    [Flags] public enum StatusBarVisibility { Visible = 0, Hidden = 1 }
    public enum SurfaceOrientation { Rotation0 = 0, Rotation90 = 1, Rotation180 = 2, Rotation270 = 3 }
    [Flags] public enum WindowManagerFlags { KeepScreenOn = 128, Fullscreen = 1024 }

    public class View : Java.Lang.Object
    {
        int left, top, right, bottom;
        ViewGroup.LayoutParams layoutParameters;
        internal ViewGroup Parent;
        internal int Id;

        public View(Context context) { Context = context; }
        public Context Context { get; }
        public int Width => right - left;
        public int Height => bottom - top;
        public int MeasuredWidth => Width;
        public int MeasuredHeight => Height;
        public float Alpha { get; set; } = 1f;
        public bool SoundEffectsEnabled { get; set; } = true;
        public StatusBarVisibility SystemUiVisibility { get; set; }
        internal float X, Y;
        public void SetX(float x) => X = x;
        public void SetY(float y) => Y = y;
        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        /// <summary>Setting new params lays the view out again inside its parent, as requestLayout does.</summary>
        public ViewGroup.LayoutParams LayoutParameters
        {
            get => layoutParameters;
            set { layoutParameters = value; Parent?.LayoutChild(this); }
        }

        /// <summary>
        /// No click is played, even with SoundEffectsEnabled set.
        /// </summary>
        public void PlaySoundEffect(SoundEffects soundConstant) { }

        public T FindViewById<T>(int id) where T : View => (T)Find(id, typeof(T));
        internal virtual View Find(int id, Type type) => Id == id ? this : null;

        internal void Layout(int l, int t, int r, int b)
        {
            var e = new LayoutChangeEventArgs { Left = l, Top = t, Right = r, Bottom = b, OldLeft = left, OldTop = top, OldRight = right, OldBottom = bottom };
            left = l; top = t; right = r; bottom = b;
            OnLayout();
            LayoutChange?.Invoke(this, e);
        }
        internal virtual void OnLayout() { }

        public class LayoutChangeEventArgs : EventArgs
        {
            public int Left { get; internal set; }
            public int Top { get; internal set; }
            public int Right { get; internal set; }
            public int Bottom { get; internal set; }
            public int OldLeft { get; internal set; }
            public int OldTop { get; internal set; }
            public int OldRight { get; internal set; }
            public int OldBottom { get; internal set; }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();
        /// <summary>An inflated layout or a window: views asked for by id are made on first request, as if the layout held them.</summary>
        internal bool Inflated;

        public ViewGroup(Context context) : base(context) { }

        public void AddView(View child, LayoutParams @params)
        {
            // Android throws when the child already has a parent; here the child is added anyway
            // and also stays in the old parent's list.
            lock (children) children.Add(child);
            child.Parent = this;
            child.LayoutParameters = @params;
        }

        internal View[] Children { get { lock (children) return children.ToArray(); } }
        internal void RemoveAllViews() { lock (children) { foreach (var c in children) c.Parent = null; children.Clear(); } }

        internal override View Find(int id, Type type)
        {
            var found = base.Find(id, type);
            lock (children) foreach (var c in children) found ??= c.Find(id, type);
            if (found != null || !Inflated) return found;
            // Where Android returns null, an inflated group makes the missing view: a FrameLayout
            // for View or ViewGroup, or else the type built from its Context constructor, added so
            // that it fills this group.
            var view = type == typeof(View) || type == typeof(ViewGroup) ? new Android.Widget.FrameLayout(Context) : (View)Activator.CreateInstance(type, Context);
            view.Id = id;
            AddView(view, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
            return view;
        }

        internal override void OnLayout() { View[] all; lock (children) all = children.ToArray(); foreach (var c in all) LayoutChild(c); }

        /// <summary>A child fills the parent (MATCH_PARENT), keeps no size (WRAP_CONTENT) or takes its size in pixels, placed at its margins.</summary>
        internal void LayoutChild(View child)
        {
            var lp = child.LayoutParameters;
            if (lp == null) return;
            // WRAP_CONTENT measures nothing here and gives size 0, where Android sizes the view to
            // its content; for example, Width -2 gives 0, -1 gives the parent's width, and 300
            // stays 300.
            int Size(int spec, int parent) => spec >= 0 ? spec : spec == LayoutParams.MatchParent ? parent : 0;
            var margins = lp as Android.Widget.FrameLayout.LayoutParams;
            int l = margins?.LeftMargin ?? 0, t = margins?.TopMargin ?? 0;
            child.Layout(l, t, l + Size(lp.Width, Width), t + Size(lp.Height, Height));
        }

        public class LayoutParams : Java.Lang.Object
        {
            internal const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class TextureView : View
    {
        public TextureView(Context context) : base(context) { }
        /// <summary>The surface exists from the start (no window system to wait for), so no SurfaceTextureAvailable is needed.</summary>
        public SurfaceTexture SurfaceTexture { get; } = new SurfaceTexture();
        /// <summary>
        /// None of these three events is ever raised here.
        /// </summary>
        public event EventHandler<SurfaceTextureAvailableEventArgs> SurfaceTextureAvailable;
        public event EventHandler<SurfaceTextureUpdatedEventArgs> SurfaceTextureUpdated;
        public event EventHandler<SurfaceTextureDestroyedEventArgs> SurfaceTextureDestroyed;

        public class SurfaceTextureAvailableEventArgs : EventArgs
        {
            public SurfaceTexture Surface { get; internal set; }
        }
        public class SurfaceTextureUpdatedEventArgs : EventArgs { }
        public class SurfaceTextureDestroyedEventArgs : EventArgs { }
    }

    public class Surface : Java.Lang.Object
    {
        internal readonly Android.Media.ImageReader Reader;
        /// <summary>
        /// The texture is ignored, and Release does nothing.
        /// </summary>
        public Surface(SurfaceTexture surfaceTexture) { }
        public void Release() { }
        internal Surface(Android.Media.ImageReader reader) { Reader = reader; }
    }

    public class Display : Java.Lang.Object
    {
        public SurfaceOrientation Rotation { get; internal set; } = SurfaceOrientation.Rotation0;
        public void GetMetrics(Android.Util.DisplayMetrics outMetrics)
        {
            var m = Android.Content.Res.Resources.System.DisplayMetrics;
            outMetrics.Density = m.Density; outMetrics.WidthPixels = m.WidthPixels; outMetrics.HeightPixels = m.HeightPixels;
        }
    }

    public interface IWindowManager : Android.Runtime.IJavaObject
    {
        Display DefaultDisplay { get; }
    }

    sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();
    }

    public class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
        public float DimAmount { get; set; } = 1f;
        public float ScreenBrightness { get; set; } = -1f;
        internal WindowManagerFlags Flags;
    }

    public class Window : Java.Lang.Object
    {
        WindowManagerLayoutParams attributes = new WindowManagerLayoutParams();
        internal Window(Context context)
        {
            var m = Android.Content.Res.Resources.System.DisplayMetrics;
            DecorView = new Android.Widget.FrameLayout(context) { Inflated = true };
            DecorView.Layout(0, 0, m.WidthPixels, m.HeightPixels);
        }
        public View DecorView { get; }
        public WindowManagerLayoutParams Attributes { get => attributes; set => attributes = value; }
        public void AddFlags(WindowManagerFlags flags) => attributes.Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => attributes.Flags &= ~flags;
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => attributes.Flags = (attributes.Flags & ~mask) | (flags & mask);
    }

    /// <summary>This machine has no orientation sensor: the phone lies still, so no change is reported.</summary>
    public abstract class OrientationEventListener : Java.Lang.Object
    {
        protected OrientationEventListener(Context context, SensorDelay rate) { }
        /// <summary>
        /// Always true, though OnOrientationChanged is never called; Android reports false on
        /// devices without the sensor.
        /// </summary>
        public bool CanDetectOrientation() => true;
        public void Enable() { }
        public void Disable() { }
        public abstract void OnOrientationChanged(int orientation);
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        /// <summary>The layout's views are made as they are asked for by id; with a root the layout joins it and the root is returned, as on Android.</summary>
        public View Inflate(int resource, ViewGroup root)
        {
            if (root != null) { root.Inflated = true; return root; }
            // Without a root, the new FrameLayout takes the resource id as its own Id, unlike
            // Android, where the root view's id comes from the layout file.
            return new Android.Widget.FrameLayout(context) { Inflated = true, Id = resource };
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>A toast is written to the console with the texts of its view.</summary>
    public class Toast : Java.Lang.Object
    {
        public Toast(Context context) { }
        public ToastLength Duration { get; set; }
        public View View { get; set; }
        public void Show() => Console.WriteLine("Toast: " + string.Join(" ", Texts(View)));
        public void Cancel() { }
        static IEnumerable<string> Texts(View v) => v is TextView t ? new[] { t.Text } : v is ViewGroup g ? g.Children.SelectMany(Texts) : Enumerable.Empty<string>();
    }

    /// <summary>Plays a video file on no screen: it keeps the position by the clock and ends after the file's length (read with ffprobe).</summary>
    public class VideoView : View
    {
        string path;
        int duration = -1, startPosition;
        readonly Stopwatch clock = new Stopwatch();
        System.Threading.Timer end;

        public VideoView(Context context) : base(context) { }
        public event EventHandler Completion;
        public int Duration => duration;
        public int CurrentPosition => Math.Min(startPosition + (int)clock.ElapsedMilliseconds, Math.Max(duration, 0));

        public void SetVideoPath(string path)
        {
            StopPlayback();
            this.path = path;
            duration = -1;
            try
            {
                var probe = System.Diagnostics.Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries format=duration -of csv=p=0 \"" + path + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
                var text = probe.StandardOutput.ReadToEnd(); probe.WaitForExit();
                if (double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s)) duration = (int)(s * 1000);
            }
            catch (System.ComponentModel.Win32Exception) { }
        }

        public void SeekTo(int msec) { var playing = clock.IsRunning; clock.Reset(); startPosition = msec; if (playing) Start(); }

        public void Start()
        {
            // With no length known (no path, ffprobe absent, or its output unreadable), Start does
            // nothing and Completion never fires, where Android would play the file.
            if (path == null || duration < 0) return;
            clock.Start();
            end?.Dispose();
            // Completion is posted to the main looper 10 ms after the expected end: at position
            // 1200 of 5000 ms, the timer waits 3810 ms.
            end = new System.Threading.Timer(_ => new Handler(Looper.MainLooper).Post(() =>
            {
                if (!clock.IsRunning || CurrentPosition < duration) return;
                clock.Stop(); Completion?.Invoke(this, EventArgs.Empty);
            }), null, Math.Max(duration - CurrentPosition, 0) + 10, System.Threading.Timeout.Infinite);
        }

        public void Pause() { startPosition = CurrentPosition; clock.Reset(); end?.Dispose(); }
        public void StopPlayback() { Pause(); startPosition = 0; path = null; }
    }
}

// Namespaces the app only imports.
namespace Android.Text { internal class Placeholder { } }
namespace Android.Telephony { internal class Placeholder { } }
namespace Android.Webkit { internal class Placeholder { } }

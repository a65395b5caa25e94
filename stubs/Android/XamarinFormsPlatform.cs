// Stand-in for Xamarin.Forms.Platform.Android and Xamarin.Essentials (its Platform and Launcher): runs Xamarin.Forms off a phone on the stand-in main looper;
// the Launcher opens addresses in the stand-in phone's browser (AngleSharp with its script engine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Js;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        static bool IsInitialized;
        internal static Context Context { get; private set; }

        /// <summary>Installs what Xamarin.Forms needs from its platform, as the Android one does: services, screen, idiom, ticker, system styles, renderers.</summary>
        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized) return;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            Device.SetFlags(new string[0]);
            Device.SetIdiom(TargetIdiom.Phone);
            Ticker.SetDefault(null);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute), typeof(ExportFontAttribute) });
            IsInitialized = true;
        }

        static bool OnMain => Looper.MainLooper.IsCurrentThread;

        sealed class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !OnMain;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// The theme is always Light in this stub, while Xamarin.Forms on Android reports Dark
            /// or Light from the system's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper).Post(action);
            public Ticker CreateTicker() => new LooperTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => GetMD5Hash(input);
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
            public IIsolatedStorageFile GetUserStoreForApplication() => new IsolatedStorage();
            /// <summary>
            /// This stub only prints the address, while Xamarin.Forms on Android opens it in
            /// another app through a view intent.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("Open URI: " + uri);
            public void QuitApplication() => Console.WriteLine("QuitApplication");

            /// <summary>Sizes in dp of Android's default text appearances.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22, NamedSize.Body => 16,
                NamedSize.Caption => 12, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16, _ => 14
            };

            /// <summary>No native control measures here: a text takes about half its font size per character, one line high.</summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                var text = view.GetType().GetProperty("Text")?.GetValue(view) as string;
                var fontSize = view.GetType().GetProperty("FontSize")?.GetValue(view) is double f && f > 0 ? f : 14;
                return text == null ? new SizeRequest(new Size(0, 0)) : new SizeRequest(new Size(Math.Min(text.Length * fontSize * 0.55, widthConstraint), fontSize * 1.3));
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => BeginInvokeOnMainThread(() => { if (!callback()) timer.Dispose(); else timer.Change(interval, Timeout.InfiniteTimeSpan); }));
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Animation frames every 16 ms on the main looper.</summary>
        sealed class LooperTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() { timer?.Dispose(); timer = null; }
        }

        sealed class ScreenInfo : DeviceInfo
        {
            static Android.Util.DisplayMetrics M => Android.Content.Res.Resources.System.DisplayMetrics;
            public override Size PixelScreenSize => new Size(M.WidthPixels, M.HeightPixels);
            public override Size ScaledScreenSize => new Size(M.WidthPixels / M.Density, M.HeightPixels / M.Density);
            public override double ScalingFactor => M.Density;
        }

        sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                Style Text(double size) => new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
                return new ResourceDictionary
                {
                    [Device.Styles.TitleStyleKey] = Text(24), [Device.Styles.SubtitleStyleKey] = Text(16), [Device.Styles.BodyStyleKey] = Text(16),
                    [Device.Styles.CaptionStyleKey] = Text(12), [Device.Styles.ListItemTextStyleKey] = Text(16), [Device.Styles.ListItemDetailTextStyleKey] = Text(14)
                };
            }
        }

        /// <summary>The app's isolated storage is the files folder of its data folder.</summary>
        sealed class IsolatedStorage : IIsolatedStorageFile
        {
            static string Full(string path) => Path.Combine(Context.DataDir, "files", path);
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => OpenFileAsync(path, mode, access, FileShare.Read);
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    using AView = global::Android.Views.View;

    internal interface IRenderer
    {
        void SetElement(VisualElement element);
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        internal ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>Hosts a native view for a Forms view: it is laid out to the element's bounds (in pixels) whenever they change.</summary>
    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.ViewGroup, IRenderer where TView : View where TNativeView : AView
    {
        protected ViewRenderer() : base(Forms.Context) { }
        protected ViewRenderer(Context context) : base(context) { }
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }

        protected void SetNativeControl(TNativeView control)
        {
            RemoveAllViews();
            Control = control;
            AddView(control, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
        }

        void IRenderer.SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null) old.SizeChanged -= Resize;
            Element = (TView)element;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
            if (Element == null) return;
            Element.SizeChanged += Resize;
            Resize(Element, EventArgs.Empty);
        }

        void Resize(object sender, EventArgs e)
        {
            var d = global::Android.Content.Res.Resources.System.DisplayMetrics.Density;
            var b = Element.Bounds;
            Layout((int)(b.X * d), (int)(b.Y * d), (int)((b.X + b.Width) * d), (int)((b.Y + b.Height) * d));
        }
    }

    /// <summary>What the platform does with the application: lays its pages out on the screen, enables every element and gives registered views their renderers.</summary>
    static class FormsPlatform
    {
        static readonly ConditionalWeakTable<VisualElement, IRenderer> renderers = new ConditionalWeakTable<VisualElement, IRenderer>();
        static readonly ConditionalWeakTable<NavigationPage, object> navigations = new ConditionalWeakTable<NavigationPage, object>();

        internal static void Attach(Application application)
        {
            application.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(Application.MainPage)) Show(application.MainPage); };
            application.ModalPushed += (s, e) => Show(e.Modal);
            application.DescendantAdded += (s, e) => AddRenderers(e.Element);
            Show(application.MainPage);
        }

        static void Show(Page page)
        {
            if (page == null) return;
            AddRenderers(page);
            // The navigation renderer tells the page it shows that it appears and the page it hides or pops that it disappears.
            if (page is NavigationPage nav && !navigations.TryGetValue(nav, out _))
            {
                navigations.Add(nav, null);
                nav.Pushed += (s, e) => { var stack = nav.Navigation.NavigationStack; if (stack.Count > 1) ((IPageController)stack[stack.Count - 2]).SendDisappearing(); ((IPageController)e.Page).SendAppearing(); };
                nav.Popped += (s, e) => { ((IPageController)e.Page).SendDisappearing(); ((IPageController)nav.CurrentPage).SendAppearing(); };
            }
            var screen = Device.Info.ScaledScreenSize;
            Device.BeginInvokeOnMainThread(() => page.Layout(new Rectangle(0, 0, screen.Width, screen.Height)));
        }

        static void AddRenderers(Element element)
        {
            if (element is VisualElement v) v.IsPlatformEnabled = true;
            if (element is VisualElement visual && !renderers.TryGetValue(visual, out _)
                && Registrar.Registered.GetHandlerType(visual.GetType()) is Type type && typeof(IRenderer).IsAssignableFrom(type))
            {
                var renderer = (IRenderer)Activator.CreateInstance(type);
                renderers.Add(visual, renderer);
                renderer.SetElement(visual);
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) AddRenderers(child);
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;

        protected override void OnCreate(Bundle savedInstanceState) => base.OnCreate(savedInstanceState);

        /// <summary>Makes the application current and shows its main page, as the Android platform does.</summary>
        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            FormsPlatform.Attach(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (started) application?.SendResume(); else application?.SendStart();
            started = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            application?.SendSleep();
        }

        /// <summary>The activity's pages leave the screen with it.</summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            var page = application?.MainPage is NavigationPage navigation ? navigation.CurrentPage : application?.MainPage;
            if (page != null) ((IPageController)page).SendDisappearing();
        }
    }
}

namespace Xamarin.Essentials
{
    /// <summary>The Android part of Xamarin.Essentials' Platform: the current activity (set by the activity lifecycle) and the application context.</summary>
    public static class Platform
    {
        internal static global::Android.App.Activity Current;
        public static global::Android.App.Activity CurrentActivity => Current;
        public static Context AppContext => global::Android.App.Application.Context;
        public static void Init(global::Android.App.Activity activity, Bundle bundle) => Current = activity;
        /// <summary>
        /// This stub does nothing with the result, while Xamarin.Essentials on Android hands it on
        /// so that a pending permission request can complete.
        /// </summary>
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, global::Android.Content.PM.Permission[] grantResults) { }
    }

    /// <summary>
    /// Xamarin.Essentials' Launcher: the phone's browser comes to the front (the app's activity pauses and stops), loads the address
    /// and the pages its scripts go on to; the user reads the last page and goes back to the app, which starts and resumes again.
    /// </summary>
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            var app = Platform.Current;
            var system = new global::Android.App.Instrumentation();
            system.CallActivityOnPause(app);
            system.CallActivityOnStop(app);
            Task.Run(async () =>
            {
                try
                {
                    var browser = BrowsingContext.New(Configuration.Default.WithDefaultLoader().WithJs());
                    await browser.OpenAsync(uri.AbsoluteUri);
                    var page = browser.Active;
                    Console.WriteLine("Browser: " + page.Url + ": " + page.Body?.TextContent.Trim());
                    await Task.Delay(1000);
                }
                finally
                {
                    system.CallActivityOnStart(app);
                    system.CallActivityOnResume(app);
                }
            });
            return Task.CompletedTask;
        }
    }
}

// Stand-in for Android.Content (+ .PM, .Res), Android.Net, Android.Provider and Android.Manifest: contexts, intents, permissions and SharedPreferences kept in files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Content.Res;

namespace Android
{
    /// <summary>
    /// Android's framework services are imitated in-process: permissions count as granted only
    /// through PackageManager.Grant, preferences live as XML files under a per-package folder on
    /// this machine, and system services, installed packages and broadcasts cover only a few cases.
    /// </summary>
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Id
        {
            public const int Content = 16908290;
        }
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string AudioService = "audio", CameraService = "camera", NotificationService = "notification", SensorService = "sensor", WindowService = "window";
        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        public virtual Context ApplicationContext => Android.App.Application.Context;
        public PackageManager PackageManager => PackageManager.Instance;
        public string PackageName => PackageManager.Name;
        public Resources Resources => Resources.System;
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        /// <summary>
        /// Only names passed to PackageManager.Grant count, so even permissions Android grants at
        /// install from the manifest come back Denied here.
        /// </summary>
        public Permission CheckCallingOrSelfPermission(string permission) => PackageManager.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                    services[name] = service = name switch
                    {
                        AudioService => new Android.Media.AudioManager(),
                        CameraService => new Android.Hardware.Camera2.CameraManager(),
                        NotificationService => new Android.App.NotificationManager(),
                        SensorService => new Android.Hardware.SensorManager(),
                        WindowService => new Android.Views.WindowManager(),
                        _ => null
                    };
                return service;
            }
        }

        /// <summary>No other app runs here: an activity started for the user (share, store, restart) is only logged.</summary>
        public void StartActivity(Intent intent) => Console.WriteLine("StartActivity: " + intent);
        public ComponentName StartForegroundService(Intent service) => Android.App.Service.Start(service);
        public bool StopService(Intent name) => Android.App.Service.Stop(name);
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Open(name);

        /// <summary>Only the sticky battery broadcast is known: it carries this machine's battery level (100 on mains power).</summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            // Unlike Android, the receiver is never registered or called: any other action gives
            // null, and the battery intent is a one-time snapshot with no later updates.
            if (filter.Action != Intent.ActionBatteryChanged) return null;
            var level = 100;
            // The level comes from the first capacity file under /sys/class/power_supply that
            // parses as an integer; with none, it stays 100. Extras a device also sets, such as
            // status or plugged, are absent.
            foreach (var capacity in Directory.Exists("/sys/class/power_supply") ? Directory.GetFiles("/sys/class/power_supply", "capacity", SearchOption.AllDirectories) : new string[0])
                if (int.TryParse(File.ReadAllText(capacity).Trim(), out var l)) { level = l; break; }
            var intent = new Intent(Intent.ActionBatteryChanged);
            intent.Extras["level"] = level;
            intent.Extras["scale"] = 100;
            return intent;
        }

        /// <summary>The app's private folder: $ANDROID_DATA/data/&lt;package&gt; (ANDROID_DATA defaults to ~/.local/share/android).</summary>
        internal static string DataDir
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("ANDROID_DATA");
                if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "android");
                return Path.Combine(root, "data", PackageManager.Name);
            }
        }
    }

    public class BroadcastReceiver : Java.Lang.Object { }
    public class ContentResolver : Java.Lang.Object { }

    public class ComponentName : Java.Lang.Object
    {
        internal readonly Type Type;
        internal ComponentName(Type type) { Type = type; }
        public override string ToString() => Type.FullName;
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000, ClearTask = 0x8000 }
    public enum FileCreationMode { Private = 0 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND", ActionView = "android.intent.action.VIEW",
            ExtraStream = "android.intent.extra.STREAM", ExtraEmail = "android.intent.extra.EMAIL", ExtraSubject = "android.intent.extra.SUBJECT";
        internal const string ActionChooser = "android.intent.action.CHOOSER", ActionMain = "android.intent.action.MAIN", ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED",
            ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";
        internal readonly Dictionary<string, object> Extras = new Dictionary<string, object>();
        string type;
        ActivityFlags flags;

        public Intent(Context packageContext, Type type) { Component = new ComponentName(type); }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) : this(action) { Data = uri; }
        internal readonly string Action;
        readonly Android.Net.Uri Data;
        public ComponentName Component { get; private set; }

        public Intent SetType(string type) { this.type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { this.flags = flags; return this; }
        public Intent PutExtra(string name, Android.Net.Uri value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, string[] value) { Extras[name] = value; return this; }
        public int GetIntExtra(string name, int defaultValue) => Extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public string GetStringExtra(string name) => Extras.TryGetValue(name, out var v) ? v as string : null;

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.Extras[ExtraIntent] = target;
            chooser.Extras[ExtraTitle] = title;
            return chooser;
        }

        public static Intent MakeRestartActivityTask(ComponentName mainActivity)
        {
            var intent = new Intent(ActionMain) { Component = mainActivity };
            return intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
        }

        public override string ToString() => "Intent { " + string.Join(" ", new[] { Action != null ? "act=" + Action : null, Data != null ? "dat=" + Data : null,
            type != null ? "typ=" + type : null, flags != 0 ? "flg=" + flags : null, Component != null ? "cmp=" + Component : null }.Where(s => s != null))
            + (Extras.Count > 0 ? " (" + string.Join(", ", Extras.Select(e => e.Key + "=" + e.Value)) + ")" : "") + " }";
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action) { Action = action; }
        internal readonly string Action;
    }

    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor Edit();
        string GetString(string key, string defValue);
        long GetLong(string key, long defValue);
        float GetFloat(string key, float defValue);
        int GetInt(string key, int defValue);
        bool GetBoolean(string key, bool defValue);
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
    }

    /// <summary>One preference file kept in memory and written, as Android does, to shared_prefs/&lt;name&gt;.xml in the app's data folder on each commit.</summary>
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly string file;

        SharedPreferences(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            // Any element other than string, long, float or int is parsed as a boolean, so a
            // string-set entry, which Android can store, makes loading throw.
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                var key = (string)e.Attribute("name");
                var value = (string)e.Attribute("value");
                values[key] = e.Name.LocalName switch
                {
                    "string" => e.Value,
                    "long" => long.Parse(value),
                    "float" => float.Parse(value, System.Globalization.CultureInfo.InvariantCulture),
                    "int" => int.Parse(value),
                    _ => (object)bool.Parse(value)
                };
            }
        }

        internal static SharedPreferences Open(string name)
        {
            var file = Path.Combine(Context.DataDir, "shared_prefs", name + ".xml");
            lock (open) { if (!open.TryGetValue(file, out var p)) open[file] = p = new SharedPreferences(file); return p; }
        }

        T Get<T>(string key, T defValue) { lock (values) return values.TryGetValue(key, out var v) && v is T t ? t : defValue; }
        public string GetString(string key, string defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public float GetFloat(string key, float defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public ISharedPreferencesEditor Edit() => new Editor(this);

        bool Commit(Dictionary<string, object> changes)
        {
            lock (values)
            {
                foreach (var c in changes) values[c.Key] = c.Value;
                var root = new XElement("map", values.Select(v => v.Value is string s
                    ? new XElement("string", new XAttribute("name", v.Key), s)
                    : new XElement(v.Value switch { long _ => "long", float _ => "float", int _ => "int", _ => "boolean" }, new XAttribute("name", v.Key),
                        new XAttribute("value", Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant()))));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                var temp = file + ".tmp";
                new XDocument(root).Save(temp);
                // A failed write throws here, where Android's commit returns false.
                File.Move(temp, file, true);
                return true;
            }
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            public Editor(SharedPreferences prefs) { this.prefs = prefs; }
            ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public bool Commit() => prefs.Commit(changes);
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    [Flags] public enum PackageInfoFlags { Signatures = 64 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
    [Flags] public enum ForegroundService { TypeCamera = 64, TypeMicrophone = 128 }
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public class Signature : Java.Lang.Object { }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
        public IList<Signature> Signatures { get; internal set; }
    }

    /// <summary>The one installed package is the app (the assembly of its first activity). Runtime permissions start denied; Grant plays the user's or `pm grant`'s part.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();
        internal static Assembly App;
        static readonly HashSet<string> granted = new HashSet<string>();

        internal static string Name => (App ?? Assembly.GetEntryAssembly()).GetName().Name.ToLowerInvariant();

        public static void Grant(params string[] permissions) { lock (granted) granted.UnionWith(permissions); }
        internal static bool IsGranted(string permission) { lock (granted) return granted.Contains(permission); }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }

        public PackageInfo GetPackageInfo(string packageName, int flags) => GetPackageInfo(packageName, (PackageInfoFlags)flags);
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // The device has the app and a browser (Chrome) installed.
            if (packageName == "com.android.chrome") return new PackageInfo { VersionName = "1.0" };
            if (packageName != Name) throw new NameNotFoundException(packageName);
            var app = App ?? Assembly.GetEntryAssembly();
            // The version is the informational version cut at '+', else the three-part assembly
            // version; Android reads versionName from the manifest.
            var version = app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? app.GetName().Version.ToString(3);
            // Android would give the app's signing certificates; here the list is empty, so
            // signature checks find nothing.
            return new PackageInfo { VersionName = version, Signatures = (flags & PackageInfoFlags.Signatures) != 0 ? new List<Signature>() : null };
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            // Only App is searched, so with App unset even the app's own package gives null,
            // though Name falls back to the entry assembly.
            var main = packageName == Name ? App?.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true) : null;
            return main == null ? null : new Intent(Android.App.Application.Context, main);
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources System = new Resources();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string uri;
        Uri(string uri) { this.uri = uri; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public override string ToString() => uri;
    }
}

namespace Android.Provider
{
    /// <summary>No browser keeps a history here.</summary>
    public static class Browser
    {
        public static bool CanClearHistory(Android.Content.ContentResolver cr) => false;
        public static void ClearHistory(Android.Content.ContentResolver cr) { }
        public static void ClearSearches(Android.Content.ContentResolver cr) { }
    }
}

// Stand-in for AndroidX.Core: notification builder, runtime-permission helpers and FileProvider.
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            string title, text;
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { this.title = title; return this; }
            public Builder SetContentText(string text) { this.text = text; return this; }
            /// <summary>
            /// Only the title and text reach the built notification here; AndroidX keeps these
            /// other settings too.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetPriority(int pri) => this;
            public Builder SetCategory(string category) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Notification Build() => new Notification { Text = title + ": " + text };
        }
    }

    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) => activity.RequestPermissions(permissions, requestCode);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) => context.CheckCallingOrSelfPermission(permission);
    }

    public class FileProvider : Java.Lang.Object
    {
        /// <summary>
        /// The real FileProvider maps the file through its configured paths; this stub uses only
        /// the file name.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
            => Android.Net.Uri.Parse("content://" + authority + "/" + System.Uri.EscapeDataString(System.IO.Path.GetFileName(file.ToString())));
    }
}

/*
 * A Firebase messaging service that keeps the device's push token in App.Instance.MyDeviceInfo.
 * GetMyToken fetches the token on a background task, OnNewToken stores refreshed tokens, and
 * OnMessageReceived only logs incoming notifications.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Gms.Extensions;
using FM.IceLink;
using Firebase.Messaging;
using Rg.Plugins.Popup.Pages;
using Xamarin.Auth;

namespace valrevan.WebCam
{
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    [Service(Exported = true)]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public static void GetMyToken()
        {
            ServiceFunctions.LogWriteLine("GetMyToken() start");
            // Runs without being awaited. Any failure, including MyDeviceInfo being null, is
            // swallowed and leaves the stored token unchanged.
            Task.Run(async () =>
            {
                try
                {
                    var token = await FirebaseMessaging.Instance.GetToken().AsAsync<Java.Lang.String>();
                    App.Instance.MyDeviceInfo.token = token.ToString();
                    ServiceFunctions.LogWriteLine("GetMyToken() result: " + token.ToString());
                }
                catch { }
            });
            }
        public override void OnNewToken(string p0)
        {
            ServiceFunctions.LogWriteLine("OnNewToken p0: " + p0);
            try
            {
                App.Instance.MyDeviceInfo.token = p0;
            }
            catch { }
            base.OnNewToken(p0);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            ServiceFunctions.LogWriteLine("OnMessageReceived, Notification From: " + message.From + " Message Title: " + message.GetNotification()?.Title + ", Body: " + message.GetNotification()?.Body);
        }
    }
}

/*
 * Shows a toast with a custom layout, cancelling the previous one first so only the latest message
 * stays on screen.
 */
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace valrevan.WebCam
{
    public class MyToast
    {
        private static Toast currentToast;

        public static void Show(Context context, string message, ToastLength length)
        {
            // Only the toast shown last is tracked, so each call cancels exactly one earlier
            // toast. The context must be an Activity, since it is cast to find the root passed to
            // Inflate.
            if (currentToast != null) currentToast.Cancel();

            LayoutInflater inflater = LayoutInflater.From(context);

            // Inflate our custom layout
            View layout = inflater.Inflate(Resource.Layout.mytoast,
                ((Android.App.Activity)context).FindViewById<ViewGroup>(Resource.Id.toast_layout_root));

            TextView text = layout.FindViewById<TextView>(Resource.Id.toast_text);

            // Assign our message
            text.Text = message;

            // Create new Toast and initialize message
            Toast t = new Toast(context)
            {
                Duration = length,
                View = layout
            };

            // Shows Android Toast
            t.Show();

            // Update toast reference
            currentToast = t;
        }
    }
}

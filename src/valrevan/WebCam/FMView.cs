/*
 * Xamarin.Forms element that carries an existing Android view for its renderer to display.
 */
using Android.Views;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class FMView : Xamarin.Forms.View
    {
        public Android.Views.View NativeView { get; private set; }

        public FMView(Android.Views.View view)
        {
            NativeView = view;
        }
    }
}

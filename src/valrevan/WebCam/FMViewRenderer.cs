/*
 * Renders FMView by using the Android view it carries as the native control.
 */
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace valrevan.WebCam
{
    public class FMViewRenderer : ViewRenderer<FMView, Android.Views.View>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<FMView> e)
        {
            base.OnElementChanged(e);
            // NewElement is null when the element is detached, and then no control is set.
            if (e.NewElement != null)
            {
                SetNativeControl(e.NewElement.NativeView);
            }
        }
    }
}

/*
 * Wraps one gray ActivityIndicator in a view whose bindable boolean drives the spinning.
 */
using Xamarin.Forms;

namespace valrevan.WebCam.Controls
{
    /// <summary>
    /// Round busy indicator; it spins while IsVisibleCircular is true.
    /// </summary>
    public class CircularProgressControl : ContentView
    {
        /// <summary>
        /// The change callback copies each new value to the indicator's IsRunning; the default
        /// false matches the indicator at rest, so nothing spins until the property is first set
        /// true.
        /// </summary>
        public static readonly BindableProperty IsVisibleCircularProperty =
            BindableProperty.Create("IsVisibleCircular", typeof(bool), typeof(CircularProgressControl), false, BindingMode.OneWay, null,
                (bindable, oldValue, newValue) => ((CircularProgressControl)bindable).indicator.IsRunning = (bool)newValue);

        private readonly ActivityIndicator indicator = new ActivityIndicator { Color = Color.Gray };

        public bool IsVisibleCircular
        {
            get { return (bool)GetValue(IsVisibleCircularProperty); }
            set { SetValue(IsVisibleCircularProperty, value); }
        }

        public CircularProgressControl()
        {
            Content = indicator;
        }
    }
}

/*
 * Combines an inner button, an icon image and a text label in a relative layout so they act as one
 * clickable control. The bindable TextStr, IconSource and Enabled properties use change callbacks
 * to push new values into the child elements. Plain setters change the icon's and label's layout
 * directly. Enabled sets the icon opacity, the label color and IsEnabled together, and taps on the
 * inner button reach Click subscribers only while IsEnabled is true.
 */
using System;
 
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace valrevan.WebCam.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PictureButtonControlWithoutBorder : RelativeLayout
    {
        public delegate void clickEventHandler();

        public event clickEventHandler Click;

        public static BindableProperty TextStrProperty =
        BindableProperty.Create("TextStr", typeof(string), typeof(PictureButtonControlWithoutBorder), "", BindingMode.TwoWay, null, TextStrChanged);

        /// <summary>
        /// Copies each new TextStr value into the label. The default is an empty string, so this
        /// runs only once a different value is set.
        /// </summary>
        private static void TextStrChanged(BindableObject bindable, object oldValue, object newValue)
        {
            (bindable as PictureButtonControlWithoutBorder).Text.Text = (string)newValue;               
        }

        public string TextStr
        {
            get { return (string)GetValue(TextStrProperty); }
            set { SetValue(TextStrProperty, value); }
        }

        public bool TextVisible
        {
            set
            {
                Text.IsVisible = value;
                // Only hiding the label recenters the icon vertically. Setting true again leaves
                // the icon's vertical options as they are.
                if (!value)
                    Icon.VerticalOptions = LayoutOptions.CenterAndExpand;
            }
        }

        public Color TextColor
        {
            get { return Text.TextColor; }
            set { Text.TextColor = value; }
        }

        public LayoutOptions IconHorizontalOptions
        {
            set
            {
                Icon.HorizontalOptions = value;
            }
        }
        public Thickness ImageMargin
        {
            set
            {
                Icon.Margin = value;
            }
        }
        public double ImageWidthRequest
        {
            set
            {
                Icon.WidthRequest = value;
            }
        }
        public double ImageHeightRequest
        {
            set
            {
                Icon.HeightRequest = value;
            }
        }
        public Button But
        {
            get
            {
                return btn;
            }
        }

        public Guid ViewId { get; set; }

        public static BindableProperty IconSourceProperty =
            BindableProperty.Create("IconSource", typeof(string), typeof(PictureButtonControlWithoutBorder), "", BindingMode.TwoWay, null, IconSourceChanged);

        /// <summary>
        /// Setting any icon path also centers the label horizontally and makes the icon visible.
        /// The path is loaded as a file image source.
        /// </summary>
        private static void IconSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            PictureButtonControlWithoutBorder pbc = bindable as PictureButtonControlWithoutBorder;
            pbc.Text.HorizontalOptions = LayoutOptions.CenterAndExpand;
            pbc.Icon.IsVisible = true;
            pbc.Icon.Source = ImageSource.FromFile((string)newValue);
        }

        public string IconSource
        {
            get { return (string)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public PictureButtonControlWithoutBorder()
        {
            InitializeComponent();
            // Enabled defaults to false, so assigning true here counts as a change and fires
            // EnabledChanged. The control therefore starts with full icon opacity, white text and
            // IsEnabled set to true.
            Enabled = true;
        }

        private void btn_Click(object sender, EventArgs e)
        {
           // EnabledChanged keeps IsEnabled in step with Enabled, so taps on a disabled control
           // raise no Click.
           if(IsEnabled)
              Click?.Invoke();
        }


        public static BindableProperty EnabledProperty =
        BindableProperty.Create("Enabled", typeof(bool), typeof(PictureButtonControlWithoutBorder), false, BindingMode.TwoWay, null, EnabledChanged);

        /// <summary>
        /// Each change of Enabled overwrites TextColor with white or gray, replacing any color set
        /// earlier.
        /// </summary>
        private static void EnabledChanged(BindableObject bindable, object oldValue, object newValue)
        {
            PictureButtonControlWithoutBorder pbc = bindable as PictureButtonControlWithoutBorder;           
            if ((bool)newValue)
            {
                pbc.Icon.Opacity = 1;
                 pbc.TextColor = Color.White;
            }
            else
            {               
                pbc.Icon.Opacity = 0.5;
                pbc.TextColor = Color.Gray;
            }
            pbc.IsEnabled = (bool)newValue;

        }

        public bool Enabled
        {
            get { return (bool)GetValue(EnabledProperty); }
            set
            {
                SetValue(EnabledProperty, value);
            }
        }
    }
}

/*
 * Exposes a XAML-built menu's list view and raises OnClickHamburger whenever the hamburger handler
 * runs.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPopUp : StackLayout
    {
        public ListView MenuListView
        {
            get { return menuListView; }
        }

        public event EventHandler OnClickHamburger;

        public MenuPopUp()
        {
            InitializeComponent();
        }

        private void btnHamburger_Click()
        {
            // Sender is passed as null, so handlers cannot tell which popup raised the event.
            OnClickHamburger?.Invoke(null, new EventArgs());
        }
    }
}

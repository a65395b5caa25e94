/*
 * Shows the app's help HTML in a web view under a translated title and returns to the previous
 * page on back.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Help : ContentPage2
    {
        public Help()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            webViewHelp.Source = new HtmlWebViewSource
            {
                Html = App.Instance.HtmlHelp
            };
            lblTitle.Text = App.Instance.GetTranslation("lblHelp");
        }

        /// <summary>
        /// The key string is run as JavaScript inside the loaded help page.
        /// </summary>
        public void GoTo(string key)
        {
            webViewHelp.Eval(key);
        }

        async void btnBack_Click()
        {
            await Navigation.PopAsync();
        }
    }
}

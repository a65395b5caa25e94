/*
 * Renders the app-wide privacy policy HTML in a web view on a page with the navigation bar hidden,
 * and returns to the previous page by popping the navigation stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicy : ContentPage2
    {
        public PrivacyPolicy()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            HtmlWebViewSource htmlSource = new HtmlWebViewSource();
            // The HTML is read once here, so later changes to the app's policy text appear only on
            // a newly created page.
            htmlSource.Html = App.Instance.HtmlPrivacyPolicy;

            webViewPrivacyPolicy.Source = htmlSource;
        }

        private async void btnBack_Click()
        {
            await Navigation.PopAsync();
        }
    }
}

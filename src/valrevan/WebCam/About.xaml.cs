/*
 * Shows a support contact address and the installed app version, and offers five in-app purchases.
 * Tapping the address starts an email through ServiceFunctions.SendEMail whose text carries the
 * app name, version name and Android SDK level. Each buy handler awaits the shared purchase helper
 * on App.Instance with a fixed product id and then calls UpdateUI. UpdateUI reads the purchased
 * flags in App.Instance.GlobalOptions to switch each button between a disabled purchased state and
 * an enabled buy state with a price. It writes to named XAML controls, so it must run only after
 * InitializeComponent.
 */
using Android.OS;
using DLToolkit.Forms.Controls;
using valrevan.WebCam.Controls;
using Plugin.InAppBilling;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class About : ContentPage2
    {
        /// <summary>
        /// Used both as the visible contact text and as the recipient of the support email.
        /// </summary>
        public const string eMail = "support@webcamapp.example";

        public About()
        {
            InitializeComponent();

            // With the bar hidden, btnBack_Click is the page's own way back.
            NavigationPage.SetHasNavigationBar(this, false);

            // Read once here and captured by the tap handler below.
            string appName = (string)Application.Current.Resources["app_name"];

            AboutFlyoutContentInfo.Text = About.eMail;
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                // Looked up on each tap from the application context, while the version label
                // below is filled once from the current activity.
                var pinfo = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0);
                ServiceFunctions.SendEMail(About.eMail, appName + " " + pinfo.VersionName + ", Android sdk" + Build.VERSION.SdkInt.ToString());
            };
            AboutFlyoutContentInfo.GestureRecognizers.Add(tapGestureRecognizer);

            var context = Xamarin.Essentials.Platform.CurrentActivity;
            var pinfo2 = context.PackageManager.GetPackageInfo(context.PackageName, 0);
            AboutFlyoutContentVersion.Text = pinfo2.VersionName;

            // Sets the first button states and title before the page appears.
            UpdateUI();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private async void btnBuyTimer_Clicked(object sender, EventArgs e)
        {
            // Awaited so that UpdateUI runs after the helper returns and can see any flag it
            // changed.
            await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.webcam.timer");
            UpdateUI();
        }

        private async void btnBuyResolution_Clicked(object sender, EventArgs e)
        {
            await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.webcam.resolution");
            UpdateUI();
        }

        private async void btnBuyLiveCam_Clicked(object sender, EventArgs e)
        {
            await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.webcam.live");
            UpdateUI();
        }

        private async void btnBuyBabyphone_Clicked(object sender, EventArgs e)
        {
            await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.lexiscam.babyphone");
            UpdateUI();
        }
        private async void btnBuyFull_Clicked(object sender, EventArgs e)
        {
            await App.Instance.MakePurchaseAndSendGlobalOptionAsync("valrevan.lexiscam.full");
            UpdateUI();
        }

        /// <summary>
        /// Runs the same rule for each of the five products. A purchased product gets its purchased
        /// text and a disabled button. Any other product gets its buy text, formatted with the
        /// store's localized price, and an enabled button. The ?. operator passes null as the price
        /// while a product's info is not loaded.
        /// </summary>
        private void UpdateUI()
        {
            // products
            if (App.Instance.GlobalOptions.productResolutionPurchased)
            {
                btnBuyResolution.Text = App.Instance.GetTranslation("btnBuyResolutionPurchased");
                btnBuyResolution.IsEnabled = false;
            }
            else
            {
                btnBuyResolution.Text = App.Instance.GetTranslation("btnBuyResolutionBuy", App.Instance.ProductInfo?.LocalizedPrice);
                btnBuyResolution.IsEnabled = true;
            }

            if (App.Instance.GlobalOptions.productTimerPurchased)
            {
                btnBuyTimer.Text = App.Instance.GetTranslation("btnBuyTimerPurchased");
                btnBuyTimer.IsEnabled = false;
            }
            else
            {
                btnBuyTimer.Text = App.Instance.GetTranslation("btnBuyTimerBuy", App.Instance.ProductTimerInfo?.LocalizedPrice);
                btnBuyTimer.IsEnabled = true;
            }

            if (App.Instance.GlobalOptions.productLiveCamPurchased)
            {
                btnBuyLiveCam.Text = App.Instance.GetTranslation("btnBuyLiveCamPurchased");
                btnBuyLiveCam.IsEnabled = false;
            }
            else
            {
                btnBuyLiveCam.Text = App.Instance.GetTranslation("btnBuyLiveCamBuy", App.Instance.ProductLiveCamInfo?.LocalizedPrice);
                btnBuyLiveCam.IsEnabled = true;
            }

            if (App.Instance.GlobalOptions.productBabyphonePurchased)
            {
                btnBuyBabyphone.Text = App.Instance.GetTranslation("btnBuyBabyphonePurchased");
                btnBuyBabyphone.IsEnabled = false;
            }
            else
            {
                btnBuyBabyphone.Text = App.Instance.GetTranslation("btnBuyBabyphoneBuy", App.Instance.ProductBabyphoneInfo?.LocalizedPrice);
                btnBuyBabyphone.IsEnabled = true;
            }

            if (App.Instance.GlobalOptions.productFullPurchased)
            {
                btnBuyFull.Text = App.Instance.GetTranslation("btnBuyFullPurchased");
                btnBuyFull.IsEnabled = false;
            }
            else
            {
                btnBuyFull.Text = App.Instance.GetTranslation("btnBuyFullBuy", App.Instance.ProductFullInfo?.LocalizedPrice);
                btnBuyFull.IsEnabled = true;
            }

            // Reset on every refresh, not only in the constructor.
            lblTitle.Text = App.Instance.GetTranslation("lblAbout");
        }

        /// <summary>
        /// Removes this page from the navigation stack and returns to the page below it.
        /// </summary>
        private async void btnBack_Click()
        {
            await Navigation.PopAsync();
        }
    }

}

/*
 * Handles the toolbar and tab taps of a page that shows either a video list or a snapshot list.
 * The hamburger button opens or closes a popup menu and swaps its own icon to match. The timer
 * button hands off to the shared MainPage instance, then picks its icon from its own enabled
 * state. The two list buttons close the menu and show one list view while hiding the other,
 * marking the chosen tab in blue.
 */
using System;
using System.Runtime.CompilerServices;
using TouchTracking;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;
using valrevan.WebCam.Controls;
using Rg.Plugins.Popup.Contracts;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using DLToolkit.Forms.Controls;
using Google.Apis.Util;
using static valrevan.WebCam.Controls.PopupView;
using System.Security.AccessControl;
using static valrevan.WebCam.TranslationExtension.LocaleAssistant;
using static valrevan.WebCam.TranslationExtension.LocaleAssistant.cAppString;
using static valrevan.WebCam.MainPage;

[assembly: ExportFont("FontAwesome-Regular-400.ttf", Alias = "FontAwesome")]
namespace valrevan.WebCam
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VideoListViewPage : ContentPage 
    {
        public VideoListViewPage()
        {
            // InitializeComponent must run first so that named elements such as popUpMenu and
            // btnHamburger exist before any handler uses them.
            InitializeComponent();
        }

        //clicked x Hamburger
        public void btnHamburger_Click(object s = null, EventArgs e = null)
        {
            // The menu's visibility is the toggle state, and the icon is set after each branch so
            // it always matches that state.
            if (popUpMenu.IsVisible == false)
            {
                OpenPopUpMenu();
                btnHamburger.Icon = "close.png";
            }
            else
            {
                ClosePopUpMenu();
                btnHamburger.Icon = "hamburger.png";
            }
        }

        //clicked x TimerOn
        void btnTimerOn_Click(object s, EventArgs e)
        {
            MainPage.Page.btnTimerOn_Click_Old(this, new EventArgs());
            // The icon is read after the MainPage call, so it reflects whatever enabled state that
            // call left behind.
            if (btnTimerOn.Enabled == true)
                btnTimerOn.Icon = "RedCircle.png";
            else
                btnTimerOn.Icon = "Timer.png";
        }
        //clicked x Help
        void btnHelp_Click(object s, EventArgs e)
        {
            PopUpSlidingWindow(Localize(HELP_INSTRUCTIONS));  //instructions
        }

        //clicked x Video
        void btnVideoList_Click(object s, EventArgs e)
        {
            ClosePopUpMenu();
            // Hiding the menu and resetting the icon here leaves it closed, whether or not it was
            // open.
            popUpMenu.IsVisible = false;
            btnHamburger.Icon = "hamburger.png";

            stackVideoList.BackgroundColor = Color.Blue;
            btnVideoList.TextColor = Color.White;

            stackSnapshotList.BackgroundColor = Color.Gray;
            btnSnapshotList.TextColor = Color.Black;

            // After either tab handler, exactly one of the two list views is visible.
            MyListView.IsVisible = true;
            MyListViewSh.IsVisible = false;
        }

        //clicked x Snapshot
        void btnSnapshotList_Click(object s, EventArgs e)
        {
            ClosePopUpMenu();
            popUpMenu.IsVisible = false;
            btnHamburger.Icon = "hamburger.png";

            stackSnapshotList.BackgroundColor = Color.Blue;
            btnSnapshotList.TextColor = Color.White;

            stackVideoList.BackgroundColor = Color.Gray;
            btnVideoList.TextColor = Color.Black;

            MyListViewSh.IsVisible = true;
            MyListView.IsVisible = false;
        }
    }
}

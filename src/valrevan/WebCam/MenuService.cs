/*
 * Builds a fixed menu of five translated commands, shows it inside a given StackLayout with a
 * fade-in, and reports the command string of the picked entry through ClickMenuListItem. The
 * constructor fills MenuListItemsMain, wraps it in one MenuPopUp added to the layout, and wires
 * the list's selection and the hamburger click. OpenMenu starts a 40 ms timer whose ticks run on
 * the main thread and raise a shared alpha value. SetMenuOpacity applies that value to the popup
 * background and to each item's Opacity. Picking an enabled entry or clicking the hamburger hides
 * the layout, and the alpha is reset only on the next open.
 */
using DLToolkit.Forms.Controls;
using FM;
using FM.WebSync;
using Plugin.InputKit;
using valrevan.WebCam.Controls;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace valrevan.WebCam
{
    /// <summary>
    /// A bindable menu row; IsEnabled raises PropertyChanged only when its value really changes,
    /// while Opacity raises it on every set.
    /// </summary>
    public class MenuListItem : INotifyPropertyChanged
    {
        private bool isEnabled;
        private double opacity;

        public string Title { get; set; }
        public string Detail { get; set; }
        public string IconSource { get; set; }
        public string Cmd { get; set; }
        public bool IsSubmenu { get; set; }
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (value != this.isEnabled)
                {
                    isEnabled = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("IsEnabled"));
                    }
                }
            }
        }
        public double Opacity
        {
            get
            {
                return opacity;
            }
            set
            {
                opacity = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Opacity"));
                }
            }
        }
        /// <summary>
        /// Disabled rows get a dark grey with alpha 127 of 255, about half opaque; enabled rows
        /// have no background.
        /// </summary>
        public Color IsEnabledBackgroundColor
        {
            get
            {
                if (IsEnabled)
                    return Color.Transparent;
                else
                    return Color.FromRgba(48, 48, 48, 127);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class MenuService
    {
        public Action<string> ClickMenuListItem { get; set; }
        private StackLayout popUpMenu;
        private MenuPopUp menuPopUp;

        private System.Timers.Timer menuTimer;
        private ObservableCollection<MenuListItem> activeMenuItems;
        private ObservableCollection<MenuListItem> MenuListItemsMain = new ObservableCollection<MenuListItem>();
        /// <summary>
        /// The current fade step, used as the alpha byte of the popup background and, divided by
        /// 255, as each item's opacity; it runs from 0 to 245.
        /// </summary>
        private int menuAlphaTimer;

        public MenuService(StackLayout popUpMenu)
        {
            this.popUpMenu = popUpMenu;
            MainMenu();
            if (menuPopUp == null)
            {
                menuPopUp = new MenuPopUp();
                this.menuPopUp.MenuListView.ItemsSource = MenuListItemsMain;
                // activeMenuItems is the collection the fade walks; here it is the main list.
                activeMenuItems = MenuListItemsMain;
                popUpMenu.Children.Add(this.menuPopUp);
                this.menuPopUp.MenuListView.ItemSelected += OnItemSelected;
                menuPopUp.OnClickHamburger += MenuPopUp_OnClickHamburger;
            }
        }

        private void MainMenu()
        {
            MenuListItemsMain.Add(new MenuListItem { IsSubmenu = false, Cmd = "menuItemChangeRule", Title = App.Instance.GetTranslation("menuItemChangeRule"), IconSource = "cameraOrViewer.png", IsEnabled = true });
            MenuListItemsMain.Add(new MenuListItem { IsSubmenu = false, Cmd = "menuItemOptions", Title = App.Instance.GetTranslation("menuItemOptions"), IconSource = "options.png", IsEnabled = true });
            MenuListItemsMain.Add(new MenuListItem { IsSubmenu = false, Cmd = "menuItemHelp", Title = App.Instance.GetTranslation("menuItemHelp"), IconSource = "help.png", IsEnabled = true });
            MenuListItemsMain.Add(new MenuListItem { IsSubmenu = false, Cmd = "menuItemPrivacyPolicy", Title = App.Instance.GetTranslation("menuItemPrivacyPolicy"), IconSource = "privatpolicy.png", IsEnabled = true });
            MenuListItemsMain.Add(new MenuListItem { IsSubmenu = false, Cmd = "menuItemAbout", Title = App.Instance.GetTranslation("menuItemAbout"), IconSource = "about.png", IsEnabled = true });
        }

        public void OpenMenu()
        {
            ShowMenuFadingIn();
        }

        private void ShowMenuFadingIn()
        {
            // The timer is made on the first open and reused afterwards, so the Elapsed handler is
            // attached only once.
            if (menuTimer == null)
            {
                menuTimer = new System.Timers.Timer();
                menuTimer.Interval = 40;
                menuTimer.AutoReset = true;
                menuTimer.Elapsed += MenuTimer_Elapsed;
            }

            menuTimer.Start();
            // Resetting the alpha and running one step directly posts the first fade step without
            // waiting for the 40 ms interval.
            menuAlphaTimer = 0;
            MenuTimer_Elapsed(null, null);
            popUpMenu.IsVisible = true;
        }

        private void MenuTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so both the alpha change and the UI updates
            // are posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                menuAlphaTimer += 40;
                // Steps go 40 (the direct call), 80, 120, 160, 200 and 240; the next step gives
                // 280, which is clamped to 245, and the timer stops.
                if (menuAlphaTimer >= 245)
                {
                    menuAlphaTimer = 245;
                    menuTimer.Stop();
                }
                if (menuPopUp != null)
                {
                    SetMenuOpacity();
                }
            });
        }

        private void SetMenuOpacity()
        {
            menuPopUp.BackgroundColor = Color.FromRgba(240, 240, 240, menuAlphaTimer);

            foreach (MenuListItem menuListItem in activeMenuItems)
            {
                // At the final alpha of 245, each item ends at about 0.96 opacity (245 / 255), not
                // fully opaque.
                menuListItem.Opacity = (double)menuAlphaTimer / 255;
            }
        }

        public void CloseMenu()
        {
            // Hiding only toggles IsVisible; the popup, its items and the last alpha stay as they
            // are.
            if (popUpMenu == null)
                return;

            if (popUpMenu.IsVisible)
            {
                popUpMenu.IsVisible = false;
            }
        }

        void OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var item = e.SelectedItem as MenuListItem;
            if (item == null)
                return;

            // A disabled row is deselected and ignored, and the menu stays open.
            if (!item.IsEnabled)
            {
                menuPopUp.MenuListView.SelectedItem = null;
                return;
            }

            // The menu is hidden before the command is handed to ClickMenuListItem; with no
            // handler set, a pick only closes the menu.
            CloseMenu();

            ClickMenuListItem?.Invoke(item.Cmd);

            // Clearing the selection lets the same row be picked again; this raises ItemSelected
            // with a null item, which the null check above drops.
            menuPopUp.MenuListView.SelectedItem = null;
        }

        private void MenuPopUp_OnClickHamburger(object sender, EventArgs e)
        {
            CloseMenu();
        }
    }

    /// <summary>
    /// Event data holding a name and a message string, both fixed at construction.
    /// </summary>
    public class MessageReceivedArgs : System.EventArgs
    {
        public string Name { get; private set; }
        public string Message { get; private set; }
        public MessageReceivedArgs(string name, string message)
        {
            Name = name;
            Message = message;
        }
    }
}

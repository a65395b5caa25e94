/*
 * Runs the start screen where the user picks a role (camera or viewer) and a cloud drive, then
 * starts or logs in. LoginWaitModus picks which layout is visible, and UpdateUI redraws it from
 * that mode, the saved role and the stored access token. UpdateDriveLogin syncs the drive picker
 * and button texts with the saved drive, raising optDriveSetFromCode so
 * optDrive_SelectedItemChanged returns early while SelectedIndex is set from code. Picking a drive
 * saves it and refreshes both views; Start creates a drive client, falling back to authorization
 * if that fails, otherwise opening the recorder or list page.
 */
using System;
using DLToolkit.Forms.Controls;
using FM.IceLink;
using Microsoft.AspNet.SignalR.Client.Transports;
using Plugin.InputKit.Shared;
using Plugin.InputKit.Shared.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static valrevan.WebCam.Rule;

namespace valrevan.WebCam {
	public partial class MainPage : ContentPage	{
		/// <summary>
		/// UpdateUI handles Wait, Blank and Login; NS matches no case, so it leaves every
		/// visibility unchanged.
		/// </summary>
		public enum LoginWaitModusEnum
		{
			NS,
			Wait,
			Blank,
			Login,
		}

		private LoginWaitModusEnum loginWaitModus = LoginWaitModusEnum.NS;
		/// <summary>
		/// True only inside UpdateDriveLogin, so picker changes made there are not saved back as
		/// user choices.
		/// </summary>
		private bool optDriveSetFromCode = false;

		public LoginWaitModusEnum LoginWaitModus
		{
			get { return loginWaitModus; }
			set
			{
				// Each assignment redraws at once, so callers need no separate UpdateUI call.
				loginWaitModus = value;
				UpdateUI();
			}
		}

		/// <summary>
		/// Write-only; shows or hides the wait overlay and its progress ring together.
		/// </summary>
		public bool Wait
		{
			set
			{
				stackLayoutWait.IsVisible = value;
				circProgress.IsVisible = value;
				circProgress.IsVisibleCircular = true;
			}
		}

		public MainPage ()
		{
			InitializeComponent ();

			NavigationPage.SetHasNavigationBar(this, false);

			lblSelectDeviceTxt.Text = App.Instance.GetTranslation("lblSelectDeviceTxt");
			optGoogle.Text = App.Instance.GetTranslation("optGoogle");
			optDropBox.Text = App.Instance.GetTranslation("optDropBox");
			lblChooseDrive.Text = App.Instance.GetTranslation("lblChooseDrive");
			lblCamera.Text = App.Instance.GetTranslation("lblCamera");
			lblViewer.Text = App.Instance.GetTranslation("lblViewer");
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			UpdateUI();
			UpdateDriveLogin();
		}

		private void UpdateDriveLogin()
		{
			optDriveSetFromCode = true;

			int compatVersion;
			ServiceFunctionsDroid.GetSetting("CompatVersion", out compatVersion);

			// A stored version other than -1 and below 13 forces DropBox: 12 switches it, while 13
			// or -1 leave the saved drive alone.
			if (compatVersion != -1) {
				if (compatVersion < 13) {
					App.Instance.MyDeviceInfo.drive = DriveEnum.DropBox;
				}
			}
			// Stores the current version afterwards, so the downgrade check above sees the new
			// value on the next appearance.
			ServiceFunctionsDroid.SaveSetting("CompatVersion", ServiceFunctionsDroid.GetCompatVersion());


			// Google and NS both map to index 0 and DropBox to index 1. The change handler saves
			// SelectedIndex+1 as the DriveEnum, so this mapping and that one must stay in step.
			switch (App.Instance.MyDeviceInfo.drive) {
				case DriveEnum.Google:
				case DriveEnum.NS:
					optDrive.SelectedIndex = 0;
					btnStart.Text = App.Instance.GetTranslation("btnStartGoogle");
					btnLogin.Text = App.Instance.GetTranslation("btnLoginGoogle");
					break;
				case DriveEnum.DropBox:
					optDrive.SelectedIndex = 1;
					
					btnStart.Text = App.Instance.GetTranslation("btnStart");
					btnLogin.Text = App.Instance.GetTranslation("btnLogin");
					break;
			}

			optDriveSetFromCode = false;
		}

		public void UpdateUI()
		{
			switch (LoginWaitModus) {
				case MainPage.LoginWaitModusEnum.Wait:
					stackLayoutMain.IsVisible = false;
					stackLayoutLoginWait.IsVisible = true;
					lblLoading.IsVisible = true;
					break;
				case MainPage.LoginWaitModusEnum.Blank:
					stackLayoutMain.IsVisible = false;
					stackLayoutLoginWait.IsVisible = true;
					lblLoading.IsVisible = false;
					break;
				case MainPage.LoginWaitModusEnum.Login:
					// The login layout is locked to portrait.
					Xamarin.Essentials.Platform.CurrentActivity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
					stackLayoutMain.IsVisible = true;
					stackLayoutLoginWait.IsVisible = false;
					lblLoading.IsVisible = false;

					string strAccessToken;
					// The token key depends on the drive; an empty or missing token keeps the
					// login button disabled for either role.
					if (App.Instance.MyDeviceInfo.drive == DriveEnum.DropBox) {
						ServiceFunctionsDroid.GetSetting("AccessToken", out strAccessToken);
					} else{
						ServiceFunctionsDroid.GetSetting("google_accessToken", out strAccessToken);
					}

					switch (App.Instance.MyDeviceInfo.rule) {
						case Rule.Camera:
							imgCheckedCamera.Opacity = 1;
							imgCheckedViewer.Opacity = 0;
							btnStart.IsEnabled = true;
							if (String.IsNullOrEmpty(strAccessToken)) {
								btnLogin.IsEnabled = false;
							} else {
								btnLogin.IsEnabled = true;
							}
							lblPlugPowerSupply.Text = App.Instance.GetTranslation("lblPlugPowerSupply");
							break;
						case Rule.Viewer:
							imgCheckedCamera.Opacity = 0;
							imgCheckedViewer.Opacity = 1;
							btnStart.IsEnabled = true;
							if (String.IsNullOrEmpty(strAccessToken)) {
								btnLogin.IsEnabled = false;
							} else {
								btnLogin.IsEnabled = true;
							}
							// Only the camera role shows the power supply hint.
							lblPlugPowerSupply.Text = "";
							break;
						case Rule.NS:
							imgCheckedCamera.Opacity = 0;
							imgCheckedViewer.Opacity = 0;
							// With no role chosen, neither start nor login is possible.
							btnStart.IsEnabled = false;
							btnLogin.IsEnabled = false;
							break;
					}
					break;
			}
			return;
		}

		private void btnCamera_Click()
		{
			App.Instance.SaveMyDeviceInfoRule(Rule.Camera);
			UpdateUI();
		}

		private void btnViewer_Click()
		{
			App.Instance.SaveMyDeviceInfoRule(Rule.Viewer);
			UpdateUI();
		}

		private void optDrive_SelectedItemChanged(object sender, EventArgs e)
		{
			if (optDriveSetFromCode) {
				return;
			}
			// Index 0 is saved as DriveEnum value 1, index 1 as value 2.
			App.Instance.SaveMyDeviceInfoDrive((DriveEnum)(optDrive.SelectedIndex+1));
			UpdateDriveLogin();
			UpdateUI();
		}

		private async void btnStart_Clicked(object sender, EventArgs e)
		{
			// SelectedIndex+1 equal to 2 means index 1, the DropBox entry.
			if ((optDrive.SelectedIndex + 1) == 2) {
				// Authorization runs only when no client can be created; otherwise the app goes
				// straight on.
				if (!await DropBoxService.Instance.CreateDriveClientAsync()) {
					await DropBoxService.Instance.AuthorizeAsync();
				} else {
					App.Instance.OpenVideoRecorderOrVideoListPage();
				}
			} else {
				if (!await GoogleDriveService.Instance.CreateDriveClientAsync()) {
					await GoogleDriveService.Instance.AuthorizeAsync();
				} else {
					App.Instance.OpenVideoRecorderOrVideoListPage();
				}
			}
		}

		private async void btnLogin_Clicked(object sender, EventArgs e)
		{
			// Login always reauthorizes without first trying to create a client.
			if ((optDrive.SelectedIndex + 1) == 2) {
				await DropBoxService.Instance.AuthorizeAsync();
			} else {
				await GoogleDriveService.Instance.AuthorizeAsync();
			}
		}

		private void btnSetAsViewer_Clicked(object sender, System.EventArgs e)
		{
			App.Instance.SaveMyDeviceInfoRule(Rule.Viewer);
			UpdateUI();
		}

		private void btnSetAsCamera_Clicked(object sender, System.EventArgs e)
		{
			App.Instance.SaveMyDeviceInfoRule(Rule.Camera);
			UpdateUI();
		}

		private void ImgCheckedCamera_Tapped(object sender, EventArgs e)
		{
			// Tapping either checkmark image saves that role and redraws, like the role buttons.
			App.Instance.SaveMyDeviceInfoRule(Rule.Camera);
			UpdateUI();
		}

		private void ImgCheckedViewer_Tapped(object sender, EventArgs e)
		{
			App.Instance.SaveMyDeviceInfoRule(Rule.Viewer);
			UpdateUI();
		}

		private async void Help_Tapped(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new Help());
		}
	}
}

/*
 * Handles the playback controls of the video preview page: slider seeking, play, stop and pause,
 * stepping through the video list, help and sharing. Playback goes through the shared
 * VideoPlayer_CustomRenderer.Instance, while PreviewState, VideoNr and VideoFileName record which
 * item is shown and what the page should display. Switching items cancels any running drive
 * download, stops playback and calls PlayVideoOrShowSnapshotAsync, which downloads a missing file
 * and then plays it or shows it as a snapshot. UpdateUIAsync refreshes the controls after each
 * state change.
 */
using Android.Content;
using Android.Media;
using Android.Widget;
using Newtonsoft.Json.Linq;
using valrevan.WebCam.Droid;
using Plugin.InAppBilling;
using Rg.Plugins.Popup.Services;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Android.Media.MediaPlayer;

namespace valrevan.WebCam
{
	public partial class VideoPreview : ContentPage2
	{
		private void sliderVideo_ValueChanged(object sender, ValueChangedEventArgs e)
		{
			// Slider changes made by code are skipped, so only user moves trigger a seek.
			if (!sliderSetFromCode)
			{
				if (timerSliderVideo == null)
				{
					// One-shot 500 ms timer, created once and reused; restarting it on every
					// change means the seek runs only after the slider has rested for half a
					// second.
					timerSliderVideo = new System.Timers.Timer(500); // interval in ms
					timerSliderVideo.AutoReset = false;
					timerSliderVideo.Elapsed += (o, a) =>
					{
						// Elapsed fires off the UI thread, so the seek and UI update are
						// marshalled to the main thread.
						Device.BeginInvokeOnMainThread(async () =>
						{
							// The slider value is a percentage of Duration: for example 25 with a
							// Duration of 60000 gives 15000.
							int pos = (int)(sliderVideo.Value * VideoPlayer_CustomRenderer.Instance.Duration / 100);
							VideoPlayer_CustomRenderer.Instance.CurrentPosition = pos;
							VideoPlayer_CustomRenderer.Instance.CurrentPosPause = pos;
							await UpdateUIAsync(true);
						});
					};
				}
				timerSliderVideo.Stop();
				timerSliderVideo.Start();
			}
		}

		private async void btnHelp_Click()
		{
			var p=new Help();
			await Navigation.PushAsync(p);
			p.GoTo("sethref('#videoviewer');");
		}

		private async void btnPlay_Click()
		{
			await PlayVideoOrShowSnapshotAsync();
		}

		void StopVideo()
		{
			VideoPlayer_CustomRenderer.Instance?.StopVideo();
			PreviewState = PreviewStateEnum.Pause;
		}

		void PauseVideo()
		{
			VideoPlayer_CustomRenderer.Instance?.PauseVideo();
			PreviewState = PreviewStateEnum.Pause;
		}

		private async Task PlayVideoOrShowSnapshotAsync()
		{
			// Nothing happens while already playing.
			if (PreviewState == PreviewStateEnum.Play) return;
			var vliList = GetVideoListItemList();
			string videoPathFileName = ServiceFunctionsDroid.GetLocalFolderReceive() + vliList[VideoNr].VideoFileName;
			// A file missing locally is fetched from drive first, with the DownloadFile state
			// shown while waiting.
			if (!System.IO.File.Exists(videoPathFileName))
			{
				PreviewState = PreviewStateEnum.DownloadFile;
				await UpdateUIAsync(false);
				await DriveService.Instance.DownloadFileFromDriveAsync(vliList[VideoNr].VideoFileName, false, new DriveService.CancelTokenClass(), false);
			}
			// Checked again after the download attempt; if it is still missing, both error labels
			// get the translated message and the state becomes Error.
			if (System.IO.File.Exists(videoPathFileName))
			{
				VideoListModel.SetMarkColor(vliList[VideoNr]);
				// Files that are not videos are shown as snapshots, and timerSlider is started
				// only for real video playback.
				if (DriveService.IsVideoFileName(videoPathFileName))
				{
					VideoPlayer_CustomRenderer.Instance.PlayVideo(videoPathFileName);
					PreviewState = PreviewStateEnum.Play;
					timerSlider.Start();
				}
				else
				{
					PreviewState = PreviewStateEnum.Snapshot;
				}
			}
			else
			{
				lblError.Text = App.Instance.GetTranslation("errorDownload", vliList[VideoNr].VideoFileName);
				lblErrorSh.Text = App.Instance.GetTranslation("errorDownload", vliList[VideoNr].VideoFileName);
				PreviewState = PreviewStateEnum.Error;
			}
			await UpdateUIAsync(false);
		}

		public async Task PlayNewFile(string videoFileName)
		{
			VideoFileName = videoFileName;
			// The index is reset before VideoNrFromVideoName runs, and the current video is
			// stopped before the new file is played.
			VideoNr = 0;
			StopVideo();
			VideoNrFromVideoName();
			await UpdateUIAsync(false);
            await PlayVideoOrShowSnapshotAsync();
            await UpdateUIAsync(false);
        }

        private async void btnPrevious_Click()
		{
			if (VideoNr > 0)
			{
				// Cancels the download for the current item, if one is running, before moving to
				// the previous one.
				DriveService.Instance.CancelToken?.FireCancel();
				var vliList = GetVideoListItemList();
				VideoNr--;
				VideoFileName = vliList[VideoNr].VideoFileName;
				await UpdateUIAsync(false);
				StopVideo();
				await PlayVideoOrShowSnapshotAsync();
			}
			await UpdateUIAsync(false);
		}

		private async void btnNext_Click()
		{
			var vliList = GetVideoListItemList();
			// On the last item, or with an empty list where Count-1 is -1, only the UI refresh
			// runs.
			if (VideoNr < vliList.Count-1)
			{
				DriveService.Instance.CancelToken?.FireCancel();
				VideoNr++;
				VideoFileName = vliList[VideoNr].VideoFileName;
				await UpdateUIAsync(false);
				StopVideo();
				await PlayVideoOrShowSnapshotAsync();
			}
			await UpdateUIAsync(false);
		}

		private void btnShare_Click()
		{
			string videoPathFileName = ServiceFunctionsDroid.GetLocalFolderReceive() + VideoFileName;
			ShareVideoFile(videoPathFileName);
		}

		public void ShareVideoFile(string pathFileName)
		{
			try
			{
				using (var videoFile = new Java.IO.File(pathFileName))
				{
					// GetUriForFile builds a content URI through this FileProvider authority,
					// which the app manifest must declare; the read-grant flag below lets the
					// chosen app open it.
					var fileUri = AndroidX.Core.Content.FileProvider.GetUriForFile(
						  Xamarin.Essentials.Platform.CurrentActivity,
						  "com.valrevan.webcam.provider",
						  videoFile);

					var sIntent = new Intent(Intent.ActionSend);
					sIntent.SetType("video/*");
					sIntent.PutExtra(Intent.ExtraStream, fileUri);

					var appName = (string)Xamarin.Forms.Application.Current.Resources["app_name"];
					string subject = App.Instance.GetTranslation("shareSubject", appName, Path.GetFileName(pathFileName));
					sIntent.PutExtra(Intent.ExtraSubject, subject);

					sIntent.SetFlags(ActivityFlags.GrantReadUriPermission);
					Xamarin.Essentials.Platform.CurrentActivity.StartActivity(Intent.CreateChooser(sIntent, App.Instance.GetTranslation("shareDialogTitle")));
				}
			}
			catch (Exception exc)
			{
				// Any failure is shown as an alert that is not awaited.
				ServiceFunctions.ShowAlertAsync(App.Instance.GetTranslation("messageBoxError"), exc.Message, this);
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using valrevan;
using valrevan.WebCam;
using Xamarin.Forms;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    /// <summary>
    /// The cloud drive through DriveService on the Google Drive replacement; DropboxTests runs the same on Dropbox.
    /// </summary>
    [Collection("App")]
    public class DriveTests
    {
        /// <summary>
        /// The app started and signed in on a drive: on MainPage the user picks the drive (and Camera when no role is chosen yet)
        /// and taps Start, which signs in and opens the role's page.
        /// </summary>
        internal static void SignIn(string drive = "optGoogle")
        {
            if (App.Instance == null)
                Start();
            WaitUntil(() => App.Instance.mainPage?.LoginWaitModus == MainPage.LoginWaitModusEnum.Login || !(CurrentPage is MainPage), "the app has started");
            if (CurrentPage is MainPage main)
                system.RunOnMainSync(() =>
                {
                    foreach (var name in App.Instance.MyDeviceInfo.rule == Rule.NS ? new[] { "lblCamera", drive } : new[] { drive })
                    {
                        var view = main.FindByName<View>(name);
                        view.GestureRecognizers.OfType<TapGestureRecognizer>().Single().SendTapped(view);
                    }
                    ((IButtonController)main.FindByName<Button>("btnStart")).SendClicked();
                });
            WaitUntil(() => DriveService.Instance.IsConnected, "signed in on " + drive);
        }

        [Fact]
        public Task UploadedFileIsListedDownloadedAndDeletedWithinTheFreeSpace()
        {
            SignIn();
            return RoundTrip();
        }

        /// <summary>
        /// The user leaves the preview of a snapshot the drive does not hold yet, which the download keeps trying, while the send
        /// loop starts an upload: the preview's cancel (through DriveService.CancelToken) ends the download at once and the upload
        /// goes on to the end.
        /// </summary>
        [Fact]
        public async Task CancellingADownloadEndsItAtOnceAndLeavesAnUploadAlone()
        {
            SignIn();
            var drive = DriveService.Instance;
            string name = "Cam_snapshot_" + ServiceFunctions.GetPostFileName(DateTime.Now) + ".jpg";
            string dir = Directory.CreateTempSubdirectory("telbeno-drive").FullName, file = Path.Combine(dir, name);
            File.WriteAllBytes(file, new byte[5000]);
            try
            {
                Assert.NotNull(await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync());
                var watch = Stopwatch.StartNew();
                var download = drive.DownloadFileFromDriveAsync("Cam_snapshot_" + ServiceFunctions.GetPostFileName(DateTime.Now.AddDays(-1)) + ".jpg", true, new DriveService.CancelTokenClass(), false);
                await Task.Delay(500);
                var upload = drive.UploadFileToDriveAsync(file, false, new DriveService.CancelTokenClass());
                drive.CancelToken?.FireCancel();
                Assert.True(await upload);
                Assert.Equal("", await download);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "the cancelled download ended after " + watch.Elapsed);
            }
            finally
            {
                await drive.DeleteFilesAsync(p => { });
                Directory.Delete(dir, true);
            }
        }

        /// <summary>An upload that Google Drive refuses (here for want of room) fails for its caller.</summary>
        [Fact]
        public async Task AnUploadTheDriveRefusesFails()
        {
            SignIn();
            var google = new GoogleDriveService();
            Assert.True(await google.CreateDriveClientAsync());
            Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", "0");
            try
            {
                using var stream = new MemoryStream(new byte[5000]);
                await Assert.ThrowsAsync<Google.GoogleApiException>(() => google.UploadFileAsync(DriveService.folderNameSnapshot + "/Cam_snapshot_" + ServiceFunctions.GetPostFileName(DateTime.Now) + ".jpg", stream, CancellationToken.None));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", null);
                google.StopTimerRefreshAccessToken();
            }
        }

        internal static async Task RoundTrip()
        {
            var drive = DriveService.Instance;
            string name = "Cam_snapshot_" + ServiceFunctions.GetPostFileName(DateTime.Now) + ".jpg";
            string dir = Directory.CreateTempSubdirectory("telbeno-drive").FullName, file = Path.Combine(dir, name);
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(file, bytes);
            try
            {
                // An account of 1 GB: the free space is what its files leave.
                const ulong quota = 1UL << 30;
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", quota.ToString());
                Assert.NotNull(await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync());
                var free = drive.FreeSpace;

                // 50 MB free or less: nothing is uploaded, the file stays and the camera reports the full drive.
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", (quota - free + (40UL << 20)).ToString());
                await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync();
                Assert.False(await drive.UploadFileToDriveAsync(file, true, new DriveService.CancelTokenClass()));
                Assert.True(File.Exists(file));
                Assert.Equal(App.errorMsgDropBoxDiskQuotaError, App.Instance.MyDeviceInfo.errorMsg);

                // With room the file goes up, the local copy is removed, the error is cleared and the free space shrinks by its size.
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", quota.ToString());
                await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync();
                Assert.True(await drive.UploadFileToDriveAsync(file, true, new DriveService.CancelTokenClass()));
                Assert.False(File.Exists(file));
                Assert.Equal("", App.Instance.MyDeviceInfo.errorMsg);
                await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync();
                Assert.Equal(free - (ulong)bytes.Length, drive.FreeSpace);

                var items = new List<VideoListItem>();
                Assert.True(await drive.GetThumbListItemsFromDriveAsync(items));
                var item = Assert.Single(items, i => i.VideoFileName == name);
                Assert.Equal(DriveService.GetThumbFileNameFromSnapshotFileName(name), item.ThumbFileName);

                var local = await drive.DownloadFileFromDriveAsync(name, true, new DriveService.CancelTokenClass(), false);
                Assert.Equal(bytes, File.ReadAllBytes(local));
                File.Delete(local);

                var progress = new List<string>();
                await drive.DeleteFilesAsync(progress.Add);
                // Dropbox's folders are emptied file by file, counting; the other drive deletes each folder.
                Assert.Equal(App.Instance.MyDeviceInfo.drive == DriveEnum.DropBox ? new[] { "1/1" } : new[] { "Video", "Snapshot", "Done" }, progress);
                items.Clear();
                Assert.True(await drive.GetThumbListItemsFromDriveAsync(items));
                Assert.Empty(items);
                // A file that is not on the drive is not downloaded: an empty path after the tries.
                Assert.Equal("", await drive.DownloadFileFromDriveAsync(DriveService.GetThumbFileNameFromSnapshotFileName(name), true, new DriveService.CancelTokenClass(), true));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", null);
                Directory.Delete(dir, true);
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using valrevan;
using valrevan.WebCam;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    [Collection("App")]
    public class DropboxTests
    {
        /// <summary>
        /// Start on Dropbox: the app opens the browser at the authorize address, its loopback listener serves the page whose script
        /// hands the code to the token path, and back in the app the camera page opens on the signed-in Dropbox.
        /// </summary>
        [Fact]
        public Task SignsInThroughTheBrowserAndKeepsItsFilesOnDropbox()
        {
            DriveTests.SignIn("optDropBox");
            WaitUntil(() => CurrentPage is VideoRecorderPage, "the camera page is up");
            Assert.Equal(DriveEnum.DropBox, App.Instance.MyDeviceInfo.drive);
            return DriveTests.RoundTrip();
        }

        /// <summary>
        /// A team member's account is connected with the team's free space; a file larger than one upload chunk (128 KiB) is sent
        /// again to the path it already has, as the send loop does when a try failed after the file went up.
        /// </summary>
        [Fact]
        public async Task ATeamAccountIsConnectedAndALargeFileIsSentAgain()
        {
            DriveTests.SignIn("optDropBox");
            var drive = DriveService.Instance;
            string name = "Cam_video_" + ServiceFunctions.GetPostFileName(DateTime.Now) + ".mkv";
            string dir = Directory.CreateTempSubdirectory("telbeno-drive").FullName, file = Path.Combine(dir, name);
            File.WriteAllBytes(file, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", (1UL << 30).ToString());
            try
            {
                Assert.NotNull(await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync());
                var free = drive.FreeSpace;
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_TEAM", "1");
                Assert.NotNull(await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync());
                Assert.True(drive.IsConnected);
                Assert.Equal(free, drive.FreeSpace);
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_TEAM", null);

                Assert.True(await drive.UploadFileToDriveAsync(file, false, new DriveService.CancelTokenClass()));
                Assert.True(await drive.UploadFileToDriveAsync(file, false, new DriveService.CancelTokenClass()));
            }
            finally
            {
                await drive.DeleteFilesAsync(p => { });
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_TEAM", null);
                Environment.SetEnvironmentVariable("TELBENO_DRIVE_QUOTA", null);
                await drive.GetEMailAndIsConnectStateAndFreeSpaceAsync();
                Directory.Delete(dir, true);
            }
        }
    }
}

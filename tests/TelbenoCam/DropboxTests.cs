using System.Threading.Tasks;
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
    }
}

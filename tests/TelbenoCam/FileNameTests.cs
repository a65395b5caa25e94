/*
 * Builds the four names for one recording from a fixed time and device name, then checks that each
 * parses back to that time and device, that the drive helpers pair each video or snapshot with its
 * thumbnail, and that a string not built this way fails to parse.
 */
using System;
using valrevan;
using valrevan.WebCam;
using Xunit;

namespace TelbenoCam.Tests
{
    public class FileNameTests
    {
        [Fact]
        public void RecordingNamesParseBackAndPairUp()
        {
            // The apostrophe and underscore test the device-name sanitizing: the test expects
            // Max-s-Phone 2 back.
            App.UnitTestDeviceName = "Max's_Phone 2";
            var time = new DateTime(2024, 5, 6, 7, 8, 9);
            ServiceFunctions.GetVideoAndThumbAndShFileName(out string video, out string thumb, out string shThumb, out string sh, time);

            foreach (var name in new[] { video, thumb, shThumb, sh })
            {
                // The directory prefix makes the parse work on a full path rather than a bare
                // name.
                Assert.True(ServiceFunctions.GetDateTimeAndDeviceNameFromFileName("/sdcard/Send/" + name, out DateTime parsedTime, out string device));
                Assert.Equal(time, parsedTime);
                Assert.Equal("Max-s-Phone 2", device);
            }
            // The drive and the list find each file's partner by name.
            Assert.True(DriveService.IsVideoFileName(video) && DriveService.IsSnapshotFileName(sh));
            Assert.Equal(thumb, DriveService.GetThumbFileNameFromVideoName(video));
            Assert.Equal(shThumb, DriveService.GetThumbFileNameFromSnapshotFileName(sh));
            // The transcoded video (IceLinkContext) is named from the recording's time like the thumbnail.
            Assert.Equal(video, ServiceFunctions.GetPreDeviceNameFileName(App.UnitTestDeviceName) + ServiceFunctions.GetVideoPreString()
                + ServiceFunctions.GetPostFileName(time) + ".mkv");

            // A string that is not a recording name returns false.
            Assert.False(ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(SignalRService.NotificationTypeDirect, out _, out _));
        }
    }
}

using valrevan.WebCam;
using Xamarin.Forms;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    /// <summary>Unit-level checks of parts no page test reaches alone: a camera's item as the viewer keeps it, and the screen's unit conversions.</summary>
    [Collection("App")]
    public class UnitTests
    {
        static void EnsureApp()
        {
            if (App.Instance == null)
                Start();
            WaitUntil(() => App.Instance.MyDeviceInfo != null && App.Instance.mainPage != null && Application.Current.MainPage.Height > 0, "the app has started");
        }

        [Fact]
        public void TheMicLocksAndRestoresTheAmplifierOfAnItemNoViewIsBoundTo()
        {
            EnsureApp();
            var item = new DeviceInfoItem(new DeviceInfo()) { DeviceName = "Cam-unbound", AmpOn = true };
            item.MicOn = true;
            Assert.False(item.AmpOn, "the mic forces the amplifier off");
            Assert.False(item.BtnAmpIsEnabled, "and locks its button");
            item.MicOn = false;
            Assert.True(item.AmpOn, "the mic off restores the amplifier");
            Assert.True(item.BtnAmpIsEnabled);
        }

        [Fact]
        public void PageHeightAndPixelHeightConvertBothWays()
        {
            EnsureApp();
            var pixels = ServiceFunctionsDroid.FdpToPixHeight(100);
            Assert.Equal(300, pixels);   // the stand-in phone: density 3
            Assert.Equal(100, ServiceFunctionsDroid.PixToFdpHeight(pixels), 3);
        }
    }
}

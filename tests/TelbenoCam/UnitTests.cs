/*
 * Checks parts of the app no page test reaches alone: a camera item on its own, the conversion
 * between screen units and pixels, the chat page, and the photo viewer's pinch and pan. These
 * checks share the "App" collection with StartTests, so they run one at a time beside the app that
 * Start brings up. They also reuse its helpers: OnMain runs code on the main thread and WaitUntil
 * polls a condition there.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using valrevan.WebCam;
using valrevan.WebCam.Controls;
using Xamarin.Forms;
using Xunit;
using static TelbenoCam.Tests.StartTests;

namespace TelbenoCam.Tests
{
    /// <summary>Unit-level checks of parts no page test reaches alone: a camera's item as the viewer keeps it, and the screen's unit conversions.</summary>
    [Collection("App")]
    public class UnitTests
    {
        /// <summary>
        /// The started app stays in the process, so Start runs only once for all tests. The height
        /// check waits until the main page has been laid out as well as created.
        /// </summary>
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
            // This item is built from a fresh DeviceInfo and given to no page, so only its own
            // property setters can change AmpOn and BtnAmpIsEnabled.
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
            // The round trip must return 100 to three decimal places.
            Assert.Equal(100, ServiceFunctionsDroid.PixToFdpHeight(pixels), 3);
        }
    
        [Fact]
        public void TheChatPageShowsTheSessionsEventsOnlyWhileItIsShown()
        {
            EnsureApp();
            // OnPeerJoined is non-public, so reflection finds it. Invoking it stands for the
            // session reporting a peer.
            var peerJoined = typeof(IceLinkContext).GetMethod("OnPeerJoined", BindingFlags.NonPublic | BindingFlags.Instance);
            var chat = OnMain(() => new TextChat());
            var log = chat.FindByName<Label>("textLog");
            OnMain(() => Application.Current.MainPage.Navigation.PushAsync(chat, false)).Wait();
            peerJoined.Invoke(IceLinkContext.Instance, new object[] { "Porch" });
            WaitUntil(() => log.Text.Contains("Porch has joined."), "the shown page logs the peer");
            OnMain(() => Application.Current.MainPage.Navigation.PopAsync(false)).Wait();
            peerJoined.Invoke(IceLinkContext.Instance, new object[] { "Garden" });
            // A fixed wait gives a late update time to reach the label. Absence can only be
            // checked within that window.
            Thread.Sleep(300);
            Assert.DoesNotContain("Garden", OnMain(() => log.Text));
        }

        /// <summary>The photo viewer, painting on the stand-in's surface; the last painted picture is kept.</summary>
        sealed class Viewer : PinchPanImage
        {
            /// <summary>
            /// Replaced on every paint and null until the first one.
            /// </summary>
            public SKBitmap Painted;
            protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
            {
                base.OnPaintSurface(e);
                using var image = e.Surface.Snapshot();
                Painted = SKBitmap.FromImage(image);
            }
        }

        [Fact]
        public void APanAfterAPinchKeepsTheZoom()
        {
            var file = Path.Combine(Path.GetTempPath(), "telbeno-pinch.png");
            using (var bitmap = new SKBitmap(100, 100))
            {
                bitmap.Erase(SKColors.Red);
                File.WriteAllBytes(file, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            var viewer = new Viewer { WidthRequest = 100, HeightRequest = 100, Source = file };
            void Touch(long finger, SKTouchAction action, float x) => viewer.SendTouch(new SKTouchEventArgs(finger, action, new SKPoint(x, 50)));
            // Two fingers 40 apart around the middle spread to 80: twice the size, the picture now from -50 to 150.
            Touch(0, SKTouchAction.Pressed, 30);
            Touch(1, SKTouchAction.Pressed, 70);
            Touch(1, SKTouchAction.Moved, 110);
            Touch(1, SKTouchAction.Released, 110);
            Thread.Sleep(300);
            // The first finger goes on 10 to the right: the zoomed picture follows it (from -40 to 160).
            Touch(0, SKTouchAction.Moved, 40);
            // The pan must keep the zoom. With the picture at -40 to 160, x = 5 is red. If the pan
            // had dropped back to size 1, shifted 10 to span 10 to 110, x = 5 would lie outside
            // it.
            Assert.Equal(SKColors.Red, viewer.Painted.GetPixel(5, 50));
        }
    }
}

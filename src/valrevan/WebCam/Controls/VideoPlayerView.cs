using Xamarin.Forms;

namespace valrevan.WebCam.Controls
{
    /// <summary>
    /// Place of the video player in a page; Droid.VideoPlayer_CustomRenderer plays the video in it.
    /// </summary>
    public class VideoPlayerView : View
    {
    }
}

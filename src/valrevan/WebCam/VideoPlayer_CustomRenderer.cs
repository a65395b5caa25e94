/*
 * Wraps one Android VideoView for a VideoPlayerView and offers play, pause, stop and seek on it.
 * It keeps a resume point, so playing the same file again goes on from where it paused.
 * OnElementChanged creates the view once, and every member below reads videoView, so none may be
 * used before an element is attached. When playback completes, the resume point returns to 0 and
 * OnPlay_Completion is raised.
 */
using System;
using Android.Widget;
using valrevan.WebCam.Controls;
using Xamarin.Forms.Platform.Android;

namespace valrevan.WebCam.Droid
{
    /// <summary>
    /// Plays the videos of VideoPreview in an Android VideoView; the last renderer made is Instance. Times are in ms.
    /// </summary>
    public class VideoPlayer_CustomRenderer : ViewRenderer<VideoPlayerView, VideoView>
    {
        public static VideoPlayer_CustomRenderer Instance { get; private set; }

        VideoView videoView;
        string videoPathFileName;

        public event EventHandler OnPlay_Completion;

        public VideoPlayer_CustomRenderer()
        {
            Instance = this;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<VideoPlayerView> e)
        {
            base.OnElementChanged(e);
            // Skipping when videoView already exists stops a later element change from building a
            // second native view.
            if (e.NewElement != null && videoView == null)
            {
                videoView = new VideoView(MainActivity.Instance);
                videoView.Completion += (s, a) =>
                {
                    CurrentPosPause = 0;
                    OnPlay_Completion?.Invoke(this, EventArgs.Empty);
                };
                SetNativeControl(videoView);
            }
        }

        public int Duration => videoView.Duration;

        public int CurrentPosition
        {
            get => videoView.CurrentPosition;
            set => videoView.SeekTo(value);
        }

        /// <summary>Where the next PlayVideo of the same file starts.</summary>
        public int CurrentPosPause { get; set; }

        public void PlayVideo(string pathFileName)
        {
            // Only a new path reloads the file and resets the resume point. For example, paused at
            // 4200 ms, the same file starts again at 4200.
            if (pathFileName != videoPathFileName)
            {
                videoPathFileName = pathFileName;
                CurrentPosPause = 0;
                videoView.SetVideoPath(pathFileName);
            }
            videoView.SeekTo(CurrentPosPause);
            videoView.Start();
        }

        public void PauseVideo()
        {
            CurrentPosPause = videoView.CurrentPosition;
            videoView.Pause();
        }

        public void StopVideo()
        {
            videoView.StopPlayback();
            videoPathFileName = null;
            CurrentPosPause = 0;
        }
    }
}

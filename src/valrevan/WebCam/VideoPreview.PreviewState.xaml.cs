/*
 * Declares the video preview page's states as a nested enum.
 */
namespace valrevan.WebCam
{
    public partial class VideoPreview : ContentPage2
	{
		public enum PreviewStateEnum
		{
			NS,
			StartForm,
			DownloadFile,
			Error,
			Play,
			Pause,
			Snapshot,
		}
	}
}

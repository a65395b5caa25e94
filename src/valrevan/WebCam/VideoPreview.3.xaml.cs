namespace valrevan.WebCam
{
    public partial class VideoPreview : ContentPage2
    {
    }
}

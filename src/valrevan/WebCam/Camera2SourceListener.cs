using Android.Hardware.Camera2;

namespace valrevan.WebCam
{
    /// <summary>
    /// Told by IceLinkCustomCamera2Source when its capture session and its request builder are
    /// ready, so a listener can adjust the capture.
    /// </summary>
    public interface Camera2SourceListener
    {
        void onCameraCaptureSession(CameraCaptureSession session);
        void onCameraRequestBuilder(CaptureRequest.Builder builder);
    }
}

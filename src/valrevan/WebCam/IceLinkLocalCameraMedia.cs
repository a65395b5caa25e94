/*
 * Builds the local camera and audio media for an IceLink call on Android. The constructor fixes
 * the capture size, then picks or creates a preview, then calls Initialize, whose factory
 * overrides build the camera source from that preview and an OpenGL view sink. The source and sink
 * are kept in public fields so callers can reach and dispose them.
 */
using Android.Views;
using Android.Widget;
using Android.Content;

using FM.IceLink;
using FM.IceLink.Android;
using FM.IceLink.Matroska;
using FM.IceLink.Opus;
using FM.IceLink.Vp8;


namespace valrevan.WebCam
{
	public class IceLinkLocalCameraMedia : LocalMedia<FrameLayout>
	{
		public IceLinkCustomCameraPreview cameraPreview;

		public FM.IceLink.VideoConfig CameraConfig { get; set; } = new VideoConfig(640, 480, 30);

		public CameraSourceBase vs;
		public IceLinkCustomOpenGLSink ogl;

		public IceLinkLocalCameraMedia(Context context, bool disableAudio, bool disableVideo, AecContext aecContext, Resolution resolution, IceLinkCustomCameraPreview cameraPreview) : base(context, disableAudio, disableVideo, aecContext)
		{
			// Replaces the 640x480 default; a 1280x720 resolution gives VideoConfig(1280, 720,
			// 30), always at 30 fps.
			CameraConfig = new VideoConfig(resolution.Width, resolution.Height, 30);

			if (cameraPreview == null)
			{
				this.cameraPreview = new IceLinkCustomCameraPreview(context, LayoutScale.Contain);
			}
			else
            {
				this.cameraPreview = cameraPreview;
            }

			this.Initialize();
		}

		public void Dispose()
		{
			// Only the two custom camera source types are disposed; if vs is still null, nothing
			// happens.
			if (vs is IceLinkCustomCamera2Source)
			{ 
				((IceLinkCustomCamera2Source)vs).Dispose();
            }
			else if (vs is IceLinkCustomCameraSource)
            {
				((IceLinkCustomCameraSource)vs).Dispose();
            }
		}

        protected override VideoSource CreateVideoSource()
		{
			if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c2)
            {
				vs = new IceLinkCustomCamera2Source(cameraPreview, CameraConfig);
			}
			else
            {
				vs = new IceLinkCustomCameraSource(cameraPreview, CameraConfig);
			}

			return vs;
		}

		protected override ViewSink<FrameLayout> CreateViewSink()
		{
			ogl = new IceLinkCustomOpenGLSink(context);
			return ogl;
		}

		public View GetCameraView()
		{
			return cameraPreview._cameraViewContainer;
		}

	}
}

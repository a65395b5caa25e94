/*
 * Captures camera frames through Android Camera2 and turns them into I420 video frames for an
 * IceLink source, applying digital pan and zoom, brightness measurement and exposure control.
 * DoStart picks a camera and sizes, then opens the device on a background handler thread, and the
 * state callback hands the opened device to the preview. startCaptureSession sends the preview
 * surface and a YUV ImageReader through one repeating request. Each reader image is copied into
 * planar buffers, then cropped, scaled to Config, measured and raised on a dispatched thread, with
 * isRaising letting only one frame through at a time. One shared request builder is edited and
 * resent by the flash, night, focus and exposure methods. DoStop waits for the frame in flight
 * before closing the session, reader, device and thread.
 */
using System;
using FM.IceLink;
using Android.Content;
using Android.Hardware;
using Android.Hardware.Camera2;
using Android.Views;
using System.Linq;
using Java.Lang;
using Android.Graphics;
using Android.Media;
using System.Threading.Tasks;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;
using System.Collections.Generic;
using Java.Nio;
using Android.Hardware.Camera2.Params;
using System.Timers;
using static valrevan.ServiceFunctions;
using LibYuvSharp;
using Size = Android.Util.Size;
using Rect = Android.Graphics.Rect;

namespace valrevan.WebCam
{
    public class IceLinkCustomCamera2Source : CameraSourceBase, IDisposable
    {
        /// <summary>
        /// Upper bound of the zoom multiplier; SetZoom maps 0 to 100 percent onto 1 through this
        /// value.
        /// </summary>
        private static float zoomMax = 8;

        public static float GetZoomMax() => zoomMax;
        /// <summary>
        /// Mean luma of the last raised frame as a percentage of 255. The frame listener writes it,
        /// and CaptureCB reads it to steer exposure compensation in night vision.
        /// </summary>
        public float AvgBrightnessPercent { get; set; }
        /// <summary>
        /// Capture callback passed with every repeating request this class sends, so night-vision
        /// exposure logic runs after each completed capture.
        /// </summary>
        public CaptureCB capCB;
        /// <summary>
        /// Rotation in degrees attached to raised frames and given to the preview; setRotation
        /// computes it from the sensor orientation and the display rotation.
        /// </summary>
        private int bufferOrientation = 0;
        /// <summary>
        /// Last display rotation value seen; -1 makes the next setRotation call recompute, which
        /// DoStart relies on.
        /// </summary>
        private int lastRotation = -1;
        private Display defaultDisplay;
        private OrientationEventListener orientationEventListener;
        /// <summary>
        /// Volatile because these flags are written and read on the camera handler thread, the
        /// dispatch thread, a timer thread and DoStop. isCapturing gates whether images are
        /// processed at all; isRaising is true from the moment a frame is accepted until 20 ms
        /// after it is raised, so at most one frame is in flight.
        /// </summary>
        private volatile bool isCapturing = false;
        private volatile bool isRaising = false;

        /// <summary>
        /// Elapsed-realtime milliseconds of the last accepted frame, and the minimum gap in
        /// milliseconds between accepted frames (1000 / TargetFrameRate, set in DoStart).
        /// </summary>
        long lastTimestamp = 0;
        float desiredFrameDuration = 0;

        /// <summary>
        /// Reader sized to fullSize that delivers YUV_420_888 images to raiseFrame; it is recreated
        /// in each startCaptureSession and closed in stopCamera.
        /// </summary>
        private ImageReader videoBufferImageReader = null;
        private CameraCaptureSession cameraCaptureSession = null;
        /// <summary>
        /// The frame listener stops this timer once a frame has been scaled.
        /// </summary>
        public System.Timers.Timer OpenCameraTimer { get; set; }

        /// <summary>
        /// Looper thread and its handler, on which camera open, session state, capture results and
        /// image callbacks run; created in DoStart before OpenCamera and quit in DoStop.
        /// </summary>
        private HandlerThread backgroundCameraThread;
        private Handler backgroundCameraHandler;
        private Camera2SourceListener camera2EventListener = null;
        private CameraManager cameraManager = null;
        private CameraDevice cameraDevice = null;
        /// <summary>
        /// Id of the chosen camera. Every characteristics lookup here uses it, so DoStart must set
        /// it before setRotation, SetFocusAndAE or the range queries run.
        /// </summary>
        private string cameraId = "";

        public IceLinkCustomCameraPreview preview = null;

        /// <summary>
        /// Output sizes of the current camera: imageSizes for YUV_420_888, from which selectedSize
        /// and fullSize are chosen, and videoSizes for SurfaceTexture output.
        /// </summary>
        private Size[] videoSizes = null;
        private Size[] imageSizes = null;
        /// <summary>
        /// selectedSize is the size closest to TargetSize and becomes Config and the preview buffer
        /// size; fullSize is the larger reader size that frames are cropped and scaled from.
        /// </summary>
        private Size selectedSize = new Size(0, 0);
        private Size fullSize;
        private SurfaceTexture previewTexture = null;
        /// <summary>
        /// Surfaces created from previewTexture, one per startCaptureSession call, kept so
        /// stopCamera can release them.
        /// </summary>
        private List<Surface> previewSurfaces = new List<Surface>();

        private bool mirrorPreview = true;

        /// <summary>
        /// Self reference handed to the nested callback classes so they can reach this instance's
        /// private state.
        /// </summary>
        private IceLinkCustomCamera2Source me;

        /// <summary>
        /// Created in the constructor and passed to OpenCamera; its callbacks store the device, and
        /// stop capture on error or disconnect.
        /// </summary>
        private CameraDevice.StateCallback stateCallback = null;
        public void setListener(Camera2SourceListener listener)
        {
            camera2EventListener = listener;
        }
        public CameraDevice getCamera()
        {
            return cameraDevice;
        }
        public string getCameraId()
        {
            return cameraId;
        }
        public IceLinkCustomCameraPreview getPreview()
        {
            return preview;
        }
        public Size[] getVideoSizes()
        {
            return videoSizes;
        }
        public Size[] getImageSizes()
        {
            return imageSizes;
        }

        /// <summary>
        /// Fixed label, the same for every camera.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Android Camera2 Source";
            }
        }

        // For people that want to call directly and not grab the label property.
        public string getLabel()
        {
            return "Android Camera2 Source";
        }

        public Size GetSelectedSize()
        {
            return selectedSize;
        }

        /// <summary>
        /// A texture must be set before startCaptureSession, or no capture session is created.
        /// </summary>
        public void SetPreviewTexture(SurfaceTexture texture)
        {
            this.previewTexture = texture;
        }

        /// <summary>
        /// Lists one SourceInput per camera id, named by lens facing. The promise is resolved
        /// before returning; with no camera manager or a camera access failure it resolves with
        /// whatever was collected, which may be an empty array.
        /// </summary>
        public override Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();
            var inputList = new List<SourceInput>();

            if (cameraManager != null)
            {
                var ids = new string[0];

                try
                {
                    ids = cameraManager.GetCameraIdList();
                    for (int i = 0; i < ids.Length; i++)
                    {
                        inputList.Add(sourceInputFromCameraInfo(ids[i], i));
                    }
                }
                catch (CameraAccessException) 
                {
                    Log.Error("Error getting camera access in getInputs().");
                }
            }

            promise.Resolve(inputList.ToArray());
            return promise;
        }

        /// <summary>
        /// Returns the first camera whose lens-facing value is 0, which sourceInputFromCameraInfo
        /// names front-facing. Returns null when there is none or camera access fails.
        /// </summary>
        public SourceInput getFrontInput()
        {
            var ids = new string[0];

            try
            {
                ids = cameraManager.GetCameraIdList();

                for (int i = 0; i < ids.Length; i++)
                {
                    int lensFacing = (int)cameraManager.GetCameraCharacteristics(ids[i]).Get(CameraCharacteristics.LensFacing);
                    if (lensFacing == 0)
                    {
                        return sourceInputFromCameraInfo(ids[i], i);
                    }
                }
            }
            catch (CameraAccessException)
            {
                Log.Error("Error getting camera access in getFrontInput().");
            }
            
            return null;
        }

        /// <summary>
        /// Same scan as getFrontInput for lens-facing value 1 (back-facing), compared here as the
        /// string "1".
        /// </summary>
        public SourceInput getBackInput()
        {
            var ids = new string[0];

            try
            {
                ids = cameraManager.GetCameraIdList();

                for (int i = 0; i < ids.Length; i++)
                {
                    string lensFacing = ((int)cameraManager.GetCameraCharacteristics(ids[i]).Get(CameraCharacteristics.LensFacing)).ToString();
                    if (lensFacing == "1")
                    {
                        return sourceInputFromCameraInfo(ids[i], i);
                    }

                }
            }
            catch (CameraAccessException)
            {
                Log.Error("Error getting camera access in getBackInput().");
            }

            return null;
        }

        /// <summary>
        /// Same scan for lens-facing value 2, the external camera.
        /// </summary>
        public SourceInput getExternalInput()
        {
            var ids = new string[0];

            try
            {
                ids = cameraManager.GetCameraIdList();

                for (int i = 0; i < ids.Length; i++)
                {
                    int lensFacing = (int)cameraManager.GetCameraCharacteristics(ids[i]).Get(CameraCharacteristics.LensFacing);
                    if (lensFacing == 2)
                    {
                        return sourceInputFromCameraInfo(ids[i], i);
                    }
                }
            }
            catch (CameraAccessException)
            {
                Log.Error("Error getting camera access in getExternalInput().");
            }

            return null;
        }

        /// <summary>
        /// Builds a SourceInput from the camera id and a display name chosen by lens facing: 0
        /// front, 1 back, 2 external, any other value plain Camera. Camera access exceptions go
        /// back to the caller; the get*Input methods catch them.
        /// </summary>
        private SourceInput sourceInputFromCameraInfo(string cameraId, int index)
        {
            try
            {
                int lensFacing = (int)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.LensFacing);
                string name = "";
                if (lensFacing == 0)
                {
                    name = "Front-Facing Camera";
                }
                else if (lensFacing == 1)
                {
                    name = "Back-Facing Camera";
                }
                else if (lensFacing == 2)
                {
                    name = "External Camera";
                }
                else
                {
                    name = "Camera";
                }

                return new SourceInput(cameraId, name);
            }
            catch (CameraAccessException e)
            {
                throw e;
            }
        }

        public bool getMirrorPreview()
        {
            return mirrorPreview;
        }

        public void setMirrorPreview(bool mirrorPreview)
        {
            this.mirrorPreview = mirrorPreview;
        }

        /// <summary>
        /// Creates the callbacks first, then throws if the preview is null or CAMERA permission is
        /// not granted. The camera is not opened here; DoStart does that. The orientation listener
        /// calls setRotation on every sensor event, and setRotation does work only when the display
        /// rotation has changed.
        /// </summary>
        public IceLinkCustomCamera2Source(IceLinkCustomCameraPreview preview, VideoConfig targetConfig) : base(VideoFormat.I420, targetConfig)
        {
            me = this;
            stateCallback = new CameraStateListener(preview, me);
            capCB = new CaptureCB(this);
            raiseFrame = new OnImageAvailableListener(me);

            if (preview == null)
            {
                throw new System.Exception("Preview cannot be null.");
            }

            Context context = preview.Context;

            if (context.CheckCallingOrSelfPermission(Android.Manifest.Permission.Camera) != Android.Content.PM.Permission.Granted)
            {
                throw new System.Exception("Video capture permission has not been granted. Please add android.permission.CAMERA to your application manifest.");
            }

            this.preview = preview;

            // This CameraManager, obtained from the preview's context, serves every id,
            // characteristics and open call in the class.
            cameraManager = (CameraManager)context.GetSystemService(Context.CameraService);


            defaultDisplay = ServiceFunctionsDroid.GetWindowManager().DefaultDisplay;

            orientationEventListener = new OrientationEventListenerDelegate(context.ApplicationContext, SensorDelay.Normal, delegate (int i)
            {
                this.setRotation(defaultDisplay);
            });
        }

        /// <summary>
        /// Reads the current camera's stream configuration map and fills imageSizes and videoSizes.
        /// A missing map or any other failure is logged and rethrown, so DoStart rejects its
        /// promise.
        /// </summary>
        private void setPreviewSize() {
            try {
                StreamConfigurationMap map = (StreamConfigurationMap)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                if (map == null) {
                    throw new System.Exception("Failed to get configuration map: " + cameraId);
                }

                imageSizes = map.GetOutputSizes((int)Android.Graphics.ImageFormatType.Yuv420888);
                videoSizes = map.GetOutputSizes(Java.Lang.Class.FromType(typeof(SurfaceTexture)));
            } catch (System.Exception ex) {
                Log.Error("Error setting up camera2.", ex);
                throw;
            }
        }

        private void startBackgroundThreads()
        {
            // The handler is bound to the new thread's looper. Passing it to OpenCamera,
            // CreateCaptureSession, SetRepeatingRequest and the reader listener makes those
            // callbacks run off the UI thread.
            backgroundCameraThread = new HandlerThread("camera_background_thread");
            backgroundCameraThread.Start();
            backgroundCameraHandler = new Handler(backgroundCameraThread.Looper);
        }

        /// <summary>
        /// Returns false and does nothing when the display rotation equals lastRotation. Otherwise
        /// it maps the rotation to degrees and combines it with the sensor orientation: front
        /// lenses add, others subtract. A back sensor at 90 with the display at 270 gives (90 - 270
        /// + 360) % 360 = 180; a front sensor at 270 with the display at 90 gives 0. lastRotation
        /// is updated before the lookup, so a failed lookup still counts as handled and returns
        /// true.
        /// </summary>
        public bool setRotation(Display display)
        {
            int currentRotation = (int)display.Rotation;
            if (currentRotation == lastRotation)
            {
                return false;
            }
            lastRotation = currentRotation;
            try {
                CameraCharacteristics characteristics = cameraManager.GetCameraCharacteristics(cameraId);
                int sensorOrientation = (int)characteristics.Get(CameraCharacteristics.SensorOrientation);

                int degrees = 0;
                switch (currentRotation) {
                    case (int)SurfaceOrientation.Rotation0:
                        degrees = 0; break;
                    case (int)SurfaceOrientation.Rotation90:
                        degrees = 90; break;
                    case (int)SurfaceOrientation.Rotation180:
                        degrees = 180; break;
                    case (int)SurfaceOrientation.Rotation270:
                        degrees = 270; break;
                }

                // Frontfacing. Add orientation to sensor
                if ((int)characteristics.Get(CameraCharacteristics.LensFacing) == 0) {
                    bufferOrientation = (sensorOrientation + degrees) % 360;
                } else {
                    bufferOrientation = (sensorOrientation - degrees + 360) % 360;
                }

                preview.SetCameraRotation(bufferOrientation);
            } catch (CameraAccessException ex) {
                Log.Error("Camera access exception in Rotation.", ex);
            }

            return true;
        }

        /// <summary>
        /// Closes in dependency order: session, then reader, then device, then the preview
        /// surfaces. Each reference is nulled, so a repeated call skips what is already closed. A
        /// failure closing the reader is logged at debug level and ignored.
        /// </summary>
        private void stopCamera()
        {
            if (cameraCaptureSession != null)
            {
                cameraCaptureSession.Close();
                cameraCaptureSession = null;
            }

            try
            {
                if (videoBufferImageReader != null)
                {
                    videoBufferImageReader.Close();
                    videoBufferImageReader = null;
                }
            }
            catch (System.Exception ex)
            {
                Log.Debug("Video Image Buffer failed to close gracefully. Not an issue.", ex);
            }

            if (cameraDevice != null)
            {
                cameraDevice.Close();
                cameraDevice = null;
            }

            // The preview surfaces of the closed sessions are released.
            foreach (var surface in previewSurfaces)
            {
                surface.Release();
            }
            previewSurfaces.Clear();
        }

        /// <summary>
        /// Device state callback. OnOpened stores the device, asks the preview to update its
        /// surface size and registers this source with it.
        /// </summary>
        public class CameraStateListener : CameraDevice.StateCallback
        {
            private IceLinkCustomCameraPreview owner;
            private IceLinkCustomCamera2Source me;

            public CameraStateListener(IceLinkCustomCameraPreview owner, IceLinkCustomCamera2Source me)
            {
                if (owner == null)
                {
                    throw new ArgumentNullException("owner");
                }

                this.owner = owner;
                this.me = me;
            }

            public override void OnOpened(CameraDevice cameraDevice)
            {
                // Stored before the preview is notified, so code reached through SetCamera sees
                // the device; startCaptureSession checks it.
                me.cameraDevice = cameraDevice;
                me.preview.UpdateSurfaceSize();
                me.preview.SetCamera(me);
            }

            //This event happens upon disconnection of the camera (via
            //device.close() or any reasons other than error).
            public override void OnDisconnected(CameraDevice cameraDevice)
            {
                // DoStop does its work on a dispatched thread, so this callback returns without
                // waiting for the close.
                me.DoStop();
                Log.Error("Camera 2 device disconnected.");
            }

            //Although we can have more detailed error callback, let's just keep
            //it simple for the sake of beginning.
            public override void OnError(CameraDevice cameraDevice, [GeneratedEnum] CameraError error)
            {
                // An error before OnOpened (e.g. the camera is in use) hands the device to DoStop
                // too, so it is closed and the handler thread quits.
                me.cameraDevice = cameraDevice;
                me.DoStop();
                Log.Error("Camera 2 device errored.");
            }

        }


        private void stopBackgroundThread()
        {
            // QuitSafely lets messages already due on the camera thread finish before the looper
            // stops. Both fields are nulled, so the next DoStart creates a fresh thread.
            if (backgroundCameraThread != null)
            {
                backgroundCameraThread.QuitSafely();
                backgroundCameraThread = null;
                backgroundCameraHandler = null;
            }
        }

        /// <summary>
        /// ImageReader listener that turns each accepted YUV image into a cropped, scaled I420
        /// frame. It owns native DataBuffers: full-resolution planar Y, U and V buffers, reused
        /// while the Y size is unchanged, and three destination buffers, reused while the output
        /// size is unchanged.
        /// </summary>
        public class OnImageAvailableListener : Java.Lang.Object, IDisposable, ImageReader.IOnImageAvailableListener
        {
            private byte[] yBufferByteTemp = null;
            private byte[] uBufferByteTemp = null;
            private byte[] vBufferByteTemp = null;
            DataBuffer[] dstDB = new DataBuffer[3];
            /// <summary>
            /// Pan, zoom and orientation of the previous frame; any change restarts the focus
            /// timer.
            /// </summary>
            private float lastTransX;
            private float lastTransY;
            private float lastZoomMult;
            private int lastOrientation;
            /// <summary>
            /// One-shot timers created on first use: timerZoomFocus delays focus and exposure
            /// updates after pan or zoom changes, and betweenPicsTime clears isRaising 20 ms after
            /// a frame is raised.
            /// </summary>
            private System.Timers.Timer timerZoomFocus;
            private System.Timers.Timer betweenPicsTime;
            private IceLinkCustomCamera2Source me;
            /// <summary>
            /// Sizes the destination and full-resolution buffers were allocated for; a different
            /// size frees and reallocates them.
            /// </summary>
            private int lastDbSize = 0;
            DataBuffer yBufferPlanarFull;
            DataBuffer uBufferPlanarFull;
            DataBuffer vBufferPlanarFull;
            int lastYBufferSize = 0;
            /// <summary>
            /// Scaling filter, starting as box. The 120-frame calibration may switch it to none,
            /// and a saved choice replaces it.
            /// </summary>
            LibYuv.FilterMode avgScaleFilter = LibYuv.FilterMode.kFilterBox;
            int avgScaleTime = 0;
            int avgScaleCounter = 0;
            bool avgScaleFilterSaved = false;

            public OnImageAvailableListener(IceLinkCustomCamera2Source me)
            {
                this.me = me;
            }

            /// <summary>
            /// Runs on the camera handler thread. The image is acquired first so it can be closed
            /// on every exit path, which frees its slot among the reader's three. Images are
            /// dropped while another frame is in flight, while not capturing, or when they arrive
            /// too soon.
            /// </summary>
            public unsafe void OnImageAvailable(ImageReader reader)
            {
                try {
                    Android.Media.Image image = reader.AcquireNextImage();
                    if (me.isRaising)
                    {
                        if (image != null)
                        {
                            image.Close();
                        }
                        return;
                    }

                    me.isRaising = true;

                    if (!me.isCapturing)
                    {
                        if (image != null)
                        {
                            image.Close();
                        }
                        me.isRaising = false;
                        return;
                    }

                    // Throttle example: a TargetFrameRate of 15 gives a desiredFrameDuration of
                    // 66.7 ms, so an image 40 ms after the last accepted one is dropped and one at
                    // 70 ms is taken. With ReducedFrameRate the limit becomes 200 ms.
                    long currTimestamp = SystemClock.ElapsedRealtime();
                    long timeDiff = currTimestamp - me.lastTimestamp;
                    ServiceFunctions.LogWriteLine($"OnImageAvailable timeDiff: {timeDiff}, this.me.desiredFrameDuration {me.desiredFrameDuration}");

                    // At most 5 FPS if reduced frame rate requested
                    float desiredFrameDurationUsed = me.desiredFrameDuration;
                    if (App.Instance.ReducedFrameRate)
                    {
                        desiredFrameDurationUsed = 200;
                    }

                    if (me.lastTimestamp != -1 && timeDiff < desiredFrameDurationUsed)
                    {
                        if (image != null)
                        {
                            image.Close();
                        }
                        me.isRaising = false;
                        return;
                    }

                    // Updated only for accepted frames, so the gap is measured between frames that
                    // are raised.
                    me.lastTimestamp = currTimestamp;

                    if (image != null)
                    {
                        Android.Media.Image.Plane[] planes = image.GetPlanes();
                        ByteBuffer yBuffer = planes[0].Buffer;
                        ByteBuffer uBuffer = planes[1].Buffer;
                        ByteBuffer vBuffer = planes[2].Buffer;

                        int yBufferSize = 0;
                        int uBufferSize = 0;
                        int vBufferSize = 0;

                        // Chroma sizes are a quarter of the Y byte count, matching 4:2:0 planar
                        // planes. For example, a 1920 x 1080 Y plane with no row padding holds
                        // 2073600 bytes, giving 518400 for U and for V.
                        yBufferSize = yBuffer.Remaining();
                        uBufferSize = yBufferSize / 4;
                        vBufferSize = yBufferSize / 4;

                        int uPixelStride = planes[1].PixelStride;
                        int vPixelStride = planes[2].PixelStride;
                        int yRowStride = planes[0].RowStride;
                        int uRowStride = planes[1].RowStride;
                        int vRowStride = planes[2].RowStride;

                        // Reallocation depends only on the Y plane size. A new size frees the old
                        // planar buffers and sizes the managed temp arrays from each plane's
                        // remaining bytes.
                        if (yBufferByteTemp == null || lastYBufferSize != yBufferSize)
                        {
                            if (yBufferPlanarFull != null)
                            {
                                yBufferPlanarFull.Free();
                                uBufferPlanarFull.Free();
                                vBufferPlanarFull.Free();
                            }
                            yBufferPlanarFull = DataBuffer.Allocate(yBufferSize);
                            uBufferPlanarFull = DataBuffer.Allocate(uBufferSize);
                            vBufferPlanarFull = DataBuffer.Allocate(vBufferSize);
                            lastYBufferSize = yBufferSize;

                            yBufferByteTemp = new byte[yBuffer.Remaining()];
                            vBufferByteTemp = new byte[vBuffer.Remaining()];
                            uBufferByteTemp = new byte[uBuffer.Remaining()];
                        }

                        try
                        {
                            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                            sw.Start();

                            int src_index = 0;
                            int dst_index = 0;
                            int height = image.Height;
                            int width = image.Width;

                            // Copies the whole Y plane from its native address into the managed
                            // array, then copies width bytes per row while stepping the source by
                            // the row stride, which drops row padding. With width 1920 and row
                            // stride 1984, rows are read at 0, 1984, 3968 and written at 0, 1920,
                            // 3840.
                            fixed (byte* dstPtr = yBufferPlanarFull.Data)
                            {
                                fixed (byte* srcPtr2 = yBufferByteTemp)
                                {
                                    System.Buffer.MemoryCopy((void*)yBuffer.GetDirectBufferAddress(), srcPtr2, yBufferByteTemp.Length, yBufferByteTemp.Length);

                                    for (int i = 0; i < height; i++)
                                    {
                                        System.Buffer.MemoryCopy(srcPtr2 + src_index, dstPtr + dst_index, width, width);

                                        src_index += yRowStride;
                                        dst_index += width;
                                    }
                                }
                            }
                            long t1 = sw.ElapsedMilliseconds;

                            // Each chroma plane is copied out the same way, then ConvertStride2To1
                            // receives its pixel stride, row stride and the full image height and
                            // width, and writes into the planar buffer.
                            fixed (byte* dstPtr2 = uBufferPlanarFull.Data)
                            {
                                fixed (byte* srcPtr2 = uBufferByteTemp)
                                {
                                    System.Buffer.MemoryCopy((void*)uBuffer.GetDirectBufferAddress(), srcPtr2, uBufferByteTemp.Length, uBufferByteTemp.Length);
                                    LibVideoLib.ConvertStride2To1(uPixelStride, uRowStride, height, width, dstPtr2, srcPtr2);
                                }
                            }
                            long t2 = sw.ElapsedMilliseconds;

                            fixed (byte* dstPtr2 = vBufferPlanarFull.Data)
                            {
                                fixed (byte* srcPtr2 = vBufferByteTemp)
                                {
                                    System.Buffer.MemoryCopy((void*)vBuffer.GetDirectBufferAddress(), srcPtr2, vBufferByteTemp.Length, vBufferByteTemp.Length);
                                    LibVideoLib.ConvertStride2To1(vPixelStride, vRowStride, height, width, dstPtr2, srcPtr2);
                                }
                            }
                            long t3 = sw.ElapsedMilliseconds;

                            // The output width equals Config.Width and the height keeps the
                            // image's aspect ratio. A 1920 x 1080 image with a Config width of 640
                            // gives factor 3, output 640 x 360 and size 230400.
                            float scaleFactor = image.Width / (float)me.Config.Width;
                            int dst_w = (int)(image.Width / scaleFactor);
                            int dst_h = (int)(image.Height / scaleFactor);
                            int size = dst_w * dst_h;

                            long t4 = sw.ElapsedMilliseconds;
                            sw.Stop();
                            ServiceFunctions.LogWriteLine($"OnImageAvailable [ms1-31] {t1} {t2} {t3} {t4}");

                            // The dispatched work needs these values, so they are copied into
                            // locals here; the image is closed in finally as soon as the work is
                            // queued. The full planar buffers are not overwritten meanwhile,
                            // because isRaising blocks the next image until the dispatched work
                            // ends.
                            int fullW = image.Width;
                            int fullH = image.Height;
                            int orientation = me.bufferOrientation;
                            // Cropping, scaling, measuring and raising run off the camera thread;
                            // isRaising stays true until betweenPicsTime fires.
                            ManagedThread.Dispatch(() =>
                            {
                                System.Diagnostics.Stopwatch sw2 = new System.Diagnostics.Stopwatch();
                                sw2.Start();
                                // Destination buffers are reused across frames. The luma buffer
                                // holds size bytes and each chroma buffer size / 2 bytes, while
                                // the strides declare half-width chroma rows.
                                if (dstDB[0] == null || lastDbSize != size)
                                {
                                    lastDbSize = size;
                                    if (dstDB[0] != null)
                                    {
                                        dstDB[0].Free();
                                        dstDB[1].Free();
                                        dstDB[2].Free();
                                    }
                                    dstDB[0] = DataBuffer.Allocate(size);
                                    dstDB[1] = DataBuffer.Allocate(size / 2);
                                    dstDB[2] = DataBuffer.Allocate(size / 2);
                                }

                                VideoBuffer buffer = new VideoBuffer(dst_w, dst_h, dstDB, VideoFormat.I420);
                                buffer.Strides = new int[] { dst_w, dst_w / 2, dst_w / 2 };
                                buffer.Orientation = orientation;

                                long t5 = sw2.ElapsedMilliseconds;

                                float dx = 0;
                                float dy = 0;
                                float zoomMult = me.zoomMult;

                                // Any change in pan, zoom or orientation restarts a one-second
                                // one-shot timer, so a continuous gesture keeps pushing the update
                                // back. When the timer fires, SetFocusAndAE runs twice on the main
                                // thread, two seconds apart, with the latest values.
                                if (me.transX != lastTransX || me.transY != lastTransY || me.zoomMult != lastZoomMult || lastOrientation != orientation)
                                {
                                    lastTransX = me.transX;
                                    lastTransY = me.transY;
                                    lastZoomMult = me.zoomMult;
                                    lastOrientation = orientation;
                                    if (timerZoomFocus == null)
                                    {
                                        timerZoomFocus = new System.Timers.Timer();
                                        timerZoomFocus.AutoReset = false;
                                        timerZoomFocus.Interval = 1000;
                                        timerZoomFocus.Elapsed += delegate (object o, ElapsedEventArgs e) {
                                            Task.Run(() =>
                                            {
                                                for (int i = 0; i < 2; i++)
                                                {
                                                    Device.InvokeOnMainThreadAsync(() =>
                                                    {
                                                        me.SetFocusAndAE(lastTransX, lastTransY, lastZoomMult);
                                                    });
                                                    ServiceFunctions.Sleep(2000);
                                                }
                                            });
                                        };
                                    }
                                    timerZoomFocus.Stop();
                                    timerZoomFocus.Start();

                                }

                                // The pan offsets are corrected for orientation, then CalcCrop
                                // yields a crop rectangle in full-image pixels, which
                                // ScaleI420Native scales into the output buffer with the current
                                // filter.
                                dx = me.transX;
                                dy = me.transY;
                                PinchPanVideo.CorrectOrientation(ref dx, ref dy, orientation);

                                float cropW, cropH, cropX, cropY;
                                PinchPanVideo.CalcCrop(ref dx, ref dy, fullW, fullH, zoomMult, out cropW, out cropH, out cropX, out cropY);

                                long t6 = sw2.ElapsedMilliseconds;

                                VideoLib.ScaleI420Native(yBufferPlanarFull, uBufferPlanarFull, vBufferPlanarFull, fullW, fullH, buffer, (int)cropX, (int)cropW, (int)cropY, (int)cropH, avgScaleFilter);

                                long t7 = sw2.ElapsedMilliseconds;
                                int scaleTime = (int)(t7 - t6);
                                me.OpenCameraTimer?.Stop();

                                // Calibration runs once per listener. With no saved time, the
                                // scale times of the first 120 frames are summed and averaged: 120
                                // frames totalling 12000 ms average 100 ms, which is above 80 and
                                // switches to no filtering. The filter and the time are then saved
                                // and published in device info. A saved nonzero time instead loads
                                // the saved filter directly.
                                if (!avgScaleFilterSaved)
                                {
                                    ServiceFunctionsDroid.GetSetting("AvgFilterTime3", out int savedMs);
                                    if (savedMs == -1 || savedMs == 0)
                                    {
                                        // No setting saved. Collect average of 120 frames
                                        if (avgScaleCounter < 120)
                                        {
                                            avgScaleTime += scaleTime;
                                            avgScaleCounter++;
                                        }
                                        else
                                        {
                                            // Save setting
                                            savedMs = avgScaleTime / avgScaleCounter;
                                            // ScaleFilter.Box is too resource intensive on some phones.
                                            if (savedMs > 80)
                                            {
                                                avgScaleFilter = LibYuv.FilterMode.kFilterNone;
                                            }
                                            ServiceFunctionsDroid.SaveSetting("AvgScaleFilter2", (Int32)avgScaleFilter);
                                            ServiceFunctionsDroid.SaveSetting("AvgFilterTime3", savedMs);
                                            avgScaleFilterSaved = true;
                                            App.Instance.MyDeviceInfo.avgScaleTime = savedMs;
                                            App.Instance.MyDeviceInfo.avgScaleFilter = avgScaleFilter;
                                        }
                                    }
                                    else
                                    {
                                        // Use saved setting
                                        ServiceFunctionsDroid.GetSetting("AvgScaleFilter2", out int savedAvgScaleFilter);
                                        avgScaleFilter = (LibYuv.FilterMode)savedAvgScaleFilter;
                                        App.Instance.MyDeviceInfo.avgScaleFilter = avgScaleFilter;
                                        App.Instance.MyDeviceInfo.avgScaleTime = savedMs;

                                        avgScaleFilterSaved = true;
                                    }
                                }

                                // Latest per-frame scale time, updated on every frame, unlike the
                                // calibrated average.
                                App.Instance.MyDeviceInfo.avgScaleTime2 = scaleTime;

                                // calculate avgBrightnessPercent
                                fixed (byte* dstPtr = buffer.DataBuffers[0].Data)
                                {
                                    me.AvgBrightnessPercent = (float)VideoLib.CalculateAverageBrightness(dstPtr, (uint)dst_w, (uint)dst_h) / 255 * 100;
                                }
                                long t8 = sw2.ElapsedMilliseconds;
                                ServiceFunctions.LogWriteLine($"AvgBrightnessPercent: {me.AvgBrightnessPercent}");

                                VideoFrame frame = new VideoFrame(buffer);
                                    long t10 = sw2.ElapsedMilliseconds;
                                me.RaiseFrame(frame);
                                    long t11 = sw2.ElapsedMilliseconds;
                                    sw2.Stop();
                                long t9 = ServiceFunctions.GetSystemClock();
                                string txt = $"OnImageAvailable c {t9} [ms4-9] {t5} {t6} {t7} {t8} {t10} {t11}, timeDiff {scaleTime}";
                                ServiceFunctions.LogWriteLine(txt);
                                ServiceFunctions.LogTxtFileWriteLine(txt);
                                

                                // Created once and restarted for each frame. Its Elapsed handler
                                // runs on a timer thread and clears isRaising, which admits the
                                // next image and lets DoStop continue.
                                if (betweenPicsTime == null)
                                {
                                    betweenPicsTime = new System.Timers.Timer();
                                    betweenPicsTime.Interval = 20; // 50 FPS
                                    betweenPicsTime.AutoReset = false;
                                    betweenPicsTime.Elapsed += delegate (object o, ElapsedEventArgs e) {
                                        me.isRaising = false;
                                    };
                                }
                                betweenPicsTime.Start();

                            });
                        }
                        catch (System.Exception ex)
                        {
                            Log.Error("Could not raise camera image.", ex);
                        }
                        finally
                        {
                            // Closing here covers both success and failure; the dispatched work
                            // reads only the copied buffers.
                            image.Close();
                        }
                    }
                    else
                    {
                        // A null image leaves nothing to process, so the gate reopens at once.
                        me.isRaising = false;
                    }
                } catch (System.Exception ex) {
                    Log.Error("Error creating video frame.", ex);
                }
            }

            /// <summary>
            /// Releases the Java peer through Dispose(true), then frees the native destination and
            /// full-resolution buffers if they were ever allocated.
            /// </summary>
            public new void Dispose()
            {
                Dispose(true);
                if (dstDB != null && dstDB[0] != null)
                {
                    dstDB[0].Free();
                    dstDB[1].Free();
                    dstDB[2].Free();
                }
                if (yBufferPlanarFull != null)
                {
                    yBufferPlanarFull.Free();
                    uBufferPlanarFull.Free();
                    vBufferPlanarFull.Free();
                }
                System.GC.SuppressFinalize(this);
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Sets torch or off on the shared request builder and resends it as the repeating request,
        /// so settings already on the builder are kept. Any failure, including a session that is
        /// not configured yet, is logged and returns false.
        /// </summary>
        public bool SetFlashOnOff(bool isActive)
        {
            try
            {
                FlashMode flashMode = isActive ? FlashMode.Torch : FlashMode.Off;
                _captureRequestBuilder.Set(CaptureRequest.FlashMode, (int)flashMode);
                CaptureRequest request = _captureRequestBuilder.Build();
                cameraCaptureSession.SetRepeatingRequest(request, capCB, backgroundCameraHandler);
            }
            catch (System.Exception ex)
            {
                LogWriteLine("SetFlashOnOff Error: " + ex.Message);
                return false;
            }

            return true;
        }

        public bool SetNightVision(NightVisionEnum nightVision2)
        {
            try
            {
                // Both on and auto select the night scene mode; off selects the disabled scene
                // mode under automatic control. The request is resent and failures handled as in
                // SetFlashOnOff.
                ControlSceneMode sceneMode = (nightVision2 == NightVisionEnum.on || nightVision2 == NightVisionEnum.auto) ? ControlSceneMode.Night : ControlSceneMode.Disabled;
                // The scene mode is used only in the use-scene-mode control mode.
                _captureRequestBuilder.Set(CaptureRequest.ControlMode, (int)(sceneMode == ControlSceneMode.Night ? ControlMode.UseSceneMode : ControlMode.Auto));
                _captureRequestBuilder.Set(CaptureRequest.ControlSceneMode, (int)sceneMode);
                CaptureRequest request = _captureRequestBuilder.Build();
                cameraCaptureSession.SetRepeatingRequest(request, capCB, backgroundCameraHandler);
            }
            catch (System.Exception ex)
            {
                LogWriteLine("SetNightModeOnOff Error: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns a pan position and zoom into an exposure region and a focus region in active-array
        /// coordinates, then resends the shared request with them. transX and transY are offsets
        /// from the centre as fractions of the sensor size. The AE region is the visible zoom area,
        /// sensor size / zoomMult, moved back inside the sensor if it would overflow. With a 4000 x
        /// 3000 sensor, zoom 2 and transX 0.4, aeX = 3600 and aeWidth = 2000; 3600 + 1000 &gt;
        /// 4000, so aeX becomes 3000 and the region spans x 2000 to 4000.
        /// </summary>
        public bool SetFocusAndAE(float transX, float transY, float zoomMult)
        {
            // correct orientation
            PinchPanVideo.CorrectOrientation(ref transX, ref transY, me.bufferOrientation);

            Rect sensorSize = (Rect)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.SensorInfoActiveArraySize);
            float sensorHeight = sensorSize.Height();
            float sensorWidth = sensorSize.Width();

            int aeY = (int)((sensorHeight / 2) + transY * sensorHeight);
            int aeX = (int)((sensorWidth / 2) + transX * sensorWidth);
            int aeWidth = (int)(sensorWidth / zoomMult);
            int aeHeight = (int)(sensorHeight / zoomMult);
            // zoom
            if (aeX + aeWidth / 2 > sensorWidth)
            {
                aeX = (int)sensorWidth - aeWidth / 2;
            }
            if (aeY + aeHeight / 2 > sensorHeight)
            {
                aeY = (int)sensorHeight - aeHeight / 2;
            }
            if (aeX - aeWidth / 2 < 0)
            {
                aeX = aeWidth / 2;
            }
            if (aeY - aeHeight / 2 < 0)
            {
                aeY = aeHeight / 2;
            }
            LogWriteLine("SetAE x " + aeX + ", y " + aeY + ", eaWidth " + aeWidth + ", aeHeight " + aeHeight);
            // Weight 999 sits near the top of the metering weight range.
            MeteringRectangle modeAeRectangle = new MeteringRectangle(Java.Lang.Math.Max(aeX - aeWidth / 2, 0), Java.Lang.Math.Max(aeY - aeHeight / 2, 0), aeWidth, aeHeight, 999);


            // AF
            aeY = (int)((sensorHeight / 2) + transY * sensorHeight);
            // The AF region recentres on the same point. Its horizontal extent is a fifth of the
            // sensor width and its vertical extent a fifth of the sensor height (800 x 600 on a
            // 4000 x 3000 sensor); each is capped by the AE region and then clamped inside the
            // sensor as above.
            aeX = (int)((sensorWidth / 2) + transX * sensorWidth);
            int width = (int)sensorHeight / 5; // 5 is the best choice for device Xiaomi Mi6x, for faster AF
            int height = (int)sensorWidth / 5; // 8 too high for same device. 2, 3, 4 usually AF failed (worked worse)
                                               // zoom
            if (width > aeHeight)
            {
                width = aeHeight;
            }
            if (height > aeWidth)
            {
                height = aeWidth;
            }
            if (aeX + height / 2 > sensorWidth)
            {
                aeX = (int)sensorWidth - height / 2;
            }
            if (aeY + width / 2 > sensorHeight)
            {
                aeY = (int)sensorHeight - width / 2;
            }
            if (aeX - height / 2 < 0)
            {
                aeX = height / 2;
            }
            if (aeY - width / 2 < 0)
            {
                aeY = width / 2;
            }
            LogWriteLine("SetFocus x " + aeX + ", y " + aeY + ", focusWidth " + height + ", focusHeight " + width);
            MeteringRectangle modeAFRectangle = new MeteringRectangle(Java.Lang.Math.Max(aeX - height / 2, 0), Java.Lang.Math.Max(aeY - width / 2, 0), height, width, 999);

            try
            {
                // A region is set only when the camera reports at least one region of that kind;
                // otherwise the builder keeps its previous value.
                if (IsMeteringAreaAFSupported())
                {
                    _captureRequestBuilder.Set(CaptureRequest.ControlAfRegions, new MeteringRectangle[] { modeAFRectangle });
                }
                if (IsMeteringAreaAESupported())
                {
                    _captureRequestBuilder.Set(CaptureRequest.ControlAeRegions, new MeteringRectangle[] { modeAeRectangle });
                }

                // The request is built after the regions are set, so the repeating request sent
                // here carries them.
                CaptureRequest request = _captureRequestBuilder.Build();

                cameraCaptureSession.SetRepeatingRequest(request, capCB, backgroundCameraHandler);
            }
            catch (System.Exception ex)
            {
                LogWriteLine("SetFocus Error: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the camera allows at least one AF metering region; the next method checks AE
        /// regions the same way.
        /// </summary>
        private bool IsMeteringAreaAFSupported()
        {
            return (Int32)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.ControlMaxRegionsAf) >= 1;
        }

        private bool IsMeteringAreaAESupported()
        {
            return (Int32)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.ControlMaxRegionsAe) >= 1;
        }

        /// <summary>
        /// Must run after the device has opened and a preview texture is set; without either, only
        /// Config and the reader are created and no session starts. The reader uses fullSize and
        /// holds up to three images. The preview texture uses selectedSize, and Config becomes
        /// selectedSize at the target frame rate, which the frame listener scales to.
        /// </summary>
        public void startCaptureSession()
        {
            try
            {
                this.Config = new VideoConfig(selectedSize.Width, selectedSize.Height, this.TargetFrameRate);

                videoBufferImageReader = ImageReader.NewInstance(fullSize.Width, fullSize.Height, Android.Graphics.ImageFormatType.Yuv420888, 3);
                videoBufferImageReader.SetOnImageAvailableListener(raiseFrame, backgroundCameraHandler);
                if (cameraDevice != null && previewTexture != null)
                {
                    previewTexture.SetDefaultBufferSize(selectedSize.Width, selectedSize.Height);
                    Surface previewSurface = new Surface(previewTexture);
                    previewSurfaces.Add(previewSurface);

                    var list = new List<Surface>();
                    list.Add(previewSurface);
                    list.Add(videoBufferImageReader.Surface);

                    // The session holds the preview surface and the reader surface, and both are
                    // request targets, so every capture feeds both the preview and the frame
                    // listener.
                    cameraDevice.CreateCaptureSession(list, new CameraCaptureSessionStateCallbackDelegate((session) =>
                    {
                        // DoStop may have closed the device while the session was configuring; in
                        // that case nothing is set up.
                        if (cameraDevice == null)
                        {
                            return;
                        }

                        if (camera2EventListener != null)
                        {
                            camera2EventListener.onCameraCaptureSession(session);
                        }

                        // The builder is kept in _captureRequestBuilder, so the later Set methods
                        // edit and resend this same request.
                        cameraCaptureSession = session;
                        try
                        {
                            _captureRequestBuilder = cameraDevice.CreateCaptureRequest(CameraTemplate.Preview);
                            _captureRequestBuilder.AddTarget(videoBufferImageReader.Surface);
                            _captureRequestBuilder.AddTarget(previewSurface);

                            _captureRequestBuilder.Set(CaptureRequest.NoiseReductionMode, (int)NoiseReductionMode.HighQuality);
                            _captureRequestBuilder.Set(CaptureRequest.ControlMode, (int)ControlMode.Auto);
                            _captureRequestBuilder.Set(CaptureRequest.ControlAfMode, (int)ControlAFMode.ContinuousPicture);
                            _captureRequestBuilder.Set(CaptureRequest.ControlAeMode, (int)ControlAEMode.On);
                            _captureRequestBuilder.Set(CaptureRequest.ControlAeAntibandingMode, (int)ControlAEAntibandingMode.Auto);
                            
                            // Use the first available FPS range starting at 20 FPS or more.
                            foreach (Java.Lang.Object fps in (Java.Lang.Object[])cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.ControlAeAvailableTargetFpsRanges))
                            {
                                if ((int)((Android.Util.Range)fps).Lower >= 20)
                                {
                                    _captureRequestBuilder.Set(CaptureRequest.ControlAeTargetFpsRange, fps);
                                    break;
                                }
                            }

                            // The listener may adjust the builder before the first request is
                            // built.
                            if (camera2EventListener != null)
                            {
                                camera2EventListener.onCameraRequestBuilder(_captureRequestBuilder);
                            }

                            CaptureRequest request = _captureRequestBuilder.Build();

                            // A configuration failure or access exception is only logged. DoStart
                            // has already resolved, so callers see no rejection.
                            session.SetRepeatingRequest(request, capCB, backgroundCameraHandler);
                        }
                        catch (CameraAccessException ex)
                        {
                            Log.Error("Error configuring capture session.", ex);
                        }

                    }, (session) =>
                    {
                        Log.Error("Error configuring the Capture Session.");
                    }), backgroundCameraHandler);
                }
            }
            catch (CameraAccessException ex)
            {
                Log.Error("Camera Access Exception in Create Capture Session", ex);
            }
        }

        /// <summary>
        /// Raw range from the camera characteristics; CaptureCB uses only its upper bound.
        /// </summary>
        public Android.Util.Range GetControlAeCompensationRange()
        {
            return (Android.Util.Range)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.ControlAeCompensationRange);
        }

        /// <summary>
        /// Edits the shared builder and resends it. There is no try/catch here, so exceptions from
        /// the builder or session reach the caller; otherwise it returns true.
        /// </summary>
        public bool SetControlAeExposureCompensation(int controlAeExposureCompensation)
        {
            _captureRequestBuilder.Set(CaptureRequest.ControlAeExposureCompensation, controlAeExposureCompensation);
            CaptureRequest request = _captureRequestBuilder.Build();
            cameraCaptureSession.SetRepeatingRequest(request, capCB, backgroundCameraHandler);

            return true;
        }

        /// <summary>
        /// Callback that adjusts exposure compensation for night vision after each capture.
        /// </summary>
        public class CaptureCB : CameraCaptureSession.CaptureCallback
        {
            IceLinkCustomCamera2Source me;
            Android.Util.Range controlAeCompensationRange = null;
            /// <summary>
            /// Compensation accumulates fractional steps across captures. The last value is kept so
            /// the request is resent only when the value changes.
            /// </summary>
            float controlAeExposureCompensation;
            float lastControlAeExposureCompensation;

            public CaptureCB(IceLinkCustomCamera2Source me)
            {
                this.me = me;
            }

            long lastTimestamp = 0;
            /// <summary>
            /// Runs on the camera handler thread after each capture of the repeating request. With
            /// night vision on or auto, the compensation is adjusted on a dispatched thread.
            /// Otherwise any nonzero compensation is reset to zero once and the YUV night light
            /// flag is cleared.
            /// </summary>
            public override void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result)
            {
                base.OnCaptureCompleted(session, request, result);
                if (App.Instance.MyDeviceInfo.nightVision2 == NightVisionEnum.auto || App.Instance.MyDeviceInfo.nightVision2 == NightVisionEnum.on)
                {
                    ManagedThread.Dispatch(() =>
                    {
                        if (controlAeCompensationRange == null)
                        {
                            controlAeCompensationRange = me.GetControlAeCompensationRange();
                        }
                        // One step is 1 percent of the upper bound. Brightness below 20 percent
                        // raises compensation by (20 - brightness) steps, brightness above 25
                        // lowers it, and 20 to 25 leaves it unchanged. With an upper bound of 12
                        // and brightness 10, the step is 0.12 and each capture adds 1.2, clamped
                        // to 0..12. The value is truncated to int when applied, although any float
                        // change triggers a resend.
                        float step = ((float)controlAeCompensationRange.Upper - 0) / 100;
                        if (me.AvgBrightnessPercent < 20)
                        {
                            controlAeExposureCompensation += (20 - me.AvgBrightnessPercent) * step;
                        }
                        else
                        if (me.AvgBrightnessPercent > 25)
                        {
                            controlAeExposureCompensation -= (me.AvgBrightnessPercent - 25) * step;
                        }
                        controlAeExposureCompensation = System.Math.Clamp(controlAeExposureCompensation, 0, (float)controlAeCompensationRange.Upper);

                        if (lastControlAeExposureCompensation != controlAeExposureCompensation)
                        {
                            lastControlAeExposureCompensation = controlAeExposureCompensation;
                            me.SetControlAeExposureCompensation((int)controlAeExposureCompensation);
                        }
                    });
                }
                else
                {
                    if (controlAeExposureCompensation != 0)
                    {
                        controlAeExposureCompensation = 0;
                        lastControlAeExposureCompensation = 0;
                        App.Instance.VideoRecorderModelHolder.NightVisionYuvLight = false;
                        me.SetControlAeExposureCompensation(0);
                    }
                }
            }
        }


        /// <summary>
        /// Shared builder created in startCaptureSession; it is null until a session is configured.
        /// </summary>
        private CaptureRequest.Builder _captureRequestBuilder = null;

        /// <summary>
        /// The frame listener, created in the constructor and registered on every new reader.
        /// </summary>
        private ImageReader.IOnImageAvailableListener raiseFrame;

        /// <summary>
        /// Pan offsets and zoom multiplier, written by SetZoom and read on the frame dispatch
        /// thread; volatile so each frame sees the latest values.
        /// </summary>
        private volatile float transX = 0;
        private volatile float transY = 0;
        private volatile float zoomMult = 1;

        /// <summary>
        /// See GetZoomMax()
        /// </summary>
        public void SetZoom(float zoomPercent, float transX, float transY)
        {
            // Maps percent linearly onto 1..GetZoomMax(): 0 gives 1, 50 gives 4.5, 100 gives 8.
            // The new values apply from the next frame, which also restarts the focus timer.
            this.transX = transX;
            this.transY = transY;
            zoomMult = 1 + (zoomPercent / 100) * (GetZoomMax() - 1);
        }



        /// <summary>
        /// Runs on a dispatched thread, and the promise resolves once the camera open has been
        /// requested, not when the camera has opened. The camera is the configured Input, otherwise
        /// the first back, then front, then external camera.
        /// </summary>
        protected override Future<object> DoStart()
        {
            var promise = new Promise<object>();

            ManagedThread.Dispatch(() =>
            {
                try
                {
                    desiredFrameDuration = 1000f / (float)this.TargetFrameRate;

                    // Orientation events keep bufferOrientation current while running; DoStop
                    // disables them.
                    if (orientationEventListener.CanDetectOrientation())
                    {
                        orientationEventListener.Enable();
                    }
                    else
                    {
                        Log.Error("Orientation event listener cannot detect orientation changes!");
                    }

                    var input = this.Input;
                    if (input == null)
                    {
                        input = getBackInput();
                    }

                    if (input == null)
                    {
                        input = getFrontInput();
                    }

                    if (input == null)
                    {
                        input = getExternalInput();
                    }

                    if (input == null)
                    {
                        throw new System.Exception("Device has no available cameras.");
                    }

                    cameraId = input.Id;
                    setPreviewSize();

                    // selectedSize minimizes the sum of the absolute width and height differences
                    // from TargetSize among the YUV sizes. For a 1280 x 720 target, 1280 x 768
                    // (sum 48) beats 1440 x 1080 (sum 520).
                    int bestFit = -1;
                    foreach (var size in imageSizes)
                    {
                        int wDif = Java.Lang.Math.Abs(size.Width - this.TargetSize.Width);
                        int hDif = Java.Lang.Math.Abs(size.Height - this.TargetSize.Height);
                        int curr = wDif + hDif;

                        if (bestFit == -1 || curr < bestFit)
                        {
                            selectedSize = size;
                            bestFit = curr;
                        }
                    }

                    if (selectedSize == null)
                    {
                        throw new System.Exception("No supported preview size.");
                    }

                    // Get active array size
                    Rect sensorSize = (Rect)cameraManager.GetCameraCharacteristics(cameraId).Get(CameraCharacteristics.SensorInfoActiveArraySize);
                    float sensorAspectRatio = sensorSize.Width() / (float)sensorSize.Height();

                    // Choose the one that is closest to image that is displayed on the phone
                    bestFit = -1;
                    // fullSize targets a 2000-wide size with selectedSize's aspect ratio; 1280 x
                    // 720 gives 2000 x 1125. Among sizes whose aspect ratio is within 0.1 of the
                    // sensor's, the closest wins. If none qualifies, the tolerance grows by 0.1
                    // and the scan repeats.
                    float maxAspectRatioDif = 0.1f;
                    fullSize = null;
                    float idealWidth = 2000;
                    int aspectRatioWidth = (int)idealWidth;
                    int aspectRatioHeight = (int)(idealWidth / ((float)selectedSize.Width / (float)selectedSize.Height));
                    while (fullSize == null)
                    {
                        foreach (var size in imageSizes)
                        {
                            int wDif = Java.Lang.Math.Abs(size.Width - aspectRatioWidth);
                            int hDif = Java.Lang.Math.Abs(size.Height - aspectRatioHeight);
                            int curr = wDif + hDif;
                            float sizeAspectRatio = ((float)size.Width / (float)size.Height);

                            if (bestFit == -1 || curr < bestFit)
                            {
                                    if (Java.Lang.Math.Abs(sizeAspectRatio - sensorAspectRatio) < maxAspectRatioDif)
                                    {
                                        fullSize = size;
                                        bestFit = curr;
                                    }
                            }
                        }
                        maxAspectRatioDif += 0.1f;
                    }

                    // Makes setRotation compute even when the display rotation equals the value
                    // from a previous run, since the camera may now differ.
                    lastRotation = -1;
                    setRotation(defaultDisplay);
                    // The handler thread must exist before OpenCamera, which takes its handler;
                    // isCapturing is set first so the first images are not dropped.
                    startBackgroundThreads();

                    isCapturing = true;
                    cameraManager.OpenCamera(cameraId, stateCallback, backgroundCameraHandler);

                    promise.Resolve(null);
                }
                catch (System.Exception ex)
                {
                    // The failure message is published to device info, and the promise rejects
                    // with the exception.
                    App.Instance.MyDeviceInfo.errorCamera = $"Camera 2 error: {ex.Message}";
                    promise.Reject(ex);
                }
            });

            return promise;
        }

        /// <summary>
        /// Public entry to the protected DoStop.
        /// </summary>
        public Future<object> doStop()
        {
            return DoStop();
        }

        /// <summary>
        /// Works on a dispatched thread. It clears isCapturing so new images are dropped, then
        /// polls every 10 ms until the in-flight frame clears isRaising, and only then detaches
        /// from the preview and orientation events. Camera resources and the handler thread are
        /// released only when a device is set.
        /// </summary>
        protected override Future<object> DoStop()
        {
            var promise = new Promise<object>();

            ManagedThread.Dispatch(() =>
            {
                try
                {
                    isCapturing = false;
                    while (isRaising) ManagedThread.Sleep(10);

                    preview.SetCamera((IceLinkCustomCamera2Source)null);

                    if (orientationEventListener != null)
                    {
                        orientationEventListener.Disable();
                    }

                    if (cameraDevice != null)
                    {
                        stopCamera();
                        stopBackgroundThread();
                    }

                    promise.Resolve(null);
                }
                catch (System.Exception ex)
                {
                    promise.Reject(ex);
                }
            });

            return promise;
        }

        /// <summary>
        /// Adapts two delegates to the session state callback; startCaptureSession uses it for the
        /// configured and failed outcomes.
        /// </summary>
        class CameraCaptureSessionStateCallbackDelegate : CameraCaptureSession.StateCallback
        {
            Action<CameraCaptureSession> actionOnConfigured;
            Action<CameraCaptureSession> actionOnConfigureFailed;

            public CameraCaptureSessionStateCallbackDelegate(
               Action<CameraCaptureSession> actionOnConfigured,
               Action<CameraCaptureSession> actionOnConfigureFailed)
            {
                this.actionOnConfigured = actionOnConfigured;
                this.actionOnConfigureFailed = actionOnConfigureFailed;
            }

            public override void OnConfigured(CameraCaptureSession session)
            {
                actionOnConfigured(session);
            }

            public override void OnConfigureFailed(CameraCaptureSession session)
            {
                actionOnConfigureFailed(session);
            }
        }

        // IDisposable implementation.
        public void Dispose()
        {
            // Frees the frame listener's native buffers; camera shutdown goes through DoStop.
            raiseFrame.Dispose();
        }
    }
}

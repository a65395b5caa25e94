using System;
using Android.Hardware;
using Android.Views;
using Android.Content;
using Android.Content.PM;
using FM.IceLink;
using FM.IceLink.Android;
using System.Collections.Generic;
using Android.Graphics;
using System.Runtime.InteropServices;
using Android.OS;
using System.Diagnostics;

namespace valrevan.WebCam
{
    /// <summary>
    /// A frame source that provides frames from the Android camera.
    /// </summary>
    /// <remarks>
    /// This frame source provides (non-exhaustive) support for
    /// orientation handling, resolution selection, frame rate selection and focus mode
    /// selection.
    /// </remarks>
    public class IceLinkCustomCameraSource : CameraSourceBase
    {
        private Camera camera;
        private IceLinkCustomCameraPreview preview;
        /// <summary>
        /// Minimum milliseconds between raised frames, derived from TargetFrameRate in DoStart.
        /// </summary>
        private float desiredFrameDuration;
        private OrientationEventListener orientationEventListener;
        private Android.Views.Display defaultDisplay;
        private int selectedWidth;
        private int selectedHeight;
        /// <summary>
        /// Degrees written into each VideoBuffer's Orientation. setRotation updates it.
        /// </summary>
        private int bufferOrientation;
        /// <summary>
        /// Stays 0 until DoStart parses the input id, so a setRotation call before start reads
        /// camera 0's info.
        /// </summary>
        private int cameraId;
        /// <summary>
        /// Volatile because DoStart and DoStop write it on managed threads, and the camera callback
        /// reads it on another thread.
        /// </summary>
        private volatile bool isCapturing;
        /// <summary>
        /// Set by the callback when it accepts a frame and cleared on each early return or when the
        /// dispatched work finishes. While it is true, new frames are dropped, so db and cpyDB are
        /// never overwritten mid-conversion.
        /// </summary>
        private volatile bool isRaising;
        /// <summary>
        /// Staging copy of the latest NV21 frame. It is reallocated only when the array length
        /// changes.
        /// </summary>
        private DataBuffer db = null;
        private int lastDbLength = 0;

        /// <summary>
        /// The underlying Android camera.
        /// </summary>
        public Camera Camera
        {
            get
            {
                return camera;
            }
        }

        /// <summary>
        /// The preview for the Android frame source.
        /// </summary>
        public IceLinkCustomCameraPreview Preview
        {
            get
            {
                return preview;
            }
        }

        /// <summary>
        /// Mean luma of the latest converted frame, scaled to 0–100.
        /// </summary>
        public float AvgBrightnessPercent { get; private set; }

        /// <summary>
        /// The front camera definition.
        /// </summary>
        public SourceInput FrontInput
        {
            get
            {
                // Returns the first front-facing camera by index, or null. The input id is that
                // index as a string, and DoStart parses it back.
                var cameraInfo = new Camera.CameraInfo();
                var cameraCount = Android.Hardware.Camera.NumberOfCameras;
                for (var i = 0; i < cameraCount; i++)
                {
                    Android.Hardware.Camera.GetCameraInfo(i, cameraInfo);
                    if (cameraInfo.Facing == CameraFacing.Front)
                        return SourceInputFromCameraInfo(cameraInfo, i);
                }
                return null;
            }
        }

        /// <summary>
        /// The back camera definition.
        /// </summary>
        public SourceInput BackInput
        {
            get
            {
                var cameraInfo = new Camera.CameraInfo();
                var cameraCount = Android.Hardware.Camera.NumberOfCameras;
                for (var i = 0; i < cameraCount; i++)
                {
                    Android.Hardware.Camera.GetCameraInfo(i, cameraInfo);
                    if (cameraInfo.Facing == CameraFacing.Back)
                        return SourceInputFromCameraInfo(cameraInfo, i);
                }
                return null;
            }
        }

        public override string Label
        {
            get
            {
                return "Android Camera Source";
            }
        }

        /// <summary>
        /// Return the available source inputs.
        /// </summary>
        /// <returns>The resulting inputs.</returns>
        public override Future<SourceInput[]> GetInputs()
        {
            // Resolves before returning, with one input per camera index in index order.
            var promise = new Promise<SourceInput[]>();

            var result = new List<SourceInput>();

            var cameraInfo = new Camera.CameraInfo();
            var cameraCount = Android.Hardware.Camera.NumberOfCameras;
            for (var i = 0; i < cameraCount; i++)
            {
                Android.Hardware.Camera.GetCameraInfo(i, cameraInfo);
                result.Add(SourceInputFromCameraInfo(cameraInfo, i));
            }

            promise.Resolve(result.ToArray());
            return promise;
        }

        private static SourceInput SourceInputFromCameraInfo(Camera.CameraInfo cameraInfo, int index)
        {
            // Any camera that is not front-facing, including external ones, is labelled
            // back-facing.
            var name = cameraInfo.Facing == CameraFacing.Front ? "Front-Facing Camera" : "Back-Facing Camera";
            return new SourceInput(index.ToString(), name);
        }

        /// <summary>
        /// Milliseconds from ElapsedRealtime of the last accepted frame. -1 means none yet, so the
        /// first frame is never throttled.
        /// </summary>
        private long lastTimestamp = -1;
        /// <summary>
        /// -1 forces the next setRotation to recompute. DoStart resets it so a newly opened camera
        /// gets its display orientation.
        /// </summary>
        private int lastRotation = -1;
        /// <summary>
        /// Used only as a lock, so the camera is not released while setRotation calls
        /// SetDisplayOrientation from the listener thread.
        /// </summary>
        private ManagedCondition managedCondition = new ManagedCondition();
        /// <summary>
        /// The Y, U and V plane buffers, reused for every frame and reallocated when the frame area
        /// changes.
        /// </summary>
        DataBuffer[] cpyDB = new DataBuffer[3];

        /// <summary>
        /// Create an Android camera frame source.
        /// </summary>
        /// <param name="preview">The Android camera preview area.</param>
        /// <param name="targetConfig">
        /// The target (desired) size and frame rate of the source buffer.
        /// This may differ from the buffer that is raised.
        /// </param>
        public IceLinkCustomCameraSource(IceLinkCustomCameraPreview preview, VideoConfig targetConfig)
            : base(VideoFormat.I420, targetConfig)
        {
            if (preview == null)
                throw new Exception("Preview cannot be null.");

            var context = preview.Context;
            if (context.CheckCallingOrSelfPermission(Android.Manifest.Permission.Camera) != Permission.Granted)
                throw new Exception("Video capture permission has not been granted. Please add android.permission.CAMERA to your application manifest.");

            this.preview = preview;

            // On every sensor event the listener calls setRotation with the default display.
            // setRotation returns early when the display rotation is unchanged, so most events
            // only read Rotation.
            defaultDisplay = ServiceFunctionsDroid.GetWindowManager().DefaultDisplay;
            setRotation(defaultDisplay);
            orientationEventListener = new OrientationEventListenerDelegate(context.ApplicationContext, SensorDelay.Normal, delegate (int orientation)
            {
                setRotation(defaultDisplay);
            });
        }

        /// <summary>
        /// Set camera rotation
        /// </summary>
        /// <param name="display">Display in use (or null if a blocking call happens on the UI thread)</param>
        /// <returns>True if rotation changed; false otherwise.</returns>
        public bool setRotation(Android.Views.Display display)
        {
            var rotation = display.Rotation;
            if ((int)rotation == lastRotation)
            {
                return false;
            }

            lastRotation = (int)rotation;

            var cameraInfo = new Camera.CameraInfo();
            Android.Hardware.Camera.GetCameraInfo(cameraId, cameraInfo);
            var degrees = 0;
            switch (rotation)
            {
                case SurfaceOrientation.Rotation0:
                    degrees = 0;
                    break;
                case SurfaceOrientation.Rotation90:
                    degrees = 90;
                    break;
                case SurfaceOrientation.Rotation180:
                    degrees = 180;
                    break;
                case SurfaceOrientation.Rotation270:
                    degrees = 270;
                    break;
                default:
                    break;
            }

            int displayOrientation;
            // Front example: sensor orientation 270 with the display at 90 gives buffer
            // (270+90)%360=0 and display (360-0)%360=0. The inversion compensates for the mirrored
            // front image. Back example: orientation 90 with the display at 0 gives 90 for both.
            if (cameraInfo.Facing == CameraFacing.Front)
            {
                bufferOrientation = (cameraInfo.Orientation + degrees) % 360;
                displayOrientation = (360 - bufferOrientation) % 360;
            }
            else
            {
                bufferOrientation = (cameraInfo.Orientation - degrees + 360) % 360;
                displayOrientation = bufferOrientation;
            }

            // Holding the lock keeps DoStart's failure path and DoStop from releasing the camera
            // during this call.
            lock (managedCondition)
            {
                if (camera != null)
                {
                    camera.SetDisplayOrientation(displayOrientation);
                }
            }

            // The preview uses this value to decide whether to swap width and height when sizing.
            preview.SetCameraRotation(displayOrientation);

            return true;
        }

        /// <summary>
        /// cpyDB[0] being set implies all three planes exist, since they are allocated together.
        /// </summary>
        internal void Dispose()
        {
            if (cpyDB != null && cpyDB[0] != null)
            {
                cpyDB[0].Free();
                cpyDB[1].Free();
                cpyDB[2].Free();
            }
            if (db != null)
            {
                db.Free();
            }
        }

        /// <summary>
        /// START
        /// </summary>
        protected override unsafe Future<object> DoStart()
        {
            var promise = new Promise<object>();
            ManagedThread.Dispatch(delegate ()
            {
                try
                {
                    // Example: 30 fps gives a minimum gap of 33.3 ms between raised frames.
                    desiredFrameDuration = 1000f / (float)TargetFrameRate;

                    if (orientationEventListener.CanDetectOrientation())
                    {
                        orientationEventListener.Enable();
                    }
                    else
                    {
                        Log.Error("Orientation event listener cannot detect orientation changes!");
                    }

                    var input = Input;
                    if (input == null)
                        input = FrontInput;
                    if (input == null)
                        input = BackInput;
                    if (input == null)
                        throw new Exception("Device has no available cameras.");

                    // The id is the camera index string built by SourceInputFromCameraInfo.
                    cameraId = ParseAssistant.ParseIntegerValue(input.Id);
                    camera = Android.Hardware.Camera.Open(cameraId);
                    var cameraParameters = camera.GetParameters();

                    // NV21 is what the conversion assumes: a w×h Y plane followed by interleaved
                    // V/U bytes.
                    cameraParameters.PreviewFormat = Android.Graphics.ImageFormatType.Nv21;

                    // pick the closest preview size
                    Android.Hardware.Camera.Size previewSize = null;
                    // Picks the size with the smallest sum of width and height differences. For a
                    // 640×480 target, 640×480 scores 0 and 1280×720 scores 880. Ties keep the
                    // earlier entry because the comparison is strict.
                    int closestPreviewSize = -1;
                    foreach (var size in cameraParameters.SupportedPreviewSizes)
                    {
                        var diffX = Math.Abs(size.Width - TargetSize.Width);
                        var diffY = Math.Abs(size.Height - TargetSize.Height);
                        var total = diffX + diffY;
                        if (closestPreviewSize == -1 || total < closestPreviewSize)
                        {
                            previewSize = size;
                            closestPreviewSize = total;
                        }
                    }

                    if (previewSize == null)
                        throw new Exception("No supported preview size.");

                    selectedWidth = previewSize.Width;
                    selectedHeight = previewSize.Height;
                    cameraParameters.SetPreviewSize(selectedWidth, selectedHeight);

                    // pick the closest fps range
                    int[] previewFpsRange = null;
                    var closestPreviewFpsRange = -1;
                    // The fps search aims at a fixed 15 fps, not TargetFrameRate. Ranges are in
                    // thousandths of a frame per second. Example: [15000,15000] scores 0 and
                    // reports 15. [7500,30000] scores 22500 and would report (7500+11250)/1000=18
                    // by integer division.
                    var targetFrameRate = 15;
                    var selectedFrameRate = targetFrameRate;
                    foreach (var fpsRange in cameraParameters.SupportedPreviewFpsRange)
                    {
                        var diffStart = Math.Abs(fpsRange[0] - (targetFrameRate * 1000));
                        var diffEnd = Math.Abs(fpsRange[1] - (targetFrameRate * 1000));
                        var total = diffStart + diffEnd;
                        if (closestPreviewFpsRange == -1 || total < closestPreviewFpsRange)
                        {
                            previewFpsRange = fpsRange;
                            closestPreviewFpsRange = total;
                            selectedFrameRate = (previewFpsRange[0] + ((previewFpsRange[1] - previewFpsRange[0]) / 2)) / 1000;
                        }
                    }
                    if (previewFpsRange != null)
                    {
                        cameraParameters.SetPreviewFpsRange(previewFpsRange[0], previewFpsRange[1]);
                    }

                    // auto focus if supported
                    string selectedFocusMode = null;
                    // Only the continuous-video mode is accepted. If it is absent, the camera
                    // keeps its default focus mode.
                    foreach (var focusMode in cameraParameters.SupportedFocusModes)
                    {
                        if (focusMode.Equals(Android.Hardware.Camera.Parameters.FocusModeContinuousVideo))
                            selectedFocusMode = focusMode;
                    }
                    if (selectedFocusMode != null)
                    {
                        cameraParameters.FocusMode = selectedFocusMode;
                    }

                    // Config reports the size and rate actually chosen, which can differ from the
                    // target config.
                    Config = new VideoConfig(selectedWidth, selectedHeight, selectedFrameRate);

                    camera.SetParameters(cameraParameters);

                    // NV21 uses 12 bits per pixel, so 640×480 gives 640×480×12/8=460800 bytes. Ten
                    // buffers are queued, and frames only arrive in queued buffers.
                    var bufSize = cameraParameters.PreviewSize.Width * cameraParameters.PreviewSize.Height * Android.Graphics.ImageFormat.GetBitsPerPixel(cameraParameters.PreviewFormat) / 8;
                    for (uint i = 0; i < 10; i++)
                        camera.AddCallbackBuffer(Java.Interop.JniEnvironment.Arrays.NewByteArray(bufSize));

                    camera.SetUnmarshaledPreviewCallback(new CameraExtensions.UnmarshaledPreviewCallbackDelegate(delegate (Java.Interop.JniObjectReference cameraData)
                    {
                        try
                        {
                            // A frame that arrives while another is in flight is dropped, but its
                            // buffer is still requeued in the finally block.
                            if (!isRaising)
                            {
                                isRaising = true;

                                if (!isCapturing)
                                {
                                    isRaising = false;
                                    return;
                                }

                                var timestamp = Android.OS.SystemClock.ElapsedRealtime();
                                var minDuration = desiredFrameDuration;
                                // ReducedFrameRate caps output at 5 fps, a 200 ms minimum gap,
                                // overriding the target rate.
                                if (App.Instance.ReducedFrameRate)
                                    minDuration = 1000f / 5;

                                // Example: with a 33.3 ms gap, a frame 20 ms after the last
                                // accepted one is dropped.
                                if (lastTimestamp != -1 && (timestamp - lastTimestamp) < minDuration)
                                {
                                    isRaising = false;
                                    return;
                                }

                                lastTimestamp = timestamp;

                                unsafe
                                {
                                    bool isCopy = false;
                                    // The array elements are read, and then released with Abort
                                    // mode, which frees them without writing anything back to the
                                    // Java array.
                                    sbyte* data1 = Java.Interop.JniEnvironment.Arrays.GetByteArrayElements(cameraData, &isCopy);
                                    IntPtr source = new IntPtr(data1);
                                    var length = Java.Interop.JniEnvironment.Arrays.GetArrayLength(cameraData);
                                    if (db == null || lastDbLength != length)
                                    {
                                        lastDbLength = length;
                                        db = DataBuffer.Allocate(length);
                                    }
                                    // Copies db.Length bytes starting at db.Index. Once this copy
                                    // is done, the Java buffer can go back to the camera.
                                    Marshal.Copy(source, db.Data, db.Index, db.Length);
                                    Java.Interop.JniEnvironment.Arrays.ReleaseByteArrayElements(cameraData, data1, Java.Interop.JniReleaseArrayElementsMode.Abort);
                                }

                                ServiceFunctions.LogWriteLine("IceLinkCustomCamerSource thread1 " + ServiceFunctions.GetSystemClock().ToString());

                                // The conversion runs on another thread so the camera callback
                                // returns quickly and its buffer is requeued. isRaising stays set
                                // until that work ends.
                                ManagedThread.Dispatch(delegate ()
                                {
                                    try
                                    {
                                        Stopwatch stopWatch = new Stopwatch();
                                        stopWatch.Start();

                                        // Plane sizes come from the selected preview size, which
                                        // is the size the camera was told to deliver.
                                        var w = selectedWidth;
                                        var h = selectedHeight;
                                        var size = w * h;

                                        if (cpyDB[0] == null || lastSize != size)
                                        {
                                            lastSize = size;
                                            cpyDB[0] = DataBuffer.Allocate(size);
                                            cpyDB[1] = DataBuffer.Allocate(size / 2);
                                            cpyDB[2] = DataBuffer.Allocate(size / 2);
                                        }

                                        var videoBuffer = new VideoBuffer(w, h, cpyDB, VideoFormat.I420);
                                        // Luma stride is w and each chroma stride is w/2. For 640
                                        // wide that gives 640, 320 and 320.
                                        videoBuffer.Strides = new int[] { w, w / 2, w / 2 };
                                        videoBuffer.Orientation = bufferOrientation;

                                        var t1 = stopWatch.ElapsedMilliseconds;

                                        // convert
                                        unsafe
                                        {
                                            fixed (byte* srcPtr = db.Data)
                                            fixed (byte* dst0Ptr = videoBuffer.DataBuffers[0].Data)
                                            fixed (byte* dst1Ptr = videoBuffer.DataBuffers[1].Data)
                                            fixed (byte* dst2Ptr = videoBuffer.DataBuffers[2].Data)
                                            {
                                                IntPtr _srcPtr = (IntPtr)srcPtr;
                                                IntPtr _dst0Ptr = (IntPtr)dst0Ptr;
                                                IntPtr _dst1Ptr = (IntPtr)dst1Ptr;
                                                IntPtr _dst2Ptr = (IntPtr)dst2Ptr;

                                                int res;
                                                // The interleaved VU data starts right after the Y
                                                // plane, at offset w*h; for 640×480 that is byte
                                                // 307200. It is split into separate U and V planes.
                                                res = LibYuv.NV21ToI420(
                                                    _srcPtr,
                                                    w,
                                                    _srcPtr + size,
                                                    w,
                                                    _dst0Ptr,
                                                    w,
                                                    _dst1Ptr,
                                                    w / 2,
                                                    _dst2Ptr,
                                                    w / 2,
                                                    w,
                                                    h
                                                    );

                                                // The exception is caught and logged below, so this
                                                // frame is dropped.
                                                if (res == -1)
                                                {
                                                    throw new Exception("NV21ToI420 Error");
                                                }
                                            }
                                        }

                                        var t2 = stopWatch.ElapsedMilliseconds;

                                        fixed (byte* yPtr = videoBuffer.DataBuffers[0].Data)
                                        {
                                            // Average brightness on a 0–255 scale becomes a
                                            // percentage; an average of 128 gives about 50.2.
                                            AvgBrightnessPercent = (float)VideoLib.CalculateAverageBrightness(yPtr, (uint)w, (uint)h) / 255 * 100;
                                        }

                                        var t3 = stopWatch.ElapsedMilliseconds;

                                        RaiseFrame(new VideoFrame(videoBuffer));

                                        var t4 = stopWatch.ElapsedMilliseconds;
                                        stopWatch.Stop();

                                        var t = ServiceFunctions.GetSystemClock(); ;
                                        var log = "IceLinkCustomCamerSource RaiseFrame " + t.ToString() + " ms1 ms2 ms3 " + t1.ToString() + " " + t2.ToString() + " " + t3.ToString() + " " + t4.ToString();
                                        ServiceFunctions.LogWriteLine(log);
                                        ServiceFunctions.LogTxtFileWriteLine(log);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error("Could not raise camera image.", ex);
                                    }
                                    finally
                                    {
                                        // Clearing the gate on success or failure lets the next
                                        // frame through. DoStop's wait loop also depends on it.
                                        isRaising = false;
                                    }
                                });
                            }
                        }
                        finally
                        {
                            // Requeuing on every path, including drops and early returns, keeps
                            // all ten buffers in circulation. Otherwise the camera would discard
                            // frames once they were all used.
                            camera.AddCallbackBuffer(cameraData);
                        }
                    }));

                    // Input is assigned only after the camera is set up, so a failed start leaves
                    // it unchanged.
                    Input = input;
                    preview.SetCamera(camera);

                    // Resetting lastRotation makes setRotation apply the display orientation to
                    // the new camera even when the display has not turned.
                    lastRotation = -1;
                    setRotation(defaultDisplay);

                    // Set last, so the callback ignores frames until setup has finished.
                    isCapturing = true;
                    promise.Resolve(null);
                }
                catch (System.Exception ex)
                {
                    // A camera opened before the failure is let go again, so a later start can
                    // open it.
                    if (camera != null)
                    {
                        // Detaches the preview first, then releases the camera under the same lock
                        // setRotation uses.
                        preview.SetCamera((Camera)null);
                        lock (managedCondition)
                        {
                            camera.Release();
                            camera = null;
                        }
                    }
                    orientationEventListener.Disable();

                    // The failure text is recorded in the app's device info before the promise is
                    // rejected.
                    App.Instance.MyDeviceInfo.errorCamera = "Camera 1 error: " + ex.Message;
                    promise.Reject(ex);
                }
            });
            return promise;
        }

        private int lastSize = 0;

        /// <summary>
        /// STOP
        /// </summary>
        protected override Future<object> DoStop()
        {
            var promise = new Promise<object>();
            ManagedThread.Dispatch(delegate ()
            {
                try
                {
                    // Clearing the flag first makes new callbacks return early. The loop then
                    // polls every 10 ms until the frame in flight finishes.
                    isCapturing = false;

                    while (isRaising)
                        ManagedThread.Sleep(10);

                    preview.SetCamera((Camera)null);

                    if (camera != null)
                    {
                        // Clears the preview callback before releasing the camera.
                        camera.SetPreviewCallback(null);
                        lock (managedCondition)
                        {
                            camera.Release();
                            camera = null;
                        }
                    }

                    if (orientationEventListener != null)
                    {
                        orientationEventListener.Disable();
                    }

                    promise.Resolve(null);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                }
            });
            return promise;
        }
    }

    /// <summary>
    /// Forwards sensor orientation events to a callback, but only while the app is not in the
    /// background.
    /// </summary>
    internal class OrientationEventListenerDelegate : OrientationEventListener
    {
        private Action1<int> callback;

        public OrientationEventListenerDelegate(Android.Content.Context context, Android.Hardware.SensorDelay sensorDelay, Action1<int> callback)
            : base(context, sensorDelay)
        {
            this.callback = callback;
        }

        public override void OnOrientationChanged(int orientation)
        {
            if (!ServiceFunctionsDroid.IsAppInBackground())
                callback(orientation);
        }
    }
}

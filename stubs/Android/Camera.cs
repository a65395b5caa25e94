// Stand-in for Android.Hardware: the old camera API of a phone with a back and a front camera, fed by the frames a test or example hands it, and its (absent) sensors.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Runtime;
using Java.Interop;

namespace Android.Hardware
{
    public enum CameraFacing { Back = 0, Front = 1 }
    public enum SensorDelay { Fastest = 0, Game = 1, Ui = 2, Normal = 3 }
    public enum SensorType { AmbientTemperature = 13 }
    public enum SensorStatus { Unreliable = 0, AccuracyLow = 1, AccuracyMedium = 2, AccuracyHigh = 3 }

    public class Camera : Java.Lang.Object
    {
        /// <summary>The stand-in phone's cameras: 0 faces back (sensor turned 90°, with a torch), 1 faces front (270°).</summary>
        internal static readonly (CameraFacing Facing, int Orientation)[] Devices = { (CameraFacing.Back, 90), (CameraFacing.Front, 270) };
        internal static readonly (int Width, int Height)[] Sizes = { (1920, 1080), (1280, 720), (640, 480), (320, 240) };
        static readonly List<Camera> open = new List<Camera>();

        readonly int id;
        Parameters parameters;
        bool previewing;
        readonly Queue<JniObjectReference> buffers = new Queue<JniObjectReference>();
        Java.Lang.Object bufferCallback;
        IPreviewCallback previewCallback;

        Camera(int id) { this.id = id; parameters = new Parameters(id); }

        public static int NumberOfCameras => Devices.Length;

        public static void GetCameraInfo(int cameraId, CameraInfo cameraInfo)
        {
            cameraInfo.Facing = Devices[cameraId].Facing;
            cameraInfo.Orientation = Devices[cameraId].Orientation;
        }

        public static Camera Open(int cameraId)
        {
            if (cameraId < 0 || cameraId >= Devices.Length) throw new Java.Lang.Exception("Fail to connect to camera service");
            lock (open)
            {
                if (open.Any(c => c.id == cameraId)) throw new Java.Lang.Exception("Fail to connect to camera service");
                var camera = new Camera(cameraId);
                open.Add(camera);
                return camera;
            }
        }

        public Parameters GetParameters() { lock (this) return parameters.Copy(); }
        /// <summary>
        /// This stub takes any values, while Android's SetParameters throws a RuntimeException when
        /// a value is not supported.
        /// </summary>
        public void SetParameters(Parameters @params) { lock (this) parameters = @params.Copy(); }
        /// <summary>
        /// Both are empty here. On Android they turn the preview display and attach the texture it
        /// draws into, but here frames reach callbacks without any texture.
        /// </summary>
        public void SetDisplayOrientation(int degrees) { }
        public void SetPreviewTexture(SurfaceTexture surfaceTexture) { }
        public void StartPreview() { lock (this) previewing = true; }
        public void StopPreview() { lock (this) previewing = false; }
        public void SetPreviewCallback(IPreviewCallback cb) { lock (this) { previewCallback = cb; bufferCallback = null; } }
        /// <summary>The camera's callback buffers are freed with it, also those handed back after release.</summary>
        public void Release()
        {
            lock (this) { previewing = false; released = true; while (buffers.Count > 0) JniPeers.Remove(buffers.Dequeue().Handle); }
            lock (open) open.Remove(this);
        }
        bool released;

        internal override bool CallVoidMethod(string method, JValue[] args)
        {
            lock (this)
            {
                if (method == "addCallbackBuffer([B)V") { if (released) JniPeers.Remove(args[0].Handle); else buffers.Enqueue(new JniObjectReference(args[0].Handle)); }
                else if (method == "setPreviewCallbackWithBuffer(Landroid/hardware/Camera$PreviewCallback;)V") { bufferCallback = (Java.Lang.Object)JniPeers.Get(args[0].Handle); previewCallback = null; }
                else return false;
                return true;
            }
        }

        /// <summary>
        /// The camera's picture: hands one NV21 frame (width x height) to every camera that is previewing, scaled to the size it
        /// is set to. The old API gets it in its next queued callback buffer (none queued: the frame is dropped, as on Android),
        /// Camera2 in the ImageReaders its running repeating request targets, as YUV_420_888 planes. Returns how many cameras took it.
        /// </summary>
        public static int DeliverFrame(byte[] nv21, int width, int height)
        {
            int taken = 0;
            Camera[] cameras; lock (open) cameras = open.ToArray();
            foreach (var camera in cameras) if (camera.Deliver(nv21, width, height)) taken++;
            return taken + Camera2.CameraCaptureSession.Deliver(nv21, width, height);
        }

        bool Deliver(byte[] nv21, int width, int height)
        {
            Java.Lang.Object callback; IPreviewCallback plain; JniObjectReference buffer = default; Size size;
            lock (this)
            {
                if (!previewing) return false;
                callback = bufferCallback; plain = previewCallback; size = parameters.PreviewSize;
                if (callback != null) { if (buffers.Count == 0) return false; buffer = buffers.Dequeue(); }
                else if (plain == null) return false;
            }
            var frame = Fit(nv21, width, height, size.Width, size.Height);
            if (plain != null) { plain.OnPreviewFrame(frame, this); return true; }
            var data = JniEnvironment.Arrays.Get(buffer);
            Array.Copy(frame, data, Math.Min(frame.Length, data.Length));
            var onPreviewFrame = callback.GetType().GetMethod("OnPreviewFrame", new[] { typeof(JniObjectReference), typeof(Camera) });
            try { onPreviewFrame.Invoke(callback, new object[] { buffer, this }); }
            catch (System.Reflection.TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
            return true;
        }

        /// <summary>Scales an NV21 frame to another size by nearest neighbour (the same frame when the size already fits).</summary>
        internal static byte[] Fit(byte[] nv21, int width, int height, int toWidth, int toHeight)
        {
            if (width == toWidth && height == toHeight) return nv21;
            var result = new byte[toWidth * toHeight * 3 / 2];
            for (int y = 0; y < toHeight; y++)
                for (int x = 0; x < toWidth; x++)
                    result[y * toWidth + x] = nv21[y * height / toHeight * width + x * width / toWidth];
            for (int y = 0; y < toHeight / 2; y++)
                for (int x = 0; x < toWidth / 2; x++)
                {
                    int from = width * height + y * (height / 2) / (toHeight / 2) * width + x * (width / 2) / (toWidth / 2) * 2, to = toWidth * toHeight + y * toWidth + x * 2;
                    result[to] = nv21[from]; result[to + 1] = nv21[from + 1];
                }
            return result;
        }

        public class CameraInfo : Java.Lang.Object
        {
            public CameraFacing Facing { get; internal set; }
            public int Orientation { get; internal set; }
        }

        public class Size : Java.Lang.Object
        {
            internal Size(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
        }

        public interface IPreviewCallback : IJavaObject
        {
            void OnPreviewFrame(byte[] data, Camera camera);
        }

        public class Parameters : Java.Lang.Object
        {
            public const string FocusModeContinuousVideo = "continuous-video";
            readonly int cameraId;
            int fpsMin = 15000, fpsMax = 30000;
            internal Parameters(int cameraId)
            {
                this.cameraId = cameraId;
                PreviewSize = new Size(640, 480);
                FocusMode = "auto";
                FlashMode = SupportedFlashModes == null ? null : "off";
            }
            internal Parameters Copy() => (Parameters)MemberwiseClone();

            public IList<string> SupportedFlashModes => Devices[cameraId].Facing == CameraFacing.Back ? new List<string> { "off", "torch" } : null;
            public string FlashMode { get; set; }
            public bool IsZoomSupported => true;
            /// <summary>
            /// Zoom is fixed here at 31 ratios, from 100 to 400 in steps of 10. On Android these
            /// come from the hardware.
            /// </summary>
            public IList<int> ZoomRatios => Enumerable.Range(0, MaxZoom + 1).Select(i => 100 + i * 10).ToList();
            public int MaxZoom => 30;
            public int Zoom { get; set; }
            public ImageFormatType PreviewFormat { get; set; } = ImageFormatType.Nv21;
            public Size PreviewSize { get; private set; }
            public IList<Size> SupportedPreviewSizes => Sizes.Select(s => new Size(s.Width, s.Height)).ToList();
            public void SetPreviewSize(int width, int height) => PreviewSize = new Size(width, height);
            public IList<int[]> SupportedPreviewFpsRange => new List<int[]> { new[] { 7000, 15000 }, new[] { 15000, 30000 }, new[] { 30000, 30000 } };
            public void SetPreviewFpsRange(int min, int max) { fpsMin = min; fpsMax = max; }
            public IList<string> SupportedFocusModes => new List<string> { "auto", "infinity", FocusModeContinuousVideo, "continuous-picture" };
            public string FocusMode { get; set; }
        }
    }

    public class Sensor : Java.Lang.Object { }

    public class SensorEvent : Java.Lang.Object
    {
        public IList<float> Values { get; } = new List<float>();
    }

    public interface ISensorEventListener : IJavaObject
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    /// <summary>This machine has no ambient-temperature sensor.</summary>
    public class SensorManager : Java.Lang.Object
    {
        internal SensorManager() { }
        /// <summary>
        /// This stub always returns null, so no sensor listener is ever registered. Android returns
        /// the device's sensor of that type when it has one.
        /// </summary>
        public Sensor GetDefaultSensor(SensorType type) => null;
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay samplingPeriodUs) => sensor != null;
    }
}

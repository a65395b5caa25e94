// Stand-in for Android.Hardware.Camera2: the stand-in phone's two cameras, whose capture sessions hand the frames given to Camera.DeliverFrame to their ImageReaders.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Hardware.Camera2.Params;
using Android.OS;
using Android.Util;
using Range = Android.Util.Range;
using Size = Android.Util.Size;
using Android.Views;

namespace Android.Hardware.Camera2
{
    public enum CameraError { CameraInUse = 1, MaxCamerasInUse = 2, CameraDisabled = 3, CameraDevice = 4, CameraService = 5 }
    public enum CameraTemplate { Preview = 1 }
    public enum FlashMode { Off = 0, Single = 1, Torch = 2 }
    public enum ControlSceneMode { Disabled = 0, Night = 5 }
    public enum NoiseReductionMode { Off = 0, Fast = 1, HighQuality = 2 }
    public enum ControlMode { Off = 0, Auto = 1, UseSceneMode = 2 }
    public enum ControlAFMode { Off = 0, Auto = 1, ContinuousVideo = 3, ContinuousPicture = 4 }
    public enum ControlAEMode { Off = 0, On = 1 }
    public enum ControlAEAntibandingMode { Off = 0, Auto = 3 }

    public class CameraAccessException : Java.Lang.Exception
    {
        public CameraAccessException(string message) : base(message) { }
    }

    public class CameraManager : Java.Lang.Object
    {
        internal CameraManager() { }
        public string[] GetCameraIdList() => Enumerable.Range(0, Camera.Devices.Length).Select(i => i.ToString()).ToArray();

        public CameraCharacteristics GetCameraCharacteristics(string cameraId)
            => int.TryParse(cameraId, out var id) && id >= 0 && id < Camera.Devices.Length ? new CameraCharacteristics(id) : throw new Java.Lang.Exception("IllegalArgumentException: no camera " + cameraId);

        /// <summary>Opens the camera on the handler's thread, as Android does; without the camera permission it throws SecurityException.</summary>
        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            GetCameraCharacteristics(cameraId);
            // Android throws SecurityException here, and IllegalArgumentException for an unknown
            // id. This stub throws a plain Java.Lang.Exception for both, with the Android name
            // only in the message.
            if (!Android.Content.PM.PackageManager.IsGranted(Android.Manifest.Permission.Camera)) throw new Java.Lang.Exception("SecurityException: lacks permission " + Android.Manifest.Permission.Camera);
            handler.Post(() => callback.OnOpened(new CameraDevice(cameraId)));
        }
    }

    public class CameraCharacteristics : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object { internal Key() { } }
        public static Key LensFacing { get; } = new Key();
        public static Key ScalerStreamConfigurationMap { get; } = new Key();
        public static Key SensorOrientation { get; } = new Key();
        public static Key SensorInfoActiveArraySize { get; } = new Key();
        public static Key ControlMaxRegionsAf { get; } = new Key();
        public static Key ControlMaxRegionsAe { get; } = new Key();
        public static Key ControlAeAvailableTargetFpsRanges { get; } = new Key();
        public static Key ControlAeCompensationRange { get; } = new Key();

        readonly int id;
        internal CameraCharacteristics(int id) { this.id = id; }

        /// <summary>A 4000x3000 sensor with one AE and one AF region and exposure compensation of ±12 steps; lens facing 0 is front, 1 back.</summary>
        public Java.Lang.Object Get(Key key)
        {
            if (key == LensFacing) return Camera.Devices[id].Facing == CameraFacing.Front ? 0 : 1;
            if (key == SensorOrientation) return Camera.Devices[id].Orientation;
            if (key == ScalerStreamConfigurationMap) return new StreamConfigurationMap();
            if (key == SensorInfoActiveArraySize) return new Rect(0, 0, 4000, 3000);
            if (key == ControlMaxRegionsAf || key == ControlMaxRegionsAe) return 1;
            if (key == ControlAeAvailableTargetFpsRanges) return new Java.Lang.Object[] { new Range(15, 15), new Range(15, 30), new Range(30, 30) };
            if (key == ControlAeCompensationRange) return new Range(-12, 12);
            return null;
        }
    }

    public class CameraDevice : Java.Lang.Object
    {
        readonly string id;
        internal CameraDevice(string id) { this.id = id; }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);
            public abstract void OnDisconnected(CameraDevice camera);
            public abstract void OnError(CameraDevice camera, CameraError error);
        }

        /// <summary>The session is configured at once on the handler's thread.</summary>
        public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
        {
            // The outputs are ignored and OnConfigureFailed never comes here; frames go instead to
            // the surfaces added to each request.
            var session = new CameraCaptureSession(this);
            handler.Post(() => callback.OnConfigured(session));
        }

        /// <summary>
        /// The template is ignored and the builder starts empty, while Android's builder starts
        /// with the template's default values.
        /// </summary>
        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate templateType) => new CaptureRequest.Builder();

        public void Close() => CameraCaptureSession.CloseAll(this);
    }

    public class CameraCaptureSession : Java.Lang.Object
    {
        static readonly List<CameraCaptureSession> running = new List<CameraCaptureSession>();
        readonly CameraDevice device;
        CaptureRequest request;
        CaptureCallback listener;
        Handler handler;

        internal CameraCaptureSession(CameraDevice device) { this.device = device; }

        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);
            public abstract void OnConfigureFailed(CameraCaptureSession session);
        }

        public abstract class CaptureCallback : Java.Lang.Object
        {
            public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result) { }
        }

        public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            lock (running)
            {
                this.request = request; this.listener = listener; this.handler = handler;
                if (!running.Contains(this)) running.Add(this);
            }
            // Always 0 here; Android returns a new sequence id for each request.
            return 0;
        }

        public void Close() { lock (running) running.Remove(this); }
        internal static void CloseAll(CameraDevice device) { lock (running) running.RemoveAll(s => s.device == device); }

        /// <summary>Each running repeating request captures the frame into its ImageReader targets and then reports the capture as completed.</summary>
        internal static int Deliver(byte[] nv21, int width, int height)
        {
            CameraCaptureSession[] sessions; lock (running) sessions = running.ToArray();
            foreach (var s in sessions)
            {
                CaptureRequest request; CaptureCallback listener; Handler handler;
                lock (running) { request = s.request; listener = s.listener; handler = s.handler; }
                foreach (var target in request.Targets.Where(t => t.Reader != null)) target.Reader.Capture(nv21, width, height);
                // The settings in request.Values leave the frame unchanged, and the reported
                // result is empty, unlike Android's, which carries the capture's metadata.
                if (listener != null) handler.Post(() => listener.OnCaptureCompleted(s, request, new TotalCaptureResult()));
            }
            return sessions.Length;
        }
    }

    public class TotalCaptureResult : Java.Lang.Object { }

    public class CaptureRequest : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object { internal Key() { } }
        public static Key FlashMode { get; } = new Key();
        public static Key ControlSceneMode { get; } = new Key();
        public static Key ControlAfRegions { get; } = new Key();
        public static Key ControlAeRegions { get; } = new Key();
        public static Key NoiseReductionMode { get; } = new Key();
        public static Key ControlMode { get; } = new Key();
        public static Key ControlAfMode { get; } = new Key();
        public static Key ControlAeMode { get; } = new Key();
        public static Key ControlAeAntibandingMode { get; } = new Key();
        public static Key ControlAeTargetFpsRange { get; } = new Key();
        public static Key ControlAeExposureCompensation { get; } = new Key();

        internal readonly Surface[] Targets;
        internal readonly Dictionary<Key, Java.Lang.Object> Values;
        CaptureRequest(Surface[] targets, Dictionary<Key, Java.Lang.Object> values) { Targets = targets; Values = values; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly List<Surface> targets = new List<Surface>();
            readonly Dictionary<Key, Java.Lang.Object> values = new Dictionary<Key, Java.Lang.Object>();
            internal Builder() { }
            public void AddTarget(Surface outputTarget) { lock (values) targets.Add(outputTarget); }
            public void Set(Key key, Java.Lang.Object value) { lock (values) values[key] = value; }
            public CaptureRequest Build() { lock (values) return new CaptureRequest(targets.ToArray(), new Dictionary<Key, Java.Lang.Object>(values)); }
        }
    }
}

namespace Android.Hardware.Camera2.Params
{
    public class StreamConfigurationMap : Java.Lang.Object
    {
        internal static readonly Size[] Sizes = { new Size(1920, 1080), new Size(1600, 1200), new Size(1280, 960), new Size(1280, 720), new Size(640, 480), new Size(320, 240) };
        /// <summary>
        /// This stub returns the same list for every format and class, while Android's sizes depend
        /// on the format.
        /// </summary>
        public Size[] GetOutputSizes(int format) => (Size[])Sizes.Clone();
        public Size[] GetOutputSizes(Java.Lang.Class klass) => (Size[])Sizes.Clone();
    }

    public class MeteringRectangle : Java.Lang.Object
    {
        readonly int x, y, width, height, meteringWeight;
        public MeteringRectangle(int x, int y, int width, int height, int meteringWeight) { this.x = x; this.y = y; this.width = width; this.height = height; this.meteringWeight = meteringWeight; }
    }
}

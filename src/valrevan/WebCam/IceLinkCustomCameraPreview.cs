/*
 * Shows a camera preview in a TextureView held inside a FrameLayout container, fed by either a
 * legacy Camera or an IceLinkCustomCamera2Source. The constructor builds the views on the main
 * thread and hooks their events. Surface-texture events start and stop the preview, and layout
 * changes resize the inner view to fit the container. SetCamera stores the device under
 * _cameraLock. If a surface texture already exists it starts the preview at once; otherwise it
 * only recomputes the size and leaves the start to OnSurfaceTextureAvailable. When both device
 * fields are set, _camera takes precedence in start, stop and sizing. CameraExtensions calls two
 * Camera methods through raw JNI with cached method IDs, so frame byte arrays reach the callback
 * as JniObjectReference values.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.OS;
using Android.Views;
using Android.Widget;
using FM.IceLink;
using FM.IceLink.Android;

namespace valrevan.WebCam
{
    /// <summary>
    /// A camera preview area.
    /// </summary>
    public class IceLinkCustomCameraPreview
    {
        /// <summary>
        /// Passed to LayoutFrame.GetScaledFrame on every resize, so a new value only takes effect
        /// at the next UpdateSurfaceSize.
        /// </summary>
        private LayoutScale _scale;
        private Camera _camera;
        /// <summary>
        /// Camera2-based alternative to _camera; it is consulted only when _camera is null.
        /// </summary>
        private IceLinkCustomCamera2Source _cameraDevice;
        private Context _context;
        /// <summary>
        /// Assigned inside the delegate dispatched from the constructor, along with the container
        /// and all event hookups.
        /// </summary>
        public TextureView _cameraView;
        /// <summary>
        /// The outer FrameLayout whose bounds drive sizing. Muted fades it through Alpha.
        /// </summary>
        public ViewGroup _cameraViewContainer;
        private bool muted;
        /// <summary>
        /// Degrees set through SetCameraRotation. Any value that is not a multiple of 180 makes
        /// UpdateSurfaceSize swap the content width and height.
        /// </summary>
        private int cameraRotation;

        /// <summary>
        /// The context.
        /// </summary>
        public Context Context { get { return _context; } }

        /// <summary>
        /// The scale by which to reposition the camera preview surface.
        /// </summary>
        public LayoutScale ViewScale { get { return _scale; } set { _scale = value; } }

        /// <summary>
        /// Prevent the video preview.
        /// </summary>
        public bool Muted
        {
            get
            {
                return muted;
            }
            set
            {
                // Returning on an unchanged value avoids posting redundant UI work.
                if (muted == value)
                    return;
                muted = value;

                // The change is posted to the main looper because view properties must be changed
                // on the UI thread. The delegate reads muted when it runs, so quick toggles end on
                // the latest value. Hiding works through alpha only, so the preview keeps running
                // while muted.
                new Handler(Looper.MainLooper).Post(new Action(delegate ()
                {
                    if (muted == true)
                        _cameraViewContainer.Alpha = 0.0f;
                    else
                        _cameraViewContainer.Alpha = 1.0f;
                }));
            }
        }

        /// <summary>
        /// Create a camera preview.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="scale">The scale by which to reposition the camera preview surface.</param>
        public IceLinkCustomCameraPreview(Context context, LayoutScale scale)
        {
            _scale = scale;

            if (context == null)
                throw new Exception("Context cannot be null.");

            // The application context is kept and used to build the views, so the caller's context
            // object is not retained.
            _context = context.ApplicationContext;

            Utility.DispatchToMainThread(delegate ()
            {
                _cameraView = new TextureView(_context);
                _cameraViewContainer = new FrameLayout(_context);
                // The TextureView starts at 0×0. UpdateSurfaceSize later gives it its real
                // position and size inside the container.
                _cameraViewContainer.AddView(_cameraView, new FrameLayout.LayoutParams(0, 0));
                _cameraViewContainer.LayoutChange += OnLayoutChange;
                _cameraView.SurfaceTextureAvailable += OnSurfaceTextureAvailable;
                _cameraView.SurfaceTextureUpdated += OnSurfaceTextureUpdated;
                _cameraView.SurfaceTextureDestroyed += OnSurfaceTextureDestroyed;
            }, true);
        }

        /// <summary>
        /// Guards _camera and _cameraDevice across SetCamera, StartPreview and StopPreview. C#
        /// locks are reentrant, so SetCamera can call StartPreview while it already holds the lock.
        /// </summary>
        readonly object _cameraLock = new object();

        /// <summary>
        /// With a surface texture present the preview starts now. Without one only the size is
        /// recomputed, and OnSurfaceTextureAvailable starts the preview when the surface arrives.
        /// </summary>
        private void SetSurface()
        {
            var cameraSurface = _cameraView.SurfaceTexture;
            if (cameraSurface != null)
                StartPreview(cameraSurface);
            else
                UpdateSurfaceSize();
        }

        /// <summary>
        /// Set the source device.
        /// </summary>
        /// <param name="camera">The device.</param>
        public void SetCamera(Camera camera)
        {
            // Passing null stops the preview and clears the stored device. A non-null camera
            // leaves the other device field as it was.
            if (camera != null)
            {
                lock (_cameraLock)
                {
                    _camera = camera;
                    SetSurface();
                }
            }
            else
            {
                StopPreview();
            }
        }

        public void SetCamera(IceLinkCustomCamera2Source camera)
        {
            if (camera != null)
            {
                lock (_cameraLock)
                {
                    _cameraDevice = camera;
                    SetSurface();
                }
            }
            else
            {
                StopPreview();
            }
        }

        private void OnSurfaceTextureUpdated(object sender, TextureView.SurfaceTextureUpdatedEventArgs e)
        {
        }

        /// <summary>
        /// Raised when the TextureView gets its surface. If no device has been set yet,
        /// StartPreview does nothing.
        /// </summary>
        public void OnSurfaceTextureAvailable(object sender, TextureView.SurfaceTextureAvailableEventArgs e)
        {
            StartPreview(e.Surface);
        }

        /// <summary>
        /// StopPreview also forgets the device, so SetCamera must be called again after the surface
        /// comes back.
        /// </summary>
        public void OnSurfaceTextureDestroyed(object sender, TextureView.SurfaceTextureDestroyedEventArgs e)
        {
            StopPreview();
        }

        public void OnLayoutChange(object sender, View.LayoutChangeEventArgs e)
        {
            // Resizing happens only when the bounds actually moved, so ordinary relayouts with
            // unchanged bounds cost nothing.
            if (e.Left != e.OldLeft || e.Top != e.OldTop || e.Right != e.OldRight || e.Bottom != e.OldBottom)
                UpdateSurfaceSize();
        }

        /// <summary>
        /// Update the size of the rendering surface. The surface may be resized here to complement its scale.
        /// </summary>
        public void UpdateSurfaceSize()
        {
            Utility.DispatchToMainThread(delegate ()
            {
                // get the source size
                // handle orientations by switching
                // width and height if rotated
                try
                {
                    var sourceWidth = 0;
                    var sourceHeight = 0;

                    // The container size comes from the first usable source: its layout params,
                    // then its actual size, then its measured size.
                    var lp = _cameraViewContainer.LayoutParameters;
                    if (lp != null)
                    {
                        sourceWidth = lp.Width;
                        sourceHeight = lp.Height;
                    }

                    // Negative values are the MATCH_PARENT (-1) and WRAP_CONTENT (-2) markers
                    // rather than pixel sizes, so the real width is read instead.
                    if (sourceWidth < 0 || sourceHeight < 0)
                    {
                        sourceWidth = _cameraViewContainer.Width;
                        sourceHeight = _cameraViewContainer.Height;
                    }

                    // The actual size is 0 until the first layout, so the measured size stands in.
                    if (sourceWidth <= 0 || sourceHeight <= 0)
                    {
                        sourceWidth = _cameraViewContainer.MeasuredWidth;
                        sourceHeight = _cameraViewContainer.MeasuredHeight;
                    }

                    var contentWidth = 0;
                    var contentHeight = 0;

                    // The content size is the camera's preview size, or the Camera2 source's
                    // selected size. It stays 0 when no device is set, which skips the resize
                    // below.
                    if (_camera != null)
                    {
                        var previewSize = _camera.GetParameters().PreviewSize;
                        contentWidth = previewSize.Width;
                        contentHeight = previewSize.Height;
                    }
                    else if (_cameraDevice != null)
                    {
                        contentWidth = _cameraDevice.GetSelectedSize().Width;
                        contentHeight = _cameraDevice.GetSelectedSize().Height;
                    }

                    // All four sizes must be positive; otherwise nothing moves. A later layout
                    // change, or a preview start with the legacy camera, tries again.
                    if (contentWidth > 0 && contentHeight > 0 && sourceWidth > 0 && sourceHeight > 0)
                    {
                        // handle orientation by swapping values
                        // since buffers are not swapped
                        if (cameraRotation % 180 != 0)
                        {
                            var temp = contentWidth;
                            contentWidth = contentHeight;
                            contentHeight = temp;
                        }

                        // The returned frame is applied by moving the view with SetX/SetY and
                        // setting its layout params. Reassigning LayoutParameters requests a new
                        // layout.
                        var frame = LayoutFrame.GetScaledFrame(_scale, sourceWidth, sourceHeight, contentWidth, contentHeight);
                        var x = frame.X;
                        var y = frame.Y;
                        var width = frame.Width;
                        var height = frame.Height;
                        _cameraView.SetX((float)x);
                        _cameraView.SetY((float)y);
                        var lp2 = _cameraView.LayoutParameters;
                        lp2.Width = width;
                        lp2.Height = height;
                        _cameraView.LayoutParameters = lp2;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, since this runs inside a dispatched
                    // delegate.
                    Log.Error("Could not update camera preview surface size.", ex);
                }
            });
        }

        /// <summary>
        /// Set the camera rotation.
        /// </summary>
        /// <param name="cameraRotation">The rotation.</param>
        public void SetCameraRotation(int cameraRotation)
        {
            // Only stores the value; no resize is triggered until the next UpdateSurfaceSize.
            this.cameraRotation = cameraRotation;
        }

        /// <summary>
        /// Start the preview.
        /// </summary>
        protected void StartPreview(Android.Graphics.SurfaceTexture surface)
        {
            lock (_cameraLock)
            {
                // For the legacy camera, the texture is attached, the preview started, and the
                // view resized, because the preview size is now known. For Camera2 the texture is
                // attached and a capture session started, without a resize or exception handling
                // here.
                if (_camera != null)
                {
                    try
                    {
                        _camera.SetPreviewTexture(surface);
                        _camera.StartPreview();
                        UpdateSurfaceSize();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not start camera preview.", ex);
                    }
                }
                else if (_cameraDevice != null)
                {
                    _cameraDevice.SetPreviewTexture(surface);
                    _cameraDevice.startCaptureSession();
                }
            }
        }

        /// <summary>
        /// Stop the preview.
        /// </summary>
        protected void StopPreview()
        {
            lock (_cameraLock)
            {
                // Only the reference is cleared here. IceLinkCustomCameraSource releases the
                // Camera itself after calling SetCamera with null.
                if (_camera != null)
                {
                    try
                    {
                        _camera.StopPreview();
                        _camera = null;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not stop camera preview.", ex);
                    }
                }
                else if (_cameraDevice != null)
                {
                    try
                    {
                        // For Camera2 only the reference is dropped; this method makes no call on
                        // the device.
                        _cameraDevice = null;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not stop camera preview.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Dispose the camera preview.
        /// </summary>
        public void Dispose()
        {
            // Stops the preview only. The view event handlers stay attached.
            StopPreview();
        }
    }

    /// <summary>
    /// Calls Camera methods directly through JNI, so the preview byte arrays stay Java references
    /// that the frame callback can read with GetByteArrayElements.
    /// </summary>
    internal static class CameraExtensions
    {
        /// <summary>
        /// Method IDs are cached in statics and looked up from the class of the first camera used.
        /// IntPtr.Zero means they have not been looked up yet.
        /// </summary>
        static IntPtr id_addCallbackBuffer_arrayB;
        static IntPtr id_setPreviewCallback_Landroid_hardware_Camera_PreviewCallback_;

        public static void AddCallbackBuffer(this Camera self, Java.Interop.JniObjectReference data)
        {
            try
            {
                if (self == null)
                {
                    Log.Warn("Returning from AddCallbackBuffer without allocating buffer because self is null.");
                    return;
                }
                if (self.Class == null)
                {
                    Log.Warn("Returning from AddCallbackBuffer without allocating buffer because self.Class is null.");
                    return;
                }
                if (id_addCallbackBuffer_arrayB == IntPtr.Zero)
                    id_addCallbackBuffer_arrayB = Android.Runtime.JNIEnv.GetMethodID(self.Class.Handle, "addCallbackBuffer", "([B)V");
                Android.Runtime.JNIEnv.CallVoidMethod(self.Handle, id_addCallbackBuffer_arrayB, new Android.Runtime.JValue[] { new Android.Runtime.JValue(data.Handle) });
            }
            catch (Exception ex)
            {
                // On failure the buffer is not queued, and the camera has one buffer fewer to
                // fill.
                Log.Error("AddCallbackBuffer failed to allocate buffer. " + ex.Message);
            }
        }

        /// <summary>
        /// Uses setPreviewCallbackWithBuffer, so frames are delivered only into buffers queued by
        /// AddCallbackBuffer. Unlike AddCallbackBuffer, this method has no null checks.
        /// </summary>
        public static void SetUnmarshaledPreviewCallback(this Camera self, UnmarshaledCamera.IUnmarshaledPreviewCallback cb)
        {
            if (id_setPreviewCallback_Landroid_hardware_Camera_PreviewCallback_ == IntPtr.Zero)
                id_setPreviewCallback_Landroid_hardware_Camera_PreviewCallback_ = Android.Runtime.JNIEnv.GetMethodID(self.Class.Handle, "setPreviewCallbackWithBuffer", "(Landroid/hardware/Camera$PreviewCallback;)V");
            Android.Runtime.JNIEnv.CallVoidMethod(self.Handle, id_setPreviewCallback_Landroid_hardware_Camera_PreviewCallback_, new Android.Runtime.JValue[] { new Android.Runtime.JValue(cb) });
        }

        /// <summary>
        /// Adapts the Java preview callback to an Action1 that receives only the frame's byte-array
        /// reference; the camera argument is dropped.
        /// </summary>
        public class UnmarshaledPreviewCallbackDelegate : Java.Lang.Object, UnmarshaledCamera.IUnmarshaledPreviewCallback
        {
            private Action1<Java.Interop.JniObjectReference> callback;

            public UnmarshaledPreviewCallbackDelegate(Action1<Java.Interop.JniObjectReference> callback)
            {
                this.callback = callback;
            }

            public void OnPreviewFrame(Java.Interop.JniObjectReference jniObj, Camera camera)
            {
                callback(jniObj);
            }
        }
    }
}

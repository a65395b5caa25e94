/*
 * Renders I420 video frames from an IceLink pipeline into an OpenGL view wrapped in a FrameLayout.
 * Each constructor sets the input format through the base class and then calls Initialize, which
 * checks the format and builds the container on the main thread. Frames arrive through
 * DoProcessFrame, which logs the gap since the last frame, and then reach RenderBuffer. In Contain
 * mode RenderBuffer resizes and positions the view inside the container whenever the screen or
 * frame size changes, then hands the buffer to the view's Render. The last* sizes and lastTime are
 * the only state kept between frames.
 */
using System;
using System.Diagnostics;
using Android.Content;
using FM;
using FM.IceLink;
using FM.IceLink.Android;
using FM.IceLink.Opus;
using FM.IceLink.Vpx;
using Android.Widget;
using Android.Views;
using Android.Hardware;

namespace valrevan.WebCam
{
    public class IceLinkCustomOpenGLSink : ViewSink<FrameLayout>
    {
        /// <summary>
        /// Set by the main-thread dispatch in Initialize; RenderBuffer and ViewScale read it, so
        /// they need that dispatch to have run first.
        /// </summary>
        public IceLinkCustomOpenGLView _view;
        private FrameLayout _viewContainer;
        /// <summary>
        /// Sizes used for the last layout. Because they start at zero, the first frame with
        /// positive sizes always triggers a layout pass.
        /// </summary>
        int lastScreenWidth = 0, lastScreenHeight = 0, lastBufferWidth = 0, lastBufferHeight = 0;
        long lastTime = 0;
        #region Properties

        public override FrameLayout View
        {
            get { return _viewContainer; }
        }

        public override LayoutScale ViewScale
        {
            get { return _view.Scale; }
            // The scale is fixed by the view when it is built, so only setting the same value is
            // accepted; any other value throws.
            set { if (value != _view.Scale) { throw new Exception("View scale can not be changed."); } }
        }

        public override bool ViewMirror
        {
            get { return false; }
            set { throw new Exception("View mirroring is not currently supported."); }
        }

        public override string Label
        {
            get { return "Android OpenGL Sink"; }
        }

        #endregion
        #region Constructors

        public IceLinkCustomOpenGLSink(Context context)
            : this(context, LayoutScale.Contain)
        { }

        public IceLinkCustomOpenGLSink(Context context, IVideoOutput input)
            : this(context, LayoutScale.Contain, input)
        { }

        public IceLinkCustomOpenGLSink(Context context, IVideoOutput[] inputs)
            : this(context, LayoutScale.Contain, inputs)
        { }

        /// <summary>
        /// Without an input, the format is given to the base directly. The constructors that take
        /// inputs get the format from those inputs, and Initialize then rejects anything that is
        /// not I420.
        /// </summary>
        public IceLinkCustomOpenGLSink(Context context, LayoutScale viewScale)
            : base(VideoFormat.I420)
        {
            Initialize(context, viewScale);
        }

        public IceLinkCustomOpenGLSink(Context context, LayoutScale viewScale, IVideoOutput input)
            : base(input)
        {
            Initialize(context, viewScale);
        }

        public IceLinkCustomOpenGLSink(Context context, LayoutScale viewScale, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(context, viewScale);
        }

        public IceLinkCustomOpenGLSink(IceLinkCustomOpenGLView view)
            : base(VideoFormat.I420)
        {
            Initialize(view);
        }

        public IceLinkCustomOpenGLSink(IceLinkCustomOpenGLView view, IVideoOutput input)
            : base(input)
        {
            Initialize(view);
        }

        public IceLinkCustomOpenGLSink(IceLinkCustomOpenGLView view, IVideoOutput[] inputs)
            : base(inputs)
        {
            Initialize(view);
        }

        #endregion
        #region Methods

        /// <summary>
        /// Creates the view on the main thread from the application context, then runs the
        /// view-taking Initialize, which dispatches again to build the container.
        /// </summary>
        public void Initialize(Context context, LayoutScale viewScale)
        {
            Utility.DispatchToMainThread(delegate
            {
                Initialize(new IceLinkCustomOpenGLView(context.ApplicationContext, viewScale));
            }, true);
        }

        private void Initialize(IceLinkCustomOpenGLView view)
        {
            // Both checks run before any dispatch, so a wrong format or a null view throws on the
            // caller's thread and no container is built.
            if (InputFormat.Name != VideoFormat.I420Name)
            {
                throw new Exception("Input format must be I420.");
            }
            if (view == null)
            {
                throw new Exception("View cannot be null.");
            }

            Utility.DispatchToMainThread(delegate
            {
                _view = view;

                _viewContainer = new FrameLayout(_view.Context);
                // In Contain mode the view starts at 0 by 0, and RenderBuffer later gives it its
                // scaled size and margins. Other scales fill the container, since -1 is the
                // match-parent size.
                FrameLayout.LayoutParams lp = _view.Scale == LayoutScale.Contain ? new FrameLayout.LayoutParams(0, 0) : new FrameLayout.LayoutParams(-1, -1);
                _viewContainer.AddView(_view, lp);
            }, true);
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            long now = ServiceFunctions.GetSystemClock();
            ServiceFunctions.LogTxtFileWriteLine("OpenGL DoProcessFrame " + (now - lastTime).ToString());
            lastTime = now;
            base.DoProcessFrame(frame, inputBuffer);
        }

        protected override void RenderBuffer(VideoBuffer buffer)
        {
            // Frames are dropped without drawing while this device acts as the camera and the
            // recorder page has its screen lock on.
            if (App.Instance.MyDeviceInfo != null && App.Instance.MyDeviceInfo.rule == Rule.Camera && VideoRecorderPage.Instance.ScreenLock)
            {
                return;
            }
            Stopwatch sw = new Stopwatch();
            sw.Start();
            var scale = this.ViewScale;
            long ms1 = 0;
            if (scale == LayoutScale.Contain)
            {
                System.Drawing.Size size = ServiceFunctionsDroid.ScreenSizePixel;
                int screenWidth = size.Width;
                int screenHeight = size.Height;
                int bufferWidth = buffer.Width;
                int bufferHeight = buffer.Height;
                ms1 = sw.ElapsedMilliseconds;
                // A zero size from either the screen or the buffer skips the layout step, and the
                // frame is still rendered at the previous layout.
                if (screenWidth > 0 && screenHeight > 0 && bufferWidth > 0 && bufferHeight > 0)
                {
                    // Layout is recomputed only when one of the four sizes changes, so steady
                    // video does no layout work per frame.
                    if (screenWidth != lastScreenWidth || screenHeight != lastScreenHeight || bufferWidth != lastBufferWidth || bufferHeight != lastBufferHeight)
                    {
                        lastScreenWidth = screenWidth;
                        lastScreenHeight = screenHeight;
                        lastBufferWidth = bufferWidth;
                        lastBufferHeight = bufferHeight;

                        // GetScaledFrame gives the rectangle the frame fills inside the screen;
                        // its X and Y become the view's left and top margins in the container.
                        var frame = LayoutFrame.GetScaledFrame(scale, screenWidth, screenHeight, bufferWidth, bufferHeight);
                        var lp = (FrameLayout.LayoutParams)_view.LayoutParameters;
                        lp.Width = frame.Width;
                        lp.Height = frame.Height;
                        lp.LeftMargin = frame.X;
                        lp.TopMargin = frame.Y;
                        ServiceFunctions.LogWriteLine("RenderBuffer LeftMargin " + lp.LeftMargin.ToString() + " TopMargin " + lp.TopMargin.ToString() + " screenWidth " + screenWidth.ToString() + " screenHeight " + screenHeight.ToString() + " bufferWidth " + bufferWidth.ToString() + " bufferHeight " + bufferHeight.ToString());
                        // The new layout parameters are applied through a main-thread dispatch,
                        // like every other view change in this class.
                        Utility.DispatchToMainThread(delegate
                        {
                            _view.LayoutParameters = lp;
                        }, false);
                    }
                }
            }

            // The view copies the buffer and asks for a redraw, or drops the frame if the previous
            // one has not been drawn yet.
            _view.Render(buffer);
            long ms2 = sw.ElapsedMilliseconds;
            sw.Stop();
            ServiceFunctions.LogWriteLine("RenderBuffer ms " + ms1.ToString() + " " + ms2.ToString());
            ServiceFunctions.LogTxtFileWriteLine("RenderBuffer ms " + ms1.ToString() + " " + ms2.ToString());
        }
        #endregion
    }
}

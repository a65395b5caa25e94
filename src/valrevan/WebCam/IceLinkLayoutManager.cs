/*
 * Places IceLink video views inside a Xamarin.Forms AbsoluteLayout and sizes them from the device
 * screen dimensions rather than from the container. The base LayoutManager decides when views come
 * and go, and it calls AddView, RemoveView and Layout. Camera devices show the local preview, and
 * viewers show each remote stream full screen. SizeChanged and LayoutChanged on the container
 * schedule a fresh Layout on the main thread. The InLayout flag makes those handlers ignore events
 * raised while Layout itself is running.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using valrevan.WebCam.Controls;
using FM;
using FM.IceLink;

namespace valrevan.WebCam
{
    public class IceLinkLayoutManager : LayoutManager<View>
    {
        /// <summary>
        /// Set only while Layout runs, early returns included, so container events raised by its
        /// own ForceLayout do not queue another pass.
        /// </summary>
        public bool InLayout = false;
        public AbsoluteLayout AlContainer { get; private set; }

        public IceLinkLayoutManager(AbsoluteLayout alContainer) : this(alContainer, null)
        { }

        public IceLinkLayoutManager(AbsoluteLayout alContainer, LayoutPreset preset) : base(preset)
        {
            AlContainer = alContainer;

            AlContainer.SizeChanged += AlContainer_SizeChanged;
            AlContainer.LayoutChanged += AlContainer_LayoutChanged;
        }
        protected override void AddView(View view)
        {
            // A viewer with no remote media yet gets no view added.
            if (App.Instance.MyDeviceInfo.rule == Rule.Viewer && IceLinkContext.Instance.RemoteMediaIds.Count == 0)
                return;
            AlContainer.Children.Add(view);
        }

        protected override void RemoveView(View view)
        {
            AlContainer.Children.Remove(view);
            // Shows the parent item's progress indicator again; Layout hides it once remote views
            // are placed.
            if (AlContainer.Parent.BindingContext is DeviceInfoItem dii)
                dii.CircProgressVisible = true;
        }


        protected override void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2)
        {
            // Queued, not awaited: the base class's callback runs later on the UI thread.
            Device.BeginInvokeOnMainThread(() => action.Invoke(arg1, arg2));
        }

        public override void Layout()
        {
            InLayout = true;
            ServiceFunctions.LogWriteLine("Layout");
            double w = ServiceFunctionsDroid.ScreenWidth;
            double h = ServiceFunctionsDroid.ScreenHeight;

            try
            {
                if (App.Instance.MyDeviceInfo.rule == Rule.Camera)
                {
                   if (VideoRecorderPage.Instance == null)
                        return;
                    var localView = GetLocalView();
                    if (localView != null)
                    {
                        // The local preview takes the top-left tenth of the screen in each
                        // dimension, e.g. 108x192 on a 1080x1920 screen.
                        AbsoluteLayout.SetLayoutBounds(localView, new Rectangle(0, 0, w / 10, h / 10));
                        if (IceLinkContext.Instance.localFmView != null)
                            AbsoluteLayout.SetLayoutBounds(IceLinkContext.Instance.localFmView, new Rectangle(0, 0, w, h));

                        if (Mode == LayoutMode.FloatLocal)
                            AlContainer.RaiseChild(localView);
                    }
                }
                else
                {
                    if (VideoLive.Instance == null)
                        return;

                    var remoteViews = GetRemoteViews();

                    int i = 0;

                    // GetLayout is used only for the number of remote frames. Each frame pairs
                    // with the remote view at the same index, and every remote view fills the
                    // screen.
                    foreach (var lf in GetLayout((int)w, (int)h, remoteViews.Count).RemoteFrames)
                    {
                        var remoteView = remoteViews[i];
                        AbsoluteLayout.SetLayoutBounds(remoteView, new Rectangle(0, 0, w, h));

                        ((DeviceInfoItem)AlContainer.Parent.BindingContext).CircProgressVisible = false;

                        if (Mode == LayoutMode.FloatRemote)
                            AlContainer.RaiseChild(remoteView);

                        ++i;
                    }
                }
                AlContainer.ForceLayout();
            }
            finally
            {
                InLayout = false;
            }
        }

        void AlContainer_SizeChanged(object sender, EventArgs e)
        {
            if (InLayout)
            {
                return;
            }

            // Hops through the thread pool so that Layout runs after the current event returns
            // instead of inside it.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    Layout();
                });
            });
        }

        private void AlContainer_LayoutChanged(object sender, EventArgs e)
        {
            if (InLayout)
            {
                return;
            }

            System.Threading.ThreadPool.QueueUserWorkItem(LayoutFinishingWork);
        }

        private void LayoutFinishingWork(object state)
        {
            Device.BeginInvokeOnMainThread(Layout);
        }
    }
}

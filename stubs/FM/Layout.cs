// Stand-in for FM.IceLink's layout: scaled frames and the layout manager that places the local and remote views.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FM.IceLink
{
    public enum LayoutScale { Contain, Cover }

    public enum LayoutMode { FloatLocal, FloatRemote }

    public class LayoutPreset { }

    public class LayoutFrame
    {
        public LayoutFrame(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>An inner size scaled into an outer one and centred: Contain fits it whole, Cover fills the outer size.</summary>
        public static LayoutFrame GetScaledFrame(LayoutScale scale, int outerWidth, int outerHeight, int innerWidth, int innerHeight)
        {
            double sx = (double)outerWidth / innerWidth, sy = (double)outerHeight / innerHeight;
            double s = scale == LayoutScale.Contain ? Math.Min(sx, sy) : Math.Max(sx, sy);
            int w = (int)Math.Round(innerWidth * s), h = (int)Math.Round(innerHeight * s);
            return new LayoutFrame((outerWidth - w) / 2, (outerHeight - h) / 2, w, h);
        }
    }

    public class Layout
    {
        public LayoutFrame[] RemoteFrames { get; internal set; }
    }

    /// <summary>Keeps the local view and the remote views by id; adding or removing one is done on the main thread, then Layout runs.</summary>
    public abstract class LayoutManager<T>
    {
        private readonly List<KeyValuePair<string, T>> remoteViews = new List<KeyValuePair<string, T>>();
        private T localView;

        /// <summary>
        /// The preset is ignored in this stub: GetLayout always lays the remote views out in a
        /// grid, whereas IceLink places them by the preset.
        /// </summary>
        protected LayoutManager(LayoutPreset preset) { }

        /// <summary>
        /// Nothing in this stub reads Mode, so the local view is never floated over the remote ones
        /// as it is in IceLink, and GetLayout gives no frame for the local view.
        /// </summary>
        public LayoutMode Mode { get; set; } = LayoutMode.FloatLocal;

        protected abstract void AddView(T view);
        protected abstract void RemoveView(T view);
        protected abstract void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2);
        public abstract void Layout();

        public T GetLocalView() { return localView; }

        public List<T> GetRemoteViews() { lock (remoteViews) return remoteViews.Select(p => p.Value).ToList(); }

        /// <summary>Remote frames in a grid of about equal rows and columns filling width x height.</summary>
        public Layout GetLayout(int width, int height, int remoteCount)
        {
            var frames = new LayoutFrame[remoteCount];
            if (remoteCount > 0)
            {
                // With 5 remote views, cols is ceil(sqrt 5) = 3 and rows is (5 + 2) / 3 = 2, so in
                // 600 x 400 each frame is 200 x 200 and view 4 sits at (200, 200).
                int cols = (int)Math.Ceiling(Math.Sqrt(remoteCount)), rows = (remoteCount + cols - 1) / cols;
                int w = width / cols, h = height / rows;
                for (int i = 0; i < remoteCount; i++) frames[i] = new LayoutFrame(i % cols * w, i / cols * h, w, h);
            }
            return new Layout { RemoteFrames = frames };
        }

        private void Show(T view, bool add)
        {
            DispatchToMainThread((v, a) => { if ((bool)a) AddView((T)v); else RemoveView((T)v); Layout(); }, view, add);
        }

        public void SetLocalView(T view)
        {
            UnsetLocalView();
            localView = view;
            Show(view, true);
        }

        public void UnsetLocalView()
        {
            var view = localView;
            if (view == null) return;
            localView = default(T);
            Show(view, false);
        }

        public void AddRemoteView(string id, T view)
        {
            lock (remoteViews) remoteViews.Add(new KeyValuePair<string, T>(id, view));
            Show(view, true);
        }

        public void RemoveRemoteView(string id)
        {
            List<T> removed;
            lock (remoteViews)
            {
                removed = remoteViews.Where(p => p.Key == id).Select(p => p.Value).ToList();
                remoteViews.RemoveAll(p => p.Key == id);
            }
            foreach (var view in removed) Show(view, false);
        }

        public void RemoveRemoteViews()
        {
            List<string> ids;
            lock (remoteViews) ids = remoteViews.Select(p => p.Key).Distinct().ToList();
            foreach (var id in ids) RemoveRemoteView(id);
        }
    }
}

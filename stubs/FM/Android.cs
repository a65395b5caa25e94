// Stand-in for FM.IceLink.Android: the microphone source and speaker sink (they raise what they are handed and play nothing), main-thread dispatch, and the unmarshalled camera callback.
using System;
using Xamarin.Forms;

namespace FM.IceLink.Android
{
    /// <summary>The microphone: raises the frames handed to RaiseFrame.</summary>
    public class AudioRecordSource : AudioSource
    {
        public AudioRecordSource(AudioConfig config) : base(new AudioFormat(AudioFormat.PcmName, config)) { }

        public override string Label { get { return "Android AudioRecord Source"; } }
        protected override Future<object> DoStart() { return Promise<object>.ResolveNow<object>(null); }
        protected override Future<object> DoStop() { return Promise<object>.ResolveNow<object>(null); }

        /// <summary>Capture delay in ms: three 20 ms buffers.</summary>
        public static int getBufferDelay(AudioConfig config) { return 3 * 20; }
    }

    /// <summary>The speaker: takes the frames and plays nothing.</summary>
    public class AudioTrackSink : AudioSink
    {
        public AudioTrackSink(AudioConfig config) : base(new AudioFormat(AudioFormat.PcmName, config)) { }

        public override string Label { get { return "Android AudioTrack Sink"; } }
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer) { }

        /// <summary>Playback delay in ms: two 20 ms buffers.</summary>
        public static int getBufferDelay(AudioConfig config) { return 2 * 20; }
    }

    public static class Utility
    {
        /// <summary>Runs the action on Xamarin.Forms' main thread, waiting for it when synchronous; without a started UI it runs at once.</summary>
        public static void DispatchToMainThread(Action0 action, bool synchronous = false)
        {
            bool onMain, started = true;
            try { onMain = !Device.IsInvokeRequired; }
            catch (InvalidOperationException) { onMain = true; started = false; }
            if (!started || onMain && synchronous) action();
            else if (synchronous) Device.InvokeOnMainThreadAsync(() => action()).Wait();
            else Device.BeginInvokeOnMainThread(() => action());
        }
    }

    public static class UnmarshaledCamera
    {
        /// <summary>Gets each preview frame as a reference to the Java byte array, without copying it.</summary>
        public interface IUnmarshaledPreviewCallback : global::Android.Runtime.IJavaObject
        {
            void OnPreviewFrame(global::Java.Interop.JniObjectReference data, global::Android.Hardware.Camera camera);
        }
    }
}

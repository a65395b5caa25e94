/*
 * Runs ffmpeg as a native library inside the app process, either to combine a video file with raw
 * PCM audio into H.264 video with AAC audio, or to rotate a video. IniFFmpeg loads the ffmpeg
 * shared libraries once. Each transcode then starts a thread-pool task that builds an ffmpeg
 * command line as unmanaged ANSI strings, calls the native main entry point and frees the strings
 * afterwards. The latest task is kept in taskffMpeg, so setting Cancel to true can signal the
 * running native code through sigterm_handler. Failures surface as exceptions from the returned
 * task.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Android.OS;
using Java.Lang;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using Thread = System.Threading.Thread;
using Exception = System.Exception;
using System.IO;
using Xamarin.Forms;
using valrevan.WebCam.Droid;
using Android.Graphics;
using Java.Nio;
using Android.App;

namespace valrevan.WebCam
{
    public class Transcoder
    {
        /// <summary>
        /// Set when Cancel sends the signal to a running task; nothing in this class clears it.
        /// </summary>
        public bool Canceled { get; set; }

        private volatile bool cancel = false;

        /// <summary>
        /// Setting true calls sigterm_handler(1) only while the current task is Running or
        /// WaitingForActivation. Otherwise, or before any task exists, only the flag changes;
        /// setting false never signals.
        /// </summary>
        public bool Cancel
        {
            get => cancel;
            set
            {
                if (value)
                {
                    if (taskffMpeg != null)
                    {
                        if (taskffMpeg.Status == TaskStatus.Running || taskffMpeg.Status == TaskStatus.WaitingForActivation)
                        {
                            sigterm_handler(1);
                            Canceled = true;
                        }
                    }
                }

                cancel = value;
            }
        }

        public void RaiseProgressEvent(int progress)
        {
        }

        /// <summary>
        /// Loads the ffmpeg libraries lower-level ones first and sets ffmpegInitialized only after
        /// all six load. A failed load leaves the flag false, so the next call tries every library
        /// again.
        /// </summary>
        public void IniFFmpeg()
        {
            if (!ffmpegInitialized)
            {
                try
                {
                    JavaSystem.LoadLibrary("avutil");
                    JavaSystem.LoadLibrary("swresample");
                    JavaSystem.LoadLibrary("avcodec");
                    JavaSystem.LoadLibrary("avformat");
                    JavaSystem.LoadLibrary("swscale");
                    JavaSystem.LoadLibrary("avfilter");

                    ffmpegInitialized = true;
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Native ffmpeg entry point: argc is the argument count and argv holds pointers to
        /// null-terminated strings, with argv[0] as the program name. A return of 0 means success.
        /// </summary>
        [DllImport("libffmpegandroid4.so", EntryPoint = "main")]
        static extern int main(int argc, IntPtr[] argv);

        private volatile bool ffmpegInitialized = false;

        /// <summary>
        /// The task from the latest TranscodeAsync or TranscodeRotateAsync call; each new call
        /// replaces it, so Cancel only reaches the newest task.
        /// </summary>
        private Task taskffMpeg = null;

        [DllImport("libffmpegandroid4.so", EntryPoint = "get_transcode_bit_rate")]
        static extern int get_transcode_bit_rate();

        [DllImport("libffmpegandroid4.so", EntryPoint = "get_transcode_sample_rate")]
        static extern int get_transcode_sample_rate();

        [DllImport("libffmpegandroid4.so", EntryPoint = "get_transcode_channels")]
        static extern int get_transcode_channels();

        [DllImport("libffmpegandroid4.so", EntryPoint = "get_transcode_progress")]
        static extern int get_transcode_progress();

        /// <summary>
        /// Native handler that Cancel calls to stop a running ffmpeg main.
        /// </summary>
        [DllImport("libffmpegandroid4.so", EntryPoint = "sigterm_handler")]
        static extern void sigterm_handler(int sig);

        /// <summary>
        /// Reset at the start of each TranscodeAsync run; allows one extra ffmpeg run when the
        /// first leaves no output file.
        /// </summary>
        private int retryCount = 0;

        /// <summary>
        /// Returns the pool task at once. The task completes with nothing done when either input is
        /// missing, and faults when an input is too small, free memory is low, ffmpeg fails, or no
        /// output appears after two runs.
        /// </summary>
        public Task TranscodeAsync(string srcPathFileNameVideo, string srcPathFileNameAudio, string destPathFileName, int frameRate)
        {
            taskffMpeg = Task.Run(() =>
            {
                // Saves the current priority so the outer finally can restore it on this pool
                // thread; ffmpeg then runs at the lowest priority.
                ThreadPriority currentPrority = Android.OS.Process.GetThreadPriority(Android.OS.Process.MyTid());
                if (Android.OS.Process.GetThreadPriority(Android.OS.Process.MyTid()) != ThreadPriority.Lowest)
                {
                    Android.OS.Process.SetThreadPriority(ThreadPriority.Lowest);
                }
                try
                {
                    // Missing inputs end the task quietly, with no exception and no output.
                    if (!File.Exists(srcPathFileNameAudio) || !File.Exists(srcPathFileNameVideo))
                    {
                        return;
                    }

                    FileInfo videoFileInfo = new FileInfo(srcPathFileNameVideo);
                    ServiceFunctions.LogWriteLine("TranscodeAsync FileNameVideo FileInfo.Length = " + videoFileInfo.Length.ToString());
                    // Thresholds: video at least 10 KiB, audio at least 1 KiB, and at least 200
                    // MiB from ServiceFunctions.FreeMemory. Each failure throws and faults the
                    // task.
                    if (videoFileInfo.Length < 10 * 1024)
                    {
                        throw new System.Exception("TranscodeAsync. srcPathFileNameVideo < 10*1024");
                    }

                    FileInfo audioFileInfo = new FileInfo(srcPathFileNameAudio);
                    ServiceFunctions.LogWriteLine("TranscodeAsync FileNameAudio FileInfo.Length = " + audioFileInfo.Length.ToString());
                    if (audioFileInfo.Length < 1 * 1024)
                    {
                        throw new System.Exception("TranscodeAsync. srcPathFileNameAudio < 1024 fi3.Length = " + audioFileInfo.Length.ToString());
                    }
                    if (ServiceFunctions.FreeMemory() < 200L * 1024 * 1024)
                    {
                        throw new System.Exception("TranscodeAsync. GetFreeSpace < ServiceFunctions.minFreeMemory");
                    }
                    // ffmpeg reads its arguments as C strings, so each one is copied into
                    // unmanaged memory. The three path pointers also go into argv and are freed
                    // with it.
                    var srcVideoFilePath = Marshal.StringToHGlobalAnsi(srcPathFileNameVideo);
                    var srcAudioFilePath = Marshal.StringToHGlobalAnsi(srcPathFileNameAudio);
                    var destFilePath = Marshal.StringToHGlobalAnsi(destPathFileName);
                    // Deleted first because, without -y in the arguments, ffmpeg does not silently
                    // overwrite an existing file.
                    if (File.Exists(destPathFileName))
                    {
                        File.Delete(destPathFileName);
                    }

                    // The first input is the video; the second is headerless audio read as signed
                    // 16-bit little-endian, 48 kHz, two channels. The output has AAC audio and
                    // libx264 video at CRF 20 with the medium preset, at 24000/1001 frames per
                    // second (about 23.976). It gets a keyframe every 8 frames and none added at
                    // scene cuts.
                    var argv = new IntPtr[] {
                            Marshal.StringToHGlobalAnsi("ffmpeg"),
                            Marshal.StringToHGlobalAnsi("-i"),
                            srcVideoFilePath,
                            Marshal.StringToHGlobalAnsi("-f"),
                            Marshal.StringToHGlobalAnsi("s16le"),
                            Marshal.StringToHGlobalAnsi("-ar"),
                            Marshal.StringToHGlobalAnsi("48k"),
                            Marshal.StringToHGlobalAnsi("-ac"),
                            Marshal.StringToHGlobalAnsi("2"),
                            Marshal.StringToHGlobalAnsi("-i"),
                            srcAudioFilePath,
                            Marshal.StringToHGlobalAnsi("-acodec"),
                            Marshal.StringToHGlobalAnsi("aac"),
                            Marshal.StringToHGlobalAnsi("-vcodec"),
                            Marshal.StringToHGlobalAnsi("libx264"),
                            Marshal.StringToHGlobalAnsi("-preset"),
                            Marshal.StringToHGlobalAnsi("medium"),
                            Marshal.StringToHGlobalAnsi("-crf"),
                            Marshal.StringToHGlobalAnsi("20"),
                            Marshal.StringToHGlobalAnsi("-r"),
                            Marshal.StringToHGlobalAnsi("24000/1001"),
                            Marshal.StringToHGlobalAnsi("-x264-params"),
                            Marshal.StringToHGlobalAnsi("keyint=8:scenecut=0"),
                            destFilePath
                         };

                    retryCount = 0;
                    try
                    {
                        // Runs ffmpeg at most twice. A nonzero return throws at once; a zero
                        // return with an output file ends the loop; a zero return with no file
                        // retries once, then throws.
                        while (true)
                        {
                            ServiceFunctions.LogWriteLine("TranscodeAsync main start\n");
                            var ret = main(argv.Length, argv);
                            if (ret != 0)
                            {
                                // The argv buffers are freed in the finally below.
                                throw new System.Exception("TranscodeAsync. Could not encode/decode file.");
                            }
                            long destFileLength = -1;
                            if (File.Exists(destPathFileName))
                            {
                                destFileLength = new FileInfo(destPathFileName).Length;
                            }

                            ServiceFunctions.LogWriteLine("TranscodeAsync main end, destPathFileName: " + destPathFileName + ", ret:" + ret.ToString() + ", filesize: " + destFileLength.ToString() + "\n");
                            if (destFileLength != -1)
                            {
                                break;
                            }

                            if (retryCount == 0)
                            {
                                retryCount++;
                            }
                            else
                            {
                                throw new System.Exception("TranscodeAsync. No output file.");
                            }
                        }
                    }
                    finally
                    {
                        // Every pointer in argv came from StringToHGlobalAnsi, so each one is
                        // freed here whether main succeeded or threw.
                        foreach (var arg_ in argv)
                        {
                            Marshal.FreeHGlobal(arg_);
                        }
                    }
                    ServiceFunctions.LogWriteLine("TranscodeAsync main end");
                }
                finally
                {
                    // The pool thread gets its own priority back for the work that runs on it next.
                    Android.OS.Process.SetThreadPriority(currentPrority);
                }
            });
            return taskffMpeg;
        }

        /// <summary>
        /// Rotates the video with ffmpeg's transpose filter and copies the audio stream unchanged.
        /// The returned task faults if the source is missing or ffmpeg returns nonzero.
        /// </summary>
        public Task TranscodeRotateAsync(string srcPathFileNameVideo, string destPathFileNameVideo, int frameRate, int rotateDegrees)
        {
            taskffMpeg = Task.Run(() =>
            {
                // transpose=2 turns 90° counterclockwise and transpose=1 turns 90° clockwise, so
                // 180 is two counterclockwise turns and 270 one clockwise turn. Any angle other
                // than 180 or 270 falls back to transpose=2.
                string transpose = "transpose=2";
                if (rotateDegrees == 180)
                {
                    transpose = "transpose=2,transpose=2";
                }
                if (rotateDegrees == 270)
                {
                    transpose = "transpose=1";
                }


                // The path strings are allocated before the existence check, so that failure path
                // frees them itself; once argv holds them, the finally below frees them.
                var srcVideoFilePath = Marshal.StringToHGlobalAnsi(srcPathFileNameVideo);
                var destFilePath = Marshal.StringToHGlobalAnsi(destPathFileNameVideo);
                if (!File.Exists(srcPathFileNameVideo))
                {
                    Marshal.FreeHGlobal(srcVideoFilePath);
                    Marshal.FreeHGlobal(destFilePath);
                    throw new System.Exception("srcPathFileNameVideo not found");
                }
                // Deleted for the same reason as in TranscodeAsync: without -y, ffmpeg does not
                // overwrite quietly.
                if (File.Exists(destPathFileNameVideo))
                {
                    File.Delete(destPathFileNameVideo);
                }

                // keyint follows frameRate, giving one keyframe per frameRate frames, so 30 gives
                // a keyframe every 30 frames; scenecut=0 stops extra keyframes at scene changes.
                // No video codec is named, so ffmpeg picks the default encoder for the output
                // extension.
                var argv = new IntPtr[] {
                        Marshal.StringToHGlobalAnsi("ffmpeg"),
                        Marshal.StringToHGlobalAnsi("-i"),
                        srcVideoFilePath,
                        Marshal.StringToHGlobalAnsi("-vf"),
                        Marshal.StringToHGlobalAnsi(transpose),
                        Marshal.StringToHGlobalAnsi("-codec:a"),
                        Marshal.StringToHGlobalAnsi("copy"),
                        Marshal.StringToHGlobalAnsi("-x264-params"),
                        Marshal.StringToHGlobalAnsi("keyint=" + frameRate.ToString() + ":scenecut=0"),
                        destFilePath
                     };

                try
                {
                    if (main(argv.Length, argv) != 0)
                    {
                        throw new System.Exception("Could not encode/decode file.");
                    }
                }
                finally
                {
                    // Frees all argv strings, including the two path pointers, on both success and
                    // failure.
                    foreach (var arg_ in argv)
                    {
                        Marshal.FreeHGlobal(arg_);
                    }
                }

                System.Console.WriteLine("main end");
            });
            return taskffMpeg;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Android.Content;
using FM.IceLink;
using FM.IceLink.Android;
using FM.IceLink.AudioProcessing;
using FM.IceLink.WebSync4;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using Android.Media;
using Android.Hardware;
using Resolution = valrevan.WebCam.Resolution;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace valrevan.WebCam
{
    public class IceLinkContext
    {
        #region Public Events

        public event EventHandler<MessageReceivedArgs> MessageReceived;

        public event Action1<string> PeerJoined;

        public event Action1<string> PeerLeft;

        #endregion

        #region Local Events

        AudioProcessor audioProcessor;

        private void OnMessageReceived(MessageReceivedArgs args)
        {
            var e = MessageReceived;
            if (e != null)
            {
                e(this, args);
            }
        }

        private void OnPeerJoined(string peer)
        {
            var e = PeerJoined;
            if (e != null)
            {
                e(peer);
            }
        }

        private void OnPeerLeft(string peer)
        {
            var e = PeerLeft;
            if (e != null)
            {
                e(peer);
            }
        }

        #endregion

        #region Public Properties

        public MotionDetection MotionDetection { get; set; }

        public string WebSyncServerUrl { get; internal set; }

        public Dictionary<Guid, RemoteMediaId> RemoteMediaIds = new Dictionary<Guid, RemoteMediaId>();

        public RemoteMediaCollection RemoteMedias = new RemoteMediaCollection();

        public IceLinkLocalCameraMedia LocalCameraMedia { get; set; }

        #endregion

        #region Static Public Properties

        private static bool SIGNAL_MANUALLY = false;

        public static IceLinkContext Instance
        {
            get
            {
                // Lazy creation without a lock; two threads reaching this at the same time could
                // each build a context.
                if (_context == null)
                {
                    _context = new IceLinkContext();
                }
                return _context;
            }
        }

        #endregion

        #region Public Fields


        public ManualResetEvent PasswordSetWait { get; set; } = new ManualResetEvent(false);
        #endregion

        #region Private Properties

        private IceLinkSignalling _signalling;

        private static Future<DtlsCertificate> _certificatePromise;

        private static DtlsCertificate _certificate;

        #endregion

        #region Private Fields

        // TELBENO_WEBSYNC_URL points the signalling at another server, e.g. one on this machine.
        private static readonly string _webSyncServerUrl = System.Environment.GetEnvironmentVariable("TELBENO_WEBSYNC_URL") ?? "https://signal.example:80/websync.ashx";

        private object oLock = new object();

        #endregion

        #region Constructor
        readonly object lockAudioRecording = new object();

        public IceLinkLayoutManager ILLayoutManager;
        AecContext AecContext;
        private IceLinkContext()
        {
            // Subscribe to log messages.
            Log.Provider = new ConsoleLogProvider(LogLevel.Debug);
            // This overrides the Debug level above, so only errors are logged.
            Log.LogLevel = LogLevel.Error;

            EnableAudioReceive = true;
            EnableAudioSend = true;
            EnableVideoReceive = true;
            EnableVideoSend = true;
            MotionDetection = new MotionDetection();
        }
        #endregion


        #region Public Methods

        private static IceLinkContext _context;

        public static void GenerateCertificate()
        {
            // Generate a certificate.
            var cfp = new Promise<DtlsCertificate>();
            _certificatePromise = cfp;
            ManagedThread.Dispatch(() => {
                cfp.Resolve(DtlsCertificate.GenerateCertificate());
            });
        }
        #endregion

        public string SessionId { get; set; }

        public string Name { get; set; }

        public bool EnableAudioSend { get; set; }

        public bool EnableAudioReceive { get; set; }

        public bool EnableVideoSend { get; set; }

        public bool EnableVideoReceive { get; set; }

        public void WriteLine(string message)
        {
            _signalling.WriteLine(message);
        }

        int soundCount;

        public volatile bool stoppingLocalMedia;

        System.IO.Stream audioRecording;

        int audioRecordingWriteCounter;

        CancellationTokenSource? transcodeThreadTs = null;

        bool abortTranscodeThread = false;

        public volatile bool cameraStarted;

        public Future<LocalMedia> StartLocalMedia(Context context, AbsoluteLayout alContainer, Resolution resolution, CameraPostion cp)
        {
            // StartLocalMedia waits for GenerateCertificate to have run first; without it
            // _certificatePromise is null.
            return _certificatePromise.Then((DtlsCertificate cert) =>
            {
                _certificate = cert;
                // With nothing to send, only a layout manager is created and the future resolves
                // with null media.
                if (!EnableAudioSend && !EnableVideoSend)
                {
                    ILLayoutManager = new IceLinkLayoutManager(alContainer);
                    return Promise<LocalMedia>.ResolveNow<LocalMedia>(null);
                }

                View fmLocalPreview = null;
                IceLinkCustomCameraPreview icPreview = null;

                LocalCameraMedia = new IceLinkLocalCameraMedia(context, !EnableAudioSend,
                                                               !EnableVideoSend,
                                                               null,
                                                               resolution,
                                                               icPreview);
                if (fmLocalPreview == null)
                {
                    fmLocalPreview = new FMView(LocalCameraMedia.GetCameraView());
                }
                // A viewer always gets a fresh layout manager; a camera device reuses the one it
                // already has.
                if (ILLayoutManager == null || App.Instance.MyDeviceInfo.rule == Rule.Viewer)
                {
                    ILLayoutManager = new IceLinkLayoutManager(alContainer);
                    if (fmLocalPreview != null)
                    {
                        ILLayoutManager.SetLocalView(fmLocalPreview);
                    }
                }


                if (EnableVideoSend)
                {
                    // The camera view is added to the container only once, and StopLocalMedia
                    // clears localFmView again.
                    if (localFmView == null)
                    {
                        // Hide the camera preview behind the image view
                        fmLocalPreview.Opacity = 0;
                        localFmView = new FMView(LocalCameraMedia.View);
                        ILLayoutManager.AlContainer.Children.Add(localFmView);
                    }
                    ChangeVideoSource(cp);
                }



                Future<LocalMedia> startFuture = LocalCameraMedia.Start();
                if (EnableVideoSend)
                {
                    LocalCameraMedia.VideoSource.OnRaiseFrame += (VideoFrame e) =>
                    {
                        ServiceFunctions.LogWriteLine("OnRaiseFrame");
                        MotionDetection.OnPreviewFrame(e);
                    };
                }

                if (EnableAudioSend)
                {
                    LocalCameraMedia.AudioSource.OnRaiseFrame += (AudioFrame e) =>
                    {
                        int sampleRate = LocalCameraMedia.AudioSource.OutputFormat.ClockRate;
                        int channels = LocalCameraMedia.AudioSource.OutputFormat.ChannelCount;

                        // The processor is created from the first frame's sample rate and then
                        // kept; later format changes are not picked up.
                        if (audioProcessor == null)
                        {
                            audioProcessor = new AudioProcessor(sampleRate);
                        }

                        byte[] data = e.Buffer.DataBuffer.Data;
                        if (App.Instance.MyDeviceInfo.rule == Rule.Camera)
                        {
                            if (App.Instance.VideoRecorderModelHolder.AmpOn)
                            {
                                audioProcessor.DoWork(data, channels, true);
                            }
                            else
                            {
                                audioProcessor.DoWork(data, channels, false);
                            }
                            // The processed samples are written back into the frame so the
                            // outgoing stream carries the amplified or processed audio.
                            e.Buffer.DataBuffer.WriteBytes(data);
                            // The same lock is used by CloseAudioRecording, so the stream can't be
                            // closed while this frame is being written.
                            lock (lockAudioRecording)
                            {
                                if (audioRecording != null)
                                {
                                    audioRecording.Write(data, 0, data.Length);
                                    audioRecordingWriteCounter += data.Length;
                                }
                            }
                            if (App.Instance.MyDeviceInfo.motionOrBabyphone == MotionOrBabyphoneEnum.Babyphone)
                            {
                                // Sensitivity is a percentage turned into a 0–1 threshold, e.g. 40
                                // becomes 0.4. A value of -1 shows the meter with no alert line.
                                App.Instance.VideoRecorderModelHolder.VUMeter.Threshold = (float)(App.Instance.MyDeviceInfo.motionDetectionSensitivity   / 100.0);
                            }
                            else
                            {
                                App.Instance.VideoRecorderModelHolder.VUMeter.Threshold = -1;
                            }
                             App.Instance.VideoRecorderModelHolder.VUMeter.Vol = audioProcessor.VULevel;
                            if (App.Instance.MyDeviceInfo.motionOrBabyphone == MotionOrBabyphoneEnum.Babyphone && App.Instance.VideoRecorderModelHolder.IsMotionDetectionRunning)
                            {

                                if (App.Instance.VideoRecorderModelHolder.VUMeter.Vol > App.Instance.VideoRecorderModelHolder.VUMeter.Threshold)
                                {
                                    soundCount++;
                                }
                                else
                                {
                                    soundCount = 0;
                                }
                                // The threshold counts audio frames, not seconds, scaled by the
                                // video frame rate; at 15 fps that gives 30 loud frames in a row
                                // before an alert, and any quiet frame resets the count.
                                int soundMaxCount = LocalCameraMedia.VideoSource.AverageFrameRate * 2; //2 seconds
                                if (soundCount > soundMaxCount)
                                {
                                    soundCount = 0;
                                    App.Instance.SignalRService.SendCamMessage(MotionOrBabyphoneEnum.Babyphone);
                                }
                            }

                            if (!VideoRecorderPage.Instance.ScreenLock)
                            {
                                long lastInvalidate = 0;
                                long systemClock = 0;
                                lock(lockVUMeterInvalidateSurface)
                                {
                                    lastInvalidate = lastVUMeterInvalidateSurface;
                                    systemClock = ServiceFunctions.GetSystemClock();
                                }
                                // Redraws of the VU meter are throttled to at most one request per
                                // 100 ms of system clock time.
                                if ((systemClock - lastInvalidate) > 100)
                                {
                                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                                        lock (lockVUMeterInvalidateSurface)
                                        {
                                            lastVUMeterInvalidateSurface = ServiceFunctions.GetSystemClock();
                                            // If the main thread picks up the request more than 80
                                            // ms late, the redraw is skipped; the timestamp is
                                            // still updated, so the next request waits another 100
                                            // ms.
                                            if(ServiceFunctions.GetSystemClock() - systemClock > 80)
                                            {
                                                return;
                                            }
                                        }
                                        App.Instance.VideoRecorderModelHolder.VUMeter?.InvalidateSurface();
                                        ServiceFunctions.LogWriteLine("InvalidateSurface()");
                                    });
                                }
                            }
                        }
                        else
                        {
                            audioProcessor.DoWork(data, channels, false);
                            e.Buffer.DataBuffer.WriteBytes(data);
                        }
                    };
                }
                return startFuture;
            });
        }

        long lastVUMeterInvalidateSurface = 0;
        readonly object lockVUMeterInvalidateSurface = new object();

        bool startCamera = false;
        public void ForceRemoteFMViewLayout()
        {
            if (RemoteView != null && ILLayoutManager != null && ILLayoutManager.AlContainer != null)
            {

                string id = RemoteView.Id.ToString();
                var remoteView = RemoteView;
                // Removing and re-adding the first remote view forces the layout to rebuild it.
                ILLayoutManager.RemoveRemoteView(id);
                ILLayoutManager.AddRemoteView(id, remoteView);
            }
        }



        private Android.Hardware.Camera GetCamera1()
        {
            // This only works with the camera1 source; callers check cameraVersion first.
            return ((IceLinkCustomCameraSource)LocalCameraMedia.VideoSource).Camera;

        }

        public void NightVisionOnOff(NightVisionEnum nightVision2)
        {
            if (LocalCameraMedia == null)
            {
                return;
            }
            if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c2)
            {
                try
                {
                    ((IceLinkCustomCamera2Source)LocalCameraMedia.VideoSource).SetNightVision(nightVision2);
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("source.SetFlashOnOff " + ex.Message);
                }
            }

        }

        public void FlashLightOnOff(bool isActive)
        {
            if (LocalCameraMedia == null)
            {
                return;
            }
            if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c1)
            {
                try
                {
                    var camera = GetCamera1();
                    Android.Hardware.Camera.Parameters p = camera.GetParameters();
                    if (p.SupportedFlashModes != null)
                    {
                        if (isActive)
                        {
                            p.FlashMode = "torch";
                        }
                        else
                        {
                            p.FlashMode = "off";
                        }
                        camera.SetParameters(p);
                    }
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("Camera setParameters " + ex.Message);
                }

            }
            else
            {
                try
                {
                    ((IceLinkCustomCamera2Source)LocalCameraMedia.VideoSource).SetFlashOnOff(isActive);
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("source.SetFlashOnOff " + ex.Message);
                }
            }
        }

        public float GetCameraZoomFactor(double zoomPercent)
        {
            if (LocalCameraMedia == null)
            {
                return -1;
            }
            if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c1)
            {
                try
                {
                    var camera = GetCamera1();
                    Android.Hardware.Camera.Parameters p = camera.GetParameters();
                    if (p.IsZoomSupported)
                    {

                        // This maps a 0–1 fraction onto the 1..max zoom range, e.g. 0.5 with max 4
                        // gives 2.5. If the max comes back -1, the result drops below 1.
                        return (float)(zoomPercent * (Instance.GetCameraMaxZoom() - 1.0f)) + 1.0f;
                    }
                    else
                    {
                        return 1.0f;
                    }
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("Camera setParameters" + ex.Message);
                    return 1.0f;
                }
            }
            else
            {
                return (float)zoomPercent * (IceLinkCustomCamera2Source.GetZoomMax() - 1.0f) + 1.0f;
            }
        }
        public float GetCameraMaxZoom()
        {
            if (LocalCameraMedia == null)
            {
                return -1;
            }
            if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c1)
            {
                try
                {
                    var camera = GetCamera1();
                    Android.Hardware.Camera.Parameters p = camera.GetParameters();
                    if (p.IsZoomSupported)
                    {
                        IList<int> list = p.ZoomRatios;
                        // ZoomRatios are in hundredths, so a ratio of 400 at MaxZoom means 4x.
                        float zoomMax = list[p.MaxZoom];
                        zoomMax = zoomMax / 100.0f;
                        return zoomMax;
                    }
                    else
                    {
                        return -1;
                    }
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("Camera setParameters" + ex.Message);
                    return -1;
                }
            }
            else
            {
                return IceLinkCustomCamera2Source.GetZoomMax();
            }
        }


        public void CameraZoom(float zoomPercent, float transX, float transY)
        {
            if (LocalCameraMedia == null)
            {
                return;
            }
            // The value is clamped to 0–100 here, unlike GetCameraZoomFactor, which takes a
            // fraction.
            zoomPercent = Math.Min(Math.Max(0.0f, zoomPercent), 100.0f);
            if (App.Instance.MyDeviceInfo.cameraVersion == CameraVersionEnum.c1)
            {
                try
                {
                    var camera = GetCamera1();
                    Android.Hardware.Camera.Parameters p = camera.GetParameters();
                    if (p.IsZoomSupported)
                    {
                        // For example 50% with MaxZoom 30 gives zoom index 15.
                        p.Zoom = (int)(zoomPercent / 100.0f * p.MaxZoom);
                        camera.SetParameters(p);
                    }
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("Camera setParameters" + ex.Message);
                }
            }
            else
            {
                try
                {
                    ((IceLinkCustomCamera2Source)LocalCameraMedia.VideoSource).SetZoom(zoomPercent, transX, transY);
                }
                catch (Exception ex)
                {
                    ServiceFunctions.LogWriteLine("Camera setParameters" + ex.Message);
                }
            }
        }

        void ChangeAudioSource(string audioSourceName)
        {
        }

        void ChangeVideoSource(CameraPostion cp)
        {
            LocalCameraMedia.GetVideoSourceInputs().Then(inputs => {
                string Front_Back = "";
                if (cp == CameraPostion.Front)
                {
                    Front_Back = "Front";
                }
                else
                {
                    Front_Back = "Back";
                }
                // Falls back to the first input when no name starts with "Front" or "Back"; an
                // empty list throws and ends up in Fail.
                var input = inputs[0];
                foreach (var item in inputs)
                {
                    if (item.Name.StartsWith(Front_Back))
                    {
                        input = item;
                        break;
                    }
                }
                LocalCameraMedia.ChangeVideoSourceInput(input).Then(result => {
                    ServiceFunctions.LogWriteLine("changed video input");
                }).Fail((ex)=> { 
                    ServiceFunctions.LogWriteLine("Fail changed video input");
                });

            }).Fail((ex) =>
            {
                ServiceFunctions.LogWriteLine("Fail GetVideoSourceInputs");
            });
        }

        public FMView localFmView;


        public Future<LocalMedia> StopLocalMedia(bool doLayoutManager)
        {
            // StopCamera busy-waits on this flag, so every path below must clear it, including the
            // main-thread removal path.
            stoppingLocalMedia = true;
            return Promise<LocalMedia>.WrapPromise<LocalMedia>(() => {
                if (LocalCameraMedia != null)
                {
                    return LocalCameraMedia.Stop();
                }
                else
                {
                    return Promise<LocalMedia>.ResolveNow<LocalMedia>(null);
                }
            }).Then((LocalMedia o) => {
                if (doLayoutManager)
                {
                    if (LocalCameraMedia != null)
                    {
                        LocalCameraMedia.Destroy();
                        LocalCameraMedia = null;
                    }

                    if (ILLayoutManager != null)
                    {
                        ILLayoutManager.RemoveRemoteViews();
                        ILLayoutManager.UnsetLocalView();
                        if (localFmView != null)
                        {
                            Device.InvokeOnMainThreadAsync(() =>
                            {
                                try
                                {
                                    // Removing from the end keeps the remaining indices valid
                                    // while the container is emptied.
                                    for (int i = ILLayoutManager.AlContainer.Children.Count - 1; i >= 0; i--)
                                    {
                                        ILLayoutManager.AlContainer.Children.RemoveAt(i);
                                    }
                                    localFmView = null;
                                    ILLayoutManager = null;
                                }
                                catch
                                {

                                }
                                stoppingLocalMedia = false;
                            });
                        }
                        else
                        {
                            stoppingLocalMedia = false;
                        }
                    }
                    else
                    {
                        stoppingLocalMedia = false;
                    }
                }
                else
                {
                    stoppingLocalMedia = false;
                }
            });
        }

        internal void CloseAudioRecording()
        {
            ServiceFunctions.LogWriteLine("CloseAudioRecording()");
            lock (lockAudioRecording) {
                if (audioRecording != null)
                {
                    audioRecording.Flush();
                    audioRecording.Close();
                }
                audioRecording = null;
                audioRecordingWriteCounter = 0;
            }
            ServiceFunctions.LogWriteLine("CloseAudioRecording() done");
        }

        public string[] TurnServers { get; internal set; }

        internal bool IsRecording
        {
            get
            {
                if (LocalCameraMedia == null)
                {
                    return false;
                }
                if (App.Instance.MyDeviceInfo.motionDetectionAction == MotionDetectionActionEnum.Video)
                {
                    return  (LocalCameraMedia.IsRecordingVideo);
                } 
                else
                {
                    return (Instance.ShTimer != null && Instance.ShTimer.Enabled);
                }
            }
        }

        internal bool StartRecord()
        {
            if (App.Instance.MyDeviceInfo.motionDetectionAction == MotionDetectionActionEnum.Video)
            {
                if (!LocalCameraMedia.IsRecordingVideo)
                {
                    // Leftover temp files are deleted so the new recording doesn't append to or
                    // mix with an old one.
                    string fileName = ServiceFunctionsDroid.GetTempVideoPathFilename();
                    if (System.IO.File.Exists(fileName))
                    {
                        System.IO.File.Delete(fileName);
                    }
                    string audioPathFileName = ServiceFunctionsDroid.GetTempAudioPathFilename();
                    if (System.IO.File.Exists(audioPathFileName))
                    {
                        System.IO.File.Delete(audioPathFileName);
                    }
                    LocalCameraMedia.ToggleVideoRecording();
                    // Audio frames are written to this raw PCM file from the audio callback until
                    // CloseAudioRecording.
                    audioRecording = new FileStream(audioPathFileName, FileMode.OpenOrCreate);
                    ServiceFunctions.LogWriteLine("StartRecord() pathVideo: " + fileName + ", pathAudio: " + audioPathFileName);
                    return true;
                }
                return false;
            }
            else
            {
                // In snapshot mode the timer asks motion detection for a snapshot once a second;
                // the timer is created once and reused.
                if(ShTimer == null)
                {
                    ShTimer = new System.Timers.Timer();
                    ShTimer.AutoReset = true;
                    ShTimer.Interval = 1000;
                    ShTimer.Elapsed += (o, e) =>
                    {
                        Instance.MotionDetection.DoSendSnapshot = true;
                    };
                }
                ShTimer.Start();
                return true;
            }
        }



        internal bool SaveVideoAudioFilesAndAddToTranscodeQueue()
        {
            string videoPathFileName = ServiceFunctionsDroid.GetTempVideoPathFilename();
            string audioPathFileName = ServiceFunctionsDroid.GetTempAudioPathFilename();

            ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(App.Instance.VideoRecorderModelHolder.VideoPathFileName, out DateTime startTime, out string _);
            String fileName = ServiceFunctions.GetPostFileName(startTime);
            String preDeviceNameFileName = ServiceFunctions.GetPreDeviceNameFileName(App.Instance.GetSavedDeviceName());
            //preDeviceNameFileName: {deviceDate}&deviceName&, e.g.: 01.01.16 14:01:01&MyDevice&

            String pathVideoPathFilenameTemp = ServiceFunctionsDroid.GetLocalFolderTranscode()+ preDeviceNameFileName + ServiceFunctions.GetVideoPreString() + fileName + ".mkv"; // e.g.: /storage/emulated/0/Cam/20160101140101video.mkv
            String pathAudioPathFilenameTemp = ServiceFunctionsDroid.GetLocalFolderTranscode()+ preDeviceNameFileName + ServiceFunctions.GetVideoPreString() + fileName + ".pcm"; // e.g.: /storage/emulated/0/Cam/20160101140101video.pcm


            ServiceFunctions.LogWriteLine("SaveVideoAudioFilesAndAddToTranscodeQueue pathVideoPathFilenameTemp:" + pathVideoPathFilenameTemp
                + ", pathAudioPathFilenameTemp: " + pathAudioPathFilenameTemp + "\n");
            bool result = false;
            try
            {
                // Existing queue files with the same name are removed first, because File.Move
                // fails when the target already exists.
                if (File.Exists(pathVideoPathFilenameTemp))
                {
                    File.Delete(pathVideoPathFilenameTemp);
                }
                if (File.Exists(pathAudioPathFilenameTemp))
                {
                    File.Delete(pathAudioPathFilenameTemp);
                }
                if (File.Exists(audioPathFileName))
                {
                    File.Move(audioPathFileName, pathAudioPathFilenameTemp);
                } else
                {
                    ServiceFunctions.LogWriteLine("SaveVideoAudioFilesAndAddToTranscodeQueue From recorder created pathAudioPathFilename: " + audioPathFileName + " do not exists\n");
                }
                // The result reports only whether the video was queued; missing audio is logged
                // but still counts as success.
                if (File.Exists(videoPathFileName))
                {
                    result = true;
                    File.Move(videoPathFileName, pathVideoPathFilenameTemp);
                } else
                {
                    ServiceFunctions.LogWriteLine("SaveVideoAudioFilesAndAddToTranscodeQueue From recorder created pathVideoPathFilename: " + videoPathFileName + " do not exists\n");
                }
                lock (oLock)
                {
                    // Wakes the transcode loop if it is waiting for work.
                    Monitor.Pulse(oLock);
                }
            }
            catch (Exception ex)
            {
                ServiceFunctions.LogWriteLine("SaveVideoAudioFilesAndAddToTranscodeQueue Error: SaveVideoAudioFiles: " + ex.Message);    
            }
            return result;
        }

        public void DeleteLocalFolderTranscode()
        {
            try
            {
                DirectoryInfo folderInfo = new DirectoryInfo(ServiceFunctionsDroid.GetLocalFolderTranscode());
                FileInfo[] files = folderInfo.GetFiles();
                foreach(FileInfo file in files)
                {
                    File.Delete(file.FullName);
                }
            } catch (Exception ex)
            {
                ServiceFunctions.LogWriteLine("DeleteLocalFolderTranscode Error: " + ex.Message);
            }
        }

        internal void StopTranscodeThread()
        {
            // The flag is checked only at the end of each pass, so a transcode already running
            // still finishes.
            abortTranscodeThread = true;
            lock (oLock)
            {
                Monitor.Pulse(oLock);
            }
        }

        internal void StartTranscodeThread()
        {
            abortTranscodeThread = false;
            // A loop of an earlier start of the app ends, so that one loop at a time uses the shared temp file.
            transcodeThreadTs?.Cancel();
            lock (oLock)
            {
                Monitor.PulseAll(oLock);
            }
            transcodeThreadTs = new CancellationTokenSource();
            CancellationToken ct = transcodeThreadTs.Token;
            Task.Run(async () => {
                // The loop takes the oldest .mkv first by creation time and pairs it with the .pcm
                // of the same name.
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                Thread.CurrentThread.IsBackground = true;
                do
                {
                    FileInfo[] files = null;
                    lock (oLock)
                    {
                        files = (new DirectoryInfo(ServiceFunctionsDroid.GetLocalFolderTranscode()))
                        .GetFiles().Where(f => f.Extension == ".mkv").OrderBy(f => f.CreationTime).ToArray();
                    }
                    if (files != null && files.Length > 0)
                    {
                        string videoName = files[0].Name;
                        string audioName = videoName.Replace(".mkv", ".pcm");
                        ServiceFunctions.GetDateTimeAndDeviceNameFromFileName(videoName, out DateTime startTime, out string deviceName);
                        string pathFileNameVideoInput = ServiceFunctionsDroid.GetLocalFolderTranscode() + videoName;
                        string pathFileNameAudioInput = ServiceFunctionsDroid.GetLocalFolderTranscode() + audioName;

                        string videoPathFileName = ServiceFunctionsDroid.GetLocalFolderSend() + videoName;

                        string thumbnailVideoPathFileName = videoPathFileName.Replace("video", "thumbnail");
                        
                        // All transcodes write to one shared temp name, so only one loop may run
                        // at a time.
                        string videoPathFileNameTemp = ServiceFunctionsDroid.GetLocalFolderTemp() + "temp.mkv";
                        try
                        {
                            ServiceFunctions.LogWriteLine("TranscodeAsync pathFileNameVideoInput:" + pathFileNameVideoInput + ", pathFileNameAudioInput" + pathFileNameAudioInput + " ,videoPathFileName: " + videoPathFileName + "\n");
                            await App.Instance.TranscoderHolder.TranscodeAsync(
                                                        pathFileNameVideoInput,
                                                        pathFileNameAudioInput,
                                                        videoPathFileNameTemp,
                                                        App.Instance.MyDeviceInfo.selectedResolution.FrameRate
                                                        );
                            ServiceFunctions.LogWriteLine("TranscodeAsync move to videoPathFileName: " + videoPathFileName + "\n");
                            // Moving into the send folder only after transcoding means a
                            // half-written file is never uploaded.
                            File.Move(videoPathFileNameTemp, videoPathFileName);
                            
                        }
                        catch (Exception ex)
                        {
                            ServiceFunctions.LogWriteLine("TranscodeAsync Error: " + ex.Message);
                        }
                        try
                        {
                            if (File.Exists(videoPathFileNameTemp))
                            {
                                File.Delete(videoPathFileNameTemp);
                            }
                            // The inputs are deleted even when transcoding failed, so a bad clip
                            // is dropped instead of retried forever.
                            if (File.Exists(pathFileNameVideoInput))
                            {
                                File.Delete(pathFileNameVideoInput);
                            }
                            if (File.Exists(pathFileNameAudioInput))
                            {
                                File.Delete(pathFileNameAudioInput);
                            }
                        }
                        catch (Exception ex)
                        {
                            ServiceFunctions.LogWriteLine("TranscodeAsync: Delete Error: " + ex.Message);
                            // If cleanup fails the upload is skipped, but a failed transcode still
                            // goes on to upload a path that may not exist.
                            continue;
                        }
                        ServiceFunctions.LogWriteLine("UploadVideoFileAndSendNotifications videoPathFileName: " + videoPathFileName + "thumbnailPathFileName: " + thumbnailVideoPathFileName + "\n\n");
                        App.Instance.UploadVideoFileAndSendNotifications(videoPathFileName, thumbnailVideoPathFileName);
                    }
                    else
                    {
                        lock (oLock)
                        {
                            ServiceFunctions.LogWriteLine("StartTranscodeThread Monitor.Wait");
                            // Waits until a new file is queued or a stop is requested. A file queued or
                            // a stop requested since the listing above has pulsed already, so it isn't
                            // waited for.
                            if (!abortTranscodeThread && !ct.IsCancellationRequested && !new DirectoryInfo(ServiceFunctionsDroid.GetLocalFolderTranscode()).GetFiles().Any(f => f.Extension == ".mkv"))
                                Monitor.Wait(oLock);
                            ServiceFunctions.LogWriteLine("StartTranscodeThread Monitor.Wait end");
                        }
                    }
                } while (!abortTranscodeThread && !ct.IsCancellationRequested);
            }, ct);
        }
        #region Helper Methods

        public System.Timers.Timer ShTimer { get; set; }
        public class RemoteMediaId
        {
            public string Id;

            public string DeviceName;

            public bool AudioOn;
        }
        public View RemoteView
        {
            get
            {
                if (ILLayoutManager == null)
                {
                    return null;
                }
                else
                {
                    var remoteViews = ILLayoutManager.GetRemoteViews();
                    if (remoteViews.Count > 0)
                    {
                        return remoteViews[0];
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }


        internal void StartCameraAndJoin(AbsoluteLayout alPreview, Action cameraStarted = null)
        {
            // Guards against a second start while one is in progress or the camera is already
            // running.
            if(this.cameraStarted || startCamera )
            {
                return;
            }
            Resolution resolution = App.Instance.MyDeviceInfo.selectedResolution;
            
            startCamera = true;
            
            Instance.StartLocalMedia(
                Xamarin.Essentials.Platform.CurrentActivity,
                alPreview,
                resolution,
                App.Instance.MyDeviceInfo.cameraPosition
                ).Then<object>((LocalMedia o) =>
                {
                        Task.Run(()=>
                        {
                            // Joining is held back until the password is set, on a pooled thread
                            // so the camera start isn't blocked.
                            PasswordSetWait.WaitOne();
                            JoinAsync(WebSyncServerUrl);
                        });
                        this.cameraStarted = true;
                        startCamera = false;
                        cameraStarted?.Invoke();
                        return null;
                }, ex =>
                {
                    ServiceFunctions.LogWriteLine("Error: Could not start local media." + ex);
                    // A failed start must not keep later starts out.
                    startCamera = false;
                }).Fail(ex =>
                {
                    ServiceFunctions.LogWriteLine("Error: Could not join conference." + ex);
                });
        }
        internal void StopCameraAndLeave(bool doLayoutManager)
        {
            if (!cameraStarted)
            {
                return;
            }
            LeaveAsync();
            StopCamera(doLayoutManager);
        }

        internal void StopCamera(bool doLayoutManager)
        {
            Instance.StopLocalMedia(doLayoutManager).Then(lm => {
                return;
            }).Fail(ex => {
                ServiceFunctions.LogWriteLine("Failed to stop local media." + ex);
                // A failed stop must not keep the waits below and later stops waiting.
                stoppingLocalMedia = false;
            });
            // This blocks the calling thread until the stop chain finishes. The chain's cleanup runs
            // on the main thread, so the main thread does not wait (it would never return).
            while (Instance.stoppingLocalMedia && Device.IsInvokeRequired)
            {
                ServiceFunctions.Sleep(10);
            }
            cameraStarted = false;
        }

        #region SignallingNew
        /// <summary>
        /// Joins a conference with the specified webSyncServerUrl.
        /// </summary>
        /// <param name="webSyncServerUrl">The WebSync server URL.</param>
        /// <returns>A Promise.</returns>
        public Future<object> JoinAsync(string webSyncServerUrl)
        {
            if(string.IsNullOrEmpty(webSyncServerUrl))
            {
                // An empty URL falls back to the built-in signalling server.
                webSyncServerUrl = _webSyncServerUrl;
            }
            // IceLinkManualSignalling is not part of this program, and SIGNAL_MANUALLY is always
            // false, so the manual branch is compiled only with the symbol SIGNAL_MANUALLY.
#if SIGNAL_MANUALLY
            if (SIGNAL_MANUALLY)
            {
                _signalling = ManualSignalling();
            }
            else
#endif
            {
                _signalling = AutoSignalling(webSyncServerUrl);
            }
            return _signalling.JoinAsync();
        }

        public Future<object> LeaveAsync()
        {
            return _signalling?.LeaveAsync();
        }

        public IceLinkAutoSignalling AutoSignalling(string webSyncServerUrl)
        {
            return new IceLinkAutoSignalling(
                        webSyncServerUrl,
                        Name,
                        SessionId,
                        (remoteClient) => {
                            //Prevent viewers to connect to other viewers
                            if (App.Instance.MyDeviceInfo.rule == Rule.Viewer)
                            {
                                FM.WebSync.Record record;
                                remoteClient.BoundRecords.TryGetValue("userName", out record);
                                // ValueJson holds a JSON string, so the first and last characters
                                // (the quotes) are dropped here; this assumes the record exists
                                // and is at least two characters long, and First throws if no
                                // known device has that name.
                                string userName = record.ValueJson.Substring(1, record.ValueJson.Length - 2);
                                DeviceInfo deviceInfo = App.Instance.deviceInfos.First(item => item.deviceName == userName);
                                if (deviceInfo.rule == Rule.Viewer)
                                {
                                    // Returning null here means no Connection is created for this
                                    // peer, so one viewer never links to another viewer.
                                    return null;
                                }
                            }
                            return Connection(remoteClient);
                        },
                        (n, m) => { OnMessageReceived(new MessageReceivedArgs(n, m)); }
                    );
        }

#if SIGNAL_MANUALLY
        public IceLinkManualSignalling ManualSignalling()
        {
            return new IceLinkManualSignalling(
                        _webSyncServerUrl,
                        Name,
                        SessionId,
                        (remoteClient) => { return Connection(remoteClient); },
                        (n, m) => { OnMessageReceived(new MessageReceivedArgs(n, m)); }
                    );
        }
#endif

        #endregion
        private Connection Connection(PeerClient remoteClient)
        {
            var peerName = "Unknown";
            FM.WebSync.Record record;
            if (remoteClient.BoundRecords != null)
            {
                if (remoteClient.BoundRecords.TryGetValue("userName", out record))
                {
                    if (!string.IsNullOrEmpty(record.ValueJson))
                    {
                        // Trim('"') strips the JSON quotes; if the record is missing or empty the
                        // peer keeps the name "Unknown".
                        peerName = record.ValueJson.Trim('"');
                    }
                }
            }

            IceLinkRemoteMedia remoteMedia = null;
            // The remote media view has to be built on the UI thread; the call waits for it
            // (true), so remoteMedia is set before the next line uses it.
            FM.IceLink.Android.Utility.DispatchToMainThread(() => {
                remoteMedia = new IceLinkRemoteMedia(Platform.CurrentActivity, false, false);
            }, true);

            AudioStream audioStream = null;
            VideoStream videoStream = null;
            // Without local media both streams stay null and the connection gets null entries in
            // its stream array.
            if (LocalCameraMedia != null)
            {
                audioStream = new AudioStream(LocalCameraMedia, remoteMedia);
                audioStream.LocalSend = EnableAudioSend;
                audioStream.LocalReceive = EnableAudioReceive;
                // The local audio bandwidth is capped at 128.
                audioStream.LocalBandwidth = 128;

                videoStream = new VideoStream(LocalCameraMedia, remoteMedia);
                videoStream.LocalSend = EnableVideoSend;
                videoStream.LocalReceive = EnableVideoReceive;
            }

            var connection = new Connection(
                                    new FM.IceLink.Stream[]
                                        {
                                        audioStream,
                                        videoStream
                                        }
                                    );

            // Each entry is either "url" or "url;user;password"; a two-part entry throws at
            // arrServer[2], and every slot from there on stays null because the catch ends the
            // loop.
            IceServer[] servers = new IceServer[TurnServers.Length];
            int index = 0;
            try
            {
                foreach (string turnServer in TurnServers)
                {
                    string[] arrServer = turnServer.Split(';');
                    if (arrServer.Length == 1)
                    {
                        servers[index] = new IceServer(arrServer[0]);
                    }
                    else
                    {
                        servers[index] = new IceServer(arrServer[0], arrServer[1], arrServer[2]);
                    }
                    index++;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            connection.IceServers = servers;

            if (App.Instance.MyDeviceInfo.rule == Rule.Camera)
            {
                // On the camera device, incoming audio from viewers is muted, so the monitor stays
                // silent.
                remoteMedia.AudioMuted = true;
            }
            
            if (remoteMedia.View != null)
            {
                if (App.Instance.MyDeviceInfo.rule == Rule.Viewer)
                    {
                    var fmView = new FMView(remoteMedia.View);
                    // The key is the new FMView's Id, and the value ties it to the remote media id
                    // and peer name; the state handler later removes the entry by matching on the
                    // media id.
                    RemoteMediaIds.Add(fmView.Id, new RemoteMediaId { Id = remoteMedia.Id, DeviceName = peerName });
                    ILLayoutManager.AddRemoteView(remoteMedia.Id, fmView);
                }
                else
                {
                    App.Instance.MyDeviceInfo.SetLiveCamTotalTimeTimerOn(true);
                    App.Instance.RemoteConnected = true;
                }
            }

            connection.OnStateChange += (c) => {
                if (c.State == ConnectionState.Connected)
                {
                    OnPeerJoined(peerName);
                }
                else if (c.State == ConnectionState.Closing || c.State == ConnectionState.Failing)
                {
                    // This branch runs for both Closing and Failing, so cleanup can happen more
                    // than once for the same connection.
                    if (ILLayoutManager != null)
                    {
                        ILLayoutManager.RemoveRemoteView(remoteMedia.Id);
                    }
                    // If nothing matches, FirstOrDefault returns a default pair with Guid.Empty,
                    // and Remove then changes nothing.
                    var remoteMediaId = RemoteMediaIds.FirstOrDefault(s => s.Value.Id == remoteMedia.Id);
                    Guid guid = remoteMediaId.Key;
                    RemoteMediaIds.Remove (guid);

                    if (App.Instance.MyDeviceInfo.rule == Rule.Camera)
                    {
                        App.Instance.MyDeviceInfo.SetLiveCamTotalTimeTimerOn(false);
                        App.Instance.RemoteConnected = false;
                    }
                    RemoteMedias.Remove(remoteMedia);
                    remoteMedia.Destroy();
                }
                else if (c.State == ConnectionState.Failed)
                {
                    // Peer-left is raised only on Failed, not on Closing.
                    OnPeerLeft(peerName);

                    if (!SIGNAL_MANUALLY)
                    {
                        // Optionally attempt to reconnect unless we're doing manual signalling.
                        _signalling.Reconnect(remoteClient, c);
                    }
                }
            };

            RemoteMedias.Add(remoteMedia);
            // _certificate is set only once the certificate promise resolves inside
            // StartLocalMedia.
            connection.LocalDtlsCertificate = _certificate;
            return connection;
        }
        #endregion
    }
}

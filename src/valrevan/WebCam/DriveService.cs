/*
 * Moves camera recordings between the device and a cloud drive, Dropbox or Google Drive, through
 * one shared object whose backend Instance picks from the device settings on every access. A
 * background loop takes the oldest file in the local send folder and reads the matching
 * thumbnail's bytes. It then uploads the file into the videos or snapshots folder and deletes the
 * local copy; for a video or snapshot it also sends a camera message with the thumbnail through
 * the app's SignalR service. When the folder is empty the loop waits on the object's monitor until
 * UploadFileToDriveAndSendNotification or StopSendThread pulses it. Downloads go the other way,
 * with retries, into the local receive folder; both directions take a CancelTokenClass whose
 * firing cancels their own CancellationTokenSource, and upload failures are kept in the device
 * info's errorMsg.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Extensions;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using Google;
using Xamarin.Auth;
using Dropbox.Api.Team;
using Xamarin.Essentials;
using File = System.IO.File;
using Path = System.IO.Path;

namespace valrevan.WebCam
{
    /// <summary>
    /// ds is private, so callers reach the backend only through the members of this class.
    /// </summary>
    public class DriveService
    {
        /// <summary>
        /// Names of the two remote folders; uploads go to folder + "/" + file name, and the
        /// non-Dropbox branch of DeleteFilesAsync deletes these folders whole.
        /// </summary>
        public const string folderNameVideo = "videos";
        public const string folderNameSnapshot = "snapshots";
        /// <summary>
        /// Markers inside file names: the Is...FileName checks look for them between underscores,
        /// and the name helpers swap one for another by plain text replacement.
        /// </summary>
        public const string videoPreFileName = "video";
        public const string thumbnailVideoPreFileName = "thumbnail";
        public const string thumbnailShPreFileName = "thumbnailSnapshot";
        public const string snapshotPreFileName = "snapshot";

        /// <summary>
        /// Created once under instanceLock; the object outlives backend swaps, so its send loop,
        /// flags and tokens carry over when ds changes.
        /// </summary>
        private static DriveService driveService;
        /// <summary>
        /// The current backend, replaced by Instance when the device's drive setting names the
        /// other kind.
        /// </summary>
        private IDriveServices ds;

        /// <summary>
        /// Null before StartSendThread and after StopSendThread. The token of sendThreadTs is
        /// passed only to Task.Run and is not read inside the loop, so it matters only before the
        /// task starts.
        /// </summary>
        private Task sendThread;
        private CancellationTokenSource sendThreadTs;
        /// <summary>
        /// Set by StopSendThread; the loop reads it before it waits and at the end of each pass.
        /// </summary>
        private bool abortThread = false;

        // The running upload's token, which StopSendThread fires; CancelToken is the download's.
        private DriveService.CancelTokenClass uploadCancelToken;

        /// <summary>
        /// Set before the first folder check, so CreateFolderAsync does its work at most once per
        /// DriveService.
        /// </summary>
        private bool createFolderDone = false;

        /// <summary>
        /// The signed-in drive account's token, which the hub calls carry.
        /// </summary>
        public string AccessToken => ds.AccessToken;

        /// <summary>
        /// Replaced by each DownloadFileFromDriveAsync call, so it holds the latest download's
        /// token.
        /// </summary>
        public CancelTokenClass CancelToken { get; set; } = new CancelTokenClass();

        /// <summary>
        /// A plain event that download and upload calls subscribe to, each with a handler that
        /// cancels its own CancellationTokenSource. The methods here do not remove their handlers,
        /// so firing a token reaches every call it was passed to; with no subscriber FireCancel
        /// does nothing.
        /// </summary>
        public class CancelTokenClass
        {
            public event Action Cancel;
            public void FireCancel()
            {
                Cancel?.Invoke();
            }
        }

        /// <summary>
        /// Checks the drive setting on every read, not just the first: if MyDeviceInfo.drive
        /// changes, the next read puts a new backend of the other kind into ds. DropBox selects
        /// DropBoxService; any other value selects GoogleDriveService.
        /// </summary>
        public static DriveService Instance
        {
            get
            {
                // Threads of the app's start ask at once: one backend, made once.
                lock (instanceLock)
                {
                    if (driveService == null)
                    {
                        driveService = new DriveService();
                    }

                    if(App.Instance.MyDeviceInfo.drive == DriveEnum.DropBox)
                    {
                        if(!(driveService.ds is DropBoxService))
                            driveService.ds = new DropBoxService();
                    } else
                    {
                        if (!(driveService.ds is GoogleDriveService))
                            driveService.ds = new GoogleDriveService();

                    }
                    return driveService;
                }
            }
        }

        static readonly object instanceLock = new object();

        /// <summary>
        /// The marker check is case-sensitive and includes the underscores, so "_thumbnail_" does
        /// not match a "_thumbnailSnapshot_" name and neither does "_snapshot_". The extension must
        /// be exactly ".jpg", or ".mkv" for videos.
        /// </summary>
        public static bool IsThumbnailVideoFileName(string fileName)
        {
            return fileName.Contains("_thumbnail_") && Path.GetExtension(fileName) == ".jpg";
        }
        public static bool IsThumbnailShFileName(string fileName)
        {
            return fileName.Contains("_thumbnailSnapshot_") && Path.GetExtension(fileName) == ".jpg";
        }
        public static bool IsVideoFileName(string fileName)
        {
            return fileName.Contains("_video_") && Path.GetExtension(fileName) == ".mkv";
        }

        public static bool IsSnapshotFileName(string fileName)
        {
            return fileName.Contains("_snapshot_") && Path.GetExtension(fileName) == ".jpg";
        }

        /// <summary>
        /// Each helper replaces every occurrence of one marker, keeps the base name without any
        /// directory part and sets the extension. Example: "cam_thumbnail_7.jpg" gives
        /// "cam_video_7.mkv", and GetThumbFileNameFromVideoName turns that back into
        /// "cam_thumbnail_7.jpg".
        /// </summary>
        public static string GetVideoFileNameFromThumbFileName(string thumbFileName)
        {
            return Path.GetFileNameWithoutExtension(thumbFileName.Replace(thumbnailVideoPreFileName, videoPreFileName)) + ".mkv";
        }
        /// <summary>
        /// Snapshot pair: "cam_thumbnailSnapshot_7.jpg" gives "cam_snapshot_7.jpg", and
        /// GetThumbFileNameFromSnapshotFileName reverses it.
        /// </summary>
        public static string GetSnapshotFileNameFromThumbFileName(string thumbFileName)
        {
            return Path.GetFileNameWithoutExtension(thumbFileName.Replace(thumbnailShPreFileName, snapshotPreFileName)) + ".jpg";
        }

        public static string GetThumbFileNameFromVideoName(string videoFileName)
        {
            return Path.GetFileNameWithoutExtension(videoFileName.Replace(videoPreFileName, thumbnailVideoPreFileName)) + ".jpg";
        }
        public static string GetThumbFileNameFromSnapshotFileName(string shFileName)
        {
            return Path.GetFileNameWithoutExtension(shFileName.Replace(snapshotPreFileName, thumbnailShPreFileName)) + ".jpg";
        }

        /// <summary>
        /// Read from whichever backend ds holds at the moment of the call.
        /// </summary>
        public ulong FreeSpace => ds.FreeSpace;
        public bool IsConnected => ds.IsConnected;

        /// <summary>
        /// Stored on the backend: StartSendThread clears it, StopSendThread sets it, and an upload
        /// or download that sees it set gives up its result.
        /// </summary>
        bool Cancel
        {
            get => ds.Cancel;
            set { ds.Cancel = value; }
        }

        internal async Task<string> GetEMailAndIsConnectStateAndFreeSpaceAsync()
        {
            return await ds.GetEMailAndIsConnectStateAndFreeSpaceAsync();
        }


        internal async Task<bool> CreateDriveClientAsync()
        {
            return await ds.CreateDriveClientAsync();
        }

        internal void Disconnect()
        {
            ds.Disconnect();
        }

        public void StopTimerRefreshAccessToken()
        {
            ds.StopTimerRefreshAccessToken();
        }


        /// <summary>
        /// Fills the given list from the videos folder first, then from the snapshots folder.
        /// Returns false on the first exception; the list keeps whatever was added before it.
        /// </summary>
        internal async Task<bool> GetThumbListItemsFromDriveAsync(List<VideoListItem> videoListItems)
        {
            try
            {
                ServiceFunctions.LogWriteLine("GetThumbListItemsFromDriveAsync");
                await ds.GetThumbListItemsFromDriveFolderAsync(videoListItems, folderNameVideo);
                await ds.GetThumbListItemsFromDriveFolderAsync(videoListItems, folderNameSnapshot);
                return true;
            }
            catch(System.Exception e)
            {
                ServiceFunctions.LogWriteLine("GetThumbListItemsFromDriveAsync Error: " + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Only wakes the send loop, which then re-lists the send folder and uploads the oldest
        /// file there. The pulse is given under the lock the loop waits under; with no waiting loop
        /// it has no effect.
        /// </summary>
        public void UploadFileToDriveAndSendNotification(string pathFileName)
        {
            lock(this)
            {
                Monitor.Pulse(this);
            }

        }

        /// <summary>
        /// Must be paired with StopSendThread: a second call while a loop runs starts another loop
        /// and overwrites sendThread and sendThreadTs.
        /// </summary>
        public void StartSendThread()
        {
            Cancel = false;
            abortThread = false;
            this.sendThreadTs = new System.Threading.CancellationTokenSource();
            CancellationToken ct = this.sendThreadTs.Token;

            this.sendThread = Task.Run(async () =>
            {
                byte[] thumbnailArray = null;
                // The thumbnail whose bytes thumbnailArray holds.
                string thumbnailName = null;
                // The file tried in the previous pass. If the same file is still first, the last
                // pass did not remove it (no connection, failure or stop), so the loop sleeps 5 s
                // before trying again; offline, each pass thus takes about 5 s plus the state
                // query.
                string fileLast = null;
                do
                {
                    string file = null;
                    // Awaited at the top of every pass, before IsConnected is read below; its
                    // result is not kept.
                    await GetEMailAndIsConnectStateAndFreeSpaceAsync();
                    FileInfo[] files = null;
                    // The folder is listed under the same lock as Wait and Pulse, and listed again
                    // there before the Wait (below), so a file that arrives and pulses in between
                    // is not waited past.
                    lock (this)
                    {
                        // Oldest by creation time comes first, so a thumbnail written before its
                        // video or snapshot is uploaded before it.
                        files = new DirectoryInfo(ServiceFunctionsDroid.GetLocalFolderSend()).GetFiles().OrderBy(f => f.CreationTime).ToArray();
                    }
                    if (files != null && files.Length > 0)
                    {
                        file = files[0].FullName;
                        if (file == fileLast)
                        {
                            ServiceFunctions.LogWriteLine("StartSendThread Sleep for resending...");
                            ServiceFunctions.Sleep(5000);
                        }
                        fileLast = file;


                        // With no connection nothing is sent and the file stays in place for the
                        // next pass.
                        if (IsConnected)
                        {
                            ServiceFunctions.LogWriteLine("StartSendThread WriteFileToDriveAsync file=" + file);

                            // get thumbnail file here
                            try
                            {
                                // Stays empty for a name of no known kind, so no thumbnail file is
                                // found and the held bytes are dropped.
                                string thumbPathFile = "";
                                string fileNameOnly = Path.GetFileName(file);
                                if (IsVideoFileName(fileNameOnly))
                                {
                                    // The send folder path is joined without a separator, so it
                                    // has to end with one; the receive folder in
                                    // DownloadFileFromDriveAsync is joined the same way.
                                    thumbPathFile = ServiceFunctionsDroid.GetLocalFolderSend() + GetThumbFileNameFromVideoName(fileNameOnly);
                                }
                                else if (IsSnapshotFileName(fileNameOnly))
                                {
                                    thumbPathFile = ServiceFunctionsDroid.GetLocalFolderSend() + GetThumbFileNameFromSnapshotFileName(fileNameOnly);
                                }
                                else if (IsThumbnailVideoFileName(fileNameOnly) || IsThumbnailShFileName(fileNameOnly))
                                {
                                    // A thumbnail being sent is its own thumbnail: its bytes are
                                    // read now and kept for the video or snapshot that follows.
                                    thumbPathFile = file;
                                }

                                if (File.Exists(thumbPathFile))
                                {
                                    thumbnailArray = File.ReadAllBytes(thumbPathFile);
                                    thumbnailName = Path.GetFileName(thumbPathFile);
                                }
                                // A thumbnail sent (and removed) just before its file keeps its
                                // bytes for that file's message; another file's are not sent.
                                else if (Path.GetFileName(thumbPathFile) != thumbnailName)
                                {
                                    thumbnailArray = null;
                                }
                            }
                            catch(System.Exception e)
                            {
                                // A read failure is only logged; the upload still runs, and the
                                // message carries whatever bytes were held before.
                                ServiceFunctions.LogWriteLine("StartSendThread ReadAllBytes Error: " + e.Message);
                            }



                            // A fresh token for each upload, which StopSendThread can fire through
                            // uploadCancelToken. The source file is deleted on success, so the
                            // next pass moves on to the next file.
                            if (await UploadFileToDriveAsync(file, true, new DriveService.CancelTokenClass()))
                            {
                                // Thumbnails are uploaded but announce nothing; only a video or
                                // snapshot sends the message, with the thumbnail bytes or null.
                                if (IsVideoFileName(file) || IsSnapshotFileName(file))
                                {
                                    App.Instance.SignalRService.SendCamMessage(file, thumbnailArray);
                                }
                            }
                        }

                    } else
                    {
                        lock (this)
                        {
                            // StopSendThread sets abortThread before it takes this lock for
                            // PulseAll, so the loop either sees the flag here or is already
                            // waiting when the pulse comes.
                            if (!this.abortThread && new DirectoryInfo(ServiceFunctionsDroid.GetLocalFolderSend()).GetFiles().Length == 0)
                            {
                                ServiceFunctions.LogWriteLine("StartSendThread Monitor.Wait");
                                Monitor.Wait(this);
                                ServiceFunctions.LogWriteLine("StartSendThread Monitor.Wait end");
                            }
                        }
                    }

                    ServiceFunctions.LogWriteLine("StartSendThread loop this.abortThread=" + this.abortThread);
                } while (!this.abortThread);
                ServiceFunctions.LogWriteLine("StartSendThread aborted");
            }, ct);
        }

        public void StopSendThread()
        {
            // Fires the latest download's and upload's tokens, sets the stop flags and wakes a
            // waiting loop, then waits at most 500 ms. sendThread is cleared whether or not the
            // loop has ended by then; a loop inside an upload ends after that pass, when it reads
            // abortThread.
            Cancel = true;
            if (this.sendThread != null)
            {
                try
                {
                    CancelToken?.FireCancel();
                    uploadCancelToken?.FireCancel();

                    this.abortThread = true;
                    lock (this)
                    {
                        Monitor.PulseAll(this);
                    }
                    this.sendThread.Wait(500);
                    // After the wait this only affects a task that has not started; the running
                    // loop does not read the token.
                    this.sendThreadTs.Cancel();
                    this.sendThread = null;
                }
                catch(System.Exception e)
                {
                    ServiceFunctions.LogWriteLine("StopSendThread error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// returns local Path if file exists else returns empty string
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="cancelToken">cancelToken to trigger FireCancel for cancellation </param>
        /// <returns>local Path</returns>
        internal async Task<string> DownloadFileFromDriveAsync(string fileName, bool overwriteAlways, DriveService.CancelTokenClass cancelToken, bool thumb)
        {
            // Returns the local path at once if the file exists and overwriteAlways is false.
            // Otherwise it downloads with retries and returns the path, or an empty string after a
            // cancel, a stop or too many failures, with any partial file deleted.
            ServiceFunctions.LogWriteLine("DownloadFileFromDriveAsync fileName: " + fileName);

            // Set only by this call's handler, so it tells this download's cancel apart from other
            // calls'.
            bool cancel = false;
            // Each call replaces the shared CancelToken, and adds a handler to the given token.
            // Firing that token cancels this download (its own cts) and marks it as cancelled.
            CancelToken = cancelToken;
            var cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;

            if (CancelToken != null)
            {
                CancelToken.Cancel += () =>
                {
                    cancel = true;
                    cts.Cancel();
                };
            }

            string folderPath = ServiceFunctionsDroid.GetLocalFolderReceive();

            string localPathFileName = folderPath + fileName;
            // The non-short-circuit | gives the same result as || here: the file is fetched when
            // missing or when overwriteAlways is set.
            if (!File.Exists(localPathFileName) | overwriteAlways)
            {
                // Started without the token: a cancel that comes before the task runs ends in the
                // clean-up below like any other, not in an exception for the caller.
                await Task.Run(async () =>
                {
                    bool error = false;
                    // Failed attempts are retried after a 2 s sleep: thumbnails get 2 attempts,
                    // other files 16. With thumb set, the first failure makes tryCounter 1 and the
                    // second makes it 2, which equals cnt and ends with error; a full file can
                    // spend up to 32 s sleeping.
                    int tryCounter = 0;
                    while (true)
                    {
                        try
                        {
                            // Names of no known kind fall back to the videos folder.
                            string folderName = folderNameVideo;
                            if(IsSnapshotFileName(fileName) || IsThumbnailShFileName(fileName))
                            {
                                folderName = folderNameSnapshot;
                            } else if (IsVideoFileName(fileName) || IsThumbnailVideoFileName(fileName))
                            {
                                folderName = folderNameVideo;
                            }

                            await ds.DownloadFileAsync(folderName, fileName, localPathFileName, ct);
                        }
                        catch (System.Exception e)
                        {
                            ServiceFunctions.LogWriteLine("DownloadFileFromDriveAsync Error: " + e?.Message + ", fileName: " + fileName + ", tryCounter: " + tryCounter);
                            // A cancelled download is not tried again.
                            if (ct.IsCancellationRequested)
                            {
                                break;
                            }
                            tryCounter++;
                            ServiceFunctions.Sleep(2000);
                            int cnt = 16;
                            if(thumb)
                                cnt = 2;

                            if (tryCounter == cnt)
                            {
                                error = true;
                                break;
                            }
                            continue;
                        }
                        // Reached only after a download without exception.
                        break;
                    }
                    // The result is discarded when this call was cancelled, when the send loop was
                    // stopped (even after a finished download), or after the last retry failed.
                    if ((cancel || this.Cancel) | error)
                    {

                        try
                        {
                            System.IO.File.Delete(localPathFileName);
                        }
                        catch (System.Exception e)
                        {
                            ServiceFunctions.LogWriteLine("DownloadFileFromDriveAsync Delete cancel Error: " + e?.Message);
                        }
                        localPathFileName = "";
                    }
                });
            }
            return localPathFileName;
        }

        /// <summary>
        /// The flag is set before the first attempt, so a failed check or create is only logged and
        /// not tried again, and it stays set when Instance swaps the backend. Each folder is
        /// created only if the backend reports it missing.
        /// </summary>
        internal async Task CreateFolderAsync()
        {
            if (!createFolderDone)
            {
                createFolderDone = true;
                try
                {
                    ServiceFunctions.LogWriteLine("CreateFolderAsync");
                    if (!await ds.FolderExistsAsync(folderNameVideo))
                    {
                        await ds.CreateFolderAsync(folderNameVideo);
                    }
                    if (!await ds.FolderExistsAsync(folderNameSnapshot))
                    {
                        await ds.CreateFolderAsync(folderNameSnapshot);
                    }
                }
                catch (System.Exception e)
                {
                    ServiceFunctions.LogWriteLine("CreateFolderAsync Error: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Dropbox: lists both folders and deletes file by file, reporting "i/total" before each; 3
        /// videos and 2 snapshots give "1/5" up to "5/5". Other backends: deletes the two folders
        /// by name, reporting "Video", "Snapshot", "Done". Any exception stops the rest and is only
        /// logged, so progress can end partway.
        /// </summary>
        internal async Task DeleteFilesAsync(Action<string> progress)
        {
            try
            {
                ServiceFunctions.LogWriteLine("DeleteFolderAsync");

                if (App.Instance.MyDeviceInfo.drive == DriveEnum.DropBox)
                {
                    List<string> toDeleteVideos = new List<string>();
                    List<string> toDeleteSnapshots = new List<string>();
                    if (await ds.FolderExistsAsync(folderNameVideo))
                    {
                        await ds.GetFilesFromFolderAsync(toDeleteVideos, folderNameVideo);
                    }
                    if (await ds.FolderExistsAsync(folderNameSnapshot))
                    {
                        await ds.GetFilesFromFolderAsync(toDeleteSnapshots, folderNameSnapshot);
                    }


                    int i = 1;
                    foreach (var shVid in toDeleteVideos)
                    {
                        progress((i++).ToString() + "/" + (toDeleteVideos.Count + toDeleteSnapshots.Count).ToString());
                        await ds.DeleteFileAsync("videos/" + shVid);
                    }

                    foreach (var shVid in toDeleteSnapshots)
                    {
                        progress((i++).ToString() + "/" + (toDeleteVideos.Count + toDeleteSnapshots.Count).ToString());
                        await ds.DeleteFileAsync("snapshots/" + shVid);
                    }

                }
                else
                {
                    progress("Video");
                    await ds.DeleteFileAsync(folderNameVideo);
                    progress("Snapshot");
                    await ds.DeleteFileAsync(folderNameSnapshot);
                    progress("Done");
                }

            }
            catch (System.Exception e)
            {
                ServiceFunctions.LogWriteLine("DeleteFolderAsync Error: " + e.Message);
            }
        }


        /// <summary>
        /// Thrown by the space checks in UploadFileToDriveAsync and caught there to store a
        /// distinct errorMsg.
        /// </summary>
        private class ExceptionDriveDiskQuota : System.Exception
        {
            public ExceptionDriveDiskQuota() { }
        }
        private class ExceptionLocalDiskQuota : System.Exception
        {
            public ExceptionLocalDiskQuota() { }
        }


        static string uploadFolder = "";
        /// <summary>
        /// Returns true when the file was uploaded with a verified size and the source was handled;
        /// a space check failing after that is still logged and stored in errorMsg. Every other
        /// failure is logged and stored in errorMsg, and the method returns false.
        /// </summary>
        internal async Task<bool> UploadFileToDriveAsync(string pathFileName, bool deleteSrcFileIfSuccessfull, DriveService.CancelTokenClass cancelToken)
        {
            // The upload keeps its own token and cts, so a download's cancel does not reach it.
            uploadCancelToken = cancelToken;
            var cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            if (cancelToken != null)
            {
                cancelToken.Cancel += () =>
                {
                    cts.Cancel();
                };
            }

            // Ensures both folders before the first upload; later calls return at once because of
            // the flag.
            await CreateFolderAsync();

            bool uploaded = false;
            try
            {
                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync");

                // Local byte count, taken from the stream and compared with the remote size after
                // the transfer.
                long write = 0;
                string fileName = Path.GetFileName(pathFileName);
                // Uploads only with more than 50 MiB free on the drive. At 50 MiB or less nothing
                // is sent, the check below throws the drive quota error, and false is returned
                // with the file left in place. Between 50 and 100 MiB the file is sent, then the
                // same error is stored and true is returned.
                if (Instance.FreeSpace > (ulong)50 * 1024 * 1024)
                {
                    var delete = true;
                    // The file to upload is a stream pointing to the file path.
                    using (System.IO.FileStream stream = System.IO.File.OpenRead(pathFileName))
                    {
                        write = stream.Length;
                        stream.Position = 0;

                        string folderName = "";
                        // A name of no known kind gets an empty folder, giving a remote path that
                        // starts with "/".
                        if (IsSnapshotFileName(fileName) || IsThumbnailShFileName(fileName))
                        {
                            folderName = folderNameSnapshot;
                        }
                        else if (IsVideoFileName(fileName) || IsThumbnailVideoFileName(fileName))
                        {
                            folderName = folderNameVideo;
                        }

                        string drivePathFileName = folderName + "/" + fileName;

                        ServiceFunctions.LogWriteLine("UploadFileToDriveAsync before UploadAsync");

                        var t = ds.UploadFileAsync(drivePathFileName, stream, ct);
                        // Allows one second per 8 KiB plus 10 s. Example: a 1,048,576-byte file
                        // gives 1048576 / 8192 = 128, so 128000 + 10000 ms = 138 s; on timeout the
                        // error text is "TimeOut_1024".
                        if (await Task.WhenAny(t, Task.Delay(((int)write / (1024 * 8)) * 1000 + 10000)) != t)
                        {
                            var exp = "TimeOut_" + (write / 1024).ToString();
                            ServiceFunctions.LogWriteLine("UploadFileToDriveAsync " + exp);
                            // The upload is stopped before its stream is closed and the file sent again.
                            cts.Cancel();
                            throw new Exception(exp);
                        }

                        // A stop of the send loop during the transfer returns false before the
                        // result is read, so the source file is kept.
                        if (this.Cancel) return false;
                        // A failed transfer throws here, into the error handling below.
                        await t;

                        // Compares the local length with the size the drive reports; on a mismatch
                        // the remote copy is removed and "WrongSize" becomes the stored error, so
                        // the source stays local.
                        var fileSize =  await ds.GetFileSizeAsync(drivePathFileName);
                        if (write != (long)fileSize)
                        {
                            await ds.DeleteFileAsync(drivePathFileName);
                            ServiceFunctions.LogWriteLine("UploadFileToDriveAsync stream.Length != (long)md.AsFile.Size");
                            throw new Exception("WrongSize");
                        }
                    }

                    ServiceFunctions.LogWriteLine("UploadFileToDriveAsync Successfull, " + pathFileName + " wrote: " + write.ToString() + "Bytes");
                    // Set before the source is deleted, so the quota errors below no longer change
                    // the returned result to false.
                    uploaded = true;
                    try
                    {
                        if (deleteSrcFileIfSuccessfull)
                        {
                            if (delete)
                            {
                                System.IO.File.Delete(pathFileName);
                                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync Delete: " + pathFileName + " successfull.");
                            }
                        }
                        // A successful upload clears an earlier stored error and sends and saves
                        // the cleared state once.
                        if (!string.IsNullOrEmpty(App.Instance.MyDeviceInfo.errorMsg))
                        {
                            App.Instance.MyDeviceInfo.errorMsg = "";
                            App.Instance.SendMyDeviceInfoAndSaveLocal();
                        }
                    }
                    catch (System.Exception e)
                    {
                        // Returns false although the file is already on the drive; if the delete
                        // failed, the file stays in the send folder and the loop uploads it again.
                        ServiceFunctions.LogWriteLine("UploadFileToDriveAsync Delete Error " + pathFileName + " Error: " + e?.Message);
                        return false;
                    }
                }


                // These checks also run after a successful upload. In that case the method reports
                // a quota error and still returns true, as the file was sent and may already be
                // deleted.
                if (Instance.FreeSpace < (ulong)100 * 1024 * 1024)
                {
                    ServiceFunctions.LogWriteLine("UploadFileToDriveAsync DropBox FreeSpace too small");
                    throw new ExceptionDriveDiskQuota();
                }
                // Device check in bytes: less than 200 MiB free gives the device quota error.
                if (ServiceFunctions.FreeMemory() < 200 * 1024 * 1024)
                {
                    ServiceFunctions.LogWriteLine("UploadFileToDriveAsync Device free space too small");
                    throw new ExceptionLocalDiskQuota();

                }

                return true;
            }
            catch (ApiException<UploadError> e)
            {
                // The Dropbox upload error is caught before DropboxException, its more general
                // type; both store the same "UploadError##" text. Each handler sends and saves
                // device info only when errorMsg changes, so repeated identical failures are
                // reported once.
                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync UploadError:" + e?.Message);
                if (App.Instance.MyDeviceInfo.errorMsg != "UploadError##" + e?.Message)
                {
                    App.Instance.MyDeviceInfo.errorMsg = "UploadError##" + e?.Message;
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
            catch (DropboxException e)
            {
                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync DropboxException:" + e?.Message);
                if (App.Instance.MyDeviceInfo.errorMsg != "UploadError##" + e?.Message)
                {
                    App.Instance.MyDeviceInfo.errorMsg = "UploadError##" + e?.Message;
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
            catch (ExceptionDriveDiskQuota)
            {
                // The drive quota text is the same for either backend.
                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync ExceptionDropBoxDiskQuota");
                if (App.Instance.MyDeviceInfo.errorMsg != "DropBoxDiskQuotaError##")
                {
                    App.Instance.MyDeviceInfo.errorMsg = "DropBoxDiskQuotaError##";
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
            catch (ExceptionLocalDiskQuota)
            {
                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync ExceptionLocalDiskQuota");
                if (App.Instance.MyDeviceInfo.errorMsg != "DeviceDiskQuotaError##")
                {
                    App.Instance.MyDeviceInfo.errorMsg = "DeviceDiskQuotaError##";
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
            catch (System.Exception e)
            {
                ServiceFunctions.LogWriteLine("UploadFileToDriveAsync Exception:" + e?.Message);
                if (App.Instance.MyDeviceInfo.errorMsg != "UploadError##" + e?.Message)
                {
                    App.Instance.MyDeviceInfo.errorMsg = "UploadError##" + e?.Message;
                    App.Instance.SendMyDeviceInfoAndSaveLocal();
                }
            }
            // Reached only from a catch: true only when the upload finished before the error, as
            // with the quota checks.
            return uploaded;
        }

    }
}

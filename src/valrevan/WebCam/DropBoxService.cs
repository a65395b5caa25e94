/*
 * Connects the app to a Dropbox account and runs its file operations through one shared instance.
 * AuthorizeAsync opens the browser on the Dropbox consent page and starts a loopback HTTP
 * listener. ListenHttpPort then serves a page at /authorize, reads the forwarded redirect at
 * /token, exchanges the code for tokens and saves them as settings; it runs either directly or
 * from a foreground service. CreateDriveClientAsync later builds a client from those settings and
 * schedules a timer that refreshes the access token before it expires. The listing, download,
 * upload, delete and space queries all use that client and take paths without a leading slash.
 */
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Webkit;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Users;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Essentials;

namespace valrevan.WebCam
{
    public class DropBoxService : IDriveServices
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards, so the tokens, the timer
        /// and the client are shared by every caller.
        /// </summary>
        private static DropBoxService dropBoxService;
        public static DropBoxService Instance
        {
            get
            {
                if (dropBoxService == null)
                {
                    dropBoxService = new DropBoxService();
                }
                return dropBoxService;
            }
        }

        private readonly object objClient = new object();
        DropboxClient client;
        /// <summary>
        /// Null until CreateDriveClientAsync builds it, and null again after Disconnect; every
        /// drive method dereferences it, so a successful CreateDriveClientAsync must come first.
        /// </summary>
        DropboxClient Client
        {
            get
            {
                lock (objClient)
                {
                    return client;
                }
            }
            set
            {
                client = value;
            }
        }

        /// <summary>
        /// Set true by GetEMailAndIsConnectStateAndFreeSpaceAsync once the account is read, and
        /// false by Disconnect or a failed query; volatile so readers on other threads see the
        /// latest write.
        /// </summary>
        private volatile bool isConnected;
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                isConnected = value;
            }
        }

        /// <summary>
        /// Returns false when the access token or refresh token is null or empty, or the expiry is
        /// null, as after a failed login saved an empty access token; it also returns false when
        /// parsing or refreshing throws. If a client already exists it returns true without
        /// rebuilding it or touching the timer.
        /// </summary>
        public async Task<bool> CreateDriveClientAsync()
        {
            ServiceFunctionsDroid.GetSetting("AccessToken", out string accessToken);
            ServiceFunctionsDroid.GetSetting("RefreshToken", out string refreshToken);
            ServiceFunctionsDroid.GetSetting("ExpiresAt", out string expiresAt);
            if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(refreshToken) && expiresAt != null)
            {
                try
                {
                    AccessToken = accessToken;
                    RefreshToken = refreshToken;
                    var provider = new CultureInfo("de-DE", false);
                    // SaveAccessToken writes the expiry as a 14-digit
                    // day-month-year-hour-minute-second string, and the same pattern and culture
                    // read it back; a string in any other shape throws here, so the method returns
                    // false.
                    ExpiresAt = DateTime.ParseExact(expiresAt, "ddMMyyyyHHmmss", provider);
                    if (Client == null)
                    {
                        // This 20-minute timeout applies to every request the client makes,
                        // including long uploads and downloads.
                        var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
                        var config = new DropboxClientConfig("TelbenoCam") { HttpClient = httpClient };
                        Client = new DropboxClient(AccessToken, RefreshToken, ApiKey, ApiSecret, config);
                        // A saved token that has already expired is refreshed before first use;
                        // the refresh updates ExpiresAt, and the timer interval below is computed
                        // from it.
                        if (DateTime.Now >= ExpiresAt)
                        {
                            await RefreshAccessTokenAsync();
                        }
                        if (timerRefreshAccessToken == null)
                        {
                            // One-shot timer (AutoReset false): the handler refreshes, recomputes
                            // the interval from the new ExpiresAt and starts the timer again, so
                            // each firing schedules the next. The handler is attached only here,
                            // when the timer is first created.
                            timerRefreshAccessToken = new Timer();
                            timerRefreshAccessToken.AutoReset = false;
                            timerRefreshAccessToken.Interval = CalcTimeToExpire().TotalMilliseconds;
                            timerRefreshAccessToken.Elapsed += async (object o, ElapsedEventArgs e) =>
                            {
                                await RefreshAccessTokenAsync();
                                timerRefreshAccessToken.Interval = CalcTimeToExpire().TotalMilliseconds;
                                timerRefreshAccessToken.Start();
                            };
                        }
                        timerRefreshAccessToken.Start();
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        private Timer timerRefreshAccessToken;
        /// <summary>
        /// Returns the time until 30 minutes before expiry, raised to at least 30 seconds. Example:
        /// an expiry 4 hours away gives 3.5 hours, and one 10 minutes away gives -20 minutes, which
        /// becomes 30 seconds. The past expiry set when a refresh throws also yields 30 seconds, so
        /// those attempts repeat every 30 seconds.
        /// </summary>
        private TimeSpan CalcTimeToExpire()
        {
            TimeSpan timeToExpire = ExpiresAt - DateTime.Now - TimeSpan.FromMinutes(30);
            if(timeToExpire < TimeSpan.FromMinutes(0))
            {
                timeToExpire = TimeSpan.FromSeconds(30);
            }
            return timeToExpire;
        }

        /// <summary>
        /// The timer starts again only after Disconnect clears Client and CreateDriveClientAsync
        /// runs again.
        /// </summary>
        public void StopTimerRefreshAccessToken()
        {
            timerRefreshAccessToken?.Stop();
        }

        /// <summary>
        /// Clearing Client lets the next CreateDriveClientAsync build a fresh client from the saved
        /// settings; the refresh timer is not stopped here.
        /// </summary>
        public void Disconnect()
        {
            Client?.Dispose();
            Client = null;
            IsConnected = false;
        }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Random value sent with the authorize request and passed again when HandleJSRedirect
        /// exchanges the code.
        /// </summary>
        private string oauth2State;
        private const string ApiKey = "YOUR_DROPBOX_APP_KEY";
        private const string ApiSecret = "YOUR_DROPBOX_APP_SECRET";

        private string LoopbackHost;
        /// <summary>
        /// Default only; AuthorizeAsync replaces it with the port the listener actually opened.
        /// GetAuthorizeUri and ProcessCodeFlowAsync must get the same value, because OAuth 2
        /// requires the token request's redirect URI to match the authorize request's.
        /// </summary>
        private Uri RedirectUri = new Uri("http://127.0.0.1:52475/authorize");
        private Uri JSRedirectUri;
        private int port;
        private Uri authorizeUri;

        /// <summary>
        /// ListenHttpPort also calls this with an empty access token after a failed login, which
        /// makes CreateDriveClientAsync refuse the saved settings.
        /// </summary>
        private void SaveAccessToken()
        {
            ServiceFunctionsDroid.SaveSetting("AccessToken", AccessToken);
            ServiceFunctionsDroid.SaveSetting("RefreshToken", RefreshToken);
            var provider = new CultureInfo("de-DE", false);
            ServiceFunctionsDroid.SaveSetting("ExpiresAt", ExpiresAt.ToString("ddMMyyyyHHmmss", provider));
        }

        /// <summary>
        /// Asks the client to refresh with its refresh token, then copies the new token and expiry
        /// from the client's options and saves them. On an exception ExpiresAt is moved 30 minutes
        /// into the past, so CalcTimeToExpire schedules the next try 30 seconds later. A false
        /// result leaves the stored values unchanged.
        /// </summary>
        public async Task<bool> RefreshAccessTokenAsync()
        {
            try
            {
                if (await Client.RefreshAccessToken(null))
                {
                    AccessToken = Client.requestHandler.options.OAuth2AccessToken;
                    ExpiresAt = Client.requestHandler.options.OAuth2AccessTokenExpiresAt.Value;
                    SaveAccessToken();
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                ExpiresAt = DateTime.Now - TimeSpan.FromMinutes(30);
            }
            return false;
        }

        /// <summary>
        /// Answers the browser's redirect to /authorize with the embedded index page. The code is
        /// not read from this request; HandleJSRedirect takes it later from the url_with_fragment
        /// parameter of the /token request.
        /// </summary>
        private async Task HandleOAuth2Redirect(HttpListener http)
        {
            var context = await http.GetContextAsync();

            // We only care about request to RedirectUri endpoint; other requests (such as the page
            // icon) are answered Not Found so the browser does not wait on them.
            while (context.Request.Url.AbsolutePath != RedirectUri.AbsolutePath)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                context = await http.GetContextAsync();
            }

            context.Response.ContentType = "text/html";
            var indexPath = "valrevan.WebCam.js.index.html";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(indexPath))
            {
                stream.CopyTo(context.Response.OutputStream);
            }
            // Closing the output stream ends the response, so the browser can finish loading the
            // page.
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Waits for the /token request and rebuilds the full redirect URL from its
        /// url_with_fragment query parameter. The Dropbox helper then exchanges the code using the
        /// app key, the secret, RedirectUri and the saved state. The browser gets a success or a
        /// failure page, and on failure null is returned, which ListenHttpPort treats as a failed
        /// login.
        /// </summary>
        private async Task<OAuth2Response> HandleJSRedirect(HttpListener http)
        {
            var context = await http.GetContextAsync();

            // We only care about request to JSRedirectUri endpoint; other requests are answered
            // Not Found.
            while (context.Request.Url.AbsolutePath != JSRedirectUri.AbsolutePath)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                context = await http.GetContextAsync();
            }

            var url = new Uri(context.Request.QueryString["url_with_fragment"]);

            OAuth2Response result = null;
            try
            {
                result = await DropboxOAuth2Helper.ProcessCodeFlowAsync(url, ApiKey, ApiSecret, RedirectUri.ToString(), oauth2State);
                ShowHtmlPageResponse("valrevan.WebCam.js.success_en.html", context);
            }
            catch
            {
                result = null;
                ShowHtmlPageResponse("valrevan.WebCam.js.nosuccess_en.html", context);
            }
            return result;
        }

        public HttpListener HttpAuthListener { get; set; }

        /// <summary>
        /// Returns at once, leaving the login flags untouched, when the browser check fails.
        /// Otherwise it resets LoginSuccessfull and LoginResultReceived, which ListenHttpPort sets
        /// when it finishes, so callers can poll them.
        /// </summary>
        public async Task AuthorizeAsync()
        {
            if (!await ServiceFunctions.IsChromeInstalled())
            {
                return;
            }

            LoginSuccessfull = false;
            LoginResultReceived = false;
            oauth2State = CreateOAuth2State();
            port = 52475;
            // Two attempts, on port 52475 and then 52476. If opening the listener or launching the
            // browser fails, the listener is stopped and the next port is tried; after the second
            // failure the user sees an error and the method returns without listening.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    LoopbackHost = "http://127.0.0.1:" + port + "/";
                    HttpAuthListener = new HttpListener();
                    HttpAuthListener.Prefixes.Add(LoopbackHost);
                    HttpAuthListener.Start();
                    RedirectUri = new Uri(LoopbackHost + "authorize");
                    JSRedirectUri = new Uri(LoopbackHost + "token");

                    string[] tokenTypes = null;
                    // Code flow with offline token access, which makes the token response include
                    // a refresh token.
                    authorizeUri = DropboxOAuth2Helper.GetAuthorizeUri(OAuthResponseType.Code, ApiKey, RedirectUri, oauth2State, false, false, null, false, TokenAccessType.Offline, tokenTypes, IncludeGrantedScopes.None, null);
                    await Launcher.OpenAsync(authorizeUri);
                }
                catch
                {
                    HttpAuthListener.Stop();
                    HttpAuthListener = null;
                    port += 1;
                    if (i == 1)
                    {
                        ServiceFunctions.MsgBox("Error", "Could not open the localhost: " + LoopbackHost, "OK", "");
                        return;
                    }
                    continue;
                }
                break;
            }
            // On API level 26 and above a notification channel is created and a foreground service
            // is started instead of listening here; below 26 this method awaits ListenHttpPort
            // itself.
            if ((int)Build.VERSION.SdkInt >= 26)
            {
                NotificationChannelSevice.CreateNotificationChannelBackground();
                httpListenIntent = new Intent(Platform.AppContext, typeof(TelbenoCamService));
                Platform.AppContext.StartForegroundService(httpListenIntent);
            }
            else
            {
                await ListenHttpPort();
            }
        }


        /// <summary>
        /// BitConverter prints the 16 random bytes as hyphen-separated hex pairs; removing the
        /// hyphens leaves 32 uppercase hex characters.
        /// </summary>
        private static string CreateOAuth2State()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        Intent httpListenIntent = null;
        /// <summary>
        /// Acts only on a service started by AuthorizeAsync; after the older-API path
        /// httpListenIntent is null and nothing happens.
        /// </summary>
        public void StopForgroundService()
        {
            if (httpListenIntent != null)
            {
                Platform.AppContext.StopService(httpListenIntent);
            }
        }

        /// <summary>
        /// Handles the two browser requests in order, /authorize then /token, and any exception
        /// counts as a failed login. Whatever the outcome, the listener is stopped and
        /// LoginResultReceived is set. A null result saves an empty access token. A result without
        /// an expiry returns without saving. Only a full result stores all three values and sets
        /// LoginSuccessfull.
        /// </summary>
        public async Task ListenHttpPort()
        {
            OAuth2Response result = null;
            try
            {
                await HandleOAuth2Redirect(HttpAuthListener);
                result = await HandleJSRedirect(HttpAuthListener);
            }
            catch
            {
                result = null;
            }
            LoginResultReceived = true;
            HttpAuthListener.Stop();
            HttpAuthListener = null;
            var contentResolver = Platform.AppContext.ContentResolver;
            // History and searches are cleared where the provider allows it; errors are ignored so
            // they cannot change the login outcome.
            try
            {
                if (Android.Provider.Browser.CanClearHistory(contentResolver))
                {
                    Android.Provider.Browser.ClearHistory(contentResolver);
                    Android.Provider.Browser.ClearSearches(contentResolver);
                }
            }
            catch
            {

            }
            if (result == null)
            {
                AccessToken = "";
                SaveAccessToken();
                return;
            }
            if (!result.ExpiresAt.HasValue)
            {
                return;
            }
            ExpiresAt = result.ExpiresAt.Value;
            AccessToken = result.AccessToken;
            RefreshToken = result.RefreshToken;
            SaveAccessToken();
            LoginSuccessfull = true;
        }
        public bool LoginSuccessfull { get; set; }
        public bool LoginResultReceived { get; set; }

        private void ShowHtmlPageResponse(string indexPath, HttpListenerContext context)
        {
            var assembly = Assembly.GetExecutingAssembly();
            context.Response.ContentType = "text/html";
            using (var stream = assembly.GetManifestResourceStream(indexPath))
            {
                stream.CopyTo(context.Response.OutputStream);
            }
            context.Response.OutputStream.Close();
        }

        /// <summary>
        /// Pages through the folder with the returned cursor until HasMore is false. The name of
        /// each file that is not deleted goes to DriveHelper.AddFileToList; folders are skipped.
        /// The folder name gets a leading slash, e.g. "cam" becomes "/cam".
        /// </summary>
        public async Task GetThumbListItemsFromDriveFolderAsync(List<VideoListItem> videoListItems, string folder)
        {
            ListFolderResult result = null;
            do
            {
                if (result != null)
                {
                    result = (await Client.Files.ListFolderContinueAsync(result.Cursor));
                }
                else
                {
                    result = await Client.Files.ListFolderAsync("/" + folder, includeMountedFolders: true);
                }
                foreach (var entry in result?.Entries)
                {
                    if (entry.IsFile == true && entry.IsDeleted == false)
                    {
                        DriveHelper.AddFileToList(videoListItems, entry.Name);
                    }
                }
            } while (result.HasMore);
        }

        /// <summary>
        /// 1 MiB read buffer kept as a field and reused by each download.
        /// </summary>
        private byte[] buffer = new byte[1024 * 1024];
        /// <summary>
        /// Copies the downloaded content into a newly created local file, one buffer at a time,
        /// until the stream ends or Cancel is set; Cancel is checked after each written block.
        /// </summary>
        public async Task DownloadFileAsync(string folderName, string fileName, string localPathFileName, System.Threading.CancellationToken ct)
        {
            using (var response = await Client.Files.DownloadAsync("/" + folderName + "/" + fileName))
            {
                using (var inputStream = response?.GetContentAsStreamAsync().Result)
                {
                    using (FileStream fs = File.Create(localPathFileName))
                    {
                        int count;
                        do
                        {
                            count = await inputStream.ReadAsync(buffer, 0, buffer.Length);
                            if (count == 0)
                            {
                                break;
                            }
                            await fs.WriteAsync(buffer, 0, count);
                        } while (!Cancel);
                        fs.Close();
                    }
                }
            }
        }

        public ulong FreeSpace { get; set; }
        /// <summary>
        /// Returns the account email, or null if either query throws. FreeSpace is the allocation
        /// minus the usage, taken from the team figures for a team account; e.g. 2,000,000
        /// allocated and 1,500,000 used gives 500,000.
        /// </summary>
        public async Task<string> GetEMailAndIsConnectStateAndFreeSpaceAsync()
        {
            try
            {
                var full = await Client.Users.GetCurrentAccountAsync();
                ServiceFunctions.LogWriteLine("GetEMailAsync email: " + full.Email);
                string email = full.Email;
                IsConnected = true;
                var usage = await Client.Users.GetSpaceUsageAsync();
                // An individual account has its own allocation; a team member's account shares the
                // team's, used by the whole team. Used can exceed Allocated, and because the values
                // are unsigned the subtraction is guarded so it cannot wrap around.
                ulong allocated = usage.Allocation.IsTeam ? usage.Allocation.AsTeam.Value.Allocated : usage.Allocation.AsIndividual.Value.Allocated;
                ulong used = usage.Allocation.IsTeam ? usage.Allocation.AsTeam.Value.Used : usage.Used;
                if (allocated < used)
                {
                    FreeSpace = 0;
                }
                else
                {
                    FreeSpace = (allocated - used);
                }

                return email;
            }
            catch (Exception ex)
            {
                ServiceFunctions.LogWriteLine("GetEMailAsync Error: " + ex.Message);
                IsConnected = false;
                return null;
            }

        }

        public async Task<bool> FolderExistsAsync(string folder)
        {
            // Lists only the root and compares names ignoring case, as Dropbox does.
            var itemList = await Client.Files.ListFolderAsync(string.Empty, false, false, false, false, true);
            foreach (var entry in itemList?.Entries)
            {
                if (entry.IsFolder && !entry.IsDeleted && string.Equals(entry.Name, folder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public async Task CreateFolderAsync(string folder)
        {
            await Client.Files.CreateFolderV2Async("/" + folder);
        }

        /// <summary>
        /// Uses the same cursor paging as GetThumbListItemsFromDriveFolderAsync but adds the plain
        /// file names; the list is not cleared first, so names add to what it already holds.
        /// </summary>
        public async Task GetFilesFromFolderAsync(List<string> files, string folder)
        {
            ListFolderResult result = null;
            do
            {
                if (result != null)
                {
                    result = (await Client.Files.ListFolderContinueAsync(result.Cursor));
                }
                else
                {
                    result = await Client.Files.ListFolderAsync("/" + folder, includeMountedFolders: true);
                }
                foreach (var entry in result?.Entries)
                {
                    if (entry.IsFile == true && entry.IsDeleted == false)
                    {
                        files.Add(entry.Name);
                    }
                }
            } while (result.HasMore);
        }

        /// <summary>
        /// The path is relative to the root, e.g. "cam/a.mp4" becomes "/cam/a.mp4".
        /// </summary>
        public async Task DeleteFileAsync(string pathFileName)
        {
            await Client.Files.DeleteV2Async("/" + pathFileName);
        }

        /// <summary>
        /// Streams longer than 131,072 bytes (4096 × 32) go through an upload session, and shorter
        /// or equal ones go in a single request; both overwrite a file already at the path. The
        /// chunked branch casts the stream to FileStream, so callers must pass one for large
        /// uploads.
        /// </summary>
        public Task UploadFileAsync(string drivePathFileName, Stream stream, System.Threading.CancellationToken ct)
        {
            int chunkSize = 4096 * 32;
            if (chunkSize < stream.Length)
            {
                return ChunkUploadAsync("/" + drivePathFileName, (FileStream)stream, chunkSize);
            }
            var commitInfo = new CommitInfo(@"/" + drivePathFileName, WriteMode.Overwrite.Instance, false, DateTime.Now);
            return Client.Files.UploadAsync(commitInfo, stream);
        }

        public async Task<ulong> GetFileSizeAsync(string drivePathFileName)
        {
            var response = await Client.Files.GetMetadataAsync("/" + drivePathFileName);
            return response.AsFile.Size;
        }

        /// <summary>
        /// DownloadFileAsync checks it between blocks and ChunkUploadAsync before each chunk;
        /// neither method resets it.
        /// </summary>
        public bool Cancel { get; set; }
        /// <summary>
        /// Created at chunkSize bytes on the first chunked upload and reused; UploadFileAsync
        /// always passes the same chunk size, so the length matches.
        /// </summary>
        private byte[] bufferUpload = null;

        /// <summary>
        /// Example: 300,000 bytes in 131,072-byte chunks gives 3 chunks. Chunk 0 starts the
        /// session. Chunk 1 is appended at offset 131,072. Chunk 2 (37,856 bytes) finishes the
        /// session at offset 262,144 and commits the file. A count of 1 throws, because the first
        /// chunk only starts a session and a later chunk must finish it.
        /// </summary>
        private async Task ChunkUploadAsync(string path, FileStream stream, int chunkSize)
        {
            ServiceFunctions.LogWriteLine("ChunkUploadAsync stream.Length:" + stream.Length + ", path: " + path);
            var numChunks = (ulong)Math.Ceiling((double)stream.Length / chunkSize);
            if (numChunks == 1)
            {
                throw new Exception("stream size too small");
            }

            if (bufferUpload == null)
            {
                bufferUpload = new byte[chunkSize];
            }

            string sessionId = null;
            for (ulong idx = 0; idx < numChunks; idx++)
            {
                // Stopping here makes no finish call, so nothing is committed to the path.
                if (Cancel)
                {
                    break;
                }
                var byteRead = stream.Read(bufferUpload, 0, chunkSize);
                ServiceFunctions.LogWriteLine("ChunkUploadAsync byteRead:" + byteRead);

                using (var memStream = new MemoryStream(bufferUpload, 0, byteRead))
                {
                    if (idx == 0)
                    {
                        ServiceFunctions.LogWriteLine("ChunkUploadAsync UploadSessionStartAsync");
                        var result = await Client.Files.UploadSessionStartAsync(false, null, memStream);
                        sessionId = result.SessionId;
                    }
                    else
                    {
                        // The offset chunkSize × idx equals the bytes already sent only while
                        // every earlier Read filled the whole buffer.
                        var cursor = new UploadSessionCursor(sessionId, (ulong)chunkSize * idx);

                        if (idx == numChunks - 1)
                        {
                            // Overwrite, as the plain upload does: a file already at the path is replaced.
                            var finishResult = await Client.Files.UploadSessionFinishAsync(cursor, new CommitInfo(path, WriteMode.Overwrite.Instance, false, DateTime.Now), memStream);
                            ServiceFunctions.LogWriteLine("ChunkUploadAsync UploadSessionFinishAsync " + finishResult.PathDisplay);
                        }
                        else
                        {
                            await Client.Files.UploadSessionAppendV2Async(cursor, false, memStream);
                            ServiceFunctions.LogWriteLine("ChunkUploadAsync UploadSessionAppendV2Async idx: " + idx);
                        }
                    }
                }
            }
        }
    }
}

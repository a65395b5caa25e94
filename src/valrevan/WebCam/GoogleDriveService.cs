/*
 * Connects the app to a Google Drive account over OAuth2 and runs folder and file operations
 * there. AuthorizeAsync shows a browser login through Xamarin.Auth. On success it saves the token
 * fields to settings and raises OnLoginSuccessful. CreateDriveClientAsync later reads those
 * settings back and builds a UserCredential and DriveService from them. It refreshes the token
 * when it is within 60 s of expiry and arms a timer that keeps refreshing it. Every Drive call
 * goes through the shared driveService, so CreateDriveClientAsync must have returned true first,
 * and folders are found by name under the AppDir folder, whose id is cached after the first
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Auth;
using Xamarin.Auth.Presenters;
using Xamarin.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using File = Google.Apis.Drive.v3.Data.File;

namespace valrevan.WebCam
{
	public class GoogleDriveService : IDriveServices
	{
		public event EventHandler OnLoginSuccessful;
		/// <summary>
		/// Created on first access and reused after that, so the token fields, the timer and the
		/// cached folder id are shared by all callers.
		/// </summary>
		public static GoogleDriveService Instance
		{
			get
			{
				if (googleDriveService == null)
				{
					googleDriveService = new GoogleDriveService();
				}
				return googleDriveService;
			}
		}

		public async Task AuthorizeAsync()
		{
			// Without Chrome, no login is shown and OnLoginSuccessful is not raised.
			if (!await ServiceFunctions.IsChromeInstalled())
				return;

			// The client secret is empty and the final true selects the native browser UI; the
			// redirect goes back to the app through its own URI scheme.
			OAuth2Authenticator authenticator = new OAuth2Authenticator(clientId, string.Empty, scope,
				new Uri("https://accounts.google.com/o/oauth2/v2/auth"),
				new Uri(redirectUrl), new Uri("https://www.googleapis.com/oauth2/v4/token"),
				null, true);
			// Kept in a static property so other code can reach the pending authenticator while
			// the browser is open.
			AuthenticatorHelper.OAuth2Authenticator = authenticator;

			authenticator.Completed += (sender, e) =>
			{
				if (e.IsAuthenticated)
				{
					// Each value is read by key, so a response that lacks any of these keys throws
					// inside this handler.
					google_accessToken = e.Account.Properties["access_token"];
					google_expiresInSeconds = Convert.ToInt64(e.Account.Properties["expires_in"]);
					google_refreshToken = e.Account.Properties["refresh_token"];
					google_scope = e.Account.Properties["scope"];
					google_tokenType = e.Account.Properties["token_type"];
					// Local time; with expires_in it fixes when the timer in
					// CreateDriveClientAsync must refresh.
					google_tokenCreated = DateTime.Now;
					SaveToken();
					// The token is saved before the event is raised, so a handler that calls
					// CreateDriveClientAsync finds it in settings.
					OnLoginSuccessful(this, null);
				}
			};

			authenticator.Error += (sender, e) =>
			{
				ServiceFunctions.ShowToast(e.Message, tl.lang);
			};

			OAuthLoginPresenter authLogin = new OAuthLoginPresenter();
			authLogin.Login(authenticator);
		}

		public void StopTimerRefreshAccessToken()
		{
			// Only stops the timer; it is kept, and CreateDriveClientAsync starts the same
			// instance again because it creates one only when none exists.
			timerRefreshAccessToken?.Stop();
		}

		private void SaveToken()
		{
			ServiceFunctionsDroid.SaveSetting("google_accessToken", google_accessToken);
			ServiceFunctionsDroid.SaveSetting("google_expiresInSeconds", google_expiresInSeconds);
			ServiceFunctionsDroid.SaveSetting("google_refreshToken", google_refreshToken);
			ServiceFunctionsDroid.SaveSetting("google_scope", google_scope);
			ServiceFunctionsDroid.SaveSetting("google_tokenType", google_tokenType);

			// A fixed culture and a fixed separator-free day-month-year-time format let ParseExact
			// in CreateDriveClientAsync read the value back on any device; fractional seconds are
			// dropped.
			CultureInfo provider = new CultureInfo("de-DE", false);
			ServiceFunctionsDroid.SaveSetting("google_tokenCreated", google_tokenCreated.ToString("ddMMyyyyHHmmss", provider));
		}

		public async Task<bool> CreateDriveClientAsync()
		{
			try
			{
				// No saved access token means no earlier login, so it returns false before
				// touching the other settings.
				ServiceFunctionsDroid.GetSetting("google_accessToken", out google_accessToken);
				if (string.IsNullOrEmpty(google_accessToken))
					return false;
				ServiceFunctionsDroid.GetSetting("google_expiresInSeconds", out google_expiresInSeconds);
				string tokenCreated;
				ServiceFunctionsDroid.GetSetting("google_tokenCreated", out tokenCreated);
				CultureInfo provider = new CultureInfo("de-DE", false);
				// A missing or malformed saved time makes ParseExact throw, and the catch below
				// turns that into false.
				google_tokenCreated = DateTime.ParseExact(tokenCreated, "ddMMyyyyHHmmss", provider);

				ServiceFunctionsDroid.GetSetting("google_refreshToken", out google_refreshToken);
				ServiceFunctionsDroid.GetSetting("google_scope", out google_scope);
				ServiceFunctionsDroid.GetSetting("google_tokenType", out google_tokenType);

				// Both tokens are required because the refresh path and the timer rely on the
				// refresh token.
				if (string.IsNullOrEmpty(google_accessToken) || string.IsNullOrEmpty(google_refreshToken))
					return false;

				// This flow is used here only to refresh tokens through RefreshTokenAsync, so only
				// the client id is set.
				flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
				{
					ClientSecrets = new ClientSecrets { ClientId = clientId },
					Scopes = new[] { scope },
					DataStore = new FileDataStore("Google.Apis.Auth")
				});
				user = "Telbeno Cam";

				var token = new TokenResponse
				{
					AccessToken = google_accessToken,
					ExpiresInSeconds = google_expiresInSeconds,
					RefreshToken = google_refreshToken,
					Scope = google_scope,
					TokenType = google_tokenType,
				};

				// The credential supplies the bearer token for every request sent by driveService
				// and is the object RefreshTokenAsync's new token must reach.
				userCredential = new UserCredential(flow, user, token);

				driveService = new Google.Apis.Drive.v3.DriveService(new Google.Apis.Services.BaseClientService.Initializer
				{
					HttpClientInitializer = userCredential,
					ApplicationName = "Telbeno Cam"
				});

				// Refreshes early when less than 60 s remain: a 3600 s token saved 59 min 30 s ago
				// is already past the 59 min mark, so it is refreshed now.
				if (DateTime.Now >= google_tokenCreated + TimeSpan.FromSeconds(google_expiresInSeconds - 60))
				{
					await RefreshTokenAsync();
				}

				// Created once per instance; later calls only restart it.
				if (timerRefreshAccessToken == null)
				{
					timerRefreshAccessToken = new System.Timers.Timer();
					timerRefreshAccessToken.AutoReset = false;
					// One-shot timer due 60 s before the token expires, counted from its creation:
					// with 3600 s, a token made now gives 3,540,000 ms, a saved one made 20 minutes
					// ago 2,340,000 ms. A token already past that point (its refresh above failed)
					// falls back to the whole lifetime less 60 s. A lifetime of 60 s or less gives
					// an interval of zero or less, which the timer rejects, and the catch below then
					// returns false.
					var due = google_tokenCreated + TimeSpan.FromSeconds(google_expiresInSeconds - 60) - DateTime.Now;
					timerRefreshAccessToken.Interval = due > TimeSpan.Zero ? due.TotalMilliseconds : (google_expiresInSeconds - 60) * 1000;
					// Runs on a timer thread after each expiry; it reschedules for the full
					// lifetime less 60 s even when the refresh failed, e.g. 3600 s gives 3,540,000
					// ms.
					timerRefreshAccessToken.Elapsed += async (o, e) =>
					{
						await RefreshTokenAsync();
						timerRefreshAccessToken.Interval = (google_expiresInSeconds - 60) * 1000;
						timerRefreshAccessToken.Start();
					};
				}

				timerRefreshAccessToken.Start();
			}
			catch (Exception ex)
			{
				// Any failure returns false, though driveService may already have been replaced by
				// then.
				return false;
			}
			return true;
		}
		public async Task RefreshTokenAsync()
		{
			try
			{
				// Needs flow and user from CreateDriveClientAsync; called before that, the error
				// is only logged.
				var token = await flow.RefreshTokenAsync(user, google_refreshToken, CancellationToken.None);
				google_accessToken = token.AccessToken;
				google_refreshToken = token.RefreshToken;
				google_expiresInSeconds = token.ExpiresInSeconds.Value;
				google_scope = token.Scope;
				google_tokenType = token.TokenType;
				google_tokenCreated = DateTime.Now;
				// Saved so the next CreateDriveClientAsync starts from the newest token.
				SaveToken();
			}
			catch (Exception ex)
			{
				// Failures are logged, not rethrown, so callers go on with the old token.
				ServiceFunctions.LogWriteLine($"RefreshTokenAsync error: {ex.Message}");
			}
		}

		private static GoogleDriveService googleDriveService;

		private UserCredential userCredential;
		private Google.Apis.Drive.v3.DriveService driveService;
		private string google_accessToken;
		/// <summary>
		/// Token lifetime in seconds as reported by the server, counted from google_tokenCreated.
		/// </summary>
		private long google_expiresInSeconds;
		private DateTime google_tokenCreated;
		private string google_refreshToken;
		private string google_scope;
		private string google_tokenType;

		private System.Timers.Timer timerRefreshAccessToken;
		
		/// <summary>
		/// Set by CreateDriveClientAsync and reused by RefreshTokenAsync.
		/// </summary>
		GoogleAuthorizationCodeFlow flow;
		string user;
		/// <summary>
		/// drive.file limits access to files this app created or opened.
		/// </summary>
		private string scope = "https://www.googleapis.com/auth/drive.file";
		private string clientId = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
		private string redirectUrl = "com.valrevan.webcam:/oauth2redirect";
		
		public bool Cancel { get; set; }
		/// <summary>
		/// volatile so a value written by an async continuation on one thread is seen by readers on
		/// others.
		/// </summary>
		volatile bool isConnected;
		public bool IsConnected
		{
			get { return isConnected; }
			set { isConnected = value; }
		}
		/// <summary>
		/// Set only by GetEMailAndIsConnectStateAndFreeSpaceAsync.
		/// </summary>
		public ulong FreeSpace { get; set; }
		public string AccessToken => google_accessToken;

		public async Task<string> GetEMailAndIsConnectStateAndFreeSpaceAsync()
		{
			try
			{
				var about = driveService.About.Get();
				// "*" asks for all fields; the user and storageQuota parts are needed below.
				about.Fields = "*";
				var result = await about.ExecuteAsync();
				string email = result.User.EmailAddress;
				Console.WriteLine("Current user name: " + email);

				// The previous email is read before being overwritten; if one was stored and
				// differs from the current account, the app is restarted.
				ServiceFunctionsDroid.GetSetting("lastLoginEmail", out string lastLoginEmail);
				ServiceFunctionsDroid.SaveSetting("lastLoginEmail", email);
				if (lastLoginEmail != null && lastLoginEmail != email)
				{
					ServiceFunctionsDroid.RestartApp(Droid.MainActivity.Instance);
				}

				Console.WriteLine("Used Usage InDrive (bytes): " + result.StorageQuota.UsageInDrive.ToString());
				Console.WriteLine("Limit (bytes): " + result.StorageQuota.Limit);
				// Limit minus UsageInDrive, e.g. 16,106,127,360 − 1,073,741,824 = 15,032,385,536
				// bytes; a null Limit makes .Value throw and the catch reports not connected.
				FreeSpace = (ulong)(result.StorageQuota.Limit.Value - result.StorageQuota.UsageInDrive.Value);
				Console.WriteLine("FreeSpace (bytes): " + FreeSpace.ToString());
				IsConnected = true;
				return email;
			}
			catch (Exception ex)
			{
				// Any failure, including no driveService yet, returns null and marks the service
				// disconnected.
				IsConnected = false;
				return null;
			}
		}

		public const string AppDir = "TelbenoCam";

		/// <summary>
		/// Makes a value usable inside a quoted Drive query literal. Backslashes are doubled first
		/// so the backslashes added for quotes are not doubled again: it's becomes it\'s. Null
		/// passes through as null.
		/// </summary>
		private static string EscapeQuery(string value)
		{
			return value?.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		public async Task<bool> FolderExistsAsync(string folder)
		{
			var folderFound = await GetDesiredFolderAsync(folder);
			// True when at least one non-trashed folder of that name exists under the app folder.
			return folderFound.Files.Any();
		}
		private async Task<FileList> GetDesiredFolderAsync(string folderName)
		{
			var request = driveService.Files.List();
			// On the first call the app folder's id is looked up and cached; the cache is never
			// cleared, not even by Disconnect. With no app folder, the empty list is returned, so
			// callers see no match.
			if(idTelbenoCam == null)
			{
				// Matches a non-trashed folder of that name anywhere in the Drive, and the first
				// one returned is taken.
				request.Q = "mimeType = 'application/vnd.google-apps.folder' and trashed = false and name = 'TelbenoCam'";
				FileList fileList = await request.ExecuteAsync();
				if (!fileList.Files.Any())
				{
					return fileList;
				}
				idTelbenoCam = fileList.Files.First().Id;
			}
			// The same request object is reused with a query for direct children of the cached
			// folder.
			request.Q = "mimeType = 'application/vnd.google-apps.folder' and '"+idTelbenoCam+"' in parents and trashed = false and name = '" + EscapeQuery(folderName) + "'";
			return await request.ExecuteAsync();
		}

		private string idTelbenoCam;

		private async Task<string> CreateAppDirAsync()
		{
			// The app folder is created directly under the Drive root.
			var fileMetaData = new File() { Parents = new List<string> { "root" }, MimeType = "application/vnd.google-apps.folder", Name = AppDir };
			var request = driveService.Files.Create(fileMetaData);
			var response = await request.ExecuteAsync();
			if (response == null)
			{
				throw new IOException("Null result when requesting file creation.");
			}
			return response.Id;
		}

		public async Task CreateFolderAsync(string folder)
		{
			await CreateFolderAsync(folder, AppDir);
		}
		/// <summary>
		/// If no folder named parentFolder exists, the AppDir folder is created and used whatever
		/// parentFolder says. Drive allows duplicate names, so this always adds a new folder even
		/// when one of that name exists.
		/// </summary>
		private async Task<string> CreateFolderAsync(string folder, string parentFolder)
		{
			var request = driveService.Files.List();
			request.Q = "mimeType = 'application/vnd.google-apps.folder' and trashed = false and name = '" + EscapeQuery(parentFolder) + "'";

			FileList fileList = await request.ExecuteAsync();
			string parentFolderID = "";
			if (!fileList.Files.Any())
			{
				parentFolderID = await CreateAppDirAsync();
			}
			else
			{
				parentFolderID = fileList.Files.First().Id;
			}

			var fileMetaData = new File() { Parents = new List<string>{ parentFolderID }, MimeType = "application/vnd.google-apps.folder", Name = folder };
			var createRequest = driveService.Files.Create(fileMetaData);
			var response = await createRequest.ExecuteAsync();
			if (response == null)
			{
				throw new IOException("Null result when requesting file creation.");
			}
			return response.Id;
		}

		public async Task GetFilesFromFolderAsync(List<string> files, string folder)
		{
			var folderFound = await GetDesiredFolderAsync(folder);
			// First throws InvalidOperationException when no folder matches.
			var folderId = folderFound.Files.First().Id;
			string pageToken = null;
			// Follows NextPageToken until the server returns none, so results on every page are
			// collected.
			do
			{
				var request = driveService.Files.List();
				// Lists direct children only, files and subfolders alike, and adds only their
				// names.
				request.Q = "'" + folderId + "' in parents and trashed = false";
				request.PageToken = pageToken;
				var result = await request.ExecuteAsync();
				foreach (var file in result.Files)
				{
					files.Add(file.Name);
				}
				pageToken = result.NextPageToken;
			}
			while (pageToken != null);
		}
		
		public async Task DeleteFileAsync(string folder)
		{
			var folderFound = await GetDesiredFolderAsync(folder);
			var folderId = folderFound.Files.First().Id;
			
			// Deletes the whole folder, not one file, then recreates an empty folder of the same
			// name, which gets a new id.
			await driveService.Files.Delete(folderId).ExecuteAsync();
			await CreateFolderAsync(folder);
		}

		public Task UploadFileAsync(string drivePathFileName, Stream stream, CancellationToken ct)
		{
			// The last folder and the file name are taken from the path: cam1/clip.mkv gives
			// folder cam1 and file clip.mkv.
			string folder = Directory.GetParent(drivePathFileName).Name;
			string fileName = Path.GetFileName(drivePathFileName);
			
			// Passing ct to Task.Run cancels the task if it is cancelled before the work starts.
			return Task.Run(async () =>
			{
				var folderFound = await GetDesiredFolderAsync(folder);
				var folderId = folderFound.Files.First().Id;

				var fileMetaData = new File { Parents = new List<string>{ folderId }, Name = fileName};
				// Extensions other than .mkv and .jpg are uploaded with an empty content type.
				string contentType = "";
				if (Path.GetExtension(fileName) == ".mkv")
				{
					contentType = "video/x-matroska";
				}
				else if (Path.GetExtension(fileName) == ".jpg")
				{
					contentType = "image/jpeg";
				}
				// A failed upload is reported in the returned progress, not thrown; it is thrown here
				// so the caller sees the failure.
				var progress = await driveService.Files.Create(fileMetaData, stream, contentType).UploadAsync(ct);
				progress.ThrowOnFailure();
			}, ct);
		}

		public async Task<ulong> GetFileSizeAsync(string drivePathFileName)
		{
			string folder = Directory.GetParent(drivePathFileName).Name;
			string fileName = Path.GetFileName(drivePathFileName);
			
			var folderFound = await GetDesiredFolderAsync(folder);
			var folderId = folderFound.Files.First().Id;
			
			var request = driveService.Files.List();
			request.Q = "'" + folderId + "' in parents and trashed = false and name = '" + EscapeQuery(fileName) + "'";
			// "*" is needed because Size is not among the fields returned by default.
			request.Fields = "*";
			var result = await request.ExecuteAsync();
			
			// With several files of the same name, the first one returned is used.
			return (ulong)result.Files.First().Size.Value;
		}

		public async Task DownloadFileAsync(string folderName, string fileName, string localPathFileName, CancellationToken ct)
		{
			var folderFound = await GetDesiredFolderAsync(folderName);
			var folderId = folderFound.Files.First().Id;
			
			var request = driveService.Files.List();
			request.Q = "'" + folderId + "' in parents and trashed = false and name = '" + EscapeQuery(fileName) + "'";
			FileList result = await request.ExecuteAsync();
			var fileId = result.Files.First().Id;
			
			var responseFile = await driveService.Files.Get(fileId).ExecuteAsync();
			// File.Create truncates any existing local file at that path.
			using (var fs = System.IO.File.Create(localPathFileName))
			{
				await driveService.Files.Get(fileId).DownloadAsync(fs, ct);
				await fs.FlushAsync();
				fs.Close();
			}
		}

		public async Task GetThumbListItemsFromDriveFolderAsync(List<VideoListItem> videoListItems, string folder)
		{
			var folderFound = await GetDesiredFolderAsync(folder);
			// Unlike the other lookups, a missing folder leaves the list unchanged instead of
			// throwing.
			if (folderFound.Files.Count == 0)
			{
				return;
			}
			var folderId = folderFound.Files.First().Id;
			string pageToken = null;
			do
			{
				var request = driveService.Files.List();
				request.Q = "'" + folderId + "' in parents and trashed = false";
				request.PageToken = pageToken;
				var result = await request.ExecuteAsync();
				foreach (var file in result.Files)
				{
					// Each child name is handed to DriveHelper.AddFileToList.
					DriveHelper.AddFileToList(videoListItems, file.Name);
				}
				pageToken = result.NextPageToken;
			}
			while (pageToken != null);
		}
		
		/// <summary>
		/// Token fields, saved settings, the cached folder id and the refresh timer are kept, so
		/// CreateDriveClientAsync can rebuild the client; the timer keeps running until
		/// StopTimerRefreshAccessToken is called.
		/// </summary>
		public void Disconnect()
		{
			userCredential = null;
			driveService?.Dispose();
			driveService = null;
			IsConnected = false;
		}


	}

	#region Helper 
	/// <summary>
	/// Static holder for the most recent authenticator created by AuthorizeAsync.
	/// </summary>
	public static class AuthenticatorHelper
	{
		public static OAuth2Authenticator OAuth2Authenticator { get; set; }
	}
	#endregion
}

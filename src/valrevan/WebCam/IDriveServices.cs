/*
 * Declares what a cloud drive back end provides: connecting and disconnecting, folder checks and
 * creation, listing, deleting, sizing and moving files both ways.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace valrevan.WebCam
{
    /// <summary>
    /// What DriveService asks of a cloud drive (Dropbox or Google Drive).
    /// </summary>
    public interface IDriveServices
    {
        ulong FreeSpace { get; }
        bool IsConnected { get; }
        bool Cancel { get; set; }
        string AccessToken { get; }
        Task<string> GetEMailAndIsConnectStateAndFreeSpaceAsync();
        Task<bool> CreateDriveClientAsync();
        void Disconnect();
        void StopTimerRefreshAccessToken();
        /// <summary>
        /// Returns a plain Task, so the found items are added to the list the caller passes in;
        /// GetFilesFromFolderAsync works the same way.
        /// </summary>
        Task GetThumbListItemsFromDriveFolderAsync(List<VideoListItem> videoListItems, string folder);
        /// <summary>
        /// Transfers take a CancellationToken besides the settable Cancel flag.
        /// </summary>
        Task DownloadFileAsync(string folderName, string fileName, string localPathFileName, CancellationToken ct);
        Task<bool> FolderExistsAsync(string folder);
        Task CreateFolderAsync(string folder);
        Task GetFilesFromFolderAsync(List<string> files, string folder);
        Task DeleteFileAsync(string pathFileName);
        Task UploadFileAsync(string drivePathFileName, Stream stream, CancellationToken ct);
        Task<ulong> GetFileSizeAsync(string drivePathFileName);
    }
}

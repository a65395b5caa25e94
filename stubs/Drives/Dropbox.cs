// Stands in for the Dropbox .NET SDK (Dropbox.Api): a small working replacement keeping the signed-in local account's folders
// and files under <TELBENO_DRIVE_ROOT>/Dropbox; its OAuth sign-in is a plain stand-in that signs in the one local account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api.Files;
using Dropbox.Api.Files.Routes;
using Dropbox.Api.Users.Routes;
using Drives;

namespace Dropbox.Api
{
    public enum OAuthResponseType { Code }
    public enum TokenAccessType { Offline }
    public enum IncludeGrantedScopes { None }

    public class DropboxException : Exception
    {
        public DropboxException(string message) : base(message) { }
    }

    public class ApiException<TError> : DropboxException
    {
        public ApiException(string message) : base(message) { }
    }

    public static class DropboxCertHelper
    {
        /// <summary>No Dropbox server is reached here, so no root certificate is pinned: none is known.</summary>
        public static bool IsKnownRootCertPublicKey(string publicKeyString) => false;
    }

    public class OAuth2Response
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    public static class DropboxOAuth2Helper
    {
        static readonly HashSet<string> codes = new HashSet<string>();

        /// <summary>The local account consents at once: the authorize address is the redirect address itself, carrying a new code and the state.</summary>
        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, Uri redirectUri, string state, bool forceReapprove, bool disableSignup,
            string requireRole, bool forceReauthentication, TokenAccessType tokenAccessType, string[] scopeList, IncludeGrantedScopes includeGrantedScopes, string codeChallenge)
        {
            var code = Guid.NewGuid().ToString("N");
            lock (codes) codes.Add(code);
            return new Uri(redirectUri + "?code=" + code + "&state=" + Uri.EscapeDataString(state ?? ""));
        }

        /// <summary>Takes code and state from the redirect's query or fragment; a wrong state or an unknown or used code fails.</summary>
        public static Task<OAuth2Response> ProcessCodeFlowAsync(Uri responseUri, string appKey, string appSecret, string redirectUri = null, string state = null)
        {
            // appKey, appSecret and redirectUri are never checked here; the SDK sends them with
            // the code to Dropbox's token endpoint, which rejects a mismatch.
            var args = (responseUri.Query.TrimStart('?') + "&" + responseUri.Fragment.TrimStart('#')).Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? Uri.UnescapeDataString(a[1]) : "");
            if (args.TryGetValue("error", out var error)) throw new DropboxException(error);
            if (args.GetValueOrDefault("state") != (state ?? "")) throw new DropboxException("The state in the response does not match the request.");
            lock (codes)
                if (!args.TryGetValue("code", out var code) || !codes.Remove(code)) throw new DropboxException("invalid_grant");
            return Task.FromResult(new OAuth2Response { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = Guid.NewGuid().ToString("N"), ExpiresAt = DateTime.Now.AddHours(4) });
        }
    }

    public class DropboxClientConfig
    {
        /// <summary>
        /// The user agent is dropped in this stub, unlike the SDK, which keeps it as UserAgent and
        /// sends it with each request.
        /// </summary>
        public DropboxClientConfig(string userAgent) { }
        public HttpClient HttpClient { get; set; }
    }

    public class DropboxRequestHandlerOptions
    {
        public string OAuth2AccessToken;
        public DateTime? OAuth2AccessTokenExpiresAt;
    }

    public class DropboxRequestHandler
    {
        public readonly DropboxRequestHandlerOptions options = new DropboxRequestHandlerOptions();
    }

    public class DropboxClient : IDisposable
    {
        readonly string refreshToken;
        public readonly DropboxRequestHandler requestHandler = new DropboxRequestHandler();

        /// <summary>
        /// appKey, appSecret and config are ignored here, and every call works on local folders;
        /// the SDK sends its calls to Dropbox through config's HttpClient.
        /// </summary>
        public DropboxClient(string oauth2AccessToken, string oauth2RefreshToken, string appKey, string appSecret, DropboxClientConfig config)
        {
            requestHandler.options.OAuth2AccessToken = oauth2AccessToken;
            refreshToken = oauth2RefreshToken;
            var root = LocalAccount.Root("Dropbox");
            Files = new FilesUserRoutes(root);
            Users = new UsersUserRoutes(root);
        }

        public FilesUserRoutes Files { get; }
        public UsersUserRoutes Users { get; }

        /// <summary>Hands out a new access token for four hours; without a refresh token there is nothing to refresh.</summary>
        public Task<bool> RefreshAccessToken(string[] scopeList)
        {
            if (string.IsNullOrEmpty(refreshToken)) return Task.FromResult(false);
            requestHandler.options.OAuth2AccessToken = Guid.NewGuid().ToString("N");
            requestHandler.options.OAuth2AccessTokenExpiresAt = DateTime.Now.AddHours(4);
            return Task.FromResult(true);
        }

        public void Dispose() { }
    }
}

namespace Dropbox.Api.Team { internal static class Placeholder { } }

namespace Dropbox.Api.Users
{
    public class FullAccount
    {
        public string Email { get; set; }
    }

    public class IndividualSpaceAllocation
    {
        public ulong Allocated { get; set; }
    }

    public class TeamSpaceAllocation
    {
        public ulong Used { get; set; }
        public ulong Allocated { get; set; }
    }

    public class SpaceAllocation
    {
        public Individual AsIndividual => this as Individual;
        public bool IsTeam => this is Team;
        public Team AsTeam => this as Team;
        public sealed class Individual : SpaceAllocation
        {
            public IndividualSpaceAllocation Value { get; set; }
        }
        public sealed class Team : SpaceAllocation
        {
            public TeamSpaceAllocation Value { get; set; }
        }
    }

    public class SpaceUsage
    {
        public ulong Used { get; set; }
        public SpaceAllocation Allocation { get; set; }
    }
}

namespace Dropbox.Api.Users.Routes
{
    using Dropbox.Api.Users;

    public class UsersUserRoutes
    {
        readonly string root;
        internal UsersUserRoutes(string root) { this.root = root; }

        public Task<FullAccount> GetCurrentAccountAsync() => Task.FromResult(new FullAccount { Email = LocalAccount.Email });

        /// <summary>While TELBENO_DRIVE_TEAM is set, the account is a team member's and its space the team's (the team has no other members).</summary>
        public Task<SpaceUsage> GetSpaceUsageAsync() => Task.FromResult(new SpaceUsage
        {
            Used = (ulong)LocalAccount.Used(root),
            Allocation = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("TELBENO_DRIVE_TEAM"))
                ? new SpaceAllocation.Individual { Value = new IndividualSpaceAllocation { Allocated = (ulong)LocalAccount.Allocated(root) } }
                : new SpaceAllocation.Team { Value = new TeamSpaceAllocation { Used = (ulong)LocalAccount.Used(root), Allocated = (ulong)LocalAccount.Allocated(root) } }
        });
    }
}

namespace Dropbox.Api.Files
{
    public abstract class Metadata
    {
        public string Name { get; set; }
        public string PathDisplay { get; set; }
        public virtual bool IsFile => false;
        public virtual bool IsFolder => false;
        /// <summary>
        /// Always false in this stub, which has no deleted entries; in the SDK it is true for a
        /// DeletedMetadata entry.
        /// </summary>
        public bool IsDeleted => false;
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        public ulong Size { get; set; }
        public override bool IsFile => true;
    }

    public class FolderMetadata : Metadata
    {
        public override bool IsFolder => true;
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; set; }
        public string Cursor { get; set; }
        public bool HasMore { get; set; }
    }

    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class CommitInfo
    {
        /// <summary>Without a mode the file is added: an existing file of that path makes the upload fail.</summary>
        public CommitInfo(string path, WriteMode mode = null, bool autorename = false, DateTime? clientModified = null) { Path = path; Mode = mode; }
        public string Path { get; }
        public WriteMode Mode { get; }
    }

    public class UploadSessionStartResult
    {
        public string SessionId { get; set; }
    }

    public class UploadSessionCursor
    {
        public UploadSessionCursor(string sessionId, ulong offset) { SessionId = sessionId; Offset = offset; }
        public string SessionId { get; }
        public ulong Offset { get; }
    }

    public class UploadError { }

    public interface IDownloadResponse<T> : IDisposable
    {
        Task<Stream> GetContentAsStreamAsync();
    }
}

namespace Dropbox.Api.Files.Routes
{
    public class FilesUserRoutes
    {
        const int PageSize = 100;
        readonly string root;
        internal FilesUserRoutes(string root) { this.root = root; }

        string Local(string path) => System.IO.Path.Combine(root, (path ?? "").TrimStart('/'));

        Metadata Meta(string local)
        {
            var display = "/" + System.IO.Path.GetRelativePath(root, local).Replace('\\', '/');
            if (Directory.Exists(local)) return new FolderMetadata { Name = System.IO.Path.GetFileName(local), PathDisplay = display };
            if (File.Exists(local)) return new FileMetadata { Name = System.IO.Path.GetFileName(local), PathDisplay = display, Size = (ulong)new FileInfo(local).Length };
            return null;
        }

        static DropboxException NotFound(string path) => new DropboxException("path/not_found/ " + path);

        /// <summary>Lists a folder ("" is the root) by name, one page at a time; the cursor carries the folder and where the next page starts.</summary>
        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false, bool includeMediaInfo = false, bool includeDeleted = false,
            bool includeHasExplicitSharedMembers = false, bool includeMountedFolders = true) => Task.FromResult(Page(path, 0));

        public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            var parts = cursor.Split('|', 2);
            return Task.FromResult(Page(parts[1], int.Parse(parts[0])));
        }

        ListFolderResult Page(string path, int start)
        {
            var local = Local(path);
            if (!Directory.Exists(local)) throw NotFound(path);
            var all = Directory.EnumerateFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal).ToList();
            var next = Math.Min(all.Count, start + PageSize);
            return new ListFolderResult { Entries = all.Skip(start).Take(next - start).Select(Meta).ToList(), Cursor = next + "|" + path, HasMore = next < all.Count };
        }

        public Task<Metadata> GetMetadataAsync(string path) => Task.FromResult(Meta(Local(path)) ?? throw NotFound(path));

        public Task<FolderMetadata> CreateFolderV2Async(string path)
        {
            var local = Local(path);
            if (Directory.Exists(local) || File.Exists(local)) throw new DropboxException("path/conflict/folder/ " + path);
            Directory.CreateDirectory(local);
            return Task.FromResult((FolderMetadata)Meta(local));
        }

        public Task<Metadata> DeleteV2Async(string path)
        {
            var local = Local(path);
            var meta = Meta(local) ?? throw NotFound(path);
            if (meta.IsFolder) Directory.Delete(local, true); else File.Delete(local);
            return Task.FromResult(meta);
        }

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            if (!File.Exists(Local(path))) throw NotFound(path);
            return Task.FromResult<IDownloadResponse<FileMetadata>>(new Download(Local(path)));
        }

        class Download : IDownloadResponse<FileMetadata>
        {
            readonly string local;
            Stream stream;
            public Download(string local) { this.local = local; }
            public Task<Stream> GetContentAsStreamAsync() => Task.FromResult(stream = File.OpenRead(local));
            public void Dispose() => stream?.Dispose();
        }

        /// <summary>Writes the file at the commit's path; fails when the account lacks room, or when the file exists and the mode does not overwrite.</summary>
        async Task<FileMetadata> Commit(CommitInfo commit, Stream body, long length)
        {
            var local = Local(commit.Path);
            if (!(commit.Mode is WriteMode.Overwrite) && (File.Exists(local) || Directory.Exists(local)))
                throw new ApiException<UploadError>("path/conflict/file/ " + commit.Path);
            if (!LocalAccount.HasRoom(root, length - (File.Exists(local) ? new FileInfo(local).Length : 0)))
                throw new ApiException<UploadError>("path/insufficient_space/");
            var parent = System.IO.Path.GetDirectoryName(local);
            if (File.Exists(parent)) throw new ApiException<UploadError>("path/conflict/folder/ " + commit.Path);
            Directory.CreateDirectory(parent);
            using (var fs = File.Create(local)) await body.CopyToAsync(fs);
            return (FileMetadata)Meta(local);
        }

        public Task<FileMetadata> UploadAsync(CommitInfo commit, Stream body) => Commit(commit, body, body.Length - body.Position);

        string SessionFile(string sessionId) => System.IO.Path.Combine(Directory.CreateDirectory(System.IO.Path.Combine(root, "..", ".dropbox-sessions")).FullName, sessionId);

        /// <summary>
        /// close is ignored here, so a session can still be appended to; in Dropbox, a closed
        /// session takes no further appends.
        /// </summary>
        public async Task<UploadSessionStartResult> UploadSessionStartAsync(bool close, object sessionType, Stream body)
        {
            var id = Guid.NewGuid().ToString("N");
            using (var fs = File.Create(SessionFile(id))) await body.CopyToAsync(fs);
            return new UploadSessionStartResult { SessionId = id };
        }

        /// <summary>Adds the data at the cursor's offset, which must be the length uploaded so far.</summary>
        async Task<string> Append(UploadSessionCursor cursor, Stream body)
        {
            var file = SessionFile(cursor.SessionId);
            if (!File.Exists(file)) throw new DropboxException("lookup_failed/not_found/");
            using (var fs = new FileStream(file, FileMode.Append))
            {
                if ((ulong)fs.Length != cursor.Offset) throw new DropboxException("lookup_failed/incorrect_offset/ " + fs.Length);
                await body.CopyToAsync(fs);
            }
            return file;
        }

        /// <summary>
        /// close is ignored here too; Dropbox refuses later appends to a session that was closed.
        /// </summary>
        public Task UploadSessionAppendV2Async(UploadSessionCursor cursor, bool close, Stream body) => Append(cursor, body);

        public async Task<FileMetadata> UploadSessionFinishAsync(UploadSessionCursor cursor, CommitInfo commit, Stream body)
        {
            var file = await Append(cursor, body);
            try
            {
                using (var fs = File.OpenRead(file)) return await Commit(commit, fs, fs.Length);
            }
            finally { File.Delete(file); }
        }
    }
}

// Stands in for Google.Apis.Drive.v3: a small working replacement keeping the signed-in local account's folders and files under
// <TELBENO_DRIVE_ROOT>/GoogleDrive; ids name the entries' paths, and list queries (Q) take the clauses the app writes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drives;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using File = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public IList<string> Parents { get; set; }
        public string MimeType { get; set; }
        public long? Size { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
        public string NextPageToken { get; set; }
    }

    public class User
    {
        public string EmailAddress { get; set; }
    }

    public class About
    {
        public User User { get; set; }
        public StorageQuotaData StorageQuota { get; set; }

        public class StorageQuotaData
        {
            public long? Limit { get; set; }
            public long? UsageInDrive { get; set; }
        }
    }
}

namespace Google.Apis.Drive.v3
{
    public class DriveService : IDisposable
    {
        public DriveService(BaseClientService.Initializer initializer)
        {
            var root = LocalAccount.Root("GoogleDrive");
            Files = new FilesResource(root);
            About = new AboutResource(root);
        }

        public FilesResource Files { get; }
        public AboutResource About { get; }
        public void Dispose() { }
    }

    public class AboutResource
    {
        readonly string root;
        internal AboutResource(string root) { this.root = root; }
        public GetRequest Get() => new GetRequest(root);

        public class GetRequest
        {
            readonly string root;
            internal GetRequest(string root) { this.root = root; }
            /// <summary>
            /// Fields is ignored and every field is filled in this stub, whereas Drive's about.get
            /// fails without a fields value.
            /// </summary>
            public string Fields { get; set; }
            public Task<About> ExecuteAsync() => Task.FromResult(new About
            {
                User = new User { EmailAddress = LocalAccount.Email },
                StorageQuota = new About.StorageQuotaData { Limit = LocalAccount.Allocated(root), UsageInDrive = LocalAccount.Used(root) }
            });
        }
    }

    public class FilesResource
    {
        const string FolderType = "application/vnd.google-apps.folder";
        const int PageSize = 100;
        readonly string root;
        internal FilesResource(string root) { this.root = root; }

        // An id is "root" or the entry's path below the root, base64url-encoded.
        string Id(string local)
        {
            var rel = Path.GetRelativePath(root, local);
            return rel == "." ? "root" : Convert.ToBase64String(Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        string Local(string id)
        {
            if (id == "root") return root;
            var b64 = id.Replace('-', '+').Replace('_', '/');
            try { return Path.Combine(root, Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')))); }
            catch (FormatException) { throw NotFound(id); }
        }

        static GoogleApiException NotFound(string id) => new GoogleApiException("drive", "File not found: " + id) { HttpStatusCode = System.Net.HttpStatusCode.NotFound };

        File Meta(string local, bool withSize)
        {
            bool folder = Directory.Exists(local);
            if (!folder && !System.IO.File.Exists(local)) return null;
            // A file's MimeType is left null in this stub, whereas Drive always reports one for a
            // file.
            return new File
            {
                Id = Id(local), Name = Path.GetFileName(local), MimeType = folder ? FolderType : null,
                Parents = local == root ? new List<string>() : new List<string> { Id(Path.GetDirectoryName(local)) },
                Size = withSize && !folder ? new FileInfo(local).Length : (long?)null,
            };
        }

        string Existing(string id)
        {
            var local = Local(id);
            return Directory.Exists(local) || System.IO.File.Exists(local) ? local : throw NotFound(id);
        }

        public ListRequest List() => new ListRequest(this);
        public CreateRequest Create(File body) => new CreateRequest(this, body, null);
        /// <summary>
        /// contentType is ignored here, and the file gets no MimeType; Drive stores it as the
        /// file's mimeType.
        /// </summary>
        public CreateMediaUpload Create(File body, Stream stream, string contentType) => new CreateMediaUpload(new CreateRequest(this, body, stream));
        public DeleteRequest Delete(string fileId) => new DeleteRequest(this, fileId);
        public GetRequest Get(string fileId) => new GetRequest(this, fileId);

        public class ListRequest
        {
            readonly FilesResource files;
            internal ListRequest(FilesResource files) { this.files = files; }
            public string Q { get; set; }
            public string PageToken { get; set; }
            /// <summary>Sizes come back only when asked for ("*" or "size").</summary>
            public string Fields { get; set; }

            /// <summary>Entries matching every clause of Q, by name, a page at a time; without a parent clause the whole drive is searched.</summary>
            public Task<FileList> ExecuteAsync()
            {
                var clauses = Parse(Q ?? "");
                var parent = clauses.FirstOrDefault(c => c.Op == "in")?.Value;
                var entries = parent != null
                    ? (Directory.Exists(files.Local(parent)) ? Directory.EnumerateFileSystemEntries(files.Local(parent)) : Enumerable.Empty<string>())
                    : Directory.EnumerateFileSystemEntries(files.root, "*", SearchOption.AllDirectories);
                bool withSize = Fields != null && (Fields.Contains("*") || Fields.Contains("size"));
                var all = entries.Select(e => files.Meta(e, withSize)).Where(f => f != null && clauses.All(c => c.Matches(f)))
                    .OrderBy(f => f.Name, StringComparer.Ordinal).ThenBy(f => f.Id, StringComparer.Ordinal).ToList();
                int start = int.TryParse(PageToken, out var s) ? s : 0, next = Math.Min(all.Count, start + PageSize);
                return Task.FromResult(new FileList { Files = all.Skip(start).Take(next - start).ToList(), NextPageToken = next < all.Count ? next.ToString() : null });
            }

            class Clause
            {
                public string Field, Op, Value;
                public bool Matches(File f)
                {
                    switch (Field)
                    {
                        case "parents": return f.Parents.Contains(Value);
                        // Nothing is ever trashed in this stub, so "trashed = true" matches no
                        // entry, unlike Drive, where trashed entries match it.
                        case "trashed": return Value == "false";
                        case "name": return (f.Name == Value) == (Op == "=");
                        default: return (f.MimeType == Value) == (Op == "=");
                    }
                }
            }

            /// <summary>Reads "a = 'v'", "a != 'v'", "trashed = false" and "'id' in parents" joined by "and"; quoted values may escape \ and '.</summary>
            static List<Clause> Parse(string q)
            {
                var tokens = new List<(string Text, bool Quoted)>();
                for (int i = 0; i < q.Length;)
                {
                    if (char.IsWhiteSpace(q[i])) { i++; continue; }
                    var sb = new StringBuilder();
                    if (q[i] == '\'')
                    {
                        for (i++; i < q.Length && q[i] != '\''; i++) sb.Append(q[i] == '\\' && i + 1 < q.Length ? q[++i] : q[i]);
                        if (i++ >= q.Length) throw Invalid(q);
                        tokens.Add((sb.ToString(), true));
                    }
                    else
                    {
                        for (; i < q.Length && !char.IsWhiteSpace(q[i]) && q[i] != '\''; i++) sb.Append(q[i]);
                        tokens.Add((sb.ToString(), false));
                    }
                }
                var clauses = new List<Clause>();
                for (int i = 0; i < tokens.Count; i += 4)
                {
                    if (i + 2 >= tokens.Count || (i + 3 < tokens.Count && tokens[i + 3] != ("and", false))) throw Invalid(q);
                    var (a, op, b) = (tokens[i], tokens[i + 1].Text, tokens[i + 2]);
                    if (op == "in" && a.Quoted && b == ("parents", false)) clauses.Add(new Clause { Field = "parents", Op = op, Value = a.Text });
                    else if ((op == "=" || op == "!=") && !a.Quoted && (a.Text == "name" || a.Text == "mimeType") && b.Quoted) clauses.Add(new Clause { Field = a.Text, Op = op, Value = b.Text });
                    else if (op == "=" && a == ("trashed", false) && !b.Quoted && (b.Text == "true" || b.Text == "false")) clauses.Add(new Clause { Field = "trashed", Op = op, Value = b.Text });
                    else throw Invalid(q);
                }
                return clauses;
            }

            static GoogleApiException Invalid(string q) => new GoogleApiException("drive", "Invalid Value: q = " + q) { HttpStatusCode = System.Net.HttpStatusCode.BadRequest };
        }

        public class CreateRequest
        {
            readonly FilesResource files;
            readonly File body;
            readonly Stream stream;
            internal CreateRequest(FilesResource files, File body, Stream stream) { this.files = files; this.body = body; this.stream = stream; }

            /// <summary>Makes the folder or writes the file under its first parent (the root when none); an entry of that name is reused or overwritten.</summary>
            public async Task<File> ExecuteAsync() => await ExecuteAsync(CancellationToken.None);

            public async Task<File> ExecuteAsync(CancellationToken cancellationToken)
            {
                var parent = files.Existing(body.Parents?.FirstOrDefault() ?? "root");
                // One name maps to one path here, so a second create of that name reuses the
                // folder or overwrites the file, while Drive makes a new entry on each create,
                // allowing several entries of one name in a folder.
                var local = Path.Combine(parent, body.Name);
                if (body.MimeType == FolderType) Directory.CreateDirectory(local);
                else
                {
                    long length = stream == null ? 0 : stream.Length - stream.Position;
                    if (!LocalAccount.HasRoom(files.root, length - (System.IO.File.Exists(local) ? new FileInfo(local).Length : 0)))
                        throw new GoogleApiException("drive", "The user's Drive storage quota has been exceeded.") { HttpStatusCode = System.Net.HttpStatusCode.Forbidden };
                    using (var fs = System.IO.File.Create(local)) if (stream != null) await stream.CopyToAsync(fs, cancellationToken);
                }
                return files.Meta(local, false);
            }
        }

        public class CreateMediaUpload
        {
            readonly CreateRequest request;
            internal CreateMediaUpload(CreateRequest request) { this.request = request; }
            public Task<IUploadProgress> UploadAsync() => UploadAsync(CancellationToken.None);

            /// <summary>As the real upload: a failure comes back in the progress, only a cancel is thrown.</summary>
            public async Task<IUploadProgress> UploadAsync(CancellationToken cancellationToken)
            {
                try
                {
                    await request.ExecuteAsync(cancellationToken);
                    // BytesSent stays 0 in this stub, unlike the library, which reports the bytes
                    // sent.
                    return new Progress { Status = UploadStatus.Completed };
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    return new Progress { Status = UploadStatus.Failed, Exception = e };
                }
            }

            class Progress : IUploadProgress
            {
                public UploadStatus Status { get; set; }
                public long BytesSent { get; set; }
                public Exception Exception { get; set; }
            }
        }

        public class DeleteRequest
        {
            readonly FilesResource files;
            readonly string id;
            internal DeleteRequest(FilesResource files, string id) { this.files = files; this.id = id; }

            /// <summary>Deletes the file, or the folder with all it holds.</summary>
            public Task<string> ExecuteAsync()
            {
                var local = files.Existing(id);
                if (Directory.Exists(local)) Directory.Delete(local, true); else System.IO.File.Delete(local);
                return Task.FromResult("");
            }
        }

        public class GetRequest
        {
            readonly FilesResource files;
            readonly string id;
            internal GetRequest(FilesResource files, string id) { this.files = files; this.id = id; }
            public Task<File> ExecuteAsync() => Task.FromResult(files.Meta(files.Existing(id), false));

            public async Task DownloadAsync(Stream stream, CancellationToken cancellationToken)
            {
                using (var fs = System.IO.File.OpenRead(files.Existing(id))) await fs.CopyToAsync(stream, cancellationToken);
            }
        }
    }
}

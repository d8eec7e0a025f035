// Stand-in for the Dropbox.Api package, which is not served here. It keeps the Dropbox account's
// files in a local folder (DROPBOX_STANDIN_ROOT, by default <temp>/dropbox-standin): files put
// there are what the uploaders list and download, and uploads land there. Only the calls that
// DropboxUploader makes. Dropbox paths ("/C1/current/a-LP.r01") match names in any case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClient
    {
        public FilesUserRoutes Files { get; private set; }

        /// <summary>
        /// The access token is ignored: unlike the real client, which sends it with each request to
        /// Dropbox, this one reads and writes files under a local root folder.
        /// </summary>
        public DropboxClient(string oauth2AccessToken)
        {
            string root = Environment.GetEnvironmentVariable("DROPBOX_STANDIN_ROOT");
            Files = new FilesUserRoutes(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "dropbox-standin") : root);
        }
    }

    public class ApiException<TError> : Exception
    {
        public ApiException(string message) : base(message)
        {
        }
    }
}

namespace Dropbox.Api.Files
{
    public class Metadata
    {
        public string Name { get; protected set; }
        public bool IsFile { get { return this is FileMetadata; } }
        public bool IsFolder { get { return this is FolderMetadata; } }
        public FileMetadata AsFile { get { return this as FileMetadata; } }
        public FolderMetadata AsFolder { get { return this as FolderMetadata; } }
    }

    public class FileMetadata : Metadata
    {
        public string PathDisplay { get; private set; }
        public DateTime ServerModified { get; private set; }
        public string Rev { get; private set; }

        public FileMetadata(string name, string pathDisplay, DateTime serverModified = default(DateTime), string rev = null)
        {
            Name = name;
            PathDisplay = pathDisplay;
            ServerModified = serverModified;
            Rev = rev;
        }
    }

    public class FolderMetadata : Metadata
    {
        public string PathLower { get; private set; }

        public FolderMetadata(string name, string pathLower)
        {
            Name = name;
            PathLower = pathLower;
        }
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; private set; }
        public string Cursor { get; private set; }
        public bool HasMore { get; private set; }

        public ListFolderResult(IList<Metadata> entries, string cursor, bool hasMore)
        {
            Entries = entries;
            Cursor = cursor;
            HasMore = hasMore;
        }
    }

    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class DownloadError
    {
    }

    public class DownloadResponse
    {
        private readonly byte[] content;

        public DownloadResponse(byte[] content)
        {
            this.content = content;
        }

        public Task<byte[]> GetContentAsByteArrayAsync()
        {
            return Task.FromResult(content);
        }
    }

    public class FilesUserRoutes
    {
        private const int PageSize = 100;
        private readonly string root;

        public FilesUserRoutes(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        public Task<FolderMetadata> CreateFolderAsync(string path)
        {
            string local = LocalPath(path);
            if (Directory.Exists(local) || File.Exists(local))
            {
                throw new ApiException<string>("path/conflict/folder: " + path);
            }
            Directory.CreateDirectory(local);
            return Task.FromResult(new FolderMetadata(Path.GetFileName(local), path.ToLowerInvariant()));
        }

        public Task<ListFolderResult> ListFolderAsync(string path)
        {
            return Task.FromResult(Page(path, 0));
        }

        /// <summary>
        /// The cursor is this stub's own "offset:path" text, e.g. "100:/C1/current" after a first
        /// page of 100 entries; real cursors are opaque strings from the server.
        /// </summary>
        public Task<ListFolderResult> ListFolderContinueAsync(string cursor)
        {
            int split = cursor.IndexOf(':');
            return Task.FromResult(Page(cursor.Substring(split + 1), int.Parse(cursor.Substring(0, split))));
        }

        /// <summary>
        /// The write mode is ignored and an existing file is always replaced, whereas the real API
        /// applies the WriteMode it is given.
        /// </summary>
        public Task<FileMetadata> UploadAsync(string path, WriteMode mode, Stream body)
        {
            string local = LocalPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            using (FileStream file = File.Create(local))
            {
                body.CopyTo(file);
            }
            return Task.FromResult(FileEntry(local, path));
        }

        public Task<DownloadResponse> DownloadAsync(string path)
        {
            string local = LocalPath(path);
            if (!File.Exists(local))
            {
                throw new ApiException<DownloadError>("path/not_found: " + path);
            }
            return Task.FromResult(new DownloadResponse(File.ReadAllBytes(local)));
        }

        private ListFolderResult Page(string path, int offset)
        {
            string local = LocalPath(path);
            if (!Directory.Exists(local))
            {
                throw new ApiException<string>("path/not_found: " + path);
            }
            string folder = path.TrimEnd('/');
            List<Metadata> entries = Directory.EnumerateFileSystemEntries(local).OrderBy(e => e, StringComparer.Ordinal).Skip(offset).Take(PageSize + 1)
                .Select(e => Directory.Exists(e) ? new FolderMetadata(Path.GetFileName(e), (folder + "/" + Path.GetFileName(e)).ToLowerInvariant()) : (Metadata)FileEntry(e, folder + "/" + Path.GetFileName(e)))
                .ToList();
            bool hasMore = entries.Count > PageSize;
            if (hasMore)
            {
                entries.RemoveAt(PageSize);
            }
            return new ListFolderResult(entries, (offset + entries.Count) + ":" + path, hasMore);
        }

        private static FileMetadata FileEntry(string local, string pathDisplay)
        {
            DateTime modified = File.GetLastWriteTimeUtc(local);
            // ServerModified here is the local file's last write time; in the real API it is when
            // Dropbox stored the file.
            return new FileMetadata(Path.GetFileName(local), pathDisplay, modified, modified.Ticks.ToString("x"));
        }

        private string LocalPath(string path)
        {
            string local = root;
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string found = Directory.Exists(local) ? Directory.EnumerateFileSystemEntries(local).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) : null;
                local = found ?? Path.Combine(local, part);
            }
            return local;
        }
    }
}

/*
 * Stand-in for the Live SDK (Microsoft.Live): Microsoft sign-in and the OneDrive REST service, which
 * are not served by any package registry. Only the members the app calls are here.
 * Storage does the real work on a folder of this machine: the LIVE_STUB_FOLDER environment variable
 * names it (default: %LOCALAPPDATA%\LiveStub\OneDrive). Items are the files and folders in it; an
 * item's id is "file." or "folder." followed by its escaped path below that folder, and its
 * description is kept in the ".descriptions" folder there. Paths answered: "me", "me/skydrive",
 * "me/skydrive/files", "me/skydrive/quota", "ID", "ID/files", "ID/content" and "ID/picture".
 * Sign-in is a plain stand-in: it answers a session, valid for an hour, for the account that the
 * LIVE_STUB_ACCOUNT environment variable names (default: the Windows user name).
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Live
{
    public enum OverwriteOption { Overwrite }

    public sealed class LiveOperationProgress
    {
        public LiveOperationProgress(double progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public double ProgressPercentage { get; private set; }
    }

    public class LiveConnectException : Exception
    {
        public LiveConnectException(string errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; private set; }
    }

    public sealed class LiveConnectSession
    {
        internal LiveConnectSession(string account, DateTimeOffset expires)
        {
            Account = account;
            Expires = expires;
        }

        internal string Account { get; private set; }

        public DateTimeOffset Expires { get; private set; }
    }

    public sealed class LiveLoginResult
    {
        internal LiveLoginResult(LiveConnectSession session)
        {
            Session = session;
        }

        public LiveConnectSession Session { get; private set; }
    }

    public sealed class LiveAuthClient
    {
        public LiveAuthClient(string clientId)
        {
        }

        public Task<LiveLoginResult> InitializeAsync()
        {
            string account = Environment.GetEnvironmentVariable("LIVE_STUB_ACCOUNT");
            if (string.IsNullOrEmpty(account))
                account = Environment.UserName;
            return Task.FromResult(new LiveLoginResult(new LiveConnectSession(account, DateTimeOffset.Now.AddHours(1))));
        }
    }

    public class LiveOperationResult
    {
        internal LiveOperationResult(IDictionary<string, object> result)
        {
            Result = result;
            RawResult = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(result);
        }

        /// <summary>An ExpandoObject, so it answers both the dictionary and dynamic member access.</summary>
        public IDictionary<string, object> Result { get; private set; }

        public string RawResult { get; private set; }
    }

    public sealed class LiveDownloadOperationResult
    {
        internal LiveDownloadOperationResult(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }

    public sealed class LiveConnectClient
    {
        private const string RootPath = "me/skydrive";
        private const string FolderPrefix = "folder.";
        private const string FilePrefix = "file.";
        private const string DescriptionFolder = ".descriptions";
        /// <summary>The service's time form, UTC with "+0000", to the tick.</summary>
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'+0000'";
        private readonly string _root;

        public LiveConnectClient(LiveConnectSession session)
        {
            Session = session;
            _root = Environment.GetEnvironmentVariable("LIVE_STUB_FOLDER");
            if (string.IsNullOrEmpty(_root))
                _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LiveStub", "OneDrive");
            _root = Path.GetFullPath(_root).TrimEnd(Path.DirectorySeparatorChar);
            Directory.CreateDirectory(_root);
        }

        public LiveConnectSession Session { get; private set; }

        public Task<LiveOperationResult> GetAsync(string path)
        {
            return GetAsync(path, CancellationToken.None);
        }

        public Task<LiveOperationResult> GetAsync(string path, CancellationToken ct)
        {
            return run(ct, () =>
            {
                string rest;
                string trimmed = path.Trim('/');
                if (trimmed == "me")
                {
                    IDictionary<string, object> emails = new ExpandoObject();
                    emails["preferred"] = Session.Account;
                    return profile(emails);
                }
                string local = resolve(path, out rest);
                if (rest == "files")
                {
                    List<object> data = Directory.EnumerateFileSystemEntries(local)
                        .Where(entry => !Path.GetFileName(entry).StartsWith("."))
                        .Select(entry => (object)item(entry)).ToList();
                    IDictionary<string, object> listing = new ExpandoObject();
                    listing["data"] = data;
                    return listing;
                }
                if (rest == "quota")
                {
                    DriveInfo drive = new DriveInfo(Path.GetPathRoot(_root));
                    IDictionary<string, object> quota = new ExpandoObject();
                    quota["quota"] = drive.TotalSize;
                    quota["available"] = drive.AvailableFreeSpace;
                    return quota;
                }
                return item(local);
            });
        }

        /// <summary>Creates the folder named by body["name"] in the folder that path names.</summary>
        public Task<LiveOperationResult> PostAsync(string path, IDictionary<string, object> body)
        {
            return run(CancellationToken.None, () =>
            {
                string rest;
                string folder = Path.Combine(resolve(path, out rest), Convert.ToString(body["name"]));
                if (Directory.Exists(folder) || File.Exists(folder))
                    throw new LiveConnectException("resource_already_exists", "The item already exists: " + folder);
                Directory.CreateDirectory(folder);
                return item(folder);
            });
        }

        /// <summary>Sets the item's description and its update time.</summary>
        public Task<LiveOperationResult> PutAsync(string path, IDictionary<string, object> body)
        {
            return run(CancellationToken.None, () =>
            {
                string rest;
                string local = resolve(path, out rest);
                IDictionary<string, object> current = item(local);
                object description;
                if (body.TryGetValue("description", out description))
                {
                    string descriptionFile = description_path(current);
                    Directory.CreateDirectory(Path.GetDirectoryName(descriptionFile));
                    File.WriteAllText(descriptionFile, Convert.ToString(description));
                }
                if (Directory.Exists(local))
                    Directory.SetLastWriteTimeUtc(local, DateTime.UtcNow);
                else
                    File.SetLastWriteTimeUtc(local, DateTime.UtcNow);
                return item(local);
            });
        }

        public Task<LiveOperationResult> DeleteAsync(string path)
        {
            return DeleteAsync(path, CancellationToken.None);
        }

        public Task<LiveOperationResult> DeleteAsync(string path, CancellationToken ct)
        {
            return run(ct, () =>
            {
                string rest;
                string local = resolve(path, out rest);
                string descriptionFile = description_path(item(local));
                if (Directory.Exists(local))
                    Directory.Delete(local, true);
                else
                    File.Delete(local);
                if (File.Exists(descriptionFile))
                    File.Delete(descriptionFile);
                return new ExpandoObject();
            });
        }

        public Task<LiveOperationResult> UploadAsync(string folderId, string fileName, Stream inputStream, OverwriteOption option)
        {
            return UploadAsync(folderId, fileName, inputStream, option, CancellationToken.None, null);
        }

        public Task<LiveOperationResult> UploadAsync(string folderId, string fileName, Stream inputStream, OverwriteOption option, CancellationToken ct, IProgress<LiveOperationProgress> progress)
        {
            return run(ct, () =>
            {
                string rest;
                string target = Path.Combine(resolve(folderId, out rest), fileName);
                long total = inputStream.CanSeek ? inputStream.Length - inputStream.Position : 0;
                if (new DriveInfo(Path.GetPathRoot(_root)).AvailableFreeSpace < total)
                    throw new LiveConnectException("resource_quota_exceeded", "Not enough space for " + fileName);
                using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write))
                {
                    byte[] buffer = new byte[81920];
                    long done = 0;
                    int read;
                    while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        done += read;
                        if (progress != null && total > 0)
                            progress.Report(new LiveOperationProgress(done * 100.0 / total));
                    }
                }
                return item(target);
            });
        }

        public Task<LiveDownloadOperationResult> DownloadAsync(string path)
        {
            return DownloadAsync(path, CancellationToken.None, null);
        }

        /// <summary>"ID/content" gives the file's bytes, and so does "ID/picture": the stand-in keeps no smaller picture.</summary>
        public Task<LiveDownloadOperationResult> DownloadAsync(string path, CancellationToken ct, IProgress<LiveOperationProgress> progress)
        {
            check(ct);
            return Task.Run(() =>
            {
                string rest;
                string local = resolve(path, out rest);
                if (!File.Exists(local))
                    throw new LiveConnectException("resource_not_found", "No such file: " + path);
                MemoryStream stream = new MemoryStream(File.ReadAllBytes(local));
                if (progress != null)
                    progress.Report(new LiveOperationProgress(100));
                return new LiveDownloadOperationResult(stream);
            }, ct);
        }

        private Task<LiveOperationResult> run(CancellationToken ct, Func<IDictionary<string, object>> operation)
        {
            check(ct);
            return Task.Run(() => new LiveOperationResult(operation()), ct);
        }

        private void check(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (Session == null || Session.Expires <= DateTimeOffset.Now)
                throw new LiveConnectException("request_token_expired", "The session has expired.");
        }

        private IDictionary<string, object> profile(IDictionary<string, object> emails)
        {
            IDictionary<string, object> me = new ExpandoObject();
            me["id"] = Session.Account;
            me["name"] = Session.Account;
            me["emails"] = emails;
            return me;
        }

        /// <summary>
        /// Gives the local path of the item that the path's first part names, and in rest what
        /// follows it ("files", "content", "picture", "quota" or nothing), in lower case.
        /// </summary>
        private string resolve(string path, out string rest)
        {
            string trimmed = path.Trim('/');
            string relative;
            if (trimmed.StartsWith(RootPath, StringComparison.OrdinalIgnoreCase))
            {
                relative = string.Empty;
                rest = trimmed.Substring(RootPath.Length).Trim('/');
            }
            else
            {
                int slash = trimmed.IndexOf('/');
                string id = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                rest = slash < 0 ? string.Empty : trimmed.Substring(slash + 1);
                if (id.StartsWith(FolderPrefix))
                    relative = Uri.UnescapeDataString(id.Substring(FolderPrefix.Length));
                else if (id.StartsWith(FilePrefix))
                    relative = Uri.UnescapeDataString(id.Substring(FilePrefix.Length));
                else
                    throw new LiveConnectException("resource_not_found", "No such item: " + path);
            }
            int query = rest.IndexOf('?');
            rest = (query < 0 ? rest : rest.Substring(0, query)).ToLowerInvariant();
            return Path.Combine(_root, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private IDictionary<string, object> item(string local)
        {
            bool isFolder = Directory.Exists(local);
            if (!isFolder && !File.Exists(local))
                throw new LiveConnectException("resource_not_found", "No such item: " + local);
            FileSystemInfo info = isFolder ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
            string relative = local.Length > _root.Length ? local.Substring(_root.Length + 1).Replace(Path.DirectorySeparatorChar, '/') : string.Empty;
            IDictionary<string, object> result = new ExpandoObject();
            result["id"] = (isFolder ? FolderPrefix : FilePrefix) + Uri.EscapeDataString(relative);
            result["name"] = relative.Length == 0 ? "SkyDrive" : info.Name;
            result["type"] = isFolder ? "folder" : "file";
            result["size"] = isFolder ? 0L : ((FileInfo)info).Length;
            string descriptionFile = description_path(result);
            result["description"] = File.Exists(descriptionFile) ? File.ReadAllText(descriptionFile) : string.Empty;
            result["created_time"] = info.CreationTimeUtc.ToString(TimeFormat, CultureInfo.InvariantCulture);
            result["updated_time"] = info.LastWriteTimeUtc.ToString(TimeFormat, CultureInfo.InvariantCulture);
            return result;
        }

        private string description_path(IDictionary<string, object> item)
        {
            return Path.Combine(_root, DescriptionFolder, (string)item["id"]);
        }
    }
}

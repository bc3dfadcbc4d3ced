// Stand-in for the maker's framework (Quantum.FrameWorkCore.FileEx.QuantumFile), which can't be had: an FTP
// client (upload, download, delete, listing) on .NET's FtpWebRequest. Paths are relative to the server's
// root folder (FtpInfo.RootFoler); remote folders are made on upload when asked.
namespace Quantum.FrameWorkCore.FileEx.QuantumFile
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Net;
    using global::Quantum.FrameWorkCore.FileEx;

#pragma warning disable SYSLIB0014 // FtpWebRequest is the FTP client .NET ships.
    public class QuantumFtp : IDisposable
    {
        private readonly FtpInfo info;
        private readonly string baseUri;

        public QuantumFtp(FtpInfo info)
        {
            this.info = info ?? throw new ArgumentNullException(nameof(info));
            var host = !string.IsNullOrWhiteSpace(info.FtpServerIP) ? info.FtpServerIP.Trim() : (info.Ip ?? string.Empty).Trim();
            if (host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(6);
            host = host.TrimEnd('/');
            if (host.Length == 0)
                throw new ArgumentException("The FTP server address is empty.", nameof(info));
            if (!host.Contains(":"))
                host += ":" + (info.Port > 0 ? info.Port : 21);
            var root = (info.RootFoler ?? string.Empty).Trim('/', '\\');
            baseUri = "ftp://" + host + "/" + (root.Length > 0 ? root + "/" : string.Empty);
        }

        /// <summary>Uploads the stream as remoteFolder/remoteName; true when the server took it.</summary>
        public bool UpLoad(Stream content, string remoteName, string remoteFolder, bool createFolder)
        {
            if (content == null)
                throw new ArgumentNullException(nameof(content));
            if (createFolder)
                MakeFolders(remoteFolder);
            if (content.CanSeek)
                content.Position = 0;
            var request = Request(Combine(remoteFolder, remoteName), WebRequestMethods.Ftp.UploadFile);
            using (var target = request.GetRequestStream())
                content.CopyTo(target);
            using (var response = (FtpWebResponse)request.GetResponse())
                return response.StatusCode == FtpStatusCode.ClosingData || response.StatusCode == FtpStatusCode.FileActionOK || response.StatusCode == FtpStatusCode.CommandOK;
        }

        /// <summary>Uploads a local file as remoteFolder/remoteName; true when the server took it.</summary>
        public bool UpLoad(string localFilePath, string remoteName, string remoteFolder, bool createFolder)
        {
            using (var file = File.OpenRead(localFilePath))
                return UpLoad(file, remoteName, remoteFolder, createFolder);
        }

        /// <summary>The remote file's content, in memory.</summary>
        public Stream DownLoad(string remoteFullPath)
        {
            return new MemoryStream(DownLoadBytes(remoteFullPath), writable: false);
        }

        /// <summary>Saves the remote file to the local path (its folder is made); true when done.</summary>
        public bool DownLoad(string remoteFullName, string localFullName)
        {
            var bytes = DownLoadBytes(remoteFullName);
            var folder = Path.GetDirectoryName(localFullName);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllBytes(localFullName, bytes);
            return true;
        }

        /// <summary>Saves remoteFolder/remoteName into localFolder under the same name.</summary>
        public bool DownLoad(string remoteFolder, string remoteName, string localFolder)
        {
            return DownLoad(remoteFolder, remoteName, localFolder, remoteName);
        }

        /// <summary>Saves remoteFolder/remoteName as localFolder/localName.</summary>
        public bool DownLoad(string remoteFolder, string remoteName, string localFolder, string localName)
        {
            return DownLoad(Combine(remoteFolder, remoteName), Path.Combine(localFolder ?? string.Empty, localName));
        }

        public byte[] DownLoadBytes(string remoteFullPath)
        {
            var request = Request(remoteFullPath, WebRequestMethods.Ftp.DownloadFile);
            using (var response = (FtpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>Deletes the remote file; false when the server refused (for example, no such file).</summary>
        public bool Delete(string remoteFullPath)
        {
            try
            {
                using (var response = (FtpWebResponse)Request(remoteFullPath, WebRequestMethods.Ftp.DeleteFile).GetResponse())
                    return response.StatusCode == FtpStatusCode.FileActionOK;
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse)
            {
                return false;
            }
        }

        public bool Delete(string remoteFolder, string fileName)
        {
            return Delete(Combine(remoteFolder, fileName));
        }

        public bool DirectoryExists(string path)
        {
            try
            {
                using (var response = (FtpWebResponse)Request(Folder(path), WebRequestMethods.Ftp.ListDirectory).GetResponse())
                    return true;
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse)
            {
                return false;
            }
        }

        public bool FileExists(string fileName)
        {
            try
            {
                using (var response = (FtpWebResponse)Request(fileName, WebRequestMethods.Ftp.GetFileSize).GetResponse())
                    return true;
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse)
            {
                return false;
            }
        }

        /// <summary>The entries of the remote folder (names only; folders are told apart where the server's listing shows it).</summary>
        public FileStruct[] GetFiles(string dir)
        {
            var list = new List<FileStruct>();
            var request = Request(Folder(dir), WebRequestMethods.Ftp.ListDirectoryDetails);
            using (var response = (FtpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var entry = ParseListLine(line);
                    if (entry != null && entry.Name != "." && entry.Name != "..")
                        list.Add(entry);
                }
            }
            return list.ToArray();
        }

        public void Dispose()
        {
            // Each call opens and closes its own connection; nothing is held between calls.
        }

        private static FileStruct ParseListLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return null;
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Unix style: "drwxr-xr-x 1 owner group size Mon dd hh:mm name with spaces"
            if (parts.Length >= 9 && (line[0] == 'd' || line[0] == '-' || line[0] == 'l'))
                return new FileStruct { IsDirectory = line[0] == 'd', Name = string.Join(" ", parts.Skip(8)) };
            // Windows style: "01-02-24  10:00AM  <DIR>  name" or "01-02-24  10:00AM  1234  name"
            if (parts.Length >= 4)
                return new FileStruct { IsDirectory = parts[2] == "<DIR>", Name = string.Join(" ", parts.Skip(3)) };
            return new FileStruct { Name = line.Trim() };
        }

        private void MakeFolders(string folder)
        {
            var path = string.Empty;
            foreach (var part in (folder ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path = path.Length == 0 ? part : path + "/" + part;
                try
                {
                    using (Request(path, WebRequestMethods.Ftp.MakeDirectory).GetResponse()) { }
                }
                catch (WebException ex) when (ex.Response is FtpWebResponse)
                {
                    // The folder is there already.
                }
            }
        }

        private static string Combine(string folder, string name)
        {
            folder = (folder ?? string.Empty).Replace('\\', '/').Trim('/');
            name = (name ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return folder.Length == 0 ? name : folder + "/" + name;
        }

        private static string Folder(string path)
        {
            var p = (path ?? string.Empty).Replace('\\', '/').Trim('/');
            return p.Length == 0 ? string.Empty : p + "/";
        }

        private FtpWebRequest Request(string path, string method)
        {
            var relative = (path ?? string.Empty).Replace('\\', '/').TrimStart('/');
            var request = (FtpWebRequest)WebRequest.Create(new Uri(baseUri + relative));
            request.Method = method;
            request.Credentials = new NetworkCredential(info.FtpUserID ?? info.UserName ?? "anonymous", info.FtpPassword ?? info.PassWord ?? string.Empty);
            request.UseBinary = true;
            request.UsePassive = true;
            request.KeepAlive = false;
            return request;
        }
    }
#pragma warning restore SYSLIB0014
}

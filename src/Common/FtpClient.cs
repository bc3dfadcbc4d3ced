using System.IO;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.FileEx.QuantumFile;
using SCM.WMS7.Proxy.ThirdParty;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// Each member opens its own QuantumFtp from ftpinfo and disposes it before returning, so no
    /// connection is held between calls and one call's failure does not affect the next.
    /// </summary>
    public class FtpClient
    {
        /// <summary>
        /// FTP客户端
        /// </summary>
        public FtpClient()
        {
            // Without an explicit FtpInfo, the server settings come from the shared configuration
            // client at construction time. Later configuration changes are not seen by an instance
            // already built.
            ftpinfo = SCMConfigrationClinet.GetInstance().GetFtpInfo();
        }

        /// <summary>
        /// FTP客户端
        /// </summary>
        public FtpClient(FtpInfo ftpinfo)
        {
            // Lets callers target a server other than the configured one.
            this.ftpinfo = ftpinfo;
        }

        /// <summary>
        /// Settable, so a later change affects every call made after it, because each call reads
        /// ftpinfo when it opens its connection.
        /// </summary>
        public FtpInfo ftpinfo { get; set; }

        /// <summary>
        /// Removes the specified remote full path.
        /// </summary>
        /// <param name="remoteFullPath">The remote full path.</param>
        public bool Delete(string remoteFullPath)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.Delete(remoteFullPath);
            }
        }

        /// <summary>
        /// 删除远端文件
        /// </summary>
        /// <param name="remoteFolder"></param>
        /// <param name="fileName"></param>
        public bool Delete(string remoteFolder, string fileName)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.Delete(remoteFolder, fileName);
            }
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="remoteName"></param>
        /// <param name="remoteFolder"></param>
        /// <returns></returns>
        public bool UpLoad(Stream fileStream, string remoteName, string remoteFolder)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                // The trailing true is passed the same way by every upload overload, so all
                // uploads behave alike on the server side.
                return quantumFtp.UpLoad(fileStream, remoteName, remoteFolder, true);
            }
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localFilePath"></param>
        /// <param name="remoteName"></param>
        /// <param name="remoteFolder"></param>
        /// <returns></returns>
        public bool UpLoad(string localFilePath, string remoteName, string remoteFolder)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.UpLoad(localFilePath, remoteName, remoteFolder, true);
            }
        }

        /// <summary>
        /// upload file
        /// </summary>
        /// <param name="localFilePath"></param>
        /// <param name="remoteFolder"></param>
        /// <returns></returns>
        public bool UpLoad(string localFilePath, string remoteFolder)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                // The remote name is the local file name without its folder, e.g. "C:\out\a.csv"
                // uploads as "a.csv" into remoteFolder.
                return quantumFtp.UpLoad(localFilePath, Path.GetFileName(localFilePath), remoteFolder, true);
            }
        }

        /// <summary>
        /// 下载FTP文件
        /// </summary>
        /// <param name="remoteFullPath">ftp full path</param>
        /// <returns>Stream</returns>
        public Stream DownLoad(string remoteFullPath)
        {
            // The returned stream is handed back from inside the using block, after which
            // quantumFtp is disposed.
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.DownLoad(remoteFullPath);
            }
        }

        /// <summary>
        /// 下载FTP文件
        /// </summary>
        /// <param name="remoteFullName">The remote full path.</param>
        /// <param name="localFullName">Name of the local file.</param>
        /// <returns></returns>
        public bool DownLoad(string remoteFullName, string localFullName)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.DownLoad(remoteFullName, localFullName);
            }
        }

        /// <summary>
        /// 下载FTP文件
        /// file saved the same name as it's name in the server
        /// </summary>
        /// <param name="remoteFolder">ftp path</param>
        /// <param name="remoteName">ftp file name</param>
        /// <param name="localFolder">down load path</param>
        /// <returns></returns>
        public bool DownLoad(string remoteFolder, string remoteName, string localFolder)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.DownLoad(remoteFolder, remoteName, localFolder);
            }
        }

        /// <summary>
        /// 下载FTP文件
        /// </summary>
        /// <param name="remoteFolder">ftp path</param>
        /// <param name="remoteName">ftp file name</param>
        /// <param name="localFolder">down load path</param>
        /// <param name="localName">local file name</param>
        /// <returns></returns>
        public bool DownLoad(string remoteFolder, string remoteName, string localFolder, string localName)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.DownLoad(remoteFolder, remoteName, localFolder, localName);
            }
        }

        /// <summary>
        /// 获取FTP文件字节流
        /// </summary>
        /// <param name="remoteFullPath"></param>
        /// <returns></returns>
        public byte[] DownLoadBytes(string remoteFullPath)
        {
            // Returns the whole remote file as a byte array in memory, so size is limited by
            // available memory.
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.DownLoadBytes(remoteFullPath);
            }
        }

        /// <summary>
        /// Directories the exists.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>
        /// As a result of this function
        /// </returns>
        public bool DirectoryExists(string path)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.DirectoryExists(path);
            }
        }

        /// <summary>
        /// 判断文件是否存在
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool FileExists(string fileName)
        {
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.FileExists(fileName);
            }
        }

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <param name="dir">The dir.</param>
        /// <returns>
        /// As a result of this function
        /// </returns>
        public FileStruct[] GetFiles(string dir)
        {
            // The listing for dir comes from a fresh connection, so it reflects the server at the
            // moment of the call only.
            using (QuantumFtp quantumFtp = new QuantumFtp(ftpinfo))
            {
                return quantumFtp.GetFiles(dir);
            }
        }
    }
}

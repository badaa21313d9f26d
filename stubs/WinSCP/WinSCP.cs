// Stand-in for the WinSCP .NET assembly, which only drives the Windows program WinSCP.exe and is not served here.
// It holds just the members that FTPsync.cs calls and does their work over FTP through FluentFTP.
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using FluentFTP;
#endregion
namespace WinSCP
{
    public enum Protocol { Ftp }

    public enum SynchronizationMode { Local }

    public enum SynchronizationCriteria { Size }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public String HostName { get; set; }
        public String UserName { get; set; }
        public String Password { get; set; }
    }

    public class TransferOptions
    {
        // KB/s
        public int SpeedLimit { get; set; }
    }

    public class TransferEventArgs : EventArgs
    {
        public String FileName { get; set; }
        public Exception Error { get; set; }
    }

    public class TransferOperationResult
    {
        private readonly List<Exception> _failures = new List<Exception>();

        public bool IsSuccess { get { return _failures.Count == 0; } }

        internal void Add(Exception error)
        {
            _failures.Add(error);
        }

        public void Check()
        {
            if (!IsSuccess)
            {
                throw _failures[0];
            }
        }
    }

    public class Session : IDisposable
    {
        private readonly FtpClient _client = new FtpClient();

        // Taken and not used: there is no WinSCP.exe to run.
        public String ExecutablePath { get; set; }

        public event EventHandler<TransferEventArgs> FileTransferred;

        public void Open(SessionOptions sessionOptions)
        {
            _client.Host = sessionOptions.HostName;
            _client.Credentials = new NetworkCredential(sessionOptions.UserName, sessionOptions.Password);
            _client.Connect();
        }

        public bool FileExists(String remotePath)
        {
            return _client.FileExists(remotePath);
        }

        // A localPath ending in a separator is a folder that takes the file under its remote name.
        public TransferOperationResult GetFiles(String remotePath, String localPath, bool remove = false, TransferOptions options = null)
        {
            // The remove argument is ignored here; in WinSCP, true deletes the remote source after
            // the transfer.
            if (localPath.EndsWith("\\") || localPath.EndsWith("/"))
            {
                localPath += Path.GetFileName(remotePath);
            }
            var result = new TransferOperationResult();
            Download(remotePath, localPath, options, result);
            return result;
        }

        // Downloads each remote file, subfolders included, that is missing locally or of another size; deletes nothing.
        public TransferOperationResult SynchronizeDirectories(SynchronizationMode mode, String localPath, String remotePath, bool removeFiles, bool mirror, SynchronizationCriteria criteria, TransferOptions options)
        {
            var result = new TransferOperationResult();
            foreach (FtpListItem item in _client.GetListing(remotePath, FtpListOption.Recursive))
            {
                String path = Path.Combine(localPath, item.FullName.Substring(remotePath.Length).TrimStart('/'));
                if (item.Type == FtpObjectType.File && !(File.Exists(path) && new FileInfo(path).Length == item.Size))
                {
                    Download(item.FullName, path, options, result);
                }
            }
            return result;
        }

        private void Download(String remotePath, String localPath, TransferOptions options, TransferOperationResult result)
        {
            _client.Config.DownloadRateLimit = options == null ? 0 : (uint)options.SpeedLimit;
            Exception error = null;
            try
            {
                if (_client.DownloadFile(localPath, remotePath) != FtpStatus.Success)
                {
                    error = new IOException("Download of " + remotePath + " failed");
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            if (error != null)
            {
                result.Add(error);
            }
            if (FileTransferred != null)
            {
                FileTransferred(this, new TransferEventArgs { FileName = remotePath, Error = error });
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}

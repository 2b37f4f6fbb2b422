/*
 * Downloads files from a remote HTTPS file system with WebClient and Basic credentials, retries
 * while the file is not yet available, and measures the transfer speed. Each attempt starts an
 * asynchronous download and blocks on an AutoResetEvent. The completion handler sets that event
 * after storing any error, and the progress handler feeds DownloadSpeedMonitor. Dispose asks
 * RemoteFileSystem to release the remote file system.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace CrossSysAgentSup
{
    public sealed class HttpsRemoteFileSystem : IRemoteFileSystem, IDisposable
    {
        #region Constants

        private const int c_maxFirstAccessAttempts = 10;
        private const int c_firstAccessAttemptsDelay = 6000; //6s

        #endregion

        #region Static

        static HttpsRemoteFileSystem()
        {
            // The callback is added to the process-wide ServicePointManager once, when the type is
            // first used. It applies to HTTPS requests made anywhere in the process, not only to
            // these downloads, and accepts a certificate only when there are no SSL policy errors.
            ServicePointManager.ServerCertificateValidationCallback +=
                new RemoteCertificateValidationCallback(
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None);
        }

        #endregion

        #region Fields

        readonly AutoResetEvent m_waitObject = new AutoResetEvent(false);
        readonly DownloadSpeedMonitor m_downloadSpeedMonitor = new DownloadSpeedMonitor();

        Exception m_downloadException;
        bool m_disposed = false;
        private ConnectionParameters m_connParams;
        private HttpsFileSystemSettings m_fsSettings;
        CredentialCache m_credentialCache;

        #endregion

        #region Constructor & Destructor

        public HttpsRemoteFileSystem(ConnectionParameters connParams, FileSystemSettings fsSettings)
        {
            if (connParams == null)
                throw new ArgumentNullException("connParams");
            if (fsSettings == null)
                throw new ArgumentNullException("fsSettings");

            m_connParams = connParams;
            // The settings must be HttpsFileSystemSettings; any other subtype makes this cast
            // throw InvalidCastException.
            m_fsSettings = (HttpsFileSystemSettings)fsSettings;

            m_credentialCache = new CredentialCache();
            // The Basic credentials are tied to the settings' URI as a prefix, and every src built
            // in DownloadFile starts with that URI.
            m_credentialCache.Add(m_fsSettings.Uri, AuthenticationSchemes.Basic.ToString(),
                                  new NetworkCredential(m_fsSettings.Login, m_fsSettings.Password));
        }

        ~HttpsRemoteFileSystem()
        {
            dispose(false);
        }

        #endregion
        
        #region IRemoteFileSystem members

        public void DownloadFile(string remotePath, string localPath, bool overwrite, int timeout)
        {
            checkDispose();

            if (String.IsNullOrEmpty(remotePath))
            {
                throw new ArgumentException("Path at remote system is empty", "remotePath");
            }

            if (String.IsNullOrEmpty(localPath))
            {
                throw new ArgumentException("Path at local system is empty", "localPath");
            }

            // An existing local file is deleted only when overwrite is set; otherwise the call
            // fails before any network access.
            if (FileUtils.IsFileExists(localPath))
            {
                if (overwrite)
                {
                    FileUtils.DeleteFile(localPath);
                }
                else
                {
                    throw new IOException("File " + localPath + " already exists");
                }
            }

            string host = m_fsSettings.Uri.ToString().TrimEnd('/');
            string src = String.Format("{0}/{1}", host, remotePath.TrimEnd('/'));
            Logger.Debug(String.Format("Downloading '{0}'->'{1}'", src, localPath));
            
            // An empty file is created at localPath before the first attempt.
            File.Create(localPath).Dispose();

            // There are at most ten attempts with a six-second pause between them. A file missing
            // on every try therefore fails after nine pauses, about 54 seconds of waiting plus the
            // attempts themselves.
            for (int retry = 0; retry < c_maxFirstAccessAttempts; retry++)
            {
                try
                {
                    // The event, the monitor and the stored error are cleared on each attempt, so
                    // nothing from a failed try carries into the next one.
                    m_waitObject.Reset();
                    m_downloadSpeedMonitor.Reset();
                    m_downloadException = null;

                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadProgressChanged += webClientOnDownloadProgressChanged;
                        wc.DownloadFileCompleted += webClientOnDownloadFileCompleted;
                        wc.Credentials = m_credentialCache;

                        // The download runs on WebClient's own thread, and the handlers below
                        // signal m_waitObject. timeout is the number of milliseconds WaitOne waits
                        // for that signal.
                        wc.DownloadFileAsync(new Uri(src), localPath);

                        if (!m_waitObject.WaitOne(timeout))
                        {
                            // The cancelled download completes with an error; its callback is waited for,
                            // so that the error is seen below.
                            wc.CancelAsync();
                            m_waitObject.WaitOne();
                        }
                    }

                    if (m_downloadException != null)
                    {
                        // Keeps the status and response of the failure, which the 404 rule below reads.
                        WebException failure = m_downloadException as WebException;
                        throw new WebException(String.Format("Unable to download file from {0}", src), m_downloadException,
                            failure == null ? WebExceptionStatus.UnknownError : failure.Status, failure == null ? null : failure.Response);
                    }

                    Logger.Debug(String.Format(
                        "HttpsRemoteFileSystem::DownloadFile successfully finished. File size: {0}, elapsed time: {1} sec",
                        m_downloadSpeedMonitor.BytesReceived, m_downloadSpeedMonitor.TotalSeconds));
                    // Success leaves the loop, and the speed monitor keeps this attempt's figures
                    // for GetDownloadSpeed.
                    break;
                }
                catch (WebException we)
                {
                    // A download cancelled at its timeout is not asked again.
                    if (we.Status == WebExceptionStatus.RequestCanceled)
                    {
                        throw;
                    }

                    // A 404, or a failure with no HTTP status such as a connect failure, is
                    // retried. Any other HTTP error status is rethrown at once, and exceptions
                    // that are not WebExceptions are never caught here.
                    if (we.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.NotFound)
                    {
                        // NOTE: We have to ignore 404's (while log file was written syncrhonous, it could haven't been written by an agent).
                        throw;
                    }

                    // On the last attempt the error goes to the caller instead of waiting again.
                    if (retry == (c_maxFirstAccessAttempts - 1))
                    {
                        throw;
                    }
                    
                    Logger.IgnoreError(we);
                    Thread.Sleep(c_firstAccessAttemptsDelay);
                }
            }
        }

        /// <summary>
        /// Returns bytes per second for the latest attempt, timed from its first progress event; it
        /// is 0 before any download.
        /// </summary>
        public long GetDownloadSpeed()
        {
            return m_downloadSpeedMonitor.GetTransferSpeed();
        }

        #endregion

        #region Event handlers

        private void webClientOnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Runs on completion, error or cancellation. The error is stored before Set, so
            // DownloadFile can read it after its wait.
            if (e.Error != null)
            {
                m_downloadException = e.Error;
            }

            if (e.Cancelled)
            {
                Logger.Debug("Downloading canceled...");
            }

            m_downloadSpeedMonitor.Stop();
            m_waitObject.Set();
        }

        private void webClientOnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The timer starts at the first progress event, not when the request is sent.
            // BytesReceived holds the running total that WebClient reports.
            if (!m_downloadSpeedMonitor.IsActive)
            {
                m_downloadSpeedMonitor.Start();
            }

            m_downloadSpeedMonitor.BytesReceived = e.BytesReceived;
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path asks the remote side to release the file system, and a failure
        /// there is logged and ignored. From the finalizer only the flag is set, and a second call
        /// does nothing more.
        /// </summary>
        private void dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        RemoteFileSystem.ReleaseRemoteFileSystem(m_connParams, m_fsSettings);
                    }
                    catch (Exception ex)
                    {
                        Logger.IgnoreError("Unable to release HTTP file system on remote server", ex);
                    }

                    m_connParams = null;
                    m_fsSettings = null;
                    m_credentialCache = null;
                    m_waitObject.Close();
                }
            }

            m_disposed = true;
        }

        /// <summary>
        /// DownloadFile calls this first, so a disposed instance throws ObjectDisposedException.
        /// </summary>
        private void checkDispose()
        {
            if (m_disposed)
            {
                throw new ObjectDisposedException(typeof(HttpsRemoteFileSystem).ToString(), "Object has been already disposed");
            }
        }

        #endregion
    }
}

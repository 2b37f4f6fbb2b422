/*
 * Gives file access to a remote Windows host by opening a network connection to its ADMIN$ share
 * in the constructor, then copying files over UNC paths built from the host name and a configured
 * dump directory. Each download resets and times a speed monitor, and GetDownloadSpeed reports the
 * rate from the last timed copy. Dispose releases the connection and clears the parameters, after
 * which DownloadFile throws ObjectDisposedException.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace CrossSysAgentSup
{
    public sealed class WNetRemoteFileSystem : ForeignMigratorCore.IRemoteFileSystem, IDisposable
    {
        private ConnectionParameters m_connParams;
        private FileSystemSettings m_fsSettings;
        private readonly DownloadSpeedMonitor m_downloadSpeedMonitor = new DownloadSpeedMonitor();
        private RemoteWinConnection m_winConnection;

        public WNetRemoteFileSystem(ConnectionParameters connParams, FileSystemSettings fsSettings)
        {
            if (connParams == null)
            {
                throw new ArgumentNullException("connParams");
            }
            if (fsSettings == null)
            {
                throw new ArgumentNullException("fsSettings");
            }

            m_connParams = connParams;
            m_fsSettings = fsSettings;

            Logger.Info(string.Format("WNetRemoteFileSystem::WNetRemoteFileSystem try connect to host {0}", connParams.m_HostName));

            // kept so that Dispose releases it
            m_winConnection = new RemoteWinConnection();

            m_winConnection.ConnectToNetworkResource(connParams.m_HostName, connParams.m_AdminLogin, PsaFactory.Psafactory.psa.DecryptPassword(connParams.m_AdminPassword), @"ADMIN$");

            Logger.Info(string.Format("WNetRemoteFileSystem::WNetRemoteFileSystem successfully connected to host {0}", connParams.m_HostName));
        }

        /// <summary>
        /// m_connParams doubles as the disposed flag, since Dispose sets it to null.
        /// </summary>
        private void CheckConnection()
        {
            if (m_connParams == null)
            {
                throw new ObjectDisposedException(null, "Connection to remote host already closed.");
            }
        }

        private string getFullRemotePath(string path)
        {
            // For host "srv", PathToDump "C:\dump" and path "a.bak", Path.Combine gives
            // "C:\dump\a.bak" and replacing ':' with '$' makes "\\srv\C$\dump\a.bak", the drive's
            // administrative share. A rooted path replaces PathToDump in Path.Combine.
            return string.Format(@"\\{0}\{1}", m_connParams.m_HostName, Path.Combine(m_fsSettings.PathToDump, path).Replace(':', '$'));
        }

        public void DownloadFile(string remotePath, string localPath, bool overwrite, int timeout)
        {
            CheckConnection();

            if (localPath == null)
            {
                throw new ArgumentNullException("localPath");
            }
            if (remotePath == null)
            {
                throw new ArgumentNullException("remotePath");
            }

            Logger.Info(string.Format("WNetRemoteFileSystem::DownloadFile begin (hostName={0}, remotePath={1}, localPath={2})",
                                           m_connParams.m_HostName, remotePath, localPath));
            // Reset comes before Start so the elapsed time covers only this copy.
            m_downloadSpeedMonitor.Reset();
            m_downloadSpeedMonitor.Start();
            File.Copy(getFullRemotePath(remotePath), localPath, overwrite);
            m_downloadSpeedMonitor.Stop();

            // File.Copy reports no byte count, so the size is read from the finished local copy.
            m_downloadSpeedMonitor.BytesReceived = new FileInfo(localPath).Length;

            Logger.Info(string.Format("WNetRemoteFileSystem::DownloadFile successfully finished. File size: {0}, elapsed time: {1} sec",
                                           m_downloadSpeedMonitor.BytesReceived, m_downloadSpeedMonitor.TotalSeconds));
        }

        public long GetDownloadSpeed()
        {
            // Reflects only the most recent DownloadFile call, because each call resets the
            // monitor.
            return m_downloadSpeedMonitor.GetTransferSpeed();
        }

        public void Dispose()
        {
            if (m_winConnection != null)
            {
                m_winConnection.Dispose();
                // Setting the field to null lets a second Dispose call skip the release.
                m_winConnection = null;
            }
            m_connParams = null;
            m_fsSettings = null;
        }
    }
}

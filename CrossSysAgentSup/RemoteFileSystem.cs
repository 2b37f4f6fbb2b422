/*
 * Obtains remote file systems through a Remoting IRemoteFileSystemProvider at the URI the
 * connection parameters give. GetFileSystemSettings asks the provider to create a file system for
 * a path, and GetRemoteFileSystem picks the local client by the settings' transport type.
 * ReleaseRemoteFileSystem hands HTTPS settings back to the provider.
 */
using System;
using System.Runtime.Remoting;
using ForeignMigratorCore;

namespace CrossSysAgentSup
{
    public sealed class RemoteFileSystem
    {
        private static IRemoteFileSystemProvider getRemoteFileSystemProvider(ConnectionParameters connParams)
        {
            // A new proxy is made on each call; the host is contacted only by the method then
            // called on it.
            return Activator.GetObject(typeof(IRemoteFileSystemProvider),
                                       connParams.GetRemotingObjectUri(typeof(IRemoteFileSystemProvider))) as
                   IRemoteFileSystemProvider;
        }

        public static FileSystemSettings GetFileSystemSettings(ConnectionParameters connParams, string path)
        {
            return getRemoteFileSystemProvider(connParams).CreateFileSystem(new FileSystemCreationArgs(connParams, path));
        }

        public static IRemoteFileSystem GetRemoteFileSystem(ConnectionParameters connParams,
                                                            FileSystemSettings fsSettings)
        {
            switch (fsSettings.TransportType)
            {
            case ConnectionParameters.TransportType.WindowsNetworking:
                return new WNetRemoteFileSystem(connParams, fsSettings);
            case ConnectionParameters.TransportType.Https:
                return new HttpsRemoteFileSystem(connParams, fsSettings);
            default:
                throw new InvalidOperationException(string.Format("Unsupported transport type '{0}'", connParams.Transport));
            }
        }

        /// <summary>
        /// Only HTTPS settings need the provider to release them. Windows networking releases
        /// nothing remotely, and any other transport throws InvalidOperationException.
        /// </summary>
        public static void ReleaseRemoteFileSystem(ConnectionParameters connParams, FileSystemSettings fsSettings)
        {
            switch (fsSettings.TransportType)
            {
            case ConnectionParameters.TransportType.Https:
                getRemoteFileSystemProvider(connParams).ReleaseFileSystem(fsSettings);
                break;
            case ConnectionParameters.TransportType.WindowsNetworking:
                break;
            default:
                throw new InvalidOperationException(string.Format("Unsupported transport type '{0}'", connParams.Transport));
            }
        }
    }
}

using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorCoreCommon.RemotingTransport;
using Cryptor = PsaFactory.Psafactory;

namespace CrossSysAgentSup
{
    public sealed class WindowsScoutProxy : IScout
    {
        private static bool s_channelCreated;

        private readonly ConnectionParameters m_connParams;

        private readonly IWindowsScout m_scout;

        public WindowsScoutProxy(ConnectionParameters connParams)
        {
            if (connParams == null)
                throw new ArgumentNullException("connParams");

            m_connParams = connParams;

            ConfigureRemoting(connParams);
            m_scout = Activator.GetObject(typeof(IWindowsScout),
                connParams.GetRemotingObjectUri(typeof(IWindowsScout))) as IWindowsScout;
        }

        public static void ConfigureRemoting(ConnectionParameters connParams)
        {
            if (s_channelCreated)
                return;

            IChannel channel = null;

            IDictionary props = new Hashtable();
            props.Add("port", 0);

            IClientChannelSinkProvider clientProvider = new BinaryClientFormatterSinkProvider();
            clientProvider.Next = new SecureClientChannelSinkProvider(
                connParams.m_sessionKey,
                connParams.m_AdminLogin,
                Cryptor.psa.DecryptPassword(connParams.m_AdminPassword)
                );

            IServerChannelSinkProvider serverProvider = null;

            switch (new Uri(connParams.m_URI).Scheme.ToLowerInvariant())
            {
            case "http":
                channel = new HttpChannel(props, clientProvider, serverProvider);
                break;
            default:
                channel = new TcpChannel(props, clientProvider, serverProvider);
                break;
            }

            if (ChannelServices.GetChannel(channel.ChannelName) == null)
            {
                ChannelServices.RegisterChannel(channel, false);
                s_channelCreated = true;
            }
        }

        #region IScout implementation

        /// <summary>
        /// MigratorCore version. Useful for some checks.
        /// </summary>
        public Version CoreVersion
        {
            get { return m_scout.CoreVersion; }
        }

        /// <summary>
        /// Deploy windows agent to remote host
        /// </summary>
        /// <param name="platformID">Platform ID to deploy agent on (ignored in windows scout).</param>
        /// <returns>True if agent successfully deployed on remote windows host.</returns>
        public bool DeployAgent(string platformID)
        {
            return true;
        }

        /// <summary>
        /// Undeploy windows agent from remote host.
        /// </summary>
        /// <param name="platformID">Platform ID to undeward (ignored in windows scout).</param>
        public void RemoveAgent(string platformID)
        {
            //NOTE: there is special action for windows platform
        }

        /// <summary>
        /// Check is agent connected.
        /// </summary>
        /// <returns>True if connection is alive.</returns>
        public bool CheckConnection()
        {
            return m_scout.CheckConnection();
        }

        /// <summary>
        /// Set parameters to scout.
        /// </summary>
        /// <param name="scoutConfig">Parameters of scout.</param>
        public void InitializeScout(MigrationParameters scoutConfig)
        {
            m_scout.InitializeScout(scoutConfig);
        }

        /// <summary>
        /// Initialize a agent with specified platform ID parameter.
        /// </summary>
        /// <param name="platformID">Agent platform identifier.</param>
        public IAgent SelectAgent(string platformID)
        {
            if (platformID == null)
                throw new ArgumentNullException("platformID");

            m_scout.InitializeInternalAgent(platformID);
            IAgent agent = Activator.GetObject(typeof (IAgent),
                m_connParams.GetRemotingObjectUri(typeof(IAgent))) as IAgent;

            //Check protocol version
            if (agent != null)
            {
				Version agentVersion = new Version();
                try
                {
                    agentVersion = agent.AgentVersion;
                }
                catch (System.Net.WebException ex)
                {
                    Logger.Error("WindowsScoutProxy::SelectAgent", ex);
                    throw new MigratorException(CSAgentLocalization.GetString("ERR_ZALNOTOR_AGENT_REM_CONN_FAILED"));
                }
                catch (Exception e)
                {
                    Logger.Warning("WindowsScoutProxy::SelectAgent Exception processed ({0})", e.ToString());
                }

            	IMigratorPlatform platform = null;
				try
				{
					platform =
						MigratorPlatformsManager.GetPlatformByID(platformID);
				}
				catch (Exception e)
				{
					Logger.Warning(String.Format("WindowsScoutProxy::SelectAgent Unable to load platform {0}", platformID));
					Logger.Warning(String.Format("WindowsScoutProxy::SelectAgent Exception processed ({0})", e.ToString()));
				}

				if (platform != null)
				{
					CrossSysAgent.CheckVersion(agentVersion, platform.AgentVersion);
				}
            }
            return agent;
        }

        /// <summary>
        /// Get detailed description of scout program and operating system settings.
        /// </summary>
        /// <returns></returns>
        public string GetHostInfo()
        {
            return m_scout.GetHostInfo();
        }

        /// <summary>
        /// Check is runned on remote host.
        /// </summary>
        /// <param name="platformID">ID of platform to check</param>
        /// <returns>True if platform exists at current operating system.</returns>
        public bool PlatformDetected(string platformID)
        {
            if (platformID == null)
                throw new ArgumentNullException("platformID");

            return m_scout.PlatformDetected(platformID);
        }

        /// <summary>
        /// Is platfrom deprecated or remains to be supported
        /// </summary>
        /// <param name="platformID"></param>
        /// <returns></returns>
        public bool PlatfromDeprecated(string platformID)
        {
            if (platformID == null)
                throw new ArgumentNullException("platformID");

            return m_scout.PlatfromDeprecated(platformID);
        }

        /// <summary>
        /// Extract log as string
        /// </summary>
        /// <param name="category">Log category</param>
        /// <returns>Log text for given log category</returns>
        public LogData[] ExtractLogText(LogCategory category)
        {
            return m_scout.ExtractLogText(category);
        }

        /// <summary>
        /// Extracts file system created on scout side.
        /// </summary>
        /// <param name="dumpDesc">Description of the remote dump</param>
        /// <returns>Remote file system instance</returns>
        public IRemoteFileSystem GetRemoteFileSystem(DumpDescription dumpDesc)
        {
            FileSystemSettings fsSettings = RemoteFileSystem.GetFileSystemSettings(dumpDesc.m_ConnectionParameters, dumpDesc.m_RemoteNativeDumpDirectory);
            return RemoteFileSystem.GetRemoteFileSystem(dumpDesc.m_ConnectionParameters, fsSettings);
        }

        public void OpenSession(Guid sessionKey)
        {
            m_scout.OpenSession(sessionKey);
        }

        public void EndSession(Guid sessionKey)
        {
            m_scout.EndSession(sessionKey);
        }

        public void RemoveDumpStorage(DumpDescription dumpDesc)
        {
            m_scout.RemoveDumpStorage(dumpDesc);
        }
        #endregion
    } //class WindowsScoutProxy
}//ns CrossSysAgentSup

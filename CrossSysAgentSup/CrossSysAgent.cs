/*
 * Connects to a remote scout over .NET Remoting, checks that its core version matches the local
 * one, and keeps the resulting proxy and its connection parameters as the current connection.
 * Deploy, connect and remove all go through the Windows path, even when the parameters name
 * another system type. deployScoutToWindowsHost checks access and credentials.
 * connectToWindowsHost builds a WindowsScoutProxy, checks the connection and version, and opens a
 * session with the parameters' session key. removeScoutFromWindowsHost reconnects and ends that
 * session. DisconnectFromScout needs a prior successful ConnectToScout and only clears the stored
 * state.
 */
using System;
using System.Reflection;
using PsaFactory;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorCoreCommon.RemotingTransport;

namespace CrossSysAgentSup
{
    /// <summary>
    /// Provides connection to scout using given connection paratemeters and dispatching of domain administration actions.
    /// </summary>
    public class CrossSysAgent
    {
        /// <summary>
        /// Scout object.
        /// </summary>
        IScout m_scout = null;
        
        /// <summary>
        /// Current scout connection parameters.
        /// </summary>
        ConnectionParameters m_connParams = null;

        /// <summary>
        /// Reports Unix while nothing is connected. Once connected it is always Windows, because
        /// ConnectToScout only succeeds through the Windows path and sets the type to Windows when
        /// it was something else.
        /// </summary>
        public ConnectionParameters.SystemType ConnectedHostType
		{
            get
            {
                if (m_connParams == null)
                    return ConnectionParameters.SystemType.Unix;
				return m_connParams.m_SystemType;
			}
		}

		/// <summary>
        /// Deploy scout.
        /// </summary>
        /// <param name="connParams">Connection parameters for scout being deployed.</param>
        /// <returns>True if scout succesfully deployed and start on remote host connected to local net.</returns>
        public bool DeployScout(ConnectionParameters connParams)
        {
            if (connParams == null)
                throw new ArgumentNullException("connParams");
              
            Logger.Info(String.Format("CrossSysAgent::DeployScout SystemType=({0}) URI=({1}) ", connParams.m_SystemType.ToString(), connParams.m_URI));

            // For a Windows host, any exception that escapes deployScoutToWindowsHost reaches the
            // caller. For any other type it is logged and ignored, so the result is just false.
            if (connParams.m_SystemType == ConnectionParameters.SystemType.Windows)
			{
				return deployScoutToWindowsHost(connParams);
			}
			else
			{
				try
				{
					// First trying windows method
					if (deployScoutToWindowsHost(connParams))
						return true;
				}
				catch (Exception e)
				{
					Logger.IgnoreError(e);
				}
			}

            // Reached only for a non-Windows type whose Windows attempt returned false or threw.
            return false;
        }

        /// <summary>
        /// Undeploy SCAA form remote host.
        /// </summary>
        public void RemoveScout(ConnectionParameters connParams)
        {
            if (connParams == null)
				throw new ArgumentNullException("connParams");
  
            Logger.Info(String.Format("CrossSysAgent::RemoveScout SystemType=({0}) URI=({1}) ", connParams.m_SystemType.ToString(), connParams.m_URI));

			// The current connection is dropped first. DisconnectFromScout only clears local
			// fields, so the remote session is ended below through a fresh connection.
			if (m_scout != null)
            {
                DisconnectFromScout();
            }
					
            // For a Windows host, a failure to reconnect or to end the session propagates. For
            // other types it is logged as a warning and RemoveScout still completes.
            if (connParams.m_SystemType == ConnectionParameters.SystemType.Windows)
			{
				removeScoutFromWindowsHost(connParams);
			}
			else
			{
                try
                {
                    Logger.Info("CrossSysAgent::RemoveScout Try to remove scout from windows host");
                    removeScoutFromWindowsHost(connParams);
                }
                catch (Exception e)
                {
                    Logger.Warning(String.Format("CrossSysAgent::RemoveScout Unable to remove scout from remote Windows host ({0}). Exception processed ({1})", connParams.m_HostName, e.ToString()));
                }
            }
			
            Logger.Debug("CrossSysAgent::RemoveScout finished");
        }

        /// <summary>
        /// Connect to scout.
        /// </summary>
        /// <param name="connParams">Connection parameters for scout being connected.</param>
        /// <returns><see cref="ForeignMigratorCore.IScout"/> interface of that scout if </returns>
        public IScout ConnectToScout(ConnectionParameters connParams)
        {
            if (connParams == null)
                throw new ArgumentNullException("connParams");
              
            Logger.Info(String.Format("CrossSysAgent::ConnectToScout SystemType ({0}), URI({1}) ", connParams.m_SystemType.ToString(), connParams.m_URI));

			//Try first windows connection
            if (connParams.m_SystemType == ConnectionParameters.SystemType.Windows)
			{
				// connectToWindowsHost returns null only when the remote connection check answers
				// false; every other failure comes out as an exception.
				m_scout = connectToWindowsHost(connParams);
			}
			else
			{
				// First trying windows method
				Logger.Info("CrossSysAgent::ConnectToScout Try to connect to windows host");
				// A non-Windows type gets the same attempt. The type change below is made on the
				// caller's own object, so later calls with the same parameters go straight to the
				// Windows branch.
				m_scout = connectToWindowsHost(connParams);
				//If windows agent found - change connection params for further calls
				if (m_scout != null)
                    connParams.m_SystemType = ConnectionParameters.SystemType.Windows;
            }

            // A null scout here means the remote connection check answered false, not that an
            // error occurred.
            if (m_scout == null)
			{
				string message = CSAgentLocalization.Format("ERR_UNABLE_CONNECT_TO_REMOTE_HOST", connParams.m_HostName);
				Logger.Debug(message);
				throw new MigratorException(message);
            }

            // The parameters are stored only after a scout was obtained, which is what
            // ConnectedHostType and DisconnectFromScout rely on.
            m_connParams = connParams;
            Logger.Debug("CrossSysAgent::ConnectToScout finished");

            return m_scout;
        }

        /// <summary>
        /// Disconnect currently connected scout.
        /// </summary>
        public void DisconnectFromScout()
        {
            Logger.Debug("CrossSysAgent::DisconnectFromScout started");

            // Both fields are set only after a successful ConnectToScout, so calling this without
            // one, or twice in a row, throws.
            if(m_scout == null || m_connParams == null)
            {
                Logger.Debug("CrossSysAgent::DisconnectFromScout Unable to disconnect from scout because scout is not connected");
                throw new InvalidOperationException("CrossSysAgent::DisconnectFromScout Unable to disconnect from scout");
            }

            // No remote call is made; the remote session stays open until
            // removeScoutFromWindowsHost ends it with the session key.
            m_scout = null;
            m_connParams = null;
            
            Logger.Debug("CrossSysAgent::DisconnectFromScout finished");
        }

        /// <summary>
        /// Constructor/
        /// </summary>
        public CrossSysAgent()
        {
        }

        /// <summary>
        /// Deploy scout to windows host.
        /// </summary>
        /// <param name="connParams">Parameters for scout deploying.</param>
        /// <returns>True if scout successfully deployed</returns>
        bool deployScoutToWindowsHost(ConnectionParameters connParams)
        {
            // In windows case we need connect to admin$ share
            Logger.Info(String.Format("CrossSysAgent::deployScoutToWindowsHost Try to deploy scout to remote Windows host ({0})", connParams.m_HostName));

            try
            {
                Logger.Debug("Connect to remote host");
                // The transport decides how access is checked. Windows networking proves it by
                // opening the ADMIN$ share, while HTTPS and any other value ask the remote
                // ICredentialsChecker.
                switch (connParams.Transport)
                {
                case ConnectionParameters.TransportType.WindowsNetworking:
                    // Throw exception for catching if bad credentials
                    using (RemoteWinConnection winConnection = new RemoteWinConnection())
                    {
                        try
                        {
                            // The stored password is decrypted just for this call. A bad login or
                            // password passes through unchanged, any other failure is wrapped as
                            // WindowsHostIsUnavailableViaWNet, and the using block disposes the
                            // connection in every case.
                            winConnection.ConnectToNetworkResource(
                                    connParams.m_HostName,
                                    connParams.m_AdminLogin,
                                    Psafactory.psa.DecryptPassword(connParams.m_AdminPassword),
                                    @"ADMIN$");
                        }
                        catch (InvalidUserLoginPasswordException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            throw new WindowsHostIsUnavailableViaWNet(ex);
                        }
                    }

                    // After the share opens, connectToWindowsHost is called only as a check: its
                    // proxy is discarded, and an exception from it ends the deploy.
                    Logger.Info(String.Format("CrossSysAgent::deployScoutToWindowsHost Successfully connected to Network Resource to remote Windows host ({0})", connParams.m_HostName));

                    // If successfully connected to remote resource - remote agent exists
                    connectToWindowsHost(connParams);
                    Logger.Info(String.Format("CrossSysAgent::deployScoutToWindowsHost Successfully connected to  Windows host ({0})", connParams.m_HostName));
                    break;
                case ConnectionParameters.TransportType.Https:
                default:
                    try
                    {
                        // Registers the client Remoting channel the first time in the process,
                        // using this session key and the decrypted credentials. Later calls return
                        // at once, so the channel keeps the credentials of the first parameters
                        // that registered it.
                        WindowsScoutProxy.ConfigureRemoting(connParams);

                        // Activator.GetObject only builds a proxy at the URI the parameters give
                        // for this interface; the host is contacted by CheckCredentials.
                        ICredentialsChecker credChecker = Activator.GetObject(typeof(ICredentialsChecker),
                                connParams.GetRemotingObjectUri(typeof(ICredentialsChecker))) as ICredentialsChecker;

                        credChecker.CheckCredentials(
                            connParams.m_AdminLogin, 
                            Psafactory.psa.DecryptPassword(connParams.m_AdminPassword));
                        
                        Logger.Info(String.Format("CrossSysAgent::deployScoutToWindowsHost credentials checked"));
                        connectToWindowsHost(connParams);
                        
                        Logger.Info(String.Format("CrossSysAgent::deployScoutToWindowsHost Successfully connected to  Windows host ({0})", connParams.m_HostName));
                    }
                    catch (MigratorException)
                    {
                        throw;
                    }
                    catch (SecureRemotingProtocolViolationException vex)
                    {
                        Logger.Debug(vex.ToString());
                        throw new MigratorException(
                            string.Format(
                                CSAgentLocalization.GetString("ERR_ZALNOTOR_AGENT_OUT_OF_DATE_ONLY_LOCAL_VERSION"),
                                Assembly.GetAssembly(typeof (IScout)).GetName().Version.ToString(2)));
                    }
                    catch (Exception ex)
                    {
                        // Any other failure of the channel setup, the credential check or the
                        // connection is wrapped as WinAgentIsNotRunningException.
                        throw new WinAgentIsNotRunningException(ex);
                    }
                    break;
                }

                return true;
            }
            catch (MigratorException me)
            {
                // MigratorExceptions, including the out-of-date ones built above, reach the
                // caller.
                Logger.Debug(String.Format("CrossSysAgent::deployScoutToWindowsHost Unable to deploy scout to remote Windows host ({0}). MigratorException ({1}) rethrown", connParams.m_HostName, me.ToString()));
                throw;
            }
            catch (Exception e)
            {
                // Every other exception ends here, so the method returns false instead of
                // throwing.
                Logger.Error(String.Format("CrossSysAgent::deployScoutToWindowsHost Unable to deploy scout to remote Windows host ({0}). Exception processed ({1}) ", connParams.m_HostName, e.ToString()));
            }

            Logger.Debug("CrossSysAgent::deployScoutToWindowsHost finished with error");
            return false;
        }

        /// <summary>
        /// Get reference on scout if it was started before.
        /// </summary>
        /// <param name="connParams">Scout connection parameters</param>
        /// <returns><see cref="ForeignMigratorCore.IScout"/> interface on scout running on connected host.</returns>
        IScout connectToWindowsHost(ConnectionParameters connParams)
        {       
            // The result is null only when CheckConnection answers false. Every exception inside,
            // including a version mismatch, is logged by the outer catch and rethrown.
            Logger.Info(String.Format("CrossSysAgent::connectToWindowsHost Try connect to ({0}) as Windows host via Remoting", connParams.m_HostName));
            try
            {
                // The proxy constructor configures Remoting and creates the IWindowsScout proxy;
                // the host is first contacted by CheckConnection.
                IScout scout = new WindowsScoutProxy(connParams);
                bool? res = null;
                try
                {
                    res = scout.CheckConnection();
                }
                catch (SecureRemotingProtocolViolationException vex)
                {
                    Logger.Debug(vex.ToString());
                    throw new MigratorException(
                        string.Format(
                            CSAgentLocalization.GetString("ERR_ZALNOTOR_AGENT_OUT_OF_DATE_ONLY_LOCAL_VERSION"),
                            Assembly.GetAssembly(typeof (IScout)).GetName().Version.ToString(2)));
                }
                catch (Exception e)
                {
                    throw new WinAgentIsNotRunningException(e);
                }

                // res stays null only if CheckConnection threw, which has already left the method,
                // so this is a test for a true answer.
                if (res != null && (bool)res)
                {
                    Logger.Info(String.Format("CrossSysAgent::connectToWindowsHost Successfully connected to ({0}) as Windows host via Remoting", connParams.m_HostName));

                    // If CoreVersion cannot be read, the version stays 0.0, so CheckVersion then
                    // throws unless the local version is also 0.0. For example, a local 3.2 is
                    // reported against remote 0.0.
                    Version scoutVersion = new Version();
                    try
                    {
                        scoutVersion = scout.CoreVersion;
                    }
                    catch (Exception exc)
                    {
                        Logger.Warning("CrossSysAgent::connectToWindowsHost Unable to obtain remote migrator core version via Remoting");
                        Logger.Error("CrossSysAgent::connectToWindowsHost Exception processed", exc);
                    }
                    Logger.Debug(String.Format("CrossSysAgent::connectToWindowsHost remote migrator core version ({0})", scoutVersion));

                    CheckVersion(scoutVersion, Assembly.GetAssembly(typeof(IScout)).GetName().Version);

                    // The session is opened only after the versions agree;
                    // removeScoutFromWindowsHost later ends it with the same session key.
                    scout.OpenSession(connParams.m_sessionKey);

                    return scout;
                }
                else
                {
                    Logger.Info(String.Format("CrossSysAgent::connectToWindowsHost Unable to connect to ({0}) as Windows host via Remoting. Connection check failed", connParams.m_HostName));
                }
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("CrossSysAgent::connectToWindowsHost Unable to connect to ({0}) as Windows host via Remoting", connParams.m_HostName), e);
                throw;
            }

            return null;
        }

        /// <summary>
        /// Disconnect from host via Remoting.
        /// </summary>
        /// <param name="connParams">Connect</param>
        void removeScoutFromWindowsHost(ConnectionParameters connParams)
        {
            Logger.Info(String.Format("CrossSysAgent::removeScoutFromWindowsHost started Host ({0})", connParams.m_HostName));

            // A fresh proxy is needed because disconnecting only cleared the stored one.
            // Reconnecting also opens a session with the key just before EndSession closes it.
            IScout scout = connectToWindowsHost(connParams);
            if (scout == null)
                throw new MigratorException(CSAgentLocalization.Format("ERR_UNABLE_CONNECT_TO_REMOTE_HOST", connParams.m_HostName));
            scout.EndSession(connParams.m_sessionKey);

            Logger.Debug("CrossSysAgent::removeScoutFromWindowsHost finished");
        }

        /// <summary>
        /// Check is localVersion supported by remoteVersion
        /// </summary>
        /// <param name="remoteVersion">Version of remote agent.</param>
        /// <param name="localVersion">Version of local agent.</param>
        public static void CheckVersion(Version remoteVersion, Version localVersion)
        {
            if (null == remoteVersion)
                throw new ArgumentNullException("remoteVersion");
            if (null == localVersion)
                throw new ArgumentNullException("localVersion");

            Logger.Info(String.Format("CrossSysAgent::CheckVersion. remoteVersion ({0}), localVersion ({1})", remoteVersion, localVersion));
            Version rVersion = new Version(remoteVersion.Major, remoteVersion.Minor);
            Version lVersion = new Version(localVersion.Major, localVersion.Minor);
            if (rVersion != lVersion)
            {
                throw new MigratorException(
                    string.Format(CSAgentLocalization.GetString("ERR_ZALNOTOR_AGENT_OUT_OF_DATE"), rVersion.ToString(2), lVersion.ToString(2)));
            }
        }
    }//class CrossSysAgent
}//ns CrossSysAgentSup

using System;
using System.Collections.Generic;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Describes one migration dump on both hosts; written as dump.data (BinaryFormatter) next to
	/// the local native dump directory and passed by value over remoting.
	/// </summary>
	[Serializable]
	public class DumpDescription
	{
		public string m_FormatID;
		public Version m_FormatVersion;
		public string m_SourcePlatformID;
		public string m_LocalNativeDumpDirectory;
		public string m_LocalNativeDumpFileName;
		public string m_LocalTransformedDumpDirectory;
		public string m_LocalTransformedDumpFileName;
		public string m_RemoteNativeDumpDirectory;
		public ConnectionParameters m_ConnectionParameters;
		public MigrationParameters m_MigrationParameters;
		public string m_NativeQuickInfo;
		public string m_AccountsInfo;
		public bool m_DeferredContentMode;
		public bool m_MssqlNativeBackupModeSupported;
		public string m_mysqlDumpBinaryPath;
		public string m_RegisteredDbServersInfo;
	}

	/// <summary>
	/// Parameters of a migration session, handed to the scout and the platform agent.
	/// </summary>
	[Serializable]
	public class MigrationParameters
	{
		public string SessionPathOnDestination { get; set; }

		/// <summary>Values set with --set-migration-parameter.</summary>
		public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
	}

	/// <summary>
	/// Connection to the agent service on the source host. The password is kept encrypted.
	/// </summary>
	[Serializable]
	public class ConnectionParameters
	{
		public enum SystemType { Windows, UNIX, Unix = UNIX }

		public enum TransportType { WindowsNetworking, Https, SSHRemoting }

		public string m_URI;
		public string m_HostName;
		public SystemType m_SystemType;
		public string m_AdminLogin;
		public string m_AdminPassword;
		public Guid m_sessionKey;

		public TransportType Transport { get; set; }

		public ConnectionParameters(Uri uri, SystemType type, string login, string password)
		{
			if (uri == null)
				throw new ArgumentNullException("uri");
			m_URI = uri.ToString();
			m_HostName = uri.Host;
			m_SystemType = type;
			m_AdminLogin = login;
			m_AdminPassword = PsaFactory.Psafactory.psa.EncryptPassword(password);
			m_sessionKey = Guid.NewGuid();
		}

		/// <summary>
		/// Each remote interface is served under its own object URI below the connection's URI.
		/// </summary>
		public string GetRemotingObjectUri(Type remoteInterface)
		{
			return m_URI.TrimEnd('/') + "/" + remoteInterface.Name;
		}
	}

	public enum AgentStatus { Initialized, DumpInProcess, Ready, Finished }

	public enum MigratorManagerState { StateUnknown, Idle, InProgress, Finished, Failed }

	public enum LogCategory { Trace, Admin }

	[Serializable]
	public class LogData
	{
		public LogCategory Category;
		public string Text;
	}

	[Serializable]
	public class FileSystemCreationArgs
	{
		public ConnectionParameters ConnectionParameters { get; private set; }
		public string Path { get; private set; }

		public FileSystemCreationArgs(ConnectionParameters connParams, string path)
		{
			ConnectionParameters = connParams;
			Path = path;
		}
	}

	[Serializable]
	public class FileSystemSettings
	{
		public ConnectionParameters.TransportType TransportType { get; private set; }
		public string PathToDump { get; private set; }

		public FileSystemSettings(ConnectionParameters.TransportType transportType, string pathToDump)
		{
			TransportType = transportType;
			PathToDump = pathToDump;
		}
	}

	[Serializable]
	public class HttpsFileSystemSettings : FileSystemSettings
	{
		public Uri Uri { get; private set; }
		public string Login { get; private set; }
		public string Password { get; private set; }

		public HttpsFileSystemSettings(string pathToDump, Uri uri, string login, string password)
			: base(ConnectionParameters.TransportType.Https, pathToDump)
		{
			Uri = uri;
			Login = login;
			Password = password;
		}
	}
}

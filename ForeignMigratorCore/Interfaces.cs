/*
 * Declares the contracts between the migration manager, the agent service on the source host, its
 * platform agents, dump transformers and remote file systems. IScout is the local side of the
 * agent service and IWindowsScout its remote object: they share most members, but deploying,
 * removing and selecting agents and opening a remote file system appear only on IScout, while
 * InitializeInternalAgent appears only on IWindowsScout. DumpDescription travels by value, so
 * methods that take one and return one hand back the updated copy.
 */
using System;

namespace ForeignMigratorCore
{
	public interface IMigratorCoreManager
	{
		void DeployScout(ConnectionParameters connParams);
		void RemoveScout();
		string GetHostInfo();
		void SelectPlatform(string platformID, MigrationParameters migrParams);
		string GetAccounts();
		void SelectAccounts(string xmlSelectedAccounts);
		void Backup(bool deleteDump, bool nodownload, bool contentTransportRsync, bool mssqlNativeBackupMode, string remoteDbServersFile);
		void DownloadDump(bool deleteDump);
		string GetIPAddressesMap();
		void SelectClient(string client);
		void SetMigrationParameter(string name, string value);
		long GetDownloadSpeed(int timeout);
	}

	public interface IStatusProducer
	{
		MigratorManagerState GetState();
		string GetStatusXml();
	}

	/// <summary>
	/// Adds a connection check to the state and status XML of IStatusProducer.
	/// </summary>
	public interface IMigratorStatusProducer : IStatusProducer
	{
		bool CheckConnection();
	}

	public interface IMigratorPlatform
	{
		string PlatformID { get; }
		string PlatformName { get; }
		string PlatformDescription { get; }
		Version AgentVersion { get; }
	}

	/// <summary>Local view of the agent service on the source host.</summary>
	public interface IScout
	{
		Version CoreVersion { get; }
		bool DeployAgent(string platformID);
		void RemoveAgent(string platformID);
		bool CheckConnection();
		void InitializeScout(MigrationParameters scoutConfig);
		IAgent SelectAgent(string platformID);
		string GetHostInfo();
		bool PlatformDetected(string platformID);
		bool PlatfromDeprecated(string platformID);
		LogData[] ExtractLogText(LogCategory category);
		IRemoteFileSystem GetRemoteFileSystem(DumpDescription dumpDesc);
		void OpenSession(Guid sessionKey);
		void EndSession(Guid sessionKey);
		void RemoveDumpStorage(DumpDescription dumpDesc);
	}

	/// <summary>The agent service's remote object.</summary>
	public interface IWindowsScout
	{
		Version CoreVersion { get; }
		bool CheckConnection();
		void InitializeScout(MigrationParameters scoutConfig);
		void InitializeInternalAgent(string platformID);
		string GetHostInfo();
		bool PlatformDetected(string platformID);
		bool PlatfromDeprecated(string platformID);
		LogData[] ExtractLogText(LogCategory category);
		void OpenSession(Guid sessionKey);
		void EndSession(Guid sessionKey);
		void RemoveDumpStorage(DumpDescription dumpDesc);
	}

	/// <summary>A platform agent running inside the agent service.</summary>
	public interface IAgent
	{
		/// <summary>
		/// The description is passed by value, so changes the agent makes reach the caller only
		/// through the returned object; callers must keep the result, not the argument.
		/// </summary>
		DumpDescription InitializeDump(DumpDescription dumpDesc);
		Version AgentVersion { get; }
		DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedObjects);
		string PlatformID { get; }
		bool Initialize(MigrationParameters param);
		AgentStatus Status { get; }
		string GetQuickInfoXml();
		string GetIPAddressesXml(string selectedObjects);
	}

	public interface IDumpTransformer
	{
		string[] GetSupportedFormats();
		void TransformDump(DumpDescription desc);
		string GetAccountsInfo(DumpDescription desc);
		string AccountsInfoToNativeFormat(DumpDescription desc);
		string TransformerDescription { get; }
	}

	/// <summary>
	/// Extends IDisposable, so whoever obtains one, for example from IScout.GetRemoteFileSystem, is
	/// expected to dispose it.
	/// </summary>
	public interface IRemoteFileSystem : IDisposable
	{
		void DownloadFile(string remotePath, string localPath, bool overwrite, int timeout);
		long GetDownloadSpeed();
	}

	/// <summary>
	/// CreateFileSystem and ReleaseFileSystem form a pair: the FileSystemSettings returned by the
	/// first is what the second takes back.
	/// </summary>
	public interface IRemoteFileSystemProvider
	{
		FileSystemSettings CreateFileSystem(FileSystemCreationArgs args);
		void ReleaseFileSystem(FileSystemSettings settings);
	}
}

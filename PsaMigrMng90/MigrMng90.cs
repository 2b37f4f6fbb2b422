/*
 * Implements the migration manager behind migrmng. Each command runs on a fresh MigrMng90, so
 * everything that must last between commands is kept in a BinaryFormatter-serialized ManagerState
 * in MigratorConfig.DumpConfigDirectory, loaded on first access and rewritten by saveState.
 * Commands build on one another: DeployScout stores the connection; SelectPlatform stores the
 * platform and parameters; GetAccounts and SelectAccounts store the dump description and the
 * selection; Backup prepares the dump on the agent; download fetches it, writes dump.data and
 * hands it to the transformer of its format. Long operations go through run, which writes
 * status.xml at each stage for GetState and GetStatusXml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using CrossSysAgentSup;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace PsaMigrMng90
{
	/// <summary>
	/// What the manager keeps between migrmng runs, in the dump's config folder.
	/// </summary>
	[Serializable]
	class ManagerState
	{
		public ConnectionParameters Connection;
		public string PlatformID;
		public MigrationParameters Parameters = new MigrationParameters();
		public string SelectedObjects;
		/// <summary>
		/// The dump description is created by dump() on first use, replaced by Backup and download,
		/// and reset by SelectPlatform.
		/// </summary>
		public DumpDescription Dump;
		/// <summary>
		/// Only Backup sets this, after the agent reports Ready. download and GetDownloadSpeed
		/// refuse to work without it.
		/// </summary>
		public bool DumpPrepared;
	}

	/// <summary>
	/// The migration manager: every migrmng command is one call on a new instance, so the state is
	/// read from and written to the dump's config folder (MigratorConfig.DumpConfigDirectory).
	/// </summary>
	public class MigrMng90 : IMigratorCoreManager, IMigratorStatusProducer
	{
		const string c_stateFile = "manager.state";
		const string c_statusFile = "status.xml";
		const string c_dumpDataFile = "dump.data";
		/// <summary>
		/// 30 minutes in milliseconds: 30 × 60 × 1000 = 1,800,000.
		/// </summary>
		const int c_downloadTimeout = 30 * 60 * 1000;

		ManagerState m_state;
		CrossSysAgent m_crossSysAgent;
		/// <summary>
		/// The connection to the scout is cached for the instance, so a command opens it at most
		/// once.
		/// </summary>
		IScout m_scout;
		string m_operation;

		static string configFile(string name)
		{
			return Path.Combine(MigratorConfig.DumpConfigDirectory, name);
		}

		ManagerState state
		{
			get
			{
				// A missing file gives an empty state, which is how the first command of a session
				// starts.
				if (m_state == null)
				{
					string file = configFile(c_stateFile);
					if (File.Exists(file))
						using (FileStream fs = File.OpenRead(file))
							m_state = (ManagerState)new BinaryFormatter().Deserialize(fs);
					else
						m_state = new ManagerState();
				}
				return m_state;
			}
		}

		void saveState()
		{
			writeAtomic(c_stateFile, fs => new BinaryFormatter().Serialize(fs, state));
		}

		static void writeAtomic(string name, Action<Stream> write)
		{
			// The config folder is created here, so the very first save of a session can write.
			Directory.CreateDirectory(MigratorConfig.DumpConfigDirectory);
			string file = configFile(name), tmp = file + ".tmp";
			using (FileStream fs = File.Create(tmp))
				write(fs);
			// The data is written to a .tmp file first and then swapped in, so a reader in another
			// process sees either the old file or the new one, never a partial file. File.Replace
			// needs an existing target, hence the Move on the first write.
			if (File.Exists(file))
				File.Replace(tmp, file, null);
			else
				File.Move(tmp, file);
		}

		void setStatus(MigratorManagerState st, string stage, string message)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("migration-status");
			root.SetAttribute("state", st.ToString());
			root.SetAttribute("operation", m_operation);
			root.SetAttribute("stage", stage);
			// Only the failed status carries a message.
			if (message != null)
				root.AppendChild(doc.CreateElement("message")).InnerText = message;
			doc.AppendChild(root);
			writeAtomic(c_statusFile, fs => doc.Save(fs));
		}

		/// <summary>The running operation has reached a stage.</summary>
		void stage(string name)
		{
			setStatus(MigratorManagerState.InProgress, name, null);
		}

		/// <summary>Runs one long operation with its status kept up to date for --get-status.</summary>
		void run(string operation, Action action)
		{
			// The operation name is set before the first status write, so every status written
			// during the run names it.
			m_operation = operation;
			stage("started");
			try
			{
				action();
				setStatus(MigratorManagerState.Finished, "finished", null);
			}
			catch (Exception ex)
			{
				// The failure is recorded with the exception's message, and the rethrow still
				// hands the exception to the caller with its stack.
				setStatus(MigratorManagerState.Failed, "failed", ex.Message);
				throw;
			}
		}

		IScout scout()
		{
			if (m_scout == null)
			{
				if (state.Connection == null)
					throw new MigratorException(PMMLocalization.GetString("ERR_SCOUT_NOT_DEPLOYED"));
				m_crossSysAgent = new CrossSysAgent();
				m_scout = m_crossSysAgent.ConnectToScout(state.Connection);
			}
			return m_scout;
		}

		IAgent selectAgent()
		{
			IScout connected = scout();
			if (state.PlatformID == null)
				throw new MigratorException(PMMLocalization.GetString("ERR_PLATFORM_NOT_SELECTED"));
			IAgent agent = connected.SelectAgent(state.PlatformID);
			// Each command gets a fresh agent proxy, so the stored parameters are handed to it
			// again every time.
			agent.Initialize(state.Parameters);
			return agent;
		}

		static IDumpTransformer transformer(DumpDescription desc)
		{
			// The transformer is found by both the format id and the format version of the
			// description.
			IDumpTransformer transformer = MigratorTransformersManager.GetTransformer(desc.m_FormatID, desc.m_FormatVersion);
			if (transformer == null)
				throw new MigratorException(PMMLocalization.GetString(PMMLocalization.ERR_UNABLE_FIND_TRANSFORMER, desc.m_FormatID, desc.m_FormatVersion));
			return transformer;
		}

		/// <summary>The description of this dump, made by the agent on first use.</summary>
		DumpDescription dump(IAgent agent)
		{
			if (state.Dump == null)
			{
				DumpDescription desc = new DumpDescription();
				desc.m_SourcePlatformID = state.PlatformID;
				desc.m_ConnectionParameters = state.Connection;
				desc.m_MigrationParameters = state.Parameters;
				// The agent fills in the description once per platform selection. The state is
				// saved by the calling command, not here.
				state.Dump = agent.InitializeDump(desc);
			}
			return state.Dump;
		}

		#region IMigratorCoreManager Members

		public void DeployScout(ConnectionParameters connParams)
		{
			run("deploy-scout", delegate
			{
				// A new CrossSysAgent does the deployment, and the connection is stored only when
				// the deployment succeeded.
				if (!new CrossSysAgent().DeployScout(connParams))
					throw new MigratorException(PMMLocalization.GetString("ERR_UNABLE_DEPLOY_SCOUT", connParams.m_HostName));
				state.Connection = connParams;
				saveState();
			});
		}

		public void RemoveScout()
		{
			if (state.Connection == null)
				throw new MigratorException(PMMLocalization.GetString("ERR_SCOUT_NOT_DEPLOYED"));
			try
			{
				new CrossSysAgent().RemoveScout(state.Connection);
			}
			catch (MigratorException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new MigratorException(PMMLocalization.GetString(PMMLocalization.ERR_CANNOT_UNISTALLPLATFORM, ex.Message), ex);
			}
		}

		public string GetHostInfo()
		{
			return scout().GetHostInfo();
		}

		public void SelectPlatform(string platformID, MigrationParameters migrParams)
		{
			// The checks run in this order: detected on the source host, not deprecated, and known
			// to this manager's platform list.
			if (platformID == null || !scout().PlatformDetected(platformID))
				throw new MigratorException(PMMLocalization.GetString("ERR_PLATFORM_NOT_DETECTED", platformID));
			if (scout().PlatfromDeprecated(platformID))
				throw new DeprecatedPlatformException(PMMLocalization.GetString("ERR_PLATFORM_DEPRECATED", platformID));
			if (MigratorPlatformsManager.GetPlatformByID(platformID) == null)
				throw new MigratorException(PMMLocalization.GetString(PMMLocalization.ERR_CANNOT_PREPARE_PLATFORMMIGRATION, platformID));

			// Stored parameters fill only the keys the new ones lack, so new values win. For
			// example, stored A=1 and B=2 with new B=3 give A=1 and B=3.
			foreach (KeyValuePair<string, string> parameter in state.Parameters.Parameters)
				if (!migrParams.Parameters.ContainsKey(parameter.Key))
					migrParams.Parameters[parameter.Key] = parameter.Value;
			scout().InitializeScout(migrParams);
			IAgent agent = scout().SelectAgent(platformID);
			if (!agent.Initialize(migrParams))
				throw new MigratorException(PMMLocalization.GetString(PMMLocalization.ERR_CANNOT_PREPARE_PLATFORMMIGRATION, platformID));

			// The state changes only after every check and the agent's initialization have
			// succeeded. A new platform drops the dump, the selection and the prepared flag of the
			// old one.
			state.PlatformID = platformID;
			state.Parameters = migrParams;
			state.Dump = null;
			state.SelectedObjects = null;
			state.DumpPrepared = false;
			saveState();
		}

		public string GetAccounts()
		{
			IAgent agent = selectAgent();
			DumpDescription desc = dump(agent);
			// The quick info is fetched on every call and saved with the description before the
			// transformer turns it into the accounts list.
			desc.m_NativeQuickInfo = agent.GetQuickInfoXml();
			saveState();
			return transformer(desc).GetAccountsInfo(desc);
		}

		public void SelectAccounts(string xmlSelectedAccounts)
		{
			DumpDescription desc = dump(selectAgent());
			desc.m_AccountsInfo = xmlSelectedAccounts;
			try
			{
				// The selection is kept in the native format of the dump's transformer, and it is
				// saved only if the conversion succeeds.
				state.SelectedObjects = transformer(desc).AccountsInfoToNativeFormat(desc);
			}
			catch (MigratorException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new MigratorException(PMMLocalization.GetString(PMMLocalization.ERR_UNABLE_TRANSFORM_ACCOUNTS, ex.Message), ex);
			}
			saveState();
		}

		/// <summary>Selects one client (with its domains) as the accounts to migrate.</summary>
		public void SelectClient(string client)
		{
			XmlDocument doc = new XmlDocument();
			// The result is migration-objects-list/client/name holding the client; InnerText
			// escapes any markup in the name.
			doc.AppendChild(doc.CreateElement("migration-objects-list"))
				.AppendChild(doc.CreateElement("client"))
				.AppendChild(doc.CreateElement("name")).InnerText = client;
			SelectAccounts(doc.OuterXml);
		}

		public string GetIPAddressesMap()
		{
			// SelectedObjects is null when no selection has been made, and it is passed to the
			// agent as it stands.
			return selectAgent().GetIPAddressesXml(state.SelectedObjects);
		}

		public void SetMigrationParameter(string name, string value)
		{
			// The change takes effect in later commands, and SelectPlatform keeps it unless its
			// own parameters set the same key.
			state.Parameters.Parameters[name] = value;
			saveState();
		}

		public void Backup(bool deleteDump, bool nodownload, bool contentTransportRsync, bool mssqlNativeBackupMode, string remoteDbServersFile)
		{
			run("backup", delegate
			{
				IAgent agent = selectAgent();
				DumpDescription desc = dump(agent);
				desc.m_AccountsInfo = desc.m_AccountsInfo ?? string.Empty;
				desc.m_DeferredContentMode = contentTransportRsync;
				desc.m_MssqlNativeBackupModeSupported = mssqlNativeBackupMode;
				// The database servers file is read on this machine, and its text travels inside
				// the description.
				desc.m_RegisteredDbServersInfo = remoteDbServersFile == null ? null : File.ReadAllText(remoteDbServersFile);
				stage("dump");
				// The agent returns the updated description, and its Status is checked only
				// afterwards.
				desc = agent.PrepareDump(desc, state.SelectedObjects);
				if (agent.Status != AgentStatus.Ready)
					throw new MigratorException(PMMLocalization.GetString(PMMLocalization.ERR_CANNOT_PREPARE_PLATFORMMIGRATION, state.PlatformID));
				state.Dump = desc;
				state.DumpPrepared = true;
				// The prepared dump is saved before any download, so after a failed or skipped
				// download a later DownloadDump still finds it.
				saveState();
				if (!nodownload)
					download(deleteDump);
			});
		}

		public void DownloadDump(bool deleteDump)
		{
			run("download", () => download(deleteDump));
		}

		public long GetDownloadSpeed(int timeout)
		{
			DumpDescription desc = preparedDump();
			// The temp file only receives the sample and is deleted in finally, whether or not the
			// download succeeds.
			string tmp = Path.GetTempFileName();
			try
			{
				using (IRemoteFileSystem fs = scout().GetRemoteFileSystem(desc))
				{
					try
					{
						// A canceled request means the timeout was reached, which is the normal
						// end of the measurement; any other WebException propagates.
						fs.DownloadFile(desc.m_LocalNativeDumpFileName, tmp, true, timeout);
					}
					catch (WebException e) when (e.Status == WebExceptionStatus.RequestCanceled)
					{
						// The transfer is measured up to the timeout.
					}
					return fs.GetDownloadSpeed();
				}
			}
			finally
			{
				File.Delete(tmp);
			}
		}

		#endregion

		DumpDescription preparedDump()
		{
			if (!state.DumpPrepared)
				throw new MigratorException(PMMLocalization.GetString("ERR_DUMP_NOT_PREPARED"));
			return state.Dump;
		}

		/// <summary>
		/// Downloads the dump file and the content files it names, writes dump.data beside the
		/// local dump folder and hands the dump to the transformer of its format.
		/// </summary>
		void download(bool deleteDump)
		{
			DumpDescription desc = preparedDump();
			stage("download");
			// The local folders are always dump/ and transformed/ under the config folder, and
			// dump.data goes into the config folder itself.
			desc.m_LocalNativeDumpDirectory = Path.Combine(MigratorConfig.DumpConfigDirectory, "dump");
			desc.m_LocalTransformedDumpDirectory = Path.Combine(MigratorConfig.DumpConfigDirectory, "transformed");
			Directory.CreateDirectory(desc.m_LocalNativeDumpDirectory);
			Directory.CreateDirectory(desc.m_LocalTransformedDumpDirectory);

			using (IRemoteFileSystem fs = scout().GetRemoteFileSystem(desc))
			{
				string dumpFile = Path.Combine(desc.m_LocalNativeDumpDirectory, desc.m_LocalNativeDumpFileName);
				fs.DownloadFile(desc.m_LocalNativeDumpFileName, dumpFile, true, c_downloadTimeout);
				// A legacy dump is one archive; an XML dump names its content files.
				foreach (string file in Path.GetExtension(dumpFile) == ".xml" ? contentFiles(dumpFile) : new string[0])
				{
					string local = Path.Combine(desc.m_LocalNativeDumpDirectory, file);
					Directory.CreateDirectory(Path.GetDirectoryName(local));
					// Each content file keeps its relative path, both on the remote side and under
					// the local dump folder.
					fs.DownloadFile(file, local, true, c_downloadTimeout);
				}
			}
			// The remote storage is removed only after every file has been downloaded, and before
			// the transform runs.
			if (deleteDump)
				scout().RemoveDumpStorage(desc);

			stage("transform");
			// dump.data describes the downloaded native dump as it stands before the transform.
			using (FileStream fs = File.Create(Path.Combine(Path.GetDirectoryName(desc.m_LocalNativeDumpDirectory), c_dumpDataFile)))
				new BinaryFormatter().Serialize(fs, desc);
			// The transformer may change the description (format id, folders, file name, as
			// LegacyTransformTests shows), and the changed description is what gets stored.
			transformer(desc).TransformDump(desc);
			state.Dump = desc;
			saveState();
			Logger.Info(string.Format("Dump is ready: {0}", Path.Combine(desc.m_LocalTransformedDumpDirectory, desc.m_LocalTransformedDumpFileName)));
		}

		/// <summary>
		/// The content files a dump XML names (content-file elements, each relative to the folder
		/// registered for its site, the path attribute of the domain or site it belongs to), relative
		/// to the dump folder.
		/// </summary>
		static IEnumerable<string> contentFiles(string dumpFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(dumpFile);
			List<string> files = new List<string>();
			foreach (XmlElement file in doc.SelectNodes("//content-file"))
			{
				// A union is in document order, so [last()] picks the innermost domain or site
				// ancestor that has a path.
				XmlElement owner = (XmlElement)file.SelectSingleNode("(ancestor::domain[@path] | ancestor::site[@path])[last()]");
				List<string> parts = new List<string>();
				// For example, a path of sites/a and a file of ../b/./c.txt split into sites, a,
				// .., b, ., c.txt, which reduces to sites/b/c.txt. Empty parts from doubled or
				// leading slashes are skipped.
				foreach (string part in ((owner == null ? "" : owner.GetAttribute("path")) + "/" + file.InnerText).Split('/', '\\'))
				{
					if (part == "..")
						parts.RemoveAt(parts.Count - 1);
					else if (part.Length != 0 && part != ".")
						parts.Add(part);
				}
				string path = string.Join("/", parts.ToArray());
				// A file named twice is listed once, at its first position.
				if (!files.Contains(path))
					files.Add(path);
			}
			return files;
		}

		#region IMigratorStatusProducer Members

		public MigratorManagerState GetState()
		{
			// The state attribute of status.xml is read, and with no status file it is Idle.
			return (MigratorManagerState)Enum.Parse(typeof(MigratorManagerState), statusDocument().DocumentElement.GetAttribute("state"));
		}

		public string GetStatusXml()
		{
			return statusDocument().OuterXml;
		}

		public bool CheckConnection()
		{
			// This always reports true, without contacting the agent.
			return true;
		}

		#endregion

		static XmlDocument statusDocument()
		{
			XmlDocument doc = new XmlDocument();
			string file = configFile(c_statusFile);
			if (File.Exists(file))
				doc.Load(file);
			else
				doc.LoadXml("<migration-status state=\"Idle\"/>");
			return doc;
		}
	}
}

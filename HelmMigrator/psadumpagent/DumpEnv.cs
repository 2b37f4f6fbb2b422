using System;
using System.IO;
using psadumpschema;

namespace psadumpagent
{
	public enum DumpMailContentMode { NONE, FULL }

	/// <summary>
	/// What a dump includes and where it goes.
	/// </summary>
	public class DumpParams
	{
		/// <summary>
		/// The folder the dump is written to.
		/// </summary>
		public string m_sessionPath;
		public bool m_dumpDomainContent = true;
		public bool m_dumpMailContent = true;
		public bool m_dumpDBContent = true;
		public bool m_dumpSkinContent = true;
		public DumpMailContentMode m_dumpMailContentMode = DumpMailContentMode.FULL;
		public string m_backupOwnerGuid;
		public string m_backupOwnerType;
		public string m_backupProfileName;

		/// <summary>
		/// Only the configuration is dumped, no content.
		/// </summary>
		public bool ConfigurationOnly { get; set; }
	}

	/// <summary>
	/// What the structure of the panel and the dump agent share: the dump parameters.
	/// </summary>
	public abstract class CommonEnv
	{
		protected DumpParams m_params;
	}

	/// <summary>
	/// The environment of one dump: its parameters, the panel's structure, the agent that dumps the
	/// panel's objects and the repository (session folder) the files go to.
	/// </summary>
	public abstract class DumpEnv : CommonEnv
	{
		/// <summary>
		/// The backup owner a platform's environment takes when the parameters name none: the
		/// administrator, whose guid is left empty.
		/// </summary>
		protected static readonly string defaultBackupOwnerGuid = "";
		protected static readonly string defaultBackupOwnerType = "server";
		protected static readonly string defaultBackupProfileName = "migration";

		protected DumpEnv(DumpParams _params)
		{
			init(_params);
		}

		protected abstract PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator);

		protected abstract PsaStructure getPsaStructure();

		/// <summary>
		/// Takes the parameters; a platform's environment adjusts them here.
		/// </summary>
		protected virtual void init(DumpParams _params)
		{
			if (_params == null)
			{
				throw new ArgumentNullException("_params");
			}
			m_params = _params;
		}

		/// <summary>
		/// Puts a file into the session folder as dstPath\dstName, replacing an older one.
		/// </summary>
		public virtual void AddFileToRepository(string fileName, string dstPath, string dstName)
		{
			string dir = Path.Combine(m_params.m_sessionPath, dstPath);
			Directory.CreateDirectory(dir);
			File.Copy(fileName, Path.Combine(dir, dstName), true);
		}

		internal PsaDumpagent CreateDumpagent(FileNameStructureCreator fsCreator)
		{
			return getPsaDumpagent(fsCreator);
		}

		internal PsaStructure CreateStructure()
		{
			return getPsaStructure();
		}
	}
}

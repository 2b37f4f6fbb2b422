using System;
using psadumpagent;
using psadumpschema;
using Helm3;
using System.IO.Pipes;
using System.IO;
using System.Security.Principal;
using ForeignMigratorCore.Logger;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// This subclass overrides some base's methods that hardcode dumping paths.
	/// </summary>
	public class HelmDumpEnv : DumpEnv
	{
		public HelmDumpEnv(DumpParams _params)
			: base(_params)
		{
			// The base constructor already received _params, but init runs again here so these
			// overrides apply.
			init(_params);
		}

		protected override PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator)
		{
			return new HelmDumpAgent(this, fsCreator);
		}

		protected override PsaStructure getPsaStructure()
		{
			HelmStructure psaStructure = new HelmStructure(this);
			psaStructure.Init();
			return psaStructure;
		}

		protected override void init(DumpParams _params)
		{
			if (_params == null)
			{
				throw new ArgumentNullException("_params");
			}
			m_params = _params;
			// ConfigurationOnly dump. set appropriate params
			if (m_params.ConfigurationOnly)
			{
				// A configuration-only dump turns off all content dumping before the mail mode
				// check below, so the mail mode also becomes NONE.
				m_params.m_dumpDomainContent = m_params.m_dumpMailContent = m_params.m_dumpDBContent = false;
				m_params.m_dumpSkinContent = false;
			}
			// set MailContentDumpMode to NONE
			if (!m_params.m_dumpMailContent)
				m_params.m_dumpMailContentMode = DumpMailContentMode.NONE;
			// global/default command-line properties processing
			if (String.IsNullOrEmpty(m_params.m_backupOwnerGuid))
			{
				m_params.m_backupOwnerGuid = defaultBackupOwnerGuid;
			}
			if (String.IsNullOrEmpty(m_params.m_backupOwnerType))
			{
				m_params.m_backupOwnerType = defaultBackupOwnerType;
			}
			if (String.IsNullOrEmpty(m_params.m_backupProfileName))
			{
				m_params.m_backupProfileName = defaultBackupProfileName;
			}
		}

		/// <summary>
		/// Simply copy the file to repository, no need for hardlinking here.
		/// </summary>
		public override void AddFileToRepository(string fileName, string dstPath, string dstName)
		{
			File.Copy(fileName, Path.Combine(Path.Combine(m_params.m_sessionPath, dstPath), dstName), true);
		}
	}
}

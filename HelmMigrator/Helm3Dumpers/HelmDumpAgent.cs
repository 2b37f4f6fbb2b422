/*
 * Dump agent that HelmDumpEnv.getPsaDumpagent creates. Every override here except dumpAdmin throws
 * NotSupportedException, so any call for the version, format, agent name, resellers, clients,
 * domains, server settings, the mail-content wait, or suspend/unsuspend fails at once. dumpAdmin
 * accepts the call and does nothing.
 */
using System;
using psadumpschema;
using psadumpagent;
using ForeignMigratorCore.Logger;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// This subclass overrides some base's methods that dump Zalnotor configuration through its API.
	/// </summary>
	public class HelmDumpAgent : PsaDumpagent
	{
		/// <summary>
		/// Passes the environment and file-name creator straight to the base; no state of its own.
		/// </summary>
		public HelmDumpAgent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
		  : base (dumpEnv, fsCreator)
		{
		}

		public override string getDumpVersion()
		{
			throw new NotSupportedException();
		}

		public override string getDumpFormat()
		{
			throw new NotSupportedException();
		}

		public override string getAgentName()
		{
			throw new NotSupportedException();
		}
		
		/// <summary>
		/// Empty body that does not call the base, so the passed Admin is not filled in by this
		/// agent.
		/// </summary>
		public override void dumpAdmin(Admin admin)
		{
		}

		public override Reseller[] dumpResellers(string[] resellerLogins)
		{
			throw new NotSupportedException();
		}

		public override Client[] dumpClients(string[] clientLogins)
		{
			throw new NotSupportedException();
		}
		
		public override Domain[] dumpDomains(string[] domainNames, IDomainOwner schemaOwner)
		{
			throw new NotSupportedException();
		}

		public override void dumpServerSettings(MigrationDump dump)
		{
			throw new NotSupportedException();
		}
		
		public override void WaitForMailContentSave()
		{
			throw new NotSupportedException();
		}

		public override void suspendDomain(string domainName)
		{
			throw new NotSupportedException();
		}

		public override void unsuspendDomain()
		{
			throw new NotSupportedException();
		}
	}
}

using psadumpschema;

namespace psadumpagent
{
	/// <summary>
	/// Dumps the panel's objects into the dump's object model.
	/// </summary>
	public abstract class PsaDumpagent
	{
		protected PsaDumpagent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
		{
			DumpEnv = dumpEnv;
			FsCreator = fsCreator;
		}

		protected DumpEnv DumpEnv { get; private set; }
		protected FileNameStructureCreator FsCreator { get; private set; }

		public abstract string getDumpVersion();
		public abstract string getDumpFormat();
		public abstract string getAgentName();
		/// <summary>
		/// Adds to the admin what the agent dumps of the administrator itself.
		/// </summary>
		public abstract void dumpAdmin(Admin admin);
		public abstract Reseller[] dumpResellers(string[] resellerLogins);
		public abstract Client[] dumpClients(string[] clientLogins);
		public abstract Domain[] dumpDomains(string[] domainNames, IDomainOwner schemaOwner);
		public abstract void dumpServerSettings(MigrationDump dump);
		public abstract void WaitForMailContentSave();
		public abstract void suspendDomain(string domainName);
		public abstract void unsuspendDomain();
	}
}

/*
 * Declares what a platform must answer about the panel being dumped: which resellers, clients and
 * domains exist, how they are found by login, name or id, who owns each, and their guids, IP
 * addresses and hosting. The class only keeps the environment; every query is abstract.
 * DumpEnv.CreateStructure hands out an instance, and MigrationDumpSerializer asks it for
 * GetAdminGuid when the dump parameters give no owner guid.
 */
using System.Collections.Generic;

namespace psadumpagent
{
	/// <summary>
	/// The accounts and domains of the panel being dumped, as a platform sees them.
	/// </summary>
	public abstract class PsaStructure
	{
		/// <summary>
		/// Any CommonEnv is accepted, so a DumpEnv can pass itself here.
		/// </summary>
		protected PsaStructure(CommonEnv env)
		{
			Env = env;
		}

		protected CommonEnv Env { get; private set; }

		public abstract string[] GetResellers();
		public abstract string[] GetResellersFromId(string[] ids, out string[] missedIds);
		public abstract string[] GetClients(string ownerLogin);
		public abstract string[] GetClientsFromId(string[] ids, out string[] missedIds);
		public abstract string GetAccountNameFromId(string accountId);
		public abstract string GetAccountParentId(string accountLogin);
		public abstract bool IsAdmin(string accountLogin);
		public abstract bool IsClient(string accountLogin);
		public abstract bool IsReseller(string accountLogin);
		public abstract string[] GetDomains(string ownerLogin);
		public abstract string[] GetDomainsFromId(string[] ids, out string[] missedIds);
		public abstract string GetDomainId(string domainName);
		public abstract string GetDomainAscName(string domainName);
		public abstract string GetAdminId();
		/// <summary>
		/// Its result becomes the owner-guid attribute of the dump's root element whenever
		/// DumpParams.m_backupOwnerGuid is null or empty.
		/// </summary>
		public abstract string GetAdminGuid();
		public abstract string[] GetAdminClients();
		public abstract string[] GetAdminDomains();
		public abstract string[] GetAllAccounts();
		public abstract string[] GetAllDomains();
		public abstract string GetAccountGuid(string accountLogin);
		public abstract string GetAccountId(string accountLogin);
		public abstract string GetDomainGuid(string domainName);
		public abstract string[] GetAccountIps(string accountLogin);
		public abstract string GetAccountIpType(string accountLogin, string ipAddress);
		public abstract IList<string> GetDomainIps(string domainName);
		public abstract bool IsDomainWithHosting(string domainName);
		public abstract string GetDomainOwnerId(string domainName);
		public abstract IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName);
		public abstract List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains);
	}
}

/*
 * Answers the structure queries the base dumper makes about accounts, domains, IPs and vhosts.
 * HelmDumpEnv.getPsaStructure constructs it and then calls Init before handing it out.
 * GetAdminGuid is the only override that returns a value: Const.EmptyId. Every other override
 * throws NotSupportedException, so any caller reaching them gets that exception.
 */
using System;
using System.Collections.Generic;
using psadumpagent;
using ForeignMigratorCore.Logger;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// This subclass overrides some base's methods that operate with Zalnotor configuration through its API.
	/// </summary>
	public class HelmStructure : PsaStructure
	{
		public HelmStructure(CommonEnv env)
			: base(env)
		{
		}

		/// <summary>
		/// Empty, but getPsaStructure calls it after construction. Any setup added here runs before
		/// the object is used.
		/// </summary>
		public void Init()
		{
		}

		#region Account Methods
		
		/// <summary>
		/// Each account query in this region throws, so listing or resolving resellers and clients
		/// through this class is not possible.
		/// </summary>
		public override string[] GetResellers()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// The out parameter is never assigned because the method throws before returning.
		/// </summary>
		public override string[] GetResellersFromId(string[] ids, out string[] missedIds)
		{
			throw new NotSupportedException();
		}
		
		public override string[] GetClients(string ownerLogin)
		{
			throw new NotSupportedException();
		}

		public override string[] GetClientsFromId(string[] ids, out string[] missedIds)
		{
			throw new NotSupportedException();
		}

		public override string GetAccountNameFromId(string accountId)
		{
			throw new NotSupportedException();
		}

		public override string GetAccountParentId(string accountLogin)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// IsAdmin, IsClient and IsReseller all throw, so no role check can be answered for any
		/// login.
		/// </summary>
		public override bool IsAdmin(string accountLogin)
		{
			throw new NotSupportedException();
		}

		public override bool IsClient(string accountLogin)
		{
			throw new NotSupportedException();
		}

		public override bool IsReseller(string accountLogin)
		{
			throw new NotSupportedException();
		}

		#endregion


		#region Domain methods

		/// <summary>
		/// Domain listing and name or id lookups in this region throw in the same way as the
		/// account queries.
		/// </summary>
		public override string[] GetDomains(string ownerLogin)
		{
			throw new NotSupportedException();
		}

		public override string[] GetDomainsFromId(string[] ids, out string[] missedIds)
		{
			throw new NotSupportedException();
		}

		public override string GetDomainId(string domainName)
		{
			throw new NotSupportedException();
		}

		public override string GetDomainAscName(string domainName)
		{
			throw new NotSupportedException();
		}

		#endregion

		#region Other methods
			
		/// <summary>
		/// Throws, while GetAdminGuid below returns a value, so admin identity is available only as
		/// the GUID.
		/// </summary>
		public override string GetAdminId()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns Const.EmptyId instead of throwing, so base code that asks for the admin GUID
		/// gets a string back.
		/// </summary>
		public override string GetAdminGuid()
		{
			// actual value doesnot matter that much, we have seen it empty,
			// so keep it in sync with default ones

			return Const.EmptyId;
		}

		public override string[] GetAdminClients()
		{
			throw new NotSupportedException();
		}

		public override string[] GetAdminDomains()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Whole-server listings of accounts and domains are not provided either.
		/// </summary>
		public override string[] GetAllAccounts()
		{
			throw new NotSupportedException();
		}

		public override string[] GetAllDomains()
		{
			throw new NotSupportedException();
		}

		public override string GetAccountGuid(string accountLogin)
		{
			throw new NotSupportedException();
		}

		public override string GetAccountId(string accountLogin)
		{
			throw new NotSupportedException();
		}

		public override string GetDomainGuid(string domainName)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// IP queries for accounts and domains throw, so no IP data comes from this class.
		/// </summary>
		public override string[] GetAccountIps(string accountLogin)
		{
			throw new NotSupportedException();
		}

		public override string GetAccountIpType(string accountLogin, string ipAddress)
		{
			throw new NotSupportedException();
		}

		public override IList<string> GetDomainIps(string domainName)
		{
			throw new NotSupportedException();
		}

		public override bool IsDomainWithHosting(string domainName)
		{
			throw new NotSupportedException();
		}

		public override string GetDomainOwnerId(string domainName)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Vhost queries, including the error-document check, throw like the rest.
		/// </summary>
		public override IList<string> GetSubscriptionInternalVhosts(string domainName, bool ascName)
		{
			throw new NotSupportedException();
		}

		public override List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> selectedDomains)
		{
			throw new NotSupportedException();
		}
		#endregion
	}
}

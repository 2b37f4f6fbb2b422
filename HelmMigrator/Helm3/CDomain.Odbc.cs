/*
 * Loads domain rows and their NS host names from the Helm database over ODBC, and checks the
 * syntax of zone names. Each search helper builds a SELECT with columns aliased to domain_id,
 * name, ServicesPackageId and status, then passes it to SearchDomainsByQuery. That method turns
 * each row into a CDomain and closes the reader in a finally block, even when reading fails.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Helm3
{
	internal class CDomain : DomainBase
	{
		#region Constructors
		public CDomain(int id, string name, int subscriptionId, DomainStatus domainStatus)
		{
			m_Id = id;
			// The package id read from ServicesPackageId is stored here as the subscription id.
			m_SubscriptionId = subscriptionId;
			DomainName = name;
			m_DomainStatus = domainStatus;
		}
		#endregion

		#region Public Functions

		#region Helpers
		public static IList<CDomain> SearchByPackage(int packageId)
		{
			string query = "SELECT domains.domain_id, mainname.domain_name AS name, domains.ServicesPackageId, domains.status" +
				" FROM domains" +
				" INNER JOIN domain_names AS mainname ON (domains.domain_id = mainname.domain_id)" +
				" WHERE domains.ServicesPackageId = " + packageId.ToString(CultureInfo.InvariantCulture);
			return SearchDomainsByQuery(query);
		}

		public static IList<CDomain> SearchByServer(int serverId)
		{
			// The server is reached through service_package_instances, so a domain is returned
			// when its package has an instance on serverId.
			string query = "SELECT domains.domain_id, mainname.domain_name AS name, domains.ServicesPackageId, domains.status" +
				" FROM domains" +
				" INNER JOIN service_package_instances"+
				"	 ON (service_package_instances.service_package_id = domains.ServicesPackageId)"+
				" INNER JOIN domain_names AS mainname ON (domains.domain_id = mainname.domain_id)" +
				" WHERE service_package_instances.server_id = " + serverId.ToString(CultureInfo.InvariantCulture);
			return SearchDomainsByQuery(query);
		}


		public static IList<CNameServer> SearchNameServers(int domainId)
		{
			List<CNameServer> result = new List<CNameServer>();
			OdbcDataReaderRef dataReader = null;
			try
			{
				string query = "SELECT domain_ns_records.hostname" +
					" FROM domain_ns_records"+
					" WHERE domain_ns_records.domain_id = " + domainId.ToString(CultureInfo.InvariantCulture);

				dataReader = SysContext.ExecQuery(query);
				while(dataReader.Read())
				{
					string name = GetValue<string>(dataReader, "hostname");
					result.Add(new CNameServer(name));
				}
			}
			finally
			{
				if (dataReader != null)
				{
					dataReader.Close();
				}
			}
			return result;
		}

		/// <summary>
		/// Any query passed here must return the four aliased columns read below. The status
		/// integer is cast straight to DomainStatus, so 0, 1 and 2 become Active, Disabled and
		/// PendingPayment.
		/// </summary>
		protected static IList<CDomain> SearchDomainsByQuery(string query)
		{
			List<CDomain> result = new List<CDomain>();

			OdbcDataReaderRef dataReader = null;
			try
			{
				dataReader = SysContext.ExecQuery(query);
				while(dataReader.Read())
				{
					int id = GetValue<int>(dataReader, "domain_id");
					string name = GetValue<string>(dataReader, "name");
					int packageId = GetValue<int>(dataReader, "ServicesPackageId");
					int status = GetValue<int>(dataReader, "status");
					DomainStatus domainStatus = (DomainStatus)status;
					result.Add(new CDomain(id, name, packageId,domainStatus));
				}
			}
			finally
			{
				if (dataReader != null)
				{
					dataReader.Close();
				}
			}

			return result;
		}
		#endregion
		#region IsZoneValid
		public static bool IsZoneValid(string zone)
		{
			int a_cnt;
			int dotCount;

			if (zone == null || zone.Length == 0)
			{
				return false;
			}

			dotCount = 0;
			bool isValid = true;
			// Scans right to left. Until the first dot, each character must be a dot or a letter,
			// digit or underscore; after it, only the general domain-character test applies, and a
			// failure of either test ends the loop. For "example.com", "com" passes the first
			// test, the dot makes dotCount 1, and "example" takes the second test.
			for (a_cnt = zone.Length - 1; a_cnt >= 0 && isValid; a_cnt -= 1)
			{
				if(dotCount == 0 && zone[a_cnt] != '.' && !DotnetStringHelper.IsGeneralLetterOrNumberOrUnderscoreChar(zone[a_cnt]))
				{
					isValid = false;
					break;
				}
				isValid = DotnetStringHelper.IsGeneralDomainCharValid(zone[a_cnt]);
				if (zone[a_cnt] == '.')
				{
					dotCount++;
				}
			}
			// A name with no dot, such as "localhost", or one starting with a dot, such as ".com",
			// is rejected.
			if(dotCount == 0 || zone[0] == '.')
			{
				return false;
			}
			return isValid;
		}
		#endregion

		#endregion
	}
}

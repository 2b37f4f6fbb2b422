// Stand-in for Helm's COM server objects, by their ProgIDs (HELM.*), with the methods the Helm3 classes
// call. Arguments come by position as those classes pass them; an argument slot whose column the callers do
// not tell (null below) must stay open. Searches answer with an ADO recordset of the matching rows of the
// Helm data file (HelmData.cs), the other methods with a value.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using ADODB;

namespace HelmComStandIn
{
	[ComVisible(true), ProgId("HELM.CUser")]
	public class CUser
	{
		public Recordset SearchEx(string accountNumber, int accountType, string resellerAccountNumber) =>
			HelmData.Search("User", "AccountNumber", accountNumber, "AccountType", accountType, "ResellerAccountNumber", resellerAccountNumber);
	}

	[ComVisible(true), ProgId("HELM.CPlan")]
	public class CPlan
	{
		/// <param name="resellerPlan">1 reseller plans (the administrator's), 0 hosting plans (a reseller's).</param>
		public Recordset SearchEx(int planId, string accountNumber, int resellerPlan) =>
			HelmData.Search("Plan", "PlanId", planId, "AccountNumber", accountNumber, "ResellerPlan", resellerPlan);
	}

	[ComVisible(true), ProgId("HELM.CPackage")]
	public class CPackage
	{
		/// <summary>The last six arguments are the package's DNS, web, FTP, mail, statistics and database resources.</summary>
		public Recordset SearchEx(int packageId, string accountNumber, string arg3, string arg4, int arg5, int arg6,
			int dnsResourceId, int webResourceId, int ftpResourceId, int mailResourceId, int statsResourceId, int dbResourceId) =>
			HelmData.Search("Package", "PackageId", packageId, "AccountNumber", accountNumber, null, arg3, null, arg4, null, arg5, null, arg6,
				"DNSResourceId", dnsResourceId, "WebResourceId", webResourceId, "FTPResourceId", ftpResourceId,
				"MailResourceId", mailResourceId, "StatsResourceId", statsResourceId, "DBResourceId", dbResourceId);
	}

	[ComVisible(true), ProgId("HELM.CDomain")]
	public class CDomain
	{
		public Recordset SearchEx(int domainId, string domainName, string arg3, string arg4, int packageId) =>
			HelmData.Search("Domain", "DomainId", domainId, "DomainName", domainName, null, arg3, null, arg4, "PackageId", packageId);
	}

	[ComVisible(true), ProgId("HELM.CDomainProperty")]
	public class CDomainProperty
	{
		/// <summary>The property's value, null when the domain has none.</summary>
		public string SearchEx(int domainId, string propertyName) =>
			(string) HelmData.Value(HelmData.Rows("DomainProperty", "DomainId", domainId, "PropertyName", propertyName), "PropertyValue",
				string.Format("Property {0} of domain #{1}", propertyName, domainId));
	}

	[ComVisible(true), ProgId("HELM.CWebSite")]
	public class CWebSite
	{
		/// <summary>
		/// The address the domain's site is bound to: the dedicated address given to the domain, else the
		/// WebServerIP property of the web service serving the domain; null when neither is there.
		/// </summary>
		public string GetWebSiteIPEx(int domainId)
		{
			List<DataRow> dedicated = HelmData.Rows("IP", "StaticIP", true, "StaticIPDomainId", domainId);
			if (dedicated.Count > 0)
				return (string) dedicated[0]["IPAddress"];
			DataRow web = HelmData.Rows("Service", "ServiceTypeId", 3).FirstOrDefault(service => HelmData.ServesDomain(service, domainId));
			return web == null ? null : (string) HelmData.Value(HelmData.Rows("ServiceProperty", "ServiceId", web["ServiceId"], "ServicePropertyName", "WebServerIP"),
				"ServicePropertyValue", "WebServerIP of service #" + web["ServiceId"]);
		}

		/// <summary>
		/// Helm reads the site's settings from the web server into the domain's properties here; the data file
		/// holds those properties already, so only the domain is checked.
		/// </summary>
		public void GetSiteConfigurationEx(int domainId, string section)
		{
			if (HelmData.Rows("Domain", "DomainId", domainId).Count == 0)
				throw new ArgumentException(string.Format("Domain #{0} not found.", domainId));
		}
	}

	[ComVisible(true), ProgId("HELM.CDomainAlias")]
	public class CDomainAlias
	{
		public Recordset SearchEx(int domainAliasId, int domainId, string aliasName) =>
			HelmData.Search("DomainAlias", "DomainAliasId", domainAliasId, "DomainId", domainId, "AliasName", aliasName);
	}

	[ComVisible(true), ProgId("HELM.CSubDomain")]
	public class CSubDomain
	{
		public Recordset SearchEx(int subDomainId, int domainId) =>
			HelmData.Search("SubDomain", "SubDomainId", subDomainId, "DomainId", domainId);
	}

	[ComVisible(true), ProgId("HELM.CDNS")]
	public class CDNS
	{
		public Recordset SearchEx(int dnsRecordId, int domainId) =>
			HelmData.Search("DNSRecord", "DNSRecordId", dnsRecordId, "DomainId", domainId);
	}

	[ComVisible(true), ProgId("HELM.CGlobalDNSRecord")]
	public class CGlobalDNSRecord
	{
		public Recordset SearchEx(int globalDnsRecordId, string accountNumber, int planId) =>
			HelmData.Search("GlobalDNSRecord", "GlobalDNSRecordId", globalDnsRecordId, "AccountNumber", accountNumber, "PlanId", planId);
	}

	[ComVisible(true), ProgId("HELM.CDatabase")]
	public class CDatabase
	{
		public Recordset SearchDatabaseEx(int databaseId, int domainId, int dbType) =>
			HelmData.Search("Database", "DataBaseId", databaseId, "DomainId", domainId, "DBType", dbType);
	}

	[ComVisible(true), ProgId("HELM.CDatabaseUser")]
	public class CDatabaseUser
	{
		public Recordset SearchDatabaseUserEx(int databaseUserId, int databaseId) =>
			HelmData.Search("DatabaseUser", "DataBaseUserId", databaseUserId, "DatabaseId", databaseId);
	}

	[ComVisible(true), ProgId("HELM.CDiskSpace")]
	public class CDiskSpace
	{
		/// <summary>
		/// The usage in bytes of the latest log record of the domain within the dates (yyyy-MM-dd[ HH:mm:ss]),
		/// of the log type and service; 0 without records. Both log type arguments filter the log type.
		/// </summary>
		public decimal GetDiskspaceUsageEx(int domainId, int logType, string startDate, string endDate, int serviceId, int calculationLogType)
		{
			DataRow latest = HelmData.Rows("DiskspaceLog", "DomainId", domainId, "LogType", logType, "ServiceId", serviceId, "LogType", calculationLogType)
				.Where(row => (HelmData.IsAny(startDate) || (DateTime) row["LogDate"] >= DateTime.Parse(startDate, CultureInfo.InvariantCulture))
					&& (HelmData.IsAny(endDate) || (DateTime) row["LogDate"] <= DateTime.Parse(endDate, CultureInfo.InvariantCulture)))
				.OrderBy(row => (DateTime) row["LogDate"]).LastOrDefault();
			return latest == null ? 0 : (decimal) latest["BytesUsage"];
		}
	}

	[ComVisible(true), ProgId("HELM.CExtraFeature")]
	public class CExtraFeature
	{
		/// <param name="flag">Only false (the callers' value) is known.</param>
		public Recordset SearchEx(int extraFeatureId, int planId, string featureDescription, bool flag)
		{
			if (flag)
				throw new NotSupportedException("The Helm stand-in does not filter ExtraFeature by argument 4 (True).");
			return HelmData.Search("ExtraFeature", "ExtraFeatureId", extraFeatureId, "PlanId", planId, "FeatureDescription", featureDescription);
		}

		/// <summary>Purchases with the purchased feature's columns.</summary>
		public Recordset SearchPurchasedFeaturesEx(int purchasedFeatureId, int packageId, int extraFeatureId) =>
			HelmData.Search("PurchasedFeature", "PurchasedFeatureId", purchasedFeatureId, "PackageId", packageId, "ExtraFeatureId", extraFeatureId);
	}

	[ComVisible(true), ProgId("HELM.CFTP")]
	public class CFTP
	{
		public Recordset SearchEx(int ftpAccountId, int domainId, string ftpUserName, int arg4) =>
			HelmData.Search("FTPAccount", "FTPAccountId", ftpAccountId, "DomainId", domainId, "FTPUserName", ftpUserName, null, arg4);
	}

	[ComVisible(true), ProgId("HELM.CHTTPError")]
	public class CHTTPError
	{
		public Recordset SearchEx(int domainId, int arg2) =>
			HelmData.Search("HTTPError", "DomainId", domainId, null, arg2);
	}

	[ComVisible(true), ProgId("HELM.CIPAddress")]
	public class CIPAddress
	{
		public Recordset SearchEx(string ipAddress, int serverId) =>
			HelmData.Search("IP", "IPAddress", ipAddress, "ServerId", serverId);
	}

	[ComVisible(true), ProgId("HELM.CLimit")]
	public class CLimit
	{
		public Recordset SearchLimitPropertyEx(int limitPropertyId) =>
			HelmData.Search("LimitProperty", "LimitPropertyId", limitPropertyId);

		/// <summary>
		/// A limit of an item at a level (1 plan, 2 package, ...). A package without its own value has its
		/// plan's; without any, the limit property's default.
		/// </summary>
		public decimal SearchEx(int limitLevel, int itemId, string limitName)
		{
			string what = string.Format("Limit {0} of item #{1} at level {2}", limitName, itemId, limitLevel);
			object value = HelmData.Value(HelmData.Rows("Limit", "LimitLevel", limitLevel, "ItemId", itemId, "LimitName", limitName), "LimitValue", what);
			if (value == null && limitLevel == 2)
			{
				foreach (DataRow package in HelmData.Rows("Package", "PackageId", itemId))
					value = HelmData.Value(HelmData.Rows("Limit", "LimitLevel", 1, "ItemId", package["PackageTypeId"], "LimitName", limitName), "LimitValue", what);
			}
			if (value == null)
				value = HelmData.Value(HelmData.Rows("LimitProperty", "LimitPropertyName", limitName), "LimitPropertyDefault", "Limit property " + limitName);
			if (value == null)
				throw new ArgumentException(string.Format("Limit {0} is not defined.", limitName));
			return Convert.ToDecimal(value);
		}
	}

	[ComVisible(true), ProgId("HELM.CMIMEType")]
	public class CMIMEType
	{
		public Recordset SearchEx(int mimeTypeId, int domainId) =>
			HelmData.Search("MIMEType", "MIMETypeId", mimeTypeId, "DomainId", domainId);
	}

	[ComVisible(true), ProgId("HELM.CMRA")]
	public class CMRA
	{
		public Recordset SearchMRAEx(int mraId, int domainId, string mraUserName, int packageId) =>
			HelmData.Recordset(HelmData.Rows("MRA", "MRAId", mraId, "DomainId", domainId, "MRAUserName", mraUserName)
				.Where(row => HelmData.InPackage(row, packageId)).ToList());
	}

	[ComVisible(true), ProgId("HELM.CMailAlias")]
	public class CMailAlias
	{
		public Recordset SearchMailAliasEx(int mailAliasId, int domainId, string aliasUserName, int packageId) =>
			HelmData.Recordset(HelmData.Rows("MailAlias", "MailAliasId", mailAliasId, "DomainId", domainId, "AliasUserName", aliasUserName)
				.Where(row => HelmData.InPackage(row, packageId)).ToList());
	}

	[ComVisible(true), ProgId("HELM.CPOP3Account")]
	public class CPOP3Account
	{
		public Recordset SearchPOP3AccountEx(int pop3AccountId, int domainId, string pop3UserName, int packageId) =>
			HelmData.Recordset(HelmData.Rows("POP3Account", "Pop3AccountId", pop3AccountId, "DomainId", domainId, "POP3UserName", pop3UserName)
				.Where(row => HelmData.InPackage(row, packageId)).ToList());
	}

	[ComVisible(true), ProgId("HELM.CODBCDSN")]
	public class CODBCDSN
	{
		public Recordset SearchEx(int odbcDsnId, int domainId, int arg3, string arg4, int arg5, string arg6) =>
			HelmData.Search("ODBCDSN", "ODBCDSNId", odbcDsnId, "DomainId", domainId, null, arg3, null, arg4, null, arg5, null, arg6);
	}

	[ComVisible(true), ProgId("HELM.CService")]
	public class CService
	{
		/// <summary>A domain's services are those of the service sets its package holds as resources.</summary>
		public Recordset SearchEx(int arg1, int serviceSetId, int arg3, int serverId, string arg5, int serviceTypeId, int domainId, int arg8) =>
			HelmData.Recordset(HelmData.Rows("Service", null, arg1, "ServiceSetId", serviceSetId, null, arg3, "ServerId", serverId, null, arg5,
				"ServiceTypeId", serviceTypeId, null, arg8).Where(service => HelmData.ServesDomain(service, domainId)).ToList());
	}

	[ComVisible(true), ProgId("HELM.CServiceProperty")]
	public class CServiceProperty
	{
		public Recordset SearchEx(int serviceId, string propertyName, int arg3) =>
			HelmData.Search("ServiceProperty", "ServiceId", serviceId, "ServicePropertyName", propertyName, null, arg3);

		/// <summary>The property's value (decrypted if asked), the default value when the service has none.</summary>
		public string SearchValueEx(int serviceId, string propertyName, int arg3, string defaultValue, bool decrypt)
		{
			string value = (string) HelmData.Value(HelmData.Rows("ServiceProperty", "ServiceId", serviceId, "ServicePropertyName", propertyName, null, arg3),
				"ServicePropertyValue", string.Format("Property {0} of service #{1}", propertyName, serviceId));
			return value == null ? defaultValue : decrypt ? new CEncryption().Decrypt(value) : value;
		}
	}

	[ComVisible(true), ProgId("HELM.CServer")]
	public class CServer
	{
		public Recordset SearchEx(int serverId) => HelmData.Search("Server", "ServerId", serverId);
	}

	[ComVisible(true), ProgId("HELM.CSecureFolder")]
	public class CSecureFolder
	{
		public Recordset SearchEx(int domainId) => HelmData.Search("SecureFolder", "DomainId", domainId);

		/// <summary>Groups given access to folders.</summary>
		public Recordset SearchGroupsEx(int domainId, string folderPath) =>
			HelmData.Search("SecureFolderGroup", "DomainId", domainId, "FolderPath", folderPath);

		/// <summary>A user row names either the group the user is in or the folder the user is given access to.</summary>
		public Recordset SearchUsersEx(int domainId, string groupName, string folderPath) =>
			HelmData.Search("SecureFolderUser", "DomainId", domainId, "GroupName", groupName, "FolderPath", folderPath);
	}

	[ComVisible(true), ProgId("HELM.CVirtualDirectory")]
	public class CVirtualDirectory
	{
		public Recordset SearchEx(int virtualDirectoryId, int domainId) =>
			HelmData.Search("VirtualDirectory", "VirtualDirectoryId", virtualDirectoryId, "DomainId", domainId);
	}

	[ComVisible(true), ProgId("HELM.CWebScheduler")]
	public class CWebScheduler
	{
		public Recordset SearchEx(int webSchedulerId, int domainId) =>
			HelmData.Search("WebScheduler", "WebSchedulerId", webSchedulerId, "DomainId", domainId);
	}

	[ComVisible(true), ProgId("HELM.CEncryption")]
	public class CEncryption
	{
		/// <summary>The data file holds passwords in the clear, so they come back as they are.</summary>
		public string Decrypt(string encrypted) => encrypted;
	}

	[ComVisible(true), ProgId("HELM.CSystemSetting")]
	public class CSystemSetting
	{
		public string SearchValueEx(string settingName) =>
			(string) HelmData.Value(HelmData.Rows("SystemSetting", "SettingName", settingName), "SettingValue", "System setting " + settingName);
	}
}

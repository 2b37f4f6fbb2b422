/*
 * Declares the integer-backed enumerations shared by the Helm 3 reader and the migration report,
 * plus ILimitGetter for reading limits by name. Where a database integer is cast to one of these
 * enums, as CDomain does with DomainStatus, the explicit member values give the stored number its
 * meaning, so they must not be renumbered.
 */
using System;
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Net;
using HelmMigrator.Compatibility;

namespace Helm3
{
	#region Limits definition
	enum LimitLevel
	{
		PlanLevel = 1,
		PackageLevel = 2,
		DomainLevel = 3,
		CustomerLevel = 4,
		ResellerLevel = 5,
		SystemLevel = 6,
	}

	/// <summary>
	/// Has one indexer per limit kind: an IntLimitName key returns a long and a BoolLimitName key
	/// returns a flag, so the key's type picks the overload.
	/// </summary>
	internal interface ILimitGetter
	{
		long this[IntLimitName limit] { get; }
		bool this[BoolLimitName limit] { get; }
	}
	#endregion

	#region ServiceType
	enum ServiceType
	{
		None      = 0,
		Dns       = 1,
		Mail      = 2,
		Web       = 3,
		Ftp       = 4,
		Statistics= 5,
		Database  = 6
	}
	#endregion

	#region DatabaseType
	public enum ODBCDSNType 
	{
		MSAccess = 0,
		MSSQL7 = 1,
		MSExcel = 2,
		TextCSV = 3,
		MySQL = 4,
		MSSQL2K = 5,
		MSSQL2005 = 6,
		MySQL5 = 7
	};
	#endregion

	#region AccountType
	public enum AccountType
	{
		Administrator = 0,
		Reseller      = 1,
		Customer      = 2
	};
	#endregion

	#region Interface
	/// <summary>
	/// Member values are not contiguous, so a cast from an arbitrary integer can yield a value with
	/// no name.
	/// </summary>
	internal enum Interface 
	{
		MsDns = 1,
		IIS5 = 6,
		MailEnable = 7,
		IMail6 = 8,
		IMail7 = 9,
		MerakMail4 = 10,
		MsFtp5 = 11,
		ServU3 = 12,
		ServU4 = 13,
		SimpleDns3 = 14,
		LiveStats5 = 15,
		LiveStats6 = 16,
		MsSql7 = 17,
		MySql3and4 = 18,
		MsFrontPage = 19,
		MsAspNet = 20,
		MsAccess2000 = 21,
		MsSql2000 = 22,
		IMail5 = 23,
		LinuxBind = 24,
		AWStats5 = 25,
		IIS6 = 26,
		SmarterStats2 = 27,
		SmarterMail2 = 28,
		LiveStats7 = 30,
		Gene6Ftp3 = 40,
		MDaemonMail = 50,
		MsSql2005 = 55,
		hMailServer = 60,
		MySql5 = 70,
	}
	#endregion

	#region Account status

	/// <summary>
	/// Account statuses
	/// </summary>
	public enum AccountStatus 
	{
		Active = 0,
		Suspended = 1,
		Cancelled = 2,
		PendingApproval = 3
	}
	#endregion

	#region Package status

	/// <summary>
	/// Package statuses
	/// </summary>
	enum PackageStatus
	{
		Active = 0,
		PaymentDue = 1,
		PendingPayment = 2
	}
	#endregion

	#region Domain status

	/// <summary>
	/// Domain statuses
	/// </summary>
	enum DomainStatus
	{
		Active = 0,
		Disabled = 1,
		PendingPayment = 2
	}
	#endregion

	#region DnsRecord Type
	/// <summary>
	/// Members start at 1, so the default value 0 of a DNSRecordType field matches no named record
	/// type.
	/// </summary>
	public enum DNSRecordType 
	{
		SOA=1,
		NS=2,
		A=3,
		MX=4,
		CNAME=5,
		TXT = 6
	};
	#endregion

	#region VirtualDirectoryType
	enum VirtualDirectoryType
	{
		PhysicalFolder = 1,
		URLRedirect = 2
	}
	#endregion
}

namespace HelmMigrator.Compatibility
{
	#region Issue severity

	/// <summary>
	/// Issue importance level
	/// </summary>
	public enum IssueSeverity
	{
		/// <summary>
		/// NotImplemented is 0, so an IssueSeverity that was never assigned holds this value.
		/// </summary>
		NotImplemented = 0,
		Information = 1,
		Warning = 2,
		Error = 3,
	};
	#endregion

}

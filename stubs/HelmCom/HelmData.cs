// Stand-in for the database behind Helm's COM server objects: the Helm data file, a DataSet XML
// (root <HelmData>, one element per row named as the table, one child element per column named as the
// recordset field; booleans true/false, dates yyyy-MM-ddTHH:mm:ss). The tables and column types are
// declared below; a column left out of a row is NULL. Columns Helm fills from other tables (a package's
// plan name, a domain's owner, ...) are joined here rather than stored twice.
// The file: appSettings "HelmDataFile" of the hosting program's config (a relative path is taken from
// the install folder, where this assembly lies), or HelmData.DataFile when a test sets it.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using ADODB;

namespace HelmComStandIn
{
	public static class HelmData
	{
		/// <summary>Passed for an int filter to leave it open.</summary>
		public const int AnyId = -777745684;
		/// <summary>Passed for a string filter to leave it open.</summary>
		public const string AnyString = "!$%NULL%$!";

		/// <summary>Test hook: the data file to read instead of the setting.</summary>
		public static string DataFile { get; set; }

		// Table, then its columns; a column's type after ':' (i int, b bool, t DateTime, m decimal, d double), else string.
		static readonly string[] Tables = {
			"User AccountNumber AccountType:i ResellerAccountNumber AccountPassword FirstName LastName CompanyName Address1 Address2 Address3 Town County PostCode CountryCode HomePhone WorkPhone MobilePhone FaxNumber PrimaryEmail SecondaryEmail SignUpDate:t DemoAccount:b",
			"Plan PlanId:i PlanName AccountNumber ResellerPlan:b DNSEnabled:b WebEnabled:b FTPEnabled:b MailEnabled:b StatsEnabled:b DBEnabled:b",
			"Package PackageId:i PackageTypeId:i AccountNumber PackageStatus:i FriendlyName DNSResourceId:i WebResourceId:i FTPResourceId:i MailResourceId:i StatsResourceId:i DBResourceId:i",
			"Domain DomainId:i PackageId:i DomainName DomainStatus:i SubDomainId:i DomainAliasId:i LastModified:t CurrentDiskspaceUsage:m FriendlyName",
			"DomainProperty DomainId:i PropertyName PropertyValue",
			"DomainAlias DomainAliasId:i DomainId:i AliasName",
			"SubDomain SubDomainId:i DomainId:i SubDomainName",
			"DNSRecord DNSRecordId:i DomainId:i RecordType:i RecordName RecordData RecordPreference:i LastModified:t",
			"GlobalDNSRecord GlobalDNSRecordId:i AccountNumber PlanId:i RecordType:i RecordName RecordData RecordPreference LastModified:t",
			"Database DataBaseId:i DomainId:i DBType:i DBName LastModified:t DBServerName DBPort:i ServiceSetId:i DBSize:m",
			"DatabaseUser DataBaseUserId:i DatabaseId:i DBUserName DBPassword LastModified:t",
			"DiskspaceLog DomainId:i LogType:i LogDate:t ServiceId:i BytesUsage:m",
			"ExtraFeature ExtraFeatureId:i PlanId:i LimitPropertyId:i FeatureDescription FeatureQuantity:i SetupFee:d RecurringFee:d RecurranceInterval:i RecurranceIntervalType SharedFeature:b Active:b LastModified:t HasNotification:b",
			"PurchasedFeature PurchasedFeatureId:i PackageId:i ExtraFeatureId:i Quantity:i Actioned:b",
			"FTPAccount FTPAccountId:i DomainId:i FTPUserName FTPPassword FilePath AccessRead:b AccessWrite:b LastModified:t",
			"HTTPError DomainId:i HTTPErrorCode HandlerURL LastModified:t",
			"IP IPAddress IPMask StaticIP:b StaticIPDomainId:i ServerId:i",
			"LimitProperty LimitPropertyId:i LimitPropertyName LimitPropertyDefault:i AddOnName LimitValueType ServiceTypeId:i InterfaceId",
			"Limit LimitLevel:i ItemId:i LimitName LimitValue:m",
			"MIMEType MIMETypeId:i DomainId:i Extention ContentType LastModified:t",
			"MRA MRAId:i DomainId:i MRAUserName ForwardsTo CatchAll:b",
			"MailAlias MailAliasId:i DomainId:i AliasUserName ForwardsTo CatchAll:b",
			"POP3Account Pop3AccountId:i DomainId:i POP3UserName POP3Password ForwardsTo VacationMsgEnabled:b VacationMsg CatchAll:b",
			"ODBCDSN ODBCDSNId:i DomainId:i DSNType:i DSNName DBId:i FileLocation LastModified:t",
			"Server ServerId:i ServerNetBiosName ServerIPAddress",
			"Service ServiceId:i ServiceName ServiceTypeId:i ServiceTypeName InterfaceCLSID InterfaceId:i InterfaceName ServicePriority:i ServiceSetId:i ServerId:i MaxDomains:i",
			"ServiceProperty ServiceId:i ServicePropertyName ServicePropertyValue",
			"SecureFolder DomainId:i FolderPath",
			"SecureFolderGroup DomainId:i FolderPath GroupName",
			"SecureFolderUser DomainId:i UserName GroupName FolderPath",
			"VirtualDirectory VirtualDirectoryId:i DomainId:i VirtualDirName VirtualDirPath PhysicalFolder VirtualDirType:i DirBrowseEnabled:b",
			"WebScheduler WebSchedulerId:i DomainId:i TaskName TaskURLtoExecute ExecMinute ExecHour ExecMonthDay ExecMonth ExecWeekDay TaskEnabled:b",
			"SystemSetting SettingName SettingValue",
		};

		static readonly Dictionary<char, Type> Types = new Dictionary<char, Type> {
			{ 'i', typeof(int) }, { 'b', typeof(bool) }, { 't', typeof(DateTime) }, { 'm', typeof(decimal) }, { 'd', typeof(double) } };

		/// <summary>The package column naming its resource (service set) of each service type.</summary>
		static readonly string[] ResourceColumns = { null, "DNSResourceId", "MailResourceId", "WebResourceId", "FTPResourceId", "StatsResourceId", "DBResourceId" };

		static readonly object s_lock = new object();
		static string s_key;
		static DataSet s_data;

		static DataSet Data
		{
			get
			{
				string file = DataFile ?? ConfigurationManager.AppSettings["HelmDataFile"];
				if (string.IsNullOrEmpty(file))
					throw new InvalidOperationException("The Helm data file is not set (appSettings HelmDataFile).");
				file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(HelmData).Assembly.Location), file));
				FileInfo info = new FileInfo(file);
				if (!info.Exists)
					throw new FileNotFoundException("The Helm data file " + file + " is not found.", file);
				string key = file + "|" + info.LastWriteTimeUtc.Ticks + "|" + info.Length;
				lock (s_lock)
				{
					if (key != s_key)
					{
						s_data = Load(file);
						s_key = key;
					}
					return s_data;
				}
			}
		}

		static DataSet Load(string file)
		{
			DataSet ds = new DataSet("HelmData");
			foreach (string declaration in Tables)
			{
				string[] words = declaration.Split(' ');
				DataTable table = ds.Tables.Add(words[0]);
				foreach (string column in words.Skip(1))
				{
					string[] nameType = column.Split(':');
					table.Columns.Add(nameType[0], nameType.Length > 1 ? Types[nameType[1][0]] : typeof(string));
				}
			}
			ds.ReadXml(file, XmlReadMode.InferSchema);
			Join(ds, "User", "AccountNumber", "Package", "AccountNumber", "ResellerAccountNumber");
			Join(ds, "Plan", "PlanId", "Package", "PackageTypeId", "PackageTypeName=PlanName", "ResellerPackageType=ResellerPlan",
				"DNSEnabled", "WebEnabled", "FTPEnabled", "MailEnabled", "StatsEnabled", "DBEnabled");
			Join(ds, "Package", "PackageId", "Domain", "PackageId", "AccountNumber", "ResellerAccountNumber");
			ds.Tables["Package"].Columns.Add("NumDomains", typeof(int), "Count(Child(Package_Domain).DomainId)");
			Join(ds, "Server", "ServerId", "Service", "ServerId", "ServerNetBiosName", "ServerIPAddress");
			Join(ds, "ExtraFeature", "ExtraFeatureId", "PurchasedFeature", "ExtraFeatureId",
				ds.Tables["ExtraFeature"].Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
			return ds;
		}

		/// <summary>
		/// Adds to the child table the parent row's columns ("Name" or "Name=ParentColumn") it does not hold itself.
		/// </summary>
		static void Join(DataSet ds, string parent, string parentKey, string child, string childKey, params string[] columns)
		{
			string relation = parent + "_" + child;
			DataTable p = ds.Tables[parent], c = ds.Tables[child];
			ds.Relations.Add(new DataRelation(relation, p.Columns[parentKey], c.Columns[childKey], false));
			foreach (string column in columns)
			{
				string[] names = column.Split('=');
				string source = names[names.Length - 1];
				if (!c.Columns.Contains(names[0]))
					c.Columns.Add(names[0], p.Columns[source].DataType, string.Format("Parent({0}).{1}", relation, source));
			}
		}

		internal static bool IsAny(object arg)
		{
			return arg == null || AnyString.Equals(arg) || (arg is int && (int) arg == AnyId);
		}

		/// <summary>
		/// The rows of a table whose columns equal the arguments, given as pairs of column name and argument.
		/// An open argument (AnyId, AnyString) matches every row; a null column name is an argument slot the
		/// stand-in knows no column for, which must stay open. Strings compare without case, as Helm's database does.
		/// </summary>
		internal static List<DataRow> Rows(string table, params object[] filters)
		{
			for (int i = 0; i < filters.Length; i += 2)
			{
				if (filters[i] == null && !IsAny(filters[i + 1]))
					throw new NotSupportedException(string.Format("The Helm stand-in does not filter {0} by argument {1} ({2}).", table, i / 2 + 1, filters[i + 1]));
			}
			return Data.Tables[table].Rows.Cast<DataRow>().Where(row => Matches(row, filters)).ToList();
		}

		static bool Matches(DataRow row, object[] filters)
		{
			for (int i = 0; i < filters.Length; i += 2)
			{
				if (filters[i] != null && !IsAny(filters[i + 1]) && !Equal(row[(string) filters[i]], filters[i + 1]))
					return false;
			}
			return true;
		}

		internal static bool Equal(object value, object arg)
		{
			if (value is DBNull)
				return false;
			if (value is string)
				return string.Equals((string) value, Convert.ToString(arg), StringComparison.OrdinalIgnoreCase);
			return value.Equals(Convert.ChangeType(arg, value.GetType()));
		}

		internal static Recordset Search(string table, params object[] filters)
		{
			return Recordset(Rows(table, filters));
		}

		/// <summary>An ADO recordset over the rows (with their joined columns).</summary>
		internal static Recordset Recordset(IList<DataRow> rows)
		{
			DataTable result = new DataTable();
			if (rows.Count > 0)
			{
				foreach (DataColumn column in rows[0].Table.Columns)
					result.Columns.Add(column.ColumnName, column.DataType);
			}
			foreach (DataRow row in rows)
				result.Rows.Add(row.ItemArray);
			return new Recordset(result);
		}

		/// <summary>The value of the only matching row's column, null when no row matches.</summary>
		internal static object Value(IList<DataRow> rows, string column, string what)
		{
			if (rows.Count > 1)
				throw new InvalidOperationException(what + " is not unique.");
			return rows.Count == 0 || rows[0][column] is DBNull ? null : rows[0][column];
		}

		/// <summary>
		/// Whether a row of a domain's table lies in the package (open: every row).
		/// </summary>
		internal static bool InPackage(DataRow row, int packageId)
		{
			return IsAny(packageId) || Rows("Domain", "DomainId", row["DomainId"], "PackageId", packageId).Count > 0;
		}

		/// <summary>
		/// Whether a service serves the domain: it is in the service set the domain's package holds as its
		/// resource of the service's type (open: every service).
		/// </summary>
		internal static bool ServesDomain(DataRow service, int domainId)
		{
			if (IsAny(domainId))
				return true;
			int type = (int) service["ServiceTypeId"];
			string resource = type > 0 && type < ResourceColumns.Length ? ResourceColumns[type] : null;
			return resource != null && Rows("Domain", "DomainId", domainId).Any(domain =>
				Rows("Package", "PackageId", domain["PackageId"]).Any(package => Equal(package[resource], service["ServiceSetId"])));
		}
	}
}

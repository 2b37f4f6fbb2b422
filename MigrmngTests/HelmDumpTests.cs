using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using HelmComStandIn;
using HelmMigrator;
using Xunit;

namespace MigrmngTests
{
	/// <summary>
	/// The Helm 3 dump (Helm3Agent.PrepareDump) of the sample Helm data (out/helm-sample.xml), as it is or
	/// changed by the test; the sample's database lies on the MariaDB server of 127.0.0.1 (.ci/run sets it up).
	/// </summary>
	[Collection("HelmData")]
	public class HelmDumpTests : IDisposable
	{
		readonly string m_dir = Install.NewTempDir();
		readonly Helm3Agent m_agent = new Helm3Agent();
		readonly LogLines m_log = new LogLines();

		public HelmDumpTests()
		{
			Logger.AddLogWriter(m_log);
		}

		public void Dispose()
		{
			Logger.RemoveLogWriter(typeof(LogLines));
			HelmData.DataFile = null;
			Directory.Delete(m_dir, true);
		}

		/// <summary>What the dump logs: the issues of its compatibility report.</summary>
		sealed class LogLines : AbstractLogWriter
		{
			public readonly List<string> Lines = new List<string>();
			public LogLines() : base("test") { }
			public override void Write(LogLevel level, DateTime time, string message, string details) { lock (Lines) Lines.Add(message + " | " + details); }
			public override void WriteRaw(string text) { }
		}

		string DumpDir { get { return Path.Combine(m_dir, "dump"); } }

		/// <summary>Writes the sample Helm data, changed by the test, and points the stand-in at it.</summary>
		void sample(Action<XElement> change = null)
		{
			XElement data = XElement.Load(Path.Combine(Install.Dir, "helm-sample.xml"));
			change?.Invoke(data);
			string file = Path.Combine(m_dir, "helm.xml");
			data.Save(file);
			HelmData.DataFile = file;
		}

		/// <summary>A row of a Helm table: column names and values by turns.</summary>
		static XElement row(string table, params object[] columns)
		{
			XElement row = new XElement(table);
			for (int i = 0; i < columns.Length; i += 2)
				row.Add(new XElement((string)columns[i], columns[i + 1]));
			return row;
		}

		/// <summary>Sets a column of the row of a table whose key column has the given value.</summary>
		static void set(XElement data, string table, string key, string keyValue, string column, object value)
		{
			data.Elements(table).Single(r => (string)r.Element(key) == keyValue).SetElementValue(column, value);
		}

		static string select(string objects, string filter = null)
		{
			return string.Format("<migration-objects-list{0}>{1}</migration-objects-list>", filter == null ? "" : " filter=\"" + filter + "\"", objects);
		}

		static string client(string name)
		{
			return "<client><name>" + name + "</name></client>";
		}

		/// <summary>Runs the agent's dump into the test's folder and reads the dump XML.</summary>
		XElement prepare(string selection)
		{
			Assert.True(m_agent.Initialize(new MigrationParameters()));
			DumpDescription desc = m_agent.InitializeDump(new DumpDescription());
			desc.m_RemoteNativeDumpDirectory = DumpDir;
			Assert.Same(desc, m_agent.PrepareDump(desc, selection));
			return XElement.Load(Path.Combine(DumpDir, desc.m_LocalNativeDumpFileName));
		}

		static string[] values(XElement e, string xpath)
		{
			return ((IEnumerable<object>)e.XPathEvaluate(xpath)).Select(n => n is XAttribute ? ((XAttribute)n).Value : ((XElement)n).Value).ToArray();
		}

		static string value(XElement e, string xpath)
		{
			return values(e, xpath).SingleOrDefault();
		}

		/// <summary>Carol's (cust-one of res-alpha) domain with what hangs on it.</summary>
		static void assertAlphaOne(XElement dump)
		{
			XElement domain = dump.XPathSelectElement("admin/resellers/reseller[@login='res-alpha']/clients/client[@login='cust-one']/domains/domain[@name='alpha-one.example']");
			Assert.NotNull(domain);
			// The package's own 300 MB over its plan's 250, in bytes; the dedicated address; the zone with the name servers.
			Assert.Equal("314572800", value(domain, "limits-and-permissions/limit[@name='DiskSpace']"));
			Assert.Equal("exclusive", value(domain, "properties/ip[@ip-address='192.0.2.20']/@ip-type"));
			Assert.Equal(new[] { "ns1.helmhost.example", "ns2.helmhost.example" }, values(domain, "properties/dns-zone/dnsrec[@type='NS']/@dst"));
			Assert.Equal("mail.alpha-one.example", value(domain, "properties/dns-zone/dnsrec[@type='MX']/@dst"));
			Assert.Equal(new[] { "alphaone", "alphaone_up" }, values(domain, "phosting/ftpusers/ftpuser/@name"));
			Assert.Equal("helmsample_user", value(domain, "databases/database[@name='helmsample_db']/dbuser/@name"));
			Assert.Equal(new[] { "info", "sales", "webmaster" }, values(domain, "mailsystem/mailname/@name"));
			Assert.Equal("192.0.2.20", value(dump, "//client[@login='cust-one']/ip-pool/ip/@ip-address"));
		}

		[Fact]
		public void PrepareDump_AllAccounts_DumpsEveryAccountAndIsReady()
		{
			sample();
			XElement dump = prepare(null);

			Assert.Equal(AgentStatus.Ready, m_agent.Status);
			Assert.Equal("Admin-Pass-1", value(dump, "admin/preferences/@admin-password"));
			Assert.Equal(new[] { "Reseller Gold", "Reseller Silver" }, values(dump, "server/account-templates/reseller-template/@name"));
			Assert.Equal(new[] { "res-alpha", "res-beta" }, values(dump, "admin/resellers/reseller/@login"));
			Assert.Equal(new[] { "cust-one", "cust-two", "cust-three" }, values(dump, "//client/@login"));
			assertAlphaOne(dump);
		}

		[Fact]
		public void PrepareDump_OneClient_DumpsItWithItsResellerOnly()
		{
			sample();
			XElement dump = prepare(select(client("cust-one")));

			Assert.Equal(AgentStatus.Ready, m_agent.Status);
			Assert.NotEqual("", value(dump, "admin/@guid"));
			Assert.Equal(new[] { "res-alpha" }, values(dump, "admin/resellers/reseller/@login"));
			Assert.Equal(new[] { "cust-one" }, values(dump, "//client/@login"));
			assertAlphaOne(dump);
		}

		[Fact]
		public void DatabaseContent_IsTheMySqlDumpOfTheDatabase()
		{
			sample();
			XElement dump = prepare(null);

			XElement cid = dump.XPathSelectElement("//database[@name='helmsample_db']/content/cid[@type='mysql']");
			Assert.True(cid != null, "needs MariaDB on 127.0.0.1 with helmsample_db (see .ci/run):\n" + string.Join("\n", m_log.Lines));
			string zip = Directory.GetFiles(DumpDir, "helmsample_db.zip", SearchOption.AllDirectories).Single();
			Assert.Equal(new FileInfo(zip).Length.ToString(), value(cid, "content-file/@size"));
			// Only the zip is left of the SQL file.
			Assert.Empty(Directory.GetFiles(DumpDir, "*.sql", SearchOption.AllDirectories));
			using (ZipArchive archive = ZipFile.OpenRead(zip))
			using (StreamReader sql = new StreamReader(archive.GetEntry("helmsample_db.sql").Open()))
			{
				string text = sql.ReadToEnd();
				Assert.Contains("CREATE TABLE `guestbook`", text);
				Assert.Contains("Hello from Helm", text);
			}
		}

		/// <summary>A second dump into the same folder (the agent's dump folder of a session) replaces the first.</summary>
		[Fact]
		public void PrepareDump_Again_ReplacesTheEarlierDump()
		{
			sample();
			prepare(select(client("cust-three")));
			XElement dump = prepare(select(client("cust-two")));

			Assert.Equal(AgentStatus.Ready, m_agent.Status);
			Assert.Equal(new[] { "cust-two" }, values(dump, "//client/@login"));
		}

		/// <summary>
		/// Any other failure (here the result file of a fatal error cannot be written: a folder holds its name)
		/// reaches the caller as it is, and the dump folder goes with all it holds.
		/// </summary>
		[Fact]
		public void PrepareDump_Failing_ThrowsItsErrorAndRemovesTheDumpFolder()
		{
			HelmData.DataFile = Path.Combine(m_dir, "missing.xml");
			Directory.CreateDirectory(Path.Combine(DumpDir, "migration.result"));

			Assert.Throws<UnauthorizedAccessException>(() => prepare(null));
			Assert.False(Directory.Exists(DumpDir));
		}

		/// <summary>
		/// Cust-one's package with a second domain, a Text/CSV ODBC DSN, an MS SQL database (no SQL Server here, so
		/// its content fails) and an IMail6 mail service with a quota of 50 MB.
		/// </summary>
		[Fact]
		public void PrepareDump_PackageWithSeveralDomainsAndUnsupportedParts()
		{
			sample(d =>
			{
				d.Add(row("Domain", "DomainId", 4, "PackageId", 3, "DomainName", "alpha-one-extra.example", "DomainStatus", 0, "SubDomainId", 0,
					"DomainAliasId", 0, "LastModified", "2008-05-01T12:00:00", "CurrentDiskspaceUsage", 1, "FriendlyName", "alpha-one-extra.example"));
				d.Add(row("DomainProperty", "DomainId", 4, "PropertyName", "DefaultDocs", "PropertyValue", "index.html"));
				d.Add(row("ODBCDSN", "ODBCDSNId", 2, "DomainId", 1, "DSNType", 3, "DSNName", "csv_dsn", "DBId", 0, "FileLocation", "data.csv"));
				d.Add(row("Database", "DataBaseId", 2, "DomainId", 1, "DBType", 55, "DBName", "helmsample_mssql", "DBServerName", "127.0.0.1",
					"DBPort", 1, "ServiceSetId", 6, "DBSize", 1));
				d.Add(row("DatabaseUser", "DataBaseUserId", 2, "DatabaseId", 2, "DBUserName", "mssql_user", "DBPassword", "Db-MsSql-2008"));
				set(d, "Service", "ServiceId", "2", "InterfaceId", 8);
				set(d, "Service", "ServiceId", "2", "InterfaceName", "IMail6");
				set(d, "ServiceProperty", "ServiceId", "2", "ServicePropertyName", "MaxMailboxSizeInMB");
				set(d, "ServiceProperty", "ServiceId", "2", "ServicePropertyValue", 50);
			});
			XElement dump = prepare(select(client("cust-one")));

			// The lowest domain is the main one, the other its site; the Text/CSV DSN is left out; the MS SQL
			// database keeps its user, without content; 50 MB of IMail6 in bytes.
			XElement domain = dump.XPathSelectElement("//client[@login='cust-one']/domains/domain");
			Assert.Equal("alpha-one.example", (string)domain.Attribute("name"));
			Assert.Equal(new[] { "alpha-one-extra.example" }, values(domain, "phosting/sites/site/@name"));
			Assert.Equal(new[] { "helmsample_dsn" }, values(domain, ".//odbc-dsn/@name"));
			XElement mssql = domain.XPathSelectElement("databases/database[@name='helmsample_mssql']");
			Assert.Equal("mssql_user", value(mssql, "dbuser/@name"));
			Assert.Empty(mssql.Elements("content"));
			Assert.Equal("52428800", value(domain, "mailsystem/mailname[@name='info']/mailbox/@quota"));
		}

		/// <summary>A fatal error (Helm not readable, a selection that is no list) ends the dump with its result file and an empty dump.</summary>
		[Theory]
		[InlineData("missing.xml", "<migration-objects-list/>", "missing.xml is not found")]
		[InlineData(null, "<accounts/>", "Failed to parse objects selected for dump.")]
		public void FatalError_WritesTheResultAndAnEmptyDump(string dataFile, string selection, string message)
		{
			if (dataFile == null)
				sample();
			else
				HelmData.DataFile = Path.Combine(m_dir, dataFile);
			XElement dump = prepare(selection);

			Assert.Equal(AgentStatus.Finished, m_agent.Status);
			XElement result = XElement.Load(Path.Combine(DumpDir, "migration.result"));
			Assert.Equal("error", (string)result.Attribute("status"));
			Assert.Contains(message, result.Descendants("description").Single().Value);
			Assert.Equal("", value(dump, "admin/@guid"));
			Assert.Empty(dump.Elements("server"));
			Assert.Empty(dump.Descendants("reseller"));
		}

		[Fact]
		public void SiteContent_NotReachable_IsReportedAndLeftOut()
		{
			sample();
			XElement dump = prepare(select(client("cust-three")));

			Assert.Equal(AgentStatus.Ready, m_agent.Status);
			Assert.Contains(m_log.Lines, l => l.Contains("Domain directory doesn't exist or is not accessible."));
			Assert.Equal(new[] { "dataContentVDir", "custom" }, values(dump, "//domain[@name='beta-one.example']/phosting/content/cid/@type"));
		}

		/// <summary>
		/// Only listed resellers and clients are dumped, a client brings its reseller; the server part
		/// (admin details, DNS settings) only with server.
		/// </summary>
		[Theory]
		[InlineData("", "", "", false)]
		[InlineData("<reseller><name>res-beta</name></reseller>", "res-beta", "", false)]
		[InlineData("<server/><client><name>cust-three</name></client>", "res-beta", "cust-three", true)]
		[InlineData("<reseller><name>res-beta</name></reseller><client><name>cust-two</name></client>", "res-alpha res-beta", "cust-two", false)]
		public void Selection_PicksTheAccounts(string objects, string resellers, string clients, bool server)
		{
			sample();
			XElement dump = prepare(select(objects));

			Assert.Equal(resellers, string.Join(" ", values(dump, "admin/resellers/reseller/@login")));
			Assert.Equal(clients, string.Join(" ", values(dump, "//client/@login")));
			Assert.Equal(server, dump.XPathSelectElement("admin/preferences") != null);
			Assert.Equal(server, dump.XPathSelectElement("server/dns-settings") != null);
		}

		/// <summary>
		/// Account names (Helm's differ in more than case): no leading '.', '_', '-', at most 15 characters, unique
		/// ignoring case among themselves and 'ADMIN', 'local' (the older account keeps its name).
		/// </summary>
		[Theory]
		[InlineData("-_.Cust-Three", "2009-01-01", "Cust-Three_2")]
		[InlineData("-_.Cust-Three", "2000-01-01", "Cust-Three")]
		[InlineData("Local", "2009-01-01", "Local_2")]
		[InlineData("a-very-long-customer", "2009-01-01", "a-very-long-cus")]
		[InlineData("--", "2009-01-01", "HELM_USER")]
		public void AccountNames_AreUniqueAndValid(string account, string signUp, string login)
		{
			sample(d => d.Add(row("User", "AccountNumber", account, "AccountType", 2, "ResellerAccountNumber", "res-beta",
				"AccountPassword", "Some-Pass-2009", "SignUpDate", signUp + "T00:00:00", "DemoAccount", false)));
			XElement dump = prepare(select(client(account)));

			Assert.Equal(login, value(dump, "//client[not(domains/domain)]/@login"));
		}

		/// <summary>FTP user names: 'admin' is reserved, a few national letters are spelt out, unique among FTP users and accounts.</summary>
		[Theory]
		[InlineData("Admin", "ftp_admin")]
		[InlineData("ÆØÅÜ", "AEOAU")]
		[InlineData("caf?", "cafAE")]
		[InlineData("betaone", "betaone_2")]
		[InlineData("cust-two", "cust-two_2")]
		[InlineData("__a-very-long-ftp-user", "a-very-long-ftp")]
		public void FtpUserNames_AreUniqueAndValid(string ftpUser, string name)
		{
			sample(d => d.Add(row("FTPAccount", "FTPAccountId", 10, "DomainId", 3, "FTPUserName", ftpUser, "FTPPassword", "Ftp-Other-2009",
				"FilePath", "\\", "AccessRead", true, "AccessWrite", false)));
			XElement dump = prepare(select(client("cust-three")));

			Assert.Equal(new[] { "betaone", name }, values(dump, "//domain[@name='beta-one.example']/phosting/ftpusers/ftpuser/@name"));
		}

		/// <summary>MySQL user names: begin with a letter, only letters, digits, '_', '-', at most 16 characters, unique.</summary>
		[Theory]
		[InlineData("1db", "u1db")]
		[InlineData("db.user!", "dbuser")]
		[InlineData("helmsample_user", "helmsample_use-2")]
		[InlineData("a_very_long_db_user", "a_very_long_db_u")]
		public void DatabaseUserNames_AreUniqueAndValid(string dbUser, string name)
		{
			sample(d => d.Add(row("DatabaseUser", "DataBaseUserId", 2, "DatabaseId", 1, "DBUserName", dbUser, "DBPassword", "Db-Other-2009")));
			// Mail only: the database records without their content.
			XElement dump = prepare(select(client("cust-one"), "mail_only"));

			Assert.Equal(new[] { "helmsample_user", name }, values(dump, "//database[@name='helmsample_db']/dbuser/@name"));
		}

		/// <summary>
		/// Passwords keep to ASCII without spaces and quotes, at least 5 characters; else, or when they hold the login,
		/// a random one (null). (No HTML-encoded case: System.Web's decoder, once used, empties the configuration of
		/// this test domain under Mono, and later tests read it.)
		/// </summary>
		[Theory]
		[InlineData("Cust-Three-2008", "Cust-Three-2008")]
		[InlineData("abc", "abc__")]
		[InlineData("it's my pässword", "it_s_my_p_ssword")]
		[InlineData("a b c", null)]
		[InlineData("x-cust-three-x", null)]
		[InlineData(null, null)]
		public void Passwords_AreMadeValid(string password, string expected)
		{
			sample(d => set(d, "User", "AccountNumber", "cust-three", "AccountPassword", password));
			XElement dump = prepare(select(client("cust-three")));

			string dumped = value(dump, "//client[@login='cust-three']/properties/password");
			if (expected != null)
				Assert.Equal(expected, dumped);
			else
				Assert.Matches("^[A-Za-z0-9]{12}$", dumped);
		}

		/// <summary>Contact details the target refuses are changed or dropped, and the changes noted in the details.</summary>
		[Theory]
		[InlineData("US", "County", "Texas", "PINFO_STATE", "Texas", false)]
		[InlineData("US", "County", "TX", "PINFO_STATE", "TX", false)]
		[InlineData("US", "County", "Texa", "PINFO_STATE", "Unknown", true)]
		[InlineData("US", "PostCode", "1234", "PINFO_POSTAL_CODE", "00000", true)]
		[InlineData("GB", "PostCode", "SW1A 1AA", "PINFO_POSTAL_CODE", "SW1A 1AA", false)]
		[InlineData("GB", "FaxNumber", "+44 (20) 7946-0000", "PINFO_FAX", "+44 (20) 7946-0000", false)]
		[InlineData("GB", "FaxNumber", "call me", "PINFO_FAX", null, true)]
		[InlineData("GB", "Town", "X", "PINFO_CITY", null, true)]
		[InlineData("GB", "Town", "", "PINFO_CITY", null, false)]
		[InlineData("GB", "Town", null, "PINFO_CITY", null, false)]
		public void AccountDetails_AreMadeValid(string country, string column, string helmValue, string pinfo, string expected, bool noted)
		{
			sample(d =>
			{
				set(d, "User", "AccountNumber", "cust-three", "CountryCode", country);
				set(d, "User", "AccountNumber", "cust-three", "Town", "Leeds");
				set(d, "User", "AccountNumber", "cust-three", column, helmValue);
			});
			XElement dump = prepare(select(client("cust-three")));

			XElement preferences = dump.XPathSelectElement("//client[@login='cust-three']/preferences");
			Assert.Equal(expected, value(preferences, "pinfo[@name='" + pinfo + "']"));
			Assert.Equal(noted, value(preferences, "pinfo[@name='PINFO_CONFLICTING_INFO']") != null);
		}

		/// <summary>
		/// Limits (of Erin's package, or of the reseller plan 'Reseller Silver' for template items l_*): megabytes
		/// become bytes, negative values 0, sums are capped at Helm's largest limit, a disabled service gives 0, a
		/// package's domain counts in its domains.
		/// </summary>
		[Theory]
		[InlineData("MaxDiskSpace", "100", "DiskSpace", "104857600")]
		[InlineData("MaxDiskSpace", "-5", "DiskSpace", "0")]
		[InlineData("MaxPOP3", "999999999", "MaxMailboxes", "999999999")]
		[InlineData("MaxMySQLDBs", "5", "MySqlDbsQuota", "0")]
		[InlineData("MaxNumDomains", "0", "MaxDomains", "1")]
		[InlineData("MaxPOP3", "999999999", "l_mailboxesnum", "999999999")]
		[InlineData("MaxBandwidth", "-1", "l_bandwidth", "0")]
		public void Limits_AreConvertedAndClamped(string helmLimit, string helmValue, string limit, string expected)
		{
			bool template = limit.StartsWith("l_");
			sample(d => d.Add(row("Limit", "LimitLevel", template ? 1 : 2, "ItemId", template ? 2 : 5, "LimitName", helmLimit, "LimitValue", helmValue)));
			XElement dump = prepare(select(client("cust-three")));

			Assert.Equal(expected, value(dump, template
				? "server/account-templates/reseller-template[@name='Reseller Silver']/template-item[@name='" + limit + "']"
				: "//domain[@name='beta-one.example']/limits-and-permissions/limit[@name='" + limit + "']"));
		}

		/// <summary>A hosting plan's mail service and webmail follow its mail flag, whatever its web and statistics flags.</summary>
		[Fact]
		public void PlanTemplate_MailFollowsTheMailFlag()
		{
			sample(d => set(d, "Plan", "PlanId", "4", "WebEnabled", false));
			XElement dump = prepare(select(client("cust-three")));

			XElement template = dump.XPathSelectElement("//domain-template[@name='Beta Basic']");
			Assert.Equal("physical", value(template, "template-item[@name='mail_service']"));
			Assert.Equal("true", value(template, "template-item[@name='mail_webmail_access']"));
		}

		/// <summary>A step in a field that starts at 1 (days of month, months) counts from 1: */2 is 1, 3, 5, ...</summary>
		[Fact]
		public void ScheduledTask_StepsCountFromTheFieldsFirstValue()
		{
			sample(d => set(d, "WebScheduler", "WebSchedulerId", "1", "ExecMonth", "*/2"));
			XElement dump = prepare(select(client("cust-one")));

			XElement cron = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(value(dump, "//sysuser/@cron"))));
			Assert.Equal("10101010101", (string)cron.Descendants("stamp").Single().Attribute("Months"));
		}
	}
}

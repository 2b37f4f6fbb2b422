/*
 * Converts a Helm domain's databases into dump Database entries. Nothing is dumped when the
 * package has databases disabled. Each database type is mapped to MySQL or MS SQL, and its users
 * are renamed with AdminContext.DatabaseUserNames. When hosting content is dumped, the database is
 * exported to an .sql file, either with the bundled mysqldump.exe or with MsSqlScriptGenerator.
 * That file is zipped next to itself and deleted, and a Cid pointing at the zip is returned. A
 * content failure becomes an issue, and the database is still dumped without content.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Helm3;
using HelmMigrator.Compatibility;
using psacontentfile;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;
using Diagnostics = System.Diagnostics;
using IOPath = System.IO.Path;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// Converts Helm databases.
	/// </summary>
	internal sealed class DatabaseDumper
	{
		/// <summary>
		/// Converts Helm databases into psadumpschema.Database.
		/// </summary>
		public static List<Database> DumpDatabases(SiteContext context, CDomain helmDomain)
		{
			List<Database> dump = new List<Database>();

			// This flag is set on the package, not on the domain, so it turns off every database
			// of the domain.
			if (!context.SubscriptionContext.HelmPackage.DBEnabled)
			{
				return dump;
			}

			foreach (CDatabase helmDatabase in CDatabase.SearchByDomain(helmDomain.Id))
			{
				if (!dbTypeMapping.ContainsKey(helmDatabase.Interface))
				{
					context.Report.AddIssue(new Issue(
						"unsupported-database-type",
						IssueSeverity.Error,
						string.Format("Databases of type '{0}' are not supported.", helmDatabase.Interface),
						string.Format("Database '{0}' will not be migrated.", helmDatabase.Name)));
					// A database of an unmapped type is reported and left out of the dump.
					continue;
				}
				DatabaseType type = dbTypeMapping[helmDatabase.Interface];

				Database database = new Database(helmDatabase.Name)
				{
					type = new DatabaseTypeEntity(type),
					dbServer = new DbServer
					{
						host = helmDatabase.ServerName,
						port = helmDatabase.Port.ToString(),
						type = new DatabaseTypeEntity(type)
					},
					dbuser = DumpDatabaseUsers(context, helmDatabase)
				};

				// Without the SMO assemblies an MS SQL database is still dumped, only without
				// content.
				if (type == DatabaseType.mssql && !AreMsSqlAssembliesFound())
				{
					context.Report.AddIssue(new Issue(
						"mssql-libraries-missing",
						IssueSeverity.Error,
						"SQL Server Management Objects software is not installed.",
						string.Format("MS SQL database '{0}' content will not be migrated.", helmDatabase.Name)));
				}
				else if (context.AdminContext.IsDumpingHostingContent)
				{
					try
					{
						database.content = new Content { cid = new List<Cid> { DumpDatabaseContent(context, helmDomain, helmDatabase) } };
					}
					catch (Exception e)
					{
						context.Report.AddIssue(new Issue(
							"error-dump-database",
							IssueSeverity.Error,
							string.Format("Database can't be dumped with error {0}.", e.Message),
							string.Format("Database '{0}' content will not be migrated.", helmDatabase.Name)));
					}
				}

				dump.Add(database);
			}

			return dump;
		}

		#region dbTypeMapping

		/// <summary>
		/// Five Helm interfaces map onto two dump types, and the mapped type also picks the Cid
		/// type for the content.
		/// </summary>
		private static readonly Dictionary<Interface, DatabaseType> dbTypeMapping = new Dictionary<Interface, DatabaseType>
		{
			{ Interface.MySql3and4, DatabaseType.mysql},
			{ Interface.MySql5, DatabaseType.mysql},
			{ Interface.MsSql7, DatabaseType.mssql},
			{ Interface.MsSql2000, DatabaseType.mssql},
			{ Interface.MsSql2005, DatabaseType.mssql},
		};

		#endregion

		/// <summary>
		/// The type references sit in a separate method, so a missing assembly shows up as
		/// FileNotFoundException when that method is called inside this try.
		/// </summary>
		public static bool AreMsSqlAssembliesFound()
		{
			try
			{
				CheckMsSqlAssemblies();
				return true;
			}
			catch (FileNotFoundException)
			{
				return false;
			}
		}

		private static void CheckMsSqlAssemblies()
		{
			// The discards exist only to make the runtime resolve each SMO type.
			_ = typeof(Microsoft.SqlServer.Management.Common.ServerConnection).Name;
			_ = typeof(Microsoft.SqlServer.Management.Sdk.Sfc.Urn).Name;
			_ = typeof(Microsoft.SqlServer.Management.Smo.SqlSmoObject).Name;
		}

		/// <summary>
		/// Converts Helm database user into psadumpschema.DbUser.
		/// </summary>
		private static List<DbUser> DumpDatabaseUsers(SiteContext context, CDatabase db)
		{
			List<DbUser> dump = new List<DbUser>();

			foreach (CDatabaseUser user in CDatabaseUser.SearchByDatabase(db.Id))
			{
				// This name was precomputed by AdminDumper.GenerateDatabaseUserNames.
				string userName = context.AdminContext.DatabaseUserNames[user.Id];
				if (userName != user.UserName)
				{
					context.Report.AddIssue(new Issue(
						"dbuser-renamed",
						IssueSeverity.Warning,
						"Database user name is not valid for Plesk or conflicts with another account.",
						string.Format("Database user name '{0}' will be renamed to '{1}'", user.UserName, userName)));
				}

				string changedPasswordDescription;
				// The password is checked against the new user name.
				string transformedPassword = Utils.TransformPassword(userName, user.Password, out changedPasswordDescription);
				if (changedPasswordDescription != null)
				{
					context.Report.AddIssue(new Issue(
						"dbuser-password-changed",
						IssueSeverity.Warning,
						"Database user password doesn't satisfy to Plesk requirements.",
						string.Format(userName == user.UserName
							? "Password for database user '{0}' will be changed: {2}"
							: "Password for database user '{0}'(renamed to '{1}') will be changed: {2}",
							user.UserName, userName, changedPasswordDescription)));
				}

				dump.Add(new DbUser
				{
					name = userName,
					password = Utils.DumpPlainPassword(transformedPassword)
				});
			}

			return dump;
		}

		/// <summary>
		/// Runs mysqldump utility.
		/// </summary>
		private static void MakeMySqlDump(CDatabase db, string user, string password, string filePath)
		{
			// mysqldump.exe is expected in a "Tools" folder next to the assembly that contains
			// SubscriptionDumper.
			string dumperDirectory = IOPath.Combine(IOPath.GetDirectoryName(Assembly.GetAssembly(typeof(SubscriptionDumper)).Location), "Tools");
			string mysqlPath = IOPath.Combine(dumperDirectory, "mysqldump.exe");

			// Every value is quoted with QuoteArgument, so spaces and quotes in it stay within one
			// argument.
			string process_args = string.Format("--host={0} --user={1} --password={2} --port={3} --routines --database --result-file={4} {5}",
				QuoteArgument(db.ServerName), QuoteArgument(user), QuoteArgument(password), db.Port,
				// The native tool gets the path with this system's separators.
				QuoteArgument(filePath.Replace('\\', IOPath.DirectorySeparatorChar)), QuoteArgument(db.Name));

			Diagnostics.Process dumper = new Diagnostics.Process();
			using (dumper)
			{
				ProcessStartInfo si = dumper.StartInfo;
				si.FileName = mysqlPath;
				si.Arguments = process_args;
				si.RedirectStandardError = true;
				si.UseShellExecute = false;
				si.CreateNoWindow = true;

				dumper.Start();

				// Standard error is read to the end before WaitForExit, so a full error pipe
				// cannot block the child process. Standard output is not redirected, because the
				// dump goes to --result-file.
				string error = dumper.StandardError.ReadToEnd();
				dumper.WaitForExit();
				if (dumper.ExitCode != 0)
				{
					error += string.Format(" RETURN CODE {0}", dumper.ExitCode);
					// The exception carries the tool's stderr and its exit code.
					throw new Exception(error);
				}
			}
		}

		/// <summary>
		/// Quotes a value so that it is passed to a process as a single argument.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			// A null value becomes the empty argument "".
			if (value == null)
			{
				value = string.Empty;
			}

			StringBuilder quoted = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				// Backslashes are only counted here, because how many to write depends on the
				// character that follows them.
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
				{
					// Before a quote, the backslashes are doubled and one more escapes the quote.
					// For example, a\"b becomes "a\\\"b".
					quoted.Append('\\', backslashes * 2 + 1);
				}
				else
				{
					// Backslashes before any other character are written unchanged.
					quoted.Append('\\', backslashes);
				}
				backslashes = 0;
				quoted.Append(c);
			}
			// Trailing backslashes are doubled so the closing quote is not escaped. For example,
			// C:\dir\ becomes "C:\dir\\".
			quoted.Append('\\', backslashes * 2);
			quoted.Append('"');
			return quoted.ToString();
		}

		/// <summary>
		/// Scripts a MS SQL database to a file.
		/// </summary>
		private static void MakeMsSqlDump(SiteContext context, CDatabase db, string user, string password, string filePath)
		{
			// This uses SQL authentication with the given credentials and a 30-second connect
			// timeout, and null values become empty strings.
			SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder
			{
				UserID = user ?? string.Empty,
				Password = password ?? string.Empty,
				DataSource = db.ServerName ?? string.Empty,
				IntegratedSecurity = false,
				InitialCatalog = db.Name ?? string.Empty,
				ConnectTimeout = 30
			};
			SqlConnection connection = new SqlConnection(connectionString.ConnectionString);
			using (connection)
			using (var generator = new MsSqlScriptGenerator(connection, context))
			{
				// The script is written straight to filePath, and both the generator and the
				// connection are disposed afterwards.
				generator.GenerateDatabaseScript(filePath);
			}
		}

		/// <summary>
		/// Creates a backup of database and converts it into psadumpschema.Cid.
		/// </summary>
		private static Cid DumpDatabaseContent(SiteContext context, CDomain domain, CDatabase db)
		{
			string dumpDirectory = context.AdminContext.DumpDesc.m_RemoteNativeDumpDirectory;
			// The folder is built from the renamed reseller and client names plus the domain name,
			// and then a "databases" subfolder.
			string path = IOPath.Combine(DomainContentFile.FormatSubPath(
				context.AdminContext.AccountNames[domain.ResellerAccountName],
				context.AdminContext.AccountNames[domain.AccountName],
				domain.Name),
				"databases");
			string targetDirectory = IOPath.Combine(dumpDirectory, path);
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory(targetDirectory);

			string sqlFullPath = IOPath.Combine(targetDirectory, string.Format("{0}.sql", db.Name));
			string zipName = string.Format("{0}.zip", db.Name);

			// The dump connects with the credentials of the domain's database service, not with
			// the database users dumped above.
			CService service = CService.GetByDomain(db.DomainId, db.ServiceSetId, Helm3.ServiceType.Database);

			string dbUser = service.DBUser;
			string dbPassword = service.DBPassword;

			try
			{
				switch (db.Interface)
				{
					case Interface.MySql3and4:
					case Interface.MySql5:
						MakeMySqlDump(db, dbUser, dbPassword, sqlFullPath);
						break;
					case Interface.MsSql7:
					case Interface.MsSql2000:
					case Interface.MsSql2005:
						MakeMsSqlDump(context, db, dbUser, dbPassword, sqlFullPath);
						break;
				}

				// The zip, named <db>.zip, is written to the same folder as the .sql file.
				var zipper = new PSAZipper(targetDirectory,
					IOPath.GetFileNameWithoutExtension(zipName), IOPath.GetExtension(zipName), CompressionLevel.Best);
				using (zipper)
				{
					zipper.addFileToZip(IOPath.GetFileName(sqlFullPath), sqlFullPath);
				}
			}
			finally
			{
				// The .sql file is removed whether or not dumping and zipping succeeded, and any
				// exception still reaches the caller.
				File.Delete(sqlFullPath);
			}

			return new Cid
			{
				type = new CidTypeEntity(dbTypeMapping[db.Interface] == DatabaseType.mssql ? CidType.mssql : CidType.mysql),
				ContentFile = new List<ContentFile>
				{
					new ContentFile
					{
						// The size is read from the finished zip on disk.
						size = new CLong(new FileInfo(IOPath.Combine(targetDirectory, zipName)).Length),
						Value = IOPath.Combine(
							string.Format("..\\{0}\\databases", domain.Name),
							zipName)
					}
				}
			};
		}
	}
}

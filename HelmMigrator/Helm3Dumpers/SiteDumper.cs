/*
 * Turns one Helm3 domain into a SiteDump for the target panel. Dump first records IP and
 * custom-error-page issues when web hosting is on. It then fills databases, FTP users, hosting,
 * DNS zone, aliases, ODBC DSNs and, when the admin context asks for it, mail, mostly through
 * private helpers that query Helm3 records by domain id. Hosting is either a forward URL or
 * physical hosting whose www and SSL directories are zipped into content files. Anything that
 * cannot be carried over is mostly added as an Issue to context.Report, and MapWwwRoot and
 * MapRelativePath translate Helm3 paths into the httpdocs and private layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Helm3;
using HelmMigrator.Compatibility;
using psadumpschema;
using psacontentfile;
using psadumpschema.Types;
using CDatabase = Helm3.CDatabase;
using CFTPAccount = Helm3.CFTPAccount;

namespace HelmMigrator.Helm3Dumpers
{
	internal sealed class SiteDumper
	{
		/// <summary>
		/// Builds the full dump for one domain; the IP and error-page checks add report issues but
		/// do not change the dump.
		/// </summary>
		public static SiteDump Dump(SiteContext context, FileNameStructureCreator fsCreator)
		{
			Helm3.CPackage package = context.SubscriptionContext.HelmPackage;
			if (package.WebEnabled)
			{
				CheckIp(context);
				CheckCustomErrorPages(context);
			}
			SiteDump siteDump = new SiteDump(context.HelmDomain);
			siteDump.Databases = DatabaseDumper.DumpDatabases(context, context.HelmDomain);
			siteDump.FtpUsers = DumpFtpUsers(context);
			siteDump.Hosting = DumpSiteHosting(context);
			siteDump.DnsZone = DumpDnsZone(context);
			siteDump.Aliases = DumpAliases(context);
			siteDump.OdbcDsns = DumpOdbcDsns(context);

			// Mail lists and the mail system are left unset unless the admin context requests mail
			// dumping.
			if (context.AdminContext.IsDumpingMail)
			{
				DumpMail(context, siteDump);
			}

			return siteDump;
		}

        /// <summary>
        /// Builds a site dump for a subscription package without a real Helm3 domain. It has no
        /// databases, FTP users, DNS zone, aliases or DSNs, and its physical hosting is empty with
        /// SSL off. The domain name is read from PackageDomainNames by package id, so that
        /// dictionary must already hold an entry for the package or the indexer throws.
        /// </summary>
        public static SiteDump DumpFake(SubscriptionContext context)
		{
            SiteDump fake = new SiteDump(GetFakeDomainId(context.HelmPackage), context.AdminContext.PackageDomainNames[context.HelmPackage.Id]);
            fake.Databases = new List<Database>();
            fake.FtpUsers = new List<FtpUser>();
            fake.DnsZone = null;
            fake.Aliases = new DomainAlias[] {};
            fake.OdbcDsns = new List<OdbcDsn>();
            fake.Hosting = new PhysicalHosting
			{
				Root = MapWwwRoot(fake.DomainName).Replace('\\', '/'),
				Content = new List<Cid>(),
				Subdomains = new Subdomain[] {},
				MimeTypes = new List<MimeType>(),
				IsSslEnabled = false
			};
            return fake;
		}

		/// <summary>
		/// Returns the UNC path of the domain's content root on the hosting server, or null. A
		/// web-enabled package uses only the web service root, and FTP is tried only when web is
		/// off. For example, a web root D:\web with domain example.com becomes D:\web\example.com
		/// and is then converted by Utils.PathToUNC with the server's machine name.
		/// </summary>
		public static string GetDomainPath(Helm3.CPackage package, Helm3.CDomain domain)
		{
			if (package.WebEnabled)
			{
				Helm3.CService webService = Helm3.CService.SearchDomainService(domain.Id, Helm3.ServiceType.Web);
				if (webService != null)
				{
					Helm3.CServer server = Helm3.CServer.Get(webService.ServerId);
					string hostingRoot = Path.Combine(webService.RootWebDirectory, domain.Name);
					return Utils.PathToUNC(server.MachineName, hostingRoot);
				}
			}
			else if (package.FTPEnabled)
			{
				Helm3.CService ftpService = Helm3.CService.SearchDomainService(domain.Id, Helm3.ServiceType.Ftp);
				if (ftpService != null)
				{
					Helm3.CServer server = Helm3.CServer.Get(ftpService.ServerId);
					string hostingRoot = Path.Combine(ftpService.RootFTPDirectory, domain.Name);
					return Utils.PathToUNC(server.MachineName, hostingRoot);
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the SSL subfolder configured on the domain's web service, or null when the
		/// domain has no web service; DumpSslContent joins it to the domain path.
		/// </summary>
		public static string GetSslFolderName(Helm3.CDomain domain)
		{
            Helm3.CService webService = Helm3.CService.SearchDomainService(domain.Id, Helm3.ServiceType.Web);
			if (webService == null)
                return null;

            return webService.SSLFolder;
		}

		/// <summary>
		/// Returns the SSL domain set on the domain's web service, or null when there is none.
		/// </summary>
		public static string GetSslDomainName(Helm3.CDomain domain)
		{
			Helm3.CService webService = Helm3.CService.SearchDomainService(domain.Id, Helm3.ServiceType.Web);
			if (webService == null)
				return null;

			return webService.SSLDomain;
		}

		/// <summary>
		/// Packs the package id into the upper 32 bits and leaves the lower 32 bits zero. For
		/// example, package 5 gives 5 &lt;&lt; 32 = 21474836480, and different non-negative ids
		/// below 2^31 give different results.
		/// </summary>
		public static long GetFakeDomainId(Helm3.CPackage package)
		{
			long id = package.Id;
			return id << 32;
		}

		public static string MapWwwRoot(Helm3.CDomain domain)
		{
			return MapWwwRoot(domain.Name);
		}

		/// <summary>
		/// Relative web root of a domain, such as httpdocs\example.com on Windows; callers replace
		/// backslashes with slashes where the dump needs forward slashes.
		/// </summary>
		public static string MapWwwRoot(string domainName)
		{
			return Path.Combine("httpdocs", domainName);
		}

		/// <summary>
		/// Chooses the hosting type. A web package gets forward hosting when forwarding is on and
		/// physical hosting otherwise. An FTP-only package gets an empty physical hosting so that
		/// FTP homes under httpdocs still have a root. A package with neither web nor FTP gets
		/// null.
		/// </summary>
		private static SiteHosting DumpSiteHosting(SiteContext context)
		{
			Helm3.CPackage package = context.SubscriptionContext.HelmPackage;
			if (package.WebEnabled)
			{
				if (context.HelmDomain.IsForwardingEnabled)
				{
					string forwardUrl = context.HelmDomain.WebForwardingURL;
					// remove flags
					int comma = forwardUrl.LastIndexOf(',');
					if (comma != -1)
					{
						string flags = forwardUrl.Substring(comma + 1).Trim();
						context.Report.AddIssue(new Issue("forwarding-domain-flags", IssueSeverity.Warning,
							"Plesk doesn't support flags in forwarding domain URLs.",
							string.Format("Flags '{0}' in '{1}' will not be migrated.", flags, forwardUrl)));
						forwardUrl = forwardUrl.Remove(comma).TrimEnd();
					}
					// This warning is raised for every forwarding domain, whether or not flags
					// were found, because a forward hosting carries no scripting, MIME or content
					// data.
					context.Report.AddIssue(new Issue("forwarding-domain-settings", IssueSeverity.Warning,
						"Forwarding domains don't have web settings in Plesk.",
						"All web-related settings will not be migrated."));
					return new ForwardHosting
					{
						Url = forwardUrl
					};
				}
				else
				{
					// Each property initializer runs its own dumper, and those dumpers can add
					// issues to the report while the object is built.
					return new PhysicalHosting
					{
						Root = MapWwwRoot(context.HelmDomain).Replace('\\', '/'),
						Content = DumpContent(context),
						Subdomains = DumpSubdomains(context),
						Scripting = DumpDomainScripting(context),
						MimeTypes = DumpMimeTypes(context),
						IsSslEnabled = context.HelmDomain.IsSslEnabled,
						ProtectedDirs = DumpProtectedDirs(context)
					};
				}
			}
			else if (package.FTPEnabled)
			{
				return new PhysicalHosting
				{
					Root = MapWwwRoot(context.HelmDomain).Replace('\\', '/'),
					Content = new List<Cid>(),
					Subdomains = new Subdomain[] {},
					MimeTypes = new List<MimeType>(),
					IsSslEnabled = false
				};
			}
			else {
				return null;
			}

		}

		private static void DumpMail(SiteContext context, SiteDump siteDump)
		{
			siteDump.MailLists = MailDumper.DumpMailLists(context, context.HelmDomain);
			siteDump.MailSystem = MailDumper.DumpMailSystem(context, context.HelmDomain);
		}

		/// <summary>
		/// Collects content archives in order www, SSL, virtual directories. The www and SSL
		/// archives are made only when the admin context dumps hosting content, while
		/// virtual-directory content is asked for every time.
		/// </summary>
		private static List<Cid> DumpContent(SiteContext context)
		{
			List<Cid> content = new List<Cid>();
			if (context.AdminContext.IsDumpingHostingContent)
			{
				Cid wwwContent = DumpWwwContent(context);
				if (wwwContent != null)
					content.Add(wwwContent);

				Cid sslContent = DumpSslContent(context);
				if (sslContent != null)
					content.Add(sslContent);
			}

			Cid vdirContent = VDirContentDumper.Dump(context);
			if (vdirContent != null)
			{
				content.Add(vdirContent);
			}

			return content;
		}

		private static Cid DumpWwwContent(SiteContext context)
		{
			string path = GetDomainPath(context.SubscriptionContext.HelmPackage, context.HelmDomain);
			if (path == null)
			{
				return null;
			}

			if (!Directory.Exists(path))
			{
				context.Report.AddIssue(new Issue("domain-directory-access", IssueSeverity.Error,
					"Domain directory doesn't exist or is not accessible.",
					"Content will not be migrated."));
				return null;
			}

			var helmContentFile = new DomainContentFile(context.AdminContext, context.HelmDomain, "www.zip");
			// Disposing the zipper at the end of the using block comes before CreateCid, so the
			// Cid is made only after the archive has been written.
			using (var zipper = helmContentFile.CreateZipper())
			{
				string wwwDir = Path.Combine(path, "wwwroot");
				if (Directory.Exists(wwwDir))
				{
					foreach (string file in Directory.GetFiles(wwwDir))
					{
						zipper.addFileToZip(Path.GetFileName(file), file);
					}
					foreach (string dir in Directory.GetDirectories(wwwDir))
					{
						zipper.addDirContentToZip(Path.GetFileName(dir), dir);
					}
				}
			}
			return helmContentFile.CreateCid(CidType.PlainCid);
		}

		/// <summary>
		/// Zips the SSL folder under the domain path into ssl.zip as a shareable Cid. A missing
		/// domain path or SSL folder gives null with no issue. An unset SSL folder name is reported
		/// only when SSL is enabled on the domain.
		/// </summary>
		private static Cid DumpSslContent(SiteContext context)
		{
			string path = GetDomainPath(context.SubscriptionContext.HelmPackage, context.HelmDomain);
			if (String.IsNullOrEmpty(path) || !Directory.Exists(path))
			{
				return null;
			}
			string sslFolder = GetSslFolderName(context.HelmDomain);
			if(String.IsNullOrEmpty(sslFolder)) {
				if(context.HelmDomain.IsSslEnabled) {
					context.Report.AddIssue(new Issue(
						"ssl-folder-name-not-configured",
						IssueSeverity.Warning,
						"SSL folder name is not configured in web service settings.",
						"Shared SSL will not be migrated correctly.")
					);
				}
				return null;
			}
			string sslPath = Path.Combine(path, sslFolder);
			if (!Directory.Exists(sslPath))
			{
				return null;
			}

			DomainContentFile helmContentFile = new DomainContentFile(context.AdminContext, context.HelmDomain,
			                                                          "ssl.zip");
			// Top-level files and directories are added under their own names, so the archive root
			// mirrors the SSL folder itself.
			using (PSAZipper zipper = helmContentFile.CreateZipper())
			{
				foreach (string file in Directory.GetFiles(sslPath))
				{
					zipper.addFileToZip(Path.GetFileName(file), file);
				}
				foreach (string dir in Directory.GetDirectories(sslPath))
				{
					zipper.addDirContentToZip(Path.GetFileName(dir), dir);
				}
			}
			return helmContentFile.CreateCid(CidType.ShareableCid);
		}

		#region FTP Users

		/// <summary>
		/// Builds one FtpUser per Helm3 FTP account of the domain. Read and write flags become
		/// permission entries, and the account's file path becomes a home path through
		/// MapRelativePath. Names and passwords come from admin-wide mappings, and any change to
		/// either is reported.
		/// </summary>
		private static List<FtpUser> DumpFtpUsers(SiteContext context)
		{
			List<FtpUser> users = new List<FtpUser>();
			// maybe the package *has* FTP service assigned, but not activated
			if (!context.SubscriptionContext.HelmPackage.FTPEnabled)
			{
				return users;
			}

			Helm3.CDomain domain = context.HelmDomain;
            foreach (Helm3.CFTPAccount helmAccount in Helm3.CFTPAccount.SearchByDomain(domain.Id))
			{
                List<FtpUserPermissionEntity> permissions = new List<FtpUserPermissionEntity>();
                if (helmAccount.AccessRead)
                {
                    permissions.Add(new FtpUserPermissionEntity(FtpUserPermission.read));
                }
                if (helmAccount.AccessWrite)
                {
                    permissions.Add(new FtpUserPermissionEntity(FtpUserPermission.write));
                }
                // For example, a Helm3 path "\wwwroot\images" on a web package maps to
                // httpdocs\example.com\images\ and is stored as "/httpdocs/example.com/images/".
                string accountPath = "/" + MapRelativePath(context, helmAccount.FilePath).Replace('\\', '/');
                // FtpUserNames must already contain an entry for every account id, because the
                // indexer throws on a missing key; the value may differ from the Helm3 name when
                // the account was renamed.
                string userName = context.AdminContext.FtpUserNames[helmAccount.Id];
                if (userName != helmAccount.UserName)
                {
                    context.Report.AddIssue(new Issue("ftp-account-renamed", IssueSeverity.Warning,
                                                      "FTP account name is not valid for Plesk or conflicts with another account.",
                                                      string.Format("FTP account '{0}' will be renamed to '{1}'",
                                                                    helmAccount.UserName, userName)));
                }
                string passwordChangeReason;
                // A non-null reason from TransformPassword means the returned password differs
                // from the stored one, and the reason is copied into the issue text.
                string password = Utils.TransformPassword(userName, helmAccount.Password, out passwordChangeReason);
                if (passwordChangeReason != null)
                {
                    context.Report.AddIssue(new Issue("ftp-password-changed", IssueSeverity.Warning,
                                                      "FTP account password doesn't satisfy to Plesk requirements.",
                                                      string.Format("Password for FTP account '{0}' will be changed: {1}",
                                                                    helmAccount.UserName, passwordChangeReason)));
                }

                FtpUser ftpUser = new FtpUser
                {
                    name = userName,
                    permission = permissions.ToArray(),
					sysuser = new SysUser
					{
						name = userName,
						home = accountPath,
						password = Utils.DumpPlainPassword(password)
					}
                };
				users.Add(ftpUser);
			}
			return users;
		}

		#endregion

		/// <summary>
		/// Returns null unless the package has DNS enabled and the domain has a DNS service with
		/// priority 1. Otherwise it builds a master zone with SOA timers from that service, NS
		/// records, and the domain's own records. It then drops A records shadowed by a CNAME and
		/// any CNAME at the zone apex.
		/// </summary>
		private static DnsZone DumpDnsZone(SiteContext context)
		{
			// is not always a case that if user has P.DNS then it has service assigned
			if (!context.SubscriptionContext.HelmPackage.DNSEnabled)
			{
				return null;
			}
			// users are allowed to assign two or more DNS services to one zone (why?)
			IList<Helm3.CService> domainServices = Helm3.CService.SearchByDomain(context.HelmDomain.Id, Helm3.ServiceType.Dns);
			Helm3.CService dnsService = null;
			// The loop does not stop at the first match, so when several services have priority 1
			// the last one in the list is used.
			foreach (Helm3.CService domainService in domainServices)
			{
				if (domainService.Priority == 1)
				{
					dnsService = domainService;
				}
			}
			if (dnsService == null)
			{
				return null;
			}

			List<DnsRec> dnsRecords = new List<DnsRec>();
			List<DnsZoneParam> zoneParams = new List<DnsZoneParam>();
			// The responsible-party address from the service replaces this default only when it is
			// non-empty.
			string email = "hostmaster@" + context.HelmDomain.Name;
			string helmEmail = dnsService.DNSResponsibleParty;
            if (!string.IsNullOrEmpty(helmEmail))
			{
				email = helmEmail;
			}

            Helm3.CServer.Get(dnsService.ServerId);

            zoneParams.Add(CreateDnsZoneParam(DnsZoneParamName.minimum, dnsService.DNSMinTTL));
            zoneParams.Add(CreateDnsZoneParam(DnsZoneParamName.refresh, dnsService.DNSRefreshInterval));
            zoneParams.Add(CreateDnsZoneParam(DnsZoneParamName.retry, dnsService.DNSRetryDelay));
            zoneParams.Add(CreateDnsZoneParam(DnsZoneParamName.expire, dnsService.DNSExpireLimit));
            // The zone TTL is a fixed value rather than one read from the service; all five
            // parameters are given in seconds by CreateDnsZoneParam.
            zoneParams.Add(CreateDnsZoneParam(DnsZoneParamName.ttl, 10800));

            foreach (string nameServer in dnsService.DNSNameServerRecords)
			{
				dnsRecords.Add(new DnsRec
				{
					src = context.HelmDomain.Name,
					type = new DnsRecTypeEntity(DnsRecType.NS),
					dst = nameServer.Split(',')[0].Trim()
				});
			}


			foreach (Helm3.CDNSRecord record in Helm3.CDNSRecord.SearchByDomain(context.HelmDomain.Id))
            {
                // A record that fails to convert is reported and skipped, so one bad record does
                // not stop the rest of the zone.
                try
                {
                    dnsRecords.Add(DnsSettingsDumper.DumpDnsRecord(record, context.HelmDomain.Name));
                }
                catch (Exception e)
                {
                    context.Report.AddIssue(new Issue("dns-record-error", IssueSeverity.Error,
                        $"Error while migrating DNS record: {e.Message}",
                        $"DNS record '{record.Name} {record.Type} {record.Data}' will not be migrated."
                    ));
                }
            }


            // CNAME and A records should not coexist (we must migrate only CNAME)
            foreach(var aRecord in dnsRecords.FindAll(r => r.type.Value == DnsRecType.A))
            {
                if (dnsRecords.Exists(
                    r =>
                        r.type.Value == DnsRecType.CNAME
                        && string.Equals(r.src, aRecord.src, StringComparison.InvariantCultureIgnoreCase)
                ))
                {
                    context.Report.AddIssue(new Issue("a-and-cname-dns-records", IssueSeverity.Warning,
                        $"There are both CNAME and A records for name '{aRecord.src}'",
                        "'A' record won't be migrated."
                    ));

                    dnsRecords.Remove(aRecord);
                }
            }

            // CNAME record for the zone itself should not coexist with other records (we must migrate only the other records)
            foreach (var cnameRecord in dnsRecords.FindAll(r => r.type.Value == DnsRecType.CNAME))
            {
                // This comparison with the domain name is an exact, case-sensitive string match.
                if(cnameRecord.src == context.HelmDomain.Name)
                {
                    context.Report.AddIssue(new Issue("cname-dns-records-coexist", IssueSeverity.Warning,
                        $"CNAME DNS zone record cannot coexist with other DNS records in the same zone '{cnameRecord.src}'",
                        "'CNAME' record won't be migrated."
                    ));
                    dnsRecords.Remove(cnameRecord);
                }
            }

            return new DnsZone
			{
				email = new CEmail(email),
				status = Utils.CreateEnabledStatus(),
				type = new DnsZoneTypeEntity(DnsZoneType.master),
				serialFormat = new DnsZoneSertialFormatEntity(DnsZoneSertialFormat.unixtimestamp),
				dnsrec = dnsRecords,
				dnsZoneParam = zoneParams
			};
		}

		/// <summary>
		/// Aliases are created only for web-enabled packages. Each alias is enabled with web on and
		/// DNS and mail off, and an empty array is returned when there are none.
		/// </summary>
		private static DomainAlias[] DumpAliases(SiteContext context)
		{
			List<DomainAlias> aliases = new List<DomainAlias>();

			// migrate domain aliases only to have P.Web
			if (context.SubscriptionContext.HelmPackage.WebEnabled)
			{
                foreach (Helm3.CDomainAlias helmAlias in Helm3.CDomainAlias.SearchByDomain(context.HelmDomain.Id))
				{
					aliases.Add(new DomainAlias
					{
						status = Utils.CreateEnabledStatus(),
						name = helmAlias.Name,
						web = new CBoolean(true),
						dns = new CBoolean(false),
						mail = new CBoolean(false)
					});
				}
			}

			return aliases.ToArray();
		}

        /// <summary>
        /// Each subdomain gets a standard hosting type with a root under the parent's web root. For
        /// example, subdomain blog of example.com gets httpdocs/example.com/blog. It also gets the
        /// subdomain scripting variant and its own copy of the domain's MIME types.
        /// </summary>
        private static Subdomain[] DumpSubdomains(SiteContext context)
		{
			List<Subdomain> subdomains = new List<Subdomain>();
            foreach (Helm3.CSubDomain subdomain in Helm3.CSubDomain.SearchByDomain(context.HelmDomain.Id))
			{
				subdomains.Add(new Subdomain(subdomain.Name, "")
				{
					hostingType = new SubdomainHostingTypeEntity(SubdomainHostingType.Standard),
					wwwRoot = Path.Combine(MapWwwRoot(context.HelmDomain), subdomain.Name).Replace('\\', '/'),
					scripting = DumpSubdomainScripting(context),
					mimetypes = new MimeTypes
					{
						mimetype = DumpMimeTypes(context).ToArray()
					}
				});
			}
			return subdomains.ToArray();
		}

		/// <summary>
		/// Shared scripting settings for the domain and its subdomains. ASP.NET is on when either
		/// version flag is set, and the runtime is "2.0" when version 2 is enabled and "1.1"
		/// otherwise, even with ASP.NET off. PHP follows the same pattern with versions "5" and
		/// "4". write_modify starts empty and is filled in only by the two callers.
		/// </summary>
		private static Scripting DumpScriptingCommon(SiteContext context)
		{
			Helm3.CDomain domain = context.HelmDomain;

			return new Scripting
			{
				asp_dot_net = new CBoolean(domain.IsAspNetEnabled || domain.IsAspNet2Enabled),
				managed_runtime_version = domain.IsAspNet2Enabled ? "2.0" : "1.1",
				php = new CBoolean(domain.IsPhpEnabled || domain.IsPhp5Enabled),
				php_handler_type = new PhpHandlerTypeEntity("cgi"),
				php_version = domain.IsPhp5Enabled ? "5" : "4",
				cgi = new CBoolean(domain.IsCgiEnabled),
				perl = new CBoolean(domain.IsPerlEnabled),
				asp = new CBoolean(domain.IsAspEnabled),
				python = new CBoolean(domain.IsPythonEnabled),
				coldfusion = new CBoolean(domain.IsColdFusionEnabled),
				write_modify = "",
				ssi_html = new CBoolean(false),
				miva = new CBoolean(false)
			};
		}

		/// <summary>
		/// Same as the domain scripting, but a granted write permission selects the subdomain write
		/// template.
		/// </summary>
		private static Scripting DumpSubdomainScripting(SiteContext context)
		{
			Scripting result = DumpScriptingCommon(context);
			Helm3.CDomain domain = context.HelmDomain;
			if (domain.IsWritePermissionsGranted)
			{
				result.write_modify = "subdomain_write_template.xml";
			}
			return result;
		}

		/// <summary>
		/// A granted write permission selects the hosting write template for the main site.
		/// </summary>
		private static Scripting DumpDomainScripting(SiteContext context)
		{
			Scripting result = DumpScriptingCommon(context);
            Helm3.CDomain domain = context.HelmDomain;
			if (domain.IsWritePermissionsGranted)
			{
				result.write_modify = "hosting_write_template.xml";
			}
			return result;
		}

		/// <summary>
		/// Copies each Helm3 MIME mapping of the domain as an extension and content-type pair, in
		/// the order the search returns them.
		/// </summary>
		private static List<MimeType> DumpMimeTypes(SiteContext context)
		{
			List<MimeType> mimeTypes = new List<MimeType>();
            foreach (Helm3.CMIMEType helmMimeType in Helm3.CMIMEType.SearchByDomain(context.HelmDomain.Id))
            {
				mimeTypes.Add(new MimeType()
				{
					ext = helmMimeType.Extension,
					value = helmMimeType.ContentType
				});
			}
			return mimeTypes;
		}

		#region ODBC

		/// <summary>
		/// Converts each Helm3 DSN into a driver name and connection string. Access and Excel DSNs
		/// point to a file under the subscription's main-domain vhost root. Database DSNs look up
		/// the Helm3 database and its service for server, port and credentials. Text CSV, unknown
		/// types and DSNs whose database is missing are reported, and the continue statements skip
		/// them so they are never added.
		/// </summary>
		private static List<OdbcDsn> DumpOdbcDsns(SiteContext context)
		{
			List<OdbcDsn> dsns = new List<OdbcDsn>();
            foreach (Helm3.CODBCDSN helmDsn in Helm3.CODBCDSN.SearchByDomain(context.HelmDomain.Id))
			{
				OdbcDsn dsn = new OdbcDsn
				{
					name = helmDsn.Name
				};

				switch (helmDsn.Type)
				{
					case Helm3.ODBCDSNType.MSAccess:
					case Helm3.ODBCDSNType.MSExcel:
						// The vhost root uses the subscription's main domain name, while the file
						// path inside it is mapped with this site's domain. Because the path
						// starts with db rather than wwwroot, MapRelativePath places it under
						// private\<domain>.
						string vhostRoot = Path.Combine(Const.ZalnotorVhostsRoot, context.SubscriptionContext.MainDomainName);
						string relativePath = MapRelativePath(context, Path.Combine("db", Utils.TrimSlashes(helmDsn.FileLocation)));
						string absolutePath = Path.Combine(vhostRoot, relativePath);
						if (helmDsn.Type == Helm3.ODBCDSNType.MSAccess)
						{
							dsn.driver = "Microsoft Access Driver (*.mdb)";
							dsn.connectionString = String.Format("DRIVER={{Microsoft Access Driver (*.mdb)}};DBQ={0};", absolutePath);
						}
						else
						{
							dsn.driver = "Microsoft Excel Driver (*.xls)";
							dsn.connectionString = String.Format("DRIVER={{Microsoft Excel Driver (*.xls)}};DBQ={0};", absolutePath);
						}
						break;
					case Helm3.ODBCDSNType.TextCSV:
						context.Report.AddIssue(new Issue("text-file-odbc", IssueSeverity.Error,
						                                  string.Format("Text file ODBC DSNs are not supported by Plesk"),
						                                  string.Format("ODBC DSN '{0}' will not be migrated.",
						                                                helmDsn.Name)));
						continue;
					case Helm3.ODBCDSNType.MSSQL7:
					case Helm3.ODBCDSNType.MySQL:
					case Helm3.ODBCDSNType.MSSQL2K:
					case Helm3.ODBCDSNType.MSSQL2005:
					case Helm3.ODBCDSNType.MySQL5:
						CDatabase helmDB = CDatabase.Search(helmDsn.DBId);
						if (helmDB == null)
						{
							context.Report.AddIssue(new Issue("odbc-database-not-found", IssueSeverity.Error,
							                                  "Database referenced by ODBC DSN record is not found.",
							                                  string.Format("ODBC DSN '{0}' will not be migrated.", helmDsn.Name)));
							continue;
						}
						Helm3.CService dbService = Helm3.CService.GetByDomain(helmDB.DomainId, helmDB.ServiceSetId, Helm3.ServiceType.Database);
						if (helmDsn.Type == Helm3.ODBCDSNType.MySQL || helmDsn.Type == Helm3.ODBCDSNType.MySQL5)
						{
							dsn.driver = "MySQL ODBC 3.51 Driver";
							dsn.connectionString = String.Format("DRIVER={{MySQL ODBC 3.51 Driver}};Server={{{0}}};Database={{{1}}};User={{{2}}};Password={{{3}}};Port={{{4}}};",
										dbService.DBServerIP, helmDB.Name, dbService.DBUser, dbService.DBPassword,
										dbService.DBServerPort);
						}
						else
						{
							dsn.driver = "SQL Server";
							// The SQL Server form puts host and port together as tcp:host,port,
							// and the database name comes last.
							dsn.connectionString = String.Format("DRIVER={{SQL Server}};SERVER={{tcp:{0},{1}}};UID={{{2}}};PWD={{{3}}};DATABASE={{{4}}};",
									dbService.DBServerIP, dbService.DBServerPort, dbService.DBUser, dbService.DBPassword, helmDB.Name);
						}
						break;
					default:
						context.Report.AddIssue(new Issue("unknown-odbc-dsn-type", IssueSeverity.Error,
						                                  "ODBC DSN has unknown type.",
						                                  string.Format("ODBC DSN '{0}' will not be migrated.", helmDsn.Name)));
						continue;
				}

				dsns.Add(dsn);
			}
			return dsns;
		}

        #endregion

		/// <summary>
		/// Builds password-protected directory entries from Helm3 secure folders. Group membership
		/// is flattened into per-folder user lists. Every user name is made valid and unique, then
		/// given a newly generated password. Folders whose normalized path fails the name rules are
		/// reported and dropped. Each user's new name and password is written to the report, since
		/// the original password is not available as plain text.
		/// </summary>
		private static PDir[] DumpProtectedDirs(SiteContext context)
		{
			Helm3.CDomain helmDomain = context.HelmDomain;
			Dictionary<string, IList<string>> groupNameToUsers = new Dictionary<string, IList<string>>();
			// Users of each group are fetched once up front so that folders sharing a group do not
			// query the group again.
			foreach (string groupName in Helm3.CSecureFolder.SearchGroups(helmDomain.Id))
			{
				groupNameToUsers.Add(groupName, Helm3.CSecureFolder.SearchUsersByGroup(helmDomain.Id, groupName));
			}

			bool foundGroups = false;

			List<SecureFolderInfo> secureFolders = new List<SecureFolderInfo>();
			Set<string> foundUsers = new Set<string>();
			foreach (string folderPath in Helm3.CSecureFolder.SearchFolders(helmDomain.Id))
			{
				SecureFolderInfo secureFolder = new SecureFolderInfo(folderPath);
				foreach (string groupName in Helm3.CSecureFolder.SearchGroupsByFolder(helmDomain.Id, folderPath))
				{
					// group with no users => no special handling is required
					IList<string> users;
					if (groupNameToUsers.TryGetValue(groupName, out users))
					{
						// The flattening warning is raised only when some referenced group
						// actually has users; empty groups add nothing.
						foundGroups = foundGroups || users.Count > 0;
						secureFolder.Users.AddRange(users);
					}
				}
				secureFolder.Users.AddRange(Helm3.CSecureFolder.SearchUsersByFolder(helmDomain.Id, folderPath));
				secureFolders.Add(secureFolder);
				foundUsers.AddRange(secureFolder.Users);
			}

			if (foundGroups)
			{
				context.Report.AddIssue(new Issue("secure-folder-group-flattened", IssueSeverity.Warning,
				                                  "Plesk doesn't support user groups for secure folders.",
				                                  "Secure folder groups will not be migrated; group users will be migrated as individual users."
				        ));
			}

			// rename users in not compatible with Plesk, then create
			Dictionary<string, string> userNames = new Dictionary<string, string>();
			// Each original name goes through the same generator instance, so the generator sees
			// every earlier name for this domain; 255 is passed as its constructor argument.
			UniqueNamesGenerator nameGenerator = new UniqueNamesGenerator(255);
			foreach (string name in foundUsers)
			{
				// Characters outside letters, digits, underscore, dot and hyphen become
				// underscores, and leading hyphens, dots and underscores are removed. For example,
				// "john doe" gives "john_doe", "__admin" gives "admin", and "---" becomes empty
				// and so falls back to "USER".
				string preparedName = Regex.Replace(name, "[^A-Za-z0-9_.-]", "_");
				preparedName = preparedName.TrimStart('-', '.', '_');
				if (preparedName == "")
				{
					preparedName = "USER";
				}
				preparedName = nameGenerator.Generate(preparedName);
				if (name != preparedName)
				{
					context.Report.AddIssue(new Issue("secure-folder-user-renamed", IssueSeverity.Warning,
												  "Secure folder user doesn't comply with Plesk's naming rules.",
												  string.Format("Secure folder user '{0}' will be renamed to '{1}'.", name, preparedName)
												  ));
				}
				userNames.Add(name, preparedName);
			}

			// Passwords are keyed by the new name, so every lookup goes through userNames first,
			// as the loops below do.
			Dictionary<string, string> userPasswords = new Dictionary<string, string>();
			// One Random instance is shared across all users rather than created per call, so the
			// generated passwords come from one sequence.
			Random rnd = new Random();
			foreach (string name in userNames.Values)
			{
				userPasswords.Add(name, GenerateProtectedDirPassword(name, rnd));
			}

			// create pdirs
			List<PDir> pdirs = new List<PDir>();
			foreach (SecureFolderInfo secureFolder in secureFolders)
			{
				// create pdusers
				List<PdUser> pdusers = new List<PdUser>();
				foreach (string userName in secureFolder.Users)
				{
					string newName = userNames[userName];
					string password = userPasswords[newName];
					pdusers.Add(new PdUser
					{
						name = newName,
						password = Utils.DumpPlainPassword(password)
					});
				}

				// For example, "\members\" becomes "/members/" and then "members".
				string pdirPath = secureFolder.Path;
				// backslashes are not allowed in PDIR names
				pdirPath = pdirPath.Replace('\\', '/');
				// leading/trailing slashes are allowed by DB layout, but not in Plesk 8.6.0
				pdirPath = pdirPath.Trim('/');

				// The first pattern allows only letters, digits, spaces and the listed
				// punctuation. The second rejects double slashes, a leading or trailing dot, a dot
				// next to a slash, and a space next to a slash. So "a//b", ".hidden" and "dir/ x"
				// are all refused, while the folder's content is still migrated.
				if (!Regex.IsMatch(pdirPath, "^[0-9a-zA-Z\\-_.\\/~@!\\+=\\^\\(\\)\\[\\]\\{\\}, ]+$")
					|| Regex.IsMatch(pdirPath, "\\/\\/|^\\.|\\.$|\\/\\.|\\.\\/|\\/ | \\/"))
				{
					context.Report.AddIssue(new Issue("invalid-secure-folder-name", IssueSeverity.Error,
						"Secure folder name doesn't satisfy to Plesk requirements.",
						string.Format("Secure folder '{0}' will not be migrated (it's content will). Site will be suspended.", secureFolder.Path)
					));
					continue;
				}

				pdirs.Add(new PDir
				{
					name = pdirPath,
					pduser = pdusers.ToArray()
				});
			}

			// Reports every collected user, including users of folders dropped above, with the
			// password they will receive; the text mentions the new name only when the user was
			// renamed.
			foreach (string userName in foundUsers)
			{
				string newName = userNames[userName];
				string password = userPasswords[newName];
				context.Report.AddIssue(new Issue("secure-folder-user-password", IssueSeverity.Warning,
				                                  "Password for secure folder user is not known in plain text.",
				                                  string.Format(userName == newName ? "User {0} will be migrated with password {2}."
				                                        : "User {0} (renamed to {1}) will be migrated with password {2}.", userName, newName, password)
				        ));
			}
			return pdirs.ToArray();
		}


		/// <summary>
		/// Warns when the domain's own web IP differs from the subscription's single IP in either
		/// address or type; the dump always uses the subscription IP.
		/// </summary>
		private static void CheckIp(SiteContext context)
		{
			Ip enforcedIp = context.SubscriptionContext.IpAddress;
			Ip originalIp = Utils.DumpIp(context.HelmDomain.WebSiteIp);
			if (!originalIp.ipAddress.Value.Equals(enforcedIp.ipAddress.Value) ||
				originalIp.ipType.Value != enforcedIp.ipType.Value)
			{
				context.Report.AddIssue(new Issue("ip-change", IssueSeverity.Warning,
				                                  "All domains in Plesk subscription share one IP.",
				                                  string.Format("IP address {0} will be used instead of {1}.", FormatIp(enforcedIp),
				                                                FormatIp(originalIp))
				        ));
			}
		}

		/// <summary>
		/// Only raises a NotImplemented issue when the domain has at least one custom HTTP error
		/// page; the pages themselves are not dumped.
		/// </summary>
		private static void CheckCustomErrorPages(SiteContext context)
		{
			IList<Helm3.CHTTPError> customErrorPages = Helm3.CHTTPError.SearchByDomain(context.HelmDomain.Id);
			if (customErrorPages.Count > 0)
			{
				context.Report.AddIssue(new Issue("custom-error-pages", IssueSeverity.NotImplemented,
				                                  "Migration of custom error pages is not currently supported.",
				                                  "Custom error pages will not be migrated."
				        ));
			}
		}

        /// <summary>
        /// Maps a Helm3 path relative to the domain folder into the target layout. Surrounding
        /// backslashes are trimmed and one trailing backslash is added, so both "wwwroot" and
        /// "wwwroot\x" match the prefix while "wwwrootx" does not. On a web package a wwwroot path
        /// moves under httpdocs\&lt;domain&gt;; everything else goes under private\&lt;domain&gt;.
        /// For example, an empty path gives private\example.com.
        /// </summary>
        private static string MapRelativePath(SiteContext context, string path)
		{
			Helm3.CPackage package = context.SubscriptionContext.HelmPackage;
			string relPath = path.Trim('\\');
			if (relPath != "")
			{
				relPath += '\\';
			}
			string mapped;
			if (package.WebEnabled && relPath.StartsWith("wwwroot\\"))
            {
                mapped = Path.Combine(MapWwwRoot(context.HelmDomain), relPath.Remove(0, "wwwroot\\".Length));
			}
			else
			{
				mapped = Path.Combine(Path.Combine("private", context.HelmDomain.Name), relPath);
			}
			return mapped;
		}

		/// <summary>
		/// Every zone parameter is stored as a decimal string with the unit set to seconds.
		/// </summary>
		private static DnsZoneParam CreateDnsZoneParam(DnsZoneParamName name, int value)
		{
			return new DnsZoneParam
			{
				name = new DnsZoneParamNameEntity(name),
				unit = new DnsZoneParamUnitEntity(DnsZoneParamUnit.sec),
				value = value.ToString()
			};
		}

		private static string FormatIp(Ip ip)
		{
			return string.Format("{0} ({1})", ip.ipAddress.Value, ip.ipType.Value);
		}

		/// <summary>
		/// Passes the shared Random and the value 6 through to Utils.GenerateUserPassword.
		/// </summary>
		private static string GenerateProtectedDirPassword(string userName, Random rnd)
		{
			return Utils.GenerateUserPassword(userName, 6, rnd);
		}

		/// <summary>
		/// Holds one secure folder's original Helm3 path and the combined users from its groups and
		/// its direct assignments; the path is normalized only when the PDir is built.
		/// </summary>
		private sealed class SecureFolderInfo
		{
			public SecureFolderInfo(string path)
			{
				Path = path;
				Users = new Set<string>();
			}

			public string Path { get; private set; }
			public Set<string> Users { get; private set; }
		}
    }
}

/*
 * Converts one hosting package from the source control panel into a single subscription object of
 * the dump schema, including its sites, plans, limits, permissions, system user, scheduled tasks
 * and a private-content archive. Dump picks a shared IP and a main domain, stores both on the
 * shared SubscriptionContext, dumps every domain through SiteDumper, and hands the results to
 * ConvertToDomain. ConvertToDomain merges per-site data at subscription level and registers each
 * object's path with the FileNameStructureCreator, parent before children. Problems are recorded
 * on the context's report; a missing plan or a missing shared IP throws IssueException instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using HelmMigrator.Compatibility;
using Helm3;
using psadumpschema;
using psa.idna;
using Types = psadumpschema.Types;
using System.Text;
using System.Xml;
using psacontentfile;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// Stateless converter: every member is static and all state travels through the
	/// SubscriptionContext and FileNameStructureCreator passed in.
	/// </summary>
	internal sealed class SubscriptionDumper
	{
		/// <summary>
		/// Literal consisting of two double-quote characters, written as the email attribute of the
		/// schedule node and of every task node.
		/// </summary>
		private const string CronTaskNoEmail = "\"\"";

		/// <summary>
		/// Returns the subscription Domain. The owner object is only passed to path registration,
		/// so the caller decides where the subscription sits in the dump tree.
		/// </summary>
		public static Domain Dump(SubscriptionContext context, object owner, FileNameStructureCreator fsCreator)
		{
			IList<CDomain> helmDomains = CDomain.SearchByPackage(context.HelmPackage.Id);
			// The IP is chosen and stored on the context before any site is dumped, so that every
			// later step reads the same subscription IP from the context.
			context.IpAddress = ChooseSubscriptionIp(context, helmDomains);
			SiteDump mainDomain;
			CDomain helmMainDomain = SelectMainDomain(context, helmDomains);
			// A generated fake main domain holds the subscription only when no real main domain is
			// found; every other real domain becomes an extra site.
			if (helmMainDomain != null)
			{
				// MainDomainName is set before any DumpSite call, and DumpLimits later reuses it
				// in its issue text.
				context.MainDomainName = helmMainDomain.Name;
				mainDomain = DumpSite(context, helmMainDomain, fsCreator);
			}
			else
			{
				mainDomain = SiteDumper.DumpFake(context);
				context.MainDomainName = mainDomain.DomainName;
			}
			List<SiteDump> siteDomains = new List<SiteDump>();
			foreach (CDomain helmDomain in helmDomains)
			{
				// Relies on the context to recognise the main domain chosen above, so it is not
				// dumped a second time as an extra site; a fake main domain matches none of the
				// real domains.
				if (context.IsMainDomain(helmDomain))
					continue;

				siteDomains.Add(DumpSite(context, helmDomain, fsCreator));
			}

			return ConvertToDomain(context, mainDomain, siteDomains, owner, fsCreator);
		}

		/// <summary>
		/// Merges the main dump and the extra sites into one Domain. Databases and FTP users from
		/// every site are pooled at subscription level, while each extra site also keeps its own
		/// databases for path registration.
		/// </summary>
		private static Domain ConvertToDomain(SubscriptionContext context, SiteDump mainDomain, IEnumerable<SiteDump> siteDomains, object owner, FileNameStructureCreator fsCreator)
		{
			var sites = new List<Site>();
			var helmSiteDomains = new List<CDomain>();

			var databases = new List<Database>(mainDomain.Databases);
			var ftpUsers = new List<FtpUser>(mainDomain.FtpUsers);
			foreach (var siteDomain in siteDomains)
			{
				databases.AddRange(siteDomain.Databases);
				ftpUsers.AddRange(siteDomain.FtpUsers);

				helmSiteDomains.Add(siteDomain.HelmDomain);
				var site = ConvertToSite(context, siteDomain, mainDomain, fsCreator);
				// The site's path is registered before its databases, subdomains and hosting,
				// since those are registered relative to the site object.
				fsCreator.RegistryDomainObjectPath(site, owner);
				if (site.databases is object)
				{
					foreach (Database database in site.databases.database)
					{
						fsCreator.RegistryDatabaseObjectPath(database, "", "", site);
					}
				}
				if (site.phosting is object)
				{
					if (site.phosting.subdomains is object)
					{
						foreach (Subdomain subdomain in site.phosting.subdomains.subdomain)
						{
							fsCreator.RegistrySubdomainObjectPath(subdomain, "", site);
						}
					}
					fsCreator.RegistryPhostingObjectPath(site.phosting, "", site);
				}
				sites.Add(site);
			}

			CPackage helmPackage = context.HelmPackage;

			var plans = new List<Plan>();
			string planId;
			// The package's plan must have been mapped by the reseller context; otherwise the
			// whole subscription is rejected by throwing IssueException rather than migrated
			// without a plan.
			if (context.ResellerContext.PlanGuids.Contains(context.HelmPackage.PlanId))
			{
				planId = context.ResellerContext.PlanGuids[context.HelmPackage.PlanId];
				plans.Add(new Plan("1", planId));
			}
			else
			{
				throw new IssueException(new Issue(
					"no-plan-id",
					IssueSeverity.Error,
					"The plan is absent.",
					string.Format("The plan with id {0} is absent.", context.HelmPackage.PlanId)));
			}

			foreach (CPurchasedFeature purchasedFeature in CPurchasedFeature.SearchByPackage(context.HelmPackage.Id))
			{
				string addonGuid;
				// Three outcomes per purchased feature: mapped to a real GUID adds an addon plan;
				// mapped to Const.EmptyGuid adds nothing and reports nothing; not mapped at all
				// reports an extra-feature issue.
				if (context.ResellerContext.AddonGuids.TryGet(purchasedFeature.Id, out addonGuid))
				{
					if (addonGuid != Const.EmptyGuid)
					{
						plans.Add(new Plan("1", addonGuid) { is_addon = new Types.CBoolean(true) });
					}
				}
				else
				{
					DomainTemplateDumper.ReportExtraFeatureIssue(context, purchasedFeature.Feature.Name,
																				 purchasedFeature.Feature.LimitPropertyId);
				}
			}

			// With a fake main domain and a non-zero MaxDomains limit, the package-domain addon is
			// attached in addition to the plan and the feature addons.
			if (mainDomain.IsFake && context.HelmPackage[LimitName.MaxDomains] != 0)
			{
				plans.Add(new Plan("1", DomainTemplateDumper.GetPackageDomainAddonGuid(context.ResellerContext)) { is_addon = new Types.CBoolean(true) });
			}

			// Guid.NewGuid gives a fresh random GUID on each run, so the subscription GUID is not
			// stable across dumps; the ASCII name comes from IDN conversion of the main domain
			// name.
			Domain domain = new Domain("", mainDomain.DomainName, Idn.ToAscii(mainDomain.DomainName), Guid.NewGuid().ToString(), context.ClientContext.Client);
			domain.vendor_guid = context.AdminContext.AccountGuids[helmPackage.ResellerAccountName];
			domain.preferences = new DomainPreferences();
			domain.preferences.subscription = new Subscription();
			domain.preferences.subscription.locked = new Types.CBoolean(true);
			domain.preferences.subscription.plan = plans;
			domain.properties = new DomainProperties();
			domain.properties.webspaceStatus = Utils.CreateEnabledStatus();
			// Ip stays null when no IP was chosen, leaving the property absent instead of an empty
			// list.
			domain.properties.ip = context.IpAddress != null ? new List<Ip>(new[] { context.IpAddress }) : null;
			domain.databases = new Databases();
			domain.databases.database = databases.ToArray();
			domain.limitsAndPermissions = new DomainLimitsAndPermissions();
			domain.limitsAndPermissions.limit = DumpLimits(context.HelmPackage, context);
			domain.limitsAndPermissions.permission = DumpPermissions(context.HelmPackage);

			// The main dump is passed both as the site and as the main site. ConvertCommon fills
			// owner, status, mail and hosting; for a physical main domain it creates
			// domain.phosting, which the block below depends on.
			ConvertCommon(context, domain, mainDomain, mainDomain);

			// Sites, pooled FTP users and private content are attached only when the main domain
			// got physical hosting; under forwarding or no hosting, phosting stays null and none
			// of them are set.
			if (domain.phosting is object)
			{
				domain.phosting.sites = new Sites();
				domain.phosting.sites.site = sites.ToArray();
				domain.phosting.ftpusers = new FtpUsers();
				domain.phosting.ftpusers.ftpuser = ftpUsers.ToArray();
				if (context.AdminContext.IsDumpingHostingContent)
				{
					List<Cid> contentCids;
					if (domain.phosting.content is object)
					{
						// Content cids already produced for the wwwroot are kept, and the private
						// archive cid is appended after them.
						contentCids = new List<Cid>(domain.phosting.content.cid);
					}
					else
					{
						contentCids = new List<Cid>();
					}
					contentCids.Add(DumpPrivateContent(context, mainDomain, helmSiteDomains));
					domain.phosting.content = new Content();
					domain.phosting.content.cid.AddRange(contentCids);
				}

				// A fake main domain has no HelmDomain, so the app-pool check is skipped for it
				// entirely.
				if (!mainDomain.IsFake)
				{
					bool hasIsolatedAppPool = mainDomain.HelmDomain.HasIsolatedAppPool;
					if (!hasIsolatedAppPool)
					{
						// One real domain with an isolated application pool is enough to give the
						// whole subscription a pool; the loop stops at the first match.
						foreach (SiteDump siteDomain in siteDomains)
						{
							if (siteDomain.HelmDomain.HasIsolatedAppPool)
							{
								hasIsolatedAppPool = true;
								break;
							}
						}
					}
					if (hasIsolatedAppPool)
					{
						if (domain.phosting.preferences == null)
							domain.phosting.preferences = new PhostingPreferences();

						// Pool is turned on with CPU usage monitoring switched off; Value -1
						// accompanies the disabled state.
						domain.phosting.preferences.iisAppPool = new Types.EmbeddedValue<Types.IisApplicationPool>(
							new Types.IisApplicationPool
							{
								TurnedOn = new Types.CBoolean(true),
								CpuUsageMonitoring = new Types.IisAppPoolCpuUsageMonitoring
								{
									State = new Types.CBoolean(false),
									Value = -1
								},
							});
					}
				}
			}

			fsCreator.RegistryDomainObjectPath(domain, owner);
			// A fake main domain gets only its own path registered; its databases, subdomains and
			// hosting are not registered.
			if (!mainDomain.IsFake)
			{
				if (domain.databases is object)
				{
					foreach (Database database in domain.databases.database)
					{
						fsCreator.RegistryDatabaseObjectPath(database, "", "", domain);
					}
				}
				if (domain.phosting is object)
				{
					if (domain.phosting.subdomains is object)
					{
						foreach (Subdomain subdomain in domain.phosting.subdomains.subdomain)
						{
							fsCreator.RegistrySubdomainObjectPath(subdomain, "", domain);
						}
					}
					fsCreator.RegistryPhostingObjectPath(domain.phosting, "", domain);
				}
			}
			return domain;
		}

		private static Site ConvertToSite(SubscriptionContext context, SiteDump siteDump, SiteDump mainDomainDump, FileNameStructureCreator fsCreator)
		{
			// Each extra site gets a new random GUID and an empty property set that ConvertCommon
			// fills in.
			Site site = new Site("", siteDump.DomainName, Idn.ToAscii(siteDump.DomainName), Guid.NewGuid().ToString());
			site.properties = new DomainProperties();

			ConvertCommon(context, site, siteDump, mainDomainDump);
			return site;
		}

		/// <summary>
		/// Shared conversion for the main domain and for extra sites. Real-domain fields such as
		/// crDate and the disabled status are read only when the dump is not fake, because a fake
		/// dump has no HelmDomain.
		/// </summary>
		private static void ConvertCommon(SubscriptionContext context, Site site, SiteDump siteDump, SiteDump mainDomainDump)
		{
			// Every site, main or extra, is owned by the package's account, not by the reseller.
			site.ownerGuid = context.AdminContext.AccountGuids[context.HelmPackage.AccountName];
			site.www = new Types.CBoolean(true);
			if (!siteDump.IsFake)
			{
				site.crDate = Utils.DumpDate(siteDump.HelmDomain.LastModified);
			}
			site.properties.dnsZone = siteDump.DnsZone;
			// Compares the number of protected directories that were dumped with the number of
			// secure folders the source holds. For example, 2 dumped against 3 in the source means
			// one was skipped, so the site is suspended.
			bool securedFoldersSkipped = !siteDump.IsFake && siteDump.Hosting is PhysicalHosting
																 && ((PhysicalHosting)siteDump.Hosting).ProtectedDirs != null
																 && ((PhysicalHosting)siteDump.Hosting).ProtectedDirs.Length != CSecureFolder.SearchFolders(siteDump.HelmDomain.Id).Count;
			if (securedFoldersSkipped)
			{
				context.Report.AddIssue(new Issue(
					"secure-folders-skipped",
					IssueSeverity.Warning,
					"Some secure folders will not be migrated.",
					"Site will be suspended to prevent unauthorized access to content."));
				site.properties.status = Utils.CreateDisabledStatus(Types.DisabledByName.SubscriptionSuspendedByAdmin);
			}
			else
			{
				site.properties.status = !siteDump.IsFake && siteDump.HelmDomain.Status == DomainStatus.Disabled
																 ? Utils.CreateDisabledStatus(Types.DisabledByName.SubscriptionSuspendedByAdmin)
																 : Utils.CreateEnabledStatus();
			}
			// The main Domain already has preferences carrying the subscription plans, so the
			// object is reused and not replaced; an extra Site starts with none.
			if (site.preferences == null)
				site.preferences = new DomainPreferences();
			site.preferences.domainAlias = siteDump.Aliases;
			site.maillists = siteDump.MailLists;
			site.mailsystem = siteDump.MailSystem;
			site.odbcDsn = siteDump.OdbcDsns.ToArray();
			ConvertDomainHosting(context, siteDump, site);
		}

		/// <summary>
		/// Builds the hosting part of a site. No hosting leaves the site without hosting;
		/// forwarding sets only the target URL; anything else is handled as PhysicalHosting.
		/// </summary>
		private static void ConvertDomainHosting(SubscriptionContext context, SiteDump siteDump, Site site)
		{
			if (siteDump.Hosting == null)
				return;

			if (siteDump.Hosting is ForwardHosting)
			{
				ForwardHosting forwardHosting = (ForwardHosting)siteDump.Hosting;
				site.shostingObject = new Types.Forwarding { url = forwardHosting.Url };
				return;
			}

			PhysicalHosting physicalHosting = (PhysicalHosting)siteDump.Hosting;

			Phosting phosting;
			// Only the subscription's Domain gets DomainPhosting, with the system user and shared
			// SSL. Extra sites get plain Phosting, and shared SSL is reported as not migrated for
			// them.
			if (site is Domain)
			{
				Domain domain = (Domain)site;
				DomainPhosting domainPhosting;
				domainPhosting = new DomainPhosting();
				domainPhosting.preferences = new PhostingPreferences();
				domainPhosting.preferences.sysuser = DumpSysUser(context, siteDump);
				phosting = domain.phosting = domainPhosting;

				if (physicalHosting.IsSslEnabled)
				{
					string sslDomain = context.AdminContext.SslDomain;
					if (sslDomain is object)
					{
						// The source's shared SSL domain may differ from the single one configured
						// on the target; both names are compared ignoring case.
						string helmSslDomain = SiteDumper.GetSslDomainName(siteDump.HelmDomain);
						// Folder name is the site name with dots turned into hyphens, e.g.
						// "example.com" becomes "example-com". It names the virtual directory and
						// the redirect path in the issue text.
						string sslFolderName = site.name.Replace('.', '-');
						if (!sslDomain.Equals(helmSslDomain, StringComparison.InvariantCultureIgnoreCase))
						{
							context.Report.AddIssue(new Issue(
								"shared-ssl-redirection",
								IssueSeverity.Information,
								"Migration doesn't support multiple shared SSL master domains.",
								string.Format("Old shared SSL URLs https://{0}/{1}/ will be redirected to https://{2}/{1}/ .",
								(helmSslDomain ?? "[unknown domain]"),
								sslFolderName,
								sslDomain)));
						}
						if (phosting.preferences == null)
							phosting.preferences = new PhostingPreferences();
						phosting.preferences.sharedSsl = new SharedSsl[] {
							new SharedSsl {
								requireSsl = new Types.CBoolean(true),
								target = new Types.SharedSslTargetTypeEntity(Types.SharedSslTargetType.NamedVirtualDirectory),
								virtualDirectoryName = sslFolderName,
							}
						};
					}
					else
					{
						context.Report.AddIssue(new Issue(
							"no-shared-ssl-domain",
							IssueSeverity.Error,
							"No one Shared SSL domain is configured.",
							"Shared SSL will be disabled."));
					}
				}
			}
			else
			{
				phosting = site.phosting = new Phosting();
				phosting.preferences = new PhostingPreferences();

				if (physicalHosting.IsSslEnabled)
				{
					context.Report.AddIssue(new Issue(
						"shared-ssl-for-addon-domain",
						IssueSeverity.Error,
						"Shared SSL can be migrated only for main domain of a subscription.",
						"Shared SSL will not be enabled."));
				}
			}
			phosting.wwwRoot = physicalHosting.Root;

			// Content and subdomain containers are created only when there is something to put in
			// them, so empty lists leave the elements absent.
			if (physicalHosting.Content.Count != 0)
			{
				phosting.content = new Content();
				phosting.content.cid.AddRange(physicalHosting.Content);
			}
			if (physicalHosting.Subdomains.Length != 0)
			{
				phosting.subdomains = new Subdomains();
				phosting.subdomains.subdomain = physicalHosting.Subdomains;
			}

			phosting.limitsAndPermissions = new PhostingLimitsAndPermissions();
			phosting.limitsAndPermissions.scripting = physicalHosting.Scripting;

			phosting.mimetypes = new MimeTypes();
			phosting.mimetypes.mimetype = physicalHosting.MimeTypes.ToArray();

			phosting.preferences.pdir = physicalHosting.ProtectedDirs;

			// Web statistics are set to Smart when the package has stats enabled, otherwise marked
			// not installed.
			phosting.webstat = new Types.WebstatValueEntity(context.HelmPackage.StatsEnabled ? Types.WebstatValue.Smart : Types.WebstatValue.NotInstalled);
		}

		/// <summary>
		/// Wraps the domain in a SiteContext tied to the subscription context and lets SiteDumper
		/// produce the site dump; exceptions reach the caller unchanged.
		/// </summary>
		private static SiteDump DumpSite(SubscriptionContext context, CDomain helmDomain, FileNameStructureCreator fsCreator)
		{
			SiteContext siteContext = new SiteContext(context, helmDomain);
			try
			{
				return SiteDumper.Dump(siteContext, fsCreator);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// The system user takes its password from the package's customer account and its login
		/// from the subscription user name registered for the main site's DomainId.
		/// </summary>
		private static SysUser DumpSysUser(SubscriptionContext context, SiteDump mainSite)
		{
			CUser helmSysUser = CUser.GetByName(context.HelmPackage.AccountName, AccountType.Customer);

			string cron = null;
			try
			{
				// A failure anywhere in cron generation is reported and leaves cron null, so the
				// system user is still produced without scheduled tasks.
				cron = DumpCron(context);
			}
			catch (Exception exception)
			{
				context.Report.Error("Error during scheduled tasks migration", exception, "Scheduled tasks will not be migrated");
			}

			return new SysUser
			{
				name = context.AdminContext.SubscriptionUserNames[mainSite.DomainId],
				password = Utils.DumpPlainPassword(helmSysUser.AccountPassword),
				home = "/",
				cron = cron
			};
		}

		/// <summary>
		/// Packs the non-web files of every real domain into one private.zip, each under a folder
		/// named after the domain, and returns the archive's content id.
		/// </summary>
		private static Cid DumpPrivateContent(SubscriptionContext context, SiteDump mainSite, IList<CDomain> siteDomains)
		{
			DomainContentFile zipFile = new DomainContentFile(context.AdminContext.DumpDesc,
				context.ResellerContext.AdminContext.AccountNames[context.ResellerContext.HelmReseller.AccountName],
				context.ResellerContext.AdminContext.AccountNames[context.ClientContext.HelmUser.AccountName],
				mainSite.DomainName, "private.zip");

			List<CDomain> sites = new List<CDomain>();
			// A fake main domain has no directory of its own, so only the extra sites are archived
			// then.
			if (!mainSite.IsFake)
			{
				sites.Add(mainSite.HelmDomain);
			}
			sites.AddRange(siteDomains);
			using (PSAZipper zip = zipFile.CreateZipper())
			{
				foreach (CDomain site in sites)
				{
					Report domainReport = context.FindSubReport(site.Name);
					if (domainReport != null)
					{
						// The issues file is written before the directory check, so a domain
						// without a folder on disk still gets its MigrationIssues.txt.
						zip.addStringToZip(Path.Combine(site.Name, "MigrationIssues.txt"), DumpIssues(domainReport));
					}

					String strPath = SiteDumper.GetDomainPath(context.HelmPackage, site);
					if (strPath == null || !Directory.Exists(strPath))
						continue;

					List<string> excludedFolderList = new List<string>();
					// Excluded folders apply only to web-enabled packages. Without web hosting,
					// the domain's whole directory goes into the archive, including wwwroot.
					if (context.HelmPackage.WebEnabled)
					{
						if (!site.IsForwardingEnabled)
						{
							excludedFolderList.Add(Path.Combine(strPath, "wwwroot"));
						}
						// Only the main domain has its shared SSL folder excluded, matching
						// SiteDumper's folder name; an empty or null name excludes nothing.
						if (site == mainSite.HelmDomain)
						{
							string sslFolder = SiteDumper.GetSslFolderName(site);
							if(!String.IsNullOrEmpty(sslFolder))
								excludedFolderList.Add(Path.Combine(strPath, sslFolder));
						}
					}
					zip.addDirContentToZip(site.Name, strPath, excludedFolderList.ToArray());
				}
			}

			return zipFile.CreateCid(psadumpschema.Types.CidType.custom);
		}

		/// <summary>
		/// Renders a report and all its sub-reports as plain text: one "(Severity) Description"
		/// line, the action line and a blank line per issue.
		/// </summary>
		private static string DumpIssues(Report report)
		{
			List<Issue> issues = new List<Issue>();
			CollectIssues(issues, report);

			if (issues.Count == 0)
			{
				return "No issues were detected during migration.";
			}

			StringBuilder builder = new StringBuilder();
			using (StringWriter writer = new StringWriter(builder))
			{
				writer.WriteLine("The following issues were detected during migration:");
				writer.WriteLine();

				foreach (Issue issue in issues)
				{
					writer.WriteLine("({0}) {1}", issue.Severity, issue.Description);
					writer.WriteLine(issue.Action);
					writer.WriteLine();
				}
			}
			return builder.ToString();
		}

		private static Limit[] DumpLimits(CPackage helmPackage, SubscriptionContext context)
		{
			// A MaxDomains value of 0 is raised to 1 and reported.
			long maxDomains = helmPackage[LimitName.MaxDomains];
			if (maxDomains == 0)
			{
				maxDomains = 1;
				context.Report.AddIssue(new Issue(
					"max-domains",
					IssueSeverity.Information,
					"Adjust the limit to take into account package domains.",
					string.Format("Max domains was increased from 0 to 1 for domain '{0}'.", context.MainDomainName)));
			}

			return new Limit[]
			{
				new Limit(Types.LimitName.DiskSpace, (helmPackage[LimitName.MaxDiskspaceMB] * Const.MB).ToString()),
				new Limit(Types.LimitName.Bandwidth, (helmPackage[LimitName.MaxBandwidthMB] * Const.MB).ToString()),
				new Limit(Types.LimitName.MaxDomains, maxDomains.ToString()),
				new Limit(Types.LimitName.DomainAliases, helmPackage[LimitName.MaxDomainAliases].ToString()),
				new Limit(Types.LimitName.ODBCDSN, helmPackage[LimitName.MaxODBCDSNs].ToString()),
				new Limit(Types.LimitName.SubDomains, helmPackage[LimitName.MaxSubDomains].ToString()),
				new Limit(Types.LimitName.MaxCFDSN, helmPackage[LimitName.MaxCFDSNs].ToString()),
				new Limit(Types.LimitName.MaxSharedSSL, helmPackage[LimitName.MaxSharedSSLs].ToString()),
				new Limit(Types.LimitName.MaxMailboxes, DomainTemplateDumper.GetMaxMailboxes(helmPackage).ToString()),
				new Limit(Types.LimitName.MaxFTPAccounts, helmPackage[LimitName.MaxFTPAccounts].ToString()),
				new Limit(Types.LimitName.MySqlDbsQuota, DomainTemplateDumper.GetMaxMySQLDatabases(helmPackage).ToString()),
				new Limit(Types.LimitName.MSSqlDbsQuota, DomainTemplateDumper.GetMaxMSSQLDatabases(helmPackage).ToString()),
				new Limit(Types.LimitName.MaxMailGroupsQuota,"-1"),
				new Limit(Types.LimitName.MaxMailRedirectsQuota,"-1"),
				new Limit(Types.LimitName.PrivateContentQuota,"normal"),
				new Limit(Types.LimitName.MaxWebUsersQuota,"-1"),
				new Limit(Types.LimitName.MailBoxSize,"-1"),
				new Limit(Types.LimitName.MailboxesEnabled, helmPackage.MailEnabled ? "-1" : "0"),
				new Limit(Types.LimitName.MailRedirectsEnabled, helmPackage.MailEnabled ? "-1" : "0"),
				new Limit(Types.LimitName.MaxProtectedDirsQuota,"-1"),
				new Limit(Types.LimitName.MaxWordFPQuota, "-1"),
				new Limit(Types.LimitName.WebStat,"-1"),
				new Limit(Types.LimitName.GuestBook,"-1"),
				new Limit(Types.LimitName.MaxJavaApplicationsQuota,"-1")
			};
		}

		private static Permission[] DumpPermissions(CPackage helmPackage)
		{
			// Особо буйная фантазия: всё, что неучтено, -- включено.
			// Предполагаем, что лишний -- лучше, чем отсутствующий.
			return new Permission[] {
				CreatePermission(Types.PermissionName.ChangeLimits, true),
				CreatePermission(Types.PermissionName.PhostingManagement, true),
				CreatePermission(Types.PermissionName.MailBoxCreate, helmPackage.MailEnabled),
				CreatePermission(Types.PermissionName.FTPAccess, helmPackage.FTPEnabled),
				CreatePermission(Types.PermissionName.WebStat, helmPackage.StatsEnabled),
				CreatePermission(Types.PermissionName.ASP, true),
				CreatePermission(Types.PermissionName.DNSZoneManagement, true),
				CreatePermission(Types.PermissionName.ASPDotNET, true),
				CreatePermission(Types.PermissionName.MSSQLAccess, true),
				CreatePermission(Types.PermissionName.ChangeLimits, true),
				CreatePermission(Types.PermissionName.CanManageAllCFObjects, true),
				CreatePermission(Types.PermissionName.ShellAccess, true),
				CreatePermission(Types.PermissionName.MSExchangeAccess, true),
				CreatePermission(Types.PermissionName.MySQLAccess, true),
				CreatePermission(Types.PermissionName.PostgreSQLAccess, true),
				CreatePermission(Types.PermissionName.PHP, true),
				CreatePermission(Types.PermissionName.PerlMod, true),
				CreatePermission(Types.PermissionName.PythonMod, true),
				CreatePermission(Types.PermissionName.MakeSubDomains, helmPackage[LimitName.MaxDomains] != 0),
				CreatePermission(Types.PermissionName.MakeDomainAliases, helmPackage[LimitName.MaxDomainAliases] != 0),
				CreatePermission(Types.PermissionName.MakeWWW, helmPackage[LimitName.MaxSubDomains] != 0),

				// MaxSchedules's value doesn't fit reality, and MaxWebSchedules describes per-site limits
				CreatePermission(Types.PermissionName.SchedulerAccess, helmPackage[LimitName.MaxWebSchedules] != 0),

				CreatePermission(Types.PermissionName.SharedSSLAccess, helmPackage[LimitName.MaxSharedSSLs] != 0),
				CreatePermission(Types.PermissionName.UsersManagement, helmPackage[LimitName.MaxFTPAccounts] != 0),

				CreatePermission(Types.PermissionName.IpManagement, helmPackage[LimitName.DNSZoneEditorEnabled]),
			};
		}

		/// <summary>
		/// Maps true to PermissionValue.True and false to PermissionValue.False, then delegates to
		/// the value overload.
		/// </summary>
		private static Permission CreatePermission(Types.PermissionName permissionName, bool isEnabled)
		{
			return CreatePermission(permissionName, isEnabled ? Types.PermissionValue.True : Types.PermissionValue.False);
		}

		private static Permission CreatePermission(Types.PermissionName permissionName, Types.PermissionValue permissionValue)
		{
			return new Permission
			{
				name = new Types.PermissionNameEntity(permissionName),
				value = new Types.PermissionValueEntity(permissionValue),
			};
		}

		/// <summary>
		/// Gathers the web scheduler tasks of every domain in the package, writes them into one
		/// schedule XML document, and returns that XML as UTF-8 bytes in Base64.
		/// </summary>
		private static string DumpCron(SubscriptionContext context)
		{
			List<CWebScheduler> webSchedulers = new List<CWebScheduler>();
			foreach (CDomain helmDomain in CDomain.SearchByPackage(context.HelmPackage.Id))
			{
				webSchedulers.AddRange(CWebScheduler.SearchByDomain(helmDomain.Id));
			}

			XmlDocument doc = new XmlDocument();
			XmlElement scheduleNode = Utils.AddElement(doc, "schedule");
			scheduleNode.SetAttribute("email", CronTaskNoEmail);
			scheduleNode.SetAttribute("enable", "true");
			XmlElement tasksNode = Utils.AddElement(scheduleNode, "tasks");
			foreach (CWebScheduler webScheduler in webSchedulers)
			{
				try
				{
					// A task that fails to convert is reported and left out; the remaining tasks
					// are still added.
					XmlElement webSchedulerTaskNode = DumpCronTask(context, tasksNode.OwnerDocument, webScheduler);
					tasksNode.AppendChild(webSchedulerTaskNode);
				}
				catch (Exception ex)
				{
					context.Report.Error("Failed to migrate scheduler task", ex, "Task will not be migrated");
				}
			}
			return Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(doc.InnerXml));
		}

		/// <summary>
		/// Builds one task element. The id is the GUID from ObjectGuid.ToGuid, formatted "N" as 32
		/// hex digits without hyphens. The enable attribute is empty for an enabled task and "no"
		/// for a disabled one.
		/// </summary>
		private static XmlElement DumpCronTask(SubscriptionContext context, XmlDocument doc, CWebScheduler item)
		{
			XmlElement taskNode = doc.CreateElement("task");

			taskNode.SetAttribute("id", ObjectGuid.ToGuid("WebSchedulerTask", item.Id).ToString("N"));
			taskNode.SetAttribute("enable", item.IsTaskEnabled ? "" : "no");
			taskNode.SetAttribute("Description", item.TaskName);
			taskNode.SetAttribute("email", CronTaskNoEmail);

			taskNode.SetAttribute("TaskPriority", "Normal");
			taskNode.SetAttribute("RunnigTime", "4320");
			taskNode.SetAttribute("BeenIdleTime", "10");
			taskNode.SetAttribute("RetryOnNotBeenIdleTime", "55");
			taskNode.SetAttribute("RunOnNotBeenIdle", "true");
			taskNode.SetAttribute("StopOnCeasesToBeIdle", "false");

			taskNode.SetAttribute("Overtime", "");

			taskNode.SetAttribute("CustomFlags", "");
			taskNode.SetAttribute("CustomData", "");

			string minutes, hours, days, months, daysOfWeek;
			try
			{
				// Minutes and hours use shift 0, so mask position i stands for value i. Days of
				// month and months use shift -1, so the mask starts at value 1.
				minutes = GetScheduleTaskValueMask(item.ExecMinute, 0, 59, 0);
				hours = GetScheduleTaskValueMask(item.ExecHour, 0, 23, 0);
				days = GetScheduleTaskValueMask(item.ExecMonthDay, 1, 31, -1);
				daysOfWeek = GetScheduleTaskDOWMask(item.ExecWeekDay);
				months = GetScheduleTaskValueMask(item.ExecMonth, 1, 12, -1);
			}
			catch (Exception ex)
			{
				context.Report.AddIssue(new Issue(
					"cant-parse-task-schedule",
					IssueSeverity.Error,
					"Failed to parse web scheduler task schedule.\n" +
					string.Format("Schedule: minutes='{0}', hours='{1}', days of month='{2}', days of week='{3}', months='{4}'\n",
					item.ExecMinute, item.ExecHour, item.ExecMonthDay, item.ExecWeekDay, item.ExecMonth) + ex,
					"Task will be migrated, but it's schedule will be reset and task will be disabled"));

				// On any parse error, all five fields fall back to "*" and the task is disabled,
				// so it still migrates but will not run on a guessed schedule.
				minutes = hours = days = daysOfWeek = months = "*";
				taskNode.SetAttribute("enable", "no");
			}

			// Specific days of month and specific days of week cannot both be kept, so days of
			// month fall back to "*" and days of week win.
			if (days != "*" && daysOfWeek != "*")
			{
				context.Report.AddIssue(new Issue(
					"scheduled-task-days-of-month-and-week",
					IssueSeverity.Warning,
					"Plesk doesn't support setting specific days of month and days of week simultaneously.",
					string.Format("'Days of month' field of '{0}' scheduled task will be ignored.", item.TaskName)));

				days = "*";
			}

			// The task gets exactly one stamp carrying the five masks.
			XmlElement stamps = Utils.AddElement(taskNode, "stamps");
			XmlElement stamp = Utils.AddElement(stamps, "stamp");

			stamp.SetAttribute("Minutes", minutes);
			stamp.SetAttribute("Hours", hours);
			stamp.SetAttribute("DaysOfMonth", days);
			stamp.SetAttribute("Months", months);
			stamp.SetAttribute("DaysOfWeek", daysOfWeek);
			stamp.SetAttribute("WhicWeek", "0");
			stamp.SetAttribute("WeeksInterval", "1");
			stamp.SetAttribute("Flags", "");

			XmlElement items = Utils.AddElement(taskNode, "items");
			// The task runs a URL: FileName is the fixed word "URL" and the address goes in
			// Arguments.
			XmlElement incertItem = Utils.AddElement(items, "item");
			incertItem.SetAttribute("FileName", "URL");
			incertItem.SetAttribute("Arguments", item.TaskURLtoExecute);
			incertItem.SetAttribute("CurrentDirectory", "");
			incertItem.SetAttribute("Type", "");

			return taskNode;
		}

		/// <summary>
		/// Выбираем один из доменов как главный.
		/// </summary>
		private static CDomain SelectMainDomain(SubscriptionContext context, IList<CDomain> domains)
		{
			// Sorts a copy by Id in ascending order, so the caller's list is untouched and the
			// lowest Id wins among candidates.
			List<CDomain> sortedDomains = new List<CDomain>(domains);
			sortedDomains.Sort(delegate(CDomain x, CDomain y) { return x.Id.CompareTo(y.Id); });

			if (context.HelmPackage.WebEnabled)
			{
				foreach (CDomain helmDomain in sortedDomains)
				{
					// For web-enabled packages the main domain is the lowest-Id domain without
					// forwarding; if every domain forwards, the result is null and a fake main
					// domain is generated.
					if (!helmDomain.IsForwardingEnabled)
					{
						return helmDomain;
					}
				}
				return null;
			}
			else if (context.HelmPackage.FTPEnabled)
			{
				// With FTP but no web, the lowest-Id domain is main whatever its hosting; with
				// neither, a fake main domain is used.
				return sortedDomains[0];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Picks one IP for the subscription, preferring a shared address close to the package's
		/// own sites and throwing IssueException when no shared IP can be found.
		/// </summary>
		private static psadumpschema.Ip ChooseSubscriptionIp(SubscriptionContext context, IList<CDomain> helmDomains)
		{
			if (helmDomains.Count == 0)
			{
				foreach (CIPAddress ipAddress in CIPAddress.Search())
				{
					if (!ipAddress.IsDedicated)
					{
						return Utils.DumpIp(ipAddress);
					}
				}
				throw new IssueException(new Issue(
					"no-shared-ips",
					IssueSeverity.Error,
					"No shared IPs are configured.",
					string.Format("Empty package {0} will not be migrated.", context.HelmPackage.FriendlyName)));
			}

			if (context.HelmPackage.WebEnabled)
			{
				// A single domain keeps its own web IP even when that IP is dedicated.
				if (helmDomains.Count == 1)
				{
					return Utils.DumpIp(helmDomains[0].WebSiteIp);
				}

				// With several domains, the first domain whose web IP is shared wins. Otherwise
				// the first domain's web server IP is tried, then any shared IP on that server.
				foreach (CDomain helmDomain in helmDomains)
				{
					CIPAddress ipAddress = CIPAddress.Get(helmDomain.WebSiteIp);
					if (!ipAddress.IsDedicated)
					{
						return Utils.DumpIp(ipAddress);
					}
				}
				CService service = CService.SearchDomainService(helmDomains[0].Id, ServiceType.Web);
				CIPAddress serverIPAddress = CIPAddress.Get(service.WebServerIP);
				if (!serverIPAddress.IsDedicated)
					return Utils.DumpIp(serverIPAddress);
				foreach (CIPAddress ipAddress in CIPAddress.SearchByServer(service.ServerId))
				{
					if (!ipAddress.IsDedicated)
					{
						return Utils.DumpIp(ipAddress);
					}
				}
			}

			// Reached by non-web packages and when the server search finds nothing: takes the
			// first shared IP configured anywhere.
			foreach (CIPAddress ipAddress in CIPAddress.Search())
			{
				if (!ipAddress.IsDedicated)
				{
					return Utils.DumpIp(ipAddress);
				}
			}
			throw new IssueException(new Issue(
				"no-shared-ip-for-multiple-domains-with-dedicated-ip",
				IssueSeverity.Error,
				"Several domains with dedicated IPs in a package and no shared IPs are globally configured.",
				"Package will not be migrated."));
		}

		/// <summary>
		/// Returns null for "all" as soon as any token is "*". A non-numeric token makes int.Parse
		/// throw, and DumpCronTask catches that.
		/// </summary>
		private static Set<int> ParseSchedule(string value, int min, int max)
		{
			//  * - все
			//  */X - каждые X
			//  0,1,5 - 0,1,5
			//  0-5 - 0,1,2,3,4,5
			//  0-5,7-9 - 0,1,2,3,4,5,7,8,9
			Set<int> numbers = new Set<int>();
			foreach (string token in value.Split(','))
			{
				if (token == "*")
				{
					return null;
				}
				else if (token.StartsWith("*/"))
				{
					int interval = int.Parse(token.Substring(2));
					for (int i = min; i <= max; i++)
					{
						if ((i - min) % interval == 0)
						{
							numbers.Add(i);
						}
					}
				}
				else if (token.Contains("-"))
				{
					// Splits only at the first hyphen; both ends are inclusive and the range is
					// not clipped to min or max.
					string[] limits = token.Split(new[] { '-' }, 2);
					int first = int.Parse(limits[0]);
					int last = int.Parse(limits[1]);
					for (int i = first; i <= last; i++)
					{
						numbers.Add(i);
					}
				}
				else
				{
					numbers.Add(int.Parse(token));
				}
			}
			return numbers;
		}

		/// <summary>
		/// Turns a set into a string of '0' and '1' running from -shift up to the largest value;
		/// null becomes "*". For example, days {1, 11} with shift -1 give "10000000001", and hours
		/// {2} with shift 0 give "001".
		/// </summary>
		private static string ComposePleskScheduleMask(Set<int> numbers, int shift)
		{
			if (numbers == null)
				return "*";

			int max = 0;
			foreach (int n in numbers)
			{
				if (n > max)
					max = n;
			}

			StringBuilder builder = new StringBuilder();
			for (int i = -shift; i <= max; i++)
			{
				builder.Append(numbers.Contains(i) ? '1' : '0');
			}
			return builder.ToString();
		}

		private static string GetScheduleTaskValueMask(string value, int min, int max, int shift)
		{
			Set<int> numbers = ParseSchedule(value, min, max);
			return ComposePleskScheduleMask(numbers, shift);
		}

		/// <summary>
		/// Days of week are parsed in the range 1..7, and 7 is moved to 0 before the mask is built
		/// from position 0. For example, "5-7" gives {0, 5, 6} and the mask "100001".
		/// </summary>
		private static string GetScheduleTaskDOWMask(string value)
		{
			Set<int> numbers = ParseSchedule(value, 1, 7);
			if (numbers != null && numbers.Contains(7))
			{
				numbers.Remove(7);
				numbers.Add(0);
			}
			return ComposePleskScheduleMask(numbers, 0);
		}

		/// <summary>
		/// Depth-first: a report's own issues come before those of its sub-reports, in order.
		/// </summary>
		private static void CollectIssues(List<Issue> issues, Report report)
		{
			issues.AddRange(report.Issues);
			foreach (Report subreport in report.SubReports)
			{
				CollectIssues(issues, subreport);
			}
		}
	}
}

/*
 * Builds the admin part of the dump from Helm data and fills the shared AdminContext that every
 * later dumper reads. Dump first reports extra administrators, then precomputes unique names for
 * Helm users, FTP accounts, subscription system users, package domains and database users.
 * ClientDumper reads the AccountNames map and DatabaseDumper reads DatabaseUserNames, so this must
 * finish before any reseller is dumped. When the whole server is dumped, it adds the admin
 * password and details, then shared SSL domains, registers the admin path, and dumps each selected
 * reseller in its own context so that one reseller's failure only drops that reseller.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Helm3;
using psa.idna;
using psadumpschema;
using psadumpschema.Types;
using HelmMigrator.Compatibility;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// Converts Helm user into psa Admin.
	/// </summary>
	internal sealed class AdminDumper
	{
		/// <summary>
		/// Searches Helm users for admin, converts it and it's clients into psadumpschema.Admin.
		/// </summary>
		/// <returns>
		/// Dumped admin account.
		/// </returns>
		public static Admin Dump(AdminContext context, FileNameStructureCreator fsCreator)
		{
			// Only reports non-"ADMIN" administrators; the dump goes on without them.
			CheckMultipleAdmins(context);

			// The account is looked up by the fixed name "ADMIN", and its data is used only in the
			// server-dump branch below.
			CUser admin = CUser.GetByName("ADMIN", AccountType.Administrator);
			// Must run before DumpResellers, because client and database dumpers look names up in
			// the maps filled here.
			GenerateObjectNames(context);

			Admin dump = new Admin("", context.AdminAccountGuid);

			if (context.IsDumpingServer)
			{
				string changedPasswordDescription;
				// The description comes back non-null only when the password had to be altered,
				// and that case becomes a warning.
				string transformedPassword = Utils.TransformPassword(admin.AccountName, admin.AccountPassword, out changedPasswordDescription);
				if (changedPasswordDescription != null)
				{
					context.Report.AddIssue(new Issue(
						"password-changed",
						IssueSeverity.Warning,
						"Password doesn't satisfy to Plesk requirements.",
						changedPasswordDescription));
				}

				string changedDetailsDescription;
				dump.preferences = new AdminPreferences
				{
					adminPassword = transformedPassword,
					pinfo = Utils.DumpAccountDetails(admin, out changedDetailsDescription)
				};

				// Unlike the password check above, an empty description is treated the same as
				// null here.
				if (!String.IsNullOrEmpty(changedDetailsDescription))
				{
					context.Report.AddIssue(new Issue(
						"account-details-changed",
						IssueSeverity.Warning,
						"Account details doesn't satisfy to Plesk requirements.",
						changedDetailsDescription));
				}
			}

			// Runs after preferences are set, because shared SSL reads adminPassword from them and
			// writes sharedSslBase into them.
			DumpSharedSsl(context, dump);

			fsCreator.RegistryAdminObjectPath(dump, string.Empty);

			// The admin dump object is passed as the owner of every reseller.
			dump.resellers = DumpResellers(context, dump, fsCreator);

			return dump;
		}

		private static void DumpSharedSsl(AdminContext context, Admin admin)
		{
			// The list is empty when no Shared SSL domain exists or no usable IP was found, and in
			// that case nothing below runs.
			List<Domain> sharedSslDomains = GetSharedSslDomains(context, admin);
			if (sharedSslDomains.Count > 0)
			{
				// So we sort Shared SSL domains by FQDN and turn on Shared SSL for the first domain.
				sharedSslDomains.Sort((d1, d2) => d1.name.CompareTo(d2.name));
				// SslDomain is set even when the server itself is not dumped. For example, with
				// "b.com" and "a.com", "a.com" is chosen.
				context.SslDomain = sharedSslDomains[0].name;

				if (context.IsDumpingServer)
				{
					admin.preferences.sharedSslBase = new SharedSslBase
					{
						domain = context.SslDomain,
						status = new OnOffStatusTypeEntity(OnOffStatusType.on)
					};

					foreach (Domain domain in sharedSslDomains)
					{
						// The names were already made case-insensitively distinct, so exactly one
						// list entry matches the chosen domain.
						if (domain.name.Equals(context.SslDomain))
						{
							// Only the chosen domain gets physical hosting, and its system user
							// reuses the admin's transformed password.
							domain.phosting = DumpSharedSslDomainPhosting(context, domain.name, admin.preferences.adminPassword);
						}
						else
						{

							// Every other Shared SSL domain is dumped as a forwarding to the
							// chosen domain over https.
							domain.shostingObject = new Forwarding
							{
								url = string.Format("https://{0}/$S$Q", context.SslDomain)
							};
							context.Report.AddIssue(new Issue(
								"multiple-shared-ssl-domains",
								IssueSeverity.Warning,
								"You have multiple shared SSL domains configured.",
								string.Format(
									"Migrator will create forwarding from http://{0}/ to https://{1}/. To enable https forwarding please configure HTTPS binding for {0} domain using IIS Manager.",
									domain.name, context.SslDomain)));
						}
					}

					// Any earlier admin.domains value is replaced, so the admin owns only these
					// Shared SSL domains.
					admin.domains = new Domains {domain = sharedSslDomains.ToArray()};
				}
			}
		}

		private static List<Domain> GetSharedSslDomains(AdminContext context, Admin admin)
		{
			// We take all domains with shared ssl on Helm.
			var sslDomains = new Set<string>(StringComparer.InvariantCultureIgnoreCase);
			// Every Web service on every Helm server is scanned for a Shared SSL domain name.
			foreach (CServer server in CServer.Search())
			{
				var services = CService.SearchByServer(server.Id, ServiceType.Web);
				foreach (var service in services)
				{
					string sslDomain = service.SSLDomain;
					if (!String.IsNullOrEmpty(sslDomain))
					{
						sslDomains.Add(sslDomain);
					}
				}
			}

			// We convert this list to psa domains.
			List<Domain> sharedSslDomains = new List<Domain>();
		    // An IP is looked up only when at least one Shared SSL name exists.
		    if (sslDomains.Count > 0)
		    {
		        // We search for shared or free IP address in Helm.
		        CIPAddress sslIpAddress = GetSharedSslIpAddress();
		        if (sslIpAddress == null)
		        {
		            context.Report.AddIssue(new Issue(
		                "no-ip-for-shared-ssl",
		                IssueSeverity.Error,
		                "There is no shared or free dedicated IP needed to migrate Shared SSL domains.",
		                "Shared SSL will not be migrated. Create IP in Helm before migration."));
		            // Returns the empty list, so no Shared SSL domain is migrated at all.
		            return sharedSslDomains;
		        }

		        foreach (string domainName in sslDomains)
		        {
		            // All Shared SSL domains get the same IP address.
		            sharedSslDomains.Add(DumpSharedSslDomain(context, domainName, admin, sslIpAddress));

		            context.Report.AddIssue(new Issue(
		                "shared-ssl-domain-certificate",
		                IssueSeverity.Information,
		                "You have shared SSL configured.",
		                string.Format(
		                    "Migrator will create shared SSL domain '{0}' under admin user in Plesk. Please set up IP and certificate manually.",
		                    domainName)));
		        }
		    }

			return sharedSslDomains;
		}

		private static Resellers DumpResellers(AdminContext context, object owner, FileNameStructureCreator fsCreator)
		{
			List<Reseller> dump = new List<Reseller>();

			foreach (CUser reseller in CUser.SearchByType(AccountType.Reseller))
			{
				// Resellers that are not selected for this dump are skipped entirely.
				if (!context.IsDumpingReseller(reseller.AccountName))
				{
					continue;
				}
				// Each reseller gets its own context, so that issues are reported under that
				// reseller.
				var resellerContext = new ResellerContext(context, reseller);

				try
				{
					dump.Add(ResellerDumper.Dump(resellerContext, owner, fsCreator));
				}
				catch (IssueException e)
				{
					resellerContext.Report.AddIssue(e.Issue);
				}
				catch (Exception e)
				{
					// Any other failure is reported as an error, and the loop continues with the
					// next reseller.
					resellerContext.Report.Error("Error during reseller migration", e, "Reseller will not be migrated");
				}
			}

			return new Resellers
			{
				reseller = dump.ToArray()
			};
		}

		/// <summary>
		/// Constructs operation system user names of all migrated Helm users
		/// and checks their equality/conformity to constraints.
		/// </summary>
		private static void GenerateObjectNames(AdminContext context)
		{
			List<CUser> users = new List<CUser>(CUser.Search());
			// ADMIN sorts first, and the rest follow by ascending SignUpDate, with null dates
			// first via Nullable.Compare. Generation order depends on this sort, so the same input
			// yields the same names.
			users.Sort((x, y) =>
				x.AccountName == y.AccountName ? 0 :
				x.AccountName == "ADMIN" ? -1 :
				y.AccountName == "ADMIN" ? 1 :
				Nullable.Compare(x.SignUpDate, y.SignUpDate)
			);

			// This one generator instance is used for user accounts, FTP accounts and domain
			// subscription users.
			var accountNameGenerator = new UniqueNamesGenerator(Const.MaximumAccountNameLength, new[] { "ADMIN", "local" });
			foreach (CUser user in users)
			{
				// Leading '.', '_' and '-' are removed, so "_.bob" becomes "bob", while "---"
				// becomes empty and falls back to "HELM_USER".
				string name = user.AccountName.TrimStart('.', '_', '-');
				if (name == "")
				{
					name = "HELM_USER";
				}

				string generatedName = accountNameGenerator.Generate(name);
				// The map is keyed by the original Helm account name, which is how later dumpers
				// look the name up.
				context.AccountNames.Add(user.AccountName, generatedName);
			}

			var ftpAccounts = new List<CFTPAccount>(CFTPAccount.Search());
			// Sorting by Id keeps generation order, and so the chosen names, stable between runs.
			ftpAccounts.Sort((x, y) => x.Id.CompareTo(y.Id));

            var substitutions = new Dictionary<string, string>
            {
                {"Æ", "AE"},
                {"Ø", "O"},
                {"Å", "A"},
                {"Ä", "A"},
                {"Ö", "O"},
                {"Ç", "C"},
                {"Ü", "U"},
                {"É", "E"}
            };

			foreach (CFTPAccount account in ftpAccounts)
			{
                // substituting non-ASCII characters manually - CRemoteUtils::ConvertToUnicode works incorrectly with Danish characters
			    string name = account.UserName;
                // Only the listed uppercase letters are replaced. For example, "ÆRØ" becomes
                // "AERO".
                foreach (var item in substitutions)
			    {
                    name = name.Replace(item.Key, item.Value);
                }
			    // Any remaining '?' is also turned into "AE".
			    name = name.Replace("?", "AE");
                
                // admin is reserved user name for Plesk control panel
                if (String.Equals(name, "admin", StringComparison.InvariantCultureIgnoreCase))
                {
                    name = "ftp_admin";
                }
                
                // The name first goes through the shared system-user generator, which trims and
                // limits its length, and then through the account generator, which makes it unique
                // among account names too.
                context.FtpUserNames[account.Id] = accountNameGenerator.Generate(GenerateOSUserName(context.SysuserNamesGenerator, name, "HELM_FTPACCOUNT"));
			}

			List<CDomain> domains = new List<CDomain>(CDomain.Search());
			domains.Sort((x, y) => x.Id.CompareTo(y.Id));

			foreach (CDomain domain in domains)
			{
				// Domain subscription users are keyed by Helm domain Id and fall back to
				// "HELM_DOMAIN" when the trimmed name is empty.
				context.SubscriptionUserNames[domain.Id] = accountNameGenerator.Generate(GenerateOSUserName(context.SysuserNamesGenerator, domain.Name, "HELM_DOMAIN"));
			}

			// Package domain names and database user names use their own generators, separate from
			// the account generator.
			GeneratePackageDomainNames(context);
			GenerateDatabaseUserNames(context);
		}

		private static void GeneratePackageDomainNames(AdminContext context)
		{
			// This generator uses the "-{0}" format and the maximum domain-component length.
			UniqueNamesGenerator domainNameGenerator = new UniqueNamesGenerator("-{0}", Const.MaxDomainComponentLength);

			List<CPackage> packages = new List<CPackage>(CPackage.Search());
			packages.Sort((x, y) => x.Id.CompareTo(y.Id));

			foreach (CPackage package in packages)
			{
				string generatedName = GetPackageDomainName(package, domainNameGenerator);
				context.PackageDomainNames[package.Id] = generatedName;

				// The fake domain id puts the package's system user into the same
				// SubscriptionUserNames map as real domain ids. Unlike real domains, this name
				// goes only through SysuserNamesGenerator.
				long fakeId = SiteDumper.GetFakeDomainId(package);
				context.SubscriptionUserNames[fakeId] = GenerateOSUserName(context.SysuserNamesGenerator, generatedName, "HELM_PACKAGEDOMAIN");
			}
		}

		private static void GenerateDatabaseUserNames(AdminContext context)
		{
			// MySQL and MS SQL have separate generators and length limits, so names are unique
			// only within each engine.
			UniqueNamesGenerator msUserNameGenerator = new UniqueNamesGenerator("-{0}", Const.MaxMssqlUserNameLength);
			UniqueNamesGenerator myUserNameGenerator = new UniqueNamesGenerator("-{0}", Const.MaxMysqlUserNameLength);

			List<CDatabaseUser> users = new List<CDatabaseUser>(CDatabaseUser.Search());
			users.Sort((x, y) => x.Id.CompareTo(y.Id));

			foreach (CDatabaseUser user in users)
			{
				string userName = user.UserName;
				// A name must start with an ASCII letter. For example, "1db" becomes "u1db".
				if (!Regex.IsMatch(userName, "^[A-Za-z]"))
				{
					userName = 'u' + userName;
				}
				// Characters other than letters, digits, '_' and '-' are dropped. For example, "u1
				// db!" becomes "u1db".
				userName = Regex.Replace(userName, @"[^A-Za-z0-9_\-]", "");
				if (userName == "")
				{
					userName = "dbuser";
				}
				CDatabase db = CDatabase.Search(user.DatabaseId);
				// Only MySQL and MS SQL interfaces get an entry, and users of databases with any
				// other interface get no name.
				if (db.Interface == Interface.MySql3and4 || db.Interface == Interface.MySql5)
				{
					context.DatabaseUserNames[user.Id] = myUserNameGenerator.Generate(userName);
				}
				else if (db.Interface == Interface.MsSql2000 || db.Interface == Interface.MsSql2005 || db.Interface == Interface.MsSql7)
				{
					context.DatabaseUserNames[user.Id] = msUserNameGenerator.Generate(userName);
				}
			}
		}

		private static void CheckMultipleAdmins(AdminContext context)
		{
			IList<CUser> admins = CUser.SearchByType(AccountType.Administrator);
			foreach (CUser admin in admins)
			{
				// The comparison is case-sensitive, so any administrator not named exactly "ADMIN"
				// is reported.
				if (admin.AccountName != "ADMIN")
				{
					context.Report.AddIssue(new Issue(
						"additional-admin",
						IssueSeverity.Warning,
						"Migration of additional admin accounts is not supported (they need to be recreated manually).",
						string.Format("Additional admin '{0}' will not be migrated.", admin.AccountName)));
				}
			}
		}

		private static Domain DumpSharedSslDomain(AdminContext context, string domainName, IDomainOwner domainOwner, CIPAddress address)
		{
			// The domain keeps both the Unicode name and its IDNA ASCII form.
			var domain = new Domain("", domainName, Idn.ToAscii(domainName), string.Empty, domainOwner);
			// Both the owner and the vendor are the admin account.
			domain.ownerGuid = context.AdminAccountGuid;
			domain.vendor_guid = context.AdminAccountGuid;
			// Helm has no creation date for these domains here, so the current time is used.
			domain.crDate = Utils.DumpDate(DateTime.Now);
			domain.www = new CBoolean(true);

			domain.preferences = new DomainPreferences
			{
				defaultDomain = new EmptyTypeEntity()
			};
			// The site and its webspace are both enabled and bound to the single IP found for
			// Shared SSL.
			domain.properties = new DomainProperties
			{
				webspaceStatus = Utils.CreateEnabledStatus(),
				status = Utils.CreateEnabledStatus(),
				ip = new List<Ip>
				{
					Utils.DumpIp(address)
				}
			};

			return domain;
		}

		private static DomainPhosting DumpSharedSslDomainPhosting(AdminContext context, string domainName, string adminPassword)
		{
			DomainPhosting phosting = new DomainPhosting();
			phosting.https = new CBoolean(true);
			phosting.webstat = new WebstatValueEntity(WebstatValue.awstats);
			phosting.errdocs = new CBoolean(true);

			phosting.preferences = new PhostingPreferences
			{
				sysuser = new SysUser
				{
					name = context.SysuserNamesGenerator.Generate(domainName),
					password = Utils.DumpPlainPassword(adminPassword),
					home = "/"
				}
			};

			return phosting;
		}

		private static CIPAddress GetSharedSslIpAddress()
		{
			List<CIPAddress> ipAddresses = new List<CIPAddress>(CIPAddress.Search());
			// Negating the bool comparison puts dedicated addresses (true) before shared ones
			// (false).
			ipAddresses.Sort((left, right) => -left.IsDedicated.CompareTo(right.IsDedicated));

			foreach (CIPAddress ipAddress in ipAddresses)
			{
				// The first address that is not bound to a dedicated domain wins, so a free
				// dedicated IP is preferred over a shared one.
				if (ipAddress.DedicatedDomainId == null)
				{
					return ipAddress;
				}
			}

			// This happens when every address is bound to a dedicated domain or no address exists.
			return null;
		}

		private static string GetPackageDomainName(CPackage package, UniqueNamesGenerator nameGenerator)
		{
			string baseName = package.FriendlyName;
			baseName = baseName.ToLower();
			baseName = baseName.Replace(' ', '-');

			// Lowercasing, turning spaces into hyphens and filtering turns "Gold  Plan!" into
			// "gold--plan", and the next step makes it "gold-plan".
			baseName = Regex.Replace(baseName, "[^a-z0-9-]", "");
			baseName = baseName.Replace("--", "-");
			baseName = baseName.Trim('-');

			if (baseName == "")
			{
				// A name with no usable characters falls back to the package Id. For example, Id 7
				// gives "package-7".
				baseName = String.Format("package-{0}", package.Id);
			}
			// The suffix is added after uniqueness is resolved, so the generator's length limit
			// applies only to the base name.
			return nameGenerator.Generate(baseName) + ".package";
		}

		private static string GenerateOSUserName(UniqueNamesGenerator generator, string name, string defaultName)
		{
			name = name.TrimStart('_', '-', '.');
			// The name is cut to the generator's MaxLength, and then trailing dots are removed.
			// For example, with a MaxLength of 5, "shop.example.com" becomes "shop." and then
			// "shop".
			name = name.Substring(0, Math.Min(name.Length, generator.MaxLength)).TrimEnd('.');

			// An empty result falls back to the caller's default name, which is also passed
			// through the generator.
			return generator.Generate(string.IsNullOrEmpty(name) ? defaultName : name);
		}
	}
}

/*
 * Converts one Helm user into a Client. Demo accounts are rejected by throwing an IssueException.
 * The name comes from the AdminContext.AccountNames map that AdminDumper precomputes, the password
 * is adapted to Plesk rules, and a new guid is registered under the Helm account name. The
 * client's owner guid is found under the reseller's account name. The client is registered with
 * the file structure and stored on the context before its packages are dumped as domains, and then
 * the IPs of those domains form the client's IP pool.
 */
using System;
using System.Collections.Generic;
using Helm3;
using psadumpschema;
using HelmMigrator.Compatibility;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// Converts Helm user -- it's sites and child clients into psa Client.
	/// </summary>
	internal sealed class ClientDumper
	{
		/// <summary>
		/// Searches Helm user, converts it into psadumpschema.Client and child users.
		/// </summary>
		/// <returns>
		/// Dumped client account.
		/// </returns>
		public static Client Dump(ClientContext context, object owner, FileNameStructureCreator fsCreator)
		{
			CUser user = context.HelmUser;

			if (user.IsDemo)
			{
				// Throwing ends this client's dump before anything is registered.
				throw new IssueException(new Issue(
					"demo-accounts",
					IssueSeverity.Warning,
					"Plesk doesn't support demo accounts.",
					"Demo account will not be migrated."));
			}

			// A different value means AdminDumper renamed the user, either to satisfy name rules
			// or to keep names unique.
			string accountName = context.AdminContext.AccountNames[user.AccountName];
			if (accountName != user.AccountName)
			{
				context.Report.AddIssue(new Issue(
					"user-renaming",
					IssueSeverity.Warning,
					"User name is not valid for Plesk or conflicts with another user.",
					string.Format("User '{0}' will be renamed to '{1}'", user.AccountName, accountName)));
			}

			string changedPasswordDescription;
			// The password is checked against the new account name, not the Helm one.
			string transformedPassword = Utils.TransformPassword(accountName, user.AccountPassword, out changedPasswordDescription);
			if (changedPasswordDescription != null)
			{
				context.Report.AddIssue(new Issue(
					"password-changed",
					IssueSeverity.Warning,
					"Password doesn't satisfy to Plesk requirements.",
					changedPasswordDescription));
			}

			// The guid is stored under the original Helm name, which is the key used for owner
			// lookups such as the reseller lookup below.
			string guid = context.ResellerContext.AdminContext.AccountGuids.Add(user.AccountName);

			string changedDetailsDescription;
			Client dump = new Client("", accountName, guid)
			{
				ownerGuid = context.ResellerContext.AdminContext.AccountGuids[user.ResellerAccountName],
				crDate = Utils.DumpDate(user.SignUpDate),
				properties = new ClientProperties
				{
					password = Utils.DumpPlainPassword(transformedPassword),
					status = Utils.CreateEnabledStatus()
				},
				preferences = new ClientPreferences
				{
					pinfo = Utils.DumpAccountDetails(user, out changedDetailsDescription)
				}
			};

			if (!String.IsNullOrEmpty(changedDetailsDescription))
			{
				context.Report.AddIssue(new Issue(
					"account-details-changed",
					IssueSeverity.Warning,
					"Account details doesn't satisfy to Plesk requirements.",
					changedDetailsDescription));
			}

			fsCreator.RegistryClientObjectPath(dump, owner);
			// The Client is stored on the context before the domains are dumped.
			context.Client = dump;

			dump.domains = DumpDomains(context, dump, fsCreator);
			// This must follow DumpDomains, because the pool is built from the dumped domains'
			// IPs.
			dump.ip_pool = CollectIps(dump.domains.domain);

			return dump;
		}

		/// <summary>
		/// Searches Helm user's packages converts them into dummy sites (fake packages)
		/// and other sites into psadumpschema.Domain, initiates conversion of child users.
		/// </summary>
		private static Domains DumpDomains(ClientContext context, object owner, FileNameStructureCreator fsCreator)
		{
			List<Domain> dump = new List<Domain>();

			// Each Helm package of the user becomes one subscription domain.
			var packages = CPackage.SearchByAccount(context.HelmUser.AccountName);
			foreach (CPackage package in packages)
			{
				var subscriptionContext = new SubscriptionContext(context, package);
				try
				{
					dump.Add(SubscriptionDumper.Dump(subscriptionContext, owner, fsCreator));
				}
				catch (IssueException e)
				{
					// A failing package is recorded as an issue and skipped, while any other
					// exception stops the whole client dump.
					subscriptionContext.Report.AddIssue(e.Issue);
				}
				catch
				{
					throw;
				}
			}
			return new Domains { domain = dump.ToArray() };
		}

		private static IpPool CollectIps(Domain[] domains)
		{
			// IpEqualityComparer merges duplicates, so two domains on the same IP give a single
			// pool entry.
			Set<Ip> ipAddresses = new Set<Ip>(new IpEqualityComparer());
			foreach (Domain domain in domains)
			{
				ipAddresses.AddRange(domain.properties.ip);
			}
			return new IpPool
			{
				ip = ipAddresses.ToArray()
			};
		}
	}
}

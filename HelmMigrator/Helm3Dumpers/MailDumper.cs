using System;
using System.Collections.Generic;
using Helm3;
using HelmMigrator.Compatibility;
using psadumpschema;
using psadumpschema.Types;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// Converts a domain's mail: POP3 accounts and mail aliases become mail names, multi-recipient
	/// aliases (MRA) mail lists.
	/// </summary>
	internal sealed class MailDumper
	{
		public static MailLists DumpMailLists(SiteContext context, CDomain helmDomain)
		{
			if (!context.SubscriptionContext.HelmPackage.MailEnabled)
			{
				return null;
			}
			List<MailList> lists = new List<MailList>();
			foreach (CMRA mra in CMRA.SearchByDomain(helmDomain.Id))
			{
				lists.Add(new MailList
				{
					name = mra.UserName,
					recipient = SplitAddresses(mra.ForwardsTo, helmDomain.Name)
				});
			}
			if (lists.Count == 0)
			{
				return null;
			}
			return new MailLists { status = Utils.CreateEnabledStatus(), maillist = lists.ToArray() };
		}

		/// <summary>
		/// Null when the package has no mail or the domain no mail service. A name used by both a
		/// POP3 account and an alias keeps the account; the alias is reported.
		/// </summary>
		public static Mailsystem DumpMailSystem(SiteContext context, CDomain helmDomain)
		{
			if (!context.SubscriptionContext.HelmPackage.MailEnabled)
			{
				return null;
			}
			CMailService service = CMailService.SearchDomainService(helmDomain.Id);
			if (service == null)
			{
				context.Report.AddIssue(new Issue("no-mail-service", IssueSeverity.Warning,
					"The domain has no mail service.", "Mail of the domain will not be migrated."));
				return null;
			}
			// Bytes; zero means no limit and -1 a quota that cannot be read, both written as no limit.
			long quota = service.MailboxQuotaInBytes;
			Dictionary<string, Mailname> names = new Dictionary<string, Mailname>(StringComparer.OrdinalIgnoreCase);
			List<Mailname> mailnames = new List<Mailname>();
			string catchAll = null;

			IList<CPOP3Account> accounts = CPOP3Account.SearchByDomain(helmDomain.Id);
			foreach (CPOP3Account account in accounts)
			{
				string change;
				string password = Utils.TransformPassword(account.UserName, account.Password, out change);
				if (change != null)
				{
					context.Report.AddIssue(new Issue("mailbox-password-changed", IssueSeverity.Warning,
						string.Format("Password of mailbox '{0}@{1}' doesn't satisfy to the target's requirements.", account.UserName, helmDomain.Name), change));
				}
				Mailname mailname = new Mailname
				{
					name = account.UserName,
					password = Utils.DumpPlainPassword(password),
					mailbox = new Mailbox { enabled = new CBoolean(true), quota = new CLong(quota > 0 ? quota : -1) },
					forwarding = SplitAddresses(account.ForwardsTo, helmDomain.Name),
					autoresponder = account.VacationMsgEnabled ? new Autoresponder { Value = account.VacationMsg ?? "" } : null
				};
				names.Add(mailname.name, mailname);
				mailnames.Add(mailname);
				catchAll = CatchAll(catchAll, account.CatchAll, account.UserName, helmDomain.Name);
			}
			foreach (CMailAlias alias in CMailAlias.SearchByDomain(helmDomain.Id))
			{
				if (names.ContainsKey(alias.UserName))
				{
					context.Report.AddIssue(new Issue("mail-alias-conflict", IssueSeverity.Warning,
						string.Format("Mail alias '{0}@{1}' has the name of a mailbox.", alias.UserName, helmDomain.Name),
						"The alias will not be migrated."));
					continue;
				}
				Mailname mailname = new Mailname { name = alias.UserName, forwarding = SplitAddresses(alias.ForwardsTo, helmDomain.Name) };
				names.Add(mailname.name, mailname);
				mailnames.Add(mailname);
				catchAll = CatchAll(catchAll, alias.CatchAll, alias.UserName, helmDomain.Name);
			}
			foreach (CMRA mra in CMRA.SearchByDomain(helmDomain.Id))
			{
				catchAll = CatchAll(catchAll, mra.CatchAll, mra.UserName, helmDomain.Name);
			}

			if (context.AdminContext.IsDumpingMailContent && accounts.Count != 0)
			{
				context.Report.AddIssue(new Issue("mail-content", IssueSeverity.NotImplemented,
					"Migration of mail messages is not supported.", "Mailboxes will be migrated empty."));
			}
			return new Mailsystem
			{
				status = Utils.CreateEnabledStatus(),
				catchAll = catchAll,
				mailname = mailnames.ToArray()
			};
		}

		/// <summary>
		/// The first name marked catch-all receives the domain's unknown mail.
		/// </summary>
		private static string CatchAll(string current, bool isCatchAll, string userName, string domainName)
		{
			return current == null && isCatchAll ? userName + "@" + domainName : current;
		}

		/// <summary>
		/// Addresses separated by commas, semicolons or spaces; a name without a domain is in this
		/// domain.
		/// </summary>
		private static string[] SplitAddresses(string addresses, string domainName)
		{
			if (String.IsNullOrEmpty(addresses))
			{
				return null;
			}
			List<string> result = new List<string>();
			foreach (string address in addresses.Split(new char[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				result.Add(address.Contains("@") ? address : address + "@" + domainName);
			}
			return result.Count == 0 ? null : result.ToArray();
		}
	}
}

/*
 * Builds the server section of the dump. When there is more than one server, it first warns if
 * migration is not running under the Helm system account. It then gathers reseller templates from
 * every reseller plan. DNS settings are added only when the whole server is being dumped. Finally
 * it registers the server object with the file name structure creator under an empty path.
 */
using System;
using System.Collections.Generic;
using Helm3;
using psadumpschema;
using HelmMigrator.Compatibility;
using System.Security.Principal;

namespace HelmMigrator.Helm3Dumpers
{
	internal sealed class ServerDumper
	{
		public static Server Dump(AdminContext context, FileNameStructureCreator fsCreator)
		{
			IList<CServer> servers = CServer.Search();
			if (servers.Count > 1) {
				// The identity check runs only for multi-server installations; a mismatch adds a
				// warning and migration goes on.
				CheckCurrentIdentity(context);
			}
			Server server = new Server();
			server.accountTemplates = new AccountTemplates();
			server.accountTemplates.resellerTemplate = DumpResellerTemplates(context);
			if (context.IsDumpingServer) {
				server.dnsSettings = DnsSettingsDumper.Dump();
			}
			fsCreator.RegistryServerObjectPath(server, String.Empty);
			return server;
		}

		private static Template[] DumpResellerTemplates(AdminContext context) {
			List<Template> templates = new List<Template>();
			foreach (CPlan helmPlan in CPlan.SearchResellerPlans()) {
				templates.AddRange(ResellerTemplateDumper.Dump(context, helmPlan));
			}
			return templates.ToArray();
		}

		private static void CheckCurrentIdentity(AdminContext context) {
			string name = Helm3.Utils.GetHelmSystemAccountName();
			// Takes the part after the first backslash of the current Windows identity, that is,
			// the user name without its domain.
			string username = WindowsIdentity.GetCurrent().Name.Split('\\')[1];
			if (username != name) {
				context.Report.AddIssue(
					new Issue(
						"multiserver-installation",
						IssueSeverity.Warning,
						String.Format("The Helm installation is multi-server. Migration should be started under Helm system account '{0}'.", name),
						"Migration will continue, but access to remote servers may be denied."
					)
				);
			}
		}
	}
}

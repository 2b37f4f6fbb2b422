/*
 * Turns one reseller plan into dump templates. It always emits one admin-owned template built from
 * the plan's own limits. It then rebuilds the limits for each reseller on the plan, adding that
 * reseller's purchased features. A reseller whose sorted items differ gets its own template. A
 * reseller whose items match but who has purchases is mapped to the shared template's guid. Both
 * steps use ResellerLimits as the limit source and DumpTemplateItems to build the items. Every
 * template carries the same shared IP pool.
 */
using System;
using System.Collections.Generic;
using Helm3;
using psadumpschema;
using psadumpschema.Types;
using HelmMigrator.Compatibility;
using LimitName = Helm3.LimitName;

namespace HelmMigrator.Helm3Dumpers
{
	internal sealed class ResellerTemplateDumper
	{
		public static IList<Template> Dump(AdminContext context, CPlan helmPlan) {
			IList<Template> resellerTemplates = new List<Template>();
			// Registers the plan id and returns the guid of the shared template, which matching
			// resellers reuse at the per-reseller step.
			string adminTemplateGuid = context.ResellerPlanGuids.Add(helmPlan.Id);
			// A null reseller means no purchased features, so these items reflect the plan alone.
			List<TemplateItem> helmPlanItems = DumpTemplateItems(new ResellerLimits(helmPlan, null));
			// Both item lists are sorted before SortedTemplateItemsEqual compares them, so item
			// order does not affect the match.
			Utils.SortTemplateItems(helmPlanItems);
			// The generator gets the trimmed name, but the warning compares its result with the
			// untrimmed original.
			string name = context.PlanNamesGenerator.Generate(helmPlan.Name.Trim());
			if (name != helmPlan.Name) {
				context.Report.AddIssue(
					new Issue(
						"reseller-plan-renamed",
						IssueSeverity.Warning,
						"Plesk requires reseller plan names to be unique.",
						String.Format("Reseller plan '{0}' will be renamed to '{1}'.", helmPlan.Name, name)
					)
				);
			}
			resellerTemplates.Add(
				new Template()
				{
					name = name,
					ownerGuid = context.AdminAccountGuid,
					guid = adminTemplateGuid,
					templateItem = helmPlanItems,
					ip_pool = DumpIpPool()
				}
			);
			foreach (CUser reseller in CUser.SearchResellersByPlan(helmPlan.Id)) {
				ResellerLimits limits = new ResellerLimits(helmPlan, reseller);
				List<TemplateItem> resellerItems = DumpTemplateItems(limits);
				Utils.SortTemplateItems(resellerItems);
				// Equal items mean the purchases did not change any emitted value, so no extra
				// template is needed.
				if (Utils.SortedTemplateItemsEqual(helmPlanItems, resellerItems))
				{
					// Resellers with no purchases and matching items get no PerResellerPlanGuids
					// entry here.
					if (limits.HasPurchasedFeatures) {
						context.PerResellerPlanGuids.Add(reseller.AccountName, adminTemplateGuid);
					}
				}
				else
				{
					// Plan "Gold" and reseller "acme" give a template named "Gold for acme", with
					// a fresh guid registered for that reseller.
					resellerTemplates.Add(
						new Template()
						{
							name = String.Format("{0} for {1}", name, reseller.AccountName),
							ownerGuid = context.AdminAccountGuid,
							guid = context.PerResellerPlanGuids.Add(reseller.AccountName),
							templateItem = resellerItems,
							ip_pool = DumpIpPool()
						}
					);
				}
			}
			return resellerTemplates;
		}

		/// <summary>
		/// Collects every non-dedicated address as a shared IP. It runs a fresh CIPAddress.Search
		/// on each call, so each template gets its own copy of the pool.
		/// </summary>
		private static IpPool DumpIpPool()
		{
			List<Ip> Ips = new List<Ip>();
			foreach (CIPAddress ipAddress in CIPAddress.Search())
			{
				if (!ipAddress.IsDedicated)
				{
					Ip newIp = new Ip();
					newIp.ipType = new IpTypeEntity(IpType.shared);
					newIp.ipAddress = new CIpAddress(ipAddress.Address);
					// Skips an address whose text already appears in the list, so duplicate
					// addresses are added only once.
					if (!Ips.Exists(delegate(Ip r) { return (r.ipAddress.ToString() == ipAddress.Address); }))
						Ips.Add(newIp);
				}
			}
			IpPool ipPool = new IpPool();
			ipPool.ip = Ips.ToArray();
			return ipPool;
		}

		/// <summary>
		/// Builds a fixed set of items. Numeric limits come from the limits indexer, so purchased
		/// features are included when a reseller is given. The unlimited markers are always -1.
		/// Mailbox and database counts come from DomainTemplateDumper helpers that read the same
		/// limits object.
		/// </summary>
		private static List<TemplateItem> DumpTemplateItems(
			ResellerLimits limits
		) {
			List<TemplateItem> items = new List<TemplateItem>();
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_subscription_level, "normal"));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_web, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_mail, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_preferences, true));
			// The plan stores disk space in MB. For example, MaxDiskspaceMB 100 becomes 100 *
			// Const.MB. Bandwidth below is scaled the same way.
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_disk_space, limits[LimitName.MaxDiskspaceMB] * Const.MB));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_disk_spaceunlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_bandwidth, limits[LimitName.MaxBandwidthMB] * Const.MB));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_bandwidthunlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_domainsnum, limits[LimitName.MaxDomains]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_aliases, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_aliasesnum, limits[LimitName.MaxDomainAliases]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.resource_database_server, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_odbc_dsns, limits[LimitName.MaxODBCDSNs]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_subdomainsnum, limits[LimitName.MaxSubDomains]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_sshterm, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_coldfusionuser_dsns, limits[LimitName.MaxCFDSNs]));
			// Cron is allowed whenever the web schedules limit is nonzero.
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_allowcron, limits[LimitName.MaxWebSchedules] != 0));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_max_shared_ssl_connections, limits[LimitName.MaxSharedSSLs]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_domains, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_mailboxesnum, DomainTemplateDumper.GetMaxMailboxes(limits)));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_aliasesnumunlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_mailboxquotaunlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_mebiaquota, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_fileman, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_ftp_users, limits[LimitName.MaxFTPAccounts]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_awstats, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_email_preferences, true));
			// DNS needs both the plan-wide DNS flag and the zone editor limit, which a purchase
			// can switch on.
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_dns, limits.Plan.DNSEnabled && limits[LimitName.DNSZoneEditorEnabled]));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_web_users, limits.Plan.StatsEnabled));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_mysqlnum, DomainTemplateDumper.GetMaxMySQLDatabases(limits)));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_mssqldatabasesnum, DomainTemplateDumper.GetMaxMSSQLDatabases(limits)));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_dbases_unlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_mysqlnumunlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_applications, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_application_administration, 0));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_application_environment_variables, 0));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_failed_backup_attempts_per_day, 31536000));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.unlim_failed_backup_attempts_per_day, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.unlim_scheduled_backup_executions_per_day, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_git_updates, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_go_pip_maven_npm_updates, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_max_notifications_per_day, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_webspace_unlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.l_maillistsnumunlim, -1));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_domain_du, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.swap_recreate_matching_ftp_limitations, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.swap_start_new_ftp_session, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_change_ftp, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_change_mock_mail_delivery, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_manage_spamfilter, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_domain_setup, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_change_php_mode, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_domain_wro, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_resource_limits_setup, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_domain_dv, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_plan_features, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_manage_virusfilter, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_manage_crontab, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_manage_log, true));
			items.Add(Utils.CreateTemplateItem(TemplateItemName.service_manage_maillists, true));
			return items;
		}

		/// <summary>
		/// Plan limits plus one reseller's purchased features. Its ILimitGetter indexers are also
		/// what the DomainTemplateDumper helpers read.
		/// </summary>
		private class ResellerLimits : ILimitGetter
		{
			private CPlan m_plan;
			/// <summary>
			/// Keyed by the limit property name and matched against each limit's HelmName. Boolean
			/// features are stored as 1.
			/// </summary>
			private Dictionary<string, long> m_purchasedValues;

			public ResellerLimits(
				CPlan plan,
				CUser reseller
			) {
				m_plan = plan;
				m_purchasedValues = new Dictionary<string, long>();
				if (reseller != null) {
					// Purchases belong to the reseller's package, which is found by account name.
					CPackage package = CPackage.GetByAccount(reseller.AccountName);
					GatherPurchasedValues(package.Id);
				}
			}

			public CPlan Plan { get { return m_plan; } }

			public bool HasPurchasedFeatures {
				get { return (m_purchasedValues.Count > 0); }
			}

			/// <summary>
			/// The plan value plus any purchased amount, or 0 if none, then clamped. For example, a
			/// plan allowing 5 domains plus 3 purchased gives 8.
			/// </summary>
			public long this[IntLimitName limit] {
				get {
					long purchasedValue;
					if (!(m_purchasedValues.TryGetValue(limit.HelmName, out purchasedValue))) {
						purchasedValue = 0;
					}
					return Utils.ClampLimitValue(
						m_plan[limit] +
						purchasedValue
					);
				}
			}

			/// <summary>
			/// The value stored for a purchased entry does not matter here: its presence alone
			/// turns the flag on.
			/// </summary>
			public bool this[BoolLimitName limit] {
				get {
					return (
						m_plan[limit] ||
						m_purchasedValues.ContainsKey(limit.HelmName)
					);
				}
			}

			/// <summary>
			/// Features with LimitPropertyId 0 do not map to a limit and are skipped.
			/// </summary>
			private void GatherPurchasedValues(int packageId) {
				foreach (CPurchasedFeature feature in
					CPurchasedFeature.SearchByPackage(packageId)) {
					if (feature.Feature.LimitPropertyId != 0) {
						CLimitProperty property = CLimitProperty.Get(feature.Feature.LimitPropertyId);
						long purchasedValue;
						if (!(m_purchasedValues.TryGetValue(property.Name, out purchasedValue))) {
							purchasedValue = 0;
						}
						if (property.IsBoolean) {
							purchasedValue = 1;
						}
						else {
							// Several purchases of the same property add up, clamped at each step.
							// For example, 2 x 10 plus 1 x 5 gives 25.
							purchasedValue = Utils.ClampLimitValue(
								purchasedValue +
								feature.Quantity * feature.Feature.LimitValue
							);
						}
						m_purchasedValues[property.Name] = purchasedValue;
					}
				}
			}
		}
	}
}

/*
 * Builds the domain templates of one reseller for export: one template per hosting plan, addon
 * templates derived from extra features and their purchases, and a fixed addon that grants one
 * domain. Feature groups are keyed by display name, and every package's purchases are attached to
 * them before any addon is built. Each addon's items are compared against an all-zero addon, so
 * features that change nothing are reported and dropped. GUIDs are hashed from names, so the same
 * input gives the same GUIDs, and each purchased feature is linked to an addon GUID through the
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using psadumpschema;
using psadumpschema.Types;

using HelmMigrator.Compatibility;

namespace HelmMigrator.Helm3Dumpers
{
  sealed class DomainTemplateDumper
  {
    /// <summary>
    /// Also used as a reserved key in the feature group dictionary, so an extra feature with
    /// exactly this name gets the '#id' form of its name instead.
    /// </summary>
    public static string PackageDomainAddonName = "+ Package Domain";

    /// <summary>
    /// Collects the purchased features that map to one addon. A real group wraps one extra feature;
    /// a fake group reuses another group's feature with a multiplied limit and stands for several
    /// purchases of that feature in one package.
    /// </summary>
    private class FeatureGroup
    {
      private Helm3.CExtraFeature m_feature;
      /// <summary>
      /// Multiplier for the feature's limit value: 1 for real groups, the summed purchase quantity
      /// for fake ones.
      /// </summary>
      private int m_totalQuantity;

      public FeatureGroup(string name, Helm3.CExtraFeature feature)
      {
        IsFake = false;
        Name = name;
        PFeatures = new List<Helm3.CPurchasedFeature>();
        m_feature = feature;
        m_totalQuantity = 1;
      }

      public FeatureGroup(string name, FeatureGroup group, int totalQuantity)
      {
        IsFake = true;
        Name = name;
        PFeatures = new List<Helm3.CPurchasedFeature>();
        m_feature = group.m_feature;
        m_totalQuantity = totalQuantity;
      }

      public bool IsFake
      {
        get;
        private set;
      }

      public string Name
      {
        get;
        private set;
      }

      public List<Helm3.CPurchasedFeature> PFeatures
      {
        get;
        private set;
      }

      public int FeatureId
      {
        get { return m_feature.Id; }
      }

      public string FeatureName
      {
        get { return m_feature.Name; }
      }

      public int FeatureLimitPropertyId
      {
        get { return m_feature.LimitPropertyId; }
      }

      /// <summary>
      /// Example: a limit value of 500 with a total quantity of 3 gives 1500; DumpAddon then
      /// multiplies by its own quantity as well.
      /// </summary>
      public int FeatureLimitValue
      {
        get { return m_feature.LimitValue * m_totalQuantity; }
      }

      /// <summary>
      /// Quantity 1 leaves the name unchanged; any other value, 0 included, is appended, e.g.
      /// 'Disk' and 3 give 'Disk x3'. The same text is used both as a template name and as a
      /// dictionary key, so the two must agree.
      /// </summary>
      public static string FormatQuantity(string name, int quantity)
      {
        if (quantity != 1) {
          return string.Format("{0} x{1}", name, quantity);
        }
        else {
          return name;
        }
      }

      /// <summary>
      /// Returns the existing group for a feature or creates one. The short name is reused only
      /// when it already holds this same feature; if another feature or the null package-domain
      /// placeholder holds it, the name with ' #id' is used. Example: shared features 7 and 9, both
      /// named 'Disk', end up as 'Disk' and 'Disk #9'. If the short name is free, the new group is
      /// stored under it without a suffix.
      /// </summary>
      public static FeatureGroup Add(Dictionary<string, FeatureGroup> featureGroups, Helm3.CExtraFeature feature)
      {
        string featureName = FormatName(feature, false);
        FeatureGroup group;
        if (featureGroups.TryGetValue(featureName, out group)) {
          if (group != null && group.FeatureId == feature.Id) {
            return group;
          }

          featureName = FormatName(feature, true);
          if (featureGroups.TryGetValue(featureName, out group)) {
            return group;
          }
        }

        group = new FeatureGroup(featureName, feature);
        featureGroups.Add(featureName, group);
        return group;
      }

      /// <summary>
      /// Shared features keep their own name; others get the plan name appended, e.g. 'Disk
      /// [Gold]'. With uniqueButUgly the feature id is appended too, e.g. 'Disk [Gold] #12'.
      /// </summary>
      private static string FormatName(Helm3.CExtraFeature feature, bool uniqueButUgly)
      {
        string name;
        if (feature.IsShared) {
          name = feature.Name;
        }
        else {
          // The owning plan is loaded only for non-shared features, to qualify the name.
          Helm3.CPlan plan = Helm3.CPlan.Get(feature.PlanId);
          name = string.Format("{0} [{1}]", feature.Name, plan.Name);
        }

        if (!uniqueButUgly) {
          return name;
        }
        else {
          return string.Format("{0} #{1}", name, feature.Id);
        }
      }
    }

    /// <summary>
    /// Limit source with at most one non-zero limit: the one whose HelmName matches. The
    /// parameterless form holds the value 0, so it yields zero for every integer limit and false
    /// for every flag, which gives the baseline addon items.
    /// </summary>
    private class AddonLimits : Helm3.ILimitGetter
    {
      private string m_helmLimitName;
      private int m_limitValue;

      public AddonLimits()
        : this(null, 0)
      {
      }

      public AddonLimits(string helmLimitName, int limitValue)
      {
        m_helmLimitName = helmLimitName;
        m_limitValue = limitValue;
      }

      public long this[Helm3.IntLimitName limit]
      {
        get { return limit.HelmName == m_helmLimitName ? m_limitValue : 0; }
      }

      /// <summary>
      /// A flag limit is on only when it is the matching limit and its value is non-zero.
      /// </summary>
      public bool this[Helm3.BoolLimitName limit]
      {
        get { return limit.HelmName == m_helmLimitName && m_limitValue != 0; }
      }
    }

    /// <summary>
    /// Plan templates come first, then feature addons, then the package domain addon; DumpAddons
    /// appends into the same list.
    /// </summary>
    public static Template[] Dump(ResellerContext context)
    {
      Helm3.CUser reseller = context.HelmReseller;
      List<Template> templates = new List<Template>();
      foreach (Helm3.CPlan plan in Helm3.CPlan.SearchHostingPlans(reseller.AccountName)) {
        templates.Add(Dump(context, plan));
      }
      DumpAddons(templates, context);
      templates.Add(DumpPackageDomainAddon(context));
      return templates.ToArray();
    }

    /// <summary>
    /// A limit property id of 0 means a custom feature with nothing to map, so the message names
    /// the type 'custom'; otherwise the property is loaded to name its addon type.
    /// </summary>
    public static void ReportExtraFeatureIssue(Context context, string featureName, int limitPropertyId)
    {
      if (limitPropertyId == 0) {
        context.Report.AddIssue(
          new Issue(
            "unsupported-extra-feature",
            IssueSeverity.Warning,
            "Extra feature can't be converted to Plesk addon.",
            string.Format("Extra feature '{0}' of type 'custom' will not be migrated.", featureName)));
      }
      else {
        Helm3.CLimitProperty limitProperty = Helm3.CLimitProperty.Get(limitPropertyId);
        context.Report.AddIssue(
          new Issue(
            "unsupported-extra-feature",
            IssueSeverity.Warning,
            "Extra feature can't be converted to Plesk addon.",
            string.Format("Extra feature '{0}' of type '{1}' will not be migrated.", featureName, limitProperty.AddOnName)));
      }
    }

    public static string GetPackageDomainAddonGuid(ResellerContext context)
    {
      // Depends only on the fixed addon name and the reseller account name, so each reseller
      // always gets the same GUID for this addon.
      string tag = string.Format("{0} for {1}", PackageDomainAddonName, context.HelmReseller.AccountName);
      return ObjectGuid.ToGuidString("PackageDomainAddon", tag);
    }

    /// <summary>
    /// Several per-version database limits are summed into one count before clamping; the MySQL and
    /// mailbox helpers below follow the same pattern.
    /// </summary>
    public static long GetMaxMSSQLDatabases(Helm3.ILimitGetter limits)
    {
      return Utils.ClampLimitValue(
        limits[Helm3.LimitName.MaxMSSQL7DBs] +
        limits[Helm3.LimitName.MaxMSSQL2KDBs] +
        limits[Helm3.LimitName.MaxMSSQL2005DBs]);
    }

    public static long GetMaxMySQLDatabases(Helm3.ILimitGetter limits)
    {
      return Utils.ClampLimitValue(
        limits[Helm3.LimitName.MaxMySQLDBs] +
        limits[Helm3.LimitName.MaxMySQL5DBs]);
    }

    /// <summary>
    /// POP3 accounts, mail aliases and MRAs all count toward the single mailbox quota.
    /// </summary>
    public static long GetMaxMailboxes(Helm3.ILimitGetter limits)
    {
      return Utils.ClampLimitValue(
        limits[Helm3.LimitName.MaxPOP3Accounts] +
        limits[Helm3.LimitName.MaxMailAliases] +
        limits[Helm3.LimitName.MaxMRAs]);
    }

    /// <summary>
    /// Addon whose only non-zero limit is one extra domain; its name is reserved in DumpAddons, so
    /// no feature group can take it.
    /// </summary>
    private static Template DumpPackageDomainAddon(ResellerContext context)
    {
      List<TemplateItem> templateItems = DumpAddonItems(new AddonLimits(Helm3.LimitName.MaxDomains.HelmName, 1), context);
      return new Template("", TemplateType.domain)
      {
        name = PackageDomainAddonName,
        guid = GetPackageDomainAddonGuid(context),
        isAddon = new CBoolean(true),
        templateItem = templateItems,
      };
    }

    /// <summary>
    /// Works in stages that depend on each other. It builds feature groups from every plan's extra
    /// features and attaches each package's purchases, merging repeated purchases of one feature
    /// into a fake group. It then emits a quantity-1 addon for each group that has an effect.
    /// Finally it links each purchase to an addon of its quantity, creating further addons on
    /// demand. Purchases folded into another purchase are mapped to the empty GUID.
    /// </summary>
    private static void DumpAddons(List<Template> templates, ResellerContext context)
    {
      Helm3.CUser reseller = context.HelmReseller;
      // Feature groups.
      Dictionary<string, FeatureGroup> featureGroups = new Dictionary<string, FeatureGroup>();
      // The null placeholder reserves the package domain addon name; FeatureGroup.Add then uses
      // the '#id' name for a feature with that name, and the addon loop skips the null entry.
      featureGroups.Add(PackageDomainAddonName, null);
      foreach (Helm3.CPlan plan in Helm3.CPlan.SearchHostingPlans(reseller.AccountName)) {
        foreach (Helm3.CExtraFeature feature in Helm3.CExtraFeature.SearchByPlan(plan.Id)) {
          FeatureGroup.Add(featureGroups, feature);
        }
      }
      Set<int> emptyPurchaseFeatures = new Set<int>();
      foreach (Helm3.CUser customer in Helm3.CUser.SearchCustomersByReseller(reseller.AccountName)) {
        foreach (Helm3.CPackage package in Helm3.CPackage.SearchByAccount(customer.AccountName)) {
          // Groups this package's purchases by feature id, so repeated purchases of one feature
          // can be merged.
          Dictionary<int, List<Helm3.CPurchasedFeature>> packageFeatures = new Dictionary<int, List<Helm3.CPurchasedFeature>>();
          foreach (Helm3.CPurchasedFeature pFeature in Helm3.CPurchasedFeature.SearchByPackage(package.Id)) {
            List<Helm3.CPurchasedFeature> pFeatures;
            if (!packageFeatures.TryGetValue(pFeature.Feature.Id, out pFeatures)) {
              pFeatures = new List<Helm3.CPurchasedFeature>();
              packageFeatures.Add(pFeature.Feature.Id, pFeatures);
            }
            pFeatures.Add(pFeature);
          }
          foreach (List<Helm3.CPurchasedFeature> pFeatures in packageFeatures.Values) {
            // A single purchase goes into its feature's own group; its quantity is applied later,
            // when it is linked.
            if (pFeatures.Count == 1) {
              Helm3.CPurchasedFeature pFeature = pFeatures[0];
              FeatureGroup group = FeatureGroup.Add(featureGroups, pFeature.Feature);
              group.PFeatures.Add(pFeature);
            }
            else {
              // Multiple purchases for same feature.
              int totalQuantity = 0;
              // Example: purchases with quantities 2 and 3 give 5. The first purchase stands for
              // both and is placed in the group 'Disk x5', whose limit is five times the
              // feature's.
              foreach (Helm3.CPurchasedFeature pFeature in pFeatures) {
                totalQuantity += pFeature.Quantity;
              }
              Helm3.CPurchasedFeature pFeatureZero = pFeatures[0];
              for (int i = 1; i != pFeatures.Count; ++i) {
                // Later purchases are already counted in the first one's total, so they are linked
                // to the empty GUID at the end.
                emptyPurchaseFeatures.Add(pFeatures[i].Id);
              }
              FeatureGroup groupZero = FeatureGroup.Add(featureGroups, pFeatureZero.Feature);
              string name = FeatureGroup.FormatQuantity(groupZero.Name, totalQuantity);
              FeatureGroup group;
              // Another package with the same total reuses the fake group that is already
              // registered under this name.
              if (!featureGroups.TryGetValue(name, out group)) {
                group = new FeatureGroup(name, groupZero, totalQuantity);
                featureGroups.Add(name, group);
              }
              group.PFeatures.Add(pFeatureZero);
            }
          }
        }
      }
      // Collect addon template items.
      List<TemplateItem> zeroAddonItems = DumpAddonItems(new AddonLimits(), context);
      // Sorted once, so that each addon's items, sorted the same way, can be compared against it
      // in DumpAddon.
      Utils.SortTemplateItems(zeroAddonItems);
      // Addon templates.
      Dictionary<string, string> addonPTFeatureGuids = new Dictionary<string, string>();
      List<FeatureGroup> savedGroups = new List<FeatureGroup>();
      // Addons are first emitted at quantity 1. A null template means the feature has no limit
      // property or no difference from the baseline. Only real groups are reported, because the
      // real group for the same feature is reported instead of a fake one.
      foreach (FeatureGroup group in featureGroups.Values) {
        if (group == null)
          continue; // Package domain addon.
        Template template = DumpAddon(context, zeroAddonItems, group, 1);
        if (template == null) {
          if (!group.IsFake) {
            ReportExtraFeatureIssue(context, group.FeatureName, group.FeatureLimitPropertyId);
          }
          continue;
        }
        templates.Add(template);
        // Group names are unique dictionary keys and become the template names at quantity 1, so
        // this Add sees no duplicate.
        addonPTFeatureGuids.Add(template.name, template.guid);
        savedGroups.Add(group);
      }
      // Link purchased features with their addons.
      foreach (FeatureGroup group in savedGroups) {
        foreach (Helm3.CPurchasedFeature pFeature in group.PFeatures) {
          // A fake group's limit already includes the total, so its purchase uses quantity 1; a
          // real group's purchase uses its own quantity, e.g. quantity 2 of 'Disk' maps to 'Disk
          // x2'. That name can match a fake group's addon with the same total, and its GUID is
          // then reused, since both grant the same limit.
          int quantity = group.IsFake ? 1 : pFeature.Quantity;
          string name = FeatureGroup.FormatQuantity(group.Name, quantity);
          string addonGuid;
          if (!addonPTFeatureGuids.TryGetValue(name, out addonGuid)) {
            Template template = DumpAddon(context, zeroAddonItems, group, quantity);
            // No effect at this quantity (quantity 0, for example, gives zero limits), so this
            // purchase gets no addon link.
            if (template == null) {
              continue;
            }
            templates.Add(template);
            addonPTFeatureGuids.Add(template.name, template.guid);
            addonGuid = template.guid;
          }
          // Purchases in groups that produced no quantity-1 addon were never saved and get no
          // entry here.
          context.AddonGuids.Add(pFeature.Id, addonGuid);
        }
      }
      foreach (int pFeatureId in emptyPurchaseFeatures) {
        context.AddonGuids.Add(pFeatureId, Const.EmptyGuid);
      }
    }

    /// <summary>
    /// Returns null when the feature has no limit property, or when its items equal the zero
    /// baseline, meaning the limit changes nothing in the template. The granted value is the
    /// group's limit times quantity. The GUID is hashed from the addon name with the AddonGuids
    /// tag, so equal names give equal GUIDs.
    /// </summary>
    private static Template DumpAddon(ResellerContext context, List<TemplateItem> zeroAddonItems, FeatureGroup featureGroup, int quantity)
    {
      if (featureGroup.FeatureLimitPropertyId == 0) {
        return null;
      }

      Helm3.CLimitProperty limitProperty = Helm3.CLimitProperty.Get(featureGroup.FeatureLimitPropertyId);
      List<TemplateItem> templateItems = DumpAddonItems(new AddonLimits(limitProperty.Name, featureGroup.FeatureLimitValue * quantity), context);
      Utils.SortTemplateItems(templateItems);
      if (Utils.SortedTemplateItemsEqual(zeroAddonItems, templateItems)) {
        return null;
      }

      string name = FeatureGroup.FormatQuantity(featureGroup.Name, quantity);
      return new Template("", TemplateType.domain)
      {
        name = name,
        guid = ObjectGuid.ToGuidString(context.AddonGuids.Tag, name),
        isAddon = new CBoolean(true),
        templateItem = templateItems,
      };
    }

    /// <summary>
    /// The trimmed plan name goes to the generator, so a rename is reported whenever the result
    /// differs from the stored name, including when only surrounding spaces were removed.
    /// </summary>
    private static Template Dump(ResellerContext context, Helm3.CPlan helmPlan)
    {
      string name = context.PlanNamesGenerator.Generate(helmPlan.Name.Trim());
      if (name != helmPlan.Name) {
        context.Report.AddIssue(
          new Issue(
            "hosting-plan-renamed",
            IssueSeverity.Warning,
            "Plesk requires hosting plan names to be unique.",
            string.Format("Hosting plan '{0}' will be renamed to '{1}'.", helmPlan.Name, name)));
      }
      // The plan GUID is registered in context.PlanGuids under the plan id; log rotation is
      // written as disabled and uncompressed.
      Template plan = new Template("", TemplateType.domain)
      {
        name = name,
        guid = context.PlanGuids.Add(helmPlan.Id),
        isAddon = new CBoolean(false),
        templateItem = DumpTemplateItems(helmPlan, context),
        logrotation = new LogRotation()
        {
          maxNumberOfLogfiles = "0",
          compress = new CBoolean(false),
          enabled = new CBoolean(false),
          logrotationPeriod = new LogrotationPeriod()
          {
            period = new LogrotationPeriodTypeEntity(LogrotationPeriodType.day),
          },
        },
      };
      return plan;
    }

    /// <summary>
    /// Builds the item list shared by all addons: fixed off or zero values, then the limit-derived
    /// items. The fixed part is identical for every addon, so two addons differ only in their
    /// limit-derived items.
    /// </summary>
    private static List<TemplateItem> DumpAddonItems(Helm3.ILimitGetter limits, ResellerContext context)
    {
      List<TemplateItem> templateItems = new List<TemplateItem>()
      {
        Utils.CreateTemplateItem(TemplateItemName.maillist_disablemasquerading, false),
        Utils.CreateTemplateItem(TemplateItemName.maillist_use_authentication, false),
        Utils.CreateTemplateItem(TemplateItemName.mail_smtpsync_by_default, true),
        Utils.CreateTemplateItem(TemplateItemName.maillist_use_controladdress, false),
        Utils.CreateTemplateItem(TemplateItemName.activeuserlimit, 0),
        Utils.CreateTemplateItem(TemplateItemName.web_statistics_awstats_maxthreshold, -1),
        Utils.CreateTemplateItem(TemplateItemName.web_statistics_awstats_password_protected, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_catchall, false),
        Utils.CreateTemplateItem(TemplateItemName.ftp_service_flags, false),
        Utils.CreateTemplateItem(TemplateItemName.web_insecure_path_access, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_mailbox_counter, false),
        Utils.CreateTemplateItem(TemplateItemName.maillist_use_sddb, false),
        Utils.CreateTemplateItem(TemplateItemName.web_automatic_remove_unpublished_installation, false),
        Utils.CreateTemplateItem(TemplateItemName.modperl, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_hardquota, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_reschedule, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_mail_bounce, false),
        Utils.CreateTemplateItem(TemplateItemName.country_restriction, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_diskspace_warning, false),
        Utils.CreateTemplateItem(TemplateItemName.mail_webmail_access, false),
        Utils.CreateTemplateItem(TemplateItemName.logrotation_filessizebased_maxsize, 0),
        Utils.CreateTemplateItem(TemplateItemName.mail_quota, 0),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_temporary_address, 0),
        Utils.CreateTemplateItem(TemplateItemName.domainexpiration, 0),
        Utils.CreateTemplateItem(TemplateItemName.logrotationPeriod, 0),
        Utils.CreateTemplateItem(TemplateItemName.subscriptions_combine_ip_limits, 0),
        Utils.CreateTemplateItem(TemplateItemName.mail_domain_check_level, 0),
        Utils.CreateTemplateItem(TemplateItemName.actions_upon_receipt_of_mail_SA, false),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_default_group, 0),
        Utils.CreateTemplateItem(TemplateItemName.build_type, 0),
        Utils.CreateTemplateItem(TemplateItemName.web_logging_service_properties, false),
        Utils.CreateTemplateItem(TemplateItemName.expirationpassword_period, 0),
        Utils.CreateTemplateItem(TemplateItemName.secure_sites_and_sdsw, false),
        Utils.CreateTemplateItem(TemplateItemName.limits_is_overbooking, false),
        Utils.CreateTemplateItem(TemplateItemName.web_allow_override, false),
        Utils.CreateTemplateItem(TemplateItemName.mail_domain_flags, 0),
        Utils.CreateTemplateItem(TemplateItemName.mail_service, "physical"),
        Utils.CreateTemplateItem(TemplateItemName.web_statistics_service, "none"),
        Utils.CreateTemplateItem(TemplateItemName.logrotation_compress, false),
      };
      templateItems.AddRange(DumpCommonItems(limits, context));
      return templateItems;
    }

    /// <summary>
    /// Mail-related items follow MailEnabled (e.g. mail_quota is -1 when mail is on and 0 when it
    /// is off), the FTP flag follows FTPEnabled and the statistics service follows StatsEnabled.
    /// The plan itself supplies the limits for the common items.
    /// </summary>
    private static List<TemplateItem> DumpTemplateItems(Helm3.CPlan helmPlan, ResellerContext context)
    {
      List<TemplateItem> templateItems = new List<TemplateItem>()
      {
        Utils.CreateTemplateItem(TemplateItemName.aps_component_installation_way, "normal"),
        Utils.CreateTemplateItem(TemplateItemName.subscriptions_IP_per_site, -1),
        Utils.CreateTemplateItem(TemplateItemName.subscribers_for_domains, -1),
        Utils.CreateTemplateItem(TemplateItemName.mail_service, helmPlan.MailEnabled ? "physical" : "none"),
        Utils.CreateTemplateItem(TemplateItemName.modperl, true),
        Utils.CreateTemplateItem(TemplateItemName.mail_domain_check_level, helmPlan.MailEnabled ? -1 : 0),
        Utils.CreateTemplateItem(TemplateItemName.mail_quota, helmPlan.MailEnabled ? -1 : 0),
        Utils.CreateTemplateItem(TemplateItemName.mail_domain_flags, helmPlan.MailEnabled ? -1 : 0),
        Utils.CreateTemplateItem(TemplateItemName.maillist_use_sddb, helmPlan.MailEnabled),
        Utils.CreateTemplateItem(TemplateItemName.mail_auto_SA_configuration, helmPlan.MailEnabled),
        Utils.CreateTemplateItem(TemplateItemName.ftp_service_flags, helmPlan.FTPEnabled),
        Utils.CreateTemplateItem(TemplateItemName.ftp_service_type, "master"),
        Utils.CreateTemplateItem(TemplateItemName.mail_webmail_access, helmPlan.MailEnabled),
        Utils.CreateTemplateItem(TemplateItemName.web_statistics_service, GetStatisticsService(helmPlan)),
        Utils.CreateTemplateItem(TemplateItemName.web_logging_service_properties, "false"),
        Utils.CreateTemplateItem(TemplateItemName.logrotation_filessizebased_maxsize, -1),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_temporary_address, -1),
        Utils.CreateTemplateItem(TemplateItemName.domainexpiration, -1),
        Utils.CreateTemplateItem(TemplateItemName.logrotationPeriod, -1),
        Utils.CreateTemplateItem(TemplateItemName.subscriptions_combine_ip_limits, -1),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_dialup_access_timeout, -1),
        Utils.CreateTemplateItem(TemplateItemName.maillist_disablemasquerading, true),
        Utils.CreateTemplateItem(TemplateItemName.maillist_use_authentication, true),
        Utils.CreateTemplateItem(TemplateItemName.mail_smtpsync_by_default, true),
        Utils.CreateTemplateItem(TemplateItemName.maillist_use_controladdress, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_catchall, true),
        Utils.CreateTemplateItem(TemplateItemName.web_insecure_path_access, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_mailbox_counter, true),
        Utils.CreateTemplateItem(TemplateItemName.web_automatic_remove_unpublished_installation, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_hardquota, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_reschedule, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_mail_bounce, true),
        Utils.CreateTemplateItem(TemplateItemName.country_restriction, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_use_diskspace_warning, true),
        Utils.CreateTemplateItem(TemplateItemName.expirationpassword_period, -1),
        Utils.CreateTemplateItem(TemplateItemName.limits_is_overbooking, true),
        Utils.CreateTemplateItem(TemplateItemName.web_insecure_path_process, false),
        Utils.CreateTemplateItem(TemplateItemName.actions_upon_receipt_of_mail_SA, true),
        Utils.CreateTemplateItem(TemplateItemName.web_allow_override, true),
        Utils.CreateTemplateItem(TemplateItemName.logrotation_compress, true),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_catchall_email, "none"),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_permanent_email_off_message, "The address no longer accepts mail."),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_behavior_on_mailbox_limit, ""),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_behavior_on_mailbox_limit_overquota, ""),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_behavior_on_temp_address_expiration, "catch_addr"),
        Utils.CreateTemplateItem(TemplateItemName.mail_default_action, "bounce"),
        Utils.CreateTemplateItem(TemplateItemName.web_statistics_awstats_password_protected, false),
        Utils.CreateTemplateItem(TemplateItemName.activeuserlimit, -1),
        Utils.CreateTemplateItem(TemplateItemName.web_statistics_awstats_maxthreshold, -1),
        Utils.CreateTemplateItem(TemplateItemName.extra_apache_content, 0),
      };
      templateItems.AddRange(DumpCommonItems(helmPlan, context));
      return templateItems;
    }

    /// <summary>
    /// Shared by plans and addons, which differ only in the limits source passed in. Disk space and
    /// transfer are converted from MB with Const.MB, and most 'enable_modify' flags are on when
    /// their limit is non-zero.
    /// </summary>
    private static List<TemplateItem> DumpCommonItems(Helm3.ILimitGetter limits, ResellerContext context)
    {
      // A zero MaxDomains is raised to 1, and each such call adds an information issue;
      // enable_modify_subdomains below still tests the unadjusted limit.
      long maxDomains = limits[Helm3.LimitName.MaxDomains];
      if (maxDomains == 0) {
        maxDomains = 1;
        context.Report.AddIssue(
          new Issue(
            "max-domains",
            IssueSeverity.Information,
            "Adjust the limit to take into account package domains.",
            string.Format("Max domains was increased from 0 to 1 for reseller '{0}'.", context.HelmReseller.AccountName)));
      }
      return new List<TemplateItem>()
      {
        Utils.CreateTemplateItem(TemplateItemName.limits_disk_space, limits[Helm3.LimitName.MaxDiskspaceMB] * Const.MB),
        Utils.CreateTemplateItem(TemplateItemName.limits_transfer, limits[Helm3.LimitName.MaxBandwidthMB] * Const.MB),
        Utils.CreateTemplateItem(TemplateItemName.subscriptions_subdomains, maxDomains),
        Utils.CreateTemplateItem(TemplateItemName.enable_modify_subdomains, limits[Helm3.LimitName.MaxDomains] != 0),
        Utils.CreateTemplateItem(TemplateItemName.domain_aliases, limits[Helm3.LimitName.MaxDomainAliases]),
        Utils.CreateTemplateItem(TemplateItemName.enable_modify_domain_aliases, limits[Helm3.LimitName.MaxDomainAliases] != 0),
        Utils.CreateTemplateItem(TemplateItemName.dsn_count, limits[Helm3.LimitName.MaxODBCDSNs]),
        Utils.CreateTemplateItem(TemplateItemName.web_users, limits[Helm3.LimitName.MaxSubDomains]),
        Utils.CreateTemplateItem(TemplateItemName.enable_modify_webusers, limits[Helm3.LimitName.MaxSubDomains] != 0),
        Utils.CreateTemplateItem(TemplateItemName.ASP, limits[Helm3.LimitName.MaxASPInstalls] != 0),
        Utils.CreateTemplateItem(TemplateItemName.PERL, limits[Helm3.LimitName.MaxPERLInstalls] != 0),
        Utils.CreateTemplateItem(TemplateItemName.PYTHON, limits[Helm3.LimitName.MaxPYTHONInstalls] != 0),
        Utils.CreateTemplateItem(TemplateItemName.miva, limits[Helm3.LimitName.MaxCGIInstalls] != 0),
        Utils.CreateTemplateItem(TemplateItemName.ASPdotNET, limits[Helm3.LimitName.MaxASPNETInstalls] != 0 || limits[Helm3.LimitName.MaxASPNET2Installs] != 0),
        Utils.CreateTemplateItem(TemplateItemName.asp_dot_net_version, limits[Helm3.LimitName.MaxASPNET2Installs] != 0 ? "2.0" : "1.1"),
        Utils.CreateTemplateItem(TemplateItemName.php, limits[Helm3.LimitName.MaxPHPInstalls] != 0 || limits[Helm3.LimitName.MaxPHP5Installs] != 0),
        Utils.CreateTemplateItem(TemplateItemName.php_handler_id, limits[Helm3.LimitName.MaxPHP5Installs] != 0 ? "5" : "4"),
        Utils.CreateTemplateItem(TemplateItemName.apache_handler_id, "cgi"),
        Utils.CreateTemplateItem(TemplateItemName.ColdFusion, limits[Helm3.LimitName.MaxCFInstalls] != 0),
        Utils.CreateTemplateItem(TemplateItemName.cold_fusion_dsn_count, limits[Helm3.LimitName.MaxCFDSNs]),
        Utils.CreateTemplateItem(TemplateItemName.enable_modify_scripting, limits[Helm3.LimitName.MaxWebSchedules] != 0),
        Utils.CreateTemplateItem(TemplateItemName.shared_certificate_count, limits[Helm3.LimitName.MaxSharedSSLs]),
        Utils.CreateTemplateItem(TemplateItemName.enable_modify_shared_certificate, limits[Helm3.LimitName.MaxSharedSSLs] != 0),
        Utils.CreateTemplateItem(TemplateItemName.custom_error_fields, limits[Helm3.LimitName.CustomErrorsEnabled]),
        Utils.CreateTemplateItem(TemplateItemName.modify_file_permission, limits[Helm3.LimitName.WebsitePermissionsEnabled]),
        Utils.CreateTemplateItem(TemplateItemName.mailbox_quota, GetMaxMailboxes(limits)),
        Utils.CreateTemplateItem(TemplateItemName.max_ftp_accounts, limits[Helm3.LimitName.MaxFTPAccounts]),
        Utils.CreateTemplateItem(TemplateItemName.enable_modify_ftp_accounts, limits[Helm3.LimitName.MaxFTPAccounts] != 0),
        Utils.CreateTemplateItem(TemplateItemName.modify_dns_zone, limits[Helm3.LimitName.DNSZoneEditorEnabled]),
        Utils.CreateTemplateItem(TemplateItemName.sb_mysql5_quota, GetMaxMySQLDatabases(limits)),
        Utils.CreateTemplateItem(TemplateItemName.sb_mssql_quota, GetMaxMSSQLDatabases(limits)),
      };
    }

    /// <summary>
    /// Stats on map to awstats, and stats off map to none.
    /// </summary>
    private static string GetStatisticsService(Helm3.CPlan helmPlan)
    {
      if (!helmPlan.StatsEnabled)
        return "none";
      return "awstats";
    }
  }
}

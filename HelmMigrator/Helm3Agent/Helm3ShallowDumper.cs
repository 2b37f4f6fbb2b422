/*
 * Writes a migration XML document with an admin section, listing each reseller with its domain
 * templates, plan subscription and clients, followed by a server section listing reseller account
 * templates. Dump calls Init, which opens the writer, loads shared SSL domains and generated
 * package domain names, and marks resellers whose limits differ from their plan; DumpAll then
 * writes the elements. The single AdminContext carries plan GUIDs, per-reseller GUIDs and the plan
 * name generator across both sections. Init must finish before DumpAll, and the admin section must
 * come first because it registers the reseller plan ids that the server section looks up.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Helm3;
using HelmMigrator.Helm3Dumpers;
using psadumpschema;
using Helm3Dumpers = HelmMigrator.Helm3Dumpers;

namespace Helm3Agent
{
    /// <summary>
    /// Provides functionality to dump account templates and migration information.
    /// </summary>
    internal class Helm3ShallowDumper
    {
        #region Private members
        /// <summary>
        /// Created in Init and closed at the end of DumpAll, so it is usable only within one Dump
        /// call.
        /// </summary>
        private XmlWriter m_xmlWriter;
        /// <summary>
        /// Shared by every reseller context and by the server section, so anything added while
        /// dumping one reseller is visible to later ones.
        /// </summary>
        private AdminContext adminContext = new AdminContext(null, null, null, null);
        /// <summary>
        /// Passed to SubscriptionDumper.SelectMainDomain when choosing each package's main domain.
        /// </summary>
        private List<string> sharedSslDomains;
        /// <summary>
        /// A dictionary of package id -> domain name hole filler.
        /// </summary>
        private Dictionary<int, string> fakeDomainNames;
        #endregion

        /// <summary>
        /// Writes migration XML to the specified stream.
        /// </summary>
        public void Dump(Stream stream)
        {
            // Init creates the writer and fills the lookups that DumpAll reads, so the two calls
            // cannot be swapped.
            Init(stream);
            DumpAll();
        }

        private void Init(Stream stream)
        {
            // Output is indented UTF-8 with an XML declaration.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.Encoding = Encoding.UTF8;
            xmlWriterSettings.OmitXmlDeclaration = false;
            m_xmlWriter = XmlWriter.Create(stream, xmlWriterSettings);
            
            this.sharedSslDomains = AdminDumper.GetSharedSslDomains();
            this.fakeDomainNames = AdminDumper.GeneratePackageDomainNames();

            // Must run before any dumping, because both DumpReseller preferences and the server
            // templates check PerResellerPlanGuids.
            InitCustomResellerPlans();
        }

        /// <summary>
        /// Looks for all reseller plans.
        /// If a reseller has specified plan properties different from his plan,
        ///  => We should create a new plan for him.
        /// </summary>
        private void InitCustomResellerPlans()
        {
            var plans = Helm3.CPlan.SearchResellerPlans();
            foreach (var plan in plans)
            {
                // Passing null as the reseller gives the plan's own limits, the baseline each
                // reseller on the plan is compared against.
                var planItems = Helm3Dumpers.ResellerTemplateDumper.DumpTemplateItems(
                    new Helm3Dumpers.ResellerTemplateDumper.ResellerLimits(plan, null));
                // Both lists are sorted before comparing, so differences in item order alone do
                // not make a reseller count as customized.
                Helm3Dumpers.Utils.SortTemplateItems(planItems);

                var resellers = Helm3.CUser.SearchResellersByPlan(plan.Id);
                foreach (var reseller in resellers)
                {
                    var resellerItems = Helm3Dumpers.ResellerTemplateDumper.DumpTemplateItems(
                        new Helm3Dumpers.ResellerTemplateDumper.ResellerLimits(plan, reseller));
                    Helm3Dumpers.Utils.SortTemplateItems(resellerItems);
                    if (!Helm3Dumpers.Utils.SortedTemplateItemsEqual(planItems, resellerItems))
                    {
                        // Keyed by account name; the GUID later read through the indexer with the
                        // same name identifies the reseller's own template.
                        adminContext.PerResellerPlanGuids.Add(reseller.AccountName);
                    }
                }
            }
        }

        private void DumpAll()
        {
            m_xmlWriter.WriteStartElement("migration-dump");
            m_xmlWriter.WriteAttributeString("dump-version", "12.5");
            // The root attributes are fixed constants and do not depend on the data.
            m_xmlWriter.WriteAttributeString("agent-name", "panel-migrator");

            // Admin before server: DumpResellers registers every reseller plan id in
            // ResellerPlanGuids, and DumpResellerTemplate indexes that map by plan id.
            DumpAdmin();
            DumpServer();

            m_xmlWriter.WriteEndElement();
            // With the default XmlWriterSettings, CloseOutput is false, so the writer is flushed
            // and closed but the caller's stream stays open.
            m_xmlWriter.Close();
        }

        #region Admin dump
        /// <summary>
        /// Dumps the administrator's XML.
        /// </summary>
        private void DumpAdmin()
        {
            m_xmlWriter.WriteStartElement("admin");
            DumpResellers();
            m_xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Dumps all resellers. A reseller is any account with access right 'Reseller'.
        /// </summary>
        private void DumpResellers()
        {
            m_xmlWriter.WriteStartElement("resellers");
            // Each reseller plan id is registered here; the indexer later supplies the plan's GUID
            // from this map.
            foreach (var plan in Helm3.CPlan.SearchResellerPlans())
            {
                adminContext.ResellerPlanGuids.Add(plan.Id);
            }
            // Only accounts of type Reseller are dumped; their customers are reached through
            // DumpResellerClients.
            IList<CUser> resellersList = Helm3.CUser.SearchByType(AccountType.Reseller);
            foreach (CUser helmReseller in resellersList)
            {
                DumpReseller(helmReseller);
            }
            m_xmlWriter.WriteEndElement();
        }
        /// <summary>
        /// Dumps a reseller.
        /// </summary>
        /// <param name="reseller">A reseller account (with access rights 'Reseller').</param>
        private void DumpReseller(CUser reseller)
        {
            m_xmlWriter.WriteStartElement("reseller");
            m_xmlWriter.WriteAttributeString("name", reseller.AccountName);
            m_xmlWriter.WriteAttributeString("contact", reseller.FullName);

            // The reseller context wraps the shared admin context and is used for both the
            // templates and the clients of this reseller.
            ResellerContext resellerContext = new ResellerContext(adminContext, reseller);
            DumpResellerPreferences(resellerContext);
            DumpResellerClients(resellerContext);

            m_xmlWriter.WriteEndElement();
        }
        #endregion

        #region Server dump
        private void DumpServer()
        {
            m_xmlWriter.WriteStartElement("server");
            DumpServerAccountTemplates();
            m_xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Dumps the server's account templates.
        /// </summary>
        private void DumpServerAccountTemplates()
        {
            m_xmlWriter.WriteStartElement("account-templates");
            // Each reseller plan yields one template, plus one extra template for each reseller on
            // it that InitCustomResellerPlans marked as customized.
            foreach (Helm3.CPlan resellerPlan in Helm3.CPlan.SearchResellerPlans())
            {
                // The returned name is the possibly renamed plan name, used as the prefix of
                // per-reseller template names; for a generated name "Gold" and reseller "res1" the
                // extra template is "Gold for res1".
                string name = DumpResellerTemplate(resellerPlan);

                // if any resellers have customizations for reseller plan
                //      => dump per-reseller templates.
                IList<Helm3.CUser> planResellers = Helm3.CUser.SearchResellersByPlan(resellerPlan.Id);
                foreach (Helm3.CUser reseller in planResellers)
                {
                    if (adminContext.PerResellerPlanGuids.Contains(reseller.AccountName))
                    {
                        string templateName = name + " for " + reseller.AccountName;
                        string templateGuid = adminContext.PerResellerPlanGuids[reseller.AccountName];
                        // Per-reseller templates carry only a name and a GUID, with no item
                        // content.
                        m_xmlWriter.WriteStartElement("reseller-template");
                        m_xmlWriter.WriteAttributeString("name", templateName);
                        m_xmlWriter.WriteAttributeString("guid", templateGuid);
                        m_xmlWriter.WriteEndElement();
                    }
                }
            }

            m_xmlWriter.WriteEndElement();
        }
        #endregion

        #region Helpers
        private string DumpResellerTemplate(Helm3.CPlan resellerPlan)
        {
            m_xmlWriter.WriteStartElement("reseller-template");
            // Some plans will need their name changed
            string name = adminContext.PlanNamesGenerator.Generate(resellerPlan.Name.Trim());
            m_xmlWriter.WriteAttributeString("name", name);
            // The indexer requires the plan id to have been registered by DumpResellers.
            m_xmlWriter.WriteAttributeString("guid", adminContext.ResellerPlanGuids[resellerPlan.Id]);
            m_xmlWriter.WriteEndElement();

            return name;
        }

        private void DumpResellerPreferences(ResellerContext context)
        {
            // The reseller's own package is used only for its PlanId when the reseller has no
            // per-reseller template.
            CPackage helmResellerPackage = Helm3.CPackage.GetByAccount(context.HelmReseller.AccountName);

            m_xmlWriter.WriteStartElement("preferences");
            Template[] templates = DomainTemplateDumper.Dump(context);
            foreach (Template template in templates)
            {
                m_xmlWriter.WriteStartElement("domain-template");
                m_xmlWriter.WriteAttributeString("name", template.name);
                // Each template must carry an isAddon value, since Value is read without a check.
                m_xmlWriter.WriteAttributeString("is-addon", template.isAddon.Value ? "true" : "false");
                m_xmlWriter.WriteAttributeString("guid", template.guid);
                m_xmlWriter.WriteEndElement();
            }

            m_xmlWriter.WriteStartElement("subscription");
            m_xmlWriter.WriteStartElement("plan");

            string resellerPlanGuid;
            // A per-reseller template GUID takes precedence; otherwise the GUID of the plan on the
            // reseller's package is used, which must be registered in ResellerPlanGuids.
            if (adminContext.PerResellerPlanGuids.Contains(context.HelmReseller.AccountName))
            {
                resellerPlanGuid = adminContext.PerResellerPlanGuids[context.HelmReseller.AccountName];
            }
            else
            {
                resellerPlanGuid = adminContext.ResellerPlanGuids[helmResellerPackage.PlanId];
            }
            m_xmlWriter.WriteAttributeString("plan-guid", resellerPlanGuid);

            m_xmlWriter.WriteEndElement();//plan, psa subscription
            m_xmlWriter.WriteEndElement();//subscription

            m_xmlWriter.WriteEndElement();//preferences
        }
        #endregion
        #region Client dump
        private void DumpResellerClients(ResellerContext context)
        {
            IList<CUser> helmResellerCustomers = Helm3.CUser.SearchCustomersByReseller(context.HelmReseller.AccountName);
            // A reseller without customers gets no clients element at all rather than an empty
            // one.
            if (helmResellerCustomers.Count == 0)
                return;

            m_xmlWriter.WriteStartElement("clients");
            foreach (CUser client in helmResellerCustomers)
            {
                DumpClient(context, client);
            }
            m_xmlWriter.WriteEndElement();
        }

        private void DumpClient(ResellerContext context, CUser customer)
        {
            m_xmlWriter.WriteStartElement("client");
            m_xmlWriter.WriteAttributeString("name", customer.AccountName);
            m_xmlWriter.WriteAttributeString("contact", customer.FullName);

            m_xmlWriter.WriteStartElement("domains");
            // Each package of the customer becomes one domain element inside domains.
            IList<CPackage> customerPackages = Helm3.CPackage.SearchByAccount(customer.AccountName);
            foreach (CPackage package in customerPackages)
            {
                DumpSubscription(context, package);
            }
            m_xmlWriter.WriteEndElement(); // domains
            m_xmlWriter.WriteEndElement(); // client
        }

        private void DumpSubscription(ResellerContext context, CPackage package)
        {
            IList<CDomain> domains = Helm3.CDomain.SearchByPackage(package.Id);
            // The main domain is chosen from the package's domains with the shared SSL domain
            // list; a null result leads to the generated name below.
            CDomain mainDomain = SubscriptionDumper.SelectMainDomain(package, sharedSslDomains, domains);

            string domainName;
            bool hasFakeName;
            // The real domain name is used whenever a main domain was selected. Packages without one
            // get the generated name from fakeDomainNames, which must hold an entry for each such
            // package id, or the lookup throws.
            if (mainDomain != null)
            {
                domainName = mainDomain.Name;
                hasFakeName = false;
            }
            else
            {
                domainName = fakeDomainNames[package.Id];
                hasFakeName = true;
            }

            m_xmlWriter.WriteStartElement("domain");
            m_xmlWriter.WriteAttributeString("name", domainName);
            m_xmlWriter.WriteStartElement("preferences");

            // If the package's plan has no GUID in the reseller context, the domain is written
            // with empty preferences and no subscription.
            if (context.PlanGuids.Contains(package.PlanId))
            {
                m_xmlWriter.WriteStartElement("subscription");
                m_xmlWriter.WriteStartElement("plan");
                m_xmlWriter.WriteAttributeString("plan-guid", context.PlanGuids[package.PlanId]);
                m_xmlWriter.WriteEndElement(); // plan

                // dump all the addons on the package.
                IList<CPurchasedFeature> addons = CPurchasedFeature.SearchByPackage(package.Id);
                foreach (CPurchasedFeature addon in addons)
                {
                    string addonGuid;
                    // Addons missing from AddonGuids, or mapped to the empty GUID, are skipped, so
                    // only mapped addons become plan elements.
                    bool foundAddon = context.AddonGuids.TryGet(addon.Id, out addonGuid);
                    if (foundAddon)
                    {
                        if (addonGuid != Helm3Dumpers.Const.EmptyGuid)
                        {
                            m_xmlWriter.WriteStartElement("plan");
                            m_xmlWriter.WriteAttributeString("plan-guid", context.AddonGuids[addon.Id]);
                            m_xmlWriter.WriteEndElement(); // plan
                        }
                    }
                }

                // With MaxDomains at 0 the package allows no domains, so no domain addon is
                // attached even for a generated name.
                if (hasFakeName && package[LimitName.MaxDomains] != 0)
                {
                    // When package name is fake, we have to add this pending
                    //  PSA subscription. Since it implicitly defines the 2 available
                    //  domains for the package:
                    // - a fake, not validated domains; and
                    // - a real validated domain.
                    // Otherwise a fake, not validated would be created by the package migrator.
                    m_xmlWriter.WriteStartElement("plan");
                    // The domain addon GUID comes from the reseller context, so it is the same for
                    // every such package of that reseller.
                    var domainAddonGuid = DomainTemplateDumper.GetPackageDomainAddonGuid(context);
                    m_xmlWriter.WriteAttributeString("plan-guid", domainAddonGuid);
                    m_xmlWriter.WriteEndElement(); // plan
                }

                m_xmlWriter.WriteEndElement(); // subscription
            }
            m_xmlWriter.WriteEndElement(); // preferences
            m_xmlWriter.WriteEndElement(); // domain
        }
        #endregion
    }
}

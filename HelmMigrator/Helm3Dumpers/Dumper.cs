/*
 * Holds the state shared across a Helm 3 dump. Context owns one Report per dumped object. Its
 * two-argument constructor attaches the new report to the parent's report, so nested contexts
 * build a report tree that FindSubReport searches by target name. AdminContext is the root
 * context: it carries the GUID registries, name generators and id-to-name maps used throughout the
 * dump. It also decides, from the selected-objects string, whether the server, which resellers and
 * clients, and which kinds of content are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HelmMigrator.Compatibility;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace HelmMigrator.Helm3Dumpers
{
    internal class Context
    {
        public Context(string objectName)
        {
            Report = new Report(objectName);
        }

        /// <summary>
        /// The chained constructor creates this context's report first, so the report exists before
        /// it is added to the parent's SubReports.
        /// </summary>
        public Context(Context parent, string objectName)
            : this(objectName)
        {
            parent.Report.AddReport(Report);
        }

        public Report FindSubReport(string objectName)
        {
            // Returns the first direct child report whose Target matches, or null when none does.
            // Deeper descendants are not searched.
            return Report.SubReports.Find(r => r.Target == objectName);
        }

        public Report Report { get; private set; }
    }

    internal class AdminContext : Context
    {
        public AdminContext(DumpDescription dumpDesc, string selectedObjects)
            : base("Helm 3")
        {
            DumpDesc = dumpDesc;

            AccountGuids = new AccountNameGuids("Account");
            ResellerPlanGuids = new NamedGuids<int>("ResellerPlan");
            PerResellerPlanGuids = new AccountNameGuids("PerResellerPlan");
            PlanNamesGenerator = new UniqueNamesGenerator(" {0}", int.MaxValue);
            SysuserNamesGenerator = new UniqueNamesGenerator(Const.MaximumSysuserNameLength);
            AccountNames = new Dictionary<string, string>();
            SubscriptionUserNames = new Dictionary<long, string>();
            FtpUserNames = new Dictionary<int, string>();
            PackageDomainNames = new Dictionary<int, string>();
            DatabaseUserNames = new Dictionary<int, string>();

            ParseSelectedObjects(selectedObjects);
        }

        public DumpDescription DumpDesc { get; private set; }

        public AccountNameGuids AccountGuids { get; private set; }

        public NamedGuids<int> ResellerPlanGuids { get; private set; }

        public AccountNameGuids PerResellerPlanGuids { get; private set; }

        public UniqueNamesGenerator PlanNamesGenerator { get; private set; }

        public UniqueNamesGenerator SysuserNamesGenerator { get; private set; }

        public Dictionary<long, String> SubscriptionUserNames { get; private set; }

        public Dictionary<int, string> FtpUserNames { get; private set; }

        public Dictionary<string, string> AccountNames { get; private set; }

        public Dictionary<int, string> PackageDomainNames { get; private set; }

        public Dictionary<int, string> DatabaseUserNames { get; private set; }

        public string AdminAccountGuid
        {
            // The value is not stored here; each read looks it up through GetOrAdd with the fixed
            // key "ADMIN".
            get { return AccountGuids.GetOrAdd("ADMIN"); }
        }

        public string SslDomain { get; set; }

        public bool IsDumpingContent
        {
            // A null DumpDesc turns off every content flag below, both mail content and hosting
            // content.
            get { return DumpDesc != null; }
        }

        public bool IsDumpingMail
        {
            // Unlike the content flags, this depends only on the filter: mail is included under
            // every filter except hosting_only, even when DumpDesc is null.
            get { return m_contentFilter != QuickInfoBackupFilter.hosting_only; }
        }

        public bool IsDumpingMailContent
        {
            get { return IsDumpingMail && IsDumpingContent; }
        }

        public bool IsDumpingHostingContent
        {
            get { return IsDumpingContent && m_contentFilter != QuickInfoBackupFilter.mail_only; }
        }

        public bool IsDumpingServer { get; private set; }

        public bool IsDumpingReseller(string reseller)
        {
            // A null set means no selection string was given, so every reseller is included.
            return m_resellersToDump == null || m_resellersToDump.Contains(reseller);
        }

        public bool IsDumpingClient(string client)
        {
            return m_clientsToDump == null || m_clientsToDump.Contains(client);
        }

        #region Private methods

        private void ParseSelectedObjects(string selectedObjects)
        {
            // No selection means a full dump: all resellers and clients, the server, and the all
            // filter.
            if (selectedObjects == null)
            {
                m_resellersToDump = null;
                m_clientsToDump = null;
                IsDumpingServer = true;
                m_contentFilter = QuickInfoBackupFilter.all;
                return;
            }

            Dictionary<string, object> options;
            string[] selectedResellers, selectedClients, selectedDatabases;
            bool result = QuickInfo.parseQuickInfo(selectedObjects, out options, out selectedResellers, out selectedClients, out selectedDatabases);

            if (!result)
            {
                throw new FatalErrorException("Failed to parse objects selected for dump.");
            }

            // Both sets start from the parsed lists and are then widened below.
            m_resellersToDump = new Set<string>(selectedResellers);
            m_clientsToDump = new Set<string>(selectedClients);

            // Adds the owning reseller of each selected customer, so a chosen client's reseller is
            // dumped even if it was not selected. For example, selecting only client c1, owned by
            // r1, makes IsDumpingReseller("r1") true.
            foreach (Helm3.CUser user in Helm3.CUser.SearchByType(Helm3.AccountType.Customer))
            {
                if (m_clientsToDump.Contains(user.AccountName))
                {
                    m_resellersToDump.Add(user.ResellerAccountName);
                }
            }

            // Only the presence of the "server" key matters; its value is ignored.
            IsDumpingServer = options.ContainsKey("server");

            object filterValue;
            // A missing "filter" option falls back to all, and a present value is cast directly to
            // QuickInfoBackupFilter.
            m_contentFilter = options.TryGetValue("filter", out filterValue) ? (QuickInfoBackupFilter)filterValue : QuickInfoBackupFilter.all;
        }
        #endregion

        /// <summary>
        /// These fields are assigned only by ParseSelectedObjects, which the constructor calls
        /// once.
        /// </summary>
        private QuickInfoBackupFilter m_contentFilter;
        private Set<string> m_resellersToDump;
        private Set<string> m_clientsToDump;
    }
}

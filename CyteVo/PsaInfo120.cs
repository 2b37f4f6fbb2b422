/*
 * Extends PsaInfo111 by filling the base resource usage first and then adding per-domain findings.
 * These cover outgoing mail limits set at subscription, domain and mailbox level, and whether
 * WordPress instances exist. All results land in the shared m_domainsResourceUsage dictionary,
 * keyed by domain name.
 */
using PsaFactory;
using ForeignMigratorCore;
using System.Collections.Generic;

namespace CyteVo
{
    /// <summary>
    /// Capability of Dedicated IP for mail at mail box level according ticket 2015030510000002.
    /// Zalnotor 12.0.13 or later.
    /// </summary>
    public class PsaInfo120<TDumpEnv> : PsaInfo111<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo120(MigrationParameters parameters) : base(parameters) { }

        protected override void fillResourceUsage(psadumpagent.DumpConfigurationMode dumpMode)
        {
            // The base call must come first because it fills m_domainsResourceUsage, and
            // getUsedWpInstances indexes that dictionary directly.
            base.fillResourceUsage(dumpMode);

            // Each outgoing_messages_* subscription property whose value is neither 'default' nor
            // empty becomes a component named after the property itself. For example,
            // outgoing_messages_x set on a.com's subscription gives a.com outgoing_messages_x =
            // "true".
            using (IPSARecordset rs = Psafactory.psa.db.query(
                "SELECT d.name, sp.name FROM" +
                " SubscriptionProperties AS sp" +
                " INNER JOIN Subscriptions AS s ON s.id = sp.subscription_id" +
                " INNER JOIN domains AS d ON d.id = s.object_id AND s.object_type = 'domain' WHERE " +
                " sp.name LIKE 'outgoing_messages_%' AND sp.value <> 'default' AND sp.value <> ''" +
                ""))
            {
                while (rs.next())
                {
                    getDomainResourceUsage(m_domainsResourceUsage, rs[0]).AddComponent(rs[1], "true");
                }
            }

            // Only domains whose webspace_id matches another domain's id produce a row, and that
            // row is credited to the matched domain; DISTINCT keeps one row per such domain.
            using (IPSARecordset rs = Psafactory.psa.db.query(
                "SELECT DISTINCT ws.name FROM " +
                " Parameters AS p" +
                " INNER JOIN DomainServices AS ds ON p.id = ds.parameters_id" +
                " INNER JOIN domains AS d ON d.id = ds.dom_id" +
                " INNER JOIN domains AS ws ON d.webspace_id = ws.id WHERE" +
                " p.parameter = 'outgoing_messages_limit' AND p.value <> 'default' AND p.value <> ''" +
                ""))
            {
                while (rs.next())
                {
                    getDomainResourceUsage(m_domainsResourceUsage, rs[0]).AddComponent("outgoing_messages_domain_limit", "true");
                }
            }

            // Mailbox-level limits are credited through the mailbox's domain to its webspace
            // domain, with one row per matching mailbox parameter.
            using (IPSARecordset rs = Psafactory.psa.db.query(
                "SELECT ws.name FROM" +
                " mn_param AS mp" +
                " INNER JOIN mail AS m ON mp.mn_id = m.id" +
                " INNER JOIN domains AS d ON m.dom_id = d.id" +
                " INNER JOIN domains AS ws ON d.webspace_id = ws.id WHERE" +
                " mp.param = 'outgoing_messages_limit' AND mp.val <> 'default' AND mp.val <> ''" +
                ""))
            {
                while (rs.next())
                {
                    getDomainResourceUsage(m_domainsResourceUsage, rs[0]).AddComponent("outgoing_messages_mbox_limit", "true");
                }
            }

            getUsedWpInstances(m_domainsResourceUsage);
        }

        private void getUsedWpInstances(Dictionary<string, CapabilityInfo> domainsResourceUsage)
        {
            using (IPSARecordset rs = Psafactory.psa.db.query(getUsedWpInstancesSqlQuery())) {
                while (rs.next())
                {
                    // A count that fails to parse stays 0 and gives "false"; a count of "3" gives
                    // "true".
                    int count = 0;
                    string hasWordPressInstances = "false";
                    int.TryParse(rs[1], out count);

                    if (count > 0)
                    {
                        hasWordPressInstances = "true";
                    }

                    // This indexes m_domainsResourceUsage directly rather than through
                    // getDomainResourceUsage, so a domain name not already present throws
                    // KeyNotFoundException.
                    m_domainsResourceUsage[rs[0]].AddMisc("hasWordPressInstances", hasWordPressInstances);
                }
            }
        }

        /// <summary>
        /// The query must return the domain name in column 0 and a count in column 1. Domains with
        /// no instances produce no row, so they get no hasWordPressInstances flag at all.
        /// </summary>
        protected virtual string getUsedWpInstancesSqlQuery()
        {
            return "SELECT d.name, count(wp.id)"
                + " FROM WordpressInstances AS wp"
                + " INNER JOIN Subscriptions AS s ON (s.id = wp.subscriptionId)"
                + " INNER JOIN domains AS d ON (s.object_id = d.id AND s.object_type='domain')"
                + " GROUP BY d.name";
        }
    }
}

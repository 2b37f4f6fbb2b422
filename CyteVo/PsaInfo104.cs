/*
 * Builds the same scripting-capability query as PsaInfo100, but keeps only addon rows whose
 * parentDomainId is 0. Subdomains of addons therefore contribute no hosting rows.
 */
using ForeignMigratorCore;
using PsaFactory;

namespace CyteVo
{
    /// <summary>
    /// loop for addons when they are domains aliases
    /// </summary>
    public class PsaInfo104<TDumpEnv> : PsaInfo<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo104(MigrationParameters parameters) : base(parameters) { }

        protected override string getScriptingCapabilityInfoQuery()
        {
            // Example: main a.com (id 1) has addon b.com (webspace_id 1, parentDomainId 0) and
            // sub.b.com (parentDomainId = b.com's id). Hosting rows come back for ids 1 and b.com,
            // both named a.com, and sub.b.com is left out.
            return "SELECT d.name, is_addon, hosting.* " +
                "FROM " +
                "( SELECT name, id, " +
                 "  0 AS is_addon " +
                 "  FROM domains " +
                 "  WHERE webspace_id = 0 " +
                 "  UNION " +
                 "  SELECT main.name, " +
                 "  addons.id, 1 " +
                 "  FROM (domains AS addons " +
                 "  INNER JOIN domains AS main ON addons.webspace_id = main.id) " +
                 "  WHERE addons.parentDomainId = 0) AS d " + // just skip alias on addon subdomain
                 "INNER JOIN hosting " +
                 "ON d.id = hosting.dom_id";
        }
    }
}

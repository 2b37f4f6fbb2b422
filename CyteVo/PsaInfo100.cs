/*
 * Supplies the scripting-capability query that the PsaInfo base runs. It returns hosting rows for
 * each main domain and for each addon domain, with addon rows reported under the name of their
 * owning main domain.
 */
using ForeignMigratorCore;
using PsaFactory;

namespace CyteVo
{
    /// <summary>
    /// Added addon information about scripting capability
    /// </summary>
    public class PsaInfo100<TDumpEnv> : PsaInfo<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo100(MigrationParameters parameters) : base(parameters) { }

        protected override string getScriptingCapabilityInfoQuery()
        {
            // Main domains have webspace_id = 0 and get is_addon 0. An addon joins to its main
            // domain through webspace_id, so its row carries the main domain's name, the addon's
            // own id for the hosting join, and is_addon 1.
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
                "  INNER JOIN domains AS main ON addons.webspace_id = main.id) ) AS d " +
                "INNER JOIN hosting " +
                "ON d.id = hosting.dom_id";
        }
    }
}

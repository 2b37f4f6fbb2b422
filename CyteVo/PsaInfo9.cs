/*
 * Supplies the Tomcat query: the names of domains that have at least one web application on a
 * tomcat-type domain service, each listed once through DISTINCT.
 */
using PsaFactory;
using ForeignMigratorCore;

namespace CyteVo
{
    /// <summary>
    /// java scripting (Tomcat)
    /// </summary>
    public class PsaInfo9<TDumpEnv> : PsaInfo<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo9(MigrationParameters parameters) : base(parameters) { }

        protected override string getUsedTomcatScriptingQuery()
        {
            return "SELECT DISTINCT d.name FROM (webapps wa INNER JOIN DomainServices ds ON wa.domain_service_id=ds.`id`) INNER JOIN domains d ON ds.dom_id=d.`id` WHERE ds.`type`='tomcat'";
        }
    }
}

/*
 * Extends PsaInfo104 by marking each domain that is linked to a domain-owned IIS application pool
 * with the misc flag iis_app_pool = "true".
 */
using System.Collections.Generic;
using ForeignMigratorCore;
using PsaFactory;

namespace CyteVo
{
    /// <summary>
    /// IIS App Pool for domain and sub-domain
    /// </summary>
    public class PsaInfo110<TDumpEnv> : PsaInfo104<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo110(MigrationParameters parameters) : base(parameters) { }

        protected override void getIisAppPool(Dictionary<string, CapabilityInfo> domainsResourceUsage)
        {
            // DISTINCT collapses a domain linked to several pools into one row. The using block
            // disposes the recordset even if a call inside throws.
            using (IPSARecordset recordset = Psafactory.psa.db.query("SELECT DISTINCT d.name " +
              "FROM (iisapppools iap INNER JOIN iisapppooldomains iapd ON iap.id = iapd.poolId) INNER JOIN domains d ON d.id = iapd.domainId " +
              "WHERE iap.ownerType='domain'"))
            {
                while (recordset.next())
                {
                    getDomainResourceUsage(domainsResourceUsage, recordset[0]).AddMisc("iis_app_pool", "true");
                }
            }
        }
    }
}

/*
 * Overrides the per-domain child-count query so that, next to mailboxes, aliases and web users, it
 * also counts mail lists matched by address suffix.
 */
using ForeignMigratorCore;
using PsaFactory;

namespace CyteVo
{
    public class SmbInfo<TDumpEnv> : PsaInfo<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public SmbInfo(MigrationParameters parameters) : base(parameters) { }

        protected override string getUsedDomainChildrenCountSqlQuery()
        {
            // Mail list information is presented in new tables but name contains old information.
            return "SELECT domains.name, COUNT(mail.dom_id), COUNT(domain_aliases.dom_id), COUNT(web_users.dom_id), COUNT(smb_mailLists.name) " +
                   "FROM ((((domains " +
                   "    LEFT JOIN mail ON domains.id = mail.dom_id) " +
                   "    LEFT JOIN domain_aliases ON domains.id = domain_aliases.dom_id) " +
                   "    LEFT JOIN web_users ON domains.id = web_users.dom_id) " +
                   "    LEFT JOIN smb_mailLists ON smb_mailLists.name LIKE CONCAT('%@', domains.name)) " +
                   "GROUP BY domains.name";
        }
    }
}

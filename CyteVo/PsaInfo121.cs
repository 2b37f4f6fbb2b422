/*
 * Replaces the system-user query with one that returns a type tag, the domain name and the login
 * for hosting, web and FTP users.
 */
using PsaFactory;
using ForeignMigratorCore;

namespace CyteVo
{
    /// <summary>
    /// Add different sys users' type records.
    /// </summary>
    public class PsaInfo121<TDumpEnv> : PsaInfo120<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo121(MigrationParameters parameters) : base(parameters) { }

        protected override string getUsedSysUsersQuery()
        {
            // The first column tags the source as sysuser, webuser or ftpuser. UNION removes
            // identical rows, so the same tag, domain and login appear once.
            return "SELECT 'sysuser', d.name, s.login FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id" +
                   " UNION SELECT 'webuser', d.name, s.login FROM (domains AS d INNER JOIN web_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id" +
                   " UNION SELECT 'ftpuser', d.name, s.login FROM (domains AS d INNER JOIN ftp_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id ";
        }
    }
}

/*
 * Gathers a source hosting panel's configuration and writes it as XML for a migration tool, and
 * runs a full dump of the selected accounts. The constructor uses reflection to build a
 * configuration-only dump environment of type TDumpEnv. getQuickInfo first calls
 * fillResourceUsage, which queries the panel database to fill one server-wide CapabilityInfo and a
 * per-domain dictionary. It then walks resellers, clients and domains from PsaStructure and writes
 * them with their IPs and usage data. getIpAddressXml and Dump both turn the selection string into
 * reseller, client and domain lists through parseSelectedAccounts; Dump builds a separate
 * environment with full parameters and records the result in the session path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Xml;

using ForeignMigratorCore;
using PsaFactory;

namespace CyteVo {
    public abstract partial class PsaInfo<TDumpEnv> : PsaInfoBase where TDumpEnv : psadumpagent.DumpEnv {
        /// <summary>
        /// Configuration-only environment created in the constructor; the XML writers and
        /// getIpAddressXml read the account structure from it, while Dump builds and disposes its
        /// own environment instead.
        /// </summary>
        protected TDumpEnv m_dumpEnv;
        /// <summary>
        /// Parameters used to create m_dumpEnv; they are set once in applyParams.
        /// </summary>
        private psadumpagent.DumpParams m_dumpParams;
        /// <summary>
        /// writeDomains looks entries up by the IDNA ASCII form of a domain name, so keys must be
        /// in that form to be found; fillResourceUsage replaces the whole dictionary on every call.
        /// </summary>
        protected Dictionary<string /*domain name*/, CapabilityInfo /*resource usage*/> m_domainsResourceUsage;
        /// <summary>
        /// Server-wide usage, rebuilt by fillResourceUsage and written inside the server element of
        /// getQuickInfo; it stays null until that method has run.
        /// </summary>
        private CapabilityInfo m_serverResourceUsage;

        /// <summary>
        /// A static constructor of a generic class runs once for each constructed type, so every
        /// distinct TDumpEnv used in the process registers its own migrator log writer.
        /// </summary>
        static PsaInfo() {
            psabackupcommon.Logger.Logger.AddLogWriter(new MigratorLogWriter("migrator"));
        }

        /// <summary>
        /// The dump environment is created right away, so constructing this object already builds
        /// TDumpEnv.
        /// </summary>
        public PsaInfo(MigrationParameters parameters) {
            applyParams(parameters);
        }

        private void applyParams(MigrationParameters parameters) {
            // A new parameter set is made here for the listing environment: migration mode with
            // configuration only, so no content is dumped.
            m_dumpParams = new psadumpagent.DumpParams();
            m_dumpParams.MigrationMode = true;
            m_dumpParams.ConfigurationOnly = true;
            m_dumpParams.m_verboseLevel = -1;
            m_dumpEnv = newDumpEnv(m_dumpParams);
        }

        /// <summary>
        /// Reflection is used because a generic constraint can only require a parameterless
        /// constructor; TDumpEnv must have a public constructor taking exactly the runtime type of
        /// dumpParams. If no such constructor exists, GetConstructor returns null and the Invoke
        /// call fails with a NullReferenceException.
        /// </summary>
        private TDumpEnv newDumpEnv(psadumpagent.DumpParams dumpParams) {
            ConstructorInfo constructor = typeof(TDumpEnv).GetConstructor(new Type[] { dumpParams.GetType() });
            // Any exception thrown inside the TDumpEnv constructor reaches the caller wrapped in a
            // TargetInvocationException.
            return (TDumpEnv)constructor.Invoke(new object[] { dumpParams });
        }

        /// <summary>
        /// Writes one ip element for each IP of the account; a null or empty IP list writes
        /// nothing.
        /// </summary>
        private void writeIpPool(XmlWriter xmlWriter, string accountLogin) {
            string[] accountIps = m_dumpEnv.PsaStructure.GetAccountIps(accountLogin);
            if (accountIps != null && accountIps.Length > 0) {
                foreach (string accountIp in accountIps)
                    writeIp(xmlWriter, accountLogin, accountIp);
            }
        }

        /// <summary>
        /// Produces ip &gt; exclusive|shared &gt; source. Only the exact type string "exclusive"
        /// picks the exclusive element; any other value, null included, is written as shared.
        /// </summary>
        private void writeIp(XmlWriter xmlWriter, string accountLogin, string ip) {
            xmlWriter.WriteStartElement("ip");
            if (m_dumpEnv.PsaStructure.GetAccountIpType(accountLogin, ip) == "exclusive")
                xmlWriter.WriteStartElement("exclusive");
            else
                xmlWriter.WriteStartElement("shared");

            xmlWriter.WriteElementString("source", ip);
            // The first end call closes exclusive/shared and the second closes ip, so the calls
            // stay balanced.
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// The IP type is looked up for ownerLogin, the account that owns the domain, while
        /// vendorLogin only fills the vendor-login element. For example, a client c1 under reseller
        /// r1 has its domains written with owner c1 and vendor r1. Empty IP strings are skipped,
        /// and nothing is written for a null or empty domain list.
        /// </summary>
        private void writeDomains(XmlWriter xmlWriter, string ownerLogin, string[] domains, string vendorLogin) {
            if (domains != null && domains.Length > 0) {
                foreach (string domain in domains) {
                    xmlWriter.WriteStartElement("domain");
                    xmlWriter.WriteElementString("name", domain);
                    xmlWriter.WriteElementString("vendor-login", vendorLogin);
                    foreach (string ip in m_dumpEnv.PsaStructure.GetDomainIps(domain)) {
                        if (!string.IsNullOrEmpty(ip))
                            writeIp(xmlWriter, ownerLogin, ip);
                    }
                    // Usage is keyed by the ASCII form, so an internationalized name is converted
                    // before lookup; a domain with no collected usage gets no usage element at
                    // all.
                    string ascName = psa.idna.Idn.ToAscii(domain);
                    if(m_domainsResourceUsage.ContainsKey(ascName))
                        m_domainsResourceUsage[ascName].WriteToXml(xmlWriter);
                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Each client is written with its vendor, and its domains are nested under a domains
        /// element only when the client has at least one. The client is passed as the owner, so IP
        /// types are taken from the client's account.
        /// </summary>
        private void writeClients(XmlWriter xmlWriter, string[] clients, string vendorLogin) {
            if (clients != null && clients.Length > 0) {
                foreach (string client in clients) {
                    xmlWriter.WriteStartElement("client");
                    xmlWriter.WriteElementString("name", client);
                    xmlWriter.WriteElementString("vendor-login", vendorLogin);
                    string[] clientDomains = m_dumpEnv.PsaStructure.GetDomains(client);
                    // The domains wrapper is omitted when the list is empty, so an empty domains
                    // element never appears in the output.
                    if (clientDomains.Length > 0) {
                        xmlWriter.WriteStartElement("domains");
                        writeDomains(xmlWriter, client, clientDomains, vendorLogin);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Output layout: migration-objects-list holds one reseller element per reseller,
        /// containing its clients and its own domains. After those come the admin's clients and
        /// domains directly under the root with no wrapper, then an empty admin-info element, and
        /// finally server with an empty license element and the server usage.
        /// </summary>
        public override string getQuickInfo() {
            Logger.Logger.Debug("AgentQuickInfo::getQuickInfo start");
            // Usage must be collected before any XML is written, because writeDomains and the
            // server element below read the two fields that this call fills.
            fillResourceUsage(psadumpagent.DumpConfigurationMode.none);
            
            // An XmlWriter that writes into a StringBuilder ignores the Encoding setting and would
            // declare UTF-16. The declaration is therefore added here by hand with UTF-8, and
            // OmitXmlDeclaration stops the writer from adding a second one.
            StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = System.Text.Encoding.UTF8;
            settings.OmitXmlDeclaration = true;

            using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, settings)) {
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement("migration-objects-list");
                
                // For each reseller, its clients are written first and then its own domains; the
                // reseller's login is the vendor for both.
                foreach (string resellerLogin in m_dumpEnv.PsaStructure.GetResellers()) {
                    xmlWriter.WriteStartElement("reseller");
                    xmlWriter.WriteElementString("name", resellerLogin);
                    string[] clients = m_dumpEnv.PsaStructure.GetClients(resellerLogin);
                    if (clients.Length > 0) {
                        xmlWriter.WriteStartElement("clients");
                        writeClients(xmlWriter, clients, resellerLogin);
                        xmlWriter.WriteEndElement();
                    }
                    string[] domains = m_dumpEnv.PsaStructure.GetDomains(resellerLogin);
                    if (domains.Length > 0) {
                        xmlWriter.WriteStartElement("domains");
                        writeDomains(xmlWriter, resellerLogin, domains, resellerLogin);
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                }

                // The admin account's name is resolved from its id and used as both owner and
                // vendor for the admin's own clients and domains.
                string[] adminClients = m_dumpEnv.PsaStructure.GetAdminClients();
                string adminName = m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetAdminId());
                writeClients(xmlWriter, adminClients, adminName);
                writeDomains(xmlWriter, adminName, m_dumpEnv.PsaStructure.GetAdminDomains(), adminName);
                // A null value makes WriteElementString write an empty element, which keeps
                // admin-info and license present only as markers.
                xmlWriter.WriteElementString("admin-info", null);
                xmlWriter.WriteStartElement("server");
                xmlWriter.WriteElementString("license", null);
                m_serverResourceUsage.WriteToXml(xmlWriter);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
                xmlWriter.Flush();
            }
            Logger.Logger.Debug("AgentQuickInfo::getQuickInfo done");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Collects the distinct IPs of the selection into a shared list and an exclusive list for
        /// QuickInfo.writeIpMap. Account IPs go to shared only when their type is exactly "shared",
        /// and any other type goes to exclusive. Domain IPs are the opposite: they go to exclusive
        /// only on "exclusive". An IP with a null type therefore lands in exclusive when found
        /// through an account and in shared when found through a domain, and the same IP can appear
        /// in both lists.
        /// </summary>
        public override string getIpAddressXml(string selectedAccounts) {
            Logger.Logger.Debug(String.Format("Selected accounts: {0}", selectedAccounts));

            List<string> resellers, clients, domains;
            Dictionary<string, object> backupParams;
            parseSelectedAccounts(selectedAccounts, out backupParams, out resellers, out clients, out domains);

            List<string> shared = new List<string>();
            List<string> exclusive = new List<string>();

            List<string> accounts = new List<string>();
            if(resellers != null)
                accounts.AddRange(resellers);
            if(clients != null)
                accounts.AddRange(clients);
            // Reseller and client IPs are classified by each account's own IP type.
            foreach (string account in accounts) {
                string[] ips = m_dumpEnv.PsaStructure.GetAccountIps(account);

                foreach (string ip in ips) {
                    if (m_dumpEnv.PsaStructure.GetAccountIpType(account, ip) == "shared") {
                        // List.Contains removes duplicates only within one list, not across the
                        // shared and exclusive lists.
                        if (!shared.Contains(ip))
                            shared.Add(ip);
                    } else {
                        if (!exclusive.Contains(ip))
                            exclusive.Add(ip);
                    }
                }
            }

            if (domains != null && domains.Count > 0) {
                foreach (string domain in domains) {
                    // Domain IPs are classified by the IP type of the account that owns the
                    // domain, resolved from the owner id.
                    string[] ips = m_dumpEnv.PsaStructure.GetDomainIps(domain);

                    foreach (string ip in ips) {
                        if (!string.IsNullOrEmpty(ip)) {
                            string login = m_dumpEnv.PsaStructure.GetAccountNameFromId(m_dumpEnv.PsaStructure.GetDomainOwnerId(domain));
                            if (m_dumpEnv.PsaStructure.GetAccountIpType(login, ip) == "exclusive") {
                                if (!exclusive.Contains(ip))
                                    exclusive.Add(ip);
                            } else {
                                if (!shared.Contains(ip))
                                    shared.Add(ip);
                            }
                        }
                    }
                }
            }

            return QuickInfo.writeIpMap(shared.ToArray(), exclusive.ToArray());
        }

        /// <summary>
        /// Always assigns four non-null collections. A non-empty selection is parsed by
        /// QuickInfo.parseQuickInfo, which may replace backupParams through ref, and any arrays it
        /// returns are copied into the lists. A null or empty selection means everything: the
        /// admin-info, server and license flags, all resellers, the admin's clients, every domain
        /// and each reseller's clients.
        /// </summary>
        private void parseSelectedAccounts(string selectedAccounts, out Dictionary<string, object> backupParams, out List<string> resellers, out List<string> clients, out List<string> domains) {
            resellers = new List<string>();
            clients = new List<string>();
            domains = new List<string>();
            backupParams = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(selectedAccounts)) {
                string[] resellersArr = null, clientsArr = null, domainsArr = null;
                QuickInfo.parseQuickInfo(selectedAccounts, ref backupParams, ref resellersArr, ref clientsArr, ref domainsArr);
                if (resellersArr != null)
                    resellers.AddRange(resellersArr);
                if (clientsArr != null)
                    clients.AddRange(clientsArr);
                if (domainsArr != null)
                    domains.AddRange(domainsArr);

            } else {
                // Dump only checks whether these keys are present, so the stored true values are
                // never read.
                backupParams.Add("admin-info", true);
                backupParams.Add("server", true);
                backupParams.Add("license", true);
                resellers.AddRange(m_dumpEnv.PsaStructure.GetResellers());
                clients.AddRange(m_dumpEnv.PsaStructure.GetAdminClients());
                domains.AddRange(m_dumpEnv.PsaStructure.GetAllDomains());
                // The client list becomes the admin's clients followed by every reseller's
                // clients, so all clients are selected, not only top-level ones.
                foreach (string reseller in resellers)
                    clients.AddRange(m_dumpEnv.PsaStructure.GetClients(reseller));
            }
        }

        // starts dump
        public override DumpDescription Dump(DumpDescription dumpDesc, string selectedAccounts) {
            // The native dump directory is required; when it is null or empty, the dump is refused
            // before anything is created. A missing directory is created, including any parent
            // folders.
            if (string.IsNullOrEmpty(dumpDesc.m_RemoteNativeDumpDirectory))
                throw new ArgumentNullException("dumpDesc.m_RemoteNativeDumpDirectory");
            if (!System.IO.Directory.Exists(dumpDesc.m_RemoteNativeDumpDirectory))
                System.IO.Directory.CreateDirectory(dumpDesc.m_RemoteNativeDumpDirectory);

            Dictionary<string, object> backupParams;
            // Unlike the constructor's parameters, ConfigurationOnly is false here, so content is
            // dumped as well. The dump directory serves as both the session path and the
            // repository.
            psadumpagent.DumpParams dumpParams = new psadumpagent.DumpParams();
            dumpParams.MigrationMode = true;
            dumpParams.ConfigurationOnly = false;
            dumpParams.m_sessionPath = dumpDesc.m_RemoteNativeDumpDirectory;
            dumpParams.m_repositoryUrl = dumpDesc.m_RemoteNativeDumpDirectory;
            // In deferred content mode, the agent URL, admin credentials and transport name are
            // copied from the connection parameters; the transport is stored as its enum name
            // string.
            if (dumpDesc.m_DeferredContentMode) {
                dumpParams.m_deferredContentMode = true;
                dumpParams.m_deferredContentAgentUrl = dumpDesc.m_ConnectionParameters.m_URI;
                dumpParams.m_deferredContentAgentLogin = dumpDesc.m_ConnectionParameters.m_AdminLogin;
                dumpParams.m_deferredContentAgentPassword = dumpDesc.m_ConnectionParameters.m_AdminPassword;
                dumpParams.m_deferredContentTransport = dumpDesc.m_ConnectionParameters.Transport.ToString();
            }
            // The MS SQL dump format changes only when native backup is supported; otherwise the
            // DumpParams default format stays in place.
            if (dumpDesc.m_MssqlNativeBackupModeSupported)
                dumpParams.m_msSqlDumpFormat = psadumpagent.DumpMsSqlFormat.nativeUnCompressed;

            if (!string.IsNullOrEmpty(dumpDesc.m_mysqlDumpBinaryPath))
                dumpParams.m_mysqlDumpBinaryPath = dumpDesc.m_mysqlDumpBinaryPath;

            List<string> resellers, clients, domains;
            parseSelectedAccounts(selectedAccounts, out backupParams, out resellers, out clients, out domains);

            // The flags are set only when the selection produced any backup parameters. An empty
            // dictionary leaves the DumpParams defaults untouched, whereas a non-empty one without
            // "server" sets m_dumpServerInfo to false. For the filter, Lite maps to lite and Heavy
            // maps to litePreferred; any other filter value leaves the configuration mode as it
            // was.
            if (backupParams != null && backupParams.Count > 0) {
                dumpParams.m_dumpAdminInfo = backupParams.ContainsKey("admin-info");
                dumpParams.m_dumpServerInfo = backupParams.ContainsKey("server");
                dumpParams.DumpLicense = backupParams.ContainsKey("license");
                if (backupParams.ContainsKey("filter")) {
                    switch ((QuickInfoBackupFilter)backupParams["filter"]) {
                        case QuickInfoBackupFilter.Lite:
                            dumpParams.m_dumpConfigurationMode = psadumpagent.DumpConfigurationMode.lite;
                            break;
                        case QuickInfoBackupFilter.Heavy:
                            dumpParams.m_dumpConfigurationMode = psadumpagent.DumpConfigurationMode.litePreferred;
                            break;
                    }
                }
            }

            // The environment is disposed when the block ends, whether the dump succeeds or
            // throws.
            using (TDumpEnv dumpEnv = newDumpEnv(dumpParams)) {
                // For each account kind, an empty selection excludes every object of that kind
                // rather than leaving it unfiltered. A selection listing only domains therefore
                // dumps just those domains, with all resellers and clients excluded.
                if (resellers != null && resellers.Count > 0)
                    dumpEnv.SelectResellers(resellers.ToArray());
                else
                    dumpEnv.ExcludeResellers(dumpEnv.PsaStructure.GetResellers());

                if (clients != null && clients.Count > 0)
                    dumpEnv.SelectClients(clients.ToArray());
                else {
                    // All clients are found by filtering every account through IsClient, and that
                    // full list is then excluded.
                    List<string> tmpClients = new List<string>();
                    foreach (string account in dumpEnv.PsaStructure.GetAllAccounts())
                        if (dumpEnv.PsaStructure.IsClient(account))
                            tmpClients.Add(account);
                    dumpEnv.ExcludeClients(tmpClients.ToArray());
                }

                if (domains != null && domains.Count > 0)
                    dumpEnv.SelectDomains(domains.ToArray());
                else
                    dumpEnv.ExcludeDomains(dumpEnv.PsaStructure.GetAllDomains());

                // These caches are static, so they outlive earlier dump environments; clearing
                // them here starts each dump without entries left over from a prior run.
                psa9dumpagent.VHostContentBuilder.ResetCache();
                psa9dumpagent.PSADumpObject.ResetCache();

                // Remote database server information must be assigned before Dump runs.
                dumpEnv.remoteDbServers = dumpDesc.m_RegisteredDbServersInfo;

                // writeExecuteResult is called with true on failure and false on success. The
                // thrown MigratorException carries only the text of the original exception, stack
                // trace included, together with the path of the dump log on the source host.
                try {
                    dumpEnv.Dump();
                } catch (Exception ex) {
                    psadumpagent.DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, true);
                    throw new MigratorException("Unable to make dump: " + ex.ToString() + "\nSee details in " +
                        dumpEnv.getPsaDumpLogPath() + " at the source host.");
                }
                psadumpagent.DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, false);
            }

            // The description is returned as it was passed in; the dump itself ends up in the
            // native dump directory.
            return dumpDesc;
        }

        /// <summary>
        /// Both containers are recreated, so calling getQuickInfo again does not build on old data.
        /// The server collectors fill one CapabilityInfo. The domain collectors go through
        /// getDomainResourceUsage (getUsedSysUsers does the same check inline), so rows from many
        /// queries merge into one CapabilityInfo per domain name. The dumpMode argument is not read
        /// here.
        /// </summary>
        protected virtual void fillResourceUsage(psadumpagent.DumpConfigurationMode dumpMode) {
            // server
            m_serverResourceUsage = new CapabilityInfo();
            getLicenseResourceUsage(m_serverResourceUsage);
            getMiscSettings(m_serverResourceUsage);
            getAxfrNetworksUsageInTemplate(m_serverResourceUsage);
            getFreeDiskSpace(m_serverResourceUsage);
            addUsedPhpScriptingOnServer(m_serverResourceUsage);
            getDatabaseServersInfo(m_serverResourceUsage);
            addSoftwarePackages(m_serverResourceUsage);
            
            // domains
            m_domainsResourceUsage = new Dictionary<string, CapabilityInfo>();
            getUsedSysUsers(m_domainsResourceUsage);
            getUsedDomainsChildrenCount(m_domainsResourceUsage);
            getUsedDiskSpace(m_domainsResourceUsage);
            getUsedDbServers(m_domainsResourceUsage);
            getUsedRemoteDatabases(m_domainsResourceUsage);
            getDbServerParams(m_domainsResourceUsage);
            getUsedScripting(m_domainsResourceUsage);
            getUsedSpamFilterResource(m_domainsResourceUsage);
            getUsedAntivirusResource(m_domainsResourceUsage);
            getUsedWebmail(m_domainsResourceUsage);
            getAxfrNetworksUsageInDnzZone(m_domainsResourceUsage);
            getUsedMail(m_domainsResourceUsage);
            getUsedDns(m_domainsResourceUsage);
            getUsedStatistic(m_domainsResourceUsage);
            getIisAppPool(m_domainsResourceUsage);
            getHardQuota(m_domainsResourceUsage);
        }

        private void getUsedMail(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // DISTINCT gives one row per domain that has at least one mail record.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT DISTINCT domains.name FROM domains INNER JOIN mail ON domains.id = mail.dom_id")) {
                while(resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("mail", "true");
            }
        }

        private void getUsedDns(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // A non-zero dns_zone_id is taken to mean the domain has DNS.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT name FROM domains WHERE dns_zone_id <> 0")) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("dns", "true");
            }
        }

        private void getHardQuota(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // A domain is flagged when the system user of its hosting has a quota above zero.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT d.name FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id WHERE s.quota > 0")) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("hard_quota", "true");
            }
        }

        protected virtual void getIisAppPool(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // Every domain parameter row is fetched, and only iis_app_pool rows are kept, matched
            // case-insensitively; the parameter name is stored as it appears in the database.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT domains.name, dom_param.param, dom_param.val FROM domains INNER JOIN dom_param ON domains.id = dom_param.dom_id")) {
                while (resourceRS.next()) {
                    if (String.Compare(resourceRS[1], "iis_app_pool", StringComparison.OrdinalIgnoreCase) == 0)
                        getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddMisc(resourceRS[1], resourceRS[2]);
                }
            }
        }

        protected virtual void getUsedStatistic(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // This uses the same full read of dom_param as getIisAppPool but keeps only stat_ttl
            // rows, with the value stored as a misc entry.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT domains.name, dom_param.param, dom_param.val FROM domains INNER JOIN dom_param ON domains.id = dom_param.dom_id")) {
                while (resourceRS.next()) {
                    if (string.Compare(resourceRS[1], "stat_ttl", StringComparison.OrdinalIgnoreCase) == 0)
                        getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddMisc(resourceRS[1], resourceRS[2]);
                }
            }
        }

        /// <summary>
        /// The first column holds a literal tag naming the user kind, the second the domain and the
        /// third the login. Overrides must keep that column order, because getUsedSysUsers reads
        /// the columns by position.
        /// </summary>
        protected virtual string getUsedSysUsersQuery() {
            return "SELECT 'sysuser', d.name, s.login FROM (domains AS d INNER JOIN hosting AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id "
                    + "UNION SELECT 'webuser', d.name, s.login FROM (domains AS d INNER JOIN web_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id "
                    + "UNION SELECT 'ftpuser', d.name, s.login FROM (domains AS d INNER JOIN ftp_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id "
                    + "UNION SELECT 'fpseuser', d.name, s.login FROM (domains AS d INNER JOIN fpse_users AS h ON d.id = h.dom_id) INNER JOIN sys_users AS s ON h.sys_user_id = s.id ";
        }

        private void getUsedSysUsers(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(getUsedSysUsersQuery())) {
                while (resourceRS.next()) {
                    // This does the same job as getDomainResourceUsage, done inline: the entry is
                    // created the first time a domain appears.
                    if(!domainsResourceUsage.ContainsKey(resourceRS[1]))
                        domainsResourceUsage[resourceRS[1]] = new CapabilityInfo();
                    // For example, the row ftpuser, example.com, ftp1 adds misc entry ftpuser =
                    // ftp1 to example.com.
                    domainsResourceUsage[resourceRS[1]].AddMisc(resourceRS[0], resourceRS[2]);
                }
            }
        }

        private void getLicenseResourceUsage(CapabilityInfo resourceUsage) {
            // Each union branch returns one row of a resource key and a table count, so the server
            // gets a total for every key.
            string sqlQuery = "SELECT 'resource.domains', count(*) FROM domains "
                + "UNION SELECT 'resource.accounts', count(*) FROM clients "
                + "UNION SELECT 'resource.aliases', count(*) FROM domain_aliases "
                + "UNION SELECT 'resource.webusers', count(*) FROM web_users "
                + "UNION SELECT 'resource.mailaccounts', count(*) FROM mail";
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(sqlQuery)) {
                while (resourceRS.next())
                    resourceUsage.AddResource(resourceRS.getItem(0), resourceRS.getItem(1));
            }
        }

        private void getFreeDiskSpace(CapabilityInfo resourceUsage) {
            // The free-space check is skipped when no temp directory is configured; the value is
            // added as a decimal string.
            if (MigratorConfig.DumpTempDir == null)
                return;
            long freeSpace = Legacy.Kernel.WinAPI.GetFreeDiskSpace(MigratorConfig.DumpTempDir);
            resourceUsage.AddResource("resource.freespace", freeSpace.ToString());
        }

        /// <summary>
        /// Columns are read by position as type, host, port and version. MS SQL hosts are tested
        /// with the MS SQL-specific locality check, and all other types use the generic localhost
        /// check.
        /// </summary>
        private void getDatabaseServersInfo(CapabilityInfo resourceUsage) {
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(getDatabaseServersSqlQuery())) {
                while (resourceRS.next()) {
                    string type = resourceRS[0];
                    string host = resourceRS[1];
                    string port = resourceRS[2];
                    string version = resourceRS[3];

                    bool isLocal = type == "mssql" ?
                        psabackupcommon.SqlUtils.IsLocalhostMSSQL(host) :
                        psabackupcommon.ConnectionParameters.IsLocalhost(host);
                    resourceUsage.AddDatabaseServer(type, host, port, isLocal, version);
                }
            }
        }

        /// <summary>
        /// Overrides may read from a different source, but they must return the same four columns
        /// in the same order.
        /// </summary>
        protected virtual string getDatabaseServersSqlQuery() {
            return "SELECT type, host, port, server_version from databaseservers";
        }

        private void getUsedDomainsChildrenCount(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(getUsedDomainChildrenCountSqlQuery())) {
                while (resourceRS.next()) {
                    // Each row adds four per-domain counts, in column order: mail accounts,
                    // aliases, web users and mail lists.
                    CapabilityInfo info = getDomainResourceUsage(domainsResourceUsage, resourceRS[0]);
                    info.AddResource("resource.mailaccounts", resourceRS[1]);
                    info.AddResource("resource.aliases", resourceRS[2]);
                    info.AddResource("resource.webusers", resourceRS[3]);
                    info.AddResource("resource.maillists", resourceRS[4]);
                }
            }
        }

        protected virtual string getUsedDomainChildrenCountSqlQuery() {
            // The LEFT JOINs keep domains that have no child rows, and COUNT on a column skips
            // NULLs, so such a domain gets 0 for that count.
            return "SELECT domains.name, COUNT(mail.dom_id), COUNT(domain_aliases.dom_id), COUNT(web_users.dom_id), "
                + "COUNT(maillists.dom_id) "
                + "FROM ((((domains LEFT JOIN mail ON domains.id = mail.dom_id) LEFT JOIN domain_aliases ON domains.id = domain_aliases.dom_id) "
                + "LEFT JOIN web_users ON domains.id = web_users.dom_id) LEFT JOIN maillists ON domains.id = maillists.dom_id) GROUP BY domains.name";
        }

        private void getUsedDiskSpace(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // Columns of disk_usage are read by name and summed into three groups. For example,
            // httpdocs 100 and httpsdocs 50 with the other vhost columns at 0 give diskusage.vhost
            // "150".
            using (IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT domains.name, disk_usage.* FROM (domains INNER JOIN disk_usage ON domains.id = disk_usage.dom_id)")) {
                while (resourceRS.next()) {
                    CapabilityInfo info = getDomainResourceUsage(domainsResourceUsage, resourceRS[0]);

                    {// DB sum
                        ulong database = 0;
                        string[] databaseKeys = { "mysql_dbases", "mssql_dbases" };
                        foreach (string databaseKey in databaseKeys)
                            database += Convert.ToUInt64(resourceRS.getItemByName(databaseKey));
                        info.AddResource("diskusage.db", database.ToString());
                    }

                    {// VHost sum
                        ulong vhost = 0;
                        string[] vhostKeys = { "httpdocs", "httpsdocs", "subdomains", "web_users", "anonftp", "webapps" };
                        foreach (string vhostKey in vhostKeys)
                            vhost += Convert.ToUInt64(resourceRS.getItemByName(vhostKey));
                        info.AddResource("diskusage.vhost", vhost.ToString());
                    }

                    {// Mail sum
                        ulong mail = 0;
                        string[] mailKeys = { "mailboxes", "maillists" };
                        foreach (string mailKey in mailKeys)
                            mail += Convert.ToUInt64(resourceRS.getItemByName(mailKey));
                        info.AddResource("diskusage.mail", mail.ToString());
                    }
                }
            }
        }

        private void getUsedSpamFilterResource(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            string concatMailName;
            // The SQL string concatenation syntax differs by database provider: MySQL uses CONCAT,
            // and the others use the + operator.
            if(Psafactory.psa.db.isMySqlProvider)
                concatMailName = "CONCAT(m.mail_name,'@',d.name)";
            else
                concatMailName ="m.mail_name + '@' + d.name";

            // Builds mailbox@domain to match sa_conf.mailname; a domain is flagged when any of its
            // mailboxes has a non-empty flt_enabled value.
            String query = "SELECT DISTINCT d.name FROM domains d, mail m, sa_conf s " +
                           "WHERE d.id = m.dom_id AND s.mailname =  " + concatMailName + " AND s.flt_enabled <> ''";
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(query)) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("spamfilter", "true");
            }
        }

        /// <summary>
        /// Get-or-create: the entry for a name is created on first use and shared by every later
        /// collector. The dictionaries built in fillResourceUsage use the default comparer, so
        /// names that differ only in case become separate entries.
        /// </summary>
        protected static CapabilityInfo getDomainResourceUsage(Dictionary<string, CapabilityInfo> domainsResourceUsage, string domainAscName) {
            CapabilityInfo resource;
            if (domainsResourceUsage.ContainsKey(domainAscName))
                resource = domainsResourceUsage[domainAscName];
            else {
                resource = new CapabilityInfo();
                domainsResourceUsage.Add(domainAscName, resource);
            }
            return resource;
        }

        private void getUsedWebmail(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // The webmail type is read from the domain's service parameters and stored as the
            // value of the webmail component.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT d.name, p.value FROM ((domains AS d INNER JOIN domainservices AS ds ON d.id = ds.dom_id) "
                + "INNER JOIN `parameters` AS p ON ds.parameters_id = p.id) WHERE p.parameter = 'webmail_type'")) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("webmail", resourceRS[1]);
            }
        }

        private void getUsedAntivirusResource(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // A domain is flagged when any of its mailboxes has an antivir_ parameter set to
            // 'true'.
            string sqlAntivirus = "SELECT DISTINCT domains.name FROM ((domains INNER JOIN mail ON domains.id = mail.dom_id) INNER JOIN mn_param ON mail.id = mn_param.mn_id) " +
                "WHERE mn_param.param LIKE 'antivir_%' AND mn_param.val = 'true'";
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(sqlAntivirus)) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("antivirus", "true");
            }
        }

        private void getUsedDbServers(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // The database server type becomes the component name and its version the value, once
            // for each distinct domain/type/version combination.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT DISTINCT domains.name, databaseservers.type, databaseservers.server_version FROM ((domains "
                    + "INNER JOIN data_bases ON domains.id = data_bases.dom_id) INNER JOIN databaseservers ON data_bases.db_server_id = databaseservers.id)")) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent(resourceRS[1], resourceRS[2]);
            }
        }

        private void getUsedRemoteDatabases(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // Servers count as remote when the MS SQL locality check says their host is not local;
            // this check is applied to every server type.
            List<string> remoteDbServerIds = new List<string>();
            using (IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT id, host FROM DatabaseServers"))
            {
                while (resourceRS.next())
                {
                    if (!psabackupcommon.SqlUtils.IsLocalhostMSSQL(resourceRS[1]))
                        remoteDbServerIds.Add(resourceRS[0]);
                }
            }

            if (remoteDbServerIds.Count > 0)
            {
                // One "?" placeholder is emitted per id; for example, ids 3 and 5 produce IN (?,
                // ?) with the ids passed as parameters. Because the WHERE clause tests
                // DatabaseServers.id, only domains with databases on those servers return rows.
                string q = 
                    "SELECT domains.name, COUNT(data_bases.id) " +
                    "FROM   ((domains " +
                    "  LEFT JOIN data_bases ON domains.id = data_bases.dom_id) " +
                    "  LEFT JOIN DatabaseServers ON data_bases.db_server_id = DatabaseServers.id) " +
                    "WHERE DatabaseServers.id IN (" +
                    string.Join(", ", remoteDbServerIds.ConvertAll<string>(s => "?")) +
                    ") GROUP BY domains.name";
                using (IPSARecordset resourceRS = Psafactory.psa.db.query(q, remoteDbServerIds.ToArray()))
                {
                    while (resourceRS.next())
                        getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddMisc("has_remote_databases", resourceRS[1] != "0" ? "true" : "false");
                }
            }
        }

        private void getDbServerParams(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // For each domain with a database on a MySQL server, the code connects with that
            // server's decrypted admin credentials and reads max_allowed_packet.
            using (IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT DISTINCT dom.name, s.id, s.host, s.port, s.admin_login, s.admin_password "
                    + "FROM (data_bases INNER JOIN domains AS dom ON data_bases.dom_id = dom.id) INNER JOIN DatabaseServers AS s ON data_bases.db_server_id = s.id WHERE s.type = 'mysql'")) {
                // Values are cached per host:port so each server is queried once. A connection or
                // query failure is swallowed and caches nothing, so the next row for that server
                // tries again.
                Dictionary<string /* 'host:port' */, string /* max_allowed_packet value */> maxAllowedPacketValues = new Dictionary<string, string>();
                while (resourceRS.next()) {
                    string host = resourceRS.getItemByName("host") + ":" + resourceRS.getItemByName("port");
                    if (!maxAllowedPacketValues.ContainsKey(host)) {
                        try {
                            int port = Convert.ToInt32(resourceRS.getItemByName("port"));
                            string password = Psafactory.psa.DecryptPassword(resourceRS.getItemByName("admin_password"));
                            using (IPSADatabase db = Psafactory.psa.newMySqlDatabase(resourceRS.getItemByName("host"), resourceRS.getItemByName("admin_login"), password, port))
                            {
                                using (IPSARecordset maxAllowedPacketRS = db.query("SHOW VARIABLES LIKE 'max_allowed_packet'"))
                                {
                                    if (maxAllowedPacketRS.next())
                                        maxAllowedPacketValues[host] = maxAllowedPacketRS[1];
                                }
                            }
                        } catch (Exception) { }
                    }
                    if (maxAllowedPacketValues.ContainsKey(host))
                        getDomainResourceUsage(domainsResourceUsage, resourceRS.getItemByName("name"))
                            .AddMisc("dbsrv." + resourceRS.getItemByName("id") + ".max_allowed_packet", maxAllowedPacketValues[host]);
                }
            }
        }

        private void getUsedScripting(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // Each hosting row is handled by the overridable addUsedScriptingOnDomain, and Tomcat
            // usage is collected afterwards from web applications.
            using (IPSARecordset resourceRS = Psafactory.psa.db.query(getScriptingCapabilityInfoQuery())) {
                while (resourceRS.next()) {
                    addUsedScriptingOnDomain(domainsResourceUsage, resourceRS);
                }
            }

            getUsedTomcatScripting(domainsResourceUsage);
        }

        /// <summary>
        /// Columns are read by name from the hosting.* row, and each listed flag is added only when
        /// its value equals "True", ignoring case. webstat is also handled at the end: any value
        /// other than "none" becomes a component named by that value, so the value x adds component
        /// x = true.
        /// </summary>
        protected virtual void addUsedScriptingOnDomain(Dictionary<string, CapabilityInfo> domainsResourceUsage, IPSARecordset rs) {
            string[] scriptings = { "miva", "coldfusion", "asp", "perl", "python", "webstat", "ssi" };
            // The base query returns a constant 0, so isAddon is false unless an override's query
            // supplies 1.
            bool isAddon = rs.getItemByName("is_addon") == "1";

            CapabilityInfo info = getDomainResourceUsage(domainsResourceUsage, rs[0]);
            
            foreach (string scripting in scriptings) {
                string value = rs.getItemByName(scripting);
                if (String.Compare(value, bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
                    info.AddComponent(scripting, value, isAddon);
            }
            
            // PHP details are added through an overridable method so that subclasses can change
            // which PHP columns are recorded.
            if (String.Compare(rs.getItemByName("php"), bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0)
                addUsedPhpScriptingOnDomain(info, rs);
            
            // The managed runtime version is recorded only when ASP.NET is enabled.
            if (String.Compare(rs.getItemByName("asp_dot_net"), bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0) {
                info.AddComponent("asp_dot_net", rs.getItemByName("asp_dot_net"), isAddon);
                info.AddComponent("managed_runtime_version", rs.getItemByName("managed_runtime_version"), isAddon);
            }

            if (String.Compare(rs.getItemByName("webstat"), "none", StringComparison.OrdinalIgnoreCase) != 0)
                info.AddComponent(rs.getItemByName("webstat"), "true", isAddon);
        }

        /// <summary>
        /// These three PHP components are always added with the add-on flag set to true, whatever
        /// is_addon held.
        /// </summary>
        protected virtual void addUsedPhpScriptingOnDomain(CapabilityInfo resourceUsage, IPSARecordset rs) {
            resourceUsage.AddComponent("php", rs.getItemByName("php"), true);
            resourceUsage.AddComponent("php_version", rs.getItemByName("php_version"), true);
            resourceUsage.AddComponent("php_handler_type", rs.getItemByName("php_handler_type"), true);
        }

        /// <summary>
        /// The base implementation adds nothing to the server usage.
        /// </summary>
        protected virtual void addUsedPhpScriptingOnServer(CapabilityInfo resourceUsage) {
        }

        protected virtual void addSoftwarePackages(CapabilityInfo resourceUsage) {
            // Each installed component becomes package.<name> with its version as the value, while
            // rows marked not_installed are left out.
            using (IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT name, version FROM Components WHERE version <> 'not_installed'")) {
                while (resourceRS.next()) {
                    resourceUsage.AddComponent("package."+resourceRS.getItemByName("name"), resourceRS.getItemByName("version"));
                }
            }
        }

        private void getUsedTomcatScripting(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            using(IPSARecordset resourceRS = Psafactory.psa.db.query(getUsedTomcatScriptingQuery())) {
                while (resourceRS.next()) {
                    // Each domain returned by the query is marked as using Tomcat.
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddComponent("tomcat", "true");
                }
            }
        }

        protected virtual string getUsedTomcatScriptingQuery() {
            // Web applications on a domain outside a webspace (webspace_id 0) are reported under
            // that domain. Those on a domain inside a webspace are reported under the parent
            // domain, and UNION merges duplicates.
            return "SELECT DISTINCT d.name FROM (webapps wa INNER JOIN DomainServices ds ON wa.domain_service_id=ds.`id`) INNER JOIN domains d ON ds.dom_id=d.`id` WHERE ds.`type`='tomcat' AND d.webspace_id = 0 "
                + "UNION SELECT DISTINCT p.name FROM ((webapps wa INNER JOIN DomainServices ds ON wa.domain_service_id=ds.`id`) INNER JOIN domains d ON ds.dom_id=d.`id`) INNER JOIN domains as p ON d.webspace_id = p.`id` WHERE ds.`type`='tomcat'";
        }

        protected virtual string getScriptingCapabilityInfoQuery() {
            // Selects every hosting column plus the domain name and a constant is_addon of 0,
            // which addUsedScriptingOnDomain reads by name.
            return "SELECT domains.name, 0 AS is_addon, hosting.* FROM (domains INNER JOIN hosting ON domains.id = hosting.dom_id)";
        }

        private void getAxfrNetworksUsageInTemplate(CapabilityInfo serverResourceUsage) {
            // Only the first row is checked: one AXFR template record with a non-empty opt is
            // enough to set the server flag.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT `id` FROM dns_recs_t WHERE `type` = 'AXFR' AND opt <> ''")) {
                if (resourceRS.next())
                    serverResourceUsage.AddMisc("AXFR", "true");
            }
        }

        private void getAxfrNetworksUsageInDnzZone(Dictionary<string, CapabilityInfo> domainsResourceUsage) {
            // A domain is marked when its DNS zone has an AXFR record with a non-empty opt; a zone
            // with several such records yields one row per record.
            using(IPSARecordset resourceRS = Psafactory.psa.db.query("SELECT d.name FROM (domains AS d INNER JOIN dns_zone AS dz ON d.dns_zone_id = dz.id) "
                + "INNER JOIN dns_recs as dr ON dz.id = dr.dns_zone_id WHERE dr.`type` = 'AXFR' AND dr.opt <> ''")) {
                while (resourceRS.next())
                    getDomainResourceUsage(domainsResourceUsage, resourceRS[0]).AddMisc("AXFR", "true");
            }
        }
    }
}

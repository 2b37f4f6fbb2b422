/*
 * Extends PsaInfo110 with SNI detection per domain row, PHP handler details per domain and for the
 * server, and software packages. The PHP overrides read handler tables through CommonDumpFunction
 * with m_dumpEnv. Below panel version 11.5.19 they fall back to the base or add nothing, and
 * per-handler enabled states are read only from 12.1.23 on. Every finding becomes a component on
 * the CapabilityInfo it is given.
 */
using System;
using System.Collections.Generic;
using PsaFactory;
using ForeignMigratorCore;

namespace CyteVo
{
    /// <summary>
    /// SNI for domain and subdomain, PHP7
    /// </summary>
    public class PsaInfo111<TDumpEnv> : PsaInfo110<TDumpEnv> where TDumpEnv : psadumpagent.DumpEnv
    {
        public PsaInfo111(MigrationParameters parameters) : base(parameters) { }

        protected override void addUsedScriptingOnDomain(Dictionary<string, CapabilityInfo> domainsResourceUsage, IPSARecordset rs)
        {
            // Base scripting details are recorded first, and SNI is then added to the entry for
            // the row's first column.
            base.addUsedScriptingOnDomain(domainsResourceUsage, rs);

            // SNI is flagged only when the ssl column equals "True" ignoring case and
            // certificate_id is not "0". An is_addon value of "1" becomes true in the third
            // AddComponent argument.
            if (String.Compare(rs.getItemByName("ssl"), bool.TrueString, StringComparison.OrdinalIgnoreCase) == 0 &&
                rs.getItemByName("certificate_id") != "0")
            {
                getDomainResourceUsage(domainsResourceUsage, rs[0]).AddComponent("sni", "true", rs.getItemByName("is_addon") == "1");
            }
        }

        protected override void addUsedPhpScriptingOnDomain(CapabilityInfo resourceUsage, IPSARecordset rs)
        {
            // Before 11.5.19 the base behaviour is used unchanged and nothing below runs.
            if (psabackupcommon.Config.getPSAVersion() < new Version("11.5.19"))
            {
                base.addUsedPhpScriptingOnDomain(resourceUsage, rs);
                return;
            }

            resourceUsage.AddComponent("php", rs.getItemByName("php"), true);

            // The handler table is keyed by handler id. If it is null or lacks the row's
            // php_handler_id, only the php component is recorded.
            var phpHandlers = psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlers(m_dumpEnv);
            if (phpHandlers != null && phpHandlers.ContainsKey(rs.getItemByName("php_handler_id")))
            {
                var handlerConfig = phpHandlers[rs.getItemByName("php_handler_id")];

                // Each of id, version and type is added only when the handler entry contains that
                // key, so a partial entry yields fewer components.
                if (handlerConfig.ContainsKey("id"))
                {
                    resourceUsage.AddComponent("php_handler_id", handlerConfig["id"], true);
                }

                if (handlerConfig.ContainsKey("version"))
                {
                    resourceUsage.AddComponent("php_version", handlerConfig["version"], true);
                }

                if (handlerConfig.ContainsKey("type"))
                {
                    resourceUsage.AddComponent("php_handler_type", handlerConfig["type"], true);
                }
            }
        }

        protected override void addUsedPhpScriptingOnServer(CapabilityInfo resourceUsage)
        {
            // Nothing is added below 11.5.19 or when no handler table is returned.
            if (psabackupcommon.Config.getPSAVersion() < new Version("11.5.19"))
            {
                return;
            }
            var handlers = psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlers(m_dumpEnv);
            if (handlers == null)
            {
                return;
            }

            Dictionary<string, Dictionary<string, string>> handlersConfig = null;
            // Enabled states are fetched only on 12.1.23 or later. Otherwise handlersConfig stays
            // null and every handler reports enabled = "true".
            if (psabackupcommon.Config.getPSAVersion() >= new Version("12.1.23"))
            {
                handlersConfig = psadumpagent.DumpEnv.CommonDumpFunction.GetPhpHandlersConfiguration(m_dumpEnv);
            }

            foreach (var handler in handlers)
            {
                // Handlers without an id are skipped. Each remaining one gets keys prefixed with
                // its id, with "" for a missing attribute; for example, a handler with id "x" and
                // no version yields phphandler.x.version = "".
                if (handler.Value.ContainsKey("id"))
                {
                    var prefix = "phphandler." + handler.Value["id"] + ".";

                    resourceUsage.AddComponent(prefix + "id", handler.Value["id"], true);
                    resourceUsage.AddComponent(prefix + "type", handler.Value.ContainsKey("type") ? handler.Value["type"] : "", true);
                    resourceUsage.AddComponent(prefix + "typeName", handler.Value.ContainsKey("typeName") ? handler.Value["typeName"] : "", true);
                    resourceUsage.AddComponent(prefix + "version", handler.Value.ContainsKey("version") ? handler.Value["version"] : "", true);
                    resourceUsage.AddComponent(prefix + "displayname", handler.Value.ContainsKey("displayname") ? handler.Value["displayname"] : "", true);
                    resourceUsage.AddComponent(prefix + "registered", handler.Value.ContainsKey("registered") ? handler.Value["registered"] : "", true);

                    // The default "true" is replaced only when the configuration has an entry for
                    // this id that contains an enabled value, which is copied as is.
                    var enabled = "true";
                    if (handlersConfig != null && handlersConfig.ContainsKey(handler.Value["id"]))
                    {
                        var handlerConfig = handlersConfig[handler.Value["id"]];
                        if (handlerConfig.ContainsKey("enabled"))
                        {
                            enabled = handlerConfig["enabled"];
                        }
                    }

                    resourceUsage.AddComponent(prefix + "enabled", enabled, true);
                }
            }
        }

        protected override void addSoftwarePackages(CapabilityInfo resourceUsage)
        {
            // Each package becomes a component named "package." plus its key, with its value,
            // using the two-argument AddComponent overload.
            var pkgs = psadumpagent.DumpEnv.CommonDumpFunction.GetSoftwarePackages(m_dumpEnv);
            foreach (var pkg in pkgs)
            {
                resourceUsage.AddComponent("package." + pkg.Key, pkg.Value);
            }
        }
    }
}

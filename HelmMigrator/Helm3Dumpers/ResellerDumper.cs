/*
 * Turns one Helm reseller into a Reseller dump record, including all of its selected customers.
 * Dump refuses demo accounts by throwing, reports warnings to the reseller's report, and registers
 * a GUID and login in the shared AdminContext. It then builds the properties and preferences; the
 * subscription plan comes from DumpSubscription. After registering the reseller's path with
 * fsCreator, it dumps each selected customer through ClientDumper and merges their IP pools into
 * the reseller's pool. A failing client is reported against its own context and left out, without
 * stopping the reseller.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using HelmMigrator.Compatibility;
using psadumpschema;
using psadumpschema.Types;
using Helm = Helm3;

#endregion

namespace HelmMigrator.Helm3Dumpers
{
    internal sealed class ResellerDumper
    {
        public static Reseller Dump(ResellerContext context, object owner, FileNameStructureCreator fsCreator)
        {
            Helm.CUser helmReseller = context.HelmReseller;

            // Throwing here abandons the whole reseller before any GUID is registered, unlike the
            // warnings below, which are only reported.
            if (helmReseller.IsDemo)
            {
                throw new IssueException(new Issue("demo-accounts", IssueSeverity.Warning,
                                                   "Plesk doesn't support demo accounts.",
                                                   "Demo account will not be migrated."));
            }

            // Any global DNS record owned by the reseller triggers this warning; the records
            // themselves are not dumped anywhere in this method.
            if (Helm.CGlobalDNSRecord.SearchByAccount(helmReseller.AccountName).Count > 0)
            {
                context.Report.AddIssue(new Issue("reseller-dns-template", IssueSeverity.Warning,
                                                  "In Plesk a reseller can't specify DNS template records.",
                                                  "Global DNS records will not be migrated."));
            }

            // The GUID goes into the admin-wide map so other dumped objects can refer to this
            // reseller. The login is read from AdminContext.AccountNames rather than taken
            // directly from the Helm account name.
            string resellerGuid = context.AdminContext.AccountGuids.Add(helmReseller.AccountName);
            string resellerLogin = context.AdminContext.AccountNames[helmReseller.AccountName];

            string accountDetailsIssueDescription, passwordIssueDescription;
            // A non-null passwordIssueDescription means TransformPassword had to alter the
            // password, and the altered value is what gets dumped.
            string dumpedPassword = Utils.TransformPassword(
                resellerLogin, helmReseller.AccountPassword,
                out passwordIssueDescription
                );
            if (passwordIssueDescription != null)
            {
                context.Report.AddIssue(new Issue("password-changed", IssueSeverity.Warning,
                                                  "Password doesn't satisfy to Plesk requirements.",
                                                  passwordIssueDescription));
            }

            // The out argument of DumpAccountDetails is assigned inside this object initializer,
            // so accountDetailsIssueDescription can only be checked after the whole statement
            // runs. vendor_guid ties the reseller to the admin account.
            Reseller reseller = new Reseller("", resellerLogin, resellerGuid)
            {
                vendor_guid = context.AdminContext.AdminAccountGuid,
                crDate = Utils.DumpDate(helmReseller.SignUpDate),
                properties = new ResellerProperties()
                {
                    password = Utils.DumpPlainPassword(dumpedPassword),
                    status = Utils.CreateEnabledStatus()
                },
                preferences = new ResellerPreferences()
                {
                    pinfo = Utils.DumpAccountDetails(helmReseller, out accountDetailsIssueDescription),
                    subscription = DumpSubscription(context),
                    domainTemplate = DomainTemplateDumper.Dump(context)
                }
            };

            if (!string.IsNullOrEmpty(accountDetailsIssueDescription))
            {
                context.Report.AddIssue(new Issue("account-details-changed", IssueSeverity.Warning,
                                                  "Account details doesn't satisfy to Plesk requirements.",
                                                  accountDetailsIssueDescription));
            }

            // The reseller is registered with fsCreator before its clients are dumped with it as
            // their owner.
            fsCreator.RegistryResellerObjectPath(reseller, owner);

            reseller.clients = new Clients()
            {
                client = DumpClients(context, reseller, fsCreator)
            };
            // The reseller's pool is derived from its clients' pools, so it can only be built
            // after all clients are dumped.
            reseller.ip_pool = CollectIps(reseller.clients.client);

            return reseller;
        }

        /// <summary>
        /// Walks the reseller's customers and skips those AdminContext says not to dump. Each
        /// customer gets its own ClientContext, so issues and errors are recorded against that
        /// client. Both exception paths only report, so one failed client is dropped while the loop
        /// continues. The result may be an empty array.
        /// </summary>
        private static Client[] DumpClients(ResellerContext context, object owner, FileNameStructureCreator fsCreator)
        {
            List<Client> clients = new List<Client>();
            foreach (Helm.CUser customer in Helm.CUser.SearchCustomersByReseller(context.HelmReseller.AccountName))
            {
                if (context.AdminContext.IsDumpingClient(customer.AccountName))
                {
                    ClientContext clientContext = new ClientContext(context, customer);
                    try
                    {
                        clients.Add(ClientDumper.Dump(clientContext, owner, fsCreator));
                    }
                    catch (IssueException issueException)
                    {
                        clientContext.Report.AddIssue(issueException.Issue);
                    }
                    catch (Exception exception)
                    {
                        clientContext.Report.Error("Error during client migration", exception, "Client will not be migrated");
                    }
                }
            }

            return clients.ToArray();
        }

        /// <summary>
        /// Picks the single plan for the reseller's subscription. It starts with the GUID mapped
        /// from the reseller's package PlanId. If a per-reseller plan exists and equals that GUID,
        /// the extra features changed nothing and the shared plan is kept. If it differs, the
        /// custom plan replaces it.
        /// </summary>
        private static Subscription DumpSubscription(ResellerContext context)
        {
            Helm.CUser helmReseller = context.HelmReseller;
            Helm.CPackage helmPackage = Helm.CPackage.GetByAccount(helmReseller.AccountName);
            AdminContext adminContext = context.AdminContext;

            string planGuid = adminContext.ResellerPlanGuids[helmPackage.PlanId];

            if (adminContext.PerResellerPlanGuids.Contains(helmReseller.AccountName))
            {
                string resellerPlanGuid = adminContext.PerResellerPlanGuids[helmReseller.AccountName];

                if (resellerPlanGuid == planGuid)
                {
                    context.Report.AddIssue(new Issue("extra-features-ignored", IssueSeverity.Warning,
                                                      "All extra features purchased by reseller are either don't have counterparts in Plesk or don't have any effect on the plan.",
                                                      "Extra features will be ignored."));
                }
                else
                {
                    context.Report.AddIssue(new Issue("reseller-extra-features", IssueSeverity.Warning,
                                                      "Plesk doesn't have addons (extra features) for resellers.",
                                                      "Reseller has extra features purchased and will be migrated to a custom reseller plan."));

                    planGuid = resellerPlanGuid;
                }
            }

            return new Subscription()
            {
                locked = new CBoolean(false),
                plan = new List<Plan>()
                {
                    new Plan("1", planGuid)
                }
            };
        }

        /// <summary>
        /// IpEqualityComparer removes duplicates, so two clients that share one address add a
        /// single entry to the reseller's pool.
        /// </summary>
        private static IpPool CollectIps(Client[] clients)
        {
            Set<Ip> ips = new Set<Ip>(new IpEqualityComparer());
            foreach (Client client in clients)
            {
                ips.AddRange(client.ip_pool.ip);
            }

            return new IpPool()
            {
                ip = ips.ToArray()
            };
        }
    }
}

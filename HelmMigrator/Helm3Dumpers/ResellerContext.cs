/*
 * Holds the per-reseller state used while dumping one reseller. The admin context and the
 * reseller's account name go to the base Context. Each reseller gets its own plan and addon GUID
 * maps and its own plan-name generator, so nothing is shared between resellers.
 */
#region Using

using HelmMigrator.Compatibility;
using psadumpschema;
using Helm = Helm3;

#endregion

namespace HelmMigrator.Helm3Dumpers
{
    internal class ResellerContext : Context
    {
        public ResellerContext(AdminContext adminContext, Helm.CUser reseller)
            : base(adminContext, reseller.AccountName)
        {
            AdminContext = adminContext;
            HelmReseller = reseller;
            PlanGuids = new NamedGuids<int>("Plan");
            AddonGuids = new NamedGuids<int>("Addon");
            PlanNamesGenerator = new UniqueNamesGenerator(" {0}", 32767);
        }

        public AdminContext AdminContext { get; private set; }
        public Helm.CUser HelmReseller { get; private set; }
        public NamedGuids<int> PlanGuids { get; private set; }
        public NamedGuids<int> AddonGuids { get; private set; }
        public UniqueNamesGenerator PlanNamesGenerator { get; private set; }
    }
}

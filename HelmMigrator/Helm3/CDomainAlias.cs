/*
 * Lists the aliases of one domain from HELM.CDomainAlias and builds a read-only object per row. Id
 * and DomainId must be present, while AliasName may be absent.
 */
using System.Collections.Generic;
namespace Helm3 {
  class CDomainAlias {
    public int Id { get; private set; }
    public string Name { get; private set; }
    public int DomainId { get; private set; }

    public static IList<CDomainAlias> SearchByDomain(int domainId) {
      // The alias-id slot takes Utils.InvalidId and the alias-name slot takes Utils.NullString, so
      // only the domain id is searched on.
      var parameters = new object[] {Utils.InvalidId, domainId, Utils.NullString};
      return Utils.LoadObjects("HELM.CDomainAlias", "SearchEx", parameters,
                    rs => new CDomainAlias {
                                               Id = (int) Utils.GetNonNullRsField(rs, "DomainAliasId"),
                                               DomainId = (int) Utils.GetNonNullRsField(rs, "DomainId"),
                                               Name = (string) Utils.GetRsField(rs, "AliasName")
                                           });
    }
  }
}

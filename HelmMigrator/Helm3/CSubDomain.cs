using System.Collections.Generic;
namespace Helm3 {
  class CSubDomain {
    public string Name { get; private set; }

    /// <summary>
    /// Arguments by position: sub-domain id, domain id.
    /// </summary>
    public static IList<CSubDomain> SearchByDomain(int domainId) {
      return Utils.LoadObjects("HELM.CSubDomain", "SearchEx", new object[] {Utils.InvalidId, domainId}, rs => new CSubDomain {
        Name = (string) Utils.GetNonNullRsField(rs, "SubDomainName")
      });
    }
  }
}

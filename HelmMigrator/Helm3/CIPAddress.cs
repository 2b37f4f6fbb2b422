/*
 * Queries configured IP addresses from HELM.CIPAddress, by exact address or by server. Each
 * address records whether it is dedicated and, if so, to which domain through a nullable id.
 */
using System.Collections.Generic;
namespace Helm3 {
  public class CIPAddress {
    public string Address { get; private set; }
    public string Mask { get; private set; }
    public bool IsDedicated { get; private set; }
    public int? DedicatedDomainId { get; private set; }

    /// <summary>
    /// Strict lookup by address text. Utils.SingleElement receives separate messages for an
    /// unconfigured address and a non-unique one.
    /// </summary>
    public static CIPAddress Get(string ipAddress) {
      return Utils.SingleElement(DoSearch(ipAddress, Utils.InvalidId), string.Format("IP address {0} is not configured.", ipAddress),
                            string.Format("IP address {0} is not unique.", ipAddress));
    }

    public static IList<CIPAddress> Search() {
      return DoSearch(Utils.NullString, Utils.InvalidId);
    }

    public static IList<CIPAddress> SearchByServer(int serverId) {
      return DoSearch(Utils.NullString, serverId);
    }

    /// <summary>
    /// The address slot takes Utils.NullString when unused, and the server slot takes
    /// Utils.InvalidId. Search fills both this way.
    /// </summary>
    private static IList<CIPAddress> DoSearch(string ipAddress, int serverId) {
      var parameters = new object[] { ipAddress, serverId };
      return Utils.LoadObjects("HELM.CIPAddress", "SearchEx", parameters,
                    rs => new CIPAddress {
                      Address = (string) Utils.GetRsField(rs, "IPAddress"),
                      Mask = (string) Utils.GetRsField(rs, "IPMask"),
                      IsDedicated = (bool) Utils.GetRsField(rs, "StaticIP"),
                      DedicatedDomainId = (int?) Utils.GetRsField(rs, "StaticIPDomainId")
                    });
    }
  }
}

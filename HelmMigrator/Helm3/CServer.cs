/*
 * Reads Helm servers through the HELM.CServer search and maps each row to an id and a machine
 * name. Get filters by one id and demands exactly one match.
 */
using System.Collections.Generic;
namespace Helm3 {
  /// <summary>
  /// A server of the Helm installation.
  /// </summary>
  class CServer {
    public int Id { get; private set; }
    public string MachineName { get; private set; }

    public static CServer Get(int serverId) {
      return Utils.SingleElement(DoSearch(serverId), string.Format("Server with Id {0} not found", serverId),
                                 string.Format("Multiple servers with Id {0} found", serverId));
    }

    public static IList<CServer> Search() {
      // InvalidId leaves the id filter unset, so every server is returned.
      return DoSearch(Utils.InvalidId);
    }

    private static IList<CServer> DoSearch(int serverId) {
      return Utils.LoadObjects("HELM.CServer", "SearchEx", new object[] {serverId}, rs => new CServer {
        Id = (int) Utils.GetNonNullRsField(rs, "ServerId"),
        MachineName = (string) Utils.GetNonNullRsField(rs, "ServerNetBiosName")
      });
    }
  }
}

/*
 * Reads FTP accounts from HELM.CFTP and maps each row into a read-only CFTPAccount with its path,
 * read and write flags and password. The stored FTPPassword is run through Utils.DecryptPassword
 * during mapping. Every column except LastModified is required.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  class CFTPAccount {
    public int Id { get; private set; }
    public int DomainId { get; private set; }
    public string UserName { get; private set; }
    public string Password { get; private set; }
    public string FilePath { get; private set; }
    public bool AccessRead { get; private set; }
    public bool AccessWrite { get; private set; }
    public DateTime? LastModified { get; private set; }

    /// <summary>
    /// Same query as SearchByDomain, with Utils.InvalidId in place of a domain id.
    /// </summary>
    public static IList<CFTPAccount> Search() {
      return DoSearch(Utils.InvalidId);
    }

    public static IList<CFTPAccount> SearchByDomain(int domainId) {
      return DoSearch(domainId);
    }

    private static IList<CFTPAccount> DoSearch(int domainId) {
      // The slots are account id, domain id, user name and a final id slot. Only the domain id
      // varies; the rest get Utils.InvalidId or Utils.NullString.
      var parameters = new object[] { Utils.InvalidId, domainId, Utils.NullString, Utils.InvalidId };
      return Utils.LoadObjects("HELM.CFTP", "SearchEx", parameters,
        rs => new CFTPAccount {
          Id = (int) Utils.GetNonNullRsField(rs, "FTPAccountId"),
          DomainId = (int) Utils.GetNonNullRsField(rs, "DomainId"),
          UserName = (string) Utils.GetNonNullRsField(rs, "FTPUserName"),
          Password = Utils.DecryptPassword((string) Utils.GetNonNullRsField(rs, "FTPPassword")),
          FilePath = (string) Utils.GetNonNullRsField(rs, "FilePath"),
          AccessRead = (bool) Utils.GetNonNullRsField(rs, "AccessRead"),
          AccessWrite = (bool) Utils.GetNonNullRsField(rs, "AccessWrite"),
          LastModified = (DateTime?) Utils.GetRsField(rs, "LastModified")
        });
    }
  }
}

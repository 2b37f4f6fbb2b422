/*
 * Looks up hosted databases through the SearchDatabaseEx method of the HELM.CDatabase COM object
 * and maps each row into a read-only CDatabase. All public entry points funnel into DoSearch,
 * which takes three search slots: database id, domain id and database type. Each caller fills the
 * slots it does not search on with Utils.InvalidId. Port, Size and LastModified are nullable and
 * may be missing, while the other columns are required.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  class CDatabase {
    public int Id { get; private set; }
    public int DomainId { get; private set; }
    public Interface Interface { get; private set; }
    public string Name { get; private set; }
    public DateTime? LastModified { get; private set; }
    public string ServerName { get; private set; }
    public int? Port { get; private set; }
    public int ServiceSetId { get; private set; }
    public decimal? Size { get; private set; }

    /// <summary>
    /// Strict lookup that hands the result to Utils.SingleElement together with two messages, one
    /// for no match and one for several matches. Use Search instead when a missing database is
    /// acceptable.
    /// </summary>
    public static CDatabase Get(int databaseId) {
      return Utils.SingleElement(DoSearch(databaseId, Utils.InvalidId, (Interface) Utils.InvalidId), string.Format("Database with Id {0} not found", databaseId), string.Format("Multiple databases with Id {0} found", databaseId));
    }

    public static IList<CDatabase> SearchByDomain(int domainId) {
      return DoSearch(Utils.InvalidId, domainId, (Interface) Utils.InvalidId);
    }

    /// <summary>
    /// Lenient version of Get. An empty result gives null, exactly one row returns that database,
    /// and more than one row throws.
    /// </summary>
    public static CDatabase Search(int databaseId) {
      IList<CDatabase> list = DoSearch(databaseId, Utils.InvalidId, (Interface) Utils.InvalidId);
      if (list.Count > 1) throw new Exception(string.Format(@"Multiple databases with Id {0} found", databaseId));
      if (list.Count == 0) return null;
      return list[0];
    }

    /// <summary>
    /// The enum type is cast to int before the call, so the COM method receives a plain integer.
    /// Utils.InvalidId is first cast to Interface by callers and then back to int, so it arrives
    /// unchanged.
    /// </summary>
    private static IList<CDatabase> DoSearch(int databaseId, int domainId, Interface type) {
      var parameters = new object[] {databaseId, domainId, (int) type};
      return Utils.LoadObjects("HELM.CDatabase", "SearchDatabaseEx", parameters, rs => new CDatabase {
        Id = (int) Utils.GetNonNullRsField(rs, "DataBaseId"),
        DomainId = (int) Utils.GetNonNullRsField(rs, "DomainId"),
        Interface = (Interface) Utils.GetNonNullRsField(rs, "DBType"),
        Name = (string) Utils.GetNonNullRsField(rs, "DBName"),
        LastModified = (DateTime?) Utils.GetRsField(rs, "LastModified"),
        ServerName = (string) Utils.GetNonNullRsField(rs, "DBServerName"),
        Port = (int?) Utils.GetRsField(rs, "DBPort"),
        ServiceSetId = (int) Utils.GetNonNullRsField(rs, "ServiceSetId"),
        Size = (decimal?) Utils.GetRsField(rs, "DBSize")
                                                                       });
    }
  }
}

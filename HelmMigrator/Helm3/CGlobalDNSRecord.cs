/*
 * Loads the global DNS records attached to one account from HELM.CGlobalDNSRecord, one read-only
 * object per row. Unlike CDNSRecord, records are keyed by account name and plan rather than by
 * domain. Every column except LastModified is required.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  public class CGlobalDNSRecord : CDNSRecordBase {
    public int Id { get; private set; }
    public string AccountName { get; private set; }
    public int PlanId { get; private set; }
    public DNSRecordType Type { get; private set; }
    public string Name { get; private set; }
    public string Data { get; private set; }
    /// <summary>
    /// Filled straight from RecordPreference as a string. The cast needs that column to come back
    /// as text, unlike CDNSRecord, which reads an integer there.
    /// </summary>
    public string Preference { get; private set; }
    public DateTime? LastModified { get; private set; }

    public static IList<CGlobalDNSRecord> SearchByAccount(string accountName) {
      // The account name sits between two Utils.InvalidId slots. It is the only value searched on.
      var parameters = new object[] {Utils.InvalidId, accountName, Utils.InvalidId};
      return Utils.LoadObjects("HELM.CGlobalDNSRecord", "SearchEx", parameters,
                    rs => new CGlobalDNSRecord {
                        Id = (int) Utils.GetNonNullRsField(rs, "GlobalDNSRecordId"),
                        AccountName = (string) Utils.GetNonNullRsField(rs, "AccountNumber"),
                        PlanId = (int) Utils.GetNonNullRsField(rs, "PlanId"),
                        Type = (DNSRecordType) Utils.GetNonNullRsField(rs, "RecordType"),
                        Name = (string) Utils.GetNonNullRsField(rs, "RecordName"),
                        Data = (string) Utils.GetNonNullRsField(rs, "RecordData"),
                        Preference = (string) Utils.GetNonNullRsField(rs, "RecordPreference"),
                        LastModified = (DateTime?) Utils.GetRsField(rs, "LastModified")
                    });
    }
  }
}

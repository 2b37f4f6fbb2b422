/*
 * Reads the DNS records of one domain out of the Helm COM layer and turns each recordset row into
 * an immutable CDNSRecord. The record's identity, owning domain, type, name, data and preference
 * are required columns, and only the modification time may be absent.
 */
using System;
using System.Collections.Generic;
namespace Helm3 {
  public class CDNSRecord : CDNSRecordBase {
    public int Id { get; private set; }
    public int DomainId { get; private set; }
    public DNSRecordType Type { get; private set; }
    public string Name { get; private set; }
    public string Data { get; private set; }
    public string Preference { get; private set; }
    public DateTime? LastModified { get; private set; }

    /// <summary>
    /// Utils.InvalidId fills the record-id slot, so the only value searched on is the domain id.
    /// The integer RecordPreference is turned into text, for example 10 becomes "10". That way
    /// Preference has the same string type as in CGlobalDNSRecord.
    /// </summary>
    public static IList<CDNSRecord> SearchByDomain(int domainId) {
      var parameters = new object[] {Utils.InvalidId, domainId};
      return Utils.LoadObjects("HELM.CDNS", "SearchEx", parameters,
        rs => new CDNSRecord {
            Id = (int) Utils.GetNonNullRsField(rs, "DNSRecordId"),
            DomainId = (int) Utils.GetNonNullRsField(rs, "DomainId"),
            Type = (DNSRecordType) Utils.GetNonNullRsField(rs, "RecordType"),
            Name = (string) Utils.GetNonNullRsField(rs, "RecordName"),
            Data = (string)Utils.GetNonNullRsField(rs, "RecordData"),
            Preference = ((int)Utils.GetNonNullRsField(rs, "RecordPreference")).ToString(),
            LastModified = (DateTime?)Utils.GetRsField(rs, "LastModified")
        });
    }
  }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Helm3;
using psadumpschema;
using psadumpschema.Types;
using ForeignMigratorCore.Logger;

namespace HelmMigrator.Helm3Dumpers
{
	/// <summary>
	/// Converts Helm's DNS records: a domain's zone records and the administrator's global records,
	/// which become the server's template for new zones.
	/// </summary>
	internal sealed class DnsSettingsDumper
	{
		/// <summary>
		/// Stands for the zone's own name in template records.
		/// </summary>
		public const string TemplateDomain = "<domain>";

		/// <summary>
		/// Global records that cannot be converted are left out and logged.
		/// </summary>
		public static DnsSettings Dump()
		{
			List<DnsRec> records = new List<DnsRec>();
			foreach (CGlobalDNSRecord record in CGlobalDNSRecord.SearchByAccount(Const.AdminAccountName))
			{
				try
				{
					records.Add(DumpDnsRecord(record, TemplateDomain));
				}
				catch (Exception e)
				{
					Logger.Warning(string.Format("Global DNS record '{0} {1} {2}' will not be migrated: {3}", record.Name, record.Type, record.Data, e.Message));
				}
			}
			return new DnsSettings { dnsrec = records };
		}

		/// <summary>
		/// Names relative to the zone ("www", "" or "@" for the zone itself) become full names, and
		/// a trailing dot is dropped. Throws for a record that cannot be migrated; the caller reports it.
		/// </summary>
		public static DnsRec DumpDnsRecord(CDNSRecordBase record, string zone)
		{
			DnsRec rec = new DnsRec { src = FullName(record.Name, zone) };
			string data = (record.Data ?? "").Trim();
			switch (record.Type)
			{
				case DNSRecordType.A:
					IPAddress address;
					if (!IPAddress.TryParse(data, out address) || address.AddressFamily != AddressFamily.InterNetwork)
					{
						throw new FormatException(string.Format("'{0}' is not an IPv4 address.", data));
					}
					rec.type = new DnsRecTypeEntity(DnsRecType.A);
					rec.dst = data;
					break;
				case DNSRecordType.CNAME:
					rec.type = new DnsRecTypeEntity(DnsRecType.CNAME);
					rec.dst = HostName(data, zone);
					break;
				case DNSRecordType.NS:
					rec.type = new DnsRecTypeEntity(DnsRecType.NS);
					rec.dst = HostName(data, zone);
					break;
				case DNSRecordType.MX:
					int preference;
					if (!int.TryParse(record.Preference, out preference) || preference < 0)
					{
						throw new FormatException(string.Format("'{0}' is not an MX preference.", record.Preference));
					}
					rec.type = new DnsRecTypeEntity(DnsRecType.MX);
					rec.dst = HostName(data, zone);
					rec.opt = preference.ToString();
					break;
				case DNSRecordType.TXT:
					rec.type = new DnsRecTypeEntity(DnsRecType.TXT);
					rec.dst = data;
					break;
				default:
					// The SOA record is made from the zone's parameters.
					throw new NotSupportedException(string.Format("{0} records are not migrated.", record.Type));
			}
			if (rec.dst == "")
			{
				throw new FormatException("The record has no data.");
			}
			return rec;
		}

		private static string FullName(string name, string zone)
		{
			name = (name ?? "").Trim();
			if (name == "" || name == "@")
			{
				return zone;
			}
			if (name.EndsWith("."))
			{
				return name.TrimEnd('.');
			}
			if (name.Equals(zone, StringComparison.OrdinalIgnoreCase) || name.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
			{
				return name;
			}
			return name + "." + zone;
		}

		/// <summary>
		/// A host name in record data is relative to the zone only when it has no dot.
		/// </summary>
		private static string HostName(string data, string zone)
		{
			if (data == "" || data == "@")
			{
				return zone;
			}
			return data.IndexOf('.') < 0 ? data + "." + zone : data.TrimEnd('.');
		}
	}
}

using System;

namespace Helm3
{
	/// <summary>
	/// Base interface for DNS record
	/// </summary>
	public interface CDNSRecordBase
	{
		/// <summary>
		/// Type of record
		/// </summary>
		DNSRecordType Type { get;}
		/// <summary>
		/// name of record
		/// </summary>
		string Name { get;}
		/// <summary>
		/// data:
		/// A - ip
		/// NS - name server
		/// MX - host name
		/// CNAME - canonical name
		/// TXT - some text
		/// </summary>
		string Data { get;}
		/// <summary>
		/// priority
		/// </summary>
		string Preference { get;}
	}
}

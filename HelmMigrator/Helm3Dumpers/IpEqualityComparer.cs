/*
 * Equality for dump Ip entries by address value and IP type; one address as shared and as
 * dedicated counts twice.
 */
using System;
using System.Collections.Generic;
using psadumpschema;

namespace HelmMigrator.Helm3Dumpers
{
	class IpEqualityComparer : IEqualityComparer<Ip>
	{
		#region IEqualityComparer<Ip> Members

		public int GetHashCode(Ip ip)
		{
			// XOR of both hashes; equal entries hash equally.
			return ip.ipAddress.Value.GetHashCode() ^ ip.ipType.Value.GetHashCode();
		}

		public bool Equals(Ip left, Ip right)
		{
			return left.ipAddress.Value.Equals(right.ipAddress.Value) && left.ipType.Value == right.ipType.Value;
		}

		#endregion
	}
	
}

/*
 * Shared constants for the dumpers: empty identifiers, an admin account name, a root path, a
 * local-user marker, one megabyte in bytes (1024 × 1024), and upper bounds for limits and name
 * lengths.
 */
using System;

namespace HelmMigrator.Helm3Dumpers
{
	sealed class Const
	{
		public const string EmptyId = "";
		public static readonly string EmptyGuid = Guid.Empty.ToString();
		
		public const string AdminAccountName = "ADMIN";
		
		public static readonly string ZalnotorVhostsRoot = @"c:\inetpub\vhosts";
		public const string LocalUser = "local";

		public const long MB = 1048576;
		/// <summary>
		/// Utils.ClampLimitValue caps limit values at this number with Math.Min.
		/// </summary>
		public const long MaximumLimitValue = 999999999;
		public const int MaximumAccountNameLength = 15;
		public const int MaximumSysuserNameLength = 15;
		public const int MaxDomainComponentLength = 63;
		public const int MaxMssqlUserNameLength = 128;
		public const int MaxMysqlUserNameLength = 16;
	}
}

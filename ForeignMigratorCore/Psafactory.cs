using System;
using System.Security.Cryptography;
using System.Text;

namespace PsaFactory
{
	/// <summary>Access to the panel services the migrator uses.</summary>
	public static class Psafactory
	{
		static readonly Psa s_psa = new Psa();

		public static Psa psa { get { return s_psa; } }
	}

	public class Psa
	{
		/// <summary>Encrypts a password for storage with the current user's data protection key.</summary>
		public string EncryptPassword(string plain)
		{
			byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? string.Empty), null, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String(data);
		}

		public string DecryptPassword(string encrypted)
		{
			byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
			return Encoding.UTF8.GetString(data);
		}
	}
}

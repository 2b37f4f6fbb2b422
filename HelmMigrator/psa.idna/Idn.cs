using System.Globalization;

namespace psa.idna
{
	/// <summary>
	/// Internationalized domain names.
	/// </summary>
	public static class Idn
	{
		private static readonly IdnMapping s_mapping = new IdnMapping();

		/// <summary>
		/// The ASCII (punycode) form of a domain name, e.g. "bücher.example" gives
		/// "xn--bcher-kva.example"; an ASCII name comes back unchanged.
		/// </summary>
		public static string ToAscii(string name)
		{
			return s_mapping.GetAscii(name);
		}
	}
}

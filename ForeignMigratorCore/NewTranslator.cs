using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Texts of one module, read from &lt;localeDirectory&gt;/&lt;module&gt;.&lt;culture&gt;.txt
	/// (lines "KEY = text"; '#' starts a comment), falling back to en-US.
	/// </summary>
	public class NewTranslator
	{
		public const string DefaultCulture = "en-US";

		readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

		public NewTranslator(string localeDirectory, string moduleName)
		{
			string file = Path.Combine(localeDirectory, moduleName + "." + CultureInfo.CurrentUICulture.Name + ".txt");
			if (!File.Exists(file))
				file = Path.Combine(localeDirectory, moduleName + "." + DefaultCulture + ".txt");
			if (!File.Exists(file))
				throw new FileNotFoundException("Locale file of module " + moduleName + " not found", file);

			foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
			{
				string text = line.Trim();
				int eq = text.IndexOf('=');
				if (text.Length == 0 || text[0] == '#' || eq <= 0)
					continue;
				m_strings[text.Substring(0, eq).Trim()] = text.Substring(eq + 1).Trim();
			}
		}

		/// <summary>The text of the key, or the key itself when the module has no text for it.</summary>
		public string GetString(string key)
		{
			string value;
			return m_strings.TryGetValue(key, out value) ? value : key;
		}

		public string Format(string key, params object[] args)
		{
			return string.Format(GetString(key), args);
		}
	}
}

using System;
using System.Collections.Generic;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Options of the form --name=value, --name value or a bare --name. A token that does not
	/// start with '-' is the value of the option before it.
	/// </summary>
	public class CmdArgsParser
	{
		readonly List<string> m_names = new List<string>();
		readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

		public CmdArgsParser(string[] args)
		{
			string last = null;
			foreach (string arg in args)
			{
				if (arg.StartsWith("-", StringComparison.Ordinal))
				{
					int eq = arg.IndexOf('=');
					string name = eq > 0 ? arg.Substring(0, eq) : arg;
					add(name, eq > 0 ? arg.Substring(eq + 1) : null);
					last = eq > 0 ? null : name;
				}
				else if (last != null)
				{
					m_values[last] = arg;
					last = null;
				}
			}
		}

		void add(string name, string value)
		{
			if (!m_values.ContainsKey(name))
				m_names.Add(name);
			m_values[name] = value;
		}

		/// <summary>The name of the index-th option, or null.</summary>
		public string this[int index]
		{
			get { return index >= 0 && index < m_names.Count ? m_names[index] : null; }
		}

		/// <summary>The value of an option, or null when it is absent or has no value.</summary>
		public string this[string name]
		{
			get
			{
				string value;
				return m_values.TryGetValue(name, out value) ? value : null;
			}
		}

		public bool Contains(string name)
		{
			return m_values.ContainsKey(name);
		}

		public IEnumerable<string> Names
		{
			get { return m_names; }
		}
	}
}

/*
 * Produces names that are unique, ignoring case, against every name it has returned or was seeded
 * with. Each name is cut to MaxLength, and on a collision a numbered suffix is appended in place
 * of the tail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HelmMigrator.Helm3Dumpers
{
	class UniqueNamesGenerator
	{
		public const string DefaultSuffixFormat = "_{0}";
		
		string suffixFormat;
		Set<string> names;

		public UniqueNamesGenerator(string suffixFormat, int maxLength)
		{
			this.suffixFormat = suffixFormat;
			MaxLength = maxLength;
			names = new Set<string>();
		}

		public UniqueNamesGenerator(int maxLength) : this(DefaultSuffixFormat, maxLength)
		{
		}
		
		public UniqueNamesGenerator(string suffixFormat, int maxLength, IEnumerable<string> names)
		{
			this.suffixFormat = suffixFormat;
			MaxLength = maxLength;
			// Seed names are lowercased because every lookup and Add uses lowercase forms.
			this.names = new Set<string>(names.Select(name => name.ToLower()));
		}

		public UniqueNamesGenerator(int maxLength, IEnumerable<string> names)
			: this(DefaultSuffixFormat, maxLength, names)
		{
		}

		/// <summary>
		/// Example: MaxLength 5, base "abcdefg", with "abcde" taken. The first try "abcde"
		/// collides, so suffix becomes 2. That gives "_2", so the base is cut to 3 characters:
		/// "abc_2". The first suffix tried is therefore 2, never 1.
		/// </summary>
		public string Generate(string baseName)
		{
			string newName = baseName.Substring(0, Math.Min(baseName.Length, MaxLength));
			int suffix = 1;
			
			while (names.Contains(newName.ToLower()))
			{
				++suffix;
				string suffixStr = string.Format(suffixFormat, suffix);
				newName = baseName.Substring(0, Math.Min(baseName.Length, MaxLength - suffixStr.Length)) + suffixStr;
			}
			
			names.Add(newName.ToLower());
			return newName;
		}
		
		public int MaxLength { get; private set; }
	}
}

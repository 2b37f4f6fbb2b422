using System;
using System.Configuration;
using System.IO;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Folders of the install and of the current dump. Relative settings are taken from the install folder.
	/// </summary>
	public static class MigratorConfig
	{
		static string s_logsDirectory;
		static string s_configsDirectory;
		static string s_dumpName;

		/// <summary>The folder that holds the core library, the programs and the plug-ins.</summary>
		public static string PMMInstallDir
		{
			get { return Path.GetDirectoryName(typeof(MigratorConfig).Assembly.Location); }
		}

		/// <summary>Becomes the process's current directory.</summary>
		public static string WorkDirectory
		{
			set
			{
				if (Directory.Exists(value))
					Environment.CurrentDirectory = value;
			}
		}

		public static string LogsDirectory
		{
			get { return s_logsDirectory ?? fromSetting("LogsDirectory", "logs"); }
			set { s_logsDirectory = value; }
		}

		/// <summary>The folder that holds one config folder per dump.</summary>
		public static string ConfigsDirectory
		{
			get { return s_configsDirectory ?? fromSetting("ConfigsDirectory", "dumps"); }
			set { s_configsDirectory = value; }
		}

		public static string DumpName
		{
			get { return s_dumpName ?? "Main"; }
			set { s_dumpName = value; }
		}

		public static string LocaleDirectory
		{
			get { return fromSetting("LocaleDirectory", "locale"); }
		}

		/// <summary>The destination panel's converters.</summary>
		public static string ZalnotorBinDir
		{
			get { return fromSetting("ZalnotorBinDir", "converters"); }
		}

		/// <summary>The config folder of the current dump.</summary>
		public static string DumpConfigDirectory
		{
			get { return Path.Combine(ConfigsDirectory, DumpName); }
		}

		static string fromSetting(string key, string defaultValue)
		{
			string value = null;
			try
			{
				value = ConfigurationManager.AppSettings[key];
			}
			catch (ConfigurationErrorsException)
			{
			}
			if (string.IsNullOrEmpty(value))
				value = defaultValue;
			return Path.IsPathRooted(value) ? value : Path.Combine(PMMInstallDir, value);
		}
	}
}

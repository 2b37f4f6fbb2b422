// Stand-in for the destination panel's converter pre9-backup-convert.exe (an outside program),
// as LegacyPfWTransformer runs it:
//   --source="<dir>/psaDump.zip" --destination="<dir>" --migration-mode --hook="<hook command line>"
// It takes the legacy XML out of the zip, runs the hook command line with $source$ (that XML)
// and $destination$ (the hook's result) filled in, converts the result to a 9.0 dump (the legacy
// root's content under <migration-dump dump-version="9.0">) written as <destination>/<zip name>.xml,
// and prints "Created dump: <file>". On failure: a message on stdout and exit 1.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace Pre9BackupConvert
{
	static class Program
	{
		static int Main(string[] args)
		{
			// --name=value or a bare --name; a value keeps its inner quotes.
			Dictionary<string, string> options = new Dictionary<string, string>();
			foreach (string arg in args)
			{
				int eq = arg.IndexOf('=');
				options[eq > 0 ? arg.Substring(0, eq) : arg] = eq > 0 ? arg.Substring(eq + 1) : "";
			}
			string source, destination, hook;
			options.TryGetValue("--hook", out hook);
			if (!options.TryGetValue("--source", out source) || !options.TryGetValue("--destination", out destination))
			{
				Console.WriteLine("Usage: pre9-backup-convert --source=<psaDump.zip> --destination=<folder> [--migration-mode] [--hook=<command line>]");
				return 1;
			}
			string work = Path.Combine(Path.GetTempPath(), "pre9-backup-convert-" + Guid.NewGuid().ToString("N"));
			try
			{
				Directory.CreateDirectory(work);
				string legacyXml = Path.Combine(work, "legacy.xml");
				using (Stream zipFile = File.OpenRead(source))
				using (ZipArchive zip = new ZipArchive(zipFile))
				{
					ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
					if (entry == null)
						throw new InvalidDataException(string.Format("No XML dump in {0}", source));
					using (Stream input = entry.Open())
					using (Stream output = File.Create(legacyXml))
						input.CopyTo(output);
				}
				string selectedXml = legacyXml;
				if (hook != null)
				{
					selectedXml = Path.Combine(work, "selected.xml");
					runHook(hook.Replace("$source$", legacyXml).Replace("$destination$", selectedXml));
				}

				XmlDocument legacy = new XmlDocument();
				legacy.Load(selectedXml);
				XmlDocument dump = new XmlDocument();
				XmlElement root = (XmlElement)dump.AppendChild(dump.CreateElement("migration-dump"));
				root.SetAttribute("dump-version", "9.0");
				foreach (XmlNode node in legacy.DocumentElement.ChildNodes)
					root.AppendChild(dump.ImportNode(node, true));
				Directory.CreateDirectory(destination);
				string result = Path.Combine(destination, Path.GetFileNameWithoutExtension(source) + ".xml");
				dump.Save(result);
				Console.WriteLine("Created dump: {0}", result);
				return 0;
			}
			catch (Exception e)
			{
				Console.WriteLine("Unable to convert {0}: {1}", source, e.Message);
				return 1;
			}
			finally
			{
				if (Directory.Exists(work))
					Directory.Delete(work, true);
			}
		}

		/// <summary>Runs "\"exe\" arguments" without a shell and waits for it.</summary>
		static void runHook(string commandLine)
		{
			commandLine = commandLine.Trim();
			int split = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) + 1 : commandLine.IndexOf(' ');
			if (split <= 0)
				split = commandLine.Length;
			ProcessStartInfo psi = new ProcessStartInfo(commandLine.Substring(0, split).Trim('"'), commandLine.Substring(split).Trim());
			psi.UseShellExecute = false;
			psi.RedirectStandardError = true;
			using (Process process = Process.Start(psi))
			{
				string errors = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new ApplicationException(string.Format("the migration hook exited with code {0}: {1}", process.ExitCode, errors.Trim()));
			}
		}
	}
}

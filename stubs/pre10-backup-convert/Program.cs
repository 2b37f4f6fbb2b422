// Stand-in for the destination panel's converter pre10-backup-convert.exe (an outside program),
// as NorneBex runs it: --convert -source "<dump xml>" -destination "<folder>".
// It loads the dump, stamps the destination's dump version on the root element and writes
// <destination>/<source file name>; exit 0. A missing argument, a missing or unreadable
// source, or one that is not a migration dump: a message on stderr and exit 1.
using System;
using System.IO;
using System.Xml;

namespace Pre10BackupConvert
{
	static class Program
	{
		// The dump version of the destination panel (the newest one the code names, Helm3ShallowDumper's).
		const string c_targetDumpVersion = "12.5";

		static int Main(string[] args)
		{
			string source = null, destination = null;
			bool convert = false;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--convert")
					convert = true;
				else if (args[i] == "-source" && i + 1 < args.Length)
					source = args[++i];
				else if (args[i] == "-destination" && i + 1 < args.Length)
					destination = args[++i];
			}
			if (!convert || source == null || destination == null)
			{
				Console.Error.WriteLine("Usage: pre10-backup-convert --convert -source <dump xml> -destination <folder>");
				return 1;
			}
			try
			{
				XmlDocument dump = new XmlDocument();
				dump.Load(source);
				if (dump.DocumentElement.Name != "migration-dump")
					throw new InvalidDataException("the file is not a migration dump");
				dump.DocumentElement.SetAttribute("dump-version", c_targetDumpVersion);
				Directory.CreateDirectory(destination);
				string result = Path.Combine(destination, Path.GetFileName(source));
				dump.Save(result);
				Console.WriteLine("Converted dump: {0}", result);
				return 0;
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Unable to convert {0}: {1}", source, e.Message);
				return 1;
			}
		}
	}
}

/*
 * Reads command-line options, deserializes the dump description from "dump.data" in the dump
 * directory, and hands it with the legacy and result XML paths to LegacyDumpPreprocessor. Its
 * constructor checks the paths, loads the selected clients and domains, and deletes an existing
 * result file before Run writes the filtered XML.
 */
using System.IO;
using ForeignMigratorCore;

namespace pre9_backup_convert_migration_hook
{
    class Program
    {
        static void Main(string[] args)
        {
            CmdArgsParser argParser = new CmdArgsParser(args);
            string dumpDir = argParser["--dump-directory"];
            string xmlLegacyDump = argParser["--dump-xml"];
            string xmlResult = argParser["--result-xml"];

            // reading dump description
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            DumpDescription dumpDesc;

            using (FileStream dumpDescFile = new FileStream(Path.Combine(dumpDir, "dump.data"),
                                                            FileMode.Open, FileAccess.Read,
                                                            FileShare.Inheritable))
            {
                dumpDesc = (DumpDescription) formatter.Deserialize(dumpDescFile);
            }

            // If nothing was selected, Run copies the legacy XML unchanged.
            LegacyDumpPreprocessor pp = new LegacyDumpPreprocessor(dumpDesc,
                                                                   xmlLegacyDump, xmlResult);
            pp.Run();
        }
    }
}

/*
 * Drives a Helm 3 dump. Initialize stamps the format ID, version and dump file name onto a
 * DumpDescription. Dump then fills a MigrationDump with the server and admin trees and serializes
 * it into the remote dump directory. Every exception raised while collecting data becomes a
 * FatalErrorException, which leads to a migration.result error file and an empty dump. Any failure
 * after that deletes the whole dump directory and is rethrown. DumpReport runs only the collection
 * step, to obtain the compatibility report.
 */
using System;
using System.IO;
using System.Xml;
using ForeignMigratorCore;
using psadumpschema;
using psadumpagent;
using Types = psadumpschema.Types;
using System.Management;
using Microsoft.Win32;
using HelmMigrator;
using HelmMigrator.Compatibility;
using HelmMigrator.Helm3Dumpers;

namespace HelmMigrator
{
	/// <summary>
	/// Driver for dumping Helm 3.x objects for migration.
	/// </summary>
	public sealed class Helm3Dumper
	{
		private Helm3Dumper(DumpDescription dumpDesc, string selectedObjects)
		{
			m_dumpDesc = dumpDesc;
			m_selectedObjects = selectedObjects;
			m_dump = new MigrationDump();
			m_dump.DumpInfo = GenerateDumpInfo();
			m_dump.AgentName = typeof(Helm3Agent).Name;
			// ToString(2) keeps only major and minor, giving "11.6".
			m_dump.DumpVersion = DumpFormatVersion.ToString(2);
			m_dump.DumpFormat = DumpFormatName;
			m_dump.contentIncluded = new Types.CBoolean(false);
		}

		public static void Initialize(DumpDescription dumpDesc)
		{
			dumpDesc.m_FormatID = Helm3Dumper.DumpFormatID;
			dumpDesc.m_FormatVersion = Helm3Dumper.DumpFormatVersion;
			dumpDesc.m_LocalNativeDumpFileName = MigrationDumpSerializer.DumpName;
		}

		public static bool Dump(DumpDescription dumpDesc, string selectedObjects)
		{
			if(dumpDesc == null)
			{
				throw new ArgumentNullException("dumpDesc");
			}

			Helm3Dumper dumper = new Helm3Dumper(dumpDesc, selectedObjects);
			FileNameStructureCreator fnc = new FileNameStructureCreator("", "");
			try
			{
				try
				{
					// The private Dump turns every exception into FatalErrorException, so
					// data-collection failures always take this path; the outer catch handles
					// failures while reporting or saving.
					dumper.Dump(fnc);
				}
				catch(FatalErrorException fe)
				{
					dumper.ReportFatalError(fe.Message);
					dumper.SaveEmpty();
					return false;
				}
				dumper.Save(fnc);
				return true;
			}
			catch
			{
				// Abort removes the directory recursively, including any migration.result just
				// written.
				dumper.Abort();
				throw;
			}
		}

		public static Compatibility.Report DumpReport()
		{
			// Save, ReportFatalError and Abort are not reached here, so the null description never
			// supplies a directory.
			Helm3Dumper dumper = new Helm3Dumper(null, null);
			return dumper.Dump(new FileNameStructureCreator("", "")).Report;
		}

		#region Private methods

		private AdminContext Dump(FileNameStructureCreator fsCreator)
		{
			try
			{
				AdminContext dumpContext = new AdminContext(m_dumpDesc, m_selectedObjects);

				Server server = ServerDumper.Dump(dumpContext, fsCreator);
				Admin admin = AdminDumper.Dump(dumpContext, fsCreator);

				// Both trees are assigned only after both dumpers return, so after a fatal error
				// m_dump holds neither.
				m_dump.server = server;
				m_dump.admin = admin;
				return dumpContext;
			}
			catch (Compatibility.FatalErrorException)
			{
				// Exceptions that are already fatal pass through unchanged instead of being
				// wrapped a second time.
				throw;
			}
			catch (Exception ex)
			{
				throw new Compatibility.FatalErrorException(ex);
			}
		}

		private void SaveEmpty()
		{
			// Gives the dump an Admin built from two empty strings before the normal Save runs;
			// server stays unset.
			m_dump.admin = new psadumpschema.Admin("", "");

			Save(new FileNameStructureCreator("", ""));
		}

		private void Save(FileNameStructureCreator fsCreator)
		{
			// CreateDirectory does nothing when the folder exists, so Save can follow
			// ReportFatalError on the same directory.
			Directory.CreateDirectory(m_dumpDesc.m_RemoteNativeDumpDirectory);

			IDumpSerializer serializer;
			DumpParams dump_params = new DumpParams();
			dump_params.m_sessionPath = m_dumpDesc.m_RemoteNativeDumpDirectory;

			serializer = new MigrationDumpSerializer(new HelmDumpEnv(dump_params), m_dump, dump_params,
			     fsCreator);		

			serializer.Serialize();
		}

		private void ReportFatalError(string fatalError)
		{
			Directory.CreateDirectory(m_dumpDesc.m_RemoteNativeDumpDirectory);
			string resultFile = Path.Combine(m_dumpDesc.m_RemoteNativeDumpDirectory, "migration.result");
			using (StreamWriter resultWriter = new StreamWriter(resultFile))
			{
				XmlTextWriter xmlWriter = new XmlTextWriter(resultWriter);
				xmlWriter.Formatting = Formatting.Indented;
				xmlWriter.WriteStartDocument();
				xmlWriter.WriteStartElement("execution-result");
				xmlWriter.WriteAttributeString("status", "error");

				xmlWriter.WriteStartElement("object");
				xmlWriter.WriteAttributeString("name", "Helm 3");
				xmlWriter.WriteAttributeString("type", "FatalError");

				xmlWriter.WriteStartElement("message");
				xmlWriter.WriteAttributeString("code", "FatalError");
				xmlWriter.WriteAttributeString("severity", "error");

				xmlWriter.WriteStartElement("description");
				xmlWriter.WriteString(fatalError);
				xmlWriter.WriteEndElement();

				xmlWriter.WriteEndElement(); //End of message
				xmlWriter.WriteEndElement(); //End of object
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndDocument();
				// Flush moves the buffered XML into the StreamWriter before the using block
				// disposes it.
				xmlWriter.Flush();
			}
		}

		private void Abort()
		{
			System.IO.Directory.Delete(m_dumpDesc.m_RemoteNativeDumpDirectory, true);
		}

		private static DumpInfo GenerateDumpInfo()
		{
			DumpInfo dump_info = new DumpInfo();

			dump_info.OsDescription = new OsDescription();
			// The OS type is always recorded as WINNT; only the version string comes from the
			// running machine.
			dump_info.OsDescription.type = new Types.OsDescriptionEntity(psadumpschema.Types.OsDescription.WINNT);
			dump_info.OsDescription.version = Environment.OSVersion.VersionString;

			dump_info.HostDescription = new HostDescription();
			dump_info.HostDescription.NetbiosName = Environment.MachineName;

			return dump_info;
		}
		#endregion

		private ForeignMigratorCore.DumpDescription m_dumpDesc;
		private string m_selectedObjects;
		private MigrationDump m_dump;
		private static readonly Version DumpFormatVersion = new Version(11, 6);
		private const string DumpFormatID = "{34DF212F-46BB-4ac1-B562-3522B9E9EE03}";
		private const string DumpFormatName = "panel";
	}
}

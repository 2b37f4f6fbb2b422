/*
 * Tests LegacyPfWTransformer.Transformer on a legacy dump built in a temp folder: a zipped
 * dump.xml in dump/ and a serialized DumpDescription beside that folder. TransformDump must cut
 * the dump down to the selection, pass it on so that it ends in the next format, and point the
 * description at the result. Accounts info must parse and convert to the native selection, a
 * different format id must be refused by every entry point, and converter failures must surface as
 * ApplicationException messages. Those failure cases run in a separate AppDomain so that the
 * transformer reads an edited copy of the installed configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using ForeignMigratorCore;
using LegacyPfWTransformer;
using Xunit;

namespace MigrmngTests
{
	/// <summary>
	/// LegacyPfWTransformer on a legacy dump: the converter stand-in (out/converters) runs the real
	/// hook, then NorneBex; account info goes through the legacy platform's style sheets.
	/// </summary>
	public class LegacyTransformTests : IDisposable
	{
		/// <summary>
		/// c_format is the id the transformer accepts. c_nextFormat is the id it leaves on the
		/// description after the transform, and it is also the id the rejection test feeds in.
		/// </summary>
		const string c_format = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}";
		const string c_nextFormat = "{34DF212F-46BB-4ac1-B562-3522B9E9EE03}";
		// The legacy dump and quick info: clients by login with their names, each with its domains by display name.
		const string c_legacy = "<psa-dump version=\"8.6\"><clients>"
			+ "<client login=\"alice\"><name>Alice Smith</name><domain displayName=\"a.example\"><hosting ip=\"10.0.0.1\" /></domain><domain displayName=\"b.example\" /></client>"
			+ "<client login=\"bob\"><name>Bob Jones</name><domain displayName=\"c.example\" /></client>"
			+ "</clients></psa-dump>";
		/// <summary>
		/// The selection names one client and only one of that client's two domains. The expected
		/// result keeps just that domain, so domains are filtered on their own and not taken along
		/// with their client.
		/// </summary>
		const string c_selection = "<migration-objects-list><client><name>alice</name></client><domain><name>a.example</name></domain></migration-objects-list>";

		/// <summary>
		/// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
		/// deletes that folder recursively.
		/// </summary>
		readonly string m_dir = Install.NewTempDir();

		public void Dispose()
		{
			Directory.Delete(m_dir, true);
		}

		/// <summary>As the manager leaves it before the transform: psaDump.zip in dump/, dump.data beside that folder.</summary>
		DumpDescription legacyDump()
		{
			// The quick info is the same XML as the zipped dump, so the accounts lists and the
			// transformed dump come from one source.
			DumpDescription desc = new DumpDescription
			{
				m_FormatID = c_format, m_FormatVersion = new Version(8, 6), m_SourcePlatformID = "{5C6A2A7E-4C1B-4F3E-9D7A-2B8E1F0C3D41}",
				m_LocalNativeDumpDirectory = Path.Combine(m_dir, "dump"), m_LocalNativeDumpFileName = "psaDump.zip",
				m_LocalTransformedDumpDirectory = Path.Combine(m_dir, "transformed"),
				m_MigrationParameters = new MigrationParameters(), m_NativeQuickInfo = c_legacy, m_AccountsInfo = c_selection
			};
			Directory.CreateDirectory(desc.m_LocalNativeDumpDirectory);
			Directory.CreateDirectory(desc.m_LocalTransformedDumpDirectory);
			// The nested usings dispose the writer before the archive, so the entry's data is
			// flushed before the zip is closed.
			using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(desc.m_LocalNativeDumpDirectory, "psaDump.zip")), ZipArchiveMode.Create))
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry("dump.xml").Open()))
				writer.Write(c_legacy);
			// dump.data goes into m_dir, the parent of dump/, which is the place where
			// MigrMng90.download writes it.
			using (FileStream file = File.Create(Path.Combine(m_dir, "dump.data")))
				new BinaryFormatter().Serialize(file, desc);
			return desc;
		}

		static string[] values(XmlDocument doc, string xpath)
		{
			// XmlNode.Value gives the text for attribute and text nodes, which are the only kinds
			// these XPaths select; an element would give null.
			return doc.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToArray();
		}

		[Fact]
		public void TransformDump_KeepsTheSelectionAndHandsOnToNorneBex()
		{
			DumpDescription desc = legacyDump();
			new Transformer().TransformDump(desc);

			string result = Path.Combine(m_dir, "transformed", "psaDump.xml");
			Assert.Equal(c_nextFormat, desc.m_FormatID);
			// After the transform, both directory fields name transformed/, and the file name
			// becomes psaDump.xml.
			Assert.Equal(desc.m_LocalNativeDumpDirectory, desc.m_LocalTransformedDumpDirectory);
			Assert.Equal(result, Path.Combine(desc.m_LocalTransformedDumpDirectory, desc.m_LocalTransformedDumpFileName));
			XmlDocument doc = new XmlDocument();
			doc.Load(result);
			// The 12.5 version is the one the NorneBex conversion produces in NorneBexTests, which
			// shows that the dump went through that step.
			Assert.Equal("12.5", doc.DocumentElement.GetAttribute("dump-version"));
			Assert.Equal(new[] { "alice" }, values(doc, "//client/@login"));
			Assert.Equal(new[] { "Alice Smith" }, values(doc, "//client/name/text()"));
			// The client outside the selection must be gone entirely, not merely left unselected.
			Assert.DoesNotContain("Bob", doc.OuterXml);
			Assert.Equal(new[] { "a.example" }, values(doc, "//domain/@displayName"));
			Assert.Equal(new[] { "10.0.0.1" }, values(doc, "//domain/hosting/@ip"));
		}

		[Fact]
		public void AccountsInfo_GoesThroughThePlatformStyleSheets()
		{
			DumpDescription desc = legacyDump();
			Dictionary<string, object> options;
			string[] resellers, clients, domains;
			// The returned client and domain lists follow the order of the dump, with the domains
			// of all clients in one flat list.
			Assert.True(QuickInfo.parseQuickInfo(new Transformer().GetAccountsInfo(desc), out options, out resellers, out clients, out domains));
			Assert.Equal(new[] { "alice", "bob" }, clients);
			Assert.Equal(new[] { "a.example", "b.example", "c.example" }, domains);

			XmlDocument native = new XmlDocument();
			native.LoadXml(new Transformer().AccountsInfoToNativeFormat(desc));
			// Only the root element changes, from migration-objects-list to selection; the
			// children and their order stay as given.
			Assert.Equal("<selection><client><name>alice</name></client><domain><name>a.example</name></domain></selection>", native.DocumentElement.OuterXml);
		}

		[Theory]
		[InlineData("TransformDump")]
		[InlineData("GetAccountsInfo")]
		[InlineData("AccountsInfoToNativeFormat")]
		public void WrongFormatId_IsRejected(string method)
		{
			DumpDescription desc = legacyDump();
			desc.m_FormatID = c_nextFormat;
			Transformer transformer = new Transformer();
			// The default arm covers AccountsInfoToNativeFormat, so each InlineData name maps to
			// exactly one call.
			Action call = method switch
			{
				"TransformDump" => () => transformer.TransformDump(desc),
				"GetAccountsInfo" => () => transformer.GetAccountsInfo(desc),
				_ => () => transformer.AccountsInfoToNativeFormat(desc)
			};
			ArgumentException e = Assert.Throws<ArgumentException>(call);
			// StartsWith lets the exception add text after the id.
			Assert.StartsWith("Unknown dump format ID " + c_nextFormat, e.Message);
		}

		[Theory]
		[InlineData(false, "Unable to convert dump to Zalnotor 9 format: Unable to convert ")] // psaDump.zip is no zip: the converter's message
		[InlineData(true, "Unable to convert dump to Zalnotor 9 format: Could not get output file name from: ")] // a converter that prints nothing
		public void ConverterFailure_GivesTheTransformerMessage(bool silentConverter, string message)
		{
			DumpDescription desc = legacyDump();
			string binDir = Path.Combine(Install.Dir, "converters");
			if (silentConverter)
			{
				// The silent converter gets a folder of its own under the expected executable
				// name, which leaves the installed converters untouched; copying /bin/true needs a
				// Unix host.
				binDir = Path.Combine(m_dir, "bin");
				Directory.CreateDirectory(binDir);
				File.Copy("/bin/true", Path.Combine(binDir, "pre9-backup-convert.exe"));
			}
			else
				File.WriteAllText(Path.Combine(desc.m_LocalNativeDumpDirectory, "psaDump.zip"), "not a zip");
			Assert.StartsWith(message, transformWith(binDir, desc));
		}

		/// <summary>
		/// Runs TransformDump in an application domain whose configuration (a copy of the
		/// program's) names binDir as ZalnotorBinDir; returns the ApplicationException's message.
		/// </summary>
		string transformWith(string binDir, DumpDescription desc)
		{
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(Install.Dir, "migrmng.exe.config"));
			((XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='ZalnotorBinDir']")).SetAttribute("value", binDir);
			string configFile = Path.Combine(m_dir, "migrmng.exe.config");
			config.Save(configFile);
			// With ApplicationBase set to the install folder, the domain loads the program's
			// assemblies, and through ConfigurationFile its configuration reads give binDir.
			AppDomain domain = AppDomain.CreateDomain("converter", null, new AppDomainSetup { ApplicationBase = Install.Dir, ConfigurationFile = configFile });
			try
			{
				domain.SetData("desc", desc);
				// DoCallBack runs the static transformInDomain inside the new domain, and the
				// description reaches it through the domain's data slot.
				domain.DoCallBack(transformInDomain);
				// The slot stays null when no ApplicationException was thrown, and the caller's
				// StartsWith then fails.
				return (string)domain.GetData("error");
			}
			finally
			{
				// The domain is unloaded in finally, so a failing call does not leave it loaded.
				AppDomain.Unload(domain);
			}
		}

		static void transformInDomain()
		{
			try
			{
				new Transformer().TransformDump((DumpDescription)AppDomain.CurrentDomain.GetData("desc"));
			}
			catch (ApplicationException e)
			{
				// Only ApplicationException is caught. Any other exception reaches the test
				// through DoCallBack and fails it there.
				AppDomain.CurrentDomain.SetData("error", e.Message);
			}
		}
	}
}

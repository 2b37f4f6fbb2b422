/*
 * Runs NorneBex.Transformer on a dump written straight into a temp folder. A valid dump is
 * converted in place, and the transformed fields of the description name the same folder and file.
 * A missing or unparsable file fails with one fixed ApplicationException message.
 */
using System;
using System.IO;
using System.Xml;
using ForeignMigratorCore;
using Xunit;

namespace MigrmngTests
{
	/// <summary>NorneBex runs the destination's converter (out/converters/pre10-backup-convert.exe) on a dump in place.</summary>
	public class NorneBexTests : IDisposable
	{
		readonly string m_dir = Install.NewTempDir();

		public void Dispose()
		{
			Directory.Delete(m_dir, true);
		}

		DumpDescription dump(string content)
		{
			// A null content writes no file, which gives the missing-source case.
			if (content != null)
				File.WriteAllText(Path.Combine(m_dir, "dump.xml"), content);
			// This is the format id that LegacyTransformTests expects LegacyPfWTransformer to hand
			// on.
			return new DumpDescription { m_FormatID = "{34DF212F-46BB-4ac1-B562-3522B9E9EE03}", m_FormatVersion = new Version(9, 0, 0), m_LocalNativeDumpDirectory = m_dir, m_LocalNativeDumpFileName = "dump.xml" };
		}

		[Fact]
		public void TransformDump_ConvertsTheDumpInPlace()
		{
			DumpDescription desc = dump("<migration-dump dump-version=\"11.6\"><admin /></migration-dump>");
			new NorneBex.Transformer().TransformDump(desc);

			Assert.Equal(m_dir, desc.m_LocalTransformedDumpDirectory);
			Assert.Equal("dump.xml", desc.m_LocalTransformedDumpFileName);
			XmlDocument result = new XmlDocument();
			result.Load(Path.Combine(m_dir, "dump.xml"));
			// The converter raises dump-version from 11.6 to 12.5 and keeps the dump's elements,
			// such as admin.
			Assert.Equal("12.5", result.DocumentElement.GetAttribute("dump-version"));
			Assert.NotNull(result.SelectSingleNode("/migration-dump/admin"));
		}

		[Theory]
		[InlineData(null)]
		[InlineData("not a dump")]
		public void TransformDump_MissingOrUnreadableSource_Fails(string content)
		{
			DumpDescription desc = dump(content);
			ApplicationException e = Assert.Throws<ApplicationException>(() => new NorneBex.Transformer().TransformDump(desc));
			Assert.Equal("Unable to convert dump to last Panel format", e.Message);
		}
	}
}

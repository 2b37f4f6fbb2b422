/*
 * Calls ForeignMigratorCore classes inside the test process, without running migrmng. The tests
 * cover argument parsing, message lookup, platform and transformer lookup from configuration, and
 * parsing of the selection XML. Each test uses fixed inputs plus the test process's own
 * configuration and locale directory.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using Xunit;

namespace MigrmngTests
{
	/// <summary>The rules of the core library that the commands rest on.</summary>
	public class CoreTests
	{
		[Fact]
		public void CmdArgsParserReadsBothOptionForms()
		{
			// Options come either as --name=value or as --name followed by a separate value, and
			// only the first '=' splits, so --value=a=b gives "a=b". parser[i] returns the raw
			// argument at position i and null past the end, as parser[9] is for these six
			// arguments.
			CmdArgsParser parser = new CmdArgsParser(new[] { "--select-platform", "--platform={ID}", "--session-path", "/s", "--nodownload", "--value=a=b" });
			Assert.Equal("--select-platform", parser[0]);
			Assert.Equal("--session-path", parser[2]);
			Assert.Null(parser[9]);
			Assert.Equal("{ID}", parser["--platform"]);
			Assert.Equal("/s", parser["--session-path"]);
			Assert.Equal("a=b", parser["--value"]);
			Assert.True(parser.Contains("--nodownload"));
			Assert.Null(parser["--nodownload"]);
			Assert.False(parser.Contains("--missing"));
			Assert.Null(parser["--missing"]);
			Assert.Equal(new[] { "--select-platform", "--platform", "--session-path", "--nodownload", "--value" }, parser.Names);
		}

		[Fact]
		public void TranslatorFormatsKnownKeysAndNeedsItsFile()
		{
			NewTranslator translator = new NewTranslator(MigratorConfig.LocaleDirectory, "PsaMigrMng90");
			// Format fills the message's placeholders from its arguments. An unknown key comes
			// back as the key itself, while a missing module file fails at construction with
			// FileNotFoundException.
			Assert.Equal("No dump transformer is installed for the dump format F (version 1.0).", translator.Format("ERR_UNABLE_FIND_TRANSFORMER", "F", new Version(1, 0)));
			Assert.Equal("NO_SUCH_KEY", translator.GetString("NO_SUCH_KEY"));
			Assert.Throws<FileNotFoundException>(() => new NewTranslator(MigratorConfig.LocaleDirectory, "NoSuchModule"));
		}

		[Fact]
		public void PlatformsComeFromTheConfigurationSection()
		{
			// The platform is found from a lower-case id. An unknown id gives null here but throws
			// ArgumentException from GetPlatformDirectoryByID.
			IMigratorPlatform helm = MigratorPlatformsManager.GetPlatformByID("{e2f787bc-6863-4496-9a59-9e4d68a7fea3}");
			Assert.Equal(new Version(9, 0), helm.AgentVersion);
			Assert.Null(MigratorPlatformsManager.GetPlatformByID("{00000000-0000-0000-0000-000000000000}"));
			Assert.Equal(Path.Combine(MigratorConfig.PMMInstallDir, "platforms/Helm3"), MigratorPlatformsManager.GetPlatformDirectoryByID(helm.PlatformID));
			Assert.Throws<ArgumentException>(() => MigratorPlatformsManager.GetPlatformDirectoryByID("{00000000-0000-0000-0000-000000000000}"));
		}

		[Fact]
		public void TransformerIsFoundByFormatWhateverItsVersion()
		{
			Assert.IsType<NorneBex.Transformer>(MigratorTransformersManager.GetTransformer("{34DF212F-46BB-4ac1-B562-3522B9E9EE03}", new Version(11, 6)));
			Assert.IsType<LegacyPfWTransformer.Transformer>(MigratorTransformersManager.GetTransformer("{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}", null));
			// Transformers match by format id with any version, null included, but the same id in
			// lower case finds nothing.
			Assert.Null(MigratorTransformersManager.GetTransformer("{34df212f-46bb-4ac1-b562-3522b9e9ee03}", null));
		}

		[Fact]
		public void QuickInfoSelection()
		{
			// filter becomes a QuickInfoBackupFilter in options, and the empty server element
			// appears as a key. Clients nested under a reseller still land in clients. A different
			// root element, or text that is not XML, gives false rather than an exception.
			Assert.True(QuickInfo.parseQuickInfo("<migration-objects-list filter=\"mail_only\"><reseller><name>r</name><clients><client><name>c</name></client></clients></reseller><server/></migration-objects-list>",
				out var options, out var resellers, out var clients, out var domains));
			Assert.Equal(new[] { "r" }, resellers);
			Assert.Equal(new[] { "c" }, clients);
			Assert.Empty(domains);
			Assert.Equal(QuickInfoBackupFilter.mail_only, options["filter"]);
			Assert.True(options.ContainsKey("server"));
			Assert.False(QuickInfo.parseQuickInfo("<other/>", out options, out resellers, out clients, out domains));
			Assert.False(QuickInfo.parseQuickInfo("not xml", out options, out resellers, out clients, out domains));
		}
	}
}

/*
 * Runs the installed migrmng.exe, and once pre9-backup-convert-migration-hook.exe, as separate
 * processes through Install.Exec or Install.Start. Each test then checks exit codes, standard
 * output, the log and the files left behind. Most commands are pointed into the test's own
 * temporary folder with --logs-directory, --session-path or --dump-directory, so the sessions,
 * dumps and results of different tests stay apart. The help test instead reads Migration.log from
 * the logs folder of the install directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using ForeignMigratorCore;
using Xunit;

namespace MigrmngTests
{
	/// <summary>migrmng's local commands, run as the README starts the program.</summary>
	public class AppTests
	{
		/// <summary>
		/// xUnit builds a new AppTests for every test, so each test gets a fresh folder.
		/// </summary>
		readonly string m_dir = Install.NewTempDir();

		[Theory]
		[InlineData(new string[0], "migrmng was called without arguments")]
		[InlineData(new[] { "--help" }, "migrmng was called in --help mode")]
		[InlineData(new[] { "-h" }, "migrmng was called in -h mode")]
		public void HelpExitsWithZeroAndWritesTheLog(string[] args, string logged)
		{
			// No --logs-directory is given, so the log is read from the install directory; the
			// expected line shows which of the three help forms ran.
			Run run = Install.Exec("migrmng.exe", args);
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("--deploy-scout", run.Stdout);
			Assert.Contains("--backup", run.Stdout);
			Assert.Contains(logged, File.ReadAllText(Path.Combine(Install.Dir, "logs", "Migration.log")));
		}

		[Fact]
		public void GetPlatformsListsHelm3()
		{
			Run run = Install.Exec("migrmng.exe", "--get-platforms", "--logs-directory=" + m_dir);
			Assert.Equal(0, run.ExitCode);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(run.Stdout);
			// The platform element is selected by its id child and its name is read. If the id is
			// absent, SelectSingleNode returns null, and the test ends in a NullReferenceException
			// rather than a failed assertion.
			Assert.Equal("Helm 3", doc.SelectSingleNode("/platformslist/platform[id='{E2F787BC-6863-4496-9A59-9E4D68A7FEA3}']/name").InnerText);
		}

		[Fact]
		public void UnknownCommandExitsWithMinusOneAndSavesTheResult()
		{
			Run run = Install.Exec("migrmng.exe", "--bogus", "--logs-directory=" + m_dir);
			// The process exit code is 255, while the saved result records code "-1"; both are
			// checked.
			Assert.Equal(255, run.ExitCode);
			Assert.Contains("Unexpected command in migrmng: --bogus", run.Stdout);
			XmlDocument result = new XmlDocument();
			// The result file is read from the folder named by --logs-directory.
			result.Load(Path.Combine(m_dir, Result.FileName));
			Assert.Equal("-1", result.DocumentElement.GetAttribute("code"));
		}

		[Fact]
		public void RelativeDumpDirectoryIsAnError()
		{
			Run run = Install.Exec("migrmng.exe", "--get-platforms", "--dump-directory=relative/path");
			Assert.Equal((int)MigratorExitCodes.Error, run.ExitCode);
			Assert.Contains("The dump directory must be an absolute path", run.Stdout);
			// The rejected path is echoed in quotes. The check applies even to --get-platforms,
			// which runs without any dump directory in the test above.
			Assert.Contains("\"relative/path\"", run.Stdout);
		}

		/// <summary>The agent service's tests run in a collection of their own: here nothing listens on its port.</summary>
		[Fact]
		public void DeployScoutWithoutAgentService()
		{
			Run run = Install.Exec("migrmng.exe", "--deploy-scout", "--host=127.0.0.1", "--login=admin", "--password=secret", "--session-path=" + Path.Combine(m_dir, "s"));
			Assert.Equal((int)MigratorExitCodes.WinAgentIsNotRunning, run.ExitCode);
		}

		[Theory]
		[InlineData("good", "good")]
		[InlineData("a:b", "Main")]
		[InlineData("", "Main")]
		public void DumpNameRules(string dumpName, string folder)
		{
			// A name containing ':' or an empty name falls back to a folder called Main under the
			// dump directory, while a plain name becomes the folder itself. The manager.state file
			// inside that folder shows the parameter was stored.
			Run run = Install.Exec("migrmng.exe", "--set-migration-parameter", "--dump-directory=" + m_dir, "--dump-name=" + dumpName, "--parameter=x", "--value=1");
			Assert.Equal(0, run.ExitCode);
			Assert.True(File.Exists(Path.Combine(m_dir, folder, "manager.state")));
		}

		[Fact]
		public void SetMigrationParameterIsStoredWithoutQuotes()
		{
			string session = Path.Combine(m_dir, "session");
			// The value arrives wrapped in double quotes and must be stored without them.
			Run run = Install.Exec("migrmng.exe", "--set-migration-parameter", "--session-path=" + session, "--parameter=x", "--value=\"1\"");
			Assert.Equal(0, run.ExitCode);
			using (FileStream fs = File.OpenRead(Path.Combine(session, "manager.state")))
			{
				object state = new BinaryFormatter().Deserialize(fs);
				// The state file is read back with BinaryFormatter, and its Parameters field is
				// fetched by reflection from whatever type was deserialized.
				MigrationParameters parameters = (MigrationParameters)state.GetType().GetField("Parameters").GetValue(state);
				Assert.Equal("1", parameters.Parameters["x"]);
			}
			// The same command without --value fails with the Failure exit code.
			Assert.Equal((int)MigratorExitCodes.Failure, Install.Exec("migrmng.exe", "--set-migration-parameter", "--session-path=" + session, "--parameter=x").ExitCode);
		}

		/// <summary>
		/// A deploy against a listener that never answers keeps the --withstatus run busy until the
		/// test lets it go; meanwhile --get-status from another process reads its status.
		/// </summary>
		[Fact]
		public void StatusOfARunningCommandAndStop()
		{
			string session = Path.Combine(m_dir, "session");
			// Port 0 lets the system choose a free port. The listener accepts the connection but
			// never replies, which keeps the deploy waiting.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Run busy = Install.Start("migrmng.exe", "--deploy-scout", "--withstatus", "--session-path=" + session,
				"--host=127.0.0.1", "--system-type=unix", "--port=" + port, "--login=admin", "--password=secret");
			// AcceptTcpClient blocks until migrmng connects, so once it returns, the busy run is
			// inside its deploy.
			TcpClient held = listener.AcceptTcpClient();

			Run status = null;
			// Polls up to 100 times while the answer is still <starting/>, the reply given before
			// the busy run serves its session path, and stops at the first other answer.
			for (int i = 0; i < 100 && (status == null || status.Stdout.Trim() == "<starting/>"); i++)
				status = Install.Exec("migrmng.exe", "--get-status", "--session-path=" + session);
			Assert.Equal(0, status.ExitCode);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(status.Stdout);
			Assert.Equal("InProgress", doc.DocumentElement.GetAttribute("state"));
			Assert.Equal("deploy-scout", doc.DocumentElement.GetAttribute("operation"));

			// --stop is given no session path, yet it must end the busy run within 60 seconds. The
			// held client and the listener are closed only afterwards, so the deploy stays blocked
			// until the stop.
			Assert.Equal(0, Install.Exec("migrmng.exe", "--stop").ExitCode);
			Assert.True(busy.Process.WaitForExit(60000));
			held.Close();
			listener.Stop();
		}

		/// <summary>Before a --withstatus run serves the session path, --get-status answers that it is starting.</summary>
		[Fact]
		public void StatusBeforeTheRunServesIsStarting()
		{
			// No run ever uses this fresh session path, yet the answer is <starting/> with exit
			// code 0.
			Run status = Install.Exec("migrmng.exe", "--get-status", "--session-path=" + Path.Combine(m_dir, "session"));
			Assert.Equal(0, status.ExitCode);
			Assert.Equal("<starting/>", status.Stdout.Trim());
		}

		[Fact]
		public void HookKeepsOnlySelectedClientAndDomain()
		{
			DumpDescription desc = new DumpDescription();
			// The selection names client c1 and domain d2.example. After the hook, c1 is kept but
			// its own domain d1.example is dropped, c2 and d3.example are removed, and d2.example
			// stays.
			desc.m_AccountsInfo = "<migration-objects-list><client><name>c1</name></client><domain><name>d2.example</name></domain></migration-objects-list>";
			using (FileStream fs = File.Create(Path.Combine(m_dir, "dump.data")))
				new BinaryFormatter().Serialize(fs, desc);
			string legacy = Path.Combine(m_dir, "legacy.xml"), result = Path.Combine(m_dir, "result.xml");
			File.WriteAllText(legacy, "<dump><clients><client login=\"c1\"><domains><domain displayName=\"d1.example\"/></domains></client>" +
				"<client login=\"c2\"/></clients><domains><domain displayName=\"d2.example\"/><domain displayName=\"d3.example\"/></domains></dump>");

			Run run = Install.Exec("pre9-backup-convert-migration-hook.exe", "--dump-directory=" + m_dir, "--dump-xml=" + legacy, "--result-xml=" + result);
			Assert.Equal(0, run.ExitCode);
			XmlDocument doc = new XmlDocument();
			doc.Load(result);
			Assert.Equal(new[] { "c1" }, names(doc, "//client/@login"));
			Assert.Equal(new[] { "d2.example" }, names(doc, "//domain/@displayName"));
		}

		static string[] names(XmlDocument doc, string xpath)
		{
			// Returns node values in document order. For attribute paths such as //client/@login
			// each Value is the attribute's text, and no match gives an empty array.
			XmlNodeList nodes = doc.SelectNodes(xpath);
			string[] values = new string[nodes.Count];
			for (int i = 0; i < nodes.Count; i++)
				values[i] = nodes[i].Value;
			return values;
		}
	}
}

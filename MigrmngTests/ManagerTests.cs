/*
 * Runs migrmng commands one process at a time against the agent service shared through the
 * AgentServiceCollection fixture. It checks exit codes, XML output and the manager.state file in
 * the session folder. The tests also pin the order of commands the manager needs: deploy-scout
 * before anything else, and select-platform before the account and IP commands.
 */
using System.IO;
using System.Xml;
using ForeignMigratorCore;
using Xunit;

namespace MigrmngTests
{
	/// <summary>The manager's commands against the agent service stand-in, each a migrmng run of its own.</summary>
	[Collection(AgentServiceCollection.Name)]
	public class ManagerTests : AgentServiceSession
	{
		/// <summary>
		/// A platform id that select-platform is expected to refuse with the DeprecatedPlatform
		/// exit code.
		/// </summary>
		const string Deprecated = "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";

		public ManagerTests(AgentServiceFixture service) : base(service)
		{
		}

		static XmlDocument xml(Run run)
		{
			// The output goes into the assertion message, so a failing command shows what it
			// printed. A zero exit must come with stdout that is one XML document.
			Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(run.Stdout);
			return doc;
		}

		[Fact]
		public void DeployScoutChecksTheCredentials()
		{
			// A successful deploy saves manager.state, because MigrMng90.DeployScout stores the
			// connection. A wrong password gives the InvalidUserCredentials exit code instead.
			Assert.Equal(0, deploy(m_service.Password).ExitCode);
			Assert.True(File.Exists(Path.Combine(m_session, "manager.state")));
			Assert.Equal((int)MigratorExitCodes.InvalidUserCredentials, deploy("wrong").ExitCode);
		}

		[Fact]
		public void HostInfoKeepsOnlyKnownPlatforms()
		{
			Assert.Equal(0, deploy(m_service.Password).ExitCode);
			XmlDocument doc = xml(migrmng("--get-host-info"));
			Assert.NotNull(doc.SelectSingleNode("//panel-detection/panel[@id='" + Helm3 + "']"));
			// Exactly one panel entry may remain in the host info.
			Assert.Equal(1, doc.SelectNodes("//panel-detection/panel").Count);
		}

		[Fact]
		public void SelectPlatformChecksThePlatform()
		{
			Assert.Equal(0, deploy(m_service.Password).ExitCode);
			// An id the source does not detect fails at the first of SelectPlatform's checks, with
			// the plain Error exit code and the not-found message.
			Run unknown = migrmng("--select-platform", "--platform={00000000-0000-0000-0000-000000000000}");
			Assert.Equal((int)MigratorExitCodes.Error, unknown.ExitCode);
			Assert.Contains("is not found on the source host", unknown.Stdout);
			Assert.Equal((int)MigratorExitCodes.DeprecatedPlatform, migrmng("--select-platform", "--platform=" + Deprecated).ExitCode);
			Assert.Equal(0, migrmng("--select-platform", "--platform=" + Helm3).ExitCode);
		}

		[Fact]
		public void CommandsNeedTheirStepsBefore()
		{
			// Before any deploy, the state has no connection, so the manager's error must point to
			// --deploy-scout. After a deploy, a command that needs an agent must point to
			// --select-platform.
			Run run = migrmng("--get-accounts");
			Assert.Equal((int)MigratorExitCodes.Error, run.ExitCode);
			Assert.Contains("--deploy-scout", run.Stdout);
			Assert.Equal(0, deploy(m_service.Password).ExitCode);
			Assert.Contains("--select-platform", migrmng("--get-ip-map").Stdout);
		}

		[Fact]
		public void GetAccountsListsResellersWithTheirClients()
		{
			selectHelm3();
			XmlDocument doc = xml(migrmng("--get-accounts"));
			// Two resellers sit at the top level, and each lists its own clients under clients.
			Assert.Equal(2, doc.SelectNodes("/migration-objects-list/reseller").Count);
			Assert.Equal(2, doc.SelectNodes("//reseller[name='res-alpha']/clients/client").Count);
			Assert.NotNull(doc.SelectSingleNode("//reseller[name='res-beta']/clients/client[name='cust-three']"));
		}

		[Fact]
		public void SelectAccountsAndSelectClientStoreTheSelection()
		{
			selectHelm3();
			string accounts = Path.Combine(m_dir, "accounts.xml");
			// The selection file names only a reseller. --selectclient afterwards replaces the
			// stored selection with one client.
			File.WriteAllText(accounts, "<migration-objects-list><reseller><name>res-beta</name></reseller></migration-objects-list>");
			Assert.Equal(0, migrmng("--select-accounts", "--accounts-file=" + accounts).ExitCode);
			Assert.Contains("res-beta", File.ReadAllText(Path.Combine(m_session, "manager.state")));
			Assert.Equal(0, migrmng("--selectclient=cust-one").ExitCode);
			Assert.Contains("cust-one", File.ReadAllText(Path.Combine(m_session, "manager.state")));
			// A selection file that does not exist gives the Failure exit code, which differs from
			// Error.
			Assert.Equal((int)MigratorExitCodes.Failure, migrmng("--select-accounts", "--accounts-file=" + Path.Combine(m_dir, "none.xml")).ExitCode);
		}

		[Fact]
		public void GetIPMapSplitsSharedAndExclusive()
		{
			selectHelm3();
			XmlDocument doc = xml(migrmng("--get-ip-map"));
			// The same source address may appear in only one of the two lists, shared or
			// exclusive.
			Assert.NotNull(doc.SelectSingleNode("/map/shared/ip[source='192.0.2.10']"));
			Assert.NotNull(doc.SelectSingleNode("/map/exclusive/ip[source='192.0.2.20']"));
			Assert.Null(doc.SelectSingleNode("/map/shared/ip[source='192.0.2.20']"));
		}

		[Fact]
		public void RemoveScoutWithClearFilesRemovesTheConfigFolder()
		{
			Assert.Equal(0, deploy(m_service.Password).ExitCode);
			Assert.Equal(0, migrmng("--remove-scout").ExitCode);
			// A plain --remove-scout keeps the session folder, and only --clear-files removes it.
			Assert.True(Directory.Exists(m_session));
			Assert.Equal(0, migrmng("--remove-scout", "--clear-files").ExitCode);
			Assert.False(Directory.Exists(m_session));
		}
	}
}

/*
 * Tests Helm3Agent and Helm3.CIPAddress against Helm rows that each test writes to an XML file.
 * HelmData.DataFile is a static shared by every test that reads Helm. The "HelmData" collection
 * keeps those classes from running in parallel, and Dispose clears the static and deletes the
 * per-test folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ForeignMigratorCore;
using HelmComStandIn;
using HelmMigrator;
using Xunit;

namespace MigrmngTests
{
	/// <summary>
	/// The Helm 3 agent (HelmMigrator.Helm3Agent) reading Helm through its COM objects; the Helm COM
	/// stand-in answers from a data file each test writes.
	/// </summary>
	[Collection("HelmData")]
	public class HelmAgentTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own folder.
		/// </summary>
		readonly string m_dir = Install.NewTempDir();

		public void Dispose()
		{
			// Reset first so that no later test reads a file that is about to be deleted.
			HelmData.DataFile = null;
			Directory.Delete(m_dir, true);
		}

		/// <summary>Writes the Helm data file (one element per row, named as the table) and points the stand-in at it.</summary>
		void helmData(params XElement[] rows)
		{
			string file = Path.Combine(m_dir, "helm.xml");
			new XDocument(new XElement("HelmData", rows)).Save(file);
			HelmData.DataFile = file;
		}

		static XElement user(string name, int type, string reseller = null)
		{
			// When reseller is null, the null content is skipped, so the row has no
			// ResellerAccountNumber element at all. The tests pass AccountType 0 for ADMIN, 1 for
			// resellers and 2 for customers.
			return new XElement("User", new XElement("AccountNumber", name), new XElement("AccountType", type),
				reseller == null ? null : new XElement("ResellerAccountNumber", reseller),
				new XElement("FirstName", "First " + name), new XElement("LastName", "Last"), new XElement("DemoAccount", false));
		}

		static XElement ip(string address, bool dedicated)
		{
			// StaticIP true is what the address map lists as exclusive; false lists it as shared.
			return new XElement("IP", new XElement("IPAddress", address), new XElement("IPMask", "255.255.255.0"),
				new XElement("StaticIP", dedicated), new XElement("ServerId", 1));
		}

		[Fact]
		public void GetQuickInfoXml_ListsResellersWithTheirCustomers()
		{
			helmData(user("ADMIN", 0), user("res1", 1), user("res2", 1), user("cust1", 2, "res1"), user("cust2", 2, "res1"));

			XElement list = XElement.Parse(new Helm3Agent().GetQuickInfoXml());

			Assert.Equal("migration-objects-list", list.Name.LocalName);
			// ADMIN (type 0) yields no element, and the resellers come before the single server
			// element.
			Assert.Equal(new[] { "reseller", "reseller", "server" }, list.Elements().Select(e => e.Name.LocalName));
			XElement res1 = list.Elements("reseller").Single(r => (string)r.Element("name") == "res1");
			Assert.Equal("First res1 Last", (string)res1.Element("contact"));
			Assert.Equal(new[] { "cust1", "cust2" }, res1.Element("clients").Elements("client").Select(c => (string)c.Element("name")));
			// The contact joins the first and last names with a space: "First cust1" and "Last".
			Assert.Equal("First cust1 Last", (string)res1.Element("clients").Element("client").Element("contact"));
			// A reseller without customers has no clients element at all.
			Assert.Null(list.Elements("reseller").Single(r => (string)r.Element("name") == "res2").Element("clients"));
		}

		[Fact]
		public void GetIPAddressesXml_SplitsSharedAndDedicatedAddresses()
		{
			helmData(ip("192.0.2.10", false), ip("192.0.2.20", true), ip("192.0.2.11", false));

			XElement map = XElement.Parse(new Helm3Agent().GetIPAddressesXml(null));

			Assert.Equal(new[] { "192.0.2.10", "192.0.2.11" }, map.Element("shared").Elements("ip").Select(i => (string)i.Element("source")));
			Assert.Equal(new[] { "192.0.2.20" }, map.Element("exclusive").Elements("ip").Select(i => (string)i.Element("source")));
			// Only source addresses are filled; every destination is left empty for the caller to
			// map.
			Assert.All(map.Descendants("destination"), d => Assert.Equal("", d.Value));
		}

		[Fact]
		public void Initialize_MakesTheAgentInitialized_WithItsPlatformAndVersion()
		{
			Helm3Agent agent = new Helm3Agent();

			Assert.True(agent.Initialize(new MigrationParameters()));
			Assert.Equal(AgentStatus.Initialized, agent.Status);
			Assert.Equal("{E2F787BC-6863-4496-9A59-9E4D68A7FEA3}", agent.PlatformID);
			Assert.Equal(new Version(9, 0, 0, 0), agent.AgentVersion);
		}

		/// <summary>A lookup that must find one row (Helm3.Utils.SingleElement) fails on none and on several.</summary>
		[Theory]
		[InlineData(0, "IP address 192.0.2.30 is not configured.")]
		[InlineData(2, "IP address 192.0.2.30 is not unique.")]
		public void Get_ThrowsUnlessExactlyOneRowMatches(int rows, string message)
		{
			// With rows = 2 the data holds two .30 rows and one .31 row; with rows = 0 it holds
			// only the .31 row.
			helmData(Enumerable.Repeat(0, rows).Select(i => ip("192.0.2.30", false)).Concat(new[] { ip("192.0.2.31", false) }).ToArray());

			// The .31 lookup must succeed in both cases, so only the .30 lookup's row count
			// decides the exception.
			Assert.Equal("192.0.2.31", Helm3.CIPAddress.Get("192.0.2.31").Address);
			Exception e = Assert.Throws<Exception>(() => Helm3.CIPAddress.Get("192.0.2.30"));
			Assert.Equal(message, e.Message);
		}
	}
}

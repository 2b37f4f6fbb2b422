/*
 * Implements the migration agent for Helm 3. It reports a fixed platform ID and the assembly
 * version, hands dump work to Helm3Dumper, and builds two XML summaries from the Helm database.
 * m_status becomes Initialized after Initialize and DumpInProcess while PrepareDump runs. It then
 * becomes Ready on success, or Finished after a reported fatal error or an exception.
 * GetQuickInfoXml lists resellers with their customers, and GetIPAddressesXml lists every IP
 * address, split into shared and exclusive groups.
 */
using System;
using ForeignMigratorCore;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using psadumpschema;
using psadumpagent;
using Helm3;

namespace HelmMigrator
{
	public class Helm3Agent : IAgent
	{
		public sealed class Const
		{
			public const string PlatformID = @"{E2F787BC-6863-4496-9A59-9E4D68A7FEA3}";
			/// <summary>
			/// Read once, from the assembly that holds Helm3Agent, when Const is first used.
			/// </summary>
			public static readonly Version AgentVersion = typeof(Helm3Agent).Assembly.GetName().Version;
		}




		#region IAgent Members

		private AgentStatus m_status;

		public DumpDescription InitializeDump(DumpDescription dumpDesc)
		{
			// Only stamps the dump format onto dumpDesc; no Helm data is read here.
			Helm3Dumper.Initialize(dumpDesc);
			return dumpDesc;
		}

		public Version AgentVersion
		{
			get
			{
				return Const.AgentVersion;
			}
		}

		public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedObjects)
		{
			try
			{
				m_status = AgentStatus.DumpInProcess;
				bool successful = Helm3Dumper.Dump(dumpDesc, selectedObjects);
				// Dump returns false when it has recorded a fatal error and saved an empty dump;
				// that case is reported as Finished rather than Ready.
				m_status = successful ? AgentStatus.Ready : AgentStatus.Finished;
				return dumpDesc;
			}
			catch
			{
				// The status is set before rethrowing, so a caller that catches the exception
				// still sees Finished; a bare throw keeps the original stack trace.
				m_status = AgentStatus.Finished;
				throw;
			}
		}

		public string PlatformID
		{
			get
			{
				return Const.PlatformID;
			}
		}

		public bool Initialize(MigrationParameters param)
		{
			m_status = AgentStatus.Initialized;
			return true;
		}

		public AgentStatus Status
		{
			get
			{
				return m_status;
			}
		}

		#endregion

		public string GetQuickInfoXml()
		{
			// The writer targets a StringBuilder, so its own declaration is turned off and a UTF-8
			// declaration is put into the buffer first.
			StringBuilder quickInfo = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

			XmlWriterSettings xmlSettings = new XmlWriterSettings();
			xmlSettings.Indent = false;
			xmlSettings.Encoding = Encoding.UTF8;
			xmlSettings.OmitXmlDeclaration = true;

			using (XmlWriter writer = XmlWriter.Create(quickInfo, xmlSettings))
			{
				writer.WriteStartElement("migration-objects-list");

				foreach (CUser reseller in CUser.SearchByType(AccountType.Reseller))
				{
					writer.WriteStartElement("reseller");
					writer.WriteElementString("name", reseller.AccountName);
					writer.WriteElementString("contact", reseller.FullName);

					IList<CUser> customers = CUser.SearchCustomersByReseller(reseller.AccountName);
					// A reseller without customers gets no empty clients element.
					if (customers.Count != 0)
					{
						writer.WriteStartElement("clients");
						foreach (CUser customer in customers)
						{
							writer.WriteStartElement("client");
							writer.WriteElementString("name", customer.AccountName);
							writer.WriteElementString("contact", customer.FullName);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				// An empty server element is always written after all resellers.
				writer.WriteStartElement("server");
				writer.WriteEndElement();

				writer.WriteEndElement();
			}

			return quickInfo.ToString();
		}

		/// <summary>
		/// Generates XML File Content with all IP addresses from Helm DB
		/// </summary>
		public string GetIPAddressesXml(string selectedObjects)
		{
			StringBuilder ipXml = new StringBuilder();

			XmlWriterSettings xmlSettings = new XmlWriterSettings();
			xmlSettings.Encoding = Encoding.UTF8;

			using (XmlWriter writer = XmlWriter.Create(ipXml, xmlSettings))
			{
				writer.WriteStartElement("map");

				List<string> sharedAddresses = new List<string>();
				List<string> dedicatedAddresses = new List<string>();
				IList<CIPAddress> addresses = CIPAddress.Search();
				// Addresses are split first so each group is written as one block; within a group,
				// the order from Search is kept.
				foreach (CIPAddress address in addresses)
				{
					if (address.IsDedicated)
					{
						dedicatedAddresses.Add(address.Address);
					}
					else
					{
						sharedAddresses.Add(address.Address);
					}
				}

				writer.WriteStartElement("shared");
				foreach (string address in sharedAddresses)
				{
					writer.WriteStartElement("ip");
					writer.WriteElementString("source", address);
					// Only the source is filled in; destination is written as an empty element.
					writer.WriteElementString("destination", "");
					writer.WriteEndElement();
				}
				writer.WriteEndElement();


				writer.WriteStartElement("exclusive");
				foreach (string address in dedicatedAddresses)
				{
					writer.WriteStartElement("ip");
					writer.WriteElementString("source", address);
					writer.WriteElementString("destination", "");
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
			}

			return ipXml.ToString();
		}


	}
}

using System;
using System.Collections.Generic;
using System.Xml;

namespace ForeignMigratorCore
{
	public enum QuickInfoBackupFilter { all, hosting_only, mail_only }

	/// <summary>
	/// The accounts list (migration-objects-list) that agents give and the manager hands back as the selection.
	/// </summary>
	public static class QuickInfo
	{
		/// <summary>
		/// Reads the names of the selected resellers, clients and domains. options holds "server"
		/// when a server element is selected and "filter" (a QuickInfoBackupFilter) when the list
		/// element has a filter attribute. False when the text is not such a list.
		/// </summary>
		public static bool parseQuickInfo(string xml, out Dictionary<string, object> options, out string[] resellers, out string[] clients, out string[] domains)
		{
			options = new Dictionary<string, object>();
			List<string> r = new List<string>(), c = new List<string>(), d = new List<string>();
			resellers = clients = domains = new string[0];
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException)
			{
				return false;
			}
			XmlElement root = doc.DocumentElement;
			if (root.Name != "migration-objects-list")
				return false;
			if (root.HasAttribute("filter"))
			{
				try
				{
					options["filter"] = (QuickInfoBackupFilter)Enum.Parse(typeof(QuickInfoBackupFilter), root.GetAttribute("filter"), true);
				}
				catch (ArgumentException)
				{
					return false;
				}
			}
			if (root.SelectSingleNode("server") != null)
				options["server"] = true;
			foreach (XmlNode name in root.SelectNodes("//reseller/name"))
				r.Add(name.InnerText);
			foreach (XmlNode name in root.SelectNodes("//client/name"))
				c.Add(name.InnerText);
			foreach (XmlNode name in root.SelectNodes("//domain/name"))
				d.Add(name.InnerText);
			resellers = r.ToArray();
			clients = c.ToArray();
			domains = d.ToArray();
			return true;
		}
	}
}

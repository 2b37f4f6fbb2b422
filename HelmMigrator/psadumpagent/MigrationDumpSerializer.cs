using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using psadumpschema;
using psadumpschema.Types;

namespace psadumpagent
{
	public interface IDumpSerializer
	{
		void Serialize();
	}

	/// <summary>
	/// Writes the dump's object model as XML (DumpName) into the session folder. Each object becomes
	/// an element named after its member (e.g. ip_pool: ip-pool), its text members attributes, a
	/// member named Value the element's text; an object FileNameStructureCreator registered carries
	/// its folder in a path attribute.
	/// </summary>
	public class MigrationDumpSerializer : IDumpSerializer
	{
		public static string DumpName
		{
			get { return "dump.xml"; }
		}

		private readonly DumpEnv m_env;
		private readonly MigrationDump m_dump;
		private readonly DumpParams m_params;
		private readonly FileNameStructureCreator m_fsCreator;

		public MigrationDumpSerializer(DumpEnv env, MigrationDump dump, DumpParams _params, FileNameStructureCreator fsCreator)
		{
			m_env = env;
			m_dump = dump;
			m_params = _params;
			m_fsCreator = fsCreator;
		}

		public void Serialize()
		{
			if (m_dump.admin != null)
			{
				m_env.CreateDumpagent(m_fsCreator).dumpAdmin(m_dump.admin);
			}
			string ownerGuid = String.IsNullOrEmpty(m_params.m_backupOwnerGuid) ? m_env.CreateStructure().GetAdminGuid() : m_params.m_backupOwnerGuid;

			string tempFile = Path.GetTempFileName();
			try
			{
				XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
				using (XmlWriter writer = XmlWriter.Create(tempFile, settings))
				{
					writer.WriteStartDocument();
					writer.WriteStartElement(XmlName(typeof(MigrationDump).Name));
					writer.WriteAttributeString("owner-guid", ownerGuid);
					writer.WriteAttributeString("owner-type", m_params.m_backupOwnerType);
					writer.WriteAttributeString("profile-name", m_params.m_backupProfileName);
					WriteMembers(writer, m_dump);
					writer.WriteEndElement();
					writer.WriteEndDocument();
				}
				m_env.AddFileToRepository(tempFile, "", DumpName);
			}
			finally
			{
				File.Delete(tempFile);
			}
		}

		private void WriteMembers(XmlWriter writer, object obj)
		{
			string path = m_fsCreator.GetObjectPath(obj);
			if (path != null)
			{
				writer.WriteAttributeString("path", path);
			}
			List<PropertyInfo> members = Members(obj.GetType());
			PropertyInfo valueMember = members.Find(p => p.Name == "Value");
			foreach (PropertyInfo member in members)
			{
				object value = member.GetValue(obj, null);
				if (member != valueMember && value != null && IsText(value))
				{
					writer.WriteAttributeString(XmlName(member.Name), Text(value));
				}
			}
			foreach (PropertyInfo member in members)
			{
				object value = member.GetValue(obj, null);
				if (member != valueMember && value != null && !IsText(value))
				{
					// An element of a member typed object is named after what it holds.
					WriteElements(writer, XmlName(member.PropertyType == typeof(object) ? value.GetType().Name : member.Name), value);
				}
			}
			object content = valueMember == null ? null : valueMember.GetValue(obj, null);
			if (content != null)
			{
				if (IsText(content))
				{
					writer.WriteString(Text(content));
				}
				else
				{
					WriteMembers(writer, content);
				}
			}
		}

		/// <summary>
		/// A collection gives one element per item.
		/// </summary>
		private void WriteElements(XmlWriter writer, string name, object value)
		{
			IEnumerable items = value as IEnumerable;
			foreach (object item in items ?? new object[] { value })
			{
				if (item == null)
				{
					continue;
				}
				writer.WriteStartElement(name);
				if (IsText(item))
				{
					writer.WriteString(Text(item));
				}
				else
				{
					WriteMembers(writer, item);
				}
				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Public properties, those of base classes first; a property hidden by a derived class
		/// (Domain.phosting) is written once.
		/// </summary>
		private static List<PropertyInfo> Members(Type type)
		{
			List<Type> chain = new List<Type>();
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				chain.Insert(0, t);
			}
			List<PropertyInfo> members = new List<PropertyInfo>();
			foreach (Type t in chain)
			{
				PropertyInfo[] declared = t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				Array.Sort(declared, (x, y) => x.MetadataToken.CompareTo(y.MetadataToken));
				foreach (PropertyInfo p in declared)
				{
					if (p.GetIndexParameters().Length == 0 && !members.Exists(m => m.Name == p.Name))
					{
						members.Add(p);
					}
				}
			}
			return members;
		}

		private static bool IsText(object value)
		{
			return value is string || value is SimpleValue || value is Enum || value.GetType().IsPrimitive;
		}

		private static string Text(object value)
		{
			if (value is bool)
			{
				return (bool)value ? "true" : "false";
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// resellerTemplate and ip_pool become reseller-template and ip-pool.
		/// </summary>
		private static string XmlName(string memberName)
		{
			return Regex.Replace(memberName, "(?<=[a-z0-9])(?=[A-Z])", "-").Replace('_', '-').ToLowerInvariant();
		}
	}
}

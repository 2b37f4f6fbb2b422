using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Xml;
using ForeignMigratorCore.Common;

namespace ForeignMigratorCore
{
	/// <summary>One entry of the Platforms configuration section.</summary>
	public class MigratorPlatform : IMigratorPlatform
	{
		public string PlatformID { get; set; }
		public string PlatformName { get; set; }
		public string PlatformDescription { get; set; }
		public Version AgentVersion { get; set; }
		/// <summary>The platform's own folder (style sheets and the like); relative to the install folder.</summary>
		public string Directory { get; set; }
		/// <summary>Assembly-qualified name of the platform's IAgent, created by the agent service.</summary>
		public string AgentType { get; set; }
		public bool Deprecated { get; set; }

		public override string ToString()
		{
			return string.Format("Platform {0} ({1}), agent version {2}", PlatformName, PlatformID, AgentVersion);
		}
	}

	public static class MigratorPlatformsManager
	{
		public static IEnumerable<IMigratorPlatform> GetMigratorPlatforms()
		{
			return platforms();
		}

		/// <summary>The platform with this id, or null.</summary>
		public static IMigratorPlatform GetPlatformByID(string id)
		{
			return find(id);
		}

		public static string GetPlatformDirectoryByID(string id)
		{
			MigratorPlatform platform = find(id);
			if (platform == null)
				throw new ArgumentException(string.Format("Unknown platform {0}", id), "id");
			return Path.Combine(MigratorConfig.PMMInstallDir, platform.Directory ?? string.Empty);
		}

		static MigratorPlatform find(string id)
		{
			return platforms().Find(p => string.Equals(p.PlatformID, id, StringComparison.OrdinalIgnoreCase));
		}

		static List<MigratorPlatform> platforms()
		{
			return ConfigurationManager.GetSection("Platforms") as List<MigratorPlatform> ?? new List<MigratorPlatform>();
		}
	}

	public static class MigratorTransformersManager
	{
		/// <summary>The registered transformer that supports the format, or null. Any version of the format is accepted.</summary>
		public static IDumpTransformer GetTransformer(string formatID, Version version)
		{
			List<string> types = ConfigurationManager.GetSection("Transformers") as List<string> ?? new List<string>();
			foreach (string typeName in types)
			{
				IDumpTransformer transformer = (IDumpTransformer)Activator.CreateInstance(Type.GetType(typeName, true));
				if (Array.IndexOf(transformer.GetSupportedFormats(), formatID) >= 0)
					return transformer;
			}
			return null;
		}
	}

	public static class MigratorConfigsManager
	{
		/// <summary>Removes the config folder of a dump with all it holds.</summary>
		public static void DeleteConfig(string dumpName)
		{
			string dir = Path.Combine(MigratorConfig.ConfigsDirectory, dumpName);
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
		}
	}

	/// <summary>Finds the install's assemblies when a plug-in asks for one that is not beside it.</summary>
	public static class AssemblyLoader
	{
		static bool s_initialized;

		public static void Init()
		{
			if (s_initialized)
				return;
			s_initialized = true;
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				string name = new System.Reflection.AssemblyName(args.Name).Name;
				foreach (string ext in new string[] { ".dll", ".exe" })
				{
					string file = Path.Combine(MigratorConfig.PMMInstallDir, name + ext);
					if (File.Exists(file))
						return System.Reflection.Assembly.LoadFrom(file);
				}
				return null;
			};
		}
	}
}

namespace ForeignMigratorCore.Common
{
	/// <summary>
	/// &lt;Platforms&gt;&lt;platform id="" name="" description="" agentVersion="" directory="" agent="" deprecated=""/&gt;&lt;/Platforms&gt;
	/// </summary>
	public class PlatformsSectionHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			List<MigratorPlatform> platforms = new List<MigratorPlatform>();
			foreach (XmlNode node in section.SelectNodes("platform"))
			{
				XmlElement e = (XmlElement)node;
				if (e.GetAttribute("id").Length == 0)
					throw new ConfigurationErrorsException("A platform entry has no id", node);
				platforms.Add(new MigratorPlatform
				{
					PlatformID = e.GetAttribute("id"),
					PlatformName = e.GetAttribute("name"),
					PlatformDescription = e.GetAttribute("description"),
					AgentVersion = new Version(e.HasAttribute("agentVersion") ? e.GetAttribute("agentVersion") : "0.0"),
					Directory = e.GetAttribute("directory"),
					AgentType = e.GetAttribute("agent"),
					Deprecated = e.GetAttribute("deprecated") == "true"
				});
			}
			return platforms;
		}
	}

	/// <summary>&lt;Transformers&gt;&lt;transformer type="Namespace.Class, Assembly"/&gt;&lt;/Transformers&gt;</summary>
	public class TransformersSectionHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			List<string> types = new List<string>();
			foreach (XmlNode node in section.SelectNodes("transformer"))
				types.Add(((XmlElement)node).GetAttribute("type"));
			return types;
		}
	}
}

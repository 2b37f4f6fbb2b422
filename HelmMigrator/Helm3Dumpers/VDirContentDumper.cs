/*
 * Converts a Helm domain's virtual directories into a vdirs.xml description and packs it into a
 * vdirs.zip content file for the site. BuildVDirTree turns Helm's flat list into a tree keyed by
 * normalized path, adding placeholder nodes for missing intermediate folders. URL redirect entries
 * are then pruned with a warning, and DumpVDir writes the tree recursively with fixed access and
 * ASP settings. Every node shares one VDirSettings built from the domain, so script maps and
 * default documents are the same at every level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using psadumpschema;
using psadumpagent;
using psacontentfile;
using Helm3;
using Types = psadumpschema.Types;

namespace HelmMigrator.Helm3Dumpers
{
	internal sealed class VDirContentDumper
	{
		#region Public method
		/// <summary>
		/// Dump virtual directories files
		/// </summary>
		public static Cid Dump(SiteContext context)
		{
			if (!context.SubscriptionContext.HelmPackage.WebEnabled)
			{
				return null;
			}

			XmlDocument xmlVDirs = DumpVirtualDirectories(context);

			// The XML is built before this check, so the URL redirect warning reaches the report
			// even when content is not dumped and the XML is dropped.
			if (!context.AdminContext.IsDumpingHostingContent)
			{
				return null;
			}

			DomainContentFile dcf = new DomainContentFile(context.AdminContext, context.HelmDomain, "vdirs.zip");
			using(PSAZipper zipper = dcf.CreateZipper())
			{
				zipper.addXmlToZip("vdirs.xml", xmlVDirs);
			}
			return dcf.CreateCid(Types.CidType.dataContentVDir);
		}
		#endregion

		private class VDirSettings
		{
			public bool isParentPathsEnabled;
			public string scriptMaps;
			public bool isDefaultDocumentsEnabled;
			public string defaultDocuments;
		}

		private class VDir
		{
			public const string RootPath = "/";

			/// <summary>
			/// Turns backslashes into slashes and wraps the trimmed path in single slashes: "\a\b"
			/// and "a/b/" both become "/a/b/", while "" or "/" becomes RootPath.
			/// </summary>
			public static string NormalizePath(string path)
			{
				path = path.Replace('\\', '/');
				path = path.Trim('/');
				if (path.Length == 0)
				{
					return RootPath;
				}
				return '/' + path + '/';
			}
			
			/// <summary>
			/// Expects path to end in a slash already: ("/a/", "b") gives "/a/b/", the same form
			/// NormalizePath produces, so the result can be used as a map key.
			/// </summary>
			public static string AppendToPath(string path, string name)
			{
				return path + name + '/';
			}

			public string name;
			public string physicalPath;
			public bool directoryBrowsingEnabled;
			public bool isApplication;
			public bool isURLRedirect;
			public VDirSettings settings;
			public List<VDir> children = new List<VDir>();
		}
		#region Private methods
		private static XmlDocument DumpVirtualDirectories(SiteContext context)
		{
			// The site root is the vhosts root constant, then the subscription's main domain name,
			// then the folder MapWwwRoot returns for this domain; vdir physical paths are combined
			// onto it.
			string hostingVhostPath = Path.Combine(Const.ZalnotorVhostsRoot, context.SubscriptionContext.MainDomainName);
			string hostingRootPath = Path.Combine(hostingVhostPath, SiteDumper.MapWwwRoot(context.HelmDomain));

			VDir rootVDir = BuildVDirTree(context);
			// Pruning comes before serialization, so redirect vdirs and everything under them
			// never reach the XML.
			if (FilterURLRedirectVDirs(rootVDir))
			{
				context.Report.AddIssue(new Compatibility.Issue("url-redirect", Compatibility.IssueSeverity.Warning,
					"Virtual directories of type 'URL Redirect' are not supported by Zalnotor.",
					"'URL Redirect' virtual directories will not be migrated."));
			}

			XmlDocument xmlDoc = new XmlDocument();
			DumpVDir(hostingRootPath, xmlDoc, rootVDir);
			return xmlDoc;
		}

		private static void DumpVDir(string rootPath, XmlNode parentElement, VDir vdir)
		{
			XmlElement vdirElement = DumpSingleVDir(rootPath, parentElement, vdir);
			if (vdir.children.Count != 0)
			{
				XmlElement childVDirsElement = Utils.AddElement(vdirElement, "vdirs");
				foreach (VDir childVDir in vdir.children)
				{
					DumpVDir(rootPath, childVDirsElement, childVDir);
				}
			}

		}

		private static XmlElement DumpSingleVDir(string rootPath, XmlNode parentElement, VDir vdir)
		{
			XmlElement vdirElement = Utils.AddElement(parentElement, "vdir");
			vdirElement.SetAttribute("name", vdir.name);
			// Leading slashes and backslashes are removed so that Path.Combine appends the
			// physical path to rootPath instead of returning it alone as a rooted path. The root's
			// empty path yields rootPath itself.
			vdirElement.SetAttribute("path", Path.Combine(rootPath, vdir.physicalPath.TrimStart('/', '\\')));
			vdirElement.SetAttribute("enableDirBrowsing", vdir.directoryBrowsingEnabled.ToString());

			vdirElement.SetAttribute("aspEnableParentPaths", vdir.settings.isParentPathsEnabled.ToString());
			vdirElement.SetAttribute("scriptMaps", vdir.settings.scriptMaps);
			vdirElement.SetAttribute("enableDefaultDoc", vdir.settings.isDefaultDocumentsEnabled.ToString());
			vdirElement.SetAttribute("defaultDoc", vdir.settings.defaultDocuments);
			vdirElement.SetAttribute("appCreate", vdir.isApplication.ToString());
			// Access, authentication and ASP limits are the same for every vdir; only the
			// attributes above vary with the Helm data.
			vdirElement.SetAttribute("accessRead", "true");
			vdirElement.SetAttribute("accessWrite", "false");
			vdirElement.SetAttribute("accessScript", "true");
			vdirElement.SetAttribute("accessExecute", "false");
			vdirElement.SetAttribute("accessSource", "false");
			vdirElement.SetAttribute("dontLog", "false");

			vdirElement.SetAttribute("aspExecuteInMTA", "false");
			vdirElement.SetAttribute("authAnonymous", "true");
			vdirElement.SetAttribute("authNTLM", "true");
			vdirElement.SetAttribute("requireSSL", "false");
			vdirElement.SetAttribute("aspMaxRequestEntityAllowed", "200000");
			vdirElement.SetAttribute("aspMaxRequestEntityAllowedDefault", "200000");
			vdirElement.SetAttribute("aspMaxRequestEntityAllowedInherited", "true");
			vdirElement.SetAttribute("aspBufferingLimit", "4194304");
			vdirElement.SetAttribute("aspBufferingLimitDefault", "4194304");
			vdirElement.SetAttribute("aspBufferingLimitInherited", "true");
			vdirElement.SetAttribute("aspEnableServerDebug", "false");
			vdirElement.SetAttribute("aspEnableServerDebugDefault", "false");
			vdirElement.SetAttribute("aspEnableServerDebugInherited", "true");
			vdirElement.SetAttribute("aspEnableClientDebug", "false");
			vdirElement.SetAttribute("aspEnableClientDebugDefault", "false");
			vdirElement.SetAttribute("aspEnableClientDebugInherited", "true");
			return vdirElement;
		}

		/// <summary>
		/// Builds a comma-separated list with a trailing comma. ASP.NET 2 takes precedence over
		/// ASP.NET and PHP 5 over PHP, while ASP, CGI, Perl, Python and ColdFusion are added
		/// independently. With ASP.NET 2, PHP and CGI on, the result is "asp_dot_net2,php,cgi,";
		/// with nothing on, it is empty.
		/// </summary>
		private static string DumpScriptMaps(CDomain helmDomain)
		{
			StringBuilder scriptMaps = new StringBuilder();

			if (helmDomain.IsAspNet2Enabled)
			{
				scriptMaps.Append("asp_dot_net2,");
			}
			else if (helmDomain.IsAspNetEnabled)
			{
				scriptMaps.Append("asp_dot_net,");
			}

			if (helmDomain.IsPhp5Enabled)
			{
				scriptMaps.Append("php5,");
			}
			else if (helmDomain.IsPhpEnabled)
			{
				scriptMaps.Append("php,");
			}

			if (helmDomain.IsAspEnabled)
			{
				scriptMaps.Append("asp,");
			}
			if (helmDomain.IsCgiEnabled)
			{
				scriptMaps.Append("cgi,");
			}
			if (helmDomain.IsPerlEnabled)
			{
				scriptMaps.Append("perl,");
			}
			if (helmDomain.IsPythonEnabled)
			{
				scriptMaps.Append("python,");
			}
			if (helmDomain.IsColdFusionEnabled)
			{
				scriptMaps.Append("coldfusion,");
			}

			return scriptMaps.ToString();
		}


		private static VDir BuildVDirTree(SiteContext context)
		{
			VDirSettings vdirSettings = new VDirSettings();
			vdirSettings.isParentPathsEnabled = context.HelmDomain.IsParentPathsEnabled;
			vdirSettings.isDefaultDocumentsEnabled = context.SubscriptionContext.HelmPackage[LimitName.DefaultDocsEnabled];
			// Default documents are exported only when the package limit allows them; otherwise an
			// empty list is written.
			vdirSettings.defaultDocuments = (vdirSettings.isDefaultDocumentsEnabled)
				? context.HelmDomain.DefaultDocuments : "";
			vdirSettings.scriptMaps = DumpScriptMaps(context.HelmDomain);

			VDir root = new VDir();
			root.name = "";
			root.physicalPath = "";
			root.directoryBrowsingEnabled = context.HelmDomain.IsDirectoryBrowsingEnabled;
			root.isApplication = true;
			root.isURLRedirect = false;
			root.settings = vdirSettings;

			// Keys are normalized paths compared case-insensitively, so "/A/" and "/a/" name the
			// same node. Add throws ArgumentException if a second vdir lands on an existing key.
			Dictionary<string, VDir> pathMap = new Dictionary<string, VDir>(StringComparer.OrdinalIgnoreCase);
			pathMap.Add("/", root);

			List<CVirtualDirectory> helmVDirs = new List<CVirtualDirectory>(CVirtualDirectory.SearchByDomain(context.HelmDomain.Id));
			// Helm's Path is the vdir's parent folder. Sorting by it puts entries under "/" before
			// entries under "/a/", so a real vdir named "a" is added before a placeholder for
			// "/a/" could be created.
			helmVDirs.Sort(delegate(CVirtualDirectory x, CVirtualDirectory y)
			{
				return VDir.NormalizePath(x.Path).CompareTo(VDir.NormalizePath(y.Path));
			});

			foreach (CVirtualDirectory helmVDir in helmVDirs)
			{
				if (!pathMap.ContainsKey(VDir.NormalizePath(helmVDir.Path)))
				{
					AddFakeVDirs(pathMap, helmVDir, vdirSettings);
				}
				AddVDir(pathMap, helmVDir, vdirSettings);
			}
			
			return root;
		}

		private static void AddFakeVDirs(Dictionary<string, VDir> vdirMap, CVirtualDirectory helmVDir, VDirSettings vdirSettings)
		{	
			// The first loop walks the longest prefix already in the map, and the second creates a
			// node for each remaining part. For "/a/b/" with only "/" present, the first loop
			// stops at index 0; then "/a/" is added under the root and "/a/b/" under "/a/".
			string[] pathParts = VDir.NormalizePath(helmVDir.Path).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			string currentPath = VDir.RootPath;
			int pathIndex = 0;
			for (; pathIndex != pathParts.Length; ++pathIndex)
			{
				string pathPart = pathParts[pathIndex];
				string nextPath = VDir.AppendToPath(currentPath, pathPart);
				if (!vdirMap.ContainsKey(nextPath))
				{
					break;
				}
				currentPath = nextPath;
			}
			for (; pathIndex != pathParts.Length; ++pathIndex)
			{
				string pathPart = pathParts[pathIndex];
				VDir currentVDir = vdirMap[currentPath];
				currentPath = VDir.AppendToPath(currentPath, pathPart);
				VDir newVDir = new VDir();
				newVDir.name = pathPart;
				// A placeholder's physical path is its logical path, such as "/a/b/", which
				// DumpSingleVDir appends to the site root. It is not an application, and browsing
				// is off.
				newVDir.physicalPath = currentPath;
				newVDir.directoryBrowsingEnabled = false;
				newVDir.isApplication = false;
				newVDir.isURLRedirect = false;
				newVDir.settings = vdirSettings;

				currentVDir.children.Add(newVDir);
				vdirMap.Add(currentPath, newVDir);
			}
		}

		private static void AddVDir(Dictionary<string, VDir> vdirMap, CVirtualDirectory helmVDir, VDirSettings vdirSettings)
		{
			string parentPath = VDir.NormalizePath(helmVDir.Path);

			VDir newVDir = new VDir();
			newVDir.name = helmVDir.Name;
			newVDir.physicalPath = helmVDir.PhysicalFolder;
			newVDir.directoryBrowsingEnabled = helmVDir.AllowsDirectoryBrowsing;
			newVDir.isApplication = true;
			newVDir.isURLRedirect = (helmVDir.Type == VirtualDirectoryType.URLRedirect);
			newVDir.settings = vdirSettings;

			// The parent path must already be in the map, which BuildVDirTree ensures by creating
			// placeholders first. The new node is registered as the parent path plus its name.
			VDir parentVDir = vdirMap[parentPath];
			parentVDir.children.Add(newVDir);
			vdirMap.Add(VDir.AppendToPath(parentPath, newVDir.name), newVDir);
		}

		private static bool FilterURLRedirectVDirs(VDir vdir)
		{
			bool found = false;
			int i = 0;
			// i advances only when a child is kept, because RemoveAt shifts the next child into
			// slot i. A removed redirect takes its whole subtree with it. Kept children are
			// searched recursively, so the result is true if a redirect was found at any depth.
			while (i != vdir.children.Count)
			{
				VDir child = vdir.children[i];
				if (child.isURLRedirect)
				{
					found = true;
					vdir.children.RemoveAt(i);
				}
				else
				{
					if (FilterURLRedirectVDirs(child))
					{
						found = true;
					}
					++i;
				}
			}
			return found;
		}

		#endregion
	}
}

using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace psadumpschema
{
	/// <summary>
	/// Gives each dumped object its folder inside the dump (e.g. resellers\r\clients\c\domains\d),
	/// under the folder of its owner; content files of an object are kept in its folder, and the
	/// serializer writes the folder with the object.
	/// </summary>
	public class FileNameStructureCreator
	{
		private readonly string m_rootPath;
		private readonly string m_separator;
		private readonly Dictionary<object, string> m_paths = new Dictionary<object, string>(new ReferenceComparer());

		/// <summary>
		/// rootPath is put before every folder; an empty separator means the backslash.
		/// </summary>
		public FileNameStructureCreator(string rootPath, string separator)
		{
			m_rootPath = rootPath;
			m_separator = string.IsNullOrEmpty(separator) ? "\\" : separator;
		}

		/// <summary>
		/// The folder registered for the object, or null.
		/// </summary>
		public string GetObjectPath(object obj)
		{
			string path;
			return obj != null && m_paths.TryGetValue(obj, out path) ? path : null;
		}

		/// <summary>
		/// An empty path puts the server in the dump's root.
		/// </summary>
		public void RegistryServerObjectPath(Server server, string path)
		{
			Register(server, null, path);
		}

		public void RegistryAdminObjectPath(Admin admin, string path)
		{
			Register(admin, null, path);
		}

		public void RegistryResellerObjectPath(Reseller reseller, object owner)
		{
			Register(reseller, owner, Join("resellers", reseller.login));
		}

		public void RegistryClientObjectPath(Client client, object owner)
		{
			Register(client, owner, Join("clients", client.login));
		}

		public void RegistryDomainObjectPath(Site siteOrDomain, object owner)
		{
			Register(siteOrDomain, owner, Join("domains", siteOrDomain.name));
		}

		/// <summary>
		/// Empty name and folder mean the database's name under "databases".
		/// </summary>
		public void RegistryDatabaseObjectPath(Database database, string name, string folder, Site owner)
		{
			Register(database, owner, Join(folder == "" ? "databases" : folder, name == "" ? database.name : name));
		}

		public void RegistrySubdomainObjectPath(Subdomain subdomain, string name, Site owner)
		{
			Register(subdomain, owner, Join("subdomains", name == "" ? subdomain.name : name));
		}

		/// <summary>
		/// The hosting keeps its files in the site's folder, or in the given sub-folder of it.
		/// </summary>
		public void RegistryPhostingObjectPath(Phosting phosting, string folder, Site owner)
		{
			Register(phosting, owner, folder);
		}

		private string Join(string first, string second)
		{
			return first + m_separator + second;
		}

		/// <summary>
		/// An owner must have been registered first; without an owner the path is under the root.
		/// </summary>
		private void Register(object obj, object owner, string path)
		{
			string ownerPath = owner == null ? m_rootPath : GetObjectPath(owner);
			if (ownerPath == null)
			{
				throw new KeyNotFoundException(string.Format("The owner of {0} '{1}' has no registered path.", obj.GetType().Name, path));
			}
			m_paths[obj] = ownerPath == "" ? path : path == "" ? ownerPath : ownerPath + m_separator + path;
		}

		private class ReferenceComparer : IEqualityComparer<object>
		{
			public new bool Equals(object x, object y)
			{
				return ReferenceEquals(x, y);
			}

			public int GetHashCode(object obj)
			{
				return RuntimeHelpers.GetHashCode(obj);
			}
		}
	}
}

using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace psacontentfile
{
	public enum CompressionLevel { normal, Best }

	/// <summary>
	/// Writes a content file of the dump: the zip archive dir\name+ext, finished on Dispose. Names
	/// inside the archive use '/' whatever separator the caller gives.
	/// </summary>
	public class PSAZipper : IDisposable
	{
		private readonly FileStream m_file;
		private readonly ZipArchive m_archive;

		public PSAZipper(string dir, string name, string ext, CompressionLevel level)
			: this(dir, name, ext, level, -1)
		{
		}

		/// <summary>
		/// volumeSize -1: one archive, not split into volumes (the only kind written).
		/// </summary>
		public PSAZipper(string dir, string name, string ext, CompressionLevel level, int volumeSize)
		{
			if (volumeSize != -1)
			{
				throw new NotSupportedException("Split archives are not supported.");
			}
			Directory.CreateDirectory(dir);
			m_file = new FileStream(Path.Combine(dir, name + ext), FileMode.Create);
			m_archive = new ZipArchive(m_file, ZipArchiveMode.Create);
		}

		/// <summary>
		/// .NET has no stronger level than Optimal (zlib's default), so both levels use it.
		/// </summary>
		private const System.IO.Compression.CompressionLevel Level = System.IO.Compression.CompressionLevel.Optimal;

		public void addFileToZip(string nameInZip, string file)
		{
			m_archive.CreateEntryFromFile(file, EntryName(nameInZip), Level);
		}

		/// <summary>
		/// Adds the files of dir and its sub-folders under nameInZip ("" for the archive's root).
		/// </summary>
		public void addDirContentToZip(string nameInZip, string dir)
		{
			addDirContentToZip(nameInZip, dir, new string[0]);
		}

		/// <summary>
		/// excludedDirs are full paths of folders left out with everything in them.
		/// </summary>
		public void addDirContentToZip(string nameInZip, string dir, string[] excludedDirs)
		{
			string prefix = EntryName(nameInZip);
			if (prefix != "")
			{
				prefix += "/";
				// An empty folder is kept as a folder entry.
				m_archive.CreateEntry(prefix);
			}
			foreach (string file in Directory.GetFiles(dir))
			{
				addFileToZip(prefix + Path.GetFileName(file), file);
			}
			foreach (string subDir in Directory.GetDirectories(dir))
			{
				if (Array.Exists(excludedDirs, d => IsSamePath(d, subDir)))
				{
					continue;
				}
				addDirContentToZip(prefix + Path.GetFileName(subDir), subDir, excludedDirs);
			}
		}

		public void addStringToZip(string nameInZip, string content)
		{
			using (StreamWriter writer = new StreamWriter(m_archive.CreateEntry(EntryName(nameInZip), Level).Open(), new UTF8Encoding(false)))
			{
				writer.Write(content);
			}
		}

		public void addXmlToZip(string nameInZip, XmlDocument doc)
		{
			using (Stream entry = m_archive.CreateEntry(EntryName(nameInZip), Level).Open())
			{
				doc.Save(entry);
			}
		}

		public void Dispose()
		{
			m_archive.Dispose();
			m_file.Dispose();
		}

		private static string EntryName(string nameInZip)
		{
			return nameInZip.Replace('\\', '/').Trim('/');
		}

		private static bool IsSamePath(string x, string y)
		{
			return string.Equals(Path.GetFullPath(x).TrimEnd('\\', '/'), Path.GetFullPath(y).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
		}
	}
}

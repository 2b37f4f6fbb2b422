/*
 * Places a domain's content file in the dump directory and describes it for the dump. The
 * constructor builds a directory from the dump root plus a reseller, client and domain subpath,
 * and creates it at once. CreateZipper writes into that directory under the stored file name.
 * CreateCid records the file's size and a path relative to the domain. CreateCid reads the file's
 * length from disk, so the file must already exist at FilePath when it is called.
 */
using System;
using System.IO;
using System.Collections.Generic;

using psacontentfile;
using psadumpschema;
using Helm3;
using ForeignMigratorCore;
using HelmMigrator.Helm3Dumpers;

namespace HelmMigrator
{
	internal class DomainContentFile
	{
		private string m_rootPath;
		private string m_subPath;
		private string m_fileName;
		private string m_xmlPath;

		/// <summary>
		/// Turns the domain's reseller and owner account names into dump account names through
		/// context.AccountNames, then uses the constructor below.
		/// </summary>
		public DomainContentFile(
			AdminContext context,
			CDomain helmDomain,
			string fileName
		)
			: this(
				context.DumpDesc,
				context.AccountNames[helmDomain.ResellerAccountName],
				context.AccountNames[helmDomain.AccountName],
				helmDomain.Name,
				fileName
			)
		{}

		public DomainContentFile(
			DumpDescription dumpDesc,
			string resellerName,
			string customerName,
			string domainName,
			string fileName
		) {
			m_rootPath = dumpDesc.m_RemoteNativeDumpDirectory;
			m_subPath = FormatSubPath(resellerName, customerName, domainName);
			m_fileName = fileName;
			// Relative reference stored in the Cid, not a disk path: for domain "example.com" and
			// file "a.zip", CreateCid records "..\example.com\a.zip".
			m_xmlPath = String.Format("..\\{0}", domainName);
			// Creating the directory here lets CreateZipper and later writers assume it exists; an
			// existing directory is left as it is.
			Directory.CreateDirectory(Path);
		}

		public string Path {
			get {
				return System.IO.Path.Combine(
					m_rootPath,
					m_subPath
				);
			}
		}

		public string FilePath {
			get {
				return System.IO.Path.Combine(
					Path,
					m_fileName
				);
			}
		}

		public string FileName {
			get { return m_fileName; }
		}

		/// <summary>
		/// Splits FileName so the zipper gets the base name and the extension, with its dot,
		/// separately.
		/// </summary>
		public PSAZipper CreateZipper() {
			return new PSAZipper(
				Path,
				System.IO.Path.GetFileNameWithoutExtension(FileName),
				System.IO.Path.GetExtension(FileName),
				CompressionLevel.normal,
				-1
			);
		}

		public Cid CreateCid(psadumpschema.Types.CidType type) {
			return new Cid() {
				type = new psadumpschema.Types.CidTypeEntity(type),
				ContentFile = new List<ContentFile>() {
					new ContentFile() {
						size = new psadumpschema.Types.CLong(new FileInfo(FilePath).Length),
						Value = System.IO.Path.Combine(m_xmlPath, m_fileName)
					}
				}
			};
		}

		/// <summary>
		/// Reseller "r1", client "c1" and domain "d.com" give
		/// "resellers\r1\clients\c1\domains\d.com".
		/// </summary>
		public static string FormatSubPath(
			string resellerName,
			string customerName,
			string domainName
		) {
			return String.Format(
				@"resellers\{0}\clients\{1}\domains\{2}",
				resellerName,
				customerName,
				domainName
			);
		}
	}
}

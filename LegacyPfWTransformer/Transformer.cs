using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Text.RegularExpressions;
using ForeignMigratorCore;
using Logger = ForeignMigratorCore.Logger;

namespace LegacyPfWTransformer
{
	public class Transformer : IDumpTransformer
	{
		#region Fields

		private const string c_converterExecutableFilename = "pre9-backup-convert.exe";
		private const string c_converterMigrationHookExecutableFilename = "pre9-backup-convert-migration-hook.exe";
		/// <summary>
		/// {0} is the source zip, {1} the output directory, {2} the hook executable and {3} the
		/// dump directory for the hook. The escaped quotes nest the hook's own command line inside
		/// the quoted --hook value. string.Format leaves $source$ and $destination$ untouched, so
		/// they reach the converter literally.
		/// </summary>
		private const string c_converterArgumentsTemplate = "--source=\"{0}\" --destination=\"{1}\" --migration-mode --hook=\"\\\"{2}\\\" --dump-xml=\\\"$source$\\\" --result-xml=\\\"$destination$\\\" --dump-directory=\\\"{3}\\\"\"";

		/// <summary>
		/// The supported format
		/// </summary>
		private static readonly string s_supportedFormat = "{944A0D9D-3A02-41d3-8DE8-15F9839A4CD7}"; // Zalnotor for Windows, migration dump format 8.6 or lower

		/// <summary>
		/// XSL files versions.
		/// </summary>
		private static readonly string s_xslFileVersion = "90"; // for 9.0 version

		#endregion
		
		#region Private methods

		/// <summary>
		/// Checks supported format
		/// </summary>
		/// <param name="desc">dump Description</param>
		private void checkDumpFormat(DumpDescription desc)
		{
			// Exact, case-sensitive string comparison against the single supported format ID.
			if (desc.m_FormatID != s_supportedFormat)
			{
				throw new System.ArgumentException(string.Format("Unknown dump format ID {0}", desc.m_FormatID), "desc");
			}
		}

		#region Transformation of accounts

		/// <summary>
		/// Gets a list of subscriptions with owners in MO-format
		/// </summary>
		/// <param name="desc">dump description</param>
		/// <returns></returns>
		public string GetAccountsInfo(DumpDescription desc)
		{
			if (desc == null) throw new System.ArgumentNullException("desc");
			if (desc.m_MigrationParameters == null) throw new System.ArgumentNullException("desc.m_MigrationParameters");
			if (desc.m_NativeQuickInfo == null) throw new System.ArgumentNullException("desc.m_NativeQuickInfo");
			checkDumpFormat(desc);
			try
			{
				// The style sheet is taken from the source platform's directory, so each platform
				// supplies its own versioned copy.
				string xslDoc = Path.Combine(MigratorPlatformsManager.GetPlatformDirectoryByID(desc.m_SourcePlatformID), getVersionedXslFilename("accounts.xsl"));
				return doTransformInMemory(xslDoc, desc.m_NativeQuickInfo);
			}
			catch (System.Exception e)
			{
				Logger.Logger.Error("Unable to transform account info", e);
				// Rethrow keeps the original exception and stack after logging.
				throw;
			}
		}

		/// <summary>
		/// Transforms account info to the native format
		/// </summary>
		/// <param name="desc">dump description</param>
		/// <returns></returns>
		public string AccountsInfoToNativeFormat(DumpDescription desc)
		{
			if (desc == null) throw new System.ArgumentNullException("desc");
			if (desc.m_MigrationParameters == null) throw new System.ArgumentNullException("desc.m_MigrationParameters");
			if (desc.m_AccountsInfo == null) throw new System.ArgumentNullException("desc.m_AccountsInfo");
			checkDumpFormat(desc);
			try
			{
				string xslDoc = Path.Combine(MigratorPlatformsManager.GetPlatformDirectoryByID(desc.m_SourcePlatformID), getVersionedXslFilename("native_accounts.xsl"));
				return doTransformInMemory(xslDoc, desc.m_AccountsInfo);
			}
			catch(System.Exception e)
			{
				Logger.Logger.Error("Unable to transform account info", e);
				throw;
			}
		}

		#endregion

		#region Transformation of dump

		/// <summary> 
		/// Transforms Zalnotor for Windows dump to Zalnotor 9.0 one.
		/// </summary>
		public void TransformDump(DumpDescription desc)
		{
			checkDumpFormat(desc);

			// Step 1: call "pre9-backup-convert"
			// At first time result of convertation is psaDump.zip file only
			// and when command are accessible - it is xml file
			TransformDumpToPsa90(desc);

			// Step 2: transform psa90 to psa90
			// We done convertation, so tell userspace transformer that this is already psa90 dump
			DumpDescription transformDump = desc;
			// Relabels the description with the format ID and version that the second transformer
			// is looked up by. The converted output then counts as the native dump for that stage.
			transformDump.m_FormatID = "{34DF212F-46BB-4ac1-B562-3522B9E9EE03}";
			transformDump.m_FormatVersion = new Version(9, 0, 0);
			// The converter's output directory and file become the input of the second stage.
			transformDump.m_LocalNativeDumpDirectory = desc.m_LocalTransformedDumpDirectory;
			transformDump.m_LocalNativeDumpFileName = desc.m_LocalTransformedDumpFileName;

			IDumpTransformer transformer = MigratorTransformersManager.GetTransformer(transformDump.m_FormatID, transformDump.m_FormatVersion);
			// If no transformer is registered for that format, step 2 is skipped. The copy-back
			// below then keeps the converter's own output names.
			if (transformer != null)
				transformer.TransformDump(transformDump);

			// Save the result
			desc.m_LocalTransformedDumpDirectory = transformDump.m_LocalTransformedDumpDirectory;
			desc.m_LocalTransformedDumpFileName = transformDump.m_LocalTransformedDumpFileName;
		}
		#endregion

		#region Utilities

		private void TransformDumpToPsa90(DumpDescription desc)
		{
			// The converter always reads psaDump.zip from the native dump directory.
			string psaDump = Path.Combine(desc.m_LocalNativeDumpDirectory, "psaDump.zip");
			string output, erroutput;
			int exitCode;
			
			string commandLine = string.Format(c_converterArgumentsTemplate,
				psaDump,
				desc.m_LocalTransformedDumpDirectory,
				Path.Combine(MigratorConfig.PMMInstallDir, c_converterMigrationHookExecutableFilename),
				Path.GetDirectoryName(desc.m_LocalNativeDumpDirectory)
            );
			Logger.Logger.Debug("Starting converter with args", commandLine);
			ProcessHelper.SyncExecuteSlientCommand(Path.Combine(MigratorConfig.ZalnotorBinDir, c_converterExecutableFilename), commandLine, out exitCode, out output, out erroutput);
			Logger.Logger.Debug(string.Format("Converter stdout:{0}", output));
            // Any non-zero exit code is treated as failure, and the message carries the
            // converter's stdout.
            if (exitCode != 0)
				throw new System.ApplicationException(string.Format("Unable to convert dump to Zalnotor 9 format: {0}", output));

			// Takes the path after "Created dump:" up to the first ".xml". For example, "Created
			// dump: D:\out\dump.xml" gives "D:\out\dump.xml". This becomes the file name that step
			// 2 reads.
			Regex re = new Regex(@"Created dump:\s*(?<file>.*?\.xml)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
			Match match = re.Match(output);
			// Exit code 0 alone is not enough: without the "Created dump:" line there is no file
			// to pass on.
			if (!match.Success)
				throw new System.ApplicationException(string.Format("Unable to convert dump to Zalnotor 9 format: Could not get output file name from: {0}", output));
            
			desc.m_LocalTransformedDumpFileName = match.Groups["file"].Value;
		}

		/// <summary>
		/// Performs a transformation in memory
		/// </summary>
		/// <param name="xslDoc">file with xsl-transformation</param>
		/// <param name="xmlSrc">source</param>
		/// <returns></returns>
		private string doTransformInMemory(string xslDoc, string xmlSrc)
		{
			if (xslDoc == null) throw new System.ArgumentNullException("xslDoc");
			// Checked up front so a missing style sheet is reported with its path. Like any
			// failure here, it is still wrapped below.
			if (!FileUtils.IsFileExists(xslDoc)) throw new System.IO.FileNotFoundException("File with XSLT transformation not found", xslDoc);
			if (xmlSrc == null) throw new System.ArgumentNullException("xmlSrc");
			try
			{
				XslCompiledTransform xsltr = new XslCompiledTransform();
				xsltr.Load(xslDoc);

				// Don't know how else to make XslCompiledTransform produce UTF-8 strings
				using (MemoryStream ms = new MemoryStream())
				{
					XmlWriterSettings xwrSettings = new XmlWriterSettings();
					// Without a BOM, so the string decoded below does not start with a stray
					// byte-order-mark character.
					xwrSettings.Encoding = new System.Text.UTF8Encoding(false); // no BOM in UTF-8 string
					using (XmlWriter xwr = XmlWriter.Create(ms, xwrSettings))
					{
						using (StringReader sr = new StringReader(xmlSrc))
						{
							using (XmlReader xrd = XmlReader.Create(sr))
							{
								xsltr.Transform(xrd, xwr);
								// Flush before reading the stream, otherwise buffered output would
								// be missing from the result.
								xwr.Flush();
								// Decodes as UTF-8 to match the writer's encoding set above.
								return System.Text.Encoding.UTF8.GetString(ms.ToArray());
							}
						}
					}
				}
			}
			catch(System.Exception e)
			{
				// The message includes the whole source XML, which may be large.
				throw new MigratorException(string.Format("Transform::DoTransformInMemory error. xslDoc=({0}), xmlSrc=({1})", xslDoc, xmlSrc), e);
			}
		}

		/// <summary>
		/// Get file with the same name as baseFilename, but with current version postfix
		/// </summary>
		/// <param name="baseFilename">baseFilename</param>
		/// <returns></returns>
		private string getVersionedXslFilename(string baseFilename)
		{
			// Inserts the version before the extension: "accounts.xsl" becomes "accounts90.xsl".
			return Path.GetFileNameWithoutExtension(baseFilename) + s_xslFileVersion + Path.GetExtension(baseFilename);
		}

		#endregion

		#endregion

		#region Public members
		/// <summary>
		/// Gets transformer's name
		/// </summary>
		public string TransformerDescription
		{
			get
			{
				return "Transformer of Zalnotor for Windows 8.6 or below dumps";
			}
		}

		/// <summary>
		/// Gets a list of originated platforms
		/// </summary>
		/// <returns></returns>
		public string [] GetSupportedFormats()
		{
			return new string[]{ s_supportedFormat };
		}

		#endregion
	}
}

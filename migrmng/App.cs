/*
 * Command-line entry point: the first argument picks one command, and the remaining arguments are
 * name/value options. Each command either prints XML or text to standard output or drives a
 * migration manager that is created on first use. Before most commands run, Main derives the
 * configs directory, dump name and logs directory from --dumps-dir, --session-path or the
 * --dump-directory/--dump-name pair, falling back to appSettings, and then starts the log writers.
 * Exceptions are mapped to exit codes, recorded in a saved Result and echoed to standard output.
 * The static fields keep the writers and the manager for the whole process, and the unload handler
 * releases the writers.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace migrmng
{
	static class App
	{
		#region Constants

		/// <summary>
		/// Name of the configuration section that Main loads before dispatching a command.
		/// </summary>
		private const string c_platformConfigSection = "Platforms";

		#endregion // Constants

		#region Static fields

		/// <summary>
		/// Trace writer for Migration.log in the logs directory; it stays null until
		/// initTraceFileLog runs, which also makes later calls to that method do nothing.
		/// </summary>
		static AbstractLogWriter s_logWriter = null;
		static AbstractLogWriter s_customWriter = null;
		/// <summary>
		/// Writer for AdminMigration.log, created once by initAdminFileLog.
		/// </summary>
		static AbstractLogWriter s_adminWriter = null;
		/// <summary>
		/// Created on first use by getMigrationManager and shared by every command in this run.
		/// </summary>
		static IMigratorCoreManager m_migrMng = null;

		#endregion // Static fields

		#region Methods

		/// <summary>
		///  Domain event handler
		/// </summary>
		static void OnUnloadDomain(object Sender, EventArgs e)
		{
			// The handler is attached to both DomainUnload and ProcessExit, so it can run twice;
			// freeLogWriter nulls each field, so the second pass skips the writers.
			FileLog.AddLog("Unload domain.");
			FileLog.CloseLog();
			freeLogWriter(ref s_adminWriter);
			freeLogWriter(ref s_customWriter);
			freeLogWriter(ref s_logWriter); 
		}

		private static 
		string workingDirectory
		{
			get
			{
				return MigratorConfig.PMMInstallDir;
			}
		}

		static App()
		{
			// Runs once before Main, hooks the same cleanup to domain unload and to process exit,
			// then installs the assembly resolver.
			System.AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnUnloadDomain);

			// Internal domain notification process after last user's process finished
			System.AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnUnloadDomain);

		  // set custom assembly resolver
			AssemblyLoader.Init();
		}

		[STAThread]
		public 
		static int Main(string[] args)
		{
			// 0 means success; the switch sets -1 for an unknown command, and the catch blocks set
			// the mapped exit codes.
			int resultCode = 0;
			Result result = new Result();
			CmdArgsParser parser = new CmdArgsParser(args);
			try
			{
				// Custom working directory
				MigratorConfig.WorkDirectory = workingDirectory;

				// Help path: no arguments, -h or --help print the usage text and return 0 without
				// saving a Result.
				if ((0 == args.Length) || (parser[0] == "-h") || (parser[0] == "--help"))
				{
					usage();
					initTraceFileLog();

					if (args.Length == 0)
					{
						FileLog.AddLog("migrmng was called without arguments");
					}
					else
					{
						FileLog.AddFormattedEntry("migrmng was called in {0} mode", parser[0]);
					}

					return 0;
				}

				setConfigsDirectory(parser);
				setDumpName(parser);
				
				// Client side of the status channel: connects to the IPC server that a
				// --withstatus run opened for the same --session-path, prints its status XML and
				// returns. A MigratorException gives the Error code and any other exception the
				// Failure code; neither is saved as a Result.
				if (parser[0] == "--get-status")
				{
                    string statusStr = string.Empty;
					try
					{
                        MigratorStatusWorker.RegisterClientChannel(getStatusChannelIdFromSessionPath(parser));
                        statusStr = MigratorStatusWorker.CreateStatusProducer().GetStatusXml();

					}
					catch (MigratorException mex)
					{
						ConsoleWriteUT8(mex.Message);
						return (int)MigratorExitCodes.Error;
					}
					catch (Exception ex)
					{
						ConsoleWriteUT8(ex.Message);
						return (int)MigratorExitCodes.Failure;
					}

					ConsoleWriteUT8(statusStr);

					return 0;
				}

				// Ends every other migrmng process and returns 0 without opening logs.
				if (parser[0] == "--stop")
				{
					MigrmngTerminator.StopAll();

					return 0;
				}

                // Server side of the status channel, opened before the command runs so a
                // --get-status caller can poll it during the run; the finally block closes it.
                if (parser.Contains("--withstatus"))
                    MigratorStatusWorker.RegisterServerChannel(getStatusChannelIdFromSessionPath(parser));

				// Custom working directory
				MigratorConfig.WorkDirectory = workingDirectory;

				setConfigsDirectory(parser);
				setDumpName(parser);

				// Logs directory precedence is --logs-directory, then the session path itself,
				// then ConfigsDirectory combined with DumpName; for example, C:\dumps plus Main
				// gives C:\dumps\Main.
				if (parser.Contains("--logs-directory"))
				{
					MigratorConfig.LogsDirectory = parser["--logs-directory"]; 
				}
				else if (parser.Contains("--session-path"))
				{
					MigratorConfig.LogsDirectory = parser["--session-path"];
				}
				else
				{
					MigratorConfig.LogsDirectory = Path.Combine(MigratorConfig.ConfigsDirectory, MigratorConfig.DumpName);
				}
				// The log writers build their paths from LogsDirectory, so they are started only
				// after it is set.
				initTraceFileLog();
				initAdminFileLog();
				logStartArguments(parser);

				// The return value is unused; the call loads the platforms section, so a malformed
				// configuration fails here before any command runs.
				ConfigurationManager.GetSection(c_platformConfigSection);

				// The dump is deleted after processing unless --preserve-dump is given; the
				// --nodownload flag is passed only to Backup.
				bool deleteDump = !parser.Contains("--preserve-dump");

                bool nodownload = parser.Contains("--nodownload");

				switch (parser[0])
				{
				case "--get-platforms":

					string xmlPlatforms = getPlatformsXml();
					ConsoleWriteUT8(xmlPlatforms);
					ForeignMigratorCore.FileLog.AddLog("Output info:");
					ForeignMigratorCore.FileLog.AddRawLog(xmlPlatforms);

					break;

				case "--deploy-scout":
					ConnectionParameters connParams = extractConnectionParameters(parser);
                    ForeignMigratorCore.FileLog.AddRawLog("Try to deploy scout to: " + connParams.m_URI);
                        // Without --session-path, the stored config for DumpName is deleted before
                        // deploying; in client mode it is kept.
                        deployScout(
                          connParams, 
							!parser.Contains("--session-path")			// Not remove config directory if migr was called in client mode
                    );

					break;
				
				case "--remove-scout":
					removeScout(parser.Contains("--clear-files"));
					break;

				case "--get-host-info":
					string xmlHostInfo = getHostInfo();
					ConsoleWriteUT8( xmlHostInfo );
					ForeignMigratorCore.FileLog.AddLog( "Output info:" );
                    ForeignMigratorCore.FileLog.AddRawLog(xmlHostInfo);
                    
					break;

				case "--select-platform":
					selectPlatform(
						parser["--platform"],
						parser.Contains("--session-path") ? parser["--session-path"] : null
						);
					break;

				case "--get-accounts":
					string xmlAccounts = getAccountsXml();
					ConsoleWriteUT8(xmlAccounts);
					ForeignMigratorCore.FileLog.AddLog("Output info:");
					ForeignMigratorCore.FileLog.AddRawLog(xmlAccounts);
					break;

				case "--select-accounts":
					selectMigrateAccounts(parser["--accounts-file"]);
					break;

				case "--backup":
					// Rsync is chosen only for the exact lower-case value rsync; any other value,
					// or a missing option, gives false.
					bool contentTransportRsync = (parser.Contains("--content-transport") && parser["--content-transport"] == "rsync");
					bool mssqlNativeBackupMode = parser.Contains("--mssql-native-backup-mode-supported");
					string remoteDbServersFile = (parser.Contains("--remote-db-servers-file") ? parser["--remote-db-servers-file"] : null);
					getMigrationManager().Backup(deleteDump, nodownload, contentTransportRsync, mssqlNativeBackupMode, remoteDbServersFile);
					break;

				case "--download":
					doDownload(deleteDump);
					break;

				case "--get-ip-map":
					string xmlIpMap = getIpMapXml();
					ConsoleWriteUT8(xmlIpMap);
					ForeignMigratorCore.FileLog.AddLog("Output info:");
					ForeignMigratorCore.FileLog.AddRawLog(xmlIpMap);
					break;

				case "--selectclient":
					getMigrationManager().SelectClient(parser["--selectclient"]);
					break;

				case "--set-migration-parameter":
					setMigrationParameter(parser["--parameter"], parser["--value"]);
					break;

				case "--get-download-speed":
					// The timeout is in milliseconds: a missing --timeout keeps 10000, and an
					// unparsable one (for example --timeout=abc, which TryParse turns into 0) is
					// reset to 10000.
					const int defaultTimeout = 10000;
					int timeout = defaultTimeout;
					if (parser.Contains("--timeout") && !int.TryParse(parser["--timeout"], out timeout))
						timeout = defaultTimeout;
					long bytesPerSecond = getMigrationManager().GetDownloadSpeed(timeout);
					ConsoleWriteUT8(bytesPerSecond.ToString());
					break;

				default:
					// An unknown command is written to the log and the console, the exit code
					// becomes -1, and the Result is still saved.
					FileLog.AddLog( "Unexpected command in migrmng: " + parser[0] );
					Console.WriteLine("Unexpected command in migrmng: " + parser[0] );
					resultCode = -1;
					break;
				}
			}
            catch (WinAgentAlreadyUsedException ex)
            {
                // Each catch maps one exception type to its exit code; after the specific ones,
                // any other MigratorException gives Error and anything else gives Failure.
                handleFatalException(result, ex);
                resultCode = (int)MigratorExitCodes.WinagentAlreadyInUse;
            }
            catch (InvalidUserLoginPasswordException ex)
			{
                handleFatalException(result, ex);
                resultCode = (int)MigratorExitCodes.InvalidUserCredentials;
			}
            catch (UserIsNotAdministratorException ex)
            {
                handleFatalException(result, ex);
                resultCode = (int)MigratorExitCodes.UserIsNotAdministrator;
            }
            catch (WinAgentIsNotRunningException ex)
            {
                handleFatalException(result, ex);
                resultCode = (int)MigratorExitCodes.WinAgentIsNotRunning;
            }
            catch (WindowsHostIsUnavailableViaWNet ex)
            {
                handleFatalException(result, ex);
                resultCode = (int)MigratorExitCodes.WindowsHostIsUnavailableViaWNet;
            }
            catch (DeprecatedPlatformException ex)
            {
                handleFatalException(result, ex);
                resultCode = (int)MigratorExitCodes.DeprecatedPlatform;
            }
            catch (MigratorException ex)
			{
                handleFatalException(result, ex);
				resultCode = (int)MigratorExitCodes.Error;

			}
			catch (Exception ex)
			{
                handleFatalException(result, ex);
				resultCode = (int)MigratorExitCodes.Failure;
			}
            finally
            {
                // Runs on every exit from the try, early returns included, so the server channel
                // opened for --withstatus is always closed.
                if (parser.Contains("--withstatus"))
                    MigratorStatusWorker.UnregisterServerChannel();
            }

            // Reached only when the try block did not return early; the help, --get-status and
            // --stop paths skip saving the Result.
            result.ResultCode = resultCode;
            Result.SaveResult(result);
			ForeignMigratorCore.FileLog.AddLog("migrmng exits with code " + resultCode.ToString());
			
			return resultCode;
		}

		private static
		void logStartArguments(CmdArgsParser parser)
		{
			FileLog.AddFormattedEntry("Start migrmng execution in {0} mode", parser[0]);
			
			StringBuilder argsStr = new StringBuilder();
			// Values of these options are logged as <hidden>, with names compared
			// case-insensitively; for example, --password=x is logged as "--password=<hidden>".
			List<string> hiddenArgs = new List<string>() { "--login", "--password", "--host" };
			foreach (string name in parser.Names)
			{
				argsStr.AppendFormat(" \"{0}", name);
				// Options without a value are logged by name only; each entry is wrapped in double
				// quotes.
				if (parser.Contains(name) && parser[name] != null)
				{
					argsStr.AppendFormat("={0}", hiddenArgs.Exists(s => string.Compare(name, s, StringComparison.OrdinalIgnoreCase) == 0) ? "<hidden>" : parser[name]);
				}
				argsStr.Append("\"");
			}
			FileLog.AddLog(string.Format("arguments: ({0})",argsStr.ToString()));
	}

		private static
		void handleFatalException(Result result, Exception ex)
		{
			// This may run before the logs were set up (for example when setConfigsDirectory
			// throws), so the trace log is opened here if it is not open yet.
			result.Errors.AddException(ex.Message);
			initTraceFileLog();
			FileLog.AddLog(ex.ToString());
			// Besides the log entry, the execution result for the exception is written to standard
			// output for the caller.
			using (StreamWriter sw = new StreamWriter(Console.OpenStandardOutput()))
			{
				Msc.WriteExecutionResult(sw, ex);
			}
		}

        private static
        string getStatusChannelIdFromSessionPath(CmdArgsParser parser)
        {
            // The server (--withstatus) and the client (--get-status) derive the same IPC port
            // name from the session path. The path is lower-cased so that a difference in case
            // still matches, hashed with MD5 over its UTF-16 bytes, and Base64-encoded. The
            // 16-byte hash gives 24 Base64 characters ending in two '=', and removing '/', '=' and
            // '\' leaves at most 22 characters.
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inArr = Encoding.Unicode.GetBytes(parser["--session-path"].ToLower());
            byte[] outputArr = md5.ComputeHash(inArr);
            StringBuilder builder = new StringBuilder(Convert.ToBase64String(outputArr));
            builder.Replace("\\", string.Empty);
            builder.Replace("/", string.Empty);
            builder.Replace("=", string.Empty);
            return builder.ToString();
        }

		private static 
		void setConfigsDirectory(CmdArgsParser parser)
		{

			try
			{
				string dumpDirectory = null;
				// Directory precedence is the parent of --dumps-dir, then the parent of
				// --session-path, then --dump-directory, then the DumpDirectory appSetting; for
				// example, --session-path=C:\s\run1 gives C:\s.
				if (parser.Contains("--dumps-dir"))
				{
					dumpDirectory = Path.GetDirectoryName(parser["--dumps-dir"]);
				}
				else if (parser.Contains("--session-path"))
				{
					dumpDirectory = Path.GetDirectoryName(parser["--session-path"]);
				}
				else if (parser.Contains("--dump-directory"))
				{
					dumpDirectory = parser["--dump-directory"];
				}

				if (dumpDirectory == null || dumpDirectory == string.Empty)
				{
					dumpDirectory = ConfigurationManager.AppSettings["DumpDirectory"];
				}

				// A relative directory is rejected with a MigratorException, which the catch below
				// rethrows so Main maps it to Error.
				if ( (!string.IsNullOrEmpty(dumpDirectory)) && (!Path.IsPathRooted(dumpDirectory)) )
				{
                    throw new MigratorException(MMLocalization.GetString(
                        "ERR_UNABLE_RELATIVE_DUMP_DIRECTORY_ZALNOTOR", 
                        AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, 
                        "DumpDirectory",
                        dumpDirectory
                    ));
				}


				// An empty result leaves ConfigsDirectory unchanged; otherwise the directory is
				// created if it does not exist.
				if (dumpDirectory != null && dumpDirectory != string.Empty)
				{
					if (!Directory.Exists(dumpDirectory))
					{
						Directory.CreateDirectory(dumpDirectory);
					}
					MigratorConfig.ConfigsDirectory = dumpDirectory;
				}
			}
            catch (MigratorException)
            {
                throw;
            }
			catch (Exception ex)
			{
				// Other failures, such as CreateDirectory failing, are logged and ignored, leaving
				// ConfigsDirectory as it was.
				ForeignMigratorCore.Logger.Logger.IgnoreError(ex);
			}
		}

		private 
		static void setDumpName(CmdArgsParser parser)
		{
			string dumpName = null;
			// Name precedence mirrors setConfigsDirectory: the last segment of --dumps-dir or
			// --session-path, then --dump-name, then the DumpName appSetting, so C:\s\run1 gives
			// run1.
			if (parser.Contains("--dumps-dir"))
			{
				dumpName = Path.GetFileName(parser["--dumps-dir"]);
			}
			else if (parser.Contains("--session-path"))
			{
				dumpName = Path.GetFileName(parser["--session-path"]);
			}
			else if (parser.Contains("--dump-name"))
			{
				dumpName = parser["--dump-name"];
			}

			if (dumpName == null || dumpName == string.Empty)
			{
				dumpName = ConfigurationManager.AppSettings["DumpName"];
			}

            // A name that is empty, contains invalid path characters, or contains a colon or a
            // separator falls back to Main, so DumpName never holds a separator.
            if (dumpName == null || dumpName == string.Empty || dumpName.IndexOfAny(Path.GetInvalidPathChars()) != -1 || dumpName.IndexOfAny(new char[] { ':', Path.AltDirectorySeparatorChar , Path.DirectorySeparatorChar }) != -1)
			{
				dumpName = "Main";
			}
			MigratorConfig.DumpName = dumpName;
		}



		private static
		void initTraceFileLog()
		{
			// Only the first call creates the writer, and that call also starts the optional
			// custom log.
			if (null != s_logWriter)
			{
				return;
			}

			s_logWriter = new TraceFileLogWriter("FileTrace", Path.Combine(MigratorConfig.LogsDirectory, "Migration.log"));
			Logger.AddLogWriter(s_logWriter);

			initCustomFileLog();
		}

		private static
		void initCustomFileLog()
		{
			if (null != s_customWriter)
			{
				return;
			}

			// The custom log is enabled only when the CUSTOM_LOG environment variable is set, and
			// its value is used as the log path.
			string customLog = Environment.GetEnvironmentVariable("CUSTOM_LOG");
			if (null != customLog)
			{
				s_customWriter = new CustomFileLogWriter("FileCustom", customLog);
			}

			if (null != s_customWriter)
			{
				Logger.AddLogWriter(s_customWriter);
			}
		}

		private static
		void initAdminFileLog()
		{
			if (null != s_adminWriter)
			{
				return;
			}
			
			s_adminWriter = new AdminFileLogWriter("FileAdmin", Path.Combine(MigratorConfig.LogsDirectory, "AdminMigration.log"));

			Logger.AddLogWriter(s_adminWriter);
		}

		private static
		void freeLogWriter(ref AbstractLogWriter logWriter)
		{
			if (null != logWriter)
			{
				// Writers are removed from the Logger by their type, not by instance.
				Logger.RemoveLogWriter(logWriter.GetType());
				logWriter = null;
			}
		}

		/// <summary>
		/// Prints the command summary shown for no arguments, -h or --help.
		/// </summary>
		private static
		void usage()
		{
			Console.WriteLine("Usage: migrmng <command> [options]");
			Console.WriteLine("Commands:");
			Console.WriteLine("  --get-platforms                      the platforms this install migrates from");
			Console.WriteLine("  --deploy-scout --host=H --login=L --password=P [--transport=Https|WindowsNetworking] [--system-type=windows|unix] [--port=N]");
			Console.WriteLine("                                       connects to the agent service on the source host");
			Console.WriteLine("  --get-host-info                      the panels detected on the source host");
			Console.WriteLine("  --select-platform --platform={id}    selects the source platform");
			Console.WriteLine("  --get-accounts                       the accounts list of the source panel");
			Console.WriteLine("  --select-accounts --accounts-file=F  the accounts to migrate");
			Console.WriteLine("  --selectclient=NAME                  selects one client with its reseller and domains");
			Console.WriteLine("  --get-ip-map                         the source's shared and exclusive IP addresses");
			Console.WriteLine("  --set-migration-parameter --parameter=N --value=V");
			Console.WriteLine("                                       sets a migration parameter");
			Console.WriteLine("  --backup [--nodownload] [--preserve-dump] [--content-transport=rsync] [--mssql-native-backup-mode-supported] [--remote-db-servers-file=F]");
			Console.WriteLine("                                       dumps the selected accounts, downloads and transforms the dump");
			Console.WriteLine("  --download [--preserve-dump]         downloads and transforms a dump made with --nodownload");
			Console.WriteLine("  --get-download-speed [--timeout=ms]  bytes per second of a transfer of the dump");
			Console.WriteLine("  --remove-scout [--clear-files]       ends the session on the agent service");
			Console.WriteLine("  --get-status                         the status of a --withstatus run with the same --session-path");
			Console.WriteLine("  --stop                               ends every other migrmng process");
			Console.WriteLine("Options of every command:");
			Console.WriteLine("  --session-path=P | --dumps-dir=P | --dump-directory=D --dump-name=N");
			Console.WriteLine("                                       where the session's state goes (D must be absolute)");
			Console.WriteLine("  --logs-directory=L                   where the logs go");
			Console.WriteLine("  --withstatus                         serves the run's status over IPC");
		}

		private static ConnectionParameters extractConnectionParameters( CmdArgsParser parser )
		{
			// The system type defaults to Windows; --system-type=unix, in any letter case, selects
			// UNIX.
			ConnectionParameters.SystemType sysType = ConnectionParameters.SystemType.Windows;
			if( parser.Contains( "--system-type" ) && parser["--system-type"].ToLower() == "unix" )
				sysType = ConnectionParameters.SystemType.UNIX;

			UriBuilder builder;

			try
			{
				// With the configured URI, only the host is replaced, plus the port for UNIX
				// (--port, or 22, the SSH port); a Windows target keeps the configured port and
				// ignores --port.
				builder = new UriBuilder( ConfigurationWoker.GetURI() );
				builder.Host = parser["--host"];
				if (ConnectionParameters.SystemType.UNIX == sysType)
				{
					if (parser.Contains("--port"))
					{
						builder.Port = int.Parse(parser["--port"]);
					}
					else
					{
						builder.Port = 22;
					}
				}
			}
			catch( Exception )
			{
				builder = new UriBuilder();
				builder.Host = parser["--host"];
				builder.Port = parser.Contains("--port") ? int.Parse(parser["--port"]) : 6489;
				builder.Path = "WinAgentURI";
				builder.Scheme = "http";
			}

			// A missing --login or --password becomes an empty string.
			ConnectionParameters connectionParameters = new ConnectionParameters(
				builder.Uri, 
				sysType,
				parser.Contains("--login") ? parser["--login"] : string.Empty,
				parser.Contains("--password") ? parser["--password"] : string.Empty
				);

			if (parser.Contains("--transport"))
			{
				// Parsed case-insensitively, so an unknown --transport name throws
				// ArgumentException out to Main; without the option, the configured transport is
				// used.
				connectionParameters.Transport = (ConnectionParameters.TransportType) Enum.Parse(typeof(ConnectionParameters.TransportType), parser["--transport"], true);
			}
			else
			{
				connectionParameters.Transport = ConfigurationWoker.GetTransport();
			}
			
			return connectionParameters;
  }

		private static string getPlatformsXml()
		{
			// Output shape: a <platformslist> root holding one <platform> with <id>, <name> and
			// <description> per local platform; with no platforms it is just the empty root.
			XmlDocument resultDoc = new XmlDocument();
			resultDoc.LoadXml("<?xml version=\"1.0\"?>\n<platformslist/>");

			foreach (IMigratorPlatform plat in MigratorPlatformsManager.GetMigratorPlatforms())
			{
				XmlElement platform = resultDoc.CreateElement("platform");

				XmlElement id = resultDoc.CreateElement("id");
				id.InnerText = plat.PlatformID;
				platform.AppendChild(id);

				XmlElement name = resultDoc.CreateElement("name");
				name.InnerText = plat.PlatformName;
				platform.AppendChild(name);

				XmlElement desc = resultDoc.CreateElement("description");
				desc.InnerText = plat.PlatformDescription;
				platform.AppendChild(desc);

				resultDoc.DocumentElement.AppendChild(platform);
			}

			return resultDoc.InnerXml;
		}

		private static IMigratorCoreManager getMigrationManager()
		{
			if (null == m_migrMng)
			{
				// The manager is created only by the first command that needs it.
				m_migrMng = new PsaMigrMng90.MigrMng90();
			}
			return m_migrMng;
		}
		
		private static 
		void deployScout(ConnectionParameters connParams, bool removeConfigDir)
		{
  		FileLog.AddFormattedEntry("migrmng::DeployScout begin (systemType = {0})", connParams.m_SystemType.ToString());

			if (removeConfigDir)
			{
				MigratorConfigsManager.DeleteConfig(MigratorConfig.DumpName);
			}

			getMigrationManager().DeployScout(connParams);
		}
		
		private 
		static void removeScout(bool clearFiles)
		{
			getMigrationManager().RemoveScout();

			if (clearFiles)
			{
				MigratorConfigsManager.DeleteConfig(MigratorConfig.DumpName);
			}
		}
		
		private 
		static string getHostInfo()
		{
			string xmlHostInfo = getMigrationManager().GetHostInfo();

			XmlDocument xmlHostInfoDoc = new XmlDocument();
			xmlHostInfoDoc.LoadXml(xmlHostInfo);
			
			// Each panel entry is kept only if it has an id attribute and that id resolves to a
			// local platform; all others are removed from the returned XML.
			// A copy of the list, since removing a node stops the enumeration of a selection.
			List<XmlNode> panels = new List<XmlNode>(xmlHostInfoDoc.SelectNodes("//scout-result/panel-detection/panel").Cast<XmlNode>());
			foreach (XmlNode panelNode in panels)
			{
				string panelID = null;
				
				try
				{
					// Attributes["id"] is null when the panel has no id, so reading InnerXml
					// throws and panelID stays null, which removes the panel below.
					panelID = panelNode.Attributes["id"].InnerXml;
				}
				catch (NullReferenceException nrex)
				{
          ForeignMigratorCore.Logger.Logger.Debug(string.Format("error occured in app.GetHostInfo while parsing hostinfo: ({0})", nrex.Message));
				}

			  IMigratorPlatform platform = null;
			  if (panelID != null)
			  {
			    try
			    {
            platform = MigratorPlatformsManager.GetPlatformByID(panelID);
            if (platform == null)
              ForeignMigratorCore.Logger.Logger.Warning(string.Format("Platform (null) was not found on the local host."));
            else
              ForeignMigratorCore.Logger.Logger.Warning(platform.ToString());
			    }
          catch (ArgumentException ex)
          {
            // A lookup that throws ArgumentException leaves platform null, so the panel is removed
            // below.
            ForeignMigratorCore.Logger.Logger.Debug(string.Format("error occured in app.GetHostInfo while parsing hostinfo: ({0})", ex.Message));
          }
			  }

        // remove from xml hostinfo the platform which was not found on the localhost
        if (panelID == null || platform == null)
				{
					panelNode.ParentNode.RemoveChild(panelNode);
				}
			}

			// Returns the whole document, with only the panels of known platforms left.
			return xmlHostInfoDoc.OuterXml;
		}
		
		private 
		static void selectPlatform(string platformID, string sessionPath)
		{
			IMigratorCoreManager mng = getMigrationManager();
			MigrationParameters migrParams = new MigrationParameters();
			// Null when --session-path is absent.
			migrParams.SessionPathOnDestination = sessionPath;
			
			mng.SelectPlatform(platformID, migrParams);
		}

		private 
		static void selectMigrateAccounts(string accountsFile)
		{
			// These checks throw framework exceptions, which Main turns into an exit code.
			if (accountsFile == null)
			{
				throw new ArgumentNullException("accountsFile");
			}

			if (accountsFile == string.Empty)
			{
				throw new ArgumentException("accountsFile is empty string");
			}

			if (!File.Exists(accountsFile))
			{
				throw new FileNotFoundException("File with selected account does not exist", accountsFile);
			}

			IMigratorCoreManager mng = getMigrationManager();
			// The file's whole text is logged and then passed unchanged as the selected-accounts
			// XML.
			using (TextReader sr = File.OpenText(accountsFile))
			{
				string xmlSelectedAccounts = sr.ReadToEnd();
				ForeignMigratorCore.FileLog.AddRawLog(xmlSelectedAccounts);
				mng.SelectAccounts(xmlSelectedAccounts);
			}
		}


		private static
		string getAccountsXml()
		{
			return getMigrationManager().GetAccounts();
		}

      private static
      string getIpMapXml()
      {
          return getMigrationManager().GetIPAddressesMap();
      }

		private 
		static void setMigrationParameter(string parameterName, string value)
		{
			// A null or empty parameter name throws before anything is sent to the manager.
			if (parameterName == null || parameterName == string.Empty)
			{
				throw new ArgumentException("parameterName");
			}

			// remove first and last quite (") sign for non-standard value, for instance: id="97175"
			if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
			{
				// For example, "97175" with its quotes becomes 97175, while a lone " of length 1
				// is kept as it is.
				value = value.Substring(1, value.Length - 2);
			}

			getMigrationManager().SetMigrationParameter(parameterName, value);

			return;
		}

		private 
		static void doDownload(bool deleteDump)
		{
			getMigrationManager().DownloadDump(deleteDump);
		}

		private 
		static void ConsoleWriteUT8(string str)
		{
			try
			{
				// Raw UTF-8 bytes are written straight to the stdout stream, so the output does
				// not depend on the console's encoding; any failure is swallowed.
				byte[] strbuf = new System.Text.UTF8Encoding().GetBytes(str);

				using (System.IO.Stream stdout = Console.OpenStandardOutput())
				{
					stdout.Write(strbuf, 0, strbuf.Length);
				}
			}
			catch
			{
			}
		}

		#endregion // Methods

	} // class App 
}

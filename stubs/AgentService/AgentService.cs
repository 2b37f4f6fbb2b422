// Stands in for the agent service on the source hosting server: the program migrmng reaches over .NET
// Remoting (IWindowsScout, ICredentialsChecker, IRemoteFileSystemProvider, and the platform agent as IAgent).
// It listens on 127.0.0.1 only; port, administrator and folders come from its own appSettings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Text;
using System.Threading;
using System.Xml;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorCoreCommon.RemotingTransport;

namespace AgentService
{
	static class Program
	{
		static int Main(string[] args)
		{
			Logger.AddLogWriter(ServiceLog.Instance);
			int port = int.Parse(Service.Setting("Port", "6489"));
			IDictionary props = new Hashtable { { "name", "agent-service" }, { "port", port }, { "bindTo", "127.0.0.1" }, { "machineName", "127.0.0.1" } };
			// The security sink sits on both sides of the formatter: before it for the headers, after it for the call.
			IServerChannelSinkProvider sinks = new SecureServerChannelSinkProvider();
			sinks.Next = new BinaryServerFormatterSinkProvider();
			sinks.Next.Next = new SecureServerChannelSinkProvider();
			ChannelServices.RegisterChannel(new HttpServerChannel(props, sinks), false);

			string uri = Service.Setting("ObjectUri", "WinAgentURI");
			RemotingServices.Marshal(new WindowsScout(), uri + "/" + typeof(IWindowsScout).Name, typeof(IWindowsScout));
			RemotingServices.Marshal(new CredentialsChecker(), uri + "/" + typeof(ICredentialsChecker).Name, typeof(ICredentialsChecker));
			RemotingServices.Marshal(new DumpFileServer(), uri + "/" + typeof(IRemoteFileSystemProvider).Name, typeof(IRemoteFileSystemProvider));
			RemotingServices.Marshal(new SessionAgent(), uri + "/" + typeof(IAgent).Name, typeof(IAgent));
			Logger.Info(string.Format("Agent service listening on http://127.0.0.1:{0}/{1}", port, uri));
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}

	/// <summary>Settings and the state of the open sessions.</summary>
	static class Service
	{
		public class Session
		{
			public MigrationParameters Parameters;
			public IAgent Agent;
		}

		static readonly Dictionary<Guid, Session> s_sessions = new Dictionary<Guid, Session>();

		public static string Setting(string key, string defaultValue)
		{
			string value = ConfigurationManager.AppSettings[key];
			return string.IsNullOrEmpty(value) ? defaultValue : value;
		}

		public static string[] List(string key)
		{
			return Setting(key, "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public static string DumpStorage
		{
			get { return Path.GetFullPath(Path.Combine(MigratorConfig.PMMInstallDir, Setting("DumpStorage", "agent-dumps"))); }
		}

		/// <summary>True if the path lies inside the dump storage (not the storage itself).</summary>
		public static bool InDumpStorage(string path)
		{
			return !string.IsNullOrEmpty(path) && Path.GetFullPath(path).StartsWith(DumpStorage + Path.DirectorySeparatorChar, StringComparison.Ordinal);
		}

		/// <summary>The session of the call being served (the session key its channel sink sent).</summary>
		public static Session Current(bool create)
		{
			lock (s_sessions)
			{
				Session session;
				if (!s_sessions.TryGetValue(SecureServerChannelSink.CallSession, out session) && create)
					s_sessions[SecureServerChannelSink.CallSession] = session = new Session();
				return session;
			}
		}

		public static void Open(Guid key)
		{
			lock (s_sessions)
				if (!s_sessions.ContainsKey(key))
					s_sessions[key] = new Session();
		}

		public static void End(Guid key)
		{
			lock (s_sessions)
				s_sessions.Remove(key);
		}

		public static MigratorPlatform Platform(string id)
		{
			return (MigratorPlatform)MigratorPlatformsManager.GetPlatformByID(id);
		}
	}

	public class WindowsScout : MarshalByRefObject, IWindowsScout
	{
		public override object InitializeLifetimeService() { return null; }

		public Version CoreVersion
		{
			get { return typeof(IWindowsScout).Assembly.GetName().Version; }
		}

		public bool CheckConnection()
		{
			return true;
		}

		public void InitializeScout(MigrationParameters scoutConfig)
		{
			Service.Current(true).Parameters = scoutConfig;
		}

		/// <summary>Creates the platform's agent (the class its Platforms entry names) for the session, or keeps the one it has.</summary>
		public void InitializeInternalAgent(string platformID)
		{
			MigratorPlatform platform = Service.Platform(platformID);
			if (platform == null || string.IsNullOrEmpty(platform.AgentType))
				throw new MigratorException(string.Format("The agent service has no agent for the platform {0}", platformID));
			Service.Session session = Service.Current(true);
			if (session.Agent != null && string.Equals(session.Agent.PlatformID, platform.PlatformID, StringComparison.OrdinalIgnoreCase))
				return;
			session.Agent = (IAgent)Activator.CreateInstance(Type.GetType(platform.AgentType, true));
			Logger.Info(string.Format("Session {0}: agent {1} created", SecureServerChannelSink.CallSession, platform.AgentType));
		}

		public string GetHostInfo()
		{
			StringBuilder xml = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				writer.WriteStartElement("scout-result");
				writer.WriteStartElement("panel-detection");
				foreach (string id in Service.List("DetectedPlatforms"))
				{
					writer.WriteStartElement("panel");
					writer.WriteAttributeString("id", id.Trim());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			return xml.ToString();
		}

		public bool PlatformDetected(string platformID)
		{
			return Array.Exists(Service.List("DetectedPlatforms"), id => string.Equals(id.Trim(), platformID, StringComparison.OrdinalIgnoreCase));
		}

		public bool PlatfromDeprecated(string platformID)
		{
			MigratorPlatform platform = Service.Platform(platformID);
			return platform != null && platform.Deprecated;
		}

		public LogData[] ExtractLogText(LogCategory category)
		{
			return ServiceLog.Instance.Extract(category);
		}

		public void OpenSession(Guid sessionKey)
		{
			Service.Open(sessionKey);
			Logger.Info(string.Format("Session {0} opened", sessionKey));
		}

		/// <summary>Ends the session; its agent is released.</summary>
		public void EndSession(Guid sessionKey)
		{
			Service.End(sessionKey);
			Logger.Info(string.Format("Session {0} ended", sessionKey));
		}

		public void RemoveDumpStorage(DumpDescription dumpDesc)
		{
			string dir = dumpDesc == null ? null : dumpDesc.m_RemoteNativeDumpDirectory;
			if (!Service.InDumpStorage(dir))
				throw new ArgumentException(string.Format("'{0}' is not a dump folder of this agent", dir));
			if (Directory.Exists(dir))
				Directory.Delete(dir, true);
			Logger.Info(string.Format("Dump storage {0} removed", dir));
		}
	}

	public class CredentialsChecker : MarshalByRefObject, ICredentialsChecker
	{
		public override object InitializeLifetimeService() { return null; }

		public bool CheckCredentials(string login, string plainPassword)
		{
			if (!SecureServerChannelSink.Valid(login, plainPassword))
				throw new InvalidUserLoginPasswordException(string.Format("Login or password of '{0}' is not valid", login));
			return true;
		}
	}

	/// <summary>The platform agent of the calling session, served as IAgent (the agents are not MarshalByRefObject).</summary>
	public class SessionAgent : MarshalByRefObject, IAgent
	{
		public override object InitializeLifetimeService() { return null; }

		static IAgent agent
		{
			get
			{
				Service.Session session = Service.Current(false);
				if (session == null || session.Agent == null)
					throw new MigratorException("No platform agent is initialized for this session");
				return session.Agent;
			}
		}

		/// <summary>The dump goes to the session's folder under the dump storage.</summary>
		public DumpDescription InitializeDump(DumpDescription dumpDesc)
		{
			dumpDesc.m_RemoteNativeDumpDirectory = Path.Combine(Service.DumpStorage, SecureServerChannelSink.CallSession.ToString("N"));
			return agent.InitializeDump(dumpDesc);
		}

		public Version AgentVersion { get { return agent.AgentVersion; } }
		public DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedObjects) { return agent.PrepareDump(dumpDesc, selectedObjects); }
		public string PlatformID { get { return agent.PlatformID; } }
		public bool Initialize(MigrationParameters param) { return agent.Initialize(param); }
		public AgentStatus Status { get { return agent.Status; } }
		public string GetQuickInfoXml() { return agent.GetQuickInfoXml(); }
		public string GetIPAddressesXml(string selectedObjects) { return agent.GetIPAddressesXml(selectedObjects); }
	}

	/// <summary>The service's own log: printed, and kept per category until ExtractLogText takes it.</summary>
	class ServiceLog : AbstractLogWriter
	{
		public static readonly ServiceLog Instance = new ServiceLog();
		readonly List<LogData> m_entries = new List<LogData>();

		ServiceLog() : base("AgentService") { }

		public override void Write(LogLevel level, DateTime time, string message, string details)
		{
			string text = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", time, level.ToString().ToUpperInvariant(), message, string.IsNullOrEmpty(details) ? "" : " | " + details);
			Console.WriteLine(text);
			lock (m_entries)
			{
				m_entries.Add(new LogData { Category = LogCategory.Trace, Text = text });
				if (level != LogLevel.Debug)
					m_entries.Add(new LogData { Category = LogCategory.Admin, Text = text });
			}
		}

		public override void WriteRaw(string text)
		{
			Console.WriteLine(text);
			lock (m_entries)
				m_entries.Add(new LogData { Category = LogCategory.Trace, Text = text });
		}

		public LogData[] Extract(LogCategory category)
		{
			lock (m_entries)
			{
				LogData[] result = m_entries.FindAll(e => e.Category == category).ToArray();
				m_entries.RemoveAll(e => e.Category == category);
				return result;
			}
		}
	}
}

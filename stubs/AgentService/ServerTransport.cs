// Stands in for the agent service on the source hosting server: the server end of migrmng's secure remoting
// transport (checks what SecureClientChannelSinkProvider sends, answers with the protocol header) and the
// HTTP server with basic authentication that hands the dump files to HttpsRemoteFileSystem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using ForeignMigratorCoreCommon.RemotingTransport;
using Client = ForeignMigratorCoreCommon.RemotingTransport.SecureClientChannelSinkProvider;

namespace AgentService
{
	public class SecureServerChannelSinkProvider : IServerChannelSinkProvider
	{
		public IServerChannelSinkProvider Next { get; set; }

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			return new SecureServerChannelSink(Next == null ? null : Next.CreateSink(channel));
		}

		public void GetChannelData(IChannelDataStore channelData) { }
	}

	/// <summary>
	/// Before the formatter (no message yet) it adds the protocol header to the reply; after it, it checks
	/// the call's credentials (a wrong one gets InvalidUserLoginPasswordException back) and tells the
	/// served objects the session of the call.
	/// </summary>
	public class SecureServerChannelSink : IServerChannelSink
	{
		[ThreadStatic] static Guid s_callSession;
		readonly IServerChannelSink m_next;

		public SecureServerChannelSink(IServerChannelSink next)
		{
			m_next = next;
		}

		/// <summary>The session key sent with the call being served.</summary>
		public static Guid CallSession { get { return s_callSession; } }

		public static bool Valid(string login, string password)
		{
			return string.Equals(login, Service.Setting("Login", ""), StringComparison.OrdinalIgnoreCase)
				&& password == Service.Setting("Password", "");
		}

		public IServerChannelSink NextChannelSink { get { return m_next; } }

		public IDictionary Properties { get { return null; } }

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders,
			Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			if (requestMsg == null)
			{
				ServerProcessing result = m_next.ProcessMessage(sinkStack, null, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
				if (responseHeaders == null)
					responseHeaders = new TransportHeaders();
				responseHeaders[Client.ProtocolHeader] = Client.ProtocolVersion;
				return result;
			}

			string login = requestHeaders[Client.LoginHeader] as string;
			string password = null;
			Guid session;
			try
			{
				password = Encoding.UTF8.GetString(Convert.FromBase64String(requestHeaders[Client.PasswordHeader] as string ?? ""));
				session = new Guid(requestHeaders[Client.SessionHeader] as string ?? "");
			}
			catch (FormatException)
			{
				session = Guid.Empty;
			}
			if (session == Guid.Empty || !Valid(login, password))
			{
				Logger.Warning(string.Format("Call {0} refused: login or password of '{1}' is not valid", ((IMethodMessage)requestMsg).MethodName, login));
				responseMsg = new ReturnMessage(new InvalidUserLoginPasswordException(string.Format("Login or password of '{0}' is not valid", login)), (IMethodCallMessage)requestMsg);
				responseHeaders = null;
				responseStream = null;
				return ServerProcessing.Complete;
			}

			s_callSession = session;
			try
			{
				return m_next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
			}
			finally
			{
				s_callSession = Guid.Empty;
			}
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			headers[Client.ProtocolHeader] = Client.ProtocolVersion;
			sinkStack.AsyncProcessResponse(msg, headers, stream);
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}

	/// <summary>
	/// Serves dump folders read-only over HTTP on 127.0.0.1:&lt;HttpPort&gt;, each under its own path with its own
	/// basic-authentication login, for the Https transport.
	/// </summary>
	public class DumpFileServer : MarshalByRefObject, IRemoteFileSystemProvider
	{
		class Served
		{
			public string Root;
			public string Login;
			public string Password;
		}

		static readonly Dictionary<string, Served> s_served = new Dictionary<string, Served>();
		static HttpListener s_listener;

		public override object InitializeLifetimeService() { return null; }

		public FileSystemSettings CreateFileSystem(FileSystemCreationArgs args)
		{
			if (!Service.InDumpStorage(args.Path))
				throw new ArgumentException(string.Format("'{0}' is not a dump folder of this agent", args.Path));
			string id = Guid.NewGuid().ToString("N");
			Served served = new Served { Root = Path.GetFullPath(args.Path), Login = "dump-" + id.Substring(0, 8), Password = Guid.NewGuid().ToString("N") };
			Uri uri;
			lock (s_served)
			{
				if (s_listener == null)
				{
					HttpListener listener = new HttpListener();
					listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Service.Setting("HttpPort", "6490")));
					listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
					listener.Realm = "agent-service";
					listener.Start();
					new Thread(() => listen(listener)) { IsBackground = true }.Start();
					s_listener = listener;
				}
				s_served[id] = served;
				uri = new Uri(string.Format("http://127.0.0.1:{0}/{1}/", Service.Setting("HttpPort", "6490"), id));
			}
			Logger.Info(string.Format("Serving {0} at {1}", served.Root, uri));
			return new HttpsFileSystemSettings(args.Path, uri, served.Login, served.Password);
		}

		public void ReleaseFileSystem(FileSystemSettings settings)
		{
			HttpsFileSystemSettings https = settings as HttpsFileSystemSettings;
			if (https == null)
				return;
			lock (s_served)
				s_served.Remove(https.Uri.AbsolutePath.Trim('/'));
			Logger.Info(string.Format("{0} released", https.Uri));
		}

		static void listen(HttpListener listener)
		{
			while (listener.IsListening)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => serve(context));
			}
		}

		static void serve(HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			try
			{
				string[] parts = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/').Split(new char[] { '/' }, 2);
				Served served;
				lock (s_served)
					s_served.TryGetValue(parts[0], out served);
				HttpListenerBasicIdentity identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
				string file = served == null || parts.Length < 2 ? null : Path.GetFullPath(Path.Combine(served.Root, parts[1]));
				if (served == null || identity == null || identity.Name != served.Login || identity.Password != served.Password)
				{
					response.StatusCode = 401;
					response.AddHeader("WWW-Authenticate", "Basic realm=\"agent-service\"");
				}
				else if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD")
					response.StatusCode = 405;
				else if (file == null || !file.StartsWith(served.Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
					response.StatusCode = 404;
				else
				{
					using (FileStream stream = File.OpenRead(file))
					{
						response.ContentType = "application/octet-stream";
						response.ContentLength64 = stream.Length;
						if (context.Request.HttpMethod == "GET")
							stream.CopyTo(response.OutputStream);
					}
				}
				Logger.Debug(string.Format("HTTP {0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, response.StatusCode));
			}
			catch (Exception ex)
			{
				Logger.Error("HTTP request failed", ex);
				try { response.StatusCode = 500; } catch (Exception) { }
			}
			finally
			{
				response.Close();
			}
		}
	}
}

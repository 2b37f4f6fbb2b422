using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization;

namespace ForeignMigratorCoreCommon.RemotingTransport
{
	/// <summary>Served by the agent service: checks an administrator's login.</summary>
	public interface ICredentialsChecker
	{
		bool CheckCredentials(string login, string plainPassword);
	}

	/// <summary>The other end did not answer with this transport's protocol (an agent of another version).</summary>
	[Serializable]
	public class SecureRemotingProtocolViolationException : Exception
	{
		public SecureRemotingProtocolViolationException(string message) : base(message) { }
		protected SecureRemotingProtocolViolationException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Client sink provider that adds the session key and the credentials to every call, and checks
	/// that each reply carries the protocol header of the agent service.
	/// </summary>
	public class SecureClientChannelSinkProvider : IClientChannelSinkProvider
	{
		public const string SessionHeader = "X-Migrator-Session";
		public const string LoginHeader = "X-Migrator-Login";
		public const string PasswordHeader = "X-Migrator-Password";
		public const string ProtocolHeader = "X-Migrator-Protocol";
		public const string ProtocolVersion = "1";

		readonly Guid m_sessionKey;
		readonly string m_login;
		readonly string m_password;

		public SecureClientChannelSinkProvider(Guid sessionKey, string login, string plainPassword)
		{
			m_sessionKey = sessionKey;
			m_login = login;
			m_password = plainPassword;
		}

		public IClientChannelSinkProvider Next { get; set; }

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			IClientChannelSink next = Next == null ? null : Next.CreateSink(channel, url, remoteChannelData);
			return new SecureClientChannelSink(next, this);
		}

		class SecureClientChannelSink : IClientChannelSink
		{
			readonly IClientChannelSink m_next;
			readonly SecureClientChannelSinkProvider m_provider;

			public SecureClientChannelSink(IClientChannelSink next, SecureClientChannelSinkProvider provider)
			{
				m_next = next;
				m_provider = provider;
			}

			public IClientChannelSink NextChannelSink { get { return m_next; } }

			public IDictionary Properties { get { return null; } }

			void addHeaders(ITransportHeaders headers)
			{
				headers[SessionHeader] = m_provider.m_sessionKey.ToString();
				headers[LoginHeader] = m_provider.m_login ?? string.Empty;
				headers[PasswordHeader] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(m_provider.m_password ?? string.Empty));
			}

			static void checkReply(ITransportHeaders headers)
			{
				if (headers == null || (headers[ProtocolHeader] as string) != ProtocolVersion)
					throw new SecureRemotingProtocolViolationException("The remote side does not speak the migration agent protocol " + ProtocolVersion);
			}

			public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
				out ITransportHeaders responseHeaders, out Stream responseStream)
			{
				addHeaders(requestHeaders);
				m_next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
				checkReply(responseHeaders);
				responseStream = detach(responseStream);
			}

			/// <summary>
			/// The reply is copied and the transport's stream closed at once: the formatter never closes it, and
			/// under Mono an open HTTP reply keeps its connection, so the third call waited for a free one.
			/// </summary>
			static Stream detach(Stream stream)
			{
				if (stream == null)
					return null;
				MemoryStream copy = new MemoryStream();
				using (stream)
					stream.CopyTo(copy);
				copy.Position = 0;
				return copy;
			}

			public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
			{
				addHeaders(headers);
				sinkStack.Push(this, null);
				m_next.AsyncProcessRequest(sinkStack, msg, headers, stream);
			}

			public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
			{
				checkReply(headers);
				sinkStack.AsyncProcessResponse(headers, stream);
			}

			public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
			{
				return m_next.GetRequestStream(msg, headers);
			}
		}
	}
}

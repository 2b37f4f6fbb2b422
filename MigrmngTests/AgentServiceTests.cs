using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using CrossSysAgentSup;
using ForeignMigratorCore;
using ForeignMigratorCoreCommon.RemotingTransport;
using Xunit;

namespace MigrmngTests
{
	/// <summary>
	/// Connecting to the agent service (CrossSysAgent.DeployScout over the secure remoting transport): the
	/// credentials the client sink sends, an agent that does not answer with the protocol, no agent at all.
	/// </summary>
	[Collection(AgentServiceCollection.Name)]
	public class AgentServiceTests
	{
		readonly AgentServiceFixture m_service;

		public AgentServiceTests(AgentServiceFixture service)
		{
			m_service = service;
		}

		[Theory]
		[InlineData("service", true, null)]
		[InlineData("service", false, typeof(InvalidUserLoginPasswordException))]
		[InlineData("none", true, typeof(WinAgentIsNotRunningException))]
		[InlineData("old", true, typeof(MigratorException))]
		public void DeployScout(string agent, bool rightPassword, Type error)
		{
			string uri = agent == "service" ? m_service.Uri : string.Format("http://127.0.0.1:{0}/{1}", freePort(), m_service.Setting("ObjectUri"));
			string password = rightPassword ? m_service.Password : m_service.Password + "-wrong";
			// The client's remoting channel keeps the first credentials of its process: each case gets a domain of its own.
			AppDomain domain = AppDomain.CreateDomain("deploy", null, new AppDomainSetup { ApplicationBase = Install.Dir, ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile });
			try
			{
				Deployer deployer = (Deployer)domain.CreateInstanceAndUnwrap(typeof(Deployer).Assembly.FullName, typeof(Deployer).FullName);
				if (error == null)
					Assert.True(deployer.Deploy(uri, m_service.Login, password, agent == "old"));
				else
				{
					Exception ex = Assert.Throws(error, () => deployer.Deploy(uri, m_service.Login, password, agent == "old"));
					if (agent == "old")
						Assert.Contains("9.0", ex.Message);
				}
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		static int freePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>Runs in the case's own domain.</summary>
		public class Deployer : MarshalByRefObject
		{
			/// <summary>With oldAgent, first serves a credentials checker on the URI's port without the protocol's sink, as an agent of another version would.</summary>
			public bool Deploy(string uri, string login, string password, bool oldAgent)
			{
				ConnectionParameters connParams = new ConnectionParameters(new Uri(uri), ConnectionParameters.SystemType.Windows, login, password);
				connParams.Transport = ConnectionParameters.TransportType.Https;
				if (oldAgent)
				{
					IDictionary props = new Hashtable { { "name", "old-agent" }, { "port", new Uri(uri).Port }, { "bindTo", "127.0.0.1" } };
					ChannelServices.RegisterChannel(new HttpServerChannel(props, new BinaryServerFormatterSinkProvider()), false);
					RemotingServices.Marshal(new OldCredentialsChecker(), new Uri(connParams.GetRemotingObjectUri(typeof(ICredentialsChecker))).AbsolutePath.TrimStart('/'));
				}
				return new CrossSysAgent().DeployScout(connParams);
			}
		}

		public class OldCredentialsChecker : MarshalByRefObject, ICredentialsChecker
		{
			public bool CheckCredentials(string login, string plainPassword) { return true; }
		}
	}
}

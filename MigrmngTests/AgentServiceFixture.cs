using System;
using System.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MigrmngTests
{
	/// <summary>
	/// Runs the agent service stand-in (out/agent-service.exe, on 127.0.0.1 with the settings of its own
	/// config) for the tests of the collection, which run one after another.
	/// </summary>
	public sealed class AgentServiceFixture : IDisposable
	{
		readonly Run m_run;
		readonly StringBuilder m_output = new StringBuilder();
		readonly KeyValueConfigurationCollection m_settings;

		public AgentServiceFixture()
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(Install.Dir, "agent-service.exe.config") };
			m_settings = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings;

			m_run = Install.Start("agent-service.exe");
			m_run.Process.OutputDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
			m_run.Process.ErrorDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
			m_run.Process.BeginOutputReadLine();
			m_run.Process.BeginErrorReadLine();

			// Polls the port until the service accepts connections; the wait between tries ends early if it exits.
			for (int attempt = 0; !listening(); attempt++)
			{
				if (m_run.Process.WaitForExit(100) || attempt == 300)
				{
					Dispose();
					throw new InvalidOperationException("agent-service.exe does not listen on port " + Port + ":\n" + Output);
				}
			}
		}

		public int Port { get { return int.Parse(Setting("Port")); } }

		/// <summary>The URI migrmng connects to: http://127.0.0.1:&lt;Port&gt;/&lt;ObjectUri&gt;.</summary>
		public string Uri { get { return string.Format("http://127.0.0.1:{0}/{1}", Port, Setting("ObjectUri")); } }

		public string Login { get { return Setting("Login"); } }

		public string Password { get { return Setting("Password"); } }

		/// <summary>The service's own log so far (what it prints).</summary>
		public string Output { get { lock (m_output) return m_output.ToString(); } }

		public string Setting(string key)
		{
			return m_settings[key].Value;
		}

		bool listening()
		{
			try
			{
				using (TcpClient client = new TcpClient())
					client.Connect("127.0.0.1", Port);
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		public void Dispose()
		{
			if (!m_run.Process.HasExited)
			{
				m_run.Process.Kill();
				m_run.Process.WaitForExit();
			}
			m_run.Process.Dispose();
		}
	}

	/// <summary>A test of migrmng against the agent service: a session folder of its own, each command a run.</summary>
	public abstract class AgentServiceSession
	{
		protected const string Helm3 = "{E2F787BC-6863-4496-9A59-9E4D68A7FEA3}";

		protected readonly AgentServiceFixture m_service;
		protected readonly string m_dir = Install.NewTempDir();
		protected readonly string m_session;

		protected AgentServiceSession(AgentServiceFixture service)
		{
			m_service = service;
			m_session = Path.Combine(m_dir, "session");
		}

		protected Run migrmng(params string[] args)
		{
			string[] all = new string[args.Length + 2];
			args.CopyTo(all, 0);
			all[args.Length] = "--session-path=" + m_session;
			all[args.Length + 1] = "--logs-directory=" + m_dir;
			return Install.Exec("migrmng.exe", all);
		}

		protected Run deploy(string password)
		{
			return migrmng("--deploy-scout", "--host=127.0.0.1", "--login=" + m_service.Login, "--password=" + password);
		}

		protected void selectHelm3()
		{
			Assert.Equal(0, deploy(m_service.Password).ExitCode);
			Assert.Equal(0, migrmng("--select-platform", "--platform=" + Helm3).ExitCode);
		}
	}

	[CollectionDefinition(AgentServiceCollection.Name)]
	public class AgentServiceCollection : ICollectionFixture<AgentServiceFixture>
	{
		public const string Name = "AgentService";
	}
}

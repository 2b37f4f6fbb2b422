/*
 * Exercises backup and download end to end through the manager command line, and the HTTPS file
 * download on its own. The session tests run migrmng (from AgentServiceSession) and check its exit
 * code, output and the dump files in the session folder. They also read the manager's state, which
 * is stored with BinaryFormatter. Helm 3 must be selected before --backup. A --backup with
 * --nodownload leaves the dump only on the remote side, and a later --download fetches and
 * converts it. DownloadRetriesOnlyNotFound runs HttpsRemoteFileSystem against a local HttpListener
 * whose answers depend on the Basic password.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml;
using CrossSysAgentSup;
using ForeignMigratorCore;
using Xunit;

namespace MigrmngTests
{
	/// <summary>--backup, --download and --get-download-speed against the agent service stand-in.</summary>
	[Collection(AgentServiceCollection.Name)]
	public class DownloadTests : AgentServiceSession
	{
		public DownloadTests(AgentServiceFixture service) : base(service)
		{
		}

		/// <summary>
		/// Passes stdout and stderr as the assertion message, so a failing command shows its own
		/// output.
		/// </summary>
		void ok(params string[] args)
		{
			Run run = migrmng(args);
			Assert.True(run.ExitCode == 0, run.Stdout + run.Stderr);
		}

		/// <summary>The dump's description as the manager keeps it.</summary>
		DumpDescription keptDump()
		{
			using (FileStream fs = File.OpenRead(Path.Combine(m_session, "manager.state")))
			{
				// The state object's type is not named here; its public field "Dump" is read by
				// reflection.
				object state = new BinaryFormatter().Deserialize(fs);
				return (DumpDescription)state.GetType().GetField("Dump").GetValue(state);
			}
		}

		string localDump { get { return Path.Combine(m_session, "dump", "dump.xml"); } }

		[Fact]
		public void BackupDownloadsAndTransformsTheDump()
		{
			selectHelm3();
			ok("--backup", "--withstatus");

			DumpDescription desc;
			// Unlike manager.state, dump.data holds the DumpDescription itself as the serialized
			// root object.
			using (FileStream fs = File.OpenRead(Path.Combine(m_session, "dump.data")))
				desc = (DumpDescription)new BinaryFormatter().Deserialize(fs);
			Assert.Equal(Path.Combine(m_session, "dump"), desc.m_LocalNativeDumpDirectory);
			// Without --preserve-dump the remote copy is gone once the download has finished.
			Assert.False(Directory.Exists(desc.m_RemoteNativeDumpDirectory));
			XmlDocument dump = new XmlDocument();
			dump.Load(localDump);
			Assert.Equal("12.5", dump.DocumentElement.GetAttribute("dump-version"));
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(m_session, "dump", "resellers"), "private.zip", SearchOption.AllDirectories));
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(m_session, "dump", "resellers"), "helmsample_db.zip", SearchOption.AllDirectories));

			// These statics choose the session that MigrMng90 reads, so they must be set before it
			// is constructed.
			MigratorConfig.ConfigsDirectory = m_dir;
			MigratorConfig.DumpName = "session";
			PsaMigrMng90.MigrMng90 status = new PsaMigrMng90.MigrMng90();
			Assert.Equal(MigratorManagerState.Finished, status.GetState());
			Assert.Contains("operation=\"backup\"", status.GetStatusXml());
		}

		[Fact]
		public void DownloadAfterBackupWithoutDownloadCanPreserveTheRemoteDump()
		{
			selectHelm3();
			ok("--selectclient=cust-three");
			ok("--backup", "--nodownload");
			string remote = keptDump().m_RemoteNativeDumpDirectory;
			XmlDocument dump = new XmlDocument();
			dump.Load(Path.Combine(remote, "dump.xml"));
			Assert.Equal("cust-three", ((XmlElement)dump.SelectSingleNode("//client")).GetAttribute("login"));
			Assert.Equal(1, dump.SelectNodes("//client").Count);
			// With --nodownload the dump exists only remotely, and the later --download has to
			// fetch it.
			Assert.False(File.Exists(localDump));

			ok("--download", "--preserve-dump");
			Assert.True(File.Exists(localDump));
			Assert.True(Directory.Exists(remote));

			// A --timeout that is no number keeps the default timeout.
			foreach (string timeout in new[] { "5000", "abc" })
			{
				Run speed = migrmng("--get-download-speed", "--timeout=" + timeout);
				Assert.Equal(0, speed.ExitCode);
				Assert.True(long.Parse(speed.Stdout) > 0, timeout + ": " + speed.Stdout);
			}
		}

		[Fact]
		public void ConverterFailureFailsTheDownload()
		{
			selectHelm3();
			ok("--backup", "--nodownload");
			// Valid XML that is no dump gets through the download but fails the conversion.
			File.WriteAllText(Path.Combine(keptDump().m_RemoteNativeDumpDirectory, "dump.xml"), "<not-a-dump/>");
			Run run = migrmng("--download");
			Assert.Equal((int)MigratorExitCodes.Failure, run.ExitCode);
			Assert.Contains("Unable to convert dump to last Panel format", run.Stdout);
		}

		/// <summary>
		/// A 404 is taken for a file the agent has not written yet and asked again; other HTTP errors, and a
		/// download that does not end within its timeout, end the download at once.
		/// </summary>
		[Theory]
		[InlineData("secret", 2, null)]
		[InlineData("wrong", 1, WebExceptionStatus.ProtocolError)]
		[InlineData("stalled", 1, WebExceptionStatus.RequestCanceled)]
		public void DownloadRetriesOnlyNotFound(string password, int requests, WebExceptionStatus? failure)
		{
			// Port 0 lets the system pick a free port. The listener is stopped again so that
			// HttpListener can bind that port.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			HttpListener server = new HttpListener();
			server.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			// Basic authentication exposes the password to the handler, and each case uses it to
			// choose the server's behaviour.
			server.AuthenticationSchemes = AuthenticationSchemes.Basic;
			server.Start();
			int served = 0;
			Thread thread = new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext context = server.GetContext();
						HttpListenerBasicIdentity user = (HttpListenerBasicIdentity)context.User.Identity;
						// The count is raised on the server thread and read by the test after
						// Join.
						int request = Interlocked.Increment(ref served);
						// No answer comes while the test runs.
						if (user.Password == "stalled")
							continue;
						// "secret" gets 404 then 200 with 3 bytes, giving 2 requests and a 3-byte
						// file. "wrong" gets 403 on its single request, so ProtocolError.
						// "stalled" is never answered and hits its 1000 ms timeout, so
						// RequestCanceled.
						context.Response.StatusCode = user.Password == "wrong" ? 403 : request == 1 ? 404 : 200;
						if (context.Response.StatusCode == 200)
							context.Response.OutputStream.Write(new byte[] { 1, 2, 3 }, 0, 3);
						context.Response.Close();
					}
				}
				catch (HttpListenerException)
				{
				}
			});
			thread.Start();

			string local = Path.Combine(m_dir, "file");
			ConnectionParameters connParams = new ConnectionParameters(new Uri("http://127.0.0.1:1/WinAgentURI"), ConnectionParameters.SystemType.Windows, "admin", "pw");
			try
			{
				using (HttpsRemoteFileSystem fs = new HttpsRemoteFileSystem(connParams, new HttpsFileSystemSettings(m_dir, new Uri(string.Format("http://127.0.0.1:{0}/", port)), "u", password)))
				{
					if (failure == null)
						fs.DownloadFile("file", local, true, 60000);
					else
						Assert.Equal(failure, Assert.Throws<WebException>(() => fs.DownloadFile("file", local, true, password == "stalled" ? 1000 : 60000)).Status);
				}
			}
			finally
			{
				// Closing the listener makes GetContext throw HttpListenerException, which ends
				// the server loop so that Join returns.
				server.Close();
				thread.Join();
			}
			Assert.Equal(requests, served);
			// A failed download still leaves an empty file here; FileInfo.Length would throw if
			// the file were missing.
			Assert.Equal(failure == null ? 3 : 0, new FileInfo(local).Length);
		}

		/// <summary>The download's HTTPS connections take only a certificate that passes the system's checks.</summary>
		[Fact]
		public void DownloadRefusesACertificateThatFailsItsChecks()
		{
			ConnectionParameters connParams = new ConnectionParameters(new Uri("http://127.0.0.1:1/WinAgentURI"), ConnectionParameters.SystemType.Windows, "admin", "pw");
			// The callback read is the process-wide ServicePointManager one, while the file system
			// is alive. Sender, certificate and chain are null, so only the policy errors decide
			// the result.
			using (new HttpsRemoteFileSystem(connParams, new HttpsFileSystemSettings(m_dir, new Uri("https://127.0.0.1:1/"), "u", "p")))
				foreach (SslPolicyErrors errors in new[] { SslPolicyErrors.RemoteCertificateNameMismatch, SslPolicyErrors.RemoteCertificateChainErrors })
					Assert.False(ServicePointManager.ServerCertificateValidationCallback(null, null, null, errors));
		}
	}
}

/*
 * Connects to \\host\share through mpr.dll and cancels the connection on Dispose. A logon failure
 * or access-denied code becomes InvalidUserLoginPasswordException, any other nonzero code a
 * Win32Exception; the remote name is stored only after success, so Dispose cancels only a
 * connection that was made and a second Dispose does nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ForeignMigratorCore
{
	/// <summary>
	/// A Windows networking connection to a share of a remote host (mpr.dll); it exists on Windows only.
	/// </summary>
	public class RemoteWinConnection : IDisposable
	{
		const int RESOURCETYPE_DISK = 1;
		const int ERROR_ACCESS_DENIED = 5;
		const int ERROR_LOGON_FAILURE = 1326;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		class NETRESOURCE
		{
			public int dwScope;
			public int dwType;
			public int dwDisplayType;
			public int dwUsage;
			public string lpLocalName;
			public string lpRemoteName;
			public string lpComment;
			public string lpProvider;
		}

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

		[DllImport("mpr.dll", CharSet = CharSet.Unicode)]
		static extern int WNetCancelConnection2(string name, int flags, bool force);

		string m_remoteName;

		public void ConnectToNetworkResource(string host, string login, string plainPassword, string shareName)
		{
			NETRESOURCE resource = new NETRESOURCE();
			resource.dwType = RESOURCETYPE_DISK;
			resource.lpRemoteName = string.Format(@"\\{0}\{1}", host, shareName);
			// lpLocalName stays null, so no drive letter is mapped; the native order is password
			// before username. For host "srv" and share "dumps" the remote name is \\srv\dumps.
			int error = WNetAddConnection2(resource, plainPassword, login, 0);
			if (error == ERROR_LOGON_FAILURE || error == ERROR_ACCESS_DENIED)
				throw new InvalidUserLoginPasswordException(new Win32Exception(error).Message);
			if (error != 0)
				throw new Win32Exception(error);
			m_remoteName = resource.lpRemoteName;
		}

		public void Dispose()
		{
			if (m_remoteName != null)
			{
				// force set to true cancels the connection even while files on it are open.
				WNetCancelConnection2(m_remoteName, 0, true);
				m_remoteName = null;
			}
		}
	}
}

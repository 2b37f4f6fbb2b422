using System;
using System.Diagnostics;

namespace migrmng
{
	static class MigrmngTerminator
	{
		#region Methods

		/// <summary>
		/// Ends all migrmng processes except the current process 
		/// </summary>
		public static void StopAll()
		{
			try
			{
				Process currProcess = Process.GetCurrentProcess();
				Process[] processes = ForeignMigratorCore.ProcessHelper.GetProcessesByName(currProcess.ProcessName);
				foreach (Process p in processes)
				{
					// Skips the current process, which shares the same process name.
					if (p.Id != currProcess.Id)
					{
						try
						{
							// InvalidOperationException means the process already exited between
							// enumeration and Kill, so it is ignored.
							p.Kill();
						}
						catch (InvalidOperationException)
						{
						}
						catch (System.ComponentModel.Win32Exception)
						{
							// A process that may not be ended (access denied) is left; the others are still ended.
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		#endregion // Methods

	} // class MigrmngTerminator 
}

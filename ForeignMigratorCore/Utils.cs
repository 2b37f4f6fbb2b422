using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ForeignMigratorCore
{
	public static class ProcessHelper
	{
		/// <summary>Runs a program without a window, waits for it and returns its exit code and output.</summary>
		public static void SyncExecuteSlientCommand(string exePath, string arguments, out int exitCode, out string stdout, out string stderr)
		{
			ProcessStartInfo psi = new ProcessStartInfo(exePath, arguments);
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;

			StringBuilder output = new StringBuilder();
			StringBuilder errors = new StringBuilder();
			using (Process process = new Process())
			{
				process.StartInfo = psi;
				process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
				process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				process.WaitForExit();
				exitCode = process.ExitCode;
			}
			lock (output) stdout = output.ToString();
			lock (errors) stderr = errors.ToString();
		}

		/// <summary>
		/// The running processes of a program. Under Mono another process of a managed program is
		/// named after the runtime, so there the program is also read from each process's command line.
		/// </summary>
		public static Process[] GetProcessesByName(string name)
		{
			List<Process> found = new List<Process>(Process.GetProcessesByName(name));
			if (Type.GetType("Mono.Runtime") == null || !Directory.Exists("/proc"))
				return found.ToArray();
			foreach (Process process in Process.GetProcesses())
			{
				try
				{
					string program = Array.Find(File.ReadAllText("/proc/" + process.Id + "/cmdline").Split('\0'),
						arg => arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
					if (program != null && string.Equals(Path.GetFileNameWithoutExtension(program), name, StringComparison.OrdinalIgnoreCase)
						&& !found.Exists(p => p.Id == process.Id))
						found.Add(process);
				}
				catch (IOException)
				{
				}
			}
			return found.ToArray();
		}
	}

	public static class FileUtils
	{
		public static bool IsFileExists(string path)
		{
			return File.Exists(path);
		}

		public static void DeleteFile(string path)
		{
			File.SetAttributes(path, FileAttributes.Normal);
			File.Delete(path);
		}
	}
}

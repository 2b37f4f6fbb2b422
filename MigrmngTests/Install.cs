/*
 * Finds the repository root from the test assembly's folder and starts programs of its out folder
 * under mono with both output streams redirected. Start returns a Run at once, and Exec also waits
 * through Run.Wait, which fills Stdout and Stderr.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MigrmngTests
{
	/// <summary>Runs the programs of the install folder (out/) under Mono, as the README starts them.</summary>
	static class Install
	{
		/// <summary>
		/// Field initializers run in textual order, so Root is set before Dir uses it. The root is
		/// the nearest ancestor folder that holds Directory.Build.props.
		/// </summary>
		public static readonly string Root = findRoot();
		public static readonly string Dir = Path.Combine(Root, "out");

		static string findRoot()
		{
			string dir = Path.GetDirectoryName(typeof(Install).Assembly.Location);
			// If no ancestor has the file, the loop ends at null, and the Path.Combine for Dir
			// then makes the type's initialization fail.
			while (dir != null && !File.Exists(Path.Combine(dir, "Directory.Build.props")))
				dir = Path.GetDirectoryName(dir);
			return dir;
		}

		public static string NewTempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "migrmng-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		public static Run Start(string exe, params string[] args)
		{
			StringBuilder line = new StringBuilder("--debug \"" + Path.Combine(Dir, exe) + "\"");
			foreach (string arg in args)
				line.Append(" \"").Append(arg.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
			ProcessStartInfo psi = new ProcessStartInfo("mono", line.ToString());
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			return new Run(Process.Start(psi));
		}

		public static Run Exec(string exe, params string[] args)
		{
			Run run = Start(exe, args);
			run.Wait();
			return run;
		}
	}

	public class Run
	{
		public readonly Process Process;
		public string Stdout;
		public string Stderr;

		public Run(Process process)
		{
			Process = process;
		}

		public int ExitCode { get { return Process.ExitCode; } }

		public Run Wait()
		{
			// Stderr is read in the background while stdout is read to the end. Reading them one
			// after the other could block for good if the child filled the stderr pipe while this
			// side waited on stdout.
			var err = Process.StandardError.ReadToEndAsync();
			Stdout = Process.StandardOutput.ReadToEnd();
			Process.WaitForExit();
			Stderr = err.Result;
			return this;
		}
	}
}

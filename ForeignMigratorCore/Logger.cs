/*
 * Routes log entries from the static Logger to every registered writer, and the file writers
 * format each entry and append it to their file. FileLog, in the root namespace, forwards into
 * Logger: AddLog at Info level and AddRawLog as unformatted text. Writers must be registered with
 * AddLogWriter before entries reach them; nothing is buffered, so entries logged earlier are lost.
 * Each call works on a copy of the writer list taken under a lock, and an exception from one
 * writer is swallowed so the rest and the caller go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ForeignMigratorCore.Logger
{
	public enum LogLevel { Debug, Info, Warning, Error, Admin }

	/// <summary>Receives every log entry; derived writers decide what they keep.</summary>
	public abstract class AbstractLogWriter
	{
		protected AbstractLogWriter(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }

		public abstract void Write(LogLevel level, DateTime time, string message, string details);

		/// <summary>Text written as it is, without level or time.</summary>
		public abstract void WriteRaw(string text);
	}

	/// <summary>Appends entries to a file; the file is opened for each entry, so several processes may share it.</summary>
	public abstract class FileLogWriter : AbstractLogWriter
	{
		readonly string m_filePath;
		/// <summary>
		/// The lock belongs to this writer object, so it orders appends within one writer only; two
		/// writers on the same path, or other processes, are not ordered by it.
		/// </summary>
		readonly object m_lock = new object();

		protected FileLogWriter(string name, string filePath) : base(name)
		{
			m_filePath = filePath;
		}

		protected abstract bool Accepts(LogLevel level);

		public override void Write(LogLevel level, DateTime time, string message, string details)
		{
			if (!Accepts(level))
				return;
			StringBuilder line = new StringBuilder();
			// For Warning, message "Disk low" and details "C: full" this builds "<time with
			// milliseconds> [WARNING] Disk low | C: full"; with null or empty details the " | "
			// part is left out.
			line.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", time, level.ToString().ToUpperInvariant(), message);
			if (!string.IsNullOrEmpty(details))
				line.Append(" | ").Append(details);
			WriteRaw(line.ToString());
		}

		public override void WriteRaw(string text)
		{
			lock (m_lock)
			{
				// GetFullPath resolves a relative path against the current directory, which
				// MigratorConfig.WorkDirectory may change; the folder is recreated on any write
				// that finds it missing.
				string dir = Path.GetDirectoryName(Path.GetFullPath(m_filePath));
				if (!Directory.Exists(dir))
					Directory.CreateDirectory(dir);
				File.AppendAllText(m_filePath, text + Environment.NewLine, Encoding.UTF8);
			}
		}
	}

	/// <summary>Full trace (Migration.log).</summary>
	public class TraceFileLogWriter : FileLogWriter
	{
		public TraceFileLogWriter(string name, string filePath) : base(name, filePath) { }
		protected override bool Accepts(LogLevel level) { return true; }
	}

	/// <summary>Extra full trace named by the CUSTOM_LOG environment variable.</summary>
	public class CustomFileLogWriter : FileLogWriter
	{
		public CustomFileLogWriter(string name, string filePath) : base(name, filePath) { }
		protected override bool Accepts(LogLevel level) { return true; }
	}

	/// <summary>What an administrator reads (AdminMigration.log): no debug entries, no raw text.</summary>
	public class AdminFileLogWriter : FileLogWriter
	{
		public AdminFileLogWriter(string name, string filePath) : base(name, filePath) { }
		protected override bool Accepts(LogLevel level) { return level != LogLevel.Debug; }
		/// <summary>
		/// Raw text is dropped here, so Write below calls base.WriteRaw directly; calling WriteRaw
		/// would discard the admin entries too.
		/// </summary>
		public override void WriteRaw(string text) { }
		/// <summary>
		/// Admin entries carry the time to the second, the level and the message; details are never
		/// written.
		/// </summary>
		public override void Write(LogLevel level, DateTime time, string message, string details)
		{
			if (Accepts(level))
				base.WriteRaw(string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", time, level.ToString().ToUpperInvariant(), message));
		}
	}

	public static class Logger
	{
		static readonly List<AbstractLogWriter> s_writers = new List<AbstractLogWriter>();

		public static void AddLogWriter(AbstractLogWriter writer)
		{
			lock (s_writers)
				s_writers.Add(writer);
		}

		/// <summary>
		/// Matches the exact runtime type, so every writer of that type is removed while writers of
		/// derived types stay.
		/// </summary>
		public static void RemoveLogWriter(Type writerType)
		{
			lock (s_writers)
				s_writers.RemoveAll(w => w.GetType() == writerType);
		}

		public static void Log(LogLevel level, string message, string details)
		{
			// One time for all writers, so each file shows the same stamp for the entry.
			DateTime now = DateTime.Now;
			foreach (AbstractLogWriter writer in snapshot())
			{
				try { writer.Write(level, now, message, details); }
				catch (Exception) { }
			}
		}

		internal static void Raw(string text)
		{
			foreach (AbstractLogWriter writer in snapshot())
			{
				try { writer.WriteRaw(text); }
				catch (Exception) { }
			}
		}

		static AbstractLogWriter[] snapshot()
		{
			lock (s_writers)
				return s_writers.ToArray();
		}

		public static void Debug(string message) { Log(LogLevel.Debug, message, null); }
		public static void Debug(string message, string details) { Log(LogLevel.Debug, message, details); }
		public static void Info(string message) { Log(LogLevel.Info, message, null); }
		public static void Info(string message, string details) { Log(LogLevel.Info, message, details); }
		public static void Warning(string message) { Log(LogLevel.Warning, message, null); }
		public static void Warning(string message, string details) { Log(LogLevel.Warning, message, details); }
		public static void Error(string message) { Log(LogLevel.Error, message, null); }
		public static void Error(string message, string details) { Log(LogLevel.Error, message, details); }
		public static void Error(string message, Exception ex) { Log(LogLevel.Error, message, ex == null ? null : ex.ToString()); }
		public static void Admin(string message, string details) { Log(LogLevel.Admin, message, details); }

		/// <summary>An error the caller recovers from: kept in the trace only.</summary>
		public static void IgnoreError(Exception ex) { Log(LogLevel.Debug, "Ignored error", ex == null ? null : ex.ToString()); }
		public static void IgnoreError(string message, Exception ex) { Log(LogLevel.Debug, message, ex == null ? null : ex.ToString()); }
	}
}

namespace ForeignMigratorCore
{
	/// <summary>The program's own trace entries, written through the registered log writers.</summary>
	public static class FileLog
	{
		public static void AddLog(string message)
		{
			Logger.Logger.Log(Logger.LogLevel.Info, message, null);
		}

		public static void AddRawLog(string text)
		{
			Logger.Logger.Raw(text);
		}

		public static void AddFormattedEntry(string format, params object[] args)
		{
			// A format that does not match args throws FormatException here, before anything is
			// logged, and it reaches the caller.
			AddLog(string.Format(format, args));
		}

		/// <summary>Entries are written at once, so nothing is left to flush.</summary>
		public static void CloseLog()
		{
		}
	}
}

/*
 * Records the errors of a migration run and writes them as an indented execution-result XML
 * document. SaveResult writes a Result to a fixed file under the logs folder.
 * Msc.WriteExecutionResult writes an exception's message to any writer. Both go through Write, and
 * both catch and log their own write failures. HandleException only logs, and it picks its message
 * by whether the configuration file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace ForeignMigratorCore
{
	public class ResultErrors
	{
		readonly List<string> m_messages = new List<string>();

		public void AddException(string message)
		{
			m_messages.Add(message);
		}

		/// <summary>
		/// Returns the list itself, so adding to it changes this object's errors.
		/// </summary>
		public IList<string> Messages { get { return m_messages; } }
	}

	/// <summary>
	/// The outcome of one migrmng run, saved as migration.result in the logs folder.
	/// </summary>
	public class Result
	{
		public const string FileName = "migration.result";

		public int ResultCode { get; set; }

		public ResultErrors Errors { get; private set; }

		public Result()
		{
			Errors = new ResultErrors();
		}

		public static void SaveResult(Result result)
		{
			try
			{
				Directory.CreateDirectory(MigratorConfig.LogsDirectory);
				// Overwrites any earlier result and writes UTF-8 without a byte order mark.
				using (StreamWriter sw = new StreamWriter(Path.Combine(MigratorConfig.LogsDirectory, FileName), false, new UTF8Encoding(false)))
				{
					Write(sw, result.ResultCode, result.Errors.Messages);
				}
			}
			catch (Exception ex)
			{
				Logger.Logger.IgnoreError("Unable to save the execution result", ex);
			}
		}

		/// <summary>Writes an execution-result document: status, exit code (when known) and the error messages.</summary>
		internal static void Write(TextWriter w, int? code, IList<string> messages)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			using (XmlWriter xw = XmlWriter.Create(w, settings))
			{
				xw.WriteStartElement("execution-result");
				// Success needs a code of exactly 0 and no messages, so code 0 with one message
				// gives error, and so does a null code.
				xw.WriteAttributeString("status", code == 0 && messages.Count == 0 ? "success" : "error");
				if (code != null)
					xw.WriteAttributeString("code", code.ToString());
				foreach (string message in messages)
				{
					xw.WriteStartElement("message");
					xw.WriteAttributeString("severity", "error");
					xw.WriteElementString("description", message);
					xw.WriteEndElement();
				}
				xw.WriteEndElement();
			}
			// Ends the output with a line break after the root element.
			w.WriteLine();
		}
	}

	public static class Msc
	{
		/// <summary>Prints the failure of a command as an execution-result document.</summary>
		public static void WriteExecutionResult(TextWriter w, Exception ex)
		{
			try
			{
				// A null code leaves out the code attribute and forces the error status.
				Result.Write(w, null, new string[] { ex.Message });
				w.Flush();
			}
			catch (Exception writeError)
			{
				Logger.Logger.IgnoreError(writeError);
			}
		}

		/// <summary>Logs a failure the caller recovers from; never throws.</summary>
		public static void HandleException(Exception ex, bool recoverable, bool configFileExists)
		{
			try
			{
				string message = configFileExists ? "Bad setting in the configuration file" : "The configuration file is missing";
				if (recoverable)
					Logger.Logger.IgnoreError(message, ex);
				else
					Logger.Logger.Error(message, ex);
			}
			catch (Exception)
			{
			}
		}
	}
}

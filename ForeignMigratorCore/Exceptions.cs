/*
 * Declares the migrator's process exit codes and its exception types, all derived from
 * MigratorException so callers can catch them as one family. Each exception is marked Serializable
 * and keeps the protected (SerializationInfo, StreamingContext) constructor, which a formatter
 * needs to rebuild it, for example when it crosses remoting.
 */
using System;
using System.Runtime.Serialization;

namespace ForeignMigratorCore
{
	/// <summary>
	/// Every member has an explicit value, 1 through 8, so adding or reordering members leaves
	/// existing codes unchanged; no member has the value 0.
	/// </summary>
	public enum MigratorExitCodes
	{
		Error = 1,
		Failure = 2,
		WinagentAlreadyInUse = 3,
		InvalidUserCredentials = 4,
		UserIsNotAdministrator = 5,
		WinAgentIsNotRunning = 6,
		WindowsHostIsUnavailableViaWNet = 7,
		DeprecatedPlatform = 8
	}

	[Serializable]
	public class MigratorException : Exception
	{
		public MigratorException(string message) : base(message) { }
		public MigratorException(string message, Exception inner) : base(message, inner) { }
		protected MigratorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class WinAgentAlreadyUsedException : MigratorException
	{
		public WinAgentAlreadyUsedException(string message) : base(message) { }
		protected WinAgentAlreadyUsedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class InvalidUserLoginPasswordException : MigratorException
	{
		public InvalidUserLoginPasswordException(string message) : base(message) { }
		protected InvalidUserLoginPasswordException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class UserIsNotAdministratorException : MigratorException
	{
		public UserIsNotAdministratorException(string message) : base(message) { }
		protected UserIsNotAdministratorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class WinAgentIsNotRunningException : MigratorException
	{
		/// <summary>
		/// inner must not be null: its Message is read to build the text, and the whole exception
		/// is kept as InnerException.
		/// </summary>
		public WinAgentIsNotRunningException(Exception inner) : base("The migration agent is not running on the remote host: " + inner.Message, inner) { }
		protected WinAgentIsNotRunningException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class WindowsHostIsUnavailableViaWNet : MigratorException
	{
		/// <summary>
		/// Same pattern as WinAgentIsNotRunningException: inner is required and its Message is
		/// appended to a fixed prefix.
		/// </summary>
		public WindowsHostIsUnavailableViaWNet(Exception inner) : base("The remote host is unavailable through Windows networking: " + inner.Message, inner) { }
		protected WindowsHostIsUnavailableViaWNet(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class DeprecatedPlatformException : MigratorException
	{
		public DeprecatedPlatformException(string message) : base(message) { }
		protected DeprecatedPlatformException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}

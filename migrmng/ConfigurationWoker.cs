/*
 * Reads the agent connection settings from appSettings. GetURI builds a URI from the Port, Host,
 * ObjectUri and ChannelType keys, and GetTransport parses the Transport key, with SSHRemoting as
 * the fallback.
 */
using System;
using System.IO;
using System.Configuration;

using ForeignMigratorCore;

namespace migrmng
{
	static class ConfigurationWoker
	{
		#region Constants

		private const string m_portSettingName = "Port";
		private const string m_objectUriSettingName = "ObjectUri";
		private const string m_channelTypeSettingName = "ChannelType";
		private const string m_hostSettingName = "Host";

		#endregion Constants

		#region Methods

		public 
		static Uri GetURI()
		{
			try
			{
				UriBuilder builder = new UriBuilder();
				// UInt16.Parse limits the port to 0–65535 and throws when Port is missing or not a
				// number, which leads to the catch; a missing Host keeps UriBuilder's default
				// host, localhost.
				builder.Port = UInt16.Parse(ConfigurationManager.AppSettings[m_portSettingName]);
				builder.Host = ConfigurationManager.AppSettings[m_hostSettingName] ?? builder.Host;
				builder.Path = ConfigurationManager.AppSettings[m_objectUriSettingName];
				builder.Scheme = ConfigurationManager.AppSettings[m_channelTypeSettingName];

				return builder.Uri;
			}
			catch (Exception ex)
			{
				// Returns null after the handler, which is told whether the configuration file
				// exists.
				bool existFile = File.Exists(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
				Msc.HandleException(ex, true, existFile );
				return null;
			}
		}

		public 
		static ConnectionParameters.TransportType GetTransport()
		{
			try
			{
				// Parsed case-insensitively; a missing or unknown Transport value falls to the
				// catch.
				return (ConnectionParameters.TransportType) Enum.Parse(typeof(ConnectionParameters.TransportType), ConfigurationManager.AppSettings["Transport"], true);
			}
			catch (Exception ex)
			{
				ForeignMigratorCore.Logger.Logger.IgnoreError(ex);
				return ConnectionParameters.TransportType.SSHRemoting;
			}
		}

		#endregion // Methods

	} // class ConfigurationWoker
}

/*
 * Looks up localized message text by key through one NewTranslator that all callers share. The
 * translator is built once in the static constructor from the configured locale directory and this
 * assembly's name. Each key constant holds its own name as its value.
 */
using System;
using ForeignMigratorCore;

namespace CrossSysAgentSup
{
    internal class CSAgentLocalization
    {
        public const string ERR_ZALNOTOR_AGENT_OUT_OF_DATE_ONLY_LOCAL_VERSION = "ERR_ZALNOTOR_AGENT_OUT_OF_DATE_ONLY_LOCAL_VERSION";
        public const string ERR_ZALNOTOR_AGENT_REM_CONN_FAILED = "ERR_ZALNOTOR_AGENT_REM_CONN_FAILED";
        public const string ERR_ZALNOTOR_AGENT_OUT_OF_DATE = "ERR_ZALNOTOR_AGENT_OUT_OF_DATE";
        public const string ERR_ZALNOTOR_MIGRATION_MANAGER_OUT_OF_DATE = "ERR_ZALNOTOR_MIGRATION_MANAGER_OUT_OF_DATE";
        public const string ERR_UNABLE_CONNECT_TO_REMOTE_HOST = "ERR_UNABLE_CONNECT_TO_REMOTE_HOST";
        public const string ERR_AGENT_ALREADY_USE = "ERR_AGENT_ALREADY_USE";
        public const string ERR_SSH_CONNECTION_ERROR = "ERR_SSH_CONNECTION_ERROR";

        private static NewTranslator m_translator;

        #region Constructor
        /// <summary>
        /// Runs once, before the first GetString or Format call, so the translator exists before
        /// any lookup.
        /// </summary>
        static CSAgentLocalization()
        {
            //Initiate translator
            string appName = typeof(CSAgentLocalization).Assembly.GetName().Name;
            string localeDir = MigratorConfig.LocaleDirectory;

            m_translator = new NewTranslator(localeDir, appName);
        }
        #endregion
        #region Static Method

        public static string GetString(string key)
        {
            return m_translator.GetString(key);
        }

		/// <summary>
		/// The key and the arguments are passed unchanged to the translator's Format.
		/// </summary>
		public static string Format(string key, params Object[] objects)
		{
			return m_translator.Format(key, objects);
		}

		#endregion
	}
}

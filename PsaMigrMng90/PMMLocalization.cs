using ForeignMigratorCore;
namespace PsaMigrMng90 {
    /// <summary>
    /// Class to cooperate with 'Translation' resource files.
    /// </summary>
    internal class PMMLocalization
    {
        /// <summary>
        /// Each constant's value equals its name, so it must match the key used in the Translation
        /// files exactly.
        /// </summary>
        public const string ERR_KEY_LIMIT_EXCEED_MAIL_NAMES = "ERR_KEY_LIMIT_EXCEED_MAIL_NAMES";
        public const string ERR_KEY_LIMIT_EXCEED_WEB_USERS = "ERR_KEY_LIMIT_EXCEED_WEB_USERS";
        public const string ERR_KEY_LIMIT_EXCEED_DOMAINS = "ERR_KEY_LIMIT_EXCEED_DOMAINS";
        public const string ERR_KEY_LIMIT_EXCEED_CLIENTS = "ERR_KEY_LIMIT_EXCEED_CLIENTS";

        public const string ERR_UNABLE_FIND_TRANSFORMER = "ERR_UNABLE_FIND_TRANSFORMER";
        public const string ERR_UNABLE_TRANSFORM_ACCOUNTS = "ERR_UNABLE_TRANSFORM_ACCOUNTS";
        public const string ERR_CANNOT_PREPARE_PLATFORMMIGRATION = "ERR_CANNOT_PREPARE_PLATFORMMIGRATION";
        public const string ERR_CANNOT_UNISTALLPLATFORM = "ERR_CANNOT_UNISTALLPLATFORM";

        #region Private variables

        /// <summary>
        /// Shared by all callers and assigned only in the static constructor.
        /// </summary>
        private static NewTranslator s_translator;

        #endregion

        #region Static constructor
        static PMMLocalization()
        {
            // Runs once, before the first use of any member; if the translator fails to load here,
            // the type cannot be initialised and every later GetString call throws
            // TypeInitializationException.
            s_translator = new NewTranslator(MigratorConfig.LocaleDirectory, typeof(MigrMng90).Assembly.GetName().Name);
        }
        #endregion

        #region Public functions

        /// <summary>
        /// Returns localized string by specified key of 'Translation' resource file.
        /// </summary>
        public static string GetString(string key)
        {
            return s_translator.GetString(key);
        }

        /// <summary>
        /// Returns localized string by specified key of 'Translation' resource file.
        /// </summary>
        /// <param name="key">Key for finding in resource file.</param>
        public static string GetString(string key, params object[] objects)
        {
            // The values in objects fill the placeholders of the translated text, so their order
            // must match the placeholders of that key in every locale file.
            return s_translator.Format(key, objects);
        }
        #endregion
    }
}

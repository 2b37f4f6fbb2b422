using System.Text;
using ForeignMigratorCore;


namespace migrmng
{
	class MMLocalization
	{
		#region Constants

		private const string m_moduleName = "migrmng";

		#endregion // Constants

		#region Static fields

		static NewTranslator m_translator;

		#endregion // Static fields

		#region Constructor

		/// <summary>
		/// The translator is bound to the locale directory at first use, so a later change to
		/// LocaleDirectory has no effect.
		/// </summary>
		static MMLocalization()
		{
			m_translator = new NewTranslator(MigratorConfig.LocaleDirectory, m_moduleName);
		}

		#endregion // Constructor

		#region Methods

		/// <summary>
		/// Get string for the specified key
		/// </summary>
		public 
		static string GetString(string key)
		{
			return m_translator.GetString(key);
		}

		/// <summary>
		/// Get formatted string for the specified key and list of variable parameters
		/// </summary>
		public 
		static string GetString(string key, params object[] objects)
		{
			return m_translator.Format(key, objects);
		}

		#endregion Methods

	} // class MMLocalization
}

using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The texts of one string key (DORNENO_STRING) in each language and string type, e.g. the
	/// multilingual description of a check.
	/// </summary>
	public class DornenoString
	{
		private readonly App m_App;
		private readonly string m_sStringKey;

		public DornenoString(App app, string sStringKey)
		{
			m_App = app;
			m_sStringKey = sStringKey ?? string.Empty;
		}

		/// <summary>
		/// The text of the string type in sLanguage. Empty when there is none.
		/// </summary>
		public string ToString(string sStringType, string sLanguage)
		{
			if (m_sStringKey.Length == 0)
				return string.Empty;
			return m_App.GetDornenoString(m_sStringKey, sLanguage, sStringType);
		}

		/// <summary>
		/// Stores the text of the string type in sLanguage: a new row when bIsNew or when the
		/// language has no text of the type yet, otherwise the stored text is replaced.
		/// </summary>
		public void SetValue(string sStringType, string sValue, string sLanguage, bool bIsNew)
		{
			if (m_sStringKey.Length == 0)
				throw new InvalidOperationException("The string has no key");
			int iUpdated = 0;
			if (!bIsNew)
				iUpdated = m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_STRING SET DESCRIPTION = {0} WHERE STRING_KEY = {1} AND LANGUAGE_CODE = {2} AND STRING_TYPE = {3}",
					sValue, m_sStringKey, sLanguage, sStringType));
			if (iUpdated == 0)
				m_App.DataConn.SqlExec(m_App.SqlCommand("INSERT INTO DORNENO_STRING (STRING_KEY, LANGUAGE_CODE, STRING_TYPE, DESCRIPTION) VALUES ({0}, {1}, {2}, {3})",
					m_sStringKey, sLanguage, sStringType, sValue));
		}
	}
}

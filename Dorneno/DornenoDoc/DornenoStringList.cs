using System;
using System.Collections.Generic;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A list of distinct strings (compared ignoring case) that ToString joins by a separator,
	/// e.g. a field list for SELECT or a key list for IN (...). Values are trimmed (doTrim) or
	/// have their quotes doubled for use in SQL (doSqlEncode) on the way in; empty values are left
	/// out. Callers that need literals add values already encoded (DataConn.SqlEncode), so the
	/// list itself never quotes them: a list of keys (doTrim) gives the keys as they are.
	/// </summary>
	public class DornenoStringList
	{
		private readonly List<string> m_lstValues = new List<string>();
		private readonly bool m_bSqlEncode;
		private readonly bool m_bTrim;
		private readonly char m_chSep;

		public DornenoStringList(bool doTrim, bool doSqlEncode, char chSep = ',')
		{
			m_bSqlEncode = doSqlEncode;
			m_bTrim = doTrim;
			m_chSep = chSep;
		}

		public int Count
		{
			get { return m_lstValues.Count; }
		}

		public bool HasValues
		{
			get { return m_lstValues.Count > 0; }
		}

		/// <summary>
		/// Adds a value unless it is empty or in the list.
		/// </summary>
		public void AddStringToList(string sValue)
		{
			if (sValue == null)
				return;
			if (m_bTrim)
				sValue = sValue.Trim();
			if (sValue.Trim().Length == 0)
				return;
			if (m_bSqlEncode)
				sValue = sValue.Replace("'", "''");
			if (!Contains(sValue))
				m_lstValues.Add(sValue);
		}

		/// <summary>
		/// Adds each value of a text of values separated by the list's separator.
		/// </summary>
		public void AddRange(string sValues)
		{
			if (string.IsNullOrEmpty(sValues))
				return;
			foreach (string sValue in sValues.Split(m_chSep))
				AddStringToList(sValue);
		}

		public bool Contains(string sValue)
		{
			foreach (string sPresent in m_lstValues)
			{
				if (string.Compare(sPresent.Trim(), (sValue ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) == 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Replaces a text in every value, e.g. a column name in a field list.
		/// </summary>
		public void Replace(string sOld, string sNew)
		{
			for (int i = 0; i < m_lstValues.Count; i++)
				m_lstValues[i] = m_lstValues[i].Replace(sOld, sNew);
		}

		/// <summary>
		/// The values joined by the separator.
		/// </summary>
		public override string ToString()
		{
			return string.Join(m_chSep.ToString(), m_lstValues.ToArray());
		}
	}
}

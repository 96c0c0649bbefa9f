using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Dorneno.Search.Entities;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The filter of an item list: its fields and the SQL they give.
	/// A filter value is one or more terms joined by " AND " or " OR ". A term is "IS NULL",
	/// "IS NOT NULL", an operator (=, &lt;&gt;, !=, &lt;, &gt;, &lt;=, &gt;=, LIKE) followed by a value, or
	/// a value alone: text then matches the start of the field ('*' stands for any text), numbers
	/// and dates match exactly. A value may be put between single quotes.
	/// </summary>
	public class DornenoFilter
	{
		public enum SqlErrorMsgIds { NONE, InvalidNumber, InvalidDate }

		private static readonly string[] s_asOperators = { "<>", "!=", "<=", ">=", "=", "<", ">" };

		private readonly App m_App;
		private readonly OGaltaNia m_Item;
		private readonly List<string> m_lstFields = new List<string>();
		private readonly List<string> m_lstValues = new List<string>();
		private string m_sCharFilterSql = string.Empty;
		private string m_sFilterSql = string.Empty;

		/// <summary>The filter of the lists of an item.</summary>
		public DornenoFilter(App app, IGaltaNia item)
		{
			m_App = app;
			m_Item = item as OGaltaNia;
			GlobalFilterFields = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
			JoinTables = ItemKeyFilterSQL = NewItemKeyFilterClause = DeletedItemKeyFilterClause = FilterSql = string.Empty;
		}

		/// <summary>
		/// A condition in SQL (no leading AND) that the filter adds as it is, besides the filtered
		/// fields: e.g. the levels and start of the values of a table.
		/// </summary>
		public string FilterSql
		{
			get { return m_sFilterSql; }
			set { m_sFilterSql = value ?? string.Empty; }
		}

		/// <summary>The filtered fields, in the order they were added; a field may come more than once.</summary>
		public string[] FilterFields
		{
			get { return m_lstFields.ToArray(); }
		}

		/// <summary>The values of FilterFields, by position.</summary>
		public string[] FilterValues
		{
			get { return m_lstValues.ToArray(); }
		}

		/// <summary>The fields of the global filter (one value sought in several fields) and their values.</summary>
		public OrderedDictionary GlobalFilterFields { get; private set; }

		public bool HasGlobalFilter
		{
			get { return GlobalFilterFields.Count > 0; }
		}

		/// <summary>Tables the filtered query joins (", " + JoinTables follows FROM ITEM).</summary>
		public string JoinTables { get; set; }

		/// <summary>A condition on ITEM_KEY (no leading AND) that adds items of other books to the list.</summary>
		public string ItemKeyFilterSQL { get; set; }

		/// <summary>ItemKeyFilterSQL takes the place of the book condition instead of adding to it.</summary>
		public bool IsSpecialItemKeyFilter { get; set; }

		/// <summary>An item key condition for items that the external search index lacks yet (ORed to its result).</summary>
		public string NewItemKeyFilterClause { get; set; }

		/// <summary>An item key condition that leaves out items deleted since the external search index was written.</summary>
		public string DeletedItemKeyFilterClause { get; set; }

		/// <summary>Why the last GetFilterSQL left a term out; NONE when it left none out.</summary>
		public SqlErrorMsgIds SqlErrorMsgId { get; private set; }

		/// <summary>The external search engine can serve the list: it is switched on and the filter joins no tables.</summary>
		public bool UseExternalSearchEngine
		{
			get { return m_App.Config.UseExternalSearchEngine && JoinTables.Length == 0; }
		}

		public void AddFilter(string sField, string sValue)
		{
			m_lstFields.Add(sField.Trim().ToUpper());
			m_lstValues.Add(sValue ?? string.Empty);
		}

		/// <summary>Removes every filter of the field.</summary>
		public void RemoveFilter(string sField)
		{
			for (int i = m_lstFields.Count - 1; i >= 0; i--)
			{
				if (string.Compare(m_lstFields[i], sField.Trim(), true) == 0)
				{
					m_lstFields.RemoveAt(i);
					m_lstValues.RemoveAt(i);
				}
			}
		}

		/// <summary>Seeks the value in the field too (the fields of the global filter are ORed).</summary>
		public void AddGlobalFilter(string sField, string sValue)
		{
			GlobalFilterFields[sField.Trim().ToUpper()] = sValue;
		}

		/// <summary>A field has a value to filter on, or there is a global filter or an SQL condition.</summary>
		public bool HasFilter()
		{
			foreach (string sValue in m_lstValues)
			{
				if (sValue.Trim().Length > 0)
					return true;
			}
			return HasGlobalFilter || m_sFilterSql.Trim().Length > 0;
		}

		/// <summary>Removes every filter: the fields, the global filter, the character filter and the SQL condition.</summary>
		public void ClearFilter()
		{
			m_lstFields.Clear();
			m_lstValues.Clear();
			GlobalFilterFields.Clear();
			m_sCharFilterSql = string.Empty;
			m_sFilterSql = string.Empty;
		}

		/// <summary>A filter that seeks values, not only empty or filled fields (IS NULL, IS NOT NULL).</summary>
		public bool HasRestrictiveFilter()
		{
			foreach (string sValue in m_lstValues)
			{
				foreach (string sTerm in SplitTerms(sValue, new List<string>()))
				{
					string sUpper = sTerm.ToUpper();
					if (sUpper.Length > 0 && sUpper != "IS NULL" && sUpper != "IS NOT NULL")
						return true;
				}
			}
			return HasGlobalFilter;
		}

		/// <summary>
		/// Adds the character filter of the list (the first letter chosen for the item's children,
		/// App.Item.GetCurrentCharFilter) on the first text field of the item's list profile.
		/// False when no letter is chosen. No index covers that field: the index hint stays.
		/// </summary>
		public bool AddCharFilterCondition(ref Dorneno.DornenoApp.Db.Index idxHint, string sTableAlias)
		{
			m_sCharFilterSql = string.Empty;
			if (m_Item == null)
				return false;
			string sChar = DornenoGlobal.ConvertNullAndTrim(m_App.Item.GetCurrentCharFilter(m_Item, m_Item.ChildType, 0));
			if (sChar.Length == 0 || string.Compare(sChar, "ALL", true) == 0)
				return false;
			string sField = "SUBJECT1";
			DornenoProfile listFields = m_Item.ListFields;
			if (listFields != null)
			{
				foreach (DornenoField field in listFields)
				{
					if (field.FieldType == App.FieldType.FIELD_TYPE_TEXT && field.Column == field.Field && m_App.Item.IsItemField(field.Field))
					{
						sField = field.Field;
						break;
					}
				}
			}
			m_sCharFilterSql = m_App.DataConn.UpperWhenNeeded(Alias(sTableAlias) + sField) + " LIKE "
				+ m_App.DataConn.SqlEncode(sChar.ToUpper() + "%");
			return true;
		}

		public string GetFilterSQL()
		{
			return GetFilterSQL(string.Empty);
		}

		/// <summary>
		/// The conditions of the filter, the global filter, the character filter and FilterSql, each in
		/// brackets and joined by AND; empty without a filter. Terms whose value doesn't fit the field's type are
		/// left out (SqlErrorMsgId says why).
		/// </summary>
		public string GetFilterSQL(string sTableAlias)
		{
			SqlErrorMsgId = SqlErrorMsgIds.NONE;
			string sAlias = Alias(sTableAlias);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < m_lstFields.Count; i++)
			{
				if (m_lstFields[i] == "GLOBALFILTER_VALUE")
					continue;
				string sCondition = FieldCondition(sAlias + DornenoGlobal.GetSafeSqlSymbolList(m_lstFields[i]), m_lstFields[i], m_lstValues[i]);
				if (sCondition.Length > 0)
					sb.Append(" AND (").Append(sCondition).Append(")");
			}

			// A global value that doesn't fit a field's type only leaves that field out: no error.
			SqlErrorMsgIds errorOfFields = SqlErrorMsgId;
			List<string> lstGlobal = new List<string>();
			foreach (System.Collections.DictionaryEntry entry in GlobalFilterFields)
			{
				string sField = DornenoGlobal.GetSafeSqlSymbolList((string)entry.Key);
				string sValue = DornenoGlobal.ConvertNullAndTrim(entry.Value);
				if (sValue.Length == 0)
					continue;
				// Text fields contain the value; other fields only take a value of their type.
				string sCondition = App.ItemFieldType(sField) == App.FieldType.FIELD_TYPE_TEXT
					? TermCondition(sAlias + sField, sField, "LIKE *" + sValue + "*")
					: TermCondition(sAlias + sField, sField, sValue);
				if (sCondition.Length > 0)
					lstGlobal.Add(sCondition);
			}
			SqlErrorMsgId = errorOfFields;
			if (lstGlobal.Count > 0)
				sb.Append(" AND (").Append(string.Join(" OR ", lstGlobal.ToArray())).Append(")");

			if (m_sCharFilterSql.Length > 0)
				sb.Append(" AND (").Append(m_sCharFilterSql).Append(")");
			if (m_sFilterSql.Trim().Length > 0)
				sb.Append(" AND (").Append(m_sFilterSql).Append(")");
			return sb.Length > 0 ? sb.ToString(" AND ".Length, sb.Length - " AND ".Length) : string.Empty;
		}

		/// <summary>
		/// The terms of a filter value in the form of the external search engine: each term's
		/// operator (=, &lt;&gt;, &lt;, &gt;, &lt;=, &gt;=, LIKE, IS NULL, IS NOT NULL) and value, with the AND
		/// or OR that joins it to the term before.
		/// </summary>
		public Queue<FilterOpEntity> GetFilterConditions(string sField, string sValue)
		{
			Queue<FilterOpEntity> queue = new Queue<FilterOpEntity>();
			List<string> lstJoins = new List<string>();
			List<string> lstTerms = SplitTerms(sValue, lstJoins);
			for (int i = 0; i < lstTerms.Count; i++)
			{
				string sOperator, sTermValue;
				ParseTerm(lstTerms[i], App.ItemFieldType(sField), out sOperator, out sTermValue);
				queue.Enqueue(new FilterOpEntity { AndOr = i > 0 && string.Compare(lstJoins[i - 1], "OR", true) == 0 ? TextSearchRequest.EnumAndOr.OR : TextSearchRequest.EnumAndOr.AND, Operator = sOperator, Value = sTermValue });
			}
			return queue;
		}

		private static string Alias(string sTableAlias)
		{
			if (string.IsNullOrEmpty(sTableAlias))
				return string.Empty;
			return sTableAlias.EndsWith(".") ? sTableAlias : sTableAlias + ".";
		}

		private string FieldCondition(string sColumn, string sField, string sValue)
		{
			List<string> lstJoins = new List<string>();
			List<string> lstTerms = SplitTerms(sValue, lstJoins);
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < lstTerms.Count; i++)
			{
				string sCondition = TermCondition(sColumn, sField, lstTerms[i]);
				if (sCondition.Length == 0)
					continue;
				if (sb.Length > 0)
					sb.Append(" ").Append(lstJoins[i - 1]).Append(" ");
				sb.Append(sCondition);
			}
			return sb.ToString();
		}

		/// <summary>
		/// The terms of a filter value; lstJoins gets the AND or OR after each term but the last.
		/// Text between single quotes is not split.
		/// </summary>
		private static List<string> SplitTerms(string sValue, List<string> lstJoins)
		{
			List<string> lstTerms = new List<string>();
			string s = (sValue ?? string.Empty).Trim();
			int iStart = 0;
			bool bQuoted = false;
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\'')
				{
					bQuoted = !bQuoted;
					continue;
				}
				if (bQuoted || s[i] != ' ')
					continue;
				foreach (string sJoin in new string[] { "AND", "OR" })
				{
					if (string.Compare(s, i + 1, sJoin + " ", 0, sJoin.Length + 1, true) == 0)
					{
						lstTerms.Add(s.Substring(iStart, i - iStart).Trim());
						lstJoins.Add(sJoin);
						i += sJoin.Length + 1;
						iStart = i + 1;
						break;
					}
				}
			}
			lstTerms.Add(s.Substring(Math.Min(iStart, s.Length)).Trim());
			return lstTerms;
		}

		/// <summary>
		/// The operator and value of a term. A value alone is LIKE (with '*' as '%' and a '%' added)
		/// for text and = for other types.
		/// </summary>
		private static void ParseTerm(string sTerm, App.FieldType fieldType, out string sOperator, out string sValue)
		{
			string sUpper = sTerm.ToUpper();
			if (sUpper == "IS NULL" || sUpper == "IS NOT NULL")
			{
				sOperator = sUpper;
				sValue = string.Empty;
				return;
			}
			sOperator = null;
			sValue = sTerm;
			if (sUpper.StartsWith("LIKE "))
			{
				sOperator = "LIKE";
				sValue = sTerm.Substring(5).Trim();
			}
			else
			{
				foreach (string sOp in s_asOperators)
				{
					if (sTerm.StartsWith(sOp))
					{
						sOperator = sOp == "!=" ? "<>" : sOp;
						sValue = sTerm.Substring(sOp.Length).Trim();
						break;
					}
				}
			}
			if (sValue.Length > 1 && sValue.StartsWith("'") && sValue.EndsWith("'"))
				sValue = sValue.Substring(1, sValue.Length - 2).Replace("''", "'");
			if (sOperator == null)
			{
				bool bText = fieldType == App.FieldType.FIELD_TYPE_TEXT || fieldType == App.FieldType.FIELD_TYPE_TEXTMEMO;
				sOperator = bText ? "LIKE" : "=";
				if (bText && !sValue.EndsWith("*") && !sValue.EndsWith("%"))
					sValue += "*";
			}
			if (sOperator == "LIKE")
				sValue = sValue.Replace('*', '%');
		}

		/// <summary>The SQL of one term on a column; empty (and SqlErrorMsgId set) when the value doesn't fit the type.</summary>
		private string TermCondition(string sColumn, string sField, string sTerm)
		{
			if (sTerm.Length == 0)
				return string.Empty;
			App.FieldType fieldType = App.ItemFieldType(sField);
			string sOperator, sValue;
			ParseTerm(sTerm, fieldType, out sOperator, out sValue);
			if (sOperator.StartsWith("IS "))
				return sColumn + " " + sOperator;

			IElsaRio db = m_App.DataConn;
			if (fieldType == App.FieldType.FIELD_TYPE_NUMERIC || fieldType == App.FieldType.Decimal)
			{
				decimal dValue;
				if (!decimal.TryParse(sValue, NumberStyles.Number, CultureInfo.CurrentCulture, out dValue)
					&& !decimal.TryParse(sValue, NumberStyles.Number, CultureInfo.InvariantCulture, out dValue))
				{
					SqlErrorMsgId = SqlErrorMsgIds.InvalidNumber;
					return string.Empty;
				}
				return sColumn + (sOperator == "LIKE" ? "=" : sOperator) + dValue.ToString(CultureInfo.InvariantCulture);
			}
			if (fieldType == App.FieldType.FIELD_TYPE_DATE)
			{
				DateTime dtValue;
				if (!DateTime.TryParse(sValue.TrimEnd('%'), CultureInfo.CurrentCulture, DateTimeStyles.None, out dtValue))
				{
					SqlErrorMsgId = SqlErrorMsgIds.InvalidDate;
					return string.Empty;
				}
				// A date without a time stands for the whole day.
				if ((sOperator == "=" || sOperator == "LIKE") && dtValue.TimeOfDay == TimeSpan.Zero)
					return sColumn + ">=" + db.SqlEncode((object)dtValue) + " AND " + sColumn + "<" + db.SqlEncode((object)dtValue.AddDays(1));
				return sColumn + (sOperator == "LIKE" ? "=" : sOperator) + db.SqlEncode((object)dtValue);
			}
			if (sOperator == "LIKE")
				return db.UpperWhenNeeded(sColumn) + " LIKE " + db.SqlEncode(sValue.ToUpper());
			return sColumn + sOperator + db.SqlEncode(sValue);
		}
	}
}

using System;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The macros of field defaults and file names.
	/// A default macro is a name between '%': %USERNAME%, %FULLNAME%, %DATE% (today), %NOW%,
	/// %YEAR%, %ITEMKEY%, %PARENTKEY%, %BOOKDATA_FIELD% (a field of the item's book) and
	/// %TYPE_FIELD% (a field of the parent of item type TYPE, e.g. %FOLDER_SUBJECT1%).
	/// SETINVISIBLE() (or (FALSE), ...) gives the visible field of a profile its first value.
	/// A math macro is '=' and an expression: numbers, 'texts' or "texts", fields ([NUM1] or
	/// NUM1), default macros, parentheses and + - * / &amp;. '+' joins texts and adds days to a
	/// date, '-' between dates gives days, '&amp;' joins. E.g. "=[NUM1]*[NUM2]",
	/// "=DOCUMENT_DATE + 14", "=[SUBJECT1] &amp; ' ' &amp; %YEAR%". File name macros are such
	/// expressions too (without the '=').
	/// </summary>
	public class DornenoMacro
	{
		private readonly App m_App;

		private static readonly Regex s_rxTypeField = new Regex(@"^%([A-Za-z0-9]+)_([A-Za-z][A-Za-z0-9_]*)%$");

		public DornenoMacro(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// Fills the field with the value of its default macro; true when it got a value. After
		/// a commit (bAfterCommit) the macros of who and when the item was made are not evaluated
		/// again: only those that read other data.
		/// </summary>
		public bool EvalDefaultMacro(DornenoField field, IGaltaNia item, bool bAfterCommit)
		{
			string sMacro = DornenoGlobal.ConvertNullAndTrim(field.DefaultValue);
			if (sMacro.Length == 0)
				return false;
			object oValue;
			if (sMacro.Length > 2 && sMacro.StartsWith("%") && sMacro.EndsWith("%") && sMacro.IndexOf('%', 1) == sMacro.Length - 1)
			{
				string sName = sMacro.Substring(1, sMacro.Length - 2).ToUpper();
				if (bAfterCommit && "|USERNAME|USER|FULLNAME|USERFULLNAME|DATE|TODAY|NOW|DATETIME|YEAR|ITEMKEY|".IndexOf("|" + sName + "|") >= 0)
					return false;
				if (!TryEvalNamedMacro(sName, item, out oValue))
					return false;
			}
			else if (sMacro.ToUpper().StartsWith("SETINVISIBLE("))
			{
				// The visible field of the profile (SetItemVisible finds it by this macro): a new
				// item is hidden ("0") by SETINVISIBLE(), (TRUE), (ON), (1), shown ("1") by (FALSE),
				// (OFF), (0). A commit leaves the field as SetItemVisible set it.
				if (bAfterCommit)
					return false;
				oValue = "|SETINVISIBLE()|SETINVISIBLE(TRUE)|SETINVISIBLE(ON)|SETINVISIBLE(1)|".IndexOf("|" + sMacro.ToUpper() + "|") >= 0 ? "0" : "1";
			}
			else
			{
				oValue = Evaluate(sMacro.StartsWith("=") ? sMacro.Substring(1) : sMacro, item);
			}
			if (oValue == null || (oValue is string && ((string)oValue).Length == 0))
				return false;
			SetFieldValue(item, field, oValue);
			return true;
		}

		/// <summary>
		/// Calculates the math macro of a field (its default value, '=' and an expression) and
		/// puts the result in the field; true when that changed the field.
		/// </summary>
		public bool EvalMathMacro(DornenoField field, IGaltaNia item)
		{
			string sMacro = DornenoGlobal.ConvertNullAndTrim(field.DefaultValue);
			if (sMacro.StartsWith("="))
				sMacro = sMacro.Substring(1);
			if (sMacro.Trim().Length == 0 || !item.ItemDataRow.Table.Columns.Contains(field.Field))
				return false;
			return SetFieldValue(item, field, Evaluate(sMacro, item));
		}

		/// <summary>
		/// Evaluates a file name macro on an item: sResult gets the result as text, dValue the
		/// result when it is a number.
		/// </summary>
		public void EvalFileNameMacro(string sMacro, IGaltaNia item, ref string sResult, ref double dValue)
		{
			object oValue = Evaluate(sMacro, item);
			if (oValue is decimal)
			{
				dValue = (double)(decimal)oValue;
				sResult = DornenoGlobal.ConvertNumToStr(oValue);
			}
			else
				sResult = AsText(oValue);
		}

		/// <summary>
		/// The fields of the item whose default macro copies a field of the parent of item type
		/// sItemType (%TYPE_FIELD%), as two comma-separated lists in the same order: the fields
		/// of that parent (sSourceFields) and those of the item (sTargetFields). bMathMacros
		/// takes math macros of the form "=%TYPE_FIELD%" too, bDefaultMacros the defaults.
		/// </summary>
		public void GetFieldNames(out string sSourceFields, out string sTargetFields, IGaltaNia item, string sItemType, bool bMathMacros, bool bDefaultMacros)
		{
			StringBuilder sbSource = new StringBuilder();
			StringBuilder sbTarget = new StringBuilder();
			if (item.FormFields != null)
			{
				foreach (DornenoField field in item.FormFields)
				{
					string sMacro = DornenoGlobal.ConvertNullAndTrim(field.DefaultValue);
					bool bMath = sMacro.StartsWith("=");
					if (bMath ? !bMathMacros : !(bDefaultMacros && field.DefaultIsMacro))
						continue;
					Match m = s_rxTypeField.Match(bMath ? sMacro.Substring(1).Trim() : sMacro);
					if (m.Success && string.Compare(m.Groups[1].Value, sItemType, true) == 0)
					{
						sbSource.Append(sbSource.Length > 0 ? "," : "").Append(m.Groups[2].Value.ToUpper());
						sbTarget.Append(sbTarget.Length > 0 ? "," : "").Append(field.Field);
					}
				}
			}
			sSourceFields = sbSource.ToString();
			sTargetFields = sbTarget.ToString();
		}

		/// <summary>
		/// The value of a default macro name (without the '%'); false for an unknown name and for
		/// %DATE_CHECKIN%, which the check-in fills.
		/// </summary>
		private bool TryEvalNamedMacro(string sName, IGaltaNia item, out object oValue)
		{
			oValue = null;
			switch (sName.ToUpper())
			{
				case "USERNAME":
				case "USER":
					oValue = m_App.User.UserName;
					return true;
				case "FULLNAME":
				case "USERFULLNAME":
					oValue = m_App.User.FullName;
					return true;
				case "DATE":
				case "TODAY":
					oValue = DateTime.Today;
					return true;
				case "NOW":
				case "DATETIME":
					oValue = DateTime.Now;
					return true;
				case "YEAR":
					oValue = (decimal)DateTime.Today.Year;
					return true;
				case "ITEMKEY":
					oValue = item.ItemKey;
					return true;
				case "PARENTKEY":
					oValue = ColumnValue(item.ItemDataRow, "IT_PARENT_KEY");
					return true;
				case "DATE_CHECKIN":
					return false;
			}
			Match m = s_rxTypeField.Match("%" + sName + "%");
			if (!m.Success)
				return false;
			string sType = m.Groups[1].Value.ToUpper();
			string sField = m.Groups[2].Value.ToUpper();
			if (sType == "BOOKDATA")
			{
				IGaltaNia book = item.Container as IGaltaNia;
				if (book == null || book.ItemDataRow == null || !book.ItemDataRow.Table.Columns.Contains(sField))
					return false;
				oValue = ColumnValue(book.ItemDataRow, sField);
				return true;
			}
			oValue = ParentFieldValue(item, sType, sField);
			return oValue != null;
		}

		/// <summary>
		/// A field of the parent of item type sType: the item's own parent when it is of that
		/// type, else the first parent of that type it is linked to. Null when there is none.
		/// </summary>
		private object ParentFieldValue(IGaltaNia item, string sType, string sField)
		{
			IElsaRio db = m_App.DataConn;
			DataSet ds = new DataSet();
			string sParentKey = DornenoGlobal.ConvertNullAndTrim(ColumnValue(item.ItemDataRow, "IT_PARENT_KEY"));
			db.SqlQuery(db.CreateCommand("SELECT I." + sField + " FROM ITEM I WHERE I.ITEM_KEY=" + db.FormatParam("Parent") + " AND I.ITEMTYPE_KEY=" + db.FormatParam("Type"),
				new CommandParameter { ParameterName = "Parent", Value = sParentKey, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "Type", Value = sType, DataType = DbDataType.String }), ds, "PARENT");
			if (ds.Tables[0].Rows.Count == 0)
			{
				ds = new DataSet();
				db.SqlQuery(db.CreateCommand("SELECT I." + sField + " FROM ITEMREL R, ITEM I WHERE R.CHILD_KEY=" + db.FormatParam("Key")
					+ " AND R.PARENT_TYPE=" + db.FormatParam("Type") + " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_KEY=R.PARENT_KEY AND I.ITEM_DELETED IS NULL",
					new CommandParameter { ParameterName = "Key", Value = item.ItemKey, DataType = DbDataType.String },
					new CommandParameter { ParameterName = "Type", Value = sType, DataType = DbDataType.String }), ds, "PARENT");
			}
			if (ds.Tables[0].Rows.Count == 0)
				return null;
			object oValue = ds.Tables[0].Rows[0][0];
			return oValue is DBNull ? string.Empty : oValue;
		}

		private static object ColumnValue(DataRow dr, string sColumn)
		{
			if (dr == null || !dr.Table.Columns.Contains(sColumn) || dr[sColumn] is DBNull)
				return string.Empty;
			return dr[sColumn];
		}

		/// <summary>
		/// Puts a macro result in the field, in the field's type; true when the field changed.
		/// </summary>
		private static bool SetFieldValue(IGaltaNia item, DornenoField field, object oValue)
		{
			DataRow dr = item.ItemDataRow;
			if (!dr.Table.Columns.Contains(field.Field))
				return false;
			object oNew;
			if (oValue == null || (oValue is string && ((string)oValue).Length == 0))
				oNew = DBNull.Value;
			else if (field.FieldType == App.FieldType.Num || field.FieldType == App.FieldType.Decimal)
				oNew = AsNumber(oValue);
			else if (field.FieldType == App.FieldType.Date)
			{
				DateTime dt = oValue is DateTime ? (DateTime)oValue : DornenoDate.StringToDate(AsText(oValue));
				oNew = dt == DateTime.MinValue ? (object)DBNull.Value : dt;
			}
			else
				oNew = AsText(oValue);

			object oOld = dr[field.Field];
			if (oOld.Equals(oNew) || DornenoGlobal.ConvertNullAndTrim(oOld) == DornenoGlobal.ConvertNullAndTrim(oNew) && oOld.GetType() == oNew.GetType())
				return false;
			dr[field.Field] = oNew;
			return true;
		}

		#region Expressions

		/// <summary>
		/// The value of an expression: a decimal, a DateTime or a string.
		/// </summary>
		private object Evaluate(string sExpression, IGaltaNia item)
		{
			int iPos = 0;
			object oValue = ParseSum(sExpression, ref iPos, item);
			SkipSpaces(sExpression, ref iPos);
			if (iPos < sExpression.Length)
				throw new FormatException("Macro '" + sExpression + "': unexpected '" + sExpression.Substring(iPos) + "'");
			return oValue;
		}

		private object ParseSum(string s, ref int i, IGaltaNia item)
		{
			object oLeft = ParseProduct(s, ref i, item);
			while (true)
			{
				SkipSpaces(s, ref i);
				if (i >= s.Length || "+-&".IndexOf(s[i]) < 0)
					return oLeft;
				char cOp = s[i++];
				object oRight = ParseProduct(s, ref i, item);
				if (cOp == '&' || (cOp == '+' && (oLeft is string || oRight is string)))
					oLeft = AsText(oLeft) + AsText(oRight);
				else if (oLeft is DateTime && oRight is DateTime && cOp == '-')
					oLeft = (decimal)((DateTime)oLeft - (DateTime)oRight).TotalDays;
				else if (oLeft is DateTime)
					oLeft = ((DateTime)oLeft).AddDays((double)(cOp == '+' ? AsNumber(oRight) : -AsNumber(oRight)));
				else if (oRight is DateTime && cOp == '+')
					oLeft = ((DateTime)oRight).AddDays((double)AsNumber(oLeft));
				else
					oLeft = cOp == '+' ? AsNumber(oLeft) + AsNumber(oRight) : AsNumber(oLeft) - AsNumber(oRight);
			}
		}

		private object ParseProduct(string s, ref int i, IGaltaNia item)
		{
			object oLeft = ParseFactor(s, ref i, item);
			while (true)
			{
				SkipSpaces(s, ref i);
				if (i >= s.Length || (s[i] != '*' && s[i] != '/'))
					return oLeft;
				char cOp = s[i++];
				decimal dRight = AsNumber(ParseFactor(s, ref i, item));
				if (cOp == '*')
					oLeft = AsNumber(oLeft) * dRight;
				else
					oLeft = dRight == 0 ? 0m : AsNumber(oLeft) / dRight;
			}
		}

		private object ParseFactor(string s, ref int i, IGaltaNia item)
		{
			SkipSpaces(s, ref i);
			if (i >= s.Length)
				throw new FormatException("Macro '" + s + "' ends too soon");
			char c = s[i];
			if (c == '-')
			{
				i++;
				return -AsNumber(ParseFactor(s, ref i, item));
			}
			if (c == '(')
			{
				i++;
				object oValue = ParseSum(s, ref i, item);
				SkipSpaces(s, ref i);
				Expect(s, ref i, ')');
				return oValue;
			}
			if (c == '\'' || c == '"')
			{
				int iEnd = s.IndexOf(c, i + 1);
				if (iEnd < 0)
					throw new FormatException("Macro '" + s + "': text without end");
				string sText = s.Substring(i + 1, iEnd - i - 1);
				i = iEnd + 1;
				return sText;
			}
			if (char.IsDigit(c) || c == '.')
			{
				int iStart = i;
				while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
					i++;
				return decimal.Parse(s.Substring(iStart, i - iStart), CultureInfo.InvariantCulture);
			}
			if (c == '%')
			{
				int iEnd = s.IndexOf('%', i + 1);
				if (iEnd < 0)
					throw new FormatException("Macro '" + s + "': name without closing '%'");
				string sName = s.Substring(i + 1, iEnd - i - 1);
				i = iEnd + 1;
				object oValue;
				if (!TryEvalNamedMacro(sName, item, out oValue))
					throw new FormatException("Macro '" + s + "': unknown %" + sName + "%");
				return oValue;
			}
			string sField;
			if (c == '[')
			{
				int iEnd = s.IndexOf(']', i + 1);
				if (iEnd < 0)
					throw new FormatException("Macro '" + s + "': field without ']'");
				sField = s.Substring(i + 1, iEnd - i - 1).Trim();
				i = iEnd + 1;
			}
			else
			{
				int iStart = i;
				while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
					i++;
				if (i == iStart)
					throw new FormatException("Macro '" + s + "': unexpected '" + c + "'");
				sField = s.Substring(iStart, i - iStart);
			}
			sField = DornenoGlobal.TranslateItemField(sField);
			if (!item.ItemDataRow.Table.Columns.Contains(sField))
				throw new FormatException("Macro '" + s + "': no field " + sField);
			object oField = item.ItemDataRow[sField];
			if (oField is DBNull)
				return null;
			if (oField is DateTime || oField is string)
				return oField;
			return oField is IConvertible && !(oField is bool) ? (object)Convert.ToDecimal(oField) : oField.ToString();
		}

		private static void SkipSpaces(string s, ref int i)
		{
			while (i < s.Length && char.IsWhiteSpace(s[i]))
				i++;
		}

		private static void Expect(string s, ref int i, char c)
		{
			if (i >= s.Length || s[i] != c)
				throw new FormatException("Macro '" + s + "': '" + c + "' expected");
			i++;
		}

		private static decimal AsNumber(object oValue)
		{
			if (oValue == null)
				return 0;
			if (oValue is decimal)
				return (decimal)oValue;
			if (oValue is DateTime)
				throw new FormatException("A date is no number");
			return DornenoGlobal.ConvertStrToNum(oValue.ToString());
		}

		private static string AsText(object oValue)
		{
			if (oValue == null)
				return string.Empty;
			if (oValue is DateTime)
			{
				DateTime dt = (DateTime)oValue;
				return dt.ToString(dt.TimeOfDay == TimeSpan.Zero ? "dd-MM-yyyy" : "dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);
			}
			if (oValue is decimal)
				return DornenoGlobal.ConvertNumToStr(oValue);
			return oValue.ToString();
		}

		#endregion
	}
}

using System;
using System.Data;
using System.Globalization;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A field of a profile: the item column it shows and how (a row of PROFILEFIELD).
	/// </summary>
	public class DornenoField
	{
		private readonly App m_App;
		private readonly bool m_bReadOnly;
		private int m_iUsedLen = -1;

		/// <summary>
		/// A field from its PROFILEFIELD row; empty columns give the defaults of the item column.
		/// </summary>
		internal DornenoField(App app, DataRow drField)
		{
			m_App = app;
			Field = DornenoGlobal.ConvertNullAndTrim(drField["FIELD"]).ToUpper();
			Description = DornenoGlobal.ConvertNullAndTrim(drField["DESCRIPTION"]);
			if (Description.Length == 0)
				Description = Field;
			FieldType = drField.IsNull("FIELD_TYPE") ? App.ItemFieldType(Field) : (App.FieldType)DornenoGlobal.ConvertNullToInt32(drField["FIELD_TYPE"]);
			DefaultValue = DornenoGlobal.ConvertNullAndTrim(drField["DEFAULT_VALUE"]);
			DefaultIsMacro = DornenoGlobal.ConvertNullToBool(drField["DEFAULT_IS_MACRO"]);
			Mandatory = DornenoGlobal.ConvertNullToBool(drField["MANDATORY"]);
			m_bReadOnly = DornenoGlobal.ConvertNullToBool(drField["READ_ONLY"]);
			UniqueValue = DornenoGlobal.ConvertNullToBool(drField["UNIQUE_VALUE"]);
			AutoNum = DornenoGlobal.ConvertNullToBool(drField["AUTONUM"]);
			OnlyTableValues = DornenoGlobal.ConvertNullToBool(drField["ONLY_TABLE_VALUES"]);
			MaxOneTableValue = drField.Table.Columns.Contains("MAX_ONE_TABLE_VALUE") && DornenoGlobal.ConvertNullToBool(drField["MAX_ONE_TABLE_VALUE"]);
			IsMultiLine = DornenoGlobal.ConvertNullToBool(drField["MULTILINE"]) || FieldType == App.FieldType.FIELD_TYPE_TEXTMEMO;
			InputMask = DornenoGlobal.ConvertNullAndTrim(drField["INPUT_MASK"]);
			Format = DornenoGlobal.ConvertNullAndTrim(drField["FORMAT"]);
			TableKey = DornenoGlobal.ConvertNullAndTrim(drField["TABLE_KEY"]);
			TableLevel = DornenoGlobal.ConvertNullToInt32(drField["TABLE_LEVEL"]);
			CustomItemType = DornenoGlobal.ConvertNullAndTrim(drField["CUSTOM_ITEMTYPE"]);
			CustomItemPrefix = DornenoGlobal.ConvertNullAndTrim(drField["CUSTOM_ITEMPREFIX"]);
			int iUsedLen = DornenoGlobal.ConvertNullToInt32(drField["USED_LEN"]);
			if (iUsedLen > 0)
				m_iUsedLen = iUsedLen;
		}

		/// <summary>
		/// A field that the program adds to a profile itself (no PROFILEFIELD row): read-only text.
		/// </summary>
		internal DornenoField(App app, string sField, string sDescription)
		{
			m_App = app;
			Field = sField.ToUpper();
			Description = sDescription;
			FieldType = App.FieldType.FIELD_TYPE_TEXT;
			m_bReadOnly = true;
			DefaultValue = InputMask = Format = TableKey = CustomItemType = CustomItemPrefix = string.Empty;
		}

		/// <summary>The profile the field belongs to; null for a field on its own.</summary>
		internal DornenoProfile Profile { get; set; }

		/// <summary>The field name: an ITEM column, SEQUENCE (IT_SEQUENCE) or MEMO.</summary>
		public string Field { get; private set; }

		/// <summary>The ITEM column of the field.</summary>
		internal string Column { get { return string.Compare(Field, "SEQUENCE", true) == 0 ? "IT_SEQUENCE" : Field; } }

		/// <summary>The label of the field; the field name when the profile gives none.</summary>
		public string Description { get; private set; }

		public App.FieldType FieldType { get; private set; }

		/// <summary>The default value, or the macro that gives it when DefaultIsMacro.</summary>
		public string DefaultValue { get; private set; }
		public bool DefaultIsMacro { get; private set; }

		/// <summary>A macro default that is a calculation: it starts with '='.</summary>
		public bool HasMathMacro
		{
			get { return DefaultIsMacro && DefaultValue.StartsWith("="); }
		}

		public bool Mandatory { get; private set; }

		/// <summary>Read-only on the form; in the admin application every field may be edited.</summary>
		public bool ReadOnly
		{
			get { return (m_bReadOnly || LevelReadOnly) && !(Profile != null && Profile.ShownInAdmin); }
		}

		/// <summary>Set by DornenoProfile.UpdateTableLevelFields for a table level the item can't fill.</summary>
		internal bool LevelReadOnly { get; set; }

		/// <summary>No two items of one parent and type may have the same value.</summary>
		public bool UniqueValue { get; private set; }

		/// <summary>A new item gets the next number of its parent (lock AUTONUM_field).</summary>
		public bool AutoNum { get; private set; }

		/// <summary>Only values of the table TableKey may be entered.</summary>
		public bool OnlyTableValues { get; private set; }

		/// <summary>The field holds one table value: a ';' in it is part of the value, not a separator of values.</summary>
		public bool MaxOneTableValue { get; private set; }

		public bool IsMultiLine { get; private set; }

		/// <summary>The input mask: 9, 0 and # stand for digits, A, a, L and ? for letters, &amp; and C for any character; '\' takes the next character as it is.</summary>
		public string InputMask { get; private set; }

		/// <summary>The display format (.NET format string); "display:format" marks a field that is only shown.</summary>
		public string Format { get; private set; }

		public bool HasFormat
		{
			get { return DisplayFormat.Length > 0; }
		}

		/// <summary>The table (item key) whose values the field takes; empty for no table.</summary>
		public string TableKey { get; private set; }

		/// <summary>The level of a multi-level table the field shows (1 the top); 0 for a plain table or none.</summary>
		public int TableLevel { get; private set; }

		private string CustomItemType { get; set; }
		private string CustomItemPrefix { get; set; }

		/// <summary>
		/// The length the field may use: the profile's, else the size of the ITEM column; no limit
		/// when neither is known.
		/// </summary>
		public int UsedLen
		{
			get
			{
				if (m_iUsedLen < 0)
				{
					int iSize = m_App == null || m_App.DataConn == null ? -1 : m_App.DataConn.GetColumnSizeInDatabase("ITEM", Column);
					m_iUsedLen = iSize > 0 ? iSize : int.MaxValue;
				}
				return m_iUsedLen;
			}
		}

		private string DisplayFormat
		{
			get { return Format.StartsWith("display:") ? Format.Substring("display:".Length) : Format; }
		}

		/// <summary>
		/// A table field that lists items of a custom item type: that type and its key prefix.
		/// </summary>
		public bool IsCustomItemTypeTableField(out string sCustomItemType, out string sCustomItemPrefix)
		{
			sCustomItemType = CustomItemType;
			sCustomItemPrefix = CustomItemPrefix;
			return TableKey.Length > 0 && CustomItemType.Length > 0;
		}

		/// <summary>
		/// The first line of a value; single-line fields keep only that.
		/// </summary>
		public static string GetValueFirstLine(string sValue)
		{
			if (sValue == null)
				return string.Empty;
			int i = sValue.IndexOfAny(new char[] { '\r', '\n' });
			return i < 0 ? sValue : sValue.Substring(0, i);
		}

		/// <summary>
		/// The text of the field in the row, formatted for display. True when the value is a link:
		/// sLink then holds its address; bHyperLink for a web or mail address, bIsRouted for a path
		/// within the site (the caller puts the site before it).
		/// </summary>
		public bool FormatDisplayTextAndLink(DataRow drItem, out string sDisplayText, out string sLink, out bool bHyperLink, out bool bIsRouted)
		{
			sLink = string.Empty;
			bHyperLink = false;
			bIsRouted = false;
			object oValue = drItem != null && drItem.Table.Columns.Contains(Column) ? drItem[Column] : null;
			sDisplayText = FormatValue(oValue);
			if (sDisplayText.Length == 0 || FieldType != App.FieldType.FIELD_TYPE_TEXT)
				return false;

			string sLower = sDisplayText.ToLower();
			if (sLower.StartsWith("http://") || sLower.StartsWith("https://") || sLower.StartsWith("ftp://") || sLower.StartsWith("file://"))
			{
				sLink = sDisplayText;
				bHyperLink = true;
			}
			else if (sLower.StartsWith("www."))
			{
				sLink = "http://" + sDisplayText;
				bHyperLink = true;
			}
			else if (Field.StartsWith("EMAIL") && sDisplayText.IndexOf('@') > 0 && sDisplayText.IndexOf(' ') < 0)
			{
				sLink = "mailto:" + sDisplayText;
				bHyperLink = true;
			}
			else if (sDisplayText.StartsWith("~/") || (sDisplayText.StartsWith("/") && !sDisplayText.StartsWith("//")))
			{
				sLink = sDisplayText.TrimStart('~');
				bIsRouted = true;
			}
			return bHyperLink || bIsRouted;
		}

		/// <summary>
		/// A value of this field as text: dates and numbers in the field's format (dates without a
		/// time show the date only), single-line text on one line.
		/// </summary>
		private string FormatValue(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return string.Empty;
			string sFormat = DisplayFormat;
			try
			{
				if (oValue is DateTime)
				{
					DateTime dt = (DateTime)oValue;
					if (dt == DateTime.MinValue)
						return string.Empty;
					if (sFormat.Length > 0)
						return dt.ToString(sFormat, CultureInfo.CurrentCulture);
					return dt.TimeOfDay == TimeSpan.Zero ? dt.ToShortDateString() : dt.ToString("g", CultureInfo.CurrentCulture);
				}
				if (oValue is decimal || oValue is double || oValue is float || oValue is int || oValue is long || oValue is short)
				{
					decimal dValue = Convert.ToDecimal(oValue);
					return dValue.ToString(sFormat.Length > 0 ? sFormat : "0.##########", CultureInfo.CurrentCulture);
				}
			}
			catch (FormatException)
			{
				// A format that does not fit the value: the value as it is.
			}
			string sText = oValue.ToString().Trim();
			return IsMultiLine ? sText : GetValueFirstLine(sText);
		}
	}
}

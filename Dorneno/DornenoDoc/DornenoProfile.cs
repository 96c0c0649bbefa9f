using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Net;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The fields of a form or list profile, each a DornenoField, read from PROFILEFIELD. A
	/// profile key may name several profiles separated by '|' (a hierarchical book): their fields
	/// are joined, the first profile's field winning. A profile without rows has no fields. The
	/// MEMO field is kept apart in MemoField and is not one of the enumerated fields.
	/// </summary>
	public class DornenoProfile : CollectionBase
	{
		/// <summary>
		/// The section of a profile: 0 the form, any other the list. ItemView reads the form
		/// fields; VERTICAL and NONE read the list fields.
		/// </summary>
		public enum ProfileType { NONE = -1, Form = 0, FormProfile = Form, List = 1, ListFields = List, ItemView = 2, VERTICAL = 3 }

		/// <summary>The item types for which a form names the profile of its lists of linked items (PROFILELINK).</summary>
		public enum LinkedProfileItemType { Document, Folder, Address, Contact, Blob, Activity }

		public enum ValidateItemFormat { Text, Html }

		private readonly App m_App;
		private readonly ProfileType m_ptProfileType;
		private IGaltaNia m_MainItem;

		public DornenoProfile(App app, string sProfileKey, ProfileType ptProfileType)
		{
			m_App = app;
			ProfileKey = sProfileKey ?? string.Empty;
			m_ptProfileType = ptProfileType;
		}

		public string ProfileKey { get; private set; }

		/// <summary>The profile is shown in the admin application: no field is read-only there.</summary>
		public bool ShownInAdmin { get; set; }

		/// <summary>A list profile that Load gives the book name and sequence first (lists over several books).</summary>
		public bool AddBookFieldsInList { get; set; }

		/// <summary>The table level of the item the fields were last updated for (UpdateTableLevelFields).</summary>
		public int TableLevel { get; private set; }

		/// <summary>The MEMO field of the profile; null when the profile has none.</summary>
		public DornenoField MemoField { get; private set; }

		/// <summary>
		/// An empty table with a column for each field of the profile (MEMO included), typed as the
		/// field: the shape of the item data the profile shows. Null before Load.
		/// </summary>
		public DataTable ProfileDataTable { get; private set; }

		public DornenoField this[int index]
		{
			get { return (DornenoField)List[index]; }
		}

		/// <summary>
		/// The field with that name or ITEM column (bByFieldName), or with that label, ignoring
		/// case; null when there is none.
		/// </summary>
		public DornenoField this[string sName, bool bByFieldName]
		{
			get
			{
				if (bByFieldName)
					return FindField(sName);
				foreach (DornenoField field in List)
				{
					if (string.Compare(field.Description, sName, true) == 0)
						return field;
				}
				return null;
			}
		}

		/// <summary>The item the profile shows.</summary>
		public void SetMainItem(IGaltaNia item)
		{
			m_MainItem = item;
		}

		/// <summary>
		/// Reads the fields of the profile key(s) of the profile's section. False when the
		/// database could not be read.
		/// </summary>
		public bool Load()
		{
			Clear();
			MemoField = null;
			ProfileDataTable = new DataTable("PROFILE");
			bool bList = m_ptProfileType != ProfileType.Form && m_ptProfileType != ProfileType.ItemView;
			try
			{
				if (bList && AddBookFieldsInList)
				{
					AddField(new DornenoField(m_App, "BOOKNAME", m_App.LoadString("BOOKNAME")));
					AddField(new DornenoField(m_App, "BOOKSEQUENCE", m_App.LoadString("BOOKSEQUENCE")));
				}
				IElsaRio db = m_App.DataConn;
				foreach (string sKey in ProfileKey.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
				{
					DataSet ds = new DataSet();
					db.SqlQuery(db.CreateCommand("SELECT * FROM PROFILEFIELD WHERE PROFILE_KEY=" + db.FormatParam("Key")
						+ " AND " + (bList ? "SHOW_IN_LIST" : "SHOW_IN_FORM") + "='1' ORDER BY FIELD_SEQUENCE, FIELD",
						new CommandParameter { ParameterName = "Key", Value = sKey.Trim(), DataType = DbDataType.String }), ds, "PROFILEFIELD");
					if (ds.Tables.Count == 0)
						return false;
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						DornenoField field = new DornenoField(m_App, dr);
						if (field.Field == "MEMO")
						{
							if (MemoField == null)
							{
								field.Profile = this;
								MemoField = field;
								ProfileDataTable.Columns.Add("MEMO", typeof(string));
							}
						}
						else if (!Contains(field.Field))
						{
							AddField(field);
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
			return false;
		}

		private void AddField(DornenoField field)
		{
			field.Profile = this;
			List.Add(field);
			Type type = typeof(string);
			if (field.FieldType == App.FieldType.FIELD_TYPE_DATE)
				type = typeof(DateTime);
			else if (field.FieldType == App.FieldType.FIELD_TYPE_NUMERIC || field.FieldType == App.FieldType.Decimal)
				type = typeof(decimal);
			if (!ProfileDataTable.Columns.Contains(field.Field))
				ProfileDataTable.Columns.Add(field.Field, type);
		}

		public bool Contains(string sField)
		{
			return IndexOf(sField) >= 0;
		}

		/// <summary>The field with that name or ITEM column (ignoring case); null when there is none.</summary>
		public DornenoField FindField(string sField)
		{
			int i = IndexOf(sField);
			return i < 0 ? null : this[i];
		}

		/// <summary>The position of the field with that name or ITEM column (ignoring case); -1 when there is none.</summary>
		public int IndexOf(string sField)
		{
			for (int i = 0; i < Count; i++)
			{
				if (string.Compare(this[i].Field, sField, true) == 0 || string.Compare(this[i].Column, sField, true) == 0)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// The first field whose default is one of the macros; sMacros is one macro or a list
		/// "|M1|M2|". Null when no field has one.
		/// </summary>
		public DornenoField GetMacroField(string sMacros)
		{
			string sList = sMacros.StartsWith("|") ? sMacros.ToUpper() : "|" + sMacros.ToUpper() + "|";
			foreach (DornenoField field in List)
			{
				if (field.DefaultIsMacro && field.DefaultValue.Length > 0 && sList.IndexOf("|" + field.DefaultValue.ToUpper() + "|") >= 0)
					return field;
			}
			return null;
		}

		/// <summary>
		/// The fields that take their value from a linked item of type sLinkedItemType: those whose
		/// default is the macro %TYPE_FIELD%. sSourceFields lists the fields of the linked item,
		/// sTargetFields the fields of this profile, both comma separated and in the same order.
		/// bIncludeMemo takes the MEMO field too; bOnlyEmptyFields leaves out the fields that already
		/// hold a value in the main item.
		/// </summary>
		public void GetRelatedFieldNames(out string sSourceFields, out string sTargetFields, string sLinkedItemType, bool bIncludeMemo, bool bOnlyEmptyFields)
		{
			List<string> lstSource = new List<string>();
			List<string> lstTarget = new List<string>();
			string sPrefix = "%" + sLinkedItemType.ToUpper() + "_";
			List<DornenoField> lstFields = new List<DornenoField>();
			foreach (DornenoField field in List)
				lstFields.Add(field);
			if (bIncludeMemo && MemoField != null)
				lstFields.Add(MemoField);
			OGaltaNia item = m_MainItem as OGaltaNia;
			DataRow drItem = bOnlyEmptyFields && item != null ? item.ItemDataRow : null;
			foreach (DornenoField field in lstFields)
			{
				string sDefault = field.DefaultValue.ToUpper();
				if (!field.DefaultIsMacro || !sDefault.StartsWith(sPrefix) || !sDefault.EndsWith("%") || sDefault.Length <= sPrefix.Length + 1)
					continue;
				if (drItem != null && drItem.Table.Columns.Contains(field.Column) && DornenoGlobal.ConvertNullAndTrim(drItem[field.Column]).Length > 0)
					continue;
				lstSource.Add(sDefault.Substring(sPrefix.Length, sDefault.Length - sPrefix.Length - 1));
				lstTarget.Add(field.Field);
			}
			sSourceFields = string.Join(",", lstSource.ToArray());
			sTargetFields = string.Join(",", lstTarget.ToArray());
		}

		/// <summary>
		/// Takes out of two matching field lists the pairs whose target field has a macro default in
		/// this profile: the macro gives those fields their value.
		/// </summary>
		public void RemoveMacroFieldsFromDefaultFields(ref string sTargetFields, ref string sSourceFields, char cSeparator)
		{
			string[] asTarget = sTargetFields.Split(cSeparator);
			string[] asSource = sSourceFields.Split(cSeparator);
			List<string> lstTarget = new List<string>();
			List<string> lstSource = new List<string>();
			for (int i = 0; i < Math.Max(asTarget.Length, asSource.Length); i++)
			{
				if (i < asTarget.Length)
				{
					DornenoField field = FindField(asTarget[i].Trim());
					if (field != null && field.DefaultIsMacro)
						continue;
					lstTarget.Add(asTarget[i]);
				}
				if (i < asSource.Length)
					lstSource.Add(asSource[i]);
			}
			sTargetFields = string.Join(cSeparator.ToString(), lstTarget.ToArray());
			sSourceFields = string.Join(cSeparator.ToString(), lstSource.ToArray());
		}

		/// <summary>
		/// The item type of the values of the field's table (e.g. FOLDER for a table of folders);
		/// empty when the field is not a table field of this profile.
		/// </summary>
		public string IsTableField(string sField)
		{
			DornenoField field = FindField(sField);
			if (field == null || field.TableKey.Length == 0)
				return string.Empty;
			return m_App.Item.GetItemType2(field.TableKey);
		}

		/// <summary>
		/// The index in LinkedProfileItemType of an item type; -1 for a type that has no linked profile.
		/// </summary>
		public static int LinkedProfileItemTypeIndex(string sItemType)
		{
			foreach (LinkedProfileItemType type in Enum.GetValues(typeof(LinkedProfileItemType)))
			{
				if (string.Compare(type.ToString(), sItemType, true) == 0)
					return (int)type;
			}
			return -1;
		}

		/// <summary>
		/// The profile this profile names for its lists of linked items of that type (PROFILELINK);
		/// null when it names none.
		/// </summary>
		public string GetLinkedProfileKey(LinkedProfileItemType type)
		{
			IElsaRio db = m_App.DataConn;
			foreach (string sKey in ProfileKey.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string sLinkedKey = db.SqlFirstString(db.CreateCommand("SELECT LINKED_PROFILE_KEY FROM PROFILELINK WHERE PROFILE_KEY=" + db.FormatParam("Key")
					+ " AND ITEMTYPE_KEY=" + db.FormatParam("Type"),
					new CommandParameter { ParameterName = "Key", Value = sKey.Trim(), DataType = DbDataType.String },
					new CommandParameter { ParameterName = "Type", Value = type.ToString().ToUpper(), DataType = DbDataType.String }));
				if (!string.IsNullOrEmpty(sLinkedKey))
					return sLinkedKey.Trim();
			}
			return null;
		}

		/// <summary>
		/// The profile of an item type that has no profile of its own: the type name followed by DEF
		/// (e.g. WORKFLOWLINKINSTANCEDEF).
		/// </summary>
		public static string GetDefaultProfileByType(string sItemType)
		{
			return (sItemType ?? string.Empty).Trim().ToUpper() + "DEF";
		}

		/// <summary>
		/// Adds the ITEM columns of the fields to a SELECT list; sTablePrefix is empty or ends with '.'.
		/// Fields that are no ITEM column (MEMO, the book fields, group separators) are left out.
		/// </summary>
		public void AddFieldsToSqlFieldList(DornenoStringList dslFieldList, string sTablePrefix)
		{
			string sItemColumns = "," + m_App.Item.ItemFields.Replace(" ", string.Empty).ToUpper() + ",";
			foreach (DornenoField field in List)
			{
				if (sItemColumns.IndexOf("," + field.Column + ",") >= 0)
					dslFieldList.AddStringToList(sTablePrefix + field.Column);
			}
		}

		/// <summary>
		/// Updates the fields for an item at a table level (the level of a value of a multi-level
		/// table; 0 for other items) and its data: a field of a level deeper than the item's, or whose
		/// table's level above is empty in the row, is read-only.
		/// </summary>
		public void UpdateTableLevelFields(int iTableLevel, DataRow drItem)
		{
			TableLevel = iTableLevel;
			foreach (DornenoField field in List)
			{
				bool bReadOnly = false;
				if (field.TableLevel > 0 && iTableLevel > 0 && field.TableLevel > iTableLevel)
				{
					bReadOnly = true;
				}
				else if (field.TableLevel > 1)
				{
					DornenoField upper = UpperLevelField(field);
					bReadOnly = upper != null && (drItem == null || !drItem.Table.Columns.Contains(upper.Column)
						|| DornenoGlobal.ConvertNullAndTrim(drItem[upper.Column]).Length == 0);
				}
				field.LevelReadOnly = bReadOnly;
			}
		}

		private DornenoField UpperLevelField(DornenoField field)
		{
			foreach (DornenoField other in List)
			{
				if (other.TableLevel == field.TableLevel - 1 && string.Compare(other.TableKey, field.TableKey, true) == 0)
					return other;
			}
			return null;
		}

		/// <summary>
		/// The fields of multi-level tables, by table and level: FIELD, TABLEKEY, TABLELEVEL and the
		/// field of the level above with its level (DEPENDENT_FIELD, DEPENDENT_TABLELEVEL; empty
		/// and 0 for the top level).
		/// </summary>
		public DataView GetDependentTableLevelInfo()
		{
			DataTable dt = new DataTable("TABLELEVELINFO");
			dt.Columns.Add("FIELD", typeof(string));
			dt.Columns.Add("TABLEKEY", typeof(string));
			dt.Columns.Add("TABLELEVEL", typeof(int));
			dt.Columns.Add("DEPENDENT_FIELD", typeof(string));
			dt.Columns.Add("DEPENDENT_TABLELEVEL", typeof(int));
			foreach (DornenoField field in List)
			{
				if (field.TableKey.Length == 0 || field.TableLevel == 0)
					continue;
				DornenoField upper = field.TableLevel > 1 ? UpperLevelField(field) : null;
				dt.Rows.Add(field.Field, field.TableKey, field.TableLevel, upper == null ? string.Empty : upper.Field, upper == null ? 0 : upper.TableLevel);
			}
			DataView dv = new DataView(dt);
			dv.Sort = "TABLEKEY, TABLELEVEL";
			return dv;
		}

		public string ValidateItem(IGaltaNia item)
		{
			return ValidateItem(null, ValidateItemFormat.Text, item);
		}

		public string ValidateItem(IGaltaNia item, ValidateItemFormat format)
		{
			return ValidateItem(null, format, item);
		}

		/// <summary>
		/// Checks the values of the item against the fields: mandatory fields hold a value, text fits
		/// the used length and unique fields have no equal among the items of the same parent and
		/// type. Values in htItemFields (by field name) take the place of the item's. Returns the
		/// messages, one a line (HTML: separated by &lt;br&gt;); empty when all is right.
		/// </summary>
		public string ValidateItem(Hashtable htItemFields, ValidateItemFormat format, IGaltaNia item)
		{
			OGaltaNia oItem = (item ?? m_MainItem) as OGaltaNia;
			DataRow drItem = oItem == null ? null : oItem.ItemDataRow;
			List<string> lstMessages = new List<string>();
			foreach (DornenoField field in List)
			{
				object oValue;
				if (htItemFields != null && htItemFields.ContainsKey(field.Field))
					oValue = htItemFields[field.Field];
				else if (drItem != null && drItem.Table.Columns.Contains(field.Column))
					oValue = drItem[field.Column];
				else
					continue;
				if (oValue is DateTime && (DateTime)oValue == DateTime.MinValue)
					oValue = null;
				string sValue = DornenoGlobal.ConvertNullAndTrim(oValue);
				string sMessageKey = null;
				if (sValue.Length == 0)
				{
					if (field.Mandatory)
						sMessageKey = "PROFILE_FIELD_MANDATORY";
				}
				else if ((field.FieldType == App.FieldType.FIELD_TYPE_TEXT || field.FieldType == App.FieldType.FIELD_TYPE_TEXTMEMO) && sValue.Length > field.UsedLen)
				{
					sMessageKey = "PROFILE_FIELD_TOO_LONG";
				}
				else if (field.UniqueValue && oItem != null && !IsUniqueValue(oItem, field, oValue))
				{
					sMessageKey = "PROFILE_FIELD_NOT_UNIQUE";
				}
				if (sMessageKey != null)
					lstMessages.Add(m_App.LoadString(sMessageKey).Replace("%1", field.Description));
			}
			if (format == ValidateItemFormat.Html)
			{
				for (int i = 0; i < lstMessages.Count; i++)
					lstMessages[i] = WebUtility.HtmlEncode(lstMessages[i]);
				return string.Join("<br>", lstMessages.ToArray());
			}
			return string.Join(Environment.NewLine, lstMessages.ToArray());
		}

		private bool IsUniqueValue(OGaltaNia item, DornenoField field, object oValue)
		{
			IElsaRio db = m_App.DataConn;
			DbDataType dataType = oValue is DateTime ? DbDataType.Date : (oValue is string ? DbDataType.Unicode : DbDataType.Numeric);
			string sColumn = DornenoGlobal.GetSafeSqlSymbolList(field.Column);
			return db.SqlFirstNum(db.CreateCommand("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY=" + db.FormatParam("Parent")
				+ " AND ITEMTYPE_KEY=" + db.FormatParam("Type") + " AND " + sColumn + "=" + db.FormatParam("Value")
				+ " AND ITEM_KEY<>" + db.FormatParam("Key") + " AND ITEM_DELETED IS NULL",
				new CommandParameter { ParameterName = "Parent", Value = item.ParentItem, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "Type", Value = item.ItemType, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "Value", Value = oValue, DataType = dataType },
				new CommandParameter { ParameterName = "Key", Value = item.ItemKey, DataType = DbDataType.String })) == 0;
		}

		public static string StripInputMaskFromValue(string sInputMask, string sValue)
		{
			return StripInputMaskFromValue(sInputMask, sValue, false, true);
		}

		/// <summary>
		/// The value as stored for a field with that input mask (see DornenoField.InputMask):
		/// bKeepLiterals keeps the mask's own characters (as typed), else they go;
		/// bRemovePromptChars takes out the '_' of unfilled positions. A value that fills no
		/// position of the mask is empty.
		/// </summary>
		public static string StripInputMaskFromValue(string sInputMask, string sValue, bool bKeepLiterals, bool bRemovePromptChars)
		{
			if (string.IsNullOrEmpty(sInputMask) || string.IsNullOrEmpty(sValue))
				return sValue ?? string.Empty;

			// The literal character of each mask position; '\0' for a position to fill in.
			List<char> lstPositions = new List<char>();
			for (int i = 0; i < sInputMask.Length; i++)
			{
				char c = sInputMask[i];
				if (c == '\\' && i + 1 < sInputMask.Length)
					lstPositions.Add(sInputMask[++i]);
				else
					lstPositions.Add("90#AaL?&C".IndexOf(c) >= 0 ? '\0' : c);
			}

			StringBuilder sb = new StringBuilder();
			bool bFilled = false;
			for (int i = 0; i < sValue.Length; i++)
			{
				char c = sValue[i];
				bool bLiteral = i < lstPositions.Count && lstPositions[i] != '\0' && lstPositions[i] == c;
				if (bLiteral)
				{
					if (bKeepLiterals)
						sb.Append(c);
					continue;
				}
				if (c == '_' && bRemovePromptChars)
					continue;
				if (c != '_' && c != ' ')
					bFilled = true;
				sb.Append(c);
			}
			return bFilled ? sb.ToString().Trim() : string.Empty;
		}

		/// <summary>
		/// The value as stored for the field: text fields keep the mask's characters, other fields
		/// keep only what was filled in.
		/// </summary>
		public static string StripInputMaskFromValue(DornenoField field, string sValue)
		{
			if (field == null || field.InputMask.Length == 0)
				return sValue;
			bool bText = field.FieldType == App.FieldType.FIELD_TYPE_TEXT || field.FieldType == App.FieldType.FIELD_TYPE_TEXTMEMO;
			return StripInputMaskFromValue(field.InputMask, sValue, bText, true);
		}

		/// <summary>
		/// A number entered in the field's display format as a plain number: group separators,
		/// currency and percent signs and spaces go. Other values stay as they are.
		/// </summary>
		public static string StripFormatFromValue(DornenoField field, string sValue)
		{
			if (field == null || !field.HasFormat || string.IsNullOrEmpty(sValue)
				|| (field.FieldType != App.FieldType.FIELD_TYPE_NUMERIC && field.FieldType != App.FieldType.Decimal))
				return sValue;
			NumberFormatInfo nfi = CultureInfo.CurrentCulture.NumberFormat;
			string sStripped = sValue.Replace(nfi.NumberGroupSeparator, string.Empty).Replace(nfi.CurrencySymbol, string.Empty)
				.Replace(nfi.PercentSymbol, string.Empty).Replace(" ", string.Empty).Replace("\u00a0", string.Empty);
			return sStripped.Trim();
		}

		/// <summary>The field of a document that holds the mark of its case: MARK, when the profile has it; empty otherwise.</summary>
		public string FolderMarkField
		{
			get { return Contains("MARK") ? "MARK" : string.Empty; }
		}
	}
}

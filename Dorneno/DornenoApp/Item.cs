// Stand-in member here (README "Stand-ins"): WriteIndexFile (index files of an outside indexer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Item functions of an App that work on the tables directly: ITEM, ITEMREL, the item types
	/// (ITEMTYPE) and relation types (RELTYPE), and the SQL conditions that lists of items use.
	/// </summary>
	public partial class Item
	{
		public delegate void ProgressChanged(int iPercentage, string sMessage);

		/// <summary>
		/// The parts of an item memo that is kept as XML (&lt;MEMO&gt; with one element a part);
		/// MemoXml is the whole memo.
		/// </summary>
		public enum MemoNode
		{
			MemoXml,
			MemoNote,
			PlainText,
			FormletNote,
			Internal,
			ItemNotes,
			StringList,
			XmlData,
			XsdSchema,
			XslFileName,
			OcrNativeXml
		}

		/// <summary>How many items a relation type allows on each side (RELTYPE.QUANTITY).</summary>
		public enum RelTypeQuantity
		{
			None,
			OneToOne,
			OneToMany,
			ManyToOne,
			ManyToMany
		}

		private const string MEMO_ROOT = "MEMO";

		private readonly App m_App;
		private DataTable m_dtItemTypes;
		private DataTable m_dtRelTypes;
		private DataTable m_dtItemSchema;
		private readonly object m_oLock = new object();

		public Item(App app)
		{
			m_App = app;
			DataCache = new ItemDataCache();
			MemoCache = new ItemMemoCache();
		}

		/// <summary>The state of the running background task, for display.</summary>
		public string Status { get; set; }

		/// <summary>The progress of the running background task, in percent.</summary>
		public int Progress { get; private set; }

		/// <summary>Answers of the item functions, by question (see GetParentContFromKey).</summary>
		public ItemDataCache DataCache { get; private set; }

		/// <summary>Item memos by item key and timestamp.</summary>
		public ItemMemoCache MemoCache { get; private set; }

		/// <summary>The address fields that a contact also holds, between pipes.</summary>
		public string ExtraAddressFields
		{
			get { return "|ADDRESS1|ADDRESS2|ZIPCODE|CITY|COUNTRY|"; }
		}

		public void SetProgress(int iPercentage)
		{
			Progress = iPercentage;
		}

		private IElsaRio Conn
		{
			get { return m_App.DataConn; }
		}

		private string Enc(string sValue)
		{
			return m_App.DataConn.SqlEncode(sValue ?? string.Empty);
		}

		/// <summary>"I" and "I." both give "I."; nothing gives nothing.</summary>
		private static string Alias(string sTableAlias)
		{
			if (string.IsNullOrEmpty(sTableAlias))
				return string.Empty;
			return sTableAlias.EndsWith(".") ? sTableAlias : sTableAlias + ".";
		}

		/// <summary>
		/// The tables whose values the program makes itself instead of reading table value items:
		/// layout types, template types, action profiles, the ITEM_APPLIES_TO list and the
		/// organizational units.
		/// </summary>
		public bool IsSpecialTable(string sTableKey)
		{
			string sKey = DornenoGlobal.ConvertNullAndTrim(sTableKey).ToUpper();
			return sKey.Length > 0 && "|OVERVIEWLAYOUTTYPE|TEMPLATETYPE|ACTPROFILES|ITEM_APPLIES_TO|ORGANIZATIONALUNIT|".IndexOf("|" + sKey + "|") >= 0;
		}

		/// <summary>
		/// True when the contact book sBookKey is a book of this database (a live CONTAINER
		/// item), not one that a plug-in gives from elsewhere.
		/// </summary>
		public bool DefaultContactBookIsLocal(string sBookKey)
		{
			if (string.IsNullOrEmpty(sBookKey))
				return false;
			return Conn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY = {0} AND ITEMTYPE_KEY = 'CONTAINER' AND ITEM_DELETED IS NULL", sBookKey)) > 0;
		}

		/// <summary>
		/// True when a ZTC case type mapping names the value: the XML data of the metadata item of
		/// the book (of every live book below Config.ZtcRootBookKey when no book is given) holds an
		/// element sDataSet with an attribute or child element sField of value sValue.
		/// </summary>
		public bool MappedInZtcDataSet(string sDataSet, string sField, string sValue, IGaltaNiaContainer container, bool bIgnoreCase)
		{
			if (string.IsNullOrEmpty(sValue))
				return false;
			List<IGaltaNiaContainer> lstBooks = new List<IGaltaNiaContainer>();
			if (container != null)
			{
				lstBooks.Add(container);
			}
			else
			{
				string sRoot = m_App.Config.ZtcRootBookKey;
				if (sRoot.Length == 0)
					return false;
				DataSet ds = new DataSet();
				Conn.SqlQuery(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = 'CONTAINER' AND ITEM_DELETED IS NULL", sRoot), ds, "ITEM");
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					IGaltaNiaContainer book = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]), m_App, "CONTAINER") as IGaltaNiaContainer;
					if (book != null)
						lstBooks.Add(book);
				}
			}
			StringComparison comparison = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			foreach (IGaltaNiaContainer book in lstBooks)
			{
				IGaltaNia metaData = book.MetaDataItem;
				string sXml = metaData != null ? DornenoGlobal.ConvertNullAndTrim(metaData.XmlData) : string.Empty;
				if (sXml.Length == 0)
					continue;
				XmlDocument xmlDoc = new XmlDocument();
				try
				{
					xmlDoc.LoadXml(sXml);
				}
				catch (XmlException)
				{
					continue;
				}
				foreach (XmlElement xeSet in xmlDoc.GetElementsByTagName("*"))
				{
					if (string.Compare(xeSet.LocalName, sDataSet, true) != 0)
						continue;
					foreach (XmlAttribute xa in xeSet.Attributes)
					{
						if (string.Compare(xa.LocalName, sField, true) == 0 && string.Equals(xa.Value.Trim(), sValue, comparison))
							return true;
					}
					foreach (XmlNode xn in xeSet.ChildNodes)
					{
						if (xn is XmlElement && string.Compare(xn.LocalName, sField, true) == 0 && string.Equals(xn.InnerText.Trim(), sValue, comparison))
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The template types as table values (table ITEM: DISPLAYMEMBER the name, VALUEMEMBER its
		/// number from 1), from the '|' list of the string TEMPLATETYPES. With sCheckValue only
		/// the type of that number or the types whose name starts with it; null gives all.
		/// </summary>
		public DataTable GetTemplateTypesAsTable(string sCheckValue)
		{
			DataTable dt = new DataTable("ITEM");
			dt.Columns.Add("DISPLAYMEMBER");
			dt.Columns.Add("VALUEMEMBER");
			string sTypes = m_App.LoadString("TEMPLATETYPES");
			if (sTypes == "TEMPLATETYPES")
				return dt;
			string[] asTypes = sTypes.Split('|');
			int iCheckValue = DornenoGlobal.ConvertNullToInt32(sCheckValue);
			for (int i = 0; i < asTypes.Length; i++)
			{
				string sName = asTypes[i].Trim();
				if (sName.Length == 0)
					continue;
				if (iCheckValue > 0 ? iCheckValue != i + 1 : !string.IsNullOrEmpty(sCheckValue) && !sName.StartsWith(sCheckValue, StringComparison.CurrentCultureIgnoreCase))
					continue;
				DataRow dr = dt.NewRow();
				dr["DISPLAYMEMBER"] = sName;
				dr["VALUEMEMBER"] = (i + 1).ToString();
				dt.Rows.Add(dr);
			}
			return dt;
		}

		/// <summary>
		/// The organizational units (table ORGANIZATIONALUNIT: OU_CODE, OU_NAME, by name) as a
		/// copy that the caller may change, in a DataSet of its own. They are read once and kept in
		/// the expiring cache (the time they were read as OU_TABLE_TIMESTAMP); bReload reads them
		/// again.
		/// </summary>
		public DataTable GetOrganizationalUnitTable(bool bReload)
		{
			System.Web.Caching.Cache cache = m_App.Cache.ExpiringCache;
			DataTable dtUnits = bReload || cache == null ? null : cache["OU_TABLE"] as DataTable;
			if (dtUnits == null)
			{
				DataSet ds = new DataSet();
				Conn.SqlQuery("SELECT OU_CODE, OU_NAME FROM ORGANIZATIONALUNIT ORDER BY OU_NAME", ds, "ORGANIZATIONALUNIT");
				dtUnits = ds.Tables["ORGANIZATIONALUNIT"];
				if (cache != null && dtUnits != null)
				{
					cache["OU_TABLE"] = dtUnits;
					cache["OU_TABLE_TIMESTAMP"] = DornenoGlobal.TimestampString();
				}
			}
			DataSet dsCopy = new DataSet();
			DataTable dtCopy = dtUnits != null ? dtUnits.Copy() : new DataTable("ORGANIZATIONALUNIT");
			dsCopy.Tables.Add(dtCopy);
			return dtCopy;
		}

		/// <summary>
		/// True when the user of a USRINFO row (user name in TEXT7, profile in ITEMPROFILE_KEY2 when
		/// given) may handle items of the book: he may edit in it.
		/// </summary>
		public bool IsValidActHandler(DataRow drUser, string sBookKey)
		{
			if (drUser == null || string.IsNullOrEmpty(sBookKey))
				return false;
			string sUserName = drUser.Table.Columns.Contains("TEXT7") ? DornenoGlobal.ConvertNullAndTrim(drUser["TEXT7"]) : string.Empty;
			if (sUserName.Length == 0)
				sUserName = m_App.User.UserNameFromItemKey(DornenoGlobal.ConvertNullAndTrim(drUser["ITEM_KEY"]));
			string sProfile = drUser.Table.Columns.Contains("ITEMPROFILE_KEY2") ? DornenoGlobal.ConvertNullAndTrim(drUser["ITEMPROFILE_KEY2"]) : string.Empty;
			return new DornenoRights(m_App, sBookKey, "CONTAINER", sUserName, sProfile).MayEdit;
		}

		private static string NewTimestamp()
		{
			return DornenoGlobal.TimestampString(DateTime.Now);
		}

		#region ITEM columns

		/// <summary>The columns of ITEM but MEMO, as a select list ("ITEM_KEY, ITEMTYPE_KEY, ...").</summary>
		public string ItemFields
		{
			get { return m_App.DataConn.GetItemFields(); }
		}

		/// <summary>The number of columns in ItemFields: a fully loaded item row has at least these.</summary>
		public int ItemFieldsCount
		{
			get
			{
				string sFields = ItemFields;
				return sFields.Length == 0 ? 0 : sFields.Split(',').Length;
			}
		}

		/// <summary>
		/// A new empty ITEM table (with every column) in a new data set, for a new item row.
		/// </summary>
		public DataTable ItemDataTable
		{
			get
			{
				DataSet ds = new DataSet();
				DataTable dt = ItemDataSchema.Clone();
				ds.Tables.Add(dt);
				return dt;
			}
		}

		private DataTable ItemDataSchema
		{
			get
			{
				lock (m_oLock)
				{
					if (m_dtItemSchema == null)
					{
						DataSet ds = new DataSet();
						Conn.SqlQuery("SELECT * FROM ITEM WHERE ITEM_KEY = 'DUMMY'", ds, "ITEM");
						m_dtItemSchema = ds.Tables["ITEM"];
					}
					return m_dtItemSchema;
				}
			}
		}

		public bool IsItemField(string sFieldName)
		{
			return m_App.DataConn.ItemColumnExists(sFieldName);
		}

		/// <summary>The value of an ITEM column of an item, trimmed; empty when there is none.</summary>
		public string QueryField(string sFieldName, string sItemKey)
		{
			return Conn.SqlFirstString(m_App.SqlCommand("SELECT " + DornenoGlobal.GetSafeSqlSymbolList(sFieldName) + " FROM ITEM WHERE ITEM_KEY = {0}", sItemKey)).Trim();
		}

		/// <summary>The value of a numeric ITEM column of an item; 0 when there is none.</summary>
		public long QueryNumericField(string sFieldName, string sItemKey)
		{
			string sValue = QueryField(sFieldName, sItemKey);
			decimal dValue;
			return decimal.TryParse(sValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dValue) ? (long)dValue : 0;
		}

		/// <summary>
		/// Writes one ITEM column of an item and its timestamp; an empty value clears it. False
		/// when there is no such item.
		/// </summary>
		public bool UpdateItemField(string sItemKey, string sFieldName, string sValue)
		{
			string sField = DornenoGlobal.GetSafeSqlSymbolList(sFieldName);
			object oValue;
			if (string.IsNullOrEmpty(sValue))
				oValue = null;
			else if (App.ItemFieldType(sField) == App.FieldType.FIELD_TYPE_NUMERIC)
				oValue = decimal.Parse(sValue, System.Globalization.CultureInfo.InvariantCulture);
			else
				oValue = sValue;
			return Conn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET " + sField + " = {0}, ITEM_TIMESTAMP = {1} WHERE ITEM_KEY = {2}", oValue, NewTimestamp(), sItemKey)) > 0;
		}

		/// <summary>
		/// Copies the values of the source fields of one item to the target fields (the same
		/// place in the comma lists) of another, in its item row; the caller commits. True when a
		/// value changed.
		/// </summary>
		public bool CopyItemFields(IGaltaNia diSource, IGaltaNia diTarget, string sSourceFields, string sTargetFields)
		{
			string[] asSource = sSourceFields.Split(',');
			string[] asTarget = sTargetFields.Split(',');
			DataRow drSource = diSource.ItemDataRow;
			DataRow drTarget = diTarget.ItemDataRow;
			bool bChanged = false;
			for (int i = 0; i < asSource.Length && i < asTarget.Length; i++)
			{
				string sSource = asSource[i].Trim();
				string sTarget = asTarget[i].Trim();
				if (sSource.Length > 0 && sTarget.Length > 0 && drSource.Table.Columns.Contains(sSource) && drTarget.Table.Columns.Contains(sTarget))
				{
					bChanged |= !drTarget[sTarget].Equals(drSource[sSource]);
					drTarget[sTarget] = drSource[sSource];
				}
			}
			return bChanged;
		}

		/// <summary>
		/// Cuts the table level off a key that has one ("2|KEY" gives 2 and "KEY"); 0 when the
		/// key has none.
		/// </summary>
		public int DecodeTableLevel(ref string sKey)
		{
			int iPipe = sKey.IndexOf('|');
			int iLevel;
			if (iPipe > 0 && int.TryParse(sKey.Substring(0, iPipe), out iLevel))
			{
				sKey = sKey.Substring(iPipe + 1);
				return iLevel;
			}
			return 0;
		}

		#endregion

		#region Items

		public string GetItemType(string sItemKey)
		{
			return QueryField("ITEMTYPE_KEY", sItemKey);
		}

		/// <summary>The second type of an item (ITEMTYPE_KEY2: what a book holds, ...).</summary>
		public string GetItemType2(string sItemKey)
		{
			return QueryField("ITEMTYPE_KEY2", sItemKey);
		}

		public string GetItemParent(string sItemKey)
		{
			return QueryField("IT_PARENT_KEY", sItemKey);
		}

		/// <summary>True when the item is there (and, with bNotDeleted, not deleted).</summary>
		public bool ItemExists(string sItemKey, bool bNotDeleted)
		{
			return Conn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY = {0}" + (bNotDeleted ? " AND ITEM_DELETED IS NULL" : string.Empty), sItemKey)) > 0;
		}

		public bool ItemExistsOrDeleted(string sItemKey)
		{
			return ItemExists(sItemKey, false);
		}

		public void SetItemTimeStamp(string sItemKey)
		{
			SetItemTimeStamp(sItemKey, NewTimestamp());
		}

		public void SetItemTimeStamp(string sItemKey, string sTimestamp)
		{
			Conn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET ITEM_TIMESTAMP = {0} WHERE ITEM_KEY = {1}", sTimestamp, sItemKey));
		}

		/// <summary>The name of a book (TEXT1 of the container).</summary>
		public string BookName(string sBookKey)
		{
			return QueryField("TEXT1", sBookKey);
		}

		/// <summary>
		/// The name of a book with the names of the books above it ("Cases/2024/Permits"); the
		/// book of the item when no book is given.
		/// </summary>
		public string FullBookName(string sBookKey, string sItemKey)
		{
			if (string.IsNullOrEmpty(sBookKey))
				sBookKey = GetItemParent(sItemKey);
			List<string> lstNames = new List<string>();
			HashSet<string> hsSeen = new HashSet<string>();
			string sKey = sBookKey;
			while (sKey.Length > 0 && hsSeen.Add(sKey))
			{
				DataRow dr = Conn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT TEXT1, ITEMTYPE_KEY, IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY = {0}", sKey) });
				if (dr == null || string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY"]), "CONTAINER", true) != 0)
					break;
				lstNames.Insert(0, DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]));
				sKey = DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]);
			}
			return string.Join("/", lstNames);
		}

		/// <summary>The properties of a book (NUM1 of the container).</summary>
		public App.BookProperty BookProperties(string sBookKey)
		{
			return (App.BookProperty)(int)QueryNumericField("NUM1", sBookKey);
		}

		/// <summary>
		/// The book (CONTAINER) an item is in: the first container up its parents. Kept in
		/// DataCache; moving an item forgets the books kept there and puts its new book.
		/// </summary>
		public string GetParentContFromKey(string sItemKey, string sItemType)
		{
			string sCacheKey = "GetParentContFromKey|" + sItemKey + "|" + sItemType;
			object oCached;
			if (DataCache.TryGet(sCacheKey, out oCached))
				return (string)oCached;
			string sKey = GetItemParent(sItemKey);
			HashSet<string> hsSeen = new HashSet<string>();
			while (sKey.Length > 0 && hsSeen.Add(sKey))
			{
				DataRow dr = Conn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT ITEMTYPE_KEY, IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY = {0}", sKey) });
				if (dr == null)
				{
					sKey = string.Empty;
					break;
				}
				if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY"]), "CONTAINER", true) == 0)
					break;
				sKey = DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]);
			}
			DataCache.Add(sCacheKey, sKey);
			return sKey;
		}

		/// <summary>
		/// The key of the first item of a type below a parent that meets the condition; empty
		/// when there is none.
		/// </summary>
		public string FindChildItem(string sParentKey, string sChildType, string sCondition, bool bIncludeDeleted)
		{
			return Conn.SqlFirstString(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = {1}" +
				(string.IsNullOrEmpty(sCondition) ? string.Empty : " AND (" + sCondition.Replace("{", "{{").Replace("}", "}}") + ")") +
				(bIncludeDeleted ? string.Empty : " AND ITEM_DELETED IS NULL") + " ORDER BY ITEM_KEY", sParentKey, sChildType));
		}

		/// <summary>
		/// The key of an item of a type (in a book, when one is given) that meets the condition:
		/// one the item is linked to first, else any; empty when there is none.
		/// </summary>
		public string FindParentItem(string sItemKey, string sParentType, string sBookKey, string sCondition)
		{
			string sWhere = " WHERE P.ITEMTYPE_KEY = {0} AND P.ITEM_DELETED IS NULL" +
				(string.IsNullOrEmpty(sBookKey) ? string.Empty : " AND P.IT_PARENT_KEY = {1}") +
				(string.IsNullOrEmpty(sCondition) ? string.Empty : " AND (" + sCondition.Replace("{", "{{").Replace("}", "}}") + ")");
			string sKey = Conn.SqlFirstString(m_App.SqlCommand("SELECT P.ITEM_KEY FROM ITEM P" + sWhere + " AND P.ITEM_KEY IN (SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {2}" +
				" AND ITEMREL_DELETED IS NULL)", sParentType, sBookKey, sItemKey));
			if (sKey.Length == 0)
				sKey = Conn.SqlFirstString(m_App.SqlCommand("SELECT P.ITEM_KEY FROM ITEM P" + sWhere + " ORDER BY P.ITEM_KEY", sParentType, sBookKey));
			return sKey;
		}

		/// <summary>
		/// The address and contact that give a linked item its company: an address is its own
		/// address; a contact gives itself and the address it belongs to. False when neither.
		/// </summary>
		public bool FindLinkedCompanyAddressOrContact(IGaltaNia diLinked, out string sAddressKey, out string sContactKey)
		{
			sAddressKey = string.Empty;
			sContactKey = string.Empty;
			string sType = diLinked.ItemType;
			if (string.Compare(sType, "ADDRESS", true) == 0)
			{
				sAddressKey = diLinked.ItemKey;
			}
			else if (string.Compare(sType, "CONTACT", true) == 0)
			{
				sContactKey = diLinked.ItemKey;
				sAddressKey = Conn.SqlFirstString(m_App.SqlCommand("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {0}" +
					" AND PARENT_TYPE = 'ADDRESS' AND ITEMREL_DELETED IS NULL ORDER BY PARENT_KEY", sContactKey));
				if (sAddressKey.Length == 0 && string.Compare(GetItemType(GetItemParent(sContactKey)), "ADDRESS", true) == 0)
					sAddressKey = GetItemParent(sContactKey);
			}
			return sAddressKey.Length > 0 || sContactKey.Length > 0;
		}

		/// <summary>The contacts linked below an address.</summary>
		public string[] FindLinkedContactsForAddress(IGaltaNia diLinked, string sAddressKey)
		{
			return QueryKeys(m_App.SqlCommand("SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = {0}" +
				" AND CHILD_TYPE = 'CONTACT' AND ITEMREL_DELETED IS NULL ORDER BY CHILD_KEY", sAddressKey));
		}

		/// <summary>False when the addressee has died (DATE_DECEASED of the address is set).</summary>
		public bool AddresseeIsAlive(string sAddressKey)
		{
			return QueryField("DATE_DECEASED", sAddressKey).Length == 0;
		}

		/// <summary>
		/// The full name of a user (of the user's USRINFO item, as DornenoUser reads it); the user
		/// name itself when the user has no item.
		/// </summary>
		public string GetFullNameFromUserName(string sUserName)
		{
			string sFullName = new DornenoUser(m_App, sUserName).FullName;
			return sFullName.Length > 0 ? sFullName : sUserName;
		}

		/// <summary>Updates the search index of an item.</summary>
		public void WriteIndexFile(IGaltaNia item)
		{
			// The database keeps its own full-text index of ITEM (see the schema), so no index
			// file is written for an outside indexer.
			Trace.WriteLine("Full-text index of " + item.ItemKey + " is kept by the database", "INFO");
		}

		/// <summary>Writes the sizes of the item caches to the trace.</summary>
		public void WriteCacheStatistics()
		{
			Trace.WriteLine(string.Format("Item caches: {0} answers, {1} memos", DataCache.Count, MemoCache.Count), "INFO");
		}

		/// <summary>
		/// Forgets what was cached about an activity book (AB_...) after an item was linked to it.
		/// </summary>
		public void UpdateActivityParentBooksCache(string sBookKey, IGaltaNiaWFLinkInstance linkInstance)
		{
			DataCache.RemoveByKeyPart(sBookKey);
			DataCache.RemoveByKeyPart(sBookKey.Replace("ACTIVE", "ASSIGN"));
		}

		/// <summary>
		/// The item text of an e-mail as plain text: HTML tags and entities removed, one line
		/// a line, no empty lines.
		/// </summary>
		public string ProcessItemDataForPlainBody(string sPlainText, Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType fieldsToEmail)
		{
			string sText = Regex.Replace(sPlainText ?? string.Empty, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
			sText = HttpUtility.HtmlDecode(Regex.Replace(sText, "<[^>]*>", string.Empty));
			IEnumerable<string> lines = sText.Replace("\r\n", "\n").Split('\n').Select(s => s.TrimEnd()).Where(s => s.Length > 0);
			return string.Join(Environment.NewLine, lines);
		}

		private string[] QueryKeys(IDbCommand cmd)
		{
			DataSet ds = new DataSet();
			Conn.SqlQuery(cmd, ds, "KEYS");
			return ds.Tables["KEYS"].Rows.Cast<DataRow>().Select(dr => DornenoGlobal.ConvertNullAndTrim(dr[0])).ToArray();
		}

		#endregion

		#region Memo

		/// <summary>The MEMO of an item; empty when there is none.</summary>
		public string GetItemMemo(string sItemKey)
		{
			return GetItemMemo(sItemKey, null);
		}

		/// <summary>
		/// The memo note of an item: its MEMO, or the note part of a memo kept as XML.
		/// </summary>
		public string GetItemMemo(string sItemKey, string sTimestamp)
		{
			string sMemo = GetStoredMemo(sItemKey, sTimestamp);
			XmlDocument xmlDoc = ParseMemoXml(sMemo);
			if (xmlDoc == null)
				return sMemo;
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode(MemoNode.MemoNote.ToString().ToUpper());
			return xn == null ? string.Empty : xn.InnerText;
		}

		/// <summary>
		/// The MEMO column of an item; taken from MemoCache while the item still has the
		/// timestamp the caller knows.
		/// </summary>
		private string GetStoredMemo(string sItemKey, string sTimestamp)
		{
			string sMemo;
			if (MemoCache.TryGet(sItemKey, sTimestamp, out sMemo))
				return sMemo;
			DataRow dr = Conn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT MEMO FROM ITEM WHERE ITEM_KEY = {0}", sItemKey) });
			sMemo = dr == null ? string.Empty : Convert.ToString(dr["MEMO"]);
			MemoCache.Add(sItemKey, sTimestamp, sMemo);
			return sMemo;
		}

		/// <summary>
		/// Sets the MEMO of an item; false when there is no such item.
		/// </summary>
		public bool SetItemMemo(string sItemKey, string sMemo)
		{
			IElsaRio db = m_App.DataConn;
			MemoCache.RemoveByKey(sItemKey);
			return db.SqlExec(db.CreateCommand("UPDATE ITEM SET MEMO=" + db.FormatParam("Memo") + " WHERE ITEM_KEY=" + db.FormatParam("Key"),
				new CommandParameter { ParameterName = "Memo", Value = sMemo, DataType = DbDataType.Unicode },
				new CommandParameter { ParameterName = "Key", Value = sItemKey, DataType = DbDataType.String })) > 0;
		}

		/// <summary>
		/// Sets the MEMO of an item, without its script blocks when bRemoveScript (a memo
		/// written in the HTML editor); false when there is no such item.
		/// </summary>
		public bool SetItemMemo(string sItemKey, string sMemo, bool bRemoveScript)
		{
			if (bRemoveScript && sMemo != null)
				sMemo = Regex.Replace(sMemo, "<script[^>]*>.*?</script\\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			XmlDocument xmlDoc = ParseMemoXml(GetStoredMemo(sItemKey, null));
			if (xmlDoc == null)
				return SetItemMemo(sItemKey, sMemo);
			SetMemoNode(xmlDoc, MemoNode.MemoNote, sMemo);
			return SetItemMemo(sItemKey, xmlDoc.OuterXml);
		}

		/// <summary>
		/// One part of a memo kept as XML. A memo that is not XML is all note: it is the
		/// MemoNote and PlainText part, and the other parts are empty.
		/// </summary>
		public string GetMemoDataFromXml(string sItemKey, MemoNode node, string sTimestamp)
		{
			string sMemo = GetStoredMemo(sItemKey, sTimestamp);
			if (node == MemoNode.MemoXml)
				return sMemo;
			XmlDocument xmlDoc = ParseMemoXml(sMemo);
			if (xmlDoc == null)
				return (node == MemoNode.MemoNote || node == MemoNode.PlainText) ? sMemo : string.Empty;
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode(node.ToString().ToUpper());
			return xn == null ? string.Empty : xn.InnerText;
		}

		/// <summary>Sets one part of a memo kept as XML, keeping the other parts.</summary>
		public void SetMemoDataInXml(string sItemKey, MemoNode node, string sValue)
		{
			if (node == MemoNode.MemoXml)
			{
				SetItemMemo(sItemKey, sValue);
				return;
			}
			XmlDocument xmlDoc = MemoXmlOf(GetStoredMemo(sItemKey, null));
			SetMemoNode(xmlDoc, node, sValue);
			SetItemMemo(sItemKey, xmlDoc.OuterXml);
		}

		/// <summary>
		/// Sets the note part of a memo kept as XML; sMemoXml is the memo as the caller read it,
		/// whose other parts are kept.
		/// </summary>
		public void SetMemoDataInXml(string sItemKey, string sMemoNote, string sMemoXml)
		{
			XmlDocument xmlDoc = MemoXmlOf(sMemoXml);
			SetMemoNode(xmlDoc, MemoNode.MemoNote, sMemoNote);
			SetItemMemo(sItemKey, xmlDoc.OuterXml);
		}

		/// <summary>Stores the XML data of an item with its schema and style sheet in its memo.</summary>
		public void AppendXmlDataInToMemo(string sItemKey, string sXmlData, string sXsdSchema, string sXslFileName)
		{
			XmlDocument xmlDoc = MemoXmlOf(GetStoredMemo(sItemKey, null));
			SetMemoNode(xmlDoc, MemoNode.XmlData, sXmlData);
			SetMemoNode(xmlDoc, MemoNode.XsdSchema, sXsdSchema);
			SetMemoNode(xmlDoc, MemoNode.XslFileName, sXslFileName);
			SetItemMemo(sItemKey, xmlDoc.OuterXml);
		}

		public string GetXsdSchemaFromXmldata(string sItemKey)
		{
			return GetMemoDataFromXml(sItemKey, MemoNode.XsdSchema, null);
		}

		public string GetXslFileNameFromXmldata(string sItemKey)
		{
			return GetMemoDataFromXml(sItemKey, MemoNode.XslFileName, null);
		}

		private static XmlDocument ParseMemoXml(string sMemo)
		{
			if (string.IsNullOrEmpty(sMemo) || !sMemo.TrimStart().StartsWith("<" + MEMO_ROOT))
				return null;
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(sMemo);
				return xmlDoc.DocumentElement.Name == MEMO_ROOT ? xmlDoc : null;
			}
			catch (XmlException)
			{
				return null;
			}
		}

		/// <summary>The memo as XML; a memo that is not XML becomes its note part.</summary>
		private static XmlDocument MemoXmlOf(string sMemo)
		{
			XmlDocument xmlDoc = ParseMemoXml(sMemo);
			if (xmlDoc != null)
				return xmlDoc;
			xmlDoc = new XmlDocument();
			xmlDoc.AppendChild(xmlDoc.CreateElement(MEMO_ROOT));
			if (!string.IsNullOrEmpty(sMemo))
				SetMemoNode(xmlDoc, MemoNode.MemoNote, sMemo);
			return xmlDoc;
		}

		private static void SetMemoNode(XmlDocument xmlDoc, MemoNode node, string sValue)
		{
			string sName = node.ToString().ToUpper();
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode(sName);
			if (xn == null)
				xn = xmlDoc.DocumentElement.AppendChild(xmlDoc.CreateElement(sName));
			xn.InnerText = sValue ?? string.Empty;
		}

		#endregion

		#region Item types and relation types

		private DataTable ItemTypeTable
		{
			get
			{
				lock (m_oLock)
				{
					if (m_dtItemTypes == null)
					{
						DataSet ds = new DataSet();
						Conn.SqlQuery("SELECT * FROM ITEMTYPE", ds, "ITEMTYPE");
						m_dtItemTypes = ds.Tables["ITEMTYPE"];
					}
					return m_dtItemTypes;
				}
			}
		}

		private DataTable RelTypeTable
		{
			get
			{
				lock (m_oLock)
				{
					if (m_dtRelTypes == null)
					{
						DataSet ds = new DataSet();
						Conn.SqlQuery("SELECT * FROM RELTYPE ORDER BY RELTYPE_KEY", ds, "RELTYPE");
						m_dtRelTypes = ds.Tables["RELTYPE"];
					}
					return m_dtRelTypes;
				}
			}
		}

		private DataRow ItemTypeRow(string sItemType)
		{
			return ItemTypeTable.Rows.Cast<DataRow>().FirstOrDefault(dr => string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY"]), sItemType, true) == 0);
		}

		private bool ItemTypeFlag(string sItemType, string sColumn)
		{
			DataRow dr = ItemTypeRow(sItemType);
			return dr != null && DornenoGlobal.ConvertNullToBool(dr[sColumn]);
		}

		private IEnumerable<DataRow> RelTypeRows(string sParentType, string sChildType)
		{
			return RelTypeTable.Rows.Cast<DataRow>().Where(dr =>
				(sParentType == null || string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["PARENT_TYPE"]), sParentType, true) == 0) &&
				(sChildType == null || string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_TYPE"]), sChildType, true) == 0));
		}

		/// <summary>The item types that items are listed by (books list them), between pipes: "|FOLDER|DOCUMENT|".</summary>
		public string RootItemTypes
		{
			get
			{
				return "|" + string.Join("|", ItemTypeTable.Rows.Cast<DataRow>()
					.Where(dr => DornenoGlobal.ConvertNullToBool(dr["ROOT_TYPE"]))
					.Select(dr => DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY"]))) + "|";
			}
		}

		/// <summary>True for an item type that a site defined itself.</summary>
		public bool IsCustomItemType(string sItemType)
		{
			return ItemTypeFlag(sItemType, "CUSTOM");
		}

		/// <summary>True for a custom item type that is linked below other items.</summary>
		public bool IsRelatedCustomItemType(string sItemType)
		{
			return IsCustomItemType(sItemType) && RelTypeRows(null, sItemType).Any();
		}

		/// <summary>True for an item type whose links may carry a role.</summary>
		public bool IsValidItemTypeForRole(string sItemType)
		{
			return ItemTypeFlag(sItemType, "ROLE_LINK");
		}

		/// <summary>The default profile of the type of an item; empty when it has none.</summary>
		public string DefaultProfile(IGaltaNia item)
		{
			DataRow dr = ItemTypeRow(item.ItemType);
			return dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr["DEFAULT_PROFILE_KEY"]);
		}

		/// <summary>The item types that may be linked below an item type, between pipes.</summary>
		public string GetValidRelItemTypes(string sItemType)
		{
			return "|" + string.Join("|", RelTypeRows(sItemType, null).Select(dr => DornenoGlobal.ConvertNullAndTrim(dr["CHILD_TYPE"])).Distinct()) + "|";
		}

		/// <summary>The relation type of a parent type and a child type; empty when there is none.</summary>
		public string GetRelType(string sParentType, string sChildType)
		{
			DataRow dr = RelTypeRows(sParentType, sChildType).FirstOrDefault();
			return dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr["RELTYPE_KEY"]);
		}

		/// <summary>
		/// The relation type with which a contact is linked to an item type in the place of an
		/// address (AS_ADDRESS); empty when there is none.
		/// </summary>
		public string GetRelTypeForContactLinkedAsAddress(string sItemType)
		{
			DataRow dr = RelTypeRows("CONTACT", sItemType).FirstOrDefault(r => DornenoGlobal.ConvertNullToBool(r["AS_ADDRESS"]));
			return dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr["RELTYPE_KEY"]);
		}

		/// <summary>How many items a relation type allows on each side.</summary>
		public RelTypeQuantity GetQuantityFromRelType(string sRelTypeKey, string sOtherItemType, bool bOtherIsParent, string sItemType)
		{
			DataRow dr = RelTypeTable.Rows.Cast<DataRow>().FirstOrDefault(r => string.Compare(DornenoGlobal.ConvertNullAndTrim(r["RELTYPE_KEY"]), sRelTypeKey, true) == 0);
			return dr == null ? RelTypeQuantity.None : (RelTypeQuantity)DornenoGlobal.ConvertNullToInt32(dr["QUANTITY"]);
		}

		/// <summary>
		/// The text of the math macros of an item type (MATH_MACROS), which names the fields
		/// whose change makes them count again.
		/// </summary>
		public string GetMathDomainMacroTextData(string sItemType)
		{
			DataRow dr = ItemTypeRow(sItemType);
			return dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr["MATH_MACROS"]);
		}

		/// <summary>The item types whose math macros use the fields of an item type.</summary>
		public string[] GetMathDomainMacroBookData(string sItemType)
		{
			string sRef = sItemType.ToUpper() + ".";
			return ItemTypeTable.Rows.Cast<DataRow>()
				.Where(dr => DornenoGlobal.ConvertNullAndTrim(dr["MATH_MACROS"]).ToUpper().IndexOf(sRef) >= 0)
				.Select(dr => DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY"])).ToArray();
		}

		/// <summary>
		/// The field of a profile that takes its values from a table; empty when none does.
		/// With bOnlyTableValues, only a field limited to the table's values counts.
		/// </summary>
		public string GetTableField(DornenoProfile profile, string sTableKey, bool bOnlyTableValues)
		{
			foreach (DornenoField field in profile)
			{
				if (string.Compare(field.TableKey, sTableKey, true) == 0 && (!bOnlyTableValues || field.OnlyTableValues))
					return field.Field;
			}
			return string.Empty;
		}

		/// <summary>The same, for the form profile of the type of an item.</summary>
		public string GetTableField(string sItemKey, string sTableKey, bool bOnlyTableValues)
		{
			DataRow dr = ItemTypeRow(GetItemType(sItemKey));
			string sProfileKey = dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr["DEFAULT_PROFILE_KEY"]);
			if (sProfileKey.Length == 0)
				return string.Empty;
			DornenoProfile profile = new DornenoProfile(m_App, sProfileKey, DornenoProfile.ProfileType.FormProfile);
			profile.Load();
			return GetTableField(profile, sTableKey, bOnlyTableValues);
		}

		/// <summary>
		/// The ITEMFIELD rows (column FIELD) that the global filter searches for a value of
		/// its type: numbers in numeric fields, dates in date fields, other text in text fields.
		/// </summary>
		public DataTable GetGlobalFilterFields(string sValue, out App.FieldType fieldType)
		{
			decimal dValue;
			DateTime dtValue;
			if (decimal.TryParse(sValue, out dValue))
				fieldType = App.FieldType.FIELD_TYPE_NUMERIC;
			else if (DateTime.TryParse(sValue, out dtValue))
				fieldType = App.FieldType.FIELD_TYPE_DATE;
			else
				fieldType = App.FieldType.FIELD_TYPE_TEXT;
			DataSet ds = new DataSet();
			Conn.SqlQuery("SELECT STRING_KEY AS FIELD FROM ITEMFIELD WHERE GLOBAL_FILTER = '1' ORDER BY STRING_KEY", ds, "ITEMFIELD");
			DataTable dt = ds.Tables["ITEMFIELD"];
			App.FieldType ftWanted = fieldType;
			foreach (DataRow dr in dt.Rows.Cast<DataRow>().ToArray())
			{
				App.FieldType ft = App.ItemFieldType(DornenoGlobal.ConvertNullAndTrim(dr["FIELD"]));
				if (ft != ftWanted && !(ft == App.FieldType.FIELD_TYPE_TEXTMEMO && ftWanted == App.FieldType.FIELD_TYPE_TEXT))
					dr.Delete();
			}
			dt.AcceptChanges();
			return dt;
		}

		#endregion

		#region Relations

		/// <summary>True when the items are linked (parent above child) and the link is not deleted.</summary>
		public bool ItemRelExists(string sParentKey, string sChildKey)
		{
			return ItemRelExists(sParentKey, sChildKey, string.Empty, string.Empty, string.Empty);
		}

		public bool ItemRelExists(string sParentKey, string sChildKey, string sParentType, string sChildType)
		{
			return ItemRelExists(sParentKey, sChildKey, sParentType, sChildType, string.Empty);
		}

		/// <summary>
		/// The same, with the parent type, child type and relation type the link must have
		/// (an empty one is not checked).
		/// </summary>
		public bool ItemRelExists(string sParentKey, string sChildKey, string sParentType, string sChildType, string sRelType)
		{
			string sSql = "SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY = {0} AND CHILD_KEY = {1} AND ITEMREL_DELETED IS NULL";
			if (!string.IsNullOrEmpty(sParentType))
				sSql += " AND PARENT_TYPE = {2}";
			if (!string.IsNullOrEmpty(sChildType))
				sSql += " AND CHILD_TYPE = {3}";
			if (!string.IsNullOrEmpty(sRelType))
				sSql += " AND RELTYPE_KEY = {4}";
			return Conn.SqlFirstNum(m_App.SqlCommand(sSql, sParentKey, sChildKey, sParentType, sChildType, sRelType)) > 0;
		}

		/// <summary>The parent of a type that an item is linked below with a relation type; empty when none.</summary>
		public string GetRelParentKey(string sChildKey, string sParentType, string sRelType)
		{
			return Conn.SqlFirstString(m_App.SqlCommand("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {0} AND PARENT_TYPE = {1}" +
				" AND RELTYPE_KEY = {2} AND ITEMREL_DELETED IS NULL ORDER BY PARENT_KEY", sChildKey, sParentType, sRelType));
		}

		public int CountChildren(string sParentKey, string sChildType)
		{
			return CountChildren(sParentKey, sChildType, string.Empty, string.Empty);
		}

		/// <summary>
		/// The number of items of a type linked below an item and not deleted: only links of
		/// the relation types given (between pipes), and only items whose TEXT1 starts with the
		/// character filter (but "all").
		/// </summary>
		public int CountChildren(string sParentKey, string sChildType, string sRelTypes, string sCharFilter)
		{
			StringBuilder sbSql = new StringBuilder("SELECT COUNT(*) FROM ITEMREL R, ITEM I WHERE I.ITEM_KEY = R.CHILD_KEY AND R.PARENT_KEY = {0}");
			sbSql.Append(" AND R.CHILD_TYPE = {1} AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL");
			AppendRelTypes(sbSql, sRelTypes);
			string sLike = string.Empty;
			if (!string.IsNullOrEmpty(sCharFilter) && string.Compare(sCharFilter, "all", true) != 0)
			{
				sbSql.Append(" AND ").Append(Conn.UpperWhenNeeded("I.TEXT1")).Append(" LIKE {2}");
				sLike = sCharFilter.ToUpper() + Conn.SqlWildcard;
			}
			return Conn.SqlFirstNum(m_App.SqlCommand(sbSql.ToString(), sParentKey, sChildType, sLike));
		}

		/// <summary>
		/// The number of live items of a type below an item: with bOwnChildrenOnly only the items
		/// whose own parent (IT_PARENT_KEY) it is, else every item linked below it.
		/// </summary>
		public int CountChildren(string sParentKey, string sChildType, bool bOwnChildrenOnly)
		{
			if (!bOwnChildrenOnly)
				return CountChildren(sParentKey, sChildType, string.Empty, string.Empty);
			return Conn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = {1}" +
				" AND ITEM_DELETED IS NULL", sParentKey, sChildType));
		}

		public bool HasChildren(string sItemKey, string sChildType)
		{
			return HasChildren(sItemKey, sChildType, string.Empty);
		}

		public bool HasChildren(string sItemKey, string sChildType, string sRelTypes)
		{
			return CountChildren(sItemKey, sChildType, sRelTypes, string.Empty) > 0;
		}

		public bool HasParents(string sItemKey, string sParentType)
		{
			return HasParents(sItemKey, sParentType, string.Empty);
		}

		/// <summary>True when the item is linked below an item of the type (with one of the relation types).</summary>
		public bool HasParents(string sItemKey, string sParentType, string sRelTypes)
		{
			StringBuilder sbSql = new StringBuilder("SELECT COUNT(*) FROM ITEMREL R WHERE R.CHILD_KEY = {0}");
			sbSql.Append(" AND R.PARENT_TYPE = {1} AND R.ITEMREL_DELETED IS NULL");
			AppendRelTypes(sbSql, sRelTypes);
			return Conn.SqlFirstNum(m_App.SqlCommand(sbSql.ToString(), sItemKey, sParentType)) > 0;
		}

		private void AppendRelTypes(StringBuilder sbSql, string sRelTypes)
		{
			string[] asRelTypes = (sRelTypes ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			if (asRelTypes.Length > 0)
				sbSql.Append(" AND R.RELTYPE_KEY IN (").Append(string.Join(", ", asRelTypes.Select(Enc)).Replace("{", "{{").Replace("}", "}}")).Append(")");
		}

		/// <summary>
		/// The role and the extension item (key ITEMREL_EXTENSION_KEY) chosen for a linked item
		/// when items are copied by reference: the table holds "ROLE|EXTENSIONKEY" (or the role
		/// alone) by item key. False when the item has none.
		/// </summary>
		public bool GetRoleAndItemrelExtKey(Hashtable htSelectedRoleLinkedItems, string sLinkedItemKey, string sLinkedItemType, out string sRoleKey, out string sItemRelExtKey)
		{
			sRoleKey = string.Empty;
			sItemRelExtKey = string.Empty;
			if (htSelectedRoleLinkedItems == null || !htSelectedRoleLinkedItems.ContainsKey(sLinkedItemKey))
				return false;
			string[] asValue = DornenoGlobal.ConvertNullAndTrim(htSelectedRoleLinkedItems[sLinkedItemKey]).Split('|');
			sRoleKey = asValue[0];
			if (asValue.Length > 1)
				sItemRelExtKey = asValue[1];
			return sRoleKey.Length > 0;
		}

		/// <summary>
		/// True when an item may be linked to a parent as contact: it is not linked there yet
		/// (with the mailing code as relation type, when one is given).
		/// </summary>
		public bool VerifyContactDuplicates(string sItemKey, string sParentKey, string sMailingCodeKey)
		{
			return !ItemRelExists(sParentKey, sItemKey, string.Empty, string.Empty, sMailingCodeKey);
		}

		#endregion

		#region Books

		/// <summary>The books (containers) that hold items of a type, as an SQL list of keys ("'K1', 'K2'").</summary>
		public string GetBookKeysForSql(string sItemType, string sTableAlias)
		{
			string[] asKeys = QueryKeys(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'CONTAINER' AND ITEMTYPE_KEY2 = {0}" +
				" AND ITEM_DELETED IS NULL ORDER BY ITEM_KEY", sItemType));
			return asKeys.Length == 0 ? Enc(string.Empty) : string.Join(", ", asKeys.Select(Enc));
		}

		/// <summary>
		/// The sub-books of a hierarchical book (all levels, from sSubBookKey when one is given)
		/// that meet the condition, as an SQL list of keys; empty when there are none. The book
		/// of sItemKey itself is left to the caller.
		/// </summary>
		public string GetPossibleHierachicalBookKeys(string sBookKey, string sCondition, string sItemKey, string sNeededRights, string sSubBookKey)
		{
			List<string> lstKeys = new List<string>();
			Queue<string> qBooks = new Queue<string>();
			qBooks.Enqueue(string.IsNullOrEmpty(sSubBookKey) ? sBookKey : sSubBookKey);
			HashSet<string> hsSeen = new HashSet<string>();
			while (qBooks.Count > 0)
			{
				string sKey = qBooks.Dequeue();
				if (!hsSeen.Add(sKey))
					continue;
				foreach (string sSubKey in QueryKeys(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'CONTAINER' AND IT_PARENT_KEY = {0}" +
					" AND ITEM_DELETED IS NULL" + (string.IsNullOrEmpty(sCondition) ? string.Empty : " AND (" + sCondition.Replace("{", "{{").Replace("}", "}}") + ")"), sKey)))
				{
					if (string.Compare(sSubKey, sItemKey, true) != 0)
						lstKeys.Add(sSubKey);
					qBooks.Enqueue(sSubKey);
				}
			}
			return string.Join(",", lstKeys.Select(Enc));
		}

		/// <summary>
		/// The items linked below an item with one of the relation types (comma list, e.g.
		/// "SubCase,FollowUp"): sItemKeys gets them as an SQL list, sCaseTypeKeys as a comma list.
		/// </summary>
		public void ShowRelatedCaseTypes(string sItemKey, string sRelTypes, ref string sItemKeys, ref string sCaseTypeKeys)
		{
			StringBuilder sbSql = new StringBuilder("SELECT R.CHILD_KEY FROM ITEMREL R WHERE R.PARENT_KEY = {0}");
			sbSql.Append(" AND R.ITEMREL_DELETED IS NULL");
			AppendRelTypes(sbSql, sRelTypes.Replace(',', '|'));
			string[] asKeys = QueryKeys(m_App.SqlCommand(sbSql.Append(" ORDER BY R.CHILD_KEY").ToString(), sItemKey));
			sItemKeys = string.Join(",", asKeys.Select(Enc));
			sCaseTypeKeys = string.Join(",", asKeys);
		}

		/// <summary>
		/// The character filter the user chose for the list of a book ("A", ..., or "all");
		/// empty when none was chosen.
		/// </summary>
		public string GetCurrentCharFilter(IGaltaNia item, string sItemType, int iIndex)
		{
			return DornenoGlobal.ConvertNullAndTrim(m_App.User.GetAppStatus(item.ItemKey, iIndex, "CHARFILTER", string.Empty));
		}

		/// <summary>True when the list of a book is limited to a first character.</summary>
		public bool IsCharFiltered(IGaltaNia item)
		{
			string sFilter = GetCurrentCharFilter(item, item.ItemType, 0);
			return sFilter.Length > 0 && string.Compare(sFilter, "all", true) != 0;
		}

		#endregion

		#region SQL conditions for lists of items

		/// <summary>The condition that leaves out archived items.</summary>
		public string ItemArchivedCond(string sItemType)
		{
			return ItemArchivedCond(sItemType, string.Empty, string.Empty);
		}

		public string ItemArchivedCond(string sItemType, string sTableAlias)
		{
			return ItemArchivedCond(sItemType, sTableAlias, string.Empty);
		}

		/// <summary>
		/// The condition that leaves out archived items; none below an archived item
		/// (sParentKey), whose items are all archived with it.
		/// </summary>
		public string ItemArchivedCond(string sItemType, string sTableAlias, string sParentKey)
		{
			if (!string.IsNullOrEmpty(sParentKey) && DornenoGlobal.ConvertNullToBool(QueryField("ARCHIVED", sParentKey)))
				return string.Empty;
			string sA = Alias(sTableAlias);
			return " AND (" + sA + "ARCHIVED IS NULL OR " + sA + "ARCHIVED = 0)";
		}

		/// <summary>
		/// The condition that leaves out items that are not created yet (a new item gets
		/// ITEM_CREATED when it is first committed), but those the user is making himself (ITEM_CREATED_BY):
		/// his own new items, e.g. the selections StartSelection makes, are his to see.
		/// </summary>
		public string ItemCreatedCondition(string sItemType)
		{
			return ItemCreatedCondition(sItemType, string.Empty);
		}

		public string ItemCreatedCondition(string sItemType, string sTableAlias)
		{
			string sA = Alias(sTableAlias);
			return " AND (" + sA + "ITEM_CREATED IS NOT NULL OR " + sA + "ITEM_CREATED_BY = " + Enc(m_App.User.UserName) + ")";
		}

		public string ItemAppliesToCond(string sItemType)
		{
			return ItemAppliesToCond(sItemType, string.Empty);
		}

		/// <summary>
		/// The condition that leaves out items that apply to other users only (ITEM_APPLIES_TO
		/// is a list such as "|BOB|"); none for an administrator.
		/// </summary>
		public string ItemAppliesToCond(string sItemType, string sTableAlias)
		{
			if (m_App.User.IsAdminUser())
				return string.Empty;
			string sA = Alias(sTableAlias);
			return " AND (" + sA + "ITEM_APPLIES_TO IS NULL OR " + sA + "ITEM_APPLIES_TO = '' OR " + sA + "ITEM_APPLIES_TO LIKE " +
				Enc(Conn.SqlWildcard + "|" + m_App.User.UserName + "|" + Conn.SqlWildcard) + ")";
		}

		/// <summary>The condition that leaves out hidden items (ITEM_HIDDEN).</summary>
		public string ItemHiddenCondition(IGaltaNia item, string sItemType, string sTableAlias)
		{
			string sA = Alias(sTableAlias);
			return " AND (" + sA + "ITEM_HIDDEN IS NULL OR " + sA + "ITEM_HIDDEN = 0)";
		}

		/// <summary>
		/// The values of one level of a table (TABLE_LEVEL), below the upper-level value when
		/// one is given; none for level 0.
		/// </summary>
		public string TableLevelCond(int iTableLevel, string sTableAlias, string sParentValueKey)
		{
			if (iTableLevel <= 0)
				return string.Empty;
			string sA = Alias(sTableAlias);
			string sCond = " AND " + sA + "TABLE_LEVEL = " + iTableLevel;
			if (iTableLevel > 1 && !string.IsNullOrEmpty(sParentValueKey))
				sCond += " AND " + sA + "IT_PARENT_KEY = " + Enc(sParentValueKey);
			return sCond;
		}

		/// <summary>
		/// The items of an activity book (AB_ACTIVE_..., AB_HANDLED_...) are those linked to
		/// it rather than those below it: that condition replaces the parent-key filter
		/// (bReplacesParentFilter). Empty for other items.
		/// </summary>
		public string AbRootCondition(IGaltaNia item, string sItemType, string sTableAlias, out bool bReplacesParentFilter)
		{
			bReplacesParentFilter = false;
			if (!item.ItemKey.StartsWith("AB_"))
				return string.Empty;
			bReplacesParentFilter = true;
			return " AND " + Alias(sTableAlias) + "ITEM_KEY IN (SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = " + Enc(item.ItemKey) + " AND ITEMREL_DELETED IS NULL)";
		}

		/// <summary>The items of a folder shown on one of its tabs: those linked below the tab item.</summary>
		public string FolderTabCondition(string sFolderKey, string sFolderTabKey, string sRelAlias)
		{
			return " AND " + Alias(sRelAlias) + "CHILD_KEY IN (SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = " + Enc(sFolderTabKey) + " AND ITEMREL_DELETED IS NULL)";
		}

		/// <summary>The books of a menu that a book handler (USER linked below the book) handles.</summary>
		public string BookHandlerFilterSql(string sBookKey)
		{
			return " AND ITEM_KEY IN (SELECT PARENT_KEY FROM ITEMREL WHERE PARENT_KEY = " + Enc(sBookKey) +
				" AND CHILD_TYPE = 'USER' AND CHILD_KEY = " + Enc(m_App.User.UserItemKey) + " AND ITEMREL_DELETED IS NULL)";
		}

		#endregion

		#region External systems

		/// <summary>The row of an external contact system (KCS_SYSTEM) by its code; null when there is none.</summary>
		public DataRow GetSystemDataRowByCode(string sSystemCode)
		{
			return Conn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT * FROM KCS_SYSTEM WHERE SYSTEM_CODE = {0}", sSystemCode) });
		}

		/// <summary>The entity definitions of an external system for the type of an item.</summary>
		public DataRow[] GetEntityDefinitionRows(IGaltaNia item, string sSystemKey)
		{
			DataSet ds = new DataSet();
			Conn.SqlQuery(m_App.SqlCommand("SELECT * FROM KCS_ENTITYDEFINITION WHERE SYSTEM_KEY = {0} AND ITEMTYPE_KEY = {1}" +
				" ORDER BY ENTITYTYPE_KEY", sSystemKey, item.ItemType), ds, "KCS_ENTITYDEFINITION");
			return ds.Tables["KCS_ENTITYDEFINITION"].Rows.Cast<DataRow>().ToArray();
		}

		/// <summary>The entity definition of one entity type; null when there is none.</summary>
		public DataRow GetEntityDefinitionRow(IGaltaNia item, string sSystemKey, string sEntityType)
		{
			return GetEntityDefinitionRows(item, sSystemKey).FirstOrDefault(dr => string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["ENTITYTYPE_KEY"]), sEntityType, true) == 0);
		}

		#endregion

		#region Items of the item classes

		/// <summary>A new item of the type below sParentKey, stored at once, as an object of its class.</summary>
		public IGaltaNia CreateItem(string sParentKey, string sItemType)
		{
			IGaltaNia item = m_App.GetItemOfType(sItemType);
			if (!item.NewItem(sParentKey, sItemType))
				return null;
			item.Commit();
			return item;
		}

		/// <summary>The parent of a relation of the type to the item, deleted relations too when bIncludeDeleted (live ones first).</summary>
		public string GetRelParentKey(string sChildKey, string sParentType, string sRelType, bool bIncludeDeleted)
		{
			if (!bIncludeDeleted)
				return GetRelParentKey(sChildKey, sParentType, sRelType);
			return Conn.SqlFirstString(m_App.SqlCommand("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {0} AND PARENT_TYPE = {1}" +
				" AND RELTYPE_KEY = {2} ORDER BY ITEMREL_DELETED, PARENT_KEY", sChildKey, sParentType, sRelType));
		}

		/// <summary>The number of live items of a type linked below an item by the relation type.</summary>
		public int CountChildren(string sParentKey, string sChildType, string sRelType)
		{
			return CountChildren(sParentKey, sChildType, "|" + sRelType + "|", string.Empty);
		}

		/// <summary>The number of live items of the parent type that the item is linked below by the relation type.</summary>
		public int CountParents(string sChildKey, string sParentType, string sRelType)
		{
			return Conn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEMREL R, ITEM I WHERE R.CHILD_KEY = {0} AND R.PARENT_TYPE = {1} AND R.RELTYPE_KEY = {2}"
				+ " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_KEY = R.PARENT_KEY AND I.ITEM_DELETED IS NULL", sChildKey, sParentType, sRelType));
		}

		/// <summary>The organizational unit that new cases get: the first one (by name); null when there is none.</summary>
		public DataRowView GetDefaultOrganizationalUnit()
		{
			DataTable dtUnits = GetOrganizationalUnitTable(false);
			return dtUnits.Rows.Count > 0 ? dtUnits.DefaultView[0] : null;
		}

		/// <summary>
		/// The item field that a property of a case type version is kept in (ZTC_FIELDMAPPING), by
		/// the property's version id or else its id; empty when it isn't mapped.
		/// </summary>
		public string GetD5MappedRetentionSourceField(string sCaseTypeVersionId, string sPropertyId, string sPropertyVersionId)
		{
			return Conn.SqlFirstString(m_App.SqlCommand("SELECT FIELD_KEY FROM ZTC_FIELDMAPPING WHERE CASETYPE_VERSION_ID = {0} AND (PROPERTY_VERSION_ID = {1} OR PROPERTY_ID = {2})"
				+ " ORDER BY PROPERTY_VERSION_ID DESC", sCaseTypeVersionId, sPropertyVersionId ?? string.Empty, sPropertyId ?? string.Empty)).Trim();
		}

		/// <summary>
		/// Tells the handler of a case (its e-mail address, EMAIL1) that the item sItemKey was
		/// linked to it: a mail in the outbox. Nothing when the case has no address.
		/// </summary>
		public void SendNotificationForLinkedItem(string sFolderKey, string sItemKey)
		{
			string sTo = QueryField("EMAIL1", sFolderKey);
			if (sTo.Length == 0)
				return;
			m_App.Email.SendEmail(new Email.SendEmailParameter
			{
				To = sTo,
				Subject = m_App.LoadString("NOTIFICATION_LINKEDITEM_SUBJECT") + " " + QueryField("SUBJECT1", sFolderKey),
				BodyText = m_App.Config.ItemPageFullUrl + sItemKey,
				ItemKey = sFolderKey
			});
		}

		/// <summary>
		/// Makes the action book AB_&lt;sBook&gt;_&lt;owner key18&gt; of a user or role when it doesn't
		/// exist: a book titled sTitle (TEXT1) with the owner's name (TEXT2), below the owner's
		/// root action book (ROOT itself below the root).
		/// </summary>
		public void InitActionBook(string sBook, string sTitle, string sOwner, bool bUserRole)
		{
			string sKey18 = DornenoUser.ToUserKey18(sOwner);
			string sKey = "AB_" + sBook + "_" + sKey18;
			if (Exists(sKey))
				return;
			IGaltaNia book = m_App.GetItemOfType("CONTAINER");
			book.NewItem(sBook == "ROOT" ? "ROOT" : "AB_ROOT_" + sKey18, "CONTAINER", sKey);
			book.ItemDataRow["TEXT1"] = sTitle;
			book.ItemDataRow["TEXT2"] = sOwner;
			book.ItemDataRow["ITEMTYPE_KEY2"] = bUserRole ? "USRROLE" : "USRINFO";
			book.Commit();
		}

		private bool Exists(string sItemKey)
		{
			return Conn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY = {0}", sItemKey)) > 0;
		}

		/// <summary>
		/// Renames action books: each key of sBooksBefore (KEY|KEY) becomes the key at the same
		/// place in sBooksAfter, in the items and their relations; the root action book takes the
		/// title sNewTitle.
		/// </summary>
		public void UpdateActionBooks(string sBooksBefore, string sBooksAfter, string sNewTitle)
		{
			string[] asBefore = sBooksBefore.Split('|');
			string[] asAfter = sBooksAfter.Split('|');
			for (int i = 0; i < asBefore.Length && i < asAfter.Length; i++)
			{
				if (asBefore[i].Length == 0 || asBefore[i] == asAfter[i] || !Exists(asBefore[i]) || Exists(asAfter[i]))
					continue;
				Conn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET ITEM_KEY = {0} WHERE ITEM_KEY = {1}", asAfter[i], asBefore[i]));
				Conn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET IT_PARENT_KEY = {0} WHERE IT_PARENT_KEY = {1}", asAfter[i], asBefore[i]));
				Conn.SqlExec(m_App.SqlCommand("UPDATE ITEMREL SET PARENT_KEY = {0} WHERE PARENT_KEY = {1}", asAfter[i], asBefore[i]));
				Conn.SqlExec(m_App.SqlCommand("UPDATE ITEMREL SET CHILD_KEY = {0} WHERE CHILD_KEY = {1}", asAfter[i], asBefore[i]));
				if (asAfter[i].StartsWith("AB_ROOT_"))
					Conn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET TEXT1 = {0} WHERE ITEM_KEY = {1}", sNewTitle, asAfter[i]));
			}
		}

		/// <summary>The action books of the user or role with key sOwnerKey18 show sOwnerName as their owner (TEXT2).</summary>
		public void UpdateHandlerOfActivities(string sOwnerKey18, string sOwnerName, bool bUser)
		{
			Conn.SqlExec(m_App.SqlCommand("UPDATE ITEM SET TEXT2 = {0} WHERE ITEMTYPE_KEY = 'CONTAINER' AND ITEM_KEY LIKE {1}", sOwnerName, "AB\\_%\\_" + Conn.EncodeLikeCondition(sOwnerKey18)));
		}

		#endregion
	}
}

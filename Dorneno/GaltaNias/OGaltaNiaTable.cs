/*
 * Manages table items that back lookup fields. A table is an ITEM row whose TEXT1..TEXT9 hold the
 * names of up to nine levels. Its values are TABLECON children (IT_PARENT_KEY equal to the table
 * key) that use SUBJECT1, TEXT1, the per-level TEXTn, NUM1 as a level marker and BOL1 as a
 * disabled flag. Creation, level changes, deletion, value adds and XML import and export work on
 * these rows, and the delete methods check Locked first. GetTableValues chooses a source, filters
 * and sorts it, returns DISPLAYMEMBER/VALUEMEMBER rows cached in memory or a temp XML file while
 * the source timestamp is unchanged, and sets ItemKey to the requested key, steered by
 * CurrentLevel and CurrentTableValueStyle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Linq;
using System.Text;

using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// Item for one table. Its own row carries the table name in TEXT1, which SubLevels also reads
	/// as the name of level 1. TEXT2..TEXT9 name the deeper levels. The values are separate
	/// TABLECON items below this key.
	/// </summary>
	public class OGaltaNiaTable : OGaltaNia, IGaltaNiaTable
	{
		/// <summary>
		/// Highest level number. Level n is kept in column TEXTn, on the table row as its name and
		/// on each value row as its text for that level.
		/// </summary>
		private const int MAX_SUBLEVEL = 9;
		/// <summary>
		/// Joins two parts of a shown text, such as a value and its description.
		/// GetTableValueForDescription and GetTableDescriptionForValue split shown texts on this
		/// character, so every place that builds those texts has to use the same one.
		/// </summary>
		public const char DisplayMemberSeparator = '\u00A0';

		/// <summary>
		/// Level names loaded by SubLevels; null means not loaded yet. NewSubItem sets it back to
		/// null after writing a level name.
		/// </summary>
		private ArrayList m_alSubLevels;
		/// <summary>
		/// Level used by GetTableValues() without arguments and by the description lookups. Zero
		/// stands for the first or only level; DeleteItem deletes level values only when this is
		/// above zero.
		/// </summary>
		private int m_iCurrentLevel;
		private GaltaNiaTable.TableValueStyle m_TableValueStyle;
		/// <summary>
		/// Tri-state caches of row flags: -1 not read yet, 0 false, 1 true. The setters write both
		/// the cache and the row field, and the getters read the row only while the cache still
		/// holds -1.
		/// </summary>
		private int m_iShowTableValueDescription = -1;
		private int m_iAdvancedFilter = -1;

		public OGaltaNiaTable()
		{
		}

		public OGaltaNiaTable(string sTableItemKey) : this(sTableItemKey, null) { }

		public OGaltaNiaTable(string sTableItemKey, DornenoApp.App app) : base(sTableItemKey, app) { }

		public ArrayList SubLevels
		{
			get
			{
				// The level names are loaded once from TEXT1 upward, stopping at the first empty
				// one. A gap therefore hides every level after it. The list is cached until a
				// sublevel is added.
				if (m_alSubLevels == null)
				{
					m_alSubLevels = new ArrayList();
					// Without a row, an empty list is cached, and later reads return it empty
					// until NewSubItem resets the field.
					DataRow dr = ItemDataRow;
					if (dr != null)
					{
						string sField, sValue;
						for (int i = 1; i <= MAX_SUBLEVEL; i++)
						{
							sField = "TEXT" + i.ToString();
							sValue = DornenoGlobal.ConvertNullAndTrim(dr[sField]);
							if (sValue.Length == 0) break;
							m_alSubLevels.Add(sValue);
						}
					}
				}
				return m_alSubLevels;
			}
		}

		public int CurrentLevel
		{
			set
			{
				// A value above MAX_SUBLEVEL is ignored and the old level is kept. Zero and
				// negative values are stored as given.
				if (value <= MAX_SUBLEVEL) m_iCurrentLevel = value;
			}
			get
			{
				return m_iCurrentLevel;
			}
		}

		public bool AdvancedFilter
		{
			set
			{
				// The flag is stored as the text '1' or '0' in BOL8 of the table row. Nothing is
				// committed here, so the change only reaches the database with a later Commit.
				m_iAdvancedFilter = value ? 1 : 0;
				ItemDataRow["BOL8"] = m_iAdvancedFilter.ToString();
			}
			get
			{
				if (m_iAdvancedFilter == -1)
				{
					// The stored text is converted to a number, and any result other than 1 reads
					// as false.
					m_iAdvancedFilter = (Int32)DornenoGlobal.ConvertStrToNum((DornenoGlobal.ConvertNullAndTrim(ItemDataRow["BOL8"])));
				}
				return (m_iAdvancedFilter == 1);
			}
		}
		public bool ShowTableValueDescription
		{
			set
			{
				// Same pattern as AdvancedFilter, with the flag in BOL3. It is written to the row
				// only and is not committed.
				m_iShowTableValueDescription = value ? 1 : 0;
				ItemDataRow["BOL3"] = m_iShowTableValueDescription.ToString();
			}
			get
			{
				if (m_iShowTableValueDescription == -1)
				{
					// Four built-in table keys always show descriptions and special tables never
					// do. Any other table reads BOL3 from its row, and a table that does not exist
					// reads false even when BOL3 is set.
					switch (ItemKey)
					{
						case "ACTPROFILES":
						case "TEMPLATETYPE":
						case "OVERVIEWLAYOUTTYPE":
						case "DOCUMENTTEMPLATE":
							m_iShowTableValueDescription = 1;
							break;
						default:
							if (Application.Item.IsSpecialTable(ItemKey))
							{
								m_iShowTableValueDescription = 0;
							}
							else
							{
								m_iShowTableValueDescription = ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL3"]) ? 1 : 0;
								if (!Exists) m_iShowTableValueDescription = 0;
							}
							break;
					}
				}
				return (m_iShowTableValueDescription == 1);
			}
		}

		/// <summary>
		/// Selects how GetTableValues and AppendDisplayMemberToTableValue format rows, and which
		/// cache file name prefix is used. The field starts at the enum's first member,
		/// TVS_DDT_IS_DESC_OR_VALUE, until it is set.
		/// </summary>
		public GaltaNiaTable.TableValueStyle CurrentTableValueStyle
		{
			set { m_TableValueStyle = value; }
			get { return m_TableValueStyle; }
		}

		/// <summary>
		/// Creates or revives a table. A given key that exists or is deleted is taken over and
		/// undeleted. Otherwise a new CONTAINER item is made under TABLEMENU, with a generated key
		/// when sItemKey is blank. In both cases TEXT1, BOL8 and ITEMTYPE_KEY2 are set and one
		/// Commit stores them. The result is false on failure, and exceptions are traced only.
		/// </summary>
		public override bool NewItem(string sItemKey, string sTableName)
		{
			try
			{
				bool bOK = false;
				// A key made only of trailing spaces counts as blank and gets a generated key.
				if (sItemKey.TrimEnd().Length > 0)
				{
					bOK = Application.Item.ItemExistsOrDeleted(sItemKey);
				}
				else
				{
					sItemKey = DornenoGlobal.DornenoGetUID();
				}
				if (bOK)
				{
				  // The key is set first so that the undelete and the field writes below apply to
				  // the found item.
				  ItemKey = sItemKey;
					UndeleteItem(true);
				}
				else
				{
					bOK = NewItem("TABLEMENU", "CONTAINER", sItemKey, true);
				}

				if (bOK)
				{
					// A revived table also gets its name reset to sTableName, its advanced filter
					// turned off and its child type set to TABLECON.
					ItemDataRow["TEXT1"] = sTableName;
					ItemDataRow["BOL8"] = "0";
					ItemDataRow["ITEMTYPE_KEY2"] = "TABLECON";
					Commit();
				}
				return bOK;
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
			return false;
		}

		/// <summary>
		/// Creates a table under a newly generated key.
		/// </summary>
		public bool NewItem(string sTableName)
		{
			return NewItem(string.Empty, sTableName);
		}

		/// <summary>
		/// Names a level by writing TEXTn on the table row, which can also overwrite an existing
		/// level name. It is refused for levels outside 1..9 or when no key is loaded. Writing
		/// level 2 turns a single-level table into a multi-level one, so the first-level values are
		/// first rewritten by CorrectFirstLevelValues. After the commit, the item cache and the
		/// SubLevels list are reset.
		/// </summary>
		public bool NewSubItem(string sSubTableName, int iSubLevel)
		{
			bool bRet;
			if (iSubLevel < 1 || iSubLevel > MAX_SUBLEVEL)
			{
				bRet = false;
			}
			else if (ItemKey.TrimEnd().Length == 0)
			{
				bRet = false;
			}
			else
			{
				string sField = "TEXT" + iSubLevel.ToString();
				ItemDataRow[sField] = sSubTableName;
				if (iSubLevel == 2)
				{
					CorrectFirstLevelValues(false);
				}
				Commit();
				bRet = true;
				CacheReset(ItemKey,ItemType);
				m_alSubLevels = null;
			}
			return bRet;
		}
		/// <summary>
		/// Swaps TEXT1 and SUBJECT1 of every live first-level value (a TABLECON child with empty
		/// TEXT2) through direct SQL updates. NUM1 becomes 1 when levels are added and NULL when
		/// they are removed. Example: TEXT1 'A' and SUBJECT1 'Alpha' become TEXT1 'Alpha' and
		/// SUBJECT1 'A'. A second call in either direction swaps the fields back. Rows updated
		/// before an exception stay updated, and the result is then false.
		/// </summary>
		private bool CorrectFirstLevelValues(bool bFromDelete)
		{
			bool bRet = false;
			try
			{
				string sSql = string.Empty;
				string sText1 = string.Empty;
				string sSubject1 = string.Empty;
				sSql = "SELECT ITEM_KEY, TEXT1, SUBJECT1 FROM ITEM WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY='TABLECON' AND TEXT2 IS NULL AND ITEM_DELETED IS NULL";
				DataSet ds = new DataSet();
				Application.DataConn.SqlQuery(sSql, ds, "TABLEVALUES", DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY);
				if (ds != null && ds.Tables.Count > 0)
				{
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						sSubject1 = DornenoGlobal.ConvertNullAndTrim(dr["SUBJECT1"]);
						sText1 = DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]);
						sSql = "UPDATE ITEM SET TEXT1 = " + Application.DataConn.SqlEncode(sSubject1) + ", SUBJECT1 = " + Application.DataConn.SqlEncode(sText1);
						if (bFromDelete)
						{
							sSql += ", NUM1=NULL";
						}
						else
						{
							sSql += ", NUM1=1";
						}
						sSql += " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(dr["ITEM_KEY"]);
						Application.DataConn.SqlExec(sSql);
					}
				}
				bRet = true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}

			return bRet;
		}

		/// <summary>
		/// Rebuilds a table from the layout that ToXml writes. The table is created or revived from
		/// the ITEM_KEY and TEXT1 attributes, and every attribute whose name matches a row column
		/// is copied before Commit. Then each child of the first child element is imported as a
		/// value. A missing ITEM_KEY or TEXT1 attribute throws, which is only traced.
		/// </summary>
		public void FromXML(XmlNode oNode)
		{
			try
			{
				string sItemKey = DornenoGlobal.XmlDecode(oNode.Attributes["ITEM_KEY"].Value);
				if (NewItem(sItemKey, DornenoGlobal.XmlDecode(oNode.Attributes["TEXT1"].Value)))
				{
					for (int i = 0; i <= oNode.Attributes.Count - 1; i++)
					{
						// IndexOf returns -1 for unknown names, so the test > 0 skips those and
						// also the column at index 0.
						if (ItemDataRow.Table.Columns.IndexOf(oNode.Attributes[i].Name) > 0)
						{
							ItemDataRow[oNode.Attributes[i].Name] = DornenoGlobal.XmlDecode(oNode.Attributes[i].Value);
						}
					}
					Commit();

					// Only the first child element (TABLEVALUES in ToXml's layout) is read, and
					// its children are the TABLEVALUE elements.
					if (oNode.ChildNodes.Count > 0)
					{
						for (int i = 0; i <= oNode.ChildNodes[0].ChildNodes.Count - 1; i++)
						{
							TableValuesFromXML(oNode.ChildNodes[0].ChildNodes[i], sItemKey);
						}
			}
          }
        }
        catch (Exception ex)
        {
          Trace.WriteLine(ex);
        }
      }
      /// <summary>
      /// Imports one value element. An existing or deleted item with its ITEM_KEY is reused and
      /// undeleted if needed. Otherwise a new TABLECON item is created under sParentKey with that
      /// key, and nothing is imported when that fails. Attributes that match row columns are
      /// copied, and the item is committed only when something changed.
      /// </summary>
      private void TableValuesFromXML(XmlNode node, string sParentKey)
      {
        string sValue = string.Empty;
        try
        {
          string sItemKey = DornenoGlobal.XmlDecode(node.Attributes["ITEM_KEY"].Value);
          IGaltaNia iItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, Application, "TABLECON");
          bool bChanged = false;
          if (iItem != null && iItem.ExistsOrDeleted)
          {
            if (!iItem.Exists)
            {
              iItem.UndeleteItem();
            }
          }
          else
          {
            if (iItem == null)
            {
              iItem = GaltaNia.GaltaNia.GetIGaltaNiaFromType("TABLECON");
              iItem.Application = Application;
              // A newly built object always counts as changed, so all of its non-blank attributes
              // are written and committed.
              bChanged = true;
            }
            if (!iItem.NewItem(sParentKey, "TABLECON", sItemKey))
            {
              return;
            }
          }
          for (int i = 0; i <= node.Attributes.Count - 1; i++)
          {
            if (iItem.ItemDataRow.Table.Columns.IndexOf(node.Attributes[i].Name) > 0)
            {
              // Each attribute has its own try, so one failing value is skipped and the others
              // still load.
              try
              {
                sValue = DornenoGlobal.ConvertNullAndTrim(node.Attributes[i].Value);
                if (sValue.Length > 0)
                {
                  string sXMLvalue = DornenoGlobal.XmlDecode(sValue);
                  string sSchemaField = node.Attributes[i].Name;
                  // Once one field differs, bChanged stays true, so that field and every later
                  // non-blank attribute are written. Blank attributes never clear a stored field.
                  bChanged = bChanged || (DornenoGlobal.ConvertNullAndTrim(iItem.ItemDataRow[sSchemaField]) != sXMLvalue);
                  if (bChanged)
                    iItem.ItemDataRow[sSchemaField] = sXMLvalue;
                }
              }
              catch
              { }
            }
          }
          if (bChanged)
          {
            iItem.DisableMathMacros = true;
            iItem.DisableUpdateLinkedMathMacros = true;
            iItem.Commit();
          }
        }
        catch (Exception e)
        {
          Trace.WriteLine(e);
        }
      }

      /// <summary>
      /// Builds a TABLE element with one attribute per selected column of the table's live row,
      /// XML-encoded, plus a nested TABLEVALUES element from TableValuesToXml. A deleted or missing
      /// table gives an empty TABLE element, and an exception gives null. The element belongs to a
      /// private XmlDocument, so callers need ImportNode before appending it to another document.
      /// </summary>
      public XmlElement ToXml()
      {
        string sSql;
        string sTag;
        string sValue;

        XmlDocument xmldoc = new XmlDocument();
        XmlElement xmlTable = xmldoc.CreateElement("TABLE");

        DataSet ds = new DataSet();
        try
        {
          sSql = "SELECT ITEM_KEY, IT_SEQUENCE, SUBJECT1, TEXT1, TEXT2, TEXT3, TEXT4, TEXT5, TEXT6, TEXT7, TEXT8, TEXT9, BOL1 FROM ITEM WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEM_DELETED IS NULL";
          Application.DataConn.SqlQuery(sSql, ds, "TABLES");
          if (ds.Tables.Count > 0)
          {
            DataTable dt = ds.Tables[0];
            if (dt.Rows.Count > 0)
            {
              for (int iCol = 0; iCol < dt.Columns.Count; iCol++)
              {
                sTag = dt.Columns[iCol].ColumnName.ToString();

                sValue = DornenoGlobal.XmlEncode(DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][iCol]));

                xmlTable.SetAttribute(sTag, sValue);
              }
              // ImportNode copies the values element into this element's document, and the deep
              // flag brings its TABLEVALUE children along.
              xmlTable.AppendChild(xmldoc.ImportNode(TableValuesToXml(), true));
            }
          }
          return xmlTable;
        }
        catch (Exception e)
        {
          Trace.WriteLine(e);
        }
        return null;
      }
      /// <summary>
      /// Creates one TABLEVALUE element per live child of this table, with the selected columns as
      /// attributes, including NUM1 for the level and BOL1 for the disabled flag. ITEMTYPE_KEY is
      /// not filtered, so every live child is exported. After a traced failure the element is still
      /// returned, possibly empty.
      /// </summary>
      private XmlElement TableValuesToXml()
      {
        string sSql;
        string sTag;
        string sValue;

        DataSet ds = new DataSet();
        DataTable dt;
        XmlDocument xmldoc = new XmlDocument();
        XmlElement xmlTableValues = xmldoc.CreateElement("TABLEVALUES");

        try
        {
          sSql = "SELECT ITEM_KEY, IT_SEQUENCE, SUBJECT1,TEXT1, TEXT2, TEXT3, TEXT4, TEXT5, TEXT6, TEXT7, TEXT8, TEXT9, NUM1, BOL1 FROM ITEM WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEM_DELETED IS NULL";
          Application.DataConn.SqlQuery(sSql, ds, "TABLEVALUES", DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY);
          if (ds.Tables.Count > 0)
          {
            dt = ds.Tables[0];
            foreach (DataRow dr in dt.Rows)
            {
              XmlElement xmlTableValue = xmldoc.CreateElement("TABLEVALUE");
              for (int iCol = 0; iCol < dt.Columns.Count; iCol++)
              {
                sTag = dt.Columns[iCol].ColumnName.ToString();
                sValue = DornenoGlobal.XmlEncode(DornenoGlobal.ConvertNullAndTrim(dr[iCol]));

                xmlTableValue.SetAttribute(sTag, sValue);
              }
              xmlTableValues.AppendChild(xmlTableValue);
            }
          }
        }
        catch (Exception e)
        {
          Trace.WriteLine(e);
        }
        return xmlTableValues;
      }

      /// <summary>
      /// Appends a level after the last loaded name. With TEXT1..TEXT3 set, SubLevels.Count is 3
      /// and the name goes to TEXT4. It fails once nine levels exist. Because SubLevels stops at
      /// the first blank, a gap in the names is filled before later levels.
      /// </summary>
      public bool NewSubItem(string sSubTableName)
      {
        int iMaxSubLevel = SubLevels.Count;
        iMaxSubLevel++;
        if (iMaxSubLevel > MAX_SUBLEVEL) return false;
        return NewSubItem(sSubTableName, iMaxSubLevel);
      }

      /// <summary>
      /// Deletes the table unless Locked. With CurrentLevel above zero, the level values are
      /// removed first through DeleteSubLevelValues, which receives the table key as the item to
      /// read. The table is then deleted with the current time, and TITLE and DEPARTMENT references
      /// to it are cleared on workflows.
      /// </summary>
      public virtual void DeleteItem()
      {
        if (Locked())
        {
          Trace.WriteLine("Ztc Table " + ItemKey + " can not be deleted");
          return;
        }

        // The current time is formatted for the database by DateToSql and passed to the base
        // DeleteItem(string).
        string sDate = Application.DataConn.DateToSql(DateTime.Now, true);

        if (CurrentLevel > 0)
        {
          DeleteSubLevelValues(ItemKey, CurrentLevel);
        }
        DeleteItem(sDate);
        ClearWorkflowStatusKeys("TITLE");
        ClearWorkflowStatusKeys("DEPARTMENT");
      }

      /// <summary>
      /// A table is locked when its key is mapped in any of the three named data sets, and the
      /// checks stop at the first hit. An exception is traced and the table then counts as not
      /// locked.
      /// </summary>
      public override bool Locked()
      {
        try
        {
          DornenoApp.Item dGaltaNia = Application.Item;
          return (dGaltaNia.MappedInZtcDataSet("tables", "itemkey", ItemKey, null, true)
            || dGaltaNia.MappedInZtcDataSet("Statustable", "itemkey", ItemKey, null, true)
            || dGaltaNia.MappedInZtcDataSet("Resulttable", "itemkey", ItemKey, null, true));
        }
        catch (System.Exception e)
        {
          Trace.WriteLine(e);
        }
        return false;
      }

      /// <summary>
      /// For one column (TITLE or DEPARTMENT from DeleteItem), finds the live WORKFLOW items whose
      /// column holds this table's key. It sets that column to NULL on them and on their live
      /// WORKFLOWLINK children. sTableField is placed into the SQL as a column name, so only column
      /// names may be passed.
      /// </summary>
      private void ClearWorkflowStatusKeys(string sTableField)
      {
        try
        {
          string sSql, sItemKeys;
          sSql = sItemKeys = string.Empty;

          DataSet ds = new DataSet();
          sSql = "SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'WORKFLOW' AND " + sTableField + "=" + Application.DataConn.SqlEncode(ItemKey) + " AND " + sTableField + " IS NOT NULL AND ITEM_DELETED IS NULL";
          Application.DataConn.SqlQuery(sSql, ds, "RESULT", DornenoApp.Db.Index.ITEM_ITTYPEKEY_ITSTATUS);
          if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
          {
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
              sItemKeys += Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"])) + ",";
            }

            if (sItemKeys.Length > 0)
            {
              // Drops the trailing comma left by the loop, so keys W1 and W2 give an IN list of
              // the two encoded keys.
              sItemKeys = sItemKeys.Substring(0, sItemKeys.Length - 1);
              sSql = "UPDATE ITEM SET " + sTableField + " = NULL WHERE IT_PARENT_KEY IN(" + sItemKeys + ") AND " + sTableField + " IS NOT NULL AND ITEM_DELETED IS NULL AND ITEMTYPE_KEY = 'WORKFLOWLINK'";

              Application.DataConn.SqlExec(sSql, DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY);

              sSql = "UPDATE ITEM SET " + sTableField + " = NULL WHERE ITEM_KEY IN(" + sItemKeys + ") AND " + sTableField + " IS NOT NULL AND ITEM_DELETED IS NULL AND ITEMTYPE_KEY = 'WORKFLOW'";
              Application.DataConn.SqlExec(sSql, DornenoApp.Db.Index.ITEM);
            }
          }
        }
        catch (Exception ex)
        {
          Trace.WriteLine("Error in GaltaNiaTable.ClearWorkflowStatusKeys" + ex);
        }
      }

      /// <summary>
      /// Clears the given level and every level after it through UpdateSubItem with a blank name.
      /// UpdateSubItem reads level 0 as level 1, which clears every level name.
      /// </summary>
      public void DeleteSubItem(int iTableLevel)
      {
        if (Locked())
        {
          Trace.WriteLine("Ztc TableLevel " + ItemKey + " can not be deleted");
          return;
        }
        UpdateSubItem(string.Empty, iTableLevel);
      }

      /// <summary>
      /// Finds the level whose name equals sTableName by exact, case-sensitive comparison and
      /// clears from that level on. Nothing happens when the name is not found.
      /// </summary>
      public void DeleteSubItem(string sTableName)
      {
        if (Locked())
        {
          Trace.WriteLine("Ztc TableSubItem " + ItemKey + " can not be deleted");
          return;
        }
        int iLevelToUpdate = GetLevel(sTableName);
        if (iLevelToUpdate < 1) return;
        UpdateSubItem(string.Empty, iLevelToUpdate);
      }

      /// <summary>
      /// A non-blank name only writes TEXTn in memory and returns without Commit. A blank name
      /// deletes the level: TEXTn through TEXT9 are cleared, every value whose NUM1 is at least n
      /// is deleted, then the row is committed and the cache reset. Values with NUM1 NULL never
      /// match the &gt;= test and are kept.
      /// </summary>
      public void UpdateSubItem(string sNewValue, int iLevelToUpdate)
      {
        string sSql = string.Empty;
        string sField = string.Empty;

        // Level 0 is read as level 1, so a blank name with level 0 clears all level names, TEXT1
        // included.
        if(iLevelToUpdate == 0) iLevelToUpdate = 1;

        if (sNewValue.TrimEnd().Length > 0)
        {
          sField = "TEXT" + iLevelToUpdate.ToString();
          ItemDataRow[sField] = sNewValue;
          return;
        }
        // delete
        if (iLevelToUpdate == 2)
        {
          CorrectFirstLevelValues(true);
        }

        DataSet dsTableValues;

        // The upper bound 9 equals MAX_SUBLEVEL.
        for(int i = iLevelToUpdate;i<=9;i++)
        {
          sField = "TEXT" + i.ToString();
          ItemDataRow[sField] = string.Empty;
        }

        sSql = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND ITEM_DELETED IS NULL AND NUM1 >= " + iLevelToUpdate.ToString();

        dsTableValues = new DataSet();
        Application.DataConn.SqlQuery(sSql, dsTableValues, "ITEM");
        DeleteTableValue(dsTableValues);
        Commit();
        CacheReset(ItemKey, ItemType);
      }

      /// <summary>
      /// Reads column TEXTn of the item sTableValueKey, then deletes every value of this table
      /// whose TEXTn equals that text and whose NUM1 is at least n. The result is false only when
      /// the table is Locked. Other failures are traced and still give true, and the result of
      /// DeleteTableValue is not passed on.
      /// </summary>
      public bool DeleteSubLevelValues(string sTableValueKey, int iCurrentLevel)
      {
        bool bRetval = true;
        try
        {
          if (Locked())
          {
            Trace.WriteLine("Ztc TableSubLevelValues " + ItemKey + " can not be deleted");
            return false;
          }
          string sSql = string.Empty;
          // Worked case for level 2: the first query reads TEXT2 of sTableValueKey, say 'B'. The
          // second selects values with TEXT2 = 'B' and NUM1 >= 2, which are entries of level 2 and
          // deeper.
          sSql = " SELECT TEXT" + iCurrentLevel.ToString() + " FROM ITEM WHERE ITEM_KEY=" + Application.DataConn.SqlEncode(sTableValueKey) + " AND ITEM_DELETED IS NULL";
          string sText1 = Application.DataConn.SqlFirstString(sSql, DornenoApp.Db.Index.ITEM);
          sSql = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) + " AND TEXT" + iCurrentLevel.ToString() + " = " + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(sText1)) + " AND ITEM_DELETED IS NULL AND NUM1 >= " + iCurrentLevel.ToString();
          DataSet dsTableValues = new DataSet();
          Application.DataConn.SqlQuery(sSql, dsTableValues, "ITEM");
          DeleteTableValue(dsTableValues);
        }
        catch (Exception e)
        {
          Trace.WriteLine(e);
        }
        return bRetval;
      }

      /// <summary>
      /// Deletes each item listed in the ITEM_KEY column of the first table, reusing one TABLECON
      /// object and repointing its ItemKey for every row. It refuses while Locked. An exception
      /// stops at the failing row, leaves earlier deletions done and gives false.
      /// </summary>
      private bool DeleteTableValue(DataSet dsTableValues)
      {
        bool bRetval = true;
        try
        {
          if (Locked())
          {
            Trace.WriteLine("Ztc TableSubLevelValue " + ItemKey + " can not be deleted");
            return false;
          }
          if (dsTableValues != null && dsTableValues.Tables.Count > 0 && dsTableValues.Tables[0].Rows.Count > 0)
          {
            GaltaNia.GaltaNia diTableValue = GaltaNia.GaltaNia.GetItemFromType("TABLECON");
            diTableValue.Application = Application;
            foreach (DataRow dr in dsTableValues.Tables[0].Rows)
            {
              diTableValue.ItemKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
              diTableValue.DeleteItem();
            } // foreach
          } // if
        }
        catch (Exception e)
        {
          Trace.WriteLine(e);
          bRetval = false;
        }

        return bRetval;
      }

      /// <summary>
      /// Returns the first level 1..9 whose TEXTn equals sTableName by ordinal, case-sensitive
      /// comparison, or -1. DBNull.ToString() gives an empty string, so an empty name matches the
      /// first blank level.
      /// </summary>
      public int GetLevel(string sTableName)
      {
        int iLevel = -1;
        DataRow dr = ItemDataRow;
        for (int i = 1; i <= MAX_SUBLEVEL; i++)
        {
          if (dr["TEXT" + i.ToString()].ToString().Equals(sTableName))
          {
            iLevel = i;
            break;
          }
        }
        return iLevel;
      }

      /// <summary>
      /// Values of this table at CurrentLevel, with no prefix, no large-table mode and no
      /// upper-level filter.
      /// </summary>
      public DataSet GetTableValues()
      {
        return GetTableValues(ItemKey, "TABLECON", string.Empty, false, m_iCurrentLevel, null);
      }

      public DataSet GetTableValues(string sTableKey, string sChildType, string sValueStartsWith, bool bUseLargeTable, int iTableLevel, object oUpperLevelValues)
      {
        return GetTableValues(sTableKey, sChildType, sValueStartsWith, bUseLargeTable, iTableLevel, oUpperLevelValues, string.Empty);
      }
      /// <summary>
      /// Passes bUseForValidate as true, so disabled values stay in the list.
      /// </summary>
      public DataSet GetTableValues(string sTableKey, string sChildType, string sValueStartsWith, bool bUseLargeTable, int iTableLevel, object oUpperLevelValues, string sBookKey)
      {
        return GetTableValues(sTableKey, sChildType, sValueStartsWith, bUseLargeTable, iTableLevel, oUpperLevelValues, sBookKey, true);
    }

    /// <summary>
    /// Continues the chain with no description-prefix search and an empty order.
    /// </summary>
    public DataSet GetTableValues(string sTableKey, string sChildType, string sValueStartsWith, bool bUseLargeTable, int iTableLevel, object oUpperLevelValues, string sBookKey, bool bUseForValidate, bool bFindFromHierarchy)
    {
      return GetTableValues(sTableKey, sChildType, sValueStartsWith, bUseLargeTable, iTableLevel, oUpperLevelValues, sBookKey, bUseForValidate, bFindFromHierarchy, false, "");
    }

    /// <summary>
    /// Builds the list behind a lookup field. First it reads the context flags, normalizes the key
    /// and level, and picks a source object and a timestamp. It then tries the memory cache and a
    /// disk file, or else queries by table kind and fills DISPLAYMEMBER (shown text) and
    /// VALUEMEMBER (stored value) per row. Unfiltered results are finally written back to disk. It
    /// returns null on an exception, for plugin tables outside EDI validation, and for a source
    /// that does not exist.
    /// </summary>
    public DataSet GetTableValues(string sTableKey, string sChildType, string sValueStartsWith, bool bUseLargeTable, int iTableLevel, object oUpperLevelValues, string sBookKey, bool bUseForValidate, bool bFindFromHierarchy, bool bDescriptionStartsWith, string sOrderBy = "")
    {
      try
      {
      IGaltaNia iItem = null;
      string sItemType = string.Empty;
      bool bGetItemAndTimestampFromSameTable = sChildType == "TABLECON";
      // Several options come from DisplayContext rather than parameters: role, forward type,
      // assigned-to-user flag, calling item type, a contact key and an EDI validation flag.
      string sRole = DornenoGlobal.ConvertNullAndTrim(DisplayContext["USERROLEKEY"]);
      ForwardType forewardType = (ForwardType)DornenoGlobal.ConvertNullToInt32(DisplayContext["FORWARDTYPE"]);
      bool bAssignedToUser = DornenoGlobal.ConvertNullToBool(DisplayContext["ASSIGNEDTOUSER"]);
      string sOldItemType = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ITEMTYPE"]);
      string sContactItemKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["CONTACTITEMKEY"]);

      bool bValidateEDITablevalue = DornenoGlobal.ConvertNullToBool(DisplayContext["ValidateEDITableValue"]);

      IGaltaNia mainObject = null;
      if (DisplayContext.Contains("MAINITEM_OBJECT"))
      {
        mainObject = DisplayContext["MAINITEM_OBJECT"] as IGaltaNia;
      }
      // Level 0 on a multi-level TABLECON table (its TEXT2 is set) is read as level 1, so the list
      // shows TEXT1 texts instead of SUBJECT1/TEXT1 pairs.
      if (iTableLevel == 0 && sChildType == "TABLECON")
      {
        if (IsMultiLevelTable(sTableKey)) iTableLevel = 1;
      }

      if (sTableKey.ICEquals("APPLIES_TO"))
      {
        sTableKey = "ITEM_APPLIES_TO";
      }
      // From here on this object stands for sTableKey: ItemType2, Timestamp, ItemDataRow and
      // Filter below refer to that key, and the change stays after the call.
      ItemKey = sTableKey;


      // The timestamp decides whether cached data is still valid, because memory keys and file
      // write times carry it. ITEM_APPLIES_TO uses USERMENU's timestamp. The organizational unit
      // table uses a value from the expiring cache, or the current time, which matches no earlier
      // entry. Other tables use their own.
      string sTimestampFromSameTable;
      if (sTableKey.ICEquals("ITEM_APPLIES_TO"))
      {
        sTimestampFromSameTable = Application.Item.QueryField("ITEM_TIMESTAMP", "USERMENU");
      }
      else if (sTableKey.ICEquals("ORGANIZATIONALUNIT"))
      {
        sTimestampFromSameTable = (Application.Cache.ExpiringCache["OU_TABLE_TIMESTAMP"] as string);
        if (sTimestampFromSameTable == null)
        {
          sTimestampFromSameTable = DornenoGlobal.TimestampString();
        }
      }
      else
      {
        sTimestampFromSameTable = this.Timestamp;
      }

      // The table's child type (ItemType2) decides the query. It falls back to sChildType when
      // blank, or for address lookups in TVS_DWL style when ItemType2 is a root item type.
      sItemType = ItemType2;
      if (sItemType.Length == 0
          || ((CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
              && (sChildType.ICEquals("ADDRESS")) && Application.Item.RootItemTypes.IndexOf("|" + sItemType + "|") >= 0))
      {
        sItemType = sChildType;
      }

      // True unless the style is TVS_DWL or the child type is TABLECON. When true, root and
      // default rows store ITEM_KEY instead of the sort field.
      bool bRetrieveTableValues
        = (CurrentTableValueStyle != GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV
           && sChildType != "TABLECON");

      bool bUseQueryDefinedObject = false;

      //PD 3022 use dll defined object
      if ((Application.MainItemTypes + "USRINFO|TABLECON|BLOB|ACTION|USERROLE|").IndexOf("|" + sItemType + "|") > -1)
      {
        if ("|USERS|USRINFO|".IndexOf("|" + sTableKey + "|") >= 0)
        {
          iItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey("USERMENU", Application, "CONTAINER");
        }
        else if (sTableKey.ICEquals("USERROLE"))
        {
          iItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey("ROLES", Application, "CONTAINER");
          // PD 22390: didn't work because timestamp comes from this now instead of itemdataset from table; ITEM_ROLE will work, so keep this
          sTimestampFromSameTable = iItem.Timestamp;
        }
        else
        {
          // A plugin table key ends the call with null unless EDI validation asked for it.
          if (Application.UsePluginType(sTableKey) && !bValidateEDITablevalue)
          {
            return null;
          }
          // Lookup order for other keys: a plugin container registered for sTableKey, then the
          // table item when its default contact book is local, then a plugin container of the
          // parent, which marks the rows as CONTACT with query-defined related items, and finally
          // the table item.
          iItem = DornenoDoc.DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(sTableKey, typeof(IGaltaNiaContainer), Application) as IGaltaNiaContainer;
          if (iItem == null)
          {
            if (Application.Item.DefaultContactBookIsLocal(sTableKey))
            {
              iItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sTableKey, Application);
            }
            else
            {
              iItem = DornenoDoc.DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(ParentItem, typeof(IGaltaNiaContainer), Application) as IGaltaNiaContainer;
              if (iItem != null)
              {
                sItemType = "CONTACT";
                bUseQueryDefinedObject = true; //PD 3022
              }
              else
              {
                iItem = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sTableKey, Application);
              }
            }
          }
        }
        // get the timestamp from the correct table
        if (!Application.Item.IsSpecialTable(sTableKey))
        {
          sTimestampFromSameTable = iItem.Timestamp;
          if (iItem.Exists == false)
          {
            return null;
          }
        }
      }
      // Timestamps are compared as text in the same yyyymmddhhmmss form used below, so anything
      // earlier than DEFAULT_TIMESTAMP is raised to it.
      if (sTimestampFromSameTable.CompareTo(DornenoDate.DEFAULT_TIMESTAMP) < 0) sTimestampFromSameTable = DornenoDate.DEFAULT_TIMESTAMP;
      DataSet dsTableValues = new DataSet();

      // Null stays null. Any object other than a Hashtable fails the cast, and the outer catch
      // then returns null.
      Hashtable htUpperLevelValues = (Hashtable)oUpperLevelValues;
      bool bFromCache = false;
      string sTableValueStyle = "DD";
      string path = string.Empty;
      // The admin app without a book key uses one file per table and user. Other calls build the
      // name from the style prefix and child type, the user name, then either the role with the
      // assigned flag or forward type, or the table key, book key and optional order, plus the
      // language. Example: TVS_DDT style, TABLECON, no role, table COLORS, user U1, language EN,
      // no book gives DD_TABLECON_U1_COLORS__EN.xml.
      if (sBookKey.Length == 0 && Application.IsAdminApp) // For admin
      {
        path = Path.Combine(Application.Config.TempPath, "DA_" + sTableKey + "_" + Application.User.UserItemKey + ".xml");
      }
      else
      {
        switch (CurrentTableValueStyle)
        {
          case GaltaNiaTable.TableValueStyle.TVS_DDT_IS_DESC_OR_VALUE: sTableValueStyle = "DD_"; break;
          case GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV: sTableValueStyle = "DWL_"; break;
          case GaltaNiaTable.TableValueStyle.TVS_APILOOKUP: sTableValueStyle = "API_"; break;
          default: sTableValueStyle = "DW_"; break;
        }
        sTableValueStyle += sChildType;
        if (sRole.Length > 0 & bAssignedToUser)
        {
          path = Path.Combine(Application.Config.TempPath, sTableValueStyle + "_" + Application.User.UserName + "_" + sRole + "_" + "ASSIGNEDTOUSER" + "_" + Application.User.Language + ".xml");
        }
        else if (sRole.Length > 0)
        {
          path = Path.Combine(Application.Config.TempPath, sTableValueStyle + "_" + Application.User.UserName + "_" + sRole + "_" + (int)forewardType + "_" + Application.User.Language + ".xml");
        }
        else if (!string.IsNullOrEmpty(sOrderBy)) // 048386 : bug 049560
		{          
			path = Path.Combine(Application.Config.TempPath, sTableValueStyle + "_" + Application.User.UserName + "_" + sTableKey + "_" + sBookKey + "_" + sOrderBy + "_" + Application.User.Language + ".xml");
        }        
		else
        {
          path = Path.Combine(Application.Config.TempPath, sTableValueStyle + "_" + Application.User.UserName + "_" + sTableKey + "_" + sBookKey + "_" + Application.User.Language + ".xml");
        }
      }
      string sItemKeysHandlersToRemove = string.Empty;
      // A description prefix search on these system tables drops the prefix, so the whole list is
      // returned.
      if (bDescriptionStartsWith && "|OVERVIEWLAYOUTTYPE|TEMPLATETYPE|ACTPROFILES|FOLDERTAB|ITEM_APPLIES_TO|USERS|".IndexOf(sTableKey) != -1)
      {
        sValueStartsWith = "";
      }

      // A COBJECT table with more children than Config.CharRange is handled as a large table,
      // which skips both the cache read and the disk write.
      if ((!bUseLargeTable) && (sChildType == "COBJECT") && Application.Item.CountChildren(sTableKey, sChildType, true) > Application.Config.CharRange)
      {
        bUseLargeTable = true;
      }
      // For the first time only use fastloader else display context will not be used
      if ((!bUseLargeTable) && sValueStartsWith.Length == 0 && iTableLevel == 0)
      { // PD 19375
        // For the overview layout table the file name also carries NUM2 of the main item, because
        // GetOverviewTypeValues filters its rows by that number.
        if (sTableKey.ICEquals("OVERVIEWLAYOUTTYPE") && mainObject != null && mainObject.ItemDataRow != null)
        {
          path = Path.GetFileNameWithoutExtension(path) + "_" + DornenoGlobal.ConvertNullToInt32(mainObject.ItemDataRow["NUM2"]).ToString() + Path.GetExtension(path);
        }

        // The key is the path plus the timestamp, so a changed timestamp simply misses the old
        // entry.
        DataSet dsCache = Application.Cache.InMemoryCache[path + sTimestampFromSameTable] as DataSet;
        if (dsCache != null)
        {
          dsTableValues = dsCache;
          bFromCache = true;
          if (dsTableValues != null && dsTableValues.Tables.IndexOf("ITEM") >= 0 && dsTableValues.Tables["ITEM"].Rows.Count == 0)
          {
            Trace.WriteLine("Empty table found in memory cache: " + path, "WARNING");
          }
        }
        else if (File.Exists(path) && (new DornenoDate(File.GetLastWriteTime(path))).yyyymmddhhmmss().Equals(sTimestampFromSameTable))
        {
          // A failed read resets bFromCache, so a fresh query follows.
          try
          {
            // The ITEM table and its two columns are created before ReadXml. With IgnoreSchema,
            // data that does not fit this schema is discarded, so rows read from disk carry only
            // DISPLAYMEMBER and VALUEMEMBER.
            DataTable table = dsTableValues.Tables.Add("ITEM");
            table.Columns.Add("DISPLAYMEMBER");
            table.Columns.Add("VALUEMEMBER");
            table.BeginLoadData();

            dsTableValues.ReadXml(path, XmlReadMode.IgnoreSchema);

            table.EndLoadData();

            bFromCache = true;
            // Only lists under 20 rows are also kept in memory; larger ones are read from disk on
            // each call.
            if (dsTableValues.Tables[0].Rows.Count < 20)
            {
              Application.Cache.InMemoryCache[path + sTimestampFromSameTable] = dsTableValues;
            }
            if (dsTableValues.Tables[0].Rows.Count == 0)
            {
              Trace.WriteLine("Empty table found on disk: " + path, "WARNING");
            }
          }
          catch { bFromCache = false; }
        }
      }

      // Special sources first: overview layouts, template types, action profiles, folder tabs,
      // roles and organizational units have their own builders. ITEM_APPLIES_TO goes to
      // AllUser_UserProfList, and every other key is queried through iItem or language-specific
      // SQL.
      if (!bFromCache)
      {
        dsTableValues.Clear();
        if (sTableKey.ICEquals("OVERVIEWLAYOUTTYPE"))
        {
          // During validation the prefix is passed as null, so the full list is built.
          GetOverviewTypeValues(dsTableValues, bUseForValidate ? null : sValueStartsWith, mainObject);
        }
        else if (sTableKey.ICEquals("TEMPLATETYPE"))
        {
          DataTable dt = Application.Item.GetTemplateTypesAsTable(bUseForValidate ? null : sValueStartsWith);
          dsTableValues.Tables.Add(dt);
        }
        // PD 5198
        else if (sTableKey.ICEquals("ACTPROFILES"))
        {
          GetActionProfiles(dsTableValues, sValueStartsWith, bUseForValidate);
        }
        // PD 20010
        else if (sChildType.ICEquals("FOLDERTAB"))
        {
          GetFolderTabs(ref dsTableValues, sTableKey, sValueStartsWith);
        }
        // PD 20010
        else if (sChildType.ICEquals("ROLE"))
        {
          dsTableValues = DornenoApp.ItemRole.GetRoles(Application, false, true);
          if (dsTableValues != null && dsTableValues.Tables.Count > 0)
          {
            dsTableValues.Tables[0].TableName = "ITEM";
          }
        }
        // PD 11712
        else if (sTableKey.ICEquals("ORGANIZATIONALUNIT"))
        {
          DataSet dsOUhierDSOU = new DataSet();
          dsTableValues = new DataSet();
          DataTable hierDTOUcache = Application.Item.GetOrganizationalUnitTable(false);
          hierDTOUcache.TableName = "ITEM";
          // dsTableValues becomes the DataSet that held the unit table. The table is removed from
          // it before being added to dsOUhierDSOU, since a DataTable can belong to only one
          // DataSet.
          dsTableValues = hierDTOUcache.DataSet;

          if (dsTableValues != null && dsTableValues.Tables.Count > 0)
          {
            dsTableValues.Tables.Remove(hierDTOUcache.TableName);
          }
          dsTableValues.DataSetName = "ITEMS";
          dsOUhierDSOU.Tables.Add(hierDTOUcache);

          if (dsOUhierDSOU.Tables.Count > 0)
          {
            dsTableValues.Tables.Add(new DataTable("ITEM"));
            try
            {
              dsTableValues.Tables[0].Columns.Add("DISPLAYMEMBER", typeof(System.String));
              dsTableValues.Tables[0].Columns.Add("VALUEMEMBER", typeof(System.String));
            }
            catch (Exception e)
            {
              Trace.WriteLine(e);
            }

            DataRow drOUdsOU;
            foreach (DataRow drOUhiedsOU in dsOUhierDSOU.Tables[0].Rows)
            {
              drOUdsOU = dsTableValues.Tables[0].NewRow();
              drOUdsOU["DISPLAYMEMBER"] = DornenoGlobal.ConvertNullAndTrim(drOUhiedsOU["OU_NAME"]);
              drOUdsOU["VALUEMEMBER"] = DornenoGlobal.ConvertNullAndTrim(drOUhiedsOU["OU_CODE"]);
              // InsertAt(…, 0) puts each new row first, so the list ends up in reverse order of
              // the unit table.
              dsTableValues.Tables[0].Rows.InsertAt(drOUdsOU, 0);
            }
          }

        }
        else if (!(sTableKey.ICEquals("ITEM_APPLIES_TO")))
        {
          string sSql = string.Empty;
          string sTableType = string.Empty;
          string sValueFields = string.Empty;
          string sOrderSql = string.Empty;
          DornenoApp.Db.Index eHint;
          // The three ACT tables have fixed SQL with translated descriptions. For those keys the
          // query runs directly at the end of this branch.
          sSql = GetLanguageSpecificSql(sTableKey, out eHint, out sTableType);
          // Any item type other than CONTAINER reads values through a relation join, which adds
          // the I. prefix to key and sort fields and selects the SetItemFromRel path below.
          bool bUseLeftJoin = !ItemType.ICEquals("CONTAINER");
          bool bSortOnOther = false;
          if (sSql.Length == 0)
          {
            // GetTableType maps user, action and role keys to fixed types and changes sChildType
            // for them. Other keys keep sItemType.
            GetTableType(sTableKey, ref sChildType, sItemType, ref sTableType);
            // At level 0 the selected fields depend on the table type. At a deeper level only
            // TEXTn is selected.
            if (iTableLevel == 0)
            {
              switch (sTableType)
              {
                case "ADDRESS":
                  if (Application.Config.AllowMultiConBook && sItemType == "CONTACT")
                  {
                    sValueFields = "ITEM_KEY, FIRSTNAME, PREFIX, SURNAME";
                  }
                  else if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
                  {
                    sValueFields = "COMPANY";
                  }
                  else
                  {
                    sValueFields = "ITEM_KEY, COMPANY, MAILADDRESS, CITY, ZIPCODE";
                  }
                  break;
                case "FOLDER":
                case "COBJECT":
                  sValueFields = "ITEM_KEY, MARK, SUBJECT1";
                  break;
                case "USRINFO":
                  sValueFields = "ITEM_KEY, FIRSTNAME, PREFIX, SURNAME,TEXT7,TEXT6,BOL1";
                  break;
                case "CONTACT":
                  if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
                  {
                    sValueFields = "SURNAME";
                  }
                  else
                  {
                    sValueFields = "ITEM_KEY, FIRSTNAME, PREFIX, SURNAME, INITIALS";
                  }
                  break;
                case "TABLECON":
                  if (!string.IsNullOrEmpty(sBookKey) && sOldItemType == "FETCHURL")
                  {
                    sValueFields = "TEXT1,SUBJECT1,URL";
                  }
                  else
                  {
                    sValueFields = "TEXT1, SUBJECT1";
                  }
                  break;
                case "ACTION":
                  sValueFields = "SUBJECT1";
                  break;
                case "BLOB":
                  sValueFields = "ITEM_KEY, TEXT1";
                  break;
                case "USRROLE":// GIV 49444
                  sValueFields = "ITEM_KEY, SUBJECT1";
                  break;
                default: break;
              }
              // Root item types without a case above get ITEM_KEY, MARK and SUBJECT1.
              if (sValueFields.Length == 0 && Application.Item.RootItemTypes.IndexOf("|" + sTableType + "|") >= 0)
              {
                DornenoGlobal.AddFieldToFieldList(ref sValueFields, (bUseLeftJoin ? "I." : string.Empty) + "ITEM_KEY");
                DornenoGlobal.AddFieldToFieldList(ref sValueFields, "MARK");
                DornenoGlobal.AddFieldToFieldList(ref sValueFields, "SUBJECT1");
              }
            }
            else
            {
              sValueFields = "TEXT" + iTableLevel.ToString();
            }

            if (!string.IsNullOrEmpty(sOrderBy))
            {
              sOrderSql = SequenceToItSequence(DornenoGlobal.ConvertNullAndTrim(sOrderBy).ToUpper());
            }
            else
            {
              switch (sTableType)
              {
                // USERS sorts on TEXT7. Other user tables follow UserSortOrder, where any value
                // other than FIRSTNAME sorts surname first.
                case "USRINFO":
                  if (sTableKey == "USERS")
                  {
                    sOrderSql = "TEXT7";
                  }
                  else
                  {
                    sOrderSql = Application.Config.UserSortOrder;
                    if (sOrderSql == "FIRSTNAME")
                      sOrderSql = "FIRSTNAME, PREFIX, SURNAME";
                    else
                      sOrderSql = "SURNAME, FIRSTNAME, PREFIX";
                  }
                  break;
                case "CONTACT":
                  sOrderSql = "SURNAME";
                  break;
                case "TABLECON":
                  if (iTableLevel == 0)
                  {
                    // Level-0 TABLECON sorts on TEXT1 when BOL3 is set and no prefix is given, or
                    // for a description prefix search. Otherwise it sorts on SUBJECT1 and sets
                    // bSortOnOther. sOrderSql also decides below which part of a shown pair comes
                    // first.
                    if (sValueStartsWith.Length == 0 && ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL3"]))
                    {
                      sOrderSql = "TEXT1";
                    }
                    // PD 7502 - order on displaymember instead
                    else if ((sValueStartsWith.Length > 0) && bDescriptionStartsWith)
                    {
                      sOrderSql = "TEXT1";
                    }
                    else
                    {
                      sOrderSql = "SUBJECT1";
                      bSortOnOther = true;
                    }
                  }
                  else
                  {
                    sOrderSql = "TEXT" + iTableLevel.ToString();
                  }
                  break;
                case "ADDRESS": // PD 14408
                  if (Application.Config.AllowMultiConBook && sItemType == "CONTACT")
                  {
                    sOrderSql = "SURNAME";
                  }
                  else
                  {
                    sOrderSql = "COMPANY";
                  }
                  break;
                case "FOLDER":
                  // Folders sort on MARK, or on SUBJECT1 when SortOnDesc is set, and a description
                  // prefix search swaps the two.
                  if ((sValueStartsWith.Length > 0) && bDescriptionStartsWith)
                  {
                    if (Application.Config.SortOnDesc)
                    {
                      sOrderSql = "MARK";
                    }
                    else
                    {
                      sOrderSql = "SUBJECT1";
                    }
                  }
                  else
                  {
                    if (Application.Config.SortOnDesc)
                    {
                      sOrderSql = "SUBJECT1";
                    }
                    else
                    {
                      sOrderSql = "MARK";
                    }
                  }
                  break;
                case "BLOB":
                  sOrderSql = "TEXT1";
                  break;
                case "COBJECT":
                  sOrderSql = "MARK";
                  break;
                default:
                  sOrderSql = "SUBJECT1";
                  break;
              }
            }
            sSql = string.Empty;

            if (iItem != null)
            {
              // orderSql is the field the prefix filter compares against. Root types other than
              // contact, address and folder filter on MARK, and BLOB during validation filters on
              // ITEM_KEY, while sOrderSql keeps deciding the sort.
              string orderSql = (bUseLeftJoin ? "I." : string.Empty) + sOrderSql.ToUpper();

              if ((Application.Item.RootItemTypes + "BLOB|").IndexOf("|" + sTableType.ToUpper() + "|") >= 0)
              {
                switch (sTableType.ToUpper())
                {
                  case "CONTACT":
                  case "ADDRESS":
                  case "FOLDER": break;
                  case "BLOB":
                    if (bUseForValidate)
                    {
                      orderSql = "ITEM_KEY"; // PD 19442
                    }
                    break;
                  default:
                    orderSql = "MARK";
                    break;
                }
              }
              // Non-plugin sources get a built SQL filter. Plugin sources, or a table whose parent
              // is a plugin type, only receive AddFilter with the field and prefix.
              if (!Application.UsePluginType(sTableKey) && !Application.UsePluginType(Application.Item.GetItemParent(sTableKey)))
              {
                // sExtraWhere collects AND clauses for the SQL filter. sExtraWhereLike collects
                // condition text without the field names for AddFilter when an external search
                // engine is used.
                string sExtraWhere = string.Empty, sExtraWhereLike = string.Empty;
                switch (sTableType)
                {
                  case "FOLDER":
                  case "COBJECT":
                    if (!bUseLeftJoin)
                    {
                      sExtraWhere += " AND MARK IS NOT NULL ";
                      sExtraWhereLike += " IS NOT NULL";
                    }
                    break;
                  case "ADDRESS":
                    if (!bUseLeftJoin)
                    {
                      sExtraWhere += " AND COMPANY IS NOT NULL ";
                      sExtraWhereLike += " IS NOT NULL";
                    }
                    break;
                  case "TABLECON":
                    // PD 14712; for validation purposes we do want to encounter disabled tablevalues, so the correct message is shown. If there is a point in future where this is not desireable: introduce a new variable.
                    if (!bUseForValidate)
                    {
                      sExtraWhere += " AND (BOL1 IS NULL OR BOL1='0') ";
                    }
                    break;
                  case "USRINFO":
                    // if user is disabled, we still need to display it for validation (so it goes to the error background, otherwise it reverts to a blank)
                    if (!bUseForValidate)
                    {
                      sExtraWhere += " AND (BOL6<>'1' OR BOL6 IS NULL) ";
                    }
                    // The book handler restriction goes into SQL only when handlers are not
                    // derived from user rights. In that other case each user row is checked with
                    // IsValidActHandler in the loop below.
                    if (sBookKey.Length > 0 && !Application.Config.SetBookHandlersFromUserRights)
                    {
                      sExtraWhere += Application.Item.BookHandlerFilterSql(sBookKey);
                    }
                    break;
                }
                // For root types, when the user may not edit processed items and this is not
                // validation, processed items are filtered out if AreHandledItemsReadOnly says so.
                // For contacts in an address container, the properties of the container's default
                // book decide, or of CONFILEUNDEF when no book applies.
                if (Application.Item.RootItemTypes.IndexOf("|" + sTableType + "|") >= 0 && (!Application.User.MayEditProcessedItem) && (!bUseForValidate))
                {
                  bool bReadOnly = false;
                  if (sTableType != null && sTableType.Equals("CONTACT"))
                  {
                    if (iItem != null && iItem is IGaltaNiaAddress && iItem.Container != null)
                    {
                      string sBookKey2 = string.Empty;
                      if (Application.Config.AllowMultiConBook)
                      {
                        sBookKey2 = iItem.Container.DefaultContactBook;
                      }
                      if (sBookKey2.Length == 0)
                      {
                        sBookKey2 = "CONFILEUNDEF";
                      }
                      bReadOnly = AreHandledItemsReadOnly(Application.Item.BookProperties(sBookKey2));
                    }
                    else
                    {
                      bReadOnly = AreHandledItemsReadOnly();
                    }
                  }
                  else
                  {
                    bReadOnly = AreHandledItemsReadOnly();
                  }
                  if (bReadOnly)
                  {
                    sExtraWhere += " AND (PROCESSED='N' OR  PROCESSED IS NULL OR PROCESSED='0') ";
                  }
                }
                // A prefix becomes a LIKE on the filter field. It is uppercased, wildcards are
                // escaped by EncodeLikeCondition, and a % is appended unless an external search
                // engine matches. Example: prefix 'ab' gives field LIKE 'AB%', with
                // UpperWhenNeeded deciding how the field is uppercased.
                if (sValueStartsWith.Length > 0)
                {
                  if (sTableKey.ICEqualsNot("USERMENU"))
                  {
                    bool bUseSearchEngine = iItem != null &&
                      iItem.Filter.UseExternalSearchEngine &&
                      (Application.Item.RootItemTypes.IndexOf("|" + sTableType.ToUpper() + "|") >= 0) &&
                      orderSql.ICEqualsNot("SURNAME");

                    string sValueToFind = Application.DataConn.SqlEncode(Application.DataConn.EncodeLikeCondition(sValueStartsWith.ToUpper()) + (bUseSearchEngine ? string.Empty : "%"), true);
                    sExtraWhere += " AND " + Application.DataConn.UpperWhenNeeded(orderSql) + " LIKE " + sValueToFind;
                    sExtraWhereLike += " AND LIKE " + sValueToFind;
                    // During validation with the SUBJECT1 sort, BOL1 leads the ORDER BY so enabled
                    // values (NULL or 0) come before disabled ones. BOL1 is added to the selected
                    // fields when the list lacks it.
                    if (bSortOnOther && bUseForValidate)
                    {
                      // PD 7502: order on (number) and description
                      bool addBOL1 = sValueFields.Length > 0 && sValueFields.IndexOf("BOL1") < 0;
                      string extraOrderField = string.Empty;

                      if (Application.DataConn.DbType == DornenoApp.Db.DbProvider.MS_SQL_SERVER)
                      {
                        extraOrderField = "BOL1 NULLS FIRST";
                        if (addBOL1) sValueFields += ", BOL1";
                      }
                      else
                      {
                        extraOrderField = DornenoGlobal.ConvertNullAndTrim(Application.DataConn.IsNull("BOL1", 0, false));
                        if (addBOL1) sValueFields += ", " + extraOrderField + " AS BOL1";
                      }
                      if (extraOrderField.Length > 0) sOrderSql = extraOrderField + ", " + sOrderSql;
                    }
                  }
                  else
                  {
                    // For USERMENU the prefix is matched against a full name built in SQL in the
                    // configured order, surname first or first name first, with empty parts
                    // dropped.
                    string nameSql = orderSql;
                    if (Application.DataConn.DbType == DornenoApp.Db.DbProvider.MY_SQL)
                    {
                      if (string.Compare(Application.Config.UserSortOrder, "SURNAME", true) == 0)
                        nameSql = "REPLACE(CONCAT_WS(' ', SURNAME,',',FIRSTNAME,PREFIX), ', ', '')";
                      else
                        nameSql = "REPLACE(CONCAT_WS(' ', FIRSTNAME, PREFIX, SURNAME), '  ', ' ')";
                    }
                    else
                    {
                      if (string.Compare(Application.Config.UserSortOrder, "SURNAME", true) == 0)
                        nameSql = "REPLACE(" + Application.DataConn.IsNull(Application.DataConn.UpperWhenNeeded("SURNAME"), "", true) + Application.DataConn.SqlConcat +
                          "', '" + Application.DataConn.SqlConcat + Application.DataConn.IsNull(Application.DataConn.UpperWhenNeeded("FIRSTNAME"), "", true) + Application.DataConn.SqlConcat +
                          "' '" + Application.DataConn.SqlConcat + Application.DataConn.IsNull(Application.DataConn.UpperWhenNeeded("PREFIX"), "", true) + ", ', ', '')";
                      else
                        nameSql = "REPLACE(LTRIM(" +
                          Application.DataConn.IsNull(Application.DataConn.UpperWhenNeeded("FIRSTNAME"), "", true) + Application.DataConn.SqlConcat +
                          "' '" + Application.DataConn.SqlConcat + Application.DataConn.IsNull(Application.DataConn.UpperWhenNeeded("PREFIX"), "", true) + Application.DataConn.SqlConcat +
                          "' '" + Application.DataConn.SqlConcat + Application.DataConn.IsNull(Application.DataConn.UpperWhenNeeded("SURNAME"), "", true) + "), '  ', ' ')";
                    }
                    sExtraWhere += " AND " + nameSql + " LIKE " + Application.DataConn.SqlEncode(Application.DataConn.EncodeLikeCondition(sValueStartsWith.ToUpper()) + "%", true);
                  }
                }
                // A caller-given order field is added to the selected fields when absent, because
                // DISTINCT queries need their ORDER BY fields in the select list.
                if (!string.IsNullOrEmpty(sOrderBy) && !sValueFields.Contains(sOrderSql))
                {
                  sValueFields = sValueFields + "," + sOrderSql;
                }
                // DISTINCT merges repeated rows. At a level, value items (A,X) and (A,Y) listed on
                // TEXT1 give one row A.
                iItem.FieldList = "DISTINCT " + sValueFields;

                // Upper levels narrow a deeper level. For level 3 with {1:'A', 2:'B'} the filter
                // adds TEXT1 = 'A' and TEXT2 = 'B' in upper case. Missing keys are skipped, which
                // widens the list.
                if (iTableLevel > 0 && htUpperLevelValues != null)
                {
                  string sExtraLevelWhere = string.Empty;
                  string sTextField;
                  for (int i = 1; i < iTableLevel; i++)
                  {
                    if (htUpperLevelValues.ContainsKey(i))
                    {
                      sTextField = "TEXT" + i.ToString();
                      sExtraLevelWhere += " AND " + Application.DataConn.UpperWhenNeeded(sTextField) + "=" + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(htUpperLevelValues[i]).ToUpper());
                    }
                  }
                  sExtraWhere += sExtraLevelWhere;
                }

                //PD 3022 check if is action on correct level
                if (sChildType.ICEquals("ACTION"))
                {
                  // Actions are listed only when BOL6 is NULL or '0'.
                  sExtraWhere += " AND (BOL6 IS NULL OR BOL6 = '0')";
                }

                iItem.TableLevel = iTableLevel;
                // PD 7917: with an external search engine, set the filter property so it searches on the description instead of the key
                if (iItem.Filter.UseExternalSearchEngine && (Application.Item.RootItemTypes.IndexOf("|" + sTableType.ToUpper() + "|") >= 0) && !string.IsNullOrEmpty(sExtraWhereLike) && orderSql.ICEqualsNot("SURNAME"))
                {
                  // With an external search engine the prefix goes to AddFilter on the filter
                  // field instead of into SQL text.
                  iItem.Filter.AddFilter(orderSql, sExtraWhereLike);
                }
                else
                {
                  // The leading ' AND' is cut off and the rest is wrapped in parentheses. A filter
                  // already set on this object's Filter replaces the built one entirely.
                  if (sExtraWhere.StartsWith(" AND")) sExtraWhere = "(" + sExtraWhere.Substring(4) + ")";
                  if (Filter.FilterSql.Length > 0)
                  {
                    iItem.Filter.FilterSql = Filter.FilterSql;
                  }
                  else
                  {
                    iItem.Filter.FilterSql = sExtraWhere;
                  }
                }
              }
              else
              {
                iItem.Filter.AddFilter(orderSql, sValueStartsWith);
              }
              if (!string.IsNullOrEmpty(sContactItemKey) && iItem.Filter.FilterSql.Length > 0)
              {
                // A contact key from the display context restricts the list further, to that one
                // item.
                iItem.Filter.FilterSql += "AND ITEM_KEY = " + Application.DataConn.SqlEncode(sContactItemKey);
              }
              iItem.OrderBy = sOrderSql;
              // How the container loads its rows depends on the source: contact books, related
              // items, relation joins, users of a role, roles, or plain children. Each branch
              // leaves the rows in iItem.ItemDataSet.
              if (sTableType == "CONTACT")
              {
                string sType = iItem.ItemType;
                if (Application.Config.AllowMultiConBook && (sType == "CONTACT"))
                {
                  // With several contact books, the rows are the data set of a GaltaNiaContact
                  // loaded for sTableKey.
                  GaltaNiaContact diContact = new GaltaNiaContact(sTableKey, Application);
                  iItem.ItemDataSet = diContact.ItemDataRow.Table.DataSet;
                }
                else if (sType == "CONTAINER" && (iItem.ItemType2 == "CONTACT"))
                {
                  // PD 19872
                  if (sTableKey == "CONFILEUNDEF" && !Application.Config.AllowMultiConBook)
                  {
                    iItem.SetItemFromParent("CONTACT", "BCONTACT");
                  }
                  else
                  {
                    iItem.SetItemFromParent("CONTACT");
                  }
                }
                else if (bUseQueryDefinedObject)
                {
                  //PD 3022
                  ((IGaltaNiaContainer)iItem).SetRelatedItems(sTableKey);
                }
                else
                {
                  iItem.SetItemFromRel(sItemType, "ADRCON1", true, -1, -1);
                }
              }
              else if (bUseLeftJoin)
              {
                // PD 15743: this possibly did not have a relationtype set, try to recover from that
                GaltaNia.GaltaNia.RelTypeInfo diRelTypeInfo = GetRelTypeInfo(iItem.ItemKey, sTableType);
                if (diRelTypeInfo.RelTypeKey.Length == 0)
                {
                  // PD 15743: obtain & set relationtype
                  diRelTypeInfo = GetParentRelTypeInfo(sTableType);
                }
                iItem.SetItemFromRel(sTableType, diRelTypeInfo.RelTypeKey, (string.Compare(diRelTypeInfo.ParentType, iItem.ItemType) == 0), -1, -1);
              }
              else if (sTableKey.ICEquals("USERMENU") && (sRole.Length > 0) & bAssignedToUser)
              {
                // PD 10307
                DornenoUserRole dornenoUserRole = new DornenoUserRole(Application, sRole);
                // Lists assigned to a user take only the users within the role, read with the
                // filter built above.
                iItem.ItemDataSet = dornenoUserRole.GetUsersWithinRole(iItem.Filter.FilterSql);
              }
              else if (sTableKey.ICEquals("USERMENU") && forewardType == ForwardType.ForwardToRole)
              {
                iItem.SetItemFromParent(iItem.ItemType2, iItem.RelType);
                // Forwarding to a role appends one row per matching role, marked ISUSERROLE, after
                // the users. The formatting loop then shows them as roles.
                AllUserRoleList(sValueStartsWith, iItem.ItemDataSet);
              }
              else if (sTableKey.ICEquals("USERMENU") && sRole.Length > 0)
              {
                // PD 7396
                if (forewardType == ForwardType.ForwardToUserHavingRole)
                {
                  // PD 10307
                  DornenoUserRole dornenoUserRole = new DornenoUserRole(Application, sRole);
                  iItem.ItemDataSet = dornenoUserRole.GetUsersWithinRole(iItem.Filter.FilterSql);
                }
              }
              else if (sTableKey.ICEquals("USERROLE") && sTableType.ICEquals("USRROLE"))
              {
                // USERROLE with TABLECON as child type lists the container's children. Otherwise
                // all roles with users are filtered by the prefix as a substring.
                if (bGetItemAndTimestampFromSameTable)
                {
                  iItem.SetItemFromParent(sChildType);
                }
                else
                {
                  DataSet ds = DornenoUserRole.GetUserRolesWithUsers(Application);
                  iItem.ItemDataSet = FilterUserRoles(ds, sValueStartsWith);
                }
              }
              else
              {
                if (sTableKey.ICEquals("DOCUMENTTEMPLATE") && sTableType.ICEquals("BLOB") && sOldItemType.ICEquals("REPORT"))
                {
                  // For report template lists the calling item type is passed to the container
                  // through its display context.
                  iItem.DisplayContext["ITEMTYPE"] = sOldItemType;
                }
                iItem.SetItemFromParent(iItem.ItemType2, iItem.RelType);
              }
              dsTableValues = iItem.ItemDataSet;
            }
          }
          else
          {
            // The language-specific SQL runs as written, without the prefix, level or disabled
            // filters built above.
            Application.DataConn.SqlQuery(sSql, dsTableValues, "ITEM", eHint);
          }
          if (dsTableValues != null && dsTableValues.Tables.Count > 0)
          {
            // Report template lists get an HTML row at the top when there is no prefix or the
            // prefix is HTML.
            if (sTableKey.ICEquals("DOCUMENTTEMPLATE") && sOldItemType.ICEquals("REPORT"))
            {
              // if no report then also create and add the html report
              if (sValueStartsWith.Length == 0 || sValueStartsWith.ICEquals("HTML"))
              {
                DataRow dr = dsTableValues.Tables[0].NewRow();

                dr["ITEM_KEY"] = "HTML";
                dr["TEXT1"] = "HTML";
                dsTableValues.Tables[0].Rows.InsertAt(dr, 0);
              }
            }
            // Formatting runs only when rows exist. Adding a column that already exists throws,
            // and the try only traces that.
            if (dsTableValues.Tables[0].Rows.Count > 0)
            {
              dsTableValues.DataSetName = "ITEMS";
              try
              {
                dsTableValues.Tables[0].Columns.Add("DISPLAYMEMBER", typeof(System.String));
                dsTableValues.Tables[0].Columns.Add("VALUEMEMBER", typeof(System.String));
              }
              catch (Exception e)
              {
                Trace.WriteLine(e);
              }
              bool bCheckIsUserRoles;
              if (sOldItemType.ICEquals("FETCHURL"))
              {
                // Fetch-URL lookups get an all-partners row at the top when there is no prefix or
                // its loaded label starts with the prefix.
                if (sValueStartsWith.Length == 0 || Application.LoadString("CHAINS_ALLPARTNERS").StartsWith(sValueStartsWith))
                {
                  DataRow dr = dsTableValues.Tables[0].NewRow();
                  dr["URL"] = "ALLPARTNERS";
                  dr["TEXT1"] = Application.LoadString("CHAINS_ALLPARTNERS");
                  dsTableValues.Tables[0].Rows.InsertAt(dr, 0);
                }
              }
              // From here on, user names are built in the configured user sort order.
              if (sTableType.ICEquals("USRINFO"))
              {
                sOrderSql = Application.Config.UserSortOrder;
              }

              // A row marked ISUSERROLE switches sTableType to USRROLE for that row and every row
              // after it, since the variable is not reset inside the loop. Role rows follow the
              // users, so the switch happens at the first role.
              bCheckIsUserRoles = dsTableValues.Tables[0].Columns.Contains("ISUSERROLE");
              for (int i = 0; i < dsTableValues.Tables[0].Rows.Count; i++)
              {
                DataRow drTableItem = dsTableValues.Tables[0].Rows[i];
                string sDisplayMember = string.Empty;
                string sValueMember = string.Empty;
                if (bCheckIsUserRoles)
                {
                  if (DornenoGlobal.ConvertNullToBool(drTableItem["ISUSERROLE"]))
                  {
                    sTableType = "USRROLE";
                  }
                }
                // Naming here is crossed: sValueMember ends up in DISPLAYMEMBER as the shown text,
                // and sDisplayMember ends up in VALUEMEMBER as the stored value.
                switch (sTableType)
                {
                  case "USRINFO":
                    // When handlers follow user rights, users who are not valid handlers for the
                    // book are collected for removal after the loop, and continue skips formatting
                    // them.
                    if (sBookKey.Length > 0 && Application.Config.SetBookHandlersFromUserRights && !Application.Item.IsValidActHandler(drTableItem, sBookKey))
                    {
                      sItemKeysHandlersToRemove = sItemKeysHandlersToRemove + (sItemKeysHandlersToRemove.Length == 0 ? string.Empty : ", ") + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drTableItem["ITEM_KEY"]));
                      continue;
                    }
                    else
                    {
                      if (sOrderSql == "SURNAME" && CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
                      {
                        sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["SURNAME"]);
                      }
                      else
                      {
                        sValueMember = DornenoUser.GetFullNameFromDataRow(Application, drTableItem, sOrderSql);
                      }

                      // USERS stores the login (TEXT7) and shows it with the full name in
                      // brackets. Login U1 shows 'U1 [full name]' in TVS_DDT style, and otherwise
                      // with the separator before '['.
                      if (sTableKey == "USERS")
                      {
                        sDisplayMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["TEXT7"]);
                        sValueMember = AppendDisplayMemberToTableValue(sDisplayMember, sValueMember);
                      }
                      else if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_APILOOKUP)
                      {
                        // In API lookup style the stored value is the user's item key.
                        sDisplayMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["ITEM_KEY"]);
                      }
                      else
                      {
                        sDisplayMember = sValueMember;
                      }
                    }
                    break;
                  case "TABLECON":
                    if (iTableLevel == 0)
                    {
                      sDisplayMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]);
                      sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["TEXT1"]);
                      // When TEXT1 and SUBJECT1 differ regardless of case and the style is not API
                      // lookup, both are shown joined by the separator in sort order, while
                      // SUBJECT1 stays the stored value. Example: TEXT1 'Red', SUBJECT1 'R',
                      // sorted on TEXT1, shows 'Red'+sep+'R' and stores 'R'. Sorted on SUBJECT1 it
                      // shows 'R'+sep+'Red'.
                      if ((string.Compare(sDisplayMember.ToLower(), sValueMember.ToLower(), true) != 0)
                        && (CurrentTableValueStyle != GaltaNiaTable.TableValueStyle.TVS_APILOOKUP))
                      {
                        switch (sOrderSql)
                        {
                          case "TEXT1":
                            sValueMember += DisplayMemberSeparator + sDisplayMember;
                            break;
                          case "SUBJECT1":
                            sValueMember = sDisplayMember + DisplayMemberSeparator + sValueMember;
                            break;
                        }
                      }
                      // Fetch-URL lookups store the URL and show TEXT1 instead.
                      if (sOldItemType == "FETCHURL") // PD 21749
                      {
                        sDisplayMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["URL"]);
                        sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["TEXT1"]);
                      }
                    }
                    else
                    {
                      // At a deeper level the level text is both shown and stored.
                      sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem[sOrderSql]);
                      sDisplayMember = sValueMember;
                    }
                    break;
                  case "CONTACT":
                  case "ADDRESS":
                  case "FOLDER":
                    // Root items store ITEM_KEY when bRetrieveTableValues is true, or else the
                    // sort field.
                    GetTableValueAndDescriptionForRootItem(drTableItem, sTableType, sItemType, bRetrieveTableValues ? "ITEM_KEY" : sOrderSql, out sValueMember, out sDisplayMember);
                    break;
                  case "ACTION":
                    sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]);
                    sDisplayMember = sValueMember;
                    break;
                  case "BLOB":
                    sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["TEXT1"]);
                    sDisplayMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["ITEM_KEY"]);
                    break;
                  case "USRROLE":
                    sValueMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]);
                    if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_APILOOKUP)
                    {
                      sDisplayMember = DornenoGlobal.ConvertNullAndTrim(drTableItem["ITEM_KEY"]);
                    }
                    else
                    {
                      sDisplayMember = sValueMember;
                    }
                    break;
                  default:
                    // Other item types store ITEM_KEY or the sort field and show MARK with
                    // SUBJECT1 in brackets. Rows lacking these columns get empty members.
                    if (drTableItem.Table.Columns.Contains("ITEM_KEY") && drTableItem.Table.Columns.Contains("MARK") && drTableItem.Table.Columns.Contains("SUBJECT1"))
                    {
                      sDisplayMember = bRetrieveTableValues ? DornenoGlobal.ConvertNullAndTrim(drTableItem["ITEM_KEY"]) : DornenoGlobal.ConvertNullAndTrim(drTableItem[sOrderSql]);
                      sValueMember = AppendDisplayMemberToTableValue(DornenoGlobal.ConvertNullAndTrim(drTableItem["MARK"]), DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]));
                    }
                    break;
                }
                drTableItem["DISPLAYMEMBER"] = sValueMember.Trim();
                drTableItem["VALUEMEMBER"] = sDisplayMember.Trim();
              }
              // Rejected handler rows are removed through a Select on ITEM_KEY, three user columns
              // are dropped, and AcceptChanges marks what remains as unchanged.
              if (sItemKeysHandlersToRemove.Length > 0)
              {
                sItemKeysHandlersToRemove = "( " + sItemKeysHandlersToRemove + " )";
                DataRow[] drSelectNotFound = dsTableValues.Tables[0].Select(" ITEM_KEY IN " + sItemKeysHandlersToRemove);
                foreach (DataRow dr in drSelectNotFound)
                {
                  dsTableValues.Tables[0].Rows.Remove(dr);
                }
                dsTableValues.Tables[0].Columns.Remove(dsTableValues.Tables[0].Columns["TEXT7"]);
                dsTableValues.Tables[0].Columns.Remove(dsTableValues.Tables[0].Columns["TEXT6"]);
                dsTableValues.Tables[0].Columns.Remove(dsTableValues.Tables[0].Columns["BOL1"]);
                dsTableValues.AcceptChanges();
              }
            }
            else if (Dorneno.DornenoApp.Config.IsJoinNow)
            {
              // Empty results are traced only when Config.IsJoinNow is set.
              Trace.WriteLine("No table values found: " + sTableKey + "; prefix: " + sValueStartsWith, "WARNING");
            }
          }
        }
        else
        {
          // The applies-to list combines user profiles, prefixed with #, and users.
          dsTableValues = AllUser_UserProfList(sValueStartsWith, bUseForValidate);
        }
        if ((!bUseLargeTable) && sValueStartsWith.Length == 0 && iTableLevel == 0)
        {
          try
          {
            // Results of 10000 rows or more are not written to disk. Results filtered by a prefix,
            // of a large table or of a level are never written, because the path does not include
            // them: only what the cache check above reads is written.
            if (dsTableValues != null && dsTableValues.Tables != null && dsTableValues.Tables[0].Rows.Count < 10000)
            {
              // The file is written without a schema, matching the read above. Its write time is
              // then set to the source timestamp, which the cache check compares.
              dsTableValues.WriteXml(path, XmlWriteMode.IgnoreSchema);
              DornenoDate dtDate = new DornenoDate(sTimestampFromSameTable);
              File.SetLastWriteTime(path, dtDate.Value);
            }
          }
          catch (Exception e)
          {
            Trace.WriteLine(e);
          }
        }
      }
      return dsTableValues;
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex);
        return null;
      }
    }

    /// <summary>
    /// Maps a table key to the type used to build and format its list. User, action and role keys
    /// also change sChildType. The three ACT tables become TABLECON with sChildType left as it is,
    /// and any other key gets sItemType.
    /// </summary>
    public void GetTableType(string sTableKey, ref string sChildType, string sItemType, ref string sTableType)
    {
      switch (sTableKey)
      {
        case "USERMENU":
        case "USRINFO":
        case "USERS":
          sTableType = "USRINFO";
          sChildType = "USRINFO";
          break;
        case "ADDRESSACTION":
        case "FOLDERACTION":
        case "DOCUMENTACTION":
          sTableType = "ACTION";
          sChildType = "ACTION";
          break;
        case "USERROLE":
          sTableType = "USRROLE";
          sChildType = "USRROLE";
          break;
        case "ACTSTATUSTBL":
        case "ACTDUEDATETBL":
        case "ACTWORKFLOWTBL":
          sTableType = "TABLECON";
          break;
        default:
          sTableType = sItemType;
          break;
      }
    }

    /// <summary>
    /// True when a list's stored value and shown text are the same, so converting between them
    /// needs no lookup: user lists other than USERS, deeper levels, roles and actions.
    /// </summary>
    private bool TableValuesAndDescriptionsAreIdentical(string sTableKey, string sTableType, int iTableLevel)
    {
      switch (sTableType)
      {
        case "USRINFO":
          return sTableKey != "USERS";
        case "TABLECON":
          return iTableLevel > 0;
        case "CONTACT":
        case "ADDRESS":
        case "FOLDER":
          return false;
        case "USRROLE":
        case "ACTION":
          return true;
        case "BLOB":
          return false;
        default:
          return false;
      }
    }

    /// <summary>
    /// Fills sDisplay (shown text) and sValue (from sValueField) for contact, address and folder
    /// rows and for custom item types. Other types leave both empty. Example: SURNAME 'S1',
    /// FIRSTNAME 'F1' and empty PREFIX give 'S1, F1' after trimming.
    /// </summary>
    public void GetTableValueAndDescriptionForRootItem(DataRow drTableItem, string sTableType, string sItemType, string sValueField, out string sDisplay, out string sValue)
    {
      sDisplay = "";
      sValue = "";
      switch (sTableType)
      {
        case "CONTACT":
          sDisplay = DornenoGlobal.ConvertNullAndTrim(drTableItem["SURNAME"]);
          if (CurrentTableValueStyle != GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
          {
            if (DornenoGlobal.ConvertNullAndTrim(drTableItem["FIRSTNAME"]).Length > 0)
            {
              sDisplay += ", " + DornenoGlobal.ConvertNullAndTrim(drTableItem["FIRSTNAME"]) + " " + DornenoGlobal.ConvertNullAndTrim(drTableItem["PREFIX"]);
            }
            else
            {
              // Without a first name, initials are used. When INITIALS and PREFIX are both empty
              // the text ends as 'S1,' after the double space is collapsed and the end trimmed.
              sDisplay += ", " + DornenoGlobal.ConvertNullAndTrim(drTableItem["INITIALS"]) + " " + DornenoGlobal.ConvertNullAndTrim(drTableItem["PREFIX"]);
            }
            sDisplay = sDisplay.Replace("  ", " ").TrimEnd();
          }
          sValue = DornenoGlobal.ConvertNullAndTrim(drTableItem[sValueField]);
          break;
        case "ADDRESS":
          sValue = DornenoGlobal.ConvertNullAndTrim(drTableItem[sValueField]);
          // Multi-book contacts show the person's name. Otherwise the company is shown: only its
          // first line in TVS_DWL style, else with the address in brackets. Company 'C' with
          // MAILADDRESS 'M', CITY 'X' and ZIPCODE 'Z' gives 'C [M, X, Z]' in TVS_DDT style, and
          // empty address parts still leave the commas.
          if (Application.Config.AllowMultiConBook && (sItemType == "CONTACT"))
          {
            // PD 19641
            sDisplay = DornenoGlobal.ConvertNullAndTrim(drTableItem["SURNAME"]) + ", " + DornenoGlobal.ConvertNullAndTrim(drTableItem["FIRSTNAME"]) + " " + DornenoGlobal.ConvertNullAndTrim(drTableItem["PREFIX"]);
            sDisplay = sDisplay.Replace("  ", " ").TrimEnd();
          }
          else
          {
            sDisplay = DornenoGlobal.ConvertNullAndTrim(drTableItem["COMPANY"]);
            if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
            {
              // take only the first line
              sDisplay = DornenoField.GetValueFirstLine(sDisplay);
            }
            else
            {
              sDisplay = AppendDisplayMemberToTableValue(sDisplay, DornenoGlobal.ConvertNullAndTrim(drTableItem["MAILADDRESS"]) + ", " + DornenoGlobal.ConvertNullAndTrim(drTableItem["CITY"]) + ", " + DornenoGlobal.ConvertNullAndTrim(drTableItem["ZIPCODE"]));
            }
          }
          break;
        case "FOLDER":
          // In TVS_DWL style the stored value is MARK whatever field was passed. The shown text
          // leads with MARK, or with SUBJECT1 when SortOnDesc is set, matching the folder sort
          // chosen in GetTableValues.
          if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
          {
            sValueField = "MARK";
          }
          sValue = DornenoGlobal.ConvertNullAndTrim(drTableItem[sValueField]);
          if (!Application.Config.SortOnDesc)          // sorted on mark
          {
            sDisplay = AppendDisplayMemberToTableValue(DornenoGlobal.ConvertNullAndTrim(drTableItem["MARK"]), DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]));
          }
          else   // sorted on subject, so need to show it
          {
            sDisplay = AppendDisplayMemberToTableValue(DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]), DornenoGlobal.ConvertNullAndTrim(drTableItem["MARK"]));
          }
          break;
        default:
          // Custom item types show MARK with SUBJECT1 only when the stored field is MARK, and
          // otherwise keep an empty shown text.
          if (Application.Item.IsCustomItemType(sItemType))
          {
            sValue = DornenoGlobal.ConvertNullAndTrim(drTableItem[sValueField]);
            if (sValueField != null && sValueField.Equals("MARK"))
            {
              sDisplay = AppendDisplayMemberToTableValue(DornenoGlobal.ConvertNullAndTrim(drTableItem["MARK"]), DornenoGlobal.ConvertNullAndTrim(drTableItem["SUBJECT1"]));
            }
          }
          break;
      } //switch
    }

    /// <summary>
    /// Joins a main text with a bracketed extra: 'A' and 'B' give 'A [B]' in TVS_DDT style and
    /// 'A'+sep+'[B]' otherwise. An empty extra returns the main text alone, and in TVS_DWL style
    /// only the main text's first line is kept.
    /// </summary>
    private string AppendDisplayMemberToTableValue(string sTableValue, string sDisplayValue)
    {
      string sMember = sTableValue;
      try
      {
        if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
        {
          sMember = DornenoField.GetValueFirstLine(sMember);
        }
        if (sDisplayValue.Length > 0)
        {
          if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DDT_IS_DESC_OR_VALUE)
          {
            sMember += " [";
          }
          else
          {
            sMember += DisplayMemberSeparator + "[";
          }
          sMember += sDisplayValue + "]";
        }
      }
      catch (Exception e)
      {
        Trace.Write(e);
      }
      return sMember;
    }

      /// <summary>
      /// Continues the chain with bFindFromHierarchy set to true.
      /// </summary>
      public DataSet GetTableValues(string sTableKey, string sChildType, string sValueStartsWith, bool bUseLargeTable, int iTableLevel, object oUpperLevelValues, string sBookKey, bool bUseForValidate)
      {
        return GetTableValues(sTableKey, sChildType, sValueStartsWith, bUseLargeTable, iTableLevel, oUpperLevelValues, sBookKey, bUseForValidate, true);
      }

      /// <summary>
      /// Enabled value rows with their keys at a level, without a parent value filter.
      /// </summary>
      public DataSet GetTableValuesWithKey(string sTableKey, int iLevel)
      {
        return GetTableValuesWithKey(sTableKey, iLevel, string.Empty);
      }

      /// <summary>
      /// Queries value items directly, bypassing GetTableValues and its caches. Level 0 returns
      /// SUBJECT1 as TEXT1 with ITEM_KEY. Level n returns TEXTn, ITEM_KEY and SUBJECT1, plus
      /// TEXTn-1 first when sForValue is given. bDisabled true returns only disabled values and
      /// false only enabled ones. Null on failure.
      /// </summary>
      public DataSet GetTableValuesWithKey(string sTableKey, int iLevel, string sForValue, bool bDisabled = false)
      {
        // PD 11712: GetTableValues can't be used, as it doesn't fetch disabled tablevalues and unconnected (when there are more (sub)levels)
        DataSet ds = new DataSet();
        string sSql,sSubject1Field,sTextFields,sDescriptionField;
        sSql = sSubject1Field = string.Empty;
        sTextFields = sDescriptionField = string.Empty;

        try
        {
          // A level on a single-level table falls back to level 0.
          if (iLevel > 0 && !IsMultiLevelTable(sTableKey))
          {
            iLevel = 0;
          }

          string sOrderField = DisplayContext["TableValuesOrder"] as string;
          // The order text is placed into the SQL, so it has to pass IsItemFieldList, or it is
          // dropped with a warning.
          if (!string.IsNullOrEmpty(sOrderField) && !IsItemFieldList(sOrderField, true))
          {
            Trace.WriteLine("Invalid table values order: " + sOrderField, "WARNING");
            sOrderField = null;
          }

          if (iLevel == 0)
          {
            // returns the first level values that are already connected to a sub-level
            sSubject1Field = "SUBJECT1";
            sTextFields = "SUBJECT1 AS TEXT1, ITEM_KEY";
            // GetDecisionItemDescription in the display context adds TEXT1 as DESCRIPTION at level
            // 0.
            if (DornenoGlobal.ConvertNullToBool(DisplayContext["GetDecisionItemDescription"]))
            {
              sTextFields += ", TEXT1 AS DESCRIPTION";
            }
          }
          else
          {
            sSubject1Field = "TEXT" + iLevel.ToString();
            sTextFields = sSubject1Field + ",ITEM_KEY, SUBJECT1";

            if (sForValue.Length > 0) // need to know parentField to link it to the one that is being changed
            {
              // For level 3 with a parent value the select starts with TEXT2, so each row can be
              // linked to its parent.
              sTextFields = "TEXT" + (iLevel - 1).ToString() + ", " + sTextFields;
            }
          }

          // extra layer to obtain description fields, for format with these fields
          string sExtraFields = DisplayContext["ExtraFields"] as string;
          if (!string.IsNullOrEmpty(sExtraFields) && !IsItemFieldList(sExtraFields, false))
          {
            Trace.WriteLine("Invalid extra fields: " + sExtraFields, "WARNING");
            sExtraFields = null;
          }
          if (!string.IsNullOrEmpty(sExtraFields))
          {
            sTextFields = sTextFields + "," + sExtraFields;
          }

          sSql = "SELECT " + sTextFields + " FROM" +
        "\tITEM WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(sTableKey) + " AND" +
        "\tITEMTYPE_KEY = 'TABLECON' AND" +
        "\tITEM_DELETED IS NULL " +
        (bDisabled ? " AND BOL1='1'" : " AND (BOL1 IS NULL OR BOL1='0')") +
        " AND " + sSubject1Field + " IS NOT NULL";

          if (iLevel > 0)
          {
            // NUM1 NULL counts as belonging to any level.
            sSql += " AND (NUM1 = " + iLevel.ToString() + " OR NUM1 IS NULL)";
            if (sForValue.Length > 0) // Modified in 039828 : if (sForValue.Length > 1)
            {
              // At a level, sForValue filters on the parent level's text. At level 0 it matches
              // SUBJECT1 itself. Both are compared in upper case.
              sSql += " AND " + Application.DataConn.UpperWhenNeeded("TEXT" + (iLevel - 1).ToString()) + " = " + Application.DataConn.SqlEncode(sForValue.ToUpper());
            }
            // Without a valid order field, level rows sort on their level text. Level 0 rows then
            // get no ORDER BY.
            if (string.IsNullOrEmpty(sOrderField)) sOrderField = sSubject1Field;
          }
          else if (sForValue.Length > 0) // Modified in 039828 : if(sForValue.Length>1)
          {
            sSql += " AND " + Application.DataConn.UpperWhenNeeded(sSubject1Field) + " = " + Application.DataConn.SqlEncode(sForValue.ToUpper());
          }
          if (!string.IsNullOrEmpty(sOrderField)) sSql += " ORDER BY " + sOrderField;

          // not cached because table could be extended, and use of displayContext (e.g. GetDecisionItemDescription)
          Application.DataConn.SqlQuery(sSql, ds, "TABLEVALUES", DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY);
        }
        catch (Exception e)
        {
          Trace.WriteLine(e);
          return null;
        }
        return ds;
      }

      /// <summary>
      /// Accepts a comma list where each part is one item field, optionally followed by ASC or DESC
      /// when bAllowDirection is set. Given both are item fields, 'SUBJECT1 DESC, TEXT1' passes as
      /// an order, but 'SUBJECT1 DESC' fails as an extra field list. An empty part, such as after a
      /// trailing comma, fails.
      /// </summary>
      private bool IsItemFieldList(string sFields, bool bAllowDirection)
      {
        foreach (string sPart in sFields.Split(','))
        {
          string[] saTokens = sPart.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
          if (saTokens.Length == 0 || saTokens.Length > (bAllowDirection ? 2 : 1)) return false;
          if (!Application.Item.IsItemField(saTokens[0])) return false;
          if (saTokens.Length == 2 && !saTokens[1].ICEquals("ASC") && !saTokens[1].ICEquals("DESC")) return false;
        }
        return true;
      }

      /// <summary>
      /// Removes the tablevalue in the tableValues that are not correct for the type of decision.
      /// </summary>
      /// <param name="dtTableValues"></param>
      /// <param name="diDecisionLinkInstance"></param>
      /// <returns>The adjusted table</returns>
      public DataTable GetValidTableValuesForDecision(DataTable dtTableValues, IGaltaNiaDecisionLinkInstance diDecisionLinkInstance)
      {
        try
        {
          // Rows are removed only when the decision's main item is a folder with a case type.
          // Names are matched exactly against TEXT1, while the TEXT5 value to keep is compared
          // regardless of case. The given table is changed in place and also returned.
          if ((diDecisionLinkInstance != null) && (diDecisionLinkInstance.MainItem is IGaltaNiaFolder))
          {
            IGaltaNiaFolder idiFolder = diDecisionLinkInstance.MainItem as IGaltaNiaFolder;
            if ((idiFolder != null) && (idiFolder.CaseType != null))
            {
              // Define the action names that must NOT be offered.
              List<string> lstActionsToRemove = new List<string>();
              lstActionsToRemove.AddRange(new string[] { "De zaak wordt direct afgehandeld", "De zaak afhandelen", "De zaak wordt geannuleerd", "De zaak annuleren", "Skip", "Cancel" });

              // The action that was selected earlier in the decision (TEXT5) stays available.
              string sItemToKeep = DornenoGlobal.ConvertNullAndTrim(diDecisionLinkInstance.ItemDataRow["TEXT5"]);

              // Get the ROW-object to change.
              List<DataRow> drActionList = new List<DataRow>();
              // Rows are collected first and removed after the loop, since removing them while
              // indexing would shift the remaining rows.
              for (int i = 0; i < dtTableValues.Rows.Count; i++)
              {
                string sTableValueToVerify = DornenoGlobal.ConvertNullAndTrim(dtTableValues.Rows[i]["TEXT1"]);

                // Selected for removal.
                if (lstActionsToRemove.Contains(sTableValueToVerify) &&
                    String.Compare(sItemToKeep, sTableValueToVerify, true) != 0)
                {
                  drActionList.Add(dtTableValues.Rows[i]);
                }
              }

              foreach (DataRow drActionToRemove in drActionList)
              {
                dtTableValues.Rows.Remove(drActionToRemove);
              }
            }
          }
        }
        catch (System.Exception e)
        {
          System.Diagnostics.Trace.WriteLine(e);
        }
        return dtTableValues;
      }
      /// <summary>
      /// A table is multi-level when its TEXT2 (the second level name) is non-empty. The field is
      /// read by query rather than from this object's row.
      /// </summary>
      private bool IsMultiLevelTable(string sTableKey)
      {
        bool bRetval = false;

        if (Application.Item.QueryField("TEXT2", sTableKey).Length > 0)
          bRetval = true;

        return bRetval;
      }

      private DataSet AllUser_UserProfList()
      {
        return AllUser_UserProfList(string.Empty);
      }

      /// <summary>
      /// Defaults treat the call as validation.
      /// </summary>
      private DataSet AllUser_UserProfList(string sFilterValue)
      {
        return AllUser_UserProfList(sFilterValue, true);
      }

      /// <summary>
      /// Builds the applies-to list. A filter starting with # selects only user profiles, any other
      /// filter only users, and no filter both, with profiles first. Profiles show '#'+name and
      /// store it uppercased. Users show the full name and store the uppercased login (TEXT7).
      /// Validation compares exactly, other calls by prefix.
      /// </summary>
      private DataSet AllUser_UserProfList(string sFilterValue, bool bUseForValidate)
      {
        DataSet ds = new DataSet("ITEMS");
        DataTable dt = ds.Tables.Add("ITEM");
        DataRow dr;

        dt.Columns.Add("DISPLAYMEMBER");
        dt.Columns.Add("VALUEMEMBER");
        // fill it
        if ((sFilterValue.Length == 0) || sFilterValue.StartsWith("#"))
        {
          // now get all the userpofilenames
          string sSql = "SELECT USERPROFILE_KEY, PROFILE_NAME FROM USERPROFILE WHERE STRING_KEY IS NULL";
          if (sFilterValue.Length > 0)
          {
            // Substring(1) drops the leading #, so '#adm' filters PROFILE_NAME with 'ADM'.
            string sFilter = sFilterValue.Substring(1);
            if (bUseForValidate)
            {
              sSql += " AND " + Application.DataConn.UpperWhenNeeded("PROFILE_NAME") + " = " + Application.DataConn.SqlEncode(sFilter.ToUpper(),true);
            }
            else
            {
              sSql += " AND " + Application.DataConn.UpperWhenNeeded("PROFILE_NAME") + " LIKE " + Application.DataConn.SqlEncode(Application.DataConn.EncodeLikeCondition(sFilter.ToUpper()) + "%", true);
            }
          }
          sSql += " ORDER BY " + Application.DataConn.UpperWhenNeeded("PROFILE_NAME");
          DataSet dsProfiles = new DataSet("DSITEMPROFS");
          Application.DataConn.SqlQuery(sSql, dsProfiles, "ITEM");

          // construct result
          if (dsProfiles.Tables.Count > 0)
          {
            foreach (DataRow drProfile in dsProfiles.Tables[0].Select())
            {
              dr = dt.NewRow();
              dr["DISPLAYMEMBER"] = "#" + DornenoGlobal.ConvertNullAndTrim(drProfile["PROFILE_NAME"]);
              dr["VALUEMEMBER"] = "#" + DornenoGlobal.ConvertNullAndTrim(drProfile["PROFILE_NAME"]).ToUpper();
              dt.Rows.Add(dr);
            }
          }
        }

        if ((sFilterValue.Length == 0) || (!sFilterValue.StartsWith("#")))
        {
          string sSql = "SELECT ITEM_KEY, TEXT7, FIRSTNAME, SURNAME, PREFIX, BOL6 FROM ITEM WHERE IT_PARENT_KEY = 'USERMENU'";
          sSql += " AND ITEMTYPE_KEY='USRINFO' AND ITEM_DELETED IS NULL";
          if (!bUseForValidate)
          {
            sSql += " AND (BOL6 <> '1' OR BOL6 IS NULL)";
          }
          // Users with the surname 'Demo User' are left out. Users without a surname are kept only
          // when they have a first name.
          sSql += " AND (SURNAME <> 'Demo User' OR (SURNAME IS NULL AND FIRSTNAME IS NOT NULL))";
          
          string sOrderField = Application.Config.UserSortOrder;
        
          if (sFilterValue.Length > 0)
          {
            if (bUseForValidate)
            {
              // In validation the whole filter must equal the login in TEXT7, compared in upper
              // case.
              sSql += " AND " + Application.DataConn.UpperWhenNeeded("TEXT7") + " = " + Application.DataConn.SqlEncode(sFilterValue.ToUpper(),true);
            }
            else
            {
              // In list mode only the first character goes into SQL, on the sort field. The full
              // prefix is checked in the loop against the built full name, so 'smi' queries names
              // starting with 'S' and keeps those whose full name starts with 'SMI'.
              sSql += " AND " + Application.DataConn.UpperWhenNeeded(sOrderField) + " LIKE " + Application.DataConn.SqlEncode(Application.DataConn.EncodeLikeCondition(sFilterValue.Substring(0, 1).ToUpper()) + "%",true);
            }
          }
          sSql += " ORDER BY " + Application.DataConn.UpperWhenNeeded(sOrderField);

          DataSet dsUsers = new DataSet("DSUSERS");
          Application.DataConn.SqlQuery(sSql, dsUsers, "DSUSERS", DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY);

          if (dsUsers.Tables.Count > 0)
          {
            foreach (DataRow drUser in dsUsers.Tables[0].Select())
            {
              string sFullName = DornenoUser.GetFullNameFromDataRow(Application, drUser, sOrderField);
              // PD 11677: use filter against database instead of this for-loop, but need to return sorting on nam
              // otherwise too may results would have to be processed
              if (bUseForValidate || sFilterValue.Length == 0 || sFullName.ToUpper().StartsWith(sFilterValue.ToUpper()))
              {
                string value = DornenoGlobal.ConvertNullAndTrim(drUser["TEXT7"]).ToUpper();
                dr = dt.NewRow();
                // In TVS_DWL style the shown text becomes the login, the separator and the full
                // name in brackets.
                if (CurrentTableValueStyle == GaltaNiaTable.TableValueStyle.TVS_DWL_WITH_ITKEY_AND_TV)
                {
                  // also get full name, needed for documents column
                  sFullName = AppendDisplayMemberToTableValue(value, sFullName);
                }
                dr["DISPLAYMEMBER"] = sFullName;
                dr["VALUEMEMBER"] = value;
                dt.Rows.Add(dr);
              }
            }
          }
        }
        return ds;
      }


      /// <summary>
      /// Returns TEXT1 of the enabled value whose SUBJECT1 equals the argument.
      /// </summary>
      public string LookupTableValue(string sSubject1)
      {
        return LookupTableValue(sSubject1, "SUBJECT1", "TEXT1");
      }

      /// <summary>
      /// Returns sValueColumn of the first live, enabled value of this table whose sKeyColumn
      /// equals sValue. Both column names go into the SQL as given, so they must be ITEM column
      /// names.
      /// </summary>
      public string LookupTableValue(string sValue, string sKeyColumn, string sValueColumn)
      {
        string sSql = "SELECT " + sValueColumn +" FROM ITEM WHERE IT_PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY='TABLECON' AND " + sKeyColumn + "=" + Application.DataConn.SqlEncode(sValue) + " AND ITEM_DELETED IS NULL AND (BOL1 IS NULL OR BOL1='0')";
        return Application.DataConn.SqlFirstString(sSql,DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY);
      }

      /// <summary>
      /// Creates a TABLECON child under this table's key with SUBJECT1, TEXT1 and BOL1 ('1' for
      /// disabled, '0' for enabled), then commits. NUM1 and level texts are not set. False when
      /// creation fails or throws.
      /// </summary>
      public bool AddTableValue(string sSubject1, string sText1, bool bDisabled = false)
      {
        try
        {
          GaltaNia.GaltaNiaGeneral diValue = new GaltaNiaGeneral(string.Empty, Application);
          if (diValue.NewItem(ItemKey, "TABLECON"))
          {
            diValue.ItemDataRow["SUBJECT1"] = sSubject1;
            diValue.ItemDataRow["TEXT1"] = sText1;
            diValue.ItemDataRow["BOL1"] = bDisabled ? "1" : "0";
            diValue.Commit();
            return true;
          }
        }
        catch (Exception e)
        {
          Trace.Write(e);
        }
        return false;
      }

      /// <summary>
      /// Level texts are written from TEXT1 upward, so {'A','B'} fills TEXT1 'A' and TEXT2 'B'.
      /// NUM1 is not set here.
      /// </summary>
      public bool AddMultiLevelTableValue(string sSubject1, string[] saValues)
      {
        try
        {
          GaltaNia.GaltaNiaGeneral diValue = new GaltaNiaGeneral(string.Empty, Application);
          if (diValue.NewItem(ItemKey, "TABLECON"))
          {
            diValue.ItemDataRow["SUBJECT1"] = sSubject1;

            for (int i = 0; i < saValues.Length; i++)
            {
              diValue.ItemDataRow["TEXT" + (i + 1).ToString()] = saValues[i];
            }

            diValue.Commit();
            return true;
          }
        }
        catch (Exception e)
        {
          Trace.Write(e);
        }
        return false;
      }

      /// <summary>
      /// Returns ready SQL for the three ACT tables, with descriptions from DORNENO_STRING in the
      /// user's language, plus an index hint and table type TABLECON. Other keys give empty SQL,
      /// NONE and an empty type. ACTSTATUSTBL reads its children through ITEMREL and returns the
      /// description as both SUBJECT1 and TEXT1.
      /// </summary>
      private string GetLanguageSpecificSql(string sTableKey, out DornenoApp.Db.Index idxHint, out string sTableType)
      {
        string sSql = string.Empty;
        sTableType = string.Empty;
        idxHint = DornenoApp.Db.Index.NONE;

        try
        {
          switch (sTableKey.ToUpper())
          {
            case "ACTSTATUSTBL":
              sSql = "SELECT I.ITEM_KEY, D.DESCRIPTION AS SUBJECT1, D.DESCRIPTION AS TEXT1 FROM ITEMREL R, ITEM I, DORNENO_STRING D WHERE R.PARENT_KEY=";
              sSql += Application.DataConn.SqlEncode(sTableKey);
              sSql += " AND R.CHILD_TYPE='TABLECON' AND R.CHILD_KEY=I.ITEM_KEY AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
              sSql += " AND D.STRING_KEY = I.STRING_KEY AND D.LANGUAGE_CODE = " + Application.DataConn.SqlEncode(Application.User.Language);
              sSql += " ORDER BY " + Application.DataConn.UpperWhenNeeded("D.DESCRIPTION");
              idxHint = DornenoApp.Db.Index.ITEMREL_PARENT;
              sTableType = "TABLECON";
              break;
            case "ACTDUEDATETBL":
            case "ACTWORKFLOWTBL":
              // These two keep SUBJECT1 as the stored value, return the translation as TEXT1, and
              // include the disabled flag under the alias OBSOLETE.
              sSql = "SELECT I.ITEM_KEY, I.SUBJECT1,  D.DESCRIPTION AS TEXT1, I.BOL1 AS OBSOLETE FROM ITEM I, DORNENO_STRING D ";
              sSql += "WHERE I.STRING_KEY = D.STRING_KEY AND D.LANGUAGE_CODE = " + Application.DataConn.SqlEncode(Application.User.Language);
              sSql += "AND I.IT_PARENT_KEY =" + Application.DataConn.SqlEncode(sTableKey);
              sSql += " AND I.ITEMTYPE_KEY='TABLECON' AND I.ITEM_DELETED IS NULL ORDER BY I.SUBJECT1,D.DESCRIPTION ";
              idxHint = DornenoApp.Db.Index.TABLECON_IT_PARENT_ITTYPEKEY;
              sTableType = "TABLECON";
              break;
            default:
              break;
          }
        }
        catch
        {
          // not all tables exist in all applications, as long as an error is raised when the int value is used everything is ok
        }

        return sSql;
      }

      /// <summary>
      /// Returns VALUEMEMBER of the first row of the GetTableValues list (no prefix, not
      /// validation, so disabled values are hidden). Empty when there are no rows or on any error.
      /// </summary>
      public string GetFirstTableValue(string sTableKey, string sChildType)
      {
        string sValue = string.Empty;
        try
        {
          DataSet ds = GetTableValues(sTableKey, sChildType, string.Empty, false, 0, null,string.Empty,false);
          if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
          {
            sValue = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[0]["VALUEMEMBER"]);
          }
        }
        catch
        { }
        return sValue;
      }
      /// <summary>
      /// For a level, returns 'ITEM_KEY|TEXTn' of the first enabled value, sorted on TEXTn, that
      /// shares the upper-level texts of the item sPreviousTableValueKey, or empty. The query uses
      /// this object's own Filter, OrderBy, FieldList and TableLevel, which stay changed
      /// afterwards. Plugin tables query a plugin container instead.
      /// </summary>
      public string GetFirstTableValue(string sTableKey, string sChildType, string sPreviousTableValueKey, int iCurrentLevel)
      {
        string sData = string.Empty;
        try
        {
          Filter.ClearFilter();
          string sField = "TEXT" + iCurrentLevel.ToString();
          // Only enabled values with a non-empty text at this level qualify. For level 2 under a
          // value with TEXT1 'A', TEXT1 = 'A' in upper case is added.
          string sExtraWhere = Application.DataConn.UpperWhenNeeded(sField) + " IS NOT NULL AND (BOL1 = '0' OR BOL1 IS NULL)";
          Hashtable htLevel = GetPrevTableValues(sTableKey, iCurrentLevel, sPreviousTableValueKey);
          if (htLevel != null)
          {
            string sTextField;
            for (int i = 1; i < iCurrentLevel; i++)
            {
              sTextField = "TEXT" + i.ToString();
              if (sExtraWhere.Length > 0)
              {
                sExtraWhere += " AND ";
              }
              sExtraWhere += Application.DataConn.UpperWhenNeeded(sTextField) + " = " + Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(htLevel[i]).ToUpper());
            }
          }
          string sValueFields = "ITEM_KEY, TEXT" + iCurrentLevel.ToString();

          if (!Application.UsePluginType(sTableKey))
          {
            Filter.FilterSql = sExtraWhere;
            OrderBy = sField;
            if ((TableLevel == 0) && iCurrentLevel > 0)
            {
              // send this workaround from front-end to back-end, because setting it directly doesn't work on front-end
              DisplayContext["GetFirstTableValue"] = true;
            }
            TableLevel = iCurrentLevel;
            FieldList = sValueFields;
            // The first row of the ordered result is the one returned.
            SetItemFromParent("TABLECON", 0, 1);
            if (ItemDataSet.Tables.Count > 0 && ItemDataSet.Tables[0].Rows.Count > 0)
            {
              sData = DornenoGlobal.ConvertNullAndTrim(ItemDataSet.Tables[0].Rows[0]["ITEM_KEY"]) + "|" +
                          DornenoGlobal.ConvertNullAndTrim(ItemDataSet.Tables[0].Rows[0]["TEXT" + iCurrentLevel.ToString()]);
            }
          }
          else
          {
            IGaltaNiaContainer idiContainer = DornenoDoc.DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(sTableKey, typeof(IGaltaNiaContainer), Application) as IGaltaNiaContainer;
            idiContainer.Filter.FilterSql = sExtraWhere;
            idiContainer.TableLevel = iCurrentLevel;
            idiContainer.SetItemFromParent("TABLECON", 0, 1);

            idiContainer.FieldList = sValueFields;
            if (idiContainer.ItemDataSet.Tables.Count > 0 && idiContainer.ItemDataSet.Tables[0].Rows.Count > 0)
            {
              sData = DornenoGlobal.ConvertNullAndTrim(idiContainer.ItemDataSet.Tables[0].Rows[0]["ITEM_KEY"]) + "|" +
                        DornenoGlobal.ConvertNullAndTrim(idiContainer.ItemDataSet.Tables[0].Rows[0]["TEXT" + iCurrentLevel.ToString()]);
            }
          }
        }
        catch
        { }
        return sData;
      }

		public override string SqlFieldList(DornenoProfile.ProfileType ptProfileType, string sTablePrefix, string sItemType, bool bDistinctItemKey)
		{
			try
			{
				if(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT2"]).Length==0)
				{
					return base.SqlFieldList(ptProfileType, sTablePrefix, sItemType, bDistinctItemKey);
				}
				if(sTablePrefix.Length>0)
				{
					sTablePrefix += ".";
				}
				string sFields = string.Empty;
				DornenoGlobal.AddFieldToFieldList(ref sFields, sTablePrefix + "ITEM_KEY");
							
				string sField;
				for(int i = 1; i<20;i++)
				{
					sField = "TEXT" + i.ToString();
					if(!Application.Item.IsItemField(sField)) break;
					if(DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sField]).Length <= 0) break;
					DornenoGlobal.AddFieldToFieldList(ref sFields, sField);
				}
				return sFields;
			}
			catch(Exception e)
			{
				Trace.Write(e);
			}
			return string.Empty;
		}

		/// <summary>
		/// Finds the key of the first value of this table whose TEXTn equals sCurrentValue and
		/// whose upper levels equal those of the item sPreviousTableValueKey. A plugin table is
		/// searched through its plugin container.
		/// </summary>
		public string FindTableValueKey(string sPreviousTableValueKey, int iCurrentLevel, string sCurrentValue)
		{
			try
			{
				IGaltaNiaContainer iContainer;
				Hashtable htLevel = GetPrevTableValues(ItemKey, iCurrentLevel, sPreviousTableValueKey);
				if(Application.UsePluginType(ItemKey))
				{
					iContainer = DornenoDoc.DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(ItemKey, typeof(IGaltaNiaContainer), Application) as IGaltaNiaContainer;
				}
				else
				{
					iContainer = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(ItemKey, Application, "CONTAINER") as IGaltaNiaContainer;
				}

				if(htLevel != null)
				{
					for(int i = 1; i < iCurrentLevel; i++)
					{
						if(htLevel[i] != null)
						{
							string sTextField = "TEXT" + i.ToString();
							// Upper-level texts are compared as given, without upper-casing.
							iContainer.Filter.AddFilter(sTextField, "=" + Application.DataConn.SqlEncode(htLevel[i]));
						}
					}
				}
				// A level below 1 gives an empty result with a warning, after the filters are set
				// but before any query.
				if(iCurrentLevel < 1)
				{
					Trace.WriteLine("Invalid table level " + iCurrentLevel.ToString(), "WARNING");
					return string.Empty;
				}
				iContainer.Filter.AddFilter("TEXT" + iCurrentLevel.ToString(), "=" + Application.DataConn.SqlEncode(sCurrentValue));
				iContainer.OrderBy = "TEXT" + iCurrentLevel.ToString();
				// Only ITEM_KEY of the first row is read from the result.
				iContainer.KeysOnly = true;
				iContainer.SetItemFromParent("TABLECON", 0, 1);
				if(iContainer.ItemDataSet.Tables.Count > 0 && iContainer.ItemDataSet.Tables[0].Rows.Count > 0)
				{
					return DornenoGlobal.ConvertNullAndTrim(iContainer.ItemDataSet.Tables[0].Rows[0]["ITEM_KEY"]);
				}
			}
			catch(Exception e)
			{
				Trace.Write(e);
			}
			return string.Empty;
		}

		/// <summary>
		/// For a level above 1 and a selected value key, maps level numbers 1..n-1 to that value's
		/// non-empty TEXT texts: level 3 with TEXT1 'A' and TEXT2 'B' gives {1:'A', 2:'B'}. Null
		/// for level 1 or less, a blank key, a missing row or an error. The keys are boxed ints,
		/// which the ContainsKey(i) lookups in GetTableValues match.
		/// </summary>
		public Hashtable GetPrevTableValues(string sTableKey, int iCurrentTableLevel, string sSelectedTableValue)
		{
			try
			{
				Hashtable htTableValues = null;

				if(iCurrentTableLevel > 1 && sSelectedTableValue.Length>0)
				{
					DataRow drTableValue = null;
					if(!Application.UsePluginType(sTableKey))
					{
						IGaltaNia diTableValue = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSelectedTableValue, Application, "TABLECON");
						drTableValue = diTableValue.ItemDataRow;
					}
					else
					{
						IGaltaNiaContainer iContainer = DornenoDoc.DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(sTableKey, typeof(IGaltaNiaContainer), Application) as IGaltaNiaContainer;
						iContainer.Filter.FilterSql = "ITEM_KEY = " + Application.DataConn.SqlEncode(sSelectedTableValue);
						iContainer.SetItemFromParent("TABLECON", 0, 1);
						if(iContainer.ItemDataSet.Tables.Count>0 && iContainer.ItemDataSet.Tables[0].Rows.Count>0)
						{
							drTableValue = iContainer.ItemDataSet.Tables[0].Rows[0];
						}
					}
					if(drTableValue != null)
					{
						string sTextField;
						htTableValues = new Hashtable(iCurrentTableLevel-1);
						for(int i = 1; i < iCurrentTableLevel; i++)
						{
							sTextField = "TEXT" + i.ToString();
							string sValue = DornenoGlobal.ConvertNullAndTrim(drTableValue[sTextField]);
							if(sValue.Length>0)
							{
								htTableValues.Add(i, sValue);
							}
						}
					}
					return htTableValues;
				}
			}
			catch(Exception e)
			{
				Trace.Write(e);
			}
			return null;
		}

		/// <summary>
		/// Builds layout rows from the pipe-separated OVERVIEWLAYOUTTYPES string: entry typeNum-1
		/// names type typeNum, from MinLayoutType to MaxLayoutType. A numeric sCheckValue keeps
		/// only that type, other text keeps entries starting with it, and null or empty keeps all.
		/// With a main item whose NUM2 is 0 or more, only the three PDF layouts and the type equal
		/// to NUM2 remain.
		/// </summary>
		private void GetOverviewTypeValues(DataSet ds, string sCheckValue, IGaltaNia diMainItem)
		{
			try
			{
				ds.Tables.Clear();
				DataTable dt = ds.Tables.Add("ITEM");
				dt.Columns.Add("DISPLAYMEMBER");
				dt.Columns.Add("VALUEMEMBER");

				string[] sValues = Application.LoadString("OVERVIEWLAYOUTTYPES").Split('|');
				string sValue = string.Empty;
				DornenoLayoutType eCurrentTypeNum = DornenoLayoutType.MinLayoutType;

				for(int typeNum = (Int32)DornenoLayoutType.MinLayoutType; typeNum <= (Int32)DornenoLayoutType.MaxLayoutType; typeNum++)
				{
					sValue = sValues[typeNum - 1];
					// A check value such as '3' is taken as type number 3 rather than as a prefix.
					int iCheckValue = DornenoGlobal.ConvertNullToInt32(sCheckValue);
					bool bOK = true;
					if(iCheckValue > 0)
					{
						bOK = typeNum == iCheckValue;
					}
					else if(sCheckValue != null && sCheckValue.Length > 0)
					{
						bOK = sValue.ToUpper().StartsWith(sCheckValue.ToUpper());
					}
					if(bOK && sValue.Length>0)
					{
						// bIsL3PDFLayout serves as the include flag for this entry, whatever its
						// name. An entry 'Name:EMAIL' is shown as 'Name', and only while e-mail is
						// enabled.
						bool bIsL3PDFLayout = true;
						string[] saPDFValue = sValue.Split(':');
						if(saPDFValue.Length==2)
						{
							sValue = DornenoGlobal.ConvertNullAndTrim(saPDFValue[1]);
							switch (sValue.ToUpper())
							{
								case "EMAIL":
									bIsL3PDFLayout = Application.Config.EmailEnabled;
									break;
							}
						}
						sValue = DornenoGlobal.ConvertNullAndTrim(saPDFValue[0]);
						if(bIsL3PDFLayout && (diMainItem != null) && (diMainItem.ItemDataRow != null))
						{
							// 083770, 083895
							int iLayoutDocumentType = -1;
							iLayoutDocumentType = DornenoGlobal.ConvertNullToInt32(diMainItem.ItemDataRow["NUM2"]);
							if (iLayoutDocumentType >= 0)
							{
								eCurrentTypeNum = (DornenoLayoutType)typeNum;
								bIsL3PDFLayout = eCurrentTypeNum == DornenoLayoutType.PDF_LAYOUT || 
													eCurrentTypeNum == DornenoLayoutType.PDF_L3_LAYOUT || 
													eCurrentTypeNum == DornenoLayoutType.PDF_PL_LAYOUT ||
													(int)eCurrentTypeNum == iLayoutDocumentType;
							}
						}
						if(bIsL3PDFLayout)
						{
							DataRow drNew = dt.NewRow();
							drNew["DISPLAYMEMBER"] = sValue;
							// The stored value is the type number, such as 3.
							drNew["VALUEMEMBER"] = typeNum;
							dt.Rows.Add(drNew);
						}
					}
				}
				ds.AcceptChanges();
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}
		}

		/// <summary>
		/// Loads ITEMPROFILE rows already aliased as VALUEMEMBER and DISPLAYMEMBER: workflow link
		/// instance profiles when workflow is used, activity profiles otherwise. sCheckValue
		/// matches the key exactly when it is a profile key, or else as a name prefix.
		/// </summary>
		private void GetActionProfiles(DataSet ds, string sCheckValue, bool bCheckValueIsProfileKey)
		{
			ds.DataSetName = "ITEMS";
			ds.Tables.Add("ITEM");

			string sSql = "SELECT ITEMPROFILE_KEY AS VALUEMEMBER, PROFILE_NAME AS DISPLAYMEMBER FROM ITEMPROFILE";
			if (Application.Config.UseWorkflow)
			{
				sSql += " WHERE ITEMTYPE_KEY='WORKFLOWLINKINSTANCE'";

			}
			else
			{
				sSql += " WHERE ITEMTYPE_KEY='ACTIVITY'";
			}
			if (sCheckValue != null && sCheckValue.Length > 0)
			{
				if (bCheckValueIsProfileKey)
				{
					sSql += " AND ITEMPROFILE_KEY =" + Application.DataConn.SqlEncode(sCheckValue);
				}
				else
				{
					sSql += " AND PROFILE_NAME LIKE " + Application.DataConn.SqlEncode(sCheckValue + "%");
				}
			}
			sSql += " ORDER BY PROFILE_NAME";
			Application.DataConn.SqlQuery(sSql, ds, "ITEM", DornenoApp.Db.Index.ITEMPROFILE_ITEMTYPEKEY);
		}

		/// <summary>
		/// Turns stored value text into shown text. Empty gives empty and level fields come back
		/// unchanged. Status marks and applies-to values are translated, and document templates
		/// give their name; a value with a '.' after its first character is looked up as a template
		/// file. Otherwise each part is mapped by GetTableDescriptionForValue. On error the input
		/// is returned.
		/// </summary>
		public string TableValuesToDescriptions(string sCurrentValue, DornenoField df, string sLanguage)
		{
			string sValueOut = sCurrentValue;
			try
			{
				if(sCurrentValue == null || sCurrentValue.Length == 0)
				{
					return string.Empty;
				}
				if(df.TableLevel > 0)
				{
					// just return, no language format for xml data
					return sCurrentValue;
				}
				if(string.Compare(df.Field, "MARK", true) == 0 && string.Compare(df.TableKey, "ACTSTATUSTBL", true) == 0)
				{
					// Workflow status marks are translated into sLanguage.
					return (Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(sCurrentValue), sLanguage));
				}
				if(string.Compare(df.Field, "ITEM_APPLIES_TO") == 0)
				{
					return Application.User.TranslateItemAppliesToValue(sCurrentValue);
				}
				if(string.Compare(df.TableKey, "DOCUMENTTEMPLATE", true) == 0)
				{
					IGaltaNiaTemplate diTemplate = (sCurrentValue.IndexOf('.') > 0 ? GaltaNiaTemplate.GetItemFromTemplate(sCurrentValue, Application, "DOCUMENTTEMPLATE") : new GaltaNiaTemplate(sCurrentValue, Application));
					if (diTemplate != null)
					{
						return diTemplate.TemplateName;
					}
					return sCurrentValue;
				}
				string[] sValues;
				
				if(df.MaxOneTableValue)
				{
					sValues = new string[]{sCurrentValue};
				}
				else
				{
					// Multi-value fields hold parts separated by ';'. Each part is mapped on its
					// own and the results are joined again with ';'.
					sValues = sCurrentValue.Split(new char[]{';'});
				}

				if(sValues != null && sValues.Length > 0)
				{
					sValueOut = string.Empty;
					foreach(string sValueIn in sValues)
					{
						DornenoGlobal.AddStringToList(ref sValueOut, GetTableDescriptionForValue(sValueIn, df), ";");
					}
				}
			}
			catch(Exception e)
			{
				Trace.Write(e);
			}
			return sValueOut;
		}
		/// <summary>
		/// Mirror of TableValuesToDescriptions for entered text. Each part is mapped by
		/// GetTableValueForDescription, and a part without a match is kept as entered.
		/// </summary>
		public string TableDescriptionsToValues(string sEnteredValue, DornenoField df)
		{
			string sValueOut = sEnteredValue;
			try
			{
				if(sEnteredValue == null || sEnteredValue.Length == 0)
				{
					return string.Empty;
				}
				if(df.TableLevel > 0)
				{
					return sEnteredValue;
				}
				if(string.Compare(df.Field, "MARK", true) == 0 && string.Compare(df.TableKey, "ACTSTATUSTBL", true) == 0)
				{
					// Use the Dutch langauge to be able to compare the descriptions against the new values.
					return (Application.WorkFlow.TranslateStatus(DornenoGlobal.ConvertNullAndTrim(sEnteredValue), "NL"));
				}
				if(string.Compare(df.Field, "ITEM_APPLIES_TO") == 0)
				{
					return Application.User.NormalizeItemAppliesToValue(sEnteredValue);
				}
				if(string.Compare(df.TableKey, "DOCUMENTTEMPLATE", true) == 0)
				{
					IGaltaNiaTemplate diTemplate = GaltaNiaTemplate.GetItemFromTemplateDescription(sEnteredValue, string.Empty, Application);
					return (diTemplate != null ? diTemplate.ItemKey : sEnteredValue);
				}
				string[] sValues;
				
				if(df.MaxOneTableValue)
				{
					sValues = new string[]{sEnteredValue};
				}
				else
				{
					sValues = sEnteredValue.Split(new char[]{';'});
				}

				if(sValues != null && sValues.Length > 0)
				{
					sValueOut = string.Empty;
					foreach(string sValueIn in sValues)
					{
						DornenoGlobal.AddStringToList(ref sValueOut, GetTableValueForDescription(sValueIn, df), ";");
					}
				}
			}
			catch(Exception e)
			{
				Trace.Write(e);
			}
			return sValueOut;
		}
		/// <summary>
		/// Finds the stored value for entered text. Unless value and text are the same for this
		/// table type, values are listed with the text as a description prefix in validation and
		/// large-table mode, which skips the cache. The first row whose shown text matches up to
		/// df.UsedLen through CompareUptoLength gives VALUEMEMBER. No match or an error returns the
		/// input.
		/// </summary>
		private string GetTableValueForDescription(string sDescription, DornenoField df)
		{
			string sValue = string.Empty;
			try
			{
				if(sDescription != null && sDescription.Length > 0)
				{
					TableLevel = df.TableLevel;

					string sTableType = string.Empty;
					string sContainerChildType = string.Empty;
					GetTableType(df.TableKey, ref sContainerChildType, "TABLECON", ref sTableType);
					if(!TableValuesAndDescriptionsAreIdentical(df.TableKey, sTableType, TableLevel))
					{
						DataSet ds = GetTableValues(ItemKey, "TABLECON", sDescription, true, m_iCurrentLevel, null, string.Empty, true, true, true, "");
						if(ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
						{
							string sDisplayMember = string.Empty;
							// With descriptions shown, only the part before the separator is
							// compared: 'Red'+sep+'R' is compared as 'Red', which gives stored
							// value 'R'. Single-line fields compare only the first line.
							bool bHasPrefix = ShowTableValueDescription;
							foreach(DataRow dr in ds.Tables[0].Rows)
							{
								sDisplayMember = DornenoGlobal.ConvertNullAndTrim(dr["DISPLAYMEMBER"]);
								if(bHasPrefix && sDisplayMember.IndexOf(DisplayMemberSeparator) >= 0)
								{
									sDisplayMember = sDisplayMember.Substring(0, sDisplayMember.IndexOf(DisplayMemberSeparator));
								}
								if(!df.IsMultiLine)
								{
									sDisplayMember = DornenoField.GetValueFirstLine(sDisplayMember);
								}
								if (DornenoGlobal.CompareUptoLength(sDescription, sDisplayMember, df.UsedLen, true) == 0)
								{
									sValue = DornenoGlobal.ConvertNullAndTrim(dr["VALUEMEMBER"]);
									break;
								}
							}
						}
					}
				}
			}
			catch
			{ }
			if(sValue == null || sValue.Length==0)
			{
				sValue = sDescription;
			}
			return sValue;
		}
		/// <summary>
		/// Lists values with sValue as prefix, then finds the row whose stored value equals sValue,
		/// numerically for numeric fields. Its shown text is returned, and when the text has
		/// separator parts, the first part that differs from the value regardless of case. Example:
		/// stored 'R' shown as 'R'+sep+'Red' gives 'Red'. No match returns the input.
		/// </summary>
		private string GetTableDescriptionForValue(string sValue, DornenoField df)
		{
			string sDescription = string.Empty;
			try
			{
				TableLevel = df.TableLevel;
				DataSet ds = GetTableValues(ItemKey, "TABLECON", sValue, false, m_iCurrentLevel, null, string.Empty, true);
				if(ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
				{
					string sItemValue = string.Empty;
					bool bFound = false;
					foreach(DataRow dr in ds.Tables[0].Rows)
					{
						sItemValue = DornenoGlobal.ConvertNullAndTrim(dr["VALUEMEMBER"]); 
						// Numeric fields compare both sides as numbers, and other fields compare
						// as ordinal, case-sensitive text.
						if(DornenoApp.App.ItemFieldType(df.Field) == DornenoApp.App.FieldType.FT_NUMERICAL)
						{
							bFound = (DornenoGlobal.ConvertStrToNum(sValue) == DornenoGlobal.ConvertStrToNum(sItemValue));
						}
						else
						{
							bFound = (string.Compare(sValue, sItemValue) == 0);
						}
						if(bFound)
						{
							sDescription = DornenoGlobal.ConvertNullAndTrim(dr["DISPLAYMEMBER"]);
							if(sDescription.IndexOf(DisplayMemberSeparator) >= 0)
							{
								string[] sArray = sDescription.Split(DisplayMemberSeparator);
								foreach(string sDecription in sArray)
								{
									if(string.Compare(sDecription, sItemValue, true) != 0)
									{
										sDescription = sDecription;
										break;
									}
								}
							}
							break;
						}
					}
				}
			}
			catch
			{ }
			if(sDescription == null || sDescription.Length == 0)
			{
				sDescription = sValue;
			}
			return sDescription;
		}

		/// <summary>
		/// Loads a folder's tabs through GaltaNiaFolderTab and drops the first row when its
		/// VALUEMEMBER is NONE in any case. ds is replaced, so it is passed by ref.
		/// </summary>
		private void GetFolderTabs(ref DataSet ds, string sFolderKey, string sStartsWith)
		{
			try
			{
				GaltaNiaFolderTab diTab = new GaltaNiaFolderTab(sFolderKey, Application);
				ds = diTab.GetFolderTabs(diTab.ItemKey, sStartsWith);
				if(ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count>0)
				{
					if(string.Compare(DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[0]["VALUEMEMBER"]), "NONE", true) == 0)
					{
						ds.Tables[0].Rows.Remove(ds.Tables[0].Rows[0]);
					}
					ds.AcceptChanges();
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}
		}
		// PD 20010: was function object for ITEM_ROLE in DornenoUserInformation
		private void AllUserRoleList(string sFilterValue, DataSet oDataSet)
		{
			try
			{
				DataSet resultDS = DornenoUserRole.GetUserRolesWithUsers(Application);              
        DataSet dsUserRoleData = FilterUserRoles(resultDS, sFilterValue);
				if (dsUserRoleData != null && (dsUserRoleData.Tables[0].Rows.Count > 0))
        {
          if (!oDataSet.Tables[0].Columns.Contains("ISUSERROLE")) oDataSet.Tables[0].Columns.Add("ISUSERROLE", typeof(bool));  // GIV 44130: used in GetTableValues
          if (!oDataSet.Tables[0].Columns.Contains("SUBJECT1")) oDataSet.Tables[0].Columns.Add("SUBJECT1", typeof(string));     // GIV 44130: used in GetTableValues
					foreach (DataRow foundRow in dsUserRoleData.Tables[0].Rows)
					{
            DataRow oItemRow = oDataSet.Tables[0].NewRow();
            oItemRow["SUBJECT1"] = DornenoGlobal.ConvertNullAndTrim(foundRow["SUBJECT1"]);
            oItemRow["ISUSERROLE"] = true;
            oDataSet.Tables[0].Rows.Add(oItemRow);
					} // end foreach
				} // end if
			}
			catch(Exception e)
			{
				Trace.WriteLine(e);
			}
			return;
		} // end Function AllUserRoleList
    /// <summary>
    /// filters the given userroles by filtervalue and returns new dataset
    /// </summary>
    /// <param name="dsUserRole"></param>
    /// <param name="sFilterValue"></param>
    /// <returns></returns>
    private DataSet FilterUserRoles(DataSet dsUserRole, string sFilterValue)
    {
      DataSet result = null;
      try
      {
        // Characters special in DataView filters ([, ], *, %) are bracketed and quotes doubled, so
        // the text is matched literally as a substring of SUBJECT1: 'a*b' becomes LIKE '%a[*]b%'.
        // An empty filter returns the given DataSet itself.
        if (!string.IsNullOrEmpty(sFilterValue) && dsUserRole != null && dsUserRole.Tables.Count > 0 && dsUserRole.Tables[0].Rows.Count > 0)
        {
          StringBuilder sbFilter = new StringBuilder();
          foreach (char c in sFilterValue)
          {
            if (c == '[' || c == ']' || c == '*' || c == '%') sbFilter.Append('[').Append(c).Append(']');
            else if (c == '\'') sbFilter.Append("''");
            else sbFilter.Append(c);
          }
          result = new DataSet("ITEM");
          using (DataView dv = new DataView(dsUserRole.Tables[0], "SUBJECT1 LIKE '%" + sbFilter.ToString() + "%'", string.Empty, DataViewRowState.CurrentRows))
          {
            result.Tables.Add(dv.ToTable());
          }
        }
        else
        {
          result = dsUserRole;
        }
      }
      catch(Exception e)
      {
        Trace.WriteLine(e);
      }
      return result;
    }
  } // class OGaltaNiaTable
}// namespace Dorneno.GaltaNias

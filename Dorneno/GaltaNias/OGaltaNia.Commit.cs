/*
 * Writes an item's pending DataRow changes back to the ITEM table and then runs the follow-up work
 * that a save needs. Commit is the entry point. It recalculates macros, fills a missing creation
 * time and decides whether child records must be reindexed. It then asks GetUpdateSQL for an
 * UPDATE statement, which in turn relies on ChangedItemFields to compare each column's original
 * and current versions. When a write happens, the row's changes are accepted and auditing, index
 * writing, ITEMREL sequence sync, workflow linking and signing-cache resets follow, so every read
 * of DataRowVersion.Original must come before AcceptChanges. CacheReset runs at the end of Commit
 * whether or not an UPDATE was issued, and many methods here only send caught exceptions to Trace.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Web.Caching;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm;
using Dorneno.DornenoDoc.Orm.Model;
using Dorneno.GaltaNia;
using Dorneno.DornenoDoc.PerformanceCounters;
using Dorneno.DornenoApp.Db;
using static Dorneno.DornenoApp.WorkFlow;
using Dorneno.DornenoDoc.Ztc;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// Loads the ORM entity for ItemKey on first access and keeps it in m_ItemUsingORM, so
        /// later reads and later Commits in the LocalDateStorage path work on the same entity
        /// instance.
        /// </summary>
        private Dorneno.DornenoDoc.Orm.Model.Item ItemUsingORM
        {
            get
            {
                if (null == m_ItemUsingORM)
                {
                    m_ItemUsingORM = m_App.DataConn.Orm.Item.GetById(ItemKey, false, false);
                    // Marking the entity mutable happens only on that first load, because later
                    // reads return the cached instance directly.
                    m_App.DataConn.Orm.Item.SetMutable(m_ItemUsingORM);
                }
                return m_ItemUsingORM;
            }
        }

        /// <summary>
        /// Builds a statement of the form "UPDATE ITEM SET F1 = v1, F2 = v2 WHERE ITEM_KEY = key"
        /// from the fields ChangedItemFields reports, and returns an empty string when nothing
        /// changed or an exception was caught. Passing the LocalDateStorage flag as the row-update
        /// argument means the row itself is rewritten with cleaned or reverted values only when
        /// that feature is on, which is the path where Commit copies the row into the ORM entity
        /// instead of running this SQL.
        /// </summary>
        protected internal virtual string GetUpdateSQL()
        {
            DataRow itemDataRow = ItemDataRow;
            // The field list is cleared first, so an exception before ChangedItemFields assigns it
            // does not leave the list from an earlier call.
            m_oUpdateFields = null;
            ArrayList TheValues;
            StringBuilder sb = new StringBuilder();
            bool bUpdateLocalDateItems = m_App.Config.FeatureEnabled(Feature.LocalDateStorage);
            try
            {
                if (ChangedItemFields(itemDataRow, out m_oUpdateFields, out TheValues, bUpdateLocalDateItems))
                {

                    // ITEM_TIMESTAMP is appended only when it did not already change. Its value
                    // goes into both lists at the same index and into the row, so the statement,
                    // the audit data and the row all carry the same timestamp.
                    if (m_oUpdateFields.IndexOf("ITEM_TIMESTAMP") < 0)
                    {
                        m_oUpdateFields.Add("ITEM_TIMESTAMP");
                        string sDate = DornenoGlobal.TimestampString();
                        TheValues.Add(sDate);
                        itemDataRow["ITEM_TIMESTAMP"] = sDate;
                    }

                    // In the admin application, the audit receives the same parallel field and
                    // value lists that feed the statement, including the added timestamp.
                    if (m_App.IsAdminApp)
                    {
                        m_App.Audit.Data.AddAuditDataFromArrayLists(m_oUpdateFields, TheValues, "COMMITITEM", ItemKey);
                    }

                    sb.Append("UPDATE ITEM SET ");

                    // Example: fields [SUBJECT, ITEM_TIMESTAMP] with values ["a", ts] produce
                    // "UPDATE ITEM SET SUBJECT = <encoded a>, ITEM_TIMESTAMP = <encoded ts>". The
                    // index i pairs each name with its value, so the two lists must stay the same
                    // length and order.
                    for (int i = 0; i < m_oUpdateFields.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(m_oUpdateFields[i].ToString().ToUpper().TrimEnd() + " = ");
                        sb.Append(Application.DataConn.SqlEncode(TheValues[i]));
                    }
                    sb.Append(" WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey));
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the child type is empty or CopyContactType is None. For
        /// CopyDirectContacts, the relation type obtained from GetRelType is replaced by the result
        /// of GetRelTypeForContactLinkedAsAddress.
        /// </summary>
        private string GetRelTypeForContact(string sChildType, string sParentType)
        {
            string sRelType = string.Empty;
            try
            {
                if(sChildType.Length > 0 && CopyContactType != ContactTypeToCopy.None)
                {
                    sRelType = Application.Item.GetRelType(sParentType, sChildType);
                    if (CopyContactType == ContactTypeToCopy.CopyDirectContacts)
                    {
                        sRelType = GetRelTypeForContactLinkedAsAddress();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sRelType;
        }

        /// <param name="bUpdatedataRow">
        /// When true, the data row receives the committed values, or gets its
        /// original value back where a change is not committed.
        /// </param>
        public bool ChangedItemFields(DataRow drItemData, out ArrayList oFields, out ArrayList oValues, bool bUpdatedataRow = false)
        {
            // Walks every column and compares its original version with its current version. It
            // cleans accepted string values and fills the parallel lists with the uppercased,
            // end-trimmed names and final values, returning true when at least one field
            // qualifies. The lists are created before the try, so callers always get lists back,
            // and an exception in the middle of the loop leaves whatever was collected up to that
            // point.
            oFields = new ArrayList();
            oValues = new ArrayList();
            try
            {
                for (int i = 0; i < drItemData.Table.Columns.Count; i++)
                {
                    // Reading the Original version throws for a row that has none, for example a
                    // newly added DataRow. The catch then makes the method return false with empty
                    // lists.
                    object oOriginal = drItemData[i, DataRowVersion.Original];
                    object oNew = drItemData[i];
                    bool bIsString = oNew is string;
                    // Script removal is applied before the comparison, so a new value that only
                    // differs from the original by removed script content counts as unchanged.
                    if (bIsString && DornenoGlobal.RemoveScriptNeeded(ref oNew))
                    {
                        oNew = DornenoGlobal.RemoveScript((string)oNew);
                    }
                    if (!oOriginal.Equals(oNew))
                    {
                        // Trailing spaces are ignored on string comparison. For example, original
                        // "ABC  " from a padded column and new "ABC" both become "ABC" and are not
                        // reported. When the original is DBNull and the new value is a string,
                        // DBNull.ToString() yields "", so a DBNull original with a new "" is not a
                        // change either.
                        if (oOriginal is string || bIsString)
                        {
                            if (oOriginal == null)
                            {
                                oOriginal = string.Empty;
                            }
                            else
                            {
                                oOriginal = oOriginal.ToString().TrimEnd(' ');
                            }
                            if (oNew == null)
                            {
                                oNew = string.Empty;
                            }
                            else
                            {
                                oNew = oNew.ToString().TrimEnd(' ');
                            }
                        }
                        if (!oOriginal.Equals(oNew))
                        {
                            string sFieldName = drItemData.Table.Columns[i].ColumnName.ToUpper().TrimEnd();
                            // bDoNot marks a real difference that must not be committed. With
                            // bUpdatedataRow set, such a column is put back to its original value.
                            bool bDoNot = false;

                            // IT_SEQUENCE is a special virtual field. This field is used to change the sequence of contacts even if the SEQUENCE field is readonly.
                            if (string.Compare(sFieldName, "IT_SEQUENCE") == 0
                                && DisplayContext["WindowName"] != null
                                && string.Compare(DisplayContext["WindowName"].ToString(), "EditFormService", true) == 0
                                && string.Compare(ItemType, "CONTACT", true) == 0)
                            {
                                // Within the EditFormService contact case, an IT_SEQUENCE change
                                // is kept only when the form has a SEQUENCE field that is not
                                // read-only and whose default is a macro. In every other
                                // combination the change is dropped. IT_SEQUENCE changes from
                                // other windows or item types do not enter this branch and pass
                                // through.
                                if (FormFields.Contains("SEQUENCE"))
                                {
                                    DornenoField oSequence = FormFields["SEQUENCE", true];
                                    if (oSequence.ReadOnly)
                                    {
                                        bDoNot = true;
                                    }
                                    else if (!oSequence.DefaultIsMacro)
                                    {
                                        bDoNot = true;
                                    }
                                }
                                else
                                {
                                    bDoNot = true;
                                }
                            }
                            else if (App.ItemFieldType(sFieldName) == App.FieldType.DateField
                                && oOriginal.GetType() == typeof(DBNull)
                                && DornenoGlobal.ConvertNullToDate(oNew) == DateTime.MinValue)
                            {
                                // A date field that was DBNull and whose new value
                                // ConvertNullToDate maps to DateTime.MinValue is treated as still
                                // empty, so it produces no write.
                                bDoNot = true;
                            }

                            if (!bDoNot)
                            {
                                // String and memo values are cleaned in a fixed order: pipe
                                // removal, ITEM_APPLIES_TO normalisation, IT_EXTID protection and
                                // finally truncation. Because truncation runs last, the length
                                // that is checked is that of the already cleaned value.
                                if (App.ItemFieldType(sFieldName) == App.FieldType.StringField ||
                                    App.ItemFieldType(sFieldName) == App.FieldType.MemoField)
                                {
                                    string sNewValue = (string)oNew;
                                    //Remove pipe if needed
                                    if (sNewValue.IndexOf('|') >= 0 && !PipeIsAllowed(sFieldName))
                                    {
                                        sNewValue = sNewValue.Replace("|", string.Empty);
                                        oNew = sNewValue;
                                    }
                                    //Update value when applies to contains invalid user names.
                                    if (string.Compare(sFieldName, "ITEM_APPLIES_TO", true) == 0)
                                    {
                                        sNewValue = m_App.User.NormalizeItemAppliesToValue(sNewValue);
                                        oNew = sNewValue;
                                    }

                                    // For applications whose AppId starts with "CONNECT-", a
                                    // non-empty existing IT_EXTID is kept. The field still counts
                                    // as changed and is written with its trimmed original value.
                                    if (String.Compare(sFieldName, "IT_EXTID", true) == 0 && Application.AppId.StartsWith("CONNECT-"))
                                    {
                                        string sOldValue = (string)oOriginal;
                                        if (sOldValue.Length > 0)
                                        {
                                            //old value found, so don't overwrite
                                            Trace.WriteLine(string.Format("Attempt to overwrite external ID value (existing value: {0}) with {1}", sOldValue, sNewValue));
                                            sNewValue = sOldValue;
                                            oNew = sNewValue;
                                        }
                                    }
                                    // A size of zero or less skips truncation. For example, with a
                                    // column size of 10, a 14-character value is cut to its first
                                    // 10 characters.
                                    int iFieldSize = m_App.DataConn.GetColumnSizeInDatabase("ITEM", sFieldName);
                                    // correct size checking (issue M-112708)
                                    if (iFieldSize > 0 && sNewValue.Length > iFieldSize)
                                    {
                                        oNew = sNewValue.Substring(0, iFieldSize);
                                    }
                                }
                                // Names and values are added at the same index, which GetUpdateSQL
                                // and the audit call rely on.
                                oFields.Add(sFieldName);
                                oValues.Add(oNew);
                                // The row receives the cleaned value, so it matches what the
                                // statement writes.
                                if (bUpdatedataRow) drItemData[i] = oNew;
                            }
                            else if (bUpdatedataRow)
                            {
                                // For string columns, the restored value is the end-trimmed
                                // original rather than the raw stored text.
                                drItemData[i] = oOriginal; // restore old value
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            // True when at least one field qualified.
            return oFields.Count > 0;
        }

        /// <summary>
        /// Checks item if any of the fields in property FormFields have changed
        /// sFieldNames is supposed to be tokenized using pipe '|'
        /// </summary>
        /// <param name="sFieldNames">|FIELD1|FIELD2|FIELD3|FIELD4|</param>
        /// <returns></returns>
        public bool ItemFieldChanged (string sFieldNames)
        {
            // Returns false for an empty argument. Tokens are split on '|', so the empty tokens
            // from the leading and trailing pipes never match a column name. Matching is an exact,
            // case-sensitive string comparison against the uppercased names, so tokens must be
            // given in uppercase to be found.
            bool bReturn = false;
            try
            {
                DataRow ItemDataRow = this.ItemDataRow;
                ArrayList oFields = null;
                ArrayList oValues = null;
                if (sFieldNames.Length > 0)
                {
                    string[] sFormFields = sFieldNames.Split('|');

                    // Called without the row-update flag, so the row is only read here and none of
                    // its values are cleaned or reverted.
                    ChangedItemFields(ItemDataRow, out oFields, out oValues);
                    if (oFields != null)
                    {
                        //  oFields are uppercase so CASE INSENSITIVE
                        foreach (string sField in sFormFields)
                            if (oFields.Contains(sField))
                            {
                                bReturn = true;
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bReturn;
        }

        /// <summary>
        /// The default allows a pipe in names starting with ITEM_ or IT_, or containing _KEY. Three
        /// names then override that default by item type. TEXT6 is allowed only for USRINFO,
        /// DEPARTMENT only for a CONTAINER that is a hierarchical book, and TEXT2 is always allowed
        /// for DESTRUCTIONLIST. All comparisons are case-sensitive.
        /// </summary>
        private bool PipeIsAllowed(string sField)
        {
            bool bAllowed = (sField.StartsWith("ITEM_") || 
                             sField.StartsWith("IT_") ||
                             sField.IndexOf("_KEY") >= 0);
            if(sField != null)
                switch(sField)
                {
                    case "TEXT6":
                        bAllowed = string.Compare(ItemType, "USRINFO") == 0;
                        break;
                    case "DEPARTMENT":
                        if (string.Compare("CONTAINER", ItemType) == 0)
                            bAllowed = ((IGaltaNiaContainer)this).IsHierarchicalBook;
                        break;
                    case "TEXT2":
                        if(string.Compare("DESTRUCTIONLIST", ItemType)==0)
                            bAllowed = true;
                        break;
                }
            return bAllowed;
        }


        /// <summary>
        /// The ValidateItem overloads all delegate to FormFields.ValidateItem, passing this item,
        /// an optional output format and, in the last overload, an explicit field table.
        /// </summary>
        public virtual string ValidateItem()
        {
            return FormFields.ValidateItem(this);
        }
        public virtual string ValidateItem(Dorneno.DornenoDoc.DornenoProfile.ValidateItemFormat format)
        {
            return FormFields.ValidateItem(this, format);
        }
        public virtual string ValidateItem(Hashtable htItemFields, Dorneno.DornenoDoc.DornenoProfile.ValidateItemFormat format)
        {
            return FormFields.ValidateItem(htItemFields, format, this);
        }

        /// <summary>
        /// The empty arguments make the overload fall back to this item's ParentItem and ItemType.
        /// </summary>
        public virtual void CacheReset()
        {
            CacheReset("", "");
        }
        /// <summary>
        /// Clears the cached data that depends on the parent of a changed item. For non-container
        /// items with an expiring cache available, a "CacheReset-&lt;parent&gt;" marker suppresses
        /// repeat resets for the same parent for one minute. For example, saving ten children of
        /// one parent within a minute performs the reset work only for the first of them.
        /// </summary>
        public virtual void CacheReset(string strParentKey, string sItemType)
        {
            try
            {
                if (strParentKey.Length == 0)
                {
                    strParentKey = ParentItem;
                }
                if (sItemType.Length == 0)
                {
                    sItemType = ItemType;
                }

                bool bContainer = (string.Compare(sItemType, "CONTAINER", true) == 0);
                string cacheKey = (!bContainer && Application.Cache.ExpiringCache != null) ? "CacheReset-" + strParentKey : null;
                if (cacheKey != null && Application.Cache.ExpiringCache[cacheKey] != null)
                {
                    return;
                }
                if (strParentKey.Length > 0)
                {
                    // Container items, except those with RelType USRDATA, reset a BOOK cache
                    // chosen by the parent key. A default parent key is reset only when that
                    // parent is itself a CONTAINER, using the key from CacheDependsItemType.
                    if (bContainer && string.Compare(RelType, "USRDATA", true) != 0)
                    {
                        switch (strParentKey)
                        {
                            case "DOCUMENT":
                            case "ADDRESS":
                            case "FOLDER":
                                m_App.Cache.CacheReset("BOOK", "", strParentKey);
                                break;
                            case "TABLECON":
                            case "TABLEMENU":
                                m_App.Cache.CacheReset("BOOK", "", "TABLECON");
                                // The per-user BOOK-TABLECON reset is skipped when there is no
                                // user name. The DORNENOCACHE delete runs in both cases.
                                if (m_App.User.UserName.Length > 0)
                                {
                                    m_App.Cache.CacheReset("BOOK-TABLECON", m_App.User.UserName);
                                }
                                // drop cache for ml_beheermenu
                                m_App.DataConn.SqlExec("DELETE FROM DORNENOCACHE WHERE CACHE_VARIABLE LIKE 'ML_BEHEERMENU%'", Index.Unknown);
                                break;
                            case "RPTGLOBAL":
                            case "RPTPERSONAL":
                                m_App.Cache.CacheReset("BOOK", "", "REPORT");
                                break;
                            default:
                                if (string.Compare(m_App.Item.GetItemType(strParentKey), "CONTAINER", true) == 0)
                                {
                                    m_App.Cache.CacheReset("BOOK", "", m_App.Cache.CacheDependsItemType(strParentKey));
                                }
                                break;
                        }
                    }
                    if (string.Compare(strParentKey, "USERMENU", true) == 0 &&
                        string.Compare(sItemType, "USRINFO", true) == 0)
                    {
                        // A USRINFO item under USERMENU resets the BOOK cache for the value in
                        // this item's TEXT7 column.
                        m_App.Cache.CacheReset("BOOK", DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT7"]), string.Empty);
                    }

                    // This switch uses the ItemType property, not the sItemType argument, so a
                    // passed item type affects only the earlier checks.
                    switch (ItemType)
                    {
                        case "REPORT": // xml report description saves to rptglobal, force book refresh for templates
                            if (string.Compare(strParentKey, "RPTGLOBAL", true) == 0)
                                m_App.Cache.CacheReset("BOOK", string.Empty, ItemType);
                            break;
                        case "FAVORITES":
                            m_App.Cache.CacheReset("BOOK-FAVORITES", m_App.User.UserName, string.Empty);
                            break;
                    }

                    // The parent's timestamp is updated unless ShouldSetItemTimeStamp returns
                    // false.
                    if (ShouldSetItemTimeStamp(strParentKey, m_App.Item.RootItemTypes, sItemType))
                    {
                        m_App.Item.SetItemTimeStamp(strParentKey);
                    }

                    if (cacheKey != null)
                    {
                        // The marker uses an absolute one-minute expiry with no sliding
                        // expiration. Only its presence matters, not the stored true value. It is
                        // written only when a parent key exists and the reset work has finished.
                        Application.Cache.ExpiringCache.Insert(cacheKey, true, null, DateTime.Now.AddMinutes(1), Cache.NoSlidingExpiration);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        /// <summary>
        /// Returns true by default, including when any argument is empty. It returns false only
        /// when the item type appears in the pipe-delimited root list and the parent is one of the
        /// two Ztc root book keys, compared case-insensitively. The pipes around the type stop
        /// "|B|" from matching inside "|AB|".
        /// </summary>
        private bool ShouldSetItemTimeStamp(string strParentKey, string sRootItemTypes, string sItemType)
        {
            bool bReturn = true;
            try
            {
                if (!string.IsNullOrEmpty(sRootItemTypes) && !string.IsNullOrEmpty(strParentKey) &&
                    !string.IsNullOrEmpty(sItemType))
                {
                    if (sRootItemTypes.IndexOf("|" + sItemType + "|") >= 0)
                    {
                        //not a good check, but we don't have a better way to figure out if we are handling a comment, but not change it's parent
                        if (string.Compare(strParentKey, m_App.Config.ZtcRootBookKey, true) == 0 ||
                            string.Compare(strParentKey, m_App.Config.ZtcRootExclusiveDocumentBookKey, true) == 0)
                        {
                            bReturn = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return bReturn;
        }

        /// <summary>
        /// This is the main routine for updating the item record in the database
        /// </summary>
        public virtual void Commit()
        {
            try
            {
                // Cleared first so that LastError reflects only this call.
                m_sLastError = string.Empty;
                // Math macros are disabled for CONTAINER, DEFAULTWORKFLOWSETTING and TABLECON and
                // recalculated for every other type. The disabling flag is not reset later in this
                // method.
                if ("|CONTAINER|DEFAULTWORKFLOWSETTING|TABLECON|".IndexOf("|" + ItemType + "|") >= 0)
                {
                    DisableMathMacros = true;
                }
                else
                {
                    RecalcMathMacros();
                }
                //this stuff is here because main items need their contents from the item form in the linked base content control before save
                if(IsMainItemType)
                    UpdateContentControlFromItem(this, false);

                if (ItemDataRow["ITEM_CREATED"] == DBNull.Value && !DoNotUpdateItemCreatedNullValue)
                {
                    // The creation time is filled with local time when it is missing, unless
                    // DoNotUpdateItemCreatedNullValue asks to keep it empty.
                    ItemDataRow["ITEM_CREATED"] = DateTime.Now;
                }

                CommitMemo();

                string SQL = null;

                // A change in ARCHIVED sets IndexChildRecords, which
                // AddOrUpdateExternalSearchIndex later sends along. This comparison reads the
                // original version, so it must run before AcceptChanges.
                if (ItemDataRow.Table.Columns.Contains("ARCHIVED"))
                {
                    bool bOrigArchived = DornenoGlobal.ConvertNullToBool(ItemDataRow["ARCHIVED", DataRowVersion.Original]);
                    bool bArchived = DornenoGlobal.ConvertNullToBool(ItemDataRow["ARCHIVED"]);

                    // M-164174 let's update the ITEMREL_SEQUENCE_PREFIX of the subitems according to the current item's ARCHIVED field change
                    if (bOrigArchived != bArchived)
                    {
                        IndexChildRecords = true;
                        // M-187424 let's update the DORNENO_LOCKS once the ARCHIVED value changes, so that this field can be used to improving the search performance
                        //  later
                        if ("|ADDRESS|DOCUMENT|FOLDER|CONTACT|DSPITEM|".IndexOf("|" + ItemType + "|") > -1)
                        {
                            m_App.Lock.UpdateLockArchivedItem(this.ParentItem, this.ItemType);
                        }
                    }
                }
                // M-188816 let's update the external search index if the owner of the item changes
                if (m_App.Config.UseExternalSearchEngine &&
                    ItemDataRow.Table.Columns.Contains("ITEM_APPLIES_TO"))
                {
                    // Owner values are trimmed and compared case-insensitively, so a change in
                    // case alone does not trigger child reindexing.
                    string sOrigAppliesTo = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_APPLIES_TO", DataRowVersion.Original]);
                    string sAppliesTo = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_APPLIES_TO"]);
                    if (string.Compare(sOrigAppliesTo, sAppliesTo, true) != 0)
                    {
                        IndexChildRecords = true;
                    }
                }

                // Decide Update and Win:
                // This is the last possibility to alter pending fields during an UPDATE operation.  (Unless there are set properties
                // on the item and commit is called, but this is very unlikely.)
                UpdateAfterCommitMacros();


                // Runs before GetUpdateSQL, so any change it makes to the row becomes part of the
                // generated statement.
                UpdateZtcField(null);

                // Fields changed on the row after this point are not part of the statement.
                SQL = GetUpdateSQL();

                //check if a table status has changed
                if (m_App.IsAdminApp == false && string.Compare(ItemType, "TABLECON", true) == 0 && SQL.IndexOf("SUBJECT1") > 0 && TableLevel == 1)
                {
                    string oldStatus = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1", DataRowVersion.Original]);
                    string newStatus = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]);
                    if (string.Compare(oldStatus, newStatus, true) != 0)
                    {
                        //recalculate the workflow of the document
                        m_App.WorkFlow.UpdateDecisionsForChangedTableValue(ParentItem, oldStatus, newStatus);
                    }
                }
                // The UPDATE event and the performance counter fire on every Commit that gets this
                // far, even when no field changed.
                m_App.ItemEvent("UPDATE", this);
                m_App.Performance.IncrementPerformanceCounter(DornenoPerformanceCounterType.ItemsCommitted);
                // With LocalDateStorage, the ORM update runs and bContinue stays false. Otherwise
                // bContinue is true only when SqlExec reports more than zero affected rows.
                if (SQL.Length > 0 || DornenoGlobal.ConvertNullToBool(DisplayContext["AllowToStartAutomaticWorkflow"]))
                {
                    bool bUpdateLocalDateItems = m_App.Config.FeatureEnabled(Feature.LocalDateStorage);
                    bool bContinue = false;
                    if (bUpdateLocalDateItems)
                    {
                        // Current row values are copied onto the cached ORM entity, which is then
                        // updated as a whole.
                        m_App.DataConn.Orm.EntityConverter.DataRowToObject(ItemUsingORM, ItemDataRow);
                        m_App.DataConn.Orm.Item.Update(ItemUsingORM);
                    }
                    else
                    {
                        bContinue = m_App.DataConn.SqlExec(SQL) > 0;
                    }
                    if (bUpdateLocalDateItems || bContinue)
                    {
                        // Lock sequences are raised only after a write. This reads the original
                        // versions, so it has to come before AcceptChanges.
                        UpdateDornenoLockAutonumRecords();
                    }
                    // After this the original and current versions are equal, so every later step
                    // that compares versions must come before it; the original IT_SEQUENCE is
                    // therefore read first.
                    int iOrigSequence = ItemDataRow.Table.Columns.Contains("IT_SEQUENCE") ? DornenoGlobal.ConvertNullToInt32(ItemDataRow["IT_SEQUENCE", DataRowVersion.Original]) : 0;
                    ItemDataRow.AcceptChanges();
                    if (ShouldAudit)
                    {
                        // The audit record stores the generated SQL text, even in the ORM path.
                        m_App.AuditRecord("ITEM", ItemKey, App.AuditType.Update, SQL);
                    }

                    //after updating, recalculate the mathmacro's of items linked to this item (currently DD and Activity)
                    UpdateLinkedMathMacros();

                    if (!m_App.Config.DisableWriteFTIndex)
                    {
                        m_App.Item.WriteIndexFile(this);
                    }

                    // Update search engine index if applicable.
                    if (!(this is IGaltaNiaWFLinkInstance))
                    {
                        AddOrUpdateExternalSearchIndex();
                    }

                    if (ItemDataRow.Table.Columns.Contains("IT_SEQUENCE"))
                    {
                        // Example: an original IT_SEQUENCE of 3 and a new value of 5 give "UPDATE
                        // ITEMREL SET SEQUENCE=5 WHERE PARENT_KEY=<parent> AND CHILD_KEY=<item>".
                        // WORKFLOWLINKINSTANCE items are skipped.
                        int iIt_Sequence = DornenoGlobal.ConvertNullToInt32(ItemDataRow["IT_SEQUENCE"]);
                        if (iOrigSequence != iIt_Sequence && string.Compare(ItemType, "WORKFLOWLINKINSTANCE") != 0)
                        {
                            string sql = "UPDATE ITEMREL SET SEQUENCE=" + iIt_Sequence.ToString() + " WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ParentItem) + " AND CHILD_KEY=" +
                                Application.DataConn.SqlEncode(ItemKey);
                            m_App.DataConn.SqlExec(sql, Index.ParentChild);
                        }
                    }

                    // Test if a workflow should be started automatic
                    if (m_App.WorkflowMainItemTypes.IndexOf("|" + ItemType + "|") > -1)
                    {
                        string sParentKey = ParentItem;
                        if (Application.Config.UseWorkflow)
                        {
                            UpdateLinkedWFMacros();
                        }
                        else
                        {
                            UpdateLinkedActivities();
                        }
                        // Automatic workflow can be switched off globally or per call through the
                        // display context. SetItemAsProcessed uses the global flag for this.
                        if (!m_App.Config.DisableAutomaticWorkflow && !DornenoGlobal.ConvertNullToBool(DisplayContext["DisableAutomaticWorkflow"]))
                        {
                            bool bProcessed = true;
                            // bProcessed is true when there is no PROCESSED field, or when that
                            // field is false. Only then, and when the parent has no workflow yet
                            // and the item is not invisible without AllowInvisibleWorkflow, is a
                            // workflow linked.
                            if (FormFields.Contains("PROCESSED"))
                            {
                                bProcessed = !DornenoGlobal.ConvertNullToBool(ItemDataRow["PROCESSED"]);
                            }
                            bool bInvisible = (GetItemVisible() == GaltaNia.GaltaNia.ItemVisibleState.INVISIBLE &&
                                               m_App.Config.AllowInvisibleWorkflow == false);

                            if (bProcessed && !HasWorkflow(sParentKey) && !bInvisible)
                            {
                                //see if we are in a decisionmaking chapter
                                if (((IGaltaNiaContainer)Container).DecisionMakingDocumentBook && !HasManualWorkflow())
                                {
                                    DecisionMakingWFInstance oDMWF = new DecisionMakingWFInstance();
                                    oDMWF.Application = Application;
                                    //this will create a manual workflow of the document item too
                                    oDMWF.LinkManualWFandChapters(this);
                                }
                                else
                                {
                                    //something got changed, start automatic (new) workflow
                                    LinkAutomaticWorkflow();
                                }
                            }
                        }
                    }
                    if (
                        this is IGaltaNiaUser ||
                        this is IGaltaNiaContact
                        )
                    {
                        // Saving a user or a contact clears the signers list cache.
                        Signing.ResetSignersListCache();
                    }

                    //reset can sign and can be signed cache
                    m_iCanSign = -1;
                    m_iCanBeSigned = -1;
                }

                // Runs whether or not a write happened.
                CacheReset();
            }
            catch (Exception e)
            {
                // Steps completed before the exception, such as the database write, are not
                // undone. Only the message is kept in LastError.
                m_sLastError = e.Message;
                Trace.WriteLine(e);
            }
        }

        protected void RevertIfChanged(string sFieldName)
        {
            // Both versions are trimmed and compared case-sensitively, so a change from "jdoe" to
            // "JDoe" counts and is reverted. The restored value is the raw original, not the
            // trimmed one. Reading the Original version throws for a row that has none, and that
            // exception is not caught here.
            string sOriginal = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sFieldName, DataRowVersion.Original]);
            string sNew = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sFieldName]);
            if (string.Compare(sOriginal, sNew, false) != 0) //no ignorecase, otherwise changing the user will fail
            {
                ItemDataRow[sFieldName] = ItemDataRow[sFieldName, DataRowVersion.Original];
                Trace.WriteLine(string.Format("{0} field {1} is locked by ztc, changes reverted", ItemType, sFieldName), "WARNING");
            }
        }

        public virtual void AddOrUpdateExternalSearchIndex()
        {
            try
            {
                // Sends only the key, the type and the IndexChildRecords flag, and only for main
                // item types or blobs when the external search engine is configured. Commit sets
                // the flag before calling this.
                if (m_App != null && m_App.Config.UseExternalSearchEngine)
                {
                    if (this.IsMainItemType || this is IGaltaNiaBlob)
                    {
                        Dorneno.Search.Entities.IndexItemObject oItem = new Dorneno.Search.Entities.IndexItemObject();
                        oItem.ItemKey = ItemKey;
                        oItem.ItemType = ItemType;
                        oItem.IndexChildRecords = IndexChildRecords;

                        m_App.ExternalSearchEngineServiceClient.AddOrUpdateItem(oItem);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        public virtual void DeleteExternalSearchIndex()
        {
            try
            {
                if (m_App != null && m_App.Config.UseExternalSearchEngine)
                {
                    // Unlike the add path, scans are also removed from the external index.
                    if (this.IsMainItemType || this is IGaltaNiaBlob || this is IGaltaNiaScan)
                    {
                        Dorneno.Search.Entities.IndexItemObject oItem = new Dorneno.Search.Entities.IndexItemObject();
                        oItem.ItemKey = ItemKey;
                        oItem.ItemType = ItemType;

                        m_App.ExternalSearchEngineServiceClient.DeleteItem(oItem);
                        //set last deleted item
                        if (m_App.Cache.InMemoryCache != null && m_App.User != null)
                        {
                            // Stores the deleted key in the in-memory cache under a per-user
                            // entry, built from "LastDeletedItemKey" plus the user's UserKey18.
                            m_App.Cache.InMemoryCache["LastDeletedItemKey" + m_App.User.UserKey18] = ItemKey;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        private void UpdateDornenoLockAutonumRecords()
        {
            try
            {
                // For main item types, each autonumbered field that is writable, present, not null
                // and not a date can raise its DORNENO_LOCK maximum. Because the statement only
                // sets MAX_SEQUENCE where it is lower and the lock is not held, the value can only
                // grow. For example, a stored 9 with a new value of 11 becomes 11, while a stored
                // 12 is left alone.
                if (m_App.MainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                {
                    foreach (DornenoField oField in FormFields )
                    {
                        // M-189798 let's do not update LOCKs if the field is readonly
                        if (oField.AutoNum &&
                            !oField.ReadOnly &&
                            ItemDataRow.Table.Columns.Contains(oField.Field) &&
                            !ItemDataRow.IsNull(oField.Field) &&
                            oField.FieldType != App.FieldType.DateField)
                        {
                            object oldValue = ItemDataRow[oField.Field, DataRowVersion.Original];
                            object newValue = ItemDataRow[oField.Field];

                            if (newValue != oldValue)
                            {
                                //see if the last digits of the newvalue is higher than the last digits of the oldvalue. 
                                //if string, extract any leading zero's, this stuff is to prevent 11 ending up before 9
                                int iOldValue = GetAutonumValue(oldValue, oField.FieldType);
                                int iNewValue = GetAutonumValue(newValue, oField.FieldType);

                                // Only new values greater than both the old value and 1 are
                                // considered, and only when the item has a parent key.
                                if (iNewValue > iOldValue && iNewValue > 1)
                                {
                                    //there is a new value, find locks record and update if sequence lower
                                    if (ParentItem.Length > 0)
                                    {
                                        string ssql = "UPDATE DORNENO_LOCK SET MAX_SEQUENCE=" + iNewValue.ToString() +
                                                      " WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(ParentItem) +
                                                      " AND CHILD_TYPE=" + m_App.DataConn.SqlEncode("AUTONUM_" + oField.Field) +
                                                      " AND MAX_SEQUENCE < " + iNewValue.ToString() +
                                                      " AND " + m_App.Lock.LockedByEmptyCondition;
                                        m_App.DataConn.SqlExec(ssql);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        private bool WorkflowInternalItemType(string sItemType)
        {
            // Case-sensitive membership test against a pipe-delimited list. The surrounding pipes
            // prevent partial matches.
            return "|WORKFLOW|WORKFLOWLINK|DECISION|CHECKLIST|CHECK|DISTRIBUTIONALGORITHM|".IndexOf("|" + sItemType + "|") >= 0;
        }

        private int GetAutonumValue(object oValue, App.FieldType ft)
        {
            // For string fields, the method removes the leading part whose length GetAutonumDigits
            // leaves in its ref argument and converts the remainder with ConvertNullToInt32. An
            // empty value or an empty remainder gives 0. Other field types are converted directly.
            int iRet = 0;
            if (ft == App.FieldType.StringField)
            {
                string sValue = DornenoGlobal.ConvertNullAndTrim(oValue);
                if (sValue.Length > 0)
                {
                    string sDigits = sValue;
                    DornenoApp.Lock.GetAutonumDigits(ref sDigits);
                    sValue = sValue.Substring(sDigits.Length);
                    if (sValue.Length > 0)
                    {
                        iRet = DornenoGlobal.ConvertNullToInt32(sValue);
                    }
                }
            }
            else
            {
                iRet = DornenoGlobal.ConvertNullToInt32(oValue);
            }
            return iRet;
        }

        private bool ShouldAudit
        {
            get
            {
                // A pending item-history audit suppresses auditing. REPORT items are audited
                // unless their parent is RPTPERSONAL, and SCAN, CHECK and DISTRIBUTIONALGORITHM
                // items are never audited. Every other type uses the stored flag, and the setter
                // only changes that flag, so the setter cannot override these special cases.
                try
                {
                    //there is no reason to audit something that will be removed.
                    if(DornenoGlobal.ConvertNullToBool(DisplayContext["PendingItemHistoryAudit"]))
                        return false;

                    switch (ItemType)
                    {
                        case "REPORT":
                            return string.Compare(ParentItem, "RPTPERSONAL") != 0;
                        case "SCAN":
                        case "CHECK":
                        case "DISTRIBUTIONALGORITHM":
                            return false;
                    }

                    return m_bShouldAudit;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
                return false;
            }
            set
            {
                m_bShouldAudit = value;
            }
        }

        private void UpdateLinkedActivities()
        {
            // Finds the ACTIVITY items linked through the relation type for this item type,
            // ordered by SEQUENCE. When UpdateCompletedWFMacros is off, activities whose MARK
            // equals the fixed value in the condition are left out.
            string sRelType = Application.Item.GetRelType(ItemType, "ACTIVITY");
            string sCondition = string.Empty;
            if (!Application.Config.UpdateCompletedWFMacros)
            {
                sCondition = Application.DataConn.UpperWhenNeeded("MARK") + "<>'AFGEHANDELD'";
            }

            GetRelItemKeysParameters parameters = new GetRelItemKeysParameters();
            parameters.ItemFilterCondition = sCondition;
            parameters.OrderBy = "SEQUENCE";

            string[] relItems = GetRelItemKeys("ACTIVITY", sRelType, true, parameters);
            //linkbackwards will not have activityrels
            if (relItems!=null && DisableUpdateLinkedMathMacros == false)
            {
                // One activity object is reused: reassigning ItemKey selects each activity, which
                // then has its macros evaluated and runs its own full Commit. Nothing happens when
                // the key array is null or when linked math macro updates are disabled.
                OGaltaNiaActivity oActivity = new OGaltaNiaActivity();
                oActivity.Application = this.Application;
                foreach (string sItemKey in relItems)
                {
                    oActivity.ItemKey = sItemKey;
                    oActivity.EvaluateMacros();
                    oActivity.Commit();
                }
            }
        }

        /// <summary>
        /// This function finds backwards links using the WFLINKORIGINAL relation. It adds a relation to the new workflowlink(instance) and
        /// and copies some of the field essential for proper simulation (i.e. TEXT9 and URL). It also adds the workflow(instance) to the document and performs
        /// the simulation. 
        /// </summary>
        private void LinkAndSimulateWorkflow(string sSourceWFInstKey)
        {
            // Variables
            string sSQL = string.Empty;
            // Adds the workflow instance owned by the source's parent to this item. It then
            // follows each WFINSTANCELINK child of the source instance to its WFLINKORIGINAL
            // parent link, and looks under that link for a live WORKFLOWLINKINSTANCE whose URL
            // equals this item's key. If such an instance exists and is neither manual nor
            // backwards, it is pointed at this item and receives TEXT9 and URL from the linking
            // instance.
            IGaltaNiaWFLinkInstance oBackLink = null;
            string sWFInstList = string.Empty;
            try
            {
                new GaltaNiaWorkFlow(Application.Item.GetItemParent(sSourceWFInstKey), Application).AddInstanceToItem(this);

                sSQL = "SELECT R.CHILD_KEY FROM ITEMREL R  WHERE R.PARENT_KEY = " + Application.DataConn.SqlEncode(sSourceWFInstKey)
                        + " AND R.CHILD_TYPE = 'WORKFLOWLINKINSTANCE' AND R.RELTYPE_KEY = 'WFINSTANCELINK' ORDER BY SEQUENCE";
                DataSet dsLinks = new DataSet();
                Application.DataConn.SqlQuery(sSQL, dsLinks, "LINKEDWF", Index.ParentChild, "R");

                if (dsLinks != null && dsLinks.Tables.Count > 0 && dsLinks.Tables[0].Rows.Count > 0)
                {
                    // Collects the encoded child keys, and the list's text form is placed inside
                    // the IN (...) clause of the back-link query.
                    DornenoStringList lstWFInstKeys = new DornenoStringList(true, false, ',');
                    foreach (DataRow drInstKey in dsLinks.Tables[0].Rows)
                    {
                        lstWFInstKeys.AddStringToList(m_App.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(drInstKey["CHILD_KEY"])));
                    }
                    sWFInstList = lstWFInstKeys.ToString();
                }

                // Should we perform the backward links?
                if (sWFInstList.Length > 0)
                {
                    // Get all backlinks
                    DataSet dsBackLinks = new DataSet();
                    sSQL = "SELECT PARENT_KEY,CHILD_KEY FROM ITEMREL WHERE CHILD_KEY IN (" + sWFInstList + ") AND CHILD_TYPE = 'WORKFLOWLINKINSTANCE' "
                        + "AND PARENT_TYPE ='WORKFLOWLINK' AND RELTYPE_KEY = 'WFLINKORIGINAL'";
                    Application.DataConn.SqlQuery(sSQL, dsBackLinks, "WFLINKS", Index.ChildParent);
                    if (dsBackLinks != null && dsBackLinks.Tables.Count > 0)
                    {
                        DataTable dtBackLinks = dsBackLinks.Tables[0];
                        DataRow[] drBackLink = null;
                        string sWFInstKey = string.Empty;
                        string sNewActivityKey = string.Empty;
                        string sLinkInitiator = string.Empty;

                        // The '@PARENT_KEY' placeholder, including its quotes, is replaced
                        // textually with the encoded link key for each row inside the loop.
                        sSQL = "SELECT ITEM_KEY FROM ITEM, ITEMREL WHERE ITEM_KEY = CHILD_KEY AND PARENT_KEY = '@PARENT_KEY' AND CHILD_TYPE = 'WORKFLOWLINKINSTANCE' "
                            + "AND RELTYPE_KEY = 'WFLINKORIGINAL' AND ITEMREL_DELETED IS NULL AND URL = " + Application.DataConn.SqlEncode(ItemKey)
                            + " AND ITEM_DELETED IS NULL";
                        foreach (DataRow drItemKeys in dsLinks.Tables[0].Rows)
                        {
                            sLinkInitiator = DornenoGlobal.ConvertNullAndTrim(drItemKeys["CHILD_KEY"]);
                            drBackLink = dtBackLinks.Select("CHILD_KEY = " + Application.DataConn.SqlEncode(sLinkInitiator));
                            if (drBackLink != null && drBackLink.Length > 0)
                            {
                                // Only the first back-link row found for each linking instance is
                                // used.
                                sWFInstKey = DornenoGlobal.ConvertNullAndTrim(drBackLink[0]["PARENT_KEY"]);
                                sNewActivityKey = DornenoGlobal.ConvertNullAndTrim(drBackLink[0]["CHILD_KEY"]);

                                // Get workflow that started this workflowlinkinstance
                                if (sWFInstKey.Length > 0)
                                {
                                    sWFInstKey = Application.DataConn.SqlFirstString(sSQL.Replace("'@PARENT_KEY'", Application.DataConn.SqlEncode(sWFInstKey)), Index.ParentChild);
                                    if (sWFInstKey != null && sWFInstKey.Length > 0)
                                    {
                                        oBackLink = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sWFInstKey, Application, "WORKFLOWLINKINSTANCE") as IGaltaNiaWFLinkInstance;
                                        if (oBackLink.Exists == true
                                            && oBackLink.LinkInstanceType != LinkType.Manual
                                            && oBackLink.LinkInstanceType != LinkType.Backwards)
                                        {
                                            oBackLink.MainItem = this;

                                            oBackLink.CopyFieldsFromSource(GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sNewActivityKey, Application, "WORKFLOWLINKINSTANCE"), "|TEXT9|URL|");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }
        public string LastError
        {
            get
            {
                // Holds the message of the exception caught in the last Commit, or an empty string
                // after a Commit that completed.
                return m_sLastError;
            }
        }

        public virtual void SetItemAsProcessed()
        {
            // Does nothing for an item that is already processed. PROCESSED is set to 'Y' when the
            // user's language is EN and to 'J' otherwise.
            if (!IsProcessed)
            {
                ItemDataRow["PROCESSED"] = string.Compare(Application.User.Language, "EN", true) == 0 ? 'Y' : 'J';
                bool bDisableAutomaticWorkflow = m_App.Config.DisableAutomaticWorkflow;
                // Automatic workflow is disabled on the shared config for the duration of this
                // Commit and then restored. Commit catches its own exceptions, so the restore line
                // is reached. The HANDLE event fires afterwards.
                m_App.Config.DisableAutomaticWorkflow = true;
                Commit();
                m_App.Config.DisableAutomaticWorkflow = bDisableAutomaticWorkflow;
                m_App.ItemEvent("HANDLE", ItemType, ItemKey, ParentItem);
            }
        }


    }
}

/*
 * Applies bulk-action XML to an item's data row and relations, keeps the all-users rights entry in
 * ITEMPROFILE_USER, adjusts form field definition rows, deletes items through SQL, gathers keys
 * for the audit history report and passes math macro recalculation on to linked items. Most
 * members read or write the shared ItemDataRow and go through Application.DataConn, building SQL
 * text with SqlEncode around each key. UpdateByBulkActionXml writes each field into ItemDataRow
 * and calls Commit once at the end, while Archive only sets the row value. m_iAllUserRights,
 * m_htPreviousMultiLevelTableValues and m_iUnfilteredRecordCount are loaded on first read and
 * kept. Most methods catch exceptions, trace them and return an empty or false default.
 */
#region References

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
#endregion
using System.Linq;
namespace Dorneno.GaltaNias
{
    using GaltaNia = Dorneno.GaltaNia.GaltaNia;

    public partial class OGaltaNia : IGaltaNia
    {
        #region Public methods

        /// <summary>
        /// Walks the children of the BulkAction element in document order and applies each one
        /// whose name is a form field. Each value is first stripped of its input mask. A child
        /// marked Empty="1" is cleared. Otherwise, a non-empty value is prepended to the memo,
        /// converted for numeric or date fields, handled specially for TEXT2, COMPANY, ARCHIVED and
        /// PROCESSED, or stored as text cut to the field's used length. Returns true only after
        /// Commit succeeds. It returns false when the root is missing, when the folder is checked
        /// out by another user, or when any step throws.
        /// </summary>
        public virtual bool UpdateByBulkActionXml(XmlDocument xdItemData, out int iCanArchive)
        {
            bool bResult = false;
            // Stays -1 unless an ARCHIVED child is handled for a folder, a document or an item
            // that inherits the folder type. It is then 1 or 0, and with several ARCHIVED children
            // the last one wins.
            iCanArchive = -1;
			
			try
            {
				string sFolderKey = string.Empty;
				// Cleared only on the folder checked-out path, which returns at once, so the
				// commit step is reached with this still true.
				bool bCommitChanges = true;
                if (xdItemData.DocumentElement != null)
                {
                    // The path is relative to the document node, so the root element itself must
                    // be named BulkAction.
                    XmlNode xnItemData = xdItemData.SelectSingleNode("BulkAction");
                    string sValue = string.Empty;
                    foreach (XmlNode item in xnItemData.ChildNodes)
                    {
                        // Child elements whose names are not form fields are skipped without
                        // error.
                        if (FormFields.Contains(item.Name))
                        {
                            sValue = item.InnerText;
                            // Mask stripping runs only for fields that have an input mask.
                            if (FormFields[item.Name, true].InputMask.Length > 0)
                            {
                                // If this first pass yields an empty string, the second pass is
                                // skipped. The empty result then differs from sValue and replaces
                                // it, so the field is left alone unless the Empty attribute is
                                // set.
                                string sMaskStrippedValue = DornenoProfile.StripInputMaskFromValue(FormFields[item.Name, true].InputMask, sValue, false, true);
                                if (sMaskStrippedValue.Length > 0)
                                {
                                    sMaskStrippedValue = DornenoProfile.StripInputMaskFromValue(FormFields[item.Name, true], sValue);
                                }
                                if (string.Compare(sValue, sMaskStrippedValue) != 0)
                                {
                                    sValue = sMaskStrippedValue;
                                }
                            }

                            // Empty="1" wins over any text in the element; the text is ignored and
                            // ModifyEmptyFields clears the field instead.
                            if (item.Attributes["Empty"] != null && string.Compare(item.Attributes["Empty"].Value, "1") == 0)
                            {
                                ModifyEmptyFields(item);
                            }
                            else if (sValue.Length > 0)
                            {
                                // Memo text is added above the old memo, not in place of it. For
                                // example, old memo "a" and value "b" give "b", a newline, then
                                // "a".
                                if (string.Compare(item.Name, "MEMO", true) == 0)
                                {
                                    string sOldMemo = Memo;
                                    if (sOldMemo.Length > 0)
                                    {
                                        Memo = sValue + Environment.NewLine + sOldMemo;
                                    }
                                    else
                                    {
                                        Memo = sValue;
                                    }

                                }
                                else
                                {
                                    // Numeric and date fields are converted and stored, and the
                                    // continue statements skip every special case and the length
                                    // cut below.
                                    App.FieldType eFieldType = App.ItemFieldType(item.Name);
                                    switch (eFieldType)
                                    {
                                        case App.FieldType.NUMERIC:
                                            ItemDataRow[item.Name] = DornenoGlobal.ConvertStrToNum(sValue);
                                            continue;
                                        case App.FieldType.DATETIME:
                                            ItemDataRow[item.Name] = DornenoGlobal.StringToDate(sValue);
                                            continue;
                                    }

                                    // This switch compares names case-sensitively, unlike the
                                    // MEMO, ARCHIVED and PROCESSED checks. After a break, flow
                                    // still reaches the generic store below, so TEXT2 and COMPANY
                                    // text is also written into the row.
                                    switch (item.Name)
                                    {
                                        case "TEXT2":
                                            // The folder key comes from the element's key
                                            // attribute; the element text is what is stored in the
                                            // field.
                                            sFolderKey = DornenoGlobal.GetAttributeValueFromNode(item, "key", string.Empty);
                                            if (string.Compare(ItemType, "DOCUMENT") == 0 && sFolderKey.Length > 0)
                                            {
                                                IGaltaNiaFolder folderItem = GaltaNia.GetIGaltaNiaFromExpiringCache(sFolderKey, Application, "FOLDER") as IGaltaNiaFolder;
                                                // If another user has the folder checked out, the
                                                // whole bulk update stops here without calling
                                                // Commit. Fields already set in ItemDataRow during
                                                // this call are not committed by this method.
                                                if (folderItem.MayCheckInOutItem() != App.CheckInOutStatus.CheckedOutByOther)
                                                {
                                                    string sOldFolderKey = string.Empty;
                                                    // The current folder is looked up only when the
                                                    // BULKUNLINKFOLDER setting is "1". Otherwise
                                                    // sOldFolderKey stays empty, nothing is unlinked,
                                                    // and the new folder is linked next to any existing
                                                    // one.
                                                    if (string.Compare(Application.Config.GetGlobalVar("BULKUNLINKFOLDER"), "1") == 0)
                                                    {
                                                        sOldFolderKey = GetLinkedItemKeyFromFieldValue("FOLDER");
                                                    }
                                                    // Keys are compared case-insensitively; when the new
                                                    // folder equals the current one, no link changes are
                                                    // made.
                                                    if (string.Compare(sFolderKey, sOldFolderKey, true) != 0)
                                                    {
                                                        if (sOldFolderKey.Length > 0)
                                                        {
                                                            UnlinkItemByKey(sOldFolderKey, "FOLDERDOC1", true);
                                                        }
                                                        // The folder tab link (BTABS) is added only when the
                                                        // folder link itself is new and the tab attribute is
                                                        // set.
                                                        if (Application.Item.ItemRelExists(sFolderKey, ItemKey) == false)
                                                        {
                                                            LinkItemByKey(sFolderKey, "FOLDERDOC1", true);
                                                            string sFolderTabKey = DornenoGlobal.GetAttributeValueFromNode(item, "FolderTabKey", string.Empty);
                                                            if (sFolderTabKey.Length > 0)
                                                            {
                                                                if (Application.Item.ItemRelExists(sFolderTabKey, ItemKey) == false)
                                                                {
                                                                    LinkItemByKey(sFolderTabKey, "BTABS", true);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    bCommitChanges = false;
                                                    bResult = false;
                                                    return (bResult);
                                                }
                                            }
                                            break;
                                        case "COMPANY":
                                            sFolderKey = DornenoGlobal.GetAttributeValueFromNode(item, "key", string.Empty);
                                            // A company link is added with ADDRESSDOC1 when it is
                                            // missing; unlike the folder case, no older company
                                            // link is removed.
                                            if ((sFolderKey.Length > 0) && (Application.Item.ItemRelExists(sFolderKey, ItemKey) == false))
                                            {
                                                LinkItemByKey(sFolderKey, "ADDRESSDOC1", true);
                                            }
                                            break;
                                    }

                                    // ARCHIVED is special only for folders, documents and
                                    // folder-inheriting items; for other types it falls through to
                                    // the generic text store.
                                    if (string.Compare(item.Name, "ARCHIVED", true) == 0)
                                    {
                                        if ((string.Compare(ItemType, "FOLDER") == 0) ||
                                             (string.Compare(ItemType, "DOCUMENT") == 0) ||
                                             (InheritFolderItemType == true))
                                        {
                                            bool bArchive = false;
                                            if (string.Compare(ItemType, "DOCUMENT") == 0)
                                            {
                                                // A document is archived if it is processed or if
                                                // its form has no PROCESSED field. Otherwise, the
                                                // ARCHIVED value is dropped.
                                                if (IsProcessed == true)
                                                {
                                                    bArchive = true;
                                                }
                                                if (FormFields["PROCESSED", true] == null)
                                                {
                                                    bArchive = true;
                                                }
                                                if (bArchive == true)
                                                {
                                                    // The raw text value is stored, and only when the
                                                    // archive condition above holds.
                                                    ItemDataRow[item.Name] = sValue;
                                                }
                                            }
                                            else if ((string.Compare(ItemType, "FOLDER") == 0) || InheritFolderItemType == true)
                                            {
                                                // Folders, and items inheriting the folder type,
                                                // archive or unarchive themselves together with
                                                // their linked documents through
                                                // ArchiveFolderAndLinkedDocuments, whose result
                                                // decides iCanArchive.
                                                bArchive = ArchiveFolderAndLinkedDocuments(DornenoGlobal.ConvertNullToBool(sValue), true);
                                            }
                                            iCanArchive = bArchive ? 1 : 0;
                                            // Skips the generic store below so that the ARCHIVED
                                            // value is not written a second time.
                                            continue;
                                        }
                                    }
                                    if (string.Compare(item.Name, "PROCESSED", true) == 0)
                                    {
                                        if (DornenoGlobal.ConvertNullToBool(sValue) == true)
                                        {
                                            // A true value is stored as "Y:" when the user's
                                            // language is EN and as "J" for any other language; a
                                            // false value is stored as "N".
                                            ItemDataRow[item.Name] = string.Compare(Application.User.Language, "EN", true) == 0 ? "Y:" : "J";
                                        }
                                        else
                                        {
                                            ItemDataRow[item.Name] = "N";
                                        }
                                    }
                                    else if (sValue.Length > FormFields[item.Name, true].UsedLen)
                                    {
                                        // Text longer than the field's used length is cut. For
                                        // example, UsedLen 10 and "ABCDEFGHIJKL" store
                                        // "ABCDEFGHIJ".
                                        ItemDataRow[item.Name] = sValue.Substring(0, FormFields[item.Name, true].UsedLen);
                                    }
                                    else
                                    {
                                        ItemDataRow[item.Name] = sValue;
                                    }
                                }
                            }
                        }
                    }
                    if (bCommitChanges == true)
                    {
                        // Commit runs once after all children have been applied.
                        Commit();
                    }
                    // bResult is set only after Commit returns, so an exception thrown by Commit
                    // leaves the result false.
                    bResult = bCommitChanges;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bResult;
        }

        /// <summary>
        /// Clears one field for an Empty="1" element. TEXT2 on a document is cleared only when
        /// BULKUNLINKFOLDER is "1" and a linked folder is found, which is then unlinked. Otherwise
        /// TEXT2 is left unchanged. MEMO becomes empty, and ARCHIVED on a folder unarchives the
        /// folder and its linked documents. Other string fields get an empty string and every
        /// remaining type gets DBNull.
        /// </summary>
        private void ModifyEmptyFields(XmlNode xnItem)
        {
            try
            {
                string sLinkedItemKey = string.Empty;
                if ((string.Compare(xnItem.Name, "TEXT2", true) == 0) && (string.Compare(ItemType, "DOCUMENT", true) == 0))
                {
                    if (string.Compare(Application.Config.GetGlobalVar("BULKUNLINKFOLDER"), "1") == 0)
                    {
                        sLinkedItemKey = GetLinkedItemKeyFromFieldValue("FOLDER");
                        if (sLinkedItemKey.Length > 0)
                        {
                            UnlinkItemByKey(sLinkedItemKey, "FOLDERDOC1", true);
                            ItemDataRow[xnItem.Name] = string.Empty;
                        }
                    }
                }
                else if (string.Compare(xnItem.Name, "MEMO", true) == 0)
                {
                    Memo = string.Empty;
                }
                else if ((string.Compare(xnItem.Name, "ARCHIVED", true) == 0) && (string.Compare(ItemType, "FOLDER") == 0))
                {
                    ArchiveFolderAndLinkedDocuments(false, true);
                }
                else if (App.ItemFieldType(xnItem.Name) == App.FieldType.STRING)
                {
                    ItemDataRow[xnItem.Name] = "";
                }
                else
                {
                    ItemDataRow[xnItem.Name] = DBNull.Value;
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
        #endregion
        #region Rights
        /// <summary>
        /// The cached value -2 means not yet read. A row for this item with no user and no profile
        /// gives 15 for "0CAD" and 0 for "0N". With no such row, the result is -1 when user or
        /// profile rows exist. Otherwise it is the configured default for TABLECON (by ItemType2)
        /// or WORKFLOW items.
        /// </summary>
        public int AllUserRights
        {
            get
            {
                string sRights = string.Empty;
                if (m_iAllUserRights == -2)
                {
                    string sSql = string.Empty;
                    sSql = "SELECT DISTINCT ITEMRIGHT_KEY FROM ITEMPROFILE_USER "
                                    + " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey)
                                    + " AND (USERPROFILE_KEY IS NULL AND USER_KEY IS NULL)";
                    sRights = Application.DataConn.SqlFirstString(sSql, Index.Audit);
                    // SqlFirstString returns one value, so only the first of the distinct right
                    // keys is examined. A key other than "0CAD" or "0N" leaves the cache at -2,
                    // and the query runs again on the next read.
                    if (sRights.Length > 0)
                    {
                        if (string.Compare(sRights, "0CAD", true) == 0)
                        {
                            m_iAllUserRights = 15;
                        }
                        else if (string.Compare(sRights, "0N", true) == 0)
                        {
                            m_iAllUserRights = 0;
                        }
                    }
                    else
                    {
                        sSql = "SELECT DISTINCT ITEMRIGHT_KEY FROM ITEMPROFILE_USER "
                                    + " WHERE (ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey)
                                    + ")AND (USERPROFILE_KEY IS NOT NULL OR USER_KEY IS NOT NULL)";
                        sRights = Application.DataConn.SqlFirstString(sSql, Index.Audit);
                        if (sRights.Length > 0)
                        {
                            m_iAllUserRights = -1;
                        }
                        else
                        {
                            // Both checks run in turn, so an item matching both takes the workflow
                            // default. An item matching neither keeps -2 and is queried again next
                            // time.
                            if (string.Compare(ItemType2, "TABLECON") == 0)
                            {
                                m_iAllUserRights = Application.Config.DefaultTableRight;
                            }
                            if (string.Compare(ItemType, "WORKFLOW") == 0)
                            {
                                m_iAllUserRights = Application.Config.DefaultWorkflowRight;
                            }
                        }
                    }
                }
                return m_iAllUserRights;
            }

            // The cache is set before any SQL runs. For any value other than -1, the all-users row
            // is updated with the mapped right key, where 15 maps to "0CAD", 0 to "0N" and any
            // other value to an empty key. A row is inserted when none exists. For -1, the
            // all-users row of this item is deleted.
            set
            {
                string sSql = string.Empty;
                m_iAllUserRights = value;
                if (value != -1)
                {
                    string sRightKey = string.Empty;
                    if (value == 15)
                    {
                        sRightKey = "0CAD";
                    }
                    else if (value == 0)
                    {
                        sRightKey = "0N";
                    }
                    sSql = "UPDATE ITEMPROFILE_USER SET ITEMRIGHT_KEY = "
                                + Application.DataConn.SqlEncode(sRightKey)
                                + " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(ItemKey)
                                + " AND  USER_KEY IS NULL AND USERPROFILE_KEY IS NULL";
                    // When the update changes no row, a new row is inserted with a fresh UID as
                    // its key.
                    if (Application.DataConn.SqlExec(sSql, Index.Audit) == 0)
                    {
                        string sItemProfileUserKey = DornenoGlobal.DornenoGetUID();
                        sSql = "INSERT INTO ITEMPROFILE_USER (ITEMPROFILE_USER_KEY, ITEM_KEY, ITEMRIGHT_KEY) VALUES ("
                                        + Application.DataConn.SqlEncode(sItemProfileUserKey) + " , "
                                        + Application.DataConn.SqlEncode(ItemKey) + ", "
                                        + Application.DataConn.SqlEncode(sRightKey)
                                        + ")";
                        Application.DataConn.SqlExec(sSql);
                    }
                }
                else
                {
                    // With rights on workflows enabled and a workflow key in DisplayContext, the
                    // workflow item's all-users "0CAD" and "0N" rows are removed before this
                    // item's own row.
                    if (m_App.Config.UseRightsOnWorkflows)
                    {
                        if ((DisplayContext["WORKFLOWITEMKEY"] != null))
                        {
                            string sWorkflowKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["WORKFLOWITEMKEY"]);
                            if (!string.IsNullOrEmpty(sWorkflowKey))
                            {
                                sSql = "DELETE FROM ITEMPROFILE_USER WHERE ITEM_KEY="
                                                + Application.DataConn.SqlEncode(sWorkflowKey)
                                                + " AND  ITEMRIGHT_KEY IN('0CAD','0N') AND (USERPROFILE_KEY IS NULL AND USER_KEY IS NULL)  ";
                                Application.DataConn.SqlExec(sSql, Index.Audit);
                            }
                        }
                    }
                    sSql = "DELETE FROM ITEMPROFILE_USER WHERE ITEM_KEY="
                                    + Application.DataConn.SqlEncode(ItemKey) + " AND  USER_KEY IS NULL AND USERPROFILE_KEY IS NULL";
                    Application.DataConn.SqlExec(sSql, Index.Audit);

                }
            }
        }


		#endregion

		#region File attachment

        /// <summary>
        /// Reports whether a non-deleted BLOB child of this item has BOL2 set to '1'. Any non-empty
        /// first value counts as attached, and errors give false.
        /// </summary>
        public bool PdfFormAttached()
        {
            bool blnFormAttached = false;

            try
            {
                string sSQL = "SELECT BOL2 FROM ITEM WHERE IT_PARENT_KEY = " + this.Application.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY = 'BLOB' AND BOL2 = '1' AND ITEM_DELETED IS NULL";
                blnFormAttached = Application.DataConn.SqlFirstString(sSQL, Index.Fast).Length > 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return blnFormAttached;
        }

    

        #endregion

		#region Modifiers
		/// <summary>
		/// Edits a form field definition row in place before it is used. PROCESSED becomes
		/// read-only for workflow main types that have a workflow. ITEM_APPLIES_TO is bound to the
		/// APPLIES_TO table. ARCHIVED is hidden from users without the archive right. The
		/// main-item-type rules below apply even when sFieldName is null.
		/// </summary>
		public virtual void SetFormFieldProperties(DataRow drField, string sFieldName)
		{
			if (sFieldName != null)
			{
				switch (sFieldName)
				{
                    case "PROCESSED":
                        if (IsWorkflowMainItemType && HasWorkflow())
                        {
                            drField["READONLY"] = "1";
                        }
                        break;
					case "ITEM_APPLIES_TO":
						drField["TABLE_KEY"] = "APPLIES_TO";
						drField["TABLEVALUES"] = "1";
						break;
					case "ARCHIVED":
						if ((DornenoGlobal.ConvertNullToBool(drField["SHOW_IN_FORM"]) == true) && (Application.User.CheckActionButtonRight(DornenoUser.DornenoActionButtonRights.ArchiveRight) == false))
						{
							drField["SHOW_IN_FORM"] = "0";	
						}
						break;
				}
			}

			if (IsMainItemType == true)
			{
				string sUseIndexerDefault = DornenoGlobal.ConvertNullAndTrim(drField["UNIQUEVALUE"]);
				if ((m_App.IsAdminApp == false) && (string.Compare(sUseIndexerDefault, "1") == 0))
				{
					// A new container object is built for the parent on each call to read
					// UseStrictFilterCondition.
					if (new GaltaNiaContainer(ParentItem, m_App).UseStrictFilterCondition == true)
					{
						// IndexFieldList is searched with a pipe on each side of the name, so the
						// list needs leading and trailing pipes. For example, "|TEXT1|DATE1|"
						// matches TEXT1 but not TEXT.
						if (m_App.Config.IndexFieldList.IndexOf("|" + sFieldName + "|") < 0)
						{
							Trace.WriteLine("Unique value property for field  " + sFieldName + " for book " + ParentItem + " is disabled, since it is not part of strict filter fields.");
							drField["UNIQUEVALUE"] = "0";
						}
					}
				}
				// ExtraAddressFields is searched as plain text with no delimiters. Matching fields
				// on CONTACT items are read-only when the user's default address type is Z and
				// writable otherwise.
				if ((m_App.Item.ExtraAddressFields.IndexOf(sFieldName) >= 0) && (string.Compare(ItemType, "CONTACT", true) == 0))
				{
					if (string.Compare(m_App.User.DefaultAddressType, "Z", true) == 0)
					{
						drField["READONLY"] = "1";
					}
					else
					{
						drField["READONLY"] = "0";
					}
				}
			}
		}
		#endregion
        #region Common properties and methods

        /// <summary>
        /// Empty unless a derived class overrides it.
        /// </summary>
        public virtual string DefaultTemplateKey
        {
            get { return string.Empty; }
        }
        /// <summary>
        /// True when either profile key column, trimmed, equals EMAIL exactly; the comparison is
        /// case-sensitive.
        /// </summary>
        public bool IsEmailItem
        {
            get
            {
                return (string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMPROFILE_KEY"]), "EMAIL") == 0 || string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMPROFILE_KEY2"]), "EMAIL") == 0);
            }
        }

        public string ContainerItemKey
        {
            get
            {
                    // Looked up again on every read; the result is not cached.
                    return this.Application.Item.GetParentContFromKey(ItemKey, ItemType);
            }
        }
        #endregion

        #region Common methods

        /// <summary>
        /// One item object is reused for all related keys, with its ItemKey reassigned before each
        /// DestroyItem call. The return value is the number of keys found, not the number of
        /// successful deletions, and it is 0 when no keys are found.
        /// </summary>
        protected int DestroyChildItemsOfType(string sItemType)
        {
            string[] sRelatedKeys = GetRelItemKeys(sItemType, null, true);
            if (sRelatedKeys != null && sRelatedKeys.Length > 0)
            {
                IGaltaNia item = Application.GetItemOfType(sItemType);
                foreach (string sItemKey in sRelatedKeys)
                {
                    item.ItemKey = sItemKey;
                    item.DestroyItem();
                }
                return sRelatedKeys.Length;
            }
            return 0;
        }
        /// <summary>
        /// Deletes relation rows where the item is child or parent first, then the item row, then
        /// its audit rows on the audit connection. The result is true only when exactly one ITEM
        /// row was deleted. If the audit delete throws after that, the result stays true.
        /// </summary>
        public virtual bool DestroyItem()
        {
            bool bResult = false;
            try
            {
                string sKey = m_App.DataConn.SqlEncode(ItemKey);
                string sSql = "DELETE FROM ITEMREL WHERE CHILD_KEY = " + sKey;
                m_App.DataConn.SqlExec(sSql);
                sSql = "DELETE FROM ITEMREL WHERE PARENT_KEY = " + sKey;
                m_App.DataConn.SqlExec(sSql);
                sSql = "DELETE FROM ITEM WHERE ITEM_KEY = " + sKey;
                bResult = m_App.DataConn.SqlExec(sSql) == 1;
                sSql = "DELETE FROM DORNENO_AUDIT WHERE KEY_REF = " + sKey;
                m_App.AuditDataConn.SqlExec(sSql);
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return bResult;
        }
        #endregion

        #region Audit methods

        public string GenerateChangeHistory(string sTargetXslFile)
        {
            // Uses the SimpleInNewWindow format.
            return GenerateChangeHistory(sTargetXslFile, GaltaNia.AuditHistoryFormat.SimpleInNewWindow);

        }

        /// <summary>
        /// Returns an empty string unless the XSL file exists, the item exists, the user may view
        /// it and holds the ViewAudit right. Keys are joined with pipes, and the related-items
        /// string is already pipe-joined, so it blends in. For example, keys A and B plus "R1|R2"
        /// give "A|B|R1|R2".
        /// </summary>
        public string GenerateChangeHistory(string sTargetXslFile, GaltaNia.AuditHistoryFormat afHistoryFormat)
        {
            string result = string.Empty;
            try
            {

                if ((DornenoFSO.FileExists(sTargetXslFile) == true) && (Exists == true && Rights.MayView == true) && (m_App.User.CheckActionButtonRight(DornenoUser.DornenoActionButtonRights.ViewAudit) == true))
                {
                    List<string> arrItemKeys = new List<string>();
                    arrItemKeys.Add(ItemKey);
                    // ItemType is upper-cased, so the type cases match regardless of case.
                    switch (ItemType.ToUpper())
                    {

                        case "FOLDER":
                            // Related documents are left out of the Report format; subfolders
                            // linked by FOLDERFOLD are added in every format.
                            if (afHistoryFormat != GaltaNia.AuditHistoryFormat.Report)
                            {
                                ArrayList relatedDocs = GetRelatedDocumentItems();
                                if (relatedDocs != null)
                                {
                                    foreach (GaltaNia.RelatedDocument rd in relatedDocs)
                                    {
                                        arrItemKeys.Add(rd.ItemKey);
                                    }
                                }
                            }
                            string[] sFolderKeys = GetRelItemKeys("FOLDER", "FOLDERFOLD", true);
                            if (sFolderKeys != null && sFolderKeys.Length > 0)
                            {
                                arrItemKeys.AddRange(sFolderKeys);
                            }
                            break;
                        case "DOCUMENT":
                            GetRelItemKeysParameters pDocument = new GetRelItemKeysParameters();
                            pDocument.IncludeItemParent = true;
                            // IncludeItemParent is set so that the lookup for BLOB items linked by
                            // DOCUMENTTIFF also considers parent links.
                            string[] sTiffDoc = GetRelItemKeys("BLOB", "DOCUMENTTIFF",true, pDocument);
                            if (sTiffDoc != null)
                            {
                                arrItemKeys.AddRange(sTiffDoc);                               
                            }
                            break;
                    }

                    string sRelatedItems = GetRelatedItems();
                    if (sRelatedItems.Length > 0)
                    {
                        arrItemKeys.Add(sRelatedItems);
                       
                    }
                    result = m_App.Audit.CreateHistoryReport(sTargetXslFile, String.Join("|", arrItemKeys.ToArray())); 
                }
            }
            
                catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return result;

        }

        /// <summary>
        /// Collects ITEMREL keys where this item is the parent and where it is the child, limited
        /// to relation types whose parent or child type is this item's type. Relations whose parent
        /// type is CONTAINER are excluded. One SQL template has its placeholders replaced for each
        /// direction. Keys are returned as one pipe-delimited string.
        /// </summary>
        private string GetRelatedItems()
        {
            DornenoStringList rels = new DornenoStringList(false, false, '|');
            string sSQL = string.Empty;
            try
            {
                string sBaseSQL = "SELECT ITEMREL.ITEMREL_KEY "
                    + "FROM ITEMREL, RELTYPE "
                    + "WHERE @KEYTOCHECK = " + m_App.DataConn.SqlEncode(ItemKey)
                    + " AND @TYPETOCHECK=" + m_App.DataConn.SqlEncode(ItemType)
                    + " AND (RELTYPE.CHILD_TYPE =" + m_App.DataConn.SqlEncode(ItemType) + " OR RELTYPE.PARENT_TYPE = " + m_App.DataConn.SqlEncode(ItemType) + " ) "
                    + "AND ITEMREL.RELTYPE_KEY = RELTYPE.RELTYPE_KEY "
                    + "AND ITEMREL.PARENT_TYPE <> 'CONTAINER'";

                DataSet dsRels = new DataSet();
                sSQL = sBaseSQL.Replace("@KEYTOCHECK", "ITEMREL.PARENT_KEY");
                sSQL = sSQL.Replace("@TYPETOCHECK", "ITEMREL.PARENT_TYPE");
                m_App.DataConn.SqlQuery(sSQL, dsRels, "ASPARENT", Index.ItemRelParent);
                // Each query adds its own table to the shared DataSet, so the counts 1 and 2 show
                // that the ASPARENT and ASCHILD tables are present.
                if (dsRels.Tables.Count > 0)
                {
                    foreach (DataRow drRel in dsRels.Tables["ASPARENT"].Rows)
                    {
                        rels.AddStringToList(DornenoGlobal.ConvertNullAndTrim(drRel["ITEMREL_KEY"]));
                    }
                }
                sSQL = sBaseSQL.Replace("@KEYTOCHECK", "ITEMREL.CHILD_KEY");
                sSQL = sSQL.Replace("@TYPETOCHECK", "ITEMREL.CHILD_TYPE");
                m_App.DataConn.SqlQuery(sSQL, dsRels, "ASCHILD", Index.ItemRelChild);
                if (dsRels.Tables.Count > 1)
                {
                    foreach (DataRow drRel in dsRels.Tables["ASCHILD"].Rows)
                    {
                        rels.AddStringToList(DornenoGlobal.ConvertNullAndTrim(drRel["ITEMREL_KEY"]));
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return rels.ToString();
        }

        #endregion

        #region Archived item

        /// <summary>
        /// Archives or unarchives the item alone, without its linked documents.
        /// </summary>
        public virtual bool Archive(bool bArchive)
        {
            return Archive(bArchive, false);
        }

        /// <summary>
        /// Does nothing when the requested state already equals IsArchived, or when the row lacks
        /// an ARCHIVED column. Folders and folder-inheriting items handle their exclusively linked
        /// documents before the row flag is set to 1 or 0. No commit happens here. The result
        /// compares the request with IsArchived after the write.
        /// </summary>
        public bool Archive(bool bArchive, bool bArchiveLinked)
        {
            if (bArchive != IsArchived)
            {
                try
                {
                    if (ItemDataRow != null && ItemDataRow.Table.Columns.Contains("ARCHIVED") == true)
                    {
                        if ((string.Compare(ItemType, "FOLDER", true) == 0) || (InheritFolderItemType == true))
                        {
                            ArchiveExclusiveLinkedDocuments(bArchive, bArchiveLinked);
                        }
                        ItemDataRow["ARCHIVED"] = bArchive ? 1 : 0;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }

            }
            return bArchive == IsArchived;
        }
		#endregion
		#region CatchWord
		/// <summary>
		/// Loads the catchwords linked as children of this item through the given relation type
		/// into the CATCHWORD table of m_dsDataSet, ordered by OrderBy. Deleted relations are
		/// dropped when Exclude is passed. The fill loop reads Tables[0], so CATCHWORD must be the
		/// first table in that DataSet.
		/// </summary>
		private void SetCatchwordFromRel(string sRelItemType, string sItemRelType, GaltaNia.ItemIncludeDeletedRecords idrIncludeDeleted)
		{
			string sSql = string.Empty;
			string sFromSql = string.Empty;
			string sFields = string.Empty;
			string sChildKey = string.Empty;
			string sCropFieldValue = string.Empty;
			try
			{
				sFromSql = " FROM CATCHWORD I, ITEMREL WHERE ITEMREL.CHILD_KEY = I.ITEM_KEY";
				sFromSql += " AND ITEMREL.PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey);
				sFromSql += " AND ITEMREL.RELTYPE_KEY= " + Application.DataConn.SqlEncode(sItemRelType);
				if (idrIncludeDeleted == GaltaNia.ItemIncludeDeletedRecords.Exclude)
				{
					sFromSql += " AND ITEMREL.ITEMREL_DELETED IS NULL";
				}
				// CTW_PATH_DESC is selected as an empty placeholder so that the column exists;
				// each row's value is then read separately through GetBlobColumn.
				sFields = "I.ITEM_KEY, I.CTW_DESC, '' AS CTW_PATH_DESC, CTW_SCOPE_NOTE, SEQUENCE AS IT_SEQUENCE";
				sSql = "SELECT " + sFields + sFromSql + " ORDER BY " + OrderBy;
				Application.DataConn.SqlQuery(sSql, m_dsDataSet, "CATCHWORD", Index.ItemRelParent);
				if ((m_dsDataSet != null) && (m_dsDataSet.Tables[0] != null) && (m_dsDataSet.Tables[0].Rows.Count > 0))
				{
					foreach (DataRow dr in m_dsDataSet.Tables[0].Rows)
					{
						sChildKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
						sCropFieldValue = Application.DataConn.GetBlobColumn("CATCHWORD", "ITEM_KEY", sChildKey, "CTW_PATH_DESC");	
						dr["CTW_PATH_DESC"] = sCropFieldValue;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
		#endregion
        #region Item Properties
        /// <summary>
        /// Returns SUBJECT1 trimmed, or an empty string when no data row is loaded.
        /// </summary>
        public virtual string ItemDescription
        {
            get
            {
                if (ItemDataRow != null)
                {
                    return DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT1"]);
                }
                return string.Empty;
            }
        }

        #endregion

        #region item Print

        /// <summary>
        /// Transforms the print XML with the print XSL only when the XML is non-empty. The print
        /// audit record is written when enabled, even if no HTML was produced. An exception in
        /// building or transforming skips the audit and returns an empty string.
        /// </summary>
        public string CreateItemPrintHTML()
        {
            string sPrintHTML = string.Empty;
            try
            {
                string sPrintXML = Xml.CreateItemPrintXML();
                string sPrintXSL = Xml.CreateItemPrintXSL();

                if (sPrintXML.Length > 0)
                {
                    sPrintHTML = DornenoGlobal.XslTransform(sPrintXML, sPrintXSL);
                }
                if (Application.Config.AuditEnabled(App.AuditType.ItemPrint) == true)
                {
                    m_App.AuditRecord("ITEM", ItemKey, App.AuditType.ItemPrint, string.Empty, Index.Standard, "<FileAction>Print</FileAction>");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return (sPrintHTML);
        }
        #endregion

        #region Folder methodes
        public string FolderTab
        {
            get { return m_sFolderTab; }
            set { m_sFolderTab = value; }
        }

        #endregion

		#region MathMacro
		/// <summary>
		/// Membership test in a pipe-delimited list. For example, "|FOLDER|DOCUMENT|" contains
		/// "|FOLDER|".
		/// </summary>
		public bool IsMainItemType
		{
			get {return m_App.MainItemTypes.IndexOf("|" + ItemType + "|") >= 0;}
		}
        public bool IsWorkflowMainItemType
        {
            get { return m_App.WorkflowMainItemTypes.IndexOf("|" + ItemType + "|") >= 0; }
        }

        /// <summary>
        /// Runs only for root item types and when DisableUpdateLinkedMathMacros is not set.
        /// Recalculation is needed when an updated field name appears as text in this type's math
        /// macro text. Names starting with IT or ending in _KEY are skipped. Linked items are then
        /// recalculated for each root type in this type's math domain.
        /// </summary>
        private void UpdateLinkedMathMacros()
		{
			if (DisableUpdateLinkedMathMacros) return;
			// Leading and trailing pipes yield empty entries, which the length check below skips.
			string[] sRelItemType = Application.Item.RootItemTypes.Split('|');
			try
			{
				if (Application.Item.RootItemTypes.IndexOf("|" + ItemType + "|") >= 0)
				{
					bool bRecalc = false;
					if (m_oUpdateFields != null && m_oUpdateFields.Count > 0)
					{
						string sMath = null;
						foreach (string s in m_oUpdateFields)
						{
							if (s.StartsWith("IT") == false && s.EndsWith("_KEY") == false)
							{
								if (sMath == null)
								{
									// The macro text is fetched once, on the first field that
									// qualifies.
									sMath = m_App.Item.GetMathDomainMacroTextData(ItemType);
								}
								if (sMath.IndexOf(s) >= 0)
								{
									bRecalc = true;
									break;
								}
							}
						}
					}
					if (bRecalc)
					{
						string[] sRelDomain = Application.Item.GetMathDomainMacroBookData(ItemType);
						if ((sRelDomain != null) && (sRelDomain.Length > 0))
						{
							foreach (string sItemType in sRelItemType)
							{
								// Contains on the string array matches whole elements, not
								// substrings.
								if ((sItemType.Length > 0) && (sRelDomain.Contains(sItemType)))
								{
									// Both directions are checked for the same type, so linked
									// items may be recalculated twice: once as children (true) and
									// once as parents (false, since bIsParent is true at that
									// point).
									bool bIsParent = m_App.MayUseAsParent(ItemType, sItemType);
									if (bIsParent)
									{
										RecalcMathMacrosForLinkedItems(sItemType, bIsParent);
									}
									bIsParent = m_App.MayUseAsParent(sItemType, ItemType);
									if (bIsParent)
									{
										RecalcMathMacrosForLinkedItems(sItemType, !bIsParent);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}
		/// <summary>
		/// Each related item comes from the expiring cache. Setting its
		/// DisableUpdateLinkedMathMacros flag makes UpdateLinkedMathMacros return at once on that
		/// object, which stops the chain from spreading further. Automatic workflow is disabled
		/// through DisplayContext while its macros are recalculated and committed.
		/// </summary>
		private void RecalcMathMacrosForLinkedItems(string sRelItemType, bool bIsParent, GaltaNia.ItemRelIncludeRecords irInclude = GaltaNia.ItemRelIncludeRecords.Current)
		{
			try
			{
				string[] sRelatedKeys = GetRelItemKeys(sRelItemType, bIsParent, irInclude);
				IGaltaNia idiItem = null;
				if (sRelatedKeys != null)
				{
					foreach (string sKey in sRelatedKeys)
					{
						idiItem = GaltaNia.GetIGaltaNiaFromExpiringCache(sKey, m_App, sRelItemType);
						idiItem.DisableUpdateLinkedMathMacros = true;
						// The previous flag is remembered so that it is removed afterwards only if
						// this method added it.
						bool bDisableAutomaticWorkflow = DornenoGlobal.ConvertNullToBool(idiItem.DisplayContext["DisableAutomaticWorkflow"]);
						idiItem.DisplayContext["DisableAutomaticWorkflow"] = true;
						idiItem.RecalcAndCommitMathMacros();
						if (bDisableAutomaticWorkflow == false)
						{
							idiItem.DisplayContext.Remove("DisableAutomaticWorkflow");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
		}
		#endregion
		#region not clarified
		#region contact
		private ContactTypeToCopy CopyContactType
		{
			get { return m_eContactTypeToCopy; }
			set { m_eContactTypeToCopy = value; }
		}
		#endregion
		#region GaltaNia
		public bool IncludeCharFilter
		{
			get { return m_bIncludeCharFilter; }
			set { m_bIncludeCharFilter = value; }
		}
		#region MultiLevelTables
		/// <summary>
		/// Controls whether PreviousMultiLevelTableValues loads itself on first read.
		/// </summary>
		public bool DetectMultiLevelTableKeys
		{
			get { return m_bDetectMultiLevelTableKeys; }
			set { m_bDetectMultiLevelTableKeys = value; }
		}
		/// <summary>
		/// Loads on first read when detection is enabled. It stays null while detection is off, or
		/// when no form fields or level info are found, so loading is tried again on later reads.
		/// </summary>
		public Hashtable PreviousMultiLevelTableValues
		{
			get
			{
				if (m_htPreviousMultiLevelTableValues == null && DetectMultiLevelTableKeys == true)
				{
					LoadAllMultiLevelTableKeys();
				}
				return m_htPreviousMultiLevelTableValues;
			}
		}

		/// <summary>
		/// For each dependent-table level row, field names are normalised, then the key of the
		/// parent field's current value is found at the parent level and stored under the field
		/// name. A duplicate field name makes Hashtable.Add throw, which returns false and keeps
		/// the entries added so far. Returns true otherwise, including when there is no level info.
		/// </summary>
		private bool LoadAllMultiLevelTableKeys()
		{
			try
			{
				if (FormFields != null)
				{
					DataView dv = FormFields.GetDependentTableLevelInfo();
					if (dv != null)
					{
						string sFieldName;
						string sParentFieldName;
						string sParentValueKey;
						m_htPreviousMultiLevelTableValues = new Hashtable();
						int iParentLevel;
						GaltaNiaTable ditFindTableKey = new GaltaNiaTable();
						ditFindTableKey.Application = Application;
						string sParentFieldKey = string.Empty;
						// Starts at 0, so every row of the level info view is visited.
						for (int i = 0; i < dv.Count; i++)
						{
							sFieldName = DornenoGlobal.ConvertNullAndTrim(dv[i]["FIELD"]);
                            FunctionDFunction(ref sFieldName);
							sParentFieldName = DornenoGlobal.ConvertNullAndTrim(dv[i]["DEPENDENT_FIELD"]);
                            FunctionDFunction(ref sParentFieldName);
							sParentValueKey = DornenoGlobal.ConvertNullAndTrim(dv[i]["TABLEKEY"]);
							iParentLevel = DornenoGlobal.ConvertNullToInt32(dv[i]["DEPENDENT_TABLELEVEL"]);
							// One table lookup object is reused. When the table key changes
							// (case-insensitive), the running parent key is reset, so keys never
							// carry across tables.
							if (string.Compare(ditFindTableKey.ItemKey, sParentValueKey, true) != 0)
							{
								ditFindTableKey.ItemKey = sParentValueKey;
								sParentFieldKey = string.Empty;
							}
							if (sParentFieldName.Length > 0)
							{
                                
								// The previous key is passed into the next lookup on the same
								// table. An empty parent value clears it, so later rows start over
								// from empty.
								if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sParentFieldName]).Length > 0)
								{
									sParentFieldKey = ditFindTableKey.FindTableValueKey(sParentFieldKey, iParentLevel, DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sParentFieldName]));
								}
								else
								{
									sParentFieldKey = string.Empty;
								}

								if (sParentFieldKey.Length > 0)
								{
									m_htPreviousMultiLevelTableValues.Add(sFieldName, sParentFieldKey);
								}
							}
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}
			return false;
		}
        /// <summary>
        /// On MSSQL, FUNCTION becomes DFUNCTION. On other providers, DFUNCTION becomes FUNCTION
        /// when ItemFields has no DFUNCTION, and on MSSQL the same check applies to a DFUNCTION
        /// input. Comparisons ignore case, and any other name is unchanged.
        /// </summary>
        protected void FunctionDFunction(ref string sField)
        {
            if ((Application.DataConn.DbType == DbProvider.MSSQL) && (string.Compare(sField, "FUNCTION", true) == 0))
            {
                sField = "DFUNCTION";
            }
            else if ((string.Compare(sField, "DFUNCTION", true) == 0) && (Application.Item.ItemFields.IndexOf("DFUNCTION") < 0))
            {
                sField = "FUNCTION";
            }
        }

		#endregion
		#region Grid properties
		/// <summary>
		/// The count SQL runs on first read and its result is kept. The property returns 0 while no
		/// count is stored or when there is no count SQL, and a negative result is queried again on
		/// the next read.
		/// </summary>
		public int UnfilteredRecordCount
		{
			get
			{
				int iUnfiltered = 0;
				if (m_iUnfilteredRecordCount < 0 && m_sCountSql.Length > 0)
				{
					m_iUnfilteredRecordCount = Application.DataConn.SqlFirstNum(m_sCountSql);
				}
				if (m_iUnfilteredRecordCount >= 0)
				{
					iUnfiltered = m_iUnfilteredRecordCount;
				}
				return iUnfiltered;
			}
		}
		#endregion
		#region Letter
		/// <summary>
		/// Empty unless a derived class overrides it.
		/// </summary>
		public virtual string LetterTemplateKey
		{
			get { return string.Empty; }
		}
		#endregion
		#endregion
		#endregion
	}
}

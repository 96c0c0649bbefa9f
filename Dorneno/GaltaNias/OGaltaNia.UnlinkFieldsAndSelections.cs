using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.DornenoApp.Db;

namespace Dorneno.GaltaNias
{
    ///<summary>
    ///<para>Represents a Dorneno standard item (Document / Folder / Workitem / Address / Citizen / Customer type) in Dorneno.</para>
    ///<para>You can retrieve instances of this OGaltaNia class or derived by calling methods of the ODornenoDocumentInBasket / ODornenoFolderInFiling class or methods of the GaltaNiaSelection class.</para>
    ///</summary>
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// Clears the values this item copied from a linked item when that link is removed. Returns
        /// true only when at least one field was set to DBNull; the caller must commit. When
        /// bWasParent is false, the copies live on the other item, which is loaded, cleared and
        /// committed there, and this call returns false. Any exception is traced and the method
        /// returns false.
        /// </summary>
        protected bool ClearUnlinkFields(string sItemKeyToUnlink, string sRelType, bool bWasParent, string sParentType = "", string sChildType = "")
        {
            bool bRet = false;
            try
            {
                // Names are wrapped in "|" so only whole reltype names match. An empty sRelType
                // becomes "||", which is not in the list.
                if ("|ADDRESSDOC1|ADDRESSFOLD|FOLDERDOC1|FOLDERFOLD|CONTACTDOC1|CONTACTFOLD|CONTACTDOC2|CONTACTFOLD2|".IndexOf("|" + sRelType + "|") >= 0)
                {
                    if (bWasParent)
                    {
                        #region linked item is a generic type (not custom item type)
                        switch (sRelType)
                        {
                            case "ADDRESSDOC1":
                            case "ADDRESSFOLD":
                                // Each generic reltype is cleared only when the parent book stores
                                // that kind of table field. Without the flag nothing was copied,
                                // and bRet stays false.
                                if ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsComapny) == DornenoApp.App.BookProperty.TableFieldsComapny)
                                {
                                    bRet = ClearUnlinkFieldsInternal(sItemKeyToUnlink, "ADDRESS", "COMPANY", "COMPANY");
                                }
                                break;
                            case "CONTACTDOC1":
                            case "CONTACTFOLD":
                                if ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsComapny) == DornenoApp.App.BookProperty.TableFieldsComapny)
                                {
                                    bRet = ClearUnlinkFieldsInternal(sItemKeyToUnlink, "CONTACT", "SURNAME", "SURNAME");
                                }
                                break;
                            case "CONTACTDOC2":
                            case "CONTACTFOLD2":
                                // Second-contact reltypes read SURNAME from the unlinked item,
                                // loaded as ADDRESS, and clear this item's COMPANY field.
                                if ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsComapny) == DornenoApp.App.BookProperty.TableFieldsComapny)
                                {
                                    bRet = ClearUnlinkFieldsInternal(sItemKeyToUnlink, "ADDRESS", "SURNAME", "COMPANY");
                                }
                                break;
                            case "FOLDERDOC1":
                            case "FOLDERFOLD":
                                if ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsFolder) == DornenoApp.App.BookProperty.TableFieldsFolder)
                                {
                                    string sRelFolderField = string.Empty;
                                    string sFolderField = FolderTableField(out sRelFolderField);
                                    bRet = ClearUnlinkFieldsInternal(sItemKeyToUnlink, "FOLDER", sRelFolderField, sFolderField);
                                }
                                break;
                        }
                        #endregion
                    }
                    else
                    {                        
                        // Here the item being unlinked is a child, so it is the one holding copies
                        // of this item's fields. The roles swap: it is cleared with this item as
                        // the parent.
                        ClearUnlinkFieldIfItemToUnlinkIsChild(sItemKeyToUnlink, sRelType, "", "");
                    }
                }
                else if (m_App.Item.IsCustomItemType(sParentType) || m_App.Item.IsCustomItemType(sChildType))
                {
                    #region special handling of linked item no longer being a linked item 
                    // Custom item types are handled only for an ADDRESS parent, or for FOLDER on
                    // either side. Every other combination clears nothing and returns false.
                    if (string.Compare(sParentType, "ADDRESS", true) == 0)
                    {
                        if (bWasParent)
                        {
                            if ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsComapny) == DornenoApp.App.BookProperty.TableFieldsComapny)
                            {
                                // The contact reached through the unlinked address is cleared
                                // first, then the address's own COMPANY field. Only the second
                                // result decides the return value.
                                ClearContactFieldOfCustomItemType(sItemKeyToUnlink);
                                bRet = ClearUnlinkFieldsInternal(sItemKeyToUnlink, "ADDRESS", "COMPANY", "COMPANY");
                            }
                        }
                        else
                        {
                            ClearUnlinkFieldIfItemToUnlinkIsChild(sItemKeyToUnlink, sRelType, sParentType, sChildType);
                        }
                    }
                    else if (string.Compare(sChildType, "FOLDER", true) == 0 || string.Compare(sParentType, "FOLDER", true) == 0)
                    {
                        // In the FOLDER case the direction is decided by whether this item is the
                        // custom type, not by bWasParent.
                        if (m_App.Item.IsCustomItemType(ItemType))
                        {
                            if ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsFolder) == DornenoApp.App.BookProperty.TableFieldsFolder)
                            {
                                string sRelFolderField = string.Empty;
                                string sFolderField = FolderTableField(out sRelFolderField);
                                bRet = ClearUnlinkFieldsInternal(sItemKeyToUnlink, "FOLDER", sRelFolderField, sFolderField);
                            }
                        }
                        else
                        {
                            ClearUnlinkFieldIfItemToUnlinkIsChild(sItemKeyToUnlink, sRelType, sParentType, sChildType);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return bRet;
        }

        private void ClearUnlinkFieldIfItemToUnlinkIsChild(string sItemKeyToUnlink, string sRelType, string sParentType, string sChildType)
        {   
            // A new instance is built from the key, not taken from the expiring cache. It is
            // committed only when something on it was cleared.
            OGaltaNia itemToUnlink = new OGaltaNia(sItemKeyToUnlink, Application);
            if (itemToUnlink.ClearUnlinkFields(ItemKey, sRelType, true, sParentType, sChildType))
            {
                itemToUnlink.Commit();
            }
        }

        private void ClearContactFieldOfCustomItemType(string sItemKeyToUnlink)
        {
            try
            {
                // Finds a non-deleted CONTACT that is a parent of this item and is itself a
                // non-deleted child of the address being unlinked.
                string sSql = "SELECT R.ITEMREL_KEY, R.PARENT_KEY, R.RELTYPE_KEY FROM ITEMREL R, ITEMREL R2 WHERE R.CHILD_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND R.PARENT_TYPE='CONTACT' AND R.ITEMREL_DELETED IS NULL AND R.PARENT_KEY=R2.CHILD_KEY AND R2.PARENT_KEY=" + Application.DataConn.SqlEncode(sItemKeyToUnlink) + " AND R2.CHILD_TYPE='CONTACT' AND R2.ITEMREL_DELETED IS NULL";
                sSql = m_App.DataConn.AddIndexHint(sSql, Index.I_ITEMREL_CC, "R");
                sSql = m_App.DataConn.AddIndexHint(sSql, Index.I_ITEMREL_PC, "I");
                // Only the first row is used, so when several such contacts exist, only one has
                // its SURNAME copies cleared.
                DataRow dr = m_App.DataConn.SqlFirstRow(sSql);
                if ((dr != null) && ((ParentBookProperties & DornenoApp.App.BookProperty.TableFieldsComapny) == DornenoApp.App.BookProperty.TableFieldsComapny))
                {
                    ClearUnlinkFieldsInternal(DornenoGlobal.ConvertNullAndTrim(dr["PARENT_KEY"]), "CONTACT", "SURNAME", "SURNAME");
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
        }

        /// <summary>
        /// Clears the copied fields of one linked item, but only while this item's link field still
        /// holds that item's value. If the user has changed the link field since, every copied
        /// field is left alone. Changes stay in ItemDataRow until the caller commits.
        /// </summary>
        private bool ClearUnlinkFieldsInternal(string sItemKeyToUnlink, string sItemTypeToUnlink, string sSourceLinkField, string sTargetLinkField)
        {
            bool bRet = false;

            try
            {
                IGaltaNia itemToUnlink = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sItemKeyToUnlink, Application, sItemTypeToUnlink);

                // If the target link field is not on this form, nothing is cleared and the result
                // is false.
                DornenoField field = FormFields.FindField(sTargetLinkField);
                
                if (field != null)
                {
                    string sSourceValue = DornenoGlobal.ConvertNullAndTrim(itemToUnlink.ItemDataRow[sSourceLinkField]);
                    string sTargetValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sTargetLinkField]);

                    // The comparison is limited to the target field's UsedLen, the length this
                    // form uses for the field.
                    if (DornenoGlobal.CompareUptoLength(sSourceValue, sTargetValue, field.UsedLen) == 0)
                    {
                        DornenoMacro macro = new DornenoMacro(m_App);
                        string sSourceFields = string.Empty;
                        string sTargetFields = string.Empty;
                        macro.GetFieldNames(out sSourceFields, out sTargetFields, this, sItemTypeToUnlink, false, true);

                        // The link field is put first so it is cleared in the same pass as the
                        // macro field pairs. Fields pair up by position, and extra names in the
                        // longer list are ignored.
                        sSourceFields = sSourceLinkField + "," + sSourceFields;
                        sTargetFields = sTargetLinkField + "," + sTargetFields;

                        string[] saSourceFields = sSourceFields.Split(',');
                        string[] saTargetFields = sTargetFields.Split(',');

                        for (int i = 0; i < saSourceFields.Length && i < saTargetFields.Length; i++)
                        {
                            field = FormFields.FindField(saTargetFields[i]);
                            if (field != null)
                            {
                                sSourceValue = DornenoGlobal.ConvertNullAndTrim(itemToUnlink.ItemDataRow[saSourceFields[i]]);
                                sTargetValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[saTargetFields[i]]);

                                // An empty source value never clears a target, even when the
                                // target is also empty.
                                if ((sSourceValue.Length > 0) && (DornenoGlobal.CompareUptoLength(sSourceValue, sTargetValue, field.UsedLen) == 0))
                                {
                                    ItemDataRow[saTargetFields[i]] = DBNull.Value;
                                    bRet = true;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return bRet;
        }

        /// <summary>
        /// Updates the relationtype of an itemrel instance
        /// </summary>
        /// <param name="sLinkedItemKey">The item on the other side of this item</param>
        /// <param name="sNewRelType">The new reltype</param>
        /// <param name="bWasParent">True when sLinkedItemKey refers to a parent item, false when it's a child item</param>
        public virtual void UpdateRelType(string sLinkedItemKey, string sNewRelType, bool bWasParent)
        {
            string sChildKey = string.Empty;
            string sParentKey = string.Empty;
            string sSql = string.Empty;

            try
            {
                // bWasParent means the other item is the parent, so this item is the child.
                if (bWasParent)
                {
                    sChildKey = ItemKey;
                    sParentKey = sLinkedItemKey;
                }
                else
                {
                    sChildKey = sLinkedItemKey;
                    sParentKey = ItemKey;
                }

                sSql = "UPDATE ITEMREL SET RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sNewRelType) + " WHERE ";
                sSql += "CHILD_KEY=" + m_App.DataConn.SqlEncode(sChildKey) + " AND PARENT_KEY=" + m_App.DataConn.SqlEncode(sParentKey) + " AND ITEMREL_DELETED IS NULL";
                m_App.DataConn.SqlExec(sSql);
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc);
            }
        }

        /// <summary>
        /// Links the passed GaltaNiaSelection. The object must be addresses / citizens or customers. On successful linking the recipient of the selection will become the parent of this item. This method is identical to the LinkSelection (sSelectionKey, bLinkAsParents, false, false) call
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        public void LinkSelection(string sSelectionKey, bool bLinkAsParents)
        {
            LinkSelection(sSelectionKey, bLinkAsParents, false, false);
        }
        /// <summary>
        /// Links the passed GaltaNiaSelection. The object must be addresses / citizens or customers. On successful linking the recipient of the selection will become the parent of this item.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bClearSelection">When true the selection will be deleted (after linking)</param>
        /// <param name="bRecalcMacros">When true the linkitem will have its linked item recalculated (performs CopyLinkFields and calculates document or folder macros (SECL), performs SetRecentItems (unchecked), sets xUpdateHandle(SECL) (unchecked), fieldeventmacrocalls (unchecked))</param>
        public void LinkSelection(string sSelectionKey, bool bLinkAsParents, bool bClearSelection, bool bRecalcMacros)
        {
            LinkSelection(sSelectionKey, bLinkAsParents, bClearSelection, bRecalcMacros, string.Empty);
        }
        /// <summary>
        /// Links the passed GaltaNiaSelection. The object must be addresses / citizens or customers. On successful linking the recipient of the selection will become the parent of this item.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bClearSelection">When true the selection will be deleted (after linking)</param>
        /// <param name="bRecalcMacros">When true the linkitem will have its linked item recalculated (performs CopyLinkFields and calculates document or folder macros (SECL), performs SetRecentItems (unchecked), sets xUpdateHandle(SECL) (unchecked), fieldeventmacrocalls (unchecked))</param>
        public void LinkSelection(string sSelectionKey, bool bLinkAsParents, bool bClearSelection, bool bRecalcMacros, string sRelType)
        {
            LinkSelection(sSelectionKey, bLinkAsParents, bClearSelection, bRecalcMacros, sRelType, string.Empty);
        }
        /// <summary>
        /// Links the passed GaltaNiaSelection. The object must be addresses / citizens or customers. On successful linking the recipient of the selection will become the parent of this item.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bClearSelection">When true the selection will be deleted (after linking)</param>
        /// <param name="bRecalcMacros">When true the linkitem will have its linked item recalculated (performs CopyLinkFields and calculates document or folder macros (SECL), performs SetRecentItems (unchecked), sets xUpdateHandle(SECL) (unchecked), fieldeventmacrocalls (unchecked))</param>
        public void LinkSelection(string sSelectionKey, bool bLinkAsParents, bool bClearSelection, bool bRecalcMacros, string sRelType, string sItemRelExtra)
        {
            OGaltaNiaSelection selection = new OGaltaNiaSelection(sSelectionKey, m_App);

            if (((OGaltaNia)selection).Exists)
            {
                DataSet ds = selection.SelectedKeys;
                string sItemKeyOfRelatedItem = string.Empty;
                // An existing but empty selection links nothing, yet is still cleared when
                // bClearSelection is set. A selection that does not exist is never cleared.
                if (ds != null && ds.Tables[0] != null && ds.Tables[0].Rows.Count > 0)
                {
                    if (sRelType.Length == 0)
                    {
                        if (bLinkAsParents)
                        {
                            // GetRelType takes the parent type first, then the child type, so the
                            // argument order follows bLinkAsParents.
                            sRelType = m_App.Item.GetRelType(selection.SelectionType, ItemType);
                        }
                        else
                        {
                            sRelType = m_App.Item.GetRelType(ItemType, selection.SelectionType);
                        }
                    }

                    DornenoStringList itemKeys = new DornenoStringList(false, false);
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        string sValue = DornenoGlobal.ConvertNullAndTrim(dr[0]);
                        if (sValue.Length > 0)
                        {
                            // Keys are SqlEncoded before they are joined into the filter, and
                            // blank keys are skipped. A single key uses "=" instead of IN.
                            itemKeys.AddStringToList(m_App.DataConn.SqlEncode(sValue));
                        }
                    }
                    GetRelItemKeysParameters parameters = new GetRelItemKeysParameters();
                    if (itemKeys.Count > 1)
                    {
                        parameters.FilterKeys = " IN (" + itemKeys.ToString() + ")";
                    }
                    else
                    {
                        parameters.FilterKeys = "=" + itemKeys.ToString();
                    }

                    // Existing links are read once for the whole selection, so each row is checked
                    // with an array lookup instead of a query.
                    string[] sActiveRelKeys = GetRelItemKeys(selection.SelectionType, sRelType, !bLinkAsParents, parameters);
                    string[] sReversedLinkedKeys = null;
                    // Duplicated reltypes must exist in both directions, so links in the opposite
                    // direction are read as well.
                    if (DornenoGlobal.ItemRelShouldBeDuplicated(sRelType))
                    {
                        sReversedLinkedKeys = GetRelItemKeys(selection.SelectionType, sRelType, bLinkAsParents, parameters);
                    }
                    // Starts at 1 and is passed by ref, so progress keeps counting across every
                    // mailing code in the selection. Each report uses the value before the
                    // increment.
                    int iTotalItemsLinked = 1;
                    bool bRelatedItemTypeIsAddressOrContact = "|ADDRESS|CONTACT|".IndexOf("|" + selection.SelectionType + "|") >= 0;

                    IGaltaNia itemRelated = null;
                    for (int i = 0; i < ds.Tables[0].Rows.Count; i++) //loop through all selected keys
                    {
                        sItemKeyOfRelatedItem = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[i]["CHILD_KEY"]);
                        string sItemTypeOfRelatedItem = Application.Item.GetItemType(sItemKeyOfRelatedItem);                        

                        // A TABLECON item inside an address or contact selection is a mailing
                        // code. Its related addresses and contacts are linked in its place by
                        // LinkMailingCodeWithItem, and the TABLECON item itself is never linked or
                        // checked against sActiveRelKeys.
                        bool bMailingTypeAlreadyCurrentlyLinked = (bRelatedItemTypeIsAddressOrContact && string.Compare(sItemTypeOfRelatedItem , "TABLECON", true) == 0);

                        bool bAlreadyCurrentlyLinked = !bMailingTypeAlreadyCurrentlyLinked && sActiveRelKeys != null && Array.IndexOf(sActiveRelKeys, sItemKeyOfRelatedItem) >= 0;

                        if (!bAlreadyCurrentlyLinked && !bMailingTypeAlreadyCurrentlyLinked)
                        {
                            // A contact in an address selection is linked with the
                            // contact-as-address reltype, so an existing link under that reltype
                            // also counts as already linked.
                            if (string.Compare(selection.SelectionType, "ADDRESS", true) == 0 && string.Compare(sItemTypeOfRelatedItem, "CONTACT", true) == 0)
                            {
                                string sRelTypeForContactLinkedAsAddress = GetRelTypeForContactLinkedAsAddress();
                                bAlreadyCurrentlyLinked = Application.Item.ItemRelExists(sItemKeyOfRelatedItem, ItemKey, "CONTACT", ItemType, sRelTypeForContactLinkedAsAddress);
                            }
                        }

                        if (bMailingTypeAlreadyCurrentlyLinked)
                        {
                            LinkMailingCodeWithItem(sItemKeyOfRelatedItem, sRelType, bLinkAsParents, selection.TotalItemsToLink, ref iTotalItemsLinked);

                            // After a mailing code has been expanded, the rest of this iteration
                            // works on the first address or contact reached through it. That item
                            // is the one used for the reverse link of duplicated reltypes, for
                            // CopyLinkFields and for the related-item update.
                            if (FirstLinkedItemKey.Length > 0)
                            {
                                //pick the first linked item
                                sItemKeyOfRelatedItem = FirstLinkedItemKey;
                            }
                        }
                        else
                        {
                            string sIgnoreErrMsg = string.Empty;
                            //link item if not already linked - preventing busy loops during linking
                            if (!bAlreadyCurrentlyLinked)
                            {
                                // With sItemRelExtra set, a CONTACT item first links the related
                                // item to that extra ADDRESS with ADDRESSMAIL1, unless a relation
                                // already exists, then links itself passing the extra key.
                                if (sItemRelExtra.Length > 0)
                                {
                                    if (!Application.Item.ItemRelExists(sItemRelExtra, sItemKeyOfRelatedItem))
                                    {
                                        IGaltaNia itemRelExtra = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sItemRelExtra, Application);
                                        if (string.Compare(ItemType, "CONTACT", true) == 0 && string.Compare(itemRelExtra.ItemType, "ADDRESS", true) == 0)
                                        {
                                            itemRelExtra.LinkItemByKey(sItemKeyOfRelatedItem, "ADDRESSMAIL1", bLinkAsParents, -1, false, selection.SelectionType);
                                        }
                                    }
                                    LinkItemByKey(sItemKeyOfRelatedItem, sRelType, bLinkAsParents, -1, false, selection.SelectionType, ref sIgnoreErrMsg, sItemRelExtra);
                                }
                                else
                                {
                                    LinkItemByKey(sItemKeyOfRelatedItem, sRelType, bLinkAsParents, -1, false, selection.SelectionType);
                                }

                                // Only documents and folders linking addresses as parents are
                                // checked. Once one deceased addressee sets the flag,
                                // AddresseeIsAlive is no longer queried for the rest of the
                                // display context.
                                if (bLinkAsParents && DornenoGlobal.ConvertNullToBool(DisplayContext["DECEASEDCITIZENLINKED"]) != true && string.Compare(selection.SelectionType, "ADDRESS", true) == 0)
                                {
                                    if ((this is IGaltaNiaDocument || this is IGaltaNiaFolder) && !m_App.Item.AddresseeIsAlive(sItemKeyOfRelatedItem))
                                    {
                                        DisplayContext["DECEASEDCITIZENLINKED"] = true;
                                    }
                                }
                            }
                        }
                        // This also runs for items that were already linked, so a duplicated
                        // reltype that exists in only one direction gets its missing opposite
                        // link. sReversedLinkedKeys was read once before the loop, so links made
                        // during this loop are not in it.
                        if (DornenoGlobal.ItemRelShouldBeDuplicated(sRelType))
                        {
                            if (sReversedLinkedKeys == null || Array.IndexOf(sReversedLinkedKeys, sItemKeyOfRelatedItem) < 0) //not linked in opposite direction; must be linked in opposite direction (e.g. Workitem);
                            {
                                LinkItemByKey(sItemKeyOfRelatedItem, sRelType, !bLinkAsParents, -1, false, selection.SelectionType);
                            }
                        }

                        // Link fields are copied into this item only from the first selected row
                        // (i == 0). Later rows are linked but never overwrite the copied values.
                        if (bRecalcMacros && i == 0)
                        {
                            GaltaNia.GaltaNia.RelTypeInfo rtiForCopyToThis;
                            if (bLinkAsParents)
                            {
                                rtiForCopyToThis = GetRelTypeInfo(sItemKeyOfRelatedItem, ItemType);
                                // For a contact parent, a reltype ending in "2" (the
                                // second-contact reltypes) is kept as given. A contact arriving
                                // through an address selection uses the contact-as-address
                                // reltype, but only when one is configured for this item type.
                                if (string.Compare(rtiForCopyToThis.ParentType, "CONTACT") == 0)
                                {
                                    if (sRelType.EndsWith("2"))
                                    {
                                        rtiForCopyToThis.RelTypeKey = sRelType;
                                    }
                                    else if (string.Compare(selection.SelectionType, "ADDRESS") == 0)
                                    {
                                        string sRelTypeForContactLinkedAsAddress = GetRelTypeForContactLinkedAsAddress();
                                        if (sRelTypeForContactLinkedAsAddress.Length > 0)
                                        {
                                            rtiForCopyToThis.RelTypeKey = sRelTypeForContactLinkedAsAddress;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                rtiForCopyToThis = GetRelTypeInfo(ItemKey, selection.SelectionType);
                            }
                            CopyLinkFields(sItemKeyOfRelatedItem, false, false, rtiForCopyToThis);
                        }

                        //update the related item with the link information
                        if (bRecalcMacros && Application.Item.RootItemTypes.IndexOf("|" + selection.SelectionType + "|") >= 0) //also update folders or documents
                        {
                            itemRelated = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sItemKeyOfRelatedItem, Application, sItemTypeOfRelatedItem);
                            if (itemRelated.Exists)
                            {
                                itemRelated.CopyLinkFields(ItemKey);
                                if (itemRelated.ItemDataRow.RowState != DataRowState.Unchanged)
                                {
                                    itemRelated.Commit();
                                }
                            }
                        }
                    }
                }
                if (bClearSelection)
                {
                    selection.ClearSelection();
                }
            }
        }

        private string GetRelTypeForContactLinkedAsAddress()
        {
            return Application.Item.GetRelTypeForContactLinkedAsAddress(ItemType);
        }

        /// <summary>
        /// Expands a mailing code into links in up to three passes: ADDRESSMAIL1 addresses,
        /// CONTACTMAIL1 contacts, and CONTACTMAIL2 contacts, the last only when AllowMultiConBook
        /// is set. Archived items are excluded, and every link makes the found item a parent of
        /// this one. An exception stops all remaining passes.
        /// </summary>
        private void LinkMailingCodeWithItem(string sLinkKey, string sRelType, bool bLinkAsParents, int iTotalItemsToLink, ref int iTotalItemsLinked)
        {
            IGaltaNia linkedItem = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sLinkKey, m_App);
            /* try to link the Relates to Address (or more) of the Tablecon to this item */
            try
            {
                string[] sActiveRelKeys = linkedItem.GetRelItemKeys("ADDRESS", "ADDRESSMAIL1", !bLinkAsParents, Application.Item.ItemArchivedCond("ADDRESS", "I"));
                if (sActiveRelKeys != null)
                {
                    foreach (string itemkeyRelated in sActiveRelKeys)
                    {
                        // Only the first key found across all passes is kept, and only while the
                        // field is still empty.
                        if (m_sFirstLinkedItemKey.Length == 0)
                        {
                            m_sFirstLinkedItemKey = itemkeyRelated;
                        }
                        // Checking the relation first keeps repeated selections from creating
                        // duplicate relation rows.
                        if (!Application.Item.ItemRelExists(itemkeyRelated, ItemKey, "ADDRESS", ItemType, sRelType))
                        {
                            LinkItemByKey(itemkeyRelated, sRelType, true);
                        }
                        // The CONTACTMAIL1 pass below raises no progress event, so the counter
                        // advances only for addresses and second contacts.
                        RaiseLinkItemProgressChanged(iTotalItemsToLink, iTotalItemsLinked++, "ADDRESS");
                    }
                }

                /* try to link the Relates to Contact of the Tablecon to this item */
                GetRelItemKeysParameters parameters = new GetRelItemKeysParameters();
                parameters.ItemFilterCondition = Application.Item.ItemArchivedCond("CONTACT", "I");
                // With the extension key included, each entry reads "itemkey|extensionkey", which
                // is why it is split on '|'.
                parameters.IncludeItemRelExtensionKey = true;
                sActiveRelKeys = linkedItem.GetRelItemKeys("CONTACT", "CONTACTMAIL1", !bLinkAsParents, parameters);
                if (sActiveRelKeys != null)
                {
                    // The caller's reltype applies only to the address pass. Contacts use the
                    // contact-to-this-type reltype.
                    sRelType = m_App.Item.GetRelType("CONTACT", ItemType);
                    foreach (string sRelKeys in sActiveRelKeys)
                    {
                        string[] saRelKeys = sRelKeys.Split('|');
                        if (saRelKeys.Length == 0)
                        {
                            continue;
                        }

                        string itemkeyRelated = DornenoGlobal.ConvertNullAndTrim(saRelKeys[0]);
                        string itemRelExtKey = DornenoGlobal.ConvertNullAndTrim(saRelKeys[1]);

                        if (itemkeyRelated.Length > 0)
                        {
                            if (m_sFirstLinkedItemKey.Length == 0)
                            {
                                m_sFirstLinkedItemKey = itemkeyRelated;
                            }

                            if (!Application.Item.ItemRelExists(itemkeyRelated, ItemKey, "CONTACT", ItemType, sRelType))
                            {
                                string sParentItemKey = string.Empty;
                                // The extension key is resolved to its parent item only when item
                                // relation extensions are configured. Otherwise an empty parent
                                // key is passed.
                                if (itemRelExtKey.Length > 0 && Application.Config.ItemRelExtensionExist)
                                {
                                    sParentItemKey = Application.Item.GetItemParent(itemRelExtKey);
                                }
                                LinkItemByKey(itemkeyRelated, sRelType, true, "CONTACT", sParentItemKey);
                            }
                        }
                    }
                }
                if (m_App.Config.AllowMultiConBook)
                {
                    /* try to link the Contact 2 of the Tablecon to this item */
                    sActiveRelKeys = linkedItem.GetRelItemKeys("CONTACT", "CONTACTMAIL2", !bLinkAsParents, Application.Item.ItemArchivedCond("CONTACT", "I"));
                    if (sActiveRelKeys != null)
                    {
                        // The comparison is case-sensitive. Any type other than exactly "DOCUMENT"
                        // gets CONTACTFOLD2.
                        sRelType = ((string.Compare(ItemType, "DOCUMENT") == 0) ? "CONTACTDOC2" : "CONTACTFOLD2");
                        foreach (string itemkeyRelated in sActiveRelKeys)
                        {

                            if (m_sFirstLinkedItemKey.Length == 0)
                            {
                                m_sFirstLinkedItemKey = itemkeyRelated;
                            }

                            if (!Application.Item.ItemRelExists(itemkeyRelated, ItemKey, "CONTACT", ItemType, sRelType))
                            {
                                LinkItemByKey(itemkeyRelated, sRelType, true);
                            }
                            RaiseLinkItemProgressChanged(iTotalItemsToLink, iTotalItemsLinked++, "CONTACT");
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc);
            }
        }

        /// <summary>
        /// The result is 100 when the total is zero or the linked count has reached the total.
        /// Otherwise the division truncates, for example 3 of 8 gives 300 / 8 = 37.
        /// </summary>
        private void RaiseLinkItemProgressChanged(int iTotalItemsToLink, int iTotalItemsLinked, string sItemType)
        {
            try
            {
                if (onLinkItemProgressChanged != null)
                {
                    string sResult = Application.LoadString("LINKITEM_BY_SELECTION_STATUS");
                    // %1 receives the linked count and %2 the total.
                    sResult = sResult.Replace("%1", iTotalItemsLinked.ToString());
                    sResult = sResult.Replace("%2", iTotalItemsToLink.ToString());
                    int iPercentage = 100;
                    if (iTotalItemsToLink > 0)
                    {
                        if (iTotalItemsLinked < iTotalItemsToLink)
                        {
                            iPercentage = ((iTotalItemsLinked * 100) / iTotalItemsToLink);
                            if (iPercentage < 0)
                            {
                                iPercentage = 0;
                            }
                        }
                    }
                    onLinkItemProgressChanged(iPercentage, sResult);
                }
            }
            catch (System.Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc);
            }
        }

        /// <summary>
        /// Unlinks the passed GaltaNiaSelection. The object must be addresses / citizens or customers.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bWereLinkedAsParents">When true the recipient(s) and this item will switch roles</param>
        public void UnlinkSelection(string sSelectionKey, bool bWereLinkedAsParents)
        {
            UnlinkSelection(sSelectionKey, bWereLinkedAsParents, false);
        }
        /// <summary>
        /// Unlinks the passed GaltaNiaSelection. The object must be addresses / citizens or customers.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bWereLinkedAsParents">When true the recipient(s) and this item will switch roles</param>
        /// <param name="bClearSelection">When true the selection will be deleted (after unlinking)</param>
        public void UnlinkSelection(string sSelectionKey, bool bWereLinkedAsParents, bool bClearSelection)
        {
            UnlinkSelection(sSelectionKey, bWereLinkedAsParents, bClearSelection, string.Empty);
        }
        /// <summary>
        /// Unlinks the passed GaltaNiaSelection. The object must be addresses / citizens or customers.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bWereLinkedAsParents">When true the recipient(s) and this item will switch roles</param>
        /// <param name="bClearSelection">When true the selection will be deleted (after unlinking)</param>
        /// <param name="sRelTypeKey">A list of reltypes that need to be unlinked</param>
        public void UnlinkSelection(string sSelectionKey, bool bWereLinkedAsParents, bool bClearSelection, string sRelTypeKey)
        {
            int iSucceededUnlinkedCount = 0;
            UnlinkSelection(sSelectionKey, bWereLinkedAsParents, bClearSelection, sRelTypeKey, out iSucceededUnlinkedCount);
        }

        /// <summary>
        /// Unlinks the passed GaltaNiaSelection. The object must be addresses / citizens or customers.
        /// </summary>
        /// <param name="sSelectionKey">Key of the Dorneno itemselection</param>
        /// <param name="bWereLinkedAsParents">When true the recipient(s) and this item will switch roles</param>
        /// <param name="bClearSelection">When true the selection will be deleted (after unlinking)</param>
        /// <param name="sRelTypeKey">A list of reltypes that need to be unlinked</param>
        /// <param name="iSucceededUnlinkedCount">The number of succeeded unlinkings</param>
        public void UnlinkSelection(string sSelectionKey, bool bWereLinkedAsParents, bool bClearSelection, string sRelTypeKey, out int iSucceededUnlinkedCount)
        {

            // Each reltype in the '|'-separated list is applied to every selected row. A row
            // unlinked under two reltypes counts twice in iSucceededUnlinkedCount.
            OGaltaNiaSelection selection = new OGaltaNiaSelection(sSelectionKey, m_App);
            iSucceededUnlinkedCount = 0;
            bool bReversed = false;

            if (((OGaltaNia)selection).Exists)
            {
                DataSet ds = selection.SelectedKeys;

                if (sRelTypeKey.Length == 0)
                {
                    if (bWereLinkedAsParents)
                    {
                        sRelTypeKey = m_App.Item.GetRelType(selection.SelectionType, ItemType);
                    }
                    else
                    {
                        sRelTypeKey = m_App.Item.GetRelType(ItemType, selection.SelectionType);
                    }
                }

                // If no reltype can be derived, nothing is unlinked, but the selection is still
                // cleared when requested.
                if (sRelTypeKey.Length > 0)
                {
                    foreach (string sRelType in sRelTypeKey.Split('|'))
                    {
                        string sItemKeyOfRelatedItem = string.Empty;
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++) //loop through all selected keys
                        {
                            sItemKeyOfRelatedItem = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[i]["CHILD_KEY"]);

                            if (bWereLinkedAsParents)
                            {
                                bReversed = Application.Item.ItemRelExists(sItemKeyOfRelatedItem, ItemKey, string.Empty, ItemType, sRelType);
                            }
                            else
                            {
                                bReversed = Application.Item.ItemRelExists(ItemKey, sItemKeyOfRelatedItem, ItemType, string.Empty, sRelType);
                            }
                            // For CONTACTMAIL2, an existing CONTACTMAIL1 relation from this item
                            // also counts as linked. The unlink below still uses CONTACTMAIL2.
                            if ((bReversed == false) && (string.Compare(sRelType, "CONTACTMAIL2") == 0))
                            {
                                bReversed = Application.Item.ItemRelExists(ItemKey, sItemKeyOfRelatedItem, ItemType, string.Empty, "CONTACTMAIL1");
                            }

                            if (bReversed)
                            {
                                UnlinkItemByKey(sItemKeyOfRelatedItem, sRelType, bWereLinkedAsParents);
                                // Duplicated reltypes are removed in both directions, and the item
                                // is still counted once per reltype.
                                if (DornenoGlobal.ItemRelShouldBeDuplicated(sRelType))
                                {
                                    UnlinkItemByKey(sItemKeyOfRelatedItem, sRelType, !bWereLinkedAsParents);
                                }
                                iSucceededUnlinkedCount++;
                            }
                        }
                    }
                }
                if (bClearSelection)
                {
                    selection.ClearSelection();
                }
            }
        }

        #region properties

        /// <summary>
        /// Returns the folder table field as defined on the form
        /// </summary>
        /// <returns>The folder table field or an empty string when no folder table field has been defined</returns>
        public string FolderTableField()
        {
            string sRelFolderField;
            return FolderTableField(out sRelFolderField);
        }

        /// <summary>
        /// Returns the folder table field as defined on the form
        /// </summary>
        /// <param name="sRelFolderField">The folder table field in the tablelines linked to the related folder(desreltable) and the linked document can be found in this variable</param>
        /// <returns>The folder table field or an empty string when no folder table field has been defined</returns>
        public string FolderTableField(out string sRelFolderField)
        {
            // The cached result is rebuilt only when the item key or the number of form fields
            // changes.
            if (m_sFolderTableField_CachedItemKey != ItemKey || m_iFolderTableField_CachedFieldCount != FormFields.Count)
            {
                m_sFolderTableField_CachedItemKey = ItemKey;
                m_sFolderTableField_CachedField = string.Empty;
                m_sFolderTableField_CachedRelFolderField = string.Empty;
                m_iFolderTableField_CachedFieldCount = FormFields.Count;

                string sItemType = ItemType;
                // Only root item types are searched. For other types the result is an empty field
                // name and an empty related field.
                if (Application.Item.RootItemTypes.IndexOf("|" + sItemType + "|") >= 0)
                {
                    foreach (DornenoField field in FormFields)
                    {
                        try
                        {
                            // The first FOLDER table field wins. Its related folder field is MARK,
                            // unless its default is exactly the macro %FOLDER_SUBJECT1%, which
                            // selects SUBJECT1.
                            if (string.Compare(FormFields.IsTableField(field.Field), "FOLDER") == 0)
                            {
                                m_sFolderTableField_CachedField = field.Field;
                                m_sFolderTableField_CachedRelFolderField = "MARK";
                                if (field.DefaultIsMacro && string.Compare(field.DefaultValue, "%FOLDER_SUBJECT1%") == 0)
                                {
                                    m_sFolderTableField_CachedRelFolderField = "SUBJECT1";
                                }
                                break;
                            }
                        }
                        catch (Exception exc)
                        {
                            // A field that throws is skipped and the search goes on with the next
                            // one.
                            System.Diagnostics.Trace.Write(exc);
                            continue;
                        }
                    }
                }
            }
            sRelFolderField = m_sFolderTableField_CachedRelFolderField;
            return m_sFolderTableField_CachedField;
        }

        /// <summary>
        /// Returns the librarycatalog table field (uppercased) as defined on the form
        /// </summary>
        /// <returns>The librarycatalog table field (uppercased) or an empty string when no librarycatalog table field has been defined</returns>
        public string LbCatalogTableField
        {
            get
            {
                try
                {
                    // The form is scanned on every call, and the macro name matches
                    // case-insensitively. The first matching field is returned in upper case.
                    for (int i = 0; i < FormFields.Count; i++)
                    {
                        if (FormFields[i].DefaultIsMacro && string.Compare(FormFields[i].DefaultValue, "%LBCATALOG_SUBJECT1%", true) == 0)
                        {
                            return FormFields[i].Field.ToUpper();
                        }
                    }
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.WriteLine(exc);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the field on the form of this itemtype with the specified custom item type setting
        /// </summary>
        /// <returns>The field with the specified custom item type setting or an empty string when no such field is found</returns>
        public string CustomItemTypeTableField(string sCustomItemType)
        {
            string sReturn = string.Empty;
            try
            {
                string sProfileLineCustomItemType = string.Empty;
                string sProfileLineCustomItemPrefix = string.Empty;

                // The first field whose custom type matches, ignoring case, is returned.
                foreach (DornenoField field in FormFields)
                {
                    if (field.IsCustomItemTypeTableField(out sProfileLineCustomItemType, out sProfileLineCustomItemPrefix) &&
                        string.Compare(sProfileLineCustomItemType, sCustomItemType, true) == 0)
                    {
                        sReturn = field.Field;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc);
            }
            return sReturn;
        }

        #endregion

        ///<summary>
        ///Gets the object
        ///</summary>
        public IGaltaNiaContainer Container
        {
            get
            {
                // Created on first use, then re-keyed to ParentItem on every get, so callers
                // always see the current parent.
                if (m_diParent == null)
                {
                    m_diParent = new GaltaNiaContainer(string.Empty, m_App);
                }
                if (string.Compare(ParentItem, m_diParent.ItemKey) != 0)
                {
                    m_diParent.ItemKey = ParentItem;
                }
                // Without multi-contact books, every get on a CONTACT item looks up the parent's
                // item type again.
                if (!m_App.Config.AllowMultiConBook && string.Compare(ItemType, "CONTACT", true) == 0)
                {
                    //Otherwise the language won't be set correctly when a parent is loaded using the ParentItem / Container. 
                    //See also: Document.ParentItem (DornenoDocument) and Folder.ParentItem (DornenoFolder), which retrieves a fully loaded ODornenoDocument or ODornenoFolder instance
                    ((IGaltaNia)m_diParent).ItemType = Application.Item.GetItemType(((IGaltaNia)m_diParent).ItemKey);
                }
                return m_diParent;
            }

            set
            {
                m_diParent = value;
            }
        }

        /// <summary>
        /// Returns the itemkey of a linked item by taking the value of the address/customer/folder/custom field depending on itemtype and searching for an entry with that value in the paths defined for these itemtypes from the config
        /// </summary>
        /// <param name="sRelatedItemType">Itemtype to search the first linked item for</param>
        /// <returns>A linked item with its table field filled with the value of the parent's ItemtypeTableField, or an empty string if no linked item is found which contains ItemTableField-character(s) at the start of the related item</returns>
        public string GetLinkedItemKeyFromFieldValue(string sRelatedItemType)
        {
            string sItemKey = string.Empty;
            try
            {
                if (sRelatedItemType != null && sRelatedItemType.Length > 0)
                {
                    string sParentItemValueFieldName = string.Empty;
                    string sChildItemValueField = string.Empty;
                    // Maps the related type to this item's value field and the related item's
                    // field. ADDRESS compares COMPANY with COMPANY. Folder, catalogue and custom
                    // types compare this item's table field with MARK.
                    switch (sRelatedItemType.ToUpper())
                    {
                        case "ADDRESS":
                            sParentItemValueFieldName = "COMPANY";
                            sChildItemValueField = "COMPANY";
                            break;
                        case "FOLDER":
                            sParentItemValueFieldName = this.FolderTableField();
                            sChildItemValueField = "MARK";
                            break;
                        case "LBCATALOG":
                            sParentItemValueFieldName = this.LbCatalogTableField;
                            sChildItemValueField = "MARK";
                            break;
                        default:
                            sParentItemValueFieldName = CustomItemTypeTableField(sRelatedItemType);
                            sChildItemValueField = "MARK";
                            break;
                    }
                    string sValueOfParentItem = string.Empty;
                    if (sParentItemValueFieldName.Length > 0)
                    {
                        sValueOfParentItem = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sParentItemValueFieldName]);
                    }
                    if (sParentItemValueFieldName.Length > 0 && sValueOfParentItem.Length > 0)
                    {
                        bool bReverseRelTypeCheck = false;
                        // The parent reltype is tried first. Failing that, the reltype with this
                        // item as the parent is used, and the relation lookup is reversed.
                        GaltaNia.GaltaNia.RelTypeInfo rtiForParent = GetParentRelTypeInfo(sRelatedItemType);
                        if (rtiForParent.RelTypeKey == null || rtiForParent.RelTypeKey.Length == 0)
                        {
                            rtiForParent = GetRelTypeInfo(ItemKey, sRelatedItemType);
                            bReverseRelTypeCheck = true;
                        }
                        if (rtiForParent.RelTypeKey != null && rtiForParent.RelTypeKey.Length > 0)
                        {
                            string[] sRelItemKeys = this.GetRelItemKeys(sRelatedItemType, rtiForParent.RelTypeKey, bReverseRelTypeCheck);
                            if (sRelItemKeys != null && sRelItemKeys.Length > 0)
                            {
                                string sSql = "SELECT ITEM_KEY FROM ITEM WHERE {0} LIKE {1} AND ITEM_DELETED IS NULL AND ITEM_KEY {2}";
                                string sItemKeys = string.Empty;
                                if (sRelItemKeys.Length == 1)
                                {
                                    sItemKeys = "= " + this.Application.DataConn.SqlEncode(sRelItemKeys[0]);
                                }
                                else
                                {
                                    sItemKeys = " IN (" + String.Join(",", Array.ConvertAll<string, string>(sRelItemKeys, sKey => this.Application.DataConn.SqlEncode(sKey))) + ") ";
                                }
                                // The value is matched as a prefix. For example, "AB12" matches a
                                // MARK of "AB12" or "AB123". Only items already related through
                                // the chosen reltype are searched.
                                sSql = String.Format(sSql, sChildItemValueField, this.Application.DataConn.SqlEncode(sValueOfParentItem + "%"), sItemKeys);
                                // When several related items match, the first row returned decides
                                // the result.
                                sItemKey = this.Application.DataConn.SqlFirstString(sSql, Index.I_ITEM_MARK);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                System.Diagnostics.Trace.WriteLine(exc);
            }
            return sItemKey;
        }

        /// <summary>
        /// Returns the table field in which the parent address key (documents or folders) or linked address key (addresses) is stored as a string
        /// </summary>
        public string AddressTableField
        {
            get
            {
                // An address holds no address key of its own, so it gets an empty string. The
                // comparison is case-sensitive.
                if (string.Compare(ItemType, "ADDRESS") == 0)
                {
                    return string.Empty;
                }
                return "COMPANY";
            }
        }

        /// <summary>
        /// Returns the table field in which the parent citizen key (documents or folders) or linked citizen key (addresses) is stored as a string
        /// </summary>
        public string ContactTableField
        {
            get
            {
                // A contact holds no contact key of its own, so it gets an empty string. The
                // comparison is case-sensitive.
                if (string.Compare(ItemType, "CONTACT") == 0)
                {
                    return string.Empty;
                }
                return "SURNAME";
            }
        }
    }
}

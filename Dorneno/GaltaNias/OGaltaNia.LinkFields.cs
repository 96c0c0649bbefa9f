namespace Dorneno.GaltaNias {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Web;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoApp.Db;
    using Dorneno.DornenoDoc;
    using Dorneno.GaltaNia;
    using Dorneno.DornenoSec;
    using System.Xml.Serialization;
    using System.Drawing.Imaging;

    /// <summary>
    ///  GaltaNia represents every item in the Dorneno Client Server environment.
    ///  This object is the only wrapper object because all tables and access to these tables
    ///  are similar.
    /// </summary>
    public partial class OGaltaNia : IGaltaNia {
        #region Methods

        /// <summary>
        /// Is used al link actions and copy some fields from the item you wish to link.
        /// </summary>
        /// <param name="sRelItemKey">Key to item you wish to link to the current item.</param>
        /// <param name="bRecursiveCallByContact"> Flag to check called methos recursively.</param>
        /// <param name="bForceCopyLinkFields">Flag to force copy fields from linked items.</param>
        private void CopyLinkFields(string sRelItemKey, bool bRecursiveCallByContact, bool bForceCopyLinkFields, GaltaNia.RelTypeInfo rti, DornenoProfile dpFields) {
            string sSourceFields = string.Empty;
            string sTargetFields = string.Empty; ;
            IGaltaNia di;
            bool bAddressContactLink = false;
            bool bCopyFields = false;
            bool bContactLinkedAsAddress = false;
            string sFolderTableField = string.Empty;

            if (sRelItemKey.Length == 0) {
                return;
            }

            try {
                // For folders we shouldn't copy any fields !!
                if (m_App.Item.RootItemTypes.IndexOf("|" + ItemType + "|") >= 0) {
                    di = GaltaNia.GetIGaltaNiaFromExpiringCache(sRelItemKey, m_App, null);
                    if (string.Compare((rti.ParentType), (ItemType), false) == 0 &&
                        string.Compare((rti.ChildType), (ItemType), false) != 0) {
                        if (di.Rights.MayEdit) {
                            di.CopyLinkFields(ItemKey);
                            di.Commit();
                        }
                        return;
                    }

                    //
                    // ZTC Field
                    //
                    UpdateZtcField(di);

                    if (Application.Config.UseZtcFieldIndex) {
                        // If the current item is a folder and the folder is marked as ZTC, mark also the linked item
                        if (this is IGaltaNiaFolder && DornenoGlobal.ConvertNullToBool(ItemDataRow["IT_ZTC"])) {
                            if (!DornenoGlobal.ConvertNullToBool(di.ItemDataRow["IT_ZTC"])) {
                                di.ItemDataRow["IT_ZTC"] = "1";
                                Application.Item.UpdateItemField(di.ItemKey, "IT_ZTC", "1");
                            }
                        }
                        // If the item to link is a folder and the folder is marked as ZTC, mark also the current items
                        else if (di is IGaltaNiaFolder && DornenoGlobal.ConvertNullToBool(di.ItemDataRow["IT_ZTC"])
                                && !DornenoGlobal.ConvertNullToBool(ItemDataRow["IT_ZTC"])) {
                            ItemDataRow["IT_ZTC"] = "1";
                        }
                    }


                    // Should we link the contact or the address of that the item to link? 
                    if (!bRecursiveCallByContact) {
                        if (string.Compare(di.ItemType, "CONTACT") == 0 && "|DOCUMENT|FOLDER|".IndexOf("|" + ItemType + "|") >= 0) {
                            string sRelTypeContactAddress = GetRelTypeForContactLinkedAsAddress();
                            if ((rti.RelTypeKey == null || (!rti.RelTypeKey.EndsWith("2")))
                                && m_App.Item.ItemRelExists(di.ItemKey, ItemKey, "CONTACT", ItemType, sRelTypeContactAddress)) {
                                rti.RelTypeKey = sRelTypeContactAddress;
                            }
                            if (string.Compare(rti.RelTypeKey, sRelTypeContactAddress) == 0) {
                                bContactLinkedAsAddress = true;
                                bAddressContactLink = DornenoGlobal.ConvertNullToBool(di.ItemDataRow["BOL1"]);
                            }
                        }
                    }


                    // Should copy the fields?
                    bool bIsPostcodeFlowLinking = DornenoGlobal.ConvertNullToBool(DisplayContext["ANSWERWINDOW"]);
                    if (m_App.Config.AlwaysCopyLinkedFields | bForceCopyLinkFields) {
                        bCopyFields = true;
                    } else {
                        switch (di.ItemType) {
                            case "ADDRESS":
                                bCopyFields = (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]).Length == 0) || bIsPostcodeFlowLinking;
                                break;
                            case "CONTACT":
                                // Verschuiven adres -> contact
                                if (string.Compare(ItemType, "ADDRESS", true) == 0) {
                                    bCopyFields = false;
                                } else if (bContactLinkedAsAddress) {
                                    bCopyFields = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]).Length == 0;
                                } else {
                                    string sSelect = "SELECT ITEM_KEY FROM ITEM,ITEMREL WHERE ITEMREL.PARENT_KEY = ITEM.ITEM_KEY" +
                                                    " AND ITEMREL.PARENT_TYPE = 'ADDRESS' " +
                                                    " AND ITEMREL.RELTYPE_KEY = 'ADRCON1' AND ITEMREL.CHILD_KEY = " + m_App.DataConn.SqlEncode(di.ItemKey) +
                                                    " AND ITEM.COMPANY LIKE '" + m_App.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]), false) +
                                                 m_App.DataConn.SqlWildcard + "'";

                                    if (m_App.DataConn.SqlFirstString(sSelect, Dorneno.DornenoApp.Db.Index.NoIndex).Length > 0) {
                                        bCopyFields = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SURNAME"]).Length == 0;
                                    } else {
                                        bCopyFields = false;
                                    }
                                }
                                break;
                            case "FOLDER":
                                sFolderTableField = FolderTableField();
                                if (sFolderTableField.Length > 0 && !string.IsNullOrEmpty(DornenoGlobal.ConvertNullAndTrim(di.ItemDataRow["MARK"]))) {
                                    if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sFolderTableField]).Length == 0) {
                                        bCopyFields = true;
                                    } else {
                                        // Copy only when they are equal (in FOLDER only the MARK field, the other fields aren't filled)
                                        bCopyFields = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sFolderTableField]) == DornenoGlobal.ConvertNullAndTrim(di.ItemDataRow["MARK"]);
                                    }
                                } else if (this is IGaltaNiaDocument && ((IGaltaNiaDocument)this).IsExclusiveDocumentItem) {
                                    // Postcode flow (GOV-4746)
                                    // If we link a document that has to bee moved already masterfiled, we don't nknow yet if we will
                                    // replace the values. Copy always the details from the folder whe have to the document
                                    bCopyFields = true;
                                }
                                break;
                            default:
                                bCopyFields = true;
                                break;
                        }
                    }

                    if (bCopyFields) {
                        bool bRemoveMacroFields = false;

                        //
                        // Link in link
                        //

                        if (bRecursiveCallByContact) {
                            // Fields to add while linking an address
                            GetFixedFieldNames(ref sSourceFields, ref sTargetFields);
                            bRemoveMacroFields = true;
                        } else {
                            DornenoProfile dornenoProfile = (dpFields == null ? FormFields : dpFields);
                            dornenoProfile.GetRelatedFieldNames(out sSourceFields, out sTargetFields, di.ItemType, false, false);
                            switch (di.ItemType) {
                                case "ADDRESS":
                                    if (sSourceFields.Length == 0) {
                                        if (string.Compare(ItemType, "DOCUMENT") == 0) {
                                            GetFixedFieldNames(ref sSourceFields, ref sTargetFields);
                                        } else if (string.Compare(ItemType, "FOLDER") == 0) {
                                            if (string.Compare(m_App.User.GetUserVar("ISNEWLINK"), "TRUE", true) == 0 && MailAddressField("MAILADDRESS").Length == 0) {
                                                sSourceFields = "COMPANY";
                                                sTargetFields = sSourceFields;
                                            } else if (FormFields.Contains("INITIALS")) {
                                                sSourceFields = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,PHONE1,FAX1,INITIALS,PREFIX,,,";
                                                sTargetFields = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,PHONE1,FAX1,INITIALS,PREFIX,SURNAME,FIRSTNAME,SALUTATION";

                                            } else {
                                                sSourceFields = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,PHONE1,FAX1";
                                                sTargetFields = sSourceFields;
                                            }
                                        }
                                        if (!bIsPostcodeFlowLinking) {
                                            bRemoveMacroFields = true;
                                        }
                                    } else {
                                        if (sTargetFields.IndexOf("COMPANY") == -1 && (string.Compare(ItemType, "DOCUMENT") == 0 || string.Compare(ItemType, "FOLDER") == 0)) {
                                            sSourceFields += ",COMPANY";
                                            sTargetFields += ",COMPANY";
                                        }
                                    }

                                    break;

                                case "FOLDER":
                                    if (sTargetFields.IndexOf("TEXT2") == -1 && (string.Compare(ItemType, "DOCUMENT") == 0 || Application.Item.IsCustomItemType(ItemType))) {
                                        sSourceFields = "MARK" + ((sSourceFields.Length > 0) ? ("," + sSourceFields) : "");
                                        sTargetFields = "TEXT2" + ((sTargetFields.Length > 0) ? ("," + sTargetFields) : "");
                                    }
                                    break;

                                case "CONTACT":
                                    if (sSourceFields.Length == 0) {
                                        if (string.Compare(ItemType, "DOCUMENT") == 0 || (string.Compare(ItemType, "FOLDER") == 0 && MailAddressField("MAILADDRESS").Length > 0)) {
                                            sSourceFields = "SALUTATION,INITIALS,SURNAME,FIRSTNAME,PREFIX,PHONE1,PHONE2,PHONE3,FAX1,FAX2";
                                            sTargetFields = sSourceFields;
                                        }

                                        // We must join also the address
                                        bRemoveMacroFields = true;
                                    }

                                    // Koppeling met contactnaam: In de linked items zitten de contact velden 'onder' de adres velden,
                                    // dit komt omdat velden gekopieerd worden vanuit adres naar contact
                                    if (bContactLinkedAsAddress) {
                                        string sSourceFieldsAddress;
                                        string sTargetFieldsAddress;
                                        dornenoProfile.GetRelatedFieldNames(out sSourceFieldsAddress, out sTargetFieldsAddress, "ADDRESS", false, false);
                                        if (sSourceFieldsAddress.Length == 0) {
                                            if (string.Compare(ItemType, "DOCUMENT") == 0) {
                                                GetFixedFieldNames(ref sSourceFieldsAddress, ref sTargetFieldsAddress);
                                            } else if (string.Compare(ItemType, "FOLDER") == 0) {
                                                if (FormFields.Contains("INITIALS")) {
                                                    sSourceFieldsAddress = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,PHONE1,FAX1,INITIALS,PREFIX,,,";
                                                    sTargetFieldsAddress = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,PHONE1,FAX1,INITIALS,PREFIX,SURNAME,FIRSTNAME,SALUTATION";
                                                } else {
                                                    sSourceFieldsAddress = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,PHONE1,FAX1";
                                                    sTargetFieldsAddress = sSourceFieldsAddress;
                                                }
                                            } else if (sTargetFields.IndexOf("COMPANY") == -1) {
                                                if (string.Compare(ItemType, "DOCUMENT") == 0 || string.Compare(ItemType, "FOLDER") == 0) {
                                                    sSourceFieldsAddress += ",COMPANY";
                                                    sTargetFieldsAddress += ",COMPANY";
                                                }
                                            }
                                            FormFields.RemoveMacroFieldsFromDefaultFields(ref sTargetFieldsAddress, ref sSourceFieldsAddress, ',');
                                        }
                                        sSourceFields = sSourceFields + "," + sSourceFieldsAddress;
                                        sTargetFields = sTargetFields + "," + sTargetFieldsAddress;
                                        sSourceFields += ",SURNAME";
                                        sTargetFields += ",SURNAME";

                                        sSourceFields = sSourceFields.Replace("COMPANY", "SURNAME");
                                    }
                                    break;
                            }
                        }
                        if (bRemoveMacroFields) {
                            FormFields.RemoveMacroFieldsFromDefaultFields(ref sTargetFields, ref sSourceFields, ',');
                        }

                        // Postcode flow: no role items selected for the linked folder, so don't copy fields
                        if (bIsPostcodeFlowLinking &&
                            (string.Compare(di.ItemType, "FOLDER", true) == 0) &&
                            di.DisplayContext["SelectedRoleItemsCount"] != null &&
                            DornenoGlobal.ConvertNullToInt32(di.DisplayContext["SelectedRoleItemsCount"]) == 0) {
                            return;
                        }

                        if (sSourceFields.Length > 0 && sTargetFields.Length > 0) {
                            // Copy items
                            Application.Item.CopyItemFields(di, this, sSourceFields, sTargetFields);

                            // Link the address or contact
                            switch (di.ItemType) {
                                case "CONTACT":
                                    if (bAddressContactLink && !(bRecursiveCallByContact || bContactLinkedAsAddress)) {
                                        CopyLinkFields(di.ItemKey, true);
                                    }
                                    break;
                                case "FOLDER":
                                    if (m_App.Config.CopyAddressOnFolderLink) {
                                        // create link between current item and address
                                        if (string.Compare(ItemType, "DOCUMENT") == 0 || Application.Item.IsCustomItemType(ItemType)) {
                                            string[] reqFields = sSourceFields.Split(',');
                                            int idx = Array.IndexOf(sTargetFields.Split(','), "COMPANY") as int? ?? -1;
                                            string addrKey;
                                            string contKey;
                                            if (idx >= 0 && reqFields.Length > idx && string.Compare(reqFields[idx], "COMPANY", true) == 0 &&
                                                m_App.Item.FindLinkedCompanyAddressOrContact(di, out addrKey, out contKey)) {
                                                string sRelTypeFolder = string.Empty;

                                                if (addrKey.Length > 0) {
                                                    sRelTypeFolder = Application.Item.GetRelType("ADDRESS", ItemType);
                                                    if (sRelTypeFolder.Length > 0) {
                                                        bool bLinkExists = m_App.Item.ItemRelExists(addrKey, ItemKey);
                                                        bool bShouldCopyRoleRelLinks = true;
                                                        string sItemRelExt = string.Empty;
                                                        string sRoleKey = string.Empty;
                                                        string sSelectedRoleKey = "SELECTEDADDRESSROLE_" + ItemKey;

                                                        if (m_App.Cache.InMemoryCache.Contains(sSelectedRoleKey)) {
                                                            RefCopySelectedRoleLinkedItems =
                                                                (Hashtable)m_App.Cache.InMemoryCache[sSelectedRoleKey];
                                                        }

                                                        if ((RefCopySelectedRoleLinkedItems != null) &&
                                                            (RefCopySelectedRoleLinkedItems.Count > 0) &&
                                                            (Application.Item.IsValidItemTypeForRole("ADDRESS"))) {

                                                            // Is valid address role set to address for the item ?									
                                                            bShouldCopyRoleRelLinks = Application.Item.GetRoleAndItemrelExtKey(RefCopySelectedRoleLinkedItems, addrKey, "ADDRESS", out sRoleKey, out sItemRelExt);

                                                            if (bShouldCopyRoleRelLinks) {
                                                                RelExtension.ItemKey = sItemRelExt;
                                                                bShouldCopyRoleRelLinks = RelExtension.CanLink();
                                                            } else {

                                                                // Check address for any link
                                                                if (GetLinkedItemKeyFromFieldValue("ADDRESS").Length == 0) {
                                                                    string[] linkedItems = GetRelItemKeys("ADDRESS", false, Dorneno.GaltaNia.GaltaNia.ItemRelIncludeRecords.ActiveItems);
                                                                    if (linkedItems != null && linkedItems.Length > 0) {
                                                                        // use the company of the first linked address
                                                                        ItemDataRow["COMPANY"] = Application.Item.QueryField("COMPANY",
                                                                            linkedItems[0]);
                                                                    }
                                                                }
                                                            }
                                                        }

                                                        if ((!bLinkExists & bShouldCopyRoleRelLinks) || DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]).Length == 0) {
                                                            // Set also the fields of this item
                                                            CopyLinkFields(addrKey, false, true);
                                                        }

                                                        if (!bLinkExists & bShouldCopyRoleRelLinks) {
                                                            string sNewRelKey = string.Empty;
                                                            LinkItemByKey(addrKey, sRelTypeFolder, true, -1L, false,
                                                                        "ADDRESS", ref sNewRelKey, sItemRelExt, sRoleKey);
                                                        }
                                                    }

                                                    if ((string.Compare(ItemType, "DOCUMENT") == 0 || Application.Item.IsCustomItemType(ItemType)) && m_App.Config.AutoLinkFolderContacts) {
                                                        string[] aContKeys = m_App.Item.FindLinkedContactsForAddress(di, addrKey);

                                                        if (aContKeys != null && aContKeys.Length > 0) {
                                                            GaltaNia.RelTypeInfo oRelType = GetRelTypeInfo(aContKeys[0], ItemType);

                                                            if (oRelType.RelTypeKey.Length > 0 && oRelType.ChildType.Length > 0) {
                                                                foreach (string sContKey in aContKeys) {
                                                                    if (!m_App.Item.ItemRelExists(sContKey, ItemKey)) {
                                                                        LinkItemByKey(sContKey, oRelType.RelTypeKey, string.Compare(ItemType, oRelType.ChildType) == 0, string.Empty, addrKey);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                } else {
                                                    // Link to contactname afkomstig uit contact
                                                    sRelTypeFolder = GetRelTypeForContactLinkedAsAddress();
                                                    if (sRelTypeFolder.Length == 0) {
                                                        sRelTypeFolder = Application.Item.GetRelType("CONTACT", ItemType);
                                                    }

                                                    if (sRelTypeFolder.Length > 0) {
                                                        bool bLinkExists = m_App.Item.ItemRelExists(contKey, ItemKey);
                                                        if (!bLinkExists || DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]).Length == 0) {
                                                            // Set also the fields of this item	
                                                            CopyLinkFields(contKey, false, true);
                                                        }

                                                        if (!bLinkExists) {
                                                            LinkItemByKey(contKey, sRelTypeFolder, true, false);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Update ZTC format field
        /// </summary>
        /// <param name="di">Item to link.</param>
        private void UpdateZtcField(IGaltaNia di) {
            try {
                if (Application.Config.UseZtcFieldIndex) {
                    bool bIsAFolder = false;
                    bool bHasZtcRootBook = false;

                    // If its a folder, check the root book
                    if (this is IGaltaNiaFolder) {
                        bIsAFolder = true;
                        bHasZtcRootBook = ((IGaltaNiaFolder)this).Container.HierarchicalRootBookKey == Application.Config.ZtcRootBookKey;
                    }

                    // If the item to link is a folder, check the root book
                    if (di != null && di is IGaltaNiaFolder) {
                        bIsAFolder = true;
                        bHasZtcRootBook = bHasZtcRootBook || (di.Container.HierarchicalRootBookKey == Application.Config.ZtcRootBookKey);
                    }

                    // If one item is a folder and it has the ztc root book, mark al items as ZTC
                    if (bIsAFolder) {
                        if (bHasZtcRootBook) {
                            if (!DornenoGlobal.ConvertNullToBool(ItemDataRow["IT_ZTC"])) {
                                ItemDataRow["IT_ZTC"] = "1";
                            }
                            if (di != null && !DornenoGlobal.ConvertNullToBool(di.ItemDataRow["IT_ZTC"])) {
                                di.ItemDataRow["IT_ZTC"] = "1";
                                Application.Item.UpdateItemField(di.ItemKey, "IT_ZTC", "1");
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Compare item database and folder key.
        /// </summary>
        /// <param name="diTarget">Item to compare.</param>
        [Obsolete("This method is obsolete now. Please use CompareDefaultBookKey instead.")]
        public bool CompareDefaultFolderBookKey(IGaltaNia diTarget) {
            return CompareDefaultBookKey(diTarget);
        }

        /// <summary>
        /// Compare item database and book key.
        /// </summary>
        /// <param name="diTarget">Item to compare.</param>
        public bool CompareDefaultBookKey(IGaltaNia diTarget) {
            bool bResult = false;

            try {
                if (diTarget != null) {
                    if (string.Compare(ItemType, "DOCUMENT") == 0 || string.Compare(ItemType, "FOLDER") == 0) {
                        if (ParentItem.Length > 0) {
                            string sPLookKey = string.Empty;
                            bool bCompareParent;
                            switch (diTarget.ItemType) {
                                case "FOLDER":
                                    sPLookKey = Container.DefaultFolderBook;
                                    break;
                                case "ADDRESS":
                                    sPLookKey = Container.DefaultAddressBook;
                                    break;

                            }
                            bCompareParent = string.Compare(sPLookKey, diTarget.ParentItem, true) == 0;
                            bResult = sPLookKey.Length == 0 | bCompareParent;

                            // Hierarchical: check also default key in root book
                            if (!bCompareParent && diTarget.Container.IsHierarchicalBook && string.Compare(sPLookKey, diTarget.Container.HierarchicalRootBookKey, true) == 0) {
                                bResult = true;
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
            return bResult;
        }

        /// <summary>
        /// Fixed field names for linking entities.
        /// </summary>
        /// <param name="sSourceFields">Source fields.</param>
        /// <param name="sTargetFields">Target fields.</param>
        private void GetFixedFieldNames(ref string sSourceFields, ref string sTargetFields) {
            sSourceFields = "COMPANY,MAILADDRESS,ZIPCODE,CITY,COUNTRY,TEXT2,SURNAME,FIRSTNAME,SALUTATION";

            if (FormFields.Contains("INITIALS")) {
                sSourceFields += ",INITIALS";
            }

            sSourceFields += ",PREFIX,PHONE1,PHONE2,PHONE3,FAX1,FAX2";

            // Normal copy all field
            sTargetFields = sSourceFields.Replace("TEXT2", "TEXT1");
        }

        /// <summary>
        /// Get MailAddressField of name and company (used by COntact, Document and User info item)
        /// </summary>
        /// <param name="sFieldName"> Name of the mail field.</param>
        /// <returns>Name of mail field.</returns>
        private string MailAddressField(string sFieldName) {
            string sItemType = "|" + ItemType + "|";
            string sResult = "";

            // check mailadres in document, contact, user info and Address
            switch (DornenoGlobal.ConvertNullAndTrim(sFieldName.ToUpper())) {
                case "MAILADDRESS":
                    if (("|DOCUMENT|ADDRESS|CONTACT|USRINFO|FOLDER|DSPITEM|".IndexOf(sItemType) >= 0) && FormFields.Contains("ZIPCODE") && FormFields.Contains("CITY")) {
                        sResult = "MAILADDRESS|ZIPCODE|CITY";
                    }
                    break;
                case "TEXT3":
                    // check also address for other related fields on active form
                    if (("|ADDRESS|".IndexOf(sItemType) >= 0) && FormFields.Contains("TEXT4") && FormFields.Contains("TEXT5")) {
                        sResult = "TEXT3|TEXT4|TEXT5";
                    }
                    break;
            }
            return sResult;
        }

        public bool SetItemRelExtension(string sItemKeyToLink, string sItemTypeToLink, string sRelTypeKey, bool bLinkAsParent) {
            bool bResult = false;

            try {
                if (RelExtension != null && m_App.Config.ItemRelExtensionExist) {
                    string sParentKey = string.Empty;
                    string sChildKey = string.Empty;
                    string sParentType = string.Empty;
                    string sChildType = string.Empty;

                    if (bLinkAsParent) {
                        sParentKey = sItemKeyToLink;
                        sChildKey = ItemKey;
                        sParentType = sItemTypeToLink;
                        sChildType = ItemType;
                    } else {
                        sParentKey = ItemKey;
                        sChildKey = sItemKeyToLink;
                        sParentType = ItemType;
                        sChildType = sItemTypeToLink;
                    }
                    bResult = RelExtension.SetItemRelExtension(sParentKey, sParentType, sChildKey, sChildType, sRelTypeKey);
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
            return bResult;
        }

        /// <summary>
        /// duplication option verify for other item type except address
        /// </summary> 
        public bool VerifyItemRelExtension(string sParentKey, string sMailingCodeKey) {
            bool validationResponse = true;

            try {
                if (!m_App.Config.ItemRelExtensionExist) {
                    return validationResponse;
                }

                // Relations with a semantic address and person (BDUP_ADR_CNT) are allowed
                string strSelect = "SELECT ITEMREL_KEY, ITEMREL_EXTENSION_KEY, CHILD_TYPE FROM ITEMREL " +
                                    "WHERE PARENT_KEY =" + m_App.DataConn.SqlEncode(ItemKey) +
                                    " AND CHILD_KEY=" + m_App.DataConn.SqlEncode(sMailingCodeKey) +
                                    " AND ITEMREL_DELETED IS NULL " +
                                    " AND RELTYPE_KEY <> 'BDUP_ADR_CNT'" +
                                    " AND RELTYPE_KEY <> 'CONTACTMAIL2'";

                DataRow row = m_App.DataConn.SqlFirstRow(strSelect, Dorneno.DornenoApp.Db.Index.ITEMREL_INI00461);
                if (row != null) {
                    string sItemRelExtKey = DornenoGlobal.ConvertNullAndTrim(row["ITEMREL_EXTENSION_KEY"]);
                    if (sItemRelExtKey.Length == 0) {

                        if (string.Compare(DornenoGlobal.ConvertNullAndTrim(row["CHILD_TYPE"]), "TABLECON", true) != 0) {
                            validationResponse = m_App.Item.VerifyContactDuplicates(ItemKey, sParentKey, sMailingCodeKey);
                        } else {
                            validationResponse = true;
                        }
                    } else {
                        string sParentAddr = m_App.Item.GetItemParent(sItemRelExtKey);
                        if (sParentKey.Length > 0) {
                            validationResponse = (string.Compare(sParentAddr, sParentKey, true) == 0);
                        } else {
                            validationResponse = true;
                        }
                    }
                }
                else {
                    validationResponse = false;
                }
            }
            catch(System.Exception ex) {
                System.Diagnostics.Trace.WriteLine(ex);
            }
            return validationResponse;
        }

        /// <summary>
        /// Clear linked document cache for parent item when link or unlink
        /// </summary>
        /// <param name="sParentKey">Key of the parent item.</param>
        private void ClearLinkedDocumentCache(string sParentKey) {
            try {
                if (HttpContext.Current != null) {
                    string sCacheKey = m_App.User.UserName + "_" + sParentKey;
                    HttpContext.Current.Cache.Remove("LINKEDDOC_" + sCacheKey);
                    HttpContext.Current.Cache.Remove("TIMESTAMP_" + sCacheKey);
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        public void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, -1L);
        }

        /// <summary>
        ///  Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="lSequence">Sequence number of the relationtype.</param>
        public void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, lSequence, false);
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="bPrimaryRel">Define whether the relation is primary or not.</param>
        public void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, bool bPrimaryRel) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, -1L, bPrimaryRel);
        }

        /// <summary>
        /// This function should be used for all link actions.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="bPrimaryRel">PrimaryRelation</param>
        /// <param name="lSequence">Sequence number of the relationtype.</param>
        public virtual void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence, bool bPrimaryRel) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, lSequence, bPrimaryRel, string.Empty);
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="sItemTypeToLink">Item Type of item to link.</param>
        public void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, string sItemTypeToLink) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, -1L, false, sItemTypeToLink);
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="sItemTypeToLink">Item Type of item to link.</param>
        /// <param name="sItemRelExtra">Relation extra with address key.</param>
        public void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, string sItemTypeToLink, string sItemRelExtra) {
            string sRelItemKey = string.Empty;
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, -1L, false, sItemTypeToLink, ref sRelItemKey, sItemRelExtra);
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="lSequence">Sequence number of the relationtype.</param>
        /// <param name="bPrimaryRel">Define whether the relation is primary or not.</param>
        /// <param name="sItemTypeToLink">Item Type of item to link.</param>
        public virtual void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence, bool bPrimaryRel, string sItemTypeToLink) {
            string sRelItemKey = string.Empty;
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, lSequence, bPrimaryRel, sItemTypeToLink, ref sRelItemKey);
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="lSequence">Sequence number of the relationtype.</param>
        /// <param name="bPrimaryRel">Define whether the relation is primary or not.</param>
        /// <param name="sItemTypeToLink">Item Type of item to link.</param>
        /// <param name="sRelItemKey">Key of the item in the link table</param>
        public virtual void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence, bool bPrimaryRel, string sItemTypeToLink, ref string sRelItemKey) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, lSequence, bPrimaryRel, sItemTypeToLink, ref sRelItemKey, string.Empty);
        }

        /// <summary>
        /// Links the current item to another item.
        /// </summary>
        /// <param name="sItemKeyToLink">Key to the item you want to link to.</param>
        /// <param name="sRelType">Name of the relationtype.</param>
        /// <param name="bLinkAsParent">Should the current item be the parent of the link?</param>
        /// <param name="lSequence">Sequence number of the relationtype.</param>
        /// <param name="bPrimaryRel">Define whether the relation is primary or not.</param>
        /// <param name="sItemTypeToLink">Item Type of item to link.</param>
        /// <param name="sRelItemKey">Key of the item in the link table</param>
        /// <param name="sItemRelExtra">Relation extra with address key.</param>
        public virtual void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, long lSequence, bool bPrimaryRel, string sItemTypeToLink, ref string sRelItemKey, string sItemRelExtra) {
            LinkItemByKey(sItemKeyToLink, sRelType, bLinkAsParent, lSequence, bPrimaryRel, sItemTypeToLink, ref sRelItemKey, sItemRelExtra, string.Empty);
        }
        #endregion
    }
}

/*
 * Moves values between an item's edit form and its linked Word documents.
 * UpdateContentControlFromItem pushes the item's changed fields, and its memo when flagged, into
 * the content controls of each related BLOB item whose SUBJECT2 ends in .DOCX.
 * UpdateItemFromContentControl works in the other direction. It sends each field node of an item
 * XML document through HandleXmlEditFormNode, which normalises the text into the item's data row.
 * It then hands any "key" attribute to HandleXmlEditFormAttribute, which links or relinks items,
 * after an optional plugin container step in PrepareChildItemForLinkFormAttributes and
 * LinkItemsFromPluginObject. EditFormXmlIsChanged compares the same XML shape with the row without
 * writing. Each public method traces exceptions instead of rethrowing, so a failure shows up only
 * as a skipped update or a false result.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.DornenoSec;
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// Works on di, not on this instance, except that the merge profile comes from
        /// this.FormFields and the config checks use m_App. Nothing happens unless di is a main
        /// item type with a BLOB relation type and at least one related DOCX blob.
        /// BlobKeyForContentControl is cleared only when there was something to merge.
        /// </summary>
        public void UpdateContentControlFromItem(IGaltaNia di, bool IsMemoFieldChanged)
        {
            // Holds the current temp copy, if any. It is declared outside the try so the finally
            // block can delete a copy left behind when a blob step throws.
            string strImagePath = string.Empty;
            try
            {
                if (di.IsMainItemType)
                {
                    // loop through all main item's blob items associated with the nominated blob type rel type
                    GaltaNia.GaltaNia.RelTypeInfo relTypeInfo = di.GetRelTypeInfo(di.ItemKey, "BLOB");
                    // Without a BLOB relation type for di, no document is touched.
                    if (!string.IsNullOrEmpty(relTypeInfo.RelTypeKey))
                    {
                        GaltaNia.GetRelItemKeysParameters dornenoRelItemKeysParameters = new GetRelItemKeysParameters();
                        // SUBJECT2 is passed through UpperWhenNeeded before it is compared with
                        // the upper-case pattern '%.DOCX', so only file names with that extension
                        // are returned.
                        dornenoRelItemKeysParameters.ItemFilterCondition = Application.DataConn.UpperWhenNeeded("I.SUBJECT2") + " LIKE '%.DOCX'";
                        string[] relItemKeys = di.GetRelItemKeys("BLOB", relTypeInfo.RelTypeKey, true, dornenoRelItemKeysParameters);
                        if (relItemKeys != null && relItemKeys.Length > 0)
                        {
                            // Clone copies the schema of the item's table but no rows. The single
                            // new row is filled below, and the columns are trimmed to just the
                            // changed fields.
                            DataTable dataTableForContentControl = di.ItemDataRow.Table.Clone();
                            DataRow dataRowForContentControl = dataTableForContentControl.NewRow();
                            int indexOfField = -1;
                            ArrayList changedItemFieldsOriginal = new ArrayList();
                            ArrayList changedItemFieldsCurrent = new ArrayList();

                            // The two lists are read as parallel: the first is searched for a
                            // column name, and the value at the same index of the second is taken
                            // as that field's current value.
                            di.ChangedItemFields(di.ItemDataRow, out changedItemFieldsOriginal, out changedItemFieldsCurrent, false);
                            if (IsMemoFieldChanged)
                            {
                                // MEMO is added as an extra column because the memo is read from
                                // the di.Memo property, not from the item's table.
                                dataTableForContentControl.Columns.Add("MEMO", typeof(string));
                                dataRowForContentControl["MEMO"] = di.Memo;
                            }
                            // With no changed fields and an unchanged memo there is nothing to
                            // merge. The documents are then not opened and
                            // BlobKeyForContentControl is left as it is.
                            if ((changedItemFieldsOriginal != null && changedItemFieldsOriginal.Count > 0) || IsMemoFieldChanged)
                            {
                                // Iterates the source table's columns while removing from the
                                // clone, so removal does not disturb the enumeration. Example:
                                // with columns SUBJECT1, SUBJECT2 and DATE1 where only SUBJECT1
                                // changed, the clone keeps SUBJECT1 holding the new value and
                                // drops the other two, so the merge only carries changed fields.
                                foreach (DataColumn itemField in di.ItemDataRow.Table.Columns)
                                {
                                    indexOfField = changedItemFieldsOriginal.IndexOf(itemField.ColumnName);
                                    if (indexOfField > -1)
                                    {
                                        dataRowForContentControl[itemField.ColumnName] = changedItemFieldsCurrent[indexOfField];
                                    }
                                    else
                                    {
                                        dataTableForContentControl.Columns.Remove(itemField.ColumnName);
                                    }
                                }
                                IGaltaNiaBlob idiBlob = null;

                                // The display context may name one blob that the loop below must
                                // skip. It is cleared after the loop, so the skip applies to a
                                // single call only.
                                string strBlobKeyForContentControl = DornenoGlobal.ConvertNullAndTrim(((IDictionary)di.DisplayContext)["BlobKeyForContentControl"]);
                                DornenoMerge dornenoMerge = new DornenoMerge();
                                dornenoMerge.Application = m_App;
                                // The merge profile comes from this instance's form fields, while
                                // the merged data comes from di.
                                dornenoMerge.LoadProfile(this.FormFields);
                                foreach (string blobKey in relItemKeys)
                                {
                                    // Deletes a temp copy that the previous iteration left behind,
                                    // for example when the content control check failed and the
                                    // write-back with its delete was skipped.
                                    if (!string.IsNullOrEmpty(strImagePath) && File.Exists(strImagePath))
                                    {
                                        File.Delete(strImagePath);
                                    }
                                    strImagePath = string.Empty;
                                    // continue if it is already updated, that is sent in idc[iBlob]
                                    if (string.Compare(blobKey, strBlobKeyForContentControl, true) != 0)
                                    {
                                        idiBlob = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(blobKey, di.Application, "BLOB") as IGaltaNiaBlob;
                                        // Picks the template handler for the blob's file
                                        // extension. A null handler, or a blob whose file does not
                                        // exist, skips the blob. The handler is later cast to
                                        // DornenoOpenXmlContentControlTemplate, and a failed cast
                                        // ends the whole loop in the catch.
                                        DornenoTemplateFile dornenoTemplateFile = DornenoTemplateFile.GetInstance(Path.GetExtension(idiBlob.FileName), true);
                                        if ((dornenoTemplateFile != null) && idiBlob.FileExists)
                                        {
                                            // Without database file storage, the blob's FileName
                                            // on disk is edited in place. The same conditional
                                            // expression picks either the temp path or FileName in
                                            // each call below.
                                            if (m_App.Config.DatabaseFileStorageEnabled && idiBlob.DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.BlobExists)
                                            {
                                                // With database file storage, the document is edited
                                                // in a temp copy on disk. If the blob has no binary,
                                                // strImagePath stays empty, and the later calls receive
                                                // that path.
                                                strImagePath = Path.GetTempFileName();
                                                idiBlob.DatabaseBlob.WriteDefaultToDisk(strImagePath);                                            }

                                            // before updating the content control, check wheather the blob file contains valid content control
                                            if (DornenoGlobal.IsValidContentControlFile(m_App.Config.DatabaseFileStorageEnabled ? strImagePath : idiBlob.FileName, di.Application, idiBlob) && DornenoGlobal.ConvertNullAndTrim(((IGaltaNia)idiBlob).ItemKey).Length > 0)
                                            {
                                                // Three steps in order.
                                                // UpdateContentControlFromItemData returns a merge
                                                // row built from the file and the changed-field row.
                                                // Custom property fields of di are added to that
                                                // row. Only then are the document's content controls
                                                // written from it.
                                                DataRow dataRowForContentControl1 = dornenoMerge.UpdateContentControlFromItemData(m_App.Config.DatabaseFileStorageEnabled ? strImagePath : idiBlob.FileName, dataRowForContentControl);
                                                dornenoMerge.AddCustomPropFieldsToMergeData(m_App.Config.DatabaseFileStorageEnabled ? strImagePath : idiBlob.FileName, dataRowForContentControl1, di);
                                                ((DornenoOpenXmlContentControlTemplate)dornenoTemplateFile).UpdateContentControlFields(m_App.Config.DatabaseFileStorageEnabled ? strImagePath : idiBlob.FileName, dataRowForContentControl1);
                                                if (m_App.Config.DatabaseFileStorageEnabled)
                                                {
                                                    // Write the edited temp copy back into the database
                                                    // blob, then delete it. Otherwise the temp file is
                                                    // deleted at the next blob or when the method ends.
                                                    idiBlob.DatabaseBlob.CurrentFileVersion.DefaultFileRepresentation.DBinary.ReadFromDisk(strImagePath);
                                                    File.Delete(strImagePath);
                                                }
                                            }
                                        }
                                    }
                                }                                
                                ((IDictionary)di.DisplayContext)["BlobKeyForContentControl"] = string.Empty;                                
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced; the caller gets no signal that some documents were not
                // updated.
                Trace.Write(ex);
            }
            finally
            {
                // A separate try keeps a failed delete of the temp file from raising out of the
                // finally block.
                try
                {
                    if (!string.IsNullOrEmpty(strImagePath) && File.Exists(strImagePath))
                    {
                        File.Delete(strImagePath);
                    }
                }
                catch (Exception ex)
                {
                    Trace.Write(ex);
                }
            }
        }

        /// <summary>
        /// Expects the item element as the document's first child, with one child element per
        /// field, named after the field. Nodes are handled in document order, so a node handled
        /// later can overwrite a column set by an earlier one; for example, URL and URL_DDL nodes
        /// both write the URL column.
        /// </summary>
        public void UpdateItemFromContentControl(XmlDocument xdItemData)
        {
            try
            {
                if (xdItemData != null && xdItemData.ChildNodes.Count > 0)
                {
                    XmlNode itemNode = xdItemData.ChildNodes[0];
                    if (itemNode != null)
                    {
                        for (int fieldNodeX = 0; fieldNodeX < itemNode.ChildNodes.Count; fieldNodeX++)
                        {
                            string fieldName = itemNode.ChildNodes[fieldNodeX].Name;
                            HandleXmlEditFormNode(fieldName, itemNode.ChildNodes[fieldNodeX]);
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
        /// Converts one posted field into item data in three stages. First a switch handles special
        /// field names: it renames the field, returns early or sets other columns. Next a generic
        /// path normalises the text and writes it to the column of the same name. Last, every
        /// attribute of the node is handled. A return inside the switch skips both the generic
        /// write and the attribute handling.
        /// </summary>
        private void HandleXmlEditFormNode(string sFieldName, XmlNode xnItemField)
        {
            try
            {
                // InnerText gathers the text of all descendants. This text is the value the rest
                // of the method rewrites step by step.
                string sValue = xnItemField.InnerText;

                bool bFieldValueAssigned = false;
                string sFieldValue = string.Empty;
                // Set only for FUNCTION on IBM DB2. It forces the generic path even when the table
                // has no FUNCTION column, and it renames the target column before writing.
                bool bDBProviderIsIBMDB2 = false;

                switch (sFieldName)
                {
                    case "SEQUENCE":
                    {
                        string sParentKey = DornenoGlobal.ConvertNullAndTrim(((IDictionary)this.DisplayContext)["ParentKey"]);
                        // Blanking the name makes it match neither MEMO nor any data column, so
                        // the value is not stored as a field. The attributes are still handled,
                        // under the empty name.
                        if ((string.Compare(this.ItemType, "WORKFLOWLINKINSTANCE", true) == 0) && (sParentKey.Length > 0) && sParentKey.StartsWith("AB_"))
                        {
                            sFieldName = string.Empty; // do not try to parse this field value, since, this belongs to the workflow activity
                        } else if (string.Compare(this.ChildType, "WFLINKINSTANCE", true) == 0)
                        {
                            sFieldName = "IT_SEQUENCE";
                        }
                        else
                        {
                            sFieldName = "IT_SEQUENCE";
                        }
                        break;
                    }
                    case "PROCESSED":
                        // A read-only node whose text still equals its orgval attribute, ignoring
                        // case, is ignored entirely, attributes included, so the stored value is
                        // not rewritten.
                        if (xnItemField.Attributes["readonly"] != null && xnItemField.Attributes["orgval"] != null && DornenoGlobal.ConvertNullToBool(xnItemField.Attributes["readonly"].Value) && string.Compare(xnItemField.Attributes["orgval"].Value, sValue, true) == 0)
                        {
                            return;
                        }
                        // The boolean is stored as a one-letter flag. False gives 'N'. True gives
                        // 'Y' when the user's language is exactly "EN" (compared case-sensitively)
                        // and 'J' otherwise.
                        if (DornenoGlobal.ConvertNullToBool(sValue))
                        {
                            if (string.Compare(this.Application.User.Language, "EN") == 0)
                            {
                                sValue = "Y";
                            }
                            else
                            {
                                sValue = "J";
                            }
                        }
                        else
                        {
                            sValue = "N";
                        }
                        break;
                    case "ADDRESSTYPE":
                        // A false value skips the link handling and goes straight to the generic
                        // path.
                        if (!DornenoGlobal.ConvertNullToBool(sValue))
                        {
                            break;
                        }
                        // Looks up the item's current ADDRESSTYPE child link. Relations marked
                        // deleted are excluded by the ITEMREL_DELETED condition.
                        string sql = "SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = " + m_App.DataConn.SqlEncode(this.ItemKey) + " AND CHILD_TYPE = 'ADDRESSTYPE' AND ITEMREL_DELETED IS NULL";
                        string sCurrentDefaultLink = this.Application.DataConn.SqlFirstString(sql);
                        string sDefaultAddressType = this.m_App.User.DefaultAddressType;
                        // If the linked address type already equals the user's default, no link or
                        // BOL1 change is made.
                        if (string.Compare(sCurrentDefaultLink, sDefaultAddressType) == 0)
                        {
                            break;
                        }
                        // Remove current default address, if any
                        if (sCurrentDefaultLink.Length > 0)
                        {
                            this.UnlinkItemByKey(sCurrentDefaultLink, "CONTACTDEFAULTADDRTYPE", false);
                        }
                        // The user's default decides BOL1. Z gives 0. P gives 1 without a new
                        // link. Any other value gives 1 and is linked as the new
                        // CONTACTDEFAULTADDRTYPE child. The generic path still runs afterwards.
                        switch (sDefaultAddressType)
                        {
                            case "Z":
                                this.ItemDataRow["BOL1"] = "0";
                                break;
                            case "P":
                                this.ItemDataRow["BOL1"] = "1";
                                break;
                            default:
                                this.ItemDataRow["BOL1"] = "1";
                                this.LinkItemByKey(this.m_App.User.DefaultAddressType, "CONTACTDEFAULTADDRTYPE", false);
                                break;
                        }
                        break;
                    case "SUBJECT2":
                        // For non-BLOB items, or a BLOB without a stored SUBJECT2, the field goes
                        // through the generic path instead.
                        if (string.Compare(this.ItemType, "BLOB") != 0 || DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sFieldName]).Length <= 0)
                        {
                            break;
                        }
                        // For a BLOB, the file name is replaced only when renaming is allowed, the
                        // user may edit, the value is not empty and the node has no key attribute.
                        // Either way the method returns, so the generic path and the attributes
                        // are skipped.
                        if (this.Application.Config.AllowToRenameFiles && this.Rights.MayEdit && !string.IsNullOrEmpty(sValue) && xnItemField.Attributes["key"] == null)
                        {
                            this.ItemDataRow[sFieldName] = sValue;
                        }
                        return;
                    case "BARCODE":
                        // A non-empty barcode takes the generic path.
                        if (sValue != null && sValue.Length != 0)
                        {
                            break;
                        }
                        XmlAttribute xaNodeAttribute = xnItemField.Attributes["orgval"];
                        // An empty barcode whose orgval attribute is present and also empty is
                        // dropped, with no write and no attribute handling. Any other empty
                        // barcode falls through and is written as empty.
                        if (xaNodeAttribute == null || xaNodeAttribute.Value == null || xaNodeAttribute.Value.Length != 0)
                        {
                            break;
                        }
                        return;
                    case "URL_DDL":
                    case "URL":

                        // Blank URLs take the generic path unchanged.
                        if (DornenoGlobal.ConvertNullAndTrim(sValue).Length <= 0)
                        {
                            break;
                        }
                        string sUrl = DornenoGlobal.ConvertNullAndTrim(sValue);
                        // For a ZTCSharedCaseType container, semicolons become commas and the list
                        // is passed to GetParnerCustomerKey. The result replaces both the URL
                        // column and the value that the generic path writes.
                        if (sUrl.Length > 0 && this.Container.ZTCSharedCaseType)
                        {
                            sUrl = this.Container.GetParnerCustomerKey(sUrl.Replace(";", ","));
                            sValue = sUrl;
                        }

                        // The URL column is set for both URL and URL_DDL nodes. The generic path
                        // then also writes the node's own column if the table has one.
                        this.ItemDataRow["URL"] = sUrl;
                        break;
                    case "SALUTATION":
                        // SALUTATION is written directly only when the container has no
                        // OrganizationalUnitId and a value was sent. Either way the field then
                        // continues to the generic path.
                        if (!string.IsNullOrEmpty(((IGaltaNia)this.Container).OrganizationalUnitId) || string.IsNullOrEmpty(sValue))
                        {
                            break;
                        }
                        this.ItemDataRow["SALUTATION"] = sValue;
                        break;
                    case "FUNCTION":
                        bDBProviderIsIBMDB2 = m_App.DataConn.DbType == DbProvider.IBMDB2;
                        break;
                }

                // Handles the folder field. With SortOnDesc on, the posted text is replaced by a
                // value read from the chosen folder. The folder comes from the node's key
                // attribute, or else is found as a FOLDER parent whose SUBJECT1 starts with the
                // upper-cased text. Marking the value as assigned here skips the later
                // normalisation steps, except the decimal check.
                if (string.Compare(sFieldName, FolderTableField(), true) == 0)
                {
                    if (m_App.Config.SortOnDesc)
                    {
                        string sFolderKey = DornenoGlobal.GetAttributeValueFromNode(xnItemField, "key", string.Empty);
                        if (sFolderKey.Length == 0)
                        {
                            sFolderKey = m_App.Item.FindParentItem(this.ItemKey, "FOLDER", string.Empty, m_App.DataConn.UpperWhenNeeded("SUBJECT1") + " LIKE " + m_App.DataConn.SqlEncode(sValue.ToUpper() + "%"));
                        }
                        if (sFolderKey.Length > 0)
                        {
                            // MARK is the default folder field to copy, and a form-field default
                            // macro of the form %FOLDER_name% can name another one. Example: the
                            // default '%FOLDER_SUBJECT3%' gives 'SUBJECT3%' after Substring and
                            // 'SUBJECT3' after TrimEnd. That name is used only if IsItemField
                            // accepts it.
                            string sFieldMarking = "MARK";
                            DornenoField dornenoField = FormFields[sFieldName, true];
                            if ((dornenoField != null) && dornenoField.DefaultIsMacro && dornenoField.DefaultValue.StartsWith("%FOLDER_"))
                            {
                                string sAlternateMarking = dornenoField.DefaultValue.Substring("%FOLDER_".Length).TrimEnd('%');
                                if (m_App.Item.IsItemField(sAlternateMarking))
                                {
                                    sFieldMarking = sAlternateMarking;
                                }
                            }
                            // If no folder is found, the posted text is kept as the value.
                            sValue = m_App.Item.QueryField(sFieldMarking, sFolderKey);
                        }
                    }
                    bFieldValueAssigned = true;
                    sFieldValue = sValue;
                }

                // The MEMO match is case-sensitive, and the value goes to the Memo property, not
                // to a column.
                if (String.Compare(sFieldName, "MEMO") == 0)
                {
                    this.Memo = sValue;
                }
                else if (this.ItemDataRow.Table.Columns.Contains(sFieldName) | bDBProviderIsIBMDB2)
                {
                    // Normalisation runs as a chain. Each step after the decimal check runs only
                    // while no earlier step produced a value. The last three steps count as
                    // producing one only when their output differs from the input.
                    DornenoField dornenoField = FormFields[sFieldName, true];
                    if (dornenoField != null)
                    {
                        // If the posted decimal equals the current value as it would be displayed,
                        // the raw stored number is used, so an unchanged field is not reparsed
                        // from its formatted text. This check runs even when the folder step
                        // already assigned a value.
                        if (dornenoField.FieldType == App.FieldType.Decimal)
                        {
                            string sFormattedDecimal = Application.FieldFormat.GetFormattedField(dornenoField, ItemDataRow[DornenoGlobal.TranslateItemField(dornenoField.Field)]);
                            if (String.Compare(sValue.Trim(), sFormattedDecimal.Trim()) == 0)
                            {
                                sFieldValue = DornenoGlobal.ConvertNumToStr(ItemDataRow[DornenoGlobal.TranslateItemField(dornenoField.Field)]);
                                bFieldValueAssigned = true;
                            }
                        }
                        if (!bFieldValueAssigned && MayUseUnchangedTableValue(dornenoField, xnItemField))
                        {
                            bFieldValueAssigned = true;
                            sFieldValue = sValue;
                        }
                        // For table-backed fields, displayed descriptions are mapped back to
                        // stored values. The result is cut to UsedLen with trailing spaces
                        // trimmed, and reduced to its first line unless the field is multi-line.
                        if (!bFieldValueAssigned && (dornenoField.TableKey.Length > 0))
                        {
                            sFieldValue = new GaltaNiaTable(dornenoField.TableKey, Application).TableDescriptionsToValues(sValue, dornenoField);
                            if (sFieldValue.Length > dornenoField.UsedLen)
                            {
                                sFieldValue = sFieldValue.Substring(0, dornenoField.UsedLen).TrimEnd();
                            }
                            if (!dornenoField.IsMultiLine)
                            {
                                sFieldValue = DornenoField.GetValueFirstLine(sFieldValue);
                            }
                            bFieldValueAssigned = string.Compare(sValue, sFieldValue) != 0;
                        }
                        if (!bFieldValueAssigned)
                        {
                            // The input mask is first stripped using the mask string alone. Only
                            // when that leaves text is it stripped again with the full field
                            // definition, starting from the original value.
                            sFieldValue = DornenoProfile.StripInputMaskFromValue(dornenoField.InputMask, sValue);
                            if (sFieldValue.Length > 0)
                            {
                                sFieldValue = DornenoProfile.StripInputMaskFromValue(dornenoField, sValue);
                            }
                            bFieldValueAssigned = String.Compare(sValue, sFieldValue) != 0;
                        }
                        if (!bFieldValueAssigned)
                        {
                            // The last step removes display formatting. If no step changed
                            // anything, the posted text is used as it is.
                            sFieldValue = DornenoProfile.StripFormatFromValue(dornenoField, sValue);
                            bFieldValueAssigned = string.Compare(sValue, sFieldValue) != 0;
                        }
                        if (bFieldValueAssigned)
                        {
                            sValue = sFieldValue;
                        }
                    }
                    if (dornenoField != null)
                    {
                        // Values longer than UsedLen are cut, except dates, which are turned into
                        // a timestamp string below.
                        if ((sValue.Length > dornenoField.UsedLen) && (dornenoField.FieldType != App.FieldType.Date))
                        {
                            sValue = sValue.Substring(0, dornenoField.UsedLen);
                        }
                    }
                    // ITEM_APPLIES_TO is a pipe-delimited list in which profiles appear as #NAME.
                    // The current upper-cased user name is appended when it is missing, unless the
                    // user is an admin or belongs to a listed profile. Example: '|USER1|' for user
                    // user2 with no matching profile becomes '|USER1|USER2|'. The append adds only
                    // a trailing pipe, so the value must already end with one.
                    if (String.Compare(sFieldName, "ITEM_APPLIES_TO", true) == 0 && sValue.Length > 0)
                    {
                        string sCurrentUser = m_App.User.UserName.ToUpper();
                        if (m_App.User.UserProfileKey.Length > 0)
                        {
                            string[] asMemberOfProfile = m_App.User.UserProfileNames.Split('|');
                            foreach (string sProfile in asMemberOfProfile)
                            {
                                if (sValue.IndexOf("|#" + sProfile.ToUpper() + "|") >= 0)
                                {
                                    sCurrentUser = string.Empty;
                                    break;
                                }
                            }
                        }
                        if (sCurrentUser.Length > 0 && sValue.IndexOf("|" + sCurrentUser + "|") == -1 && !m_App.User.IsAdminUser())
                        {
                            sValue = sValue + sCurrentUser + "|";
                        }

                    }
                    if (dornenoField != null)
                    {
                        // Dates posted in the field's display format are parsed with that format
                        // and stored as a timestamp string. If parsing gives DateTime.MinValue,
                        // the text is kept.
                        if (dornenoField.FieldType == App.FieldType.Date && sValue.Length > 0 && dornenoField.HasFormat)
                        {
                            DateTime dateValue = DornenoDate.StringToDate(sValue, dornenoField.Format);
                            if (dateValue != DateTime.MinValue)
                            {
                                sValue = DornenoGlobal.TimestampString(dateValue);
                            }
                        }

                    }
                    if (bDBProviderIsIBMDB2)
                    {
                        // On IBM DB2, the column name used for writing the FUNCTION value comes
                        // from GetCorrectFunctionFieldName.
                        sFieldName = DornenoGlobal.GetCorrectFunctionFieldName(m_App.DataConn.DbType);
                    }


                    // Fields without a form field definition, and fields whose format starts with
                    // 'display:', are never written to the row.
                    if (dornenoField != null)
                    {
                        if (!dornenoField.Format.StartsWith("display:"))
                        {
                            this.ItemDataRow[sFieldName] = DornenoGlobal.Parse(sFieldName, sValue);
                        }
                    }
                }

                // For group separator nodes, the value is stored as a per-user collapse state for
                // the parent item, keyed by the group name followed by _COLLAPSE.
                if (sFieldName.StartsWith("GROUPSEPARATOR_"))
                {
                    m_App.User.SetAppStatus(this.ParentItem, 1, sFieldName.Replace("GROUPSEPARATOR_", string.Empty) + "_COLLAPSE", sValue);
                }
                // Attributes are handled after the field value, under the possibly renamed field
                // name (IT_SEQUENCE, empty, or the DB2 function column).
                for (int attributeX = 0; attributeX < xnItemField.Attributes.Count; attributeX++)
                {
                    HandleXmlEditFormAttribute(sFieldName, xnItemField.Attributes[attributeX], xnItemField);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Decides whether a table-backed field's posted text can be kept unchanged instead of
        /// being translated from descriptions. The node needs a parentkey attribute, and either
        /// that attribute equals the table key or the field is COMPANY. Under those conditions a
        /// plugin table key qualifies at once.
        /// </summary>
        private bool MayUseUnchangedTableValue(DornenoField df, XmlNode xnItemField)
        {
            if (df.TableKey.Length > 0)
            {
                XmlAttribute xaParentKey = xnItemField.Attributes["parentkey"];
                bool bShouldHaveParentKey = string.Compare(df.Field, "COMPANY", true) == 0;
                if (xaParentKey != null && ((string.Compare(df.TableKey, xaParentKey.Value, true) == 0) || bShouldHaveParentKey))
                {
                    if (m_App.UsePluginType(df.TableKey))
                    {
                        return true;
                    }
                    XmlAttribute keyAttribute = xnItemField.Attributes["key"];
                    // Otherwise the node needs a non-empty key attribute, except for COMPANY. When
                    // orgval is present and matches the text ignoring case, COMPANY qualifies at
                    // once and other fields qualify only if the keyed item exists. The
                    // short-circuit reads the key attribute only after the outer condition has
                    // shown it is present.
                    if (bShouldHaveParentKey || (keyAttribute != null && keyAttribute.Value.Length > 0))
                    {
                        XmlAttribute xaOrgVal = xnItemField.Attributes["orgval"];
                        if (xaOrgVal != null && xaOrgVal.Value.Length > 0)
                        {
                            if (string.Compare(xaOrgVal.Value, xnItemField.InnerText, true) == 0)
                            {
                                return bShouldHaveParentKey || m_App.Item.ItemExists(keyAttribute.Value, true);
                            }
                        }
                        else if (xnItemField.InnerText.Length > 0 && string.Compare(df.Field, "COMPANY", true) == 0 && keyAttribute != null && keyAttribute.Value.Length > 0)
                        { // Sometimes the orgval attribute is not present, so check the value agains the real data
                            // Without a usable orgval, a COMPANY with text and a key qualifies
                            // only if the keyed item's stored COMPANY field equals the text,
                            // ignoring case.
                            return string.Compare(m_App.Item.QueryField("COMPANY", keyAttribute.Value), xnItemField.InnerText, true) == 0;
                        }
                    }
                }
                // A COMPANY that gets here was not accepted as unchanged, and the node is traced
                // for diagnosis.
                if (string.Compare(df.Field, "COMPANY", true) == 0)
                {
                    Trace.WriteLine("Company not unchanged: " + xnItemField.OuterXml);
                }
            }
            return false;
        }

        /// <summary>
        /// Only the key attribute has an effect: it names an item to link to this one. Plugin
        /// preparation may first change the key or supply a parent key. The linked item's type then
        /// selects one of three paths: folder tab, role, or a plain relation.
        /// </summary>
        private void HandleXmlEditFormAttribute(string sFieldName, XmlAttribute xaNodeAttribute, XmlNode xaItemFieldNode)
        {
            try
            {
                if (string.Compare(xaNodeAttribute.Name, "key", true) == 0)
                {
                    // Currently only "key" attribute is supported. Needed for linking items.
                    string sKeyToLink = xaNodeAttribute.InnerText;
                    string sParentKey = string.Empty;
                    // A false result from the plugin preparation skips linking this key.
                    if (PrepareChildItemForLinkFormAttributes(ref sKeyToLink, xaItemFieldNode, out sParentKey))
                    {
                        string sKeyType = m_App.Item.GetItemType(sKeyToLink);
                        if (sKeyType.Length > 0)
                        {
                            // The relation type is looked up first as a parent relation for the
                            // linked type. If none is found, it is looked up as a relation from
                            // this item's key.
                            GaltaNia.GaltaNia.RelTypeInfo infoRelType = this.GetParentRelTypeInfo(sKeyType);
                            if (infoRelType.RelTypeKey.Length == 0)
                            {
                                infoRelType = this.GetRelTypeInfo(this.ItemKey, sKeyType);
                            }
                            // For TABS, the tab is linked through GaltaNiaFolderTab, using the
                            // parent key from preparation or else the node's parentkey attribute.
                            // With neither, nothing is linked.
                            if (string.Compare(sKeyType, "TABS", true) == 0)
                            {
                                if (sParentKey.Length == 0)
                                {
                                    sParentKey = DornenoGlobal.GetAttributeValueFromNode(xaItemFieldNode, "parentkey", string.Empty);
                                }
                                if (sParentKey.Length > 0)
                                {
                                    new GaltaNiaFolderTab(sKeyToLink, this.Application).LinkFolderTab(this.ItemKey, sParentKey);
                                }
                            }
                            else if (string.Compare(sKeyType, "ROLE", true) == 0 || (string.Compare(sParentKey, "ROLE", true) == 0 && string.Compare(sKeyToLink, "NONE", true) == 0))
                            {
                                // For ROLE, or for a ROLE parent key with the key NONE, a role is
                                // linked only when there is a parent key and a company key, read
                                // from the key attribute of the sibling COMPANY element.
                                if (sParentKey.Length > 0)
                                {
                                    string sCompanyKey = string.Empty;
                                    if (xaNodeAttribute.OwnerElement.ParentNode != null)
                                    {
                                        sCompanyKey = DornenoGlobal.GetAttributeValueFromNode(xaNodeAttribute.OwnerElement.ParentNode.SelectSingleNode("COMPANY"), "key", string.Empty);
                                    }
                                    if (sCompanyKey.Length > 0)
                                    {
                                        // The role link uses the ADDRESS parent relation.
                                        // ismainitemparent is 1 when this item is not that
                                        // relation's child type. The values are turned into link
                                        // XML and applied to this item.
                                        infoRelType = this.GetParentRelTypeInfo("ADDRESS");
                                        bool bOtherItemIsMainItemType = string.Compare(this.ItemType, infoRelType.ChildType, true) != 0;
                                        StringDictionary AttributeValues = new StringDictionary();
                                        AttributeValues["mainitemkey"] = ItemKey;
                                        AttributeValues["ismainitemparent"] = bOtherItemIsMainItemType ? "1" : "0";
                                        AttributeValues["reltypekey"] = infoRelType.RelTypeKey;
                                        AttributeValues["relatedkey"] = sCompanyKey;
                                        AttributeValues["rolekey"] = sKeyToLink;
                                        XmlDocument xmlDoc = new XmlDocument();
                                        ItemRole.GenerateLinkRoleXML(AttributeValues, ref xmlDoc);
                                        ItemRole.LinkRoleFromXML(this, xmlDoc.OuterXml);
                                    }
                                }
                            }
                            else
                            {
                                // For CONTACTDOC1 and CONTACTFOLD, a COMPANY field switches to
                                // CONTACTDOC2 or CONTACTFOLD2. Any other field clears sRelType, so
                                // linking uses the looked-up key while the existence checks below
                                // receive an empty type.
                                string sRelType = infoRelType.RelTypeKey;
                                if ("|CONTACTDOC1|CONTACTFOLD|".IndexOf("|" + sRelType + "|") >= 0)
                                {
                                    if (string.Compare(sFieldName, "COMPANY", true) == 0)
                                    {
                                        // Contactpersonen meer dan 1 organisatie
                                        if (string.Compare(sRelType, "CONTACTDOC1", true) == 0)
                                        {
                                            sRelType = "CONTACTDOC2";
                                        }
                                        else if (string.Compare(sRelType, "CONTACTFOLD", true) == 0)
                                        {
                                            sRelType = "CONTACTFOLD2";
                                        }
                                    }
                                    else
                                    {
                                        sRelType = string.Empty;
                                    }
                                }

                                string sRelTypeKeyToUse = (sRelType.Length == 0) ? infoRelType.RelTypeKey : sRelType;
                                if (sRelTypeKeyToUse.Length > 0)
                                {
                                    // The flag is true when this item is the relation's child
                                    // type, which makes the linked key the parent. It sets the
                                    // direction for the quantity lookup, the listing, the
                                    // unlinking and the linking.
                                    bool bOtherItemIsMainItemType = string.Compare(ItemType, infoRelType.ChildType, true) == 0;
                                    bool bAlreadyLinked = false;
                                    Item.RelTypeQuantity relTypeQty = m_App.Item.GetQuantityFromRelType(sRelTypeKeyToUse, sKeyType, !bOtherItemIsMainItemType, ItemType);
                                    // For OneToMany and ManyToMany relations, the field keeps a
                                    // single link. Every other item linked through this relation
                                    // is unlinked, and an existing link to the same key is kept
                                    // rather than re-created. Example: with A and B linked and key
                                    // B posted, A is unlinked and B stays.
                                    if (relTypeQty == Item.RelTypeQuantity.OneToMany || relTypeQty == Item.RelTypeQuantity.ManyToMany)
                                    {
                                        string[] sAllLinked = this.GetRelItemKeys(sKeyType, sRelTypeKeyToUse, !bOtherItemIsMainItemType);
                                        if (sAllLinked != null)
                                        {
                                            foreach (string sLinkedKey in sAllLinked)
                                            {
                                                if (string.Compare(sLinkedKey, sKeyToLink, true) == 0)
                                                {
                                                    bAlreadyLinked = true;
                                                }
                                                else
                                                {
                                                    UnlinkItemByKey(sLinkedKey, sRelTypeKeyToUse, bOtherItemIsMainItemType);
                                                }
                                            }
                                        }
                                    }
                                    // A new link is made only if no relation exists yet in the
                                    // matching direction, and CopyLinkFields is then called for
                                    // the new key.
                                    if (!bAlreadyLinked)
                                    {
                                        if (bOtherItemIsMainItemType && !m_App.Item.ItemRelExists(sKeyToLink, this.ItemKey, sKeyType, this.ItemType, sRelType))
                                        {
                                            this.LinkItemByKey(sKeyToLink, sRelTypeKeyToUse, true);  // TabSheetLinks will be handled in GaltaNiaFolderTab.LinkItemByKey
                                            this.CopyLinkFields(sKeyToLink, false);
                                        }
                                        else if (!bOtherItemIsMainItemType && !m_App.Item.ItemRelExists(this.ItemKey, sKeyToLink, this.ItemType, sKeyType, sRelType))
                                        {
                                            this.LinkItemByKey(sKeyToLink, sRelTypeKeyToUse, false);  // TabSheetLinks will be handled in GaltaNiaFolderTab.LinkItemByKey
                                            this.CopyLinkFields(sKeyToLink, false);
                                        }
                                    }
                                }
                                else
                                {
                                    // When no relation type can be found, the link is skipped and
                                    // only traced.
                                    Trace.WriteLine(string.Format("No RELTYPE found for linking {0} [{1}] to {2} [{3}]", this.ItemKey, this.ItemType, sKeyToLink, sKeyType));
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
        /// Does anything only when the node has at least two attributes. It returns true unless a
        /// plugin container returns false. The container may replace sKeyToLink, and sParentKey
        /// ends up as the parent key to use for linking, or empty.
        /// </summary>
        private bool PrepareChildItemForLinkFormAttributes(ref string sKeyToLink, XmlNode xaItemFieldNode, out string sParentKey)
        {
            bool bPrepareSucceeded = true;
            sParentKey = string.Empty;
            try
            {
                if (xaItemFieldNode.Attributes.Count >= 2)
                {
                    // Second attribute needed (plugin can also have a third attribute, but this will be ignored)
                    // First detect the second attrubute
                    XmlAttribute xaNode = xaItemFieldNode.Attributes["parentkey"];
                    // When the parentkey attribute is itself a plugin type, a container created
                    // from it prepares the key, unless the key is already related to this item.
                    if (xaNode != null)
                    {
                        sParentKey = xaNode.InnerText;
                        if (sParentKey.Length > 0 && sKeyToLink.Length > 0 && this.Application.UsePluginType(sParentKey))
                        {
                            if (!m_App.Item.ItemRelExists(sKeyToLink, this.ItemKey))
                            {

                                IGaltaNiaContainer iic = (IGaltaNiaContainer)DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(sParentKey, typeof(IGaltaNiaContainer), this.Application);
                                // Only an object whose ItemType is CONTAINER is asked, and
                                // otherwise preparation succeeds with the key unchanged.
                                if (iic != null && string.Compare(((IGaltaNia)iic).ItemType, "CONTAINER", true) == 0)
                                {
                                    bPrepareSucceeded = iic.PrepareChildItemForLink(ref sKeyToLink);
                                }
                            }
                        }
                        else
                        {
                            // In this situation, sParent is something else than the parent of the item to be linked. Check via plugin if linking is permitted in first place.
                            // Also check if linking can or should be carried out for a different parent item.
                            bPrepareSucceeded = LinkItemsFromPluginObject(sParentKey, ref sKeyToLink, out sParentKey);
                        }
                    }
                    else
                    {
                        // Second attribute NOT detected, so retrieve it from the process object (at lease, if present)
                        XmlDocument xmlDocument = new XmlDocument();
                        // Without a parentkey attribute, the key of the sibling COMPANY element is
                        // used as the candidate parent. The parent element is reloaded into its
                        // own document, so the ITEM/COMPANY path only matches when that element is
                        // named ITEM.
                        xmlDocument.LoadXml(xaItemFieldNode.ParentNode.OuterXml);
                        XmlNode xmlNode = xmlDocument.SelectSingleNode("ITEM/COMPANY");
                        sParentKey = DornenoGlobal.GetAttributeValueFromNode(xmlNode, "key", string.Empty);
                        // The call reads sParentKey as input before the out parameter resets it.
                        // It therefore comes back empty unless the plugin check in
                        // LinkItemsFromPluginObject passes.
                        bPrepareSucceeded = LinkItemsFromPluginObject(sParentKey, ref sKeyToLink, out sParentKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bPrepareSucceeded;
        }
        /// <summary>
        /// Applies when the item named by sNodeParentKey has a parent of plugin type. Only then is
        /// sNodeParentKey returned through sParentKey. Only when the key is not yet related to this
        /// item is a container built from that parent asked to prepare it.
        /// </summary>
        private bool LinkItemsFromPluginObject(string sNodeParentKey, ref string sKeyToLink, out string sParentKey)
        {
            bool bPrepareSucceeded = true;
            sParentKey = string.Empty;
            try
            {
                if (sNodeParentKey.Length > 0 && sKeyToLink.Length > 0 && this.Application.UsePluginType(this.Application.Item.GetItemParent(sNodeParentKey)))
                {
                    sParentKey = sNodeParentKey;
                    if (!m_App.Item.ItemRelExists(sKeyToLink, ItemKey))
                    {
                        IGaltaNiaContainer iic = (IGaltaNiaContainer)DornenoObjectManager.CreateObjectInstanceUsingGlobalVar(Application.Item.GetItemParent(sNodeParentKey), typeof(IGaltaNiaContainer), this.Application);
                        if (iic != null && string.Compare(((IGaltaNia)iic).ItemType, "CONTAINER", true) == 0)
                        {
                            // A false result makes the caller skip the link, and the container may
                            // also change sKeyToLink through the ref.
                            bPrepareSucceeded = iic.PrepareRelChildItemForLink(ref sKeyToLink, sNodeParentKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return bPrepareSucceeded;
        }

        /// <summary>
        /// Compares if the received edit form XML is different from the current values.
        /// </summary>
        public virtual bool EditFormXmlIsChanged(XmlDocument xdItemData)
        {
            // Only users who may edit, or who may view in internal discussion mode, can get a true
            // result; all others get false.
            try
            {
                if (this.Rights.MayEdit || (m_App.User.Mode == DornenoUser.UserMode.InternalDiscussion && this.Rights.MayView))
                {
                    if (xdItemData != null && xdItemData.ChildNodes.Count > 0)
                    {
                        XmlNode itemNode = xdItemData.ChildNodes[0];
                        if (itemNode != null && itemNode.Attributes.Count > 0 && itemNode.Attributes["key"] != null)
                        {
                            // The posted key is decoded by DecodeTableLevel before a
                            // case-sensitive compare with ItemKey. XML for another item is not
                            // compared field by field.
                            string sKey = DornenoGlobal.ConvertNullAndTrim(itemNode.Attributes["key"].Value);
                            m_App.Item.DecodeTableLevel(ref sKey);
                            if (string.Compare(sKey, this.ItemKey) == 0)
                            {
                                string sTargetBookKey = string.Empty;
                                // Returns at the first changed node. TARGET_BOOK_KEY is
                                // remembered, and after the loop a non-empty value that differs
                                // from ParentItem also counts as a change.
                                for (int fieldNodeX = 0; fieldNodeX < itemNode.ChildNodes.Count; fieldNodeX++)
                                {
                                    string fieldName = itemNode.ChildNodes[fieldNodeX].Name;
                                    if (this.CompareXmlEditFormNode(fieldName, itemNode.ChildNodes[fieldNodeX]))
                                    {
                                        return true;
                                    }
                                    if (string.Compare(fieldName, "TARGET_BOOK_KEY", true) == 0)
                                    {
                                        sTargetBookKey = itemNode.ChildNodes[fieldNodeX].InnerText;
                                    }
                                }

                                if (sTargetBookKey.Length > 0 && string.Compare(sTargetBookKey, ParentItem) != 0)
                                {
                                    return true;
                                }
                            }
                        }

                    }
                    // An item with an empty ITEM_CREATED counts as changed when ITEM_CREATED_BY is
                    // the current user, ignoring case. This check also runs when the XML key did
                    // not match.
                    if (DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEM_CREATED"]).Length == 0)
                    {
                        return string.Compare(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEM_CREATED_BY"]), m_App.User.UserName, true) == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// Read-only counterpart of HandleXmlEditFormNode with fewer special cases. Only SEQUENCE
        /// is renamed, and the posted text is compared after mask stripping, parsing and trimming.
        /// </summary>
        private bool CompareXmlEditFormNode(string sFieldName, XmlNode xnItemField)
        {
            bool bIsChanged = false;
            try
            {
                string sValue = xnItemField.InnerText;

                switch (sFieldName)
                {
                    case "SEQUENCE":
                        sFieldName = "IT_SEQUENCE";
                        break;
                }

                if (string.Compare(sFieldName, "MEMO") == 0)
                {
                    bIsChanged = string.Compare(this.Memo, sValue) != 0;
                }
                else if (this.ItemDataRow.Table.Columns.Contains(sFieldName))
                {
                    sValue = DornenoProfile.StripInputMaskFromValue(FormFields[sFieldName, true], sValue);
                    sValue = DornenoGlobal.ConvertNullAndTrim(DornenoGlobal.Parse(sFieldName, sValue));
                    // DataRowVersion.Original is the value as last accepted into the row, so an
                    // in-memory edit made since then still shows as a difference from it.
                    string sOrgValue = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sFieldName, DataRowVersion.Original]);

                    // Yes/no fields compare as booleans, so two texts that ConvertNullToBool maps
                    // to the same value are not a change.
                    if (App.ItemFieldType(sFieldName) == App.FieldType.YesNo)
                    {
                        bIsChanged = DornenoGlobal.ConvertNullToBool(sValue) != DornenoGlobal.ConvertNullToBool(sOrgValue);
                    }
                    else
                    {
                        bIsChanged = string.Compare(sValue, sOrgValue) != 0;
                    }
                }

                // A field whose value is unchanged can still count as changed through a key
                // attribute naming an item that is not linked yet.
                if (bIsChanged == false)
                {
                    for (int attributeX = 0; attributeX < xnItemField.Attributes.Count; attributeX++)
                    {
                        if (CompareXmlEditFormAttribute(sFieldName, xnItemField.Attributes[attributeX]))
                        {
                            bIsChanged = true;
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return bIsChanged;
        }

        /// <summary>
        /// A key attribute counts as a change when no relation exists under the looked-up relation
        /// type with that item as parent and this item as child. Errors are traced and count as no
        /// change.
        /// </summary>
        private bool CompareXmlEditFormAttribute(string sFieldName, XmlAttribute xaNodeAttributes)
        {
            try
            {
                if (string.Compare(xaNodeAttributes.Name, "key", true) == 0)
                {
                    string sKeyToLink = xaNodeAttributes.InnerText;
                    string sKeyType = m_App.Item.GetItemType(sKeyToLink);
                    GaltaNia.GaltaNia.RelTypeInfo infoRelType = this.GetParentRelTypeInfo(sKeyType);
                    if (infoRelType.RelTypeKey.Length == 0)
                    {
                        infoRelType = this.GetRelTypeInfo(this.ItemKey, sKeyType);
                    }
                    if (!m_App.Item.ItemRelExists(sKeyToLink, this.ItemKey, sKeyType, this.ItemType, infoRelType.RelTypeKey))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return false;
        }
    }
}

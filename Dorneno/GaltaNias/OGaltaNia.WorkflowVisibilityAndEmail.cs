/*
 * Handles an item's dataset reset and XML output, resolves and links an automatic workflow,
 * toggles a per-user visibility flag, generates check-summed barcodes, queues tasks for an
 * external case system, and builds email bodies from the item's fields. LinkAutomaticWorkflow
 * funnels into InstantiateAutomaticWorkflow, which falls back to GetAutomaticWorkflow when no key
 * is given and passes on the async setting that lookup finds. SendAsEmail runs AppendMailBody,
 * which calls PrepareEmailDataInternal; that in turn uses PrepareEmailField and
 * PrepareEmailFieldHtmlDescription to build a plain-text body and an HTML body side by side. Most
 * methods catch exceptions, write them to Trace and return an empty or false result instead of
 * throwing.
 */
using System;
using System.Data;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoImage;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : Dorneno.GaltaNia.IGaltaNia
    {
        /// <summary>
        /// Starts over with an empty DataSet named ITEM and an empty SQL field list, so the caller
        /// must reload the row before ItemDataRow-based methods are used again.
        /// </summary>
        private void ResetDataSet()
        {
            m_dsDataSet = new DataSet("ITEM");
            m_sSqlFieldList = "";
            WarnIfCached(); // issue warning if disply context is present
        }

        /// <summary>
        /// Only writes an UnsafeCachedItemException object to Trace and does not throw. It fires
        /// when the display context exists and carries a "cached" entry.
        /// </summary>
        private void WarnIfCached()
        {
            if (m_dcDisplayContext != null && m_dcDisplayContext["cached"] != null)
                Trace.Write(new Dorneno.GaltaNia.UnsafeCachedItemException(this));
        }

        public System.Data.DataSet ItemDataSet
        {
            get { return m_dsDataSet; }
            set { m_dsDataSet = value; }
        }

        public Search.Entities.BookSearchResult ExternalSearchBookSearchResult { get; set; }

        public string ChildType { get { return m_sChildType; } }
        public string RelType { get { return m_sRelType; } }

        public bool KeysOnly { get { return m_bKeysOnly; } set { m_bKeysOnly = value; } }

        public bool AllFields { get { return m_bAllFields; } set { m_bAllFields = value; } }

        public string FieldList { get { return m_sFieldList; } set { m_sFieldList = value; } }

        /// <summary>
        /// Gives the stored XML result if there is one. When m_sXmlResult is empty, it serializes
        /// the current dataset instead.
        /// </summary>
        public string ChildXml
        {
            get
            {
                if (m_sXmlResult.Length == 0)
                    return DornenoGlobal.DatasetToXml(m_dsDataSet);
                else
                    return m_sXmlResult;
            }
        }

        /// <summary>
        /// For callers that do not need the async setting; the out value is discarded.
        /// </summary>
        public string GetAutomaticWorkflow()
        {
            Dorneno.DornenoApp.WorkFlow.DefaultWorklowASyncSettings wasDummySetting; // not used by non-async workflows:
            return GetAutomaticWorkflow(out wasDummySetting);
        }

        /// <summary>
        /// Returns an empty key unless workflow is enabled in config and this item type is a
        /// workflow main type. The async setting is filled from NUM2 as soon as a settings row
        /// passes the date check, even if no key is found afterwards, so callers can get a non-None
        /// setting with an empty key.
        /// </summary>
        public string GetAutomaticWorkflow(out Dorneno.DornenoApp.WorkFlow.DefaultWorklowASyncSettings wasASyncSetting)
        {
            wasASyncSetting = Dorneno.DornenoApp.WorkFlow.DefaultWorklowASyncSettings.None;
            string sAutomaticWFKey = string.Empty;
            if (this.Application.Config.UseWorkflow && IsWorkflowMainItemType)
            {
                DataSet dsAutomaticWF = new DataSet("AUTOWF");
                try
                {
                    // load UNDER ITEMKLASSE
                    string sql;
                    // The settings row is looked up under the item's own IT_PARENT_KEY when it
                    // differs (case-insensitively) from m_sParentItem; otherwise m_sParentItem is
                    // used.
                    string sParentKey = m_sParentItem;
                    string sItemParentKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
                    if (string.Compare(sItemParentKey, sParentKey, true) != 0) // then it's not a child
                        sParentKey = sItemParentKey;

// Optimized sql query, because it has to be fast:
// CR 2840: the row with the newest creation date is searched: >= instead of =
sql = "SELECT ITEM_KEY, TEXT1, TEXT2, DATE1, NUM2 FROM ITEM WHERE IT_PARENT_KEY = " + this.m_App.DataConn.SqlEncode(sParentKey) + " AND ITEMTYPE_KEY = 'DEFAULTWORKFLOWSETTING' AND ITEM_DELETED IS NULL";
                    // Takes the first non-deleted DEFAULTWORKFLOWSETTING row under that parent,
                    // using the parent-item index. DATE1 holds the date from which the setting
                    // applies, TEXT1 a direct workflow key, TEXT2 a field name and NUM2 the async
                    // setting.
                    DataRow dataroot = this.Application.DataConn.SqlFirstRow(sql, Dorneno.DornenoApp.Db.Index.PARENT_ITEM);
                    if (dataroot != null)
                    {
                        // Stays 0 when either date is null or conversion throws, so a missing date
                        // lets the setting apply.
                        int iCompare = 0;
                        try
                        {
                            if (dataroot["DATE1"] != System.DBNull.Value && this.ItemDataRow["ITEM_CREATED"] != System.DBNull.Value)
                                iCompare = DateTime.Compare(System.Convert.ToDateTime(this.ItemDataRow["ITEM_CREATED"]), System.Convert.ToDateTime(dataroot["DATE1"]));
                        }
                        catch
                        {
                            // On error: no problem. Null as a DateTime throws in some marginal cases.
                        }
                        //DefaultWorkflowOnSave:	DefaultWFOnSave	0	0	Set the default workflow on save when the automatic workflow is configured in the processing code
                        //DefaultWorkflowAsync:		DefaultWFAsync	2	1	AsynchronousWorkflows. Values: 1=TRUE, 2=False. Default (missing): False !
                        if (iCompare >= 0)
                        {
                            // The raw NUM2 integer is cast straight to the enum; a null NUM2
                            // becomes whatever ConvertNullToInt32 yields.
                            wasASyncSetting = (Dorneno.DornenoApp.WorkFlow.DefaultWorklowASyncSettings) DornenoGlobal.ConvertNullToInt32(dataroot["NUM2"]);
                            sAutomaticWFKey = DornenoGlobal.ConvertNullAndTrim(dataroot["TEXT1"]);
                            if (sAutomaticWFKey.Length > 0)
                            {
                                // workflow direct ingesteld
                                return sAutomaticWFKey;
                            }
                            else
                            {
                                // Without a direct key, TEXT2 names a field of this item whose
                                // value selects the workflow from a lookup table stored in the
                                // settings item's memo.
                                string sField = DornenoGlobal.ConvertNullAndTrim(dataroot["TEXT2"]);
                                if (sField.Length > 0)
                                {
                                    // the name of the field in this item!
                                    // detail field as lookup
                                    string sValue = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sField]);
                                    if (sValue.Length > 0)
                                    {
                                        //ITEM.MEMO moet worden gelezen,
                                        string sMemo = this.Application.Item.GetItemMemo(DornenoGlobal.ConvertNullAndTrim(dataroot["ITEM_KEY"]));
                                        // The memo is expected as XML whose root has one child per
                                        // choice. Each child has a "val" attribute and holds the
                                        // workflow key as inner text.
                                        if (sMemo.Length > 0)
                                        {
                                            // memo bevat XML :
                                            XmlDocument xmlAutomaticWF = new XmlDocument();
                                            xmlAutomaticWF.LoadXml(sMemo);
                                            int i;
                                            // Scans the root's children in order. The first child
                                            // whose "val" matches the field value
                                            // case-insensitively wins; for example, field value
                                            // "urgent" matches val="URGENT" and returns that
                                            // node's text with trailing blanks cut.
                                            for (i = 0; i < xmlAutomaticWF.FirstChild.ChildNodes.Count; i++)
                                            {
                                                XmlNode nodeSetting = xmlAutomaticWF.FirstChild.ChildNodes[i];
string otherVal = DornenoGlobal.ConvertNullAndTrim(nodeSetting.Attributes["val"].Value);
if (String.Compare(otherVal, sValue, true) == 0)
{
    sAutomaticWFKey = nodeSetting.InnerText.TrimEnd();
    break;
}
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
                    // Any failure, such as malformed memo XML or a child without a "val"
                    // attribute, is only traced; whatever key was set before the error is
                    // returned.
                    Trace.WriteLine(e);
                }
            }
            return sAutomaticWFKey;
        }

        /// <summary>
        /// Returns the key of the new workflow instance, or an empty string when no key resolves,
        /// rights are missing, linking is refused or an error occurs. The out error starts as
        /// NoError and is only changed by AddInstanceToItem.
        /// </summary>
        internal string InstantiateAutomaticWorkflow(string sAutomaticWFKey, out Dorneno.DornenoApp.WorkFlow.WorkflowLinkError WorkflowLinkErrorMessage)
        {
            string sWorkflowItemKey = string.Empty;
            WorkflowLinkErrorMessage = Dorneno.DornenoApp.WorkFlow.WorkflowLinkError.NoError;

            try
            {
                Dorneno.DornenoApp.WorkFlow.DefaultWorklowASyncSettings wasASyncSetting = Dorneno.DornenoApp.WorkFlow.DefaultWorklowASyncSettings.None;
                // Only in this branch is the async setting read from configuration; a key passed
                // in by the caller is linked with async setting None.
                if (sAutomaticWFKey.Length == 0)
                {
                    // indien uit configuratiemodel een standaard workflow ingesteld kan worden
                    sAutomaticWFKey = GetAutomaticWorkflow(out wasASyncSetting);
                }
                if (sAutomaticWFKey.Length > 0)
                {
                    // testen ivm ARCHIVE_WORKFLOW
                    Dorneno.GaltaNia.GaltaNiaWorkFlow oWF = new Dorneno.GaltaNia.GaltaNiaWorkFlow(sAutomaticWFKey, this.Application);
                    // Without rights, a localized message with the user name in place of %1 and
                    // the workflow name in place of %2 goes to Trace, and no instance is created.
                    if (!oWF.HasWorkflowRights)
                    {
                        System.Diagnostics.Trace.WriteLine(this.Application.LoadString("WORKFLOW_RIGHTS", this.Application.User.Language).Replace("%1", this.Application.User.UserName).Replace("%2", oWF.WorkflowName));
                        return sWorkflowItemKey;
                    }
                    // Since && binds tighter than ||, a true "LinkWorkflowManually" entry in the
                    // display context links regardless; otherwise the workflow must not be deleted
                    // and no archived instance of it may already be linked.
                    if (DornenoGlobal.ConvertNullToBool(((IDictionary)this.DisplayContext)["LinkWorkflowManually"]) || oWF.IsWorkflowDeleted == false && ArchivedWorkflowInstanceLinked(oWF) == false)
                    {
                        // The flag is set before AddInstanceToItem runs, so it stays 1 even if
                        // that call returns null or a non-existing instance.
                        m_iHasWorkflow = 1;
                        Dorneno.GaltaNia.IGaltaNiaWFInstance iSingleWfInstance = oWF.AddInstanceToItem(this, out WorkflowLinkErrorMessage, wasASyncSetting);
                        // Only an instance that is non-null and reports Exists yields a key;
                        // otherwise the empty key is returned, with the reason in the out error.
                        if (iSingleWfInstance != null && iSingleWfInstance.Exists)
                            sWorkflowItemKey = iSingleWfInstance.ItemKey;

                        m_App.Item.WriteCacheStatistics();
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
            return sWorkflowItemKey;
        }

        /// <summary>
        /// Asks InstantiateAutomaticWorkflow to resolve the workflow from the settings item.
        /// </summary>
        public string LinkAutomaticWorkflow()
        {
            return LinkAutomaticWorkflow(string.Empty);
        }

        /// <summary>
        /// Discards the link error. An empty key means the default workflow is resolved from
        /// configuration.
        /// </summary>
        public string LinkAutomaticWorkflow(string sAutomaticWFKey)
        {
            Dorneno.DornenoApp.WorkFlow.WorkflowLinkError wfLinkError = Dorneno.DornenoApp.WorkFlow.WorkflowLinkError.NoError;
            return LinkAutomaticWorkflow(sAutomaticWFKey, out wfLinkError);
        }

        public string LinkAutomaticWorkflow(string sAutomaticWFKey, out Dorneno.DornenoApp.WorkFlow.WorkflowLinkError WorkflowLinkErrorMessage)
        {
            return InstantiateAutomaticWorkflow(sAutomaticWFKey, out WorkflowLinkErrorMessage);
        }


        //stuur item naar visible kast, bijv ander user, archief
        public virtual bool SetItemVisible(bool bVisible)
        {
            bool bAffected = false;
            // Visible flag
            string sParentProfileKey = this.ItemParentProfileKey;

            //temporary, in some cases profilefields are not visible.
            DornenoProfile dpProfile = new DornenoProfile(this.Application, sParentProfileKey, DornenoProfile.ProfileType.FormProfile);
            // The macro is searched instead of a fixed column name so the flag column can vary per
            // profile; the matched field's column is used.
            dpProfile.Load();
            // LET OP: het veld ITEM_VISIBLE kan eventueel niet zichtbaar zijn door definities in een verwaarloosbaar procesprocess (methode Visible)
            //   beter is te zoeken op een werkelijk unieke macro:
            DornenoField dfVisibleKey = dpProfile.GetMacroField("|SETINVISIBLE()|SETINVISIBLE(TRUE)|SETINVISIBLE(ON)|SETINVISIBLE(1)|SETINVISIBLE(FALSE)|SETINVISIBLE(OFF)|SETINVISIBLE(0)|");
            if (dfVisibleKey != null)
            {
                string sVisiblefield = dfVisibleKey.Field;  //  "ITEM_VISIBLE";
                if (sVisiblefield.Length > 0)
                {
                    // user zelf
                    if (DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEM_CREATED_BY"]) == this.Application.User.UserName || this.Application.User.IsAdminUser())
                    {
                        string sAppliesTo = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEM_APPLIES_TO"]);

                        if (bVisible)
                        {
                            // Making visible claims the item for the current user by writing
                            // "|user|" into ITEM_APPLIES_TO. A non-admin can only do this while
                            // the item is not yet assigned; for example, a creator named jan on an
                            // unassigned item gets "|jan|".
                            if (sAppliesTo.Length == 0 || this.Application.User.IsAdminUser())
                            {
                                this.ItemDataRow[sVisiblefield] = "1";
                                this.ItemDataRow["ITEM_APPLIES_TO"] = "|" + this.Application.User.UserName + "|";
                            }
                        }
                        else
                        {
                            // Hiding is only allowed to the user the item is assigned to (an exact
                            // "|user|" match) or to an admin, and clears the assignment.
                            if (sAppliesTo == "|" + this.Application.User.UserName + "|" || this.Application.User.IsAdminUser())
                            {
                                this.ItemDataRow[sVisiblefield] = "0";
                                this.ItemDataRow["ITEM_APPLIES_TO"] = string.Empty;
                            }
                        }
                        
                        // Commit runs even if no value changed, saving any other pending edits on
                        // the row as well.
                        this.Commit();
                        bAffected = true;
                    }
                }
            }

            return bAffected;
        }

        //stuur item naar visible kast, bijv ander user, archief
        public virtual Dorneno.GaltaNia.GaltaNia.ItemVisibleState GetItemVisible()
        {
            Dorneno.GaltaNia.GaltaNia.ItemVisibleState ItemVisible = Dorneno.GaltaNia.GaltaNia.ItemVisibleState.NoState;

            //get parentkey to get profiledefinition
            try
            {
                string sParentProfileKey = this.ItemParentProfileKey;

                //temporary, in some cases profilefields are not visible.
                DornenoProfile dpProfile = new DornenoProfile(this.Application, sParentProfileKey, DornenoProfile.ProfileType.FormProfile);
                dpProfile.Load();
                // LET OP: het veld ITEM_VISIBLE kan eventueel niet zichtbaar zijn door definities in een verwaarloosbaar procesprocess (methode Visible)
                //   beter is te zoeken op een werkelijk unieke macro:
                DornenoField dfVisibleKey = dpProfile.GetMacroField("|SETINVISIBLE()|SETINVISIBLE(TRUE)|SETINVISIBLE(ON)|SETINVISIBLE(1)|SETINVISIBLE(FALSE)|SETINVISIBLE(OFF)|SETINVISIBLE(0)|");
                if (dfVisibleKey != null)
                {
                    string sVisiblefield = dfVisibleKey.Field;
                    if (sVisiblefield.Length > 0)
                    {
                        // user zelf
                        if (DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEM_CREATED_BY"]).Equals(this.Application.User.UserName) || this.Application.User.IsAdminUser())
                        {
                            // After uppercasing, the value counts as visible if it contains 1, Y
                            // or J anywhere. For example, "yes" becomes "YES" and is visible,
                            // while "0" or an empty value is not visible.
                            if (DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow[sVisiblefield]).ToUpper().IndexOfAny("1yYjJ".ToCharArray()) >= 0)
                                ItemVisible = Dorneno.GaltaNia.GaltaNia.ItemVisibleState.IsVisible;
                            else
                                ItemVisible = Dorneno.GaltaNia.GaltaNia.ItemVisibleState.IsNotVisible;
                        }
                    }
                }
            }
            catch (Exception oErr)
            {
                Trace.Write(oErr);
            }
            return ItemVisible;
        } //end function GetItemVisible 

        /// <summary>
        /// Returns the largest Z-prefixed barcode in the range written by GenerateBarcode, or
        /// "Z0000000000" when none exists. After a database error the result is empty.
        /// </summary>
        private string GetMaxBarcodeValue()
        {
            string sBarCodeValue = string.Empty;
            string sSql = string.Empty;
            try
            {
                // MAX works on string order here, which matches numeric order only because
                // generated barcodes are fixed-width uppercase hex; the range keeps other barcode
                // formats out.
                sSql = "SELECT MAX(BARCODE) FROM ITEM WHERE BARCODE IS NOT NULL AND BARCODE >= 'Z0000000000' AND BARCODE < 'ZFF'";
                sBarCodeValue = m_App.DataConn.SqlFirstString(sSql, "ITEM_IDXBARCODE");
                if (sBarCodeValue.Length == 0)
                    sBarCodeValue = "Z0000000000";
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }
            return sBarCodeValue;
        }

        // verhoog Barcode sequence (afhankelijk van de Itemkey)
        public string GenerateBarcode()
        {
            // Produces an 11-character code: "Z", a 6-digit hex sequence and 4 hex check
            // characters. Returns empty on any error, including an empty result from
            // GetMaxBarcodeValue.
            string sBarCode = string.Empty;
            string sShortBarCode = string.Empty;
            string sCrcString = string.Empty;

            try
            {

                //  Get barcode from sequence
                int iSequence = int.Parse(GetMaxBarcodeValue().Substring(1, 6), System.Globalization.NumberStyles.HexNumber);

                //  generate barcode: Z + 000000 + CCCC, where CCCC is checksum based on barcode + Itemkey
                sShortBarCode = "Z" + Convert.ToString(iSequence + 1, 16).PadLeft(6, '0').ToUpper();

                // The check part mixes the new sequence with this item's key, so the same sequence
                // number gives different barcodes for different items.
                sCrcString = sShortBarCode + this.m_sItemKey;
                // The CRC is rendered as uppercase hex and right-padded with '0' to at least 4
                // characters; only its first 4 characters are kept. For example, the current
                // maximum "Z00000A1B2C" gives sequence 0x00000A, next "Z00000B", plus 4 CRC
                // characters.
                sCrcString = Convert.ToString(DornenoGlobal.DornenoCrc32(sCrcString), 16).ToUpper().PadRight(4, '0');
                sCrcString = sCrcString.Substring(0, 4);

                sBarCode = sShortBarCode + sCrcString;
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }

            return sBarCode;
        }

        /// <summary>
        /// Queues a row in PROTOSTASKS for an event on sParentKey, tagged with the case type and
        /// the linked document key. It does nothing inside the two service executables, when no
        /// case-type field is configured, or when the case type is empty.
        /// </summary>
        protected void InsertProtosTask(string sTask, string sParentKey, string sLinkedDocumentKey)
        {
            string sCaseType = string.Empty;
            string sCurrentCaseType;
            string sSql = string.Empty;
            string sCount = string.Empty;
            try
            {
                // if protoxy service, and newfolder is fired by process code (need for protos namespace): do not insert task again.
                // process code cannot know (without database hit) which task to select, so we constrain this behaviour by the ProtosTasksService.exe
                try
                {
                    // The running executable's file name is compared case-insensitively. Inside
                    // those services this method returns at once, so a task created there is not
                    // queued a second time.
                    string[] sCommandLineArgs = System.Environment.GetCommandLineArgs();
                    if (sCommandLineArgs != null && sCommandLineArgs.Length > 0)
                    {
                        string sExe = Path.GetFileName(sCommandLineArgs[0]);
                        if (string.Compare(sExe, "ProtosTasksService.exe", true) == 0 || string.Compare(sExe, "DornenoProtosInteropServer.exe", true) == 0)
                            return;
                    }
                }
                catch(Exception ex) 
                {
                   Trace.Write(ex);
                }

            // The task name is compared case-sensitively. The case-type field name comes from this
            // item's form fields for NEWFOLDER or when the parent is this item itself, and from
            // the parent's definition otherwise.
            if (string.Compare(sTask, "NEWFOLDER") == 0 || string.Compare(sParentKey, this.ItemKey) == 0)
                sCaseType = m_App.Item.GetTableField( this.FormFields, "PROTOSCASETYPES", true);
            else
                sCaseType = m_App.Item.GetTableField(sParentKey, "PROTOSCASETYPES", true);
                if (sCaseType.Length > 0)
                {
                    sCurrentCaseType = "";
                    // For NEWFOLDER the value before pending edits is read. If it was already set,
                    // nothing is inserted, so a folder task is only queued when the case type is
                    // first filled in.
                    if (string.Compare(sTask, "NEWFOLDER") == 0)
                        sCurrentCaseType = this.ItemDataRow[sCaseType, DataRowVersion.Original].ToString().TrimEnd();
                    if (sCurrentCaseType.Length == 0)
                    {
                        if (sParentKey != this.ItemKey)
                            sCurrentCaseType = m_App.Item.QueryField(sCaseType, sParentKey);
                        else
                            sCurrentCaseType = this.ItemDataRow[sCaseType, DataRowVersion.Current].ToString().TrimEnd();

                        // A HANDLEFOLDER task is inserted only if the parent has none yet, either
                        // pending in PROTOSTASKS or already processed in PROTOSHANDLED. A non-"0"
                        // count blanks the case type and so skips the insert.
                        if (string.Compare(sTask, "HANDLEFOLDER") == 0)
                        {
                            sCount = m_App.DataConn.SqlFirstString("SELECT COUNT(ITEM_KEY) FROM PROTOSTASKS WHERE EVENT_NAME='HANDLEFOLDER' AND ITEM_KEY=" + m_App.DataConn.SqlEncode(sParentKey));
                            if (string.Compare(sCount, "0") == 0)
                                sCount = m_App.DataConn.SqlFirstString("SELECT COUNT(ITEM_KEY) FROM PROTOSHANDLED WHERE EVENT_NAME='HANDLEFOLDER' AND ITEM_KEY=" + m_App.DataConn.SqlEncode(sParentKey)); // then check handled table
                            if (string.Compare(sCount, "0") != 0 || string.Compare(sCount, "0") != 0) // already in one of the lists
                                sCurrentCaseType = string.Empty;
                        }

                        if (sCurrentCaseType.Length > 0)
                        {
                            // All five values pass through SqlEncode before being put into the
                            // statement.
                            sSql = "INSERT INTO PROTOSTASKS " +
                            "(USER_KEY, PROTOSCASETYPE, ITEM_KEY, EVENT_NAME, REFERENCE_VALUE) " +
                            "VALUES (" +
                              m_App.DataConn.SqlEncode(m_App.User.UserName) +
                            ", " + m_App.DataConn.SqlEncode(sCurrentCaseType) +
                            ", " + m_App.DataConn.SqlEncode(sParentKey) +
                            ", " + m_App.DataConn.SqlEncode(sTask) +
                            ", " + m_App.DataConn.SqlEncode(sLinkedDocumentKey) + ")";
                            m_App.DataConn.SqlExec(sSql);
                        }
                    }
                }
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }
        }

        // helper function, also used by external program that runs once email is sent
        // obsolete (DORNENO 3.0): SendEmail
        public bool SendAsEmail(Dorneno.DornenoApp.Email.SendEmailParameter EmailParam)
        {
            return SendAsEmail(EmailParam, Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType.AllFields);
        }

        public bool SendAsEmail(Dorneno.DornenoApp.Email.SendEmailParameter EmailParam, Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType FieldsToEmail)
        {
            bool bRetVal = false;
            try
            {
                // The returned parameter replaces the argument, so the body changes made in
                // AppendMailBody are what gets sent.
                EmailParam = AppendMailBody(EmailParam, FieldsToEmail);
                // The item key is filled with this item only when the caller left it null or
                // empty.
                if (EmailParam.ItemKey == null || EmailParam.ItemKey.Length == 0)
                    EmailParam.ItemKey = this.ItemKey;
                bRetVal = Application.Email.SendEmail(EmailParam);
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }

            return bRetVal;
        }

        /// <summary>
        /// Normalizes the caller's HTML body and then appends this item's data, separated by a
        /// blank line in plain text and by &lt;br&gt;&lt;br&gt; in HTML. Nothing is appended when
        /// preparation fails or produces no plain text, as with NoFields.
        /// </summary>
        public Dorneno.DornenoApp.Email.SendEmailParameter AppendMailBody(Dorneno.DornenoApp.Email.SendEmailParameter EmailParam, Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType FieldsToEmail)
        {
            try
            {
                if (EmailParam.HtmlBodyText == null)
                    EmailParam.HtmlBodyText = string.Empty;
                if (EmailParam.HtmlBodyText.Length > 0)
                {
                    // Bodies without images get "<br />" rewritten and bare links turned into
                    // anchors. Bodies with an image tag are left alone and flagged so the sender
                    // resolves the images instead.
                    if (EmailParam.HtmlBodyText.IndexOf("<img ", StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        EmailParam.HtmlBodyText = EmailParam.HtmlBodyText.Replace("<br />", " <br> ");
                        EmailParam.HtmlBodyText = DornenoGlobal.FixTextLinks(EmailParam.HtmlBodyText);
                    }
                    else
                        EmailParam.ResolveSendEmailImages = true;
                   
                    
                    // Applies Arial 10 as the default font to the caller's own HTML before the
                    // item data is appended.
                    EmailParam.HtmlBodyText = DornenoGlobal.AddDefaultFontToMemoHtml(EmailParam.HtmlBodyText, "Arial", 10);
                }

                string sPlainText, sHtmlText;
                if (PrepareEmailDataInternal(FieldsToEmail, true, out sPlainText, out sHtmlText))
                {
                    if (sPlainText.Length > 0)
                    {
                        // The shortcut flag is true here, so the AllFields subject is rendered as
                        // a link to the item.
                        string sPlainTextEmail = m_App.Item.ProcessItemDataForPlainBody(sPlainText, FieldsToEmail);
                        if (EmailParam.BodyText == null)
                            EmailParam.BodyText = string.Empty;

                        if (EmailParam.BodyText.Length > 0)
                            EmailParam.BodyText = EmailParam.BodyText + Environment.NewLine + Environment.NewLine;
                        EmailParam.BodyText = EmailParam.BodyText + sPlainTextEmail;
                        if (EmailParam.HtmlBodyText.Length > 0)
                            EmailParam.HtmlBodyText += "<br><br>";
                        EmailParam.HtmlBodyText += sHtmlText;
                    }
                }
            }
            catch (Exception oErr)
            {
                Trace.Write(oErr);
            }

            return EmailParam;
        }

        // DCS-2541: friendly doc links: change friendly url to hyperlink
        private string GetFriendlyUrlForHTMLBodyText(string sItemData, Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType FieldType)
        {
            string sFriendlyUrl = string.Empty;
            try
            {
                sFriendlyUrl = sItemData;
                // TrimStart and TrimEnd remove every leading '<' and trailing '>', not just one.
                if (sItemData.StartsWith("<"))
                    sItemData = sItemData.TrimStart("<".ToCharArray());
                if (sItemData.EndsWith(">"))
                    sItemData = sItemData.TrimEnd(">".ToCharArray());
                if (FieldType == Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType.AlwaysInBrowserAsShortcut)
                {

                    // CRLF is reduced to CR so a single split separates pasted lines.
                    sFriendlyUrl = sItemData.Replace("\r\n", "\r");
                    // DCS-2541: in some cases, the user copies and pastes the url multiple times
                    // therefore, we need to seach for all matches of 'web form parameter'
                    string[] sFriendlyUrlArray = sFriendlyUrl.Split('\r');
                    sFriendlyUrl = String.Empty;
                    for (int i = 0; i < sFriendlyUrlArray.Length; i++)
                    {
                        string sFriendlyUrlItem = sFriendlyUrlArray[i];
                        if (sFriendlyUrlItem.Length > 0)
                        {
                            string sFindFriendlyUrlKey = string.Empty;
                            int iFindFriendlyUrlKeyPos = sFriendlyUrlItem.ToLower().IndexOf("i=");
                            // Position 0 is treated like not found, so a line starting with "i="
                            // is skipped. The search ignores case because the line is lowercased
                            // first.
                            if (iFindFriendlyUrlKeyPos > 0)
                            {
                                // found item.aspx?i
                                sFindFriendlyUrlKey = sFriendlyUrlItem.Substring(iFindFriendlyUrlKeyPos + 2);
                                sFindFriendlyUrlKey = sFindFriendlyUrlKey.Replace(">", String.Empty);
                                sFindFriendlyUrlKey = DornenoGlobal.SQLStrip(sFindFriendlyUrlKey.Trim());
                            }
                            // Only a cleaned key of exactly 32 characters makes an anchor; lines
                            // with other lengths drop out, and if no line qualifies the result is
                            // empty.
                            if (sFindFriendlyUrlKey.Length == 32)
                            {
                                if (sFriendlyUrl.Length > 0)
                                    sFriendlyUrl += "<BR>";
                                
                                sFriendlyUrl = sFriendlyUrl + "<a href='" + 
                                    sFriendlyUrlItem + "'>" + this.Application.Email.GetFriendlyUrlDisplayText(sFindFriendlyUrlKey) + "</a>"; 
                            }
                        }
                    }
                }
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }
            return sFriendlyUrl;
        }

        /// <summary>
        /// Builds a parameter from plain values and sends it with all fields appended. Initialize
        /// must run before the fields are set so it does not overwrite them.
        /// </summary>
        public bool SendAsEmail(string sTo, string sCC, bool bSendCopy, string sSubject, string sBodyText)
        {
            try
            {
                Dorneno.DornenoApp.Email.SendEmailParameter spEmailParam = new Dorneno.DornenoApp.Email.SendEmailParameter();
                spEmailParam.Initialize();
                spEmailParam.To = sTo;
                spEmailParam.Cc = sCC;
                spEmailParam.SendCopy = bSendCopy;
                spEmailParam.Subject = sSubject;
                spEmailParam.BodyText = sBodyText;

                return SendAsEmail(spEmailParam);
            }
            catch (Exception oErr)
            {
                Trace.Write(oErr);
            }

            return false;
        }

        /// <summary>
        /// Workflow-related items get a subject from their own text fields; all others, or an empty
        /// result, fall back to book name, sequence and the item's string form.
        /// </summary>
        public string GetEmailSubject()
        {
            string sSubject = string.Empty;
            try
            {
                // code here if user wants to send email and not just shortcut
                switch (ItemType)
                {
                    case "ACTIVITY":
                    case "WORKFLOWLINKINSTANCE":
                        // TEXT9 and SUBJECT1 are joined with a space, and TEXT7 is added in
                        // brackets when present; for example "Review", "Contract", "Q1" gives
                        // "Review Contract [Q1]". Because the space is always added, these types
                        // never reach the fallback below.
                        sSubject = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT9"]);
                            sSubject = sSubject + " " + DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1"]);
                        string sInstanceTitle = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT7"]);
                        if (sInstanceTitle.Length > 0)
                            sSubject = sSubject + " [" + sInstanceTitle + "]";
                        break;
                }

                if (sSubject.Length == 0)
                    sSubject = Application.Item.FullBookName(ParentItem, ItemKey) + "/" + DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["IT_SEQUENCE"]) + " "
                        + this.DornenoString();
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }

            return sSubject;
        }

        /// <summary>
        /// Public entry point without the shortcut link on the subject; only the plain-text part is
        /// returned.
        /// </summary>
        public string PrepareEmailData(Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType FieldsToEmail)
        {
            string sPlainText;
            string sHtmlText;

            PrepareEmailDataInternal(FieldsToEmail,false,out sPlainText,out sHtmlText);
            return sPlainText;
        }

        // VB6: Function PrepareEmailData(b _  As DornenoDoc.IncludeItemFieldType) As String
        // b  Type of item values
        private bool PrepareEmailDataInternal(Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType FieldsToEmail, bool bSendShortcut, out string sPlainText, out string sHtmlText)
        {
            sPlainText = string.Empty;
            sHtmlText = string.Empty;
            try
            {
                switch (FieldsToEmail)
                {
                    // shortcut link
                    case Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType.AlwaysInBrowserAsShortcut:
                        // first try DCS-2541
                        sPlainText = this.Application.Email.GetMailURLText(this.ItemKey, true, true, out sHtmlText, true);
                        // The older URL is only built when GetMailURLText produced no plain text.
                        if (sPlainText.Length == 0)
                        {
                            // old code to be sure: originally Registration.asp etc, now item.asp
                            string sFullURl = this.Application.Config.ItemPageFullUrl;
                            // Activity and workflow-link items point to the pending-item page
                            // rather than the normal item page.
                            if ("|ACTIVITY|WORKFLOWLINKINSTANCE|".IndexOf("|" + this.ItemType + "|") >= 0)
                                sFullURl = sFullURl.Replace("/item.aspx", "/DornenoPendingItem.aspx");
                            string sShortCutURL = sFullURl + this.ItemKey;
                            sPlainText = "<" + sShortCutURL + ">";
                            // The link text is the HTML-encoded item string, or the URL itself
                            // when that string is empty.
                            sHtmlText = "<a href=\"" + sShortCutURL + "\">" + (DornenoGlobal.HtmlEncode(DornenoString()).Length > 0 ? DornenoGlobal.HtmlEncode(DornenoString()) : sShortCutURL) + "</a>";
                        }
                        break;
                    // just seq and subject fields
                    case Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType.SequenceAndSubject:
                        sHtmlText = "<table border='0' style='font-family: Arial, Tahoma, Helvetica, sans-serif; font-size: 10pt'>";
                        // FindField may return null; PrepareEmailField then adds nothing for that
                        // field.
                        PrepareEmailField(this.FormFields.FindField("SEQUENCE"), ref sPlainText, ref sHtmlText);
                        PrepareEmailField(this.FormFields.FindField("SUBJECT1"), ref sPlainText, ref sHtmlText);
                        sHtmlText += "</table>";
                        break;
                    // all fields
                    case Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType.AllFields:
                        // The subject is taken as plain text first and HTML-encoded only
                        // afterwards, so the plain body keeps it unescaped.
                        sHtmlText = GetEmailSubject();
                        sPlainText = sHtmlText + Environment.NewLine + Environment.NewLine;
                        sHtmlText = DornenoGlobal.HtmlEncode(sHtmlText);
                        if (bSendShortcut)
                            sHtmlText = "<a href='" + this.Application.Config.ItemPageFullUrl + DornenoGlobal.SQLStrip(this.ItemKey) + "'>" + sHtmlText + "</a>";

                        sHtmlText = "<b>" + sHtmlText + "</b><br><table border='0' style='font-size:1em'>";
                        foreach (DornenoField df in this.FormFields)
                        {
                            // SEQUENCE is left out here because it is already part of the subject
                            // line; the comparison is case-sensitive.
                            if (String.Compare(df.Field, "SEQUENCE", false) != 0)
                                PrepareEmailField(df, ref sPlainText, ref sHtmlText);
                        }
                        sHtmlText += "</table>";
                        sHtmlText = DornenoGlobal.AddDefaultFontToMemoHtml(sHtmlText, "Arial", 10);
                        // bodytext only
                        string sMemo = this.Memo;
                        if (sMemo.Length > 0)
                        {
                            // The plain body gets the memo as stored, while the HTML body gets the
                            // PlainText node of the memo XML for this item's timestamp.
                            sPlainText = sPlainText + Environment.NewLine + this.FormFields.MemoField.Description + ":" + Environment.NewLine + sMemo + Environment.NewLine;
                            sHtmlText = sHtmlText
                                + DornenoGlobal.AddDefaultFontToMemoHtml("<br><b>" + this.FormFields.MemoField.Description + ":</b><br>", "Arial", 10)
                                + Environment.NewLine
                                + this.Application.Item.GetMemoDataFromXml(this.ItemKey, Dorneno.DornenoApp.Item.MemoNode.PlainText, this.Timestamp);
                        }
                        break;
                    case Dorneno.GaltaNia.GaltaNia.IncludeItemFieldType.NoFields:
                        sHtmlText = sPlainText = string.Empty;
                        break;
                }

                return true;
            }
            catch (Exception oErr)
            {
                Trace.WriteLine(oErr);
            }

            return false;
        }

        /// <summary>
        /// Appends one table row to the HTML and one "Description: value" line to the plain text. A
        /// null field adds nothing but still returns true; only an exception returns false.
        /// </summary>
        private bool PrepareEmailField(DornenoField df, ref string sPlainText, ref string sHtmlText)
        {
            try
            {
                if (df != null)
                {
                    string sDisplayText, sCodeDescr;
                    bool bHyperLink, bIsRouted;

                    // A true result marks the value as a link whose target is in sCodeDescr; a
                    // false result still fills sDisplayText for a plain cell.
                    if (df.FormatDisplayTextAndLink(this.ItemDataRow, out sDisplayText, out sCodeDescr, out bHyperLink, out bIsRouted))
                    {
                        sHtmlText = sHtmlText + PrepareEmailFieldHtmlDescription(df);
                        // Items under document, XSD or PDF template parents show linked values as
                        // plain text without an anchor.
                        if ("|DOCUMENTTEMPLATE|XSDSCHEMATEMPLATE|PDFDOCUMENTTEMPLATE|".IndexOf("|" + this.m_sParentItem + "|") >= 0)
                            sHtmlText = sHtmlText + DornenoGlobal.HtmlEncode(sDisplayText) + "</td></tr>" + Environment.NewLine;
                        else
                        {
                            // Routed targets that do not already start with the site root are
                            // joined to it, so the link works outside the application.
                            if (bIsRouted && sCodeDescr.StartsWith(this.Application.Config.AspxSite) == false)
                                sCodeDescr = DornenoGlobal.AssembleURL(this.Application.Config.AspxSite, sCodeDescr); // toevoeging voor routing
                            sHtmlText = sHtmlText + "<a href='" + sCodeDescr + "'>" + DornenoGlobal.HtmlEncode(sDisplayText) + "</a></td></tr>" + Environment.NewLine;
                        }
                    }
                    else if (sDisplayText.Length > 0)
                    {
                        sHtmlText = sHtmlText + PrepareEmailFieldHtmlDescription(df)
                            + DornenoGlobal.FixTextLinks(DornenoGlobal.HtmlEncode(sDisplayText), string.Empty)
                            + "</td></tr>" + Environment.NewLine;
                    }

                    // The plain-text line is written only for non-empty values, whatever branch
                    // built the HTML.
                    if (sDisplayText.Length > 0)
                    {
                        sPlainText = sPlainText + df.Description + ": " + sDisplayText + Environment.NewLine;
                    }
                }
                return true;
            }
            catch (Exception oErr)
            {
                Trace.Write(oErr);
            }

            return false;
        }

        /// <summary>
        /// Opens a row, writes the label cell and opens the value cell; every caller must close it
        /// with "&lt;/td&gt;&lt;/tr&gt;".
        /// </summary>
        private string PrepareEmailFieldHtmlDescription(DornenoField df)
        {
            return "<tr><td nowrap valign='top'>&nbsp;" + DornenoGlobal.HtmlEncode(df.Description) + ":&nbsp;</td><td valign='top'>";
        }

        /// <summary>
        /// Appends _1, _2 and so on before the extension until no file with that name exists. For
        /// example, "report.pdf" becomes "report_1.pdf" if only the original exists. A name without
        /// an extension simply gets the suffix.
        /// </summary>
        protected string MakeUniqueFileName(string sFileName)
        {
            int iExists = 0;
            string sExt = Path.GetExtension(sFileName);
            string sName = sFileName.Substring(0, sFileName.Length - sExt.Length);
            while (DornenoFso.FileExists(sFileName))
            {
                iExists += 1;
                sFileName = sName + "_" + iExists.ToString();
                if (sExt.Length > 0)
                    sFileName += sExt;
            }
            return sFileName;

        }
    }
}

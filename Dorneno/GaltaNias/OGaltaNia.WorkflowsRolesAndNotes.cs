using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Dorneno.DornenoApp;
using static Dorneno.DornenoApp.Item;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm.Model;
using Dorneno.DornenoDoc.Ztc.CaseTypeRelation;
using Dorneno.GaltaNia;
using System.Security.Cryptography;
using Dorneno.KCS.Client;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq;
using System.Web;
using System.Data.SqlClient;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : IGaltaNia
    {
        #region Delete

        /// <summary>
        /// Removes all linked workflows of this item.
        /// Used by folder, activity and document.
        /// </summary>
        private void RemoveLinkedWorkflows()
        {
            // Only relations not yet marked deleted are selected, and DISTINCT deletes each child
            // once even when it is linked more than once.
            string xql = "SELECT DISTINCT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='WORKFLOWINSTANCE' AND ITEMREL_DELETED IS NULL";
            DataSet dsItem = new DataSet();
            Application.DataConn.SqlQuery(xql, dsItem, "WF", DornenoApp.Db.Index.ItemRelParentKey);

            if (dsItem != null && dsItem.Tables.Count > 0 && dsItem.Tables[0].Rows.Count > 0)
            {
                // One workflow instance object is reused, with its ItemKey switched for each
                // linked child before it is deleted.
                IGaltaNiaWFInstance diWfInstance = (IGaltaNiaWFInstance)GaltaNia.GaltaNia.GetIGaltaNiaFromType("WORKFLOWINSTANCE");
                diWfInstance.Application = Application;
                foreach (DataRow dr in dsItem.Tables[0].Rows)
                {
                    diWfInstance.ItemKey = dr["CHILD_KEY"].ConvertNullAndTrim();
                    diWfInstance.DeleteItem();
                }
            }
        }

        /// <summary>
        /// Returns true if the item is a b2b or b2c type contact.
        /// </summary>
        /// <returns></returns>
        private bool IsAddressContactLookup()
        {
            return BookListType == DornenoApp.App.BookListTypes.AddressBook || BookListType == DornenoApp.App.BookListTypes.ContactBook;
        }

        /// <summary>
        /// Removes all linked activities of this item.
        /// </summary>
        /// <returns></returns>
        private void RemoveLinkedActivities()
        {
            // Unlike workflow removal, failures here are only traced and do not reach the caller.
            try
            {
                string xql = "SELECT DISTINCT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + Application.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='ACTIVITY' AND ITEMREL_DELETED IS NULL";
                DataSet dsItem = new DataSet();
                Application.DataConn.SqlQuery(xql, dsItem, "Activities", DornenoApp.Db.Index.ItemRelParentKey);

                if (dsItem != null && dsItem.Tables.Count > 0 && dsItem.Tables["Activities"].Rows.Count > 0)
                {
                    IGaltaNiaActivity diActivity = (IGaltaNiaActivity)GaltaNia.GaltaNia.GetIGaltaNiaFromType("ACTIVITY");
                    diActivity.Application = Application;
                    foreach (DataRow dr in dsItem.Tables[0].Rows)
                    {
                        diActivity.ItemKey = dr["CHILD_KEY"].ConvertNullAndTrim();
                        diActivity.DeleteItem();
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
        }

        #endregion // Delete

        #region Copy

        #region References

        /// <summary>
        /// Check the conditions. Methode handles adding and comparing conditions.
        /// </summary>
        /// <param name="sMemoCondition"></param>
        /// <returns></returns>
        public bool CheckMemoCondition(string sMemoCondition)
        {
            bool bOK = false;

            try
            {
                if (sMemoCondition.Length > 0)
                {
                    // The term is the text after the first '='. Without '=' the whole condition is
                    // used. Given MEMO = '%URGENT% OR %LATE%', the steps below leave "URGENT OR
                    // LATE".
                    string sValue = sMemoCondition.Substring(sMemoCondition.IndexOf("=") + 1);
                    sValue = sValue.Trim().ToUpper();

                    string result;
                    // Pipes, LIKE, percent signs and quotes are removed wherever they occur, and
                    // runs of whitespace collapse to one space before matching.
                    result = sValue.Replace("|", "");
                    result = result.Replace("LIKE", "");
                    result = result.Replace("%", "");
                    result = result.Replace("'", "");
                    result = Regex.Replace(result, @"\s+", " ");
                    result = result.Trim();

                    // The memo text.
                    string sMemoText = Memo.ToUpper();

                    // IS NULL holds only when both the memo and the notes are empty. IS NOT NULL
                    // holds when either has content.
                    if (string.Compare(result, "IS NULL", true) == 0)
                    {
                        bOK = sMemoText.Length == 0 && ItemNotes.Count == 0;
                    }
                    else if (string.Compare(result, "IS NOT NULL", true) == 0)
                    {
                        bOK = sMemoText.Length > 0 || ItemNotes.Count > 0;
                    }
                    else
                    {
                        // The memo is tried first and then each note in turn, stopping at the
                        // first match.
                        bOK = CheckMemoCondition(result, sMemoText);
                        if (bOK == false && ItemNotes.Count > 0)
                        {
                            foreach (Note note in ItemNotes)
                            {
                                bOK = CheckMemoCondition(result, note.Text);
                                if (bOK)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return bOK;
        }

        /// <summary>
        /// Check the condition with the params in the memo.
        /// </summary>
        /// <param name="sValue">Memo condition term.</param>
        /// <param name="sMemoText">Memo value to search in.</param>
        /// <returns>True if condition obeyed.</returns>
        private bool CheckMemoCondition(string sValue, string sMemoText)
        {
            bool bOK = false;

            try
            {
                // An empty term or empty text never matches.
                if ((sValue.Length > 0) && (sMemoText.Length > 0))
                {
                    sMemoText = sMemoText.ToUpper();
                    // Exactly three words with OR or AND in the middle are matched as two separate
                    // substrings. Any other term, e.g. "A B C D" or "A B C", is matched as one
                    // phrase.
                    string[] aValues = sValue.Split(' ');
                    if (aValues.Length == 3) // Excepting arg1 OR|AND arg2
                    {
                        if (string.Compare(aValues[1], "OR", true) == 0)
                        {
                            bOK = sMemoText.IndexOf(aValues[0]) >= 0 || (sMemoText.IndexOf(aValues[2]) >= 0) ? true : false;
                        }
                        else if (string.Compare(aValues[1], "AND", true) == 0)
                        {
                            bOK = sMemoText.IndexOf(aValues[0]) >= 0 && (sMemoText.IndexOf(aValues[2]) >= 0) ? true : false;
                        }
                        else
                        {
                            bOK = sMemoText.IndexOf(sValue) >= 0;
                        }
                    }
                    else
                    {
                        bOK = (sMemoText.IndexOf(sValue) >= 0);
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return bOK;
        }
        #endregion // References

        #region Roles

        /// <summary>
        /// Returns the roles of the item in a dataset, primary key for each each itemtype with linked roles.
        /// </summary>
        /// <returns></returns>
        public DataSet GetRoleDataSet()
        {
            try
            {
                // The role dataset is built once and then returned from the field on every call.
                if (m_dsRoleDataSet == null)
                {
                    m_dsRoleDataSet = new DataSet();

                    // Relation types CONTACTDOC1 and CONTACTFOLD, and hidden types, are excluded.
                    string xql = "SELECT RELTYPE_KEY, PARENT_TYPE FROM RELTYPE WHERE PARENT_TYPE IN ('ADDRESS','CONTACT') AND CHILD_TYPE=" + Application.DataConn.SqlEncode(ItemType) + " AND RELTYPE_KEY NOT IN ('CONTACTDOC1','CONTACTFOLD') AND (HIDDEN IS NULL OR HIDDEN='0')";
                    DataTable dtReltypes = null;
                    DataSet dsReltype = new DataSet();
                    Application.DataConn.SqlQuery(xql, dsReltype, "RELTYPES", DornenoApp.Db.Index.RelTypeChildType);

                    if (dsReltype.Tables.Count > 0 && dsReltype.Tables["RELTYPES"].Rows.Count > 0)
                    {
                        dtReltypes = dsReltype.Tables["RELTYPES"];
                    }

                    if (dtReltypes != null)
                    {
                        string sOrderBy = string.Empty;
                        string sFields = sOrderBy;
                        string sReltypeKey = sOrderBy;
                        xql = sOrderBy;
                        string sParent = sOrderBy;
                        m_dsRoleDataSet = new DataSet();

                        string sItemType = ItemType;

                        for (int i = 0; i < dtReltypes.Rows.Count; i++)
                        {
                            DataRow drReltype = dtReltypes.Rows[i];
                            sReltypeKey = drReltype["RELTYPE_KEY"].ConvertNullAndTrim();
                            sParent = drReltype["PARENT_TYPE"].ConvertNullAndTrim();

                            // Parent types not valid for roles are skipped before any query is
                            // built for them.
                            if (!Application.Item.IsValidItemTypeForRole(sParent))
                            {
                                continue;
                            }

                            switch (sParent)
                            {
                                case "ADDRESS":
                                    sFields = "DISTINCT I.ITEM_KEY, I.COMPANY, I.MAILADDRESS, I.CITY, I.ZIPCODE, R.ITEMREL_KEY, R.ITEMREL_EXTENSION_KEY, ROLE.PARENT_KEY AS ROLE_KEY";
                                    sOrderBy = "I.COMPANY";
                                    break;
                                case "CONTACT":
                                    sFields = "DISTINCT I.ITEM_KEY, I.FIRSTNAME, I.PREFIX, I.SURNAME, I.INITIALS, R.ITEMREL_KEY, R.ITEMREL_EXTENSION_KEY, ROLE.PARENT_KEY AS ROLE_KEY";
                                    sOrderBy = "I.SURNAME";
                                    break;
                            }

                            // The left join keeps relations that have no role. Their ROLE_KEY is
                            // null and is not collected below.
                            xql = "SELECT " + sFields + " FROM ITEM I, ITEMREL R LEFT OUTER JOIN ITEMREL ROLE ON R.ITEMREL_EXTENSION_KEY = ROLE.CHILD_KEY AND ROLE.PARENT_TYPE = 'ROLE' AND ROLE.CHILD_TYPE = 'ITEMREL_EXTENSION' AND ROLE.ITEMREL_DELETED IS NULL";
                            xql += " WHERE R.CHILD_KEY=" + m_App.DataConn.SqlEncode(ItemKey);
                            xql += " AND R.PARENT_TYPE=" + m_App.DataConn.SqlEncode(sParent);
                            xql += " AND I.ITEM_KEY=R.PARENT_KEY";
                            xql += " AND R.RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sReltypeKey);
                            xql += " AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL";
                            xql += Application.Item.ItemAppliesToCond(sParent, "I");
                            xql += Application.Item.ItemArchivedCond(sParent, "I", ItemKey);
                            xql += Application.Item.ItemCreatedCondition(sParent, "I");
                            if (sOrderBy.Length > 0)
                            {
                                xql += " ORDER BY " + sOrderBy;
                            }
                            // Each result goes into a table named after the parent type.
                            Application.DataConn.SqlQuery(xql, m_dsRoleDataSet, sParent, DornenoApp.Db.Index.ItemRelChildKey, "R");
                        }
                        //RoleLinkedItems
                        DornenoStringList ds = new DornenoStringList(true, false, ',');
                        if (m_dsRoleDataSet != null && m_dsRoleDataSet.Tables.Count > 0)
                        {
                            string columnPrimarykey = "ROLE_KEY";
                            string sItemKey = string.Empty;
                            foreach (DataTable tempTable in m_dsRoleDataSet.Tables)
                            {
                                if (tempTable != null && tempTable.Rows.Count > 0)
                                {
                                    foreach (DataRow datarow in tempTable.Rows)
                                    {
                                        // Only non-empty role keys are collected, encoded for use
                                        // in the IN list below.
                                        if (datarow[columnPrimarykey].ConvertNullAndTrim().Length > 0)
                                            ds.AddStringToList(m_App.DataConn.SqlEncode(datarow[columnPrimarykey].ConvertNullAndTrim()));
                                    }
                                }
                            }
                        }

                        if (ds.HasValues)
                        {
                            // Role subjects are added as a "ROLE" table, ordered by subject.
                            xql = "SELECT ITEM_KEY, SUBJECT1 FROM ITEM WHERE ITEM_KEY IN (" + ds.ToString() + ") ORDER BY SUBJECT1";
                            Application.DataConn.SqlQuery(xql, m_dsRoleDataSet, "ROLE", DornenoApp.Db.Index.ItemKey);
                        }
                    }

                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }

            // After an error the dataset may be partly filled and is still cached.
            return m_dsRoleDataSet;
        }

        /// <summary>
        /// Returns or sets the list with the selected linked items from the role popup.
        /// </summary>
        public Hashtable RefCopySelectedRoleLinkedItems
        {
            get { return m_htRefCopySelectedRoleLinkedItems; }
            set { m_htRefCopySelectedRoleLinkedItems = value; }
        }

        /// <summary>
        /// Link the first caserelation to the supplied folder.
        /// </summary>
        /// <param name="sParentKey">The key of the parent folder.</param>
        /// <param name="sChildKey">The key of the child folder.</param>
        /// <param name="sRelType">The relation type.</param>
        /// <param name="bLinkAsParent">if set to <c>true</c> then link as parent.</param>
        private void LinkCaseRelation(string sParentKey, string sChildKey, string sRelType, bool bLinkAsParent)
        {
            try
            {
                // Try set the default caserelation.
                if (!string.IsNullOrEmpty(sParentKey) && !string.IsNullOrEmpty(sChildKey))
                {
                    IGaltaNiaFolder diParentFolder = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sParentKey, m_App, "FOLDER") as IGaltaNiaFolder;

                    if (diParentFolder != null && diParentFolder.CaseType != null)
                    {
                        CaseTypeRelationType caseTypeRelationType = CaseTypeRelationType.None;

                        IGaltaNiaFolder diChildFolder = GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sChildKey, m_App, "FOLDER") as IGaltaNiaFolder;
                        if (diChildFolder != null && diChildFolder.CaseType != null)
                        {
                            // With a child that has no case type, the relation type stays None and
                            // nothing is linked.
                            caseTypeRelationType = diParentFolder.CaseType.GetCaseTypeRelationType(diChildFolder.CaseType.VersionId, false);
                        }

                        if (caseTypeRelationType != CaseTypeRelationType.None)
                        {
                            // The relation extension is set before the case relation is looked up.
                            // It stays set even when no case relation is found.
                            diParentFolder.SetItemRelExtension(sChildKey, "FOLDER", sRelType, bLinkAsParent);

                            IGaltaNiaCaseRelation diCaseRelation = GaltaNia.GaltaNia.GetIGaltaNiaFromType("CRELATION") as IGaltaNiaCaseRelation;
                            diCaseRelation.Application = m_App;

                            // An empty key means no case relation exists for this relation type,
                            // and none is linked.
                            string sCaseRelation = diCaseRelation.GetCaseRelationByRelationType(caseTypeRelationType);
                            if (sCaseRelation.Length > 0)
                            {
                                diCaseRelation.ItemKey = sCaseRelation;
                                if (diCaseRelation != null) diCaseRelation.LinkCaseRelation(diParentFolder);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
        }

        /// <summary>
        /// Sets the rolefield in the item.
        /// </summary>
        /// <param name="sRoleKey"></param>
        /// <param name="sRoleName"></param>
        public void UpdateRoleField(string sRoleKey, string sRoleName)
        {
            try
            {
                // An empty key leaves the field unchanged.
                if (sRoleKey.Length > 0)
                {
                    DornenoField fld = FormFields.GetMacroField("%ADDRESS_ROLE%");
                    if (fld != null)
                    {
                        // The key "NONE" is shown as the localized word in angle brackets, first
                        // letter upper case.
                        if (String.Compare(sRoleKey, "NONE", true) == 0)
                        {
                            sRoleName = "<" + Application.LoadString("NONE").FirstUpper() + ">";
                        }

                        // The item is committed only when the value differs ignoring case, so a
                        // change in case alone is not saved.
                        if (String.Compare(ItemDataRow[fld.Field].ConvertNullAndTrim(), sRoleName,true) != 0)
                        {
                            ItemDataRow[fld.Field] = sRoleName;
                            Commit();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
        }

        #endregion // Roles

        #endregion // Copy

        #region Archive

        /// <summary>
        /// Returns the first blob of this item.
        /// </summary>
        /// <returns></returns>
        public string GetFirstBlobKey()
        {
            string sBlobKey = String.Format("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEM_DELETED IS NULL AND ITEMTYPE_KEY = 'BLOB' ", Application.DataConn.SqlEncode(ItemKey));
            sBlobKey += Application.Item.ItemAppliesToCond("BLOB");
            sBlobKey += " ORDER BY IT_SEQUENCE ASC";
            return Application.DataConn.SqlFirstString(sBlobKey);
        }

        /// <summary>
        /// Archive folder and all linked documents
        /// </summary>
        /// <returns></returns>
        private bool ArchiveFolderAndLinkedDocuments(bool bArchive, bool bCanArchiveLinkedDocuments)
        {
            bool bArchived = false;
            try
            {
                // Check business rules to make sure that this item can be archived / unarchived !
                GaltaNia.CanArchiveStatusCode eStatusCode = CanArchive();
                // Can archive ?
                if (eStatusCode == GaltaNia.CanArchiveStatusCode.CanArchive || eStatusCode == GaltaNia.CanArchiveStatusCode.CanArchive_IsArchived)
                {
                    // The CanArchive_IsArchived status is accepted as well as CanArchive, so an
                    // item already archived can pass this check.
                    bool bRightsOK = true;
                    // If not a archive transaction then check rights
                    if (!bArchive)
                    {
                        // Check if the user can make an unarchive.
                        bRightsOK = Rights.MayView && Application.User.Mode == DornenoDoc.DornenoUser.UserMode.None;
                        // Unarchiving needs view rights and user mode None. Archiving has no extra
                        // rights check here.
                        if (!bRightsOK)
                            Trace.WriteLine(GetInsufficientUnArchiveRightsMessage(this, "INSUFFICIENTRIGHTS_ONITEM_READ"));
                    }

                    if (bRightsOK)
                    {
                        // Archive item
                        Archive(bArchive, bCanArchiveLinkedDocuments);
                        // This is true only when Archive returned without throwing.
                        bArchived = true;
                    }
                }
                else
                {
                    Trace.WriteLine(string.Format(Application.LoadString("INSUFFICIENTRIGHTS_ARCHIVE"), ItemType, ItemKey, Application.User.UserName));
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return bArchived;
        }

        /// <summary>
        /// GetInsufficientUnArchiveRightsMessage
        /// </summary>
        /// <param name="diItem"></param>
        /// <param name="sRight"></param>
        /// <returns></returns>
        private string GetInsufficientUnArchiveRightsMessage(IGaltaNia diItem, string sRight)
        {
            string sMsg = string.Empty;
            try
            {
                if (diItem != null && sRight != null && sRight.Length > 0)
                {
                    string sItemRightMsg = Application.LoadString(sRight);
                    // "%1" in the message is replaced by the container title only when there is a
                    // container.
                    if (diItem.Container != null)
                        sItemRightMsg = sItemRightMsg.Replace("%1", diItem.Container.Title);
                    sMsg = string.Format(Application.LoadString("INSUFFICIENTRIGHTS"), Application.User.UserName, "ArchiveFolderAndLinkedDocuments", sItemRightMsg);
                }
            }
            catch (Exception exc)
            {
                Trace.WriteLine(exc);
            }
            return sMsg;
        }
        #endregion Archive

        #region Notes

        /// <summary>
        /// Gets notes for this item (source: memocloud or memo)
        /// </summary>
        private BindingList<Note> LocalItemNotes
        {
            get
            {
                if (m_LocalNotes == null)
                    m_LocalNotes = GetItemNotes();

                return m_LocalNotes;
            }
        }

        /// <summary>
        /// True if notes is changed and should be re-stored to memo (deferred memo store)
        /// </summary>
        private bool LocalItemNotesChanged
        {
            get { return m_bNotesChanged; }
            set
            {
                // Setting the flag to true drops the merged list, so the next ItemNotes read
                // reflects the changed local notes. Setting it to false keeps the merged list.
                m_bNotesChanged = value;

                // Force reload when Memo is changed.
                if (m_bNotesChanged)
                    m_AllNotes = null;
            }
        }

        /// <summary>
        /// Gets all notes for this item (source: memocloud or memo and/or external source)
        /// </summary>
        public BindingList<Note> ItemNotes
        {
            get
            {
                // A missing EnableExternalNotes entry counts as false.
                bool bExtNotes = DisplayContext.Contains("EnableExternalNotes") &&
                    DisplayContext["EnableExternalNotes"].ConvertNullToBool();
                // The merged list is rebuilt when it was dropped or when the external-notes
                // setting differs from the one used for the last build.
                if (m_AllNotes == null || bExtNotes != m_bPreviousEnableExternalNotes)
                    m_AllNotes = GetAllItemNotes(bExtNotes);

                // Just register on List to indicate notes have been changed.
                m_AllNotes.ListChanged += new ListChangedEventHandler(m_AllNotes_ListChanged);

                return m_AllNotes;
            }
        }

        /// <summary>
        /// List of all notes has been changed: register flag for changed local notes. Method can only be called
        /// if m_AllNotes is not null. If it is null, the ListChanged event is not listened to. It then needs to
        /// be registered again when it is created again.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void m_AllNotes_ListChanged(object sender, ListChangedEventArgs e)
        {
            LocalItemNotesChanged = true;
        }

        /// <summary>
        /// Gets all notes linked to item (from memo, and external sources)
        /// </summary>
        /// <returns></returns>
        private BindingList<Note> GetAllItemNotes(bool bLoadExternalNotes)
        {
            // The merged list is rebuilt from a copy of the local notes. Adding to or removing
            // from the merged list does not change LocalItemNotes.
            BindingList<Note> lstNotes = null;
            try
            {
                // Note that LocalItemNotes should ALWAYS be the first in source list (see MergeNotesListChanged)
                List<Note> lstInputs = new List<Note>(LocalItemNotes);

                if (bLoadExternalNotes)
                {
                    List<KcsNote> lstKcsNotes = GetCachedKcsItemNotes();
                    if (lstKcsNotes != null)
                        lstInputs.AddRange(lstKcsNotes);
                }

                // Store notes included to prevent unnecessary re-reading each time 'all'notes is requested.
                m_bPreviousEnableExternalNotes = bLoadExternalNotes;

                // Sort on date descending (newest note on top)

                lstInputs.Sort(new SortNotesByDatesDesc());


                // Local and external notes are sorted together, newest first, so positions in this
                // list do not match positions in LocalItemNotes.
                lstNotes = new BindingList<Note>(lstInputs);
                lstNotes.RaiseListChangedEvents = true;
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }

            // Null is returned if building the list throws.
            return lstNotes;
        }

        /// <summary>
        /// Gets all notes that are linked to current item
        /// </summary>
        private BindingList<Note> GetItemNotes()
        {
            try
            {
                bool bCloud = false; ;
                // Preferred way: read from memocloud
                string sNotes = Application.Item.GetMemoDataFromXml(this.ItemKey, MemoNode.ItemNotes, this.Timestamp);
                // The memo cloud is read first. Notes in the item's xml data are only a fallback.
                if (sNotes == null || sNotes.Length == 0)
                {
                    // If ItemNotes are loaded in the detail script, try get the notes from there,
                    // This to avoid a possible lock on the item_en_memo during save (double save).
                    sNotes = this.GetNotesFromXmlData();
                }

                if (sNotes != null && sNotes.Length > 0)
                {
                    // This is set as soon as stored notes text exists, even if parsing it fails
                    // below. In that case the old memo text is not converted and an empty list is
                    // returned.
                    bCloud = true;
                    try
                    {
                        ItemNotes items = GaltaNia.ItemNotes.FromXml(sNotes);
                        if (items != null)
                        {
                            BindingList<Note> lstNotes = new BindingList<Note>();
                            // List change events are off while the list is filled, so loading does
                            // not mark the notes as changed.
                            lstNotes.RaiseListChangedEvents = false;
                            if (items.Notes != null)
                            {
                                Array.Sort(items.Notes, new SortNotesByDatesDesc());
                                foreach (Note n in items.Notes)
                                    lstNotes.Add(n);
                            }
                            lstNotes.RaiseListChangedEvents = true;
                            return lstNotes;
                        }
                    }
                    catch (Exception exc)
                    {
                        Trace.Write(exc);
                    }
                }

                // Old memo text is converted only when no stored notes exist and conversion has
                // not already run for this instance.
                if (!m_bNotesConverted && // Prevent double conversion
                    !bCloud) // SPECIAL 18-10-2013 allways call convert routines when no cloud data yet, maximal call once!
                {
                    BindingList<Note> notes = ConvertOldNotes();
                    if (notes != null)
                        return notes;
                }

                // No notes found.
                // Default.
                return new BindingList<Note>() { RaiseListChangedEvents = true };
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            // Null comes back only on an unexpected error. LocalItemNotes then stays null and
            // retries on its next access.
            return null;
        }

        /// <summary>
        /// Gets notes in the xml data (add header).
        /// </summary>
        /// <returns></returns>
        private string GetNotesFromXmlData()
        {
            string sXmlFromCache = string.Empty;

            try
            {
                string xml = this.XmlData.Trim();
                // This shape check skips parsing for empty or non-xml data. Xml that passes the
                // check but fails to parse is logged and yields an empty string.
                if (xml != null && xml.Length > 1 && xml.StartsWith("<") && xml.EndsWith(">"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);

                    // The whole ItemNotes element is returned, header included, which is the form
                    // ItemNotes.FromXml reads.
                    XmlNode node = doc.SelectSingleNode("/xmldata/ItemNotes");
                    if (node != null)
                    {
                        // Return outer xml string of notes node.
                        sXmlFromCache = node.OuterXml;
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return sXmlFromCache;
        }

        /// <summary>
        /// Converts notes from text in mimoField into new xml format
        /// </summary>
        /// <returns></returns>
        private BindingList<Note> ConvertOldNotes()
        {
            // The flag is set before any work, so conversion runs at most once per instance, even
            // when it throws or finds nothing. GetItemNotes relies on this so it does not re-run
            // the conversion on every reload.
            BindingList<Note> oldNotes = null;
            m_bNotesConverted = true;

            try
            {
                // Memo could contain HTML encoded characters that are not supported before .Net 4: decode them
                StringBuilder sbHtmlMemo = new StringBuilder(HttpUtility.HtmlDecode(Application.Item.GetMemoDataFromXml(ItemKey, MemoNode.Internal, Timestamp)));

                if (sbHtmlMemo.Length > 0)
                {
                    // Replace \n\r with \n
                    sbHtmlMemo.Replace("\r\n", "\n");

                    sbHtmlMemo.Replace("<br />\n", "\n");
                    sbHtmlMemo.Replace("<br>", "\n");
                    sbHtmlMemo.Replace("<br/>", "\n");
                    sbHtmlMemo.Replace("<br />", "\n");

                    // Anchor tags are swapped for the CONVASTART/CONVAEND markers before the
                    // region is cut at the first '<'. Without this, a link inside a note would end
                    // the region early. ConvertNextNote later unwraps these markers to keep only
                    // the link text.
                    sbHtmlMemo.Replace("<a ", CONVASTART);
                    sbHtmlMemo.Replace("</a>", CONVAEND);

                    // Strings are more efficient than chars (if we have to convert a lot)
                    string sConvMemo = sbHtmlMemo.ToString();

                    // nMs holds the position of the first valid note header and nSs the position
                    // of the last one. Both stay -1 when no '[' starts a valid header, and then
                    // nothing is converted.
                    int nMs = -1;
                    int nSs = -1;

                    // Search for first position where Note header starts
                    int iStartSearch = sConvMemo.IndexOf('[');
                    while (iStartSearch >= 0)
                    {
                        // Can be a note header - parse it
                        int iNoteTextPos;
                        string[] sNoteHeader =  ParseNoteHeader(ref sConvMemo, iStartSearch, out iNoteTextPos);
                        if (sNoteHeader != null)
                        {
                            if (nMs < 0)
                                nMs = iStartSearch;
                            nSs = iStartSearch;
                        }

                        // Search from iNoteTextPos: it starts after the note header. Note header can also be found in the note text (but we always search from start of relevant note)
                        if (iNoteTextPos >= sConvMemo.Length)
                            break;

                        // ParseNoteHeader leaves iNoteTextPos at one past a '[' that is not a
                        // header. The scan therefore moves forward by one character and cannot
                        // loop on the same bracket.
                        iStartSearch = sConvMemo.IndexOf('[', iNoteTextPos);
                    }

                    int iPos = nMs;
                    if (iPos >= 0)
                    {
                        // The converted region runs from the first valid header up to the first
                        // '<' at or after the start of the last valid header. Anything from that
                        // tag onward is left out. For example, with headers at 0 and 40 and the
                        // first later '<' at 75, sConv is Substring(0, 75). With no such tag, the
                        // whole tail from the first header is used.
                        int iPosClose = sConvMemo.IndexOf('<', nSs);
                        string sConv;
                        if (iPosClose < 0)
                        {
                            sConv = sConvMemo.Substring(iPos);
                        }
                        else
                        {
                            // Except we store the rest at the end !
                            sConv = sConvMemo.Substring(iPos, iPosClose - iPos);
                        }

                        // Will update html as well: cut-off notes that have been converted.
                        Note n;
                        // Each call consumes the leading note from sConv and returns null once
                        // sConv is exhausted. It also returns null when a note has no text left,
                        // which ends the loop at that point.
                        while ((n = ConvertNextNote(ref sConv)) != null)
                        {
                            if (oldNotes == null)
                            {
                                oldNotes = new BindingList<Note>();
                                oldNotes.RaiseListChangedEvents = false;
                            }

                            oldNotes.Add(n);
                        }

                        // Store notes in new format in the memo 'cloud' (item_en_memo).
                        if (oldNotes != null)
                        {
                            // Notes are written to the memo cloud before the xml data is appended.
                            // The next GetItemNotes then reads the structured notes and does not
                            // convert again.
                            StoreNotesInMemo(oldNotes);
                            Application.Item.AppendXmlDataInToMemo(ItemKey, XmlData, m_sXsdSchema, m_sXslFileName);
                            oldNotes.RaiseListChangedEvents = true;
                            return oldNotes;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return oldNotes;
        }

        /// <summary>
        /// Returns an array with two strings: first name user name, second converted user name (between quotes) if the user cannot be found
        /// </summary>
        /// <param name="sHtml">Html note header (to be converted)</param>
        /// <param name="iPos">Position of start of header</param>
        /// <param name="iNoteTextPos">Returns position of actual start of note text (after closing tag)</param>
        /// <returns>strings if valid header</returns>
        private string[] ParseNoteHeader(ref string sHtml, int iPos, out int iNoteTextPos)
        {
            // Defaulting to iPos + 1 lets callers step past a '[' that turned out not to be a
            // header.
            iNoteTextPos = iPos + 1;
            if (sHtml != null && iPos >= 0 && iPos < sHtml.Length && sHtml[iPos] == '[')
            {
                // Now search for ']' (note user + date closing tag)
                int iClose = sHtml.IndexOf(']', iPos);
                // The ']' must come before the last character, so a header at the very end of the
                // string, with no room for text, is rejected.
                if (iClose > 0 && iClose < sHtml.Length - 1)
                {
                    // The bracket content must split on '@' into exactly two parts, and the second
                    // part, after leading blanks, must parse with CONVNOTEDATEFORMAT. The returned
                    // array is those two raw parts, user text first and date text second.
                    string[] sTemp = sHtml.Substring(iPos + 1, iClose - iPos - 1).Split('@');
                    if (sTemp.Length == 2 && sTemp[1].TrimStart().StringToDate(CONVNOTEDATEFORMAT) > DateTime.MinValue)
                    {
                        iNoteTextPos = iClose + 1;
                        return sTemp;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Convert the next note to new format and remove from passed html
        /// </summary>
        /// <param name="sHtml">Current html to convert first note of</param>
        /// <returns>Note containing converted next note</returns>
        private Note ConvertNextNote(ref string sHtml)
        {
            if (sHtml != null && sHtml.StartsWith("["))
            {
                // Find the closing tag - the next note - based on new memo format (nesting of memos has already been removed if migration > 11.2)
                int iRemoveFrom = sHtml.IndexOf('[', 1);
                int iNoteTextPos;
                while (iRemoveFrom > 0 && ParseNoteHeader(ref sHtml, iRemoveFrom, out iNoteTextPos) == null)
                {
                    iRemoveFrom = sHtml.IndexOf('[', iRemoveFrom + 1);
                }

                // Cut off this (converted note) from html to be returned, preparing for next conversion.
                string sConvertNote;

                if (iRemoveFrom > 0)
                {
                    sConvertNote = sHtml.Substring(0, iRemoveFrom);
                    sHtml = sHtml.Substring(iRemoveFrom);
                }
                else
                {
                    // The last note takes the remaining text, and sHtml becomes null so the
                    // caller's next call returns null.
                    sConvertNote = sHtml;
                    sHtml = null;
                }

                // The next piece is a valid note - get the user and date from the header part
                string[] sValues = ParseNoteHeader(ref sConvertNote, 0, out iNoteTextPos);
                // The header must be followed by at least two characters of text. A note holding
                // only the header, or a single character, is not converted.
                if (sValues != null && iNoteTextPos > 0 && iNoteTextPos < sConvertNote.Length - 1 && sValues.Length == 2)
                {
                    DateTime parsedDate = sValues[1].TrimStart().StringToDate(CONVNOTEDATEFORMAT);
                    if (parsedDate > DateTime.MinValue)
                    {
                        // Internal memo stores HTML encoded charactersl so decode user name to get it's correct value
                        string sNoteUser = HttpUtility.HtmlDecode(sValues[0].TrimEnd());
                        if (sNoteUser.Length > 0)
                        {
                            // Make sure placeholder is set: we have to be able to find "real" user name based on value from table user_or_group
                            string sUserName = Application.User.UserNameFromItemKey(Application.User.ItemKeyFromFullName(sNoteUser));
                            if (sUserName.Length == 0)
                                sUserName = string.Format("'{0}'", sNoteUser);

                            // Get the text after the closing tag of the header
                            string sConvText = sConvertNote.Substring(iNoteTextPos).Replace("&nbsp;", " ");

                            // Find content nodes (<a href ...>author</a>) and remove tags
                            try
                            {
                                int iCurrentPos = 0;

                                // Occurences found but not correct will stop find
                                while (iCurrentPos >= 0)
                                {
                                    iCurrentPos = sConvText.IndexOf(CONVASTART, iCurrentPos);
                                    if (iCurrentPos >= 0)
                                    {
                                        int iLinkEteringTagPosEnd = sConvText.IndexOf(CONVAEND, iCurrentPos);
                                        int iLinkEteringTagPos = sConvText.IndexOf('>', iCurrentPos);
                                        if (iLinkEteringTagPos > 0 && iLinkEteringTagPosEnd > iLinkEteringTagPos)
                                        {
                                            string sContentNode = sConvText.Substring(iLinkEteringTagPos + 1, iLinkEteringTagPosEnd - iLinkEteringTagPos - 1);
                                            sConvText = sConvText.Substring(0, iCurrentPos) + sContentNode + sConvText.Substring(iLinkEteringTagPosEnd + CONVAEND.Length);
                                        }
                                        else
                                            break;
                                    }
                                }
                            }
                            catch (Exception convExc)
                            {
                                Trace.Write(convExc);
                            }

                            // Remove html (tags and replace other encoded characters). Trim at the end.
                            sConvText = sConvText.XmlDecode().RemoveTags().Trim().Replace("\n\n\n", "\n\n");
                           
                            // Still something remaining?
                            if (sConvText.Length > 0)
                            {
                                // Reached only when text remains after html decoding, tag removal
                                // and trimming. The single-pass replace shortens a run of four
                                // newlines to three and a run of three to two.
                                Note newNote = new Note()
                                {
                                    NoteType = Note.enNoteType.UserNoteEntered,
                                    UserName = sUserName,
                                    Date = parsedDate,
                                    Text = sConvText,
                                    Key = Guid.NewGuid()
                                };
                                return newNote;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Calculate Xml data, (re)place it back in the item without deferral memo storage.
        /// </summary>
        /// <param name="lstNotes"></param>
        private void StoreNotesInMemo(BindingList<Note> lstNotes)
        {
            try
            {
                // Store new format in item.
                ItemNotes items = new ItemNotes();
                items.Notes = new Note[lstNotes.Count];
                lstNotes.CopyTo(items.Notes, 0);

                string sNewData = items.ToXml();

                // When the serialized notes contain script, it is stripped from each note's text
                // and the xml is rebuilt from the cleaned notes.
                if (DornenoGlobal.RemoveScriptNeeded(ref sNewData))
                {
                    // Notes contain script: remove.
                    foreach (var note in items.Notes)
                    {
                        note.Text = note.Text.RemoveScript(false);
                    }

                    // Re-calculate XML
                    sNewData = items.ToXml();
                }

                // Always set notes, even is nodes size 0 - the notes may have been cleared
                if (sNewData != null && sNewData.Length > 0)
                {
                    // Empty serialized output is not written.
                    Application.Item.SetMemoDataInXml(this.ItemKey, MemoNode.ItemNotes, sNewData);
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
        }

        /// <summary>
        /// Add new note to notes list and return index in notes list.
        /// </summary>
        /// <param name="sNote"></param>
        /// <returns></returns>
        public int AddNote(string sNote, Note.enNoteType nt)
        {
            return AddNoteInternal(sNote, nt, null);
        }

        /// <summary>
        /// Add new note to notes list and return index in notes list.
        /// </summary>
        /// <param name="sNote"></param>
        /// <returns></returns>
        int AddNoteInternal(string sNote, Note.enNoteType nt, string sNoteKey)
        {
            try
            {
                // Null, empty, or text equal (ignoring case) to the localized
                // WORKFLOWCOMMENTS_ADD_COMMENT string is not added, and -1 is returned.
                if (sNote != null && sNote.Length > 0 && String.Compare(sNote, m_App.LoadString("WORKFLOWCOMMENTS_ADD_COMMENT"), true) != 0)
                {
                    Note newNote = new Note();
                    newNote.Date = DateTime.Now;
                    newNote.UserName = m_App.User.UserName;
                    newNote.Text = sNote;
                    newNote.NoteType = nt;

                    Guid g;
                    // Specific key entered?
                    if (!String.IsNullOrEmpty(sNoteKey) && Guid.TryParse(sNoteKey, out g))
                    {
                        // A supplied key is used only if it parses as a Guid. Otherwise a new Guid
                        // is generated.
                        newNote.Key = g;
                    }
                    else
                    {
                        newNote.Key = Guid.NewGuid();
                    }

                    // The note goes to the end of the local list, before auditing and before the
                    // changed flag is set.
                    LocalItemNotes.Add(newNote);

                    if (ShouldAudit)
                        newNote.Audit(this, App.AuditType.AddNote);

                    LocalItemNotesChanged = true;
                    // This index is into LocalItemNotes, not into the sorted ItemNotes list.
                    return LocalItemNotes.Count - 1;
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return -1;
        }

        /// <summary>
        /// Update a note in the notes list.
        /// </summary>
        /// <param name="sNoteKey">The key of the note.</param>
        /// <param name="sNote">The new text for the note to be upated.</param>
        /// <returns>Status in case of error.</returns>
        public string UpdateNote(string sNoteKey, string sNote)
        {
            return UpdateNote(sNoteKey, sNote, true);
        }

        /// <summary>
        /// Update a note in the notes list.
        /// </summary>
        /// <param name="sNoteKey">The key of the note.</param>
        /// <param name="sNote">The new text for the note to be upated.</param>
        /// <returns>Status in case of error.</returns>
        public string UpdateNote(string sNoteKey, string sNote, bool bCommit)
        {
            string sStatus = "FAILED";
            try
            {
                if (sNote != null && String.Compare(sNote, m_App.LoadString("WORKFLOWCOMMENTS_ADD_COMMENT"), true) != 0)
                {
                    bool bCloseItem = false;
                    sNote = sNote.NormalizeEndOfLine();
                    // Indicator if the sNoteKey is not set to the real GUID, but only to "NEWNOTE_" or variants - in that case don't check for existing keys (new note).
                    bool bIsNewNote = sNoteKey.StartsWith("NEWNOTE_");
                    bool bSpecialResultRemark = false, bSpecialDecisionRemark = false;

                    // A key starting with "NEWNOTE_" marks a new note. Its optional RESULTREMARK
                    // or MANUALDECISIONREMARK part selects the note type, and the rest is used as
                    // the new note's key.
                    if (bIsNewNote)
                    {
                        // IndexOf must be greater than 0 because the marker always follows
                        // "NEWNOTE_". For example, "NEWNOTE_RESULTREMARK_" + guid has its
                        // 21-character prefix cut, leaving the guid.
                        if (sNoteKey.IndexOf("RESULTREMARK", StringComparison.InvariantCultureIgnoreCase) > 0)
                        {
                            string stmp = "NEWNOTE_RESULTREMARK_";
                            bSpecialResultRemark = true;
                            // This assumes the key uses exactly this prefix, upper case included.
                            // The cut is by length only.
                            sNoteKey = sNoteKey.Substring(stmp.Length);
                        }
                        else if (sNoteKey.IndexOf("MANUALDECISIONREMARK", StringComparison.InvariantCultureIgnoreCase) > 0)
                        {
                            string stmp = "NEWNOTE_MANUALDECISIONREMARK_";
                            bSpecialDecisionRemark = true;
                            sNoteKey = sNoteKey.Substring(stmp.Length);
                        }
                        else
                        {
                            // "NEWNOTE_" is 8 characters, so "NEWNOTE_" + guid leaves just the
                            // guid.
                            sNoteKey = sNoteKey.Substring("NEWNOTE_".Length);
                        }
                    }
                    
                    // The cached memo is dropped and the local notes are re-read from storage.
                    // Edits therefore apply to the stored notes, replacing the in-memory list and
                    // any unsaved changes in it.
                    m_App.Item.MemoCache.RemoveByKey(this.ItemKey);
                    this.m_LocalNotes = GetItemNotes();

                    // SingleOrDefault throws when two notes share a key. The catch then makes the
                    // call return "FAILED".
                    Note editedNote = LocalItemNotes.SingleOrDefault(
                        n => n.Key.ToString() == sNoteKey);

                    // Only the note's author can change or delete it. A key held by another user's
                    // note falls through to the new-note branch, which adds nothing unless the key
                    // is a new one.
                    if (editedNote != null && editedNote.UserName == m_App.User.UserName)
                    {
                        // Became a (if) else (if) block to prevent corruption of
                        // Notes for 'magic' notes such as the Dorneno Like functionality comment.
                        bCloseItem = true;
                        // If modified note is empty then delete it.
                        if (string.IsNullOrWhiteSpace(sNote))
                        {
                            // Whitespace-only text deletes the note rather than storing it empty.
                            LocalItemNotes.Remove(editedNote);
                            if (ShouldAudit)
                                editedNote.Audit(this, App.AuditType.DelNote);
                        }
                        // If modified note is the same as original then do nothing.
                        else if (editedNote.Text == sNote)
                        {
                            // Unchanged text reports "OK" without marking the notes changed or
                            // committing.
                            bCloseItem = false;
                            sStatus = "OK";
                        }
                        // Update existing note.
                        else
                        {
                            editedNote.Text = sNote;
                            if (ShouldAudit)
                                editedNote.Audit(this, App.AuditType.ChgNote);
                        }

                        // The changed flag is set only when the note was removed or edited.
                        LocalItemNotesChanged = bCloseItem;
                    }
                    // Save new note
                    else if (bIsNewNote && sNote.Length > 0)
                    {
                        Note.enNoteType nt;
                        if (bSpecialResultRemark)
                            nt = Note.enNoteType.ResultRemark;
                        else if (bSpecialDecisionRemark)
                            nt = Note.enNoteType.ManualDecisionRemark;
                        else
                            nt = Note.enNoteType.UserNoteEntered;
                        // A new note with empty text is not added and the status stays "FAILED".
                        bCloseItem = AddNoteInternal(sNote, nt, sNoteKey) >= 0;
                    }

                    if (bCloseItem)
                    {
                        sStatus = "OK";
                        // With bCommit false the change stays in memory and the caller must store
                        // the memo.
                        if (bCommit)
                            CommitMemo();
                    }

                    // The search index is updated on every call with usable text, including calls
                    // that end in "FAILED".
                    AddOrUpdateExternalSearchIndex();
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return sStatus;
        }
        #endregion // Notes

        #region Miscellaneous

        /// <summary>
        /// Routine to get a translated string. It's better to Application.LoadString() in a derived Module.
        /// </summary>
        /// <param name="sStringID">The ID to translate.</param>
        /// <returns>The translated string.</returns>
        public string LoadString(string sStringID)
        {
            // Strings are translated into the current user's language.
            return LoadString(sStringID, Application.User.Language);
        }
        #endregion Miscellaneous
    } // OGaltaNia
}

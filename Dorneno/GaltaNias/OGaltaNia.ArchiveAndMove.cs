/*
 * Decides whether an item can sign, can be signed or can be archived, and moves items from one
 * parent to another. While moving it keeps sequence numbers, relation rows, caches, audit records
 * and profile fields in step. CanSign and CanBeSigned cache their answers in tri-state fields (-1
 * unknown, 0 no, 1 yes), and Reset sets them back to -1 along with the rest of the item's loaded
 * state. CanArchive uses CanArchiveWithLinkedDocuments for folder-like items. MoveItem moves one
 * item and commits its row, then rewrites ITEMREL, calls UpdateBlobScanBookReferences and writes
 * an audit record. MoveChildItems moves many items at once with bulk SQL and never commits an item
 * object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Linq;
using System.Threading;

using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// True only when the item type is a custom type and it is also found in the configured
        /// InheritFolderItemTypes. CanArchive then treats the item like a FOLDER.
        /// </summary>
        public bool InheritFolderItemType
        {
            get
            {
                return m_App.Item.IsCustomItemType(ItemType) &&
                    m_App.Config.InheritFolderItemTypes.IndexOf(ItemType) >= 0;
            }
        }

        public bool CanSign
        {
            get
            {
                // Any exception is traced and the getter returns false. m_iCanSign is set to 0
                // before the checks run, so a failure part way through leaves 0 cached, and later
                // calls return false without checking again until Reset.
                try
                {
                    // m_iCanSign is -1 after Reset, so the checks below run once per loaded item.
                    // Later calls only read the cached 0 or 1.
                    if (m_iCanSign < 0)
                    {
                        m_iCanSign = 0;
                        bool bIsUser = this is IGaltaNiaUser;
                        // Only users and contacts can sign. Any other item keeps the cached 0.
                        if (bIsUser || this is IGaltaNiaContact)
                        {
                            var surname = ItemDataRow["SURNAME"].ConvertNullAndTrim();
                            var email = ItemDataRow["EMAIL1"].ConvertNullAndTrim();
                            
                            // Both a non-empty surname and a valid EMAIL1 address are needed
                            // before the phone rule is looked at.
                            if (!string.IsNullOrEmpty(surname) &&
                                Email.ValidEmailAddress(email))
                            {
                                // When a mobile phone is required, the field that holds it depends
                                // on the kind of item. Users read the configured user field and
                                // contacts read the contact field. The value is normalized before
                                // it is tested as a possible mobile number.
                                if (Application.Config.SigningServiceMobilePhoneRequired)
                                {
                                    string phoneNumberField = bIsUser ?
                                        Application.Config.SigningServiceMobilePhoneFieldUser :
                                        Application.Config.SigningServiceMobilePhoneFieldContact;
                                    string cellphone = ItemDataRow[phoneNumberField].ConvertNullAndTrim();
                                    if (Dorneno.SigningService.Client.Validation.PossibleMobileNumber(
                                        Dorneno.SigningService.Client.Validation.NormalizePhoneNumber(cellphone)))
                                    {
                                        m_iCanSign = 1;
                                    }
                                }
                                else
                                {
                                    m_iCanSign = 1;
                                }
                            }
                        }
                    }
                    return m_iCanSign > 0;
                }
                catch (Exception ex)
                {
                    Trace.Write(ex);
                }
                return false;
            }
        }

        public bool CanBeSigned
        {
            get
            {
                try
                {
                    // Same tri-state cache as CanSign. The first branch that matches decides the
                    // value, and an item that matches no branch keeps 0.
                    if (m_iCanBeSigned < 0)
                    {
                        m_iCanBeSigned = 0;
                        IGaltaNiaBlob iGaltaNiaBlob = this as IGaltaNiaBlob;
                        if (iGaltaNiaBlob != null)
                        {
                            // A blob qualifies only if it has no signed PDF yet and its Extension
                            // is one of Signing.DefaultSavePdfExtensions.
                            if (!iGaltaNiaBlob.HasSignedPDF &&
                                Array.IndexOf(Signing.DefaultSavePdfExtensions, iGaltaNiaBlob.Extension) >= 0)
                            {
                                m_iCanBeSigned = 1;
                            }
                        }
                        else if (m_App.FileMainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                        {
                            using (var ds = new DataSet())
                            {
                                // Reads the SUBJECT2 value of the live child blobs whose BOL8 is
                                // null or '0'. The extension of each value is taken below.
                                Application.DataConn.SqlQuery(
                                    string.Format("SELECT {0} FROM ITEM WHERE IT_PARENT_KEY={1} AND ITEMTYPE_KEY='BLOB' AND ITEM_DELETED IS NULL AND SUBJECT2 IS NOT NULL AND (BOL8 IS NULL OR BOL8='0')", 
                                        "SUBJECT2", 
                                        Application.DataConn.SqlEncode(ItemKey)),
                                    ds, 
                                    "ITEM",  Db.Index.I_PARENTKEY);
                                
                                if (ds.Tables.Count > 0)
                                {
                                    foreach (DataRow row in ds.Tables[0].Rows)
                                    {
                                        // The extension keeps its dot and is upper-cased before
                                        // the lookup. For example "Offer.docx" gives ".DOCX",
                                        // which must appear in DefaultSavePdfExtensions as written
                                        // there.
                                        string ext = Path.GetExtension(row[0].ConvertNullAndTrim()).ToUpper();
                                        if (Array.IndexOf(Signing.DefaultSavePdfExtensions, ext) >= 0)
                                        {
                                            m_iCanBeSigned = 1;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else if (this is IGaltaNiaFolder)
                        {
                            // A folder counts as signable as soon as one document linked through
                            // FOLDERDOC1 reports CanBeSigned. Each document is loaded by key, one
                            // after another, until one matches.
                            string[] linkedDocumentKeys = GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true);
                            if (linkedDocumentKeys != null)
                            {
                                foreach (string documentKey in linkedDocumentKeys)
                                {
                                    if ((Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(documentKey, Application, "DOCUMENT") as IGaltaNiaDocument).CanBeSigned)
                                    {
                                        m_iCanBeSigned = 1;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (this is IGaltaNiaWFLinkInstance)
                        {
                            // A workflow link instance has no document of its own, so it uses the
                            // answer of its main item. A null main item leaves 0.
                            IGaltaNia mainItem = ((IGaltaNiaWFLinkInstance)this).MainItem;
                            if (mainItem != null && mainItem.CanBeSigned)
                            {
                                m_iCanBeSigned = 1;
                            }
                        }
                    }
                    return m_iCanBeSigned > 0;
                }
                catch (Exception ex)
                {
                    Trace.Write(ex);
                }
                return false;
            }
        }

        //--- GaltaNia Methods ---
        public virtual CanArchiveStatusCode CanArchive()
        {
            // The status starts as Can and is changed only inside the nested checks below. An
            // exception keeps whatever value the status had reached.
            CanArchiveStatusCode canArchiveStatusCode = CanArchiveStatusCode.Can;
            try
            {
                if (Application.User.CheckActionButtonRight(DornenoUser.DornenoActionButtonRights.Arc_HandleToArchive))
                {
                    if (!Application.WorkFlow.HasActiveWorkflowLinks(ItemKey))
                    {
                        // Cannot is chosen when the item is already processed, or when its form
                        // profile is missing or has no PROCESSED column. In every one of these
                        // cases a FOLDER, or a type that inherits folder behaviour, is then
                        // checked again through its linked documents.
                        if (IsProcessed || FormFields == null || FormFields.ProfileDataTable == null || !FormFields.ProfileDataTable.Columns.Contains("PROCESSED"))
                        {
                            canArchiveStatusCode = CanArchiveStatusCode.Cannot;
                            // The FOLDER test here is case-sensitive, while
                            // CanArchiveWithLinkedDocuments compares the type without regard to
                            // case.
                            if (string.Compare(ItemType, "FOLDER") == 0 || InheritFolderItemType)
                            {
                                canArchiveStatusCode = CanArchiveWithLinkedDocuments();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return canArchiveStatusCode;
        }

        /// <summary>
        /// Finds the documents that belong only to this item and asks each of them CanArchive. The
        /// result is Can if any one of them can be archived, CanButLinkedDocuments if none can, and
        /// Cannot if there are none at all.
        /// </summary>
        private CanArchiveStatusCode CanArchiveWithLinkedDocuments()
        {
            CanArchiveStatusCode canArchiveStatusCode = CanArchiveStatusCode.Can;
            try
            {
                // The relation type depends on the item. A FOLDER uses FOLDERDOC1, and a custom
                // type uses the relation configured between it and DOCUMENT. Any other type passes
                // an empty relation type.
                string relType = string.Empty;
                if (string.Compare(ItemType, "FOLDER", true) == 0)
                {
                    relType = "FOLDERDOC1";
                }
                else if (Application.Item.IsCustomItemType(ItemType))
                {
                    relType = Application.Item.GetRelType(ItemType, "DOCUMENT");
                }
                string sExclusiveChildKeys = ExclusiveChildren("DOCUMENT", relType);
                if (sExclusiveChildKeys.Length > 0)
                {
                    IGaltaNia itemFromType = Dorneno.GaltaNia.GaltaNia.GetItemFromType("DOCUMENT");
                    bool bNoneCanArchive = true;
                    // ExclusiveChildren returns a comma-separated list of quoted keys. For example
                    // "'K1','K2'" splits into "'K1'" and "'K2'", and the quotes are removed below
                    // to give K1 and K2. Empty pieces are skipped.
                    string[] asChildKeys = sExclusiveChildKeys.Split(new char[]
					{
						','
					});
                    for (int i = 0; i < asChildKeys.Length; i++)
                    {
                        if (asChildKeys[i].Length > 0)
                        {
                            asChildKeys[i] = asChildKeys[i].Replace("'", string.Empty);
                            // One DOCUMENT object is reused for every child. Application and
                            // ItemKey are set again before each CanArchive call, so no object is
                            // created per child.
                            itemFromType.Application = Application;
                            itemFromType.ItemKey = asChildKeys[i];
                            // The loop stops at the first child that returns Can. The status then
                            // stays Can.
                            if (itemFromType.CanArchive() == CanArchiveStatusCode.Can)
                            {
                                bNoneCanArchive = false;
                                break;
                            }
                        }
                    }
                    if (bNoneCanArchive)
                    {
                        canArchiveStatusCode = CanArchiveStatusCode.CanButLinkedDocuments;
                    }
                }
                else
                {
                    canArchiveStatusCode = CanArchiveStatusCode.Cannot;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return canArchiveStatusCode;
        }

        /// <summary>
        /// Clears every cached and lazily loaded value, so the next read of each property loads it
        /// again. Numeric flags go back to -1 ("not yet read"), and strings go back to empty or
        /// null.
        /// </summary>
        public virtual void Reset()
        {
            m_sItemType = string.Empty;
            m_sParentItem = string.Empty;
            m_sItemProfileKey = string.Empty;
            m_sParentItemProfileKey = string.Empty;
            m_sActItemReference = string.Empty;
            m_sDeleted = string.Empty;
            m_iHasWorkflow = -1;
            m_sHasWorkflow = null;
            m_iHasManualWorkflow = -1;
            m_iExists = -1;
            m_iExistsOrDeleted = -1;
            m_dsItem = null;
            m_drItem = null;
            m_Rights = null;
            m_sChildType = string.Empty;
            m_sItemType2 = string.Empty;
            m_FormFields = null;
            m_ListFields = null;
            m_sCheckOutUser = null;
            m_sStringKey = null;
            m_sRelItemType = null;
            m_sFirstLinkedItemKey = string.Empty;
            m_sFolderTab = string.Empty;
            m_htPreviousMultiLevelTableValues = null;
            m_iUnfilteredRecordCount = -1;
            m_sCountSql = string.Empty;
            // The display context is cleared before the reference is dropped, so anything else
            // still holding the same object also sees it empty.
            if (m_dcDisplayContext != null)
            {
                m_dcDisplayContext.Clear();
                m_dcDisplayContext = null;
            }
            // The book properties go back to -1 like the other cached flags. unchecked allows -1
            // to be cast into the enum type.
            m_bpBookProperties = unchecked((App.BookProperty)(-1));
            m_diParent = null;
            // Resetting these two makes CanSign and CanBeSigned work out their answers again on
            // the next call.
            m_iCanSign = -1;
            m_iCanBeSigned = -1;
            m_sXmlData = null;
        }

        /// <summary>
        /// Moves the item without renumbering. The sequence number it already has is kept and
        /// reserved under the new parent.
        /// </summary>
        public virtual bool MoveItem(string sNewParentkey, string sParentType, string sChildType)
        {
            bool bRenumber = false;
            return MoveItem(sNewParentkey, sParentType, sChildType, ref bRenumber);
        }

        /// <summary>
        /// Passes no parent type, so the ITEMREL update is not filtered by PARENT_TYPE. The item's
        /// own type is used for the sequence lock under the new parent.
        /// </summary>
        public virtual bool MoveItem(string sNewParentKey, ref bool bRenumber)
        {
            return MoveItem(sNewParentKey, string.Empty, ItemType, ref bRenumber);
        }

        /// <summary>
        /// Moves this item under sNewParentKey and returns true only when at least one ITEMREL row
        /// was moved to the new parent. If bRenumber is true, the item gets a fresh sequence number
        /// under the new parent. Otherwise its current number is kept and reserved there. Any
        /// exception is traced and the method returns false.
        /// </summary>
        public virtual bool MoveItem(string sNewParentKey, string sParentType, string sChildType, ref bool bRenumber)
        {
            bool result = false;
            try
            {
                string sSql = string.Empty;
                // The sequence read before anything changes is needed later, both to release the
                // old lock and to write the FROM part of the audit message.
                long lSequence = ItemDataRow["IT_SEQUENCE"].ConvertNullToInt64();


                bool bUpdateRelSequence = false;

                sNewParentKey = sNewParentKey.Trim();
                string sOldParentKey = ParentItem;
                bool disableItemEvents = m_App.Config.DisableItemEvents;


                // The keys are compared without regard to case. Moving to the parent the item
                // already has does nothing and returns false.
                if (string.Compare(sNewParentKey, sOldParentKey, true) != 0)
                {
                    string sOldItemProfileKey = ItemProfileKey;
                    long lOldSequence = lSequence;

                    // Gives back the old sequence slot under the old parent before a slot is taken
                    // under the new one.
                    m_App.Lock.DecrementLockValue(ParentItem, ItemType, "", lOldSequence);

                    if (bRenumber)
                    {
                        lSequence = m_App.Lock.GetNewSequence(sNewParentKey, sChildType, m_App.User.UserName);
                    }
                    else
                    {
                        // When not renumbering, the same sequence value is reserved under the new
                        // parent in the same way as for an undeleted item.
                        m_App.Lock.UpdateLockOnItemUndelete(sNewParentKey, sChildType, string.Empty, m_App.User.UserName, lSequence);
                    }


                    IGaltaNiaContainer newContainer = null;
                   

                    // Book handling runs only when the current parent is a CONTAINER and is also
                    // the item's Container. Only this path can change m_diParent and the relation
                    // sequence.
                    if (Container != null &&
                            string.Compare(Container.ItemType, "CONTAINER", true) == 0 &&
                            string.Compare(sOldParentKey, Container.ItemKey) == 0)
                    {
                        string sOldRootBookKey = string.Empty;
                        string sNewRootBookKey = string.Empty;
                        IGaltaNiaContainer container = Container;
                        // A contact, when several contact books are not allowed, keeps the old
                        // container object as newContainer. Its root book keys then compare equal,
                        // so no GLOBALNUM lock is moved for it.
                        if (!m_App.Config.AllowMultiConBook && string.Compare(ItemType, "CONTACT", true) == 0)
                        {
                            newContainer = container;
                        }
                        else
                        {
                            newContainer =
                                Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sNewParentKey, m_App, "CONTAINER") as
                                    IGaltaNiaContainer;
                        }
                        if (container.IsHierarchicalBook)
                        {
                            sOldRootBookKey = container.HierarchicalRootBookKey;
                        }
                        // newContainer comes from an "as" cast. A key that does not resolve
                        // to a container makes this line throw, and the method then returns false
                        // after the lock changes above have already been made.
                        if (newContainer.IsHierarchicalBook)
                        {
                            sNewRootBookKey = newContainer.HierarchicalRootBookKey;
                        }
                        // Moving into an exclusive document book needs edit rights on that book.
                        // Without them the move stops here, and the sequence locks changed above
                        // are given back.
                        if (newContainer.IsExclusiveDocumentBook && !newContainer.Rights.MayEdit)
                        {
                            Trace.WriteLine(string.Format("Insufficient rights to change ExclusiveDocumentBook, User: {0} container key: {1}", m_App.User.UserName, sNewParentKey), "WARNING");
                            m_App.Lock.UpdateLockOnItemUndelete(sOldParentKey, ItemType, "", m_App.User.UserName, lOldSequence);
                            if (bRenumber)
                                m_App.Lock.DecrementLockValue(sNewParentKey, sChildType, "", lSequence);
                            return false;
                        }
                        // Both keys are empty when neither book is hierarchical, so this branch
                        // also covers moves between plain books. Only a change of root book moves
                        // GLOBALNUM numbering.
                        if (string.Compare(sOldRootBookKey, sNewRootBookKey, true) == 0)
                        {
                            // A folder moving between books carries its documents across to
                            // matching exclusive document books. A document goes to the book in
                            // the new set whose upper-cased TEXT1 equals its old book's name. If
                            // no book matches, it goes to the root exclusive book.
                            if (this is IGaltaNiaFolder)
                            {
                                string[] asOldExclusiveBookKeys = container.GetRelItemKeys("CONTAINER", "FOLDEXCLDOCBOOK", true);
                                if (asOldExclusiveBookKeys != null && asOldExclusiveBookKeys.Length != 0)
                                {
                                    string[] asDocumentKeys = GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true);
                                    if (asDocumentKeys != null && asDocumentKeys.Length != 0)
                                    {
                                        string sRootExclusiveBookKey = (container.RootExclusiveDocumentBook == null) ? string.Empty : container.RootExclusiveDocumentBook.ItemKey;
                                        string[] asNewExclusiveBookKeys = newContainer.GetRelItemKeys("CONTAINER", "FOLDEXCLDOCBOOK", true);
                                        // When the target container has no exclusive books of its
                                        // own, the root exclusive book is the only candidate.
                                        if (asNewExclusiveBookKeys == null || asNewExclusiveBookKeys.Length == 0)
                                        {
                                            asNewExclusiveBookKeys = new string[]
											{
												sRootExclusiveBookKey
											};
                                        }
                                        // Builds the fixed first part of the query once, limited
                                        // to the candidate book keys. The encoded book name is
                                        // appended for each lookup.
                                        string sBookByNameSql = "SELECT ITEM_KEY FROM ITEM WHERE " + asNewExclusiveBookKeys.ToList().GetFilterQueryFromKeyBatch(m_App.DataConn.DbType, true, "ITEM_KEY", DornenoGlobal.FilterQueryOperator.And, string.Empty) + " AND " + m_App.DataConn.UpperWhenNeeded("TEXT1") + "=";
                                        Dictionary<string, string> targetBookKeyByName = new Dictionary<string, string>();
                                        foreach (string documentKey in asDocumentKeys)
                                        {
                                            IGaltaNiaDocument iGaltaNiaDocument = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(documentKey, m_App, "DOCUMENT") as IGaltaNiaDocument;
                                            int iBookIndex = Array.IndexOf(asOldExclusiveBookKeys, iGaltaNiaDocument.ContainerItemKey);
                                            if (iBookIndex >= 0)
                                            {
                                                string sCurrentBookKey = asOldExclusiveBookKeys[iBookIndex];
                                                // Documents that are already in the root exclusive
                                                // book stay where they are.
                                                if (sCurrentBookKey != sRootExclusiveBookKey)
                                                {
                                                    string sBookName = m_App.Item.BookName(sCurrentBookKey).ToUpper();
                                                    string sTargetBookKey;
                                                    // Each book name is looked up only once, and the
                                                    // result is kept in targetBookKeyByName. For
                                                    // example, two documents in old books both named
                                                    // "INVOICES" cause one query, and the second
                                                    // document reuses the key found for the first.
                                                    if (!targetBookKeyByName.TryGetValue(sBookName, out sTargetBookKey))
                                                    {
                                                        sTargetBookKey = m_App.DataConn.SqlFirstString(sBookByNameSql + m_App.DataConn.SqlEncode(sBookName));
                                                        if (sTargetBookKey.Length == 0)
                                                        {
                                                            sTargetBookKey = sRootExclusiveBookKey;
                                                        }
                                                        targetBookKeyByName.Add(sBookName, sTargetBookKey);
                                                    }
                                                    if (sTargetBookKey.Length > 0 && sTargetBookKey != sCurrentBookKey)
                                                    {
                                                        bool renumber = false;
                                                        // Each document moves with its own MoveItem call,
                                                        // without renumbering, so it goes through the same
                                                        // lock, relation and audit steps as this item.
                                                        iGaltaNiaDocument.MoveItem(sTargetBookKey, "CONTAINER", "DOCUMENT", ref renumber);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When the root book changes, the item's place in the GLOBALNUM
                            // numbering is given back in the old root. A place is then taken in
                            // the new root, as a fresh number or the kept one, following
                            // bRenumber.
                            if (sOldRootBookKey.Length > 0)
                            {
                                m_App.Lock.DecrementLockValue(sOldRootBookKey, "GLOBALNUM", string.Empty, lOldSequence);
                            }
                            if (sNewRootBookKey.Length > 0)
                            {
                                if (bRenumber)
                                {
                                    lSequence = m_App.Lock.GetNewSequence(sNewRootBookKey, "GLOBALNUM", m_App.User.UserName);
                                }
                                else
                                {
                                    m_App.Lock.UpdateLockOnItemUndelete(sNewRootBookKey, "GLOBALNUM", string.Empty, m_App.User.UserName, lSequence);
                                }
                            }
                        }
                        // The relation row gets the new sequence only if the item was renumbered
                        // inside a container move. Every other move leaves ITEMREL.SEQUENCE
                        // unchanged.
                        bUpdateRelSequence = bRenumber;
                    }
                    // If the display context names a parent other than the current one, ParentItem
                    // is set before Commit. Otherwise it is set only after Commit, so Commit still
                    // sees the old parent.
                    bool bSwitchParentBeforeCommit = string.Compare(DisplayContext["ParentKey"].ConvertNullAndTrim(), ParentItem, true) != 0;
                    if (bSwitchParentBeforeCommit)
                    {
                        ParentItem = sNewParentKey;
                    }
                    ItemDataRow["IT_PARENT_KEY"] = sNewParentKey;
                    ItemDataRow["IT_SEQUENCE"] = lSequence;
                    ItemDataRow["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
                    // Auditing and item events are turned off for this Commit, and the MOVEITEM
                    // flag marks the save as a move. The move is audited once, further down, with
                    // its own message.
                    ShouldAudit = false;
                    m_App.Config.DisableItemEvents = true;
                    DisplayContext["MOVEITEM"] = true;
                    DoNotUpdateItemCreatedNullValue = true;
                    if (m_App.Config.UnlinkOldWorkflowOnMoveItem)
                    {
                        m_App.WorkFlow.UnlinkWorkflowsFromMainItem(this);
                    }
                    Commit();
                    if (!bSwitchParentBeforeCommit)
                    {
                        ParentItem = sNewParentKey;
                    }
                    // The earlier setting of DisableItemEvents, saved at the start, is put back
                    // after Commit.
                    m_App.Config.DisableItemEvents = disableItemEvents;
                    string sParentCacheKey = ItemKey + ".ITEMPARENT";
                    // Stores the new parent under "<ItemKey>.ITEMPARENT" so that reads of this
                    // item's parent from the cache find the new value.
                    m_App.Cache.InMemoryCache[sParentCacheKey] = ParentItem;
                    // Runs after ParentItem has been updated on either path, so the blob
                    // references point to the new parent.
                    UpdateBlobScanBookReferences(sOldParentKey);


                    // Only live relation rows that link the old parent to this item are moved.
                    // They are limited to sParentType when one is given.
                    sSql = "UPDATE ITEMREL SET PARENT_KEY=" + m_App.DataConn.SqlEncode(sNewParentKey);
                    if (bUpdateRelSequence)
                    {
                        sSql = sSql + ",SEQUENCE=" + lSequence.ToString();
                    }
                    sSql = string.Concat(
                        sSql,
                        " WHERE PARENT_KEY=",
                        m_App.DataConn.SqlEncode(sOldParentKey),
                        " AND CHILD_KEY=",
                        m_App.DataConn.SqlEncode(ItemKey));
                    if (sParentType.Length > 0)
                    {
                        sSql = sSql + " AND PARENT_TYPE=" + m_App.DataConn.SqlEncode(sParentType);
                    }
                    sSql += " AND ITEMREL_DELETED IS NULL";
                    if (m_App.DataConn.SqlExec(sSql) > 0)
                    {
                        result = true;
                    }
                    if (result)
                    {
                        DisplayContext["ITEMMOVEDFROMPARENTKEY"] = sOldParentKey;
                    }
                    // Every cached parent-container lookup is removed, not just this item's. This
                    // item's entry is then added back with the new parent.
                    Application.Item.DataCache.RemoveByKeyPart("GetParentContFromKey|");
                    string sDataCacheKey = "GetParentContFromKey|" + ItemKey + "|" + ItemType;
                    Application.Item.DataCache.Add(sDataCacheKey, sNewParentKey);
                    ShouldAudit = true;
                    // Book names from the display context, if present, replace the names looked up
                    // from the parent keys. The message ends up as
                    // <MOVE><FROM>name/oldSeq</FROM><TO>name/newSeq</TO></MOVE>, for example FROM
                    // Archive/12 TO Current/3.
                    string sMoveFrom = (string)DisplayContext["MoveFrom"];
                    if (sMoveFrom == null || sMoveFrom.Length == 0)
                    {
                        sMoveFrom = Application.Item.BookName(sOldParentKey);
                    }
                    string sMoveTo = (string)DisplayContext["MoveTo"];
                    if (sMoveTo == null || sMoveTo.Length == 0)
                    {
                        sMoveTo = Application.Item.BookName(sNewParentKey);
                    }
                    string movedmsg = "<MOVE>" + Environment.NewLine + "<FROM>" + sMoveFrom + "/" + lOldSequence.ToString() + "</FROM>" + Environment.NewLine;
                    movedmsg = movedmsg + "<TO>" + sMoveTo + "/" + lSequence.ToString() + "</TO>" + Environment.NewLine + "</MOVE>";
                    Application.AuditRecord("ITEM", ItemKey, App.AuditType.Moved, string.Empty, Db.Index.I_NONE, movedmsg);
                    if (newContainer != null)
                    {
                        // The cached parent object is replaced only when a new container was
                        // resolved. Container below then refers to the new book.
                        m_diParent = newContainer;
                    }
                    // For a hierarchical book with a profile, fields that the new book's profile
                    // adds for this item are filled with their defaults and linked values. Fields
                    // the item already had are left alone.
                    if (Container.IsHierarchicalBook && Container.ItemProfileKey.Length > 0)
                    {
                        DornenoStringList slAddedProfileKeys = new DornenoStringList(false, true, '|');
                        DornenoStringList slKeptProfileKeys = new DornenoStringList(false, true, '|');
                        string[] asContainerProfileKeys = Container.ItemProfileKey.Split(new char[]
						{
							'|'
						});
                        // Each pipe-separated profile key of the new container is sorted into
                        // added or kept. It counts as kept if its text occurs anywhere in the old
                        // profile key string. For example, container "A|B|C" with old "A|C" gives
                        // added B and kept A and C.
                        for (int j = 0; j < asContainerProfileKeys.Length; j++)
                        {
                            string fieldKey = asContainerProfileKeys[j];
                            if (sOldItemProfileKey.IndexOf(fieldKey) < 0)
                            {
                                slAddedProfileKeys.AddStringToList(fieldKey);
                            }
                            else
                            {
                                slKeptProfileKeys.AddStringToList(fieldKey);
                            }
                        }
                        if (slAddedProfileKeys.HasValues)
                        {
                            DornenoProfile addedProfile = new DornenoProfile(Application, slAddedProfileKeys.ToString(), DornenoProfile.ProfileType.ItemView);
                            addedProfile.Load();
                            if (slKeptProfileKeys.HasValues)
                            {
                                DornenoProfile keptProfile = new DornenoProfile(Application, slKeptProfileKeys.ToString(), DornenoProfile.ProfileType.ItemView);
                                keptProfile.Load();
                                // Any field that also appears in the kept profiles is removed from
                                // the added profile, so values the item already had are not
                                // overwritten.
                                foreach (DornenoField keptField in keptProfile)
                                {
                                    int iFieldIndex = addedProfile.IndexOf(keptField.Field);
                                    if (iFieldIndex >= 0)
                                    {
                                        addedProfile.RemoveAt(iFieldIndex);
                                    }
                                }
                            }
                            if (Application.AppId.StartsWith("CONNECT-"))
                            {
                                // In CONNECT- applications, an added field with a default is
                                // skipped when the item already has a value for it. The loop walks
                                // backwards so that RemoveAt does not shift the indexes still to
                                // be visited.
                                for (int k = addedProfile.Count - 1; k >= 0; k--)
                                {
                                    DornenoField addedField = addedProfile[k];
                                    if (addedField.DefaultValue.Length > 0 && ItemDataRow[addedField.Field].ConvertNullAndTrim().Length > 0)
                                    {
                                        addedProfile.RemoveAt(k);
                                    }
                                }
                            }
                            string fieldsNotToBeCopied = "";
                            // Only the fields of the filtered added profile are given their
                            // defaults from the new parent.
                            UpdateDefaultFields(ref fieldsNotToBeCopied, sNewParentKey, false, addedProfile);
                            DisplayContext["UPDATEWFMACROS"] = true;
                            // The item is removed from the expiring cache before the workflow
                            // macros are updated, so later lookups by key load it again.
                            Dorneno.GaltaNia.GaltaNia.RemoveIGaltaNiaFromExpiringCache(ItemKey, m_App);
                            UpdateLinkedWFMacros();
                            string sAddressKey = GetLinkedItemKeyFromFieldValue("ADDRESS");
                            string sContactKey = GetLinkedItemKeyFromFieldValue("CONTACT");
                            string sFolderKey = GetLinkedItemKeyFromFieldValue("FOLDER");
                            // A new sub-case is given the fields of its main case, if the display
                            // context names one that can be found.
                            if (DisplayContext["IsNewSubCase"].ConvertNullToBool())
                            {
                                string sMainCaseKey = DisplayContext["ParentMainCase"].ConvertNullAndTrim();
                                if (!string.IsNullOrEmpty(sMainCaseKey))
                                {
                                    IGaltaNiaFolder mainCase = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sMainCaseKey, Application, "FOLDER") as IGaltaNiaFolder;
                                    if (mainCase != null)
                                    {
                                        mainCase.CopyFieldsFromMainCase((IGaltaNiaFolder)this);
                                    }
                                }
                            }
                            bool bFolderFromRelation = false;
                            // A document in an exclusive document book with no FOLDER field value
                            // takes its folder from relations. This happens only when exactly one
                            // folder is linked through FOLDERDOC1, and that folder is then marked
                            // as coming from a relation.
                            if (sFolderKey.Length == 0 && string.Compare(ItemType, "DOCUMENT", true) == 0 && Container.IsExclusiveDocumentBook)
                            {
                                string[] asFolderKeys = GetRelItemKeys("FOLDER", "FOLDERDOC1", false);
                                if (asFolderKeys != null && asFolderKeys.Length == 1)
                                {
                                    sFolderKey = asFolderKeys[0];
                                    bFolderFromRelation = true;
                                    addedProfile.SetMainItem(this);
                                }
                            }
                            Dorneno.GaltaNia.GaltaNia.RelTypeInfo relTypeInfo = default(Dorneno.GaltaNia.GaltaNia.RelTypeInfo);
                            if (sAddressKey.Length > 0)
                            {
                                // Values from each linked address, contact and folder are copied
                                // into the added fields, using a default RelTypeInfo.
                                CopyLinkFields(sAddressKey, false, false, relTypeInfo, addedProfile);
                            }
                            if (sContactKey.Length > 0)
                            {
                                CopyLinkFields(sContactKey, false, false, relTypeInfo, addedProfile);
                            }
                            if (sFolderKey.Length > 0)
                            {
                                CopyLinkFields(sFolderKey, false, bFolderFromRelation, relTypeInfo, addedProfile);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return result;
        }

        /// <summary>
        /// For file main items, moves the book reference in ITEMPROFILE_KEY2 of child blobs, and of
        /// the children of BOL1='1' blobs, from sOldBookKey to the current parent. Only rows that
        /// still hold the old book are changed. Errors are traced and ignored.
        /// </summary>
        private void UpdateBlobScanBookReferences(string sOldBookKey)
        {
            try
            {
                if (m_App.FileMainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                {
                    string sWhere = " WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(ItemKey) + " AND ITEMTYPE_KEY='BLOB' AND ITEM_DELETED IS NULL";
                    // Child blobs with BOL1='0' are updated directly.
                    m_App.DataConn.SqlExec(
                        "UPDATE ITEM SET ITEMPROFILE_KEY2=" + m_App.DataConn.SqlEncode(ParentItem) + sWhere +
                        " AND BOL1='0' AND ITEMPROFILE_KEY2=" + m_App.DataConn.SqlEncode(sOldBookKey));
                    DataSet ds = new DataSet();
                    // Blobs with BOL1='1' are not changed themselves. Their keys are collected so
                    // that the items below them can be updated in one statement.
                    m_App.DataConn.SqlQuery("SELECT ITEM_KEY FROM ITEM" + sWhere + " AND BOL1='1'", ds, "ITEM", Db.Index.I_PARENTKEY);
                    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    {
                        var keysCollection = new StringCollection();
                        foreach (DataRow dataRow in ds.Tables[0].Rows)
                        {
                            keysCollection.Add(m_App.DataConn.SqlEncode(dataRow[0]));
                        }
                        // On Oracle the key filter is split into groups of 1000, because Oracle
                        // accepts at most 1000 items in one IN list. Other databases get a single
                        // group.
                        int iByEveryN = (m_App.DataConn.DbType == DornenoApp.Db.DbProvider.Oracle) ? 1000 : Int32.MaxValue; 
                        m_App.DataConn.SqlExec(
                                "UPDATE ITEM SET ITEMPROFILE_KEY2=" + m_App.DataConn.SqlEncode(ParentItem) +
                                keysCollection.GetFilterQueryFromKeyBatch(iByEveryN, "IT_PARENT_KEY", DornenoGlobal.FilterQueryOperator.And, " WHERE ") +
                                " AND ITEMPROFILE_KEY2=" + m_App.DataConn.SqlEncode(sOldBookKey) +
                                " AND ITEM_DELETED IS NULL");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        public bool MoveChildItems(string[] sChildItemKeys, string sChildItemType)
        {
            return MoveChildItems(sChildItemKeys, string.Empty, sChildItemType);
        }

        /// <summary>
        /// Re-parents sChildItemKeys under this item using direct SQL, giving them consecutive
        /// sequence numbers. The range starts at 1, or right after sTargetKey when a target is
        /// given. Sequences of existing siblings are shifted to make room. Returns false on any
        /// exception or when the target is not a child of this item.
        /// </summary>
        public bool MoveChildItems(string[] sChildItemKeys, string sTargetKey, string sChildItemType)
        {
            try
            {


                // One local time is used for every timestamp written here, and for deleting
                // emptied parents.
                DateTime createdAtLocalTime = DateTime.Now;
                string updatedTimestamp = createdAtLocalTime.TimestampString();

                // The moved items start at sequence 1 unless a target item is given.
                int startSeqInsert = 1;
                if (sTargetKey.Length > 0)
                {
                    string sSql = "SELECT IT_SEQUENCE, IT_PARENT_KEY FROM ITEM WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(sTargetKey);
                    var dr = Application.DataConn.SqlFirstRow(sSql);
                    // Takes the target's sequence and parent in one query. The target must already
                    // be a direct child of this item.
                    startSeqInsert = dr["IT_SEQUENCE"].ConvertNullToInt32();
                    string targetParentKey = dr["IT_PARENT_KEY"].ConvertNullAndTrim();
                    if (string.Compare(targetParentKey, ItemKey, true) != 0)
                    {
                        Trace.WriteLine("Specified target key is not a child item of the current item");
                        return false;
                    }
                }

                // Moving scans under a scan blob can leave the moved items out of the sibling
                // shift. This happens only for at most 100 keys and when the display context asks
                // for it.
                bool skipMovedMain = this is IGaltaNiaBlob && sChildItemType == "SCAN" &&
                    sChildItemKeys.Length <= 100 &&
                    DisplayContext["MoveScanToScanKey"].ConvertNullToBool();

                // Existing siblings of the same type are shifted up by the number of keys passed
                // in. Null entries count too, so each one leaves an unused number.
                var seqStringItem =
                    "UPDATE ITEM SET IT_SEQUENCE = IT_SEQUENCE + " + sChildItemKeys.Length.ConvertNumToStr() +
                    ", ITEM_TIMESTAMP = '" + updatedTimestamp +
                    "' WHERE IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) +
                    " AND ITEMTYPE_KEY = " + Application.DataConn.SqlEncode(sChildItemType) + " AND ITEM_DELETED IS NULL";
                if (skipMovedMain)
                {
                    seqStringItem += " AND ITEM_KEY NOT IN (" + string.Join(",", sChildItemKeys.Where(k => k != null).Select(k => Application.DataConn.SqlEncode(k))) + ")";
                }

                var seqStringItemrel =
                    "UPDATE ITEMREL SET SEQUENCE = SEQUENCE + " + sChildItemKeys.Length.ConvertNumToStr() +
                    " WHERE PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) +
                    " AND CHILD_TYPE = " + Application.DataConn.SqlEncode(sChildItemType) + " AND ITEMREL_DELETED IS NULL";
                // With a target, only siblings after the target are shifted, and the moved items
                // start right after it. For example, target sequence 5 and three keys: siblings
                // above 5 gain 3, and the moved items get 6, 7 and 8.
                if (sTargetKey.Length > 0)
                {
                    seqStringItem += " AND IT_SEQUENCE > " + startSeqInsert.ConvertNumToStr();
                    seqStringItemrel += " AND SEQUENCE > " + startSeqInsert.ConvertNumToStr();
                    startSeqInsert++;
                }

                int rowCount = Application.DataConn.SqlExec(seqStringItem, Db.Index.I_PARENTKEY);
                // When scans are skipped from the shift and no sibling was shifted, the method
                // returns true at once. Nothing is moved, and the relation sequences are not
                // shifted.
                if (skipMovedMain && rowCount == 0)
                {
                    return true;
                }
                Application.DataConn.SqlExec(seqStringItemrel, Db.Index.I_ITRELP);

                // Collects the distinct old parents, together with this item, so that each one's
                // locks and timestamp are refreshed only once after the loop.
                Hashtable ht = new Hashtable();
                ht.Add(ItemKey, null);

                for (int i = 0; i < sChildItemKeys.Length; i++)
                {
                    WriteProgressToCallback(i + 1, sChildItemKeys.Length);
                    if (sChildItemKeys[i] != null)
                    {
                        string oldParentKey = Application.Item.GetItemParent(sChildItemKeys[i]);
                        if (!ht.ContainsKey(oldParentKey))
                        {
                            ht.Add(oldParentKey, null);
                        }

                        // The slot comes from the position in the array, so a null key still uses
                        // up its number.
                        int seqToSet = startSeqInsert + i;
                        seqStringItem =
                            "UPDATE ITEM SET IT_PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) +
                            ", IT_SEQUENCE = " + Application.DataConn.SqlEncode(seqToSet) +
                            ", ITEM_TIMESTAMP = " + Application.DataConn.SqlEncode(updatedTimestamp) +
                            " WHERE ITEM_KEY = " + Application.DataConn.SqlEncode(sChildItemKeys[i]);
                        // Only relation rows whose PARENT_TYPE is 'BLOB' are moved to this item
                        // and renumbered.
                        seqStringItemrel =
                            "UPDATE ITEMREL SET PARENT_KEY = " + Application.DataConn.SqlEncode(ItemKey) +
                            ", SEQUENCE = " + Application.DataConn.SqlEncode(seqToSet) +
                            " WHERE CHILD_KEY = " + Application.DataConn.SqlEncode(sChildItemKeys[i]) +
                            " AND PARENT_TYPE = 'BLOB' AND ITEMREL_DELETED IS NULL";

                        Application.DataConn.SqlExec(seqStringItem);
                        Application.DataConn.SqlExec(seqStringItemrel, Db.Index.I_ITRELC);

                        // The per-item parent cache is updated in the same way MoveItem does.
                        string key = sChildItemKeys[i] + ".ITEMPARENT";
                        m_App.Cache.InMemoryCache[key] = ItemKey;
                    }
                }

                string[] oldParentKeys = new string[ht.Count];
                ht.Keys.CopyTo(oldParentKeys, 0);
                ht = null;
                for (int i = 0; i < oldParentKeys.Length; i++)
                {
                    string oldKey = oldParentKeys[i];
                    // Lock data for this child type is reset on this item and on every old parent,
                    // because their sequences have changed.
                    Application.Lock.ResetLockData(oldKey, sChildItemType);

                    Application.Item.SetItemTimeStamp(oldKey, updatedTimestamp);

                    // An old parent other than this item is deleted when no children of this type
                    // remain. This item is never deleted here, even with no children.
                    if (string.Compare(oldKey, ItemKey, true) != 0)
                    {
                        if (Application.Item.CountChildren(oldKey, sChildItemType) == 0)
                        {
                            Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(oldKey, Application).DeleteItem(createdAtLocalTime);
                        }
                    }
                }
                // The in-memory row gets the same timestamp as the database rows.
                ItemDataRow["ITEM_TIMESTAMP"] = updatedTimestamp;
                return true;
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return false;
        }

        /// <summary>
        /// Fills default fields from sParentKey. The list of fields that are not to be copied is
        /// thrown away.
        /// </summary>
        public void UpdateDefaultFields(string sParentKey, bool bCopyFrom)
        {
            string sFieldsNotToBeCopied = string.Empty;
            UpdateDefaultFields(ref sFieldsNotToBeCopied, sParentKey, bCopyFrom);
        }

        /// <summary>
        /// Uses the item's full form profile as the set of fields to fill, whereas MoveItem passes
        /// only the added fields.
        /// </summary>
        public void UpdateDefaultFields(ref string sFieldsNotToBeCopied, string sParentKey, bool bCopyFrom)
        {
            UpdateDefaultFields(ref sFieldsNotToBeCopied, sParentKey, bCopyFrom, FormFields);
        }
        //--- GaltaNia Methods - end ---
    }
}

/*
 * Restores soft-deleted items, refreshes their timestamp, answers workflow questions, resolves the
 * display string, builds SQL column lists and routes item creation, mostly by building SQL against
 * the ITEM and ITEMREL tables through m_App.DataConn. Undeleting clears ITEM_DELETED and picks a
 * sequence that does not clash with live siblings under the same parent. It can then restore links
 * and primary related items whose deletion time falls in a window around the item's own. Workflow
 * checks read ITEMREL links of relation type ItemType + "WF" and keep their answers in instance
 * fields or in the application's in-memory cache. The field list is built once per instance, and
 * the NewItem overloads fill in defaults before passing on to a six-argument NewItem.
 */
using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// 
    ///		OGaltaNia
    ///	
    ///		This class the base for all items. It is the only item that is able to instantiate itself
    ///		based on a ItemKey parameter
    /// </summary>
    /// 

    public partial class OGaltaNia: IGaltaNia
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="bUnDeleteRelation"></param> Indien opgegeven en true dan wordt ook de gerelateerde record (in de relatietabel) ongedaan gemaakt.
        public virtual void UndeleteItem(bool bUnDeleteRelation)
        {
            string sItemKey = ItemKey;
            // ITEM_DELETED is read fresh from the database, not from the cached row, because it
            // anchors the time window used later to find links and related items deleted in the
            // same operation. If no row matches the key, the method does nothing at all.
            string sSql = "SELECT ITEM_DELETED FROM ITEM WHERE ITEM_KEY = " + m_App.DataConn.SqlEncode(sItemKey);
            System.Data.DataSet dsDeleted = new System.Data.DataSet("DELETED");
            m_App.DataConn.SqlQuery(sSql, dsDeleted, "DELETED");
            if (dsDeleted.Tables.Count > 0 && dsDeleted.Tables[0].Rows.Count > 0)
            {
                try
                {
                    // Relations are restored further down only when this value is later than
                    // DateTime.MinValue. lSequence starts at -1, but every branch below assigns it
                    // before it is written.
                    DateTime dtItemDeleted = DornenoGlobal.ConvertNullToDate(dsDeleted.Tables[0].Rows[0][0]);
                    long lSequence = -1;
                    // The old sequence is kept as text and placed unquoted into the SQL below, so
                    // it is used exactly as stored in IT_SEQUENCE.
                    string sOldSeq = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_SEQUENCE"]);
                    string sParentItemKey = ParentItem;

                    // For an item flagged as deleted, the parent is taken from the IT_PARENT_KEY
                    // column of the cached row rather than from the ParentItem property.
                    if (IsDeleted)
                    {
                        sParentItemKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
                    }
                    // Without both a parent and an old sequence there is no sibling to clash with,
                    // so the else branch writes sequence 0.
                    if (sParentItemKey.Length > 0 && sOldSeq.Length > 0)
                    {
                        // Counts live links under the same parent to other children of the same
                        // item type that already hold the old sequence. Example: the item had
                        // sequence 3 and another child of its type took 3 while it was deleted.
                        // The count is then 1 and a fresh number is fetched. With a count of 0,
                        // the number 3 is kept and the lock store is told it is back in use.
                        sSql = "SELECT COUNT(*) FROM ITEMREL";
                        sSql += " WHERE PARENT_KEY =" + m_App.DataConn.SqlEncode(sParentItemKey);
                        sSql += " AND CHILD_KEY <> " + m_App.DataConn.SqlEncode(ItemKey);
                        sSql += " AND CHILD_TYPE =" + m_App.DataConn.SqlEncode(ItemType);
                        sSql += "AND SEQUENCE =" + sOldSeq;
                        sSql += " AND ITEMREL_DELETED IS NULL";
                        if (m_App.DataConn.SqlFirstNum(sSql, Db.Index.Idx_Unique) > 0)
                        {
                            // A new sequence for this parent, type and user comes from m_App.Lock.
                            // The old number stays with the sibling that now holds it.
                            lSequence = m_App.Lock.GetNewSequence(sParentItemKey, ItemType, m_App.User.UserName);
                        }
                        else
                        {
                            // The old number is reused, and UpdateLockOnItemUndelete receives it
                            // with an empty third argument so the lock store matches the restored
                            // item.
                            lSequence = DornenoGlobal.ConvertNullToInt64(sOldSeq);
                            m_App.Lock.UpdateLockOnItemUndelete(sParentItemKey, ItemType, "", m_App.User.UserName, lSequence);
                        }
                    }
                    else
                    {
                        lSequence = 0;
                    }
                    // The deletion mark is cleared and the chosen sequence is stored in one
                    // statement. The row count in iUpdated later decides whether the UNDELETE
                    // event is raised.
                    sSql = "UPDATE ITEM SET ITEM_DELETED = NULL " + ",IT_SEQUENCE=" + lSequence.ToString() + " WHERE ITEM_KEY = " + m_App.DataConn.SqlEncode(sItemKey);
                    int iUpdated = m_App.DataConn.SqlExec(sSql);
                    // The external search index is refreshed after the ITEM update is executed,
                    // so the index is built from the restored record.
                    if (m_App.Config.UseExternalSearchEngine)
                    {
                        // A separate instance is loaded by key instead of using this object. If
                        // loading yields null, indexing is skipped without error.
                        IGaltaNia item = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, m_App);
                        if (item != null)
                            item.AddOrUpdateExternalSearchIndex();
                    }
                    // The UNDELETE event for this item fires only in the admin application, and
                    // only when the UPDATE actually changed a row.
                    if (iUpdated > 0 && m_App.IsAdminApp)
                    {
                        m_App.ItemEvent("UNDELETE", this);
                    }
                    // Both existence flags are set to 1 whatever iUpdated was, so this object
                    // counts as existing from here on.
                    m_iExists = 1;
                    m_iExistsOrDeleted = 1;

                    // Links are only restored when the caller asks for it and a real deletion time
                    // was read, since the window below is measured from that time.
                    if (bUnDeleteRelation && dtItemDeleted > DateTime.MinValue)
                    {
                        // The window runs from 5 seconds before to 10 seconds after the item's
                        // deletion time, both ends excluded. Example: for an item deleted at time
                        // T, a link deleted at T+3s is restored, while one deleted at T+20s, most
                        // likely in a separate action, stays deleted.
                        sSql = "UPDATE ITEMREL SET ITEMREL_DELETED = NULL " + ",SEQUENCE=" + lSequence.ToString() + " WHERE PARENT_KEY = " + m_App.DataConn.SqlEncode(sItemKey);
                        sSql += " AND ITEMREL_DELETED > " + m_App.DataConn.DateToSql(dtItemDeleted.AddSeconds(-5), true) + " AND ITEMREL_DELETED < " + m_App.DataConn.DateToSql(dtItemDeleted.AddSeconds(10), true);
                        // The same update is reused with the item on the child side, so links
                        // where this item is parent and links where it is child are both restored
                        // with the same window; only links where it is child get its sequence.
                        string sSql2 = sSql.Replace("PARENT_KEY = ", "CHILD_KEY = ");
                        // The sequence is stripped only after sSql2 has been derived from sSql.
                        // Doing it first would remove the sequence from both statements, and
                        // child-side links would no longer get it.
                        sSql = sSql.Replace(",SEQUENCE=" + lSequence.ToString(), "");
                        // The parent-side and child-side statements run one after the other. Their
                        // row counts are not used, so finding no links is not an error.
                        m_App.DataConn.SqlExec(sSql);
                        m_App.DataConn.SqlExec(sSql2);
                        // The returned text is placed straight after "IN", so it is expected as a
                        // parenthesized key list. An empty string skips the whole related-item
                        // step.
                        string sRelated = PrimaryRelatedItems();
                        if (sRelated.Length > 0)
                        {
                            // Related items are restored only if their own deletion time lies in
                            // the same window, so items deleted separately at other moments stay
                            // deleted. Their IT_SEQUENCE is left unchanged.
                            sSql = "UPDATE ITEM SET ITEM_DELETED = NULL WHERE ITEM_KEY IN " + sRelated;
                            sSql += " AND ITEM_DELETED > " + m_App.DataConn.DateToSql(dtItemDeleted.AddSeconds(-5), true) + " AND ITEM_DELETED < " + m_App.DataConn.DateToSql(dtItemDeleted.AddSeconds(10), true);
                            // Events for related items fire only in the admin application and only
                            // when at least one related row was restored.
                            if (m_App.DataConn.SqlExec(sSql) > 0 && m_App.IsAdminApp)
                            {
                                // update de keylist en luister naar itemevents.
                                // hier gebeurt het extra erg vaak dat iets al gewist is bv. in bij de leden (deleten van verging wist ook lid records)
                                // gewoon controleem of die er al niet in staat (dat scheelt weer)
                                char[] kKs = { '(', ')', '\'', ',' };
                                // Splitting on parentheses, single quotes and commas turns a list
                                // such as ('A','B') into the keys A and B. The event loop then
                                // runs over every key in the list, not only the rows this update
                                // changed.
                                string[] ks = sRelated.Split(kKs, StringSplitOptions.RemoveEmptyEntries);
                                if (ks != null && ks.Length > 0)
                                {
                                    IGaltaNia item = null;
                                    foreach (string k in ks)
                                    {
                                        // Keys that do not load as an item are skipped, and the
                                        // rest still get their event.
                                        item = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(k, m_App);
                                        if (item != null)
                                            m_App.ItemEvent("UNDELETE", item);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // Every failure is only traced, and the caller gets no signal. Statements that
                    // already ran stay applied, so the ITEM row can be restored while its links
                    // are not.
                    Trace.WriteLine(e);
                }
            }
        }

        /// <summary>
        ///  Helper functie die de timestamp van item aanpast, indien het item bestaat
        ///  zo wordt het item meteen weer naar voren geschoven, bij sorteren op laatst gewijzigd.
        /// </summary>
        public void SetTimestamp()
        {
            // An empty timestamp makes the overload below use the current timestamp.
            SetTimestamp("");
        }

        /// <summary>
        ///  Helper functie die de timestamp van item aanpast, indien het item bestaat
        ///  zo wordt het item meteen weer naar voren geschoven, bij sorteren op laatst gewijzigd.
        ///  sTimeStamp : sTimeStamp is optioneel
        /// </summary>
        public void SetTimestamp(string sTimeStamp)
        {
            // Nothing is written for an item that does not exist.
            if (Exists)
            {
                if (sTimeStamp == null || sTimeStamp.Length == 0)
                {
                    // A null or empty argument is replaced by the current timestamp from
                    // DornenoGlobal.TimestampString().
                    sTimeStamp = DornenoGlobal.TimestampString();
                }

                // The timestamp is stored as an encoded string literal, exactly as given by the
                // caller.
                string sSql = "UPDATE ITEM SET ITEM_TIMESTAMP=" + m_App.DataConn.SqlEncode(sTimeStamp) + " WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(ItemKey);
                Application.DataConn.SqlExec(sSql);
            }
        }

        /// <summary>
        ///  Controleert of een bepaalde item een werkstroom heeft geassocieerd
        /// </summary>
        public bool HasWorkflow(string sMainItemBookKey)
        {
            try
            {
                // Items that do not exist, and types that are not workflow main item types, return
                // false without touching the cached fields.
                if (!Exists || !IsWorkflowMainItemType)
                {
                    return false;
                }
                // De informatie kan alleen worden aangepast wanneer het item
                // is gewijzigd.
                if (m_iHasWorkflow == -1 || String.Compare(m_sHasWorkflow, sMainItemBookKey, true) != 0)
                {
                    // This block runs only when nothing is cached yet (-1) or when the book key
                    // differs, case-insensitively, from the one last checked. Otherwise the cached
                    // m_iHasWorkflow is returned as is.
                    string[] m_wfItemKeys = null;

                    // only load look nodes of the correct type and get them from cache if possible
                    m_wfItemKeys = GetRelItemKeys("WORKFLOWINSTANCE", ItemType + "WF", true);

                    // A null key array means no linked workflow instances were found, so the
                    // answer is cached as 0 and no book key is stored.
                    if (m_wfItemKeys != null)
                    {
                        // With an empty book key, finding linked instances is enough for 1. With a
                        // book key the answer starts at 0 and becomes 1 only when an instance's
                        // MainItemBookKey matches case-insensitively. Example: asking for "X" with
                        // instances on book keys "Y" and "x" gives 1 at the second instance.
                        m_iHasWorkflow = (sMainItemBookKey.Length == 0) ? 1 : 0;
                        m_sHasWorkflow = sMainItemBookKey;

                        if (sMainItemBookKey.Length > 0)
                        {
                            foreach (string sItemKey in m_wfItemKeys)
                            {
                                // One instance object is built per linked key until a match ends
                                // the loop. Each gets this item as its main item before its book
                                // key is compared.
                                GaltaNiaWFInstance wfi = new GaltaNiaWFInstance(sItemKey, m_App);
                                wfi.MainItemKey = ItemKey; //zet object properties om te checken
                                if (String.Compare(wfi.MainItemBookKey,
                                                    sMainItemBookKey,
                                                    true) == 0)
                                {
                                    m_iHasWorkflow = 1;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        m_iHasWorkflow = 0;
                    }
                }
                return (m_iHasWorkflow == 1);
            }
            catch (System.Exception ex)
            {
                // After an exception the method returns false, and the cached fields keep whatever
                // was set before the failure.
                Trace.Write(ex);
            }

            return false;
        }

        public bool HasWorkflow()
        {
            // An empty book key asks whether any workflow instance is linked, whatever its book.
            return HasWorkflow(string.Empty);
        }

        /// <summary>
        /// Returns true when the item has a live archived-workflow link (relation type ItemType +
        /// "ARCHIVEWF") and either no workflow is given or the newest link leads to diWf. The link
        /// counts as leading to diWf when the linked instance's parent is diWf, or when the latest
        /// workflow derived from that parent through GetLatestWorkflowFromArchived is diWf.
        /// </summary>
        private bool ArchivedWorkflowInstanceLinked(IGaltaNiaWorkFlow diWf)
        {
            bool bRes = false;
            try
            {
                string sItemTypeLink = ItemType + "ARCHIVEWF";
                // One shared FROM/WHERE fragment serves both queries, so the maximum sequence and
                // the child lookup look at the same set of live links.
                string sCommonPart = string.Format(" FROM ITEMREL WHERE PARENT_KEY={0} AND CHILD_TYPE='WORKFLOWINSTANCE' AND RELTYPE_KEY={1} AND ITEMREL_DELETED IS NULL", m_App.DataConn.SqlEncode(ItemKey), m_App.DataConn.SqlEncode(sItemTypeLink));
                int lMaxSeq = m_App.DataConn.SqlFirstNum("SELECT MAX(SEQUENCE)" + sCommonPart, Db.Index.Idx_Unique);
                // A maximum sequence of zero or below leaves the result false, and nothing is
                // cached.
                if (lMaxSeq > 0)
                {
                    if (diWf == null)
                        bRes = true;
                    else
                    {
                        // special caching
                        string cacheKey = string.Format("{0}_{1}_{2}.{3}", ItemKey, sItemTypeLink, lMaxSeq, diWf.ItemKey);
                        // The cache key holds the item, link type, newest sequence and workflow
                        // key. Example: item K of type DOCUMENT, newest sequence 4 and workflow W
                        // give "K_DOCUMENTARCHIVEWF_4.W". A newer link with sequence 5 produces a
                        // new key, so the old entry is no longer read.
                        object cacheResult = m_App.Cache.InMemoryCache[cacheKey];
                        if (cacheResult == null)
                        {                           
                            // Only the child at the highest sequence is examined, so older
                            // archived links do not affect the answer.
                            string sChildKey = m_App.DataConn.SqlFirstString("SELECT CHILD_KEY" + sCommonPart+" AND SEQUENCE="+lMaxSeq.ToString(), Db.Index.Idx_Unique);
                            if (sChildKey.Length > 0)
                            {
                                string sLatestParent = Application.Item.GetItemParent(sChildKey);
                                bRes = String.Compare(sLatestParent, diWf.ItemKey, true) == 0;
                                if (!bRes)
                                {
                                    //get latest from parent
                                    sLatestParent = Application.WorkFlow.GetLatestWorkflowFromArchived(sLatestParent);
                                    bRes = String.Compare(sLatestParent, diWf.ItemKey, true) == 0;
                                }
                            }
                            // Both true and false are cached, including when no child key was
                            // found. A negative answer is therefore not queried again until the
                            // newest sequence changes.
                            m_App.Cache.InMemoryCache[cacheKey] = bRes;
                        }
                        else
                        {
                            bRes = DornenoGlobal.ConvertNullToBool(cacheResult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are traced and give false. Nothing is cached if the failure happens
                // before the cache write.
                Trace.WriteLine(ex);
            }
            return bRes;
        }

        /// <summary>
        /// Returns true when the item exists and each live workflow-instance link of type ItemType
        /// + "WF" allows another link. A link allows it if its instance stems from
        /// DORNENOMANUALWORKFLOW or has BOL3 set, and the first link that does neither makes the
        /// result false. An item with no such links returns true.
        /// </summary>
        public bool CanLinkWorkflow()
        {
            try
            {
                if (!Exists)
                {
                    return false;   // Item was still locked. Maar kunnen we in het algemeen niet acceptwn.
                }
                // The join on ITEM_KEY = CHILD_KEY keeps only links whose child item row exists.
                // Ordering by descending sequence only affects which disqualifying link is met
                // first.
                string sSql = "SELECT BOL3,CHILD_KEY FROM ITEMREL, ITEM WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(ItemKey) + " AND CHILD_TYPE='WORKFLOWINSTANCE' AND RELTYPE_KEY = " + m_App.DataConn.SqlEncode(ItemType + "WF") + " AND ITEMREL_DELETED IS NULL AND ITEM_KEY = CHILD_KEY ORDER BY SEQUENCE DESC";
                System.Data.DataSet ds = new DataSet();
                Application.DataConn.SqlQuery(sSql, ds, "ITEMREL", Db.Index.Idx_Unique);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // handmatige/geïnformeerde/geplande workflows moeten ook gewoon gelinkt kunnen worden
                        if (String.Compare(Application.WorkFlow.GetWorkflowOriginal(DornenoGlobal.ConvertNullAndTrim(dr["CHILD_KEY"])),"DORNENOMANUALWORKFLOW",true) != 0 
                            && !DornenoGlobal.ConvertNullToBool(dr["BOL3"]))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // Any exception makes linking refused rather than allowed.
                return false;
            }
        }

        /// <summary>
        ///  Controleert of een bepaalde item een handmatige werkstroom heeft geassocieerd
        /// </summary>
        public bool HasManualWorkflow()
        {
            // An item that does not exist never reports a manual workflow.
            if (!Exists)
            {
                return false;
            }
            // The answer is computed once per instance and never refreshed. When HasWorkflow() is
            // false, the field stays -1, the method returns false, and the check runs again on the
            // next call.
            if (m_iHasManualWorkflow == -1 && HasWorkflow())
            {
                // R1 finds this item's live links to workflow instances, and R2 finds the live
                // WORKFLOW parent of each instance. SqlFirstString uses only the first row, so
                // with several instances one of them decides.
                string sSql = "SELECT R2.PARENT_KEY FROM ITEMREL R1, ITEMREL R2 WHERE R1.PARENT_KEY=" + m_App.DataConn.SqlEncode(ItemKey) + " AND R1.CHILD_TYPE='WORKFLOWINSTANCE' AND R1.RELTYPE_KEY=" + m_App.DataConn.SqlEncode(ItemType + "WF") + " AND R1.ITEMREL_DELETED IS NULL AND R2.CHILD_KEY=R1.CHILD_KEY AND R2.PARENT_TYPE='WORKFLOW' AND R2.ITEMREL_DELETED IS NULL";
                // This comparison is case-sensitive, unlike the workflow key comparison in
                // CanLinkWorkflow.
                if (String.Compare(Application.DataConn.SqlFirstString(sSql), @"DORNENOMANUALWORKFLOW") == 0)
                {
                    m_iHasManualWorkflow = 1;
                }
                else
                {
                    m_iHasManualWorkflow = 0;
                }
            }
            return (m_iHasManualWorkflow == 1);
        }

        public string DornenoString()
        {
            // With no string type given, the singular form is asked for in the current user's
            // language.
            return DornenoString("SINGULAR");
        }
        public string DornenoString(string sStringType)
        {
            return DornenoString(m_App.User.Language, sStringType);
        }

        public virtual string DornenoString(string sLanguage, string sStringType)
        {
            // The first non-empty result is cached in m_DornenoString, so later calls with another
            // language or string type get that same text. If both the lookup and TEXT1 are empty,
            // the lookup is repeated on every call.
            if ((m_DornenoString == null || m_DornenoString.Length == 0)) m_DornenoString = m_App.GetDornenoString(StringKey, sLanguage, sStringType);
            // The item's TEXT1 column is the fallback when no text is found for StringKey.
            if ((m_DornenoString == null || m_DornenoString.Length == 0)) m_DornenoString = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT1"]);
            return m_DornenoString;
        }

        public string SqlFieldList(DornenoProfile.ProfileType ptProfileType, string sTablePrefix)
        {
            // The item's own ItemType decides which default columns are added.
            return SqlFieldList(ptProfileType, sTablePrefix, this.ItemType);
        }

        public virtual string SqlFieldList(DornenoProfile.ProfileType ptProfileType, string sTablePrefix, string sItemType, bool bDistinctItemKey)
        {
            // The list is built once per instance. Example: a first call with the Form profile and
            // a later call with the List profile both return the Form list, whatever prefix or
            // type the later call passes.
            if (m_sSqlFieldList.Length == 0)
            {
                DornenoStringList dslFieldList = new DornenoStringList(false, true, ',');
                AddFieldsToSqlFieldList(dslFieldList, ptProfileType, sTablePrefix, sItemType, bDistinctItemKey);
                m_sSqlFieldList = dslFieldList.ToString();
            }
            return m_sSqlFieldList;
        }

        private void AddFieldsToSqlFieldList(DornenoStringList dslFieldList, DornenoProfile.ProfileType ptProfileType, string sTablePrefix, string sItemType, bool bDistinctItemKey)
        {
            // A prefix such as "T" becomes "T.", so columns read "T.ITEM_KEY". An empty prefix
            // leaves bare column names.
            if (sTablePrefix.Length > 0)
            {
                sTablePrefix = sTablePrefix + ".";
            }

            // ITEM_KEY always comes first, either plain or wrapped as DISTINCT(...) when the
            // caller asks for distinct keys.
            if (bDistinctItemKey)
            {
                dslFieldList.AddStringToList("DISTINCT(" + sTablePrefix + "ITEM_KEY)");
            }
            else
            {
                dslFieldList.AddStringToList(sTablePrefix + "ITEM_KEY");
            }

            // Profile fields are left out for CONTAINER items outside the admin application. The
            // Form profile uses FormFields and every other profile type uses ListFields, and
            // either is skipped when it is null.
            if (this.m_App.IsAdminApp || sItemType != "CONTAINER")
            {
                if (ptProfileType.Equals(DornenoProfile.ProfileType.Form))
                {
                    if (this.FormFields != null)
                    {
                        this.FormFields.AddFieldsToSqlFieldList(dslFieldList, sTablePrefix);
                    }
                }
                else
                {
                    if (this.ListFields != null)
                    {
                        this.ListFields.AddFieldsToSqlFieldList(dslFieldList, sTablePrefix);
                    }
                }
            }
            // The default columns are appended after the profile fields, whatever the profile
            // type.
            AddDefaultFields(dslFieldList, sItemType, sTablePrefix);

            // The DDFUNCTION to DFUNCTION replacement in the list is applied only when no table
            // prefix is used.
            if (sTablePrefix.Length == 0)
            {
                // Eerst vervangen we zinvol gebruik van een tabelalias door aaneenschakeling van de kolomnamen.
                dslFieldList.Replace("DDFUNCTION", "DFUNCTION");
            }
        }

        /// <summary>
        /// Deze functie definieert de default velden zoals vanuit integrale,standaard velden, of
        /// calcuated fields, etc ZONDER dat men dit in het veldenfonds hoeft te definieren.
        /// Voordeel voor de gebruiker is dat hij makkelijk kan kijken wat hij vanuit itemtype X standaard
        ///  terug krijgt in een zoekresultaat.
        /// </summary>
        /// <param name="dslFieldList"></param>
        /// <param name="sItemType"></param>
        public void AddDefaultFields(DornenoStringList dslFieldList, string sItemType, string sTablePrefix)
        {
            // Every item type gets these four columns first. Types not named in the switch below
            // get only these.
            dslFieldList.AddStringToList(sTablePrefix + "ITEM_TIMESTAMP");
            dslFieldList.AddStringToList(sTablePrefix + "ITEM_CREATED");
            dslFieldList.AddStringToList(sTablePrefix + "ITEMTYPE_KEY");
            dslFieldList.AddStringToList(sTablePrefix + "IT_PARENT_KEY");

            // The switch compares the exact item type text, so a type spelled in another case
            // falls through with only the four common columns.
            switch (sItemType)
            {
                case "ADMINCONTAINER":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT1");
                        break;
                    }

                case "DOCUMENT":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT1");
                        break;
                    }
                // Containers get their profile and type keys, display text, flags, a number and
                // IT_SEQUENCE. The admin application adds four more columns.
                case "CONTAINER":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "ITEMPROFILE_KEY");
                        dslFieldList.AddStringToList(sTablePrefix + "ITEMPROFILE_KEY2");
                        dslFieldList.AddStringToList(sTablePrefix + "ITEMTYPE_KEY2");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL9");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL8");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM1");

                        dslFieldList.AddStringToList(sTablePrefix + "IT_SEQUENCE");
                        // These container columns are only needed in the admin application, so
                        // other callers do not select them.
                        if (m_App.IsAdminApp)
                        {
                            dslFieldList.AddStringToList(sTablePrefix + "BOL7");
                            dslFieldList.AddStringToList(sTablePrefix + "URL");
                            dslFieldList.AddStringToList(sTablePrefix + "BOL2");
                            dslFieldList.AddStringToList(sTablePrefix + "BOL3");
                        }
                        break;
                    }
                case "ACTIVITY":
                    {
                        // integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "URL");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL3");
                        dslFieldList.AddStringToList(sTablePrefix + "DATE4");
                        break;
                    }
                case "USRINFO":
                    {
                        // integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "BOL3");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL4");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL5");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM1");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM2");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM3");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM4");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM5");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT2");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT7");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT8");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT9");
                        dslFieldList.AddStringToList(sTablePrefix + "ITEMPROFILE_KEY2");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        dslFieldList.AddStringToList(sTablePrefix + "ITEMPROFILE_KEY");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL7");
                        break;
                    }
                case "BLOB":
                    {
                        // integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT1");
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT2");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM4");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL8");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT6");
                        dslFieldList.AddStringToList(sTablePrefix + "ITEMTYPE_KEY2");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL7");
                        break;
                    }
                case "SCAN":
                    {
                        // integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT8");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT2");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL2");

                        dslFieldList.AddStringToList(sTablePrefix + "IT_SEQUENCE");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM1");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM4");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM5");
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT2");
                        break;
                    }
                case "FASTMENUBLOCK":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT1");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT2");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT3");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT4");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL2");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM1");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM2");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM3");
                        break;
                    }
                case "DEFAULTWORKFLOWSETTING":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT1");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT2");
                        break;
                    }

                // WORKFLOW and WORKFLOWINSTANCE add the same three columns.
                case "WORKFLOW":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL3");
                        break;
                    }

                case "WORKFLOWINSTANCE":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL3");
                        break;
                    }

                case "WORKFLOWLINK":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "NUM1");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM2");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM3");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM5");
                        break;
                    }

                case "DECISION":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "BOL1");
                        break;
                    }
                // Workflow link instances carry the widest default set, including IT_SEQUENCE and
                // the URL column.
                case "WORKFLOWLINKINSTANCE":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "DATE1");
                        dslFieldList.AddStringToList(sTablePrefix + "DATE2");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT3");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT5");
                        dslFieldList.AddStringToList(sTablePrefix + "MARK");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT7");
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT9");
                        dslFieldList.AddStringToList(sTablePrefix + "BOL8");
                        dslFieldList.AddStringToList(sTablePrefix + "URL");
                        dslFieldList.AddStringToList(sTablePrefix + "IT_SEQUENCE");
                        break;
                    }
                case "USRAGENDA":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "DATE1");
                        break;
                    }
                case "ADMINLEVEL":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "TEXT1");
                        break;
                    }
                case "ADDRESSTYPE":
                    {
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT1");
                        break;
                    }
                case "LETTERTEMPLATEPROFILE":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "NUM1");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM2");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM3");
                        dslFieldList.AddStringToList(sTablePrefix + "NUM4");
                        break;
                    }
                case "USRROLE":
                    {
                        // Integrale velden
                        dslFieldList.AddStringToList(sTablePrefix + "SUBJECT1");
                        break;
                    }

            }


        }
        /// <summary>
        /// SqlFieldList gebruikt de velden uit het formulier en het lijstformulier en samensmelt deze met de standaard
        /// velden.
        /// </summary>
        /// <param name="ptProfileType"> 0= ProfileTypeForm = form ; !=0 = ProfileTypeList = List</param>
        /// <param name="sTablePrefix"> een eventuele tabel alias, normaal gesproken niet nodig</param>
        /// <returns></returns>
        public virtual string SqlFieldList(DornenoProfile.ProfileType ptProfileType, string sTablePrefix, string sItemType)
        {
            return SqlFieldList(ptProfileType, sTablePrefix, sItemType, false);
        }//SqlFieldList

        public virtual bool NewItem(string sParentKey, string sItemType)
        {
            string sItemKey;

            // A fresh UID becomes the key, so this overload passes bCheckPrimaryKey as false. A
            // key supplied by the caller through the three-argument overload goes through the path
            // that passes true.
            sItemKey = DornenoGlobal.DornenoGetUID();
            return NewItem(sParentKey, sItemType, sItemKey, false, false);
        }

        public virtual bool NewItem(string sParentKey, string sItemType, string sItemKey)
        {
            // bCalledFromInheritedClass is false here. The next overload then sets
            // bCheckPrimaryKey to true.
            return NewItem(sParentKey, sItemType, sItemKey, false);
        }

        protected bool NewItem(string sParentKey, string sItemType, string sItemKey, bool bCalledFromInheritedClass)
        {
            return NewItem(sParentKey, sItemType, sItemKey, bCalledFromInheritedClass, true);
        }

        protected bool NewItem(string sParentKey, string sItemType, string sItemKey, bool bCalledFromInheritedClass, bool bCheckPrimaryKey)
        {
            // Every overload here ends in the six-argument NewItem, with the last argument fixed
            // to false.
            return NewItem(sParentKey, sItemType, sItemKey, bCalledFromInheritedClass, bCheckPrimaryKey, false);
        }
    }
}

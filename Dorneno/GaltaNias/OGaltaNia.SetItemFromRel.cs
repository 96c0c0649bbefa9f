using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc.Orm;
using Dorneno.GaltaNia;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using Dorneno.Search.Entities;

using DataRow = System.Data.DataRow;
using IGaltaNia = Dorneno.GaltaNia.IGaltaNia;
using GaltaNiaBase = Dorneno.GaltaNia.GaltaNia;
using Task = System.Threading.Tasks.Task;

namespace Dorneno.GaltaNias
{
    using System.Threading.Tasks;

    /// <summary>
    /// Item class implementing all properties and methods to render and manipulate a galtania in a web environment.
    /// </summary>
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// Select child item from relation
        /// </summary>
        /// <param name="sRelItemType">Name of child item type to select</param>
        /// <param name="sItemRelType">Name of relation type between child and parent</param>
        /// <param name="bRelItemIsChild">true if child item is child of relation and false if child item is parent of relation</param>
        /// <param name="iStartRecord">Start recordnumber, zero based</param>
        /// <param name="iMaxRecords">Maximum number of records to retrieve</param>
        /// <param name="idrIncludeDeleted">Select deleted or non deleted records or both</param>
        /// <param name="sTableAlias">Alias if table in query</param>
        public virtual void SetItemFromRel(string sRelItemType, string sItemRelType,
                                         bool bRelItemIsChild, int iStartRecord, int iMaxRecords,
                                         GaltaNiaBase.ItemIncludeDeletedRecords idrIncludeDeleted, string sTableAlias)
        {
            // The statement is built by appending text, so every fragment added later must start
            // with its own leading space or keyword. The external search paths discard this
            // builder and replace it with generated SQL.
            StringBuilder sbSql = new StringBuilder();
            string sCountSql;
            // The text of this list becomes the literal SELECT column list. It is also the search
            // text used to turn the statement into a COUNT(*) query, so it must appear unchanged
            // in the SQL.
            DornenoStringList fieldList = new DornenoStringList(false, true, ',');
            // NONE means no index has been chosen yet. Later steps set their defaults only while
            // the value is still NONE, so an earlier choice, such as one made by the char filter,
            // wins.
            Db.Index idxType = Db.Index.NONE;
            string idxString = string.Empty;
            bool bIsContainerItemType = false;
            bool rootItemKeyFilterApplied = false;
            // When the caller's field list starts with DISTINCT, the ITEM_KEY tie-breaker is not
            // appended to ORDER BY. In the direct path the plain ORDER BY ITEM_KEY fallback is
            // also skipped.
            bool isDistinctStatement = FieldList.StartsWith("DISTINCT ");
            // A non-empty value adds extra conditions for the USERMENU book. It also makes the
            // count statement be kept at the end of the method.
            string relatedBookKeyToFilter = DornenoGlobal.ConvertNullAndTrim(DisplayContext["RelatedBookKeyToFilter"]);
            // Taken before any work so that the elapsed time reported to the performance counter
            // covers building and running the query.
            DateTime searchStartTime = DateTime.Now;
            // Set only in the relation path, for sequence-ordered pending items. It switches the
            // ORDER BY tie-breaker to R.CHILD_KEY and leaves out R.ITEMREL_KEY.
            bool isSelectedItem = false;
            bool isSpecialItemKeyFilter = false;
            // True only in the direct path when a container book must also return the rows matched
            // by the item key filter. The statement then becomes a UNION and its ORDER BY is
            // deferred.
            bool includeUnion = false;

            // The data set is cleared and the requested types are stored before any early return.
            // Other members therefore see this request's child and relation type, including the
            // CATCHWORD case. The relation type is stored as passed in, before the adjustments
            // below.
            this.ResetDataSet();
            this.m_sChildType = sRelItemType;
            this.m_sRelType = sItemRelType;

            // This is an exact, case-sensitive comparison. The catchword method fills the data set
            // itself, and returning here also skips the count statement and the performance
            // counters.
            if (string.Compare(sRelItemType, "CATCHWORD") == 0)
            {
                SetCatchwordFromRel(sRelItemType, sItemRelType, idrIncludeDeleted);
                return;
            }

            // Takes effect when the relation type equals the item type plus "WF", compared
            // case-insensitively. For example, item type CASE with relation type "casewf". The
            // request must not come from a select window, and a ParentKey must be present. It then
            // admits the ...ARCHIVEWF relation rows as well.
            bool isSelectedWindow = DornenoGlobal.ConvertNullToBool(DisplayContext["SelectWindow"]);
            bool isWorkflowFolder = !isSelectedWindow &&
                                    string.Compare(ItemType + "WF", sItemRelType, true) == 0 && DisplayContext["ParentKey"] != null;


            // Wrapping both the list and the type in pipes forces a whole-token match. For
            // example, "|ACTIVITY|" is found, but a type "ACT" would not be. A relation type is
            // looked up so that these child types go through the relation path.
            if (sItemRelType.Length == 0 && ("|WORKFLOWLINKINSTANCE|ACTIVITY|".IndexOf("|" + sRelItemType + "|") >= 0))
            {
                sItemRelType = GetRelTypeInfo(ItemKey, sRelItemType).RelTypeKey;
            }

            //determine item rel type(is its overloaded leader item)
            if (ItemKey.StartsWith("AB_WK") || ItemKey.StartsWith("AB_NOTIF"))
            {
                // For these keys the looked-up relation type replaces whatever the caller passed,
                // even a non-empty one.
                sItemRelType = GetRelTypeInfo(ItemKey, sRelItemType).RelTypeKey;
            }

            if (string.Compare(ItemKey, "RPTPERSONAL") == 0) {
                // Added to the shared Filter before GetFilterSQL runs, so the user-name condition
                // becomes part of the filter SQL built further down.
                Filter.AddFilter("TEXT2", Application.User.UserName);
            }
            //Workflow container: select the workflows directly
            if (string.Compare(sItemRelType, "WFCONTAINER", true) == 0 && string.Compare(sRelItemType, "WORKFLOW", true) == 0)
            {
                // Workflows are then read directly as children. Clearing the relation type sends
                // the request into the direct path, and the BOL1 filter is added to the generated
                // filter SQL.
                this.Filter.AddFilter("BOL1", "IS NULL");
                sItemRelType = string.Empty;
            }
            // Gathers book key, paging, ordering, hierarchy path and search terms. It is only sent
            // to the external service when one of the external search branches is taken.
            BookSearchRequest bookSearchRequest = new BookSearchRequest();
            // The double negation means the child type must be in the pipe-separated RootItemTypes
            // list. This object must also be a container. Both conditions are needed before the
            // external engine is considered.
            bool useExternalSearchEngine = this is IGaltaNiaContainer && !(this.m_App.Item.RootItemTypes.IndexOf("|" + sRelItemType + "|") < 0);




            // Direct path: children are ITEM rows whose IT_PARENT_KEY points at this book (or at
            // the keys that stand for it). No ITEMREL rows are involved.
            if (sItemRelType.Length == 0)
            {
                bool bUseTableAlias = false;
                //direct child query (not using item relations).
                if (m_bKeysOnly)
                {
                    // Keys-only mode returns the minimal identity columns. ITEM_DELETED is added
                    // whenever deleted rows may come back, so callers can tell them apart.
                    fieldList.AddRange(@"ITEM_KEY, ITEMTYPE_KEY2, STRING_KEY");
                    if (idrIncludeDeleted != GaltaNiaBase.ItemIncludeDeletedRecords.NonDeletedOnly)
                        fieldList.AddStringToList("ITEM_DELETED");
                    if (string.Compare(sRelItemType, "CONTAINER") == 0)
                        fieldList.AddStringToList("ITEMPROFILE_KEY2");
                }
                else if (m_bAllFields)
                {
                    // All item fields from application config, used unchanged.
                    fieldList.AddRange(this.m_App.Item.ItemFields);
                }
                else if (FieldList.Length > 0)
                {
                    // The caller's own field list, used unchanged, including a possible DISTINCT
                    // prefix.
                    fieldList.AddRange(FieldList);
                }
                else
                {
                    if (IsAddressContactLookup())
                        sTableAlias = "I";
                    bUseTableAlias = sTableAlias.Length > 0;
                    DornenoProfile.ProfileType profileSectionType = DornenoProfile.ProfileType.NONE;
                    // Hierarchical container books take their fields from the vertical profile
                    // section; all other books pass NONE.
                    if (this is IGaltaNiaContainer && ((IGaltaNiaContainer) this).IsHierarchicalBook)
                        profileSectionType = DornenoProfile.ProfileType.VERTICAL;
                    AddFieldsToSqlFieldList(fieldList, profileSectionType, sTableAlias, this.m_sChildType,
                        IsAddressContactLookup()? false :bUseTableAlias);
                    if (IsAddressContactLookup())
                        fieldList.AddStringToList("A.ITEM_KEY AS PARENT_KEY");
                    if (string.Compare(ItemKey, "HTMLMAILTEMPLATEMENU", false) == 0)
                        fieldList.AddStringToList("TEXT1");
                }

                // A work-flow folder or a union of two books is treated as a container item type,
                // which allows the union with the item key filter below.
                if ((this.BookProperties & ItemProperties.WorkFlowFolder) == ItemProperties.WorkFlowFolder ||
                    (this.BookProperties & ItemProperties.UnionOfTwoBooks) == ItemProperties.UnionOfTwoBooks)
                {
                    bIsContainerItemType = true;
                }

                // A union is needed only for such containers when an item key filter exists that
                // is not the special variant. The special variant is instead appended as a plain
                // AND condition further down.
                includeUnion = bIsContainerItemType && Filter.ItemKeyFilterSQL.Length > 0 && !Filter.IsSpecialItemKeyFilter;

                // The union's second SELECT reuses the same column text, so IT_SEQUENCE is added
                // here to make it available to both halves and to the union's ORDER BY.
                if (includeUnion && !fieldList.Contains("IT_SEQUENCE"))
                    fieldList.AddStringToList("IT_SEQUENCE");

                //fieldlist end
                string sSelectAppliesTo = fieldList.ToString();

                if ((this.BookProperties & ItemProperties.WorkFlowFolder) == ItemProperties.WorkFlowFolder ||
                    (this.BookProperties & ItemProperties.UnionOfTwoBooks) == ItemProperties.UnionOfTwoBooks)
                {
                    if (Filter.HasFilter())
                        fieldList.AddStringToList(sTableAlias + (sTableAlias.Length > 0 && !sTableAlias.EndsWith(".")
                            ? "." : string.Empty) + "IT_PARENT_KEY");
                }
                // The statement starts as SELECT <columns> FROM ITEM. Join tables and the alias
                // are added next.
                sbSql.Append("SELECT ");
                sbSql.Append(sSelectAppliesTo);
                sbSql.Append(" FROM ITEM");

                // The alias is written after ITEM only when one is given and alias use was turned
                // on by the profile field branch. Otherwise it is cleared so that all later
                // prefixes are empty.
                if (sTableAlias.Length > 0 &
                    bUseTableAlias)
                {
                    sbSql.Append(" ");
                    sbSql.Append(sTableAlias);
                }
                else
                    sTableAlias = string.Empty;

                if (IsAddressContactLookup())
                {
                    // The lookup joins address rows A and relation rows R. The char filter is
                    // switched off for it, because the join conditions below select the rows
                    // instead.
                    Filter.JoinTables = "ITEM A, ITEMREL R ";
                    IncludeCharFilter = false;
                }

                bool bCharFilterHasBeenApplied = false;
                if (IncludeCharFilter && m_App.Item.IsCharFiltered(this))
                {
                    // The char filter condition goes into the Filter object. It may also set the
                    // index by reference. Its result decides whether the hierarchical book keys
                    // are skipped for address and contact books.
                    bCharFilterHasBeenApplied = Filter.AddCharFilterCondition(ref idxType, sTableAlias);
                }

                // Extra tables are joined with commas; their join conditions come from the filter
                // SQL.
                if (Filter.JoinTables.Length > 0)
                {
                    sbSql.Append(", ");
                    sbSql.Append(Filter.JoinTables);                    
                }                

                string sWhere = string.Empty;
                // A used alias such as "I" becomes "I.", so that later concatenations like alias +
                // "ITEMTYPE_KEY" yield "I.ITEMTYPE_KEY". With no alias they yield just
                // "ITEMTYPE_KEY".
                if (bUseTableAlias & !sTableAlias.EndsWith("."))
                    sTableAlias += ".";

                // For contacts of CONFILEUNDEF without multiple contact books, only the item type
                // is restricted, not the parent key. IDX_ITEM28 is the default index for this
                // case.
                if (string.Compare(sRelItemType, "CONTACT") == 0 &&
                    string.Compare(ItemKey, "CONFILEUNDEF") == 0 && !m_App.Config.AllowMultiConBook)
                {
                    //only use id_parent_key if item filter hasnt been applied yet (for clicking on char filter in CONFILE)
                    sbSql.Append(" WHERE ");
                    sbSql.Append(sTableAlias + "ITEMTYPE_KEY=" +
                                 m_App.DataConn.SqlEncode(sRelItemType));
                    if (idxType == Db.Index.NONE)
                        idxType = Db.Index.IDX_ITEM28;
                }
                else
                {
                    //char filter is no longer applied if CONFILE and it_parent_key has already been added to the filter condition
                    // e.g. this happens when you choose CONFILE in combination with a charfilter in a select window
                    if (!Filter.IsSpecialItemKeyFilter)
                    {
                        // The default parent restriction is this item's own key, already
                        // SQL-encoded. The branches below may replace it with a comma-separated
                        // list of keys.
                        string sItemKeys = m_App.DataConn.SqlEncode(ItemKey);
                        string sHierarchicalBookKeys = null;
                        // When the char filter was applied on an address or contact book, the
                        // hierarchical book keys are deliberately not looked up. The parent key
                        // stays this item's key.
                        if (bCharFilterHasBeenApplied &&
                            "|ADDRESS|CONTACT|".IndexOf("|" + this.ItemType2 + "|") >= 0)
                        {
                            //if char filter on address or contact
                            //   then retrieve all items in the charfilter without applying contraints of the underlying hierarchical book(s) 
                            // (this makes fulltext indexing possible in combination with char filtering)
                            // since char filtering returns only root items (concat filter with filter is or)
                            // iso 90 items does not return items with isparent true
                        }
                        else
                        {
                            // A named exclusive document sub-book replaces the normal hierarchy
                            // lookup with that sub-book's keys.
                            var exclusiveDocSubBookName = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ExclusiveDocumentSubBookName"]);
                            if (string.IsNullOrEmpty(exclusiveDocSubBookName))
                            {
                                // With the external engine, the hierarchy is not expanded into SQL
                                // keys. Instead the request is told to search the hierarchy path
                                // and, if one is selected, the exclusive folder path key.
                                if (useExternalSearchEngine && Filter.UseExternalSearchEngine && !Application.AppId.StartsWith("CONNECT-"))
                                {
                                    bookSearchRequest.SearchInHierarchyPath = this is IGaltaNiaContainer && ( (IGaltaNiaContainer)this).IsHierarchicalBook;
                                    var selectedExclusiveItemKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["SelectedExclusiveItemKey"]);
                                    if (!string.IsNullOrEmpty(selectedExclusiveItemKey))
                                    {
                                        bookSearchRequest.FolderHierarchyPathKey = selectedExclusiveItemKey;
                                    }
                                }
                                else
                                {
                                    // A non-empty result, a comma-separated key list, replaces the
                                    // own key. An empty result keeps it.
                                    sHierarchicalBookKeys = GetHierarchicalBookKeys("R");
                                    if ((sHierarchicalBookKeys.Length > 0))
                                        sItemKeys = sHierarchicalBookKeys;
                                }
                            }
                            else
                            {
                                // This call returns the SQL key list and also receives the search
                                // request, so it can set its fields.
                                sItemKeys = GetExclusiveHierarchicalSubBookKeys(exclusiveDocSubBookName, DornenoGlobal.ConvertNullAndTrim(DisplayContext["SelectedExclusiveItemKey"]), bookSearchRequest);
                            }
                        }



                        if (IsAddressContactLookup() && Filter.HasFilter())
                        {
                            // For the address-contact lookup with active filters, a specific book
                            // key list overrides every key chosen above.
                            sItemKeys = GetBookKeysForAddressContactLookup();
                        }


                        if (sItemKeys.IndexOf(',') > 0)
                        {
                            // Oracle rejects IN lists with more than 1000 values, so keys are
                            // batched in groups of 1000 there. For example, 2500 keys give three
                            // batches combined with OR. Other providers get a single batch.
                            int maxInValues = m_App.DataConn.DbType == Db.DbProvider.Oracle ? 1000 : int.MaxValue; // else splitting filter because of too many values in filter
                            var itemKeys = new System.Collections.Specialized.StringCollection();
                            foreach (var sItemKey in sItemKeys.Split(','))
                            {
                                itemKeys.Add(sItemKey);
                            }
                            // The alias ("A." for the address-contact lookup, otherwise the
                            // current alias) is written directly in front of the generated
                            // condition text.
                            sWhere = " " + (IsAddressContactLookup()?"A.":sTableAlias) + DornenoGlobal.GetFilterQueryFromKeyBatch(itemKeys, maxInValues,
                                "IT_PARENT_KEY",
                                DornenoGlobal.FilterQueryOperator.OR,
                                string.Empty);
                        }
                        else if (sItemKeys.Length > 0)
                            sWhere = " " + (IsAddressContactLookup() ? "A." : sTableAlias) + "IT_PARENT_KEY = " + sItemKeys;
                        else
                            sWhere = " 1=0";
                        // The book key is set only when no special item key filter is active,
                        // because otherwise the request is not restricted to this book.
                        bookSearchRequest.BookKey = (ItemKey);

                    }


                    if ((this.BookProperties & ItemProperties.WorkFlowFolder) == ItemProperties.WorkFlowFolder ||
                        (this.BookProperties & ItemProperties.UnionOfTwoBooks) == ItemProperties.UnionOfTwoBooks)
                    {
                        bIsContainerItemType = true;
                    }

                    // WHERE is always written here. This is why the deletion and filter fragments
                    // below can begin with " AND ".
                    sbSql.Append(" WHERE ");
                    if (sWhere.Length > 0)
                    {
                        sbSql.Append(sWhere);
                        sbSql.Append(" AND ");
                    }

                    // Competence lists always return CONTACT items, whatever child type was
                    // requested.
                    sbSql.Append(sTableAlias + "ITEMTYPE_KEY=" +
                                 (this.BookListType == DornenoApp.App.BookListTypes.CompetenceList ? "'CONTACT'" :
                                        m_App.DataConn.SqlEncode(sRelItemType)));

                    if (IsAddressContactLookup())
                    {
                        sbSql.Append(" AND A.ITEMTYPE_KEY='ADDRESS' AND A.ITEM_DELETED IS NULL " +
                                     "AND R.PARENT_KEY=A.ITEM_KEY AND R.CHILD_KEY = I.ITEM_KEY  " +
                                     "AND R.CHILD_TYPE = 'CONTACT' AND R.ITEMREL_DELETED IS NULL ");

                        idxType = Db.Index.IDX_ITEMREL3;
                    }

                    //If no index is set yet, choose one now
                    if (idxType == Db.Index.NONE)
                    {
                        // With the special item key filter the parent key is not used, so the key
                        // index IDX_ITEM01 fits. Otherwise IDX_ITEM30 is used.
                        idxType = Filter.IsSpecialItemKeyFilter ? Db.Index.IDX_ITEM01 : Db.Index.IDX_ITEM30;
                    }

                }

                // With NonDeletedOnly only live rows are read, and with DeletedOnly only deleted
                // ones. Any other setting adds no condition, so both kinds come back.
                if (idrIncludeDeleted == GaltaNiaBase.ItemIncludeDeletedRecords.NonDeletedOnly)
                {
                    sbSql.Append(" AND ");
                    sbSql.Append(sTableAlias);
                    sbSql.Append("ITEM_DELETED IS NULL");
                }
                if (idrIncludeDeleted == GaltaNiaBase.ItemIncludeDeletedRecords.DeletedOnly)
                {
                    sbSql.Append(" AND ");
                    sbSql.Append(sTableAlias);
                    sbSql.Append("ITEM_DELETED IS NOT NULL");
                }

                if (this.RequireItemProcessedCondition(isSelectedWindow, sRelItemType))
                {
                    // Added to the shared Filter so that it is included in the filter SQL
                    // generated next.
                    Filter.AddFilter("PROCESSED", "='N' OR IS NULL");
                }

                // Only the address-contact lookup passes an alias to the filter.
                // SequenceToItSequence then rewrites the generated text before it is used.
                string sFilterSql = SequenceToItSequence(
                    Filter.GetFilterSQL(IsAddressContactLookup() && sTableAlias.Length > 0
                        ? sTableAlias
                        : string.Empty)
                    );
                // Under a strict filter, or for the address-contact lookup, having no filter at
                // all yields " AND 1=0 ", which returns no rows. Otherwise an index hint is taken
                // from a valid filter.
                if ((UseStrictFilterCondition || IsAddressContactLookup()) && sFilterSql.Length == 0)
                {
                    //Do not show items if there is a selection window and no filters are set
                    sFilterSql += " AND 1=0 ";
                }
                else if (sFilterSql.Length > 0 && Filter.SqlErrorMsgId == DornenoFilter.SqlErrorMsgIds.NONE)
                    idxString = m_App.DataConn.FindBestIndexHint(sFilterSql, string.Empty);

                // Application-wide conditions (applies-to, archived, created-by) are appended with
                // the same alias as the rest of the direct query.
                sFilterSql += Application.Item.ItemAppliesToCond(sRelItemType, sTableAlias);
                if (Application.AppId.StartsWith("CONNECT-"))
                {
                    // CONNECT- applications add the archived and created-by conditions only when
                    // the filter text does not already mention those columns. This is a plain
                    // substring check.
                    if (sFilterSql.IndexOf("ARCHIVED") < 0)
                    {
                        sFilterSql += Application.Item.ItemArchivedCond(sRelItemType, sTableAlias, m_sItemKey);
                    }
                    if (sFilterSql.IndexOf("ITEM_CREATED_BY") < 0)
                    {
                        sFilterSql += Application.Item.ItemCreatedCondition(sRelItemType, sTableAlias);
                    }
                }
                else
                {
                    sFilterSql += Application.Item.ItemArchivedCond(sRelItemType, sTableAlias, m_sItemKey);
                    sFilterSql += Application.Item.ItemCreatedCondition(sRelItemType, sTableAlias);
                }

                // IN-12965
                sFilterSql += Application.Item.TableLevelCond(TableLevel, sTableAlias,
                    DisplayContext["GetFirstTableValue"] == null ? ParentItem : string.Empty);

                // This hidden-items condition is appended like the application conditions above.
                sFilterSql += Application.Item.ItemHiddenCondition(this, sRelItemType, sTableAlias);

                // The out flag reports whether the root condition is a special item key filter. In
                // that case the parent key part of the WHERE is cut out of the statement by
                // replacing " WHERE " + sWhere + " AND " with " WHERE ".
                var rootCond = Application.Item.AbRootCondition(this, sRelItemType, sTableAlias, out isSpecialItemKeyFilter);
                if (rootCond.Length > 0)
                {
                    sFilterSql += rootCond;
                    if (isSpecialItemKeyFilter)
                    {
                        if (sWhere.Length > 0)
                        {
                            sbSql.Replace(" WHERE " + sWhere + " AND ", " WHERE ");
                        }

                        // When the parent-key condition is removed, IDX_ITEM01 is forced. The
                        // index hint from the filter is cleared so the forced index is the one
                        // applied.
                        idxType = Db.Index.IDX_ITEM01;  // we override the default set on the line above and force using this index
                        idxString = string.Empty;  // override possible charfilter index hints (causes error when used in union query)

                        // Makes the count statement be kept at the end of the method.
                        rootItemKeyFilterApplied = true;
                    }
                }

                if (relatedBookKeyToFilter.Length > 0 && string.Compare(ItemKey, "USERMENU", true) == 0)
                {
                    // In the USERMENU book with a related book key, rows with BOL6 set to '1' are
                    // excluded. A handler filter for that book is also added when handlers do not
                    // come from user rights.
                    sFilterSql += " AND (BOL6 <> '1' OR BOL6 IS NULL)";
                    if (!m_App.Config.SetBookHandlersFromUserRights)
                    {
                        sFilterSql += m_App.Item.BookHandlerFilterSql(relatedBookKeyToFilter);
                    }
                }

                if (string.Compare(ItemKey, "RPTEXCEL", true) == 0 &&
                    string.Compare(sRelItemType, "EXCELREPORT", true) == 0)
                {
                    //only use xls files in the gui in the excelreport book
                    sFilterSql += " AND " + m_App.DataConn.UpperWhenNeeded("SUBJECT1") + " LIKE '%.XLSX'";
                }

                if (string.Compare(ItemKey, "DOCUMENTTEMPLATE", true) == 0 &&
                    string.Compare(sRelItemType, "BLOB", true) == 0 &&
                    string.Compare(DornenoGlobal.ConvertNullAndTrim(DisplayContext["ITEMTYPE"]), "REPORT", true) == 0)
                {
                    //leave out mail templates (.msg files) when selecting report templates
                    sFilterSql += " AND " + m_App.DataConn.UpperWhenNeeded("SUBJECT2") + " NOT LIKE '%.MSG'";
                }

                // In a non-admin application running as DornenoAppIsSaaS, users who are not super
                // admins never see SUPERADMIN user rows. They also do not see PARTNER% rows unless
                // their own user name starts with PARTNER. These conditions go straight into the
                // statement, ahead of the filter SQL.
                if (string.Compare(sRelItemType, "USRINFO") == 0 && !Application.IsAdminApp && ConfigDornenoOnline.DornenoAppIsSaaS(Application) && !Application.User.IsSuperAdmin())
                {
                    sbSql.Append(" AND ");
                    sbSql.Append(sTableAlias);
                    sbSql.Append("TEXT7 != 'SUPERADMIN'");
                    if (!Application.User.UserName.ToUpper().StartsWith("PARTNER"))
                    {
                        sbSql.Append(" AND ");
                        sbSql.Append(sTableAlias);
                        sbSql.Append("TEXT7 NOT LIKE 'PARTNER%'");
                    }
                }

                // Fragments above may or may not begin with " AND ", so one is added only when it
                // is missing.
                if (sFilterSql.Length > 0 && !sFilterSql.StartsWith(" AND "))
                    sFilterSql = " AND " + sFilterSql;

                sbSql.Append(sFilterSql);


                // make sure the the filter condition for looking up items in other bookContainers is appended after the selectAdditionalFilterField condition
                if (Filter.ItemKeyFilterSQL.Length > 0 && Filter.IsSpecialItemKeyFilter)
                {
                    // The special item key filter is appended last, after all other conditions,
                    // with IDX_ITEM01 forced and the filter hint cleared.
                    sbSql.Append(" AND ");
                    sbSql.Append(Filter.ItemKeyFilterSQL);
                    idxType = Db.Index.IDX_ITEM01;  // we override the default set on the line above and force using this index
                    idxString = string.Empty;  // override possible charfilter index hints (causes error when used in union query)
                }

                // The count statement is taken before ORDER BY, paging and hints are added. Every
                // occurrence of the column text is replaced. For example, "SELECT ITEM_KEY, TEXT1
                // FROM ITEM WHERE ..." becomes "SELECT COUNT(*) FROM ITEM WHERE ...".
                sCountSql = sbSql.ToString().Replace(sSelectAppliesTo, "COUNT(*)");
                // ITEM_KEY is added as a final sort key so that rows with equal sort values keep a
                // fixed order between pages. A union gets its ORDER BY only after both halves are
                // built.
                if (OrderBy.Length > 0 && !includeUnion)
                {
                    sbSql.Append(" ORDER BY ");
                    sbSql.Append(OrderBy);
                    if (!isDistinctStatement && OrderBy.IndexOf("ITEM_KEY") == -1)
                    {
                        sbSql.Append(",");
                        sbSql.Append(sTableAlias);
                        sbSql.Append("ITEM_KEY");
                    }
                }
                else if (!isDistinctStatement && !includeUnion)
                    sbSql.Append(" ORDER BY ITEM_KEY");

                // The address-contact lookup hints the A alias; other queries hint the current
                // alias.
                var aliasForDocContainerQuery = IsAddressContactLookup() ? "A" : sTableAlias;

                // Paging values are copied to the request before LimitResultsBySql, which takes
                // them by reference and may change them.
                bookSearchRequest.Skip = iStartRecord;
                bookSearchRequest.Take = iMaxRecords;
                bookSearchRequest.OrderBy = this.OrderBy;

                //make sure the index is added after the filter fields
                if (idxString.Length == 0)
                {
                    // Paging is applied first, then the index hint, so the hint is inserted into
                    // the final statement. The enum's name is passed as the hint when no
                    // filter-based hint was found.
                    this.LimitResultsBySql(ref sbSql, ref iStartRecord, ref iMaxRecords, ref idxType, ref sTableAlias);
                    // when the server is busy with Ad-hoc queries than a value must be forced
                    // servers with under cap of 4 GB tend to have this type of server setting for optimized for ad-hoc queries
                    Application.DataConn.AddIndexHint(ref sbSql, idxType.ToString(), aliasForDocContainerQuery);
                }
                else
                {
                    // Same order, but using the hint string taken from the filter.
                    this.LimitResultsBySql(ref sbSql, ref iStartRecord, ref iMaxRecords, ref idxString, ref sTableAlias);
                    Application.DataConn.AddIndexHint(ref sbSql, idxString, aliasForDocContainerQuery);
                }

                if (includeUnion)
                {
                    bool bDoOptimized = false;
                    //try to use optimized query if available and where it is certain that we cant use the aggregated index
                    if (iStartRecord >= 0 &&
                        iMaxRecords > 0)
                    {
                        // The rewrite is tried only for a valid page (start at least 0 and a
                        // positive size). It returns false when it did not change the statement.
                        bDoOptimized = RewriteUnionQueryUsingSubSelect(sbSql);
                    }


                    if (!bDoOptimized)
                    {
                        // The fallback wraps the first query as (first) UNION (SELECT the same
                        // columns FROM ITEM WHERE item key filter, hinted with IDX_ITEM01).
                        // ParseUnionOrder then builds an ORDER BY over the combined columns.
                        sbSql.Insert(0, "(");
                        sbSql.Append(") UNION (");
                        // When the full data set is counted, the second half adds -1 AS TOTALCNT,
                        // so its column list lines up with the paged first half.
                        var totalCounterString = CountFullDataSetCount ?  "-1 AS TOTALCNT, " : string.Empty;
                        sbSql.Append(Application.DataConn.AddIndexHint("SELECT " + totalCounterString + sSelectAppliesTo + " FROM ITEM WHERE " + Filter.ItemKeyFilterSQL, Db.Index.IDX_ITEM01));
                        sbSql.Append(") ORDER BY ");

                        string sOrderBy = ParseUnionOrder(Application,totalCounterString + sSelectAppliesTo, OrderBy);

                        sbSql.Append(sOrderBy);
                    }

                    //Papierenfolderitems have to be ordered by the 'real' rownumber. When the papieren folder and the inbox are unioned, the requested rows have to be queried and the order has to be sorted in a second order by clause for the requested rows.
                    //Optimizing unionqueries, see GetOptimizedBookQueryUsingSubSelect & GetOptimaziedUnionQryUsingReorderOps

                    idxType = Index.NONE;  // reset forced use of an index
                    // Any forced index or hint is cleared after the union has been built.
                    idxString = string.Empty;
                }

                // The external engine is used only for a container book of a root child type, when
                // the filter allows it, outside CONNECT- applications and with a logged-in user
                // name.
                if (useExternalSearchEngine && Filter.UseExternalSearchEngine && !Application.AppId.StartsWith("CONNECT-")
                     && !string.IsNullOrEmpty(Application.User.UserName))
                {
                    if (Filter.HasGlobalFilter)
                    {
                        // The search phrase comes from the user's global filter value. If that is
                        // empty, it comes from the first global filter field, with OR between
                        // terms.
                        bookSearchRequest.SearchPhrase = Application.User.GetUserVar("GLOBALFILTER_VALUE");
                        if (bookSearchRequest.SearchPhrase.Length == 0)
                        {
                            var fieldKey = Filter.GlobalFilterFields.Keys.OfType<string>().FirstOrDefault();
                            if (!string.IsNullOrEmpty(fieldKey))
                            {
                                bookSearchRequest.SearchPhrase = DornenoGlobal.ConvertNullAndTrim(Filter.GlobalFilterFields[fieldKey]);
                                bookSearchRequest.FilterOperator = TextSearchRequest.EnumAndOr.OR;
                            }
                        }
                    }
                    if (Filter.FilterFields != null && Filter.FilterFields.Length > 0)
                    {
                        bookSearchRequest.FilterFields = GetFilterFieldsForExternalSeachEngine();
                    }

                    
                    // The service result replaces the SQL built above. New SQL is generated from
                    // the returned item keys and run. The total record count is taken from the
                    // service result when one exists.
                    this.ExternalSearchBookSearchResult = this.Application.ExternalSearchEngineServiceClient.BookSearch(bookSearchRequest);
                    sbSql = this.GenerateItemKeysSqlFromTextSearchResult(sSelectAppliesTo, sTableAlias);
                    Application.DataConn.SqlQuery(sbSql.ToString(), m_dsDataSet, "ITEM");
                    if (this.ExternalSearchBookSearchResult != null)
                    {
                        this.m_iFullDataSetRecordCount = this.ExternalSearchBookSearchResult.TotalRecords;
                    }
                }
                else
                {
                    // A start record of -1 means no paging was requested, so start and maximum are
                    // not passed to the query.
                    if (iStartRecord == -1)
                        Application.DataConn.SqlQuery(m_dsDataSet, "ITEM", new SqlCommandParam() { Sql = sbSql.ToString(), AddStatementToCache = true });
                    else
                        Application.DataConn.SqlQuery(m_dsDataSet, "ITEM", new SqlCommandParam() { Sql = sbSql.ToString(), AddStatementToCache = true, StartRecord = iStartRecord, MaxRecords = iMaxRecords });
                    // Reads the total count handling for the normal SQL path; the union flag is
                    // passed along.
                    ProcessTotalCountResults(includeUnion);
                }

                // When TEXT1 was selected for root hierarchical books, the ACTION book or *MENU
                // containers, each row's stored TEXT1 is compared case-insensitively with the
                // current book name. A differing row is overwritten with the name, first letter
                // upper-case.
                bool hierarchicalBook = ItemKey.StartsWith("AB_ROOT_");
                if ((sSelectAppliesTo.IndexOf("TEXT1") >= 0) &&
                    (hierarchicalBook || string.Compare(ItemKey, "ACTION") == 0 ||
                     ItemKey.EndsWith("MENU") && string.Compare(ItemType2, "CONTAINER") == 0) &&
                    m_dsDataSet != null && m_dsDataSet.Tables.Count > 0)
                {
                    foreach (DataRow dr in m_dsDataSet.Tables[0].Rows)
                    {
                        string storedName = DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]);
                        string itemkey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
                        string bookName = DornenoGlobal.FirstUpper((m_App.Item.BookName(itemkey)));
                        if (string.Compare(storedName, bookName, true) != 0)
                        {
                            dr["TEXT1"] = bookName;
                            // For AB_ROOT_ books the new name is also written back to ITEM.
                            // Otherwise AcceptChanges keeps the row from being marked modified, so
                            // the change exists only in memory.
                            if (hierarchicalBook)
                                m_App.DataConn.SqlExec("UPDATE ITEM SET TEXT1=" +
                                                       m_App.DataConn.SqlEncode(bookName) +
                                                       " WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(itemkey));
                            else
                                dr.AcceptChanges();
                        }
                    }
                }
            }
            else
            {
                sTableAlias = "I";

                string sItemProfileKey;
                // DOCUMENTMAIL relations outside e-mail items use the default profile for that
                // relation type. All others use the linked profile of the child type.
                if (string.Compare(sItemRelType, "DOCUMENTMAIL", true) == 0
                    && !IsEmailItem)
                    sItemProfileKey = DornenoProfile.GetDefaultProfileByType(sItemRelType);
                else
                    sItemProfileKey = SetLinkedProfile(sRelItemType, null);
                // A container result adds each item's book name and sequence through a join with
                // ITEM B. This is decided by the tab item type, by the per-item session flag for
                // linked documents, or by the CDECISION child type.
                if (DisplayContext["TabItemType"] != null)
                {
                    string sItemType = DornenoGlobal.ConvertNullAndTrim(DisplayContext["TabItemType"]);
                    if (sItemType.Length > 0 && string.Compare(sItemType, sRelItemType, true) == 0)
                        bIsContainerItemType = Application.Item.RootItemTypes.IndexOf("|" + sRelItemType + "|") >= 0 &&
                                               string.Compare(this.ItemType, "LETTERTEMPLATE", true) != 0 &&
                                               this.m_sRelType.IndexOf("MAIL") < 0;
                }
                else if (Dorneno.DornenoApp.Config.IsJoinNow && System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Session != null 
                    && DornenoGlobal.ConvertNullToBool(System.Web.HttpContext.Current.Session["ShowLinkedDocuments" + ItemKey]))
                {
                    bIsContainerItemType = true;
                }
                else
                {
                    bIsContainerItemType = string.Compare(sRelItemType, "CDECISION", true) == 0;

                }
                var orderByClause = CorrectOrderByClause("I", bIsContainerItemType);

                if (IncludeCharFilter && m_App.Item.IsCharFiltered(this))
                    Filter.AddCharFilterCondition(ref idxType, "I.");
                string sFilterSql = SequenceToItSequence(Filter.GetFilterSQL("I"));

                string sFieldList;
                if (m_bKeysOnly)
                    sFieldList = @"I.ITEM_KEY, I.ITEMTYPE_KEY2, I.STRING_KEY";
                else if (FieldList.Length > 0)
                    sFieldList = FieldList.Replace(", ", ", I.");
                else if (m_bAllFields || sItemProfileKey.Length == 0)
                    sFieldList = "I." + m_App.Item.ItemFields.Replace(", ", ", I.");
                else
                {
                    // The profile key is swapped in only for SqlFieldList and restored right
                    // after, so the item keeps its own profile.
                    var tmp = this.m_sItemProfileKey;
                    this.m_sItemProfileKey = sItemProfileKey;
                    sFieldList = SqlFieldList(DornenoProfile.ProfileType.VERTICAL, "I", sRelItemType);
                    this.m_sItemProfileKey = tmp;
                }
                if (("|WORKFLOWLINKINSTANCE|ACTIVITY|".IndexOf("|" + sRelItemType + "|") >= 0))
                {
                    // For workflow link instances and activities the sequence belongs to the
                    // relation. IT_SEQUENCE and SEQUENCE in fields, ordering and filter are
                    // redirected to R.SEQUENCE.
                    sFieldList = sFieldList.Replace(", I.IT_SEQUENCE,", ", R.SEQUENCE AS IT_SEQUENCE,");
                    orderByClause = orderByClause.Replace("I.IT_SEQUENCE", "R.SEQUENCE");
                    orderByClause = orderByClause.Replace("I.SEQUENCE", "R.SEQUENCE");
                    sFilterSql = sFilterSql.Replace("I.SEQUENCE", "R.SEQUENCE");
                    sFilterSql = sFilterSql.Replace(" SEQUENCE ", " R.SEQUENCE ");
                    sFilterSql = sFilterSql.Replace("I.IT_SEQUENCE", "R.SEQUENCE");

                    if (string.Compare(sRelItemType, "WORKFLOWLINKINSTANCE") == 0 && sFilterSql.IndexOf("NUM1") < 0)
                    {
                        // Unless the filter already mentions NUM1, only instances with a NUM1
                        // value are returned.
                        if (sFilterSql.Length > 0)
                            sFilterSql = "I.NUM1 IS NOT NULL AND " + sFilterSql;
                        else
                            sFilterSql = "I.NUM1 IS NOT NULL";
                    }

                    // Marks pending items ordered by relation sequence. This changes the ORDER BY
                    // tie-breaker and leaves out R.ITEMREL_KEY.
                    isSelectedItem = bRelItemIsChild && orderByClause.StartsWith("R.SEQUENCE") && sItemRelType == "WFPENDINGITEM";
                }
                else if ("|DESTRUCTIONLIST|SELECTED|RETAINED|".IndexOf(sItemRelType) > 0)
                {
                    // The relation type column is added for these relation types. The match is a
                    // substring search, so DESTRUCTIONLIST is found at position 1.
                    sFieldList += ", R.RELTYPE_KEY ";
                }

                // These pick the join direction. For a child request the query reads R.PARENT_KEY
                // = this item and I.ITEM_KEY = R.CHILD_KEY. For a parent request the two are
                // swapped.
                string sRelPar = bRelItemIsChild ? "PARENT" : "CHILD";
                string sRelChild = bRelItemIsChild ? "CHILD" : "PARENT";

                // For root child types outside CONNECT- applications and the named background
                // service, a child's sequence comes from the relation row. In the parent direction
                // IT_SEQUENCE is dropped from the fields.
                if (m_App.Item.RootItemTypes.IndexOf("|" + sRelItemType + "|") >= 0 &&
                    !m_App.AppId.StartsWith("CONNECT-") && string.Compare(m_App.AppId, "CONTINUOUSBACKGROUNDSERVICE_CONNECTEVENTS", true) != 0)
                {
                    if (bRelItemIsChild)
                    {
                        if (sFieldList.Contains(", I.IT_SEQUENCE,"))
                        {
                            sFieldList = sFieldList.Replace(", I.IT_SEQUENCE,", ", R.SEQUENCE AS IT_SEQUENCE,");
                        }
                        else if (sFieldList.Contains(",I.IT_SEQUENCE,"))
                        {
                            sFieldList = sFieldList.Replace(",I.IT_SEQUENCE,", ",R.SEQUENCE AS IT_SEQUENCE,");
                        }

                        // The filter SQL is generated again here without SequenceToItSequence. The
                        // SEQUENCE names are then redirected to the relation.
                        sFilterSql = Filter.GetFilterSQL("I");
                        orderByClause = orderByClause.Replace("I.IT_SEQUENCE", "R.SEQUENCE");
                        orderByClause = orderByClause.Replace("I.SEQUENCE", "R.SEQUENCE");
                        sFilterSql = sFilterSql.Replace("I.SEQUENCE", "R.SEQUENCE");
                        sFilterSql = sFilterSql.Replace(" SEQUENCE ", " R.SEQUENCE ");
                    }
                    else
                    {
                        sFieldList = sFieldList.Replace(" I.IT_SEQUENCE,", string.Empty);
                    }
                }

                // Defaults to the relation index for the chosen direction if the char filter has
                // not set one.
                if (idxType == Db.Index.NONE)
                    idxType = bRelItemIsChild ? Db.Index.IDX_ITEMREL46 : Db.Index.IDX_ITEMREL47;

                if (bIsContainerItemType)
                {
                    // These columns come from the book row B, joined below through the item's
                    // IT_PARENT_KEY.
                    sFieldList += ", B.TEXT1 AS BOOKNAME, I.IT_SEQUENCE AS BOOKSEQUENCE";
                }
                if (!isSelectedItem)
                {
                    // R.ITEMREL_KEY is kept out of DISTINCT selections, because it would make
                    // otherwise equal rows distinct. It is still added if the ordering needs it.
                    if (!isDistinctStatement || orderByClause.IndexOf("R.ITEMREL_KEY") >= 0)
                        sFieldList += ", R.ITEMREL_KEY";
                    if (!isDistinctStatement && Application.Config.ItemRelExtensionExist)
                    {
                        sFieldList += ", R.ITEMREL_EXTENSION_KEY";
                    }
                }

                var actTabField = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ActivityDueDateField"]);
                if (actTabField.Length > 0)
                {
                    // A computed due-days expression replaces the named field in the filter, first
                    // in its aliased form and otherwise in its bare form. It is also selected
                    // under that field's name, so the column exists in the result.
                    string sCalcField = SqlQueryBuilder.ActivityDueDaysSql(m_App, "I.");

                    if (sFilterSql.IndexOf(sTableAlias + "." + actTabField) >= 0)
                        sFilterSql = sFilterSql.Replace(sTableAlias + "." + actTabField, sCalcField);
                    else if (sFilterSql.IndexOf(actTabField) >= 0)
                        sFilterSql = sFilterSql.Replace(actTabField, sCalcField);


                    sCalcField += " AS " + actTabField;
                    DornenoGlobal.AddFieldToFieldList(ref sFieldList, sCalcField);
                }

                // Empties the builder before the relation statement is written from scratch.
                sbSql.Remove(0, sbSql.Length);
                sbSql.Append("SELECT ");
                sbSql.Append(sFieldList);
                sbSql.Append(" FROM ITEM I, ITEMREL R");

                // Role filtering applies when this item's type is a root type and either type is
                // valid for roles, or the child type is FOLDER. FOLDER uses CRELATION roles,
                // everything else uses ROLE.
                var isItemRelationRoleExtension = this.Application.Item.RootItemTypes.IndexOf("|" + this.ItemType + "|") >= 0 && (this.Application.Item.IsValidItemTypeForRole(m_sRelItemType) || this.Application.Item.IsValidItemTypeForRole(this.ItemType) || string.Compare(m_sRelItemType, "FOLDER", true) == 0);
                string relRoleKey = string.Empty;
                if (isItemRelationRoleExtension)
                {
                    string relRoleType = string.Empty;
                    if (string.Compare(m_sRelItemType, "FOLDER", true) == 0)
                        relRoleType = "CRELATION";
                    else
                        relRoleType = "ROLE";    

                    relRoleKey = this.Application.User.GetAppStatus(ItemKey, 0, "SELECTEDROLE_" + m_sRelItemType);
                    relRoleKey = GetUpdatedCaseRelationKey(relRoleKey, sItemRelType);

                    // A stored selection that is empty or ALL turns role filtering off, so no join
                    // or condition is added.
                    if (relRoleKey.Length == 0 || string.Compare(relRoleKey, "ALL", true) == 0)
                        isItemRelationRoleExtension = false;

                    if (isItemRelationRoleExtension && relRoleKey.Length > 0)
                    {
                        // The left join keeps relations that have no role row. The condition added
                        // later then chooses either the missing role (NONE/UNKNOWN) or a specific
                        // one.
                        sbSql.AppendFormat(" LEFT OUTER JOIN ITEMREL ROLE ON R.ITEMREL_EXTENSION_KEY = ROLE.CHILD_KEY AND ROLE.PARENT_TYPE ={0} AND ROLE.CHILD_TYPE = 'ITEMREL_EXTENSION' AND ROLE.ITEMREL_DELETED IS NULL ", this.m_App.DataConn.SqlEncode(relRoleType));
                    }
                }

                if (bIsContainerItemType)
                {
                    sbSql.Append(", ITEM B");
                }

                // Joins an extension item for the address filter applied after the filter SQL.
                if (this.RelExtension.AddressItemKey.Length > 0)
                    sbSql.Append(" LEFT OUTER JOIN ITEM E ON R.ITEMREL_EXTENSION_KEY = E.ITEM_KEY");

                if (Filter.JoinTables.Length > 0)
                {
                    sbSql.Append(", ");
                    sbSql.Append(Filter.JoinTables);
                }


                // Extra parent keys are pipe-separated and widen the parent condition to several
                // items.
                var additionalParentKeys = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ADDITIONALPARENTKEYS"]);
                
                // For NOTIFICATION children the relation's type column is not restricted.
                string sWhere = string.Compare(sRelItemType, "NOTIFICATION", true) == 0 ?
                    string.Empty : " AND R." + sRelChild + "_TYPE=" + m_App.DataConn.SqlEncode(sRelItemType) + " ";
                
                sbSql.Append(" WHERE R.");
                sbSql.Append(sRelPar);
                if (additionalParentKeys.Length == 0)
                {
                    sbSql.Append("_KEY=");
                    sbSql.Append(m_App.DataConn.SqlEncode(ItemKey));
                }
                else
                {
                    // Quotes are doubled, then pipes become separators. For example, "K1" plus
                    // "K2|K3" gives _KEY IN ('K1','K2','K3').
                    var parentKey = ItemKey + "|" + additionalParentKeys;
                    sbSql.Append("_KEY IN ('");
                    sbSql.Append(parentKey.Replace("'", "''").Replace("|", "','"));
                    sbSql.Append("')");

                    // Extra relation types are joined with a pipe, so the relation type check
                    // below builds an IN list from them.
                    var sAdditionalRelTypes = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ADDITIONALRELTYPES"]);
                    if (sAdditionalRelTypes.Length > 0)
                        sItemRelType = sItemRelType + "|" + sAdditionalRelTypes;
                }
                sbSql.Append(" ");
                sbSql.Append(sWhere);
                sbSql.Append(" AND I.ITEM_KEY=R.");
                sbSql.Append(sRelChild);
                sbSql.Append("_KEY");
                
                if (Dorneno.DornenoApp.Config.IsJoinNow && (m_App.User.CurrentJoinNowAppMode == JoinNowAppMode.CaseView || m_App.User.CurrentJoinNowAppMode == JoinNowAppMode.ReportsView)
                    && string.Compare(sRelItemType, "DOCUMENT", true) == 0)
                {
                    // In the JoinNow case and report views, documents of type DMDOCUMENT are left
                    // out.
                    sbSql.Append(" AND (I.ITEMTYPE_KEY2 IS NULL OR I.ITEMTYPE_KEY2 != 'DMDOCUMENT')");
                }

                // A destruction list covers its SELECTED and RETAINED relations. A workflow folder
                // covers its ...WF and ...ARCHIVEWF relations. A contact's CONTACTMAIL2 also
                // covers CONTACTMAIL1.
                if (string.Compare("DESTRUCTIONLIST", sItemRelType, true) == 0)
                    sbSql.Append(" AND R.RELTYPE_KEY IN ('SELECTED','RETAINED')");
                else if (isWorkflowFolder)
                {
                    sbSql.Append(" AND R.RELTYPE_KEY IN (");
                    sbSql.Append(m_App.DataConn.SqlEncode(this.ItemType + "WF"));
                    sbSql.Append(",");
                    sbSql.Append(m_App.DataConn.SqlEncode(this.ItemType + "ARCHIVEWF"));
                    sbSql.Append(")");
                }
                else if (string.Compare(ItemType, "CONTACT") == 0 && string.Compare(sItemRelType, "CONTACTMAIL2") == 0)
                {
                    sbSql.Append(" AND R.RELTYPE_KEY IN ('CONTACTMAIL1', 'CONTACTMAIL2')");
                }
                else if (sItemRelType.IndexOf('|') > 0)
                {
                    sbSql.Append(" AND R.RELTYPE_KEY IN ('");
                    // A pipe-separated relation type becomes an IN list with quotes doubled. For
                    // example, "A|B" gives IN ('A','B').
                    sbSql.Append(sItemRelType.Replace("'", "''").Replace("|", "','"));
                    sbSql.Append("')");
                }
                else
                {
                    sbSql.Append(" AND R.RELTYPE_KEY=");
                    sbSql.Append(m_App.DataConn.SqlEncode(sItemRelType));
                }

                sbSql.Append(Application.Item.ItemAppliesToCond(sRelItemType, sTableAlias));

                // Destruction lists skip the archived condition, so archived items can still be
                // listed there.
                if (string.Compare("DESTRUCTIONLIST", sItemRelType, true) != 0)
                    sbSql.Append(Application.Item.ItemArchivedCond(sRelItemType, sTableAlias, m_sItemKey));
                
                sbSql.Append(Application.Item.ItemCreatedCondition(sRelItemType, sTableAlias));
                if (idrIncludeDeleted == GaltaNiaBase.ItemIncludeDeletedRecords.NonDeletedOnly)
                {
                    // In a workflow folder, archive relations are returned even when the relation
                    // or item is deleted. All other relation rows must be live.
                    if (isWorkflowFolder)
                    {
                        sbSql.Append(" AND ((R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL) OR R.RELTYPE_KEY = ");
                        sbSql.Append(m_App.DataConn.SqlEncode(this.ItemType + "ARCHIVEWF"));
                        sbSql.Append(")");
                    }
                    else
                        sbSql.Append(" AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL");
                }
                if (idrIncludeDeleted == GaltaNiaBase.ItemIncludeDeletedRecords.DeletedOnly)
                    sbSql.Append(" AND R.ITEMREL_DELETED IS NOT NULL AND I.ITEM_DELETED IS NOT NULL");

                if (bIsContainerItemType)
                {
                    sbSql.Append(" AND B.ITEM_KEY = I.IT_PARENT_KEY");
                }

                //Make sure that aggregated items are only returned when the folder is selected in a folder tab (and not when the aggregated items are selected in a list view)
                if (string.Compare(sRelItemType, "DOCUMENT") == 0 && string.Compare(sItemRelType, "FOLDERDOC1") == 0 && 
                    FolderTab.Length > 0 && DornenoGlobal.ConvertNullToBool(Application.User.GetAppStatus(this.ItemKey, 0, "SHOWTABS", "0")))
                {
                    // When tabs are shown, folder documents are limited to the selected folder
                    // tab.
                    sbSql.Append(Application.Item.FolderTabCondition(ItemKey, this.FolderTab, "R."));
                }

                if (sFilterSql.Length > 0 && !sFilterSql.StartsWith(" AND "))
                {
                    sFilterSql = " AND " + sFilterSql;
                }
                sbSql.Append(sFilterSql);

                // Rows whose extension item belongs to the address are kept, and so are rows
                // without an extension item, which the left join returns with a null key.
                if (this.RelExtension.AddressItemKey.Length > 0)
                    sbSql.Append(" AND ((E.IT_PARENT_KEY = " + this.Application.DataConn.SqlEncode(this.RelExtension.AddressItemKey) + @" AND E.ITEM_DELETED IS NULL)" + " OR E.ITEM_KEY IS NULL)");

                if (isItemRelationRoleExtension && relRoleKey.Length > 0)
                {
                    if (string.Compare(relRoleKey, "NONE", true) == 0 ||
                        string.Compare(relRoleKey, "UNKNOWN", true) == 0)
                    {
                        sbSql.Append(" AND ROLE.PARENT_KEY IS NULL");
                    }
                    else
                    {
                        sbSql.Append(" AND ROLE.PARENT_KEY = ");
                        sbSql.Append(this.Application.DataConn.SqlEncode(relRoleKey));
                    }
                }

                // The count statement is taken before ORDER BY and paging, in the same way as the
                // direct path.
                sCountSql = sbSql.ToString().Replace(sFieldList, "COUNT(*)");
                if (orderByClause.Length > 0)
                {
                    sbSql.Append(" ORDER BY ");
                    sbSql.Append(orderByClause);
                    if (orderByClause.IndexOf("I.ITEM_KEY") == -1 && !isDistinctStatement)
                    {
                        // The final sort key keeps the order fixed between pages. Selected pending
                        // items use R.CHILD_KEY.
                        if (isSelectedItem)
                            sbSql.Append(",R.CHILD_KEY");
                        else
                            sbSql.Append(",I.ITEM_KEY");
                    }
                }
                else
                {
                    sbSql.Append(" ORDER BY I.ITEM_KEY");
                }

                if (idxType.ToString().StartsWith("ITEMREL"))
                    sTableAlias = "R";

                bookSearchRequest.Skip = iStartRecord;
                bookSearchRequest.Take = iMaxRecords;
                bookSearchRequest.OrderBy = this.OrderBy;

                // when the server is busy with Ad-hoc queries than a value must be forced
                // servers with under cap of 4 GB tend to have this type of server setting for optimized for ad-hoc queries
                this.LimitResultsBySql(ref sbSql, ref iStartRecord, ref iMaxRecords, ref idxType, ref sTableAlias);

                // Pending workflow link instances of AB_ books are searched through the external
                // engine when the filter allows it, except in CONNECT- applications.
                if (this.Filter.UseExternalSearchEngine & bRelItemIsChild && this.ItemKey.StartsWith("AB_") && string.Compare(sRelItemType, "WORKFLOWLINKINSTANCE", true) == 0
                    && !this.Application.AppId.StartsWith("CONNECT-"))
                {
                    if (Filter.HasGlobalFilter)
                    {
                        bookSearchRequest.SearchPhrase = Application.User.GetUserVar("GLOBALFILTER_VALUE");
                        if (bookSearchRequest.SearchPhrase.Length == 0)
                        {
                            var fieldKey = Filter.GlobalFilterFields.Keys.OfType<string>().FirstOrDefault();
                            if (!string.IsNullOrEmpty(fieldKey))
                            {
                                bookSearchRequest.SearchPhrase = DornenoGlobal.ConvertNullAndTrim(Filter.GlobalFilterFields[fieldKey]);
                                bookSearchRequest.FilterOperator = TextSearchRequest.EnumAndOr.OR;
                            }
                        }

                    }
                    if (Filter.FilterFields != null && Filter.FilterFields.Length > 0)
                    {
                        bookSearchRequest.FilterFields = GetFilterFieldsForExternalSeachEngine();
                    }


                    // The book key includes the extra parent keys, pipe-separated, so the search
                    // covers the same parents as the SQL.
                    var bookKey = this.ItemKey;
                    if (!string.IsNullOrEmpty(additionalParentKeys))
                    {
                        bookKey = this.ItemKey + "|" + additionalParentKeys;
                    }
                    bookSearchRequest.BookKey = (bookKey);
                    bookSearchRequest.SearchInPendingItemContainerKeys = true;
                    // The order by is translated to the engine's field names: IT_SEQUENCE becomes
                    // SEQUENCE and ACTIVITYDUEDAYS becomes DATE3.
                    bookSearchRequest.OrderBy = OrderBy.Contains("IT_SEQUENCE") ? OrderBy.Replace("IT_SEQUENCE", "SEQUENCE") : OrderBy;
                    bookSearchRequest.OrderBy = OrderBy.Contains("ACTIVITYDUEDAYS") ? OrderBy.Replace("ACTIVITYDUEDAYS", "DATE3") : bookSearchRequest.OrderBy;



                    if (IncludeCharFilter)
                    {
                        // A char filter selection other than empty or "all" is passed lower-case
                        // as the pending item book selection.
                        var currentBookSelection = this.m_App.Item.GetCurrentCharFilter(this, this.ItemType2, 0);
                        if (!string.IsNullOrEmpty(currentBookSelection) &&
                            string.Compare(currentBookSelection, "all", true) != 0)
                        {
                            bookSearchRequest.PendingItemBookSelection = currentBookSelection.ToLower().Trim();
                        }
                    }
                    // SQL generated from the returned keys replaces the relation statement and is
                    // run. The total record count comes from the service result when one is
                    // returned.
                    this.ExternalSearchBookSearchResult = this.Application.ExternalSearchEngineServiceClient.BookSearch(bookSearchRequest);
                    sbSql = this.GenerateChildRelationSqlFromTextSearchResult(sFieldList, "I", "R", bookKey, sRelItemType, sItemRelType);
                    Application.DataConn.SqlQuery(sbSql.ToString(), m_dsDataSet, "ITEM");
                    if (this.ExternalSearchBookSearchResult != null)
                    {
                        this.m_iFullDataSetRecordCount = this.ExternalSearchBookSearchResult.TotalRecords;
                    }
                }
                else
                {
                    // The index hint and the R alias are passed with the command. A start record
                    // of -1 means no paging values are passed.
                    if (iStartRecord == -1)
                        Application.DataConn.SqlQuery(m_dsDataSet, "ITEM", new SqlCommandParam() { Sql = sbSql.ToString(), IndexHint = idxType, TableAlias = "R", AddStatementToCache = true });
                    else
                        Application.DataConn.SqlQuery(m_dsDataSet, "ITEM", new SqlCommandParam() { Sql = sbSql.ToString(), IndexHint = idxType, TableAlias = "R", StartRecord = iStartRecord, MaxRecords = iMaxRecords, AddStatementToCache = true });
                    ProcessTotalCountResults(includeUnion);
                }

                if (isSelectedWindow && string.Compare(sRelItemType, "WORKFLOWINSTANCE") == 0)
                {
                    //Vervang opdracht map naam door taalafhankelijke item naam. 
                    if (m_dsDataSet != null && m_dsDataSet.Tables.Count > 0 && m_dsDataSet.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow dr in m_dsDataSet.Tables[0].Rows)
                        {
                            if (dr != null)
                            {
                                // Rows of the manual workflow get a language-dependent name from
                                // the string resources in place of the stored subject.
                                if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]), "DORNENOMANUALWORKFLOW") == 0)
                                    dr["SUBJECT1"] = m_App.LoadString("DORNENOMANUALWORKFLOW_NAME");
                            }
                        }
                    }
                }
            }



            if (sCountSql != null && sCountSql.Length > 0)
            {
                if (rootItemKeyFilterApplied || m_App.MainItemTypes.IndexOf("|" + sRelItemType + "|") >= 0 ||
                 relatedBookKeyToFilter.Length > 0)  //IN-13292: 0 item types shown instead of filtering out the specialitemkey filter condition
                {
                    var itemAppliesTo = Application.Item.ItemAppliesToCond(
                        sRelItemType, "I");
                    if (itemAppliesTo != null && itemAppliesTo.Length > 0)
                    {
                        sCountSql = sCountSql.Replace(itemAppliesTo, string.Empty);
                    }
                    m_sCountSql = m_App.DataConn.AddIndexHint(sCountSql, idxType);
                }
            }

            if (sItemRelType.Length == 0 && Application.MainItemTypes.IndexOf("|" + sRelItemType + "|") >= 0)
            {
                // Timing is reported only for direct queries of main item types. The total search
                // time and the search count are both updated.
                TimeSpan tsSearchTimeSpan = DateTime.Now.Subtract(searchStartTime);
                Application.Performance.SubmitTimespanToPerformanceCounter(Dorneno.DornenoDoc.PerformanceCounters.DornenoPerformanceCounterType.TOTAL_SEARCH_TIME, tsSearchTimeSpan);
                Application.Performance.IncrementPerformanceCounter(Dorneno.DornenoDoc.PerformanceCounters.DornenoPerformanceCounterType.TOTAL_NUMBER_OF_SEARCHES);
            }
        }
    }
}

/*
 * Builds and adapts the SQL that loads a container's items, sub-books and external-search hits
 * into the shared data set m_dsDataSet, and answers key lists and lookups about that set. Filter,
 * OrderBy and CountFullDataSetCount steer the generated text. LimitResultsBySql adds
 * provider-specific row limits; for Oracle its "SELECT * FROM (...) WHERE ROWNUM <= n" wrapper is
 * the exact shape RewriteUnionQueryUsingSubSelect looks for, so limiting has to run before that
 * rewrite. When counting is on, the limit step adds a TOTALCNT column that
 * ProcessTotalCountResults later reads and removes. Hierarchical and exclusive book keys come back
 * as comma-separated SQL-encoded lists that feed IN clauses or external search requests, and most
 * methods trace exceptions and return an empty or unchanged result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoSec;
using Dorneno.Search.Entities;
using System.Linq;

namespace Dorneno.GaltaNias
{
    ///<summary>
    /// This is the part of OGaltaNia that contains public functions and properties.
    public partial class OGaltaNia : IGaltaNia
    {
        ///<remarks>
        /// This is to avoid re-arranging of rows after workflow step is executed
        /// where not all workflow condition are met.
        /// Modification is done for the workflows 'Start mailing' and 'Toggle print status'
        /// </remarks>
        private bool RequireItemProcessedCondition(bool bShownInLinkScreen, string sRelItemType)
        {
            // Returns true only when every check passes: the related type is in the root item type
            // list, the edit action is not COPY (ignoring case), the application id does not start
            // with CONNECT-, the item is shown in the link screen, the user may not edit processed
            // items, a container exists, and that container reports handled items as read-only.
            // Any exception is traced and yields false.
            try
            {
                // Wrapping the type in pipes means it only matches an entry bounded by pipes in
                // RootItemTypes, not part of a longer type name.
                if (!(Application.Item.RootItemTypes.IndexOf("|" + sRelItemType + "|") >= 0))
                {
                    return false;
                }
                else if (0 == string.Compare(DornenoGlobal.ConvertNullAndTrim(DisplayContext["EditAction"]), "COPY", true))
                {
                    // always allow to copy so user can check the version and modify it (if it is allowed)
                    return false;
                }
                else if(true == Application.AppId.StartsWith("CONNECT-"))
                {
                    return false;
                }
                else
                {
                    // The folder term is false only when a FOLDER is being related while this
                    // item's ItemType or ItemType2 is FOLDER and LinkFolderToHandledFolder is on;
                    // in that case the whole result is false.
                    return (bShownInLinkScreen == true
                            && m_App.User.MayEditProcessedItem == false
                            && ( 0 != string.Compare(sRelItemType, "FOLDER", true)
                                || (0 != string.Compare(ItemType, "FOLDER", true) 
                                    && 0 != string.Compare(ItemType2, "FOLDER", true))
                                || false == m_App.Config.LinkFolderToHandledFolder)
                            && null != Container
                            && Container.AreHandledItemsReadOnly());
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        ///<remarks>
        /// This is introduced due to not correct execution of SELECT DISTINCT on UNION results in Oracle, ORA-01791: not a SELECT expression
        /// </remarks>
        private bool RewriteUnionQueryUsingSubSelect(StringBuilder sbSql)
        {
            // Returns true only when the text was replaced. On false, sbSql keeps its original
            // content, including when " FROM ITEM " is missing or at position 0, and when the
            // provider is neither SQL Server nor Oracle.
            bool bUnionRewritten = false;
            string sOldQuery = sbSql.ToString();
            // Only the first " FROM ITEM " counts. Everything before it (the select list) is kept,
            // and everything from it on becomes the first branch of a key subquery.
            int curUnionPos = sOldQuery.IndexOf(" FROM ITEM ");
            if (curUnionPos > 0)
            {
                switch (Application.DataConn.DbType)
                {
                    case DbProvider.ProviderSQLServer:
                        {
                            // Example: "SELECT A FROM ITEM WHERE X=1" becomes "SELECT A FROM ITEM
                            // WHERE ITEM_KEY IN ((SELECT ITEM_KEY FROM ITEM WHERE X=1) UNION
                            // (SELECT ITEM_KEY FROM ITEM WHERE <Filter.ItemKeyFilterSQL>)) ORDER
                            // BY <OrderBy>". The union then yields keys only, and the outer select
                            // carries the columns and the order.
                            bUnionRewritten = true;
                            sbSql.Clear();
                            sbSql.Append(sOldQuery, 0, curUnionPos);
                            sbSql.Append(" FROM ITEM " + "WHERE ITEM_KEY IN (" + "(SELECT ITEM_KEY");
                            sbSql.Append(sOldQuery, curUnionPos, sOldQuery.Length - curUnionPos);
                            sbSql.Append(") UNION (SELECT ITEM_KEY FROM ITEM WHERE " + Filter.ItemKeyFilterSQL + ")) ORDER BY " + OrderBy);
                        }
                        break;

                    case DbProvider.ProviderOracle:
                        {
                            // Oracle is rewritten only when the query carries the row-limit
                            // wrapper from LimitResultsBySql and its last ") WHERE ROWNUM <= "
                            // lies after the FROM. The text up to that point is rewritten as in
                            // the SQL Server case, and the wrapper's tail, e.g. ") WHERE ROWNUM <=
                            // 30", is appended back.
                            if (sOldQuery.StartsWith("SELECT * FROM ("))
                            {
                                int curRowNumLimitPos = sOldQuery.LastIndexOf(") WHERE ROWNUM <= ");
                                bUnionRewritten = (curRowNumLimitPos > curUnionPos);

                                if (bUnionRewritten)
                                {
                                    sbSql.Clear();
                                    sbSql.Append(sOldQuery, 0, curUnionPos);
                                    sbSql.Append(" FROM ITEM " + "WHERE ITEM_KEY IN (" + "(SELECT ITEM_KEY");
                                    sbSql.Append(sOldQuery, curUnionPos, curRowNumLimitPos - curUnionPos);
                                    sbSql.Append(") UNION (SELECT ITEM_KEY FROM ITEM WHERE " + Filter.ItemKeyFilterSQL + ")) ORDER BY " + OrderBy);
                                    sbSql.Append(sOldQuery, curRowNumLimitPos, sOldQuery.Length - curRowNumLimitPos);
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            return bUnionRewritten;
        }

        /// <summary>
        /// Turns a single-field ORDER BY into a 1-based column position for Oracle and PostgreSQL;
        /// e.g. field list "ITEM_KEY, TEXT1, DEPARTMENT" with "TEXT1 DESC" gives "2 DESC", and
        /// "TEXT1 ASC" gives "2". Other providers, an empty field list, a field not in the list, or
        /// a multi-field clause come back unchanged. Only an upper-case trailing DESC is
        /// recognised, while field names match ignoring case.
        /// </summary>
        internal static string ParseUnionOrder(App app, string sFieldList, string sOrderBy)
        {
            try
            {
                if (string.IsNullOrEmpty(sFieldList))
                    return sOrderBy;
                if ((app.DataConn.DbType != DbProvider.ProviderOracle) && (app.DataConn.DbType != DbProvider.ProviderPostgreSQL))
                    return sOrderBy;

                bool bIsDesc = sOrderBy.EndsWith("DESC");
                string sField = sOrderBy.Replace(" DESC", "");
                sField = sField.Replace(" ASC", "");

                string[] vFields = sFieldList.Split(',');
                for (int i = 0; i < vFields.Length; i++)
                {
                    if (string.Compare(vFields[i].Trim(), sField, true) == 0)
                    {
                        return (i + 1).ToString() + (bIsDesc ? " DESC" : "");
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sOrderBy;
        }

        /// <summary>
        /// Runs after a query that may carry the TOTALCNT window column: it reads the total from
        /// that column and drops the column, so callers see only the requested fields. Without the
        /// column it falls back to the row count. Nothing happens unless CountFullDataSetCount is
        /// set and the data set has a table.
        /// </summary>
        private void ProcessTotalCountResults(bool bUnionQuery)
        {
            try
            {
                if (CountFullDataSetCount && null != m_dsDataSet && m_dsDataSet.Tables.Count > 0)
                {
                    if (m_dsDataSet.Tables[0].Columns.IndexOf("TOTALCNT") >= 0)
                    {
                        if (m_dsDataSet.Tables[0].Rows.Count > 0)
                        {
                            // It is possible, that COUNT field contains -1 in count field
                            int rowIndex = 0;
                            // For union queries, rows holding a negative count are skipped until a
                            // non-negative one appears; if every row is negative, the last row's
                            // value stays. Other queries take the first row as is.
                            do
                            {
                                m_iFullDataSetRecordCount = DornenoGlobal.ConvertNullToInt32(m_dsDataSet.Tables[0].Rows[rowIndex++]["TOTALCNT"]);
                                if (bUnionQuery && m_iFullDataSetRecordCount < 0) continue;
                                break;
                            } while (rowIndex < m_dsDataSet.Tables[0].Rows.Count);
                        }
                        else
                        {
                            // An empty result with the column present stores -1, which
                            // FullDataSetCount later replaces with the current row count of zero.
                            m_iFullDataSetRecordCount = -1;
                        }
                        m_dsDataSet.Tables[0].Columns.Remove("TOTALCNT");
                    }
                    else
                    {
                        m_iFullDataSetRecordCount = m_dsDataSet.Tables[0].Rows.Count;
                    }
                }
            }
            catch(Exception e)
            {
                Trace.Write(e);
            }
        }

        public int FullDataSetCount
        {
            // Returns -1 whenever counting is off. A negative stored count, such as the -1 from an
            // empty result, is replaced by the row count of the first table and kept in the field.
            get
            {
                if (CountFullDataSetCount == false)
                {
                    return -1;
                }
                if (0 > m_iFullDataSetRecordCount && null != m_dsDataSet && 0 < m_dsDataSet.Tables.Count)
                {
                    m_iFullDataSetRecordCount = m_dsDataSet.Tables[0].Rows.Count;
                }
                return m_iFullDataSetRecordCount;
            }
            set
            {
                // Writes the stored total directly; a negative value makes the next get fall back
                // to the row count.
                m_iFullDataSetRecordCount = value;
            }
        }

        public bool CountFullDataSetCount { get; set; }

        /// <summary>
        /// Collects filter values per field for the external search engine, skipping blank values
        /// and the DocumentType and CaseTypeKey fields. Filter.GetFilterConditions then turns each
        /// combined value into a queue of conditions. Any exception returns an empty dictionary,
        /// never a partial one.
        /// </summary>
        public Dictionary<string, Queue<FilterOpEntity>> GetFilterFieldsForExternalSeachEngine()
        {
            Dictionary<string, Queue<FilterOpEntity>> dictExtSrchFilter = new Dictionary<string, Queue<FilterOpEntity>>();
            try
            {
                // Make it sure that in case if it has more than one value for the same field, equate it with AND
                Dictionary<string, string> dictFilter = new Dictionary<string, string>();
                // FilterValues is read at the same index as FilterFields, so the two arrays have
                // to line up.
                for (int i = 0; i < Filter.FilterFields.Length; i++)
                {
                    if (false == string.IsNullOrWhiteSpace(Filter.FilterValues[i]))
                    {
                        // Field names go through SequenceToItSequence first, so two entries that
                        // map to the same name are combined.
                        string fld = this.SequenceToItSequence(Filter.FilterFields[i]).Trim();
                        string fltrValue = DornenoGlobal.ConvertNullAndTrim(Filter.FilterValues[i]);
                        if ("|DocumentType|CaseTypeKey|".IndexOf("|" + fld + "|") >= 0)
                            continue;
                        string prevFltrValue;
                        // A repeated field with a different value (ignoring case) is ANDed onto
                        // the earlier one. A value with a space after its first character is
                        // parenthesised unless already wrapped, e.g. "A B" then "C" gives "(A B)
                        // AND C". A repeat that differs only in case replaces the earlier value.
                        if (dictFilter.TryGetValue(fld, out prevFltrValue) && 0 != string.Compare(fltrValue, prevFltrValue, ignoreCase: true))
                        {
                            if (prevFltrValue.IndexOf(' ') > 0)
                            {
                                if (false == (prevFltrValue.StartsWith("(") && prevFltrValue.EndsWith(")")))
                                    prevFltrValue = "(" + prevFltrValue + ")";
                            }
                            if (fltrValue.IndexOf(' ') > 0)
                            {
                                if (false == (fltrValue.StartsWith("(") && fltrValue.EndsWith(")")))
                                    fltrValue = "(" + fltrValue + ")";
                            }
                            fltrValue = prevFltrValue + " AND " + fltrValue;
                        }
                        dictFilter[fld] = fltrValue;
                    }
                }

                foreach (var kvp in dictFilter)
                {
                    // Output keys are lower-cased, while GetFilterConditions still receives the
                    // mapped field name in its original case.
                    dictExtSrchFilter[kvp.Key.ToLower()] = Filter.GetFilterConditions(kvp.Key, kvp.Value);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return new Dictionary<string, Queue<FilterOpEntity>>();
            }
            return dictExtSrchFilter;
        }
        /// <summary>
        /// Builds a SELECT of the given fields over ITEM, restricted to the external search hits
        /// and ending in ORDER BY when OrderBy is set. The builder stays empty when there is no
        /// search result object or no field list.
        /// </summary>
        private StringBuilder GenerateItemKeysSqlFromTextSearchResult(string sFieldList, string sTableAlias)
        {
            StringBuilder sbItemKeysSql = new StringBuilder();
            try
            {
                if (ExternalSearchBookSearchResult != null && !string.IsNullOrEmpty(sFieldList))
                {
                    // An empty alias leaves the bare table name "ITEM ".
                    sbItemKeysSql.Append("SELECT " + sFieldList + " FROM " + ((sTableAlias.Length > 0) ? ("ITEM " + sTableAlias) : ("ITEM ")) + " WHERE ");
                    AppendWhereClauseForBookSearchResult(sbItemKeysSql);
                    if (false == string.IsNullOrEmpty(OrderBy))
                        sbItemKeysSql.Append(" ORDER BY ");
                    sbItemKeysSql.Append(OrderBy);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sbItemKeysSql;
        }

        private StringBuilder GenerateChildRelationSqlFromTextSearchResult(string sFieldList, string sItemTableAlias, string sItemRelTableAlias, string sParentKey, string sChildType, string sRelTypeKey)
        {
            StringBuilder sbItemKeysSql = new StringBuilder();
            try
            {
                if(ExternalSearchBookSearchResult != null && !string.IsNullOrEmpty(sFieldList) && !string.IsNullOrEmpty(sParentKey) && !string.IsNullOrEmpty(sChildType) && !string.IsNullOrEmpty(sRelTypeKey))
                {
                    sbItemKeysSql.Append("SELECT " + sFieldList + " FROM " + ((sItemTableAlias.Length > 0) ? ("ITEM " + sItemTableAlias) : ("ITEM ")));
                    sbItemKeysSql.Append(" ," + ((sItemRelTableAlias.Length > 0) ? ("ITEMREL " + sItemRelTableAlias) : ("ITEMREL ")));
                    sbItemKeysSql.Append(" WHERE ");
                    AppendWhereClauseForBookSearchResult(sbItemKeysSql);

                    string sParentKeyFilterClause = " R.PARENT_KEY = " + m_App.DataConn.SqlEncode(sParentKey);
                    // A pipe-separated value such as "K1|K2" becomes an IN list of each key passed
                    // through SqlEncode, while a single key uses equality. The relation type key
                    // below follows the same rule.
                    if (sParentKey.IndexOf('|') >= 0)
                        sParentKeyFilterClause = " R.PARENT_KEY IN (" + string.Join(",", sParentKey.Split('|').Select(k => m_App.DataConn.SqlEncode(k))) + ")";

                    string sRelTypeFilterClause = " R.RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sRelTypeKey);
                    if (sRelTypeKey.IndexOf('|') >= 0)
                        sRelTypeFilterClause = " R.RELTYPE_KEY IN (" + string.Join(",", sRelTypeKey.Split('|').Select(k => m_App.DataConn.SqlEncode(k))) + ")";

                    sbItemKeysSql.Append(" AND " + sParentKeyFilterClause + "  AND R.CHILD_TYPE=" + m_App.DataConn.SqlEncode(sChildType));
                    sbItemKeysSql.Append(" AND I.ITEM_KEY=R.CHILD_KEY AND " + sRelTypeFilterClause + " AND R.ITEMREL_DELETED IS NULL");
                    if (false == string.IsNullOrEmpty(OrderBy))
                        sbItemKeysSql.Append(" ORDER BY ");
                    sbItemKeysSql.Append(OrderBy);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sbItemKeysSql;
        }

        /// <summary>
        /// Appends the WHERE body for the external search hits; callers check that
        /// ExternalSearchBookSearchResult is not null. With no hits it appends " 1=0 ", so the
        /// statement stays valid and returns no rows.
        /// </summary>
        private void AppendWhereClauseForBookSearchResult(StringBuilder sbItemKeysSql)
        {
            var sItemKeyFilter = string.Empty;
            var searchResult = ExternalSearchBookSearchResult;
            if (searchResult.SearchResult != null && searchResult.SearchResult.Count > 0)
            {
                if (searchResult.SearchResult.Count > 1)
                {
                    var coll = new System.Collections.Specialized.StringCollection();

                    // Oracle accepts at most 1000 expressions in one IN list, so keys are batched
                    // in groups of 1000 there; other providers get one unlimited batch.
                    int maxBatchSize = m_App.DataConn.DbType == DbProvider.ProviderOracle ? 1000 : int.MaxValue;

                    foreach (var item in searchResult.SearchResult)
                        coll.Add(m_App.DataConn.SqlEncode(item.ItemKey));

                    sItemKeyFilter = DornenoGlobal.GetFilterQueryFromKeyBatch(coll, maxBatchSize, "ITEM_KEY", DornenoGlobal.FilterQueryOperator.Sql, "");
                }
                else
                {
                    sItemKeyFilter = "ITEM_KEY = " + m_App.DataConn.SqlEncode(searchResult.SearchResult[0].ItemKey);
                }
                if (!string.IsNullOrEmpty(Filter.NewItemKeyFilterClause))
                {
                    // Rows matching the new-item clause are ORed in, so they are included even
                    // when absent from the hits. The deleted-item clause is then ANDed around the
                    // whole filter, so every row must also satisfy it.
                    sItemKeyFilter = "( " + sItemKeyFilter + " OR " + Filter.NewItemKeyFilterClause + " )";
                }
                string deletedItemKeyFilterClause = Filter.DeletedItemKeyFilterClause;
                if (!string.IsNullOrEmpty(deletedItemKeyFilterClause))
                {
                    sItemKeyFilter = ("( " + sItemKeyFilter + " ) AND ( " + deletedItemKeyFilterClause + " )");
                }

                // The whole key filter, including the new and deleted clauses, is upper-cased
                // before it is appended.
                sbItemKeysSql.Append(sItemKeyFilter.ToUpper());
                if (false == string.IsNullOrEmpty(this.ItemType2))
                {
                    // When ItemType2 is set, the applies-to and archived conditions from
                    // Application.Item are appended exactly as returned, with no AND added here.
                    string sInvalidDateFilter = Application.Item.ItemAppliesToCond(this.ItemType2);
                    if (false == string.IsNullOrEmpty(sInvalidDateFilter))
                    {
                        sbItemKeysSql.Append(sInvalidDateFilter);
                    }
                    string sArchivedFilter = Application.Item.ItemArchivedCond(this.ItemType2);
                    if (false == string.IsNullOrEmpty(sArchivedFilter))
                    {
                        sbItemKeysSql.Append(sArchivedFilter);
                    }
                }
                sbItemKeysSql.Append(" AND ITEM_DELETED IS NULL");
            }
            else
            {
                if (m_App.Config.IsProfiling)
                    Trace.WriteLine("No result found using external search, adding 1=0 in query condition to avoid invalid query exception", "WARNING");

                sbItemKeysSql.Append(" 1=0 ");
            }
        }

        /// <summary>
        /// Returns the comma-separated, SQL-encoded keys of the sub-books named
        /// sExclusiveSubBookName that the user may view, cached per item, name, user and selected
        /// key. With a valid selected folder, the sub-books are those linked to it by
        /// FOLDEXCLDOCBOOK; otherwise they are the direct container children of this item. When a
        /// request is given and the external search engine is on, the request is marked to search
        /// the hierarchy path and receives the folder key and the bare book keys.
        /// </summary>
        public string GetExclusiveHierarchicalSubBookKeys(string sExclusiveSubBookName, string sSelectedExclusiveItemKey, BookSearchRequest bsRequest)
        {
            string sBookKeys = string.Empty;
            try
            {
                if (!String.IsNullOrEmpty(sExclusiveSubBookName))
                {
                    // Adding a check for sSelectedExclusiveItemKey parameter, if the correct folder is not selected , then the clause will result in no documents
                    if (!string.IsNullOrEmpty(sSelectedExclusiveItemKey))
                    {
                        // A selected key that is not a CONTAINER with type2 FOLDER is cleared, so
                        // the lookup falls back to the direct sub-books.
                        if(0 != string.Compare(m_App.Item.GetItemType(sSelectedExclusiveItemKey), "CONTAINER", true) || 0 != string.Compare(m_App.Item.GetItemType2(sSelectedExclusiveItemKey), "FOLDER", true))
                            sSelectedExclusiveItemKey = string.Empty;
                    }
                    string key = string.Format("GEDHBK-{0}-{1}-{2}-{3}", ItemKey, sExclusiveSubBookName, m_App.User.UserName, sSelectedExclusiveItemKey);
                    // A cached empty string counts as a miss, so an empty result is queried again
                    // on the next call.
                    if ((null != m_App.Cache.ExpiringCache) && null != m_App.Cache.ExpiringCache[key])
                    {
                        sBookKeys = m_App.Cache.ExpiringCache[key] as string;
                    }
                    if (string.IsNullOrEmpty(sBookKeys))
                    {
                        DataSet hrelbooksDS = new DataSet();
                        DornenoStringList sBookKeyList = new DornenoStringList(doTrim: false, doSqlEncode: false, chSep: ',');
                        string where = m_App.DataConn.UpperWhenNeeded("TEXT1") + " = " + m_App.DataConn.SqlEncode(sExclusiveSubBookName.ToUpper());
                        string sql;
                        Index indexSearch;
                        if (!string.IsNullOrEmpty(sSelectedExclusiveItemKey))
                        {
                            // search in the exclusive sub-books to get the sub-book keys where the selected folder has access
                            sql = "SELECT ITEM_KEY FROM ITEM, ITEMREL " + "WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(sSelectedExclusiveItemKey) + " AND CHILD_TYPE='CONTAINER' " + "AND RELTYPE_KEY='FOLDEXCLDOCBOOK' AND ITEMREL_DELETED IS NULL " + "AND ITEM_KEY=CHILD_KEY AND ";
                            indexSearch = Index.RELITEMS_ITEMTYPEIDX;
                        }
                        else
                        {
                            // search in the immediate sub-books
                            sql = "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY=" + m_App.DataConn.SqlEncode(ItemKey) + " AND ";
                            indexSearch = Index.ITEMTYPE;
                        }
                        // Both query forms are limited to live CONTAINER items whose TEXT1 matches
                        // the upper-cased name.
                        sql += "ITEMTYPE_KEY='CONTAINER' AND " + where + " AND ITEM_DELETED IS NULL";
                        m_App.DataConn.SqlQuery(sql, hrelbooksDS, "RELITEMS", indexSearch);

                        if (null != hrelbooksDS && 0 < hrelbooksDS.Tables.Count)
                        {
                            DornenoRights rights = null;

                            foreach (DataRow r in hrelbooksDS.Tables[0].Rows)
                            {
                                string sItemKeyEx = DornenoGlobal.ConvertNullAndTrim(r["ITEM_KEY"]);
                                if(!string.IsNullOrEmpty(sItemKeyEx))
                                {
                                    // Each candidate is checked with a new DornenoRights for the
                                    // current user and profile; only books with view rights enter
                                    // the list.
                                    rights = new DornenoRights(m_App, sItemKeyEx, string.Empty, m_App.User.UserName, m_App.User.UserProfileKey);
                                    if (null != rights && rights.MayView)
                                    {
                                        sBookKeyList.AddStringToList(m_App.DataConn.SqlEncode(sItemKeyEx));
                                    }
                                }
                            }
                            sBookKeys = sBookKeyList.ToString();
                            // The result is cached even when empty, but an empty value is never
                            // served from the cache.
                            m_App.Cache.ExpiringCache[key] = sBookKeys;
                        }
                    }
                    if (null != bsRequest && m_App.Config.UseExternalSearchEngine)
                    {
                        bsRequest.SearchInHierarchyPath = true;
                        if (!string.IsNullOrEmpty(sSelectedExclusiveItemKey))
                        {
                            bsRequest.FolderHierarchyPathKey = sSelectedExclusiveItemKey;
                        }
                        if (!string.IsNullOrEmpty(sBookKeys))
                            bsRequest.ExclusiveDocumentBookKeys = sBookKeys.Replace(" ", string.Empty).Replace("'", string.Empty).Split(',').ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sBookKeys;
        }

        /// <summary>
        /// Clears the data set and loads, under table name ITEM, the sub-books of this container,
        /// or the container itself when no hierarchical keys apply. Columns from each book's
        /// BOOKDATA child can be included. Filter, order and row cap are applied in SQL; paging
        /// arguments are passed to SqlQuery only when the limit step did not consume them.
        /// </summary>
        public void SearchSubBooks(int iStartRecord, int iMaxRecords, string sNeededRights)
        {
            StringBuilder sbSql = new StringBuilder();
            string sJoin = string.Empty;

            try
            {
                this.ResetDataSet();

                IGaltaNiaContainer itCont = (IGaltaNiaContainer)this;
                string sColFieldlist = "B.ITEM_KEY, B.IT_SEQUENCE AS BOOKSEQUENCE, B.TEXT1 AS BOOKNAME, B.DEPARTMENT AS BOOKDEPARTMENT";

                bool bIncludeBookData = (null != itCont.MetaDataBook && 0 < itCont.MetaDataBook.ListFields.Count);
                if (bIncludeBookData)
                {
                    sColFieldlist += ", " + itCont.MetaDataBook.SqlFieldList(DornenoProfile.ProfileType.ListFields, "BD", string.Empty);
                }

                sbSql.Append("SELECT ");
                sbSql.Append(sColFieldlist);
                sbSql.Append(" FROM ITEM B");
                // Renaming BD.ITEM_KEY keeps the book data key from clashing with the B.ITEM_KEY
                // column in the result. It runs while the select list is still the only place that
                // column name appears.
                sbSql.Replace("BD.ITEM_KEY", "BD.ITEM_KEY AS BOOKDATAITEMKEY");
                if (bIncludeBookData)
                {
                    sbSql.Append(" LEFT OUTER JOIN ITEMREL R ON B.ITEM_KEY = R.PARENT_KEY AND R.CHILD_TYPE='BOOKDATA'");
                    sbSql.Append(" LEFT OUTER JOIN ITEM BD   ON R.CHILD_KEY = BD.ITEM_KEY");
                    // These delete checks go into the WHERE clause rather than the ON clauses. A
                    // book whose book data relation or item is deleted therefore drops out, while
                    // a book with no book data at all still matches.
                    sJoin += " AND R.ITEMREL_DELETED IS NULL AND BD.ITEM_DELETED IS NULL";
                }

                string sBCon = m_App.DataConn.SqlEncode(Convert.ToString(ItemKey));
                string sFCon = SequenceToItSequence(Filter.GetFilterSQL("BD"));
                string sCon = string.Empty;
                // sort/filter hierarchical subbooks (we can have a restriction even if max hierarchical levels is not visible, so check resctriction!)

                string sBookKeys = GetHierarchicalBookKeys(sNeededRights);

                // An empty key list means no hierarchical restriction, so only this container's
                // own encoded key is queried.
                if (sBookKeys.Length > 0)
                {
                    // sort all books that are shown
                    sBCon = sBookKeys;
                }

                // A comma in the key list, as produced by the hierarchical lookup, switches from
                // equality to an IN list.
                if (0 < sBCon.IndexOf(','))
                {
                    sCon = " B.ITEM_KEY IN (" + sBCon + ") ";
                }
                else
                {
                    sCon = " B.ITEM_KEY = " + sBCon;
                }

                sbSql.Append(" WHERE ");
                sbSql.Append(sCon);
                sbSql.Append(" AND B.ITEMTYPE_KEY='CONTAINER' AND B.ITEM_DELETED IS NULL");

                if (0 < sJoin.Length)
                {
                    sbSql.Append(sJoin);
                }

                // The BD-prefixed filter is appended after adding a leading AND when it lacks one.
                if ((0 < sFCon.Length) && (false == sFCon.StartsWith(" AND ")))
                {
                    sFCon = " AND " + sFCon;
                }
                sbSql.Append(sFCon);


                // No ORDER BY is added when OrderBy is empty. When the corrected clause comes back
                // empty, B.ITEM_KEY is used so the order stays fixed.
                if (0 < OrderBy.Length)
                {
                    string sOrderBy = CorrectOrderByClause(bIncludeBookData ? "BD" : "B", true);
                    if (0 < sOrderBy.Length)
                    {
                        sbSql.Append(" ORDER BY ");
                        sbSql.Append(sOrderBy);
                    }
                    else
                    {
                        sbSql.Append(" ORDER BY B.ITEM_KEY");
                    }
                }

                Index dbIndexHint = Index.ITEM_PRIMARYKEY;
                string sTableAlias = "B";
                // Hints are added for the book table and, with book data, for ITEMREL and BD. For
                // Oracle, the limit step then also inlines the hint named by dbIndexHint for alias
                // B and resets dbIndexHint to NO_INDEX.
                Application.DataConn.AddIndexHint(ref sbSql, "PRIMARY", "B");
                if (bIncludeBookData)
                {
                    Application.DataConn.AddIndexHint(ref sbSql, "ITEMREL_IDX2", "R");
                    Application.DataConn.AddIndexHint(ref sbSql, "PRIMARY", "BD");
                }
                LimitResultsBySql(ref sbSql, ref iStartRecord, ref iMaxRecords, ref dbIndexHint, ref sTableAlias);

                // MySQL's LIMIT sets iStartRecord to -1, meaning the SQL already pages, so the
                // plain query runs; otherwise the start and count go to SqlQuery.
                if (iStartRecord == -1)
                {
                    Application.DataConn.SqlQuery(sbSql.ToString(), m_dsDataSet, "ITEM", dbIndexHint);
                }
                else
                {
                    Application.DataConn.SqlQuery(sbSql.ToString(), m_dsDataSet, "ITEM", iStartRecord, iMaxRecords, dbIndexHint);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }


        // Corrected ORDER BY clause to prevent from errors in Oracle when there is no fieldnames in the clause
        private string CorrectOrderByClause(string sTablePrefix, bool bIncludeBookNameAndSequence)
        {
            // Qualifies each comma-separated part of OrderBy with the table prefix when it names
            // an item field other than SEQUENCE; e.g. prefix "BD" and "TEXT1 DESC" give "BD.TEXT1
            // DESC" when TEXT1 is an item field. Parts already containing a dot pass unchanged.
            // Other names pass without a prefix, except BOOKNAME and BOOKSEQUENCE, which are left
            // out unless bIncludeBookNameAndSequence is true.
            string sOrderFields = string.Empty;
            string[] sRecordArray = null;
            try
            {
                // An empty prefix defaults to I, and a missing trailing dot is appended, so "BD"
                // becomes "BD.".
                if (0 == sTablePrefix.Length)
                {
                    sTablePrefix = "I";
                }
                if(true != sTablePrefix.TrimEnd().EndsWith("."))
                {
                    sTablePrefix += ".";
                }

                sOrderFields = string.Empty;
                if (0 < OrderBy.Length)
                {
                    sRecordArray = OrderBy.Split(new char[] { ',' });
                    for (int i = 0; i < sRecordArray.Length; i++)
                    {
                        if (0 < sOrderFields.Length)
                        {
                            sOrderFields += ",";
                        }
                        if (false == sRecordArray[i].Contains("."))
                        {
                            // Only the first space-separated token decides the case; a direction
                            // such as DESC stays with the rest of the part.
                            string[] FieldNames = sRecordArray[i].Split(' ');
                            if (0 < FieldNames.Length)
                            {
                                if (m_App.Item.IsItemField(FieldNames[0]) && (0 != string.Compare(FieldNames[0], "SEQUENCE", ignoreCase: true)))
                                {
                                    sOrderFields = sOrderFields + sTablePrefix + sRecordArray[i].Trim();
                                }
                                else if (bIncludeBookNameAndSequence || ( 0 != string.Compare(FieldNames[0], "BOOKNAME", ignoreCase: true)
                                        && 0 != string.Compare(FieldNames[0], "BOOKSEQUENCE", ignoreCase: true)))
                                {
                                    sOrderFields += sRecordArray[i].Trim();
                                }
                            }
                        }
                        else
                        {
                            sOrderFields += sRecordArray[i].Trim();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
            return sOrderFields;
        }

        ///<summary>
        /// Get the hierarchical sub books retrieved by the filter.
        /// This function will determine if the filter is relevant to be used for the current item.
        /// In some scenario's a new filter will be used instead of the current (Cookie-in-form example where the hierarchic tree must be determined)
        ///</summary>
        ///<remarks>
        /// This function retrieves only the keys the user may see (right R) !!!
        ///</remarks>
        public string GetHierarchicalBookKeys(string sNeededRight)
        {
            // Returns an empty string, meaning no restriction, unless the book is viewed as a
            // hierarchy (alone or together with flat) and the filter is restrictive or carries an
            // item key filter.
            string sItemKeys = string.Empty;
            string sSelectedItemFromHierarchicalBookKey = DornenoGlobal.ConvertNullAndTrim(DisplayContext["SelectedItemFromHierarchicalBook"]);
            string sOutCaseTypeKeys = string.Empty;
            try
            {
                // check if HierarchyStructure=hierarchy || HierarchyStructure=both
                if(((this.BookProperties & App.BookProperty.ViewBookAsHierarchy) == App.BookProperty.ViewBookAsHierarchy) 
                    || ((this.BookProperties & App.BookProperty.ViewBookBothAsHierarchyAndFlat) == App.BookProperty.ViewBookBothAsHierarchyAndFlat))
                {
                    // Is hierarchical Tree resticted? 
                    if (Filter.HasRestrictiveFilter() || 0 < Filter.ItemKeyFilterSQL.Length)
                    {
                        // When a filter is set, this item itself is the selected hierarchical
                        // sub-book, and the view is both-ways rather than hierarchy only, no keys
                        // are returned.
                        if (Filter.HasFilter() && 0 == string.Compare(((IGaltaNiaContainer)this).HierarchicalSubBookSelected, ItemKey, true)
                            && (this.BookProperties & App.BookProperty.ViewBookAsHierarchy) != App.BookProperty.ViewBookAsHierarchy)
                        {
                            sItemKeys = string.Empty;
                        }
                        // check if hierarchical navigation is done for the current item
                        else if (sSelectedItemFromHierarchicalBookKey.Length > 0)
                        {
                            // Get the keys
                            m_App.Item.ShowRelatedCaseTypes(sSelectedItemFromHierarchicalBookKey, "SubCase,FollowUp", 
                                ref sItemKeys, ref sOutCaseTypeKeys);
                        }
                        else
                        {
                            // The roots only (departments for example), navigation will be done later on
                            string sInItemKey = ItemKey; // Restiction is bound to current item
                            // An empty right defaults to R before the root keys are fetched.
                            if(string.IsNullOrEmpty(sNeededRight))
                                sNeededRight = "R";
                            sItemKeys = this.GetPossibleHierarchicalBookKeys(sInItemKey, sNeededRight);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sItemKeys;
        }

        /// <summary>
        /// Get the book keys to use for lookup of folders, cases or contacts.
        /// </summary>
        private string GetBookKeysForAddressContactLookup()
        {
            // Address-related case lists use the ADDRESS book keys with right R. Form-related
            // lists on a hierarchical book use the hierarchical keys, unless this book is itself
            // the selected sub-book. All other lists use only this book's encoded key.
            string sBookKeys = string.Empty;
            try
            {
                // Check to tell if we want to search for contacts for all sub-departments.
                // This only makes sense if we are searching for address related cases of form cases.
                if (App.BookListTypes.AddressRelatedCases == BookListType)
                {
                    sBookKeys = Application.Item.GetBookKeysForSql("ADDRESS", "R");
                }
                else if (App.BookListTypes.FormRelatedCases == BookListType && ((IGaltaNiaContainer)this).IsHierarchicalBook
                    && 0 != string.Compare(((IGaltaNiaContainer)this).HierarchicalSubBookSelected, ItemKey, true))
                {
                    // form with hierarchical subbooks
                    sBookKeys = this.GetHierarchicalBookKeys("R");
                }
                else
                {
                    sBookKeys = Application.DataConn.SqlEncode(this.ItemKey);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sBookKeys;
        }

        /// <summary>
        /// Calls the string-hint overload with the enum's name. When that overload consumes the
        /// hint, as the Oracle path does by inlining it into the SQL, dbIndexHint becomes NO_INDEX
        /// for the caller's SqlQuery.
        /// </summary>
        private void LimitResultsBySql(ref StringBuilder sbSql, ref int iStartRecord, ref int iMaxRecords, ref Index dbIndexHint, ref string sTableAlias)
        {
            try
            {
                string sIndexHint = dbIndexHint.ToString();
                LimitResultsBySql(ref sbSql, ref iStartRecord, ref iMaxRecords, ref sIndexHint, ref sTableAlias);
                if (0 == sIndexHint.Length && Index.NO_INDEX != dbIndexHint)
                {
                    dbIndexHint = Index.NO_INDEX;
                }
            }
            catch (Exception objException)
            {
                Trace.Write(objException);
            }
        }

        /// <summary>
        /// Adds a provider-specific row cap only when iStartRecord is at least 0 and iMaxRecords is
        /// positive; other values and unlisted providers leave the SQL as is. The cap is start plus
        /// count, e.g. start 20 and max 10 give 30, so SQL Server and Oracle return the first 30
        /// rows and the start offset stays with the caller.
        /// </summary>
        private void LimitResultsBySql(ref StringBuilder sbSql, ref int iStartRecord, ref int iMaxRecords, ref string sIndexHint, ref string sTableAlias)
        {
            try
            {
                if (iStartRecord >= 0 && iMaxRecords > 0)
                {
                    int iMaxNumber = iStartRecord + iMaxRecords;
                    switch (m_App.DataConn.DbType)
                    {
                        case (DbProvider.ProviderMySQL):
                            // MySQL takes the offset and count directly, e.g. LIMIT 20,10, so both
                            // values are set to -1 to tell the caller no further paging is needed.
                            sbSql.Append(" LIMIT ");
                            sbSql.Append(DornenoGlobal.ConvertNumToStr(iStartRecord));
                            sbSql.Append(",");
                            sbSql.Append(DornenoGlobal.ConvertNumToStr(iMaxRecords));
                            iStartRecord = -1;
                            iMaxRecords = -1;
                            break;

                        case (DbProvider.ProviderSQLServer):
                            // COUNT(*) OVER() gives the row count before TOP applies;
                            // ProcessTotalCountResults later reads it from TOTALCNT.
                            if (CountFullDataSetCount)
                                sbSql.Replace("SELECT ", "SELECT TOP " + DornenoGlobal.ConvertNumToStr(iMaxNumber) + " COUNT(*) OVER() TOTALCNT, ");
                            else
                                sbSql.Replace("SELECT ", "SELECT TOP " + DornenoGlobal.ConvertNumToStr(iMaxNumber) + " ");
                            break;

                        case (DbProvider.ProviderOracle):
                            if (CountFullDataSetCount)
                                sbSql.Replace("SELECT ", "SELECT COUNT(*) OVER() TOTALCNT, ");

                            // The hint is inlined before wrapping because the table alias it names
                            // exists only inside the wrapped query. Hint and alias are then
                            // cleared so the caller does not apply them to the outer select.
                            string sOrigQuery = m_App.DataConn.AddIndexHint(sbSql.ToString(), sIndexHint, sTableAlias);
                            sIndexHint = string.Empty;
                            sTableAlias = string.Empty;
                            sbSql.Remove(0, sbSql.Length);
                            // This exact wrapper text is what RewriteUnionQueryUsingSubSelect
                            // searches for.
                            sbSql.Append("SELECT * FROM (");
                            sbSql.Append(sOrigQuery);
                            sbSql.Append(") WHERE ROWNUM <= ");
                            sbSql.Append(DornenoGlobal.ConvertNumToStr(iMaxNumber));
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception objException)
            {
                Trace.Write(objException);
            }
        }

        /// <summary>
        /// Delegates to the full overload with an empty string as its last argument.
        /// </summary>
        public virtual void SetItemFromRel(string sRelItemType, string sItemRelType, bool bRelItemIsChild, int iStartRecord, 
            int iMaxRecords, GaltaNia.GaltaNia.ItemIncludeDeletedRecords idrIncludeDeleted)
        {
            SetItemFromRel(sRelItemType, sItemRelType, bRelItemIsChild, iStartRecord, iMaxRecords, idrIncludeDeleted, string.Empty);
        }

        /// <summary>
        /// Delegates with the needed right R.
        /// </summary>
        public string GetPossibleHierachicalBookKeys(string sParentKey)
        {
            return GetPossibleHierarchicalBookKeys(sParentKey, "R");
        }

        [Obsolete("GetPossibleHierachicalBookKeys with a bHierarchicalSubBook parameter is obsolete, use the overload without a bHierarchicalSubBook parameter instead")]
        public string GetPossibleHierachicalBookKeys(string sParentKey, bool bHierarchicalSubBook)
        {
            // bHierarchicalSubBook is ignored; the call is identical to the one-argument overload.
            return GetPossibleHierarchicalBookKeys(sParentKey, "R");
        }

        /// <summary>
        /// Returns the comma-separated encoded keys of the hierarchical books usable with
        /// sNeededRights. Sub-book keys are looked up only when a filter or item key filter is set,
        /// and this book's own key may then be appended under the rules below, so an unfiltered
        /// call yields at most this book's key.
        /// </summary>
        public string GetPossibleHierarchicalBookKeys(string sParentKey, string sNeededRights)
        {
            string sKeys = string.Empty;
            try
            {
                bool bIsFiltered = (Filter.HasFilter() || 0 < Filter.ItemKeyFilterSQL.Length);
                string sMetadataSubBook = DornenoGlobal.ConvertNullAndTrim(DisplayContext["SelectedExclusiveItemKey"]);
                if (bIsFiltered)
                {
                    sKeys = Application.Item.GetPossibleHierachicalBookKeys(sParentKey, string.Empty, ItemKey, sNeededRights, sMetadataSubBook);
                }

                bool bIsExclusiveDocumentBook = this is IGaltaNiaContainer && ((IGaltaNiaContainer)this).IsExclusiveDocumentBook;
                bool bIsExclusiveDocumentUnderFolder = bIsExclusiveDocumentBook && (Application.Item.GetItemType2(sMetadataSubBook) == "FOLDER");
                bool bIsExclusiveRootBook = bIsExclusiveDocumentBook && (0 == string.Compare(((IGaltaNiaContainer)this).HierarchicalRootBookKey, ItemKey));
                bool bJoinNowCase = false;
                // special case: add this book, because it is not in the sKeys (only the subbooks are in it)
                // skip the addition in scenario, where this book is already part of the GetPossibleHierarchicalBookKeys() function's output rows
                if (DornenoApp.Config.IsJoinNow)
                {
                    // In JoinNow mode, the own key is added only for a supervisor, or when the
                    // needed right is C and the book grants edit, or when it is A and the book
                    // grants add. Outside JoinNow, it is added only when not already in the list.
                    if (m_App.User.CurrentJoinNowAppMode == JoinNowAppMode.Supervisor)
                    {
                        bJoinNowCase = true;
                    }
                    else if (this.Rights.MayEdit && 0 == string.Compare(sNeededRights, "C", true))
                    {
                        bJoinNowCase = true;
                    }
                    else if (this.Rights.MayAdd && 0 == string.Compare(sNeededRights, "A", true))
                    {
                        bJoinNowCase = true;
                    }
                }
                // The own key is skipped for an exclusive document book whose selected metadata
                // sub-book has type2 FOLDER, unless this is the hierarchical root book. It is also
                // skipped whenever a metadata sub-book is selected.
                if (!bIsExclusiveDocumentUnderFolder || bIsExclusiveRootBook)
                {
                    if ((sKeys.IndexOf(ItemKey) < 0 && !DornenoApp.Config.IsJoinNow) || bJoinNowCase)
                    {
                        if (string.IsNullOrEmpty(sMetadataSubBook))
                        {
                            if (sKeys.Length > 0)
                            {
                                sKeys += ",";
                            }

                            sKeys += m_App.DataConn.SqlEncode(ItemKey);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sKeys;
        }

        /// <summary>
        /// Stores both arguments for RelItemType and FirstLinkedItemKey, then looks for the profile
        /// of the linked items. It tries the form's linked profile for the related item type first,
        /// then the parent profile of the first linked item, then the application's default profile
        /// for that item. Returns an empty string when the form has none and no first linked key is
        /// given.
        /// </summary>
        public string SetLinkedProfile(string sRelItemType, string sFirstLinkedItemKey)
        {
            string sLinkedItemProfileKey = string.Empty;
            // save param values in private variables
            m_sRelItemType = sRelItemType;
            m_sFirstLinkedItemKey = sFirstLinkedItemKey;

            // try to get a profile from a parent profile (which is linked in the form)
            int iProfileIndex = DornenoProfile.LinkedProfileItemTypeIndex(sRelItemType);
            if (iProfileIndex >= 0)
            {
                string sParentProfileKey = this.ItemParentProfileKey;
                // A negative index skips the form lookup entirely, leaving the fallback to the
                // first linked item.
                sLinkedItemProfileKey = this.FormFields.GetLinkedProfileKey((DornenoProfile.LinkedProfileItemType)iProfileIndex);
            }

            // if not found, try to determine a profile from the relationship itemkeys
            if (null == sLinkedItemProfileKey)
            {
                sLinkedItemProfileKey = string.Empty;
            }
            if (0 == sLinkedItemProfileKey.Length && null != sFirstLinkedItemKey && 0 < sFirstLinkedItemKey.Length)
            {
                IGaltaNia itLinkedItem = GaltaNia.GaltaNia.GetItemFromKey(sFirstLinkedItemKey, this.Application, sRelItemType);
                // The linked item receives this item's display context before its parent profile
                // is read.
                itLinkedItem.DisplayContext.CopyFrom(this.DisplayContext);
                sLinkedItemProfileKey = itLinkedItem.ItemParentProfileKey;

                // if there is no Profile at Db (ByDefault) all items have a parent profile
                // case: document has a profile by default for example.
                if (0 == sLinkedItemProfileKey.Length)
                {
                    sLinkedItemProfileKey = this.Application.Item.DefaultProfile(itLinkedItem);
                }
            }

            return sLinkedItemProfileKey;
        }

        protected string RelItemType
        {
            get
            {
                // Lazily turns a null field into an empty string, so the property never returns
                // null.
                if (m_sRelItemType == null)
                {
                    m_sRelItemType = string.Empty;
                }
                return m_sRelItemType;
            }
        }

        public string FirstLinkedItemKey
        {
            get
            {
                // Follows the same null-to-empty rule as RelItemType; the field is set by
                // SetLinkedProfile.
                if (null == m_sFirstLinkedItemKey)
                {
                    m_sFirstLinkedItemKey = string.Empty;
                }
                return m_sFirstLinkedItemKey;
            }
        }
        /// <summary>
        /// Uses DataTable.Select on the first table, so the data set must hold a table with an
        /// ITEM_KEY column; the key passes through SqlEncode to form the filter literal.
        /// </summary>
        public bool ItemKeyExistsInDataset(string sItemKey)
        {
            return (0 != m_dsDataSet.Tables[0].Select("ITEM_KEY=" + m_App.DataConn.SqlEncode(sItemKey)).Length);
        }

        /// <summary>
        /// sFilter is a DataTable.Select expression over the first table's columns, not SQL.
        /// </summary>
        public bool ItemExistsInDataset(string sFilter)
        {
            return (0 != m_dsDataSet.Tables[0].Select(sFilter).Length);
        }

        /// <summary>
        /// Returns the ITEM_KEY of the first matching row, or an empty string when no row matches.
        /// </summary>
        public string ItemKeyInDataset(string sFilter)
        {
            DataRow[] r = m_dsDataSet.Tables[0].Select(sFilter);
            if (0 < r.Length)
                return r[0]["ITEM_KEY"].ToString();
            return "";
        }
    }
}

/*
 * Builds and runs SQL queries on the ITEMREL relation table to find the keys of items related to
 * the current item, identified by ItemKey. GetRelItemKeys assembles one SELECT from flags in a
 * cloned parameter object, optionally joining ITEM rows, a container row, an extension item or
 * role rows. It then turns each result row into a pipe-joined key, drops repeats of the previous
 * key, and can sort and truncate the list. PrimaryRelatedItems and ExclusiveChildren return keys
 * as SQL list text; ExclusiveChildren runs one extra count query per child to look for other live
 * parents. The CopyLinkFields overloads fill in default arguments and pass them on to a
 * five-argument overload.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Collections.Generic;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// Returns the related keys, or null when no row matches or an exception is thrown. When
        /// bIsParent is true, the current item is the parent and child keys are selected; otherwise
        /// parent keys are selected. Each key may carry extra pipe-separated parts, depending on
        /// the parameters.
        /// </summary>
        public string[] GetRelItemKeys(string sRelItemType, string sRelType, bool bIsParent, GetRelItemKeysParameters oParameters)
        {
            try
            {
                // OrderBy is rewritten further down, by the extension prefix, the alias
                // qualification and the I.ITEM_KEY default. The clone keeps those edits away from
                // the caller's object.
                if (oParameters != null)
                {
                    //clone because add part of code while reference
                    oParameters = oParameters.Clone();
                }

                bool bIncludeItemTableInQuery = false;
                // Set only in the role branch below. It makes the WHERE clause accept rows whose
                // role matches RoleKey or that have no role row.
                bool bIncludeRoleExtension = false;
                // If IsNumeric accepts the filter, it is matched against SUBJECT1 or IT_SEQUENCE.
                // Any other non-empty filter is matched against SUBJECT1 or the TEXT1 of a joined
                // container item B.
                bool bFilterOnBookName = oParameters != null && !string.IsNullOrEmpty(oParameters.BookNameOrSubjectFilter);
                bool bFilterOnNumericSubject = bFilterOnBookName && DornenoGlobal.IsNumeric(oParameters.BookNameOrSubjectFilter);



                // The related key must be the first selected column, because the row loop reads it
                // by position as column 0.
                string sqlQuery = "SELECT ";
                if (bIsParent)
                {
                    sqlQuery += "R.CHILD_KEY";
                }
                else
                {
                    sqlQuery += "R.PARENT_KEY";
                }

                // IT_PARENT_KEY serves both the parent suffix and the book-name lookup, so it is
                // selected when either option is set.
                if (oParameters != null && (oParameters.IncludeItemParent || oParameters.IncludeBookNameAndSequence))
                {
                    sqlQuery += ", I.IT_PARENT_KEY";
                }

                if (oParameters != null && oParameters.IncludeBookNameAndSequence)
                {
                    sqlQuery += ", I.IT_SEQUENCE";
                }

                // The selected ITEMREL_EXTENSION_KEY is appended to each key in the row loop.
                if (oParameters != null && oParameters.IncludeItemRelExtensionKey)
                {
                    sqlQuery += ", R.ITEMREL_EXTENSION_KEY";
                }

                // The three branches each write the FROM clause, so only one can apply. When an
                // extension order field is set, it wins over the role filter. This branch
                // left-joins the relation's extension item S, puts S.field before any caller
                // ordering, and selects ITEMREL_KEY, which the row loop appends to every key.
                if (oParameters != null && this.OrderByItemRelExtensionField != null && this.OrderByItemRelExtensionField.Length > 0)
                {
                    sqlQuery += ", R.ITEMREL_KEY FROM ITEMREL R LEFT OUTER JOIN ITEM S ON R.ITEMREL_EXTENSION_KEY = S.ITEM_KEY AND S.ITEM_DELETED IS NULL ";
                    if (oParameters.OrderBy != null && oParameters.OrderBy.Length > 0)
                    {
                        oParameters.OrderBy = "S." + this.OrderByItemRelExtensionField + ", " + oParameters.OrderBy;
                    }
                    else
                    {
                        oParameters.OrderBy = "S." + this.OrderByItemRelExtensionField;
                    }
                }
                else if (oParameters != null && oParameters.RoleKey.Length > 0 && Application.Item.IsValidItemTypeForRole(sRelItemType) && string.Compare(oParameters.RoleKey, "ALL", true) != 0)
                {
                    sqlQuery += ", ROLE.PARENT_KEY AS ROLE_KEY FROM ITEMREL R LEFT OUTER JOIN ITEMREL ROLE ON R.ITEMREL_EXTENSION_KEY = ROLE.CHILD_KEY AND ROLE.PARENT_TYPE = 'ROLE' AND ROLE.CHILD_TYPE = 'ITEMREL_EXTENSION' AND ROLE.ITEMREL_DELETED IS NULL ";
                    bIncludeRoleExtension = true;
                }
                else
                {
                    sqlQuery += " FROM ITEMREL R ";
                }

                // A bare item field name gets a table alias: names starting with SEQUENCE get R.,
                // all others get I. For example, if IsItemField accepts "SUBJECT1", it becomes
                // "I.SUBJECT1". Orders that already contain a dot, such as the S. prefix added
                // above, are left alone.
                if (oParameters != null && oParameters.OrderBy != null && oParameters.OrderBy.Length > 0 && oParameters.OrderBy.IndexOf('.') < 0 && m_App.Item.IsItemField(oParameters.OrderBy))
                {
                    oParameters.OrderBy = (oParameters.OrderBy.StartsWith("SEQUENCE") ? "R." : "I.") + oParameters.OrderBy;
                }

                if (oParameters != null && ((oParameters.ItemFilterCondition != null && oParameters.ItemFilterCondition.Length > 0) || (oParameters.OrderBy!=null && oParameters.OrderBy.IndexOf("I.")>=0) || (oParameters.IncludeItemParent || oParameters.IncludeBookNameAndSequence || oParameters.ApplyStandardFilterConditions)))
                {
                    sqlQuery += ", ITEM I ";
                    // The container item B is only needed for a text book filter, since a numeric
                    // filter compares against IT_SEQUENCE.
                    if (bFilterOnBookName && !bFilterOnNumericSubject)
                    {
                        sqlQuery += ", ITEM B ";
                    }
                    bIncludeItemTableInQuery = true;
                }

                sqlQuery += "WHERE ";

                // The current item's key is matched against the parent or the child column,
                // depending on direction.
                if (bIsParent)
                {
                    sqlQuery = sqlQuery + "R.PARENT_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey);
                    sqlQuery = sqlQuery + " AND R.CHILD_TYPE = " + this.Application.DataConn.SqlEncode(sRelItemType);
                    // FilterKeys is appended directly after the column name, so it must carry its
                    // own operator, such as an IN list.
                    if (oParameters != null && oParameters.FilterKeys != null && oParameters.FilterKeys.Length > 0)
                    {
                        sqlQuery = sqlQuery + " AND R.CHILD_KEY" + oParameters.FilterKeys;
                    }
                }
                else if (string.Compare(sRelItemType, "USRINFO") == 0 && sRelType.StartsWith("CHECKOUT"))
                {
                    sqlQuery = sqlQuery + "R.CHILD_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey) + " AND R.PARENT_TYPE IN ('USRINFO','USERINFO')";
                }
                else
                {
                    sqlQuery = sqlQuery + "R.CHILD_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey);
                    sqlQuery = sqlQuery + " AND R.PARENT_TYPE = " + this.Application.DataConn.SqlEncode(sRelItemType);
                    if (oParameters != null && oParameters.FilterKeys != null && oParameters.FilterKeys.Length > 0)
                    {
                        sqlQuery = sqlQuery + " AND R.PARENT_KEY" + oParameters.FilterKeys;
                    }
                }

                // The index hint follows the key column used in the WHERE clause.
                Dorneno.DornenoApp.Db.Index sqlQueryIndex;
                if (bIsParent)
                {
                    sqlQueryIndex = Dorneno.DornenoApp.Db.Index.ITEMREL_ParentKey;
                }
                else
                {
                    sqlQueryIndex = Dorneno.DornenoApp.Db.Index.ITEMREL_ChildKey;
                }

                // A relation type holding a pipe after its first character becomes an IN list. For
                // example, "LINK|REF|" is trimmed to "LINK|REF", split into two parts, and each
                // part passes through SqlEncode. A value with no pipe, or whose only pipe is the
                // first character, is compared with equality.
                if (sRelType != null && sRelType.Length > 0)
                {
                    if (sRelType.IndexOf('|') > 0)
                    {
                        sRelType = sRelType.Trim(new char[] { '|' });
                        sqlQuery += " AND R.RELTYPE_KEY IN (";
                        string[] sArrSqlInRelTypes = sRelType.Split(new char[] { '|' });
                        for (int i = 0; i < sArrSqlInRelTypes.Length; i++)
                        {
                            if (i > 0)
                            {
                                sqlQuery += ", ";
                            }
                            sqlQuery += this.Application.DataConn.SqlEncode(sArrSqlInRelTypes[i]);
                        }
                        sqlQuery += ")";
                    }
                    else
                    {
                        sqlQuery = sqlQuery + " AND R.RELTYPE_KEY = " + this.Application.DataConn.SqlEncode(sRelType);
                    }
                }

                // With no parameters, only live relations are returned. Deleted returns only
                // deleted relations. DeletedAtCheckinInclusive keys off the item's own deletion
                // time. The default branch keeps live relations and, when ITEM is joined, live
                // items.
                if (oParameters == null)
                {
                    sqlQuery = sqlQuery + " AND R.ITEMREL_DELETED IS NULL";
                }
                else
                {
                    switch (oParameters.IncludeRecords)
                    {
                        case GaltaNia.GaltaNia.ItemRelIncludeRecords.Deleted:
                            {
                                sqlQuery += " AND R.ITEMREL_DELETED IS NOT NULL";
                                break;
                            }
                        case GaltaNia.GaltaNia.ItemRelIncludeRecords.DeletedAtCheckinInclusive:
                            {
                                DateTime dtDeleteAt = DornenoGlobal.ConvertNullToDate(this.ItemDataRow["ITEM_DELETED"]);
                                // If the item's ITEM_DELETED converts to DateTime.MinValue, no
                                // deletion condition is added, so live and deleted relations are
                                // both returned.
                                if (DateTime.Compare(dtDeleteAt, DateTime.MinValue) != 0)
                                {
                                    // The 10-second margin catches relations deleted just before
                                    // the item. For example, an item deleted at 12:00:30 keeps
                                    // relations deleted at 12:00:20 or later.
                                    sqlQuery = sqlQuery + " AND R.ITEMREL_DELETED >= " + this.Application.DataConn.SqlEncode(dtDeleteAt.AddSeconds(-10));
                                }
                                break;
                            }
                        default:
                            {
                                sqlQuery += " AND R.ITEMREL_DELETED IS NULL";
                                if (bIncludeItemTableInQuery)
                                {
                                    sqlQuery += " AND I.ITEM_DELETED IS NULL";
                                }

                                break;
                            }
                    }
                }

                if (bIncludeItemTableInQuery)
                {
                    if (bIsParent)
                    {
                        sqlQuery += " AND R.CHILD_KEY = I.ITEM_KEY";
                    }
                    else
                    {
                        sqlQuery += " AND R.PARENT_KEY = I.ITEM_KEY";
                    }

                    // B is the container that holds the item, reached through the item's
                    // IT_PARENT_KEY.
                    if (bFilterOnBookName && !bFilterOnNumericSubject)
                    {
                        sqlQuery += " AND I.IT_PARENT_KEY = B.ITEM_KEY AND B.ITEMTYPE_KEY = 'CONTAINER'";
                    }

                    // The item table is only joined when parameters exist, so this assignment
                    // always has an object to write to.
                    if (oParameters == null || oParameters.OrderBy == null || oParameters.OrderBy.Length == 0)
                    {
                        oParameters.OrderBy = "I.ITEM_KEY";
                    }
                }

                // ItemFilterCondition is raw SQL. Text that starts with "AND" after trimming (the
                // check is case-sensitive) is appended as-is; anything else is wrapped in AND (
                // ... ).
                if (oParameters != null && oParameters.ItemFilterCondition != null && oParameters.ItemFilterCondition.Length > 0)
                {
                    if (oParameters != null && oParameters.ItemFilterCondition.Trim().StartsWith("AND"))
                    {
                        sqlQuery = sqlQuery + " " + oParameters.ItemFilterCondition;
                    }
                    else
                    {
                        sqlQuery = sqlQuery + " AND (" + oParameters.ItemFilterCondition + ")";
                    }
                }

                // The filter is upper-cased and placed inside a '%...%' LIKE pattern.
                // UpperWhenNeeded wraps the column, so the match ignores case. For example, "ab"
                // is searched as '%AB%'.
                if (bFilterOnBookName)
                {
                    if (bFilterOnNumericSubject)
                    {
                        sqlQuery = sqlQuery + " AND (" + m_App.DataConn.UpperWhenNeeded("I.SUBJECT1") + " LIKE '%" + m_App.DataConn.SqlEncode(oParameters.BookNameOrSubjectFilter.ToUpper(), false) + "%' OR I.IT_SEQUENCE = " + m_App.DataConn.SqlEncode(oParameters.BookNameOrSubjectFilter, false) + ")";
                    }
                    else
                    {
                        sqlQuery = sqlQuery + " AND (" + m_App.DataConn.UpperWhenNeeded("I.SUBJECT1") + " LIKE '%" + m_App.DataConn.SqlEncode(oParameters.BookNameOrSubjectFilter.ToUpper(), false) + "%' OR " + m_App.DataConn.UpperWhenNeeded("B.TEXT1") + " LIKE '%" + m_App.DataConn.SqlEncode(oParameters.BookNameOrSubjectFilter.ToUpper(), false) + "%')";
                    }
                }

                // These standard conditions use alias I. The archived condition is skipped when
                // the caller's filter already mentions ARCHIVED.
                if (oParameters != null)
                {
                    if (oParameters.IncludeItemParent || oParameters.ApplyStandardFilterConditions)
                    {
                        sqlQuery += Application.Item.ItemAppliesToCond(sRelItemType, "I");
                        if (oParameters.ItemFilterCondition == null || oParameters.ItemFilterCondition.IndexOf("ARCHIVED") < 0)
                        {
                            sqlQuery += Application.Item.ItemArchivedCond(sRelItemType, "I");
                        }
                    }
                }

                if (bIncludeRoleExtension)
                {
                    sqlQuery = sqlQuery + " AND (ROLE.PARENT_KEY=" + this.Application.DataConn.SqlEncode(oParameters.RoleKey) + " OR ROLE.PARENT_KEY IS NULL) ";
                }

                // Without an explicit or derived OrderBy, rows are ordered by the selected related
                // key.
                if (oParameters != null && oParameters.OrderBy != null && oParameters.OrderBy.Length > 0)
                {
                    sqlQuery = sqlQuery + " ORDER BY " + oParameters.OrderBy;
                }
                else if (bIsParent)
                {
                    sqlQuery += " ORDER BY R.CHILD_KEY";
                }
                else
                {
                    sqlQuery += " ORDER BY R.PARENT_KEY";
                }

                DataSet ds = new DataSet("RELITEMS");
                // Runs the query with the chosen index hint and table alias R into the ITEMREL
                // table of the data set.
                Application.DataConn.SqlQuery(ds, "ITEMREL", new SqlCommandParam()
                {
                    Sql = sqlQuery,
                    IndexHint = sqlQueryIndex,
                    TableAlias = "R",
                    AddStatementToCache = true
                });
                DataTable dt = ds.Tables["ITEMREL"];
                // No table, or no rows, falls through to the null return.
                if (ds.Tables.Count > 0 && dt != null && dt.Rows.Count > 0)
                {
                    List<string> keys = new List<string>(dt.Rows.Count);
                    string previousKey = string.Empty;
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // Any suffixes are built in a fixed order: book prefix, parent key,
                        // ITEMREL_KEY, extension key. For example, IncludeItemParent plus
                        // IncludeItemRelExtensionKey gives "K1|P1|E1".
                        string rowKey = DornenoGlobal.ConvertNullAndTrim(dt.Rows[i][0]);

                        if (oParameters != null)
                        {
                            if (oParameters.IncludeBookNameAndSequence)
                            {
                                // Produces "BookName|Sequence|Key", where the book name is looked
                                // up from the item's parent key, for example "Manual|3|K1".
                                rowKey = String.Format("{0}|{1}|{2}", m_App.Item.BookName(DornenoGlobal.ConvertNullAndTrim(dt.Rows[i]["IT_PARENT_KEY"])), DornenoGlobal.ConvertNullToInt32(dt.Rows[i]["IT_SEQUENCE"]), rowKey);
                            }

                            if (oParameters.IncludeItemParent)
                            {
                                rowKey = string.Format("{0}|{1}", rowKey, DornenoGlobal.ConvertNullAndTrim(dt.Rows[i]["IT_PARENT_KEY"]));
                            }

                            if (this.OrderByItemRelExtensionField != null && this.OrderByItemRelExtensionField.Length > 0)
                            {
                                rowKey = string.Format("{0}|{1}", rowKey, DornenoGlobal.ConvertNullAndTrim(dt.Rows[i]["ITEMREL_KEY"]));
                            }

                            if (oParameters.IncludeItemRelExtensionKey)
                            {
                                rowKey = string.Format("{0}|{1}", rowKey, DornenoGlobal.ConvertNullAndTrim(dt.Rows[i]["ITEMREL_EXTENSION_KEY"]));
                            }
                        }

                        // The comparison ignores case and looks only at the key just added.
                        // Repeats that are separated by other rows in the query order remain in
                        // the list.
                        if (String.Compare(rowKey, previousKey, true) != 0)
                        {
                            previousKey = rowKey;
                            keys.Add(rowKey);
                        }
                    }
                    if (oParameters != null && oParameters.IncludeBookNameAndSequence)
                    {
                        // only sort on this fields if in the displaycontext there is no explicit
                        // instruction to not change the order.
                        if (((System.Collections.IDictionary)DisplayContext)["RelDocOrder"] == null)
                            keys.Sort();
                    }

                    // Truncation happens after duplicate removal and sorting. For example, 10 keys
                    // with MaxKeys 3 leave the first 3, since RemoveRange(3, 7) drops the rest.
                    if (oParameters != null && oParameters.MaxKeys > 0 && oParameters.MaxKeys < keys.Count)
                    {
                        keys.RemoveRange(oParameters.MaxKeys, keys.Count - oParameters.MaxKeys);
                    }

                    return keys.ToArray();
                }
            }
            catch (Exception e)
            {
                // Errors are written to the trace and swallowed, so callers see the same null as
                // an empty result.
                Trace.WriteLine(e);
            }

            return null;
        }

        /// <summary>
        /// Returns this item's distinct live children flagged PRIMARY_REL='1' as text such as
        /// ('A','B'). It returns an empty string when the item does not exist or has no such
        /// children. An empty sItemType accepts every child type.
        /// </summary>
        public string PrimaryRelatedItems(string sItemType)
        {
            if (!this.Exists) return "";
            string sql;
            DataSet ds = new DataSet("CHILDREN");

            sql = "SELECT DISTINCT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY=" + m_App.DataConn.SqlEncode(this.ItemKey) + " AND PRIMARY_REL='1' AND ITEMREL_DELETED IS NULL";
            if (sItemType.Length > 0)
            {
                sql += " AND CHILD_TYPE=" + m_App.DataConn.SqlEncode(sItemType);
            }
            Application.DataConn.SqlQuery(sql, ds, "ITEMREL", Dorneno.DornenoApp.Db.Index.ITEMREL_ParentKey);
            string result = string.Empty;
            for (int i = 0; i < ds.Tables["ITEMREL"].Rows.Count; i++)
            {
                // Two keys A and B build "('A", then "','B", and the closing step gives
                // "('A','B')". The keys are wrapped in quotes without passing through SqlEncode.
                if (result.Length > 0)
                {
                    result += "','";
                }
                else
                {
                    result += "('";
                }
                result += DornenoGlobal.ConvertNullAndTrim(ds.Tables["ITEMREL"].Rows[i]["CHILD_KEY"]);
            }

            // The closing "')" is added only after at least one key, so no result stays an empty
            // string.
            if (result.Length > 0)
            {
                result += "')";
            }

            return result;
        }

        public string ExclusiveChildren(string sChildType)
        {
            // Defaults to no relation-type restriction.
            return ExclusiveChildren(sChildType, string.Empty);
        }

        public string ExclusiveChildren(string sChildType, string sRelType)
        {
            // Defaults to no item filter and no ordering.
            return ExclusiveChildren(sChildType, sRelType, string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns a comma-separated list of SqlEncoded child keys of type sChildType that belong
        /// to this item alone. It returns an empty string when the item does not exist. If an
        /// exception occurs, it is traced and the list built so far is returned.
        /// </summary>
        public string ExclusiveChildren(string sChildType, string sRelType, string sItemFilterCondition, string sOrderBy)
        {
            string sql;

            string sInList = string.Empty;

            try
            {
                int i;
                string sChild;
                DataSet ds;
                StringBuilder sb = new StringBuilder();

                if (this.Exists == false)
                {
                    return "";
                }

                sb.Append("SELECT R.CHILD_KEY FROM ITEMREL R");
                if (sItemFilterCondition.Length > 0)
                {
                    sb.Append(" , ITEM I ");
                }
                sb.Append(" WHERE R.PARENT_KEY=" + m_App.DataConn.SqlEncode(this.ItemKey) + " AND R.CHILD_TYPE=" + m_App.DataConn.SqlEncode(sChildType) + " AND R.ITEMREL_DELETED IS NULL");
                if (sRelType.Length > 0)
                {
                    sb.Append(" AND R.RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sRelType));
                }

                if (sItemFilterCondition.Length > 0)
                {
                    sb.Append(" AND R.CHILD_KEY = I.ITEM_KEY");

                    if (sItemFilterCondition.Trim().StartsWith("AND"))
                    {
                        sb.Append(" " + sItemFilterCondition);
                    }
                    else
                    {
                        sb.Append(" AND (" + sItemFilterCondition + ")");
                    }
                }

                if (sOrderBy.Length > 0)
                {
                    sb.Append(" ORDER BY " + sOrderBy);
                }

                ds = new DataSet();
                Application.DataConn.SqlQuery(sb.ToString(), ds, "ITEMREL", Dorneno.DornenoApp.Db.Index.ITEMREL_ParentKey, "R");

                sInList = string.Empty;

                // Parent types that count as competing owners: this item's own type plus each
                // entry of InheritFolderItemTypes, each SqlEncoded and joined with commas.
                string itemtypelist = m_App.DataConn.SqlEncode(this.ItemType);
                foreach (string s in Application.Config.InheritFolderItemTypes.Split('|'))
                {
                    DornenoGlobal.AddStringToList(ref itemtypelist, m_App.DataConn.SqlEncode(s), ",");
                }


                bool bExclusive = false;
                for (i = 0; i < ds.Tables["ITEMREL"].Rows.Count; i++)
                {
                    bExclusive = false;
                    sChild = DornenoGlobal.ConvertNullAndTrim(ds.Tables["ITEMREL"].Rows[i]["CHILD_KEY"]);

                    // A document under a folder counts as exclusive when its cached item reports
                    // IsExclusiveDocumentItem; no count query is run for it.
                    if (String.Compare(sChildType, "DOCUMENT", true) == 0 && String.Compare(this.ItemType, "FOLDER", true) == 0 && (GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sChild, Application, "DOCUMENT") as IGaltaNiaDocument).IsExclusiveDocumentItem)
                        bExclusive = true;

                    // When the UNDONEWITEM flag in DisplayContext is true, no count query runs.
                    // Only children already found exclusive by the document rule are listed.
                    bool bUndoneWitem = DornenoGlobal.ConvertNullToBool(((System.Collections.IDictionary)DisplayContext)["UNDONEWITEM"]);

                    if (!bExclusive && !bUndoneWitem)
                    {
                        // Counts live, non-archived parent items of the listed types other than
                        // this item. A count of zero makes the child exclusive. For example, a
                        // child also linked to another live folder gives a count of 1 and is left
                        // out.
                        sql = "SELECT COUNT(*) AS CNT FROM ITEMREL INNER JOIN ITEM ON ITEMREL.PARENT_KEY = ITEM.ITEM_KEY WHERE CHILD_KEY=" + m_App.DataConn.SqlEncode(sChild) + " AND PARENT_TYPE IN (" +
                         itemtypelist + ") AND PARENT_KEY <> " + m_App.DataConn.SqlEncode(this.ItemKey) + " AND ITEMREL_DELETED IS NULL" + m_App.Item.ItemArchivedCond(string.Empty, "ITEM") + " AND ITEM.ITEM_DELETED IS NULL";
                        if (Application.DataConn.SqlFirstNum(sql, Dorneno.DornenoApp.Db.Index.ITEMREL_ChildKey) == 0)
                        {
                            bExclusive = true;
                        }
                    }

                    if (bExclusive)
                    {
                        if (sInList.Length > 0)
                        {
                            sInList += ",";
                        }
                        sInList += m_App.DataConn.SqlEncode(sChild);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return sInList;
        }

        /// <summary>
        /// Public entry point. Each overload below supplies one more default, ending with a new
        /// RelTypeInfo and a null last argument for the five-argument overload.
        /// </summary>
        public void CopyLinkFields(string sRelItemKey)
        {
            CopyLinkFields(sRelItemKey, false);
        }

        /// <summary>
        /// Passes false for bForceCopyLinkFields.
        /// </summary>
        private void CopyLinkFields(string sRelItemKey, bool bRecursiveCallByContact)
        {
            CopyLinkFields(sRelItemKey, bRecursiveCallByContact, false);
        }

        private void CopyLinkFields(string sRelItemKey, bool bRecursiveCallByContact, bool bForceCopyLinkFields)
        {
            CopyLinkFields(sRelItemKey, bRecursiveCallByContact, bForceCopyLinkFields, new GaltaNia.GaltaNia.RelTypeInfo());
        }

        private void CopyLinkFields(string sRelItemKey, bool bRecursiveCallByContact, bool bForceCopyLinkFields, GaltaNia.GaltaNia.RelTypeInfo rti)
        {
            CopyLinkFields(sRelItemKey, bRecursiveCallByContact, bForceCopyLinkFields, rti, null);
        }
    }
}

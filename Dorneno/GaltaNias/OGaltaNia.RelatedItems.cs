/*
 * Keeps an item's links in the ITEMREL table consistent and reads them back for display. It
 * removes clashing links for addresses and contacts, renumbers child sequences, moves links from
 * another item onto this one, and lists related documents and relation types for tabs. Most
 * methods build SQL from SqlEncode'd values, read rows into a DataSet with DataConn.SqlQuery, then
 * act on each row, either by calling UnlinkItemByKey on items from the expiring cache or by
 * running UPDATE statements through SqlExec. When DataConn.UndoTransactionInProgress is set, each
 * direct ITEMREL update first queues an inverse UPDATE with AppendUndoTransaction, so the undo log
 * holds the prior values. Most methods catch exceptions, write them to Trace and return a default
 * result instead of rethrowing.
 */
namespace Dorneno.GaltaNias
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using Dorneno.GaltaNia;
    using Dorneno.DornenoDoc;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoApp.Db;
    using System.Web;
    using System.Web.UI.WebControls;
    using System.Xml;
    
    /// <summary>
    /// A base class for a galtania
    /// </summary>
    public partial class OGaltaNia : IGaltaNia
    {
        /// <summary>
        /// Removes duplicate links among the pipe-separated item keys in sItemKeys and this item,
        /// and acts only for ADDRESS and CONTACT items. It runs three self-joined queries on
        /// ITEMREL and unlinks each offending row it finds. A null sItemKeys throws before the try
        /// block is reached, because the length test comes first.
        /// </summary>
        protected void RemoveClashedLinks(string sItemKeys)
        {
            string sKeyList = string.Empty;
            string sKeyListWithSelf = string.Empty;
            string sQuery = string.Empty;
            DataSet dataSet = new DataSet();
            // An empty key list means there is nothing to compare, so no query is built.
            if (sItemKeys.Length <= 0)
            {
                return;
            }
            try
            {
                if (string.Compare(this.ItemType, "ADDRESS") == 0 || string.Compare(this.ItemType, "CONTACT") == 0)
                {
                    // Each key is encoded separately and joined with commas. For "K1|K2" the list
                    // becomes the encoded K1 and K2 separated by a comma, and the second list also
                    // gets this item's encoded key appended.
                    string[] asKeys = sItemKeys.Split(new char[]
                    {
                        '|'
                    });
                    for (int i = 0; i < asKeys.Length; i++)
                    {
                        string sKey = asKeys[i];
                        sKeyList = sKeyList + ((sKeyList.Length > 0) ? "," : "") + this.m_App.DataConn.SqlEncode(sKey);
                    }
                    sKeyListWithSelf = sKeyListWithSelf + sKeyList + "," + this.m_App.DataConn.SqlEncode(this.ItemKey);
                    // First pass: rows where a listed item is the parent of a child that also has
                    // another parent among the listed items or this item, with the same child
                    // type. Each such A row is removed from the child's side. For example, if
                    // child C hangs under both K1 and this item, the K1 to C link is returned and
                    // removed.
                    sQuery = string.Concat(new string[]
                    {
                        "SELECT A.PARENT_KEY, A.CHILD_KEY, A.RELTYPE_KEY FROM ITEMREL A, ITEMREL B ",
                        " WHERE A.PARENT_KEY IN (",
                        sKeyList,
                        ") AND A.PARENT_TYPE = ",
                        this.m_App.DataConn.SqlEncode(this.ItemType),
                        " AND A.ITEMREL_DELETED IS NULL ",
                        " AND B.CHILD_KEY = A.CHILD_KEY AND B.PARENT_KEY IN (",
                        sKeyListWithSelf,
                        ") AND B.PARENT_KEY <> A.PARENT_KEY ",
                        " AND B.PARENT_TYPE = ",
                        this.m_App.DataConn.SqlEncode(this.ItemType),
                        " AND B.CHILD_TYPE = A.CHILD_TYPE AND B.ITEMREL_DELETED IS NULL"
                    });
                    this.m_App.DataConn.SqlQuery(sQuery, dataSet, "ITEMREL", Index.ITEMREL_Parent_RelType_Child, "A");
                    // The DataSet is created before the try block, and the query fills the
                    // "ITEMREL" table that is read here.
                    if (dataSet.Tables["ITEMREL"].Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dataSet.Tables["ITEMREL"].Rows)
                        {
                            // The child is resolved from the expiring cache, then asked to drop
                            // its link to the parent under the row's relation type.
                            IGaltaNia diChild = GaltaNia.GetIGaltaNiaFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(dataRow["CHILD_KEY"]), this.Application, null);
                            diChild.UnlinkItemByKey(DornenoGlobal.ConvertNullAndTrim(dataRow["PARENT_KEY"]), DornenoGlobal.ConvertNullAndTrim(dataRow["RELTYPE_KEY"]), true);
                        }
                    }
                    // Second pass: listed items that appear as children of the same parent as
                    // another listed item. This item's key is deliberately absent from both lists
                    // here.
                    sQuery = string.Concat(new string[]
                    {
                        "SELECT A.PARENT_KEY, A.CHILD_KEY, A.RELTYPE_KEY FROM ITEMREL A, ITEMREL B ",
                        " WHERE A.CHILD_KEY IN (",
                        sKeyList,
                        ") AND A.CHILD_TYPE = ",
                        this.m_App.DataConn.SqlEncode(this.ItemType),
                        " AND A.ITEMREL_DELETED IS NULL ",
                        " AND B.PARENT_KEY = A.PARENT_KEY AND B.CHILD_KEY IN (",
                        sKeyList,
                        ") AND B.CHILD_KEY <> A.CHILD_KEY ",
                        " AND B.CHILD_TYPE = ",
                        this.m_App.DataConn.SqlEncode(this.ItemType),
                        " AND B.PARENT_TYPE = A.PARENT_TYPE AND B.ITEMREL_DELETED IS NULL"
                    });
                    // Clear empties the rows left by the first query, so those rows are not
                    // processed again when the table is reused.
                    dataSet.Clear();
                    this.m_App.DataConn.SqlQuery(sQuery, dataSet, "ITEMREL", Index.ITEMREL_Child_RelType_Parent, "A");
                    // Records each parent already seen. The first row for a parent leaves its link
                    // in place and every later row for that parent is unlinked. For example, with
                    // rows (P, K1) then (P, K2), only the P to K2 link is removed. Which link
                    // survives depends on the order the query returns rows.
                    Hashtable htSeenParents = new Hashtable();
                    if (dataSet.Tables["ITEMREL"].Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dataSet.Tables["ITEMREL"].Rows)
                        {
                            string sParentKey = DornenoGlobal.ConvertNullAndTrim(dataRow["PARENT_KEY"]);
                            if (htSeenParents.ContainsKey(sParentKey))
                            {
                                IGaltaNia diParent = GaltaNia.GetIGaltaNiaFromExpiringCache(sParentKey, this.Application, null);
                                diParent.UnlinkItemByKey(DornenoGlobal.ConvertNullAndTrim(dataRow["CHILD_KEY"]), DornenoGlobal.ConvertNullAndTrim(dataRow["RELTYPE_KEY"]), false);
                            }
                            else
                            {
                                htSeenParents[sParentKey] = 0;
                            }
                        }
                    }
                    // Third pass: like the second, but the sibling may also be this item. A listed
                    // item that shares a parent with this item therefore loses that link with no
                    // exception kept, while this item's own link never appears as an A row unless
                    // its key is in sItemKeys.
                    sQuery = string.Concat(new string[]
                    {
                        "SELECT A.PARENT_KEY, A.CHILD_KEY, A.RELTYPE_KEY FROM ITEMREL A, ITEMREL B ",
                        " WHERE A.CHILD_KEY IN (",
                        sKeyList,
                        ") AND A.CHILD_TYPE = ",
                        this.m_App.DataConn.SqlEncode(this.ItemType),
                        " AND A.ITEMREL_DELETED IS NULL ",
                        " AND B.PARENT_KEY = A.PARENT_KEY AND B.CHILD_KEY IN (",
                        sKeyListWithSelf,
                        ") AND B.CHILD_KEY <> A.CHILD_KEY ",
                        " AND B.CHILD_TYPE = ",
                        this.m_App.DataConn.SqlEncode(this.ItemType),
                        " AND B.PARENT_TYPE = A.PARENT_TYPE AND B.ITEMREL_DELETED IS NULL"
                    });
                    // Same reuse of the table as before the second pass.
                    dataSet.Clear();
                    this.m_App.DataConn.SqlQuery(sQuery, dataSet, "ITEMREL", Index.ITEMREL_Child_RelType_Parent, "A");
                    if (dataSet.Tables["ITEMREL"].Rows.Count > 0)
                    {
                        foreach (DataRow dataRow in dataSet.Tables["ITEMREL"].Rows)
                        {
                            IGaltaNia diParent = GaltaNia.GetIGaltaNiaFromExpiringCache(DornenoGlobal.ConvertNullAndTrim(dataRow["PARENT_KEY"]), this.Application, null);
                            diParent.UnlinkItemByKey(DornenoGlobal.ConvertNullAndTrim(dataRow["CHILD_KEY"]), DornenoGlobal.ConvertNullAndTrim(dataRow["RELTYPE_KEY"]), false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining passes. Unlinks already done stay in effect.
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Renumbers this item's live child links of type sItemType to 1, 2, 3 and so on, keeping
        /// their current SEQUENCE order, and writes only the rows whose number changes. For
        /// example, sequences 1, 3, 4 become 1, 2, 3 with two UPDATEs. A null sItemType fails
        /// inside the try block and is only traced.
        /// </summary>
        protected void ReArrangeRelatedItems(string sItemType)
        {
            string sQuery = string.Empty;
            DataSet dataSet = null;
            long lSequence = 0L;
            string sItemRelKey = string.Empty;
            try
            {
                if (sItemType.Length <= 0)
                {
                    return;
                }
                sQuery = string.Concat(new string[]
                {
                    "SELECT * FROM ITEMREL WHERE PARENT_KEY = ",
                    this.Application.DataConn.SqlEncode(this.ItemKey),
                    " AND CHILD_TYPE = ",
                    this.m_App.DataConn.SqlEncode(sItemType),
                    " AND ITEMREL_DELETED IS NULL ORDER BY SEQUENCE"
                });
                dataSet = new DataSet("ITEMREL");
                this.Application.DataConn.SqlQuery(sQuery, dataSet, "ITEMREL", Index.ITEMREL_Parent_RelType_Child);
                if (dataSet.Tables["ITEMREL"].Rows.Count > 0)
                {
                    // lSequence is the number that the current row should have.
                    lSequence = 1L;
                    foreach (DataRow dataRow in dataSet.Tables["ITEMREL"].Rows)
                    {
                        // Rows already at their target number are left untouched, so no UPDATE or
                        // undo entry is produced for them.
                        if (DornenoGlobal.ConvertNullToInt32(dataRow["SEQUENCE"]) != lSequence)
                        {
                            sItemRelKey = DornenoGlobal.ConvertNullAndTrim(dataRow["ITEMREL_KEY"]);
                            sQuery = string.Concat(new object[]
                            {
                                "UPDATE ITEMREL SET SEQUENCE = ",
                                lSequence,
                                " WHERE ITEMREL_KEY = ",
                                this.Application.DataConn.SqlEncode(sItemRelKey)
                            });
                            // The undo command writes back the row's old SEQUENCE value. It is
                            // queued before the update runs.
                            if (this.Application.DataConn.UndoTransactionInProgress)
                            {
                                string sCommand = "UPDATE ITEMREL SET SEQUENCE = " + DornenoGlobal.ConvertNullAndTrim(dataRow["SEQUENCE"]) + " WHERE ITEMREL_KEY = " + this.Application.DataConn.SqlEncode(sItemRelKey);
                                this.Application.DataConn.AppendUndoTransaction(sCommand);
                            }
                            this.Application.DataConn.SqlExec(sQuery);
                        }
                        // The counter advances for every row, changed or not, so positions stay
                        // contiguous.
                        lSequence += 1L;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Applies a key, type, parent and profile tuple read from asValues: index 0 must equal
        /// ItemKey, 1 is the item type, 2 the parent and 3 a profile key. It returns true only when
        /// the key matches and the assignments finish. An array that is too short throws inside the
        /// try and returns false, but fields assigned before the failing index keep their new
        /// values.
        /// </summary>
        public bool SetItemParams(string[] asValues)
        {
            try
            {
                // On a key mismatch nothing is changed; a trace line is written and false is
                // returned.
                if (string.Compare(this.ItemKey, asValues[0]) != 0)
                {
                    Trace.WriteLine("GaltaNia.SetItemParams: Invalid values passed for item: " + this.ItemKey);
                }
                else
                {
                    switch (asValues[1])
                    {
                        // CONTAINER sets its own profile key and leaves ParentItem as it was.
                        case "CONTAINER":
                            this.m_sItemType = asValues[1];
                            this.m_sItemProfileKey = asValues[3];
                            break;
                        // BLOB sets both the parent and its own profile key.
                        case "BLOB":
                            this.m_sItemType = asValues[1];
                            this.ParentItem = asValues[2];
                            this.m_sItemProfileKey = asValues[3];
                            break;
                        // These labels share the default branch. The profile key from asValues is
                        // stored as the parent's profile key, not the item's own.
                        case "DOCUMENT":
                        case "ADDRESS":
                        case "FOLDER":
                        default:
                            this.m_sItemType = asValues[1];
                            this.ParentItem = asValues[2];
                            this.m_sParentItemProfileKey = asValues[3];
                            break;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        /// <summary>
        /// True only when the item row exists and its PROCESSED value, trimmed and upper-cased, is
        /// "Y", "J" or "1". For example, " y " becomes "Y" and gives true. "N" or any other text
        /// gives false.
        /// </summary>
        public bool IsProcessed
        {
            get
            {
                string sProcessed = string.Empty;
                bool bProcessed;
                if (this.ItemDataRow != null)
                {
                    // Upper-casing makes lower-case flags count the same as upper-case ones.
                    sProcessed = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["PROCESSED"]).ToUpper();

                    if (sProcessed != null && (sProcessed == "Y" || sProcessed == "J" || sProcessed == "1"))
                    {
                        bProcessed = true;
                    }
                    else
                    {

                        bProcessed = false;
                    }
                }
                else
                {
                    bProcessed = false;
                }

                return bProcessed;
            }
        }

        /// <summary>
        /// Evaluates the file name macro for this item itself.
        /// </summary>
        public string CalculateFileNameMacro()
        {
            return this.CalculateFileNameMacro(string.Empty);
        }

        /// <summary>
        /// Builds a file name for an item from the FILENAME_MACRO of its item profile. Returns an
        /// empty string when the item is missing or does not exist, when the profile has no macro,
        /// when the macro yields blank text, or when anything throws.
        /// </summary>
        public string CalculateFileNameMacro(string sDocItemKey)
        {
            string sResult = string.Empty;
            string sFileName = string.Empty;
            double dValue = 0.0;
            try
            {
                IGaltaNia diItem = null;
                // A non-empty key other than this item's own loads that item from the expiring
                // cache. An empty key or this item's key uses this instance. A null key throws on
                // Length and ends with an empty result.
                if (sDocItemKey.Length > 0 && string.Compare(sDocItemKey, this.ItemKey) != 0)
                {
                    diItem = GaltaNia.GetIGaltaNiaFromExpiringCache(sDocItemKey, this.Application, null);
                }
                else
                {
                    diItem = this;
                }
                if (diItem != null && diItem.Exists)
                {
                    string itemProfileKey;
                    // For an item in an embedded document book whose container row has an
                    // ITEMPROFILE_KEY2 column, the container's profile key replaces the item's
                    // own.
                    if (diItem.Container != null && diItem.Container.BookProperties == App.BookProperty.EmbeddedDocumentBook && diItem.Container.ItemDataRow.Table.Columns.Contains("ITEMPROFILE_KEY2"))
                    {
                        itemProfileKey = DornenoGlobal.ConvertNullAndTrim(diItem.Container.ItemDataRow["ITEMPROFILE_KEY2"]);
                    }
                    else
                    {
                        itemProfileKey = diItem.ItemProfileKey;
                    }
                    // Only the segment after the last pipe is used as the profile key. For
                    // example, "A|B|C" becomes "C", and a key without a pipe is kept whole.
                    int iPos = itemProfileKey.LastIndexOf('|');
                    if (iPos >= 0)
                    {
                        itemProfileKey = itemProfileKey.Substring(iPos + 1);
                    }
                    // Whitespace alone counts as no macro.
                    string sMacro = this.Application.DataConn.SqlFirstString("SELECT FILENAME_MACRO FROM ITEMPROFILE WHERE ITEMPROFILE_KEY = " + this.Application.DataConn.SqlEncode(itemProfileKey));
                    if (sMacro.Trim().Length > 0)
                    {
                        // A single leading "=" is removed before evaluation.
                        if (sMacro.StartsWith("="))
                        {
                            sMacro = sMacro.Substring(1);
                        }
                        DornenoMacro dornenoMacro = new DornenoMacro(this.m_App);
                        // The macro is evaluated against the resolved item, not necessarily this
                        // one. The name comes back through sFileName.
                        dornenoMacro.EvalFileNameMacro(sMacro, diItem, ref sFileName, ref dValue);
                        if (sFileName.Trim().Length > 0)
                        {
                            // Characters not allowed in directory names are stripped, as are "*",
                            // "?" and "+". The resolved item's configuration decides whether
                            // Unicode names are kept.
                            sResult = DornenoGlobal.StripIlligalDirChars(sFileName, "", "*?+".ToCharArray(), diItem.Application.Config.EnableUnicodeFilenames);
                            // Names are capped at 100 characters. A 130-character result keeps its
                            // first 100.
                            if (sResult.Length > 100)
                            {
                                sResult = sResult.Substring(0, 100);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sResult;
        }

        /// <summary>
        /// Moves the live child links of type sItemtype from parent sToMerge onto this item by
        /// rewriting PARENT_KEY in place. With bResequenceNewLinks, each moved link is placed after
        /// this item's current highest SEQUENCE for its relation type. There is no try block here,
        /// so database errors reach the caller, and updates already run stay applied.
        /// </summary>
        protected void MergeChildItemsPreserveSequence(string sItemtype, string sToMerge, bool bResequenceNewLinks)
        {
            // From this point both parameters hold SQL-encoded literals, ready to paste into the
            // queries and undo commands.
            sItemtype = this.Application.DataConn.SqlEncode(sItemtype);
            sToMerge = this.Application.DataConn.SqlEncode(sToMerge);
            string sItemKey = this.Application.DataConn.SqlEncode(this.ItemKey);
            // Highest live sequence per relation type among this item's current children of that
            // type.
            string sMaxSeqQuery = string.Concat(new string[]
            {
                "SELECT RELTYPE_KEY, MAX(SEQUENCE) AS MAXSEQ FROM ITEMREL WHERE CHILD_TYPE = ",
                sItemtype,
                " AND PARENT_KEY = ",
                sItemKey,
                " AND ITEMREL_DELETED IS NULL GROUP BY RELTYPE_KEY"
            });
            // The links of the item being merged in, which will be moved.
            string sQueryString = string.Concat(new string[]
            {
                "SELECT ITEMREL_KEY, PARENT_KEY, RELTYPE_KEY, SEQUENCE FROM ITEMREL WHERE CHILD_TYPE = ",
                sItemtype,
                " AND PARENT_KEY = ",
                sToMerge,
                " AND ITEMREL_DELETED IS NULL"
            });
            DataSet dsMaxSeq = new DataSet();
            if (bResequenceNewLinks)
            {
                this.Application.DataConn.SqlQuery(sMaxSeqQuery, dsMaxSeq, "ITEMREL", Index.ITEMREL_Parent_RelType_Child);
            }
            // When resequencing is requested, the merge goes ahead only if this item already has
            // at least one live child link of that type. Otherwise the method returns without
            // moving anything. Without resequencing, the links are always fetched and moved.
            if ((dsMaxSeq.Tables.Count > 0 && dsMaxSeq.Tables[0].Rows.Count > 0) || !bResequenceNewLinks)
            {
                Hashtable htMaxSequence = new Hashtable();
                if (bResequenceNewLinks)
                {
                    foreach (DataRow dataRow in dsMaxSeq.Tables[0].Rows)
                    {
                        string sRelType = DornenoGlobal.ConvertNullAndTrim(dataRow["RELTYPE_KEY"]);
                        // Each stored maximum is a boxed int, which the unboxing cast further down
                        // requires.
                        htMaxSequence[sRelType] = DornenoGlobal.ConvertNullToInt32(dataRow["MAXSEQ"]);
                    }
                }
                DataSet dsLinks = new DataSet();
                this.Application.DataConn.SqlQuery(sQueryString, dsLinks, "ITEMREL", Index.ITEMREL_Parent_RelType_Child);
                if (dsLinks.Tables.Count > 0 && dsLinks.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dataRow in dsLinks.Tables[0].Rows)
                    {
                        string sRelType = DornenoGlobal.ConvertNullAndTrim(dataRow["RELTYPE_KEY"]);
                        string sItemRelKey = this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dataRow["ITEMREL_KEY"]));
                        string sUpdateQuery = string.Empty;
                        int iSequence = 0;
                        if (bResequenceNewLinks)
                        {
                            // A relation type this item has no children of starts at 1.
                            if (htMaxSequence[sRelType] == null)
                            {
                                iSequence = 1;
                            }
                            else
                            {
                                // For example, if this item's highest sequence for R1 is 4, two
                                // moved R1 links get 5 and then 6, because the map is raised after
                                // each update.
                                iSequence = (int)htMaxSequence[sRelType] + 1;
                            }
                            sUpdateQuery = string.Concat(new object[]
                            {
                                "UPDATE ITEMREL SET SEQUENCE = ",
                                this.Application.DataConn.SqlEncode(iSequence),
                                ", PARENT_KEY = ",
                                sItemKey,
                                " WHERE ITEMREL_KEY = ",
                                sItemRelKey
                            });
                        }
                        else
                        {
                            sUpdateQuery = string.Concat(new string[]
                            {
                                "UPDATE ITEMREL SET PARENT_KEY = ",
                                sItemKey,
                                " WHERE ITEMREL_KEY = ",
                                sItemRelKey
                            });
                        }
                        // The undo command puts PARENT_KEY back to the merged item and, when
                        // resequencing, restores the old SEQUENCE as well.
                        if (this.Application.DataConn.UndoTransactionInProgress)
                        {
                            string sUndoCommand = string.Empty;
                            if (bResequenceNewLinks)
                            {
                                sUndoCommand = string.Concat(new string[]
                                {
                                    "UPDATE ITEMREL SET SEQUENCE = ",
                                    this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dataRow["SEQUENCE"])),
                                    ", PARENT_KEY = ",
                                    sToMerge,
                                    " WHERE ITEMREL_KEY = ",
                                    sItemRelKey
                                });
                            }
                            else
                            {
                                sUndoCommand = string.Concat(new string[]
                                {
                                    "UPDATE ITEMREL SET PARENT_KEY = ",
                                    sToMerge,
                                    " WHERE ITEMREL_KEY = ",
                                    sItemRelKey
                                });
                            }
                            this.Application.DataConn.AppendUndoTransaction(sUndoCommand);
                        }
                        this.Application.DataConn.SqlExec(sUpdateQuery);
                        if (bResequenceNewLinks)
                        {
                            // Saving the number just used means the next link of the same relation
                            // type follows it.
                            htMaxSequence[sRelType] = iSequence;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Points every live link whose child is sKey and whose parent is of type sParentItemType
        /// at this item instead, so the parents that sKey had become parents of this item. Each row
        /// is updated on its own. An exception stops the loop, and earlier rows stay changed.
        /// </summary>
        protected void MergeParentItems(string sParentItemType, string sKey)
        {
            string sQueryString = string.Concat(new string[]
            {
                "SELECT ITEMREL_KEY, PARENT_KEY, CHILD_KEY FROM ITEMREL WHERE PARENT_TYPE = ",
                this.Application.DataConn.SqlEncode(sParentItemType),
                " AND CHILD_KEY = ",
                this.Application.DataConn.SqlEncode(sKey),
                " AND ITEMREL_DELETED IS NULL"
            });
            string sCommand = string.Empty;
            DataSet dataSet = new DataSet();
            try
            {
                this.Application.DataConn.SqlQuery(sQueryString, dataSet, "ITEMREL", Index.ITEMREL_Child_RelType_Parent);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                    {
                        // The undo entry restores the row's original CHILD_KEY and is queued
                        // before the update.
                        if (this.Application.DataConn.UndoTransactionInProgress)
                        {
                            sCommand = string.Concat(new string[]
                            {
                                "UPDATE ITEMREL SET CHILD_KEY = ",
                                this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dataRow["CHILD_KEY"])),
                                " WHERE ITEMREL_KEY = ",
                                this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dataRow["ITEMREL_KEY"]))
                            });
                            this.Application.DataConn.AppendUndoTransaction(sCommand);
                        }
                        // sQueryString is reused for the update. The select it held earlier has
                        // already run.
                        sQueryString = string.Concat(new string[]
                        {
                            "UPDATE ITEMREL SET CHILD_KEY = ",
                            this.Application.DataConn.SqlEncode(this.ItemKey),
                            " WHERE ITEMREL_KEY = ",
                            this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(dataRow["ITEMREL_KEY"]))
                        });
                        this.Application.DataConn.SqlExec(sQueryString);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// For a DOCUMENT or FOLDER linked to a FOLDER, copies the linked folder's value into this
        /// item's folder table field when the two differ only by whitespace. The value is assigned
        /// to ItemDataRow only; nothing is saved to the database here.
        /// </summary>
        public void CorrectFolderTableFieldValue(IGaltaNia diLinkedItem)
        {
            try
            {
                string itemType = this.ItemType;
                if (itemType != null)
                {
                    if (itemType == "DOCUMENT" || itemType == "FOLDER")
                    {
                        if (string.Compare(diLinkedItem.ItemType, "FOLDER") == 0)
                        {
                            string sLinkedField;
                            // FolderTableField gives this item's field name and, through the out
                            // parameter, the linked item's field name. An empty name means there
                            // is no such field and nothing happens.
                            string sField = this.FolderTableField(out sLinkedField);
                            if (sField.Length > 0)
                            {
                                // Only spaces are trimmed here, so tabs and line breaks at the
                                // ends survive.
                                string sValue = this.ItemDataRow[sField].ToString().Trim(new char[]
                                {
                                ' '
                                });
                                string sLinkedValue = diLinkedItem.ItemDataRow[sLinkedField].ToString().Trim(new char[]
                                {
                                ' '
                                });
                                // The values must differ as they stand but match after a full
                                // whitespace trim. For example, "ABC\t" and "ABC" qualify, and
                                // this row then gets "ABC". Values that differ in content are left
                                // alone.
                                if (string.Compare(sValue, sLinkedValue) != 0 && string.Compare(sValue.Trim(), sLinkedValue.Trim()) == 0)
                                {
                                    this.ItemDataRow[sField] = sLinkedValue;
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
        /// Returns the documents related to this item that the user may view, as RelatedDocument
        /// entries holding book name, sequence, key and item. Returns null when none remain or on
        /// any error. It caps the list at the configured maximum and sets a DisplayContext flag
        /// when more viewable documents exist.
        /// </summary>
        public ArrayList GetRelatedDocumentItems()
        {
            ArrayList result = null;
            try
            {
                string sRelDocOrder = (string)this.DisplayContext["RelDocOrder"];
                IGaltaNia diMainItem = null;
                // Workflow and action link instances answer for their main item, which receives
                // this instance's RelDocOrder first.
                if (this is IGaltaNiaWFLinkInstance)
                {
                    diMainItem = ((IGaltaNiaWFLinkInstance)this).MainItem;
                }
                if (this is IGaltaNiaActionLinkInstance)
                {
                    diMainItem = ((IGaltaNiaActionLinkInstance)this).MainItem;
                }
                if (diMainItem != null)
                {
                    diMainItem.DisplayContext["RelDocOrder"] = sRelDocOrder;
                    result = diMainItem.GetRelatedDocumentItems();
                }
                else
                {
                    // For contacts whose document relation is CONTACTDOC1, both contact document
                    // relation types are queried as a pipe-separated list.
                    string sRelType = this.m_App.Item.GetRelType(this.ItemType, "DOCUMENT");
                    if (string.Compare(this.ItemType, "CONTACT", true) == 0 && string.Compare(sRelType, "CONTACTDOC1", true) == 0)
                    {
                        sRelType = "CONTACTDOC1|CONTACTDOC2";
                    }
                    GetRelItemKeysParameters getRelItemKeysParameters = new GetRelItemKeysParameters();
                    // With a RelDocOrder, the item filter also applies. Without one, results are
                    // ordered by parent and item key and no filter condition is set.
                    if (!string.IsNullOrEmpty(sRelDocOrder))
                    {
                        getRelItemKeysParameters.OrderBy = sRelDocOrder;
                        // A GLOBALFILTER_VALUE entry is replaced by one global filter per field
                        // that GetGlobalFilterFields returns for its value. This changes
                        // this.Filter for later callers too.
                        int iFilterIndex = (this.Filter.FilterFields == null) ? -1 : Array.IndexOf<string>(this.Filter.FilterFields, "GLOBALFILTER_VALUE");
                        if (iFilterIndex >= 0)
                        {
                            string sGlobalFilterValue = this.Filter.FilterValues[iFilterIndex];
                            this.Filter.RemoveFilter("GLOBALFILTER_VALUE");
                            App.FieldType fieldType;
                            foreach (DataRow dataRow in this.m_App.Item.GetGlobalFilterFields(sGlobalFilterValue, out fieldType).Rows)
                            {
                                this.Filter.AddGlobalFilter(dataRow["FIELD"].ToString(), sGlobalFilterValue);
                            }
                        }
                        getRelItemKeysParameters.ItemFilterCondition = this.Filter.GetFilterSQL("I");
                    }
                    else
                    {
                        getRelItemKeysParameters.OrderBy = "I.IT_PARENT_KEY,I.ITEM_KEY";
                    }
                    int maxRelatedDocumentItems = this.m_App.Config.MaxRelatedDocumentItems;
                    getRelItemKeysParameters.IncludeBookNameAndSequence = true;
                    // Up to twice the display limit is fetched, which leaves room for keys dropped
                    // by the rights check below.
                    getRelItemKeysParameters.MaxKeys = 2 * maxRelatedDocumentItems;
                    string sBookNameFilter = (string)this.DisplayContext["BookNameOrSubjectFilter"];
                    if (!string.IsNullOrEmpty(sBookNameFilter))
                    {
                        getRelItemKeysParameters.BookNameOrSubjectFilter = sBookNameFilter;
                    }
                    // The keys are expected as book name, sequence and item key separated by
                    // pipes. If nothing comes back for a DOCUMENT item, the query is repeated with
                    // the third argument set to false.
                    string[] relItemKeys = this.GetRelItemKeys("DOCUMENT", sRelType, true, getRelItemKeysParameters);
                    if (relItemKeys == null && string.Compare(this.ItemType, "DOCUMENT", true) == 0)
                    {
                        relItemKeys = this.GetRelItemKeys("DOCUMENT", sRelType, false, getRelItemKeysParameters);
                    }
                    if (relItemKeys != null && relItemKeys.Length != 0)
                    {
                        GaltaNia.RelatedDocument relatedDocument;
                        ArrayList alDocuments = new ArrayList();
                        // All of the user's rights are cached once before the loop instead of once
                        // per document.
                        this.m_App.Cache.Rights.CacheAllUserRights();
                        for (int i = 0; i < relItemKeys.Length; i++)
                        {
                            string sRelItemKey = relItemKeys[i];
                            string[] asParts = sRelItemKey.Split(new char[]
                            {
                                '|'
                            });
                            // Keys with fewer than three parts are skipped.
                            if (asParts.Length >= 3)
                            {
                                IGaltaNiaDocument diDocument = GaltaNia.GetIGaltaNiaFromKey(asParts[2], this.m_App, "DOCUMENT") as IGaltaNiaDocument;
                                diDocument.DisplayContext.CopyFrom(this.DisplayContext);
                                // The document receives this item's display context before its
                                // view right is checked. Documents the user may not view are left
                                // out and do not count toward the limit.
                                if (diDocument.Rights.MayView)
                                {
                                    relatedDocument = default(GaltaNia.RelatedDocument);
                                    relatedDocument.ItemKey = asParts[2];
                                    relatedDocument.BookName = asParts[0];
                                    relatedDocument.Sequence = asParts[1];
                                    relatedDocument.DocumentItem = diDocument;
                                    // For example, with a limit of 10, the first 10 viewable
                                    // documents are kept. An eleventh sets MaxRelatedDocumentItems
                                    // and ends the loop.
                                    if (alDocuments.Count < maxRelatedDocumentItems)
                                    {
                                        alDocuments.Add(relatedDocument);
                                    }
                                    else
                                    {
                                        this.DisplayContext["MaxRelatedDocumentItems"] = true;
                                        break;
                                    }
                                }
                            }
                        }
                        // An empty list is reported as null, not as an empty ArrayList.
                        if (alDocuments.Count > 0)
                        {
                            result = alDocuments;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return null;
        }

        /// <summary>
        /// Created on first read, and only when the configuration says an ITEMREL extension exists.
        /// Otherwise reads return null, unless an instance was already assigned.
        /// </summary>
        public IGaltaNiaRelExtension RelExtension
        {
            get
            {
                // The new extension receives this item's Application before it is returned.
                if (this.m_ItemRelExtension == null && this.m_App.Config.ItemRelExtensionExist)
                {
                    this.m_ItemRelExtension = (IGaltaNiaRelExtension)GaltaNia.GetIGaltaNiaFromType("ITEMREL_EXTENSION");
                    this.m_ItemRelExtension.Application = this.Application;
                }
                return this.m_ItemRelExtension;
            }
            set
            {
                // Assignments are ignored while the configuration says no extension exists.
                if (this.m_App.Config.ItemRelExtensionExist)
                {
                    this.m_ItemRelExtension = value;
                }
            }
        }

        /// <summary>
        /// Uses this item's own type.
        /// </summary>
        public DataTable GetRelItemsForTabs()
        {
            return this.GetRelItemsForTabs(this.ItemType);
        }

        /// <summary>
        /// Returns the relation types to show as tabs for sItemType, with an ISPARENT column and an
        /// item description per row. It returns null for the listed types, for TABLECON unless
        /// ParentItem contains MAILINGCODE, and when an exception occurs.
        /// </summary>
        public DataTable GetRelItemsForTabs(string sItemType)
        {
            DataTable result = null;
            try
            {
                if ("|CONTAINER|FAVORITES|USRINFO|BLOB|ADDRESSTYPE|HTMLMAIL|ACTION|".IndexOf("|" + sItemType + "|") >= 0)
                {
                    result = null;
                }
                else if (string.Compare(sItemType, "TABLECON") == 0 && this.ParentItem.IndexOf("MAILINGCODE") < 0)
                {
                    result = null;
                }
                else
                {
                    // Relation types where the type is parent, or child with a non-CONTAINER
                    // parent. Each is joined to the plural Dutch description of the type on the
                    // other side.
                    string sQuery = "SELECT RELTYPE.*, B.LANGUAGE_CODE, B.DESCRIPTION AS ITEM_DESC FROM RELTYPE, DORNENO_STRING B, ITEMTYPE C WHERE ((PARENT_TYPE=" + this.m_App.DataConn.SqlEncode(sItemType) + " AND C.ITEMTYPE_KEY=CHILD_TYPE) OR (CHILD_TYPE=" + this.m_App.DataConn.SqlEncode(sItemType) + " AND C.ITEMTYPE_KEY=PARENT_TYPE AND PARENT_TYPE<>'CONTAINER')) AND B.STRING_KEY=C.STRING_KEY AND B.STRING_TYPE='PLURAL' AND B.LANGUAGE_CODE='NL' AND B.FIXED='1'";
                    string sParentItem;
                    // Under a CONTACTMAILINGCODE parent, only relations whose parent is an address
                    // or contact are listed.
                    if ((sParentItem = this.ParentItem) != null && sParentItem == "CONTACTMAILINGCODE")
                    {
                        sQuery += " AND PARENT_TYPE IN ('ADDRESS','CONTACT')";
                    }
                    // DOCMAIL1 is never offered as a tab for documents.
                    if (string.Compare(sItemType, "DOCUMENT", true) == 0)
                    {
                        sQuery += " AND RELTYPE.RELTYPE_KEY NOT IN ('DOCMAIL1')";
                    }
                    sQuery += " ORDER BY B.DESCRIPTION, RELTYPE.RELTYPE_KEY";
                    DataSet dataSet = new DataSet();
                    this.m_App.DataConn.SqlQuery(sQuery, dataSet, "RELTYPE");
                    if (dataSet.Tables.Count > 0)
                    {
                        List<string> lstParentRows = new List<string>();
                        // The added column is DBNull by default. Self relations get "1" here and a
                        // "0" copy further down.
                        DataColumn column = new DataColumn("ISPARENT", typeof(string))
                        {
                            DefaultValue = DBNull.Value
                        };
                        dataSet.Tables[0].Columns.Add(column);
                        for (int i = 0; i < dataSet.Tables[0].Rows.Count; i++)
                        {
                            DataRow dataRow = dataSet.Tables[0].Rows[i];
                            string sParentType = DornenoGlobal.ConvertNullAndTrim(dataRow["PARENT_TYPE"]);
                            string sChildType = DornenoGlobal.ConvertNullAndTrim(dataRow["CHILD_TYPE"]);
                            string sRelType = DornenoGlobal.ConvertNullAndTrim(dataRow["RELTYPE_KEY"]);
                            // A TABLECON child whose relation key contains "MAIL" after its first
                            // character is treated as MAILINGCODE in the checks that follow.
                            if (string.Compare(sChildType, "TABLECON") == 0 && sRelType.IndexOf("MAIL") > 0)
                            {
                                sChildType = "MAILINGCODE";
                            }
                            // When both sides have the same type and the relation is not one that
                            // ItemRelShouldBeDuplicated accepts, the row index is recorded for
                            // duplication.
                            if (string.Compare(sChildType, sParentType, true) == 0 && !DornenoGlobal.ItemRelShouldBeDuplicated(sRelType))
                            {
                                lstParentRows.Add(i.ToString());
                                dataRow["ISPARENT"] = "1";
                            }
                            // The query supplies Dutch text. Other languages look up the plural
                            // from the string table, and German text also goes through PCase.
                            if (string.Compare(this.m_App.User.Language, "NL", true) != 0)
                            {
                                // The description names the type on the other side. For example,
                                // for FOLDER, a FOLDER to DOCUMENT row uses DOCUMENT and a CONTACT
                                // to FOLDER row uses CONTACT. A self relation uses the parent
                                // type.
                                string sItem = (string.Compare(sParentType, sItemType, true) != 0 || string.Compare(sChildType, sItemType, true) == 0) ? sParentType : sChildType;
                                string sDescription = this.m_App.GetDornenoStringFromTable("ITEMTYPE", sItem, "PLURAL");
                                if (string.Compare(this.m_App.User.Language, "DE", true) == 0)
                                {
                                    sDescription = DornenoGlobal.PCase(sDescription);
                                }
                                dataRow["ITEM_DESC"] = sDescription;
                            }
                            // Outside CDECISION items, the folder and document decision tabs are
                            // dropped unless the container is an exclusive document book, a
                            // decision book, or has metadata XML.
                            if (string.Compare(this.ItemType, "CDECISION", true) != 0)
                            {
                                if (string.Compare(sChildType, "CDECISION", true) == 0)
                                {
                                    if ("|FOLDERCDECISION|DOCUMENTCDECISION|".IndexOf("|" + sRelType + "|") >= 0)
                                    {
                                        if (!this.Container.IsExclusiveDocumentBook && !this.Container.CheckBookProperty(App.BookProperty.DecisionBook))
                                        {
                                            if (this.Container.MetaDataItem == null || this.Container.MetaDataItem.XmlData.Length <= 0)
                                            {
                                                dataRow.Delete();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Each recorded row gets a copy directly after it, with ISPARENT set to
                        // "0".
                        if (lstParentRows.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                        {
                            DataRow drChildRow = null;
                            // Inserting from the highest index down keeps lower recorded indexes
                            // valid. For example, with rows 2 and 5, the copy at 6 goes in first
                            // and the copy at 3 after it. In the other order, the row at 5 would
                            // already have shifted to 6.
                            lstParentRows.Reverse();
                            foreach (string sRowIndex in lstParentRows)
                            {
                                if (sRowIndex.Length > 0)
                                {
                                    int iRowIndex = Convert.ToInt32(sRowIndex);
                                    drChildRow = dataSet.Tables[0].NewRow();
                                    // The copy takes every value, including ISPARENT "1", and then
                                    // has that flag overwritten.
                                    drChildRow.ItemArray = dataSet.Tables[0].Rows[iRowIndex].ItemArray;
                                    drChildRow["ISPARENT"] = "0";
                                    dataSet.Tables[0].Rows.InsertAt(drChildRow, iRowIndex + 1);
                                }
                            }
                            // Commits the inserted rows, so they do not show as pending additions.
                            dataSet.Tables[0].AcceptChanges();
                        }
                        result = dataSet.Tables[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Applies an edit form XML document to this item when the user may edit or archive it. The
        /// first node's "key" attribute must start with ItemKey, and each of that node's children
        /// goes to HandleXmlEditFormNode in document order. Returns true once the key matches,
        /// whether or not a move then happens, and false otherwise or on error.
        /// </summary>
        public virtual bool UpdateByEditFormXml(XmlDocument xdItemData)
        {
            bool result = false;
            try
            {
                if (this.Rights.MayEdit || this.Rights.MayArchive)
                {
                    if (xdItemData != null && xdItemData.ChildNodes.Count > 0)
                    {
                        XmlNode xmlNode = xdItemData.ChildNodes[0];
                        // The key test is a prefix match, so any key beginning with ItemKey is
                        // accepted.
                        if (xmlNode != null && xmlNode.Attributes.Count > 0 && xmlNode.Attributes["key"] != null && xmlNode.Attributes["key"].Value.StartsWith(this.ItemKey))
                        {
                            string sTargetBookKey = string.Empty;
                            for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
                            {
                                string name = xmlNode.ChildNodes[i].Name;
                                this.HandleXmlEditFormNode(name, xmlNode.ChildNodes[i]);
                                // TARGET_BOOK_KEY is recorded after its node has been handled, and
                                // ParentItem is saved into DisplayContext as it stands at that
                                // moment.
                                if (string.Compare(name, "TARGET_BOOK_KEY", true) == 0)
                                {
                                    sTargetBookKey = xmlNode.ChildNodes[i].InnerText;
                                    this.DisplayContext["ParentKey"] = this.ParentItem;
                                }
                            }
                            // A target book different from the current parent moves the item into
                            // that container.
                            if (sTargetBookKey.Length > 0 && string.Compare(sTargetBookKey, this.ParentItem) != 0)
                            {
                                bool bMoved = false;
                                this.MoveItem(sTargetBookKey, "CONTAINER", this.ItemType, ref bMoved);
                                // After a move, a sourceitemkey attribute names the item the edit
                                // came from. The relation type runs from that item's type to this
                                // item's type.
                                if (xmlNode.Attributes["sourceitemkey"] != null)
                                {
                                    string sSourceItemKey = DornenoGlobal.ConvertNullAndTrim(xmlNode.Attributes["sourceitemkey"].Value);
                                    string relType = this.m_App.Item.GetRelType(this.m_App.Item.GetItemType(sSourceItemKey), this.ItemType);
                                    // A FOLDERFOLD relation links the source and this item as a
                                    // case relation.
                                    if (string.Compare(relType, "FOLDERFOLD", true) == 0)
                                    {
                                        this.LinkCaseRelation(sSourceItemKey, this.ItemKey, relType, false);
                                    }
                                    if (string.Compare(this.ItemType, "DOCUMENT", true) == 0 && string.Compare(relType, "FOLDERDOC1", true) == 0)
                                    {
                                        GaltaNia.GetIGaltaNiaFromKey(sSourceItemKey, this.m_App, "FOLDER");
                                        string sNoteKey = "NoteKey." + this.ItemKey;
                                        if (this.Application.Cache.InMemoryCache.Contains(sNoteKey))
                                        {
                                            DornenoGlobal.ConvertNullAndTrim(this.m_App.Cache.InMemoryCache[sNoteKey]);
                                        }
                                    }
                                }
                            }
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Stores a new memo value on di and refreshes its content control. The refresh is skipped
        /// when the new value equals the current memo, ignoring case.
        /// </summary>
        public void UpdateContentControlForMemo(IGaltaNia di, string sNewMemoFieldValue)
        {
            try
            {
                // A null value refreshes without touching the memo. For example, with memo "abc",
                // the value "ABC" changes nothing and does not refresh, while "abd" is stored and
                // refreshed.
                if (sNewMemoFieldValue == null || string.Compare(di.Memo, sNewMemoFieldValue, true) != 0)
                {
                    if (sNewMemoFieldValue != null)
                    {
                        di.Memo = sNewMemoFieldValue;
                    }
                    this.UpdateContentControlFromItem(di, true);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }
    }
}

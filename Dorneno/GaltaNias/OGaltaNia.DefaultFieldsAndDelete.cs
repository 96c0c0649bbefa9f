/*
 * Fills a new item's data row with default values, and soft-deletes items by stamping their ITEM
 * and ITEMREL rows with a deletion time. UpdateDefaultFields hands each form field to
 * ProcessDefaultField, which evaluates macros, assigns autonumbers, fills dependent table levels
 * and plain defaults, then saves the row. Along the way it grows a pipe-delimited list of field
 * names that a later copy must not overwrite; the list is passed by reference through every step.
 * DeleteItem first cascades to exclusively linked children and raises unlink events while links
 * are still active. It then marks rows deleted, queues undo statements when an undo transaction is
 * open, decrements sequence and autonumber counters, and audits the delete. SequenceToItSequence
 * and MayUseItSequence rewrite SEQUENCE column references for ordering, and the archive helpers
 * archive or unarchive exclusively linked documents.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
    public partial class OGaltaNia : IGaltaNia
    {
        #region Methods

        /// <summary>
        /// Applies defaults in a fixed order: per-field defaults, the memo default, fixed values
        /// for a few parent types, then math macros, and only then the save. The save comes last so
        /// that it stores everything the earlier steps set. Any exception is traced and swallowed:
        /// fields after the failing one stay unprocessed, the row is not saved, and the caller gets
        /// no signal.
        /// </summary>
        private void UpdateDefaultFields(ref string sFieldsNotToBeCopied, string sParentKey, bool bCopyFrom, DornenoDoc.DornenoProfile dpFormFields)
        {
            try
            {
                if (dpFormFields != null)
                {
                    foreach (DornenoField dfField in dpFormFields)
                    {
                        // The SEQUENCE check here is case-sensitive, unlike the case-insensitive
                        // check in UpdateAfterCommitMacros.
                        if (!dfField.Field.Equals("SEQUENCE"))
                        {
                            // The exclusion list is passed by reference, so names added for one
                            // field are already visible when later fields and the caller check it.
                            ProcessDefaultField(dfField, ref sFieldsNotToBeCopied, sParentKey, bCopyFrom);
                        }
                    }
                    if (dpFormFields.MemoField != null)
                    {
                        string sMemo = dpFormFields.MemoField.DefaultValue;
                        // An empty memo default leaves the current Memo untouched rather than
                        // clearing it.
                        if (sMemo.Length > 0)
                        {
                            this.Memo = sMemo;
                        }
                    }
                }
                // Personal reports store the current user's name, in upper case, in TEXT2.
                if (ParentItem.Equals("RPTPERSONAL") && ItemType.Equals("REPORT"))
                {
                    ItemDataRow["TEXT2"] = m_App.User.UserName.ToUpper();
                }
                if (ParentItem.Equals("USERMENU"))
                {
                    ItemDataRow["NUM1"] = 0;
                }

                // For decision-making document books, TEXT5 gets "Concept" only when it is blank,
                // so an existing value survives. ITEMTYPE_KEY2 is overwritten unconditionally.
                var useDMMetadata = Container.DecisionMakingDocumentBook;
                if (useDMMetadata && DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT5"]).Length == 0)
                {
                    ItemDataRow["TEXT5"] = "Concept";
                }
                if (useDMMetadata) {
                    ItemDataRow["ITEMTYPE_KEY2"] = "DMDOCUMENT";
                }

                // Math macros are recalculated after all defaults are in the row, so they can use
                // those values, and before the update SQL is built, so their results are saved.
                RecalcMathMacros();

                string sSQL = GetUpdateSQL();
                // An empty update statement means there is nothing to save, and neither save path
                // runs.
                if (sSQL.Length > 0)
                {
                    // With the feature enabled, the row is copied into the ORM entity and saved
                    // through the ORM. The SQL string is then only used as a sign that something
                    // changed.
                    if (m_App.Config.FeatureEnabled(Feature.UINewTextField))
                    {
                        m_App.DataConn.Orm.EntityConverter.DataRowToObject(this.ItemUsingORM, ItemDataRow);
                        m_App.DataConn.Orm.Item.Update(this.ItemUsingORM);
                    } else
                    {
                        m_App.DataConn.SqlExec(sSQL);
                    }
                   
                }
            }
            catch (Exception ex)
            {
                // Failures are only traced; the method has no return value to report them.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }
        /// <summary>
        /// Process Math Macros
        /// </summary>
        public void UpdateAfterCommitMacros()
        {
            try
            {
               
                // Runs the after-commit macro of every field except SEQUENCE (case-insensitive).
                // Nothing runs when math macros are disabled or there are no form fields. The
                // per-field results are ignored.
                if (DisableMathMacros == false && (FormFields != null))
                {
                    foreach (DornenoField dfField in FormFields)
                    {
                        if (String.Compare(dfField.Field, "SEQUENCE", true) != 0)
                        {
                            ProcessAfterCommitMacro(dfField);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }

        }


        /// <summary>
        /// Evaluates a field's default macro in after-commit mode (third argument true). It returns
        /// the macro's result, true when nothing was evaluated, and false only when an exception
        /// was caught.
        /// </summary>
        protected virtual bool ProcessAfterCommitMacro(DornenoDoc.DornenoField field)
        {
            bool bRes = true;
            string sDefaultValue = field.DefaultValue;
            try
            {
                // The move flag comes from the display context and decides whether %BOOKDATA
                // macros run now.
                bool bMoveItem = DornenoGlobal.ConvertNullToBool(DisplayContext["MOVEITEM"]);
                if (field.DefaultIsMacro)
                {
                    // A macro is evaluated when any of three cases holds: an item is being moved
                    // and its default starts with %BOOKDATA; the default neither starts nor ends
                    // with %; or the field is unique. For example, "%BOOKDATA...%" is skipped on a
                    // normal commit but evaluated during a move, and a unique field is always
                    // evaluated.
                    if ((bMoveItem && sDefaultValue.IndexOf("%BOOKDATA") == 0) || (((!sDefaultValue.StartsWith("%") && !sDefaultValue.EndsWith("%"))) || field.UniqueValue))
                    {
                        DornenoDoc.DornenoMacro macros = new DornenoDoc.DornenoMacro(this.Application);
                        // Returns the macro result directly, so bRes is only used when no macro
                        // runs or an exception is caught.
                        return macros.EvalDefaultMacro(field, this, true);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// fill default fields; use available macros
        /// </summary>
        /// <param name="field">formfield to process</param>
        /// <param name="sFieldsNotToBeCopied">string containing fieldnames that are to be skipping copying from the source item</param>
        /// <param name="sParentKey">parent key of the source item</param>
        /// <param name="bCopyFrom">true when item gets a default value from it's previous version</param>
        protected virtual void ProcessDefaultField(DornenoDoc.DornenoField field, ref string sFieldsNotToBeCopied, string sParentKey, bool bCopyFrom)
        {
            // Works in four stages: a user-name default for mandatory top-level table fields,
            // macro evaluation, autonumber and plain default assignment when a parent key is
            // known, and finally the subtable levels for non-macro table fields. Every field that
            // gets its value from a macro or an autonumber is appended to sFieldsNotToBeCopied.
            try
            {
                string sRes;
                string sDefaultValue = string.Empty;
                sDefaultValue = field.DefaultValue;
                // Applies only to a field that has no default, is bound to a table, accepts only
                // table values, is mandatory and sits at table level 0. The name is searched
                // wrapped in pipes so it matches whole names only: "|NAME|" does not match inside
                // "|FULLNAME|".
                if (sDefaultValue.Length == 0 && field.TableKey.Length > 0 && field.OnlyTableValues && field.Mandatory && field.TableLevel == 0 && sFieldsNotToBeCopied.IndexOf("|" + field.Field + "|") < 0)
                {
                    // When the table's key resolves to item type USRINFO, the field defaults to
                    // the current user's full name.
                    sRes = Application.Item.GetItemType2(field.TableKey);
                    if (sRes.Length > 0)
                    {
                        if (sRes.Equals("USRINFO"))
                        {
                            // fill user default
                            ItemDataRow[field.Field] = Application.User.FullName;
                        }
                    }
                }

                if (field.DefaultIsMacro)
                {
                    // The macro is evaluated first, so it always runs, even when one of the later
                    // conditions would already hold. The field is listed when evaluation
                    // succeeded, when it has a math macro, or when "(PROCESSED)" appears after the
                    // first character of its default; at position 0 it does not count.
                    if (new DornenoDoc.DornenoMacro(Application).EvalDefaultMacro(field, this, false) ||
                        field.HasMathMacro ||
                        (sDefaultValue.IndexOf("(PROCESSED)", StringComparison.InvariantCultureIgnoreCase) > 0))
                    {
                        // The list keeps a leading and a trailing pipe: empty plus DATE1 gives
                        // "|DATE1|", and adding TEXT1 then gives "|DATE1|TEXT1|".
                        if (sFieldsNotToBeCopied.Length > 0)
                        {
                            sFieldsNotToBeCopied = sFieldsNotToBeCopied + field.Field + "|";
                        }
                        else
                        {
                            sFieldsNotToBeCopied = "|" + field.Field + "|";
                        }
                        // A level-1 table field set by a macro fills its deeper levels here. The
                        // call at the end of the method skips macro fields, so this is their only
                        // chance.
                        if (field.TableKey.Length > 0 && field.TableLevel == 1)
                        {
                            ProcessSubTableLevelFields(field);
                        }
                    }
                }

                // sParentKey is a value parameter, so falling back to ParentItem changes only the
                // local copy.
                if (sParentKey.Length == 0)
                {
                    sParentKey = ParentItem;
                }
                // Without any parent key, autonumbers and plain defaults are skipped entirely.
                if (sParentKey.Length > 0)
                {
                    // Date fields are never autonumbered, even when marked AutoNum.
                    if (field.AutoNum && (field.FieldType != DornenoApp.App.FieldType.Datum))
                    {
                        // The counter is keyed by parent and by "AUTONUM_" plus the field name, so
                        // each parent has its own sequence per field. DeleteItem decrements the
                        // same key.
                        Int64 nAutonumber = 0;
                        //get a new number from the database
                        nAutonumber = m_App.Lock.GetNewSequence(sParentKey, "AUTONUM_" + field.Field, m_App.User.UserName);
                        int nDigits = 0;
                        if (field.FieldType == DornenoApp.App.FieldType.Text)
                        {
                            // For text fields, the default is passed by reference and a digit
                            // count comes back; whatever sDefaultValue holds afterwards becomes
                            // the prefix of the number.
                            nDigits = DornenoApp.Lock.GetAutonumDigits(ref sDefaultValue);
                        }

                        if (field.FieldType == DornenoApp.App.FieldType.Num)
                        {
                            // Numeric fields get the bare number, and any default text is
                            // discarded.
                            sDefaultValue = nAutonumber.ToString();
                        }
                        else if (field.FieldType == DornenoApp.App.FieldType.Text)
                        {
                            // Width is the larger of the requested digits and the number's length,
                            // and anything under 3 becomes 5. Example: prefix "INV-", 0 digits and
                            // number 42 give width 2, then 5; "00000"+"42" is "0000042", and its
                            // last 5 characters give "INV-00042". With 4 digits and number 123456,
                            // the width becomes 6 and the result is "123456" after the prefix.
                            if (nDigits < nAutonumber.ToString().Length)
                            {
                                nDigits = nAutonumber.ToString().Length;
                            }
                            if (nDigits < 3)
                            {
                                nDigits = 5;
                            }
                            string sDigits = new string('0', nDigits) + nAutonumber.ToString();

                            sDefaultValue = sDefaultValue + sDigits.Substring(sDigits.Length - (nDigits));
                        }
                        // Listing the autonumber field keeps a later copy from overwriting it, and
                        // makes the plain-default block below skip it.
                        if (sFieldsNotToBeCopied.Length > 0)
                        {
                            sFieldsNotToBeCopied = sFieldsNotToBeCopied + field.Field + "|";
                        }
                        else
                        {
                            sFieldsNotToBeCopied = "|" + field.Field + "|";
                        }
                        // Fields that are neither Num nor Text store the default unchanged at this
                        // point.
                        ItemDataRow[field.Field] = sDefaultValue;
                    }
                    if (sDefaultValue.Length > 0)
                    {
                        // Fields with a math macro, and fields already in the exclusion list, keep
                        // whatever macros or autonumbering put in the row.
                        if (field.HasMathMacro == false && sFieldsNotToBeCopied.IndexOf(field.Field + "|") == -1)
                        {
                            // A numeric field stores a number only when its default parses as
                            // numeric.
                            if (field.FieldType == DornenoApp.App.FieldType.Num && DornenoGlobal.IsNumeric(sDefaultValue))
                            {
                                ItemDataRow[field.Field] = DornenoGlobal.ConvertStrToNum(sDefaultValue);
                            }
                            else if (field.FieldType != DornenoApp.App.FieldType.Datum && bCopyFrom == false && (!sDefaultValue.StartsWith("%") && !sDefaultValue.EndsWith("%")))
                            {
                                //If the normalize only valid values the date-time symbols as signs to the wrongly split the string of 'Mon|Tue|Wed' week day. 
                                //Neglected to fill 'Mon|Tue|Wed'.Applied 'ITEM_APPLIES_TO' normalize date-time symbol string in the temporary variable.
                                if (String.Compare(field.Field, "ITEM_APPLIES_TO", true) == 0)
                                {
                                    sDefaultValue = m_App.User.NormalizeItemAppliesToValue(sDefaultValue);
                                }
                                // A default of "ANSWERTEMPLATE()" that normalization left
                                // unchanged is stored as DBNull instead of the literal text. Both
                                // comparisons ignore case.
                                if (String.Compare(field.DefaultValue, sDefaultValue, true) == 0 && String.Compare(sDefaultValue, "ANSWERTEMPLATE()", true) == 0)
                                {
                                    ItemDataRow[field.Field] = System.DBNull.Value;
                                }
                                else
                                {
                                    ItemDataRow[field.Field] = sDefaultValue;
                                }
                            }
                            else if(field.FieldType == DornenoApp.App.FieldType.Datum)
                            {
                                // Date defaults are parsed, and DateTime.MinValue is treated as
                                // "no date", which leaves the column untouched.
                                System.DateTime dtRes = DornenoDoc.DornenoDate.StringToDate(sDefaultValue);
                                if (dtRes != System.DateTime.MinValue)
                                {
                                    ItemDataRow[field.Field] = dtRes;
                                }
                            }
                        }
                    }
                }
                // Non-macro table fields of level 1 fill their deeper levels here, whether or not
                // a parent key was found.
                if (!field.DefaultIsMacro && field.TableKey.Length > 0 && field.TableLevel == 1)
                {
                    ProcessSubTableLevelFields(field);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }


        /// <summary>
        /// setting table fields
        /// </summary>
        /// <param name="formfield">formfield with table key</param>
        private void ProcessSubTableLevelFields(DornenoField formfield)
        {
            // Fills the deeper levels of a hierarchical table from the value chosen at level 1.
            // Lookups go level by level, each under the key found at the level before. It stops at
            // the first level that returns no "key|value" pair, so the levels below it keep their
            // current values. Exceptions are traced and end the fill.
            try
            {
                if (formfield != null)
                {
                    if (formfield.TableKey.Length > 0 && formfield.TableLevel == 1)
                    {
                        string sFirstLevelTableValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[formfield.Field]);
                        // A blank level-1 value leaves all deeper levels untouched.
                        if (sFirstLevelTableValue.Length > 0)
                        {
                            string m_sKey = formfield.TableKey;
                            SortedList m_sLisTableFields = new SortedList();
                            for (int i = 0; i < this.FormFields.Count; i++)
                            {
                                // The table key comparison ignores case. Only levels above 1 are
                                // collected, and the SortedList keeps them ordered by level.
                                if (String.Compare(FormFields[i].TableKey, m_sKey, true) == 0 && FormFields[i].TableLevel > 1)
                                {
                                    // SortedList.Add throws on a duplicate key: two fields of the
                                    // same table at the same level raise an ArgumentException, the
                                    // catch handles it, and no level is filled.
                                    m_sLisTableFields.Add(FormFields[i].TableLevel, FormFields[i].Field);
                                }
                            }
                            if (m_sLisTableFields != null)
                            {
                                int i = -1;
                                string sValue = sFirstLevelTableValue;
                                string[] saValue = null;
                                IGaltaNiaTable m_itTable = (IGaltaNiaTable)(GaltaNia.GaltaNia.GetIGaltaNiaFromKey(m_sKey, this.Application, "TABLE"));
                                // Finds the key of the level-1 value with an empty parent key;
                                // without a key there is nothing to descend into.
                                string sFirstLevelTableValueKey = m_itTable.FindTableValueKey(string.Empty, 1, sFirstLevelTableValue);

                                if (!string.IsNullOrEmpty(sFirstLevelTableValueKey)) // if sFirstLevelTableValueKey is available then get the subfields under the top field
                                {
                                    for (int iIndexCounter = 0; iIndexCounter < m_sLisTableFields.Count; iIndexCounter++)
                                    {
                                        i = (int)m_sLisTableFields.GetKey(iIndexCounter);
                                        // Each lookup returns "childKey|value". For example, level
                                        // 2 under K1 might give "K2|North", which sets the level-2
                                        // field to North and makes K2 the parent for level 3.
                                        sValue = m_itTable.GetFirstTableValue(m_sKey, "TABLECON", sFirstLevelTableValueKey, i);
                                        // IndexOf > 0 also requires a non-empty key in front of
                                        // the pipe.
                                        if (sValue.Length > 0 && sValue.IndexOf('|') > 0)
                                        {
                                            saValue = sValue.Split('|');
                                            // Only the second segment is written; any text after a
                                            // second pipe is dropped.
                                            ItemDataRow[DornenoGlobal.ConvertNullAndTrim(m_sLisTableFields[i])] = saValue[1];
                                            sFirstLevelTableValueKey = saValue[0];
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }
        //---------------------

        public virtual string OrderBy
        {
            // The getter rewrites the stored order clause for the child type on every read. The
            // setter stores the raw text, so reading back may differ from what was set.
            get
            {
                return SequenceToItSequence(m_sOrderBy);
            }
            set
            {
                m_sOrderBy = value;
            }
        }

        /// <summary>
        /// Check if SEQUENCE should be converted to IT_SEQUENCE in the specified string.
        /// </summary>
        /// <param name="sIn">The string to check</param>
        /// <returns>The string with SEQUENCE replaced by IT_SEQUENCE when applicable</returns>
        protected string SequenceToItSequence(string sIn)
        {
            // Uses the child item type recorded for this item.
            return SequenceToItSequence(sIn, m_sChildType);
        }

        /// <summary>
        /// Check if SEQUENCE should be converted to IT_SEQUENCE in the specified string for the specified itemtype.
        /// </summary>
        /// <param name="sIn">The string to check</param>
        /// <param name="sItemType">The itemtype for which sIn holds</param>
        /// <returns>The string with SEQUENCE replaced by IT_SEQUENCE when applicable</returns>
        protected string SequenceToItSequence(string sIn, string sItemType)
        {
            // Null input comes back as null. The rewrite happens only when the item type is empty
            // or MayUseItSequence allows it.
            if (sIn != null)
            {
                if (((sItemType == null) || (sItemType.Length == 0) || MayUseItSequence(sItemType))) //for upward compatibility
                {
                    // Any string containing BOOKSEQUENCE (case-insensitive) is left alone as a
                    // whole, so book sequences are never renamed.
                    if ((sIn.Length > 0) && (sIn.IndexOf("BOOKSEQUENCE", StringComparison.InvariantCultureIgnoreCase) < 0))
                    {
                        // The replace is case-sensitive, and the second replace undoes double
                        // prefixes. "SEQUENCE DESC" becomes "IT_SEQUENCE DESC", while
                        // "IT_SEQUENCE" first becomes "IT_IT_SEQUENCE" and then returns to
                        // "IT_SEQUENCE".
                        sIn = sIn.Replace("SEQUENCE", "IT_SEQUENCE").Replace("IT_IT_SEQUENCE", "IT_SEQUENCE");
                    }
                }
            }
            return sIn;
        }

        /// <summary>
        /// Decides from the item type and this item's parent and keys whether IT_SEQUENCE applies.
        /// A null type gives false.
        /// </summary>
        public bool MayUseItSequence(string sItemType)
        {
            bool result = false;

            if (sItemType != null)
            {
                switch (sItemType)
                {
                    case "DOCUMENT":
                        result = true;
                        if (this.IsEmailItem)
                        {
                            // Email documents qualify only when neither the profile key nor the
                            // parent profile key begins with EMAIL. Substring(0, 5) requires both
                            // keys to be at least five characters long.
                            result = !this.ItemProfileKey.Substring(0, 5).Equals("EMAIL") && !this.ItemParentProfileKey.Substring(0, 5).Equals("EMAIL");
                        }
                        break;
                    case "ADDRESS":
                    case "FOLDER":
                    case "SCAN":
                    case "BLOB":
                    case "LBCATALOG":
                    case "FASTMENUBLOCK":
                    case "ACTION":
                    case "ADDRESSTYPE":
                    case "STDTABS":
                    case "FAVORITES":
                        result = true;
                        break;
                    case "USRINFO":
                        result = ParentItem.Equals("USERMENU") || ParentItem.Equals("BEHEERMENU");
                        break;
                    case "CONTAINER":
                        // A 32-character parent key qualifies unless it starts with AB_ or EMAIL.
                        // The length test runs first, so the Substring calls always have enough
                        // characters.
                        result = (m_sParentItem.Length == 32) && !m_sParentItem.Substring(0, 3).Equals("AB_") && !m_sParentItem.Substring(0, 5).Equals("EMAIL");
                        result = result || (String.Compare(m_sParentItem, "ONDERHOUDMENU", true) == 0);
                        if (!result)
                        {
                            // Only containers that implement the container interface can qualify
                            // as placeholder books.
                            if (this is Dorneno.GaltaNia.IGaltaNiaContainer)
                            {
                                result = ((Dorneno.GaltaNia.IGaltaNiaContainer)this).IsPlaceHolderBook;
                            }
                        }
                        // SYSTEMMENU qualifies both as the parent and as the item itself.
                        if (!result && (String.Compare(m_sParentItem, "SYSTEMMENU", true) == 0 || (String.Compare(m_sItemKey, "SYSTEMMENU", true) == 0)))
                        {
                            result = true;
                        }
                        break;
                    case "REPORT":
                        // This StartsWith is case-sensitive, so a parent key "rpt..." does not
                        // qualify.
                        result = m_sParentItem.StartsWith("RPT") || m_sItemKey.StartsWith("RPT");
                        break;
                    case "TABLECON":
                        if (String.Compare(m_sParentItem, "TABLEMENU", true) == 0)
                        {
                            result = true;
                        }
                        else if ((m_sParentItem.Length == 32) && (m_sParentItem.IndexOf("MAILINGCODE") < 0) || (String.Compare("CONTACTMAILINGCODE", m_sItemKey, true) == 0))
                        {
                            result = String.Compare(m_App.Item.GetItemType(m_sParentItem), "CONTACT", true) != 0;
                        }
                        break;
                    default:
                        if (sItemType.Length > 0)
                        {
                            // Any other type qualifies only when it is listed in the
                            // pipe-delimited root item types. The pipes on both sides keep partial
                            // names from matching.
                            if (m_App.Item.RootItemTypes.IndexOf("|" + sItemType + "|") >= 0)
                            {
                                result = true;
                            }
                        }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// put an item to the dependent items tab and delete the item
        /// </summary>
        public virtual void DeleteItem()
        {
            // Uses the current local time as the deletion stamp.
            this.DeleteItem(System.DateTime.Now);
        }

        /// <summary>
        /// put an item to the dependent items tab and delete the item
        /// </summary>
        public virtual void DeleteItem(System.DateTime dtDateOfDeletion)
        {
            // The date is SQL-encoded once, so the item, its relations and every cascaded child
            // get exactly the same ITEM_DELETED value. The undo statements rely on that value to
            // find the rows.
            string sqlEncodedDateTime = this.Application.DataConn.DateToSql(dtDateOfDeletion, true);
            this.DeleteItem(sqlEncodedDateTime);
        }

        /// <summary>
        /// put an item to the dependent items tab and delete the item
        /// </summary>
        [Obsolete("DeleteItem with a string parameter is obsolete, use the overload with a DateTime parameter instead")]
        public virtual void DeleteItem(string sSqlEncodedDateTime)
        {
            string sStepSQL;
            string sSqlCheck;
            string sSqlCheck2;

            try
            {
                // Locked and nonexistent items return before anything changes, and the caller gets
                // no result.
                if (Locked())
                {
                    Trace.WriteLine("Ztc item " + this.ItemKey + " can not be deleted");
                    return;
                }
                if ((Exists == false))
                {
                    Trace.WriteLine("Delete item called, but the item does not exist (" + this.ItemKey + ")");
                    return;
                }
                // Cascades run before this item's rows are marked deleted, while the child links
                // are still active and can be found.
                if ((String.Compare(this.ItemType, "FOLDER", true) == 0 || InheritFolderItemType))
                {
                    DeleteExclusiveLinkedChildren(sSqlEncodedDateTime, "DOCUMENT");
                }
                // Linked workflows or activities are removed depending on whether workflow is
                // configured.
                if (Application.WorkflowMainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                {
                    if (Application.Config.UseWorkflow)
                    {
                        RemoveLinkedWorkflows();
                    }
                    else
                    {
                        RemoveLinkedActivities();
                    }
                }
                DeleteExclusiveLinkedChildren(sSqlEncodedDateTime, "BLOB");
                // Every related custom item type is checked in turn for exclusive children to
                // delete.
                string[] saValidRelItemTypes = m_App.Item.GetValidRelItemTypes(this.ItemType).Split('|');
                string sItemType;
                int i;
                for (i = 0; i < saValidRelItemTypes.Length; i++)
                {
                    sItemType = saValidRelItemTypes[i];
                    if (sItemType.Length > 0)
                    {
                        if (m_App.Item.IsRelatedCustomItemType(sItemType))
                        {
                            DeleteExclusiveLinkedChildren(sSqlEncodedDateTime, sItemType);
                        }
                    }
                }
                // Unlink events are raised before ITEMREL is updated, because
                // RaiseUnLinkEventInternal reads only active links.
                RaiseUnLinkEventForRelatedItems();

                // RAVE-257 set timestamp of ParentItem to sent a changed Message
                Application.Item.SetItemTimeStamp(this.ParentItem);

                // The three statements are only built here; they run further down in a fixed
                // order: ITEM, then ITEMREL as child, then ITEMREL as parent.
                string sItemKey = m_App.DataConn.SqlEncode(this.ItemKey);
                //---- update Item and ItemRel -------------
                sStepSQL = "UPDATE ITEM SET ITEM_DELETED=" + sSqlEncodedDateTime + " WHERE ITEM_KEY=" + sItemKey + " AND ITEM_DELETED IS NULL";
                sSqlCheck = "UPDATE ITEMREL SET ITEMREL_DELETED=" + sSqlEncodedDateTime + " WHERE CHILD_KEY=" + sItemKey + " AND ITEMREL_DELETED IS NULL";
                sSqlCheck2 = "UPDATE ITEMREL SET ITEMREL_DELETED=" + sSqlEncodedDateTime + " WHERE PARENT_KEY=" + sItemKey + " AND ITEMREL_DELETED IS NULL";
                // ADMINCONTREL rows are removed outright, not time-stamped, so the undo statements
                // below do not restore them.
                m_App.DataConn.SqlExec("DELETE FROM ADMINCONTREL WHERE REL_KEY = " + sItemKey);

                DeleteExternalSearchIndex();

                //Duplicate Linked Grid on Copy.
                //Need to rollback of ItemRel_Deleted while Undo Copy
                if (Application.DataConn.UndoTransactionInProgress == true)
                {
                    // Undo statements clear the stamp only on rows that carry this exact deletion
                    // time, so rows deleted earlier stay deleted.
                    string sUndoSqlCheck = "UPDATE ITEM SET ITEM_DELETED = NULL WHERE ITEM_KEY=" + sItemKey + " AND ITEM_DELETED = " + sSqlEncodedDateTime;
                    this.Application.DataConn.AppendUndoTransaction(sUndoSqlCheck);
                    sUndoSqlCheck = "UPDATE ITEMREL SET ITEMREL_DELETED = NULL WHERE CHILD_KEY=" + sItemKey + " AND ITEMREL_DELETED = " + sSqlEncodedDateTime;
                    this.Application.DataConn.AppendUndoTransaction(sUndoSqlCheck);
                    sUndoSqlCheck = "UPDATE ITEMREL SET ITEMREL_DELETED = NULL WHERE PARENT_KEY=" + sItemKey + " AND ITEMREL_DELETED = " + sSqlEncodedDateTime;
                    this.Application.DataConn.AppendUndoTransaction(sUndoSqlCheck);
                }
                //--- throw event
                m_App.ItemEvent("DELETE", ItemType, ItemKey, ParentItem);
                // fill fields with and disable fields with 'delete on item delete' and/or 'copy on item delete'
                string[] saRelItemKeys = null;
                string[] saDocKeys = null;
                string[] saRelatedDocKeys = null;
                string[] saParentsToUnlink = null;

                // The ITEM update always runs, because it is the first operand. The unlink-field
                // cleanup then follows only when a row changed, the type is ADDRESS, FOLDER or
                // DOCUMENT (case-sensitive), and no undo transaction is running.
                if (Application.DataConn.SqlExec(sStepSQL) > 0 && "|ADDRESS|FOLDER|DOCUMENT|".IndexOf("|" + ItemType + "|") >= 0 && !Application.DataConn.UndoTransactionInProgress)
                {
                    sItemType = this.ItemType;
                    string sRelationType = String.Empty;
                    string sFolderRelationType = String.Empty;
                    switch (sItemType)
                    {
                        case "ADDRESS":
                            {
                                sRelationType = "ADDRESSDOC1";
                                sFolderRelationType = "ADDRESSFOLD";
                            }
                            break;
                        case "FOLDER":
                            {
                                sRelationType = "FOLDERDOC1";
                                sFolderRelationType = "FOLDERFOLD";
                            }
                            break;
                        case "DOCUMENT":
                            {
                                sRelationType = "FOLDERDOC1";

                                // For documents, the folder and address links are collected now,
                                // before the ITEMREL updates below mark them deleted; they are
                                // audited afterwards.
                                saDocKeys = this.GetItemRelKeys("FOLDER", "FOLDERDOC1", false);
                                saRelItemKeys = this.GetItemRelKeys("ADDRESS", "ADDRESSDOC1", false);
                                saParentsToUnlink = this.GetRelItemKeys("FOLDER", "FOLDERDOC1", false);
                            }
                            break;
                    }
                    // Fields tied to each related document are cleared through the relation type
                    // chosen above.
                    System.Collections.ArrayList al = GetRelatedDocumentItems();

                    if (al != null)
                    {
                        saRelatedDocKeys = this.GetItemRelKeys("DOCUMENT", sRelationType, true);
                        foreach (GaltaNia.GaltaNia.RelatedDocument rel in al)
                        {
                            ClearUnlinkFields(rel.ItemKey, sRelationType, false);// unlink fields for deleted release too                           
                        }
                    }

                    string[] sRelatedFolderItems = this.GetRelItemKeys("FOLDER", sFolderRelationType, true);
                    if (sRelatedFolderItems != null)
                    {
                        if (sRelatedFolderItems.Length > 0)
                        {
                            foreach (string sRelataedFolderItemKey in sRelatedFolderItems)
                            {
                                ClearUnlinkFields(sRelataedFolderItemKey, sFolderRelationType, false);
                            }
                        }
                    }

                }
                //remove the link of the item with related items
                if (Application.DataConn.SqlExec(sSqlCheck) > 0)
                {
                    if (saRelItemKeys != null && saRelItemKeys.Length > 0)
                    {
                        AuditUnlinkRelatedItemAfterDelete(saRelItemKeys);
                    }

                    if (saDocKeys != null && saDocKeys.Length > 0)
                    {
                        AuditUnlinkRelatedItemAfterDelete(saDocKeys);
                    }
                }
                //remove the link of the item with related items
                if (Application.DataConn.SqlExec(sSqlCheck2) > 0)
                {
                    if (saRelatedDocKeys != null && saRelatedDocKeys.Length > 0)
                    {
                        AuditUnlinkRelatedItemAfterDelete(saRelatedDocKeys);
                    }
                }

                if (saParentsToUnlink != null && saParentsToUnlink.Length > 0)
                {
                    // Each folder that held the document gets a new timestamp.
                    foreach (string sParentKey in saParentsToUnlink)
                    {
                        m_App.Item.SetItemTimeStamp(sParentKey);
                    }
                }

                // By default, the counter for this item type under the direct parent is
                // decremented.
                String sParentKeyToDecrement = ParentItem;
                String sParentTypeToDecrement = ItemType;

                //if the item is a main item, and the parent is a book and the book is created in hierarchical mode, decrement the global counter
                if (m_App.MainItemTypes.IndexOf("|" + sParentTypeToDecrement.ToUpper() + "|") >= 0)
                {
                    // In a hierarchical book, a main item decrements two counters: the book's own
                    // (ParentItem with the item type) and the global one (the root book key with
                    // type GLOBALNUM).
                    if (this.Container.IsHierarchicalBook)
                    {
                        sParentKeyToDecrement = this.Container.HierarchicalRootBookKey;
                        Application.Lock.DecrementLockValue(ParentItem, sParentTypeToDecrement, string.Empty, DornenoGlobal.ConvertNullToInt64(ItemDataRow["IT_SEQUENCE"]));
                        sParentTypeToDecrement = "GLOBALNUM";
                    }
                }

                // Every decrement passes the item's IT_SEQUENCE value; a null value is converted
                // to an Int64 first.
                Application.Lock.DecrementLockValue(sParentKeyToDecrement, sParentTypeToDecrement, string.Empty, DornenoGlobal.ConvertNullToInt64(ItemDataRow["IT_SEQUENCE"]));

                // Decrement all autonumber counters
                foreach (DornenoField field in this.FormFields)
                {
                    if (field.AutoNum)
                    {
                        // Autonumber counters use the same ParentItem-based key that
                        // ProcessDefaultField incremented.
                        Application.Lock.DecrementLockValue(ParentItem, "AUTONUM_" + field.Field, string.Empty, DornenoGlobal.ConvertNullToInt64(ItemDataRow["IT_SEQUENCE"]));
                    }
                }

                // AUDIT
                if (m_App.IsAdminApp)
                {
                    m_App.Audit.Data.AddAuditData("ITEMTYPE_KEY|PARENT_KEY", ItemType + "|" + ParentItem, "DELETEITEM", ItemKey);
                }
                else
                {
                    m_App.AuditRecord("ITEM", ItemKey, App.AuditType.aDelete);
                }

                // Caches are reset before the linked math macros are recalculated.
                CacheReset();
                Reset();
                this.RecalcMathMacrosForLinkedItemsOnDelete();
            }
            catch (Exception ex)
            {
                Trace.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Hook for subclasses to block DeleteItem. The base class never locks.
        /// </summary>
        public virtual bool Locked()
        {
            return false;
        }

        /// <summary>
        /// audit the removed links between the deleted item and the specified related items
        /// </summary>
        /// <param name="saRelItemKeys">the keys of the related items</param>
        private void AuditUnlinkRelatedItemAfterDelete(string[] saRelItemKeys)
        {
            // Writes one ITEMREL delete audit per related key, each carrying the unlink attempt
            // details for this item's key.
            if (saRelItemKeys != null && saRelItemKeys.Length > 0)
            {
                foreach (string sRelItemKey in saRelItemKeys)
                {
                    m_App.AuditRecord("ITEMREL", sRelItemKey, App.AuditType.aDelete, string.Empty, DornenoApp.Db.Index.ItemRel, m_App.Audit.AuditLinkUnlinkItemAttempts(ItemKey, string.Empty, "Unlink"));
                }
            }
        }

        //-------------------------------------
        #region ArchiveSiblingDocuments
        //-------------------------------------
        /// <summary>
        /// Update the ARCHIVED field in all the document items, that are either/or/neither archived and/or linked to the specified item
        /// </summary>
        /// <param name="bArchive">true to archive, false to unarchive</param>
        /// <param name="bArchiveLinked">when true: process all book items linked to the item, when false: only process document items in exclusive book of item</param>
        private void ArchiveExclusiveLinkedDocuments(bool bArchive, bool bArchiveLinked)
        {
            // Nothing happens when only exclusive books apply and the container has none.
            try
            {
                int iArchiveInExclusiveDocBooks = 0;
                if (this.Container.ExclusiveDocumentBooks != null)
                {
                    iArchiveInExclusiveDocBooks = this.Container.ExclusiveDocumentBooks.Count;
                }

                if (bArchiveLinked || iArchiveInExclusiveDocBooks > 0)
                {
                    // The filter selects documents still in the opposite state. Archiving picks
                    // ARCHIVED that is null, '0' or 'N'; unarchiving picks '1'.
                    string sArchiveFilter = bArchive ? "(ARCHIVED IS NULL OR ARCHIVED = '0' OR ARCHIVED = 'N')" : "ARCHIVED = '1'";
                    string sRelateType = String.Empty;

                    // Folders use FOLDERDOC1, custom types look up their document relation, and
                    // any other type leaves the relation type empty.
                    if (String.Compare(this.ItemType, "FOLDER", true) == 0)
                    {
                        sRelateType = "FOLDERDOC1";
                    }
                    else if (this.Application.Item.IsCustomItemType(this.ItemType))
                    {
                        sRelateType = this.Application.Item.GetRelType(this.ItemType, "DOCUMENT");
                    }

                    string sDocumentKeys = ExclusiveChildren("DOCUMENT", sRelateType, sArchiveFilter, "R.CHILD_KEY");
                    if (sDocumentKeys.Length > 0)
                    {
                        // The keys come back quoted and comma-separated, so "'A','B'" becomes A
                        // and B.
                        sDocumentKeys = sDocumentKeys.Replace("'", "");
                        string[] saDocumentKeys = sDocumentKeys.Split(',');

                        // Only the non-linked mode with exclusive books checks each document for
                        // exclusiveness.
                        if (!bArchiveLinked && iArchiveInExclusiveDocBooks > 0)
                        {
                            ArchiveAllDocumentItems(bArchive, saDocumentKeys, true);
                        }
                        else
                        {
                            ArchiveAllDocumentItems(bArchive, saDocumentKeys, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Archive all the documents specified by the specified array
        /// </summary>
        /// <param name="bArchive">true to archive, false to unarchive</param>
        /// <param name="saDocumentKeys">The collection of items to process</param>
        /// <param name="bProcessOnlyExclusiveDocumentItems">when true, process only document items in an exclusive document book</param>
        private void ArchiveAllDocumentItems(bool bArchive, string[] saDocumentKeys, bool bProcessOnlyExclusiveDocumentItems)
        {
            try
            {
                // A single document object is reused by reassigning ItemKey for each key.
                // ArchiveDocumentItem catches its own errors, so one failing document does not
                // stop the rest.
                if (saDocumentKeys != null && saDocumentKeys.Length > 0)
                {
                    IGaltaNiaDocument itDocument = new GaltaNiaDocument();
                    itDocument.Application = this.Application;

                    for (int i = 0; i < saDocumentKeys.Length; i++)
                    {
                        itDocument.ItemKey = saDocumentKeys[i];
                        // Normal DornenoDocument instances are not collected with the bProcessOnlyExclusiveDocumentItems set
                        // to true. Therefore we have to check that has to do with the exclusive-ness ourselves.
                        if (bProcessOnlyExclusiveDocumentItems)
                        {
                            if (itDocument.IsExclusiveDocumentItem)
                            {
                                ArchiveDocumentItem(bArchive, itDocument);
                            }
                        }
                        else
                        {
                            ArchiveDocumentItem(bArchive, itDocument);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Archive changes the document in memory and Commit then saves it, so the two calls must
        /// stay in this order.
        /// </summary>
        private static void ArchiveDocumentItem(bool bArchive, IGaltaNiaDocument itDocument)
        {
            try
            {
                if (itDocument != null)
                {
                    itDocument.Archive(bArchive);
                    itDocument.Commit();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }
        //-------------------------------------
        #endregion
        //-------------------------------------

        /// <summary>
        /// Delete linked children of type 'sChildType' when the children are not connected to other parents AND are not allowed to live on their own
        /// </summary>
        /// <param name="sTimeStamp">the time stamp to be used for all related items get the same timestamp</param>
        /// <param name="sChildType">the itemtype of the children to search for</param>
        private void DeleteExclusiveLinkedChildren(string sTimeStamp, string sChildType)
        {
            // The child object is created once and reused for every child key. Each child is
            // deleted with the same timestamp, and its own DeleteItem cascades further.
            string sChildren = String.Empty;
            int i;
            IGaltaNia itTemp = null;

            try
            {
                // Join-now deletes a folder's linked documents regardless of the other document
                // settings.
                bool deleteLinkedDocumentsScanningFolders = DornenoApp.Config.IsJoinNow && 
                    string.Compare(this.ItemType, "FOLDER", StringComparison.InvariantCultureIgnoreCase) == 0 && 
                    string.Compare(sChildType, "DOCUMENT", StringComparison.InvariantCultureIgnoreCase) == 0;
                // Non-document children are always processed. Documents only when configured, when
                // the container has exclusive document books, or in the join-now folder case.
                if (String.Compare(sChildType, "DOCUMENT", true) != 0 || this.Application.Config.DeleteExclusiveLinkedDocuments || this.Container.ExclusiveDocumentBooks.Count > 0 || deleteLinkedDocumentsScanningFolders)
                {
                    string sChildKeyFilter = String.Empty;

                    // Fixed relation types serve folder documents and document TIFF blobs. Other
                    // pairs look up the relation type, except a non-custom BLOB, which gets none
                    // and deletes nothing.
                    if (String.Compare(this.ItemType, "FOLDER", true) == 0 && String.Compare(sChildType, "DOCUMENT", true) == 0)
                    {
                        sChildKeyFilter = "FOLDERDOC1";
                    }
                    else if (String.Compare(this.ItemType, "DOCUMENT", true) == 0 && String.Compare(sChildType, "BLOB", true) == 0)
                    {
                        sChildKeyFilter = "DOCUMENTTIFF";
                    }
                    else if (this.Application.Item.IsCustomItemType(this.ItemType) || String.Compare(this.ItemType, "BLOB", true) != 0)
                    {
                        sChildKeyFilter = this.Application.Item.GetRelType(this.ItemType, sChildType);
                    }

                    if (sChildKeyFilter.Length > 0)
                    {
                        sChildren = this.ExclusiveChildren(sChildType, sChildKeyFilter);
                    }

                    if (sChildren.Length > 0)
                    {
                        itTemp = Dorneno.GaltaNia.GaltaNia.GetItemFromType(sChildType);
                        string[] saChildren = sChildren.Split(',');

                        for (i = 0; i < saChildren.Length; i++)
                        {
                            if (saChildren[i].Length > 0)
                            {
                                // Quotes are stripped so the bare key can be assigned to ItemKey.
                                saChildren[i] = saChildren[i].Replace("'", "");
                                itTemp.Application = this.Application;
                                itTemp.ItemKey = saChildren[i];

                                if (String.Compare(sChildType, "DOCUMENT", true) == 0)
                                {
                                    IGaltaNiaDocument docItem = (itTemp as IGaltaNiaDocument);
                                    // Documents are deleted only when the config allows it, when
                                    // the document itself is exclusive, or in the join-now folder
                                    // case.
                                    if (this.Application.Config.DeleteExclusiveLinkedDocuments || docItem.IsExclusiveDocumentItem || deleteLinkedDocumentsScanningFolders)
                                    {
                                        docItem.DeleteItem(sTimeStamp);
                                    }
                                }
                                else
                                {
                                    itTemp.DeleteItem(sTimeStamp);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void RaiseUnLinkEventForRelatedItems()
        {
            try
            {
                // For every main item type, events are raised in both directions, so views on
                // either side of a link are refreshed.
                string[] arrItemTypes = m_App.MainItemTypes.Split('|');

                //The Linked Documents tab was not updating in some scenarios.
                foreach (string itemType in arrItemTypes)
                {
                    if (itemType.Length > 0)
                    {
                        RaiseUnLinkEventInternal(itemType, true);    // Item holds ItemType as child
                        RaiseUnLinkEventInternal(itemType, false);   // Item holds ItemType as parent
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void RaiseUnLinkEventInternal(string sItemType, bool bChild)
        {
            try
            {
                string[] saRelItemKeys = this.GetRelItemKeys(sItemType, bChild, GaltaNia.GaltaNia.ItemRelIncludeRecords.Active);
                if (saRelItemKeys != null && saRelItemKeys.Length > 0)
                {
                    foreach (string sRelatedItemtype in saRelItemKeys)
                    {
                        if (bChild == true)
                        {
                            m_App.ItemEvent("UNLINK", this.ItemType, this.ItemKey, sItemType + '\u0002'.ToString() + sRelatedItemtype + '\u0002'.ToString() + m_App.Item.GetRelType(this.ItemType, sItemType));
                        }
                        else
                        {
                            // In the parent direction, the event is raised for the related item
                            // and names this item as the other side.
                            m_App.ItemEvent("UNLINK", sItemType, sRelatedItemtype, this.ItemType + '\u0002'.ToString() + this.ItemKey + '\u0002'.ToString() + m_App.Item.GetRelType(sItemType, this.ItemType));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void RecalcMathMacrosForLinkedItemsOnDelete()
        {
            try
            {
                // Skipped when math macros or linked math updates are disabled. BLOB is added to
                // the main types checked.
                if (this.DisableMathMacros == false && this.DisableUpdateLinkedMathMacros == false)
                {
                    string[] arrItemTypes = (m_App.MainItemTypes + "|BLOB|").Split('|');
                    foreach (string itemType in arrItemTypes)
                    {
                        if (itemType.Length > 0)
                        {
                            bool bItemtypeCanBeChildOfOriginalItemtype = m_App.MayUseAsParent(this.ItemType, itemType);
                            if (bItemtypeCanBeChildOfOriginalItemtype)
                            {
                                // Deleted relations are included, because DeleteItem has just
                                // stamped this item's links as deleted.
                                RecalcMathMacrosForLinkedItems(itemType, bItemtypeCanBeChildOfOriginalItemtype, GaltaNia.GaltaNia.ItemRelIncludeRecords.Active | GaltaNia.GaltaNia.ItemRelIncludeRecords.Deleted);
                            }

                            bItemtypeCanBeChildOfOriginalItemtype = m_App.MayUseAsParent(itemType, this.ItemType);
                            if (bItemtypeCanBeChildOfOriginalItemtype)
                            {
                                // The second argument is always false here, because this branch
                                // runs only when the first check is true.
                                RecalcMathMacrosForLinkedItems(itemType, !bItemtypeCanBeChildOfOriginalItemtype, GaltaNia.GaltaNia.ItemRelIncludeRecords.Active | GaltaNia.GaltaNia.ItemRelIncludeRecords.Deleted);
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        //-------------------------------------

        #region UnDeleteitem

        public virtual void UndeleteItem()
        {
            // The parameterless overload always passes true.
            UndeleteItem(true);
        }

        #endregion

        #endregion
    }
}

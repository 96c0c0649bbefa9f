/*
 * Maintains ITEMREL rows that relate this item to another item key. Linking inserts a row and
 * unlinking soft-deletes one by setting ITEMREL_DELETED. Both directions use a flag to decide
 * which side is parent and which is child. Around that write they apply contact, address and
 * mailing-code rules and keep lock sequences, caches, relation extensions and timestamps in step,
 * then write an audit record and raise a LINK or UNLINK item event. Link and unlink call each
 * other for the mailing reltypes. While an undo transaction is open, unlink registers a reverse
 * statement for each change it makes.
 */
namespace Dorneno.GaltaNias {
    using System;
    using System.Data;
    using System.Diagnostics;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoDoc;
    using Dorneno.GaltaNia;


    public partial class OGaltaNia : IGaltaNia {
        /// <summary>
        /// Inserts one ITEMREL row between this item and sItemKeyToLink. With bLinkAsParent the
        /// other item becomes PARENT_KEY and this item CHILD_KEY; otherwise the roles are reversed.
        /// A negative lSequence asks for the next free sequence. sRelItemKey is passed by
        /// reference: when it is empty a new key is generated and handed back to the caller, so
        /// relation extensions and audit records can point at the new row. A null or empty
        /// sItemKeyToLink does nothing.
        /// </summary>
        public virtual void LinkItemByKey(string sItemKeyToLink, string sRelType, bool bLinkAsParent, Int64 lSequence, bool bPrimaryRel,
            string sItemTypeToLink, ref string sRelItemKey, string sItemRelExtra, string sRoleKey) {
            try {
                if (sItemKeyToLink != null && sItemKeyToLink.Length > 0) {
                    if (sItemTypeToLink == null || sItemTypeToLink.Length == 0) {
                        // The caller may leave the type out; it is then read from the item itself,
                        // because later type checks and the inserted row need it.
                        sItemTypeToLink = this.m_App.Item.GetItemType(sItemKeyToLink);
                    }

                    string sStatement, sChildType;
                    string sParKey = string.Empty;
                    string sParType = string.Empty;
                    string sChildKey = string.Empty;
                    string sChildType2 = string.Empty;
                    // These variables do not mirror the inserted columns one to one. In this
                    // branch sParType holds this item's type, which is the value written to
                    // CHILD_TYPE. The sequence query below compares CHILD_TYPE with it for that
                    // reason.
                    if (bLinkAsParent) {
                        sParKey = sItemKeyToLink;
                        sChildKey = this.ItemKey;
                        sChildType2 = sItemTypeToLink;
                        sParType = this.ItemType;

                        // Normalised to empty so the "|" + sRelType + "|" lookups below work; a
                        // null reltype matches none of the listed entries.
                        if (sRelType == null) {
                            sRelType = string.Empty;
                        }

                        // An address document or folder reltype aimed at a CONTACT parent is
                        // rewritten as a contact link. Both the linked type and the reltype
                        // change, so every later rule sees a contact relation.
                        if ("|ADDRESSDOC1|ADDRESSFOLD|".IndexOf("|" + sRelType + "|") >= 0) {
                            if (string.Compare(this.m_App.Item.GetItemType(sParKey), "CONTACT") == 0) {
                                sChildType2 = "CONTACT";
                                sItemTypeToLink = "CONTACT";
                                sRelType = this.GetRelTypeForContactLinkedAsAddress();
                            }
                        }
                    } else {
                        sParKey = this.ItemKey;
                        sChildKey = sItemKeyToLink;
                        sChildType2 = this.ItemType;
                        sParType = sItemTypeToLink;
                    }

                    // Reltypes listed in the configured pipe-separated list are always stored with
                    // sequence 0. This overrides any requested or allocated value, and it runs
                    // before the negative check, so no sequence is allocated for them.
                    if (("|" + this.m_App.Config.SkipSequenceForReltypes + "|").IndexOf("|" + sRelType + "|") >= 0) {
                        lSequence = 0;
                    }

                    // A negative sequence means "allocate one". If the lock subsystem may handle
                    // this parent, the lock hands out the number. Otherwise the highest live
                    // sequence for the same parent, child type and reltype is read and increased
                    // by one; for example, a maximum of 4 yields 5.
                    if (lSequence < 0) {
                        if (this.m_App.Lock.LinkMayUseLockItem(sParKey, sParType, sRelType)) {
                            // Book keys start with "AB_", and their sequence is drawn per book and
                            // type, not per reltype.
                            if (sParKey.StartsWith("AB_")) {
                                // als het een book betreft, dan geen rekening houden met 
                                // het reltype
                                lSequence = this.m_App.Lock.GetNewSequence(sParKey, sParType,
                                    this.m_App.User.UserName);
                            } else {
                                lSequence = this.m_App.Lock.GetNewSequence(sParKey, sParType,
                                    sRelType, this.m_App.User.UserName);
                            }
                        } else {
                            sStatement = "SELECT MAX(SEQUENCE) AS MAXSEQUENCE" +
                                " FROM ITEMREL" +
                                " WHERE PARENT_KEY = " +
                                this.m_App.DataConn.SqlEncode(sParKey) + " AND" +
                                " CHILD_TYPE = " + this.m_App.DataConn.SqlEncode(sParType) + " AND" +
                                " RELTYPE_KEY = " +
                                this.m_App.DataConn.SqlEncode(sRelType) +
                                " AND ITEMREL_DELETED IS NULL";
                            // The query returns a single string, which is converted to a number
                            // before it is incremented.
                            lSequence = (long)DornenoGlobal.ConvertStrToNum(this.m_App.DataConn.SqlFirstString(sStatement, Db.Index.ItemRelUk46));
                            lSequence++;
                        }
                    }

                    bool bSkipTimestampSet;
                    // sChildType2 is the type of the contact side in both branches. It is the
                    // linked item's type when linking as parent and this item's type otherwise.
                    if (0 == string.Compare(sChildType2, "CONTACT", true)) {
                        if ("|CONTACTMAIL1|CONTACTMAIL2|".IndexOf("|" + sRelType + "|") >= 0 &&
                                    !this.Application.Config.DoNotLinkAddressToMailingCodeIfSingle) {
                            // Een contact is gekozen als je een mailing code wilt linken.
                            // Als het betreffende contact maar 1 adres heeft, dan het adres
                            // in kwestie ook linken aan de mailing code.
                            string[] sAddrKeys = GetRelItemKeys("ADDRESS", "ADRCON1", false,
                                    "CHILD_KEY=" + this.m_App.DataConn.SqlEncode(sParKey));
                            // Only when the contact has exactly one ADRCON1 address does that
                            // address also get linked to the mailing code. With zero or several
                            // addresses nothing extra happens. In that case a CONTACTMAIL2 request
                            // is stored as CONTACTMAIL1.
                            if (sAddrKeys != null && sAddrKeys.Length == 1) {
                                if (string.Compare(sRelType, "CONTACTMAIL2", true) == 0) {
                                    sRelType = "CONTACTMAIL1";
                                }
                                string sFirstAddrKey = DornenoGlobal.ConvertNullAndTrim(sAddrKeys[0]);
                                // Skipped if an ADDRESSMAIL1 relation from that address already
                                // exists, so repeated links add no duplicate row.
                                if (!this.m_App.Item.ItemRelExists(sFirstAddrKey, sChildKey, "ADDRESS", sParType, "ADDRESSMAIL1")) {
                                    // The extra row makes the address the parent of sChildKey,
                                    // with fixed types ADDRESS and TABLECON, sequence 1 and not
                                    // primary.
                                    sStatement = "INSERT INTO ITEMREL(ITEMREL_KEY, PARENT_KEY, CHILD_KEY, PARENT_TYPE," +
                                                " CHILD_TYPE, SEQUENCE, RELTYPE_KEY, PRIMARY_REL)" +
                                                "VALUES('" + DornenoGlobal.DornenoGetUID() + "'," +
                                                this.m_App.DataConn.SqlEncode(sFirstAddrKey) + "," +
                                                this.m_App.DataConn.SqlEncode(sChildKey) + ",'ADDRESS','TABLECON',1,'ADDRESSMAIL1',0)";
                                    this.m_App.DataConn.SqlExec(sStatement);
                                }
                            }
                        }
                    }

                    // && binds tighter than ||. A CONTACTMAIL2 link always removes an existing
                    // CONTACTMAIL1 relation, while CONTACTMAIL1 removes CONTACTMAIL2 only when
                    // AllowMultiConBook is set. The two mailing reltypes therefore replace each
                    // other. Because sRelType may have been changed above, a CONTACTMAIL2 request
                    // turned into CONTACTMAIL1 follows the MAIL1 rule.
                    if (string.Compare(sRelType, "CONTACTMAIL1", true) == 0
                            && this.m_App.Config.AllowMultiConBook
                            || string.Compare(sRelType, "CONTACTMAIL2", true) == 0) {
                        UnlinkItemByKey(sItemKeyToLink,
                            string.Compare(sRelType, "CONTACTMAIL1", true) == 0 ? "CONTACTMAIL2" : "CONTACTMAIL1", bLinkAsParent);
                    }

                    // Before a new DOCCOPY row is written, every live DOCCOPY relation with the
                    // linked document as child and a DOCUMENT parent is soft-deleted, using the
                    // current time as the deletion stamp.
                    if (0 == string.Compare(sParType, "DOCUMENT") &&
                        0 == string.Compare(sChildType2, "DOCUMENT") &&
                        0 == string.Compare(sRelType, "DOCCOPY")) {
                        string sStatementDoc = "UPDATE ITEMREL SET ITEMREL_DELETED ="
                                                + this.m_App.DataConn.DateToSql(DateTime.Now, true) + " "
                                                + "WHERE RELTYPE_KEY = 'DOCCOPY' AND ITEMREL_DELETED IS NULL AND CHILD_KEY = " +
                                                this.m_App.DataConn.SqlEncode(sItemKeyToLink) + " AND PARENT_TYPE = 'DOCUMENT'";
                        this.Application.DataConn.SqlExec(sStatementDoc, Db.Index.ItemRelUk47);
                    }
                    // The column list is swapped with the direction so the VALUES part can always
                    // be written in the same order: linked key, this key, linked type, this type.
                    sStatement = "INSERT INTO ITEMREL(ITEMREL_KEY, ";
                    if (bLinkAsParent) {
                        sStatement = sStatement + "PARENT_KEY, CHILD_KEY, PARENT_TYPE, CHILD_TYPE";
                    } else {
                        sStatement = sStatement + "CHILD_KEY, PARENT_KEY, CHILD_TYPE, PARENT_TYPE";
                    }

                    sStatement = sStatement + ", RELTYPE_KEY, SEQUENCE, PRIMARY_REL) ";

                    // PRIMARY_REL is 1 when the caller asks for it, or when a CONTACT is linked to
                    // an ADDRESS item, which is always primary.
                    Int32 iPrimRel = 0;
                    if (bPrimaryRel) {
                        iPrimRel = 1;
                    } else if (string.Compare(sItemTypeToLink, "CONTACT") == 0 && string.Compare(this.ItemType, "ADDRESS") == 0) {
                        // in de Adressen table is een contact dat gelinkt wordt altijd primair ...
                        iPrimRel = 1;
                    }

                    // Make sure that for the following cases we use ItemType = "USRINFO" regardless
                    // of what's in the profile because we want to be able to do relationships between
                    // Users and these type of items:
                    //
                    // - ISAPI handler             (ItemKey = %PREVHANDLER%)
                    // - ASPX handler              (ItemKey = %HANDLER%)
                    if (string.Compare(sItemTypeToLink, "USRINFO") == 0 && string.Compare(sRelType, "CHECKOUT" + this.ItemType) == 0) {
                        sChildType = "USRINFO";
                    } else if (string.Compare(sItemKeyToLink, "%PREVHANDLER%") == 0 || string.Compare(sItemKeyToLink, "%HANDLER%") == 0) {
                        sChildType = "USRINFO";
                    } else if (string.Compare(sItemKeyToLink, "%USERROLE%", true) == 0) {
                        sChildType = "USRROLE";
                    } else {
                        sChildType = sItemTypeToLink;
                    }

                    // A caller-supplied relation key is reused as is; only an empty one is
                    // replaced. The value is written back through the ref parameter.
                    if (sRelItemKey.Length == 0) {
                        sRelItemKey = DornenoGlobal.DornenoGetUID();
                    }

                    // Trailing whitespace is trimmed from both item keys before they are stored.
                    sStatement = sStatement + "VALUES (" + this.m_App.DataConn.SqlEncode(sRelItemKey) + "," +
                                this.m_App.DataConn.SqlEncode(sItemKeyToLink.TrimEnd(Array.Empty<char>())) + "," +
                                this.m_App.DataConn.SqlEncode(this.ItemKey.TrimEnd(Array.Empty<char>())) + ",";

                    sStatement = sStatement + this.m_App.DataConn.SqlEncode(sChildType) + "," +
                                this.m_App.DataConn.SqlEncode(this.ItemType) + "," +
                                this.m_App.DataConn.SqlEncode(sRelType) + ", " +
                                this.m_App.DataConn.SqlEncode(lSequence) + ", " +
                                this.m_App.DataConn.SqlEncode(iPrimRel.ToString()) + ")";
                    // Everything after this point assumes the row exists. An exception from here
                    // on leaves the inserted row in place, as the catch comment states.
                    this.m_App.DataConn.SqlExec(sStatement);

                    // Controleer of het volgende item in de lijst is. Status wordt op 'Item gepasseerd' gezet.
                    if (sParKey.StartsWith("AB_HANDLED_") || sParKey.StartsWith("AB_FORWARDED_")) {
                        // For handled or forwarded books, NUM4 is kept at the smallest sequence
                        // linked so far. For example, NUM4 of 7 and a new sequence of 3 sets NUM4
                        // to 3, while a new sequence of 9 leaves it unchanged.
                        if (this.m_App.Item.QueryNumericField("NUM4", sParKey) > lSequence) {
                            this.m_App.Item.UpdateItemField(sParKey, "NUM4", lSequence.ToString());
                        }
                    }

                    // The cached pending-item count for an active book is dropped when a workflow
                    // link instance joins it, so the next read recounts.
                    if (sParKey.StartsWith("AB_ACTIVE_")
                        && string.Compare(this.ItemType, "WORKFLOWLINKINSTANCE", true) == 0
                        && this.Application.Cache.ExpiringCache != null) {
                        this.Application.Cache.ExpiringCache.Remove("PENDINGITEMCOUNT_" + sParKey);
                    }

                    if (string.Compare(sRelType, "FOLDERDOC1", true) == 0) {
                        // Both branches of the type argument resolve to the linked item's type.
                        // Whichever side is the folder is told about the other side, and only if
                        // it implements IGaltaNiaFolder.
                        IGaltaNia galtaNiaActive = GaltaNia.GetIGaltaNiaFromExpiringCache(sItemKeyToLink, this.m_App, bLinkAsParent ? sChildType2 : sParType);
                        if (galtaNiaActive != null) {
                            if (bLinkAsParent) {
                                if (galtaNiaActive is IGaltaNiaFolder) {
                                    ((IGaltaNiaFolder)galtaNiaActive).SendNotificationForLinkedItem(this);
                                }
                            } else {
                                if (this is IGaltaNiaFolder) {
                                    ((IGaltaNiaFolder)this).SendNotificationForLinkedItem(galtaNiaActive);
                                }
                            }
                        }

                        // The folder's linked-document cache is cleared even if the cached item
                        // lookup returned null.
                        this.ClearLinkedDocumentCache(sParKey);
                    }

                    // Only for a folder-document pair, in either direction, and only when the
                    // Protos licence option is enabled.
                    if (this.m_App.Config.License.LicenseOptionIsEnabled(ConfigLicense.LicenseOption.UseProtos)) {
                        if ((string.Compare(this.ItemType, "FOLDER") == 0 && string.Compare(sItemTypeToLink, "DOCUMENT") == 0) ||
                            (string.Compare(this.ItemType, "DOCUMENT") == 0 && string.Compare(sItemTypeToLink, "FOLDER") == 0)) {
                            this.InsertProtosTask("LINKEDDOCUMENT", sParKey, sChildKey);
                        }
                    }

                    // The remaining extension handling needs a non-empty sItemRelExtra and the
                    // extension table to be configured. sItemRelExtra and sRoleKey are read
                    // through Length, so they are expected to be non-null here.
                    if (this.m_App.Config.ItemRelExtensionExist) {
                        if (sItemRelExtra.Length > 0) { // There is an extra relitem extry
                            if (sRoleKey.Length > 0) {
                                // Saving Role and RelType is not enough to determine the RelExtra in case of
                                // Roles. The Key of the Role is also requiered, so we need to copy the string to a
                                // new RelExtension instance.
                                GaltaNiaRelExtension sourceRelExtension = new GaltaNiaRelExtension(sItemRelExtra);
                                ((GaltaNia)sourceRelExtension).Application = this.Application;
                                // The extension is copied onto the new relation key. The cached
                                // role, when found, is then linked to this item.
                                this.RelExtension.CreateFromSource(sRelItemKey, sourceRelExtension);
                                IGaltaNiaRole roleLinkedto = GaltaNia.GetIGaltaNiaFromExpiringCache(
                                        sRoleKey, this.Application, "ROLE") as IGaltaNiaRole;
                                if (roleLinkedto != null) {
                                    roleLinkedto.LinkRole(this);
                                }
                            } else {
                                // When sItemRelExtra is not an ADDRESS item, the listed contact
                                // and address document or folder reltypes copy the source
                                // extension. An ADDRESSMAIL1 link instead resets the matching
                                // TABLECON relation under sItemRelExtra to CONTACTMAIL1, the
                                // reverse of what unlinking ADDRESSMAIL1 does.
                                if (0 != string.Compare(this.m_App.Item.GetItemType(sItemRelExtra), "ADDRESS", true)) { // It is NOT an address live doc"
                                    if ("|CONTACTDOC1|CONTACTDOC2|CONTACTFOLD|CONTACTFOLD2|ADDRESSDOC1|ADDRESSFOLD|"
                                            .IndexOf(sRelType) > 0) {
                                        GaltaNiaRelExtension sourceRelExtension = new GaltaNiaRelExtension(sItemRelExtra);
                                        ((GaltaNia)sourceRelExtension).Application = this.Application;
                                        this.RelExtension.CreateFromSource(sRelItemKey, sourceRelExtension);
                                    } else {
                                        if (0 == string.Compare(sRelType, "ADDRESSMAIL1")) {
                                            // The TABLECON key is this item when this item is a
                                            // TABLECON, otherwise the linked item.
                                            sStatement = "UPDATE ITEMREL SET RELTYPE_KEY = 'CONTACTMAIL1' WHERE PARENT_KEY = " +
                                                this.Application.DataConn.SqlEncode(sItemRelExtra) + " AND CHILD_TYPE = 'TABLECON'" +
                                                " AND CHILD_KEY = " +
                                                this.Application.DataConn.SqlEncode(string.Compare(this.ItemType, "TABLECON") == 0 ? this.ItemKey : sItemKeyToLink) +
                                                " AND ITEMREL_DELETED IS NULL";
                                            this.Application.DataConn.SqlExec(sStatement, Db.Index.ItemRelUk46);
                                        }
                                    }
                                } else {
                                    // When sItemRelExtra is itself an address, the extension is
                                    // filled from that address key and this reltype, then created
                                    // for the new relation key.
                                    if ("|CONTACTMAIL1|CONTACTDOC1|CONTACTFOLD|CONTEXTRADR|"
                                        .IndexOf(sRelType) > 0) {
                                        this.RelExtension.SetItemRelExtension(sItemRelExtra, string.Empty, string.Empty, string.Empty, sRelType);
                                        this.RelExtension.CreateItemRelExtension(sRelItemKey);
                                    }
                                }
                            }
                        }
                    }


                    // Folder-in-folder links also pass through the case relation handling, with
                    // the already resolved parent and child keys.
                    if (string.Compare(sRelType, "FOLDERFOLD", true) == 0) {
                        this.LinkCaseRelation(sParKey, sChildKey, sRelType, bLinkAsParent);
                    }

                    bSkipTimestampSet = false;
                    // For ADRCON1 the related timestamps are updated here. When not linking as
                    // parent, UpdateItemsTimestamp already stamps this item, so the later
                    // SetTimestamp is skipped to avoid a second stamp.
                    if (0 == string.Compare(sRelType, "ADRCON1", true)) {
                        UpdateItemsTimestamp("ADDRESS", sRelType, bLinkAsParent);
                        bSkipTimestampSet = !bLinkAsParent; // Als naar een adres gelinkt wordt, hoeft de timestamp niet gezet te worden
                    }


                    // Linking a role to a user clears the cached menus of the user derived from
                    // sChildKey, so the new role's menus appear.
                    if (string.Compare(sParType, "USRINFO", true) == 0 && string.Compare(sChildType2, "USRROLE", true) == 0) {
                        this.m_App.Cache.CacheReset("MENU_EN_AB_ROOT|MENU_NL_AB_ROOT|MENU_EN_DE_ROOT|MENU_FR_AB_ROOT|PENDINGITEM_MENU_AB_ROOT",
                                                                                this.m_App.User.UserNameFromItemKey(sChildKey));
                    }

                    // A workflow link instance joining an active book as a pending item refreshes
                    // the activity's parent-books cache.
                    if ((this is IGaltaNiaWFLinkInstance) && sParKey.StartsWith("AB_ACTIVE_") && String.Compare(sRelType, "WFPENDINGITEM", true) == 0) {
                        this.m_App.Item.UpdateActivityParentBooksCache(sParKey, this as IGaltaNiaWFLinkInstance);
                    }

                    // Auditing and timestamps apply only to reltypes outside DONTAUDITRELTYPES,
                    // and an empty reltype is always audited. The LINK event is raised for every
                    // reltype whenever events are enabled.
                    if (this.m_bRaiseEvent) {
                        if (sRelType == null || sRelType.Length == 0 ||
                            (DONTAUDITRELTYPES).IndexOf("|" + sRelType + "|") < 0) {
                            // A reltype ending in ARCHIVEWF is audited as an unlink; any other
                            // reltype is audited as a link.
                            App.AuditType auditType = sRelType != null && sRelType.EndsWith("ARCHIVEWF") ? App.AuditType.UnLink : App.AuditType.Link;
                            // The DisplayContext marker stops a second audit record for the same
                            // linked key. It is set only for reltypes that
                            // ItemRelShouldBeDuplicated reports, so both rows of such a pair
                            // produce one record.
                            if (this.DisplayContext["RecordAudited" + sItemKeyToLink] == null) {
                                // ArchiveWf relations will be audited when deleting the target item (iferent from default behavior)
                                this.m_App.AuditRecord("ITEMREL", sRelItemKey, auditType, string.Empty, Db.Index.ItemRelAiAuIdIdx,
                                this.m_App.Audit.AuditLinkUnlinkItemAttempts(sItemKeyToLink, sItemTypeToLink, "Link"));
                                if (DornenoGlobal.ItemRelShouldBeDuplicated(sRelType)) {
                                    this.DisplayContext["RecordAudited" + sItemKeyToLink] =
                                        "RecordAudited" + sItemKeyToLink;
                                }
                            }
                            if (!bSkipTimestampSet) {
                                this.SetTimestamp();
                            }

                            // The linked item is stamped even when this item's own stamp was
                            // skipped for ADRCON1.
                            this.m_App.Item.SetItemTimeStamp(sItemKeyToLink);
                        }

                        this.m_App.ItemEvent("LINK", sChildType2, sParKey,
                            sParType + "\u0002" + sChildKey + "\u0002" + sRelType);
                    }
                }
            } catch (Exception ex) {
                // Every exception is traced and passed on to the caller. Statements
                // already executed before the failure stay executed.
                Trace.WriteLine(ex);
                throw;
            }
        }


        /// <summary>
        /// Unlinks without a relation extension key by passing an empty sItemRelExtra.
        /// </summary>
        public virtual void UnlinkItemByKey(string sItemKeyToUnlink, string sRelType, bool bWasParent) {
            this.UnlinkItemByKey(sItemKeyToUnlink, sRelType, bWasParent, string.Empty);
        }

        /// <summary>
        /// Soft-deletes the first live ITEMREL row matching this item, sItemKeyToUnlink, the
        /// direction and, when given, the reltype, by setting ITEMREL_DELETED to the current time.
        /// bWasParent mirrors bLinkAsParent in LinkItemByKey. An empty key returns at once. A null
        /// key throws on Length, is traced, and is not rethrown. Other failures are traced and
        /// rethrown, and earlier statements stay executed.
        /// </summary>
        public virtual void UnlinkItemByKey(string sItemKeyToUnlink, string sRelType, bool bWasParent, string sItemRelExtra) {
            try {
                if (sItemKeyToUnlink.Length == 0) {
                    return;
                }

                string sStatement;
                string sParKey, sChildKey;
                string sParTypeWhere;
                string sUnlinkDateTime;
                string sRelKey = string.Empty;
                string sChildType = string.Empty;
                string sParType = string.Empty;
                string sNewLinkParKey = string.Empty;
                Int64 lSequence = 0;

                // The names are mirrored relative to the columns. With bWasParent the row sought
                // has sItemKeyToUnlink as PARENT_KEY and this item as CHILD_KEY, the shape
                // LinkItemByKey writes with bLinkAsParent.
                if (bWasParent) {
                    sParKey = this.ItemKey;
                    sChildType = this.ItemType;
                    sChildKey = sItemKeyToUnlink;
                    sParTypeWhere = " AND CHILD_TYPE=" + this.m_App.DataConn.SqlEncode(sChildType);
                } else {
                    sParKey = sItemKeyToUnlink;
                    sChildKey = this.ItemKey;
                    sParType = this.ItemType;
                    sParTypeWhere = " AND PARENT_TYPE=" + this.m_App.DataConn.SqlEncode(sParType);
                }

                // One timestamp is taken and reused by every update and undo statement in this
                // call. Each undo statement therefore matches only the rows stamped by this
                // unlink.
                sUnlinkDateTime = this.m_App.DataConn.DateToSql(DateTime.Now, true);

                sStatement = "SELECT ITEMREL_KEY, CHILD_TYPE, PARENT_TYPE" +
                    " FROM ITEMREL WHERE PARENT_KEY=" + this.m_App.DataConn.SqlEncode(sChildKey) +
                    sParTypeWhere + " AND CHILD_KEY=" + this.m_App.DataConn.SqlEncode(sParKey) +
                    " AND ITEMREL_DELETED IS NULL";

                // With no reltype any live relation between the two items qualifies. Only the
                // first row returned is removed.
                if (sRelType != null && sRelType.Length > 0) {
                    sStatement = sStatement + " AND RELTYPE_KEY=" + this.m_App.DataConn.SqlEncode(sRelType);
                }

                DataSet cntResult;
                DataRow itemRow = this.m_App.DataConn.SqlFirstRow(sStatement, bWasParent ? Db.Index.ItemRelUk46 : Db.Index.ItemRelUk27);
                if (itemRow == null) {
                    // A CONTACTMAIL2 request with no such row retries as CONTACTMAIL1, since
                    // linking may have stored it under that reltype. Without a row there is no
                    // audit and no event.
                    if (sRelType != null && sRelType == "CONTACTMAIL2") {
                        UnlinkItemByKey(sItemKeyToUnlink, "CONTACTMAIL1", bWasParent, sItemRelExtra);
                    }

                    return;
                }

                sRelKey = DornenoGlobal.ConvertNullAndTrim(itemRow["ITEMREL_KEY"]);

                // Whichever type the direction did not provide is taken from the found row.
                if (sParType.Length == 0) {
                    sParType = DornenoGlobal.ConvertNullAndTrim(itemRow["PARENT_TYPE"]);
                }

                if (sChildType.Length == 0) {
                    sChildType = DornenoGlobal.ConvertNullAndTrim(itemRow["CHILD_TYPE"]);
                }

                sStatement = "UPDATE ITEMREL SET ITEMREL_DELETED=" + sUnlinkDateTime;
                sStatement = sStatement + " WHERE ";
                sStatement = sStatement + "ITEMREL_KEY=" + this.m_App.DataConn.SqlEncode(sRelKey);

                // The reverse statement is registered before the update runs. It restores only
                // rows carrying this exact deletion stamp.
                if (this.m_App.DataConn.UndoTransactionInProgress) {
                    string undoRelStatement = "UPDATE ITEMREL SET ITEMREL_DELETED = NULL WHERE ITEMREL_KEY=" +
                                              this.m_App.DataConn.SqlEncode(sRelKey) + " AND ITEMREL_DELETED=" + sUnlinkDateTime;
                    this.m_App.DataConn.AppendUndoTransaction(undoRelStatement);
                }

                // The relation extension is deleted for the listed contact reltypes, or when
                // either side's type can take a role. The listed-reltype check is a plain
                // substring search in the pipe list.
                if (this.m_App.Config.ItemRelExtensionExist) {
                    string relTypLst = "|CONTACTMAIL1|CONTACTDOC1|CONTACTFOLD|";
                    if ((sRelType != null && sRelType.Length > 0 && relTypLst.IndexOf(sRelType) > 0) ||
                        (this.m_App.Item.IsValidItemTypeForRole(sParType) || this.m_App.Item.IsValidItemTypeForRole(sChildType))) {
                        this.SetItemRelExtension(sItemKeyToUnlink, string.Empty, sRelType, bWasParent);
                        this.RelExtension.DeleteItemRelExtension();
                    }
                }


                // For ADRCON1 the related timestamps are updated before the relation row is
                // soft-deleted.
                if (0 == string.Compare(sRelType, "ADRCON1", true)) { // Als contact wordt ge-unlinked van adres, timestamp updaten
                    UpdateItemsTimestamp("ADDRESS", sRelType, bWasParent);
                }

                // The relation row itself is soft-deleted only here, after the extension and
                // timestamp work above.
                this.m_App.DataConn.SqlExec(sStatement);

                if (string.Compare(sRelType, "FOLDERDOC1", true) == 0) {
                    //Ook bij unlink het timeStamp bijwerken
                    this.ClearLinkedDocumentCache(sChildKey);
                    this.Application.Item.SetItemTimeStamp(sChildKey);
                }

                // Lock data is reset for the child side when the lock subsystem governs this
                // relation.
                if (this.m_App.Lock.LinkMayUseLockItem(sChildKey, sChildType, sRelType)) {
                    this.m_App.Lock.ResetLockData(sChildKey, sChildType, false, false);
                }

                switch (sRelType) {
                    case "CONTACTMAIL2":
                        // Only a CONTACT item cascades a CONTACTMAIL2 unlink to CONTACTMAIL1 as
                        // well. This call passes no extra, so it takes the empty sItemRelExtra
                        // path.
                        if (string.Compare(this.ItemType, "CONTACT") != 0) {
                            break;
                        }

                        UnlinkItemByKey(sItemKeyToUnlink, "CONTACTMAIL1", bWasParent);

                        break;
                    case "ADDRESSDOC1":
                    case "ADDRESSDOC2":
                    case "ADDRESSFOLD":
                    case "ADDRESSMAIL1":
                        // With an extra key, unlinking ADDRESSMAIL1 only turns the TABLECON
                        // relation under that key back into CONTACTMAIL2. The undo statement sets
                        // it to CONTACTMAIL1 again.
                        if (string.Compare(sRelType, "ADDRESSMAIL1") == 0 && sItemRelExtra.Length > 0) {
                            // Als hier weer een adres wordt unmailcode-ed, dan moet je opletten
                            // dat het binnenwerk van Adres -> Contact de CONTACTMAIL1 heeft die wij nu willen gebruiken,
                            // dan veranderd die in een CONTACTMAIL2.
                            sStatement = "UPDATE ITEMREL SET RELTYPE_KEY = 'CONTACTMAIL2' WHERE PARENT_KEY = " +
                                this.Application.DataConn.SqlEncode(sItemRelExtra) + " AND CHILD_TYPE = 'TABLECON'" +
                                " AND CHILD_KEY = " +
                                this.Application.DataConn.SqlEncode(string.Compare(this.ItemType, "TABLECON") == 0 ? this.ItemKey : sItemKeyToUnlink) +
                                " AND ITEMREL_DELETED IS NULL";
                            if (this.m_App.DataConn.UndoTransactionInProgress) {
                                string undoSatement = "UPDATE ITEMREL SET RELTYPE_KEY = 'CONTACTMAIL1' WHERE PARENT_KEY = " +
                                                                          this.Application.DataConn.SqlEncode(sItemRelExtra) + " AND CHILD_TYPE = 'TABLECON'"
                                                                          + " AND CHILD_KEY = " + this.Application.DataConn.SqlEncode(string.Compare(this.ItemType, "TABLECON") == 0 ? this.ItemKey : sItemKeyToUnlink)
                                                                          + " AND ITEMREL_DELETED IS NULL";
                                this.m_App.DataConn.AppendUndoTransaction(undoSatement);
                            }

                            this.m_App.DataConn.SqlExec(sStatement, Db.Index.ItemRelUk46);
                        } else {
                            // Otherwise every live contact-to-sParKey relation is collected for
                            // contacts that belong to sChildKey. Under AllowMultiConBook a contact
                            // belongs through a live ITEMREL row with sChildKey as parent;
                            // otherwise it belongs through the contact's IT_PARENT_KEY. For
                            // ADDRESSMAIL1, CONTACTMAIL2 relations are left out of the multi-book
                            // query.
                            if (this.Application.Config.AllowMultiConBook) {
                                sStatement = "SELECT R.ITEMREL_KEY, R.PARENT_KEY, R.RELTYPE_KEY "
                                             + "FROM ITEMREL R, ITEMREL R2 WHERE R.CHILD_KEY="
                                             + this.Application.DataConn.SqlEncode(sParKey)
                                             + " AND R.PARENT_TYPE='CONTACT' AND R.ITEMREL_DELETED IS NULL AND R.PARENT_KEY=R2.CHILD_KEY AND " +
                                               "R2.PARENT_KEY=" + this.Application.DataConn.SqlEncode(sChildKey)
                                             + " AND R2.CHILD_TYPE='CONTACT' AND R2.ITEMREL_DELETED IS NULL";
                                if (string.Compare(sRelType, "ADDRESSMAIL1", true) == 0) {
                                    sStatement = sStatement + " AND R.RELTYPE_KEY<>'CONTACTMAIL2'";
                                }

                                sStatement = this.m_App.DataConn.AddIndexHint(sStatement, Db.Index.ItemRelUk47, "R");
                                sStatement = this.m_App.DataConn.AddIndexHint(sStatement, Db.Index.ItemRelUk47, "R2");
                            } else {
                                sStatement =
                                    "SELECT R.ITEMREL_KEY, R.PARENT_KEY, R.RELTYPE_KEY FROM ITEMREL R, ITEM I WHERE R.CHILD_KEY=" +
                                    this.Application.DataConn.SqlEncode(sParKey) + " AND R.PARENT_TYPE='CONTACT' AND R.ITEMREL_DELETED IS NULL" +
                                    " AND R.PARENT_KEY=I.ITEM_KEY AND I.IT_PARENT_KEY=" + this.Application.DataConn.SqlEncode(sChildKey) +
                                    " AND I.ITEM_DELETED IS NULL";
                                sStatement = this.m_App.DataConn.AddIndexHint(sStatement, Db.Index.ItemRelUk47, "R");
                                sStatement = this.m_App.DataConn.AddIndexHint(sStatement, Db.Index.ItemUk30, "I");
                            }

                            // These are the contact relations the loop below gathers and removes.
                            cntResult = new DataSet("ITEMREL");
                            this.m_App.DataConn.SqlQuery(sStatement, cntResult, "ITEMREL");
                            // Als je bij een unlink zelf de parent bent, moet je ook alle relaties
                            // die de contacten naar jou hebben ook doen verdwijnen.
                            OGaltaNia tmpGaltaNia = null;
                            // Need to function, cannot use this here as it is already the object to unlink
                            if (!bWasParent) {
                                // When this item was the child, the fields are cleared on a
                                // separate object for the unlinked item, because this object is
                                // the other side of the relation.
                                tmpGaltaNia = new OGaltaNia(sItemKeyToUnlink, this.Application);
                            }

                            // With no matching contact relations there is nothing further to
                            // delete.
                            if (cntResult != null && cntResult.Tables.Count > 0 &&
                                cntResult.Tables["ITEMREL"].Rows.Count > 0) {
                                // Collects the SQL-encoded relation keys into a comma-separated
                                // list for a single IN clause.
                                DornenoStringList sLinkKeys = new DornenoStringList(true, false, ',');

                                foreach (DataRow rwContact in cntResult.Tables["ITEMREL"].Rows) {
                                    string contactItemRelKey = DornenoGlobal.ConvertNullAndTrim(rwContact["ITEMREL_KEY"]);
                                    string contactParentKey = DornenoGlobal.ConvertNullAndTrim(rwContact["PARENT_KEY"]);
                                    string contactRelType = DornenoGlobal.ConvertNullAndTrim(rwContact["RELTYPE_KEY"]);
                                    sLinkKeys.AddStringToList(this.Application.DataConn.SqlEncode(contactItemRelKey));
                                    // Fields are not cleared while an undo transaction is open;
                                    // only the relation rows are restored there.
                                    if (!this.m_App.DataConn.UndoTransactionInProgress) {
                                        if (bWasParent) {
                                            this.ClearUnlinkFields(contactParentKey, contactRelType, true, "", "");
                                        } else if (tmpGaltaNia != null) {
                                            tmpGaltaNia.ClearUnlinkFields(contactParentKey, contactRelType, true, "", "");
                                        }
                                    }
                                }
                                // The temporary item is committed only if clearing fields actually
                                // modified its row.
                                if (!this.m_App.DataConn.UndoTransactionInProgress && tmpGaltaNia != null
                                    && tmpGaltaNia.ItemDataRow.RowState == DataRowState.Modified) {
                                    tmpGaltaNia.Commit();
                                }
                                string contactsInString = sLinkKeys.ToString();

                                // Alles in één statement wegdoen
                                sStatement = "UPDATE ITEMREL SET ITEMREL_DELETED=" + sUnlinkDateTime + " WHERE ITEMREL_KEY IN (" + contactsInString + ")";
                                if (this.m_App.DataConn.UndoTransactionInProgress) {
                                    string undoContactsStatement = "UPDATE ITEMREL SET ITEMREL_DELETED = NULL WHERE ITEMREL_KEY IN (" + contactsInString + ")";
                                    this.m_App.DataConn.AppendUndoTransaction(undoContactsStatement);
                                }
                                this.m_App.DataConn.SqlExec(sStatement);
                            }
                        }

                        // Default types are filled in only when neither the direction nor the
                        // found row supplied them: FOLDER for ADDRESSFOLD, DOCUMENT otherwise,
                        // with ADDRESS as parent type.
                        if (sChildType.Length == 0) {
                            sChildType = string.Compare(sRelType, "ADDRESSFOLD") == 0 ? "FOLDER" : "DOCUMENT";
                        }
                        if (sParType.Length == 0) {
                            sParType = "ADDRESS";
                        }

                        break;
                    case "FOLDERDOC1":
                        // Removes the folder tab entry for the unlinked key and this item before
                        // the default types are set.
                        GaltaNiaFolderTab folderTab = new GaltaNiaFolderTab(sItemKeyToUnlink, this.Application);
                        folderTab.UnLinkFolderTab(sItemKeyToUnlink, this.ItemKey);
                        if (sChildType.Length == 0) {
                            sChildType = "DOCUMENT";
                        }

                        if (sParType.Length == 0) {
                            sParType = "FOLDER";
                        }

                        break;
                    case "ADRCON1":
                        // This applies only without AllowMultiConBook and only when the removed
                        // address is the contact's current IT_PARENT_KEY. The contact then moves
                        // to another ADRCON1 address, or to CONFILEUNDEF when none remains.
                        if (!this.Application.Config.AllowMultiConBook
                            &&
                            0 == string.Compare(sItemKeyToUnlink, DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["IT_PARENT_KEY"]), true)) {
                            sNewLinkParKey = this.Application.Item.GetRelParentKey(this.ItemKey, "ADDRESS", "ADRCON1");
                            if (sNewLinkParKey.Length == 0) {
                                sNewLinkParKey = "CONFILEUNDEF";
                            }

                            // The sequence is drawn even when another address is found, but
                            // IT_SEQUENCE is written only for the CONFILEUNDEF case.
                            lSequence = this.Application.Lock.GetNewSequence(sChildKey, sParKey, "ADRCON1",
                                this.Application.User.UserName);
                            sStatement = "UPDATE ITEM SET IT_PARENT_KEY = " + this.Application.DataConn.SqlEncode(sNewLinkParKey);
                            if (0 == string.Compare(sNewLinkParKey, "CONFILEUNDEF")) {
                                sStatement = sStatement + " , IT_SEQUENCE = " + lSequence.ToString();
                            }

                            sStatement = sStatement + " WHERE ITEM_KEY = " + this.Application.DataConn.SqlEncode(this.ItemKey);
                            if (this.m_App.DataConn.UndoTransactionInProgress) {
                                // The current parent and sequence are read before the update runs,
                                // so the undo statement restores the old values.
                                DataSet cntCon = new DataSet();
                                this.Application.DataConn.SqlQuery("SELECT IT_PARENT_KEY, IT_SEQUENCE" +
                                                                   " FROM ITEM WHERE ITEM_KEY = " +
                                                                   this.Application.DataConn.SqlEncode(this.ItemKey), cntCon, "ITEM");
                                if (cntCon.Tables.Count > 0) {
                                    string undoSatement = "UPDATE ITEM SET IT_PARENT_KEY = " +
                                                          this.Application.DataConn.SqlEncode(DornenoGlobal.ConvertNullAndTrim(cntCon.Tables[0].Rows[0]["IT_PARENT_KEY"])) +
                                                          " , IT_SEQUENCE = " +
                                                          DornenoGlobal.ConvertNullAndTrim(cntCon.Tables[0].Rows[0]["IT_SEQUENCE"]) + " WHERE ITEM_KEY = " +
                                                          this.Application.DataConn.SqlEncode(this.ItemKey);
                                    this.m_App.DataConn.AppendUndoTransaction(undoSatement);
                                }
                            }

                            // The BCONTACT relation from the CONFILEUNDEF container is added only
                            // if the ITEM update changed a row and the contact went to the
                            // container. Its undo deletes the new row by key.
                            if (this.Application.DataConn.SqlExec(sStatement) > 0 &&
                                0 == string.Compare(sNewLinkParKey, "CONFILEUNDEF")) {
                                string sItemRelKey = DornenoGlobal.DornenoGetUID();
                                sStatement = "INSERT INTO ITEMREL (ITEMREL_KEY, PARENT_KEY, CHILD_KEY, PARENT_TYPE, CHILD_TYPE, SEQUENCE, " +
                                             "RELTYPE_KEY, PRIMARY_REL) VALUES (" + this.m_App.DataConn.SqlEncode(sItemRelKey) +
                                             ",'CONFILEUNDEF'," + this.m_App.DataConn.SqlEncode(this.ItemKey) + ",'CONTAINER','CONTACT'," +
                                             lSequence.ToString() +
                                             ",'BCONTACT',1)";

                                this.Application.DataConn.SqlExec(sStatement);
                                if (this.m_App.DataConn.UndoTransactionInProgress) {
                                    string undoSatement = "DELETE FROM ITEMREL WHERE ITEMREL_KEY = " +
                                                          this.m_App.DataConn.SqlEncode(sItemRelKey);
                                    this.m_App.DataConn.AppendUndoTransaction(undoSatement);
                                }
                            }
                        }

                        break;
                }

                // The mirrored names mean this matches removing a role from a user. The affected
                // user's menu caches are cleared, derived from sParKey.
                if (0 == string.Compare(sChildType, "USRINFO", true) &&
                    0 == string.Compare(sParType, "USRROLE", true)) {
                    this.m_App.Cache.CacheReset("MENU_EN_AB_ROOT|MENU_NL_AB_ROOT|MENU_EN_DE_ROOT|MENU_FR_AB_ROOT|PENDINGITEM_MENU_AB_ROOT",
                                                                                this.m_App.User.UserNameFromItemKey(sParKey));
                }

                // Reltypes ending in WF, ARCHIVEWF among them, and those in DONTAUDITRELTYPES are
                // not audited here. An empty reltype is always audited.
                if (sRelType == null || sRelType.Length == 0 || (!sRelType.EndsWith("WF") &&
                    (DONTAUDITRELTYPES).IndexOf("|" + sRelType + "|") < 0)) {
                    // ArchiveWf relations will be audited when deleting the target item 
                    // Skip some link types to avoid flooding the ItemAudit table with useless records
                    this.m_App.AuditRecord("ITEMREL", sRelKey, App.AuditType.UnLink, string.Empty, Db.Index.ItemRelAiAuIdIdx,
                                           this.m_App.Audit.AuditLinkUnlinkItemAttempts(sItemKeyToUnlink, string.Empty, "Unlink"));
                }

                this.m_App.ItemEvent("UNLINK", sParType, sChildKey,
                    sChildType + "\u0002" + sParKey + "\u0002" + sRelType);

                // Field clearing is left out during undo, matching the contact loop above.
                if (!this.m_App.DataConn.UndoTransactionInProgress) {
                    this.ClearUnlinkFields(sItemKeyToUnlink, sRelType, bWasParent, sParType, sChildType);
                }
            }
            catch (Exception ex) {
                Trace.WriteLine(ex);
                // Exceptions are rethrown for any non-null key. A null key, which fails at the
                // first Length check, is only traced.
                if (sItemKeyToUnlink != null) {
                    throw;
                }
            }
        }


        /// <summary>
        /// Stamps the items a relation change affects. When this item is not the parent side, only
        /// this item is stamped. Otherwise every item of sRelItemType related through sRelType is
        /// stamped. Exceptions are traced and swallowed, so a timestamp failure never aborts the
        /// link or unlink that called it.
        /// </summary>
        protected void UpdateItemsTimestamp(string sRelItemType, string sRelType, bool bLinkAsParent) {
            try {
                if (!bLinkAsParent) {
                    this.SetTimestamp();
                } else {
                    // Each related key found for the given type and reltype is stamped one by one.
                    foreach (string sItemKey in this.GetRelItemKeys(sRelItemType, sRelType, false)) {
                        this.Application.Item.SetItemTimeStamp(sItemKey);
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex);
            }
        }
    }
}

/*
 * Defines item classes for user roles, actions, decisions and recent items, plus a factory that
 * turns a type name into one of these item objects. ItemFactory.CreateObject takes the first
 * argument as the type name and builds an instance through GetItemInstance. It then passes any
 * remaining arguments to a method named Init, called by reflection. The user-role class keeps a
 * role's action books in step with its name: it creates them on request and, when the name changes
 * during Commit, moves them to the new keys and clears caches before the base commit runs. The
 * recent-item class keeps an ordered list inside the user's recent container, stores each position
 * as the SEQUENCE of an ITEMREL row, and removes the entry that falls past the configured maximum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoImage;
using Dorneno.GaltaNia;
using Dorneno.DornenoSec;

namespace Dorneno.GaltaNias
{
    #region UserRole
    /// <summary>
    /// A user role item whose name is stored in SUBJECT1. The role's action books and pending-work
    /// checks are all keyed on forms of that name, so renaming the role must also move those books.
    /// </summary>
    public class OGaltaNiaUserRole : OGaltaNia, IGaltaNiaUserRole
    {
        #region Constructors

        public OGaltaNiaUserRole()
        {
        }

        /// <summary>
        /// Passes a null App to the base constructor, so the application has to be supplied some
        /// other way before members that use Application are called.
        /// </summary>
        public OGaltaNiaUserRole(string sItemKey)
            : this(sItemKey, null)
        {
        }

        public OGaltaNiaUserRole(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }

        #endregion

        public string UserRoleName
        {
            // ToString on a DBNull value gives an empty string, so a missing name comes back as ""
            // rather than null; unlike other readers in this file, the value is not trimmed.
            get { return this.ItemDataRow["SUBJECT1"].ToString(); }
        }

        /// <summary>
        /// Creates the role's action books: a ROOT book labelled with the role name, then ACTIVE,
        /// HANDLED, optionally FORWARDED, and INACTIVE. It does nothing when Application is null,
        /// and any exception is only written to the trace.
        /// </summary>
        public void InitActionBooksForUserRole()
        {
            try
            {
                if (this.Application != null)
                {
                    // The name with illegal characters removed is passed to every InitActionBook
                    // call, while the raw name is used only as the ROOT book's label.
                    string sUserRole = DornenoUserRole.ReplaceIllegalCharacters(this.UserRoleName, string.Empty);

                    this.Application.Item.InitActionBook("ROOT", this.UserRoleName, sUserRole, true);
                    this.Application.Item.InitActionBook("ACTIVE", "Actief", sUserRole, true);
                    this.Application.Item.InitActionBook("HANDLED", "Afgehandeld", sUserRole, true);
                    // FORWARDED is created only when StoreForwardedActions is on; it is given the
                    // same "Wacht" label as the INACTIVE book created after it.
                    if (this.Application.Config.StoreForwardedActions)
                    {
                        this.Application.Item.InitActionBook("FORWARDED", "Wacht", sUserRole, true);
                    }
                    this.Application.Item.InitActionBook("INACTIVE", "Wacht", sUserRole, true);
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Returns false when the role is locked or still has pending workflow items, and true
        /// otherwise. Exceptions are caught and written to the trace.
        /// </summary>
        public bool DeleteValidation()
        {
            bool bAllowDelete = true;

            try
            {
                if (this.Locked())
                {
                    Trace.WriteLine("Ztc UserRole " + this.ItemKey + " can not be deleted");
                    return false;
                }
                else
                {
                    // Counts pending items in the ACTIVE book, whose key is "AB_ACTIVE_" followed
                    // by the value from DornenoUser.ToUserKey18 for the role name.
                    int iCount = this.Application.Item.CountChildren("AB_ACTIVE_" + DornenoUser.ToUserKey18(this.UserRoleName), "WORKFLOWLINKINSTANCE", "WFPENDINGITEM");
                    // The INACTIVE book is only counted when ACTIVE has none, so a single non-zero
                    // count from either book is enough to block deletion.
                    if (iCount <= 0)
                    {
                        iCount = this.Application.Item.CountChildren("AB_INACTIVE_" + DornenoUser.ToUserKey18(this.UserRoleName), "WORKFLOWLINKINSTANCE", "WFINACTIVEPENDINGITEM");
                    }

                    if (iCount > 0) bAllowDelete = false;
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return bAllowDelete;
        }

        public override bool Locked()
        {
            // Asks MappedInZtcDataSet whether this item key appears in the Handlingrole set under
            // itemkey; a mapped role counts as locked, which also blocks deletion.
            return this.Application.Item.MappedInZtcDataSet("Handlingrole", "itemkey", this.ItemKey, null, true);
        }

        /// <summary>
        /// When SUBJECT1 changed, rebuilds menu state, clears name caches and moves action books to
        /// the new name. Only after that does it call base.Commit, which runs whether or not the
        /// name changed. Exceptions are traced rather than thrown, so callers get no failure
        /// signal.
        /// </summary>
        public override void Commit()
        {
            try
            {
                // Renaming affects the user menu, so its timestamp is bumped and every cache
                // depending on AB_ROOT is reset before the book keys are moved.
                if (this.ItemFieldChanged("SUBJECT1"))
                {
                    //Set timestamp for UserMenu file to rebuild menu
                    this.Application.Item.SetItemTimeStamp("USERMENU");
                    //Invalidate user menu cache
                    this.Application.Cache.CacheReset(this.Application.Cache.CacheDepends("AB_ROOT"), string.Empty, string.Empty);

                    string sUserRoleAfterEdit = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1"]);
                    // DataRowVersion.Original holds the name as it was before this edit, so the
                    // old and the new name are both available here.
                    string sUserRoleBeforeEdit = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1", DataRowVersion.Original]);

                    //Clear CacheUserRoleKeyFromNameNameCache 
                    this.Application.UserRole.ClearUserRoleKeyFromNameCache(sUserRoleAfterEdit);
                    // Both names are cleared from the key-from-name cache, so neither the old nor
                    // the new name resolves to a stale key.
                    this.Application.UserRole.ClearUserRoleKeyFromNameCache(sUserRoleBeforeEdit);

                    string sActionBooksBeforeNameChange = string.Empty, sActionBooksAfterNameChange = string.Empty;
                    // Builds two pipe-separated key lists in one loop over the same five suffixes,
                    // so entries pair up by position. Renaming role A to B gives lists of the form
                    // "AB_ROOT_<key of A>|AB_ACTIVE_<key of A>|..." and "AB_ROOT_<key of
                    // B>|AB_ACTIVE_<key of B>|...".
                    foreach (string sActionBook in "ROOT|ACTIVE|INACTIVE|HANDLED|FORWARDED".Split('|'))
                    {
                        // Skips empty segments that Split would yield from doubled or trailing
                        // separators.
                        if (sActionBook.Length > 0)
                        {
                            DornenoGlobal.AddStringToList(ref sActionBooksBeforeNameChange, "AB_" + sActionBook + "_" + this.Application.UserRole.ToUserRoleKey18(sUserRoleBeforeEdit), "|");
                            DornenoGlobal.AddStringToList(ref sActionBooksAfterNameChange, "AB_" + sActionBook + "_" + this.Application.UserRole.ToUserRoleKey18(sUserRoleAfterEdit), "|");
                        }
                    }

                    if (this.Application != null)
                    {
                        // Moves the books from the old keys to the new ones under the new name,
                        // then points activity handlers at the new role key.
                        this.Application.Item.UpdateActionBooks(sActionBooksBeforeNameChange, sActionBooksAfterNameChange, sUserRoleAfterEdit);
                        this.Application.Item.UpdateHandlerOfActivities(this.Application.UserRole.ToUserRoleKey18(sUserRoleAfterEdit), sUserRoleAfterEdit, false);
                    }
                }

                base.Commit();
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }
        }
    }
    #endregion

    /// <summary>
    /// Creates item objects from a type name given as the first construction argument.
    /// </summary>
    public class ItemFactory : IDornenoObjectFactory
    {
        #region IDornenoObjectFactory Members

        /// <summary>
        /// For example, ("DOCUMENT", key, app) becomes GetItemInstance("DOCUMENT") followed by
        /// Init(key, app). With no arguments the type is empty, so a plain OGaltaNia is returned
        /// without Init. If the first argument is not a string, the cast throws and null is
        /// returned.
        /// </summary>
        public object CreateObject(params object[] oInitArgs)
        {
            try
            {
                string sType = string.Empty;
                IGaltaNia it;

                if (oInitArgs != null && oInitArgs.Length > 0)
                {
                    sType = (string)oInitArgs[0];
                    // Shifts the remaining arguments into a new array one slot shorter; with only
                    // a type name, it ends up empty and Init is skipped.
                    object[] oInit = new object[oInitArgs.Length - 1];
                    Array.Copy(oInitArgs, 1, oInit, 0, oInitArgs.Length - 1);
                    oInitArgs = oInit;
                }

                it = GetItemInstance(sType);

                if (oInitArgs != null && oInitArgs.Length > 0)
                {
                    // The result of InitialiseItem is not checked, so an item whose Init failed is
                    // still returned to the caller.
                    InitialiseItem(it, oInitArgs);
                }

                return it;
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Calls a method named Init on the item's runtime type through reflection, letting the
        /// binder choose the overload that matches the argument types. Returns false when no
        /// overload fits or Init throws.
        /// </summary>
        internal bool InitialiseItem(IGaltaNia it, object[] oInitArgs)
        {
            try
            {
                it.GetType().InvokeMember("Init", System.Reflection.BindingFlags.InvokeMethod, null, it, oInitArgs);
                return true;
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }

            return false;
        }

        /// <summary>
        /// Maps a type name to a new item object and falls back to the base OGaltaNia for unknown
        /// names. A null name makes StartsWith throw, so null is returned instead.
        /// </summary>
        protected virtual IGaltaNia GetItemInstance(string sType)
        {
            IGaltaNia it = null;

            try
            {
                //DC-266: Ajax calls passes it as 'IGaltaNia...'
                if (sType.StartsWith("IGaltaNia"))
                {
                    // "IGaltaNiaDocument" becomes "DOCUMENT". Names without the prefix are not
                    // upper-cased, so "document" does not match any case and falls to the default.
                    sType = sType.Replace("IGaltaNia", "").ToUpper();
                }

                switch (sType)
                {
                    case "DOCUMENT": it = new OGaltaNiaDocument(); break;
                    case "ADDRESS": it = new OGaltaNiaAddress(); break;
                    case "FOLDER": it = new OGaltaNiaFolder(); break;
                    case "CONTAINER": it = new OGaltaNiaContainer(); break;
                    case "RECENTCONTAINER": it = new OGaltaNiaRecentContainer(); break;
                    case "RECENTITEM": it = new OGaltaNiaRecentItem(); break;
                    case "SCAN": it = new OGaltaNiaScan(); break;
                    case "CONTACT": it = new OGaltaNiaContact(); break;
                    // USER and USRINFO both create OGaltaNiaUser; USRROLE and USERROLE, further
                    // down, both create OGaltaNiaUserRole.
                    case "USER":
                    // Several aliases map to the same class. Both USRROLE and USERROLE create
                    // OGaltaNiaUserRole.
                    case "USRINFO": it = new OGaltaNiaUser(); break;
                    case "BLOB": it = new OGaltaNiaBlob(); break;
                    case "ACTIVITY": it = new OGaltaNiaActivity(); break;
                    case "USRROLE": it = new OGaltaNiaUserRole(); break;
                    case "TEMPLATEBLOCK": it = new OGaltaNiaTemplateBlock(); break;
                    case "FAVORITE":
                    case "FAVORITES": it = new OGaltaNiaFavorite(); break;
                    case "LBCATALOG": it = new OGaltaNiaLBcatalog(); break;
                    case "CHECKLIST": it = new OGaltaNiaChecklist(); break;
                    case "CHECK": it = new OGaltaNiaCheck(); break;
                    case "REL_EXTENSION":
                    case "RELEXTENSION": it = new OGaltaNiaRelExtension(); break;
                    case "DESTRUCTIONLIST": it = new OGaltaNiaDestructionList(); break;
                    case "TABLE": it = new OGaltaNiaTable(); break;
                    case "SELECTION": it = new OGaltaNiaSelection(); break;
                    case "TEMPLATE": it = new OGaltaNiaTemplate(); break;
                    case "ADMINLEVEL": it = new OGaltaNiaAdminLevel(); break;
                    case "ADMINCONTAINER": it = new OGaltaNiaAdminContainer(); break;
                    case "USERROLE": it = new OGaltaNiaUserRole(); break;
                    case "MAILBOX": it = new Dorneno.GaltaNia.OGaltaNiaMailBox(); break;
                    case "RPT": it = new OGaltaNiaRpt(); break;
                    case "ACTION": it = new OGaltaNiaAction(); break;
                    case "HTMLTEMPLATE": it = new OGaltaNiaHtmlTemplate(); break;
                    case "MANAGEMENTREPORTQUERY": it = new OGaltaNiaManagementReportQuery(); break;
                    case "ADMINDATA": it = new OGaltaNiaAdminData(); break;
                    case "FOLDERTAB": it = new OGaltaNiaFolderTab(); break;
                    case "BOOKDATA": it = new OGaltaNiaBookData(); break;
                    case "ROLE": it = new OGaltaNiaRole(); break;
                    case "CASERELATION": it = new OGaltaNiaCaseRelation(); break;
                    case "QRSPLITTERPAGE": it = new OGaltaNiaQrSplitterPage(); break;
                    case "DECISION": it = new OGaltaNiaDecision(); break;
                    case "GEOMAPLAYER": it = new OGaltaNiaGeoMapLayer(); break;
                    case "DECISIONCHAPTER": it = new OGaltaNiaDecisionChapter(); break;
                    case "APPROVALROUTE": it = new OGaltaNiaApprovalRoute(); break;
                    // Unknown types still get a usable generic item instead of null.
                    default: it = new OGaltaNia(); break;
                }
            }
            catch (System.Exception ex)
            {
                Trace.Write(ex);
            }

            return it;
        }
    }

    #region Action
    /// <summary>
    /// An action definition whose settings are stored in generic row columns (BOL, NUM, TEXT,
    /// SUBJECT1) and read through typed properties.
    /// </summary>
    public class OGaltaNiaAction : OGaltaNia, IGaltaNiaAction
    {
        #region IGaltaNiaAction Members

        public bool Explanatory
        {
            get { return DornenoGlobal.ConvertNullToBool(this.ItemDataRow["BOL3"]); }
        }

        /// <summary>
        /// Gets a value indicating whether action is an notification or protocol action used in workflow resolution
        /// </summary>
        public ActionExecutionType UseWorkflow
        {
            // NUM3 is converted to an integer and cast straight to the enum, so a stored number
            // with no named member still comes through as that raw value.
            get { return (ActionExecutionType)DornenoGlobal.ConvertNullToInt32(this.ItemDataRow["NUM3"]); }
        }

        public string Description
        {
            get { return DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1"]); }
        }

        public double MinTime
        {
            // NUM2 is trimmed to text and then parsed as a number, so an empty cell goes through
            // ConvertStrToNum rather than a direct numeric read.
            get { return (double)DornenoGlobal.ConvertStrToNum(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["NUM2"])); }
        }

        /// <summary>
        /// An explicit interface member, so it can only be read through an IGaltaNiaAction
        /// reference.
        /// </summary>
        double IGaltaNiaAction.DueTerm
        {
            get { return (double)DornenoGlobal.ConvertStrToNum(DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["NUM1"])); }
        }

        public bool CalculateInWorkdays
        {
            get { return DornenoGlobal.ConvertNullToBool(this.ItemDataRow["BOL2"]); }
        }

        public string RappelSetting
        {
            get { return DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["TEXT2"]); }
        }

        #endregion

        /// <summary>
        /// Only BOL4 and ITEMPROFILE_KEY are adjusted; all other field definitions are left as they
        /// arrive.
        /// </summary>
        public override void SetFormFieldProperties(System.Data.DataRow drField, string sFieldName)
        {
            switch (sFieldName)
            {
                case "BOL4":
                    {
                        // BOL4 is hidden from both form and list when workflow is turned off in
                        // config.
                        if (!this.Application.Config.UseWorkflow)
                        {
                            drField["SHOW_IN_FORM"] = "0";
                            drField["SHOW_IN_LIST"] = "0";
                        }
                        break;
                    }
                case "ITEMPROFILE_KEY":
                    {
                        // The profile field is always shown, as a single-value choice from the
                        // ACTPROFILES table.
                        drField["SHOW_IN_FORM"] = "1";
                        drField["TABLE_KEY"] = "ACTPROFILES";
                        drField["TABLEVALUES"] = "1";
                        drField["MAX_ONE_TABLEVALUE"] = "1";
                        break;
                    }
            }
        }

        /// <summary>
        /// After the base creates the row, sets the profile default, derives a type prefix from the
        /// parent key, and commits at once. Returns false without committing when the base fails.
        /// </summary>
        public override bool NewItem(string sParentKey, string sItemType)
        {
            if (base.NewItem(sParentKey, sItemType))
            {
                this.ItemDataRow["ITEMPROFILE_KEY"] = this.Application.Config.UseWorkflow ? "WORKFLOWLINKINSTANCE" : "ACTIVITYDEF";
                // The prefix is everything before the last "ACTION" in the parent key.
                // "FOLDERACTION" gives index 6 and so ITEMTYPE_KEY2 "FOLDER"; a parent of just
                // "ACTION" gives an empty prefix; a parent without "ACTION" leaves the field
                // untouched.
                int iExtraText = sParentKey.LastIndexOf("ACTION");
                if (iExtraText != -1)
                {
                    this.ItemDataRow["ITEMTYPE_KEY2"] = sParentKey.Substring(0, iExtraText);
                }
                this.Commit();

                return true;
            }

            return false;
        }

        protected override bool FetchItemData()
        {
            bool bResult = base.FetchItemData();

            // Rows loaded with an empty profile key get the same default as NewItem, chosen by the
            // workflow setting. This only changes the row in memory; nothing is committed here.
            if (bResult && DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEMPROFILE_KEY"]).Length == 0)
            {
                this.ItemDataRow["ITEMPROFILE_KEY"] = this.Application.Config.UseWorkflow ? "WORKFLOWLINKINSTANCE" : "ACTIVITYDEF";
            }

            return bResult;
        }

        public override string DornenoString(string sLanguage, string sStringType)
        {
            // Every language and string type gets the same trimmed SUBJECT1.
            return DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["SUBJECT1"]);
        }

        /// <summary>
        /// Only items typed ACTION (compared case-insensitively) whose parent is exactly
        /// FOLDERACTION or DOCUMENTACTION can be locked. They are locked when mapped as a
        /// manual-decision action type or as an action type; every other case, including an
        /// exception, returns false.
        /// </summary>
        public override bool Locked()
        {
            try
            {
                //Had to check parent exactly once because generic action checks are created with parent FOLDERACTION/DOCUMENTACTION 
                //while type specific action checks are created with custom parent with the type name
                if (string.Compare(this.ItemType, "ACTION", true) == 0)
                {
                    switch (this.ParentItem)
                    {
                        case "FOLDERACTION":
                        case "DOCUMENTACTION": return this.Application.Item.MappedInZtcDataSet("actiontypemanualdecision", "itemkey", this.ItemKey, null, true)
                                                || this.Application.Item.MappedInZtcDataSet("actiontype", "itemkey", this.ItemKey, null, true); //For ActionTypes only
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return false;
        }

    }
    #endregion

    /// <summary>
    /// A decision item that, inside a decision book, can find the one folder it belongs to.
    /// </summary>
    public class OGaltaNiaDecision : OGaltaNia, IGaltaNiaDecision, IDornenoExclusiveItem
    {
        #region Fields
        /// <summary>
        /// Holds the folder once found; it stays null when no key was found, so the lookup runs
        /// again on each read.
        /// </summary>
        private IGaltaNiaFolder m_diExclusiveParentFolderItem;
        #endregion // Fields

        #region Constructors
        public OGaltaNiaDecision()
        {
        }

        public OGaltaNiaDecision(string sItemKey)
            : this(sItemKey, null)
        {
        }

        public OGaltaNiaDecision(string sItemKey, App app)
            : base(sItemKey, app)
        {
        }
        #endregion // Constructors

        /// <summary>
        /// Returns null outside decision books. A folder key passed in through DisplayContext takes
        /// priority over a relation lookup, and the folder is then fetched from the expiring cache
        /// as type FOLDER.
        /// </summary>
        public IGaltaNiaFolder ExclusiveParentFolderItem
        {
            get
            {
                try
                {
                    if (m_diExclusiveParentFolderItem == null)
                    {
                        if (this.Container.IsDecisionBook)
                        {
                            string sFolderKey;

                            if (this.DisplayContext.Contains("DecisionExclusiveParentFolderItem"))
                            {
                                // The "as string" cast turns a non-string context value into null,
                                // which the key check below then skips.
                                sFolderKey = this.DisplayContext["DecisionExclusiveParentFolderItem"] as string;
                            }
                            else
                            {
                                // Connect applications and the Connect background service, when
                                // AllowDeleted is set, pass the extra true flag so the lookup can
                                // still reach a parent folder for a decision that has been
                                // deleted.
                                if ((this.Application.AppId.StartsWith("CONNECT-") || 0 == string.Compare(this.Application.AppId, "CONTINUOUSBACKGROUNDSERVICE_CONNECTEVENTS", true)) && this.AllowDeleted)
                                {
                                    sFolderKey = this.Application.Item.GetRelParentKey(this.ItemKey, "FOLDER", "FOLDERCDECISION", true);
                                }
                                else
                                {
                                    //Normal scenario: Decisions in final state are typically deleted
                                    sFolderKey = this.Application.Item.GetRelParentKey(this.ItemKey, "FOLDER", "FOLDERCDECISION");
                                }
                            }

                            if ((sFolderKey != null) && (sFolderKey.Length > 0))
                            {
                                // A cached item that is not an IGaltaNiaFolder becomes null
                                // through the "as" cast and leaves the field unset.
                                m_diExclusiveParentFolderItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromExpiringCache(sFolderKey, Application, "FOLDER") as IGaltaNiaFolder;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
                return m_diExclusiveParentFolderItem;
            }
        }

        public override void SetFormFieldProperties(System.Data.DataRow drField, string sFieldName)
        {
            try
            {
                // Base properties are applied first, so the decision-book rule below can override
                // them.
                base.SetFormFieldProperties(drField, sFieldName);

                if (this.Container.IsDecisionBook)
                {
                    if (sFieldName != null)
                    {
                        switch (sFieldName)
                        {
                            // In decision books the TEXT2 field can't be edited.
                            case "TEXT2": { drField["READONLY"] = "1"; break; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }

    #region RecentItem
    /// <summary>
    /// An entry in the user's recent list. Its ItemKey is the key of the item it points to, which
    /// BaseItem loads on demand; Position 1 is the most recent entry.
    /// </summary>
    public class OGaltaNiaRecentItem : OGaltaNia, IGaltaNiaRecentItem
    {
        #region Constructors

        [Obsolete("Do not create direct object of recent item instead use GetIGaltaNiaFromKey")]
        public OGaltaNiaRecentItem()
        {
        }

        public OGaltaNiaRecentItem(string sBaseItemKey)
            : this(sBaseItemKey, null)
        {
        }

        public OGaltaNiaRecentItem(string sBaseItemKey, App app)
            : base(sBaseItemKey, app)
        {
        }

        #endregion

        #region Variables
        /// <summary>
        /// Loaded on first use by RecentContainerItem; the URL and title fields are rewritten each
        /// time their properties are read.
        /// </summary>
        IGaltaNiaRecentContainer m_dicRecentContainer = null;
        private const string IMAGEDIR = "Images/JoinNow/";
        private IGaltaNia m_diBaseItem = null;
        private string m_sNavigationUrl = string.Empty;
        private string m_sOnImageClick = string.Empty;
        private string m_sOnRowClick = string.Empty;
        /// <summary>
        /// Set only as a side effect of OnImageClick, so ImageTitle stays empty until OnImageClick
        /// has been read for a container the user may add to.
        /// </summary>
        private string m_sImageTitle = string.Empty;

        #endregion

        #region IGaltaNiaRecentItem Members

        public string RecentContainerKey
        {
            get
            {
                // Fetched from the user on every read, not cached.
                return this.Application.User.RecentContainerKey();
            }
        }

        private IGaltaNia BaseItem
        {
            get
            {
                if (m_diBaseItem == null)
                {
                    m_diBaseItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(this.ItemKey, this.Application);
                }
                return m_diBaseItem;
            }
        }

        /// <summary>
        /// In-memory position, mirrored to the SEQUENCE column of this entry's ITEMREL row by
        /// NewItem and its helpers.
        /// </summary>
        public int Position { get; set; }

        public string Title
        {
            get
            {
                // Folders get "mark - subject"; containers use their own title; any other item
                // type gets an empty string.
                string sTitle = string.Empty;
                if (this.BaseItem is IGaltaNiaFolder)
                {
                    sTitle = GetTitleForCase(this.BaseItem as IGaltaNiaFolder);
                }
                else if (this.BaseItem is IGaltaNiaContainer)
                {
                    sTitle = (this.BaseItem as IGaltaNiaContainer).Title;
                }
                return sTitle;
            }
        }

        public string ImageUrl
        {
            get
            {
                string sItemType = this.BaseItem.ItemType;

                if (this.BaseItem is IGaltaNiaContainer)
                {
                    // For containers, ItemType2 chooses the image rather than ItemType.
                    sItemType = this.BaseItem.ItemType2;
                }

                bool showAddImage = false;
                
                if (this.BaseItem is IGaltaNiaContainer)
                    showAddImage = this.BaseItem.Rights.MayAdd && this.Application.User.JoinNowAllowToAddNewItem;
                
                // For example, a container with ItemType2 "X" that the user may add to gives
                // "Images/JoinNow/Xnew.png"; custom types are resolved through
                // GetCustomRootItemTypeImageName, with the document image as fallback.
                string sSuffix = showAddImage ? "new.png" : ".png";

                if (this.Application.Item.IsCustomItemType(sItemType))
                {
                    return DornenoGlobal.GetCustomRootItemTypeImageName(IMAGEDIR, sItemType + sSuffix, "Images/JoinNow/document" + sSuffix, string.Empty);
                }
                return IMAGEDIR + sItemType + sSuffix;
            }
        }

        public string NavigationUrl
        {
            get
            {
                //Case
                if (this.BaseItem is IGaltaNiaFolder)
                {
                    m_sNavigationUrl = Dorneno.Utils.JoinNow.JoinNowGlobal.GetCaseLinkedDocumentsUrl(this.BaseItem as IGaltaNiaFolder, this.Application);
                }
                else
                {
                    // Non-folder items open a JavaScript step change from the recent list to that
                    // book as the current book, with its arguments passed as JSON.
                    m_sNavigationUrl = "javascript:ShowJoinNowStep(" + Dorneno.Utils.JoinNow.JoinNowGlobal.GetJoinNowStepChangeJSON(new JoinNow.Entities.JoinNowStepChangedArgs() 
                                                                                               { BookKey = this.BaseItem.ItemKey, NewStep = JoinNow.Entities.JoinNowStep.CurrentBook, PreviousStep = JoinNow.Entities.JoinNowStep.RecentBooks,
                                                                                               Action = "RecentList" }) + ");";
                }
                return m_sNavigationUrl;
            }
        }

        public string OnImageClick
        {
            get
            {
                // Starts from NavigationUrl and overrides it for folders and for containers where
                // adding is allowed.
                m_sOnImageClick = this.NavigationUrl;
                if (this.BaseItem is IGaltaNiaFolder)
                {
                    m_sOnImageClick = Dorneno.Utils.JoinNow.JoinNowGlobal.GetCaseLinkedDocumentsUrl(this.BaseItem as IGaltaNiaFolder, this.Application);
                }
                else if (this.BaseItem is IGaltaNiaContainer && this.BaseItem.Rights.MayAdd && this.Application.User.JoinNowAllowToAddNewItem)
                {
                    m_sOnImageClick = Dorneno.Utils.JoinNow.JoinNowGlobal.GetNewItemScript(new JoinNow.Entities.JoinNowNewItemData()
                                                                                    {
                                                                                        Itemkey = this.BaseItem.ItemKey, TaskId = "NewItem", ItemType = this.BaseItem.ItemType2,
                                                                                        Title = this.Application.LoadString("JOINNOWNEWITEM"), PreviousStep = "BookSelection"
                                                                                    });

                   // The tooltip is only set on this branch, which is why ImageTitle depends on
                   // OnImageClick being read first.
                   m_sImageTitle = this.Application.LoadString("JOINNOW_NEWITEM_TOOLTIP");
                }
                return m_sOnImageClick;
            }
        }

        public string ImageTitle
        {
            get
            {
                return m_sImageTitle;
            }
        }

        /// <summary>
        /// Creates New Recent Item and Rearranges the existing Recent Items
        /// </summary>
        /// <returns></returns>
        public virtual bool NewItem()
        {
            bool bResult = false;
            try
            {
                // If the item is already in the list, it moves to position 1, and only entries
                // that were ahead of it shift down by one. For example, with A1 B2 C3 D4,
                // re-adding C gives C1 A2 B3 D4. Otherwise it is inserted at position 1, at most
                // Max-1 existing entries shift down, and the entry at index Max-1 is deleted.
                // Steps that ran before an exception are not undone.
                List<IGaltaNiaRecentItem> lResentItemCollection = this.RecentContainerItem.RecentItems;
                //Check Item is Exists in Recent Container Or Not
                IGaltaNiaRecentItem diExistingRecentItem = lResentItemCollection.Where(di => di.ItemKey == this.ItemKey).FirstOrDefault();
                int iExistingPositionOfRecentItem;

                if (diExistingRecentItem != null)
                {
                    //Item already exis in Recent items

                    //Store Existing Position of item
                    iExistingPositionOfRecentItem = diExistingRecentItem.Position;
                    //Update position of Item
                    diExistingRecentItem.Position = 1;
                    UpdateItemRelSequence(diExistingRecentItem.ItemKey, diExistingRecentItem.ItemType, 1);

                    //Filter the IGaltaNiaRecentItems to Re-Order which Position is less than existing position
                    List<IGaltaNiaRecentItem> lResentItemToReOrder = lResentItemCollection.Where(pos => pos.Position < iExistingPositionOfRecentItem && pos.ItemKey != diExistingRecentItem.ItemKey).ToList();
                    //Call method to increment position and update sequence
                    ReOrderRecentItems(lResentItemToReOrder, 2);
                }
                else
                {
                    Position = 1;

                    //Config setting Restricting maximun number of recent items, before adding current item must check how many items are allowed after insert -1 is nedeed for that
                    int iMaximumAllowedRecentItem = this.Application.Config.MaxRececntItems;
                    // With a maximum of 5 and five entries, the first four move to positions 2 to
                    // 5 and the fifth is removed; with three entries, all three shift and nothing
                    // is removed.
                    List<IGaltaNiaRecentItem> lResentItemToReOrder = lResentItemCollection.Take(iMaximumAllowedRecentItem-1).ToList();
                    IGaltaNiaRecentItem oLastRecentItemToDelete = lResentItemCollection.Skip(iMaximumAllowedRecentItem -1).Take(1).FirstOrDefault();
                    ReOrderRecentItems(lResentItemToReOrder, 2);

                    // The item is appended to the in-memory list even though its Position is 1;
                    // the stored ordering comes from the SEQUENCE written by LinkItemByKey.
                    lResentItemCollection.Add(this);
                    this.LinkItemByKey(this.RecentContainerKey, "RECENTITEM", true, 1);
                    if (oLastRecentItemToDelete != null)
                    {
                        //Delete Item Which not fall under Max numb of recent Itesm in config  
                        lResentItemCollection.Remove(oLastRecentItemToDelete);
                        DeleteRecentItem(oLastRecentItemToDelete);
                    }
                }
                bResult = true;
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex);
            }

            return bResult;
        }

        /// <summary>
        /// Update IGaltaNiaRecentItems Position in config 
        /// </summary>
        /// <param name="sChildKey"></param>
        /// <param name="sChildType"></param>
        /// <param name="iNewPosition"></param>
        private void UpdateItemRelSequence(string sChildKey, string sChildType, int iNewPosition)
        {
            // Skips the update when the key or type is empty or the position is below 1. Only live
            // RECENTITEM rows under this user's recent container are changed.
            if (!string.IsNullOrEmpty(sChildKey) && !string.IsNullOrEmpty(sChildType) && iNewPosition > 0)
            {
                
                string sQuery = "UPDATE ITEMREL SET SEQUENCE = " + iNewPosition.ToString() + " WHERE PARENT_KEY =" + this.Application.DataConn.SqlEncode(this.RecentContainerKey)
                                + " AND PARENT_TYPE ='CONTAINER' AND RELTYPE_KEY='RECENTITEM' AND ITEMREL_DELETED IS NULL AND CHILD_KEY = " + this.Application.DataConn.SqlEncode(sChildKey)
                                + " AND CHILD_TYPE = " + this.Application.DataConn.SqlEncode(sChildType);

                this.Application.DataConn.SqlExec(sQuery, Index.RELTYPE_KEYCHILD);
            }
        }

        /// <summary>
        /// RecentItem to delete it item rel from config
        /// </summary>
        /// <param name="oRecenteItemsNeedToDelete"></param>
        private void DeleteRecentItem(IGaltaNiaRecentItem oRecenteItemsNeedToDelete)
        {
            if (oRecenteItemsNeedToDelete != null)
            {
                // Removes the ITEMREL row outright instead of setting ITEMREL_DELETED, and only
                // the row for this container, child key and child type.
                string sDeleteQuery = " DELETE FROM ITEMREL WHERE PARENT_KEY =" + this.Application.DataConn.SqlEncode(this.RecentContainerKey)
                                + " AND PARENT_TYPE ='CONTAINER' AND RELTYPE_KEY='RECENTITEM' AND ITEMREL_DELETED IS NULL AND CHILD_KEY = " + this.Application.DataConn.SqlEncode(oRecenteItemsNeedToDelete.ItemKey)
                                + " AND CHILD_TYPE = " + this.Application.DataConn.SqlEncode(oRecenteItemsNeedToDelete.ItemType);
                
                this.Application.DataConn.SqlExec(sDeleteQuery);
            }
        }

        /// <summary>
        /// Reorder IGaltaNiaRecentItem in run time and update sequence for that
        /// </summary>
        /// <param name="oRecentItemsNeedsToReOrder"></param>
        /// <param name="iStartPosition"></param>
        private void ReOrderRecentItems(List<IGaltaNiaRecentItem> oRecentItemsNeedsToReOrder, int iStartPosition)
        {
            // Gives consecutive positions from iStartPosition in list order and writes one UPDATE
            // per entry; an empty or null list does nothing.
            if (oRecentItemsNeedsToReOrder != null && oRecentItemsNeedsToReOrder.Count > 0)
            {
                foreach (IGaltaNiaRecentItem diExistingRecentItem in oRecentItemsNeedsToReOrder)
                {
                    //Increment the position
                    diExistingRecentItem.Position = iStartPosition;
                    iStartPosition++;
                    //Update config with the position
                    UpdateItemRelSequence(diExistingRecentItem.ItemKey, diExistingRecentItem.ItemType, diExistingRecentItem.Position);
                }
            }
        }

        /// <summary>
        /// Get Case Title for recent items
        /// </summary>
        /// <param name="BaseItem"></param>
        /// <returns></returns>
        private string GetTitleForCase(IGaltaNiaFolder BaseItem)
        {
            // Uses MARK, falling back to SEQUENCE, together with SUBJECT1, falling back to the
            // container title. For example, an empty MARK, SEQUENCE "12" and SUBJECT1 "Permit"
            // give "12 - Permit". Missing columns are skipped rather than read, and any exception
            // yields an empty title.
            string sTitle = string.Empty;
            try
            {
                if (BaseItem != null && BaseItem.ItemDataRow != null)
                {
                    DataRow drCase = BaseItem.ItemDataRow;
                    string sCaseMark = string.Empty;
                    if (drCase.Table.Columns.Contains("MARK"))
                    {
                        sCaseMark = DornenoGlobal.ConvertNullAndTrim(drCase["MARK"]);
                    }
                    if (string.IsNullOrEmpty(sCaseMark) && drCase.Table.Columns.Contains("SEQUENCE"))
                    {
                        sCaseMark = DornenoGlobal.ConvertNullAndTrim(drCase["SEQUENCE"]);
                    }

                    string sCaseTitle = string.Empty;
                    if (drCase.Table.Columns.Contains("SUBJECT1"))
                    {
                        sCaseTitle = DornenoGlobal.ConvertNullAndTrim(drCase["SUBJECT1"]);
                    }
                    if (string.IsNullOrEmpty(sCaseTitle))
                    {
                        sCaseTitle = BaseItem.Container.Title;
                    }

                    // The separator is always added, so an empty mark gives a title starting with
                    // " - ".
                    sTitle = sCaseMark + " - " + sCaseTitle;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sTitle;
        }
        #endregion

        #region Properties
        public IGaltaNiaRecentContainer RecentContainerItem
        {
            get
            {
                try
                {
                    if (m_dicRecentContainer == null)
                    {
                        // A result that is not an IGaltaNiaRecentContainer becomes null through
                        // the "as" cast, so the lookup is retried on the next read.
                        m_dicRecentContainer = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(this.RecentContainerKey, this.Application, "RECENTCONTAINER") as IGaltaNiaRecentContainer;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }

                return m_dicRecentContainer;
            }
        }
        #endregion 

    }
    #endregion

}

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// Items that send a first and a second notification mail. Each method takes a day count and a
    /// string passed by reference, so an implementation can hand a value back to the caller, and
    /// returns a bool.
    /// </summary>
    public interface INotificationItem
    {
        bool SendFirstNotificationMail(int iFirstNotificationDay, ref string sUpdateField);
        bool SendSecondNotificationMail(int iSecondNotificationDay, ref string sUpdateField);
    }
}

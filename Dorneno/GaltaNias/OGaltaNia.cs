/*
 * Represents one row of the ITEM table, identified by ItemKey, and lazily loads and caches what
 * callers ask about it through the App's data connection, item services and expiring cache. Cached
 * values include whether the item exists, its type, its profile keys, its parent, its memo and XML
 * data, who has it checked out and its book properties. Most getters depend on Exists, which
 * switches to ExistsOrDeleted when AllowDeleted is set. Setting ItemKey calls WarnIfCached and
 * Reset. The XmlData, XsdSchema and XslFileName setters only change fields and raise a dirty flag;
 * CommitMemo writes those values, and any changed local notes, into the item's memo.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Dorneno;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm.Model;
using Dorneno.GaltaNia;
using Dorneno.KCS.Client;
using Item = Dorneno.DornenoDoc.Orm.Model.Item;

namespace Dorneno.GaltaNias
{
    /// <summary>
    /// OGaltaNia instances represent both a server/database object
    /// (BDK Item class) and a client object, so all fields can be
    /// represented and be edited
    /// </summary>
    public partial class OGaltaNia : IGaltaNia
    {
        #region "instance variables"

        /// <summary>
        /// Held with trailing whitespace removed, and never set to null by the ItemKey setter; an
        /// empty key makes Exists and ExistsOrDeleted return false without touching the database.
        /// </summary>
        private string m_sItemKey = string.Empty;
        /// <summary>
        /// Null means not yet read; the StringKey getter fills it from the loaded row or with a
        /// direct query.
        /// </summary>
        private string m_sStringKey;
        private string m_sItemXml = string.Empty;
        private string m_sItemType = string.Empty;
        private string m_sItemType2 = string.Empty;
        private string m_sParentItem = string.Empty;
        private string m_sRefCopySkipItemTypes = string.Empty;
        private string m_sHasWorkflow;
        private bool m_bAllowDeleted;
        private bool m_bKeysOnly;
        private bool m_bAllFields;
        private bool m_bDisableMathMacros;
        private bool m_bDisableUpdateLinkedMathMacros;
        private bool m_bIncludeCharFilter;
        /// <summary>
        /// Empty means not yet computed; the ParentItem setter clears it, because the profile can
        /// come from the parent.
        /// </summary>
        protected string m_sItemProfileKey = string.Empty;
        private string m_sParentItemProfileKey = string.Empty;
        /// <summary>
        /// Null means not yet looked up; CheckedOutBy fills it from the expiring cache or from
        /// checkout relations, and caches an empty string too.
        /// </summary>
        protected string m_sCheckOutUser;
        private string m_sDeleted = string.Empty;
        private string m_sOrderBy = string.Empty;
        private string m_sChildType = string.Empty;
        private string m_sRelType = string.Empty;
        private string m_sXmlResult = string.Empty;
        private string m_sAdminContainerKey = string.Empty;
        private int m_iTableLevel;
        private string m_sRelItemType;

        /// <summary>
        /// Entries are delimited by pipes, with a pipe at both ends, which is the same form the
        /// shown code searches with IndexOf("|" + type + "|") so that only whole entries match.
        /// </summary>
        const string DONTAUDITRELTYPES = "|CHECKLISTCHECK|WFDECISIONLINK|WFHANDLEDITEM|WFINSTANCELINK|WFINSTANCELINKACTION|WFLINK|WFLINKCHECKLIST|WFLINKDECISION|WFLINKDISTALGO|WFLINKINSTDISTEVERYONE|WFLINKORIGINAL|WFNEXTLINK|WFORIGINAL|WFORIGINALVERSION|WFOUTCOMETABLE|WFPENDINGITEM|RECENTITEM|";
        private string m_sActItemReference = string.Empty;
        protected string m_sSqlFieldList = string.Empty;
        OGaltaNiaDisplayContext m_dcDisplayContext;
        /// <summary>
        /// Starts at -1, the value the tri-state caches in this class (such as m_iExists) use for
        /// not yet determined.
        /// </summary>
        private int m_iHasWorkflow = -1;
        private int m_iHasManualWorkflow = -1;
        protected DornenoFilter m_Filter;
        /// <summary>
        /// Tri-state cache for Exists: -1 unknown, 0 missing or deleted, 1 present and not deleted.
        /// </summary>
        private int m_iExists = -1;
        /// <summary>
        /// Tri-state cache for ExistsOrDeleted with the same -1/0/1 meaning, but a soft-deleted row
        /// counts as present.
        /// </summary>
        private int m_iExistsOrDeleted = -1;
        protected DornenoProfile m_FormFields;
        protected DornenoProfile m_ListFields;
        /// <summary>
        /// When this is non-null, Exists reads the loaded row instead of querying, and StringKey
        /// reads the row instead of running SQL.
        /// </summary>
        private DataSet m_dsItem;
        private DataSet m_dsDataSet;
        /// <summary>
        /// Cleared by the ParentItem setter when its IT_PARENT_KEY no longer matches;
        /// GetDefaultItemType only reads the row when both this and m_dsItem are set.
        /// </summary>
        private DataRow m_drItem;
        private string m_sFirstLinkedItemKey = string.Empty;
        private string m_DornenoString;
        private App.BookListTypes m_BookListType;
        private string m_sFolderTab = string.Empty;
        private string m_sFieldList = string.Empty;
        private App m_App;
        private DornenoRights m_Rights;
        private App.CheckInOutStatus m_MayCheckInOutItem = App.CheckInOutStatus.Uninitialized;
        private int m_iCanSign = -1;
        private int m_iCanBeSigned = -1;
        private IGaltaNiaXml m_Xml;
        private string m_sOrderByItemRelExtensionField = string.Empty;

        private int m_iFolderTableField_CachedFieldCount;
        private string m_sFolderTableField_CachedItemKey = string.Empty;
        private string m_sFolderTableField_CachedField = string.Empty;
        private string m_sFolderTableField_CachedRelFolderField = string.Empty;
        protected bool m_bRaiseEvent = true;
        private bool m_bXmldataForMemoChanged;
        /// <summary>
        /// Null means not yet loaded; the XmlData getter loads it once, and a loaded empty string
        /// counts as loaded.
        /// </summary>
        private string m_sXmlData;
        private bool m_bDetectMultiLevelTableKeys;
        private string m_sXsdSchema = string.Empty;
        private string m_sXslFileName = string.Empty;
        private Hashtable m_htPreviousMultiLevelTableValues;
        private string m_sFieldsNotTobeCopied = string.Empty;

        private IGaltaNiaContainer m_diParent;
        bool m_bShouldAudit = true;
        protected string m_sLastError = string.Empty;
        bool m_bAddBookFields;
        Hashtable m_htRefCopySelectedRoleLinkedItems;
        DataSet m_dsRoleDataSet;
        private bool m_bDoNotUpdateItemCreatedNullValue;
        private int m_iAllUserRights = -2;
        /// <summary>
        /// Invalid marks the value as not computed; GetBookProperties replaces it on its first call
        /// and keeps the result, even 0.
        /// </summary>
        App.BookProperty m_bpBookProperties = App.BookProperty.Invalid;
        int m_iUnfilteredRecordCount = -1;
        string m_sCountSql = string.Empty;
        private ArrayList m_oUpdateFields;
        bool m_bIndexChildRecords;
        BindingList<Note> m_LocalNotes;
        private const string STRINGLISTCACHEPREFIX = "STRINGLIST_";
        BindingList<Note> m_AllNotes;
        bool m_bPreviousEnableExternalNotes;
        IKcsService kcsService;
        bool m_bNotesChanged;
        bool m_bNotesConverted;
        const string CONVASTART = "\x1A ";
        const string CONVAEND = "\x1A/>";
        /// <summary>
        /// Two-digit day, month, four-digit year, then 24-hour hours and minutes, all separated by
        /// dashes, a space and a colon.
        /// </summary>
        const string CONVNOTEDATEFORMAT = "dd-MM-yyyy HH:mm";
        private string m_sExternalIdentifier = string.Empty;
        private string m_sExternalIdentifierType = string.Empty;
        private int m_iFullDataSetRecordCount = -1;
    
        /// <summary>
        /// A callback if one is specified. This callback is called every once in a while to allow the application
        /// to produce some feedback, decide whether to continue or cancel.
        /// </summary>
        Func<int, int, bool> m_dProgressCallback;
        
        Item m_ItemUsingORM;

        private ContactTypeToCopy m_eContactTypeToCopy;
        private IGaltaNiaRelExtension m_ItemRelExtension;

        /// <summary>
        ///  Occurs if item object has been changed.
        /// </summary>
        private Dorneno.DornenoApp.Item.ProgressChanged m_evtOnLinkItemProgressChanged;

        #endregion

        #region Constructors
        /// <summary>
        /// This constructor is needed so the itemtype classes can be instantiated based
        /// using Activator.CreateInstance. This constructor is needed for cached access, inside the galtania class 
        /// the way to instantiate the correct single record handler class is using reflection by using the ItemType property.
		/// So when instantiating a GaltaNiaDocument inside this class like new GaltaNiaDocument() it won't work, you will 
		/// get a non galtaNiaDocument instance.
		/// So for flexible(maintenance and performance) this 3 different constructors are needed.
		/// You can create the instance direct with the key and with the app.
        /// </summary>
        public OGaltaNia(string sItemKey, App app)
        {
            // The key is assigned before the application, so the ItemKey setter's WarnIfCached and
            // Reset run while Application is still null.
            Init(sItemKey, app);
        }

        /// <summary>
        /// Allow management of GaltaNia outside a BDK context, this is mainly inteded for CostumerHandler overrides constructed through reflection.
        /// </summary>
        public OGaltaNia(string sItemKey)
        {
            // Leaves Application unset; the members that use m_App or Application need it assigned
            // before they are read.
            Init(sItemKey);
        }
        /// <summary>
        /// Allow management of GaltaNia outside a BDK context, this is mainly inteded for CostumerHandler overrides constructed through reflection.
        /// </summary>
        public OGaltaNia()
        {
            // With no key, Exists and ExistsOrDeleted report false until ItemKey is assigned.
            Init();
        }

        /// <summary>
        /// Goes through the ItemKey and Application setters rather than the fields, so key trimming
        /// and Reset apply here as well.
        /// </summary>
        public void Init(string sItemKey, App app)
        {
            ItemKey = sItemKey;
            Application = app;
        }

        public void Init(string sItemKey)
        {
            ItemKey = sItemKey;
        }

        /// <summary>
        /// Does nothing; the parameterless constructor calls it so that each constructor goes
        /// through an Init overload.
        /// </summary>
        public void Init() { }
        #endregion
        #region Properties

        /// <summary>
        /// Set or get the application object of this object (DocApp.Ap).
        /// </summary>
        public App Application
        {
            get
            {
                // A disposed App gets one TryUndispose attempt on each read; m_App is returned
                // whatever the outcome, and null is returned when no App was set.
                if (m_App != null)
                {
                    if (m_App.IsDisposed)
                    {
                        m_App.TryUndispose();
                    }
                }
                return m_App;
            }
            set { m_App = value; }
        }
        
        /// <summary>
        /// Set or get the item object key of this object.
        /// </summary>
        public string ItemKey
        {
            get { return m_sItemKey; }
            set
            {
                // Runs on every assignment, even of the same key, so Reset always follows a set.
                WarnIfCached();
                // Null becomes empty and only trailing whitespace is removed, so "K1  " is stored
                // as "K1" while leading spaces are kept.
                m_sItemKey = value == null ? string.Empty : value.TrimEnd();
                Reset();
            }
        }

        /// <summary>
        ///  Handle/Mr/Miss/Spouse. Gets the correct account handle for the linked item,
        /// based on the sex field of the linked item and glues it between "Handle" and "Surname" in the mail merge where clause, so it's usable in the where arg of a merge action.
        /// </summary>
        public string HRMW
        {
            get
            {
                // The assignment made by this first switch is replaced in every branch of the
                // second switch below, whose default branches cover any value.
                string str = string.Empty;
                switch (m_App.User.Language.ToUpper())
                {
                    case "EN":
                        str = "Mr./Mrs";
                        break;
                    case "DE":
                        str = "Herr/Frau";
                        break;
                    case "NL":
                        str = "de heer/mevrouw";
                        break;
                    case "FR":
                        str = "M./Mme";
                        break;
                    default:
                        str = "Mr./Mrs";
                        break;
                }


                //sometimes the sex field is filled in the wrong way
                string strSex = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SEX"]).ToUpper();
                if (strSex.Length == 0)
                {
                    strSex = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SALUTATION"]).ToUpper();
                    if (strSex.Length > 0)
                    {
                        // The order of the substring tests matters: MISS and MRS are tested before
                        // MR, so "MRS" becomes FM and not M; "MEVROUW" matches VROUW and becomes
                        // V. A salutation that matches none of them is kept upper-cased and goes
                        // through the switch as it stands, which falls to the combined form unless
                        // it equals a listed value.
                        if (strSex.IndexOf("HEER") >= 0) strSex = "M";
                        else if (strSex.IndexOf("VROUW") >= 0) strSex = "V";
                        else if (strSex.IndexOf("MISS") >= 0) strSex = "F";
                        else if (strSex.IndexOf("MRS") >= 0) strSex = "FM";
                        else if (strSex.IndexOf("MR") >= 0) strSex = "M";
                        else if (strSex.IndexOf("HERR") >= 0) strSex = "M";
                        else if (strSex.IndexOf("FR") >= 0) strSex = "V";
                        else if (strSex.IndexOf("MONSIEUR") >= 0) strSex = "M";
                        else if (strSex.IndexOf("MADAME") >= 0) strSex = "FM";
                        else if (strSex.IndexOf("MME") >= 0) strSex = "FM";
                        else if (strSex.IndexOf("MADEMOISELLE") >= 0) strSex = "F";
                        else if (strSex.IndexOf("MLLE") >= 0) strSex = "F";
                    }
                }
                // Male codes, the V/F codes and FM each pick a form of address in the user's
                // language, and any other value gives the combined form. For example SALUTATION
                // "Mrs" with language EN gives FM and then "Mrs". An unlisted language falls back
                // to the English forms.
                switch (strSex)
                {
                    case "M":
                    case "MAN":
                    case "MALE":
                    case "MÄNNLICH":
                        switch (m_App.User.Language.ToUpper())
                        {
                            case "EN":
                                str = "Mr.";
                                break;
                            case "DE":
                                str = "Herr";
                                break;
                            case "NL":
                                str = "de heer";
                                break;
                            case "FR":
                                str = "M.";
                                break;
                            default:
                                str = "Mr.";
                                break;
                        }
                        break;
                    case "V":
                    case "F":
                    case "VROUW":
                    case "FEMALE":
                    case "WEIßLÄCH":
                        switch (m_App.User.Language.ToUpper())
                        {
                            case "EN":
                                str = "Miss";
                                break;
                            case "DE":
                                str = "Frau";
                                break;
                            case "NL":
                                str = "mevrouw";
                                break;
                            case "FR":
                                str = "Mlle";
                                break;
                            default:
                                str = "Miss";
                                break;
                        }
                        break;
                    case "FM":
                        switch (m_App.User.Language.ToUpper())
                        {
                            case "EN":
                                str = "Mrs";
                                break;
                            case "DE":
                                str = "Frau";
                                break;
                            case "NL":
                                str = "mevrouw";
                                break;
                            case "FR":
                                str = "Mme";
                                break;
                            default:
                                str = "Mrs";
                                break;
                        }
                        break;
                    default:
                        switch (m_App.User.Language.ToUpper())
                        {
                            case "EN":
                                str = "Mr./Miss";
                                break;
                            case "DE":
                                str = "Herr/Frau";
                                break;
                            case "NL":
                                str = "de heer/mevrouw";
                                break;
                            case "FR":
                                str = "M./Mme";
                                break;
                            default:
                                str = "Mr./Miss";
                                break;
                        }
                        break;
                }
                return str;
            }
        }

        public string Memo
        {
            get
            {
                // A missing item yields an empty memo without calling the item service.
                if (!Exists)
                {
                    return string.Empty;
                }

                // Workflow link instances keep their note in a node of the XML memo; every other
                // type reads the plain memo. Both reads pass Timestamp.
                if (string.Compare(ItemType, "WORKFLOWLINKINSTANCE", true) != 0)
                {
                    return m_App.Item.GetItemMemo(ItemKey, Timestamp);
                }
                else
                {
                    return m_App.Item.GetMemoDataFromXml(ItemKey, Dorneno.DornenoApp.Item.MemoNode.MemoNote, Timestamp);
                }
            }
            set
            {
                // On an item that doesn't exist the assignment is dropped without an error.
                if (Exists)
                {
                    if (value != null)
                    {
                        // Only leading whitespace is removed; trailing text is kept as given.
                        value = value.TrimStart();
                    }
                    if (string.Compare(ItemType, "WORKFLOWLINKINSTANCE", true) == 0)
                    {
                        // The current MemoXml content is read first and passed along with the new
                        // note, so both memo parts are supplied in the one write.
                        m_App.Item.SetMemoDataInXml(ItemKey, value, m_App.Item.GetMemoDataFromXml(ItemKey, Dorneno.DornenoApp.Item.MemoNode.MemoXml, Timestamp));
                    }
                    else
                    {
                        // The third argument is false only when this instance is a scan.
                        m_App.Item.SetItemMemo(ItemKey, value, !(this is IGaltaNiaScan));
                    }
                    // The timestamp is refreshed and the external search index updated after each
                    // memo write, whichever branch wrote it.
                    SetTimestamp();

                    AddOrUpdateExternalSearchIndex();
                }
            }
        }

        public string MergeMemo
        {
            get
            {
                // Reads the formlet note node and converts it from HTML to plain text; unlike Memo
                // there is no Exists check before the service call.
                return DornenoGlobal.HTMLToText(m_App.Item.GetMemoDataFromXml(ItemKey, Dorneno.DornenoApp.Item.MemoNode.FormletNote, Timestamp), true);
            }
        }

        protected void AddMemoFromItem(string sKey)
        {
            // Appends another item's memo to this item's memo, separated by Environment.NewLine:
            // current "A" plus "B" gives "A" + NewLine + "B". An empty or null source memo changes
            // nothing.
            string sDirMemo = this.Application.Item.GetItemMemo(sKey);
            if (sDirMemo != null && sDirMemo.Length > 0)
            {

                // The Memo getter is read twice here, once for the value and once for the length
                // test, and each read goes to the item service.
                string sTotalMemo = this.Memo;
                if (this.Memo.Length > 0)
                {
                    // The write goes through the Memo setter, so nothing is stored when this item
                    // doesn't exist.
                    this.Memo = sTotalMemo + Environment.NewLine + sDirMemo;
                }
                else
                {
                    this.Memo = sDirMemo;
                }

            }
        }

        public string XmlData
        {
            get
            {
                // The null check makes the load happen once; a missing item caches an empty
                // string.
                if (m_sXmlData == null)
                {
                    if (!Exists)
                    {
                        m_sXmlData = string.Empty;
                    }
                    else
                    {
                        m_sXmlData = Application.Item.GetMemoDataFromXml(ItemKey, Dorneno.DornenoApp.Item.MemoNode.XmlData, Timestamp);
                        try
                        {
                            // Unwrapping happens only when the display context has an XmlData
                            // entry and data was loaded. For example `<root
                            // template="a.xsd"><x/></root>` leaves m_sXmlData as `<x/>` and sets
                            // m_sXsdSchema to "a.xsd". A missing attribute clears the matching
                            // field.
                            if (DisplayContext["XmlData"] != null && m_sXmlData.Length > 0)
                            {
                                //xml could be complete (with doc-element)
                                //xml could also be only data of the document element
                                XmlDocument xmlDoc = new XmlDocument();
                                // If parsing throws, the exception is traced and m_sXmlData keeps
                                // the raw text, because the reassignment below only runs after a
                                // successful load.
                                xmlDoc.LoadXml(m_sXmlData);
                                m_sXmlData = xmlDoc.DocumentElement.InnerXml;

                                //set values for XsdSchema and XslFileName
                                XmlAttribute attr = xmlDoc.DocumentElement.Attributes["template"];
                                m_sXsdSchema = attr != null ? attr.Value : string.Empty;
                                attr = xmlDoc.DocumentElement.Attributes["stylesheet"];
                                m_sXslFileName = attr != null ? attr.Value : string.Empty;
                            }
                        }
                        catch (Exception ex)
                        { Trace.Write(ex); }
                    }
                }
                return (m_sXmlData);
            }
            set
            {
                // Ignores a value equal to the current one. It also ignores an empty string
                // assigned before any load, so assigning "" to data that was never read doesn't
                // mark it changed.
                if ((m_sXmlData != value) && ((m_sXmlData != null) || (value == null) || (value.Length != 0)))
                {
                    // The stored text is trimmed at both ends, and the dirty flag stays up until
                    // CommitMemo clears it.
                    m_sXmlData = value.Trim();
                    // raise flag for OGaltaNiaXml.XmlDataSet to decide after CommitMemo whether XmlData has to be loaded again.
                    m_bXmldataForMemoChanged = true;
                }
            }
        }

        public bool XmlDataChanged
        {
            get
            {
                // True after an effective set of XmlData, XsdSchema or XslFileName; CommitMemo
                // clears it.
                return m_bXmldataForMemoChanged;
            }
        }

        public string XsdSchema
        {
            get
            {
                // An empty string doubles as not loaded, so an item whose schema really is empty
                // is asked again on each read. A missing item returns empty without caching
                // anything.
                if (m_sXsdSchema.Length == 0)
                {
                    if (!Exists)
                    {
                        return string.Empty;
                    }
                    m_sXsdSchema = Application.Item.GetXsdSchemaFromXmldata(ItemKey);
                }
                return this.m_sXsdSchema;
            }
            set
            {
                const bool caseInsens = true;
                // The comparison ignores case, so changing only the case, such as "A.XSD" to
                // "a.xsd", is dropped and doesn't raise the dirty flag.
                if ((string.Compare(m_sXsdSchema, value, caseInsens) != 0))
                {
                    m_sXsdSchema = value;
                    // raise flag for OGaltaNiaXml.XmlDataSet to decide after CommitMemo whether XmlData has to be loaded again.
                    m_bXmldataForMemoChanged = true;
                }
            }
        }

        public string XslFileName
        {
            get
            {
                // Works like XsdSchema: empty means not loaded, and a missing item returns empty
                // without a service call.
                if (m_sXslFileName.Length == 0)
                {
                    if (!Exists)
                    {
                        return string.Empty;
                    }
                    m_sXslFileName = Application.Item.GetXslFileNameFromXmldata(ItemKey);
                }
                return m_sXslFileName;
            }
            set
            {
                const bool caseInsens = true;
                // A change of case alone is ignored here too.
                if ((string.Compare(m_sXslFileName, value, caseInsens) != 0))
                {
                    m_sXslFileName = value;
                    // raise flag for OGaltaNiaXml.XmlDataSet to decide after CommitMemo whether XmlData has to be loaded again.
                    m_bXmldataForMemoChanged = true;
                }
            }
        }


		/// <summary>
		/// Write the Memo/XmlData to the DB
		/// </summary>
		public void CommitMemo()
        {
            try
            {
				// Notes are stored before the XML data is appended, and each write is followed by
				// its own SetTimestamp.
				if (LocalItemNotesChanged)
                {
                    StoreNotesInMemo(LocalItemNotes);
					this.SetTimestamp();
                    LocalItemNotesChanged = false;
                }
                if (XmlDataChanged)
                {
                    // Passes the schema and stylesheet fields directly rather than the properties,
                    // so values that were never loaded or set go out as empty strings.
                    this.Application.Item.AppendXmlDataInToMemo(ItemKey, XmlData, this.m_sXsdSchema, this.m_sXslFileName);
                    SetTimestamp();
                }
                // Runs only when both writes succeed. If an exception is thrown, it is traced and
                // swallowed, the flags stay raised and a later CommitMemo tries again; the caller
                // is not told of the failure.
                m_bXmldataForMemoChanged = false;

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// A filter is built to get the correct items and rows.
        /// If a filter is set, the filter's resulting profile
        /// is leading for the call
        /// </summary>
        public virtual DornenoFilter Filter
        {
            get
            {
                // Created lazily, bound to m_App and this item; assigning null makes the next read
                // build a fresh filter.
                if (m_Filter == null)
                {
                    m_Filter = new DornenoFilter(m_App, this);
                }
                return m_Filter;
            }
            set
            {
                m_Filter = value;
            }
        }

        public int TableLevel
        {
            // FormFields compares this with the profile's table level on each read and updates the
            // profile's fields when they differ.
            get { return m_iTableLevel; }
            set { m_iTableLevel = value; }
        }

        /// <summary>
        /// Determines the object type this GaltaNia object encapsulates,
        /// capitalized!
        /// </summary>
        public string ItemType
        {
            get
            {
                // m_sItemType is readonly if db or constructor was doing its job
                if (m_sItemType != null && m_sItemType.Length > 0)
                {
                    // Once non-empty the type is not derived again; the setter is the only way to
                    // change it.
                    return m_sItemType;
                }

                // No item type assigned? Try to determine it from the object type
                string sOType = GetType().Name;
                // Strips the leading "O" so "OGaltaNiaDocument" matches the "GaltaNiaDocument"
                // case below.
                if (sOType.StartsWith("OGaltaNia"))
                {
                    // "OGaltaNiaDocument" becomes "GaltaNiaDocument", which the switch maps to
                    // DOCUMENT; the base class yields "GaltaNia" and falls to the default case.
                    sOType = sOType.Substring(1);
                }

                // Any GaltaNia...LinkInstance class is a workflow link instance
                if (sOType.EndsWith("LinkInstance")
                    && sOType.StartsWith("GaltaNia"))
                {
                    sOType = "GaltaNiaWFLinkInstance";
                }

                switch (sOType)
                {
                    case "GaltaNiaDocument":
                        m_sItemType = "DOCUMENT";
                        break;
                    case "GaltaNiaAddress":
                        m_sItemType = "ADDRESS";
                        break;
                    case "GaltaNiaContact":
                        m_sItemType = "CONTACT";
                        break;
                    case "GaltaNiaContainer":
                        m_sItemType = "CONTAINER";
                        break;
                    case "GaltaNiaTable":
                        // TABLECON is kept, in the casing the database returns, only when the
                        // stored type says so ignoring case; anything else, including an empty
                        // result, becomes CONTAINER.
                        string itemTypeTableCon = GetDefaultItemType();
                        if (string.Compare(itemTypeTableCon, "TABLECON", true) == 0)
                            m_sItemType = itemTypeTableCon;
                        else
                            m_sItemType = "CONTAINER";
                        break;
                    case "GaltaNiaEmail":
                        m_sItemType = "EMAIL";
                        break;
                    case "GaltaNiaFolder":
                        m_sItemType = "FOLDER";
                        break;
                    case "GaltaNiaBlob":
                    case "GaltaNiaTemplate":
                        m_sItemType = "BLOB";
                        break;
                    case "GaltaNiaScan":
                        m_sItemType = "SCAN";
                        break;
                    case "GaltaNiaUser":
                        m_sItemType = "USRINFO";
                        break;
                    case "GaltaNiaWFInstance":
                        m_sItemType = "WORKFLOWINSTANCE";
                        break;
                    case "GaltaNiaWFLinkInstance":
                        m_sItemType = "WORKFLOWLINKINSTANCE";
                        break;
                    case "GaltaNiaFastMenuBlock":
                        m_sItemType = "FASTMENUBLOCK";
                        break;
                    case "GaltaNiaRelExtension":
                        m_sItemType = "ITEMREL_EXTENSION";
                        break;
                    case "GaltaNiaGeoMapLayer":
                        m_sItemType = "GEOMAPLAYER";
                        break;
                    default:
                        // The default case can return empty, for example when there is no key yet,
                        // and then the next read runs the derivation again.
                        m_sItemType = GetDefaultItemType();
                        break;
                }
                return m_sItemType;
            }
            set { m_sItemType = value; }
        }

        /// <summary>
        /// When set to true ModifiedByKey, CreatedByKey are not set 
        /// when performing Update(),Insert() methods in GaltaNia.
        /// this a temporary fix and should be replaced by a solution 
        /// which fits all functions, properties, etc.
        /// </summary>
        public bool DoNotUpdateItemCreatedNullValue
        {
            get { return m_bDoNotUpdateItemCreatedNullValue; }
            set { m_bDoNotUpdateItemCreatedNullValue = value; }
        }

        /// <summary>
        /// determines the default item type for a item, which is the table
        /// it originates from, CONTACT, CONTAINER, DOCUMENT, etc
        /// items of da workflow classes have to be initialized and assigned an itemkey,
        /// otherwise they can't determine the itemtype.
        /// </summary>
        /// <returns></returns>
        private string GetDefaultItemType()
        {

            // Prefers ITEMTYPE_KEY from an already loaded row and reads the row only when both the
            // dataset and the row are set, so this check doesn't start a fetch. Errors in that
            // read are ignored, and the item service is asked when nothing was found. An empty key
            // yields an empty type.
            string sItemType = string.Empty;
            try
            {
                if (m_sItemKey != null && m_sItemKey.Length > 0)
                {
                    try
                    {
                        if (m_dsItem != null && m_drItem != null)
                            sItemType = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMTYPE_KEY"]);
                    }
                    catch { }

                    if (sItemType == null || sItemType.Length == 0)
                    {
                        sItemType = Application.Item.GetItemType(ItemKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return sItemType;
        }

        public bool AreHandledItemsReadOnly()
        {
            // Combines the book properties from GetBookProperties with the configuration default.
            App.BookProperty bp = GetBookProperties();
            return AreHandledItemsReadOnly(bp);
        }

        protected bool AreHandledItemsReadOnly(App.BookProperty bp)
        {
            bool isReadOnly;
            // The On flag is tested first, so when both flags are set the items are read-only;
            // when neither is set the configuration's MakeHandledReadOnly decides.
            if ((bp & App.BookProperty.HandledItemReadOnlyOn) == App.BookProperty.HandledItemReadOnlyOn)
                isReadOnly = true;
            else if ((bp & App.BookProperty.HandledItemReadOnlyOff) == App.BookProperty.HandledItemReadOnlyOff)
                isReadOnly = false;
            else
                isReadOnly = m_App.Config.MakeHandledReadOnly;
            return isReadOnly;
        }

        private App.BookProperty GetBookProperties()
        {
            if (m_bpBookProperties == App.BookProperty.Invalid)
            {
                // Set to 0 before the lookup, so a failed lookup is cached as 0 and not retried.
                m_bpBookProperties = 0;

                try
                {
                    if (string.Compare(ItemType, "CONTAINER", true) == 0)
                    {
                        // A container takes its flags from its own NUM1 column; types listed in
                        // MainItemTypes take the parent's book properties, and any other type
                        // keeps 0.
                        m_bpBookProperties = (App.BookProperty)DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]);
                    }
                    else if (Application.MainItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                    {
                        m_bpBookProperties = Application.Item.BookProperties(ParentItem);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }
            return m_bpBookProperties;
        }

        public string StringKey
        {
            get
            {
                // A missing item returns empty without caching anything.
                if (!Exists)
                    return string.Empty;

                if (m_sStringKey == null)
                {
                    if (m_dsItem != null)
                    {
                        m_sStringKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["STRING_KEY"]);

                        // For a blob whose BOL7 is positive the string key is blanked, as the
                        // trailing comment explains.
                        if (this is IGaltaNiaBlob && DornenoGlobal.ConvertNullToInt32(ItemDataRow["BOL7"]) > 0)
                            m_sStringKey = string.Empty; // Stringkey of deleted versions is originating from dornenoBlob.DeletedStringKey.
                    }
                    else
                    {
                        // No dataset available
                        string sSqlStringKey = "SELECT STRING_KEY FROM ITEM WHERE ITEM_KEY = " + m_App.DataConn.SqlEncode(ItemKey);
                        // Without a dataset the value comes from one query, with trailing spaces
                        // removed.
                        m_sStringKey = this.Application.DataConn.SqlFirstString(sSqlStringKey).TrimEnd();
                    }
                }
                return m_sStringKey;
            }
            set
            {
                // The setter writes to the database straight away, with no Exists check, and
                // copies the value into a loaded row so that later reads agree.
                this.m_sStringKey = value;

                string sSql = "UPDATE ITEM SET STRING_KEY=" + m_App.DataConn.SqlEncode(value) + " WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(ItemKey);

                m_App.DataConn.SqlExec(sSql);
                // Since the datarow has been modified outside the dataset context, the changes need to be applied
                if (m_dsItem != null)
                    ItemDataRow["STRING_KEY"] = m_sStringKey;
            }
        }

        /// <summary>
        /// Gets the ItemType memo from the database, or caches it.
        /// </summary>
        public string ItemType2
        {
            get
            {
                // Reads the column when the cache is empty and a row is available, before the
                // Exists check; a missing item still returns empty.
                if ((m_sItemType2.Length == 0) && this.ItemDataRow != null)
                {
                    m_sItemType2 = DornenoGlobal.ConvertNullAndTrim(this.ItemDataRow["ITEMTYPE_KEY2"]);
                }
                if (!Exists)
                {
                    return string.Empty;
                }
                return m_sItemType2;
            }
            set
            {
                m_sItemType2 = value;

                // Update DB..
                string sSql = "UPDATE ITEM SET ITEMTYPE_KEY2=" + this.m_App.DataConn.SqlEncode(value) +
                              " WHERE ITEM_KEY=" + this.m_App.DataConn.SqlEncode(this.ItemKey);

                // The in-memory row is updated before the UPDATE statement runs, so both hold the
                // same value afterwards.
                ItemDataRow["ITEMTYPE_KEY2"] = value;

                m_App.DataConn.SqlExec(sSql);

            }
        }

        public virtual string ItemProfileKey
        {
            get
            {
                // Computed only when nothing is cached and a key is set. The computed value stays
                // in the field, so a later read returns it without reaching the Exists check at
                // the end of this block.
                if ((m_sItemProfileKey.Length == 0) && (m_sItemKey != null) && (m_sItemKey.Length > 0))
                {
                    bool email = ((ItemDataRow != null) && (string.Compare(DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMPROFILE_KEY2"]), "EMAIL",
                                                                           true) == 0));
                    // ADMINDATA items start from the default profile; a container or an email item
                    // then replaces that with its own ITEMPROFILE_KEY2.
                    if ((string.Compare(this.ItemType, "ADMINDATA", true) == 0))
                    {
                        m_sItemProfileKey = m_App.Item.DefaultProfile(this);
                    }

                    if (((string.Compare(ItemType, "CONTAINER", true) == 0) && (ItemDataRow != null)) || email)
                    {
                        m_sItemProfileKey = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEMPROFILE_KEY2"]);
                    }

                    // The comparison with "EMAIL" is case-sensitive. For example an email document
                    // whose ITEMPROFILE_KEY2 is EMAIL takes the parent's profile key, and it
                    // becomes EMAILDOC only when that key is empty as well.
                    if ((m_sItemProfileKey.Length == 0) || (string.Compare(m_sItemProfileKey, "EMAIL") == 0))
                    {
                        m_sItemProfileKey = this.ItemParentProfileKey;
                    }

                    if ((m_sItemProfileKey.Length == 0) && email)
                    {
                        m_sItemProfileKey = "EMAILDOC";
                    }

                    if (!Exists) return string.Empty;
                }
                return m_sItemProfileKey;
            }
        }

        public string ItemParentProfileKey
        {
            get
            {
                // Cached once non-empty; the ParentItem setter clears it.
                if ((m_sParentItemProfileKey.Length == 0))
                {
                    if (m_App.Item.RootItemTypes.IndexOf("|" + ItemType + "|") >= 0)
                    {
                        // With multiple contact books off, a root CONTACT always uses CONTACTDEF;
                        // other root types use the container's profile key and get no default
                        // fallback, so an empty result is computed again on the next read.
                        if (!this.Application.Config.AllowMultiConBook && (string.Compare(ItemType, "CONTACT", true) == 0))
                        {
                            m_sParentItemProfileKey = "CONTACTDEF";
                        }
                        else
                        {
                            m_sParentItemProfileKey = Container.ItemProfileKey;
                        }
                    }

                    // To get the correct profile from the parent shown in list body ParentKey from DisplayContext is used.
                    else
                    {
                        string sItemKeyParent = this.ParentItem;
                        // A workflow link instance shown in a list body takes its parent from the
                        // display context's ParentKey instead of its own parent column.
                        if (string.Compare(ItemType, "WORKFLOWLINKINSTANCE", true) == 0 &&
                            DisplayContext.Contains("ShownInListBody") && DisplayContext.Contains("ParentKey") &&
                                DornenoGlobal.ConvertNullToBool(DisplayContext["ShownInListBody"]))
                        {
                            sItemKeyParent = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ParentKey"]);
                        }
                        string sSql = "SELECT ITEMPROFILE_KEY2 FROM ITEM WHERE ITEM_KEY = " + m_App.DataConn.SqlEncode(sItemKeyParent) +
                                      " AND ITEMTYPE_KEY='CONTAINER'";

                        // The query only matches a parent of type CONTAINER. Scans skip it and,
                        // like an empty result, fall back to the item type's default profile.
                        m_sParentItemProfileKey = this is IGaltaNiaScan ? string.Empty : this.Application.DataConn.SqlFirstString(sSql).TrimEnd();
                        if (m_sParentItemProfileKey.Length == 0)
                        {
                            m_sParentItemProfileKey = m_App.Item.DefaultProfile(this);
                        }
                    }
                }
                return m_sParentItemProfileKey;
            }
        }

        /// <summary>
        /// Get the direct parent item of the item. If the item is not
        /// yet fetched from the db, the key is still filled
        /// even though the rest of the item is empty
        /// </summary>
        public string ParentItem
        {
            get
            {
                // Loads the row first, so a read can reach the database; the parent key is then
                // taken from the row only while nothing is cached and the item exists or deleted
                // items are allowed.
                if (m_drItem == null)
                {
                    FetchItemData();
                }
                if (m_sParentItem.Length == 0 && (AllowDeleted || Exists))
                {
                    if (ItemDataRow != null)
                    {
                        m_sParentItem = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
                    }
                }
                return m_sParentItem;
            }
            set
            {
                if (value == null)
                {
                    value = string.Empty;
                }
                // The comparison is case-sensitive, so assigning the same key does nothing,
                // including keeping the cached profile data.
                if (string.Compare(value, m_sParentItem) == 0) return;

                m_sParentItem = value;
                // A loaded row with a different parent is dropped. The new value stays in
                // m_sParentItem, so the next read returns it even after refetching.
                if (m_drItem != null && string.Compare(DornenoGlobal.ConvertNullAndTrim(m_drItem["IT_PARENT_KEY"]), value) != 0)
                {
                    m_drItem = null;
                }
                // The form profile and both profile keys depend on the parent, so they are cleared
                // to be computed again.
                m_FormFields = null;
                m_sItemProfileKey = string.Empty;
                m_sParentItemProfileKey = string.Empty;
            }
        }

        public bool Exists
        {
            get
            {
                // With AllowDeleted, soft-deleted items count as existing, and m_iExists is
                // neither read nor written.
                if (AllowDeleted)
                {
                    return ExistsOrDeleted;
                }
                // Do we have a value assigned allready?
                if (m_iExists >= 0)
                {
                    return (m_iExists == 1);
                }

                // Don't have a key, then surely we don't exist
                if ((m_sItemKey == null) || (m_sItemKey.Length == 0))
                {
                    m_iExists = 0;
                    return false;
                }
                // Okay, so how should we find out?
                if (m_dsItem == null)
                {
                    // In case we are using ORM, get the item
                    if (this.Application.Config.FeatureEnabled(Feature.ORMItem, null))
                    {
                        // Starts at 0, so a missing item and one whose ItemDeleted has a value
                        // both cache as not existing.
                        m_iExists = 0;
                        Item item = Application.DataConn.Orm.Item.GetById(this.m_sItemKey, false, false);
                        if (item != null)
                        {
                            if (!item.ItemDeleted.HasValue)
                                m_iExists = 1;
                        }
                    }
                    else
                    {
                        // DataSet isn't there, so do query the database

                        CommandParameterCollection parms = new CommandParameterCollection();
                        string sSql = "SELECT ITEM_KEY FROM ITEM WHERE ";
                        // The key goes in as a parameter, the statement is added to the statement
                        // cache, and only rows without ITEM_DELETED count.
                        m_App.DataConn.AddParamToSqlStatement(ref sSql, ref parms, "ITEM_KEY", string.Empty, "ITEM", ItemKey, DbDataType.Key);
                        sSql += " AND ITEM_DELETED IS NULL";

                        if (m_App.DataConn.SqlFirstString(new SqlCommandParam { Sql = sSql, CmdParams = parms, AddStatementToCache = true }).Length == 0)
                        {
                            m_iExists = 0;
                        }
                        else
                        {
                            m_iExists = 1;
                        }
                    }
                }
                else
                {
                    // With a loaded dataset, existence needs a non-empty ITEM_KEY and an empty
                    // ITEM_DELETED in the row.
                    if (ItemDataRow != null &&
                        DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_KEY"]).Length > 0 &&
                        DornenoGlobal.ConvertNullAndTrim(ItemDataRow["ITEM_DELETED"]).Length == 0)
                    {
                        m_iExists = 1;
                    }
                    else
                    {
                        m_iExists = 0;
                    }
                }
                return (m_iExists == 1);
            }
        }

        public bool ExistsOrDeleted
        {
            get
            {
                // Do we have a value assigned allready?
                if (m_iExistsOrDeleted >= 0)
                {
                    return (m_iExistsOrDeleted == 1);
                }

                // Don't have a key, then surely we don't exist
                if ((m_sItemKey == null) || (m_sItemKey.Length == 0))
                {
                    m_iExistsOrDeleted = 0;
                    return false;
                }

                // DataSet isn't there, so do query the database
                string sSql = "SELECT ITEM_KEY FROM ITEM WHERE ITEM_KEY = " + this.Application.DataConn.SqlEncode(ItemKey);
                // This query has no ITEM_DELETED filter and runs whether or not a dataset or the
                // ORM is in use; the key is embedded through SqlEncode rather than passed as a
                // parameter.
                if (this.Application.DataConn.SqlFirstString(sSql).Trim().Length == 0)
                {
                    m_iExistsOrDeleted = 0;
                }
                else
                {
                    m_iExistsOrDeleted = 1;
                }
                return (m_iExistsOrDeleted == 1);
            }
        }

        public bool AllowDeleted
        {
            get { return m_bAllowDeleted; }
            set { m_bAllowDeleted = value; }
        }

        public virtual DornenoProfile FormFields
        {
            get
            {
                // A missing item gives null, so callers have to handle a null profile.
                if (!Exists)
                {
                    return null;
                }
                // Rebuilt when none exists or when the profile key differs, compared
                // case-sensitively, for example after the parent changed. SetMainItem and
                // ShownInAdmin are applied before Load.
                if (m_FormFields == null || string.Compare(m_FormFields.ProfileKey, ItemProfileKey) != 0)
                {
                    m_FormFields = new DornenoProfile(this.Application, ItemProfileKey, DornenoProfile.ProfileType.Form);
                    m_FormFields.SetMainItem(this);
                    // Running from the admin application with ApplyUserGroupInstruction don't know if it was intended to be shown in admin or not
                    m_FormFields.ShownInAdmin = Application.IsAdminApp;
                    m_FormFields.Load();
                }

                // Runs on every read, so a TableLevel change made after loading is applied to the
                // cached profile.
                if (TableLevel != m_FormFields.TableLevel)
                {
                    m_FormFields.UpdateTableLevelFields(m_iTableLevel, ItemDataRow);
                }

                return m_FormFields;
            }
        }

        public virtual string CheckedOutBy
        {
            get
            {
                string tmpCO = string.Empty;
                try
                {
                    // Lookup order: the field, then the expiring application cache under
                    // "CheckedOutBy." plus the key, then the checkout relations. Once the field is
                    // non-null it is returned without consulting the cache.
                    string sMemCacheKey = "CheckedOutBy." + this.ItemKey;
                    if (m_sCheckOutUser == null)
                    {
                        m_sCheckOutUser = m_App.Cache.ExpiringCache[sMemCacheKey] as string;
                    }
                    if (m_sCheckOutUser != null)
                    {
                        tmpCO = m_sCheckOutUser;
                    }
                    else
                    {
                        // Only DOCUMENT and FOLDER, compared case-sensitively, have checkout
                        // relations; any other type resolves to an empty string, which is cached
                        // as well.
                        if (string.Compare(ItemType, "DOCUMENT") == 0 || string.Compare(ItemType, "FOLDER") == 0)
                        {
                            // The relation type is built from the item type, for example
                            // CHECKOUTDOCUMENT; only the first related user is reported.
                            string[] sUserKeys = GetRelItemKeys("USRINFO", "CHECKOUT" + ItemType, false);
                            if (string.Compare(ItemType, "FOLDER") == 0)
                            {
                                if (sUserKeys != null && sUserKeys.Length > 0)
                                {
                                    tmpCO = this.Application.User.UserNameFromItemKey(sUserKeys[0]);
                                }
                            }
                            else if (string.Compare(ItemType, "DOCUMENT") == 0)
                            {
                                if (sUserKeys != null && sUserKeys.Length > 0)
                                {
                                    tmpCO = this.Application.User.UserNameFromItemKey(sUserKeys[0]);
                                }
                                else
                                {
                                    // A document with no checkout relation of its own reports the
                                    // user who checked out its folder.
                                    tmpCO = this.CheckCheckedOutFolder();
                                }
                            }
                        }
                        m_sCheckOutUser = tmpCO;
                        // Cached with no absolute expiry and a 15-second sliding window, so the
                        // entry lapses 15 seconds after its last access.
                        m_App.Cache.ExpiringCache.Insert(sMemCacheKey, m_sCheckOutUser, null, System.Web.Caching.Cache.NoAbsoluteExpiration, new TimeSpan(0, 0, 15));
                    }
                }
                catch (Exception ex)
                {
                    // Errors are traced and whatever was resolved so far is returned, possibly an
                    // empty string.
                    Trace.WriteLine(ex);
                }
                return tmpCO;
            }
        }

        public virtual App.BookProperty BookProperties
        {
            get
            {
                // The base class always reports BookServicesDefault and ignores assignments;
                // ParentBookProperties is the member that reads stored flags.
                return App.BookProperty.BookServicesDefault;
            }
            set
            {
                // Read only for base implementation
            }
        }

        public App.BookProperty ParentBookProperties
        {
            get { return GetBookProperties(); }
        }

        public virtual App.BookListTypes BookListType
        {
            get { return m_BookListType; }
            set { m_BookListType = value; }
        }
        public bool DisableWFOnInvisibleItem
        {
            get
            {
                // True only when configuration forbids workflow on invisible items and the item is
                // invisible; GetItemVisible is only called when AllowInvisibleWorkflow is false,
                // and any error leaves the result false.
                bool bDisableWFOnInvisibleItem = false;
                try
                {
                    if (!m_App.Config.AllowInvisibleWorkflow && (GetItemVisible() == Dorneno.GaltaNia.GaltaNia.ItemVisibleState.Invisible))
                        bDisableWFOnInvisibleItem = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
                return bDisableWFOnInvisibleItem;
            }
        }
        #endregion
    }
}

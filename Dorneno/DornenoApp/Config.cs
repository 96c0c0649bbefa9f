using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.IO;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings of the program, read from the appSettings of its config file, and the global
	/// variables of the database (GLOBAL_VAR).
	/// </summary>
	public partial class Config
	{
		private readonly App m_App;
		private readonly Hashtable m_htGlobalVars = Hashtable.Synchronized(new Hashtable());

		private ConfigLicense m_License;
		private ReferenceCopy m_ReferenceCopy;
		private bool? m_bItemRelExtensionExist;
		private bool? m_bExternalIdColumnExists;

		public Config(App app)
		{
			m_App = app;
			DisableSqlParameterParsing = GetBool("DISABLESQLPARAMETERPARSING");
			DisableAutomaticWorkflow = GetBool("DISABLEAUTOMATICWORKFLOW");
			DisableItemEvents = GetBool("DISABLEITEMEVENTS");
		}

		/// <summary>
		/// The appSettings of the program's config file. They are read from the file itself:
		/// under Mono, System.Web (HttpRuntime) replaces ConfigurationManager.AppSettings.
		/// </summary>
		private static readonly KeyValueConfigurationCollection m_settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings;

		internal static string Get(string sKey, string sDefault = "")
		{
			KeyValueConfigurationElement setting = m_settings[sKey];
			return setting != null ? setting.Value : sDefault;
		}

		private static bool GetBool(string sKey, bool bDefault = false)
		{
			string sValue = Get(sKey);
			if (sValue.Length == 0)
				return bDefault;
			return sValue == "1" || string.Compare(sValue, "true", true) == 0;
		}

		private static int GetInt(string sKey, int iDefault)
		{
			string sValue = Get(sKey);
			return sValue.Length == 0 ? iDefault : DornenoDoc.DornenoGlobal.ConvertNullToInt32(sValue);
		}

		/// <summary>The program runs as the JoinNow site (JOINNOW setting).</summary>
		public static bool IsJoinNow { get { return GetBool("JOINNOW"); } }

		/// <summary>The database, in the Admin.ini form (e.g. DRIVER={MySQL};SERVER=..;DATABASE=..;USER=..;PASSWORD=..;).</summary>
		public string ConnectString { get { return Get("CONNECTSTRING"); } }
		public string ConnectionStringAppendix { get { return Get("CONNECTIONSTRINGAPPENDIX"); } }
		public string DocRoot { get { return Get("DOCROOT"); } }
		public string TempPath { get { return Get("TEMPPATH", Path.GetTempPath()); } }
		/// <summary>The folder of the schema upgrade files.</summary>
		public string SQLDirPath { get { return Get("SQLDIRPATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sql")); } }
		public string Language { get { return Get("LANGUAGE", "EN"); } }
		public string BackgroundServer { get { return Get("BACKGROUNDSERVER"); } }
		public string BaseUrl { get { return Get("BASEURL"); } }
		public string RequestUrl { get { return Get("REQUESTURL"); } }
		public string ExtraIndexes { get { return Get("EXTRAINDEXES"); } }
		public string AzureStorageConnectionString { get { return Get("AZURESTORAGECONNECTIONSTRING"); } }
		public string S3ServiceUrl { get { return Get("S3SERVICEURL"); } }
		/// <summary>The remote file server (host[:port]) for SOAP\\ paths; none when empty.</summary>
		public string FileServer { get { return Get("FILESERVER"); } }
		public int MaxParameterCount { get { return DornenoDoc.DornenoGlobal.ConvertNullToInt32(Get("MAXPARAMETERCOUNT")); } }
		public bool IsProfiling { get { return GetBool("ISPROFILING"); } }
		public bool DisableIndexHints { get { return GetBool("DISABLEINDEXHINTS"); } }
		public bool KeepOutdatedCache { get { return GetBool("KEEPOUTDATEDCACHE"); } }
		public bool IndexByUserProfile { get { return GetBool("INDEXBYUSERPROFILE"); } }
		public bool EnableUnicodeSupport { get { return GetBool("ENABLEUNICODESUPPORT"); } }
		public bool UseOracleDataClient { get { return GetBool("USEORACLEDATACLIENT"); } }

		public bool AllowInvisibleWorkflow { get { return GetBool("ALLOWINVISIBLEWORKFLOW"); } }
		/// <summary>A contact may stand in more than one contact book.</summary>
		public bool AllowMultiConBook { get { return GetBool("ALLOWMULTICONBOOK"); } }
		public bool AllowToRenameFiles { get { return GetBool("ALLOWTORENAMEFILES"); } }
		public bool AlwaysCopyLinkedFields { get { return GetBool("ALWAYSCOPYLINKEDFIELDS"); } }
		public bool AutoLinkFolderContacts { get { return GetBool("AUTOLINKFOLDERCONTACTS"); } }
		public bool CanSetRightOnNewTemplate { get { return GetBool("CANSETRIGHTONNEWTEMPLATE"); } }
		public bool CopyAddressOnFolderLink { get { return GetBool("COPYADDRESSONFOLDERLINK"); } }
		public bool DatabaseFileStorageEnabled { get { return GetBool("DATABASEFILESTORAGEENABLED"); } }
		public bool DecisionMakingEnabled { get { return GetBool("DECISIONMAKINGENABLED"); } }
		public bool DeleteExclusiveLinkedDocuments { get { return GetBool("DELETEEXCLUSIVELINKEDDOCUMENTS"); } }
		public bool DisableWriteFTIndex { get { return GetBool("DISABLEWRITEFTINDEX"); } }
		public bool DoNotLinkAddressToMailingCodeIfSingle { get { return GetBool("DONOTLINKADDRESSTOMAILINGCODEIFSINGLE"); } }
		public bool EnableNotifications { get { return GetBool("ENABLENOTIFICATIONS"); } }
		public bool EnableUnicodeFilenames { get { return GetBool("ENABLEUNICODEFILENAMES"); } }
		public bool LinkFolderToHandledFolder { get { return GetBool("LINKFOLDERTOHANDLEDFOLDER"); } }
		/// <summary>Handled items are read-only unless their book says otherwise.</summary>
		public bool MakeHandledReadOnly { get { return GetBool("MAKEHANDLEDREADONLY"); } }
		public bool SetBookHandlersFromUserRights { get { return GetBool("SETBOOKHANDLERSFROMUSERRIGHTS"); } }
		public bool SigningServiceMobilePhoneRequired { get { return GetBool("SIGNINGSERVICEMOBILEPHONEREQUIRED"); } }
		public bool SortOnDesc { get { return GetBool("SORTONDESC"); } }
		public bool UnlinkOldWorkflowOnMoveItem { get { return GetBool("UNLINKOLDWORKFLOWONMOVEITEM"); } }
		public bool UpdateCompletedWFMacros { get { return GetBool("UPDATECOMPLETEDWFMACROS"); } }
		public bool UseExternalSearchEngine { get { return GetBool("USEEXTERNALSEARCHENGINE"); } }
		public bool UseMark { get { return GetBool("USEMARK"); } }
		public bool UseRightsOnWorkflows { get { return GetBool("USERIGHTSONWORKFLOWS"); } }
		public bool UseVersionManagement { get { return GetBool("USEVERSIONMANAGEMENT"); } }
		public bool UseWorkflow { get { return GetBool("USEWORKFLOW"); } }
		public bool UseZtcFieldIndex { get { return GetBool("USEZTCFIELDINDEX"); } }

		/// <summary>The site of the web pages, the base of routed links.</summary>
		public string AspxSite { get { return Get("ASPXSITE", BaseUrl); } }
		/// <summary>The URL that opens an item when its key is appended.</summary>
		public string ItemPageFullUrl { get { return Get("ITEMPAGEFULLURL", AspxSite.TrimEnd('/') + "/item.aspx?i="); } }
		/// <summary>New main items get this prefix and a new GUID as external id, when set.</summary>
		public string DefaultExternalIdentifierPrefix { get { return Get("DEFAULTEXTERNALIDENTIFIERPREFIX"); } }
		/// <summary>The ITEM fields the index is written for, as |FIELD|FIELD|.</summary>
		public string IndexFieldList { get { return Get("INDEXFIELDLIST", "|SUBJECT1|SUBJECT2|TEXT1|"); } }
		/// <summary>The item types that take the item types of their folder, as TYPE|TYPE.</summary>
		public string InheritFolderItemTypes { get { return Get("INHERITFOLDERITEMTYPES"); } }
		public string KCSContactHistoryUrl { get { return Get("KCSCONTACTHISTORYURL"); } }
		public string KCSSystemCode { get { return Get("KCSSYSTEMCODE"); } }
		public string SigningServiceMobilePhoneFieldContact { get { return Get("SIGNINGSERVICEMOBILEPHONEFIELDCONTACT", "TEXT9"); } }
		public string SigningServiceMobilePhoneFieldUser { get { return Get("SIGNINGSERVICEMOBILEPHONEFIELDUSER", "TEXT9"); } }
		/// <summary>The relation types whose links get no sequence, as TYPE|TYPE.</summary>
		public string SkipSequenceForReltypes { get { return Get("SKIPSEQUENCEFORRELTYPES"); } }
		public string ZtcRootBookKey { get { return Get("ZTCROOTBOOKKEY"); } }
		public string ZtcRootExclusiveDocumentBookKey { get { return Get("ZTCROOTEXCLUSIVEDOCUMENTBOOKKEY"); } }

		/// <summary>The rights (15: all, 0: none) on table values that have no rights of their own.</summary>
		public int DefaultTableRight { get { return GetInt("DEFAULTTABLERIGHT", 15); } }
		/// <summary>The rights (15: all, 0: none) on workflows that have no rights of their own.</summary>
		public int DefaultWorkflowRight { get { return GetInt("DEFAULTWORKFLOWRIGHT", 15); } }
		/// <summary>The days a document stays checked out when its folder sets none.</summary>
		public int DocumentCheckOutDays { get { return GetInt("DOCUMENTCHECKOUTDAYS", 0); } }
		public int MaxRelatedDocumentItems { get { return GetInt("MAXRELATEDDOCUMENTITEMS", 100); } }
		/// <summary>A table with more values than this is large: its values are read by the first characters typed.</summary>
		public int CharRange { get { return GetInt("CHARRANGE", 500); } }
		/// <summary>How user names sort and show: "SURNAME" (surname, first name) or "FIRSTNAME".</summary>
		public string UserSortOrder { get { return Get("USERSORTORDER", "SURNAME").ToUpper(); } }
		/// <summary>E-mail can be sent (EMAILENABLED setting; on by default).</summary>
		public bool EmailEnabled { get { return GetBool("EMAILENABLED", true); } }

		/// <summary>Set while no workflow may start by itself (DISABLEAUTOMATICWORKFLOW setting at start).</summary>
		public bool DisableAutomaticWorkflow { get; set; }

		/// <summary>Set while item events are not raised (DISABLEITEMEVENTS setting at start).</summary>
		public bool DisableItemEvents { get; set; }

		/// <summary>The ITEM table has the external id column IT_EXTID.</summary>
		public bool ExternalIdColumnExists
		{
			get
			{
				if (m_bExternalIdColumnExists == null)
					m_bExternalIdColumnExists = m_App.DataConn.ItemColumnExists("IT_EXTID");
				return m_bExternalIdColumnExists.Value;
			}
		}

		/// <summary>
		/// Relations of the database may carry an extension (an ITEMREL_EXTENSION item that
		/// ITEMREL.ITEMREL_EXTENSION_KEY names).
		/// </summary>
		public bool ItemRelExtensionExist
		{
			get
			{
				if (m_bItemRelExtensionExist == null)
					m_bItemRelExtensionExist = m_App.DataConn.ItemRelColumnExists("ITEMREL_EXTENSION_KEY");
				return m_bItemRelExtensionExist.Value;
			}
		}

		/// <summary>
		/// True when audit rows are written for the audit type: the AUDIT setting is 1 (all
		/// types) or names the type in a list (e.g. New|Update|aDelete).
		/// </summary>
		public bool AuditEnabled(App.AuditType auditType)
		{
			string sAudit = Get("AUDIT");
			if (sAudit == "1" || string.Compare(sAudit, "true", true) == 0)
				return true;
			return ("|" + sAudit.ToUpper() + "|").IndexOf("|" + auditType.ToString().ToUpper() + "|") >= 0;
		}

		/// <summary>
		/// True when the feature is on: its setting FEATURE_NAME is 1, or lists the item type
		/// sItemType (as TYPE|TYPE).
		/// </summary>
		public bool FeatureEnabled(Feature feature, string sItemType = null)
		{
			// Orm and ORMItem are one feature: its name is fixed here, not left to ToString().
			string sName = feature == Feature.Orm ? "ORM" : feature.ToString().ToUpper();
			string sValue = Get("FEATURE_" + sName);
			if (sValue == "1" || string.Compare(sValue, "true", true) == 0)
				return true;
			return !string.IsNullOrEmpty(sItemType) && ("|" + sValue.ToUpper() + "|").IndexOf("|" + sItemType.ToUpper() + "|") >= 0;
		}

		/// <summary>The options of the licence of the database.</summary>
		public ConfigLicense License
		{
			get
			{
				if (m_License == null)
					m_License = new ConfigLicense(m_App);
				return m_License;
			}
		}

		/// <summary>What is copied with an item of each type (reference copy).</summary>
		public ReferenceCopy ReferenceCopy
		{
			get
			{
				if (m_ReferenceCopy == null)
					m_ReferenceCopy = new ReferenceCopy(this);
				return m_ReferenceCopy;
			}
		}

		/// <summary>Set while scripts run that must reach the database as written.</summary>
		public bool DisableSqlParameterParsing { get; set; }

		/// <summary>The settings come from the program's config file, not from an INI file.</summary>
		public bool ConnectedWithIniFile { get { return IniFile != null; } }
		public IniFile IniFile { get { return null; } }

		/// <summary>
		/// The value of a global variable, or sDefault when it has none. Values are kept after the
		/// first read unless bRefresh; dataConn is the connection to read with (null: the App's).
		/// </summary>
		public string GetGlobalVar(string sName, string sDefault = "", IElsaRio dataConn = null, bool bRefresh = false)
		{
			string sValue = bRefresh ? null : (string)m_htGlobalVars[sName];
			if (sValue == null)
			{
				string sSql = "SELECT SESSION_VALUE FROM GLOBAL_VAR WHERE";
				CommandParameterCollection cmdParams = null;
				IElsaRio db = dataConn ?? m_App.DataConn;
				db.AddParamToSqlStatement(ref sSql, ref cmdParams, "SESSION_VARIABLE", "", "GLOBAL_VAR", sName, DbDataType.String);
				sValue = db.SqlFirstString(new SqlCommandParam { Sql = sSql, CmdParams = cmdParams });
				if (sValue.Length == 0)
					return sDefault;
				m_htGlobalVars[sName] = sValue;
			}
			return sValue;
		}

		/// <summary>
		/// Stores a memo (SESSION_MEMO) under a global variable, creating the variable when needed.
		/// </summary>
		public void SetGlobalMemo(string sName, string sMemo)
		{
			IElsaRio db = m_App.DataConn;
			CommandParameter[] aParams = {
				new CommandParameter { ParameterName = "Memo", Value = sMemo, DataType = DbDataType.Unicode },
				new CommandParameter { ParameterName = "Name", Value = sName, DataType = DbDataType.String } };
			if (db.SqlExec(db.CreateCommand("UPDATE GLOBAL_VAR SET SESSION_MEMO=" + db.FormatParam("Memo") + " WHERE SESSION_VARIABLE=" + db.FormatParam("Name"), aParams)) < 1)
				db.SqlExec(db.CreateCommand("INSERT INTO GLOBAL_VAR (SESSION_MEMO, SESSION_VARIABLE) VALUES (" + db.FormatParam("Memo") + ", " + db.FormatParam("Name") + ")", aParams));
		}

		/// <summary>The folder of the files of disposal lists (DESTRUCTIONLISTROOT; default DestructionLists in the document root).</summary>
		public string DestructionListRoot { get { return Get("DESTRUCTIONLISTROOT", DornenoDoc.DornenoGlobal.AssemblePath(DocRoot.Length > 0 ? DocRoot : Path.GetTempPath(), "DestructionLists")); } }
		/// <summary>Handling a case handles its documents that have no open case left (HANDLELINKEDDOCUMENTS).</summary>
		public bool HandleLinkedDocuments { get { return GetBool("HANDLELINKEDDOCUMENTS"); } }
		/// <summary>The documents of a case take the case's fields when its mark changes (FOLDERLINKDOC).</summary>
		public bool FolderLinkDoc { get { return GetBool("FOLDERLINKDOC"); } }
		/// <summary>The field of a workflow step that holds its delay in days (WORKFLOWDELAYFIELD, default NUM1).</summary>
		public string WorkflowDelayField { get { return Get("WORKFLOWDELAYFIELD", "NUM1"); } }
		/// <summary>User roles have an action book of forwarded actions (STOREFORWARDEDACTIONS).</summary>
		public bool StoreForwardedActions { get { return GetBool("STOREFORWARDEDACTIONS"); } }
		/// <summary>How many recent items a user keeps (MAXRECENTITEMS, default 10).</summary>
		public int MaxRececntItems { get { return GetInt("MAXRECENTITEMS", 10); } }
	}

	/// <summary>
	/// Features that are switched on one by one (settings FEATURE_NAME). Names that mean the same
	/// feature have the same value.
	/// </summary>
	public enum Feature
	{
		Orm,
		DataModelConvert039,
		LocalDateStorage,
		UINewTextField,
		ORMItem = Orm

	}

	/// <summary>
	/// A settings file in the INI form.
	/// </summary>
	public partial class IniFile
	{
		private readonly string m_sPath;
		private readonly string m_sSection;

		public IniFile(string sPath, string sSection)
		{
			m_sPath = sPath;
			m_sSection = sSection;
		}

		public string IniReadValue(string sKey)
		{
			return System.IO.DornenoFso.ReadIniFile(m_sPath, m_sSection, sKey);
		}

	}
}

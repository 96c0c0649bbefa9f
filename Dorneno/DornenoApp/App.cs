using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DataConn;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The application object every program starts with: its settings, caches, item functions and
	/// the database connection.
	/// </summary>
	public partial class App : IDisposable
	{
		public enum InitFlags
		{
			None,
			InitializingWithoutInitDb,
			BuildingItemFieldCache
		}

		/// <summary>
		/// Item field types. Names that mean the same type have the same value.
		/// </summary>
		public enum FieldType
		{
			FIELD_TYPE_TEXT,
			FIELD_TYPE_TEXTMEMO,
			FIELD_TYPE_NUMERIC,
			FIELD_TYPE_DATE,
			Decimal,
			YesNo,
			Text = FIELD_TYPE_TEXT,
			StringField = FIELD_TYPE_TEXT,
			STRING = FIELD_TYPE_TEXT,
			MemoField = FIELD_TYPE_TEXTMEMO,
			LongText = FIELD_TYPE_TEXTMEMO,
			NUMERIC = FIELD_TYPE_NUMERIC,
			Num = FIELD_TYPE_NUMERIC,
			FT_NUMERICAL = FIELD_TYPE_NUMERIC,
			Date = FIELD_TYPE_DATE,
			DateField = FIELD_TYPE_DATE,
			Datum = FIELD_TYPE_DATE,
			DateTime = FIELD_TYPE_DATE,
			DATETIME = FIELD_TYPE_DATE
		}

		/// <summary>Properties of a book (the BOOK_PROPERTIES flags of a container).</summary>
		[Flags]
		public enum BookProperty
		{
			Invalid = -1,
			None = 0,
			Hierarchical = 1,
			ViewBookAsHierarchy = 2,
			ViewBookBothAsHierarchyAndFlat = 4,
			HandledItemReadOnlyOn = 8,
			HandledItemReadOnlyOff = 16,
			BookServicesDefault = 32,
			DecisionBook = 64,
			EmbeddedDocumentBook = 128,
			TableFieldsFolder = 256,
			TableFieldsComapny = 512,
			bkIsNotHierarchicalBook = 1024
		}

		/// <summary>Whether the user may check an item out or in: 1 free, 2 checked out by the user, 3 by someone else.</summary>
		public enum CheckInOutStatus { Uninitialized = 0, Allowed = 1, UserCheckedOut = 2, CheckOut = UserCheckedOut, CheckedOutByOther = 3 }

		public enum BookListTypes { None, AddressBook, ContactBook, AddressRelatedCases, FormRelatedCases, CompetenceList }

		/// <summary>What an audit row records.</summary>
		public enum AuditType { New, Update, aDelete, Moved, Link, UnLink, ItemPrint, AddNote, ChgNote, DelNote, WorkOnAuditing, AuditDelete = aDelete }

		public static InitFlags InitializationFlags { get; set; }

		/// <summary>
		/// An item event: its name (NEW, UPDATE, DELETE, UNDELETE, LINK, UNLINK, CHECKIN, CHECKOUT,
		/// HANDLE), the item type and key, and what else the caller tells about it.
		/// </summary>
		public delegate void ItemEventHandler(string sEventName, string sItemType, string sItemKey, string sEventInfo);

		/// <summary>Raised by ItemEvent, unless Config.DisableItemEvents is set.</summary>
		public event ItemEventHandler ItemEventRaised;

		private IElsaRio m_AuditDataConn;

		public App(string sAppId)
		{
			AppId = sAppId;
			Config = new Config(this);
			Cache = new AppCache(this);
			dtl = new DebugTraceLog();
			Item = new Item(this);
			User = new DornenoUser(this);
			Lock = new Lock(this);
			Audit = new Audit(this);
			WorkFlow = new WorkFlow(this);
			Performance = new Performance(this);
			Email = new Email(this);
			ExternalSearchEngineServiceClient = new ExternalSearchEngineServiceClient(this);
			FieldFormat = new FieldFormat(this);
			UserRole = new UserRole(this);
		}

		public string AppId { get; private set; }
		public Config Config { get; private set; }
		public AppCache Cache { get; private set; }
		public DebugTraceLog dtl { get; private set; }
		public Item Item { get; private set; }
		/// <summary>The user the program runs for (the USERNAME setting).</summary>
		public DornenoUser User { get; private set; }
		public Lock Lock { get; private set; }
		public Audit Audit { get; private set; }
		public WorkFlow WorkFlow { get; private set; }
		public Performance Performance { get; private set; }
		public Email Email { get; private set; }
		public ExternalSearchEngineServiceClient ExternalSearchEngineServiceClient { get; private set; }
		public FieldFormat FieldFormat { get; private set; }
		/// <summary>User role look-ups.</summary>
		public UserRole UserRole { get; private set; }

		/// <summary>The administration program (application id ADMIN).</summary>
		public bool IsAdminApp
		{
			get { return string.Compare(AppId, "ADMIN", true) == 0; }
		}

		/// <summary>The item types that are main items, as |TYPE|TYPE| (MAINITEMTYPES setting).</summary>
		public string MainItemTypes
		{
			get { return Config.Get("MAINITEMTYPES", "|ADDRESS|CONTACT|DOCUMENT|FOLDER|DSPITEM|"); }
		}

		/// <summary>The main item types that hold files, as |TYPE|TYPE| (FILEMAINITEMTYPES setting).</summary>
		public string FileMainItemTypes
		{
			get { return Config.Get("FILEMAINITEMTYPES", "|DOCUMENT|FOLDER|"); }
		}

		/// <summary>The main item types that may have workflows, as |TYPE|TYPE| (WORKFLOWMAINITEMTYPES setting).</summary>
		public string WorkflowMainItemTypes
		{
			get { return Config.Get("WORKFLOWMAINITEMTYPES", "|DOCUMENT|FOLDER|DSPITEM|"); }
		}

		/// <summary>
		/// The connection audit rows are written with: the database of the AUDITCONNECTSTRING
		/// setting, or the App's own when there is none.
		/// </summary>
		public IElsaRio AuditDataConn
		{
			get
			{
				if (m_AuditDataConn == null)
				{
					string sConnect = Config.Get("AUDITCONNECTSTRING");
					if (sConnect.Length == 0)
						return DataConn;
					DefaultDb db = new DefaultDb();
					db.InitDb(this, sConnect, string.Empty, string.Empty);
					m_AuditDataConn = db;
				}
				return m_AuditDataConn;
			}
		}

		/// <summary>True after Dispose, until TryUndispose takes the App into use again.</summary>
		public bool IsDisposed { get; private set; }

		/// <summary>
		/// The default database connection; the first DefaultDb initialised for this App sets it.
		/// </summary>
		public IElsaRio DataConn { get; set; }

		/// <summary>
		/// Connects to the database of the CONNECTSTRING setting and brings its schema up to date
		/// with the upgrade files in SQLDirPath. False when the database can't be reached or
		/// the upgrade fails.
		/// </summary>
		public bool Init()
		{
			// SOAP\\ paths go to the file server that the FILESERVER setting names, if any.
			if (Config.FileServer.Length > 0)
				System.IO.DornenoFso.Activate(string.Empty, Config.FileServer, false);
			DefaultDb db = new DefaultDb();
			db.InitDb(this, Config.ConnectString, string.Empty, string.Empty);
			if (DataConn == null || !db.ValidConnection())
			{
				Trace.WriteLine("No database connection: " + db.DatabaseConnectionErrorMessage, "ERROR");
				return false;
			}
			return db.UpgradeDbVersion() >= 0;
		}

		/// <summary>
		/// The text of a string key in the configured language; the key itself when there is none.
		/// </summary>
		public string LoadString(string sStringKey)
		{
			return LoadString(sStringKey, Config.Language);
		}

		/// <summary>
		/// The text of a string key in sLanguage; the key itself when there is none.
		/// </summary>
		public string LoadString(string sStringKey, string sLanguage)
		{
			string sText = GetDornenoString(sStringKey, sLanguage, null);
			return sText.Length > 0 ? sText : sStringKey;
		}

		/// <summary>
		/// The text of a string key in sLanguage and of the string type (TEXT, PLURAL, ...; null:
		/// any type); empty when there is none.
		/// </summary>
		public string GetDornenoString(string sStringKey, string sLanguage, string sStringType)
		{
			string sSql = "SELECT DESCRIPTION FROM DORNENO_STRING WHERE";
			CommandParameterCollection cmdParams = null;
			DataConn.AddParamToSqlStatement(ref sSql, ref cmdParams, "STRING_KEY", "", "DORNENO_STRING", sStringKey, DbDataType.String);
			DataConn.AddParamToSqlStatement(ref sSql, ref cmdParams, SqlOp.AND, "LANGUAGE_CODE", "", "DORNENO_STRING", sLanguage, DbDataType.String);
			if (!string.IsNullOrEmpty(sStringType))
				DataConn.AddParamToSqlStatement(ref sSql, ref cmdParams, SqlOp.AND, "STRING_TYPE", "", "DORNENO_STRING", sStringType, DbDataType.String);
			return DataConn.SqlFirstString(new SqlCommandParam { Sql = sSql, CmdParams = cmdParams });
		}

		/// <summary>
		/// The text of a row of a table (e.g. the PLURAL of an ITEMTYPE), in the user's language:
		/// the string key is TABLE_KEY. Empty when there is none.
		/// </summary>
		public string GetDornenoStringFromTable(string sTable, string sKey, string sStringType)
		{
			return GetDornenoString(sTable + "_" + sKey, User.Language, sStringType);
		}

		/// <summary>
		/// Writes an audit row (DORNENO_AUDIT) for a row of a table when Config.AuditEnabled says
		/// so for the audit type. sSql is the statement that changed the row, sAuditData what else
		/// is known (XML); the index hint is that of the audited statement and is not needed to
		/// write the row.
		/// </summary>
		public void AuditRecord(string sTableName, string sKey, AuditType auditType, string sSql = "", Index idxHint = Index.NONE, string sAuditData = "")
		{
			if (!Config.AuditEnabled(auditType))
				return;
			string sData = (sAuditData ?? string.Empty).Length > 0 ? sAuditData : (sSql ?? string.Empty);
			Audit.Write(sTableName, sKey, auditType.ToString(), sData);
		}

		/// <summary>The user key written to DORNENO_AUDIT for a user name, as an SQL literal.</summary>
		public string EncodeAuditUserKey(string sUserName)
		{
			return AuditDataConn.SqlEncode((sUserName ?? string.Empty).ToUpper());
		}

		/// <summary>Tells the subscribers of ItemEventRaised about an event of an item.</summary>
		public void ItemEvent(string sEventName, IGaltaNia item)
		{
			ItemEvent(sEventName, item.ItemType, item.ItemKey, item.ParentItem);
		}

		/// <summary>Tells the subscribers of ItemEventRaised about an event of an item.</summary>
		public void ItemEvent(string sEventName, string sItemType, string sItemKey, string sEventInfo)
		{
			ItemEventHandler handler = ItemEventRaised;
			if (handler != null && !Config.DisableItemEvents)
				handler(sEventName, sItemType, sItemKey, sEventInfo);
		}

		/// <summary>A new, empty item object of the item type, working with this App.</summary>
		public IGaltaNia GetItemOfType(string sItemType)
		{
			IGaltaNia item = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
			if (item != null)
				item.Application = this;
			return item;
		}

		/// <summary>True when items of sChildType may stand under items of sParentType (a relation type exists).</summary>
		public bool MayUseAsParent(string sParentType, string sChildType)
		{
			return Item.GetRelType(sParentType, sChildType).Length > 0;
		}

		/// <summary>True when the values of the table come from a plug-in (PLUGINTYPES setting, |TABLE|TABLE|).</summary>
		public bool UsePluginType(string sTableKey)
		{
			return !string.IsNullOrEmpty(sTableKey) && Config.Get("PLUGINTYPES").ToUpper().IndexOf("|" + sTableKey.ToUpper() + "|") >= 0;
		}

		/// <summary>Drops the caches and the audit connection; TryUndispose takes the App into use again.</summary>
		public void Dispose()
		{
			Cache.InMemoryCache.Clear();
			m_AuditDataConn = null;
			IsDisposed = true;
		}

		/// <summary>
		/// Takes the App into use again after Dispose when its database can be reached; IsDisposed
		/// stays set when it can't.
		/// </summary>
		public void TryUndispose()
		{
			IsDisposed = DataConn == null || !DataConn.ValidConnection();
		}

		/// <summary>
		/// A command of sSql in which {0}, {1}, ... stand for parameters with the values given.
		/// </summary>
		internal IDbCommand SqlCommand(IElsaRio db, string sSql, params object[] aValues)
		{
			CommandParameter[] aParams = new CommandParameter[aValues.Length];
			object[] aNames = new object[aValues.Length];
			for (int i = 0; i < aValues.Length; i++)
			{
				object oValue = aValues[i];
				aNames[i] = db.FormatParam("P" + i);
				aParams[i] = new CommandParameter
				{
					ParameterName = "P" + i,
					Value = oValue ?? DBNull.Value,
					DataType = oValue is DateTime ? DbDataType.Date : (oValue is int || oValue is long || oValue is decimal ? DbDataType.Numeric : DbDataType.String)
				};
			}
			return db.CreateCommand(string.Format(sSql, aNames), aParams);
		}

		internal IDbCommand SqlCommand(string sSql, params object[] aValues)
		{
			return SqlCommand(DataConn, sSql, aValues);
		}

		/// <summary>
		/// Background tasks run on the server that the BACKGROUNDSERVER setting names, or on
		/// every server when it names none.
		/// </summary>
		public bool BackgroundTaskValidForThisServer()
		{
			string sServer = Config.BackgroundServer;
			return sServer.Length == 0 || string.Compare(sServer, Environment.MachineName, true) == 0;
		}

		/// <summary>
		/// The type of an ITEM column, from its name: NUM.., the sequences, levels and ids are
		/// numeric, DATE.., .._DATE and the creation and deletion stamps are dates, BOL.. and the
		/// hidden flag are yes/no, MEMO is long text and the rest is text.
		/// </summary>
		public static FieldType ItemFieldType(string sField)
		{
			string sUpper = (sField ?? string.Empty).ToUpper();
			if (sUpper.StartsWith("NUM") || sUpper.EndsWith("SEQUENCE") || sUpper.EndsWith("_LEVEL") || sUpper == "ITEM_FULLTEXTID" || sUpper == "IT_ZTC")
				return FieldType.FIELD_TYPE_NUMERIC;
			if (sUpper.StartsWith("DATE") || sUpper.EndsWith("_DATE") || sUpper == "ITEM_CREATED" || sUpper == "ITEM_DELETED")
				return FieldType.FIELD_TYPE_DATE;
			if (sUpper.StartsWith("BOL") || sUpper == "ITEM_HIDDEN")
				return FieldType.YesNo;
			if (sUpper == "MEMO")
				return FieldType.FIELD_TYPE_TEXTMEMO;
			return FieldType.FIELD_TYPE_TEXT;
		}

		/// <summary>
		/// The merge fields (MERGEFIELD NAME) of the RTF files in sFiles ('\0' after each path),
		/// each once, separated by ','.
		/// </summary>
		public static string GetRTFTemplateFields(string sFiles)
		{
			System.Collections.Generic.List<string> lstFields = new System.Collections.Generic.List<string>();
			foreach (string sFile in sFiles.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string sRtf = System.IO.File.ReadAllText(sFile, System.Text.Encoding.Default);
				foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sRtf, @"MERGEFIELD\s+""?([^\s""\\}]+)"))
				{
					if (!lstFields.Contains(m.Groups[1].Value))
						lstFields.Add(m.Groups[1].Value);
				}
			}
			return string.Join(",", lstFields);
		}
	}
}

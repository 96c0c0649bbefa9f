using System;
using System.Diagnostics;
using Dorneno.DataConn;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The application object every program starts with: its settings, caches, item functions and
	/// the database connection.
	/// </summary>
	public class App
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

		public static InitFlags InitializationFlags { get; set; }

		public App(string sAppId)
		{
			AppId = sAppId;
			Config = new Config(this);
			Cache = new AppCache();
			dtl = new DebugTraceLog();
			Item = new Item(this);
		}

		public string AppId { get; private set; }
		public Config Config { get; private set; }
		public AppCache Cache { get; private set; }
		public DebugTraceLog dtl { get; private set; }
		public Item Item { get; private set; }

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
			string sSql = "SELECT DESCRIPTION FROM DORNENO_STRING WHERE";
			CommandParameterCollection cmdParams = null;
			DataConn.AddParamToSqlStatement(ref sSql, ref cmdParams, "STRING_KEY", "", "DORNENO_STRING", sStringKey, DbDataType.String);
			DataConn.AddParamToSqlStatement(ref sSql, ref cmdParams, SqlOp.AND, "LANGUAGE_CODE", "", "DORNENO_STRING", Config.Language, DbDataType.String);
			string sText = DataConn.SqlFirstString(new SqlCommandParam { Sql = sSql, CmdParams = cmdParams });
			return sText.Length > 0 ? sText : sStringKey;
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
		/// The type of an ITEM column, from its name: NUM.. and the sequence are numeric, DATE..
		/// are dates, MEMO is long text and the rest is text.
		/// </summary>
		public static FieldType ItemFieldType(string sField)
		{
			string sUpper = (sField ?? string.Empty).ToUpper();
			if (sUpper.StartsWith("NUM") || sUpper == "SEQUENCE" || sUpper == "IT_SEQUENCE")
				return FieldType.FIELD_TYPE_NUMERIC;
			if (sUpper.StartsWith("DATE"))
				return FieldType.FIELD_TYPE_DATE;
			if (sUpper == "MEMO")
				return FieldType.FIELD_TYPE_TEXTMEMO;
			return FieldType.FIELD_TYPE_TEXT;
		}
	}
}

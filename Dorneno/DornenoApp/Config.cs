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
	public class Config
	{
		private readonly App m_App;
		private readonly Hashtable m_htGlobalVars = Hashtable.Synchronized(new Hashtable());

		public Config(App app)
		{
			m_App = app;
			DisableSqlParameterParsing = GetBool("DISABLESQLPARAMETERPARSING");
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

		private static bool GetBool(string sKey)
		{
			string sValue = Get(sKey);
			return sValue == "1" || string.Compare(sValue, "true", true) == 0;
		}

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
	}

	/// <summary>
	/// A settings file in the INI form.
	/// </summary>
	public class IniFile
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

using System;
using System.Collections;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using System.Threading;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Orm;
using MySql.Data.MySqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Data.OracleClient;

using Oracle.ManagedDataAccess.Client;
using System.Collections.Concurrent;
using System.Configuration;
using System.Web;
using System.Collections.Specialized;
using System.Linq;
using System.Web.Caching;
using System.Diagnostics;
using System.Globalization;
using Index = Dorneno.DornenoApp.Db.Index;
using DbProvider = Dorneno.DornenoApp.Db.DbProvider;

namespace Dorneno.DataConn
{
	public class DefaultDb : IElsaRio, IDisposable
	{
        /// <summary>
        /// Upgrade script name patterns. The first three each select one generation of scripts for
        /// TargetDatabaseVersion. ALL_SQL_FILE_WILDCARD is used by UpgradeDbVersion; as a file
        /// pattern it also matches names starting with DornenoDoc001, so all generations run
        /// together in the order set by SortSqlUpgradeFiles.
        /// </summary>
        private const string OLD_SQL_FILE_WILDCARD = "DornenoDoc001*.sql";
		private const string D52_SQL_FILE_WILDCARD = "DornenoD5*.sql";
		private const string JOIN_SQL_FILE_WILDCARD = "DornenoD6*.sql";
		private const string ALL_SQL_FILE_WILDCARD = "DornenoD*.sql";

		/// <summary>
		/// Postfix for the database which is dedicated for storing blobs
		/// </summary>
		const string FILESTORAGEDBPOSTFIX = "_blob";
		
		/// <summary>
		/// Return codes of UpgradeDbVersion, cast to int. -1 means the upgrade threw or no script
		/// succeeded. 0 means at least one script ran and its version was stored. 1 means the
		/// database was already current or the upgrade singleton could not be acquired.
		/// </summary>
		enum UpgradeDbResult
		{
		    UPGRADE_FAIL = -1,
			UPGRADE_SUCCESS = 0,
			ALREADY_UPGRADED = 1
		}

		/// <summary>
		/// Orders upgrade script paths by the dotted version at the end of the file name, compared
		/// as text without case. When either name has no trailing version, or an argument is not a
		/// string, the pair counts as equal. Example: DornenoD6.001.009.sql sorts before
		/// DornenoD6.001.010.sql because 009 is below 010 character by character. Unpadded parts
		/// compare as text: 5.2.10 sorts before 5.2.9.
		/// </summary>
		private class SortSqlUpgradeFiles : IComparer
		{
			/// <summary>
			/// Matches the trailing dotted version at the end of the file name, such as "5.1.300"
			/// in "DornenoD5.1.300".
			/// </summary>
			static readonly Regex m_re = new Regex(@"\d(\.\d+)*$");   // eg. 5.1.300

			public int Compare (Object x, Object y)
			{
				int result = 0;
				try
				{
					if (x is string && y is string) // sanity
					{					
						
						string xNameNoExtension = System.IO.Path.GetFileNameWithoutExtension(x as string);
						string yNameNoExtension = System.IO.Path.GetFileNameWithoutExtension(y as string);

						// Match finds the leftmost digit from which dotted digit groups run to the
						// end of the name. For DornenoD5.1.300 the match starts at 5, so Substring
						// yields 5.1.300.
						Match xMatch = m_re.Match(xNameNoExtension);
						Match yMatch = m_re.Match(yNameNoExtension);
						if(xMatch.Success && yMatch.Success)
							result = String.Compare(xNameNoExtension.Substring(xMatch.Index), yNameNoExtension.Substring(yMatch.Index), true);
					}
				}
				catch (Exception ce)
				{ 
					// A comparison that throws is traced and reported as equal, so Array.Sort
					// continues with the other files.
					Trace.Write(ce);
				}

				return result;
			}
		}

		/// <summary>
		/// Provides a connection to the database
		/// </summary>
		private string m_sConnectionString;
		
		/// <summary>
		/// Reference to the application
		/// </summary>
		private App m_App;

		/// <summary>
		/// Cache built by GetMySqlFullTextIndex: one line per fulltext index on ITEM, with its
		/// columns joined by '|'. While it is empty, every call queries SHOW KEYS again.
		/// </summary>
		private string m_sMySqlFulltextIndex;

		/// <summary>
		/// Provider that selects the execution path; it holds ODBC when the connection was forced
		/// through ODBC. In that case m_OrgdbProvider keeps the requested provider, and DbType
		/// returns it while m_bForceOdbc is set.
		/// </summary>
		private DbProvider m_dbProvider;
		private bool m_bForceOdbc;
		private DbProvider m_OrgdbProvider;
		
		/// <summary>
		/// Set by ValidConnection after the first failed probe and cleared when a probe succeeds
		/// again. The transition back to up clears the application caches and the ORM session.
		/// </summary>
		private bool m_bConnectionDown;
		/// <summary>
		/// Process-wide count of constructed instances; the constructor increments it and nothing
		/// in this class decrements it.
		/// </summary>
		private static int m_iDbCount;

		/// <summary>
		/// ITEM schema filled on first use by GetDataColumnFromSchema and reused for later column
		/// lookups.
		/// </summary>
		private DataTable m_dtItemSchema;
		private bool m_bLogSqlExec;
		/// <summary>
		/// Undo SQL collected between StartUndoTransaction and EndUndoTransaction. Null means no
		/// undo transaction is in progress.
		/// </summary>
		private Stack m_stUndoStack;		
		/// <summary>
		/// Reset at the start of each statement. It is set when SqlQuery or SqlFirstRow fails, and
		/// cleared by PostProcessSqlStatement when the connection was found open. Read through
		/// ConnectionProblem.
		/// </summary>
		private bool m_bConnectionProblem;
		/// <summary>
		/// Set by SqlQuery when a failure is a timeout, meaning SqlException number -2 or a message
		/// containing 'timeout'. Reset before each statement and read through TimeoutOccurred.
		/// </summary>
		private bool m_bTimeOut;
		/// <summary>
		/// Vendor-specific connection object chosen by InitialiseDatabaseVendorConnection. It is
		/// null for ODBC, whose branches in this class use OdbcConnection directly.
		/// </summary>
		IDornenoDatabaseConnection m_dbInternalConnObject;

		/// <summary>
		/// Placeholders: {0} is the index name, {1} the table, {2} the comma-separated columns and
		/// {3} either UNIQUE or empty. Example: non-unique ITEM_IDX7 on ITEM(IT_SEQUENCE) gives
		/// 'CREATE  INDEX ITEM_IDX7 ON ITEM(IT_SEQUENCE)', with a harmless double space.
		/// </summary>
		private const string CREATE_INDEX_FORMAT_STRING = "CREATE {3} INDEX {0} ON {1}({2})";

		/// <summary>
		/// Depth of #include nesting in ProcessSqlStream. Progress events are raised only while it
		/// is 0, that is, for the outermost script.
		/// </summary>
		int m_iProcessSqlRecursionDepth;

		/// <summary>
		/// Static lock taken through TimedLock in ValidConnection, so concurrent probes don't reset
		/// and read m_iConnectionError at the same time.
		/// </summary>
		static object m_objLockObject = new object();

		/// <summary>
		/// Static lock shared by all instances. It serialises post-initialisation work and ORM
		/// session creation in GetDbSession.
		/// </summary>
		private static object objLock = new object();

		/// <summary>
		/// Re-entry guard for DisableIndexHints. m_iDisableIndexHints stays -1 until the
		/// configuration is read and then holds 0 or 1.
		/// </summary>
		private bool m_bInsideDisableIndexHints;

		private int m_iDisableIndexHints = -1;
		
		/// <summary>
		/// Number of failed statements since the last ResetSqlExceptions. The exec and query paths
		/// increment it instead of throwing.
		/// </summary>
		private int m_iSqlExceptions;

		/// <summary>
		/// Backs the static UseOracleDataAccess property; nothing else in this class reads it.
		/// </summary>
		private static bool m_bUseOracleDA = true;

		/// <summary>
		/// Password used for the current connection
		/// </summary>
		private string m_sDecryptedPassword = string.Empty;

		/// <summary>
		/// Indicates that the manageddataaccess wrapper to be used as temporary fallback
		/// </summary>
		private bool m_bUsingManageDataAccess;

		/// <summary>
		/// Current key prefix for both Orm.DbSession instances and DotNet Cache keys
		/// </summary>
		private string m_sCurrentDbContextCachePrefix;
        /// <summary>
        /// True while AfterInitialiseDatabaseVendorConnectionActions runs. During that window
        /// DisableIndexHints does not read the configuration, so hints stay allowed.
        /// </summary>
        private bool m_bInitializing;

        /// <summary>
        /// Instances of Orm.DbSession stored per Db context in ConcurrentDictionary with hashkeys
        /// </summary>
        private static ConcurrentDictionary<string, IDbSession> m_dicDBSession = new ConcurrentDictionary<string, IDbSession>();

		/// <summary>
		/// Fixed when the type is first used. GetDbSession measures process uptime from it before
		/// deciding to end the process.
		/// </summary>
		private static readonly DateTime m_dtUtcStarted = DateTime.UtcNow;
		/// <summary>
		/// Process-wide cache of IndexExists answers, keyed by database name and upper-case index
		/// name. Nothing in this class removes entries, so an answer stays until the process ends.
		/// </summary>
		private static ConcurrentDictionary<string, bool> m_dicIndexExistsCache = new ConcurrentDictionary<string, bool>();		

		/// <summary>
		/// Only counts the instance. The object cannot run statements until one of the InitDb
		/// overloads has created the vendor object.
		/// </summary>
		public DefaultDb()
        {
            m_iDbCount++;
        }

        /// <summary>
        /// Runs after every InitDb, once the vendor object exists. It holds the static objLock so
        /// only one instance initialises at a time, and marks Initializing meanwhile. Under
        /// InitializingWithoutInitDb it returns at once, and the finally block still clears the
        /// flag. Otherwise it registers this object as the application's DataConn when none is set,
        /// determines the ORM dialect and, unless the item field cache is being built, loads the
        /// ITEM column names. Failures are only traced.
        /// </summary>
        private void AfterInitialiseDatabaseVendorConnectionActions()
	    {
	        try
	        {
                lock (objLock)
                {
                    m_bInitializing = true;
                    if (App.InitializationFlags == App.InitFlags.InitializingWithoutInitDb)
                        return;

                    // set reference to DefaultDb in the application object
                    if (m_App.DataConn == null)
                        m_App.DataConn = this;

                    // Needs the vendor connection: for SQL Server without a configured version,
                    // DetermineNHibernateDialect runs SELECT @@VERSION.
                    m_nhDialect = DetermineNHibernateDialect();

                    if (App.InitializationFlags != App.InitFlags.BuildingItemFieldCache)
                    {
                        // Make sure that the item fields are loaded for the Orm.
                        GetItemDataTableColumns();
                    }
                }
            }
	        catch (System.Exception ce)
	        {
	            System.Diagnostics.Trace.Write(ce);
	        }
	        finally
	        {
	            m_bInitializing = false;
	        }	        
	    }

	    #region	IElsaRio
        /// <summary>
        /// Does nothing; statement methods open and dispose their connections per call.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Initialises from a full connection string. A DSN string or the OleDb provider is
        /// rerouted to ODBC, and the requested provider is kept for DbType. Every non-ODBC string
        /// loses its 'provider=' part, and a MySQL string is parsed and rebuilt in native form.
        /// Then the vendor object is created and post-initialisation runs.
        /// </summary>
        public void InitDb(App app, string sConnectionstring, DbProvider dbServerType)
		{
			m_App = app;

			/* *** ODBC or OLEDB -> use with switch *** */
			m_bForceOdbc = Dorneno.DornenoDoc.DornenoGlobal.IsDsnConnectionString(sConnectionstring);
			if(m_bForceOdbc)
			{	
				m_OrgdbProvider = dbServerType;
				dbServerType = DbProvider.ODBC;
				System.Diagnostics.Trace.WriteLine("m_bForceOdbc=True.This is to support with DSN Connection. Using OdbcConnection in that case.");
			}

			// OleDb strings also execute through ODBC here, while DbType still reports OleDb.
			if(dbServerType == DbProvider.OleDb)
			{
				m_bForceOdbc = true;
				m_OrgdbProvider = dbServerType;
				dbServerType = DbProvider.ODBC;
			}

			m_dbProvider = dbServerType;

			//set the BACKGROUNDSERVICE Connection string if it's not already set
			if (m_sConnectionStringDornenoAdminIni.Length == 0)
				m_sConnectionStringDornenoAdminIni = sConnectionstring;

			// Only ODBC keeps the provider keyword. Example:
			// 'Provider=SQLOLEDB;Server=s;Database=d' becomes 'Server=s;Database=d;'.
			if(dbServerType != DbProvider.ODBC)
			{
				sConnectionstring = RemoveKeywordFromConnectionString(sConnectionstring, "provider");
			}

			// TranslateMySqlOdbcConnectionString needs SERVER, DATABASE, USER or USER ID, and
			// PASSWORD, each followed by ';'. CreateConnectionString then sets m_sConnectionString
			// and the name fields.
			if(dbServerType == DbProvider.MySql)
			{
				string sServer = "";
				string sDatabase = "";
				string sUser = "";
				string sPassword = "";
				string sPort = "";
				TranslateMySqlOdbcConnectionString(sConnectionstring, ref sServer, ref sDatabase, ref sUser, ref sPassword, ref sPort);
				CreateConnectionString(DbProvider.MySql, sServer, sDatabase, sUser, sPassword, sPort);
			}
			else
			{
				m_sConnectionString             = sConnectionstring;
			}
            // m_sConnectionString must be complete at this point: the vendor object is built from
            // it, and the configured appendix is added to it there.
            m_dbInternalConnObject = InitialiseDatabaseVendorConnection();
            
            AfterInitialiseDatabaseVendorConnectionActions();
		}

		/// <summary>
		/// Drops every ';'-separated part that starts with the keyword, ignoring case, and ends
		/// each kept part with ';'. Empty parts vanish, so 'a=1;;b=2' becomes 'a=1;b=2;'. A part
		/// with spaces before the keyword is kept because nothing is trimmed. Null or empty input
		/// is returned unchanged.
		/// </summary>
		private string RemoveKeywordFromConnectionString(string sConnectionstring, string sKeyword)
		{
			// The added '=' makes the keyword match only the whole key, not longer keys that
			// merely begin with it.
			if(!sKeyword.EndsWith("="))
				sKeyword += "=";

			sKeyword = sKeyword.ToLower();
		
			if(sConnectionstring != null && sConnectionstring.Length > 0)
			{
				string[] asConParts = sConnectionstring.Split(';');
				sConnectionstring = string.Empty;
				foreach(string t in asConParts)
				{
					if(t.Length > 0 && !t.ToLower().StartsWith(sKeyword))
					{
						sConnectionstring += t + ";";
					}
				}
			}

			return sConnectionstring;
		}

		/// <summary>
		/// Configuration database connection using DSN 
		/// </summary>
		/// <param name="app"></param>
		/// <param name="dbServerType"></param>
		/// <param name="sDsnName"></param>
		public void InitDb(App app, DbProvider dbServerType, string sDsnName)
		{
			// DSN form. It always executes through ODBC, with dbServerType kept for DbType.
			m_App = app;
			m_bForceOdbc = true;
			m_OrgdbProvider = dbServerType;
			System.Diagnostics.Trace.WriteLine("m_bForceOdbc=True.This is to support with DSN Connection. Using OdbcConnection in that case.");

			m_dbProvider = DbProvider.ODBC;

			// A ';' is added only when the name doesn't already end with one, so 'Docs' becomes
			// 'DSN=Docs;' and 'Docs;' becomes 'DSN=Docs;'.
			m_sConnectionString = "DSN=" + sDsnName + (sDsnName.IndexOf(';', sDsnName.Length-1) < 0 ? ";" : "") ;
		
            m_dbInternalConnObject = InitialiseDatabaseVendorConnection();

	        AfterInitialiseDatabaseVendorConnectionActions();
		}

		/// <summary>
		/// Configuration database connection using Driver
		/// </summary>
		/// <param name="app"></param>
		/// <param name="dbServerType"></param>
		/// <param name="sDriver"></param>
		/// <param name="sServerName"></param>
		/// <param name="sDatabase"></param>
		/// <param name="sUser"></param>
		/// <param name="sPassWord"></param>
		public void InitDb(App app, DbProvider dbServerType, string sDriver, string sServerName, string sDatabase,string sUser,string sPassWord)
		{
			// Builds an ODBC-style DRIVER={...} string but keeps dbServerType as the execution
			// provider, so that provider's vendor object receives this string. The plain password
			// is kept for CreateFileStorageDataConn. The database name fields are not filled in
			// this overload.
			m_App = app;
			m_dbProvider = dbServerType;

			m_sDecryptedPassword = sPassWord;
			
			m_sConnectionString = "DRIVER={"+sDriver+"};SERVER=" + sServerName +";DATABASE=" + sDatabase 
				+";USER=" + sUser + ";PASSWORD=" + sPassWord ;
		
		    m_dbInternalConnObject = InitialiseDatabaseVendorConnection();

		    AfterInitialiseDatabaseVendorConnectionActions();
		}

		public void InitDb(App app, DbProvider dbServerType, string sDataSource, string sUser, string sPassWord)
		{
			// Data-source form, used for Oracle-style names: the data source is recorded as the
			// database name and the server stays empty.
			m_App = app;
			m_dbProvider = dbServerType;
			
			CreateConnectionString(dbServerType, "", sDataSource, sUser, sPassWord, "");	

            m_dbInternalConnObject = InitialiseDatabaseVendorConnection();

		    AfterInitialiseDatabaseVendorConnectionActions();
		}

		public void InitDb(App app, DbProvider dbServerType, string sDbServerName, string sDbName, 
			string sDbUser, string sDbPassWord)
		{
			// Server-and-database form. CreateConnectionString also records the name fields and
			// the password that IsMatchingConnectString and CreateFileStorageDataConn use.
			m_App = app;

			m_dbProvider = dbServerType;
			
			CreateConnectionString(dbServerType, sDbServerName, sDbName, sDbUser, sDbPassWord, "");	
			
			m_dbInternalConnObject = InitialiseDatabaseVendorConnection();

		    AfterInitialiseDatabaseVendorConnectionActions();
        }


		/// <summary>
		/// Admin.ini form: parses the stored string, substitutes the supplied user and password,
		/// and initialises. Any failure is only traced, so setup may be incomplete afterwards.
		/// </summary>
		public void InitDb(App app, string sDornenoAdminIniConnect, string sConnectUid, string sConnectPwd)
		{
			try
			{
				m_App = app;

				DoAdminConnect(sDornenoAdminIniConnect, sConnectUid, sConnectPwd);
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}	
		}

		/// <summary>
		/// Tri-state result of the last connection probe: -1 not probed yet, 0 opened, 1 failed.
		/// DoAdminConnect and ValidConnection reset it to -1 to force a new probe.
		/// </summary>
		private int m_iConnectionError = -1;
		/// <summary>
		/// Probes once and caches the answer: opens a connection from the vendor object and
		/// disposes it. A connection that opens without reaching the Open state has its pool
		/// cleared and counts as an error. The exception message is kept for
		/// DatabaseConnectionErrorMessage.
		/// </summary>
		public bool DatabaseConnectionError
		{
			get
			{
				if (m_iConnectionError == -1)
				{
					// Pessimistic default, so any exit before the open succeeds leaves an error
					// recorded.
					m_iConnectionError = 1;
					using (IDbConnection dbc = m_dbInternalConnObject.Connection)
					{
						try
						{
							dbc.Open();

							if (dbc.State == ConnectionState.Open)
								m_iConnectionError = 0;
							else
							{
								m_dbInternalConnObject.ClearPool(dbc);
								throw new Exception(string.Format("Dorneno: connection state: \"{0}\", resetting pool", dbc.State));
							}	
						}
						catch (System.Exception ce)
						{
						    m_sOpenErrorMessage = ce.Message;
                            System.Diagnostics.Trace.Write(ce);
							m_iConnectionError = 1;
						}
					} 
				}

				return m_iConnectionError == 1;
			}
		}

		/// <summary>
		/// Connection string as read from Admin.ini, with %UID% and %PWD% replaced. InitDb(string,
		/// provider) fills it only while it is still empty.
		/// </summary>
		string m_sConnectionStringDornenoAdminIni = string.Empty;

		/// <summary>
		/// Detects the provider from an upper-cased copy, in this order: DSN, then DRIVER={MYSQL,
		/// then MSDAORA or ORAOLEDB.ORACLE, then SQLOLEDB or SQLNCLI, then DBQ= for Access files.
		/// Anything else keeps MsSql with empty parts. The parts are cut from the original string,
		/// so their case is kept.
		/// </summary>
		private void DoAdminConnect(string sConnectstringFromAdminIni, string sConnectUid, string sConnectPwd)
		{
			// The parsers find each value by the next ';', so the last key also needs a
			// terminator.
			if(!sConnectstringFromAdminIni.EndsWith(";"))
				sConnectstringFromAdminIni += ";";

			m_sConnectionStringDornenoAdminIni = sConnectstringFromAdminIni;

			string sConnectstring = sConnectstringFromAdminIni.ToUpper();

			string sServer = "";
			string sDatabase = "";
			string sUser = "";
			string sPassword = "";
			string sPort = "";

			// In Admin.ini mag ook ODBC DSN optie zijn opgenomen. In dat geval gaan we er van uit dat het om MYSQL
			// gaat.
			DbProvider dbServerType = DbProvider.MsSql;
			if (Dorneno.DornenoDoc.DornenoGlobal.IsDsnConnectionString(sConnectstring))
			{
				dbServerType = DbProvider.ODBC;

                System.Diagnostics.Trace.WriteLine("ODBC DSN used in Admin.ini, usage of MySql assumed");

                // For DSN strings the whole original string travels in sDatabase and becomes the
                // connection string below.
                sDatabase = sConnectstringFromAdminIni;
			}
			else if(sConnectstring.IndexOf("DRIVER={MYSQL") >= 0)
			{
				dbServerType = DbProvider.MySql;
				TranslateMySqlOdbcConnectionString(sConnectstringFromAdminIni, ref sServer, ref sDatabase, ref sUser, ref sPassword, ref sPort);
			}
			else if(sConnectstring.IndexOf("PROVIDER=MSDAORA") >= 0 || sConnectstring.IndexOf("PROVIDER=ORAOLEDB.ORACLE") >= 0)
			{
				// ORACLEDA=1 selects the managed Oracle wrapper.
				// InitialiseDatabaseVendorConnection later switches the provider back to Oracle
				// and sets m_bUsingManageDataAccess.
				if(sConnectstring.IndexOf("ORACLEDA=1") >= 0)
					dbServerType = DbProvider.OracleDA;
				else
					dbServerType = DbProvider.Oracle;
				TranslateOracleConnectionString(sConnectstringFromAdminIni, ref sDatabase, ref sUser, ref sPassword);
			}
			else if(sConnectstring.IndexOf("PROVIDER=SQLOLEDB") >= 0 || sConnectstring.IndexOf("PROVIDER=SQLNCLI") >= 0)
			{
				dbServerType = DbProvider.MsSql;
				TranslateSqlServerConnectionString(sConnectstringFromAdminIni, ref sServer, ref sDatabase, ref sUser, ref sPassword);
			}
			else if(sConnectstring.IndexOf("DBQ=") >= 0)
			{
				dbServerType = DbProvider.OleDb;
				// Here sDatabase receives a complete OLE DB connection string rather than a name,
				// and it is used as the connection string below.
				TranslateAccessConnectionString(sConnectstringFromAdminIni, ref sDatabase);
			}

			//
			// Verify if we should replace the connectstring in admin.ini with %UID% and %PWD%
			//
			if(String.Compare(sUser.ToUpper(), "%UID%", true) == 0 && sConnectUid.Length > 0)
			{
				// The placeholder user is replaced by the decrypted value the caller passed. An
				// empty argument keeps the literal %UID%, and the same rule applies to %PWD%
				// below.
				sUser = DornenoGlobal.DornenoDecrypt2(sConnectUid);
			}

			if(String.Compare(sPassword.ToUpper(), "%PWD%", true) == 0 && sConnectPwd.Length > 0)
			{
				sPassword = DornenoGlobal.DornenoDecrypt2(sConnectPwd);
			}

			//
			// Replace originating string
			//
			m_sConnectionStringDornenoAdminIni = m_sConnectionStringDornenoAdminIni.Replace("%UID%", sUser);
			// The stored Admin.ini string gets the same substitution, so from here on it holds the
			// actual credentials.
			m_sConnectionStringDornenoAdminIni = m_sConnectionStringDornenoAdminIni.Replace("%PWD%", sPassword);

			//
			// Set local class members
			//
			m_sDatabaseUser = sUser;
			m_sDatabaseName = sDatabase;

			// MySql and MsSql rebuild a native string; OleDb and ODBC use the string in sDatabase
			// as it is; Oracle rebuilds from data source, user and password. An unrecognised
			// string stays MsSql with empty parts, which produces a trusted-connection string with
			// an empty server and database.
			switch(dbServerType)
			{
				case DbProvider.MySql:
				case DbProvider.MsSql:
					CreateConnectionString(dbServerType, sServer, sDatabase, sUser, sPassword, sPort);
					break;
				case DbProvider.OleDb:
				case DbProvider.ODBC:
					m_sConnectionString = sDatabase;
					break;
				case DbProvider.Oracle:
				case DbProvider.OracleDA:
					CreateConnectionString(dbServerType, string.Empty, sDatabase, sUser, sPassword, "");
					break;
			}

            m_dbProvider = dbServerType;
		    m_dbInternalConnObject = InitialiseDatabaseVendorConnection();
		    // Forces the next DatabaseConnectionError read to probe the new connection.
		    m_iConnectionError = -1;

            AfterInitialiseDatabaseVendorConnectionActions();
        }

		/// <summary>
		/// Extracts the DBQ= file path, which must be followed by ';', and builds an OLE DB string
		/// from it. Example: 'DBQ=docs.mdb;' yields a string with Data Source=docs.mdb. An empty
		/// path leaves the ref value unchanged.
		/// </summary>
		private void TranslateAccessConnectionString(string sConnect, ref string sDotNetConnectionString)
		{
			int iStart = sConnect.ToUpper().IndexOf("DBQ=");
			int iEnd = sConnect.ToUpper().IndexOf(";", iStart);
			iStart += 4;
			string sDataSource = sConnect.Substring(iStart, iEnd - iStart);
			if(sDataSource.Length > 0)
			{
				m_sDatabaseName = sDataSource;

				// IntPtr.Size is 8 only in a 64-bit process; that case uses the ACE 12.0 provider,
				// otherwise Jet 4.0.
				if (IntPtr.Size == 8)
				// It would be better not to work with hardcoded usernames and -passwords!
				    sDotNetConnectionString = string.Format("Provider=Microsoft.ACE.OLEDB.12.0;Data Source={0};User Id=admin;Password=;", sDataSource);
				else
                    sDotNetConnectionString = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};User Id=admin;Password=;", sDataSource);

			}
		}

		/// <summary>
		/// Finds each key in an upper-cased copy and cuts the value from the original, keeping its
		/// case. SERVER=, DATABASE=, USER= or USER ID=, and PASSWORD= must each be present and end
		/// with ';', otherwise Substring throws; PORT= is optional. Example:
		/// 'DRIVER={MySQL};SERVER=db1;DATABASE=docs;USER=app;PASSWORD=pw;PORT=3306;' gives db1,
		/// docs, app, pw and 3306.
		/// </summary>
		public static void TranslateMySqlOdbcConnectionString(string sConnect, ref string sServer, ref string sDatabase, ref string sUser, ref string sPassword, ref string sPort)
		{
			string sUp = sConnect.ToUpper();
			int iStart = sUp.IndexOf("SERVER=");
			int iEnd = sUp.IndexOf(";", iStart);
			iStart += 7;
			sServer = sConnect.Substring(iStart, iEnd-iStart);

			iStart = sUp.IndexOf("DATABASE=");
			iEnd = sUp.IndexOf(";", iStart);
			iStart += 9;
			sDatabase = sConnect.Substring(iStart, iEnd-iStart);

			iStart = sUp.IndexOf("USER=");
			if (iStart < 0)
				iStart = sUp.IndexOf("USER ID=");
			iEnd = sUp.IndexOf(";", iStart);
			// Starting just after the first '=' that follows the key covers both USER= and USER
			// ID=.
			iStart = sUp.IndexOf("=", iStart) + 1;
			sUser = sConnect.Substring(iStart, iEnd-iStart);

			iStart = sUp.IndexOf("PASSWORD=");
			iEnd = sUp.IndexOf(";", iStart);
			iStart += 9;
			sPassword = sConnect.Substring(iStart, iEnd-iStart);

			iStart = sUp.IndexOf("PORT=");
			if (iStart >= 0)
			{
				iEnd = sUp.IndexOf(";", iStart);
				iStart += 5;
				sPort = sConnect.Substring(iStart, iEnd-iStart);
			}
		}

		/// <summary>
		/// Keys match without case. DATA SOURCE= is required and must end with ';'. USER ID= and
		/// PASSWORD= are optional, and a missing one leaves its ref value untouched. Example:
		/// 'Provider=OraOLEDB.Oracle;Data Source=ORCL;User ID=app;Password=pw;' gives ORCL, app and
		/// pw.
		/// </summary>
		public static void TranslateOracleConnectionString(string sConnect, ref string sDataSource, ref string sUser, ref string sPassword)
		{
            int iStart = sConnect.IndexOf("DATA SOURCE=", StringComparison.InvariantCultureIgnoreCase);
            int iEnd = sConnect.IndexOf(';', iStart);
            iStart += 12;
            sDataSource = sConnect.Substring(iStart, iEnd - iStart);

            int iStartUser = sConnect.IndexOf("USER ID=", StringComparison.InvariantCultureIgnoreCase);
            if (iStartUser >= 0)
			{
				int iEndUser = sConnect.IndexOf(';', iStartUser);
				iStartUser += 8;
				sUser = sConnect.Substring(iStartUser, iEndUser-iStartUser);
			}

			int iStartPW = sConnect.IndexOf("PASSWORD=", StringComparison.InvariantCultureIgnoreCase);
			if (iStartPW >= 0)
			{
                int iEndPW = sConnect.IndexOf(';', iStartPW);
				iStartPW += 9;
				sPassword = sConnect.Substring(iStartPW, iEndPW-iStartPW);
			}
		}

		/// <summary>
		/// SERVER= and DATABASE= are required, each followed by ';'. The user comes from UID=, else
		/// USER ID=, else USER=; the password comes from PWD=, else PASSWORD=. A missing key leaves
		/// its ref value unchanged. Example:
		/// 'Provider=SQLOLEDB;Server=s1;Database=docs;UID=app;PWD=pw;' gives s1, docs, app and pw.
		/// </summary>
		public static void TranslateSqlServerConnectionString(string sConnect, ref string sServer, ref string sDatabase, ref string sUser, ref string sPassword)
		{
			int iStart = sConnect.ToUpper().IndexOf("SERVER=");
			int iEnd = sConnect.ToUpper().IndexOf(";", iStart);
			iStart += 7;
			sServer = sConnect.Substring(iStart, iEnd-iStart);

			iStart = sConnect.ToUpper().IndexOf("DATABASE=");
			iEnd = sConnect.ToUpper().IndexOf(";", iStart);
			iStart += 9;
			sDatabase = sConnect.Substring(iStart, iEnd-iStart);

			iStart = sConnect.ToUpper().IndexOf("UID=");
			if(iStart == -1)
			{
				iStart = sConnect.ToUpper().IndexOf("USER ID=");
				if(iStart == -1)
				{
					iStart = sConnect.ToUpper().IndexOf("USER=");
					if(iStart >= 0)
						iStart += 5;
				}
				else
					iStart += 8;
			}
			else
				iStart += 4;

			if(iStart >= 0)
			{
				iEnd = sConnect.ToUpper().IndexOf(";", iStart);
				sUser = sConnect.Substring(iStart, iEnd-iStart);
			}

			iStart = sConnect.ToUpper().IndexOf("PWD=");
			if(iStart == -1)
			{
				iStart = sConnect.ToUpper().IndexOf("PASSWORD=");
				if(iStart >= 0)
					iStart += 9;
			}
			else
				iStart += 4;

			if(iStart >= 0)
			{
				iEnd = sConnect.ToUpper().IndexOf(";", iStart);
				sPassword = sConnect.Substring(iStart, iEnd-iStart);
			}
		}

		/// <summary>
		/// Message of the last failed probe in DatabaseConnectionError. ValidConnection clears the
		/// pool when this message is empty.
		/// </summary>
		string m_sOpenErrorMessage = "";
		public string DatabaseConnectionErrorMessage
		{
			get {return m_sOpenErrorMessage;}
		}
			
	
		/// <summary>
		/// Translates the connectionstring in Admin.ini to properties that are usable by this class.
		/// </summary>
		/// <param name="sConnectstringFromAdminIni">String read from Admin.ini</param>
		/// <param name="sDbType">type of database (MySql, SqlServer)</param>
		/// <param name="sServer">Servername</param>
		/// <param name="sDatabase">Database name</param>
		/// <param name="sUser">Databse user</param>
		/// <param name="sPassword">Database password</param>
		/// <param name="sPort">port</param>
		public static void TranslateAdminConnect(string sConnectstringFromAdminIni, out string sDbType, out string sServer, out string sDatabase, out string sUser, out string sPassword, out string sPort)
		{
			// Detection like DoAdminConnect's but without side effects. It recognises only MySQL,
			// Oracle and SQL Server; any other string returns every output empty, sDbType
			// included.
			if(!sConnectstringFromAdminIni.EndsWith(";"))
				sConnectstringFromAdminIni += ";";

			string sConnectstring = sConnectstringFromAdminIni.ToUpper();

			sDbType = "";
			sServer = "";
			sDatabase = "";
			sUser = "";
			sPassword = "";
			sPort = "";
			if(sConnectstring.IndexOf("DRIVER={MYSQL") >= 0)
			{
				sDbType = "MYSQL";
				TranslateMySqlOdbcConnectionString(sConnectstringFromAdminIni, ref sServer, ref sDatabase, ref sUser, ref sPassword, ref sPort);
			}
			else if(sConnectstring.IndexOf("PROVIDER=MSDAORA") >= 0 || sConnectstring.IndexOf("PROVIDER=ORAOLEDB.ORACLE") >= 0)
			{
				sDbType = "ORACLE";
				TranslateOracleConnectionString(sConnectstringFromAdminIni, ref sDatabase, ref sUser, ref sPassword);
			}
			else if(sConnectstring.IndexOf("PROVIDER=SQLOLEDB") >= 0 || sConnectstring.IndexOf("PROVIDER=SQLNCLI") >= 0)
			{
				sDbType = "SQLSERVER";
				TranslateSqlServerConnectionString(sConnectstringFromAdminIni, ref sServer, ref sDatabase, ref sUser, ref sPassword);
			}
		}

		/// <summary>
		/// Verifies whether the connectionstring in Admin.ini matches the current connection.
		/// </summary>
		/// <param name="sConnectstringFromAdminIni"/>
		/// <returns></returns>
		public bool IsMatchingConnectString(string sConnectstringFromAdminIni)
		{
			// Oracle is matched on data source and user, other vendors on database and server. All
			// comparisons ignore case and use the values recorded at initialisation. An
			// unrecognised string parses to empty values, so it matches only when the recorded
			// name and server are empty too.
			bool bRet = false;
			string sDbType;
			string sServer;
			string sDatabase;
			string sUser;
			string sPassword;
			string sPort;
			TranslateAdminConnect(sConnectstringFromAdminIni, out sDbType, out sServer, out sDatabase, out sUser, out sPassword, out sPort);

			if(sDbType != null && sDbType == "ORACLE")
				bRet = (string.Compare(m_sDatabaseName, sDatabase, true) == 0) && (string.Compare(m_sDatabaseUser, sUser, true) == 0);
			else
				bRet = (string.Compare(m_sDatabaseName, sDatabase, true) == 0) && (string.Compare(m_sDatabaseServer, sServer, true) == 0);
		
			return bRet;
		}

		/// <summary>
		/// Records the name, server, user and plain password for later use, then builds the native
		/// string. Empty user plus empty password means integrated security. Providers other than
		/// MySql, MsSql, Oracle and OracleDA leave m_sConnectionString untouched.
		/// </summary>
		private void CreateConnectionString(DbProvider dbServerType, string sDbServerName, string sDbName, 
			string sDbUser, string sDbPassWord, string sPort)
		{
			//We'll save the value read from Admin.ini
			m_sDatabaseName = sDbName;
			m_sDatabaseServer = sDbServerName;
			m_sDatabaseUser = sDbUser;
			m_sDecryptedPassword = sDbPassWord;

			bool bIntegratedSecurity = string.IsNullOrEmpty(sDbUser) && string.IsNullOrEmpty(sDbPassWord);

			switch(dbServerType)
			{
				case DbProvider.MySql:  
					// The port part is added only when a port was given, for example
					// 'SERVER=db1;DATABASE=docs;USER ID=app;PASSWORD=pw;PORT=3306;'.
					if(sPort != null && sPort.Length > 0)
						m_sConnectionString = "SERVER=" + sDbServerName +";DATABASE=" + sDbName 
							+";USER ID=" + sDbUser + ";PASSWORD=" + sDbPassWord + ";PORT=" + sPort + ";";
					else
						m_sConnectionString = "SERVER=" + sDbServerName +";DATABASE=" + sDbName 
							+";USER ID=" + sDbUser + ";PASSWORD=" + sDbPassWord + ";";
					break;
				case DbProvider.MsSql:
					// Connection Lifetime=1 and an Application Name derived from the running
					// process are always added. A database name ending in _blob is labelled
					// Dorneno-FileStorage instead.
					string applicationName = ApplicationName;
					// Fix not for BlobStorage but for the rest of the connection which might be OLE
					if (sDbName.ToLower().EndsWith(FILESTORAGEDBPOSTFIX))
						applicationName = "Dorneno-FileStorage";

					m_sConnectionString = "SERVER=" + sDbServerName +";DATABASE=" + sDbName 
					+";UID=" + sDbUser + ";PWD=" + sDbPassWord + 
					";Connection Lifetime=1;Application Name=" + applicationName + ";";
					// The empty credential pair is swapped for Trusted_Connection=Yes. Example:
					// server s and database d give
					// 'SERVER=s;DATABASE=d;Trusted_Connection=Yes;Connection
					// Lifetime=1;Application Name=...;'.
					if (bIntegratedSecurity)
						m_sConnectionString = m_sConnectionString.Replace("UID=;PWD=;", "Trusted_Connection=Yes;");

					break;
				case DbProvider.Oracle:
					// USER ID=/ selects operating-system authentication. The OracleDA branch below
					// uses the same user but omits the password and Integrated Security parts.
					if(bIntegratedSecurity)
						m_sConnectionString = "DATA SOURCE=" + sDbName + ";USER ID=/;PASSWORD=;Integrated Security=Yes;";
					else
						m_sConnectionString = "DATA SOURCE=" + sDbName + ";USER ID=" + sDbUser + ";PASSWORD=" + sDbPassWord + ";";
					break;
				case DbProvider.OracleDA:
				if(bIntegratedSecurity)
						m_sConnectionString = "DATA SOURCE=" + sDbName + ";USER ID=/;";
					else
						m_sConnectionString = "DATA SOURCE=" + sDbName + ";USER ID=" + sDbUser + ";PASSWORD=" + sDbPassWord + ";";
					break;
				default: 
					break;
			}
		}

		/// <summary>
		/// Every SqlQuery overload with SQL text ends in SqlQuery(DataSet, string,
		/// SqlCommandParam). Start and maximum default to 0; on the ODBC path these reach
		/// DataAdapter.Fill, where a maximum of 0 means all rows.
		/// </summary>
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName)
		{
			SqlQuery(sSql, dsResult, sTableName, 0, 0, Index.NONE, "");
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, Index IndexHint)
		{
			// This overload passes the enum name, so Index.NONE becomes the text NONE, which
			// AddIndexHint treats as no hint.
			SqlQuery(sSql, dsResult, sTableName, 0, 0, IndexHint.ToString());
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, string sIndexHint)
		{
			SqlQuery(sSql, dsResult, sTableName, 0, 0, sIndexHint);
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, Index IndexHint, string sTableAlias)
		{
			SqlQuery(sSql, dsResult, sTableName, 0, 0, IndexHint.ToString(), sTableAlias);
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, string sIndexHint, string sTableAlias)
		{
			SqlQuery(sSql, dsResult, sTableName, 0, 0, sIndexHint, sTableAlias);
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords)
		{
			SqlQuery(sSql, dsResult, sTableName, iStartRecord, iMaxRecords, Index.NONE, "");
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords, string sIndexHint)
		{
			SqlQuery(sSql, dsResult, sTableName, iStartRecord, iMaxRecords, sIndexHint, "");
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords, Index idxHint)
		{
			SqlQuery(sSql, dsResult, sTableName, iStartRecord, iMaxRecords, idxHint.ToString(), "");
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords, Index idxHint, string sTableAlias)
		{
			SqlQuery(sSql, dsResult, sTableName, iStartRecord, iMaxRecords, idxHint.ToString(), sTableAlias);
		}
		public void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords, string sIndexHint, string sTableAlias)
		{
			SqlQuery(dsResult, sTableName, new SqlCommandParam() {Sql = sSql, StartRecord = iStartRecord, MaxRecords = iMaxRecords, IndexHintName = sIndexHint, 
				TableAlias = sTableAlias});
		}
		public void SqlQuery(IDbCommand cmd, DataSet dsResult, string sTableName)
		{
			SqlQuery(cmd, dsResult, sTableName, 0, 0);
		}
		/// <summary>
		/// Runs a caller-built command through the vendor object. Only MySql, MsSql and Oracle
		/// execute; other providers leave the DataSet unfilled. Errors are traced and counted. The
		/// command's connection is disposed afterwards in every case, so the caller cannot reuse
		/// it.
		/// </summary>
		public void SqlQuery(IDbCommand cmd, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords)
		{
			try
			{
				switch(m_dbProvider)
				{
					case DbProvider.MySql:
					case DbProvider.MsSql:
					case DbProvider.Oracle:
						m_dbInternalConnObject.SqlQuery(cmd, dsResult, sTableName, iStartRecord,iMaxRecords);
						break;
					default:
						break;
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine("Exception in SQL Query: " + cmd.CommandText + "; " + ce.Message);
				m_iSqlExceptions++;
			}
			finally
			{
				cmd.Connection.Dispose();
			}
		}

		private OdbcConnection GetOdbcConnection() 
		{ 
			return GetOdbcConnection(true); 
		}
		
		/// <summary>
		/// Creates an ODBC connection from m_sConnectionString and opens it when asked. A failure
		/// is traced and returns null. The caller owns the result and disposes it.
		/// </summary>
		private OdbcConnection GetOdbcConnection(bool bOpen)
		{
			try
			{
				OdbcConnection conn = new OdbcConnection(m_sConnectionString);
				if(bOpen)
					conn.Open();

				return conn;
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.Write(ce);
			}
			return null;
		}

		/// <summary>
		/// Prepares a statement. When no command exists yet, a parameter collection produces one
		/// through CreateCommand. Otherwise the index hint is applied to the SQL text, with its
		/// name taken from the enum when no name is set, and DornenoParseSql.ParseParams builds the
		/// command; it may also rewrite sqlCmd.Sql through its ref argument. Returns a running
		/// stopwatch only while profiling, else null.
		/// </summary>
		private Stopwatch PreProcessSqlStatement(SqlCommandParam sqlCmd)
		{
			m_bConnectionProblem = false;
						
			if (sqlCmd.DbCommand == null)
			{			
				if (sqlCmd.CmdParams != null && sqlCmd.CmdParams.Count > 0)
				{
					sqlCmd.DbCommand = CreateCommand(sqlCmd);
				}
				else
				{			
					if (string.IsNullOrEmpty(sqlCmd.IndexHintName) && sqlCmd.IndexHint != Index.NONE)
						sqlCmd.IndexHintName = sqlCmd.IndexHint.ToString();

					sqlCmd.Sql = AddIndexHint(sqlCmd.Sql, sqlCmd.IndexHintName, sqlCmd.TableAlias);
					sqlCmd.DbCommand = DornenoParseSql.ParseParams(m_dbInternalConnObject, Connection, ref sqlCmd.Sql);
				}
			}

			if(m_App != null && m_App.Config.IsProfiling)
			{
				Stopwatch sw = new Stopwatch();
				sw.Start();
				return sw;
			}

			return null;
		}

		/// <summary>
		/// Starts a stopwatch only when none exists and either TraceSqlExec or profiling is on.
		/// PostProcessTrace later stops it and writes the timing.
		/// </summary>
		private void TraceSqlExecInit(ref Stopwatch sw)
		{
			if(sw == null && (TraceSqlExec || (m_App != null && m_App.Config.IsProfiling)))
			{
				sw = new Stopwatch();
				sw.Start();
			}
		}

		/// <summary>
		/// Adds connection bookkeeping to the basic preparation. Because ConnectionOpened() always
		/// answers true, both out flags come back false and OpenDatabaseConnection is never
		/// reached.
		/// </summary>
		private Stopwatch PreProcessSqlStatement(SqlCommandParam sqlCmd, out bool bSleep, out bool bCloseConnectionAfterQuery)
		{			
			Stopwatch sw = PreProcessSqlStatement(sqlCmd);

			bCloseConnectionAfterQuery = !ConnectionOpened();

			if (bCloseConnectionAfterQuery) 
				OpenDatabaseConnection();

			bSleep = !ConnectionOpened();

			m_bTimeOut = false;

			return sw;
		}

		/// <summary>
		/// Cleans up after a statement. It closes the connection if asked and writes the timing
		/// trace. When the connection looked down and the process isn't time-critical, it sleeps
		/// m_iSleeptime (500 ms). It clears m_bConnectionProblem when the connection was there,
		/// then disposes the command. Errors are traced.
		/// </summary>
		private void PostProcessSqlStatement(bool bSleep, bool bCloseConnectionAfterQuery, IDbCommand cmd, ref Stopwatch sw)
		{
			try
			{
				if (bCloseConnectionAfterQuery) 
					CloseDatabaseConnection();

				PostProcessTrace(cmd, ref sw);
				if (bSleep && !TimeCriticalProcess) // Wait a while and try once more
					System.Threading.Thread.Sleep(m_iSleeptime);

				if (!bSleep)
					m_bConnectionProblem = false;

				if (cmd != null)
				{
					cmd.Dispose();
					cmd = null;
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.Write(ce);
			}
		}

		/// <summary>
		/// Traces the command text with its parameter values, labelled with the stopwatch's
		/// ElapsedTicks divided by 10.
		/// </summary>
		private void PostProcessTrace(IDbCommand cmd, ref Stopwatch sw)
		{
			if (sw != null && cmd != null)
			{
				string s = GetCmdSql(cmd);
				sw.Stop();
				System.Diagnostics.Trace.WriteLine(s, "SQL:\t" + (sw.ElapsedTicks / 10).ToString() + "\tµs");
			}
		}

		/// <summary>
		/// Same trace for the blob helpers, which only have a summary string. Nothing is written
		/// when the string was never built.
		/// </summary>
		private void PostProcessTrace(ref string sSql, ref Stopwatch sw)
		{
			if (sw != null && sSql != null)
			{
				sw.Stop();
				System.Diagnostics.Trace.WriteLine(sSql, "SQL:\t" + (sw.ElapsedTicks / 10).ToString() + "\tµs");
			}
		}

		#region ISQLFunctions Members
		/// <summary>
		/// The string overloads of SqlExec end in SqlExec(SqlCommandParam), which returns the
		/// affected row count or -1.
		/// </summary>
		public int SqlExec(string sSql)
		{
			return SqlExec(sSql, Index.NONE, "");
		}
		public int SqlExec(string sSql, Index IndexHint)
		{
			return SqlExec(sSql, IndexHint.ToString(), "");
		}
		public int SqlExec(string sSql, Index IndexHint, string sTableAlias)
		{
			return SqlExec(sSql, IndexHint.ToString(), sTableAlias);
		}
		public int SqlExec(string sSql, string sIndexHint, string sTableAlias)
		{
			return SqlExec(new SqlCommandParam { Sql = sSql, IndexHintName = sIndexHint, TableAlias = sTableAlias });
		}
		/// <summary>
		/// Executes a caller-built command on that command's own connection: opens it if needed,
		/// runs ExecuteNonQuery, then closes and disposes the connection, so the caller cannot
		/// reuse it. Returns the row count, or -1 after a traced and counted failure.
		/// PostProcessSqlStatement disposes the command.
		/// </summary>
		public int SqlExec(IDbCommand cmd)
		{
			Stopwatch sw = null;

			try
			{
				TraceSqlExecInit(ref sw);
                if (sw != null)
                    GetCmdSql(cmd);
			
				try
				{
                    if (cmd.Connection.State != ConnectionState.Open)
					    cmd.Connection.Open();
					return cmd.ExecuteNonQuery();
				}
				catch(System.Exception ce)
				{ 
					if(TraceSqlExecExceptions)
					{
						System.Diagnostics.Trace.WriteLine("Exception in SQL Query: " + cmd.CommandText);
						System.Diagnostics.Trace.WriteLine(ce);
					}
					m_iSqlExceptions++;
				}
				finally
				{
                    if (cmd.Connection.State == ConnectionState.Open)
                        cmd.Connection.Close();
                    cmd.Connection.Dispose();
				}
			}
			finally
			{
				PostProcessSqlStatement(false, false, cmd, ref sw);
			}
			return -1;
		}
		private string GetCmdSql (IDbCommand cmd)
		{
			StringBuilder sbSql = new StringBuilder(cmd.CommandText);
			foreach (IDataParameter param in cmd.Parameters)
				sbSql.Append(string.Format("\r\n  {0} [{1}]", param.ParameterName, param.Value));
			return sbSql.ToString();
		}

		/// <summary>
		/// When true, TraceSqlExecInit starts a stopwatch for every statement, so each one is
		/// traced with its timing.
		/// </summary>
		public bool TraceSqlExec
		{
			get
			{
				return m_bLogSqlExec;
			}
			set
			{
				m_bLogSqlExec =value;
            }
		}
		
		private bool m_bTraceSqlExecExceptions = true;
		/// <summary>
		/// Stays true while profiling, even when set to false. UpgradeDbVersion switches it off
		/// while its scripts run.
		/// </summary>
		public bool TraceSqlExecExceptions
		{
			get
			{
				return m_bTraceSqlExecExceptions || (m_App != null && m_App.Config.IsProfiling);
			}
			set
			{
				m_bTraceSqlExecExceptions = value;
			}
		}

		/// <summary>
		/// The string overloads end in SqlFirstString(SqlCommandParam), which trims the value and
		/// returns empty text for null or a failure.
		/// </summary>
		public string SqlFirstString(string sSql)
		{
			return SqlFirstString(sSql, Index.NONE, "");
		}
		public string SqlFirstString(string sSql, Index IndexHint)
		{
			return SqlFirstString(sSql, IndexHint, "");
		}
		public string SqlFirstString(string sSql, string sIndexHint)
		{
			return SqlFirstString(sSql, sIndexHint, "");
		}
		public string SqlFirstString(string sSql, Index IndexHint, string sTableAlias)
		{
			return SqlFirstString(sSql, IndexHint.ToString(), sTableAlias);
		}
		public string SqlFirstString(string sSql, string sIndexHint, string sTableAlias)
		{
			return SqlFirstString(new SqlCommandParam { Sql = sSql, IndexHintName = sIndexHint, TableAlias = sTableAlias });
		}
		/// <summary>
		/// The command overloads wrap the command so that preparation skips SQL text parsing.
		/// </summary>
		public string SqlFirstString(IDbCommand cmd)
		{
			return SqlFirstString(new SqlCommandParam { DbCommand = cmd });
		}
		public int SqlFirstNum(IDbCommand cmd)
		{
			return SqlFirstNum(new SqlCommandParam { DbCommand = cmd });
		}
		public DateTime SqlFirstDate(IDbCommand cmd)
		{
			return DornenoGlobal.ConvertNullToDate(SqlFirstObject(new SqlCommandParam { DbCommand = cmd }));
		}
		/// <summary>
		/// Shared core of SqlFirstString, SqlFirstNum and SqlFirstDate. It prepares the statement,
		/// binds it to a connection from the Connection property, runs ExecuteScalar and returns
		/// the first column of the first row. No row or a failure gives null. The connection is
		/// closed and disposed in finally.
		/// </summary>
		private object SqlFirstObject(SqlCommandParam sqlCmd)
		{
			Stopwatch sw = null;

			try
			{
				
				PreProcessSqlStatement(sqlCmd);
				
				TraceSqlExecInit(ref sw);
				if (sw != null)
					GetCmdSql(sqlCmd.DbCommand);

                using (IDbConnection dbCon = Connection)
                {
                    sqlCmd.DbCommand.Connection = dbCon;
                    if (sqlCmd.DbCommand.Connection.State != ConnectionState.Open)
                        sqlCmd.DbCommand.Connection.Open();

                    return sqlCmd.DbCommand.ExecuteScalar();
                }
            }
			catch (System.Exception ce)
			{
				System.Diagnostics.Trace.WriteLine("Exception in SQL Query: " + sqlCmd.DbCommand.CommandText);
				System.Diagnostics.Trace.WriteLine(ce);
				m_iSqlExceptions++;
				return null;
			}
			finally
			{
				if (sqlCmd.DbCommand.Connection.State == ConnectionState.Open)
					sqlCmd.DbCommand.Connection.Close();
                sqlCmd.DbCommand.Connection.Dispose();
                PostProcessTrace(sqlCmd.DbCommand, ref sw);
			}
		}

		/// <summary>
		/// The string overloads end in SqlFirstNum(SqlCommandParam), where null or a failure
		/// becomes whatever ConvertNullToInt32 makes of null.
		/// </summary>
		public int SqlFirstNum(string sSql)
		{
			return SqlFirstNum(sSql, Index.NONE, "");
		}
		public int SqlFirstNum(string sSql, Index IndexHint)
		{
			return SqlFirstNum(sSql, IndexHint, "");
		}
		public int SqlFirstNum(string sSql, string sIndexHint)
		{
			return SqlFirstNum(sSql, sIndexHint, "");
		}
		public int SqlFirstNum(string sSql, Index IndexHint, string sTableAlias)
		{
			return SqlFirstNum(sSql, IndexHint.ToString(), sTableAlias);
		}
		public int SqlFirstNum(string sSql, string sIndexHint, string sTableAlias)
		{
			return SqlFirstNum(new SqlCommandParam { Sql = sSql, IndexHintName = sIndexHint, TableAlias = sTableAlias });
		}
		public DateTime SqlFirstDate(string sSql)
		{
			return SqlFirstDate(sSql, Index.NONE);
		}
		/// <summary>
		/// Virtual, so a derived class can change how dates are read. This overload passes no table
		/// alias.
		/// </summary>
		public virtual DateTime SqlFirstDate(string sSql, Index IndexHint)
		{
			return SqlFirstDate(new SqlCommandParam { Sql = sSql, IndexHint = IndexHint });
		}
		public DataRow SqlFirstRow(string sSql)
		{
			return SqlFirstRow(sSql, Index.NONE, "");
		}
		public DataRow SqlFirstRow(string sSql, Index IndexHint)
		{
			return SqlFirstRow(sSql, IndexHint, "");
		}
		public DataRow SqlFirstRow(string sSql, Index IndexHint, string sTableAlias)
		{
			return SqlFirstRow(new SqlCommandParam { Sql = sSql, IndexHint = IndexHint, TableAlias = sTableAlias });
		}

		/// <summary>
		/// Kept for the interface. Statements open their own connections, so this always reports
		/// success and CloseDatabaseConnection does nothing.
		/// </summary>
		public bool OpenDatabaseConnection()
		{
			return true;
		}
		public void CloseDatabaseConnection()
		{
		}
		/// <summary>
		/// Vendor used for SQL dialect decisions. It returns the requested provider when the
		/// connection was forced through ODBC, otherwise the execution provider. After an OracleDA
		/// initialisation it reports Oracle.
		/// </summary>
		public DbProvider DbType
		{
			get 
			{
				if(m_bForceOdbc)
				{
					return m_OrgdbProvider;
				}

				return m_dbProvider;
			}
			protected set
			{
				m_dbProvider = value;
			}
		}
		public bool ConnectionOpened()
		{
			return ConnectionOpened(false);
		}
		/// <summary>
		/// Without bForceCheck the answer is always true. With it, a new connection is opened,
		/// checked and disposed, and an open failure throws to the caller.
		/// </summary>
		private bool ConnectionOpened(bool bForceCheck)
		{
			if (bForceCheck)
			{
				using (IDbConnection conn = m_dbInternalConnObject.Connection)
				{
					conn.Open();
					return conn.State == ConnectionState.Open;
				}
			}

            return true;
		}
		public string SqlEncode(object oData)
		{
			return SqlEncode(oData, true);
		}
		public string SqlEncode(object oData, bool bUseAtNotationForDateAndNum)
		{
			string sType = oData.GetType().Name;
			try
			{
				switch(sType.ToUpper())
				{
					case "STRING":
						return SqlEncode(oData.ToString());
					case "DATETIME":
						if ((DateTime)oData == DateTime.MinValue)
						{
							return "NULL";
						}
						if (bUseAtNotationForDateAndNum)
						{
							return DateToSql((DateTime)oData, true);
						}
						else
						{
							return DateToSqlRaw((DateTime)oData, true, m_dbProvider);               
						}
					case "UINT" : case "UINT32" :
					case "INT" : case "INT32" :
					case "INT64" :
					case "INT16" :
					case "DECIMAL" :
					case "LONG":
					case "DOUBLE":
					{
						string sNum = oData.ToString();
						sNum = sNum.Replace(System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator,
							System.Globalization.NumberFormatInfo.InvariantInfo.NumberDecimalSeparator);

						// Use @N notation in case of Access. Access doesn't always format the date correct
						// without the @N notation (e.g. it may already be formatted in #dd-mmm-yyyy# format)
						if (m_dbInternalConnObject != null  & bUseAtNotationForDateAndNum && !m_dbInternalConnObject.DisableSqlParameterParsing)
						{
							sNum = "@N(" + sNum + ")";
						}

						return sNum;
					}
					case "BOOL" :
					case "BOOLEAN" :
						if ((bool)oData)
							return SqlEncode("1");
						else
							return SqlEncode("0");
					case "DBNULL":
						return "NULL";
					default:
						return SqlEncode(oData.ToString());
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}
			return "";
		}

		public string SqlEncode(string sData)
		{
			return SqlEncode(sData, true);
		}

		/// <summary>
		/// Null becomes empty text, and with delimiters an empty string becomes NULL. Single quotes
		/// are doubled first, so O'Brien becomes O''Brien; the vendor object then adds its own
		/// delimiters or escaping. Without a vendor object the doubled text comes back without
		/// delimiters.
		/// </summary>
		public virtual string SqlEncode(string sData, bool bAddDelimiters)
		{
			if (sData == null)
				sData = string.Empty;
			
			if (bAddDelimiters && sData != null && sData.Length == 0)
				return "NULL";

			sData = sData.Replace(@"'", @"''");

			if(m_dbInternalConnObject != null)
				sData = m_dbInternalConnObject.SqlEncode(sData, bAddDelimiters);

			return sData;
		}
		public virtual string EncodeLikeCondition(string sCondition)
		{
			return m_dbInternalConnObject.EncodeLikeCondition(sCondition);
		}
		/// <summary>
		/// Trimmed text of a column value, empty for null. Conversion errors also give empty text.
		/// </summary>
		public string SqlDecode(object oColData)
		{
			string sRet = string.Empty;

			try
			{
				sRet = DornenoGlobal.ConvertNullAndTrim(oColData);
			}
			catch
			{
				// ignore
			}

			return sRet;
		}

		/// <summary>
		/// Returns 1 when ITEM has at least one MySQL fulltext index, else 0. On the first call it
		/// builds m_sMySqlFulltextIndex from SHOW KEYS, relying on each index's rows arriving
		/// together with sequence 1 first; a sequence-1 row closes the previous index's line.
		/// Example: FT1 on SUBJECT and TEXT plus FT2 on MEMO give 'SUBJECT|TEXT' and 'MEMO' on
		/// separate lines.
		/// </summary>
		public int GetMySqlFullTextIndex()
		{
			DataSet ds = new DataSet();
		
			string sKeyName = string.Empty;
			string	sIndexFields = string.Empty;

			int iRet = 0;
			try
			{	
				if(m_sMySqlFulltextIndex == null)
					m_sMySqlFulltextIndex = string.Empty;

				if(m_sMySqlFulltextIndex == null || m_sMySqlFulltextIndex.Length == 0)
				{
					SqlQuery("SHOW KEYS FROM ITEM", ds, "ITEM");
					// Without an INDEX_TYPE column in the result, the cache stays empty and 0 is
					// returned.
					if(ds.Tables != null && ds.Tables.Count > 0 && ds.Tables[0].Columns.IndexOf("INDEX_TYPE") >= 0)
					{
						foreach(DataRow drData in ds.Tables[0].Rows)
						{
							if(string.Compare(DornenoGlobal.ConvertNullAndTrim(drData["INDEX_TYPE"]), "FULLTEXT",true)==0)
							{
								if(string.Compare(DornenoGlobal.ConvertNullAndTrim(drData["SEQ_IN_INDEX"]), "1")==0)
								{
									if(sKeyName.Length > 0)
										m_sMySqlFulltextIndex += (m_sMySqlFulltextIndex.Length > 0 ? "\r\n" : "") + sIndexFields;

									sKeyName = DornenoGlobal.ConvertNullAndTrim(drData["KEY_NAME"]).ToUpper();
									sIndexFields = string.Empty;
								}

								sIndexFields += (sIndexFields.Length > 0 ? "|" : "") + DornenoGlobal.ConvertNullAndTrim(drData["COLUMN_NAME"]).ToUpper();
							}
						}

						if(sKeyName.Length > 0 && sIndexFields.Length > 0)
							m_sMySqlFulltextIndex += (m_sMySqlFulltextIndex.Length > 0 ? "\r\n" : "") + sIndexFields;
					}
				}

				if(m_sMySqlFulltextIndex.Length > 0)
					iRet = 1;
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}

			return iRet;
		}
		
		/// <summary>
		/// String concatenation operator taken from the vendor object, or '+' without one.
		/// </summary>
		public string SqlConcat
		{
			get
			{
				if (m_dbInternalConnObject != null) return m_dbInternalConnObject.SqlConcat;
				return "+";
			}
		}

		// return a substring function of the vendor specific sql type.
		// Oracle has a substr and mssql substring
		public string SqlSubstr(string sInputText, int iStartIndex, int iLength, string sColumnAlias)
		{
			// Example: ('NAME', 1, 3, 'N') gives 'SUBSTRING(NAME,1,3) AS N', or SUBSTR on Oracle.
			// A null or empty alias adds nothing.
			string sSubStr = (DbType == DbProvider.Oracle ? "SUBSTR" : "SUBSTRING")
				+ "("
				+ sInputText + ","
				+ iStartIndex.ToString() + ","
				+ iLength.ToString()
				+ ")";

			if (sColumnAlias != null && sColumnAlias.Length > 0) sSubStr = sSubStr + " AS " + sColumnAlias;

			return sSubStr;
		}

		public string DateToSql(DateTime date, bool bUseTime)
		{
			return DateToSql(date, bUseTime, DbType);
		}

		public string DateToSql(DateTime date, bool bUseTime, DbProvider DbProvider)
		{
			string sDate = "null";
			if(date != DateTime.MinValue)
			{
                if (DbType == DbProvider.MsSql && date < SqlDateTime.MinValue.Value)
				{
					Trace.WriteLine(string.Format("Date {0} cannot be stored in SQL Server", date), "WARNING");
                    sDate = "null";
					return sDate;
				}

				if (m_dbInternalConnObject == null || m_dbInternalConnObject.DisableSqlParameterParsing || m_App == null)
				{
					return DateToSqlRaw(date, bUseTime, DbProvider);
				}
				sDate = "@DT" + DornenoGlobal.TimestampString(date);

			}

			return sDate;
		}

        /// <summary>
        /// Literal form: ODBC gets the bare TimestampString, OleDb a quoted ISO date-time, and
        /// other providers the vendor object's DateToSql. MinValue or earlier gives null.
        /// </summary>
        public virtual string DateToSqlRaw(DateTime date, bool bUseTime, DbProvider DbProvider)
		{
			string sDate = "null";
			if(date > DateTime.MinValue)
			{
				switch(DbProvider)
				{
					case DbProvider.ODBC:
						sDate = DornenoGlobal.TimestampString(date);
						break;
					case DbProvider.OleDb:
						sDate = "'" + DornenoDate.IsoDateTime(date) + "'";
						break;
					default:
						if (m_dbInternalConnObject != null)
							sDate = m_dbInternalConnObject.DateToSql(date, bUseTime);
						break;
				}
			}
			return sDate;
		}

		#endregion

		#region IBlobSQLFunctions Members
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName)
		{
			UpdateBlobColumn(sTable, sKeyField, sKeyValue, sBlobData, sBlobColumnName, "");
		}
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond)
		{
            UpdateBlobColumn(sTable, sKeyField, sKeyValue, sBlobData, sBlobColumnName, sCond, Encoding.Unicode);
        }
		/// <summary>
		/// Writes text into a blob or memo column. Native providers pass the work, with the
		/// prepared SELECT and INSERT, to the vendor object. ODBC loads the row with a data
		/// adapter, stores the text as bytes in the given encoding (DBNull when empty) unless the
		/// column is a string, and lets the command builder write it back. Failures are traced, not
		/// thrown.
		/// </summary>
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond, Encoding encoding)
		{
			Stopwatch sw = null;
			string s = null;

			try
			{
				// The trace text is built only while timing is on, so PostProcessTrace stays
				// silent otherwise.
				TraceSqlExecInit(ref sw);
                if (sw != null)
                    s = string.Format("UDBLOB|{0}|{1}|{2}|{3}", sKeyField, sKeyValue, sBlobColumnName, sCond);
				
				string sSelect, sInsert;
				BuildMemoStatements(sTable, sKeyField, sKeyValue, sBlobColumnName, sCond, out sSelect, out sInsert);
				bool bOpenConnection = !ConnectionOpened();
				DataSet ds = new DataSet("BLOB");			
				if (bOpenConnection) OpenDatabaseConnection();

				//
				// Conform pattern of other method overloads
				//
				switch (m_dbProvider)
				{
					case DbProvider.MySql:
					case DbProvider.Oracle:
					case DbProvider.MsSql:
						if (m_dbInternalConnObject != null)
							m_dbInternalConnObject.UpdateBlobColumn(sTable, sKeyField, sKeyValue, sBlobData, sBlobColumnName, sCond, encoding,sSelect,sInsert); 
						break;
					case DbProvider.ODBC:
						using(OdbcConnection conn = GetOdbcConnection(false))
						{
							using (OdbcDataAdapter da = new OdbcDataAdapter())
							{
								using (new OdbcCommandBuilder(da))
								{
									da.SelectCommand = new OdbcCommand(sSelect, conn);
									da.Fill(ds);
									// Without an extra condition a missing row is first inserted
									// with a NULL blob and reloaded. With a condition nothing is
									// inserted, and the Rows[0] access below then fails into the
									// catch.
									if(ds.Tables[0].Rows.Count==0 && sCond.Length==0)
									{
										SqlExec(sInsert);
										da.Fill(ds);
									}
														
									// The comparison is against typeof(string), so this asks
									// whether the column holds text.
									if(!ds.Tables[0].Columns[sBlobColumnName].DataType.Equals(sBlobColumnName.GetType()))
									{
										if(sBlobData.Length > 0)
										{
											byte[] b = encoding.GetBytes(sBlobData);
											ds.Tables[0].Rows[0][sBlobColumnName] = b;
										}
										else
										{
											ds.Tables[0].Rows[0][sBlobColumnName] = System.DBNull.Value;
										}
									}
									else
									{
										ds.Tables[0].Rows[0][sBlobColumnName] = sBlobData;
									}
									da.Update(ds);	
								}
							}
							break;
						}
				}

				if (bOpenConnection) CloseDatabaseConnection();
			}
			catch(System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}
            finally
            {
                PostProcessTrace(ref s, ref sw);
            }
		}
		/// <summary>
		/// Byte-array variant. On ODBC the bytes are stored as they are, whatever the column type.
		/// </summary>
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond)
		{
			Stopwatch sw = null;
			string s = null;

			try
			{
				TraceSqlExecInit(ref sw);
                if (sw != null)
                    s = string.Format("UDBLOB|{0}|{1}|{2}|{3}", sKeyField, sKeyValue, sBlobColumnName, sCond);

				string sSelect, sInsert;
				BuildMemoStatements(sTable, sKeyField, sKeyValue, sBlobColumnName, sCond, out sSelect, out sInsert);
				bool bOpenConnection = !ConnectionOpened();
				DataSet ds = new DataSet("BLOB");			
				if (bOpenConnection) OpenDatabaseConnection();

				switch (m_dbProvider)
				{
					case DbProvider.MySql:
					case DbProvider.MsSql:
					case DbProvider.Oracle:
						m_dbInternalConnObject.UpdateBlobColumn(sTable,sKeyField, sKeyValue, btBlobData, sBlobColumnName, sCond, sSelect,sInsert);
						break;
					case DbProvider.ODBC:
						using(OdbcConnection conn = GetOdbcConnection(false))
						{
							using (OdbcDataAdapter da = new OdbcDataAdapter())
							{
								using (new OdbcCommandBuilder(da))
								{
									da.SelectCommand = new OdbcCommand(sSelect, conn);
									da.Fill(ds);
									if(ds.Tables[0].Rows.Count==0 && sCond.Length==0)
									{
										SqlExec(sInsert);
										da.Fill(ds);
									}
														
									Type t = ds.Tables[0].Columns[sBlobColumnName].DataType;
									ds.Tables[0].Rows[0][sBlobColumnName] = btBlobData;
									da.Update(ds);	
								}
							}
							break;
						}
				}

				if (bOpenConnection) 
					CloseDatabaseConnection();
			}
			catch(System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}
            finally
            {
                PostProcessTrace(ref s, ref sw);
            }
		}

		/// <summary>
		/// Builds a SELECT that loads the key and blob columns and an INSERT that creates the row
		/// with a NULL blob. Names go through GetSafeSqlSymbolList and values through SqlEncode. A
		/// comma in sKeyField means a composite key whose values come from sKeyValue split on
		/// commas by position, so sKeyValue needs at least as many parts. Example: table T, keys
		/// 'A,B', values '1,2', column C give SELECT A,B, C FROM T WHERE A = enc(1) AND B = enc(2).
		/// </summary>
		private void BuildMemoStatements(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName, string sCond, out string sSelectStatement, out string sInsertStatement)
		{
			sSelectStatement = "SELECT ";

			sTable = DornenoGlobal.GetSafeSqlSymbolList(sTable);
			sKeyField = DornenoGlobal.GetSafeSqlSymbolList(sKeyField);
			sBlobColumnName = DornenoGlobal.GetSafeSqlSymbolList(sBlobColumnName);


			sSelectStatement += sKeyField + ", "+sBlobColumnName;
			string[] skeys=null;
			if (sKeyField.IndexOf(",")>=0)
			{
				string[] sfields = sKeyField.Split(',');
				skeys=sKeyValue.Split(',');
				sSelectStatement += " FROM " + sTable +" WHERE ";
				for (int i=0; i<sfields.Length; i++)
				{
					if (i>0) sSelectStatement += " AND ";
					sSelectStatement += sfields[i] + " = " + SqlEncode(skeys[i]);
				}
			}
			else
				sSelectStatement += " FROM " + sTable +" WHERE " + sKeyField + " = " + SqlEncode(sKeyValue);
			if(sCond.Length >0)
			{
				// The extra condition is added, in parentheses, only to the SELECT; the INSERT
				// ignores it.
				sSelectStatement +=" AND (" + sCond +")";
			}
			sInsertStatement = "INSERT INTO " + sTable + " ("+sKeyField+", "+sBlobColumnName+") VALUES (";
			if (skeys!=null)
			{
				for (int i=0; i<skeys.Length; i++)
				{
					if (i>0) sInsertStatement += ", ";
					sInsertStatement += SqlEncode(skeys[i]);
				}
			}
			else
				sInsertStatement += SqlEncode(sKeyValue);
			sInsertStatement += ", NULL)";
		}

		/// <summary>
		/// Writes DataSet changes back. Native providers delegate to the vendor object. ODBC has a
		/// command builder derive update commands from 'SELECT * FROM table', which needs a key
		/// column in that table.
		/// </summary>
		public void UpdateDataSet(DataSet dsUpdate, string sTable)
		{
			bool bOpenConnection = !ConnectionOpened();
			if (bOpenConnection) OpenDatabaseConnection();

			switch (m_dbProvider)
			{
				case DbProvider.MySql:
				case DbProvider.MsSql:
				case DbProvider.Oracle:
					m_dbInternalConnObject.UpdateDataSet(dsUpdate, sTable);
					break;
				case DbProvider.ODBC:
					using(OdbcConnection conn = GetOdbcConnection(false))
					using(OdbcDataAdapter da = new OdbcDataAdapter("SELECT * FROM " + DornenoGlobal.GetSafeSqlSymbolList(sTable), conn))
					using(new OdbcCommandBuilder(da))
					{
						da.Update(dsUpdate, sTable);
					}

					break;
				
				
				default:
					break;
			}
			if (bOpenConnection) CloseDatabaseConnection();
		}
		#endregion

		#region IIndexHintable
		public string AddIndexHint(string sSql, string sIndexHint)
		{
			return AddIndexHint(sSql, sIndexHint, "");
		}
		public string AddIndexHint(string sSql, Index idxHint)
		{
			return AddIndexHint(sSql, idxHint.ToString(), "");
		}
		/// <summary>
		/// ITEM_IDX1 hints are applied only on MySQL and SQL Server; other vendors get the SQL back
		/// unchanged.
		/// </summary>
		public string AddIndexHint(string sSql, Index idxHint, string sTableAlias)
		{
			if (idxHint == Index.ITEM_IDX1 && DbType != DbProvider.MySql && DbType != DbProvider.MsSql)
				return sSql;

			return AddIndexHint(sSql, idxHint.ToString(), sTableAlias);
		}
		/// <summary>
		/// An empty hint, 'NONE' or disabled hints return the SQL as given. Otherwise trailing
		/// whitespace and one trailing ';' are removed before the vendor object inserts the hint.
		/// Errors are traced and the trimmed SQL is returned.
		/// </summary>
		public string AddIndexHint(string sSql, string sIndexHint, string sTableAlias)
		{
			if (string.IsNullOrEmpty(sIndexHint) || String.Compare(sIndexHint, "NONE") == 0)
				return sSql;

			if (DisableIndexHints)
				return sSql;

			try
			{
				if (sTableAlias == null)
					sTableAlias = "";
				sSql = sSql.TrimEnd();
				if (sSql.EndsWith(";")) sSql = sSql.Substring(0, sSql.Length - 1);
				if (sIndexHint.Length > 0 && m_dbInternalConnObject != null)
					sSql = m_dbInternalConnObject.AddIndexHint(sSql, sIndexHint, sTableAlias);
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.Write(ce);
			}
			return sSql;
		}

        /// <summary>
        /// StringBuilder variant edited in place; it removes a single final ';' without trimming
        /// whitespace first.
        /// </summary>
        public void AddIndexHint(ref StringBuilder sbSql, string sIndexHint, string sTableAlias)
        {
            if (DisableIndexHints)
                return;

            if (String.Compare(sIndexHint, "NONE") == 0)
                return;
            try
            {
                if (sbSql[sbSql.Length - 1] == ';')
                    sbSql.Remove(sbSql.Length - 1, 1);
                if (sIndexHint.Length > 0 && m_dbInternalConnObject != null)
                    m_dbInternalConnObject.AddIndexHint(ref sbSql, sIndexHint, sTableAlias);
            }
            catch (System.Exception ce)
            {
                System.Diagnostics.Trace.Write(ce);
            }
        }
        #endregion

        #region IBlobBQLFunctions Members
		public string GetBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName)
		{
			return GetBlobColumn(sTable, sKeyField, sKeyValue, sBlobColumnName, "");
		}

		/// <summary>
		/// Delegates to the vendor object, and returns the field name unchanged when there is none;
		/// RTrimWhenNeeded below does the same.
		/// </summary>
		public string UpperWhenNeeded(string sFieldName)
		{
			if (m_dbInternalConnObject != null) return m_dbInternalConnObject.UpperWhenNeeded(sFieldName);
			return sFieldName;
		}

		public string RTrimWhenNeeded(string sFieldName)
		{
			if (m_dbInternalConnObject != null) return m_dbInternalConnObject.RTrimWhenNeeded(sFieldName);
			return sFieldName;
		}

		/// <summary>
		/// Only the three native vendors wrap the field; other providers get it back as given.
		/// </summary>
		public string AllUpper(string sFieldName)
		{		
			string sAllUpper="";
			switch (DbType)
			{
				case DbProvider.MySql:
				case DbProvider.MsSql:
				case DbProvider.Oracle:
					sAllUpper = m_dbInternalConnObject.AllUpper(sFieldName);
					break;
				default:
					sAllUpper = sFieldName;
					break;
			}
			return sAllUpper;
		}

		public string GetBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName, string sCond)
		{
			byte[] btRetbytes;
			return GetBlobColumn(sTable, sKeyField, sKeyValue, sBlobColumnName, sCond, false, out btRetbytes);
		}

		/// <summary>
		/// Reads a blob or memo column for one key as text, and optionally as bytes. The managed
		/// Oracle wrapper and the Oracle data client path fetch through their LOB helpers, with the
		/// column type looked up from USER_TAB_COLUMNS. Other providers run a normal query: a text
		/// column comes back as it is, and a binary column is decoded as UTF-16 with NUL characters
		/// removed. A failure or a missing row returns empty text.
		/// </summary>
		public string GetBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName, string sCond, bool bUseByteArray, out byte[] btRet)
		{
			btRet = null;
			string sSql, sRet;
			sSql = "SELECT ";

			try
			{
				sKeyField = DornenoGlobal.GetSafeSqlSymbolList(sKeyField);
				sBlobColumnName = DornenoGlobal.GetSafeSqlSymbolList(sBlobColumnName);
				sTable = DornenoGlobal.GetSafeSqlSymbolList(sTable);

				sSql += sKeyField + ", "+sBlobColumnName;
				// Unlike BuildMemoStatements, this supports only a single key field.
				sSql += " FROM " + sTable +" WHERE " + sKeyField + " = " + SqlEncode(sKeyValue);
				if(sCond.Length>0)
				{
					sSql +=" AND " + sCond;
				}

				if(m_bUsingManageDataAccess)
				{
					DornenoOracleDALob lob = new DornenoOracleDALob(this, m_App, false);

					if(bUseByteArray)
					{
						btRet = lob.FetchOracleBlob(sSql);

						if(btRet != null)
						{
							sRet = Encoding.Unicode.GetString(btRet).Replace("\0", "");
						}
						else
						{
							return string.Empty;
						}
					}
					else
					{
						sRet = lob.FetchOracleString(sSql, GetOracleDADataTypeFromColumn(sTable, sBlobColumnName));
					}
				}
				else if(DbType == DbProvider.Oracle && m_App != null && m_App.Config.UseOracleDataClient)
				{
					DornenoOracleLob lob = new DornenoOracleLob(this, m_App, false);
				
					if(bUseByteArray)
					{
						btRet = lob.FetchOracleBlob(sSql);

						if(btRet != null)
						{
							sRet = Encoding.Unicode.GetString(btRet).Replace("\0", "");
						}
						else
						{
							return string.Empty;
						}
					}
					else
					{
						sRet = lob.FetchOracleString(sSql, GetOracleDataTypeFromColumn(sTable, sBlobColumnName));
					}
				}
				else
				{
					DataSet ds = new DataSet();
					SqlQuery(sSql, ds, "ITEM");
					if (ds != null && ds.Tables.Count > 0 && ds.Tables["ITEM"].Rows.Count>0 && ds.Tables["ITEM"].Columns.Contains(sBlobColumnName))
					{
						// sTable.GetType() is typeof(string), so this branch handles text columns.
						if(ds.Tables["ITEM"].Columns[sBlobColumnName].DataType.Equals(sTable.GetType()))
						{
							string sReturn = ds.Tables["ITEM"].Rows[0][sBlobColumnName].ToString();
							if (DbType == DbProvider.MySql)
							{
								// - BLOB in MySQL may has encoding ISO-8859-1, use UTF-16 unicode for returning string.
								// - the Euro currency sign has ASCII code 128, it should be translated to real Euro sign when read from MySQL server.
								sReturn = sReturn.Replace('\u0080','€');
							}
							if(bUseByteArray)
							{
								btRet = Encoding.Unicode.GetBytes(sReturn);
							}
							sRet = sReturn;
						}
						else
						{
							try
							{	
								object oValue = ds.Tables["ITEM"].Rows[0][sBlobColumnName];
								if(oValue is byte[])
								{
									if(bUseByteArray)
									{
										btRet = (byte[])oValue;
									}
									sRet = Encoding.Unicode.GetString((byte[])oValue).Replace("\0", "");
								}
								else
								{
									return string.Empty;
								}
							}
							catch
							{
								return string.Empty;
							}

						}
					}
					else
					{
						return string.Empty;
					}
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.Write(ce);
				return string.Empty;
			}

			return sRet;
		}

		/// <summary>
		/// Retrieves the OracleType given the name of the table and the name of the column
		/// </summary>
		/// <param name="sTableName">The name of the table</param>
		/// <param name="sColumnName">The name of the column</param>
		/// <returns>The OracleType if the column was found, returns char otherwise.</returns>
		internal OracleType GetOracleDataTypeFromColumn(string sTableName, string sColumnName)
		{
			string sDataType = string.Empty;
			// This key is shared with GetOracleDADataTypeFromColumn, and both store the raw
			// DATA_TYPE text, so either method's lookup serves the other. The query compares
			// UPPER(TABLE_NAME) and UPPER(COLUMN_NAME) with the names as passed, so upper-case
			// names are needed to find a row. When no row is found, the empty result is stored and
			// the method returns Char.
			string sKey = "DATATYPE." + sTableName + "." + sColumnName;

			OracleType oaReturn = OracleType.Char;

			try
			{
				object value = m_App == null? null : m_App.Cache.InMemoryCache[sKey];
				if(value == null)
				{
					sDataType = SqlFirstString("SELECT DATA_TYPE FROM USER_TAB_COLUMNS WHERE UPPER(TABLE_NAME)=" + SqlEncode(sTableName)
						+ " AND UPPER(COLUMN_NAME)=" + SqlEncode(sColumnName));
					if(m_App != null)
						m_App.Cache.InMemoryCache[sKey] = sDataType;
				}
				else
				{
					sDataType = DornenoGlobal.ConvertNullAndTrim(value);
				}

				if(sDataType != null && sDataType.Length > 0)
				{
					// Types not listed here, such as NUMBER or NVARCHAR2, keep the Char default.
					switch(sDataType)
					{
						case "VARCHAR" :
						case "VARCHAR2" :
							oaReturn = OracleType.VarChar;
							break;
						case "CHAR" :
							// Even fixed lengths are returned as 0,
							// so choose valid value
							oaReturn = OracleType.Char;
							break;
						case "CLOB" :
							oaReturn = OracleType.Clob;
							break;
						case "BLOB" :
							oaReturn = OracleType.Blob;
							break;
						case "LONG RAW" :
							oaReturn = OracleType.LongRaw;
							break;
						case "LONG" :
							oaReturn = OracleType.LongVarChar;
							break;
					}
				}
			}
			catch
			{
			}

			return oaReturn;
		}

		/// <summary>
		/// Retrieves the OracleDbType given the name of the table and the name of the column
		/// </summary>
		/// <param name="sTableName">The name of the table</param>
		/// <param name="sColumnName">The name of the column</param>
		/// <returns>The OracleDbType if the column was found, returns char otherwise.</returns>
		internal OracleDbType GetOracleDADataTypeFromColumn(string sTableName, string sColumnName)
		{
			string sDataType = string.Empty;
			// Same cached lookup as GetOracleDataTypeFromColumn, mapped to the managed driver's
			// OracleDbType; unknown types give Char.
			string sKey = "DATATYPE." + sTableName + "." + sColumnName;

			OracleDbType oaReturn = OracleDbType.Char;

			try
			{
				object value = m_App == null? null : m_App.Cache.InMemoryCache[sKey];
				if(value == null)
				{
					sDataType = SqlFirstString("SELECT DATA_TYPE FROM USER_TAB_COLUMNS WHERE UPPER(TABLE_NAME)=" + SqlEncode(sTableName)
						+ " AND UPPER(COLUMN_NAME)=" + SqlEncode(sColumnName));
					if(m_App != null)
						m_App.Cache.InMemoryCache[sKey] = sDataType;
				}
				else
				{
					sDataType = DornenoGlobal.ConvertNullAndTrim(value);
				}

				if(sDataType != null && sDataType.Length > 0)
				{
					switch(sDataType)
					{
						case "VARCHAR" :
						case "VARCHAR2" :
							oaReturn = OracleDbType.Varchar2;
							break;
						case "CHAR" :
							// Even fixed lengths are returned as 0,
							// so choose valid value
							oaReturn = OracleDbType.Char;
							break;
						case "CLOB" :
							oaReturn = OracleDbType.Clob;
							break;
						case "BLOB" :
							oaReturn = OracleDbType.Blob;
							break;
						case "LONG RAW" :
							oaReturn = OracleDbType.LongRaw;
							break;
						case "LONG" :
							oaReturn = OracleDbType.Long;
							break;
					}
				}
			}
			catch
			{
			}

			return oaReturn;
		}
		#endregion

		#region ISQLFunctions specific
		/// <summary>
		/// Seconds applied to commands on every provider except MySQL, and to ODBC commands. The
		/// default is 30; script processing and cleanup raise it temporarily.
		/// </summary>
		public int CommandTimeout
		{
			get { return m_iCommandTimeout; }
			set { m_iCommandTimeout = value; }
		}

		private int m_iCommandTimeout = 30;
		public string ConnectionString
		{
			get
			{
				return m_sConnectionString;
			}
		}

		public string ConnectionStringDornenoAdminIni
		{
			get
			{
				return m_sConnectionStringDornenoAdminIni;
			}
		}

		public const string ALLOWED_WILD_CARDS = "*|%";

		public string SqlWildcard
		{
			get
			{
				return "%";
			}
		}

		/// <summary>
		/// ODBC returns an empty string instead of the column; providers outside the listed ones
		/// get the column padded with spaces.
		/// </summary>
		public virtual string IsNull(string sColumn, object oReplaceValue, bool bStringColumn)
		{
			string result = string.Empty;
			string sReplacement = string.Empty;
			switch (DbType)
			{
				case DbProvider.MySql:
				case DbProvider.MsSql:
				case DbProvider.Oracle:
					result = m_dbInternalConnObject.IsNull(sColumn, oReplaceValue, bStringColumn);
					break;
				case DbProvider.ODBC:
					break;
				default:
					result = " " + sColumn + " ";
					break;
			}
			return result;
		}
		#endregion

		#region IMiscSQLFunctionality
		/// <summary>
		/// Strips the time part in the vendor's syntax; other providers get the column as it is.
		/// Example: DOC_DATE on SQL Server becomes CAST(DOC_DATE AS DATE).
		/// </summary>
		public string DatePart(string sDateColumn)
		{
			string formatString = "{0}";
			switch(DbType)
			{
				case DbProvider.Oracle:
					formatString = "TRUNC({0})";
					break;
				case DbProvider.MsSql:
					formatString = "CAST({0} AS DATE)";
					break;
				case DbProvider.MySql:
					formatString = "DATE({0})";
					break;
			}
			return String.Format(formatString, sDateColumn);
		}

	    /// <summary>
	    /// Expression for the day difference, new date minus old. Unless bUseTime is set, both
	    /// sides are first reduced to dates by DatePart. Example on SQL Server: DateDiff('A', 'B')
	    /// gives DATEDIFF(DAY, CAST(B AS DATE), CAST(A AS DATE)). Oracle subtracts directly, which
	    /// gives fractional days when times are kept; other providers get empty text.
	    /// </summary>
	    public string DateDiff(string sNewDate, string sOldDate, bool bUseTime = false)
		{
			string sReturn = string.Empty;
			switch(DbType)
			{
				case DbProvider.Oracle:
					sReturn = "{0} - {1}";
					break;
				case DbProvider.MsSql:
					sReturn = "DATEDIFF(DAY, {1}, {0})";
					break;
				case DbProvider.MySql:
					sReturn = "DATEDIFF({0}, {1})";
					break;
			}

		    if (!bUseTime)
		    {
                sNewDate = DatePart(sNewDate);
                sOldDate = DatePart(sOldDate);
            }

			return String.Format(sReturn, new string[]{sNewDate, sOldDate});
		}

		/// <summary>
		/// The vendor's current date-time function; empty for other providers.
		/// </summary>
		public string DateTimeNow
		{
			get
			{
				string sReturn = string.Empty;
				switch(DbType)
				{
					case DbProvider.Oracle:
						sReturn = "SYSDATE";
						break;
					case DbProvider.MsSql:
						sReturn = "GETDATE()";
						break;
					case DbProvider.MySql:
						sReturn = "NOW()";
						break;
				}
				return sReturn;
			}
		}

		#endregion

		/// <summary>
		/// Applied to ODBC data adapter fills. GetDataColumnFromSchema switches it to AddWithKey
		/// while it loads the schema.
		/// </summary>
		public System.Data.MissingSchemaAction MissingSchemaAction
		{
			get
			{
				return m_msaAction;
			}
			set
			{
				m_msaAction = value;
			}
		}

		private MissingSchemaAction m_msaAction = MissingSchemaAction.Add;

		/// <summary>
		/// Name of database (when used in configuration)
		/// </summary>
		private string m_sDatabaseName = "";
		/// <summary>
		/// Setting the name clears the ORM cache prefix, so GetDbSessionCacheKey computes it again.
		/// </summary>
		public string DatabaseName
		{
			get
			{
				return m_sDatabaseName;
			}
			set
			{
				m_sDatabaseName = value;
				m_sCurrentDbContextCachePrefix = null;
			}
		}
			
		/// <summary>
		/// Name of database server (when used in configuration)
		/// </summary>
		private string m_sDatabaseServer = "";
		public string DatabaseServer
		{
			get
			{
				return m_sDatabaseServer;
			}
			set
			{
				m_sDatabaseServer = value;
			}
		}

		/// <summary>
		/// Username used to login to the database server (when used in configuration)
		/// </summary>
		private string m_sDatabaseUser = "";
		/// <summary>
		/// Never returns null: a null value is replaced by empty text on read.
		/// </summary>
		public string	DatabaseUser
		{
			get
			{
				if(m_sDatabaseUser == null)
					m_sDatabaseUser = string.Empty;

				return m_sDatabaseUser;
			}
			set
			{
				m_sDatabaseUser = value;
			}
		}

		public bool SupportsSubSelects
		{
			get
			{
				return m_dbInternalConnObject != null ? m_dbInternalConnObject.SupportsSubSelects : false;
			}
		}

		/// <summary>
		/// Temporary fallback flag to using the less stable Oracle .NET Driver for connecting to Oracle databases
		/// </summary>
		public static bool UseOracleDataAccess
		{
			get
			{
				return m_bUseOracleDA;
			}
			set
			{
				m_bUseOracleDA = value;
			}
		}

		#region Mysql specific
		public string SqlBit(string sFieldName, int iBit)
		{
			return SqlBit(sFieldName, iBit, false);
		}
		/// <summary>
		/// Delegates bit tests to the vendor object. Other providers, a missing vendor object or an
		/// error give empty text.
		/// </summary>
		public string SqlBit(string sFieldName, int iBit, bool bInvert)
		{
			string sRet = string.Empty;
			try
			{
				switch(DbType)
				{
					case DbProvider.MySql:
					case DbProvider.MsSql:
					case DbProvider.Oracle:
						if(m_dbInternalConnObject != null)
							sRet = m_dbInternalConnObject.SqlBit(sFieldName, iBit, bInvert);
						break;
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}
			return sRet;
		}
		#endregion

		#region ISQLFunctions 

		/// <summary>
		/// Probes the database under a timed lock, after resetting the cached result, and tracks
		/// transitions between up and down. A successful probe on a server where the background
		/// task is valid returns true; after an outage it also clears the in-memory and static
		/// caches and removes the ORM session. Any other outcome returns false, including a
		/// successful probe on a server where the task is not valid. Only the first such false
		/// after being up marks the connection down, switches off exception logging, clears the
		/// pool when no error message exists, and sleeps 500 to 2499 ms.
		/// </summary>
		public bool ValidConnection()
		{
			bool bLogExceptionStackTrace = true;
			try
			{
			    // Prevent annoying exception stacktraces in trace file
			    if (m_App != null && m_App.dtl != null)
			    {
			        bLogExceptionStackTrace = m_App.dtl.LogExceptionStackTrace;
			        m_App.dtl.LogExceptionStackTrace = false;
			    }

			    bool bDatabaseConnectionError = false;
				using (TimedLock.Lock(m_objLockObject))
				{
					m_iConnectionError = -1;
					bDatabaseConnectionError = DatabaseConnectionError;
				}
				
				if (!bDatabaseConnectionError && 
					m_App != null && m_App.BackgroundTaskValidForThisServer())
				{
					if(m_bConnectionDown == true)
					{
						//If connectionproblems were occuring, restore connection and clear cache
						m_bConnectionDown = false;
						if(m_App != null)
						{
							m_App.Cache.InMemoryCache.Clear();
							m_App.Cache.StaticCache.Clear();
							RemoveSession();
							System.Diagnostics.Trace.WriteLine("Database connection restored");
							if (m_App.dtl != null)
							    m_App.dtl.LogExceptions = true;
						}
					}

                    if (m_App != null && m_App.dtl != null)
                        m_App.dtl.LogExceptionStackTrace = bLogExceptionStackTrace;
					
					return true;
				}
				if(!m_bConnectionDown)
				{
					m_bConnectionDown = true;

					if (m_App != null)
					{
						if (m_App.dtl != null)
						    m_App.dtl.LogExceptions = false;

						// Is this a sqlserver "General Network error"? if so we want to to create more connections
						if (string.IsNullOrWhiteSpace(DatabaseConnectionErrorMessage))
						{
							System.Diagnostics.Trace.WriteLine("Database connection lost, but no error message found. Clearing connection pool");
							m_dbInternalConnObject.ClearPool(Connection);
							RemoveSession();
						}
						else
							System.Diagnostics.Trace.WriteLine("Database down: " + DatabaseConnectionErrorMessage);
					}

					// Sleep on first error because connection could be closed for a reason, 
					// i.e. a periodic restart of miscrosoft sql server, and sometimes creating a new connection pools up creates problems.
					Thread.Sleep(500 + new Random().Next(2000));
				}

				return false;
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}
			return false;
		}

		/// <summary>
		/// Static shortcut; appl.DataConn must already be set.
		/// </summary>
		public static bool ValidConnection(App appl)
		{
			// Verify if there is a valid database connection
			return appl.DataConn.ValidConnection();
		}

		public bool ConnectionProblem
		{
			get
			{
				return m_bConnectionProblem;
			}
		}

		/// <summary>
		/// Tries to update all affected tables using the given SQL-statement including all where-conditions. If this fails the writing is done in the
		/// old style using updatestatements
		/// </summary>
		/// <param name="sUpdTable">Target update table</param>
		/// <param name="sViewTables">FROM part of the select statement</param>
		/// <param name="sSetPart">The part that is  between SET and WHERE in the updatestatement</param>
		/// <param name="sWherePart"></param>
		/// <param name="sUpdFlds">Fields that must be updated</param>
		/// <param name="sSelFlds">Fields that must be selected for each view</param>
		/// <param name="sAdoTbl">Main updatetable (base table)</param>
		/// <param name="sAdoKey">Main updatefield (base key)</param>
		/// <param name="sOraHint">Hint for Oracle</param>
		public void UpdateSqlView(string sUpdTable, string sViewTables, string sSetPart, string sWherePart, string sUpdFlds, string sSelFlds, string sAdoTbl, string sAdoKey, string sOraHint, bool bExecOneByOne)
		{
			// Only providers other than Oracle and SQL Server, with bExecOneByOne false, run
			// anything here; every other call returns without executing SQL. The first attempt is
			// a multi-table UPDATE over the view tables.
			string sSql;

			DataSet ds = new DataSet();

			if(!bExecOneByOne && DbType != DbProvider.Oracle && DbType != DbProvider.MsSql)
			{
				sSql = "UPDATE " + sViewTables + " " + sSetPart + " " + sWherePart;
			
				try
				{
					// first try the update including all views with SQL-update statement		
					SqlExec(sSql);

				}
				catch
				{ 
					// try to update the main updatetable (base) only (fastest way of updating)
					try
					{
						// Second form: updates only the base table, with the view tables in a FROM
						// clause.
						sSql = "UPDATE " + sUpdTable + " " + sSetPart + " FROM " + sViewTables + " " + sWherePart;
						SqlExec(sSql);

					}
					catch
					{
						// Last form: counts the matching rows, reads sSelFlds for each, and issues
						// one UPDATE per row against sAdoTbl.
						sSql="SELECT ";
						
						// Set the Oraclehint if this DBMS is Oracle
						if(DbType == DbProvider.Oracle)
						{						
							if(sOraHint.Length==0)
							{
								sOraHint="INDEX(A) INDEX(B) INDEX(C)";
							}
							sSql+="/*+ " + sOraHint +" */ ";
						}				

						string sGetCount = sSql + " COUNT(*) FROM " + sViewTables + " " + sWherePart;							
						
						// The '0' prefix makes an empty result convert to 0: '' becomes '0' and
						// '12' becomes '012', that is 12.
						if (Convert.ToInt32("0" + SqlFirstString(sGetCount)) > 0)
						{
							// how many records are there? (or external connections by other programs)
							int iCurNum = 1;	// lowest possible value

							// else just update the old way
							sSql+=sSelFlds + " FROM " + sViewTables + " " + sWherePart;

							// get all records
							SqlQuery(sSql, ds, "ITEM");

							sSql="";

							if(ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
							{	
								// for each record
								foreach (DataRow dr in ds.Tables[0].Rows)
								{
									StringBuilder sbSqlTmp = new StringBuilder();
									foreach(DataColumn dc in ds.Tables[0].Columns)
									{
										sbSqlTmp.Append(dc.ColumnName.ToUpper().Trim());
										sbSqlTmp.Append("=");
										sbSqlTmp.Append(SqlEncode(dr[dc]));
									}

									if (sbSqlTmp.Length > 0)
									{
										// update field(s)
										sSql = "UPDATE " + sAdoTbl + " SET " + sbSqlTmp.ToString() + " WHERE " 
											+ sAdoKey +"-" +SqlEncode(DornenoGlobal.ConvertNullAndTrim(dr[sAdoKey]));

										SqlExec(sSql);
									}
									iCurNum++;
								}	// next record
							}
						}	// any records present?
					}
				}

			}
		}

		/// <summary>
		/// Check if the underlying database supports full text indexing.
		/// If this method returns false, ignore other methods concerning full text indexing, FindBestIndexHint and GetFulltextQuery.
		/// </summary>
		public bool FullTextEnabled
		{
			// Tri-state: -1 unknown, 0 off, 1 on. While the value is unknown, the three native
			// vendors are asked on every call and the answer is not stored; other providers store
			// 0. The setter fixes the value, and ResetFullTextEnabled returns it to unknown.
			get	
			{
				if (m_iFullTextEnabled == -1)
				{
					try
					{
						switch(DbType)
						{
							case DbProvider.Oracle:
							case DbProvider.MsSql:
							case DbProvider.MySql:
								return m_dbInternalConnObject != null ? m_dbInternalConnObject.FullTextEnabled : false;
							default:
								m_iFullTextEnabled = 0;
								break;
						}
					}
					catch (System.Exception ce)
					{ 
						System.Diagnostics.Trace.WriteLine(ce);
					}
				}
				return m_iFullTextEnabled == 1;
			}
			set	
			{
				m_iFullTextEnabled = value ? 1 : 0;
			}
		}
		private int m_iFullTextEnabled=-1;

		/// <summary>
		/// Resets FullTextEnabled to evaluate indexes next time it is called.
		/// </summary>
		public void ResetFullTextEnabled()
		{
			m_iFullTextEnabled = -1;
		}

		/// <summary>
		/// Retrieves the used connection object
		/// </summary>
		public IDbConnection Connection
		{
			// A connection from the vendor object, or null when there is none (ODBC). Statement
			// methods dispose what they get, so each use reads this property again.
			get
			{
				if(m_dbInternalConnObject != null)
					return m_dbInternalConnObject.Connection;

				return null;
			}
		}
		#endregion

		#region TableCreation
		/// <summary>
		/// Create tables that do not already exist.
		/// </summary>
		/// <param name="tables">The tables to create.</param>
		/// <param name="cleanDB">This parameter is ignored.</param>
		/// <returns>true when all tables have been created successfully (or if tables did already exist).</returns>
		public bool CreateTable(ITableInfo[] tables, bool cleanDB)
		{
			// Creates each named table that TableExists doesn't find, then its related objects
			// through CreateTriggerQuery. The flag is overwritten for every table created, so the
			// result reflects the last table created, or true when none needed creating. On SQL
			// Server and OleDb the flag is confirmed by checking existence again. The elements
			// must be TableInfo, since the foreach casts them.
			bool bTableExist = false;

			string sCreate = string.Empty;

			try
			{
				bTableExist = true;
                foreach (TableInfo tableInfo in tables)
                {
                    if (tableInfo.TableName.Length > 0 && !TableExists(tableInfo.TableName))
                    {
                        sCreate = tableInfo.ToQuery();
                        if (sCreate.Length > 0)
                        {
                            bTableExist = !(SqlExec(sCreate) == -1); // Succeeded

                            if (DbType == DbProvider.MsSql || DbType == DbProvider.OleDb)
                                bTableExist = TableExists(tableInfo.TableName);

                            if (bTableExist) // Create any additional database objects related to this table
                                tableInfo.CreateTriggerQuery(this);
                        }
                    }
                }
            }
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}

			return bTableExist;
		}
		/// <summary>
		/// Native vendors and OleDb ask the vendor object. Other providers build no query and get
		/// true. Errors give false.
		/// </summary>
		public virtual bool TableExists(string sTableName)
		{
			bool bRet=true;
			string sSql=string.Empty;			
			try
			{
				switch (DbType)
				{
					case DbProvider.MySql:
					case DbProvider.Oracle:
					case DbProvider.MsSql:
					case DbProvider.OleDb:
						return m_dbInternalConnObject.TableExists(sTableName);						
					default:
						if(sSql.Length>0)
							bRet = SqlFirstRow(sSql)!=null;
						break;
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
				bRet = false;
			}
			return bRet;
		}

		/// <summary>
		/// Looks up an ITEM column in a schema loaded once through the GaltaNia container for ROOT,
		/// with MissingSchemaAction set to AddWithKey during the load. SEQUENCE maps to
		/// IT_SEQUENCE. Returns null when the column is unknown or loading fails.
		/// </summary>
		public DataColumn GetDataColumnFromSchema(string sItemColumnName)
		{
			try
			{
				if(m_dtItemSchema == null)
				{
					MissingSchemaAction oldSetting = MissingSchemaAction;	
					MissingSchemaAction = MissingSchemaAction.AddWithKey;
					GaltaNia.GaltaNiaContainer ItemContHelper = new GaltaNia.GaltaNiaContainer("ROOT", m_App);
					m_dtItemSchema = ((GaltaNia.GaltaNia)ItemContHelper).ItemDataRow.Table;
					MissingSchemaAction = oldSetting;
				}
				// Get column from global datatable
				if(m_dtItemSchema != null)
				{
					if(string.Compare(sItemColumnName, "SEQUENCE") == 0)
						sItemColumnName = "IT_SEQUENCE";

					int iIndex = m_dtItemSchema.Columns.IndexOf(sItemColumnName);
					if(iIndex >= 0)
						return m_dtItemSchema.Columns[iIndex];
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.Write(ce);
			}
			return null;
		}

		#endregion
 
		#region Fulltext WITH CHANGE_TRACKING_AUTO
 
		/// <summary>
		/// When running with large volume the use of Change_Tracking_Auto can slow updated the ITEM table data considerable. For example, 
		/// creating 1000 new items may take 7 minutes instead of 7 seconds.
		/// Disable is calls should always be followed by EnableFullTextChangeTracking() 
		/// </summary>
		/// <returns>True on success</returns>
		public bool DisableFullTextChangeTracking()
		{
			// Acts only on SQL Server, when tracking is believed on and full text is enabled. It
			// stops change tracking on the ITEM table of its owner, records it as off and returns
			// true. Callers use the result to decide whether to call EnableFullTextChangeTracking
			// afterwards, as ProcessSqlStream and UpgradeDbVersion do.
			try
			{
				if( m_dbProvider == DbProvider.MsSql 
					&& m_bSqlServerFTChangeTrackingEnabled 
					&& FullTextEnabled)
				{
					string sDbo = GetSqlServerDbOwner();
					if(sDbo.Length>0)
					{
						SqlExec("exec sp_fulltext_table N'["+sDbo+"].[ITEM]', 'stop_change_tracking'");
						m_bSqlServerFTChangeTrackingEnabled = false;

						return true;
					}
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}
			return false;
		}

		/// <summary>
		/// Counterpart of DisableFullTextChangeTracking: restarts change tracking only when it is
		/// recorded as off in m_bSqlServerFTChangeTrackingEnabled.
		/// </summary>
		public void EnableFullTextChangeTracking()
		{
			try
			{
				if( m_dbProvider == DbProvider.MsSql 
					&& !m_bSqlServerFTChangeTrackingEnabled 
					&& FullTextEnabled)
				{
					string sDbo = GetSqlServerDbOwner();
					if(sDbo.Length>0)
					{
						SqlExec("exec sp_fulltext_table N'["+sDbo+"].[ITEM]', 'start_change_tracking'");
						m_bSqlServerFTChangeTrackingEnabled = true;
					}
				}
			}

			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}
		}

		/// <summary>
		/// Owner of the ITEM table from sysobjects, or 'dbo' when none is found. Other providers
		/// and errors give empty text, which makes both tracking methods do nothing.
		/// </summary>
		private string GetSqlServerDbOwner()
		{
			try
			{
				if(m_dbProvider == DbProvider.MsSql)
				{
					string sSql = "SELECT USER_NAME(O.UID) FROM DBO.SYSOBJECTS O " +
						"WHERE OBJECTPROPERTY(O.ID, N'ISTABLE') = 1 " +
						"AND O.NAME = 'ITEM'";
					string sDbo = SqlFirstString(sSql); 
					if(sDbo.Length == 0)
						sDbo = "dbo";

					return sDbo;
				}
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}
			return "";
		}
		
 
		#endregion 

		/// <summary>
		/// Starts as true, meaning tracking is taken to be on until this object stops it.
		/// </summary>
		private bool m_bSqlServerFTChangeTrackingEnabled = true;

		#region Undo-transaction methods
		/// <summary>
		/// Starts collecting undo SQL. Returns false, and leaves the existing collection intact,
		/// when one is already in progress.
		/// </summary>
		public bool StartUndoTransaction()
		{
			bool bRet = false;
			if(m_stUndoStack == null)
			{
				m_stUndoStack = new Stack();
				bRet = true;
			}
			return bRet;
		}

		/// <summary>
		/// Writes the collected SQL to the file, replacing any existing file, and ends the
		/// transaction. Nothing is written when no transaction is in progress.
		/// </summary>
		public void EndUndoTransaction(string sFileName)
		{
			StringBuilder sb = GetUndoSqlsFromStack();
			if(sb != null)
			{
				if(File.Exists(sFileName))
					File.Delete(sFileName);
				using (StreamWriter sw = new StreamWriter(File.OpenWrite(sFileName)))
				{
					sw.Write(sb.ToString());
					sw.Flush();
				}

				m_stUndoStack = null;
			}
		}

		public StringBuilder EndUndoTransaction()
		{
			StringBuilder sb = GetUndoSqlsFromStack();
			if(sb != null)
			{
				m_stUndoStack.Clear();
				m_stUndoStack = null;
			}
			return sb;
		}

		/// <summary>
		/// Adds a statement while a transaction is in progress and terminates it with ';'. Because
		/// this is a stack, the last statement added is written first, in reverse order of the
		/// changes being undone.
		/// </summary>
		public void AppendUndoTransaction(string sSQL)
		{
			if(UndoTransactionInProgress && sSQL != null)
			{
				if(!sSQL.Trim().EndsWith(";"))
					sSQL += ";";
				m_stUndoStack.Push(sSQL);
			}
		}

		/// <summary>
		/// Appends the collected SQL to the file and empties the stack, but keeps the transaction
		/// open.
		/// </summary>
		public void FlushUndoTransaction(string sFileName)
		{
			try
			{
				StringBuilder sb = GetUndoSqlsFromStack();
				if(sb != null)
				{
					using (StreamWriter sw = new StreamWriter(sFileName, true))
					{
						sw.Write(sb.ToString());
						sw.Flush();
					}
				}
				m_stUndoStack.Clear();
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}
		}

		/// <summary>
		/// Joins the stack into text, one statement per line, most recent first. On Oracle a final
		/// COMMIT is added when anything was written. Returns null when no transaction is in
		/// progress. The initial capacity assumes about 150 characters per statement.
		/// </summary>
		private StringBuilder GetUndoSqlsFromStack()
		{
			try
			{
				if(UndoTransactionInProgress)
				{
					StringBuilder sb = new StringBuilder((m_stUndoStack.Count+1) * 150);
					foreach(string s in m_stUndoStack)
					{
						sb.Append(s);
						sb.Append(Environment.NewLine);
					}
					if(m_dbProvider == DbProvider.Oracle && sb.Length > 0)
					{
						sb.Append("COMMIT;");
						sb.Append(Environment.NewLine);
					}
					return sb;
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}
			return null;
		}

		public bool UndoTransactionInProgress
		{
			get { return m_stUndoStack != null; }
		}
		#endregion

		/// <summary>
		/// Tests for an ITEM column by selecting it for the key 'DUMMY', which matches no row; the
		/// empty result still carries the column schema. An unknown column makes the query fail,
		/// SqlQuery swallows the error, the DataSet stays without tables and the method returns
		/// false.
		/// </summary>
		public bool ItemColumnExists(string sColumnName)
		{
			try
			{
				DataSet ds = new DataSet();
				string sSql = "SELECT " + DornenoGlobal.GetSafeSqlSymbolList(sColumnName) + " FROM ITEM WHERE ITEM_KEY ='DUMMY'";
				SqlQuery(sSql, ds, "ITEM");
				if(ds != null && ds.Tables.Count > 0)
				{
					return ds.Tables[0].Columns.Count > 0;
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.Write(ce);
			}

			return false;
		}

		/// <summary>
		/// Defaults to true. When false, PostProcessSqlStatement sleeps m_iSleeptime after a
		/// statement that found no connection.
		/// </summary>
		private bool m_bTimeCritical = true;
		public bool TimeCriticalProcess
		{
			get
			{ 
				return m_bTimeCritical; 
			}
			set	
			{
				m_bTimeCritical = value;
			}
		}

		private int m_iSleeptime = 500;
		public bool TimeoutOccurred
		{
			get { return m_bTimeOut; }
		}
		
		/// <summary>
		/// Name of the application name (tracing, sqlprofiler).
		/// </summary>
        private string m_sApplicationName = string.Empty;
        /// <summary>
        /// Application Name for SQL Server connection strings, computed once. It is 'Dorneno-' plus
        /// the entry assembly name, or plus the process name when there is no entry assembly. Under
        /// the w3wp worker process, the base and request URLs select ADMIN.NET, Connect,
        /// DornenoDirect or the AppId, and an empty base URL gives plain 'Dorneno'. The result is
        /// capped at 128 characters. Example: entry assembly Worker gives 'Dorneno-Worker'.
        /// </summary>
        private string ApplicationName
		{
			get
			{
				try
				{
					if(m_sApplicationName.Length == 0)
					{
						string sApp = m_App != null ? m_App.AppId : "NoAppId";
						bool bStartWithDorneno = true;
						Assembly entryAssembly = Assembly.GetEntryAssembly();
						if(entryAssembly != null)
						{
							sApp = entryAssembly.GetName().Name;
						}
						else
						{
							Process curProc = Process.GetCurrentProcess();
							if(curProc != null)
								sApp = curProc.ProcessName;
						}
						if(string.Compare(sApp, "w3wp", true) == 0)
						{
							string sBaseURL = m_App.Config.BaseUrl.ToLower(); 
							if(sBaseURL.IndexOf("/admin") >= 0)
							{
								sApp = "ADMIN.NET";
							}
							else
							{
								string sRequestURL = m_App.Config.RequestUrl.ToLower(); 
								
								if(sRequestURL.IndexOf("/connect/") >= 0)
								{
									sApp = "Connect";
								}
								else if(sRequestURL.IndexOf("/dornenodirect/dornenodirect.asmx") >= 0)
								{
									sApp = "DornenoDirect";
								}
								else if(sBaseURL.Length == 0)
								{
									bStartWithDorneno = false;
								}
								else
								{
									sApp = m_App.AppId;
								}
							}
						}

						if(bStartWithDorneno)
							m_sApplicationName = "Dorneno-" + sApp;
						else
							m_sApplicationName = "Dorneno";

						if(m_sApplicationName.Length > 128)
							m_sApplicationName = m_sApplicationName.Substring(0, 128);
					}
				}
				catch (System.Exception ce)
				{ 
					Trace.WriteLine(ce);
				}

				return m_sApplicationName;
			}
		}

		/// <summary>
		/// Runs the query with the index hint and returns the named table, or null for blank SQL, a
		/// missing table or an error.
		/// </summary>
		public virtual DataTable GetDataTable(string sSql, Index diIndex, string sTableName)
		{
			DataTable dtReturn = null;
			try
			{
				DataSet ds = new DataSet();
				if(sSql.Trim().Length > 0)
				{
					SqlQuery(sSql, ds, sTableName, diIndex);
					if(ds.Tables.Count > 0 && ds.Tables[sTableName] != null)
					{
						dtReturn = ds.Tables[sTableName];
					}
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}

			return dtReturn;
		}

		public bool ItemRelColumnExists(string sColumnName)
		{
			return ColumnExists(sColumnName, "ITEMREL", "ITEMREL_KEY");
		}

		/// <summary>
		/// Same schema probe as ItemColumnExists, for any table, using its key column with the
		/// value 'DUMMY'. The answer is cached in the application's in-memory cache under
		/// 'ColumnExists.table.column'. A failed probe returns false and is not cached.
		/// </summary>
		public bool ColumnExists(string sColumnName, string sTableName, string sPrimaryKeyColumnName)
		{
		    try
		    {
		        string sCacheKey = "ColumnExists." + sTableName + "." + sColumnName;
                object cacheObj = m_App != null ? m_App.Cache.InMemoryCache[sCacheKey] : null;
		        if (cacheObj != null)
		            return DornenoGlobal.ConvertNullToBool(cacheObj);

		        DataSet ds = new DataSet();
		        string sSql = "SELECT " + DornenoGlobal.GetSafeSqlSymbolList(sColumnName) + " FROM " + DornenoGlobal.GetSafeSqlSymbolList(sTableName)
		            + " WHERE " + DornenoGlobal.GetSafeSqlSymbolList(sPrimaryKeyColumnName) + " ='DUMMY'";
		        SqlQuery(sSql, ds, "TEST");
		        if (ds != null && ds.Tables.Count > 0)
		        {
		            bool bColumnExists = ds.Tables[0].Columns.Count > 0;
		            if (m_App != null)
		                m_App.Cache.InMemoryCache[sCacheKey] = bColumnExists;
		            return bColumnExists;
		        }
		    }
		    catch (System.Exception ce)
		    {
		        Trace.Write(ce);
		    }

		    return false;
        }

        /// <summary>
        /// Process-wide column size cache keyed 'TABLE.COLUMN' in upper case, without the database
        /// name, so all instances share it. Failed lookups store -1 and are not retried.
        /// </summary>
        static readonly ConcurrentDictionary<string, int> m_cdColumnSizesInDatabase = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Set once ReadAllItemColumnSizes has run for ITEM.
        /// </summary>
        static bool m_bColumnSizesInDatabaseInitialized = false;
        /// <summary>
        /// Returns a column's defined size, or -1 when unknown. ITEM columns come from the
        /// preloaded cache, with SEQUENCE mapped to IT_SEQUENCE; other tables query the vendor
        /// catalog once per column. OleDb reads the schema collection and returns without caching.
        /// On SQL Server the syscolumns length is returned as stored.
        /// </summary>
        public int GetColumnSizeInDatabase(string sTableName, string sColumnName)
		{
			int iSqlFirstNum = -1;
			try
			{
				// In order to avoid having a memory leak, even if the column check returns an exception, we are saving the key 
				// using a -1 in this case so next time it won't retry the sql column select. 
				// That will reduce the instances of notfinalized db connections, see Task 47935

				if(string.Compare(sTableName, "ITEM", true) == 0)
				{
					if(string.Compare(sColumnName, "SEQUENCE", true) == 0)
						sColumnName = "IT_SEQUENCE";

					if (!m_bColumnSizesInDatabaseInitialized)
						ReadAllItemColumnSizes();
				}

				string sKey = (sTableName + "." + sColumnName).ToUpper();				
				if (m_cdColumnSizesInDatabase.TryGetValue(sKey, out iSqlFirstNum))
					return iSqlFirstNum;

				string sSql = string.Empty;
				iSqlFirstNum = -1;
				switch(DbType)
				{
					case DbProvider.OleDb:
					using (IDbConnection dbc = Connection)
					{
						dbc.Open();
						DataTable dtSchema = ((OleDbConnection) dbc).GetSchema ("COLUMNS");
						DataRow[] adrReturned = dtSchema.Select("COLUMN_NAME = " + SqlEncode(sColumnName) + "AND TABLE_NAME = " + SqlEncode(sTableName));
						if(adrReturned != null && adrReturned.Length > 0)
						{
							iSqlFirstNum = DornenoGlobal.ConvertNullToInt32(adrReturned[0]["CHARACTER_MAXIMUM_LENGTH"]);
						}
					}
					return iSqlFirstNum;
					case DbProvider.MySql:
						sSql = "SELECT CHARACTER_MAXIMUM_LENGTH AS COLUMNLENGTH "
							+ "FROM INFORMATION_SCHEMA.COLUMNS " 
							+ " WHERE TABLE_NAME = " + SqlEncode(sTableName) + " AND TABLE_SCHEMA = " + SqlEncode(DatabaseName)
							+ " AND COLUMN_NAME = " + SqlEncode(sColumnName);
						break;
					case DbProvider.Oracle:
						string sCharOrDataLength = "CHAR_LENGTH AS COLUMNLENGTH";
						// A count above 0 means CHAR_USED is NULL for the column, so its
						// DATA_LENGTH is used instead of CHAR_LENGTH.
						if(DornenoGlobal.ConvertNullToBool(SqlFirstNum("SELECT COUNT(COLUMN_NAME) AS USEDATALENGTH FROM USER_TAB_COLS WHERE TABLE_NAME = " 
							+ SqlEncode(sTableName) + " AND COLUMN_NAME = " + SqlEncode(sColumnName) + " AND CHAR_USED IS NULL")))
						{
							sCharOrDataLength = "DATA_LENGTH AS COLUMNLENGTH";
						}
						sSql = "SELECT " + sCharOrDataLength
							+ " FROM USER_TAB_COLS WHERE TABLE_NAME = " + SqlEncode(sTableName)
							+ " AND COLUMN_NAME = " + SqlEncode(sColumnName);
						break;
					case DbProvider.MsSql:
						sSql = "SELECT SYSCOLUMNS.LENGTH AS COLUMNLENGTH "
							+ "FROM SYSOBJECTS, SYSCOLUMNS "
							+ "WHERE SYSOBJECTS.ID = SYSCOLUMNS.ID "  
							+ "AND (SYSOBJECTS.XTYPE = 'U') " 
							+ "AND SYSOBJECTS.NAME = " + SqlEncode(sTableName)
							+ " AND SYSCOLUMNS.NAME = " + SqlEncode(sColumnName);
						break;
				}

				if(sSql.Length > 0)
				{
					iSqlFirstNum = SqlFirstNum(sSql);
				}

                m_cdColumnSizesInDatabase.TryAdd(sKey, iSqlFirstNum);

            }
			catch(System.Exception ce)
			{
				Trace.Write(ce);
			}
			return iSqlFirstNum;
		}

        /// <summary>
        /// Loads the sizes of all ITEM columns in one query. Numeric fields use precision minus
        /// scale, that is, their integer digits; other fields use their length. On Oracle, text
        /// columns use CHAR_LENGTH. The initialised flag is set whether or not any rows were found.
        /// </summary>
        private void ReadAllItemColumnSizes()
        {
            string sSql = string.Empty;
            switch (DbType)
            {
                case DbProvider.MySql:
                    sSql = "SELECT COLUMN_NAME AS COLNAME, CHARACTER_MAXIMUM_LENGTH AS COLUMNLENGTH, NUMERIC_PRECISION - NUMERIC_SCALE AS NUMDIGITS "
                            + "FROM INFORMATION_SCHEMA.COLUMNS "
                            + " WHERE TABLE_NAME='ITEM' AND TABLE_SCHEMA=" + SqlEncode(DatabaseName);
                    break;
                case DbProvider.Oracle:
                    sSql = "SELECT COLUMN_NAME AS COLNAME, DATA_LENGTH AS COLUMNLENGTH, DATA_PRECISION - DATA_SCALE AS NUMDIGITS, " +
                            " CHAR_LENGTH AS CHARLENGTH FROM ALL_TAB_COLS WHERE TABLE_NAME='ITEM' AND OWNER=" + SqlEncode(DatabaseUser);
                    break;
                case DbProvider.MsSql:
                    sSql = "SELECT SYSCOLUMNS.NAME AS COLNAME, SYSCOLUMNS.LENGTH AS COLUMNLENGTH, SYSCOLUMNS.PREC - SYSCOLUMNS.SCALE AS NUMDIGITS, "
                            + "SYSCOLUMNS.PREC FROM SYSOBJECTS, SYSCOLUMNS "
                            + "WHERE SYSOBJECTS.ID = SYSCOLUMNS.ID "
                            + "AND (SYSOBJECTS.XTYPE = 'U') "
                            + "AND SYSOBJECTS.NAME='ITEM'";
                    break;
            }

            if (sSql.Length > 0)
            {
                DataSet ds = new DataSet();
                SqlQuery(sSql, ds, "COLS");
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        string sCol = DornenoGlobal.ConvertNullAndTrim(dr[0]).ToUpper();
                        // A column is text or numeric -> different columns tell us the size.
                        var colType = App.ItemFieldType(sCol);
                        int iColSize = (colType == App.FieldType.FIELD_TYPE_NUMERIC) ?
                            DornenoGlobal.ConvertNullToInt32(dr[2]) : DornenoGlobal.ConvertNullToInt32(dr[1]);
                        // Mssql reports double of actual size in bytes
                        if (DbType == DbProvider.MsSql)
                        {
                            int iActualSize = DornenoGlobal.ConvertNullToInt32(dr[3]);
                            // SQL Server reports Unicode lengths in bytes. Example: an
                            // NVARCHAR(50) column has LENGTH 100 and PREC 50, so its size becomes
                            // 50.
                            if (iActualSize > 0 && iActualSize == iColSize >> 1)
                                iColSize = iActualSize;
                        }
                        // Pre-Oracle10 the ConvertNullToInt32(dr[1]) may returns size in bytes
                        if (DbType == DbProvider.Oracle && colType == App.FieldType.FIELD_TYPE_TEXT)
                        {
                            iColSize = DornenoGlobal.ConvertNullToInt32(dr["CHARLENGTH"]);
                        }
                        m_cdColumnSizesInDatabase.TryAdd("ITEM." + sCol, iColSize);
                    }
                }
                ds.Dispose();
            }

            m_bColumnSizesInDatabaseInitialized = true;
        }

		/// <summary>
		/// Delegates to the vendor object. Without one, or on an error, it returns false with an
		/// empty index name.
		/// </summary>
		public bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex)
		{
			bool bRet = false;
			sDornenoUserPrimaryIndex = string.Empty;
			try
			{
			    if (m_dbInternalConnObject != null)
					return m_dbInternalConnObject.DornenoUserPrimaryKeyIsUpdated(out sDornenoUserPrimaryIndex);
			}
			catch (System.Exception ce)
			{
				Trace.Write(ce);
			}

			return bRet;
		}
		// Tells which statements are needed to update the primary key in the DORNENO_USER table.
        // Records with ITEM_KEY null are deleted first, otherwise creating the constraint fails on duplicates with null
		public string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex)
		{
			// Statements are separated by ';' plus CRLF, which DornenoUserPrimaryKeyUpdate relies
			// on to split them. Providers other than the three native ones get only the DELETE. On
			// an error the exception message is appended to the text.
			StringBuilder sbSql = new StringBuilder();

			bool bDornenoUserPrimaryIndexIsUpdated = sDornenoUserPrimaryIndex != null && sDornenoUserPrimaryIndex.Length > 0;
			
			try
			{
                sbSql.Append("DELETE FROM DORNENO_USER WHERE ITEM_KEY IS NULL;\r\n");
                switch (DbType)
				{
					case DbProvider.Oracle:
                    case DbProvider.MySql:
                    case DbProvider.MsSql:					
                        sbSql.Append(m_dbInternalConnObject.DornenoUserPrimaryKeyUpdateSqlText(sDornenoUserPrimaryIndex));
						break;
				}
			}
			catch (System.Exception ce)
			{
				Trace.Write(ce);
				sbSql.Append(ce.Message);
			}
			return sbSql.ToString();
		}

		/// <summary>
		/// Runs the statements one by one: every ';\r\n' is replaced by a \x1 separator, which is
		/// then split on. Example: 'DELETE ...;\r\nALTER ...;\r\n' gives DELETE and ALTER, plus an
		/// empty part that is skipped. A failing SqlExec returns -1 and does not stop the loop. The
		/// result is an exception message, or empty text.
		/// </summary>
		public string DornenoUserPrimaryKeyUpdate(string sDornenoUserPrimaryIndex)
		{
			string sRet = string.Empty;
			try
			{
				string sSql = DornenoUserPrimaryKeyUpdateSqlText(sDornenoUserPrimaryIndex);
				string[] aSql = (sSql.Replace(";\r\n",""+'\x1')).Split('\x1');
				foreach(string sStmt in aSql)
					if(sStmt.Trim().Length > 0)
						SqlExec(sStmt.Trim());
			}
			catch (System.Exception ce)
			{
				Trace.Write(ce);
				sRet = ce.Message;
			}

			return sRet;
		}

		/// <summary>
		/// Joins the configured SQL directory with the file name and returns the path only when the
		/// file exists there; otherwise empty.
		/// </summary>
		private string GetSqlFilePath(string sFileName)
		{
			try
			{
				if(m_App != null)
				{
					string sSqlFolder = m_App.Config.SQLDirPath;
					if(sSqlFolder.Length > 0 && sFileName.Length > 0)
					{
						string sQueryFile = string.Empty;

						sQueryFile = Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(sSqlFolder, sFileName);
						if(DornenoFSO.FileExists(sQueryFile))
							return sQueryFile;
					}
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}

			return string.Empty;
		}

		/// <summary>
		/// Resolves the name against the SQL directory first, then as a path on its own. It detects
		/// the file encoding and runs the file through ProcessSqlStream. A file that isn't found is
		/// traced and gives false.
		/// </summary>
		public bool ProcessSqlFile(string sQueryFile)
		{
			bool bSuccess = false;

			string sPath = string.Empty;
			try
			{
				sPath = GetSqlFilePath(sQueryFile);
				if (sPath.Length < 1 && File.Exists(sQueryFile))
				{
					sPath = sQueryFile;
				}
				if (sPath.Length > 0)
				{
					Encoding fileEncoding = DornenoGlobal.GetFileEncoding(sPath);

					using(FileStream fs = new FileStream(sPath,FileMode.Open,FileAccess.Read, FileShare.ReadWrite))
					using(StreamReader sr = new StreamReader(fs, fileEncoding))
					{
						bSuccess = ProcessSqlStream(sr, Path.GetFileName(sPath));
						return bSuccess;
					}
				}
				
				Trace.WriteLine("File not found :" + sPath);
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
			}

			return bSuccess;
		}

		/// <summary>
		/// Raised with the underlying stream position, in bytes, while the outermost script is
		/// read; the position moves in steps of the reader's buffer.
		/// </summary>
		public event Dorneno.DornenoApp.Item.ProgressChanged OnProcessSqlProgress;

		public bool ProcessSqlStream(StreamReader sr)
		{
			return ProcessSqlStream(sr, string.Empty);
		}

		/// <summary>
		/// Executes a script line by line. '#include name' runs another script first. A line
		/// reading 'BEGIN' starts procedure mode, which ends at a line '/'. Outside procedures,
		/// accumulated text ending in ';' forms a statement. Full-text change tracking is paused
		/// and the timeout raised; these and the parsing setting are restored in finally. Returns
		/// true when the stream was read to the end, whatever individual statements did.
		/// </summary>
		private bool ProcessSqlStream(StreamReader sr, string sSqlFileName)
		{
			int iOldTimeout = -1;
			int iOldPosition = -1;
		    bool bFulltextTrackingDisabled = false;

            bool bSuccess = false;
            bool bOriginalDisableSqlParameterParsing = m_App != null ? m_App.Config.DisableSqlParameterParsing : true;
            try
			{
			    if (sr != null)
			    {
			        bFulltextTrackingDisabled = DisableFullTextChangeTracking();

			        iOldTimeout = CommandTimeout;
			        CommandTimeout = 300; // 5 Minutes timeout

			        string sReadLine = String.Empty;
			        string sCurrentLine;

			        bool insideStringLiteral = false;
			        bool bInsideProcedure = false;
			        while ((sCurrentLine = sr.ReadLine()) != null)
			        {
			            // Progress is reported only for the top-level script, and only when the
			            // position has moved since the last event.
			            if (m_iProcessSqlRecursionDepth == 0 && OnProcessSqlProgress != null && sr.BaseStream != null)
			            {
			                int iNewPosition = (int) sr.BaseStream.Position;
			                if (iNewPosition != iOldPosition)
			                {
			                    iOldPosition = iNewPosition;
			                    OnProcessSqlProgress(iNewPosition, "ProcessSqlStream");
			                }
			            }

			            sCurrentLine = sCurrentLine.Trim();

			            int iExecuteResult = -1;
			            
			            // Special commands are recognized by the first 8 characters
			            if(sCurrentLine.Length > 7 && string.Compare(sCurrentLine.Substring(0, 8), "#include", true) == 0)
			            {				
			                // Example: '#include "2800 schema.sql"' gives 2800 schema.sql, which
			                // ProcessSqlFile resolves. The include's result is not checked by this
			                // loop.
			                string sIncludePath = sCurrentLine.Substring(8).Trim();
							
			                // With quotes   eg. #include "2800 - DocMan 4.8 conversion schema.sql
			                if (sIncludePath.StartsWith("\""))
			                    sIncludePath = sIncludePath.Substring(1);

			                if (sIncludePath.EndsWith("\""))
			                    sIncludePath = sIncludePath.Substring(0, sIncludePath.Length - 1);

			                if(sIncludePath.Length > 0)
			                {
			                    // The depth counter keeps included scripts from raising progress
			                    // events.
			                    m_iProcessSqlRecursionDepth++;
			                    ProcessSqlFile(sIncludePath.Trim());
			                    m_iProcessSqlRecursionDepth--;
			                }
			                // Clearing the pending text also drops any partial statement read
			                // before the include.
			                sCurrentLine = string.Empty;
			                sReadLine = string.Empty;
			            }

			            if (string.Compare(sCurrentLine, "BEGIN", true) == 0)
			            {
			                // Parameter parsing stays off from here until finally restores the
			                // value saved at the start; a '/' line does not restore it.
			                bInsideProcedure = true;
			                m_App.Config.DisableSqlParameterParsing = true;
			            }

			            // Indicates the end of a trigger or stored procedure
			            if (sCurrentLine == "/")
			            {
			                // A '/' line ends procedure mode and is itself dropped. The body then
			                // executes once its accumulated text ends with ';'.
			                bInsideProcedure = false;
			                sCurrentLine = String.Empty;
			            }

			            // Runs before joining so that a comment tail is removed from the line
			            // being added.
			            insideStringLiteral = InsideStringLiteral(ref sCurrentLine, insideStringLiteral);

			            // Procedure lines are joined with newlines, keeping the body's line
			            // structure; other lines are joined with a space.
			            sReadLine = (sReadLine + (bInsideProcedure ? Environment.NewLine : " ") + sCurrentLine).Trim();

			            if (!bInsideProcedure && !insideStringLiteral && sReadLine.EndsWith(";"))
			            {
			                // Example: 'UPDATE T SET A=1' followed by 'WHERE B=2;' becomes 'UPDATE
			                // T SET A=1 WHERE B=2' before the checks below.
			                sReadLine = sReadLine.Substring(0, sReadLine.Length - 1); // remove last ;

			                int iIndexOfMemo, iIndexOfSessionMemo;

			                // Memo directive 'KEY.MEMO=value', with the key at most 32 characters.
			                // The value is decoded by DecMemoVal and stored through SetItemMemo
			                // instead of being executed.
			                if ((iIndexOfMemo = sReadLine.IndexOf(".MEMO=")) > 0 && iIndexOfMemo <= 32)
			                {
			                    string sMemoResult = m_App.Item.SetItemMemo(sReadLine.Substring(0, iIndexOfMemo),
			                        DecMemoVal(sReadLine.Substring(iIndexOfMemo + ".MEMO=".Length)))
			                        ? "been set successfully" : "not been set";
			                    System.Diagnostics.Trace.WriteLine("Memo for ItemKey " +
			                                                       sReadLine.Substring(0, iIndexOfMemo) + " has " +
			                                                       sMemoResult + ".");
			                }
			                else if ((iIndexOfSessionMemo = sReadLine.IndexOf(".SESSION_MEMO=")) > 0 &&
			                         iIndexOfSessionMemo <= 64)
			                {
			                    // Session memo directive 'NAME.SESSION_MEMO=value', with the name
			                    // at most 64 characters, stored as a global memo.
			                    m_App.Config.SetGlobalMemo(sReadLine.Substring(0, iIndexOfSessionMemo),
			                        DecMemoVal(sReadLine.Substring(iIndexOfSessionMemo + ".SESSION_MEMO=".Length)));
			                    System.Diagnostics.Trace.WriteLine("Processed sessionmemo for ItemKey " +
			                                                       sReadLine.Substring(0, iIndexOfSessionMemo) + ".");
			                }
			                else if (sReadLine.ToUpper().IndexOf("DROP INDEX") > -1 
			                    || sReadLine.ToUpper().IndexOf("CREATE INDEX") > -1 )
			                {
			                    // Statements containing DROP INDEX or CREATE INDEX are traced and
			                    // not executed.
			                    System.Diagnostics.Trace.WriteLine("Invalid SQL : " + sReadLine);
			                }
			                else
			                {
			                    if (DbType == DbProvider.MsSql)
			                    {
			                        // On SQL Server, the first PRIMARY KEY in a CREATE TABLE
			                        // becomes PRIMARY KEY NONCLUSTERED unless that text is already
			                        // present. Example: '... ITEM_KEY VARCHAR(32) PRIMARY KEY)'
			                        // turns into '... PRIMARY KEY NONCLUSTERED)'.
			                        if (sReadLine.Trim().StartsWith("CREATE TABLE ", StringComparison.InvariantCultureIgnoreCase))
			                        {
			                            int iPK = sReadLine.IndexOf("PRIMARY KEY", StringComparison.InvariantCultureIgnoreCase);
			                            if (iPK > 0 && sReadLine.IndexOf("PRIMARY KEY NONCLUSTERED", StringComparison.InvariantCultureIgnoreCase) < 0)
			                                sReadLine = sReadLine.Substring(0, iPK) + "PRIMARY KEY NONCLUSTERED" + sReadLine.Substring(iPK + "PRIMARY KEY".Length);
			                        }
			                    }

			                    iExecuteResult = 0;
			                    // COMMIT statements run only on Oracle; elsewhere they are skipped
			                    // and count as 0 rows.
			                    if (!sReadLine.StartsWith("COMMIT", StringComparison.InvariantCultureIgnoreCase) || DbType == DbProvider.Oracle)
			                    {
			                        iExecuteResult = SqlExec(sReadLine);
			                    }

			                    // Failures are traced with the file name while exception tracing
			                    // is on; with profiling on, every statement is traced with its row
			                    // count.
			                    if ((TraceSqlExecExceptions && iExecuteResult < 0) || (m_App != null && m_App.Config.IsProfiling))
			                    {
			                        System.Diagnostics.Trace.WriteLine((sSqlFileName + " ").TrimStart() + "Statement: " + sReadLine + " affected " + iExecuteResult + " rows.");
			                    }
			                }
			                sReadLine = string.Empty;
			            }
			        }

			        bSuccess = true;
			    }
			}
			catch (System.Exception ce)
			{
				Trace.Write(ce);
			}
			finally
			{
				// Tracking is restarted only if this call paused it.
				if(bFulltextTrackingDisabled)
				EnableFullTextChangeTracking();

				if(iOldTimeout != -1 && CommandTimeout != iOldTimeout)
					CommandTimeout = iOldTimeout;

				m_App.Config.DisableSqlParameterParsing = bOriginalDisableSqlParameterParsing;
			}
			return bSuccess;
		}
		
        /// <summary>
        /// Walks one line and toggles the literal state at each single quote, starting from the
        /// state the previous line left. Outside a literal, two consecutive dashes cut the line
        /// just before the first dash. Example: "SELECT 1 -- note" becomes "SELECT 1 ", while in
        /// "'a--b'" the dashes sit inside the literal and stay. A doubled quote toggles twice and
        /// so keeps the state.
        /// </summary>
        private bool InsideStringLiteral(ref string sReadLine, bool bInsideStringLiteral)
        {
            int iDashCount = 0;

            for (int i = 0; i < sReadLine.Length; i++)
            {
                char c = sReadLine[i]; 

                if (c == '\'') // Skip all contents within quoted string literals
                    bInsideStringLiteral = !bInsideStringLiteral;

                if (!bInsideStringLiteral && c == '-') // Ignore anything following two dash characters (start of comment)
                {
                    iDashCount++;
                    if (iDashCount == 2)
                    {
                        sReadLine = sReadLine.Substring(0, i - 1);
                        break;
                    }
                }
                else
                {
                    iDashCount = 0;
                }
            }

            return bInsideStringLiteral;
        }

		/// <summary>
		/// Decodes the memo escapes %SC%, %CR% and %LF% into ';', CR and LF, so a memo can hold
		/// characters that would otherwise end the statement or the line. Example:
		/// 'a%SC%b%CR%%LF%c' gives 'a;b', a line break, then 'c'.
		/// </summary>
		private static string DecMemoVal(string sSource)
		{
			StringBuilder sb = new StringBuilder(sSource);
			sb.Replace("%SC%", ";");
			sb.Replace("%CR%", "\r");
			sb.Replace("%LF%", "\n");

			return sb.ToString();
		}

		/// <summary>
		/// Upgrades the schema by running every pending script from the SQL directory in version
		/// order. Scripts whose target version is not above the current one are skipped. Afterwards
		/// DORNENO_STRING is cleaned, user profile links are migrated, and GLOBAL_VAR receives the
		/// target version of the last script that succeeded. Returns -1, 0 or 1 as listed in
		/// UpgradeDbResult.
		/// </summary>
		public int UpgradeDbVersion()
		{
		    string sSchemaVersion = string.Empty;
		    using (Singleton slDbUpgrade = new Singleton(m_App, SingletonTask.DatabaseUpgrade))
		    {
		        // When the singleton can't be acquired, the call returns ALREADY_UPGRADED without
		        // checking versions.
		        if (!slDbUpgrade.Acquire(15))
		            return (int) UpgradeDbResult.ALREADY_UPGRADED;

		        try
		        {
		            string sCurrentSchemaVersion = CurrentDatabaseVersion;
		            // Versions are compared as text with String.Compare, so the order is correct
		            // only for parts of equal width.
		            if (string.Compare(sCurrentSchemaVersion, "001.014") <= 0 && ItemColumnExists("IT_SEQUENCE"))
		            {
		                // even though schemaversion indicates it can be upgraded, it was already.
		                sCurrentSchemaVersion = "001.015"; // This will skip sql upgrades up to version 001.015.
		            }

		            string sLatestSchemaVersion = TargetDatabaseVersion;
		            // A database that is already current still runs the user profile migration,
		            // which checks for itself whether work is needed.
		            if (string.Compare(sCurrentSchemaVersion, sLatestSchemaVersion) >= 0)
		            {
		                ConvertUserProfileUserValues();
		                return (int) UpgradeDbResult.ALREADY_UPGRADED;
		            }

		            m_App.Item.Status = m_App.LoadString("BACKGROUNDSERVICE_UPGRADEDB_STATUS")
		                .Replace("%1", sCurrentSchemaVersion)
		                .Replace("%2", sLatestSchemaVersion);
		            Trace.WriteLine(m_App.Item.Status);
		            m_App.Item.SetProgress(0);

		            TraceSqlExecExceptions = false;

		            bool bFullTextTrackingDisabled = DisableFullTextChangeTracking();

		            string[] aDecosdocSqlFiles = GetSqlUpgradeFiles(ALL_SQL_FILE_WILDCARD);

		            int iFirstSqlFile = -1;
		            bool bOriginalDisableSqlParameterParsing = m_App.Config.DisableSqlParameterParsing;
		            // Oracle scripts run with parameter parsing off; the setting is put back after
		            // the loop.
		            if (DbType == DbProvider.Oracle || DbType == DbProvider.OracleDA)
		                m_App.Config.DisableSqlParameterParsing = true;

		            for (int i = 0; i < aDecosdocSqlFiles.Length; i++)
		            {
		                slDbUpgrade.Update();

		                string sSqlFile = aDecosdocSqlFiles[i];
		                string sSqlFileTargetVersion = SqlFileTargetVersion(sSqlFile, string.Empty);
                        if (String.Compare(sCurrentSchemaVersion, sSqlFileTargetVersion) >= 0)
                            continue; // Skip. Already applied in previous upgrade

		                if (iFirstSqlFile == -1)
		                    iFirstSqlFile = i;

		                // Progress counts from the first pending script. Example: with 10 files
		                // and the first pending one at index 6, index 8 reports 100 * 2 / 4 = 50.
		                // The divisor is at least 1, since iFirstSqlFile never exceeds i.
		                m_App.Item.SetProgress(100 * (i - iFirstSqlFile) / (aDecosdocSqlFiles.Length - iFirstSqlFile));
		                // A failed script doesn't stop the loop; the stored version follows the
		                // last script that succeeded.
		                if (ProcessSqlFile(sSqlFile))
		                    sSchemaVersion = sSqlFileTargetVersion;
		                else
		                    System.Diagnostics.Trace.WriteLine("Failed to process " + sSqlFile);
		            }
		            m_App.Config.DisableSqlParameterParsing = bOriginalDisableSqlParameterParsing;

		            // Clean DORNENO_STRING records with null descriptions (not used anywhere) and migrate user fields and memos
		            CleanDornenoStringNullDescriptions();
		            ConvertUserProfileUserValues();

		            if (sSchemaVersion.Length > 0)
		            {
		                System.Diagnostics.Trace.WriteLine(string.Format("Set database version to {0} after upgrade.", sSchemaVersion));
		                // The version is written only when at least one script succeeded;
		                // otherwise the method returns UPGRADE_FAIL.
		                SqlExec("UPDATE GLOBAL_VAR SET SESSION_VALUE=" + SqlEncode(sSchemaVersion) + " WHERE SESSION_VARIABLE='DORNENODB_VERSION'");
		            }

		            m_App.Item.SetProgress(100);

		            if (bFullTextTrackingDisabled)
		                EnableFullTextChangeTracking();
		        }
		        catch (System.Exception ce)
		        {
		            Trace.Write(ce);
		            return (int) UpgradeDbResult.UPGRADE_FAIL; // Failed
		        }
		        finally
		        {
		            // Exception tracing is switched back on unconditionally, not to its value
		            // before the upgrade.
		            TraceSqlExecExceptions = true;
		        }
		    }

		    return sSchemaVersion.Length > 0 ? (int) UpgradeDbResult.UPGRADE_SUCCESS : (int) UpgradeDbResult.UPGRADE_FAIL;
		}

        /// <summary>
        /// Makes sure the USERPROFILE_USER table exists and runs UserProfileUserMigration when it
        /// reports work to do. Errors are traced.
        /// </summary>
        private void ConvertUserProfileUserValues()
        {
            try
            {
                if (VerifyUserProfileUserTable())
                {
                    UserProfileUserMigration migration = new UserProfileUserMigration(m_App);
                    if (migration.NeedsMigration())
                    {
                        migration.MigrateLinkedUserProfileValues();
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("UserProfileUserMigration: Already done.");
                    }
                }
            }
            catch (System.Exception ce)
            {
                Trace.Write(ce);
            }
        }

        /// <summary>
        /// When USERPROFILE_USER is missing, creates it with a composite key and two single-column
        /// indexes, then reports whether it now exists.
        /// </summary>
        public bool VerifyUserProfileUserTable()
        {
            try
            {
                if (!TableExists("USERPROFILE_USER"))
                {
                    System.Diagnostics.Trace.WriteLine("UserProfileUserMigration: USERPROFILE_USER table does not exist, attempting to create it.");

                    SqlExec("CREATE TABLE USERPROFILE_USER (" +
                        "USERPROFILE_KEY VARCHAR(32),\t" +
                        "USER_KEY VARCHAR(32),\t" +
                        "PRIMARY KEY (USERPROFILE_KEY, USER_KEY))");

                    SqlExec("CREATE INDEX USERPROFILE_USER_IDX1 ON USERPROFILE_USER(USERPROFILE_KEY)");
                    SqlExec("CREATE INDEX USERPROFILE_USER_IDX2 ON USERPROFILE_USER(USER_KEY)");

                    return TableExists("USERPROFILE_USER");
                }
                return true;
            }
            catch (System.Exception ce)
            {
                Trace.Write(ce);
            }
            return false;
        }

        /// <summary>
        /// Removes DORNENO_STRING rows with NULL descriptions that belong to no visible field.
        /// First, the strings of fields shown in a list or form get a non-null description: empty
        /// text on SQL Server and MySQL, a single space on Oracle, where empty text is stored as
        /// NULL. If any NULL, singular, non-fixed 32-character rows remain, the table is rebuilt
        /// from the rows kept: copied to DORNENO_STRING_TMP, dropped, renamed back, and its unique
        /// index recreated. The timeout and parsing setting are restored in finally.
        /// </summary>
        private void CleanDornenoStringNullDescriptions()
        {
            int iOldTimeout = CommandTimeout;
            CommandTimeout = 600; // 10 minutes
            bool bOldDisableParsing = m_App.Config.DisableSqlParameterParsing;
            m_App.Config.DisableSqlParameterParsing = true;
            try
            {
                string sSqlRemoveUnusedStringNullDescriptions = null;

                // Only clean records derived from the singlular key of active fields
                string sSqlSelect = "SELECT COUNT(*) FROM DORNENO_STRING WHERE DESCRIPTION IS NULL AND STRING_TYPE='SINGULAR' AND FIXED='0' AND LENGTH(STRING_KEY)=32";

                switch (DbType)
                {
                    case DbProvider.Oracle:
                        sSqlRemoveUnusedStringNullDescriptions = @"UPDATE DORNENO_STRING SET DESCRIPTION = COALESCE(DESCRIPTION,' ') WHERE STRING_KEY IN (SELECT DISTINCT S.STRING_KEY FROM DORNENO_STRING S, ITEMFIELD F " +
                                               "WHERE (F.SHOW_IN_LIST='1' OR F.SHOW_IN_FORM='1') AND S.STRING_KEY=F.STRING_KEY AND S.DESCRIPTION IS NULL)";
                        break;

                    case DbProvider.MsSql:
                        sSqlRemoveUnusedStringNullDescriptions = @"UPDATE S SET DESCRIPTION='' FROM ITEMFIELD F, DORNENO_STRING S WHERE (F.SHOW_IN_LIST='1' OR F.SHOW_IN_FORM='1') AND S.STRING_KEY = F.STRING_KEY AND S.DESCRIPTION IS NULL";
                        // SQL Server names the length function LEN.
                        sSqlSelect = sSqlSelect.Replace(" LENGTH(", " LEN(");
                        break;

                    case DbProvider.MySql:
                        sSqlRemoveUnusedStringNullDescriptions = @"UPDATE DORNENO_STRING S JOIN ITEMFIELD F ON (F.SHOW_IN_LIST='1' OR F.SHOW_IN_FORM='1') AND S.STRING_KEY = F.STRING_KEY AND S.DESCRIPTION IS NULL SET S.DESCRIPTION = ''";
                        break;
                }

                if (sSqlRemoveUnusedStringNullDescriptions != null)
                {
                    m_App.DataConn.SqlExec(sSqlRemoveUnusedStringNullDescriptions);
                    if (DbType == DbProvider.Oracle)
                        m_App.DataConn.SqlExec("COMMIT");

                    int dcStringsWithNullDescriptions = SqlFirstNum(sSqlSelect);
                    System.Diagnostics.Trace.WriteLine(string.Format("Found {0} unused DORNENO_STRING record(s) with NULL descriptions.", dcStringsWithNullDescriptions));

                    if (dcStringsWithNullDescriptions > 0)
                    {
                        if (TableExists("DORNENO_STRING_TMP"))
                        {
                            System.Diagnostics.Trace.WriteLine("Dropping existing table DORNENO_STRING_TMP");
                            SqlExec("DROP TABLE DORNENO_STRING_TMP");
                        }

                        string sSqlCreate = null, sSqlRename = null;
                        string sSqlRecreateIdx = "CREATE UNIQUE INDEX DORNENO_STRING_IDX1 ON DORNENO_STRING(STRING_KEY, LANGUAGE_CODE, STRING_TYPE)";

                        switch (DbType)
                        {
                            case DbProvider.Oracle:
                                sSqlCreate = "CREATE TABLE DORNENO_STRING_TMP UNRECOVERABLE AS SELECT * FROM DORNENO_STRING WHERE DESCRIPTION IS NOT NULL OR FIXED='1' OR STRING_TYPE<>'SINGULAR' OR LENGTH(STRING_KEY) < 32";
                                sSqlRename = "RENAME DORNENO_STRING_TMP TO DORNENO_STRING";
                                // On Oracle both the copy and the index rebuild are UNRECOVERABLE.
                                sSqlRecreateIdx = sSqlRecreateIdx + " UNRECOVERABLE";
                                break;

                            case DbProvider.MsSql:
                                sSqlCreate = "SELECT * INTO DORNENO_STRING_TMP FROM DORNENO_STRING" +
                                             " WHERE DESCRIPTION IS NOT NULL OR FIXED='1' OR STRING_TYPE<>'SINGULAR' OR LENGTH(STRING_KEY) < 32"
                                                 .Replace(" LENGTH(", " LEN(");
                                sSqlRename = "sp_rename 'DORNENO_STRING_TMP' , 'DORNENO_STRING'";
                                break;

                            case DbProvider.MySql:
                                sSqlCreate = "CREATE TABLE DORNENO_STRING_TMP ENGINE=MyISAM AS SELECT * FROM DORNENO_STRING WHERE DESCRIPTION IS NOT NULL OR FIXED='1' OR STRING_TYPE<>'SINGULAR' OR LENGTH(STRING_KEY) < 32";
                                sSqlRename = "RENAME TABLE DORNENO_STRING_TMP TO DORNENO_STRING";
                                break;
                        }

                        SqlExec(sSqlCreate);

                        int dcRemainingStrings = SqlFirstNum("SELECT COUNT(*) FROM DORNENO_STRING_TMP");
                        // The old table is dropped only after the copy has rows; an empty copy
                        // leaves DORNENO_STRING in place.
                        if (dcRemainingStrings > 0)
                        {
                            System.Diagnostics.Trace.WriteLine(string.Format("Copied {0} records to DORNENO_STRING_TMP", dcRemainingStrings));

                            SqlExec("DROP TABLE DORNENO_STRING");
                            System.Diagnostics.Trace.WriteLine("Dropped old DORNENO_STRING table");

                            SqlExec(sSqlRename);
                            System.Diagnostics.Trace.WriteLine("Renamed DORNENO_STRING_TMP to DORNENO_STRING");

                            SqlExec(sSqlRecreateIdx);
                            System.Diagnostics.Trace.WriteLine("Recreated DORNENO_STRING_IDX1 index");
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine("Failed to copy records to DORNENO_STRING_TMP");
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("Not necessary to clean the DORNENO_STRING table.");
                    }
                }
            }
            catch (System.Exception ce)
            {
                Trace.Write(ce);
            }
            finally
            {
                CommandTimeout = iOldTimeout;
                m_App.Config.DisableSqlParameterParsing = bOldDisableParsing;
            }
        }

	    /// <summary>
	    /// Lists the files matching the pattern in the SQL directory, keeps those whose names yield
	    /// a target version, and sorts them with SortSqlUpgradeFiles.
	    /// </summary>
	    private string[] GetSqlUpgradeFiles(string sSqlFileWildcard)
		{
			string [] sReturn = Directory.GetFiles(m_App.Config.SQLDirPath.TrimEnd('\\'), sSqlFileWildcard);

			// first get only old schemas (.SQL)
			System.Collections.Specialized.StringCollection aDornenoVersionSchemas = new System.Collections.Specialized.StringCollection();
			foreach (string sFile in sReturn)
			{
				if(SqlFileTargetVersion(sFile, string.Empty).Length > 0)
					aDornenoVersionSchemas.Add(sFile);
			}
			
			sReturn = new string[aDornenoVersionSchemas.Count];
			if(aDornenoVersionSchemas.Count > 0)
			{
				aDornenoVersionSchemas.CopyTo(sReturn, 0);
				Array.Sort(sReturn, new SortSqlUpgradeFiles());
			}

			return sReturn;
		}

		/// <summary>
		/// Target version of the newest file for one pattern. With no files or on an error it falls
		/// back to the current database version.
		/// </summary>
		private string GetTargetDatabaseVersion(string sSqlFileWildcard)
		{
			string sReturn = CurrentDatabaseVersion;

			try
			{
				string[] aDecosdocSqlFiles = GetSqlUpgradeFiles(sSqlFileWildcard);

				if (aDecosdocSqlFiles.Length != 0)
					sReturn = SqlFileTargetVersion(aDecosdocSqlFiles[aDecosdocSqlFiles.Length - 1], sReturn);
			}
			catch (System.Exception ce)
			{
				Trace.Write(ce);
			}

			return sReturn;
		}

		/// <summary>
		/// Derives the version a script upgrades to from its upper-cased name. For DORNENOD5. and
		/// DORNENOD6. names it takes the text after 'DORNENOD'; for DORNENODOC001. names, the text
		/// after the last '-'. A result that isn't digit groups separated by dots falls back to
		/// sDefault. Example: DornenoD6.001.009.sql gives 6.001.009, while a name with a
		/// description after the version gives sDefault.
		/// </summary>
		private string SqlFileTargetVersion(string sFilePath, string sDefault)
		{
			string sVersion = sDefault;
			try
			{
				string sFileNameNoExtension = Path.GetFileNameWithoutExtension(sFilePath).ToUpper();
				//-----------------------------------------------------//
				// The newest sql format is for instance:              //
			    // DornenoD6.001.009 - Octopus GUID conversion.sql     //
				// The older sql format was: 							//
				// DornenoDoc001-003-008-01 to 03-DocMan conversion.sql  //
				//-----------------------------------------------------//

				if(sFileNameNoExtension.StartsWith("DORNENOD5.") || sFileNameNoExtension.StartsWith("DORNENOD6."))
					sVersion = sFileNameNoExtension.Substring("DORNENOD".Length); // 001.140
				else if (sFileNameNoExtension.StartsWith("DORNENODOC001."))
				{ 
					int i = sFileNameNoExtension.LastIndexOf('-'); // DornenoDoc001-007-001-06 to 009
					if (i > 0 && i < sFileNameNoExtension.Length - 1)
						sVersion = sFileNameNoExtension.Substring(i + 1);  // 009
				}

				// The pattern check is skipped when the result already equals the default, so an
				// unparsed name returns sDefault without a trace.
				if (String.Compare(sVersion, sDefault) != 0 && 	            
                        !new Regex(@"^\d+(\.\d+)*$").IsMatch(sVersion)) // eg 6.0.001
				{
					System.Diagnostics.Trace.WriteLine(string.Format("Incorrect database version [{0}] derived from SQL file name [{1}].", sVersion, sFileNameNoExtension));
				    sVersion = sDefault;
                }
			}
			catch (System.Exception ce)
			{ 
			    System.Diagnostics.Trace.Write(ce);
			}

			return sVersion;
		}


		/// <summary>
		/// Version number of database resulting after upgrade with applicable sql scripts in the schema directory.
		/// </summary>
		public string TargetDatabaseVersion
	    {
            get
			{
                // Starts from the current version and consults script generations newest first.
                // DornenoD6 files are used unless this is an online server for which
                // ConfigDornenoOnline.IsJoinWebsite is false. DornenoD5 files follow when the
                // result is below 6.0.000, and DornenoDoc001 files when it is below 5.2.000, each
                // compared as text.
                string sTargetDatabaseVersion = CurrentDatabaseVersion;

                if (!ConfigDornenoOnline.IsDornenoOnlineServer || ConfigDornenoOnline.IsJoinWebsite(m_App))
                {
					sTargetDatabaseVersion = GetTargetDatabaseVersion(JOIN_SQL_FILE_WILDCARD);
				}

                if (String.Compare(sTargetDatabaseVersion, "6.0.000") < 0)
				{
                    sTargetDatabaseVersion = GetTargetDatabaseVersion(D52_SQL_FILE_WILDCARD);
				}

                if (String.Compare(sTargetDatabaseVersion, "5.2.000") < 0)
				{
					sTargetDatabaseVersion = GetTargetDatabaseVersion(OLD_SQL_FILE_WILDCARD);
				}

                return sTargetDatabaseVersion;
			}
		}

		/// <summary>
		/// Version text of currently upgraded to database schema.
		/// </summary>
		public string CurrentDatabaseVersion
		{
			get
			{
				// Read from the DORNENODB_VERSION global variable, defaulting to 001.005; empty
				// text without an application.
				if (m_App == null)
					return string.Empty;

				return m_App.Config.GetGlobalVar("DORNENODB_VERSION", "001.005", null, true);
			}
		}

        /// <summary>
        /// Picks an index hint name for a WHERE text. The condition is upper-cased but the alias
        /// isn't, so an upper-case alias is needed; a missing '.' is added. Configured extra
        /// indexes are tried first and give ITEM_IDX plus the field, or ITEM_IDXZ for IT_ZTC.
        /// Otherwise the fixed fields are mapped through GetFixedFieldIndexHint. Example:
        /// "Q.COMPANY LIKE 'A%'" with alias Q and no extra match gives ITEM_IDXCOMPANY.
        /// </summary>
        public string FindBestIndexHint(string sCondition, string sTableAlias)
        {
            string sIndexHint = string.Empty;
            string sIndexHintField = string.Empty;

            try
            {
                if (sTableAlias.Length > 0 && sTableAlias.IndexOf('.') == -1)
                    sTableAlias += ".";

                sCondition = DornenoGlobal.ConvertNullAndTrim(sCondition).ToUpper();
                if (sCondition.Length > 0)
                {
                    // First verify if one of the extra indexes could be applied
                    sIndexHintField = FindBestIndexHintField(sCondition, sTableAlias, true);
                    if (sIndexHintField.Length > 0)
                    {
                        sIndexHint = sIndexHintField == "IT_ZTC" ? "ITEM_IDXZ" : "ITEM_IDX" + sIndexHintField;
                    }
                    else
                    {
                        // Determine if one of the fixed indexes could be applied because no extra index could be applied
                        sIndexHintField = FindBestIndexHintField(sCondition, sTableAlias, false);
                        if (sIndexHintField.Length > 0)
                            sIndexHint = GetFixedFieldIndexHint(sIndexHintField);
                    }
                }
            }
            catch (System.Exception ce)
            {
                Trace.WriteLine(ce);
            }

            return sIndexHint;
        }

        /// <summary>
        /// Returns the first field, in list order, that appears as 'alias.FIELD =', 'alias.FIELD=',
        /// a complete date range or 'alias.FIELD LIKE'. UPPER(...) and ISNULL(..., '') wrappers are
        /// stripped first, so wrapped comparisons still count. The fixed fields are IT_SEQUENCE,
        /// COMPANY, SUBJECT2, SURNAME and EMAIL1, in that order; extra fields come from the
        /// '|'-separated configuration. Nothing is returned when MayUseExtraIndex rejects the
        /// condition.
        /// </summary>
        private string FindBestIndexHintField(string sCondition, string sTableAlias, bool bFindExtraIndexField)
        {
            string[] aIndexFields = null;
            string sIndexHintField = string.Empty;

            try
            {
                // Possible index fields and their priorities (the higher first)

                if (bFindExtraIndexField && m_App != null) // Based on extra indexes from config xml
                {
                    aIndexFields = m_App.Config.ExtraIndexes.ToUpper().Split('|');
                }
                else // pre-defined fields which are part of fixedvalues index or item_idx2 through item_idx7
                { 
                    aIndexFields = "|IT_SEQUENCE|COMPANY|SUBJECT2|SURNAME|EMAIL1|".Split('|'); 
                }

                // Browse through all pre-defined index fields and find one that matches
                if (aIndexFields.Length > 0 && MayUseExtraIndex(sCondition, sTableAlias, aIndexFields))
                {
                    foreach (string sFieldName in aIndexFields)
                    {
                        if (sFieldName.Length > 0)
                        {
                            string sIndexField = sFieldName.Trim();
                            string sIndexFieldMatchWithTable = sTableAlias + sIndexField;

                            // Tip: Upper is already taken care of by query itself when using fixed upper fields

                            string sFieldInCondition = sCondition.Replace("UPPER(" + sIndexFieldMatchWithTable + ")", sIndexFieldMatchWithTable);
                            sFieldInCondition = sFieldInCondition.Replace("ISNULL(" + sIndexFieldMatchWithTable + ", '')", sIndexFieldMatchWithTable);
                            // Collapses doubled spaces once, so 'Q.COMPANY  =' still matches
                            // 'Q.COMPANY ='.
                            sFieldInCondition = sFieldInCondition.Replace("  ", " ");
                            int iFieldIndex = sFieldInCondition.IndexOf(sIndexFieldMatchWithTable + " =");
                            iFieldIndex = iFieldIndex < 0 ? sFieldInCondition.IndexOf(sIndexFieldMatchWithTable + "=") : iFieldIndex;
                            if (iFieldIndex >= 0)
                            {
                                sIndexHintField = sIndexField;
                                break; // Found highest priority = exact match
                            }
                            else if (IsExtraIndexDateCondition(sCondition, sIndexField, sTableAlias))
                            {
                                sIndexHintField = sIndexField;
                                break; // Found highest priority = exact match
                            }

                            // Index hint for: WHERE q.COMPANY LIKE 'A%'
                            iFieldIndex = sFieldInCondition.IndexOf(sIndexFieldMatchWithTable + " LIKE");
                            if (iFieldIndex >= 0)
                            {
                                sIndexHintField = sIndexField;
                                break;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ce)
            {
                Trace.WriteLine(ce);
            }

            return sIndexHintField;
        }

        // Still supports installations with an extra_indexes.cfg installed.
        private bool MayUseExtraIndex(string sCondition, string sTableAlias, string[] aIndexFields)
        {
            // Allows a hint when the condition has no '<' or '>', or when it has both and one of
            // the fields forms a date range. A lone '<' or '>' rules hints out. Example: "Q.DATE1
            // > X AND Q.DATE1 < Y" passes when DATE1 is listed and is a date field.
            bool bMayUseExtraIndex = false;

            try
            {
                // Optional dates (>) "and <" combined using AND operator is allowed

                // Note 1: If a normal extra index is used, there should be no "about" and "in item key" otherwise it won't be used as it's not logical.
                // Note 2: Verify > index needs > and <
                sCondition = sCondition.Replace("UPPER(ITEM_KEY) <>", "");
                // '<>' contains both '<' and '>', so the ITEM_KEY exclusions are removed first;
                // otherwise they would look like a date range.
                sCondition = sCondition.Replace("ITEM_KEY <>", "");

                if (sCondition.IndexOf(">") < 0 && sCondition.IndexOf("<") < 0)
                {
                    bMayUseExtraIndex = true;
                }
                else if (sCondition.IndexOf(">") >= 0 && sCondition.IndexOf("<") >= 0) // Date condition (incomplete conditions not allowed)
                {
                    bMayUseExtraIndex = false;
                    foreach (string sFieldName in aIndexFields)
                    {
                        string sIndexField = sFieldName.Trim().ToUpper(); // Upper to avoid "it_zTC"
                        if (IsExtraIndexDateCondition(sCondition, sIndexField, sTableAlias))
                        {
                            bMayUseExtraIndex = true;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ce)
            {
                Trace.WriteLine(ce);
            }

            return bMayUseExtraIndex;
        }

        /// <summary>
        /// True for a date field when every '&lt;' and '&gt;' in the condition belongs to a
        /// comparison on that field. Both 'alias.FIELD &gt;' and 'alias.FIELD &lt;' are replaced by
        /// '~', and any comparison left over makes the answer false. Example: "Q.DATE1 &gt;= X AND
        /// Q.DATE1 &lt; Y" becomes "~= X AND ~ Y", which qualifies.
        /// </summary>
        private bool IsExtraIndexDateCondition(string sCondition, string sField, string sTableAlias)
        {
            bool bMatchingDateIndex = false;

            try
            {
                // Verity if date index needs to be applied (applying this index hint results in execution time of almost zero).
                // All date conditions in index should fit in one AND>AND... or AND<AND... or AND>AND<
                // We tolerate OR because because then the extra_index will already determine that the query can't use the extra index.

                if (sTableAlias.Length > 0 && sTableAlias.IndexOf('.') == -1)
                    sTableAlias += ".";

                if (App.ItemFieldType(sField) == App.FieldType.FIELD_TYPE_DATE && sCondition.IndexOf(">") >= 0 && sCondition.IndexOf("<") >= 0)
                {
                    sCondition = sCondition.Replace(sTableAlias + sField + " >", "~");
                    sCondition = sCondition.Replace(sTableAlias + sField + " <", "~");
                    if (sCondition.IndexOf(">") < 0 && sCondition.IndexOf("<") < 0 && sCondition.Split('~').Length == sCondition.Split('~').Length)
                    {
                        bMatchingDateIndex = true;
                    }
                }
            }
            catch (System.Exception ce)
            {
                Trace.WriteLine(ce);
            }

            return bMatchingDateIndex;
        }

        /// <summary>
        /// Maps a fixed field to its index name; unknown or empty fields give empty text.
        /// </summary>
        public string GetFixedFieldIndexHint(string sFieldName)
        {
            string sIndexHint = string.Empty;

            try
            {
                sFieldName = DornenoGlobal.ConvertNullAndTrim(sFieldName);
                if (sFieldName.Length > 0)
                {

                    switch (sFieldName.ToUpper())
                    {
                        case "COMPANY":
                            sIndexHint = "ITEM_IDXCOMPANY";
                            break;
                        case "IT_SEQUENCE":
                            sIndexHint = "ITEM_IDX7";
                            break;
                        case "EMAIL1":
                            sIndexHint = "ITEM_IDX_EMAIL1";
                            break;
                        case "SUBJECT2":
                            sIndexHint = "ITEM_IDX5";
                            break;
                        case "SURNAME":
                            sIndexHint = "ITEM_IDX9";
                            break;
                    }
                }
            }
            catch (System.Exception ce)
            {
                System.Diagnostics.Trace.WriteLine(ce);
            }

            return sIndexHint;
        }

        /// <summary>
        /// Full-text query text from the vendor object for the three native vendors; empty text
        /// otherwise or on an error.
        /// </summary>
        public string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes,
            string sBookListQuery)
        {
            string sFulltextQuery = string.Empty;

            try
            {
                switch (m_dbProvider)
                {
                    case DbProvider.MsSql:
                    case DbProvider.Oracle:
                    case DbProvider.MySql: // ideally not all of them calling GetFullextQuery, instead Mysql uses :MATCH:
                        return m_dbInternalConnObject.GetFulltextQuery(sSearch, sFields, sFormula, sItemTypes, sBookListQuery);
                }
            }
            catch (System.Exception ce)
            {
                Trace.Write(ce);
            }

            return sFulltextQuery;
        }
        #endregion // ISQLFunctions

		/// <summary>
		/// Appends the configured ConnectionStringAppendix once, skipping it when the string
		/// already contains it; the appendix is trimmed of ';' and re-terminated. Example:
		/// 'SERVER=s;DATABASE=d;' plus ';Encrypt=True;' gives 'SERVER=s;DATABASE=d;Encrypt=True;'.
		/// Then it instantiates the pluggable vendor class for the provider with the application,
		/// this object and the string. OracleDA switches the provider to Oracle and sets
		/// m_bUsingManageDataAccess. ODBC has no vendor class and gets null, as does any failure.
		/// </summary>
		private IDornenoDatabaseConnection InitialiseDatabaseVendorConnection()
		{
			try
			{
				if (m_App != null && !string.IsNullOrEmpty(m_App.Config.ConnectionStringAppendix) 
					&& m_sConnectionString.IndexOf(m_App.Config.ConnectionStringAppendix) < 0)
				{
					if(!m_sConnectionString.EndsWith(";"))
						m_sConnectionString += ";";
					m_sConnectionString += m_App.Config.ConnectionStringAppendix.Trim(";".ToCharArray()) + ";";
				}

				switch (m_dbProvider)
				{
					case DbProvider.MySql:
						return (IDornenoDatabaseConnection)DornenoDoc.DornenoObjectManager.InstantiatePluggableObject(
							typeof(IDornenoDatabaseConnection), typeof(DornenoMySqlConnection), "InitDb",
							m_App, this, m_sConnectionString);
					case DbProvider.MsSql:
						return (IDornenoDatabaseConnection)DornenoDoc.DornenoObjectManager.InstantiatePluggableObject(
							typeof(IDornenoDatabaseConnection), typeof(DornenoSqlServerConnection), "InitDb",
							m_App, this, m_sConnectionString);
					case DbProvider.Oracle:
                        return (IDornenoDatabaseConnection)DornenoDoc.DornenoObjectManager.InstantiatePluggableObject(
                            typeof(IDornenoDatabaseConnection), typeof(DornenoOracleConnection), "InitDb",
                            m_App, this, m_sConnectionString);
					case DbProvider.OracleDA:
						m_dbProvider = DbProvider.Oracle;
						m_bUsingManageDataAccess = true;
						return (IDornenoDatabaseConnection)DornenoDoc.DornenoObjectManager.InstantiatePluggableObject(
							typeof(IDornenoDatabaseConnection), typeof(DornenoOracleDAConnection), "InitDb",
							m_App, this, m_sConnectionString);
					case DbProvider.OleDb:
						return (IDornenoDatabaseConnection)DornenoDoc.DornenoObjectManager.InstantiatePluggableObject(
							typeof(IDornenoDatabaseConnection), typeof(DornenoAccessDataConn), "InitDb",
							m_App, this, m_sConnectionString);
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.Write(ce);
			}
			return null;
		}
		#region IElsaRio Member

        /// <summary>
        /// Creates a second DefaultDb for file storage. SQL Server uses the same server with the
        /// database name plus _blob. Oracle uses the same data source with the user name plus
        /// _blob, through the managed wrapper when this connection uses it. The postfix is left off
        /// when either external storage setting is configured, and both cases reuse this
        /// connection's plain password. Other providers throw NotSupportedException. The new
        /// connection is probed once and the result traced.
        /// </summary>
        public IElsaRio CreateFileStorageDataConn()
        {
			// Pertains to AZURE and AWS S3 only
	        string sFileStorageDbPostfix = FILESTORAGEDBPOSTFIX; // Applies to default blob storage

			if (!string.IsNullOrEmpty(m_App.Config.AzureStorageConnectionString) || !string.IsNullOrEmpty(m_App.Config.S3ServiceUrl))
	        {
				sFileStorageDbPostfix = string.Empty;			// Azure storage is applied, exclude postfix
			}

			IElsaRio ddcChronosBlobStorage = new DefaultDb();
            switch (DbType)
            {
                case DbProvider.MsSql:
                    // Note: it might be better to delegate postfix to the underlying implementations.
					string sSqlDatabase = DatabaseName + sFileStorageDbPostfix;
					ddcChronosBlobStorage.InitDb(m_App, DbType, DatabaseServer, sSqlDatabase, DatabaseUser, m_sDecryptedPassword);
                    break;
                case DbProvider.Oracle:
					string sOraUser = DatabaseUser + sFileStorageDbPostfix;
					ddcChronosBlobStorage.InitDb(m_App, m_bUsingManageDataAccess ? DbProvider.OracleDA : DbType, DatabaseName, sOraUser, m_sDecryptedPassword);
                    break;
                case DbProvider.MySql:
                case DbProvider.ODBC:
                case DbProvider.OleDb:
                    string sException = (DbType.ToString() + " is not supported by the FileStorage database connection");
                    Trace.Write(sException);
                    throw new NotSupportedException(sException);
            }
			Trace.Write("The FileStorage Connection is valid: " + ddcChronosBlobStorage.ValidConnection().ToString());
			return ddcChronosBlobStorage;
		}

		/// <summary>
		/// Builds an independent connection from a string whose type ConnectionStringTranslator
		/// recognises. InitDb runs without an application and with InitializingWithoutInitDb set,
		/// so post-initialisation work (dialect, item columns, registering as DataConn) is skipped.
		/// An unrecognised string or an error gives null.
		/// </summary>
		public IElsaRio CreateConnection(string sConnectionString)
		{
			try
			{
				ConnectionStringTranslator ccsConnection = new ConnectionStringTranslator(sConnectionString);
				
				if (ccsConnection.IsValidConnectionString)
				{
					IElsaRio ddcConnection = new DefaultDb();
					App.InitFlags iniSavedFlags = App.InitializationFlags;
					// InitializationFlags is static on App, so other threads see this value while
					// InitDb runs.
					App.InitializationFlags = App.InitFlags.InitializingWithoutInitDb;
					ddcConnection.InitDb(null, sConnectionString, ccsConnection.DbType);
					App.InitializationFlags = iniSavedFlags;
					return ddcConnection;
				}
			}
			catch (System.Exception ce)
			{ 
				Trace.Write(ce);
			}
			return null;
		}

		public string ServerVersion
		{
			get
			{
				return m_dbInternalConnObject.ServerVersion;
			}
		}

		/// <summary>
		/// The parameter overloads collect their values into a CommandParameterCollection and end
		/// in CreateCommand(SqlCommandParam).
		/// </summary>
		public IDbCommand CreateCommand(string sSql, params CommandParameter[] dbCmdParams)
		{
			return CreateCommand(sSql, Index.NONE, string.Empty, dbCmdParams);
		}

		public IDbCommand CreateCommand(string sSql, Index dbIndex, string sTableAlias, params CommandParameter[] dbCmdParams)
		{
			CommandParameterCollection oParams = null;

			if (dbCmdParams != null && dbCmdParams.Length > 0)
			{
				oParams = new CommandParameterCollection();
				for (int i = 0; i < dbCmdParams.Length; i++)
					oParams.Add(dbCmdParams[i]);
			}

			return CreateCommand(sSql, dbIndex, sTableAlias, oParams);
		}
		
		public IDbCommand CreateCommand(string sSql, CommandParameterCollection dbCmdParams)
		{
			return CreateCommand(sSql, Index.NONE, string.Empty, dbCmdParams);
		}
		
		public IDbCommand CreateCommand(string sSql, Index dbIndex, string sTableAlias, CommandParameterCollection dbCmdParams)
		{
			return CreateCommand(new SqlCommandParam { Sql = sSql, IndexHint = dbIndex, TableAlias = sTableAlias, CmdParams = dbCmdParams });
		}

		public string FormatParam(string sParamName)
		{
			if(m_dbInternalConnObject != null && !sParamName.StartsWith(m_dbInternalConnObject.ParameterChar))
				return m_dbInternalConnObject.ParameterChar + sParamName;

			return sParamName;
		}
		
		public bool AddParamToSqlStatement(ref string sSql, ref CommandParameterCollection CmdParams, string sColumnName,
			string sTableAlias, string sTableName, object oParamValue, DbDataType ParamDataType)
		{
			return AddParamToSqlStatement(ref sSql, ref CmdParams, SqlOp.NO_OP, sColumnName,
				sTableAlias, sTableName, oParamValue, ParamDataType);
		}
		
		/// <summary>
		/// Appends 'alias.COLUMN=' and a parameter named after the column to the SQL, and adds the
		/// value to the collection, creating the collection when null. op puts AND or OR in front,
		/// after a separating space. Example: 'WHERE', NO_OP, SUBJECT and alias q give 'WHERE
		/// q.SUBJECT=' followed by the formatted parameter name. Returns false after a traced
		/// error.
		/// </summary>
		public bool AddParamToSqlStatement(ref string sSql, ref CommandParameterCollection CmdParams, SqlOp op, string sColumnName,
			string sTableAlias, string sTableName, object oParamValue, DbDataType ParamDataType)
		{
			try
			{
				string sLwr = DornenoGlobal.FirstUpper(sColumnName.ToLower());
				if(!sSql.EndsWith(" "))
					sSql += " ";
				switch(op)
				{
					case SqlOp.AND:
						sSql += "AND ";
						break;
					case SqlOp.OR:
						sSql += "OR ";
						break;
				}
				if(sTableAlias.Length > 0)
				{
					sSql += sTableAlias;
					if(!sTableAlias.EndsWith("."))
						sSql += ".";
				}				
				sSql += sColumnName + "=" + FormatParam(sLwr);
				if(CmdParams == null)
					CmdParams = new CommandParameterCollection();    

				CmdParams.Add(sLwr, oParamValue, ParamDataType, sTableName);
			
				return true;
			}
			catch (System.Exception ce)
			{ 
				Trace.Write(ce);
			}

			return false;
		}

		/// <summary>
		/// Returns a BulkInsert bound to this connection, or null if construction fails.
		/// </summary>
		public virtual IDornenoBulkInsert CreateBulkInsert()
		{
			try
			{
				return new BulkInsert(this);
			}
			catch (System.Exception ce)
			{ 
				Trace.Write(ce);
			}
			return null;
		}

		public NameValueCollection ServerMessages
		{
			get
			{
				return m_dbInternalConnObject.ServerMessages;
			}
		}
		#endregion
		
		#region Table Defintion

		/// <summary>
		/// Checks the tables to see if any indexes
		/// are existing and when the definition do
		/// not match a new one is created.
		/// This functions was developed to eliminate
		/// the problem where an index's definition is changed.
		/// </summary>
		/// <returns>The index recreate scripts.</returns>
		public string VerifyIndexes()
		{
			
			// Builds, but does not run, a script that drops and recreates indexes whose columns
			// differ. For each required Index value that has known properties and whose table
			// exists, the columns listed for that index name are removed from the expected column
			// list. Anything left besides commas means the index is missing or different. Example:
			// expected 'ITEM_KEY,SUBJECT' with only ITEM_KEY present leaves 'SUBJECT', so the
			// script gets a DROP (when IndexExists) and a CREATE.
			StringBuilder sb = new StringBuilder();
			
			string sTableName = string.Empty;
			
			DataTable dtIndexes = null;

			foreach(Index index in Enum.GetValues(typeof(Index)))
			{
				if(this.IndexRequired(index))
				{
					string sIndexTableName = null;
					string sIndexFields = null;
					IndexType indexType;
					if (IndexProperties.Get(index, out sIndexTableName, out sIndexFields, out indexType))
					{ 
						if (String.Compare(sIndexTableName, sTableName, true) != 0)
						{
                            dtIndexes = TableExists(sIndexTableName) ? GetIndexes(sIndexTableName) : null;
						}

						if(dtIndexes != null)
						{
							string sFieldsToCreate = sIndexFields;
							foreach (DataRow dr in dtIndexes.Rows)
							{
								if (String.Compare(DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dr["NAME"]), index.ToString(), true) == 0)
								{
									sFieldsToCreate = sFieldsToCreate.Replace(DornenoGlobal.ConvertNullAndTrim(dr["FIELD"]), "");
								}
							}
							sFieldsToCreate = sFieldsToCreate.Replace(",", "");

							//If sFiledsToCreate is not empty... do something
							if (sFieldsToCreate.Length > 0)
							{
								if (IndexExists(index))
								{
									// MySQL and SQL Server name the table in DROP INDEX; other
									// vendors don't.
									string sDropIndexScript = "DROP INDEX " + index.ToString() 
										+ ((DbType==DbProvider.MySql || DbType == DbProvider.MsSql)? " ON " + sIndexTableName +";" : ";");
									sb.AppendLine(sDropIndexScript);
								}

								string sIndexCreationScript = string.Format(CREATE_INDEX_FORMAT_STRING, index.ToString(), 
									sIndexTableName, sIndexFields, indexType == IndexType.UNIQUE ? "UNIQUE" : "");

                                //Special indexes for Oracle
                                if (m_dbProvider == DbProvider.Oracle)
                                {
                                    // On Oracle these are built as function-based indexes, with
                                    // UPPER on the first column or, for the description index, on
                                    // the second. Both need at least two columns in their
                                    // definition.
                                    switch (index)
                                    {
                                        case Index.ITEM_IDX_GENERAL_TC: case Index.DORNENO_GROUP_IDX4: case Index.CONNECT_MSG_MESSAGE_USER:
                                            string[] sOracleFields = sIndexFields.Split(',');
                                            if (sOracleFields.Length > 0)
                                                sIndexCreationScript = string.Format(CREATE_INDEX_FORMAT_STRING, index.ToString(), sIndexTableName, "UPPER(" + sOracleFields[0] + ")," + sOracleFields[1], indexType == IndexType.UNIQUE ? "UNIQUE" : "");
                                            break;
                                        case Index.ITEM_IDXUPPER_DESCRIPTION:
                                            sOracleFields = sIndexFields.Split(',');
                                            if (sOracleFields.Length > 0)
                                                sIndexCreationScript = string.Format(CREATE_INDEX_FORMAT_STRING, index.ToString(), sIndexTableName, sOracleFields[0] + ",UPPER(" + sOracleFields[1] + ")", indexType == IndexType.UNIQUE ? "UNIQUE" : "");
                                            break;
                                    }
                                }
                                sb.AppendLine(sIndexCreationScript + ";");
							}
						}
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Determines if the index is a required index for this 
		/// application.
		/// </summary>
		/// <param name="index">The index to check.</param>
		/// <returns>True if required else false.</returns>
		private bool IndexRequired(Index index)
		{
			// KK_IDX is never checked; ITEM_IDXCACHE is checked only while outdated cache is kept.
			switch(index)
			{
				case Index.KK_IDX:
					// No routines that can query index.
					return false;
				// If caching is disabled, we don't need the indexes on outdated cache
				case Index.ITEM_IDXCACHE: return m_App.Config.KeepOutdatedCache;
			}
			return true;
		}
		
		/// <summary>
		/// Gets the indexes for a given table.
		/// </summary>
		/// <param name="sTableName">The table to get the indexes for.</param>
		/// <returns>A datatable containing the indexes.</returns>
		private DataTable GetIndexes(string sTableName)
		{
			
			// Returns one row per index column, with NAME and FIELD, excluding primary keys and,
			// on MySQL, fulltext indexes. On SQL Server the query's own result table replaces this
			// one.
			DataTable dtRet = new DataTable("indexes");
			
			dtRet.Columns.Add("NAME", typeof(string));
			dtRet.Columns.Add("FIELD", typeof(string));

			sTableName = DornenoGlobal.GetSafeSqlSymbolList(sTableName);

			IDbConnection cn = this.Connection;
			string sSql = string.Empty;

			
			switch(DbType)
			{
				case DbProvider.OleDb:
					
					cn.Open();
					DataRow[] drSchema = ((OleDbConnection)cn).GetSchema("indexes").Select("primary_key = False AND table_name = '" + sTableName + "'");
					foreach(DataRow drIndexData in drSchema)
					{
						dtRet.Rows.Add(new object[]{drIndexData["INDEX_NAME"], drIndexData["COLUMN_NAME"]});	
					}
					cn.Close();
					cn.Dispose();

					break;
				case DbProvider.MySql:
				
					DataTable dtResult = GetDataTable("SHOW INDEX FROM " + sTableName, Index.NONE, "indexes");
					if(dtResult != null)
					{
						foreach(DataRow dr in dtResult.Rows)
						{
							if(DornenoGlobal.ConvertNullAndTrim(dr["index_type"]) != "FULLTEXT"
								&& DornenoGlobal.ConvertNullAndTrim(dr["key_name"]) != "PRIMARY")
							{
								dtRet.Rows.Add(new object[]{dr["KEY_NAME"], dr["COLUMN_NAME"]});
							}
						}
					}
					break;

				case DbProvider.Oracle:
					sSql = string.Format("SELECT I.INDEX_NAME AS NAME, E.COLUMN_EXPRESSION AS FUNCTIONFIELD, I.COLUMN_NAME AS FIELD"
								+ " FROM USER_IND_COLUMNS I"
								+ " LEFT OUTER JOIN USER_IND_EXPRESSIONS E ON I.INDEX_NAME = E.INDEX_NAME AND I.COLUMN_POSITION = E.COLUMN_POSITION"
								+ " WHERE I.TABLE_NAME = '{0}'", sTableName);	
				
					DataTable dtIndx = GetDataTable(sSql, Index.NONE, "indexes");
					if(dtIndx != null)
					{
						foreach(DataRow dr in dtIndx.Rows)
						{
							string indexName = DornenoGlobal.ConvertNullAndTrim(dr["NAME"]);
							string sFuntionField = DornenoGlobal.ConvertNullAndTrim(dr["FUNCTIONFIELD"]);
							string field = DornenoGlobal.ConvertNullAndTrim(dr["FIELD"]);
							if(sFuntionField.Length>0)
							{
								// A function-based column is listed by its expression without the
								// wrapper: UPPER("SUBJECT") becomes SUBJECT.
								field = sFuntionField.Replace("UPPER(\"", "").Replace("\")", "");
							}
							dtRet.Rows.Add(new object[]{ indexName, field });
						}
					}
					break;
				
				case DbProvider.MsSql:
					
				sSql = string.Format(
						"SELECT  sys.indexes.name as NAME, sys.columns.name as FIELD" +
						"\r\nFROM sys.tables, sys.indexes, sys.index_columns, sys.columns " +
						"\r\nWHERE (sys.tables.object_id = sys.indexes.object_id AND sys.tables.object_id = sys.index_columns.object_id AND sys.tables.object_id = sys.columns.object_id" +
						"\r\nAND sys.indexes.index_id = sys.index_columns.index_id AND sys.index_columns.column_id = sys.columns.column_id) " +
						"\r\nAND sys.tables.name = '{0}' AND is_primary_key = 0", sTableName);
					
					dtRet = GetDataTable(sSql, Index.NONE, "indexes");
					break;
			}
			return dtRet;
		}

		public bool IndexExists(Index idx)
		{
			return IndexExists(idx.ToString());
		}

		/// <summary>
		/// Answers from the process-wide cache when possible. Otherwise GetIndexes for the table
		/// named by the index prefix decides, and the answer is cached for this database.
		/// </summary>
		public bool IndexExists(string sIndexName)
		{
		    try
		    {
		        // Caching of results significantly speeds up SQL scripts which frequently check if indexes exist
                sIndexName = sIndexName.ToUpper();
                string sIndexExistsCacheKey = DatabaseName + "." + sIndexName;

		        bool bIndexExists;
		        if (!m_dicIndexExistsCache.TryGetValue(sIndexExistsCacheKey, out bIndexExists))
		        {
					bIndexExists = false;

		            // The table name is the text before the first '_': ITEM_IDX7 is looked up on
		            // ITEM. A name without such a prefix is cached as false.
		            int iIdxPrefixPos = sIndexName.IndexOf('_');
		            if (iIdxPrefixPos > 0)
		            {
		                string sTableName = sIndexName.Substring(0, iIdxPrefixPos);
		                using (DataTable dtIndexes = GetIndexes(sTableName))
		                {
                            bIndexExists = dtIndexes.Select("NAME=" + SqlEncode(sIndexName)).Length > 0;
		                }
		            }
                    m_dicIndexExistsCache.TryAdd(sIndexExistsCacheKey, bIndexExists);
		        }

		        return bIndexExists;
		    }
		    catch (System.Exception ce)
		    {
		        Trace.Write(ce);
		    }
		    return false;
		}

		/// <summary>
		/// Wraps a field in a CAST to the type of its item field kind, aliased to itself. Example:
		/// text field SUBJECT gives 'CAST(SUBJECT AS CHAR) AS SUBJECT '. Dates cast to DATE on
		/// Oracle and DATETIME elsewhere; other kinds give empty text.
		/// </summary>
		public string CastAsItemFieldType(string sField)
		{
			string sCastField = string.Empty;
			try
			{
				App.FieldType fieldType = App.ItemFieldType(sField);
				string sTemplate = "CAST(%FIELD% AS %TYPE%) AS %FIELD% ";
				switch(fieldType)
				{
					case App.FieldType.FIELD_TYPE_TEXT: case App.FieldType.FIELD_TYPE_TEXTMEMO:
						sCastField = sTemplate.Replace("%TYPE%", "CHAR");
						break;
					case App.FieldType.FIELD_TYPE_NUMERIC:
						sCastField = sTemplate.Replace("%TYPE%", "DECIMAL");
						break;
					case App.FieldType.FIELD_TYPE_DATE:
						if(m_App.DataConn.DbType == DbProvider.Oracle)
							sCastField = sTemplate.Replace("%TYPE%", "DATE");
						else
							sCastField = sTemplate.Replace("%TYPE%", "DATETIME");
						break;
				}
				sCastField = sCastField.Replace("%FIELD%", sField);
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.WriteLine(ce);
			}
			return sCastField;
		}

		#endregion

		#region SQLFunctions

		/// <summary>
		/// Core of every SqlExec string overload. It prepares the command, applies CommandTimeout
		/// except on MySQL, and runs ExecuteNonQuery on a connection from the Connection property
		/// that is disposed afterwards; ODBC uses an OdbcCommand instead. Returns the affected row
		/// count, or -1 on failure.
		/// </summary>
		public virtual int SqlExec(SqlCommandParam sqlCmd)
		{
			bool bCloseConnectionAfterQuery = false, bSleep = true;
			Stopwatch sw = null;

			try
			{
				int iRet = 0;
				// The locals are passed in the opposite order to PreProcessSqlStatement's
				// parameter names, and the PostProcessSqlStatement call reverses them again, so
				// each value reaches the matching parameter. Both come back false.
				sw = PreProcessSqlStatement(sqlCmd, out bCloseConnectionAfterQuery, out bSleep);
                
				if (DbType != DbProvider.MySql)
				    sqlCmd.DbCommand.CommandTimeout = CommandTimeout;

				TraceSqlExecInit(ref sw);

				switch (m_dbProvider)
				{
					case DbProvider.MySql:
					case DbProvider.MsSql:
					case DbProvider.Oracle:
					case DbProvider.OleDb:
						using (IDbConnection dbCon = Connection)
						{
							dbCon.Open();

							sqlCmd.DbCommand.Connection = dbCon;

							iRet = sqlCmd.DbCommand.ExecuteNonQuery();
						}
						break;

					case DbProvider.ODBC:
						using (OdbcConnection conn = GetOdbcConnection())
						{
							using (OdbcCommand cmd = new OdbcCommand(sqlCmd.Sql, conn))
							{
								cmd.CommandTimeout = CommandTimeout;
								iRet = cmd.ExecuteNonQuery();
							}
						}
						break;
				}

				return iRet;
			}
			catch (System.Exception ce)
			{ 
				// A constraint error on an INSERT is neither traced nor counted, so a duplicate
				// insert returns -1 quietly.
				if(!(ce.Message.ToUpper().IndexOf("CONSTRAINT") >= 0 && sqlCmd.Sql.ToUpper().StartsWith("INSERT")))
				{
					if(TraceSqlExecExceptions)
					{
						System.Diagnostics.Trace.WriteLine("Exception in SQL Query: " + sqlCmd.Sql);
						System.Diagnostics.Trace.WriteLine(ce);
					}
					m_iSqlExceptions++;
				}

				return -1;
			}
			finally
			{
				PostProcessSqlStatement(bCloseConnectionAfterQuery, bSleep, sqlCmd.DbCommand, ref sw);
			}
		}

		public virtual DateTime SqlFirstDate(SqlCommandParam sqlCmd)
		{
			return DornenoGlobal.ConvertNullToDate(SqlFirstObject(sqlCmd));
		}

		public virtual int SqlFirstNum(SqlCommandParam sqlCmd)
		{
			return DornenoGlobal.ConvertNullToInt32(SqlFirstObject(sqlCmd));
		}

		/// <summary>
		/// Fills a DataSet through the vendor's data adapter and returns its first row, or null
		/// when the result is empty; ODBC fills a local table instead. The row stays attached to
		/// its table after the connection is disposed. Errors are traced and give null.
		/// </summary>
		public virtual DataRow SqlFirstRow(SqlCommandParam sqlCmd)
		{
			bool bCloseConnectionAfterQuery = false, bSleep = true;
			DataRow dr = null;
			Stopwatch sw = null;
			IDataAdapter da = null;
			try
			{
				DataTable dt = new DataTable();

				sw = PreProcessSqlStatement(sqlCmd, out bCloseConnectionAfterQuery, out bSleep);
				switch(m_dbProvider)
				{
					case DbProvider.MySql:
					case DbProvider.MsSql:
					case DbProvider.Oracle:
						using(IDbConnection dbCon = m_dbInternalConnObject.Connection)
						{
							DataSet ds = new DataSet();
							sqlCmd.DbCommand.Connection = dbCon;
							da = m_dbInternalConnObject.GetDataAdapter(sqlCmd.DbCommand);
							da.Fill(ds);

						    if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
						    {
						        return ds.Tables[0].Rows[0];
						    }
						}
						break;
					case DbProvider.ODBC:
						using (OdbcConnection conn = GetOdbcConnection(false))
						{
							using (OdbcDataAdapter da2 = new OdbcDataAdapter(sqlCmd.Sql, conn))
							{
								da2.Fill(dt);
							}
						}
						break;
				}

                if (dr == null && dt.Rows.Count > 0)
                {
                    dr = dt.Rows[0];
                }

				return dr;
			}
			catch (System.Exception ce)
			{ 
				Trace.WriteLine(ce);
				m_bConnectionProblem = bCloseConnectionAfterQuery;
				return null;
			}
			finally
			{
				if (da != null) da = null;
				PostProcessSqlStatement(bCloseConnectionAfterQuery, bSleep, sqlCmd.DbCommand, ref sw);
			}
		}

		public virtual string SqlFirstString(SqlCommandParam sqlCmd)
		{
			return DornenoGlobal.ConvertNullAndTrim(SqlFirstObject(sqlCmd));
		}

		/// <summary>
		/// Main query entry point: prepares the statement, runs ExecuteSqlQuery and post-processes.
		/// The starting value of bCloseConnectionAfterQuery is overwritten by the preparation step.
		/// Failures are not thrown. Other failures are traced and counted, and TimeoutOccurred is
		/// set when their message mentions a timeout.
		/// </summary>
		public virtual void SqlQuery(DataSet dsResult, string sTableName, SqlCommandParam sqlCmd)
		{
			bool bCloseConnectionAfterQuery = !TimeCriticalProcess; // Only once on problems
			bool bSleep;

			Stopwatch sw = PreProcessSqlStatement(sqlCmd, out bCloseConnectionAfterQuery, out bSleep);

			try
			{
				ExecuteSqlQuery(dsResult, sTableName, sqlCmd);
			}
			catch (System.Data.SqlClient.SqlException sqlException)
			{
				// -2 is the number SqlClient uses for a command timeout, so timeouts are flagged
				// but not counted as errors.
				m_bTimeOut = (sqlException.Number == -2);
				if(!m_bTimeOut)
				{
					System.Diagnostics.Trace.WriteLine("Exception in SQL Query: " + sqlCmd.Sql + "; " + sqlException.Message);
					m_iSqlExceptions++;
				}
			}
			catch (System.Exception ce)
			{
				System.Diagnostics.Trace.WriteLine("Exception in SQL Query: " + sqlCmd.Sql + "; " + ce.Message);
				m_bConnectionProblem = bCloseConnectionAfterQuery;
                m_bTimeOut = ce.Message.ToLower().IndexOf("timeout") >= 0;
				m_iSqlExceptions++;
			}

			PostProcessSqlStatement(bCloseConnectionAfterQuery, bSleep, sqlCmd.DbCommand, ref sw);
		}

		/// <summary>
		/// Virtual, so derived classes can run queries differently. Native vendors and OleDb page
		/// through the vendor object. ODBC fills from sqlCmd.Sql with start record, maximum and
		/// MissingSchemaAction, where a maximum of 0 means all rows. Exceptions reach the caller.
		/// </summary>
		protected virtual void ExecuteSqlQuery(DataSet dsResult, string sTableName, SqlCommandParam sqlCmd)
		{
			if (DbType != DbProvider.MySql)
				sqlCmd.DbCommand.CommandTimeout = CommandTimeout;

			switch (m_dbProvider)
			{
				case DbProvider.MySql:
				case DbProvider.MsSql:
				case DbProvider.Oracle:
				case DbProvider.OleDb:
					m_dbInternalConnObject.SqlQuery(sqlCmd.DbCommand, dsResult, sTableName, sqlCmd.StartRecord, sqlCmd.MaxRecords);
					break;
				case DbProvider.ODBC:
					using(OdbcConnection conn = GetOdbcConnection(false))
					{
						using (OdbcDataAdapter da = new OdbcDataAdapter(sqlCmd.Sql, conn))
						{
							da.SelectCommand.CommandTimeout = CommandTimeout;
							if(da.MissingSchemaAction != MissingSchemaAction)
								da.MissingSchemaAction = MissingSchemaAction;
							da.Fill(dsResult, sqlCmd.StartRecord, sqlCmd.MaxRecords, sTableName);
							
						}
						break;
					}
			}

		}

		/// <summary>
		/// Builds a text command on a connection from the vendor object and applies an enum index
		/// hint; IndexHintName is not consulted here. Each parameter is added through the vendor
		/// object, and statement caching is set last. Errors are traced, and the partly built
		/// command, or null, is returned.
		/// </summary>
		public virtual IDbCommand CreateCommand(SqlCommandParam sqlCmd)
		{
			IDbCommand cmd = null;
			try
			{
				cmd = m_dbInternalConnObject.Connection.CreateCommand();

				if(sqlCmd.IndexHint != Index.NONE)
					sqlCmd.Sql = AddIndexHint(sqlCmd.Sql, sqlCmd.IndexHint, sqlCmd.TableAlias);

				cmd.CommandType = CommandType.Text;
				cmd.CommandText = sqlCmd.Sql;

				if(sqlCmd.CmdParams != null && sqlCmd.CmdParams.Count > 0)
				{
					for(int i = 0; i < sqlCmd.CmdParams.Count; i++)
						m_dbInternalConnObject.AddParameter(cmd, sqlCmd.CmdParams[i]);
				}

				m_dbInternalConnObject.SetStatementCache(cmd, sqlCmd.AddStatementToCache);
			}
			catch (System.Exception ce)
			{ 
				System.Diagnostics.Trace.Write(ce);
			}

			return cmd;
		}

		#endregion

		/// <summary>
		/// Meaningful only on Oracle; other providers and errors give false.
		/// </summary>
		public bool OracleDataAccessClientInstalled
		{
			get
			{
				try
				{
					if (m_dbProvider == DbProvider.Oracle)
						return DornenoOracleConnection.OracleDataAccessClientInstalled;
				}
				catch (System.Exception ce)
				{ 
					System.Diagnostics.Trace.WriteLine(ce);
				}

				return false;
			}
		}

		/// <summary>
		/// Read lazily from configuration and then cached for the life of the object. While the
		/// object is initialising, or while a read is already in progress, no read happens and
		/// hints stay enabled.
		/// </summary>
		private bool DisableIndexHints
		{
			get
			{
				if (m_iDisableIndexHints < 0 && !m_bInsideDisableIndexHints && !Initializing) // Is called during Database initialization as a result of "User_idx3" check
				{
					m_bInsideDisableIndexHints = true;
					// Check whether this has been configured for the current database
					m_iDisableIndexHints = m_App != null && m_App.Config.DisableIndexHints ? 1 : 0;
					m_bInsideDisableIndexHints = false;
				}
				return m_iDisableIndexHints > 0;
			}
		}


		public void SetSqlCommandContext(IDataAdapter da, SqlCommandParam sqlCmd)
		{
			// Give the dataadapter to the connection object for additional settings
			m_dbInternalConnObject.SetSqlCommandContext(da, sqlCmd);
		}
		public void ResetSqlExceptions()
		{
			m_iSqlExceptions = 0;
		}

		public int SqlExceptions
		{
			get { return m_iSqlExceptions; }
		}
		
		/// <summary>
		/// Orm-Session Access Property 
		/// </summary>
		public IDbSession Orm
		{
			// Returns the ORM session for the current context, creating it on first use.
			get
			{
				return GetDbSession();
			}
            set
            {
                DbContext dbContext = GetDbContext();

                // This setter uses the same key as GetDbSession, so a value set here is
                // returned by the getter.
                string sCacheKeyDbContext = GetDbSessionCacheKey(dbContext);

                m_dicDBSession.AddOrUpdate(sCacheKeyDbContext, value, (key, existingVal) => 
                {                    
                    return value;
                });
            }
		}

		/// <summary>
		/// Disposes and forgets the ORM session, only for CONTEXT_CORE; web-context sessions are
		/// left alone.
		/// </summary>
		public void RemoveSession()
		{
			DbContext dbContext = GetDbContext();
			if (dbContext == DbContext.CONTEXT_CORE) // Only for OnlineService (for now, DotsOnlineService backup actions use context 2)
			{
				string sCacheKeyDbContext = GetDbSessionCacheKey(dbContext);

                IDbSession NHibernatesession = null;

			    if (m_dicDBSession.TryRemove(sCacheKeyDbContext, out NHibernatesession))
			    {
			        NHibernatesession.Dispose();
			    }
			}
		}

        public bool Initializing
        {
            get
            {
                return m_bInitializing;
            }
        }

		/// <summary>
		/// Retrieves the singleton Orm-session
		/// </summary>
		/// <returns></returns>
		private IDbSession GetDbSession()
		{
			// Sessions are cached in a static dictionary per connection-string hash and context.
			// On a miss, one is created under objLock after the extended field configuration is
			// initialised; AddOrUpdate keeps an entry another thread added first. On an online
			// server in the core context, an out-of-memory failure ends the process with the
			// exception's HResult. So does having no session after 15 minutes of process uptime,
			// with exit code 0 when nothing was thrown.
			IDbSession ndbsession = null;
			DbContext dbContext = GetDbContext();
			string sCacheKeyDbContext = GetDbSessionCacheKey(dbContext);						
			
            if (!m_dicDBSession.TryGetValue(sCacheKeyDbContext, out ndbsession))
            {
                lock (objLock)
                {
                    InitExtendedFieldConfiguration();

                    NhibernateDbProvider dbProvider = TranslateDbProvider(m_dbProvider);
                    int hResult = 0;

                    try
                    {
                        ndbsession = new DbSession(ConnectionString, dbProvider, dbContext, m_nhDialect);
                        ndbsession = m_dicDBSession.AddOrUpdate(sCacheKeyDbContext,
                            ndbsession /* Not relevant for both scenario's */, (key, existingVal) =>
                            {
                                // If already added by another thread, return that, otherwise added session wont be disposed of.
                                return existingVal;
                            });
                    }
                    catch (Exception ce)
                    {
                        hResult = ce.HResult;
                        if (ce is OutOfMemoryException || ce.Message.Contains("System.OutOfMemoryException"))
                        {
                            if (dbContext == DbContext.CONTEXT_CORE && ConfigDornenoOnline.IsDornenoOnlineServer)
                            {
                                Trace.WriteLine("Exiting JOIN Online process because it is out of memory", "WARNING");
                                Environment.Exit(hResult);
                            }
                        }

                        Trace.Write(ce);
                    }

                    if (ndbsession == null && dbContext == DbContext.CONTEXT_CORE && ConfigDornenoOnline.IsDornenoOnlineServer)
                    {
                        TimeSpan tsStarted = DateTime.UtcNow.Subtract(m_dtUtcStarted);
                        if (tsStarted.TotalMinutes > 15)
                        {
                            Trace.WriteLine(
                                $"Exiting JOIN Online process after {tsStarted.TotalMinutes:0.0} minutes of activity because ORM dbSession could not be created.",
                                "WARNING");
                            Environment.Exit(hResult);
                        }
                    }
                }
            }
			return ndbsession;
		}

		private NhibernateDialect DetermineNHibernateDialect()
		{
			NhibernateDialect ndialect = (NhibernateDialect)0; // this is we need the default to be.
			string sDatabaseVersion = string.Empty;
		    if (m_App != null && m_App.Config.ConnectedWithIniFile)
		    {
		        sDatabaseVersion = m_App.Config.IniFile.IniReadValue("DATABASEVERSION");
		    }
		    else
		    {
		        sDatabaseVersion = System.Configuration.ConfigurationManager.AppSettings.Get("DATABASEVERSION");
            }

            if (m_dbProvider == DbProvider.MsSql && string.IsNullOrEmpty(sDatabaseVersion))
            {
                // Set default for mssql (mssql2000, differs a lot from 2005 and not supported so just default to that one.
                int mssqlVersion = 2005;
                // Query database version if a connection exists
                if (m_App != null) // App's responsible i.e. "DefaultDb.Initializing" 
                {
                    string sVersion = SqlFirstString("SELECT @@VERSION");
                    if (sVersion.StartsWith(@"Microsoft SQL Server ") && !int.TryParse(sVersion.Substring(@"Microsoft SQL Server ".Length, 4), out mssqlVersion))
                        mssqlVersion = 2005;
                }
                
				// Create dialect
                sDatabaseVersion = "MsSql" + mssqlVersion;
            }
	    
			// note: 
			// if dbProvider = oracleDataAccess  -> we'll work with the implemented fall back strategy, nhibernate calls a generic oracle implementation for now. 
			Enum.TryParse(sDatabaseVersion, out ndialect);
			return ndialect;
		}

		/// <summary>
		/// Hands the ITEM column names to ExtendedFieldConfiguration; skipped for connections built
		/// without initialisation.
		/// </summary>
		protected void InitExtendedFieldConfiguration()
		{
            // Only read item table fields and store column names for internal use
            if (App.InitializationFlags == App.InitFlags.InitializingWithoutInitDb)
                return;			
                
			ExtendedFieldConfiguration.Init(GetItemDataTableColumns());
		}

        /// <summary>
        /// ITEM column names in upper case, cached on this object and, for one hour per database,
        /// in HttpRuntime.Cache. A null field or the BuildingItemFieldCache flag triggers a lookup.
        /// The shared cache answers first; otherwise SELECT * for the ROOT item is run just for its
        /// schema. An empty result throws internally, is traced, and null is returned.
        /// </summary>
        private string[] GetItemDataTableColumns()
        {
            try
            {
                if (m_asItemDataTableColumns == null || App.InitializationFlags == App.InitFlags.BuildingItemFieldCache)
                {
                    m_asItemDataTableColumns = HttpRuntime.Cache[ItemfieldsCacheKey] as string[];
                    if (m_asItemDataTableColumns != null)
                        return m_asItemDataTableColumns;

                    // Get primary keys of item fields from database and store these in a cache entry.
                    IDbCommand dbCmd = this.CreateCommand(new SqlCommandParam()
                    {
                        IndexHint = Index.NONE,
                        Sql = "SELECT * FROM ITEM WHERE ITEM_KEY = 'ROOT'",
                        AddStatementToCache = false
                    });

                    SqlCommandParam sqlCmd = new SqlCommandParam {DbCommand = dbCmd};

                    DataSet dsRecord = new DataSet("ITEM");
                    ExecuteSqlQuery(dsRecord, "ITEM", sqlCmd);
                    if (dsRecord != null && dsRecord.Tables.Count > 0 && dsRecord.Tables[0] != null)
                    {
                        m_asItemDataTableColumns = dsRecord.Tables[0].Columns.Cast<DataColumn>().Select(x => x.ColumnName.ToUpper()).ToArray();
                        HttpRuntime.Cache.Insert(ItemfieldsCacheKey, m_asItemDataTableColumns, null, DateTime.Now.AddHours(1), Cache.NoSlidingExpiration);
                    }

                    if (m_asItemDataTableColumns == null || m_asItemDataTableColumns.Length == 0)
                    {
                        throw new Exception("Failed to retrieve item table column details");
                    }
                }
            }
            catch (System.Exception ce)
            {
                System.Diagnostics.Trace.WriteLine(ce);
            }

            return m_asItemDataTableColumns;
        }

        /// <summary>
        /// ITEM columns except MEMO, joined with ', '. Example: ITEM_KEY, MEMO and SUBJECT give
        /// 'ITEM_KEY, SUBJECT'. An empty list gives empty text.
        /// </summary>
        public string GetItemFields()
        {
            try
            {
                var asItemDataTableColumns = GetItemDataTableColumns();
                if (asItemDataTableColumns == null || asItemDataTableColumns.Length == 0)
                    return string.Empty;
                
                return asItemDataTableColumns
                    .Where(fld => !string.IsNullOrEmpty(fld) && string.Compare(fld, "MEMO", true) != 0) // Memo already retrieved!
                    .Aggregate((fld1, fld2) => fld1 + ", " + fld2);
            }
            catch (System.Exception ce)
            {
                System.Diagnostics.Trace.WriteLine(ce);
            }

            return string.Empty;
        }

        private string[] m_asItemDataTableColumns;

        /// <summary>
        /// Per-database key: for database docs it is ITEMFIELDSCACHEdocs.
        /// </summary>
        private string ItemfieldsCacheKey
        {
            get
            {
                return ITEMFIELDS_CACHEKEY + (m_sDatabaseName != null ? m_sDatabaseName : string.Empty);
            }
        }
        private const string ITEMFIELDS_CACHEKEY = "ITEMFIELDSCACHE";

        /// <summary>
        /// Clears both the field and the shared cache entry, so the next call reads the schema
        /// again.
        /// </summary>
        public void ResetItemFieldCache()
        {
            try
            {
                m_asItemDataTableColumns = null;
                HttpRuntime.Cache.Remove(ItemfieldsCacheKey);
            }
            catch (System.Exception ce)
            {
                System.Diagnostics.Trace.WriteLine(ce);
            }
        }	

        /// <summary>
        /// Retrieves the specific key for storing an orm instance.
        /// </summary>
        /// <param name="ndbContext"></param>
        /// <returns></returns>
        private string GetDbSessionCacheKey(DbContext ndbContext)
        {		
            // The prefix is the hash of the connection string, computed once and cleared when
            // DatabaseName is set. Example: hash 12345 in CONTEXT_CORE gives
            // 'dbsession_12345_CONTEXT_CORE'. Before a connection string exists, only the context
            // is used.
            if (m_sCurrentDbContextCachePrefix == null && !string.IsNullOrEmpty(m_sConnectionString))
            {
                // Make sure Orm objects are cached per instance/database
                m_sCurrentDbContextCachePrefix = m_sConnectionString.GetHashCode().ToString();
            }

            if (!string.IsNullOrEmpty(m_sCurrentDbContextCachePrefix))
                return String.Format("dbsession_{0}_{1}", m_sCurrentDbContextCachePrefix, ndbContext);
            
            return String.Format("dbsession_{0}", ndbContext);
        }

		/// <summary>
		/// Utility function for converting string db provider to the enum
		/// </summary>
		/// <param name="dbProvider"></param>
		/// <returns></returns>
		private NhibernateDbProvider TranslateDbProvider(DbProvider dbProvider)
		{
			// Oracle and OracleDA map to ORACLE and MySql to MYSQL. Every other provider, ODBC and
			// OleDb included, maps to MSSQL.
			switch (dbProvider)
			{
				case DbProvider.Oracle:
				case DbProvider.OracleDA:
					return NhibernateDbProvider.ORACLE;
				case DbProvider.MySql:
					return NhibernateDbProvider.MYSQL;
				default:
					return NhibernateDbProvider.MSSQL;
			}
		}

		/// <summary>
		/// Provides a default context determination for framework callpoints which take vendorconnection callpoints in the GC route (i.e. GrandResource's capped property lookup methods).
		/// These methods can be overidden in other consumers (Connect.Net WebResource ParallelResource) which can obtain correct state at a higher level.
		/// </summary>
		/// <returns></returns>
		protected virtual DbContext GetDbContext()
		{
			// A current HTTP context means CONTEXT_CONNECT, otherwise CONTEXT_CORE. An exception
			// while checking counts as no context.
			bool ndecosappContextAccessible = false; 

			try
			{
				ndecosappContextAccessible = HttpContext.Current != null;
			}
			catch { }
			
			return ndecosappContextAccessible ? DbContext.CONTEXT_CONNECT : DbContext.CONTEXT_CORE;
		}

		#region Private Shizz

		/// <summary>
		/// Chosen in AfterInitialiseDatabaseVendorConnectionActions and passed to every new
		/// DbSession.
		/// </summary>
		private NhibernateDialect m_nhDialect;

        #endregion
	}
}

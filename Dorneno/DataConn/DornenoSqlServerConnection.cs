using System;
using System.Data;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text;
using System.Collections.Specialized;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;

namespace Dorneno.DataConn
{
	/// <summary>
	/// Implementation of specific query options for SQL Server
	/// </summary>
    public class DornenoSqlServerConnection : Dorneno.DornenoApp.IDornenoDatabaseConnection
    {
		// Connection string to SQL Server
		string m_sConnectionString = null;
		// ref to app
		Dorneno.DornenoApp.App m_App = null;
        string m_sServerVersion = null;
        DefaultDb m_dbGlobal = null;
        private NameValueCollection m_oServerMessages = null;
    
        public DornenoSqlServerConnection() { }
        
        /// <summary>
        /// Stores the references and connection string used by every later call. The connection
        /// string is not checked here, so a bad value shows up only when a connection is first
        /// created or opened.
        /// </summary>
        public void InitDb(Dorneno.DornenoApp.App app, DefaultDb dbGlobal, string sConnectionstring)
        {
            this.m_App = app;
            this.m_dbGlobal = dbGlobal;
            this.m_sConnectionString = sConnectionstring;
        }

        public void TranslateAdminConnect(string sConnectstringFromAdminIni, out string sDbType, out string sServer, out string sDatabase, out string sUser, out string sPassword, out string sPort)
        {
            if (!sConnectstringFromAdminIni.EndsWith(";"))
                sConnectstringFromAdminIni = sConnectstringFromAdminIni + ";";
            sConnectstringFromAdminIni.ToUpper();

            sDbType = "";
            sServer = "";
            sDatabase = "";
            sUser = "";
            sPassword = "";
            sPort = "";

            sDbType = "SQLSERVER";
            DefaultDb.TranslateSqlServerConnectionString(sConnectstringFromAdminIni, ref sServer, ref sDatabase, ref sUser, ref sPassword);
        }

        private void CreateConnectionString(string sDbServerName, string sDbName, string sDbUser, string sDbPassWord, string sPort)
        {
            m_dbGlobal.DatabaseName = sDbName;
            m_dbGlobal.DatabaseServer = sDbServerName;
            m_dbGlobal.DatabaseUser = sDbUser;

            m_sConnectionString = "SERVER=" + sDbServerName + ";DATABASE=" + sDbName
                + ";UID=" + sDbUser + ";PWD=" + sDbPassWord + ";Connection Lifetime=1;";
        }

		/// <summary>
		/// Returns results of parameterized query
		/// </summary>
        public void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords)
        {
            // The connection is created but not opened. The data adapter opens it for Fill and
            // closes it again afterwards. CreateDatabaseConnection returns null if building the
            // connection throws, and that exception is only traced.
            using (SqlConnection connection = CreateDatabaseConnection(false))
            {
                // ParseParams may rewrite sSql (it is passed by ref) and returns a command bound
                // to this connection. The cast below assumes that command is a SqlCommand.
                System.Data.IDbCommand cmd = DornenoParseSql.ParseParams(this, connection, ref sSql);
                using ((SqlCommand)cmd)
                {
                    using (SqlDataAdapter da = new SqlDataAdapter((SqlCommand)cmd))
                    {
                        
                        da.SelectCommand.CommandTimeout = m_dbGlobal.CommandTimeout;
                        if (da.MissingSchemaAction != m_dbGlobal.MissingSchemaAction)
                        {
                            da.MissingSchemaAction = m_dbGlobal.MissingSchemaAction;
                        }							
                        // Only rows from iStartRecord, up to iMaxRecords of them, are added to
                        // sTableName. Rows before the start are still read from the server and
                        // then skipped.
                        da.Fill(dsResult, iStartRecord, iMaxRecords, sTableName);
                    }
                }
            }
        }

        private SqlConnection CreateDatabaseConnection()
        {
            return CreateDatabaseConnection(true);
        }
        private SqlConnection CreateDatabaseConnection(bool bOpen)
        {
            try
            {
                SqlConnection Connection = new SqlConnection(m_sConnectionString);
                if (bOpen)
                    Connection.Open();
                if (Connection.State == ConnectionState.Open)
                {
                    // ServerVersion can only be read on an open connection, so the cached value is
                    // refreshed only when bOpen is true.
                    m_sServerVersion = Connection.ServerVersion;
                }

                // Runs for every connection created here. It drops messages collected from the
                // previous connection, so ServerMessages reflects only the most recent connection.
                InitializeServerMessages(Connection);

                return Connection;
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            // Reached only after an exception. Callers receive null instead of an exception.
            return null;
        }

		/// <summary>
		/// Encodes string for correct usage in SQL statament
		/// </summary>
        public string SqlEncode(string sData, bool bAddDelimiters)
        {
			// A null value passes through unchanged. With delimiters it becomes "''", because
			// concatenating null yields an empty string.
			if (sData != null)
				sData = sData.Replace("'", "''");
 			if (bAddDelimiters)
				sData = "'" + sData + "'";
  			return sData;
		}

        /// <summary>
        /// Encodes string for correct usage in condition after LIKE
        /// </summary>
        public string EncodeLikeCondition(string sCondition)
        {
            // Wraps "[" as "[[]" so it is matched literally in a SQL Server LIKE pattern. "%" and
            // "_" are left as wildcards.
            return sCondition.Replace("[", "[[]") ;
        }


        public string SqlConcat
        {
            get
            {
                //Voor SQL server en Oracle
                return "+";
            }
        }

        public string SqlSubstr(string sInputText, int iStartIndex, int iLength, string sColumnAlias)
        {
            // SQL Server SUBSTRING is 1-based, so callers must pass a 1-based start. For example,
            // ("NAME", 1, 3, "N") gives "SUBSTRING(NAME,1,3) AS N".
            string sRet = "SUBSTRING(" + sInputText + "," + (iStartIndex).ToString() + "," +  (iLength).ToString() + ")";
            if (sColumnAlias != null && sColumnAlias.Length > 0)
            {
                sRet  += " AS " + sColumnAlias;
            }
            return sRet;
        }

        //
        // Zet date om naar string in correcte sql formaat (en binnen limieten SqlDatTime)
        //
        public string DateToSql(DateTime date, bool bUseTime)
        {
            string strRet = string.Empty;
            // DateTime.MinValue is used as the "no date" marker and is written as SQL NULL.
            if (date == DateTime.MinValue)
            {
                strRet = "NULL";
            }
            else
            {
                // Dates earlier than the datetime range of SQL Server cannot be stored. They are
                // logged and written as NULL instead of causing a conversion error.
                if (date < SqlDateTime.MinValue.Value)
                {
                    Trace.WriteLine(String.Format("Date {0} cannot be stored in SQL Server", date), "WARNING");
                    strRet = "NULL";
                }
                else
                {
                    // Style 120 tells CONVERT to read the literal as ODBC canonical yyyy-mm-dd
                    // hh:mi:ss. This relies on IsoDateTime producing that layout.
                    strRet = "CONVERT(datetime, '" + DornenoDate.IsoDateTime(date, bUseTime) + "', 120)";
                }
            }
            return strRet;
        }

        //
        // Binnen SQL12 worden BLOB kolommen niet veelvuldig meer ondersteund en de meeste functies om deze 
        // data te benaderen geven dan ook met vreemde exceptions fouten aan (met name ORA-01036), dus voor 
        // Sql kiezen we hier dan ook maar voor een standaard datacol (veld) update m.b.v een dataset.
        //
        public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond, Encoding encoding, string sSelectStatement, string sInsertStatement)
        {
            try
            {
                using (SqlConnection conn = CreateDatabaseConnection(false))
                {
                    //
                    // Vul eerst een dataset met de reeds bekende gegevens (uit BouwSelectInsertPostStatement())
                    // en als (bij update) de geselecteerde rij ontbreekt dan wordt die eerst met behulp van Insert
                    // aangemaakt. Waarbij de Dataset vervolgens met Fill opnieuw gevuld wordt.
                    //
                    DataSet dsUpdate = new DataSet();
                    using (SqlDataAdapter daUpdate = new SqlDataAdapter())
                    {
                        using (SqlCommandBuilder cmdBuilder = new SqlCommandBuilder(daUpdate))
                        {
                            daUpdate.SelectCommand = new SqlCommand(sSelectStatement, conn);
                            daUpdate.Fill(dsUpdate);
                            // A missing row is inserted only when no condition was given. The
                            // adapter is then refilled, so the new row becomes Rows[0].
                            if (dsUpdate.Tables[0].Rows.Count == 0 && sCond.Length == 0)
                            {
                                m_dbGlobal.SqlExec(sInsertStatement);
                                daUpdate.Fill(dsUpdate);
                            }

                            // Throws if the select statement does not return sBlobColumnName. The
                            // catch below only traces that exception.
                            Type coltype = dsUpdate.Tables[0].Columns[sBlobColumnName].DataType;
                            if (dsUpdate.Tables[0].Rows.Count > 0)
                            {
                                // sBlobColumnName.GetType() is always System.String, so this tests
                                // whether the column is a string column. Any other column type
                                // receives the text encoded to bytes.
                                if (!coltype.Equals(sBlobColumnName.GetType()))
                                {
                                    // Default is byte-array, so we need to convert string to byte array.
                                    if (sBlobData.Length > 0)
                                    {
                                        byte[] btBlobData = encoding.GetBytes(sBlobData);
                                        dsUpdate.Tables[0].Rows[0][sBlobColumnName] = btBlobData;
                                    }
                                    else
                                        dsUpdate.Tables[0].Rows[0][sBlobColumnName] = DBNull.Value;
                                }
                                else
                                {
                                    dsUpdate.Tables[0].Rows[0][sBlobColumnName] = sBlobData;
                                }
                            }

                            // The command builder derives the UPDATE/INSERT from sSelectStatement.
                            // That select therefore has to return the table's key columns. If no
                            // row exists, nothing is changed.
                            daUpdate.Update(dsUpdate);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                // Failures are only traced, so the caller cannot tell whether the column was
                // written.
                return;
            }
        }

        public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond, string sSelectStatement, string sInsertStatement)
        {
            try
            {
                using (SqlConnection conn = CreateDatabaseConnection(false))
                {
                    //
                    // Vul eerst een dataset met de reeds bekende gegevens (uit BouwSelectInsertPostStatement())
                    // en als (bij update) de geselecteerde rij ontbreekt dan wordt die eerst met behulp van Insert
                    // aangemaakt. Waarbij de Dataset vervolgens met Fill opnieuw gevuld wordt.
                    //
                    DataSet dsUpdate = new DataSet();
                    using (SqlDataAdapter daUpdate = new SqlDataAdapter())
                    {
                        using (SqlCommandBuilder cmdBuilder = new SqlCommandBuilder(daUpdate))
                        {
                            daUpdate.SelectCommand = new SqlCommand(sSelectStatement, conn);
                            daUpdate.Fill(dsUpdate);
                            // Same rule as the text overload: a missing row is inserted only
                            // without a condition, then the adapter is refilled.
                            if (dsUpdate.Tables[0].Rows.Count == 0 && sCond.Length == 0)
                            {
                                m_dbGlobal.SqlExec(sInsertStatement);
                                daUpdate.Fill(dsUpdate);
                            }

                            Type coltype = dsUpdate.Tables[0].Columns[sBlobColumnName].DataType;
                            if (dsUpdate.Tables[0].Rows.Count > 0)
                            {                                
                                // The byte array is assigned as given. A null array is not
                                // converted to DBNull here.
                                dsUpdate.Tables[0].Rows[0][sBlobColumnName] = btBlobData;
                            }

                            daUpdate.Update(dsUpdate);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                return;
            }
        }

        //
        // Specifieke code om DataSet te vullen m.b.v parameters
        //
        public void UpdateDataSet(DataSet dsUpdate, string sTable)
        {
            using (SqlConnection connection = CreateDatabaseConnection(false))
            {
                string sCommandText = string.Empty;
                string sCommandValues = string.Empty;

                using (SqlDataAdapter adGeneric = new SqlDataAdapter())
                {
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = connection;
                        //
                        // Maak de SQL-tekst aan, met de ontvangen dataset bekend
                        //
                        foreach (DataColumn col in dsUpdate.Tables[sTable].Columns)
                        {
                            SqlDbType newType = SqlDbType.VarChar;
                            switch (col.DataType.ToString())
                            {
                                case "System.String": newType = SqlDbType.VarChar; break;
                                case "System.Date": newType = SqlDbType.DateTime; break;
                                case "System.DateTime": newType = SqlDbType.DateTime; break;
                                case "System.Int32": newType = SqlDbType.Int; break;
                                // Int64 columns are sent as BigInt and Int16 columns as Int.
                                case "System.Int64": newType = SqlDbType.BigInt; break;
                                case "System.Int16": newType = SqlDbType.Int; break;
                                case "System.Decimal": newType = SqlDbType.Decimal; break;
                                // Unlisted types keep the VarChar default set above.
                                default:
                                    Console.WriteLine("Unknown datatype " + col.DataType.ToString());
                                    break;
                            }
                            // The size is left at 0, so it is taken from each value. The last
                            // argument maps each parameter to the DataColumn of the same name, so
                            // the value is taken from each row at Update time.
                            cmd.Parameters.Add("@" + col.ColumnName, newType, 0, col.ColumnName);
                            if (sCommandText.Length > 0)
                            {
                                sCommandText = sCommandText + ", ";
                                sCommandValues = sCommandValues + ", ";
                            }
                            sCommandText = sCommandText + col.ColumnName;
                            sCommandValues = sCommandValues + "@" + col.ColumnName;
                        }
                        // For example, columns A and B give "INSERT INTO T(A, B) VALUES (@A, @B)".
                        cmd.CommandText = "INSERT INTO " + sTable + "(" + sCommandText + ") VALUES (" + sCommandValues + ")";
                        adGeneric.InsertCommand = cmd;
                        // Only the InsertCommand is set, so only rows in the Added state can be
                        // written.
                        adGeneric.Update(dsUpdate, sTable);
                    }
                }
            }
        }

		/// <summary>
		/// Modifies select statement with information about index
		/// </summary>
		public string AddIndexHint(string sSql, string sIndexHint, string sTableAlias)
		{
			// DELETE statements are returned unchanged, because a table hint is only inserted into
			// SELECT-style text here.
			if ( ! sSql.ToUpper().StartsWith("DELETE FROM"))
			{
				// Remove any additional parameters from index hint
				sIndexHint = sIndexHint.Split(' ')[0];
				// Check if index hint is for an alias other than TABLENAME
				int pos = sIndexHint.LastIndexOf("_");
				// The text before the last underscore names the table. For example, hint
				// "ITEM_IX1" with alias "I" gives the alias "ITEM I". With an empty alias it gives
				// "ITEM", because TrimEnd removes the trailing space.
				if (pos > 0)
				{
					sTableAlias = sIndexHint.ToUpper().Substring(0, pos) + " " + sTableAlias;
					sTableAlias = sTableAlias.TrimEnd();
				}

				// Insert index usage after table alias in
				// FROM <sTableAlias> WHERE
				// FROM ... , <sTableAlias> WHERE
				// FROM <sTableAlias> , ...
				// FROM ... , <sTableAlias> , ...
				pos = 0;
                if (sIndexHint == "PRIMARY")
                {
                    // The primary key has no index name to hint with, so only NOLOCK is added.
                    sIndexHint = " WITH(NOLOCK)"; // no such thing as index(primary), use no index hint (or WITH(NOLOCK)) instead
                }
                else
                {
                    sIndexHint = " WITH(INDEX(" + sIndexHint + "), NOLOCK)";
                }
				
				// The checks require a match after position 0 and run in this order. The first
				// pattern that matches decides where the hint goes.
				if (sSql.ToUpper().IndexOf(" FROM " + sTableAlias + " WHERE ") > 0)
				{
					pos = sSql.ToUpper().IndexOf(" WHERE ");
				}
				else if (sSql.ToUpper().IndexOf(", " + sTableAlias + " WHERE ") > 0)
				{
					pos = sSql.ToUpper().IndexOf(" WHERE ");
				}
				else if (sSql.ToUpper().IndexOf(" FROM " + sTableAlias + ",") > 0)
				{
					// Places the hint directly after the alias, before its comma. The search uses
					// the first occurrence of "alias," in the text.
					pos = sSql.ToUpper().IndexOf(sTableAlias + ",") + sTableAlias.Length;
				}
				else if (sSql.ToUpper().IndexOf(", " + sTableAlias + ",") > 0)
				{
					pos = sSql.ToUpper().IndexOf(sTableAlias + ",") + sTableAlias.Length;
				}
				// If no pattern matched, pos stays 0 and the SQL is returned without a hint.
				if (pos > 0)
				{
                    // For example, "SELECT * FROM ITEM WHERE X=1" with hint "IX1" and alias "ITEM"
                    // gives "SELECT * FROM ITEM  WITH(INDEX(IX1), NOLOCK) WHERE X=1".
                    sSql = sSql.Substring(0, pos) + " " + sIndexHint + sSql.Substring(pos);
				}
			}
			
            return sSql;
		}

        /// <summary>
        /// Modifies string builder select statement with information about index
        /// </summary>
        public void AddIndexHint(ref StringBuilder sbSql, string sIndexHint, string sTableAlias)
        {
            // Skips the hint when the text starts with DELETE FROM (case-insensitive search at
            // index 0).
            if (DornenoGlobal.StringBuilderIndexOf(sbSql, "DELETE FROM", 0, true) != 0)
            {
                // Remove any additional parameters from index hint
                sIndexHint = sIndexHint.Split(' ')[0];
                // Check if index hint is for an alias other than TABLENAME
                int pos = sIndexHint.LastIndexOf("_");
                if (pos > 0)
                {
                    sTableAlias = sIndexHint.ToUpper().Substring(0, pos) + " " + sTableAlias;
                    sTableAlias = sTableAlias.TrimEnd();
                }
                                
                //
                // Insert index usage after table alias in
                // FROM <sTableAlias> WHERE
                // FROM ... , <sTableAlias> WHERE
                // FROM <sTableAlias> , ...
                // FROM ... , <sTableAlias> , ...
                //
                pos = 0;                
                // For "PRIMARY" only NOLOCK is added, as in the string overload.
                if (sIndexHint == "PRIMARY")
                {
                    sIndexHint = " WITH(NOLOCK)";
                }
                else
                {
                    sIndexHint = " WITH(INDEX(" + sIndexHint + "), NOLOCK)";
                }
                                
                if (DornenoGlobal.StringBuilderIndexOf(sbSql, " FROM " + sTableAlias + " WHERE ", 0, true) > 0)
                {
                    pos = DornenoGlobal.StringBuilderIndexOf(sbSql, " WHERE ", 0, true);
                }
                else if (DornenoGlobal.StringBuilderIndexOf(sbSql, ", " + sTableAlias + " WHERE ", 0, true) > 0)
                {
                    pos = DornenoGlobal.StringBuilderIndexOf(sbSql, " WHERE ", 0, true);
                }
                else if (DornenoGlobal.StringBuilderIndexOf(sbSql, " FROM " + sTableAlias + ",", 0, true) > 0)
                {
                    pos = DornenoGlobal.StringBuilderIndexOf(sbSql, (sTableAlias + ","), 0, true) + sTableAlias.Length;
                }
                else if (DornenoGlobal.StringBuilderIndexOf(sbSql, ", " + sTableAlias + ",", 0, true) > 0)
                {
                    pos = DornenoGlobal.StringBuilderIndexOf(sbSql, (sTableAlias + ","), 0, true) + sTableAlias.Length;
                }
                if (pos > 0)
                {
                    // The hint is inserted in place into the caller's builder, without the extra
                    // space the string overload adds.
                    sbSql.Insert(pos, sIndexHint);
                }                
            }            
        }

		/// <summary>
		/// Create UPPER(column) syntax if needed
		/// </summary>
		public string UpperWhenNeeded(string sFieldName)
		{
			// Database does not support collation
			// Compare with IgnoreCaseUnderscore constant
			return sFieldName;
		}

		/// <summary>
		/// Create UPPER(column) expression
		/// </summary>
		public string AllUpper(string sFieldName)
		{
			string sDelimit = string.Empty;
			return "UPPER(" + sFieldName + ")";
		}

		/// <summary>
		/// Get wildcard characters that can be used with LIKE keyword
		/// </summary>
		public string SqlWildcard
		{
			get
			{
				return "%";
			}
		}

		public string IsNull(string sColumn, object oReplaceValue, bool bStringColumn)
		{
            //
			// MSSQLS: Geeft aan of Expression waarde null is. Retourneert TRUE als waarde Expression null is, 
			// of FALSE als dit niet het geval is
            //
			string sResult = string.Empty;
			string sDelimit = string.Empty;
			sResult = "";
			if (bStringColumn) 
				sDelimit = "'";
			// The column is upper-cased. String replacement values get quotes, but embedded quotes
			// are not doubled. For example, ("name", "x", true) gives " ISNULL(NAME, 'x') ".
			return " ISNULL(" + sColumn.ToUpper() + ", " + sDelimit + oReplaceValue.ToString() + sDelimit + ") ";
		}
		public bool SupportsSubSelects
		{
			// Database supports nested SELECT commands, for instance SELECT * FROM TABLE WHERE Color IN ('Red', 'Green', 'Blue')
			get
			{
				return true;
			}
		}

		/// <summary>
		/// iBit is used as a mask value, not as a bit position. For example, iBit 4 tests the third
		/// bit.
		/// </summary>
		public string SqlBit (string sFieldName, int iBit, bool bInvert)
		{
            // The bitwise AND operator is a single ampersand &. For example, applying this operator to 105 and 39: decimal 105 = 0110 1001; decimal 39= 0010 0111; decimal 105 & 39 = 0010 0001
            string sReturn = string.Empty;
			if (bInvert)
				sReturn = "CASE WHEN (CAST(" + sFieldName + " AS BIGINT) & " + iBit.ToString() + ") <> 0 Then '0' Else '1' End";
			else
				sReturn = "(CAST(" + sFieldName + " AS BIGINT) & " + iBit.ToString() + ")";
			return sReturn;
		}

        public void UpdateSqlView(string sUpdTable, string sViewTables, string sSetPart, string sWherePart, string sUpdFlds, string sSelFlds, string sAdoTbl, string sAdoKey, string sOraHint, bool bExecOneByOne)
        {
        }

        public bool FullTextEnabled
        {
            get
            {
                // ColumnProperty returns NULL when the table or column is missing. That is
                // presumably read as 0, which means "not enabled".
                int res = m_dbGlobal.SqlFirstNum("SELECT ColumnProperty(OBJECT_ID('ITEM'), 'SUBJECT1', 'IsFullTextIndexed') AS FTENABLED");
                return (res > 0 ? 1 : 0) == 1;
            }
        }

        public IDbConnection Connection
        {
            get
            {
                // Every read creates a new, unopened connection, which the caller owns and must
                // dispose. It is null if creation failed.
                return CreateDatabaseConnection(false);
            }
        }

        public bool TableExists(string sTableName)
        {
            string sSchema = string.Empty;
            // Parse table name for possible schema name
            if (sTableName.IndexOf('.') > 0)
            {
                string[] lstTables = sTableName.Split('.');
                sSchema = " AND TABLE_SCHEMA = " + m_dbGlobal.SqlEncode(lstTables[lstTables.Length - 2]);
                sTableName = lstTables[lstTables.Length - 1];
            }
            string sSql = string.Format("IF (EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = {1}{0})) SELECT 1 AS res ELSE SELECT 0 AS res", sSchema, m_dbGlobal.SqlEncode(sTableName));
            return m_dbGlobal.SqlFirstNum(sSql) == 1;
        }

        public bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex)
        {
            // Check if DORNENO_USER primary key is already updated

            bool isUpdated = false;
            sDornenoUserPrimaryIndex = string.Empty;

            try
            {
                DataSet ds = new DataSet();
                string sSql = "";
                // The rows are sorted by constraint name and then by ordinal position, so the
                // columns of each PK constraint arrive together and in key order.
                sSql = "SELECT COLUMN_NAME, CONSTRAINT_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE CONSTRAINT_CATALOG = DB_NAME() AND TABLE_NAME = 'DORNENO_USER' AND CONSTRAINT_NAME LIKE 'PK%' ORDER BY CONSTRAINT_NAME, ORDINAL_POSITION";
                m_dbGlobal.SqlQuery(sSql, ds, "DornenoUser");

                if (ds.Tables != null && ds.Tables.Count > 0)
                {
                    int iNumPrimaryKeys = 0;

                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // The constraint that contains USER_KEY is remembered. Only columns of
                        // that constraint that come after the USER_KEY row are counted.
                        if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["COLUMN_NAME"]), "USER_KEY", true) == 0)
                        {
                            sDornenoUserPrimaryIndex = DornenoGlobal.ConvertNullAndTrim(dr["CONSTRAINT_NAME"]);
                            iNumPrimaryKeys++;
                            continue;
                        }                        
                        else if (sDornenoUserPrimaryIndex.Length > 0 && string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["CONSTRAINT_NAME"]), sDornenoUserPrimaryIndex, true) == 0)
                        {
                            iNumPrimaryKeys++;
                            continue;
                        }
                    }

                    // The key counts as updated only when the USER_KEY constraint has at least one
                    // more column, as the composite key (USER_KEY, ITEM_KEY) does.
                    isUpdated = (iNumPrimaryKeys >= 2);
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }

            return isUpdated;
        }

        public string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex)
        {
            // Generate SQL update statement

            StringBuilder sSql = new StringBuilder();

            bool isExisting = (sDornenoUserPrimaryIndex != null && sDornenoUserPrimaryIndex.Length > 0);

            try
            {
                // A column that is part of a primary key must be NOT NULL, so ITEM_KEY is altered
                // first.
                sSql.Append("ALTER TABLE DORNENO_USER ALTER COLUMN ITEM_KEY CHAR(32) NOT NULL;\r\n");
                if (isExisting)
                {
                    // A table can have only one primary key, so the old constraint must be dropped
                    // before the new one is added.
                    sSql.Append("ALTER TABLE DORNENO_USER DROP CONSTRAINT " + sDornenoUserPrimaryIndex + ";\r\n");                    
                }
                sSql.Append("ALTER TABLE DORNENO_USER ADD CONSTRAINT PK_DORNENO_USER PRIMARY KEY NONCLUSTERED (USER_KEY,ITEM_KEY);\r\n");
            }
            catch (Exception e)
            {
                Trace.Write(e);
                // On an exception, the message is appended to the returned script text.
                sSql.Append(e.Message);
            }

            return sSql.ToString();
        }

        public string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes, string sBookListQuery)
        {
            string sRet = string.Empty;
            string sChars = "*|%";
            bool bWildcard = false;

            // Terms separated by '|' are joined with the formula. For example, "a|b" with "AND"
            // gives "a AND b".
            sSearch = String.Join((" " + sFormula + " "), sSearch.Split('|'));
            foreach (string s in sChars.Split('|'))
            {
                if (sSearch.IndexOf(s) >= 0)
                {
                    bWildcard = true;
                    break;
                }
            }
            // Convert wildcards
            sSearch = sSearch.Replace("%", "*");

            // A non-short-circuit OR. Either an EXACT search or any wildcard causes the whole term
            // to be quoted, which CONTAINS requires for prefix terms. For example, abc% becomes
            // "abc*".
            if (string.Compare("EXACT", sFormula) == 0 | bWildcard)
            {
                // Add quotes for exact search or when wildcards are used
                sSearch = "\"" + sSearch + "\"";
            }                                                    

            // This is the top_n_by_rank limit passed to CONTAINSTABLE. It is lower when searches
            // are limited by user profile.
            string sFtomMaxhits = m_App.Config.IndexByUserProfile ? "2000" : "5000";

            // SQL Server syntax;
            // E.g.
            // SELECT * FROM ITEM INNER JOIN CONTAINSTABLE(ITEM, SUBJECT1, '"000*"', 1000) AS KEY_TBL ON ITEM.ITEM_FULLTEXTID = KEY_TBL.[KEY] WHERE ITEM_DOC_TYPE IN ('00', '01') AND ITEM_DELETED IS NULL ORDER BY KEY_TBL.RANK DESC, ITEM_KEY
            sRet = "SELECT " + sFields + ", KEY_TBL.RANK AS SCORE FROM ITEM WITH(NOLOCK) INNER JOIN CONTAINSTABLE(ITEM, *, " + m_dbGlobal.SqlEncode(sSearch) + "," + sFtomMaxhits + ") AS KEY_TBL ON ITEM.";
            // The join uses ITEM_FULLTEXTID when the item has that field, and ITEM_KEY otherwise.
            // The column used must be the full-text key of ITEM.
            if (m_App.Item.IsItemField("ITEM_FULLTEXTID"))
            {
                sRet += "ITEM_FULLTEXTID";
            }
            else
            {
                sRet += "ITEM_KEY";
            }

            sRet += " = KEY_TBL.[KEY] WHERE ITEM_DELETED IS NULL";
            sRet += m_App.Item.ItemArchivedCond(string.Empty);
            sRet += m_App.Item.ItemCreatedCondition(string.Empty);
            if (sItemTypes.Length > 0)
            {
                // sItemTypes is appended as a ready-made condition, not as a value.
                sRet += " AND " + sItemTypes;
            }
            if (m_App.Config.IndexByUserProfile)
            {
                // when doing a fulltext search on full profile. Profile key of item ('books') must be selected by appropriate filter
                sRet += " AND COALESCE(ITEMPROFILE_KEY2, IT_PARENT_KEY) IN ";  // ItemProfile_Key2 is copy of ItemType_ParentKey
                // sBookListQuery must be a subquery that returns a single column of profile keys.
                sRet += "(" + sBookListQuery + ")";
            }
            sRet += " ORDER BY KEY_TBL.RANK DESC, ITEM_KEY";

            return sRet;
        }

		/// <summary>
		/// Create RTRIM(column) syntax if needed
		/// </summary>
        public string RTrimWhenNeeded(string sFieldName)
        {
            // Database does not support collation and RTRIM syntax as part of search
            return sFieldName;
        }

        public string ServerVersion
        {
            get
            {
                // Get SQL Server version info
                if (m_sServerVersion == null)
                {
                    // This opens a connection only to read the version, and disposes it
                    // afterwards. The value is cached for later reads.
                    using (SqlConnection conn = CreateDatabaseConnection())
                    {
                        m_sServerVersion = conn.ServerVersion;
                    }
                }
                return m_sServerVersion;
            }
        }

        public bool AddParameter(IDbCommand cmd, CommandParameter cmdParam)
        {
            try
            {
                SqlParameter sqlParam = cmd.CreateParameter() as SqlParameter;
                // Throws a NullReferenceException, which is caught below, when the command does
                // not create SqlParameter objects.
                sqlParam.ParameterName = m_dbGlobal.FormatParam(cmdParam.ParameterName);
                sqlParam.Direction = ParameterDirection.Input;

                switch (cmdParam.DataType)
                {
                    case DbDataType.String:
                        // Types that are not listed keep the type SqlClient infers from Value.
                        sqlParam.SqlDbType = SqlDbType.Char;
                        break;
                    case DbDataType.Unicode:
                        sqlParam.SqlDbType = SqlDbType.NVarChar;
                        break;
                    case DbDataType.Numeric:
                        sqlParam.SqlDbType = SqlDbType.Decimal;
                        break;
                    case DbDataType.Date:
                        sqlParam.SqlDbType = SqlDbType.DateTime;
                        break;
                }
                sqlParam.Value = cmdParam.Value;
                // The check prevents the same parameter object from being added twice. A parameter
                // with the same name is not detected.
                if (!cmd.Parameters.Contains(sqlParam))
                {
                    cmd.Parameters.Add(sqlParam);
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
            return false;
        }

		/// <summary>
		/// Execute parameterized query and fetch results
		/// </summary>
		public void SqlQuery(IDbCommand cmd, System.Data.DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords)
		{
			// Disposing here also disposes the caller's command, so it cannot be reused after this
			// call.
			using (SqlCommand command = cmd as SqlCommand)
			{
				using (SqlDataAdapter da = new SqlDataAdapter(command))
				{
					if (da.MissingSchemaAction != m_dbGlobal.MissingSchemaAction)
					{
						da.MissingSchemaAction = m_dbGlobal.MissingSchemaAction;
					}
					da.Fill(dsResult, iStartRecord, iMaxRecords, sTableName);						
				}
			}		
		}

        public string ParameterChar
        {
            get
            {
                return "@";
            }
        }

        public void ClearPool(IDbConnection conn)
        {
            SqlConnection sqlConn = conn as SqlConnection;
            if (sqlConn != null)
            {
                // Clears the whole pool that this connection string belongs to, not just this one
                // connection.
                SqlConnection.ClearPool(sqlConn);
            }
        }

		/// <summary>
		/// Returns connection server messages
		/// </summary>
        public NameValueCollection ServerMessages
        {
            get 
            {
                return m_oServerMessages;                
            }
        }

		/// <summary>
		/// Connects connection server message handler
		/// </summary>
        private void InitializeServerMessages(SqlConnection conn)
        {
            try
            {
                if (m_oServerMessages != null)
                {
                    // The old collection is discarded, not reused. conn_InfoMessage creates a new
                    // one when the next message arrives.
                    m_oServerMessages.Clear();
                    m_oServerMessages = null;
                }

                if (conn != null)
                {
                    // The handler is attached once per connection created here. Messages from all
                    // of those connections go into the single shared field.
                    conn.InfoMessage += new SqlInfoMessageEventHandler(conn_InfoMessage);
                }

            }
            catch (Exception e2)
            {
                Trace.Write(e2);
            }
        }

		/// <summary>
		/// SQL Server specific message handler
		/// </summary>
        private void conn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            if (e.Errors.Count > 0)
            {
                if (m_oServerMessages == null)
                {
                    // Created on first use, with capacity for the first batch of messages. Until
                    // then ServerMessages returns null.
                    m_oServerMessages = new NameValueCollection(e.Errors.Count);
                }

                for (int i = 0; i < e.Errors.Count; i++)
                {
                    // The key is the error number. Repeated numbers keep all their messages under
                    // the same key.
                    m_oServerMessages.Add(e.Errors[i].Number.ToString(), e.Errors[i].Message);
                }
            }
        }

        public string DecodeStringValue(string sEncodedValue)
        {
            // Reverses the quote doubling done by SqlEncode. Delimiters added by SqlEncode are not
            // removed.
            string sDecodedValue = sEncodedValue.Replace("''", "'");
            return sDecodedValue;
        }
		
        public void SetSqlCommandContext(IDbCommand cmd, SqlCommandParam sqlCmd) { }
		
        public void SetSqlCommandContext(IDataAdapter da, SqlCommandParam sqlCmd) { }
		
        public bool DisableSqlParameterParsing
		{
			get
			{
				// Without an App, parameter parsing is treated as disabled.
				return this.m_App == null || this.m_App.Config.DisableSqlParameterParsing;
			}
		}
		public bool EnableUnicodeSupport
        {
			get
            {
                // Without an App, Unicode support is treated as off.
                return this.m_App != null && this.m_App.Config.EnableUnicodeSupport;
            }
        }

		/// <summary>
		/// Maximum number of query parameters
		/// </summary>
		public int MaxParameterCount
		{
			get
			{
				// 0 is returned when there is no App.
				int iMax = 0;
				if (this.m_App != null)
				{
					iMax = this.m_App.Config.MaxParameterCount;
				}
				return iMax;
			}
		}

		/// <summary>
		/// Return SQL Server specific data adapter for this connection
		/// </summary>
		public IDataAdapter GetDataAdapter(IDbCommand cmd)
		{
			return new SqlDataAdapter(cmd as SqlCommand);
		}
        
        public void SetStatementCache(IDbCommand cmdRet, bool bAddStatementToCache)
        {
            return;
        }

    }
}

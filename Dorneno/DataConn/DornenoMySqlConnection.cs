using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using MySql.Data.MySqlClient;

namespace Dorneno.DataConn
{
	/// <summary>
	/// Implementation of specific query options for MySQL (and MariaDB), on MySql.Data.
	/// </summary>
	public class DornenoMySqlConnection : IDornenoDatabaseConnection
	{
		string m_sConnectionString = null;
		App m_App = null;
		DefaultDb m_dbGlobal = null;
		string m_sServerVersion = null;
		NameValueCollection m_oServerMessages = null;
		/// <summary>The table of each index, looked up once.</summary>
		readonly ConcurrentDictionary<string, string> m_dicIndexTables = new ConcurrentDictionary<string, string>();

		public void InitDb(App app, DefaultDb dbGlobal, string sConnectionstring)
		{
			m_App = app;
			m_dbGlobal = dbGlobal;
			m_sConnectionString = sConnectionstring;
		}

		/// <summary>
		/// A new connection, opened when bOpen. Every session concatenates strings with || (the
		/// SqlConcat of this class).
		/// </summary>
		private MySqlConnection CreateDatabaseConnection(bool bOpen)
		{
			MySqlConnection conn = new MySqlConnection(m_sConnectionString);
			conn.StateChange += delegate (object sender, StateChangeEventArgs e)
			{
				if (e.CurrentState == ConnectionState.Open)
				{
					using (MySqlCommand cmd = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',PIPES_AS_CONCAT')", conn))
						cmd.ExecuteNonQuery();
				}
			};
			conn.InfoMessage += delegate (object sender, MySqlInfoMessageEventArgs e)
			{
				if (m_oServerMessages == null)
					m_oServerMessages = new NameValueCollection();
				foreach (MySqlError error in e.errors)
					m_oServerMessages.Add(error.Code.ToString(), error.Message);
			};
			if (bOpen)
			{
				conn.Open();
				m_sServerVersion = conn.ServerVersion;
			}
			return conn;
		}

		public IDbConnection Connection
		{
			get { return CreateDatabaseConnection(false); }
		}

		public string ServerVersion
		{
			get
			{
				if (m_sServerVersion == null)
					using (CreateDatabaseConnection(true)) { }
				return m_sServerVersion;
			}
		}

		public NameValueCollection ServerMessages
		{
			get { return m_oServerMessages; }
		}

		public string ParameterChar
		{
			get { return "@"; }
		}

		public bool DisableSqlParameterParsing
		{
			get { return m_App == null || m_App.Config.DisableSqlParameterParsing; }
		}

		public int MaxParameterCount
		{
			get { return m_App == null ? 0 : m_App.Config.MaxParameterCount; }
		}

		public string SqlConcat
		{
			get { return "||"; }
		}

		public bool SupportsSubSelects
		{
			get { return true; }
		}

		/// <summary>
		/// MySQL searches full text when ITEM has a FULLTEXT index.
		/// </summary>
		public bool FullTextEnabled
		{
			get { return m_dbGlobal.GetMySqlFullTextIndex() == 1; }
		}

		public void SqlQuery(IDbCommand cmd, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords)
		{
			using (MySqlDataAdapter da = new MySqlDataAdapter((MySqlCommand)cmd))
			{
				da.MissingSchemaAction = m_dbGlobal.MissingSchemaAction;
				da.Fill(dsResult, iStartRecord, iMaxRecords, sTableName);
			}
		}

		public bool AddParameter(IDbCommand cmd, CommandParameter cmdParam)
		{
			MySqlParameter param = ((MySqlCommand)cmd).CreateParameter();
			param.ParameterName = m_dbGlobal.FormatParam(cmdParam.ParameterName);
			switch (cmdParam.DataType)
			{
				case DbDataType.String:
				case DbDataType.Unicode:
					param.MySqlDbType = MySqlDbType.VarChar;
					break;
				case DbDataType.Numeric:
					param.MySqlDbType = MySqlDbType.Decimal;
					break;
				case DbDataType.Date:
					param.MySqlDbType = MySqlDbType.DateTime;
					break;
			}
			param.Value = cmdParam.Value ?? DBNull.Value;
			cmd.Parameters.Add(param);
			return true;
		}

		public IDataAdapter GetDataAdapter(IDbCommand cmd)
		{
			return new MySqlDataAdapter((MySqlCommand)cmd);
		}

		public void SetSqlCommandContext(IDataAdapter da, SqlCommandParam sqlCmd) { }

		public void SetStatementCache(IDbCommand cmd, bool bAddStatementToCache) { }

		public void ClearPool(IDbConnection conn)
		{
			MySqlConnection.ClearPool((MySqlConnection)conn);
		}

		/// <summary>
		/// DefaultDb has doubled the quotes already; MySQL also reads a backslash as an escape,
		/// so backslashes are doubled too.
		/// </summary>
		public string SqlEncode(string sData, bool bAddDelimiters)
		{
			if (sData != null)
				sData = sData.Replace("\\", "\\\\");
			if (bAddDelimiters)
				sData = "'" + sData + "'";
			return sData;
		}

		/// <summary>
		/// In a MySQL LIKE pattern only % and _ are special, and they are meant as wildcards.
		/// </summary>
		public string EncodeLikeCondition(string sCondition)
		{
			return sCondition;
		}

		public string DateToSql(DateTime date, bool bUseTime)
		{
			return date == DateTime.MinValue ? "NULL" : "'" + DornenoDate.IsoDateTime(date, bUseTime) + "'";
		}

		/// <summary>
		/// MySQL compares case-insensitively, so no UPPER is needed.
		/// </summary>
		public string UpperWhenNeeded(string sFieldName)
		{
			return sFieldName;
		}

		/// <summary>
		/// MySQL ignores trailing spaces when it compares, so no RTRIM is needed.
		/// </summary>
		public string RTrimWhenNeeded(string sFieldName)
		{
			return sFieldName;
		}

		public string AllUpper(string sFieldName)
		{
			return "UPPER(" + sFieldName + ")";
		}

		public string IsNull(string sColumn, object oReplaceValue, bool bStringColumn)
		{
			string sDelimit = bStringColumn ? "'" : string.Empty;
			return " IFNULL(" + sColumn.ToUpper() + ", " + sDelimit + oReplaceValue.ToString() + sDelimit + ") ";
		}

		/// <summary>
		/// iBit is a mask; inverted, the test gives '1' when none of its bits are set.
		/// </summary>
		public string SqlBit(string sFieldName, int iBit, bool bInvert)
		{
			string sTest = "(CAST(" + sFieldName + " AS UNSIGNED) & " + iBit.ToString() + ")";
			return bInvert ? "CASE WHEN " + sTest + " = 0 THEN '1' ELSE '0' END" : sTest;
		}

		/// <summary>
		/// Adds USE INDEX after the table of the index in the FROM part (after its alias when one
		/// is given). An index the database does not have is not hinted, since MySQL would refuse
		/// the query; DELETE and UPDATE statements take no hint.
		/// </summary>
		public string AddIndexHint(string sSql, string sIndexHint, string sTableAlias)
		{
			sIndexHint = sIndexHint.Split(' ')[0];
			string sVerb = sSql.TrimStart().ToUpper();
			if (sVerb.StartsWith("DELETE") || sVerb.StartsWith("UPDATE"))
				return sSql;

			string sTable = m_dicIndexTables.GetOrAdd(sIndexHint.ToUpper(), delegate (string sIndex)
			{
				IDbCommand cmd = m_dbGlobal.CreateCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = @Idx",
					new CommandParameter { ParameterName = "Idx", Value = sIndex, DataType = DbDataType.String });
				return m_dbGlobal.SqlFirstString(cmd);
			});
			if (sTable.Length == 0)
				return sSql;

			string sPattern = @"\bFROM\s+(\w+(\s+(AS\s+)?\w+)?\s*,\s*)*" + Regex.Escape(sTable) + @"\b";
			if (!string.IsNullOrEmpty(sTableAlias))
				sPattern += @"\s+(AS\s+)?" + Regex.Escape(sTableAlias) + @"\b";
			Match match = Regex.Match(sSql, sPattern, RegexOptions.IgnoreCase);
			if (!match.Success)
				return sSql;
			return sSql.Insert(match.Index + match.Length, " USE INDEX (" + sIndexHint + ")");
		}

		public void AddIndexHint(ref StringBuilder sbSql, string sIndexHint, string sTableAlias)
		{
			string sSql = AddIndexHint(sbSql.ToString(), sIndexHint, sTableAlias);
			sbSql.Length = 0;
			sbSql.Append(sSql);
		}

		/// <summary>
		/// A boolean full-text search on the FULLTEXT index of ITEM. Terms are separated by '|'
		/// and joined by the formula (AND, OR or EXACT for the phrase); % and * are wildcards.
		/// </summary>
		public string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes, string sBookListQuery)
		{
			string sColumns = m_dbGlobal.SqlFirstString("SELECT GROUP_CONCAT(COLUMN_NAME ORDER BY SEQ_IN_INDEX) FROM INFORMATION_SCHEMA.STATISTICS"
				+ " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'ITEM' AND INDEX_TYPE = 'FULLTEXT' GROUP BY INDEX_NAME");
			string[] aTerms = sSearch.Replace("%", "*").Split('|');
			string sAgainst;
			if (string.Compare(sFormula, "EXACT", true) == 0)
				sAgainst = "\"" + string.Join(" ", aTerms) + "\"";
			else if (string.Compare(sFormula, "AND", true) == 0)
				sAgainst = "+" + string.Join(" +", aTerms);
			else
				sAgainst = string.Join(" ", aTerms);

			string sMatch = "MATCH(" + sColumns + ") AGAINST (" + m_dbGlobal.SqlEncode(sAgainst) + " IN BOOLEAN MODE)";
			string sRet = "SELECT " + sFields + ", " + sMatch + " AS SCORE FROM ITEM WHERE " + sMatch + " AND ITEM_DELETED IS NULL";
			sRet += m_App.Item.ItemArchivedCond(string.Empty);
			sRet += m_App.Item.ItemCreatedCondition(string.Empty);
			if (sItemTypes.Length > 0)
				sRet += " AND " + sItemTypes;
			if (m_App.Config.IndexByUserProfile)
				sRet += " AND COALESCE(ITEMPROFILE_KEY2, IT_PARENT_KEY) IN (" + sBookListQuery + ")";
			return sRet + " ORDER BY SCORE DESC, ITEM_KEY";
		}

		public bool TableExists(string sTableName)
		{
			IDbCommand cmd = m_dbGlobal.CreateCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @Tbl",
				new CommandParameter { ParameterName = "Tbl", Value = sTableName, DataType = DbDataType.String });
			return m_dbGlobal.SqlFirstNum(cmd) > 0;
		}

		/// <summary>
		/// The primary key of DORNENO_USER is up to date when it holds USER_KEY and at least one
		/// more column (ITEM_KEY).
		/// </summary>
		public bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex)
		{
			sDornenoUserPrimaryIndex = string.Empty;
			DataSet ds = new DataSet();
			m_dbGlobal.SqlQuery("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE()"
				+ " AND TABLE_NAME = 'DORNENO_USER' AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY ORDINAL_POSITION", ds, "DornenoUser");
			if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
				return false;
			sDornenoUserPrimaryIndex = "PRIMARY";
			bool bHasUserKey = ds.Tables[0].Select("COLUMN_NAME = 'USER_KEY'").Length > 0;
			return bHasUserKey && ds.Tables[0].Rows.Count >= 2;
		}

		public string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex)
		{
			StringBuilder sSql = new StringBuilder();
			sSql.Append("ALTER TABLE DORNENO_USER MODIFY ITEM_KEY CHAR(32) NOT NULL;\r\n");
			if (!string.IsNullOrEmpty(sDornenoUserPrimaryIndex))
				sSql.Append("ALTER TABLE DORNENO_USER DROP PRIMARY KEY;\r\n");
			sSql.Append("ALTER TABLE DORNENO_USER ADD PRIMARY KEY (USER_KEY,ITEM_KEY);\r\n");
			return sSql.ToString();
		}

		/// <summary>
		/// Text columns take the text, others its bytes in the given encoding (an empty text is
		/// NULL).
		/// </summary>
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond, Encoding encoding, string sSelectStatement, string sInsertStatement)
		{
			UpdateBlob(sTable, sBlobColumnName, sCond, sSelectStatement, sInsertStatement,
				bTextColumn => bTextColumn ? (object)sBlobData : sBlobData.Length > 0 ? (object)encoding.GetBytes(sBlobData) : DBNull.Value);
		}

		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond, string sSelectStatement, string sInsertStatement)
		{
			UpdateBlob(sTable, sBlobColumnName, sCond, sSelectStatement, sInsertStatement, bTextColumn => btBlobData);
		}

		/// <summary>
		/// Writes the value into the blob column of the row that sSelectStatement reads; a missing
		/// row is inserted first, unless a condition was given. Failures are traced.
		/// </summary>
		private void UpdateBlob(string sTable, string sBlobColumnName, string sCond, string sSelectStatement, string sInsertStatement, Func<bool, object> value)
		{
			try
			{
				using (MySqlConnection conn = CreateDatabaseConnection(true))
				using (MySqlCommand cmd = new MySqlCommand(sSelectStatement, conn))
				{
					bool bTextColumn, bRowExists;
					using (MySqlDataReader reader = cmd.ExecuteReader())
					{
						bTextColumn = reader.GetFieldType(reader.GetOrdinal(sBlobColumnName)) == typeof(string);
						bRowExists = reader.Read();
					}
					if (!bRowExists)
					{
						if (sCond.Length > 0)
							return;
						m_dbGlobal.SqlExec(sInsertStatement);
					}
					cmd.CommandText = "UPDATE " + sTable + " SET " + sBlobColumnName + " = @Blob" + sSelectStatement.Substring(sSelectStatement.IndexOf(" WHERE "));
					cmd.Parameters.AddWithValue("@Blob", value(bTextColumn) ?? DBNull.Value);
					cmd.ExecuteNonQuery();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
		}

		/// <summary>
		/// Inserts the added rows of the table of the DataSet.
		/// </summary>
		public void UpdateDataSet(DataSet dsUpdate, string sTable)
		{
			using (MySqlConnection conn = CreateDatabaseConnection(false))
			using (MySqlDataAdapter da = new MySqlDataAdapter("SELECT * FROM " + DornenoGlobal.GetSafeSqlSymbolList(sTable) + " WHERE 1=0", conn))
			using (MySqlCommandBuilder cmdBuilder = new MySqlCommandBuilder(da))
			{
				da.Update(dsUpdate, sTable);
			}
		}
	}
}

/*
 * Gives three connection classes, for Oracle through two drivers and for Access, a shared base in
 * which InitDb does nothing and every other interface member throws NotSupportedException naming
 * the concrete class; OracleDataAccessClientInstalled is always false.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DataConn
{
	/// <summary>
	/// Stand-in for the vendor classes of databases that can't run here (Oracle through either
	/// driver, Access): they are chosen by DefaultDb as usual, and every call throws
	/// NotSupportedException.
	/// </summary>
	public abstract class DornenoUnavailableConnection : IDornenoDatabaseConnection
	{
		private Exception Unavailable()
		{
			return new NotSupportedException(GetType().Name + ": this database can't be used here.");
		}

		public void InitDb(App app, DefaultDb dbGlobal, string sConnectionstring) { }

		public IDbConnection Connection { get { throw Unavailable(); } }
		public string ServerVersion { get { throw Unavailable(); } }
		public NameValueCollection ServerMessages { get { throw Unavailable(); } }
		public string ParameterChar { get { throw Unavailable(); } }
		public bool DisableSqlParameterParsing { get { throw Unavailable(); } }
		public int MaxParameterCount { get { throw Unavailable(); } }
		public string SqlConcat { get { throw Unavailable(); } }
		public bool SupportsSubSelects { get { throw Unavailable(); } }
		public bool FullTextEnabled { get { throw Unavailable(); } }
		public void SqlQuery(IDbCommand cmd, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords) { throw Unavailable(); }
		public bool AddParameter(IDbCommand cmd, CommandParameter cmdParam) { throw Unavailable(); }
		public IDataAdapter GetDataAdapter(IDbCommand cmd) { throw Unavailable(); }
		public void SetSqlCommandContext(IDataAdapter da, SqlCommandParam sqlCmd) { throw Unavailable(); }
		public void SetStatementCache(IDbCommand cmd, bool bAddStatementToCache) { throw Unavailable(); }
		public void ClearPool(IDbConnection conn) { throw Unavailable(); }
		public string SqlEncode(string sData, bool bAddDelimiters) { throw Unavailable(); }
		public string EncodeLikeCondition(string sCondition) { throw Unavailable(); }
		public string DateToSql(DateTime date, bool bUseTime) { throw Unavailable(); }
		public string UpperWhenNeeded(string sFieldName) { throw Unavailable(); }
		public string RTrimWhenNeeded(string sFieldName) { throw Unavailable(); }
		public string AllUpper(string sFieldName) { throw Unavailable(); }
		public string IsNull(string sColumn, object oReplaceValue, bool bStringColumn) { throw Unavailable(); }
		public string SqlBit(string sFieldName, int iBit, bool bInvert) { throw Unavailable(); }
		public string AddIndexHint(string sSql, string sIndexHint, string sTableAlias) { throw Unavailable(); }
		public void AddIndexHint(ref StringBuilder sbSql, string sIndexHint, string sTableAlias) { throw Unavailable(); }
		public string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes, string sBookListQuery) { throw Unavailable(); }
		public bool TableExists(string sTableName) { throw Unavailable(); }
		public bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex) { throw Unavailable(); }
		public string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex) { throw Unavailable(); }
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond, Encoding encoding, string sSelectStatement, string sInsertStatement) { throw Unavailable(); }
		public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond, string sSelectStatement, string sInsertStatement) { throw Unavailable(); }
		public void UpdateDataSet(DataSet dsUpdate, string sTable) { throw Unavailable(); }
	}

	/// <summary>Stand-in: Oracle through the Oracle client (no Oracle here).</summary>
	public class DornenoOracleConnection : DornenoUnavailableConnection
	{
		public static bool OracleDataAccessClientInstalled
		{
			get { return false; }
		}
	}

	/// <summary>Stand-in: Oracle through the managed driver (no Oracle here).</summary>
	public class DornenoOracleDAConnection : DornenoUnavailableConnection
	{
	}

	/// <summary>Stand-in: Access through OLE DB (no OLE DB under Mono).</summary>
	public class DornenoAccessDataConn : DornenoUnavailableConnection
	{
	}
}

/*
 * Lists the calls the rest of the program makes on App.DataConn: encoding values, running queries
 * and commands, reading single values, index hints, parameters, start-up and schema checks. The
 * query calls come in families that take SQL text, an IDbCommand or a SqlCommandParam.
 */
using System;
using System.Data;
using System.Text;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc.Orm;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The members of the default database connection (Dorneno.DataConn.DefaultDb) that the
	/// program calls through App.DataConn.
	/// </summary>
	public interface IElsaRio
	{
		string SqlEncode(object oData);
		string SqlEncode(string sData);
		string SqlEncode(string sData, bool bAddDelimiters);
		void SqlQuery(string sSql, DataSet dsResult, string sTableName);
		/// <summary>
		/// Index overloads take the hint as an enum whose name is the index name; Index.NONE asks
		/// for no hint.
		/// </summary>
		void SqlQuery(string sSql, DataSet dsResult, string sTableName, Index IndexHint);
		void SqlQuery(string sSql, DataSet dsResult, string sTableName, Index IndexHint, string sTableAlias);
		void SqlQuery(string sSql, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords, Index idxHint);
		void SqlQuery(IDbCommand cmd, DataSet dsResult, string sTableName);
		void SqlQuery(DataSet dsResult, string sTableName, SqlCommandParam sqlCmd);
		int SqlExec(string sSql);
		int SqlExec(string sSql, Index IndexHint);
		int SqlExec(IDbCommand cmd);
		string UpperWhenNeeded(string sFieldName);
		/// <summary>
		/// Callers trim the result and test its length, treating empty as no value.
		/// </summary>
		string SqlFirstString(string sSql);
		string SqlFirstString(string sSql, Index IndexHint);
		string SqlFirstString(string sSql, string sIndexHint);
		string SqlFirstString(IDbCommand cmd);
		string SqlFirstString(SqlCommandParam sqlCmd);
		string AddIndexHint(string sSql, Index idxHint);
		string AddIndexHint(string sSql, Index idxHint, string sTableAlias);
		string AddIndexHint(string sSql, string sIndexHint, string sTableAlias);
		void AddIndexHint(ref StringBuilder sbSql, string sIndexHint, string sTableAlias);
		DbProvider DbType { get; }
		/// <summary>
		/// Item uses it for COUNT(*) queries and tests the result against zero.
		/// </summary>
		int SqlFirstNum(IDbCommand cmd);
		int SqlFirstNum(string sSql);
		int SqlFirstNum(string sSql, Index IndexHint);
		bool UndoTransactionInProgress { get; }
		IDbSession Orm { get; set; }
		string DateToSql(DateTime date, bool bUseTime);
		void AppendUndoTransaction(string sSQL);
		/// <summary>
		/// Email and Item test the result for null, meaning no row was found.
		/// </summary>
		DataRow SqlFirstRow(string sSql);
		DataRow SqlFirstRow(string sSql, Index IndexHint);
		DataRow SqlFirstRow(SqlCommandParam sqlCmd);
		string SqlConcat { get; }
		string IsNull(string sColumn, object oReplaceValue, bool bStringColumn);
		/// <summary>
		/// Both take the SQL and the parameter collection by ref, so the call may change either;
		/// the SqlOp overload also says how the condition joins.
		/// </summary>
		bool AddParamToSqlStatement(ref string sSql, ref CommandParameterCollection CmdParams, string sColumnName, string sTableAlias, string sTableName, object oParamValue, DbDataType ParamDataType);
		bool AddParamToSqlStatement(ref string sSql, ref CommandParameterCollection CmdParams, SqlOp op, string sColumnName, string sTableAlias, string sTableName, object oParamValue, DbDataType ParamDataType);
		string SqlWildcard { get; }
		string EncodeLikeCondition(string sCondition);
		string GetBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName);
		bool ConnectionProblem { get; }
		bool ValidConnection();
		int GetColumnSizeInDatabase(string sTableName, string sColumnName);
		string FindBestIndexHint(string sCondition, string sTableAlias);
		/// <summary>
		/// Three ways to start the connection: a full connection string, a data source with log-on,
		/// or server and database names with log-on; each also takes the vendor.
		/// </summary>
		void InitDb(App app, string sConnectionstring, DbProvider dbServerType);
		void InitDb(App app, DbProvider dbServerType, string sDataSource, string sUser, string sPassWord);
		void InitDb(App app, DbProvider dbServerType, string sDbServerName, string sDbName, string sDbUser, string sDbPassWord);
		IDbCommand CreateCommand(string sSql, params CommandParameter[] dbCmdParams);
		IDbCommand CreateCommand(string sSql, CommandParameterCollection dbCmdParams);
		/// <summary>
		/// Item.SetItemMemo builds its SQL with FormatParam("Memo") and passes CreateCommand a
		/// CommandParameter named "Memo", pairing placeholder and value by that name.
		/// </summary>
		string FormatParam(string sParamName);
		bool ItemColumnExists(string sColumnName);
		bool ItemRelColumnExists(string sColumnName);
		string GetItemFields();
	}
}

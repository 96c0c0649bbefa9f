/*
 * Declares what each database vendor must supply: the open connection and facts about the server,
 * query and parameter handling, the vendor's own pieces of SQL text, and upkeep of tables, keys
 * and blob columns.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The vendor-specific part of a database connection that DefaultDb hands its work to. A
	/// vendor class also has InitDb(App, DefaultDb, string), which DefaultDb calls by name.
	/// </summary>
	public interface IDornenoDatabaseConnection
	{
		IDbConnection Connection { get; }
		string ServerVersion { get; }
		NameValueCollection ServerMessages { get; }
		string ParameterChar { get; }
		bool DisableSqlParameterParsing { get; }
		int MaxParameterCount { get; }
		string SqlConcat { get; }
		bool SupportsSubSelects { get; }
		bool FullTextEnabled { get; }

		/// <summary>
		/// Unlike the IElsaRio query overloads, this one takes an IDbCommand together with a start
		/// record and a maximum count.
		/// </summary>
		void SqlQuery(IDbCommand cmd, DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords);
		bool AddParameter(IDbCommand cmd, CommandParameter cmdParam);
		IDataAdapter GetDataAdapter(IDbCommand cmd);
		void SetSqlCommandContext(IDataAdapter da, SqlCommandParam sqlCmd);
		void SetStatementCache(IDbCommand cmd, bool bAddStatementToCache);
		void ClearPool(IDbConnection conn);

		string SqlEncode(string sData, bool bAddDelimiters);
		string EncodeLikeCondition(string sCondition);
		string DateToSql(DateTime date, bool bUseTime);
		string UpperWhenNeeded(string sFieldName);
		string RTrimWhenNeeded(string sFieldName);
		string AllUpper(string sFieldName);
		string IsNull(string sColumn, object oReplaceValue, bool bStringColumn);
		string SqlBit(string sFieldName, int iBit, bool bInvert);
		/// <summary>
		/// The string overload returns the hinted statement; the builder overload takes it by ref,
		/// so an implementation may edit it in place or replace it.
		/// </summary>
		string AddIndexHint(string sSql, string sIndexHint, string sTableAlias);
		void AddIndexHint(ref StringBuilder sbSql, string sIndexHint, string sTableAlias);
		string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes, string sBookListQuery);

		bool TableExists(string sTableName);
		/// <summary>
		/// The out value is the index name that DornenoUserPrimaryKeyUpdateSqlText takes as its
		/// argument.
		/// </summary>
		bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex);
		string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex);
		/// <summary>
		/// The two overloads differ only in the data: text written with the given Encoding, or raw
		/// bytes that need none.
		/// </summary>
		void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond, Encoding encoding, string sSelectStatement, string sInsertStatement);
		void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond, string sSelectStatement, string sInsertStatement);
		void UpdateDataSet(DataSet dsUpdate, string sTable);
	}
}

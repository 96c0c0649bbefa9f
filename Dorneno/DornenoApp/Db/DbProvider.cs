namespace Dorneno.DornenoApp.Db
{
	/// <summary>
	/// Database vendors. Names that mean the same vendor have the same value.
	/// </summary>
	public enum DbProvider
	{
		MsSql,
		MySql,
		Oracle,
		OracleDA,
		OleDb,
		ODBC,
		PostgreSql,
		IBMDB2,
		MSSQL = MsSql,
		MS_SQL_SERVER = MsSql,
		SqlServer = MsSql,
		ProviderSQLServer = MsSql,
		MYSQL = MySql,
		MY_SQL = MySql,
		ProviderMySQL = MySql,
		ORACLE = Oracle,
		ProviderOracle = Oracle,
		ProviderPostgreSQL = PostgreSql
	}
}

/*
 * Picks the database vendor from fixed markers in a connection string; the constructor sets both
 * properties once.
 */
namespace Dorneno.DornenoApp.Db
{
	/// <summary>
	/// Tells the database vendor of a connection string in the Admin.ini form.
	/// </summary>
	public class ConnectionStringTranslator
	{
		public ConnectionStringTranslator(string sConnectionString)
		{
			string sUp = (sConnectionString ?? string.Empty).ToUpper();
			IsValidConnectionString = true;
			// Tests run in order and the first hit wins: "Provider=OraOLEDB.Oracle;OracleDA=1"
			// gives OracleDA. A null or unmatched string is invalid and leaves DbType at its
			// default, MsSql.
			if (sUp.IndexOf("DRIVER={MYSQL") >= 0)
				DbType = DbProvider.MySql;
			else if (sUp.IndexOf("PROVIDER=MSDAORA") >= 0 || sUp.IndexOf("PROVIDER=ORAOLEDB.ORACLE") >= 0)
				DbType = sUp.IndexOf("ORACLEDA=1") >= 0 ? DbProvider.OracleDA : DbProvider.Oracle;
			else if (sUp.IndexOf("PROVIDER=SQLOLEDB") >= 0 || sUp.IndexOf("PROVIDER=SQLNCLI") >= 0)
				DbType = DbProvider.MsSql;
			else if (sUp.IndexOf("DBQ=") >= 0)
				DbType = DbProvider.OleDb;
			else
				IsValidConnectionString = false;
		}

		public bool IsValidConnectionString { get; private set; }

		public DbProvider DbType { get; private set; }
	}
}

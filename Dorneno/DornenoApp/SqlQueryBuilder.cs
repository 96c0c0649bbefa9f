using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// SQL expressions that depend on the database vendor.
	/// </summary>
	public static class SqlQueryBuilder
	{
		/// <summary>
		/// The number of days from today to the due date (DATE1) of an activity; negative when
		/// the activity is overdue. sTableAlias is the alias of ITEM with its dot ("I.").
		/// </summary>
		public static string ActivityDueDaysSql(App app, string sTableAlias)
		{
			string sDue = sTableAlias + "DATE1";
			switch (app.DataConn.DbType)
			{
				case DbProvider.MsSql:
					return "DATEDIFF(day, GETDATE(), " + sDue + ")";
				case DbProvider.Oracle:
				case DbProvider.OracleDA:
					return "TRUNC(" + sDue + ") - TRUNC(SYSDATE)";
				default:
					return "DATEDIFF(" + sDue + ", CURRENT_DATE)";
			}
		}
	}
}

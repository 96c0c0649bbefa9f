using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// An item: its row of the ITEM table.
	/// </summary>
	public class GaltaNia
	{
		public DataRow ItemDataRow { get; protected set; }
	}

	/// <summary>
	/// A container item (book, folder), read by its key.
	/// </summary>
	public class GaltaNiaContainer : GaltaNia
	{
		public GaltaNiaContainer(string sItemKey, App app)
		{
			string sSql = "SELECT * FROM ITEM WHERE";
			CommandParameterCollection cmdParams = null;
			app.DataConn.AddParamToSqlStatement(ref sSql, ref cmdParams, "ITEM_KEY", "", "ITEM", sItemKey, DbDataType.String);
			DataSet ds = new DataSet();
			app.DataConn.SqlQuery(ds, "ITEM", new SqlCommandParam { Sql = sSql, CmdParams = cmdParams });
			if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
				ItemDataRow = ds.Tables[0].Rows[0];
		}
	}
}

using Dorneno.DataConn;

namespace Dorneno.DornenoApp.Db
{
	public interface ITableInfo
	{
	}

	/// <summary>
	/// A table that DefaultDb.CreateTable creates when it does not exist.
	/// </summary>
	public class TableInfo : ITableInfo
	{
		public string TableName { get; set; }

		/// <summary>The column definitions, e.g. "KEY_ID CHAR(32) NOT NULL, TEXT1 VARCHAR(255)".</summary>
		public string Columns { get; set; }

		public string ToQuery()
		{
			return "CREATE TABLE " + TableName + " (" + Columns + ")";
		}

		/// <summary>
		/// Creates the database objects that belong to the table; a plain table has none.
		/// </summary>
		public virtual void CreateTriggerQuery(DefaultDb db)
		{
		}
	}
}

using System.Data;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// One SQL statement to run: its text or a ready command, its parameters, the rows to fetch
	/// and the index hint.
	/// </summary>
	public class SqlCommandParam
	{
		/// <summary>A field, because the SQL parser rewrites it by reference.</summary>
		public string Sql;
		public IDbCommand DbCommand { get; set; }
		public CommandParameterCollection CmdParams { get; set; }
		public int StartRecord { get; set; }
		public int MaxRecords { get; set; }
		public string IndexHintName { get; set; }
		public Index IndexHint { get; set; }
		public string TableAlias { get; set; }
		public bool AddStatementToCache { get; set; } = true;
	}
}

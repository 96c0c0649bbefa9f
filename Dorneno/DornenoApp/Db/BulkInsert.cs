using Dorneno.DataConn;

namespace Dorneno.DornenoApp.Db
{
	public interface IDornenoBulkInsert
	{
	}

	/// <summary>
	/// Bulk insert through a DefaultDb connection.
	/// </summary>
	public class BulkInsert : IDornenoBulkInsert
	{
		private readonly DefaultDb m_db;

		public BulkInsert(DefaultDb db)
		{
			m_db = db;
		}
	}
}

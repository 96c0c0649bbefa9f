using System;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// What App gives the blob (file) items: the daily disk usage and the connection of the
	/// database file storage.
	/// </summary>
	public partial class App
	{
		private DornenoDailyUsage m_DailyUsage;

		/// <summary>The bytes stored and removed per day (DAILY_USAGE).</summary>
		public DornenoDailyUsage DailyUsage
		{
			get { return m_DailyUsage ?? (m_DailyUsage = new DornenoDailyUsage(this)); }
		}

		/// <summary>The connection of the database file storage: the App's own database.</summary>
		public IElsaRio DbFileStorageDataConn
		{
			get { return DataConn; }
		}

		/// <summary>Writes an audit row, whose data (sAuditData) is given as an object.</summary>
		public void AuditRecord(string sTableName, string sKey, AuditType auditType, string sSql, Index idxHint, object oAuditData)
		{
			AuditRecord(sTableName, sKey, auditType, sSql, idxHint, Convert.ToString(oAuditData));
		}

		/// <summary>The user name, or the application id when the program runs without a user.</summary>
		public string UserNameOrAppId
		{
			get { return string.IsNullOrEmpty(User.UserName) ? AppId : User.UserName; }
		}
	}
}

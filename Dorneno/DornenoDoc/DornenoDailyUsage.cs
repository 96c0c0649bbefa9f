using System;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The disk usage of a day (table DAILY_USAGE): the bytes of files stored and removed, and
	/// the number of actions, per day and action.
	/// </summary>
	public class DornenoDailyUsage
	{
		/// <summary>What was done with a file.</summary>
		public enum UsageAction
		{
			Store,
			ActionUpload,
			ChangeBlob,
			Action_CheckIn,
			Action_CheckInUndo
		}

		private readonly App m_App;

		public DornenoDailyUsage(App app)
		{
			m_App = app;
		}

		/// <summary>Counts an action of lBytes bytes (removed bytes are negative) on today.</summary>
		public void UpdateDailyUsage(UsageAction action, long lBytes)
		{
			string sDay = DateTime.Today.ToString("yyyyMMdd");
			string sAction = action.ToString().ToUpper();
			if (m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DAILY_USAGE SET BYTES = BYTES + {0}, ACTIONS = ACTIONS + 1 WHERE USAGE_DAY = {1} AND USAGE_ACTION = {2}", lBytes, sDay, sAction)) < 1)
				m_App.DataConn.SqlExec(m_App.SqlCommand("INSERT INTO DAILY_USAGE (USAGE_DAY, USAGE_ACTION, BYTES, ACTIONS) VALUES ({0}, {1}, {2}, 1)", sDay, sAction, lBytes));
		}

		/// <summary>Counts a change of a file from lOldSize to lNewSize bytes on today.</summary>
		public void UpdateDailyUsage(UsageAction action, long lOldSize, long lNewSize)
		{
			UpdateDailyUsage(action, lNewSize - lOldSize);
		}

		/// <summary>
		/// True when a file of lOldSize bytes may become lNewSize bytes: when the setting
		/// MAXDAILYUSAGEMB (megabytes a day, 0 for no limit) is not passed by it.
		/// </summary>
		public bool IsUsageAllowed(UsageAction action, long lOldSize, long lNewSize)
		{
			long lMaxMB = DornenoGlobal.ConvertNullToInt64(Config.Get("MAXDAILYUSAGEMB"));
			if (lMaxMB <= 0 || lNewSize <= lOldSize)
				return true;
			long lToday = DornenoGlobal.ConvertNullToInt64(m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT SUM(BYTES) FROM DAILY_USAGE WHERE USAGE_DAY = {0}", DateTime.Today.ToString("yyyyMMdd"))));
			return lToday + lNewSize - lOldSize <= lMaxMB * 1024 * 1024;
		}
	}
}

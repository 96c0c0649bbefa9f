using System;
using System.Data;
using System.Threading;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The sequence counters of DORNENO_LOCK: one row per parent item (ITEM_KEY), child type
	/// (an item type, GLOBALNUM for a hierarchy of books, AUTONUM_FIELD for an autonumber field)
	/// and relation type, holding the last number given (MAX_SEQUENCE), the number of children
	/// (ITEM_COUNT) and of archived children (ARCHIVED_COUNT). A row is changed only by whoever
	/// holds it: LOCKED_BY names him while he does.
	/// </summary>
	public partial class Lock
	{
		/// <summary>How often taking a row is tried, and how long is waited between tries.</summary>
		private const int LOCK_TRIES = 50;
		private const int LOCK_WAIT_MS = 100;

		/// <summary>A row held longer than this is taken over: its holder has stopped.</summary>
		private const int LOCK_STALE_SECONDS = 60;

		private readonly App m_App;

		public Lock(App app)
		{
			m_App = app;
		}

		/// <summary>The condition that a DORNENO_LOCK row is held by nobody.</summary>
		public string LockedByEmptyCondition
		{
			get { return "(LOCKED_BY IS NULL OR LOCKED_BY = '')"; }
		}

		/// <summary>
		/// The digit count at the end of an autonumber format or value ("AB#####" or "AB00042":
		/// 5); sFormat keeps the prefix before it ("AB"). 0 when there is none.
		/// </summary>
		public static int GetAutonumDigits(ref string sFormat)
		{
			int iStart = sFormat.Length;
			while (iStart > 0 && (sFormat[iStart - 1] == '#' || char.IsDigit(sFormat[iStart - 1])))
				iStart--;
			int iDigits = sFormat.Length - iStart;
			sFormat = sFormat.Substring(0, iStart);
			return iDigits;
		}

		public long GetNewSequence(string sParentKey, string sChildType, string sUserName)
		{
			return GetNewSequence(sParentKey, sChildType, string.Empty, sUserName, string.Empty);
		}

		public long GetNewSequence(string sParentKey, string sChildType, string sRelType, string sUserName)
		{
			return GetNewSequence(sParentKey, sChildType, sRelType, sUserName, string.Empty);
		}

		/// <summary>
		/// The next number of the counter; sItemKey (may be empty) is the item that gets it and
		/// is kept as LAST_ITEM_KEY. -1 when the counter can't be taken.
		/// </summary>
		public long GetNewSequence(string sParentKey, string sChildType, string sRelType, string sUserName, string sItemKey)
		{
			sRelType = sRelType ?? string.Empty;
			EnsureLockRow(sParentKey, sChildType, sRelType);
			if (!Acquire(sParentKey, sChildType, sRelType, sUserName))
				return -1;
			try
			{
				m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET MAX_SEQUENCE = MAX_SEQUENCE + 1, LAST_ITEM_KEY = {0} WHERE ITEM_KEY = {1} AND CHILD_TYPE = {2} AND RELTYPE_KEY = {3}",
					sItemKey ?? string.Empty, sParentKey, sChildType, sRelType));
				return m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT MAX_SEQUENCE FROM DORNENO_LOCK WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = {2}",
					sParentKey, sChildType, sRelType));
			}
			finally
			{
				Release(sParentKey, sChildType, sRelType, sUserName);
			}
		}

		/// <summary>Gives a number back: the counter goes down only when lValue is the last number given.</summary>
		public void DecrementLockValue(string sParentKey, string sChildType, string sRelType, long lValue)
		{
			m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET MAX_SEQUENCE = MAX_SEQUENCE - 1 WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = {2} AND MAX_SEQUENCE = {3} AND " + LockedByEmptyCondition,
				sParentKey, sChildType, sRelType ?? string.Empty, lValue));
		}

		/// <summary>An item comes back with its number lValue: the counter rises to it when it is lower.</summary>
		public void UpdateLockOnItemUndelete(string sParentKey, string sChildType, string sRelType, string sUserName, long lValue)
		{
			sRelType = sRelType ?? string.Empty;
			EnsureLockRow(sParentKey, sChildType, sRelType);
			if (!Acquire(sParentKey, sChildType, sRelType, sUserName))
				return;
			try
			{
				m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET MAX_SEQUENCE = {0} WHERE ITEM_KEY = {1} AND CHILD_TYPE = {2} AND RELTYPE_KEY = {3} AND MAX_SEQUENCE < {0}",
					lValue, sParentKey, sChildType, sRelType));
			}
			finally
			{
				Release(sParentKey, sChildType, sRelType, sUserName);
			}
		}

		/// <summary>
		/// True when links to sParentKey take their numbers from a counter: the parent is a book
		/// (AB_ key) or has a counter for the child type and relation type already.
		/// </summary>
		public bool LinkMayUseLockItem(string sParentKey, string sChildType, string sRelType)
		{
			if (sParentKey.StartsWith("AB_"))
				return true;
			return m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM DORNENO_LOCK WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = {2}",
				sParentKey, sChildType, sRelType ?? string.Empty)) > 0;
		}

		public int ResetLockData(string sParentKey, string sChildType)
		{
			return ResetLockData(sParentKey, sChildType, false, false);
		}

		/// <summary>
		/// Counts the live children of the type under the parent again and stores the count and,
		/// unless bCountOnly, the highest number among them. With bCharFilter the type ends in
		/// "-X": only children whose SUBJECT1 starts with X are counted. Returns the count.
		/// </summary>
		public int ResetLockData(string sParentKey, string sChildType, bool bCountOnly, bool bCharFilter)
		{
			string sItemType = sChildType;
			string sFilter = string.Empty;
			int iDash = sChildType.LastIndexOf('-');
			if (bCharFilter && iDash > 0)
			{
				sItemType = sChildType.Substring(0, iDash);
				sFilter = sChildType.Substring(iDash + 1);
			}
			string sFrom = " FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = {1} AND ITEM_DELETED IS NULL" + (sFilter.Length > 0 ? " AND SUBJECT1 LIKE {2}" : string.Empty);
			object[] aValues = sFilter.Length > 0
				? new object[] { sParentKey, sItemType, m_App.DataConn.EncodeLikeCondition(sFilter) + "%" }
				: new object[] { sParentKey, sItemType };
			int iCount = m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*)" + sFrom, aValues));
			int iMax = m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT MAX(IT_SEQUENCE)" + sFrom, aValues));
			EnsureLockRow(sParentKey, sChildType, string.Empty);
			string sUserName = m_App.User.UserName;
			if (Acquire(sParentKey, sChildType, string.Empty, sUserName))
			{
				try
				{
					if (bCountOnly)
						m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET ITEM_COUNT = {0} WHERE ITEM_KEY = {1} AND CHILD_TYPE = {2} AND RELTYPE_KEY = ''",
							iCount, sParentKey, sChildType));
					else
						m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET ITEM_COUNT = {0}, MAX_SEQUENCE = {1} WHERE ITEM_KEY = {2} AND CHILD_TYPE = {3} AND RELTYPE_KEY = ''",
							iCount, Math.Max(iMax, 0), sParentKey, sChildType));
				}
				finally
				{
					Release(sParentKey, sChildType, string.Empty, sUserName);
				}
			}
			return iCount;
		}

		/// <summary>Counts the archived live children of the type under the parent again (ARCHIVED_COUNT).</summary>
		public void UpdateLockArchivedItem(string sParentKey, string sChildType)
		{
			m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET ARCHIVED_COUNT = (SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = {1} AND ARCHIVED = '1' AND ITEM_DELETED IS NULL)"
				+ " WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = ''", sParentKey, sChildType));
		}

		/// <summary>
		/// Creates the counter when there is none, starting at the highest number its live
		/// children have (of ITEM, or of ITEMREL for a relation type).
		/// </summary>
		private void EnsureLockRow(string sParentKey, string sChildType, string sRelType)
		{
			IElsaRio db = m_App.DataConn;
			if (db.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM DORNENO_LOCK WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = {2}", sParentKey, sChildType, sRelType)) > 0)
				return;
			int iMax = sRelType.Length == 0
				? db.SqlFirstNum(m_App.SqlCommand("SELECT MAX(IT_SEQUENCE) FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = {1} AND ITEM_DELETED IS NULL", sParentKey, sChildType))
				: db.SqlFirstNum(m_App.SqlCommand("SELECT MAX(SEQUENCE) FROM ITEMREL WHERE PARENT_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = {2} AND ITEMREL_DELETED IS NULL", sParentKey, sChildType, sRelType));
			// Two programs may create the row at once: the primary key lets one of them fail.
			db.SqlExec(m_App.SqlCommand("INSERT INTO DORNENO_LOCK (ITEM_KEY, CHILD_TYPE, RELTYPE_KEY, MAX_SEQUENCE, ITEM_COUNT, ARCHIVED_COUNT) VALUES ({0}, {1}, {2}, {3}, 0, 0)",
				sParentKey, sChildType, sRelType, Math.Max(iMax, 0)));
		}

		/// <summary>Takes the row for sUserName; false when others hold it all the time tried.</summary>
		private bool Acquire(string sParentKey, string sChildType, string sRelType, string sUserName)
		{
			string sHolder = string.IsNullOrEmpty(sUserName) ? m_App.AppId : sUserName;
			for (int i = 0; i < LOCK_TRIES; i++)
			{
				DateTime dtNow = DateTime.Now;
				if (m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET LOCKED_BY = {0}, LOCK_DATE = {1} WHERE ITEM_KEY = {2} AND CHILD_TYPE = {3} AND RELTYPE_KEY = {4} AND (" + LockedByEmptyCondition.Trim('(', ')') + " OR LOCK_DATE < {5})",
					sHolder, dtNow, sParentKey, sChildType, sRelType, dtNow.AddSeconds(-LOCK_STALE_SECONDS))) > 0)
					return true;
				Thread.Sleep(LOCK_WAIT_MS);
			}
			return false;
		}

		private void Release(string sParentKey, string sChildType, string sRelType, string sUserName)
		{
			string sHolder = string.IsNullOrEmpty(sUserName) ? m_App.AppId : sUserName;
			m_App.DataConn.SqlExec(m_App.SqlCommand("UPDATE DORNENO_LOCK SET LOCKED_BY = NULL, LOCK_DATE = NULL WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1} AND RELTYPE_KEY = {2} AND LOCKED_BY = {3}",
				sParentKey, sChildType, sRelType, sHolder));
		}

		/// <summary>
		/// An item of the type below the parent went from sOldValue to sNewValue: the character
		/// filter counts (child type TYPE-X, see ResetLockData) of the first characters of both
		/// values are counted again, where they are kept.
		/// </summary>
		public void UpdateCharFilterLockValue(string sParentKey, string sChildType, string sOldValue, string sNewValue, string sUserName, string sItemKey, long lOldValue)
		{
			foreach (string sValue in new string[] { sOldValue, sNewValue })
			{
				if (string.IsNullOrEmpty(sValue))
					continue;
				string sFilterType = sChildType + "-" + sValue.Substring(0, 1).ToUpper();
				if (m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM DORNENO_LOCK WHERE ITEM_KEY = {0} AND CHILD_TYPE = {1}", sParentKey, sFilterType)) > 0)
					ResetLockData(sParentKey, sFilterType, false, true);
			}
		}
	}
}

using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Item functions of an App that work on the ITEM table directly.
	/// </summary>
	public class Item
	{
		public delegate void ProgressChanged(int iPercentage, string sMessage);

		private readonly App m_App;

		public Item(App app)
		{
			m_App = app;
		}

		/// <summary>The state of the running background task, for display.</summary>
		public string Status { get; set; }

		/// <summary>The progress of the running background task, in percent.</summary>
		public int Progress { get; private set; }

		public void SetProgress(int iPercentage)
		{
			Progress = iPercentage;
		}

		/// <summary>
		/// Sets the MEMO of an item; false when there is no such item.
		/// </summary>
		public bool SetItemMemo(string sItemKey, string sMemo)
		{
			IElsaRio db = m_App.DataConn;
			return db.SqlExec(db.CreateCommand("UPDATE ITEM SET MEMO=" + db.FormatParam("Memo") + " WHERE ITEM_KEY=" + db.FormatParam("Key"),
				new CommandParameter { ParameterName = "Memo", Value = sMemo, DataType = DbDataType.Unicode },
				new CommandParameter { ParameterName = "Key", Value = sItemKey, DataType = DbDataType.String })) > 0;
		}

		public bool IsItemField(string sFieldName)
		{
			return m_App.DataConn.ItemColumnExists(sFieldName);
		}

		/// <summary>
		/// The condition that leaves out archived items of an item type; no item type is
		/// archived here, so there is none.
		/// </summary>
		public string ItemArchivedCond(string sItemType)
		{
			return string.Empty;
		}

		/// <summary>
		/// The condition that leaves out items that are not created yet; items are created at
		/// once here, so there is none.
		/// </summary>
		public string ItemCreatedCondition(string sItemType)
		{
			return string.Empty;
		}
	}
}

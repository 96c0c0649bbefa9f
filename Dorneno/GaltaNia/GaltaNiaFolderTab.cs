using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A folder tab (TABS item): a tab sheet of folders that shows the documents linked to it
	/// (relation type BTABS, the tab being the parent).
	/// </summary>
	public class GaltaNiaFolderTab : GaltaNia
	{
		private const string TABRELTYPE = "BTABS";

		public GaltaNiaFolderTab(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaFolderTab() { }

		/// <summary>
		/// Shows the document sItemKey on this tab, when it is linked to the folder sFolderKey and
		/// not on the tab yet.
		/// </summary>
		public void LinkFolderTab(string sItemKey, string sFolderKey)
		{
			try
			{
				if (string.IsNullOrEmpty(sItemKey) || string.IsNullOrEmpty(ItemKey))
					return;
				IElsaRio db = Application.DataConn;
				if (!string.IsNullOrEmpty(sFolderKey) && CountRel(db, sFolderKey, sItemKey, "FOLDERDOC1") == 0)
					return;
				if (CountRel(db, ItemKey, sItemKey, TABRELTYPE) == 0)
					LinkItemByKey(sItemKey, TABRELTYPE, false);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// Takes the document sItemKey off the folder tabs when it leaves the folder sFolderKey and
		/// is not linked to another folder that could still show it.
		/// </summary>
		public void UnLinkFolderTab(string sItemKey, string sFolderKey)
		{
			try
			{
				if (string.IsNullOrEmpty(sItemKey))
					return;
				IElsaRio db = Application.DataConn;
				int iOtherFolders = db.SqlFirstNum(db.CreateCommand(
					"SELECT COUNT(*) FROM ITEMREL WHERE CHILD_KEY=" + db.FormatParam("Item") + " AND PARENT_KEY<>" + db.FormatParam("Folder") +
					" AND RELTYPE_KEY='FOLDERDOC1' AND ITEMREL_DELETED IS NULL",
					new CommandParameter { ParameterName = "Item", Value = sItemKey, DataType = DbDataType.String },
					new CommandParameter { ParameterName = "Folder", Value = sFolderKey ?? string.Empty, DataType = DbDataType.String }));
				if (iOtherFolders > 0)
					return;
				db.SqlExec(db.CreateCommand(
					"UPDATE ITEMREL SET ITEMREL_DELETED=" + db.FormatParam("Deleted") + " WHERE CHILD_KEY=" + db.FormatParam("Item") +
					" AND RELTYPE_KEY='" + TABRELTYPE + "' AND ITEMREL_DELETED IS NULL",
					new CommandParameter { ParameterName = "Deleted", Value = DateTime.Now, DataType = DbDataType.Date },
					new CommandParameter { ParameterName = "Item", Value = sItemKey, DataType = DbDataType.String }));
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// The live tabs (TABS items) of the folder sFolderKey, linked to it by BTABS, as table
		/// values: a DataSet with the table ITEM (VALUEMEMBER the key, DISPLAYMEMBER the name,
		/// TEXT1), in the order of the links, only those whose name starts with sStartsWith.
		/// </summary>
		public DataSet GetFolderTabs(string sFolderKey, string sStartsWith)
		{
			DataSet ds = new DataSet("ITEMS");
			try
			{
				IElsaRio db = Application.DataConn;
				string sSql = "SELECT I.ITEM_KEY AS VALUEMEMBER, I.TEXT1 AS DISPLAYMEMBER FROM ITEM I, ITEMREL R WHERE I.ITEMTYPE_KEY = 'TABS' AND I.ITEM_DELETED IS NULL"
					+ " AND R.RELTYPE_KEY = '" + TABRELTYPE + "' AND R.ITEMREL_DELETED IS NULL AND ((R.PARENT_KEY = I.ITEM_KEY AND R.CHILD_KEY = {0}"
					+ ") OR (R.CHILD_KEY = I.ITEM_KEY AND R.PARENT_KEY = {0}))";
				string sLike = string.Empty;
				if (!string.IsNullOrEmpty(sStartsWith))
				{
					sSql += " AND " + db.UpperWhenNeeded("I.TEXT1") + " LIKE {1}";
					sLike = db.EncodeLikeCondition(sStartsWith.ToUpper()) + "%";
				}
				db.SqlQuery(Application.SqlCommand(sSql + " ORDER BY R.SEQUENCE, I.TEXT1", sFolderKey, sLike), ds, "ITEM");
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return ds;
		}

		/// <summary>The number of live relations of type sRelType from sParentKey to sChildKey.</summary>
		private static int CountRel(IElsaRio db, string sParentKey, string sChildKey, string sRelType)
		{
			return db.SqlFirstNum(db.CreateCommand(
				"SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY=" + db.FormatParam("Parent") + " AND CHILD_KEY=" + db.FormatParam("Child") +
				" AND RELTYPE_KEY=" + db.FormatParam("RelType") + " AND ITEMREL_DELETED IS NULL",
				new CommandParameter { ParameterName = "Parent", Value = sParentKey, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "Child", Value = sChildKey, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "RelType", Value = sRelType, DataType = DbDataType.String }));
		}

		/// <summary>Shows the document sItemKey on the tab sTabKey of the folder sFolderKey (see LinkFolderTab).</summary>
		public void LinkFolderTab(string sTabKey, string sItemKey, string sFolderKey)
		{
			ItemKey = sTabKey;
			LinkFolderTab(sItemKey, sFolderKey);
		}
	}
}

using System;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The rights of a user on an item, from the rows of ITEMPROFILE_USER: the rows of the user
	/// first, else those of the user's profile, else the row for all users. An item that has
	/// rows only for other users or profiles gives no rights; an item without rows gives all
	/// rights the item allows (a deleted item can only be viewed).
	/// </summary>
	public class DornenoRights
	{
		public const int RIGHT_NONE = 0;
		public const int RIGHT_VIEW = 1;
		public const int RIGHT_EDIT = 2;
		public const int RIGHT_ADD = 4;
		public const int RIGHT_ARCHIVE = 8;
		public const int RIGHT_ALL = 15;

		private readonly App m_App;
		private int m_iRights = RIGHT_ALL;

		/// <summary>
		/// Rights to be set (SetUserItemRights); as rights of no item it allows all.
		/// </summary>
		public DornenoRights(App app)
		{
			m_App = app;
		}

		public DornenoRights(App app, IGaltaNia item, DornenoUser user)
			: this(app, item.ItemKey, item.ItemType, user.UserName, user.UserProfileKey)
		{
			DataRow drItem = item.ItemDataRow;
			if (drItem != null && drItem.Table.Columns.Contains("ITEM_DELETED") && !(drItem["ITEM_DELETED"] is DBNull))
				m_iRights &= RIGHT_VIEW;
		}

		/// <summary>
		/// The rights of the user sUserName with the profile (or profiles, separated by '|' or
		/// ',') sUserProfileKey on the item sItemKey.
		/// </summary>
		public DornenoRights(App app, string sItemKey, string sItemType, string sUserName, string sUserProfileKey)
			: this(app)
		{
			m_iRights = LoadRights(sItemKey, sUserName ?? string.Empty, "|" + (sUserProfileKey ?? string.Empty).Replace(',', '|').ToUpper() + "|");
		}

		public bool MayView
		{
			get { return (m_iRights & RIGHT_VIEW) != 0; }
		}

		public bool MayEdit
		{
			get { return (m_iRights & RIGHT_EDIT) != 0; }
		}

		public bool MayAdd
		{
			get { return (m_iRights & RIGHT_ADD) != 0; }
		}

		public bool MayArchive
		{
			get { return (m_iRights & RIGHT_ARCHIVE) != 0; }
		}

		private int LoadRights(string sItemKey, string sUserName, string sProfiles)
		{
			IElsaRio db = m_App.DataConn;
			DataSet ds = new DataSet();
			db.SqlQuery(db.CreateCommand("SELECT USER_KEY, USERPROFILE_KEY, ITEMRIGHT_KEY FROM ITEMPROFILE_USER WHERE ITEM_KEY=" + db.FormatParam("Key"),
				new CommandParameter { ParameterName = "Key", Value = sItemKey, DataType = DbDataType.String }), ds, "ITEMPROFILE_USER");

			int iUser = -1, iProfile = -1, iAll = -1;
			bool bOthers = false;
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				string sUser = DornenoGlobal.ConvertNullAndTrim(dr["USER_KEY"]);
				string sProfile = DornenoGlobal.ConvertNullAndTrim(dr["USERPROFILE_KEY"]);
				int iRights = RightsFromKey(DornenoGlobal.ConvertNullAndTrim(dr["ITEMRIGHT_KEY"]));
				if (sUser.Length > 0 && string.Compare(sUser, sUserName, true) == 0)
					iUser = Math.Max(iUser, 0) | iRights;
				else if (sUser.Length == 0 && sProfile.Length > 0 && sProfiles.IndexOf("|" + sProfile.ToUpper() + "|") >= 0)
					iProfile = Math.Max(iProfile, 0) | iRights;
				else if (sUser.Length == 0 && sProfile.Length == 0)
					iAll = Math.Max(iAll, 0) | iRights;
				else
					bOthers = true;
			}
			if (iUser >= 0)
				return iUser;
			if (iProfile >= 0)
				return iProfile;
			if (iAll >= 0)
				return iAll;
			return bOthers ? RIGHT_NONE : RIGHT_ALL;
		}

		/// <summary>
		/// The rights of an ITEMRIGHT_KEY: "0N" none; else view, and C edit, A add, D archive.
		/// </summary>
		private static int RightsFromKey(string sRightKey)
		{
			string sKey = sRightKey.ToUpper();
			if (sKey.IndexOf('N') >= 0)
				return RIGHT_NONE;
			return RIGHT_VIEW | (sKey.IndexOf('C') >= 0 ? RIGHT_EDIT : 0) | (sKey.IndexOf('A') >= 0 ? RIGHT_ADD : 0) | (sKey.IndexOf('D') >= 0 ? RIGHT_ARCHIVE : 0);
		}

		private static string KeyFromRights(int iRights)
		{
			if ((iRights & RIGHT_ALL) == RIGHT_NONE)
				return "0N";
			return "0" + ((iRights & RIGHT_EDIT) != 0 ? "C" : "") + ((iRights & RIGHT_ADD) != 0 ? "A" : "") + ((iRights & RIGHT_ARCHIVE) != 0 ? "D" : "");
		}

		/// <summary>
		/// Gives the user sUserName the rights iRights (RIGHT_VIEW | RIGHT_EDIT | ..., 15 all) on
		/// the item sItemKey, in place of the rights the user had there.
		/// </summary>
		public void SetUserItemRights(string sUserName, string sItemKey, int iRights)
		{
			IElsaRio db = m_App.DataConn;
			CommandParameter[] aParams = {
				new CommandParameter { ParameterName = "Right", Value = KeyFromRights(iRights), DataType = DbDataType.String },
				new CommandParameter { ParameterName = "Item", Value = sItemKey, DataType = DbDataType.String },
				new CommandParameter { ParameterName = "UserName", Value = sUserName, DataType = DbDataType.String } };
			if (db.SqlExec(db.CreateCommand("UPDATE ITEMPROFILE_USER SET ITEMRIGHT_KEY=" + db.FormatParam("Right")
				+ " WHERE ITEM_KEY=" + db.FormatParam("Item") + " AND USER_KEY=" + db.FormatParam("UserName"), aParams)) < 1)
			{
				db.SqlExec(db.CreateCommand("INSERT INTO ITEMPROFILE_USER (ITEMRIGHT_KEY, ITEM_KEY, USER_KEY, ITEMPROFILE_USER_KEY) VALUES ("
					+ db.FormatParam("Right") + ", " + db.FormatParam("Item") + ", " + db.FormatParam("UserName") + ", " + db.FormatParam("RowKey") + ")",
					aParams[0], aParams[1], aParams[2],
					new CommandParameter { ParameterName = "RowKey", Value = DornenoGlobal.DornenoGetUID(), DataType = DbDataType.String }));
			}
		}
	}
}

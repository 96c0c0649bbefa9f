using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The user a program runs for: the USRINFO item whose TEXT7 is the user name of the
	/// USERNAME setting (by default the name the program runs under), with its row in
	/// DORNENO_USER (the user key, ADMIN_RIGHTS and the list of ACTION_RIGHTS). The user's states
	/// and variables are kept in APP_STATUS.
	/// </summary>
	public partial class DornenoUser
	{
		/// <summary>Rights on action buttons; a user holds those his ACTION_RIGHTS list names.</summary>
		public enum DornenoActionButtonRights
		{
			ArchiveRight,
			Arc_HandleToArchive,
			CheckInOrCheckOutDelegate,
			ViewAudit
		}

		/// <summary>How the user works at the moment.</summary>
		public enum UserMode
		{
			None,
			InternalDiscussion
		}

		/// <summary>The STATUS_LEVEL of the user's own states; a higher level holds one state for all users.</summary>
		private const int LEVEL_OWN = 0;

		private readonly App m_App;
		private bool m_bLoaded;
		private bool m_bRecentContainerMade;
		private string m_sUserItemKey = string.Empty;
		private string m_sUserKey18 = string.Empty;
		private string m_sFullName = string.Empty;
		private bool m_bAdminRights;
		private string m_sActionRights = "||";

		public DornenoUser(App app)
		{
			m_App = app;
			UserName = Config.Get("USERNAME", Environment.UserName);
			Mode = UserMode.None;
			JoinNowAppMode joinNowAppMode;
			CurrentJoinNowAppMode = Enum.TryParse(Config.Get("JOINNOWAPPMODE"), true, out joinNowAppMode) ? joinNowAppMode : JoinNowAppMode.None;
		}

		public string UserName { get; private set; }

		public string Language
		{
			get { return m_App.Config.Language; }
		}

		public UserMode Mode { get; set; }

		public JoinNowAppMode CurrentJoinNowAppMode { get; set; }

		/// <summary>The key of the user's USRINFO item; empty when the user has none.</summary>
		public string UserItemKey
		{
			get { Load(); return m_sUserItemKey; }
		}

		/// <summary>
		/// The key of the user's item, after making the user book of a string key (a container
		/// of that type under the user's item, named by the string) when the user has none yet.
		/// </summary>
		public string AddUserBook(string sStringKey, string sItemType)
		{
			string sUserItemKey = UserItemKey;
			string sName = m_App.LoadString(sStringKey);
			if (m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY = {0} AND ITEMTYPE_KEY = {1} AND TEXT1 = {2} AND ITEM_DELETED IS NULL",
				sUserItemKey, sItemType, sName)) == 0)
			{
				Dorneno.GaltaNia.IGaltaNia book = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
				book.Application = m_App;
				if (book.NewItem(sUserItemKey, sItemType))
				{
					book.ItemDataRow["TEXT1"] = sName;
					book.Commit();
				}
			}
			return sUserItemKey;
		}

		/// <summary>
		/// The user key (DORNENO_USER.USER_KEY) in 18 characters, so that it fits in item keys; the
		/// user name when the user has no item.
		/// </summary>
		public string UserKey18
		{
			get
			{
				Load();
				if (m_sUserKey18.Length == 0)
					return UserName.Length > 18 ? UserName.Substring(0, 18) : UserName;
				return m_sUserKey18;
			}
		}

		/// <summary>First name, prefix and surname.</summary>
		public string FullName
		{
			get { Load(); return m_sFullName; }
		}

		/// <summary>The address type of new contacts: Z (business), P (private) or an ADDRESSTYPE item key.</summary>
		public string DefaultAddressType
		{
			get
			{
				string sType = GetUserVar("DEFAULTADDRESSTYPE");
				return sType.Length > 0 ? sType : "Z";
			}
		}

		public bool MayEditProcessedItem
		{
			get { return HasRight("EditProcessedItem"); }
		}

		/// <summary>The key of the first user profile the user belongs to; empty when none.</summary>
		public string UserProfileKey
		{
			get
			{
				DataTable dt = UserProfiles();
				return dt.Rows.Count > 0 ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0]["ITEM_KEY"]) : string.Empty;
			}
		}

		/// <summary>The names of the user profiles the user belongs to, as NAME|NAME.</summary>
		public string UserProfileNames
		{
			get
			{
				List<string> lstNames = new List<string>();
				foreach (DataRow dr in UserProfiles().Rows)
					lstNames.Add(DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]));
				return string.Join("|", lstNames.ToArray());
			}
		}

		public bool IsSuperAdmin()
		{
			return string.Compare(UserName, "SUPERADMIN", true) == 0;
		}

		public bool IsAdminUser()
		{
			Load();
			return m_bAdminRights || IsSuperAdmin();
		}

		public bool MayCheckInOut()
		{
			return HasRight("CheckInOut");
		}

		public bool CheckActionButtonRight(DornenoActionButtonRights right)
		{
			return HasRight(right.ToString());
		}

		/// <summary>A right on the check-in and check-out buttons: it needs the check-in/out right too.</summary>
		public bool CheckInOrCheckOutButtonRight(DornenoActionButtonRights right)
		{
			return MayCheckInOut() && HasRight(right.ToString());
		}

		/// <summary>True when the user of sUserName made this user his delegate (relation USERDELEGATE).</summary>
		public bool IsDelegateFor(string sUserName)
		{
			string sOtherItemKey = ItemKeyFromUserName(sUserName);
			if (sOtherItemKey.Length == 0 || UserItemKey.Length == 0)
				return false;
			return m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEMREL WHERE PARENT_KEY = {0} AND CHILD_KEY = {1} AND RELTYPE_KEY = {2} AND ITEMREL_DELETED IS NULL",
				sOtherItemKey, UserItemKey, "USERDELEGATE")) > 0;
		}

		/// <summary>The user name (TEXT7) of a USRINFO item; empty when it is none.</summary>
		public string UserNameFromItemKey(string sItemKey)
		{
			return m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT TEXT7 FROM ITEM WHERE ITEM_KEY = {0} AND ITEMTYPE_KEY = 'USRINFO'", sItemKey ?? string.Empty));
		}

		/// <summary>The key of the live USRINFO item whose full name is sFullName; empty when none.</summary>
		public string ItemKeyFromFullName(string sFullName)
		{
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand("SELECT ITEM_KEY, FIRSTNAME, PREFIX, SURNAME FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND ITEM_DELETED IS NULL AND SURNAME IS NOT NULL"), ds, "ITEM");
			if (ds.Tables.Count > 0)
			{
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					if (string.Compare(BuildFullName(dr), (sFullName ?? string.Empty).Trim(), true) == 0)
						return DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// An ITEM_APPLIES_TO list (|NAME|#PROFILE|) as it is shown: the users by their full
		/// names, the profiles (#PROFILE) by their names, separated by "; ".
		/// </summary>
		public string TranslateItemAppliesToValue(string sValue)
		{
			List<string> lstShown = new List<string>();
			foreach (string sEntry in NormalizeItemAppliesToValue(sValue).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string sShown = sEntry;
				if (sEntry.StartsWith("#"))
				{
					sShown = m_App.DataConn.SqlFirstString(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT PROFILE_NAME FROM ITEMPROFILE WHERE ITEMPROFILE_KEY = {0}", sEntry.Substring(1)) });
					if (sShown.Length == 0)
						sShown = sEntry.Substring(1);
				}
				else
				{
					DataRow dr = m_App.DataConn.SqlFirstRow(new SqlCommandParam
					{
						DbCommand = m_App.SqlCommand("SELECT FIRSTNAME, PREFIX, SURNAME FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND UPPER(TEXT7) = {0} AND ITEM_DELETED IS NULL", sEntry.ToUpper())
					});
					if (dr != null && BuildFullName(dr).Length > 0)
						sShown = BuildFullName(dr);
				}
				lstShown.Add(sShown);
			}
			return string.Join("; ", lstShown.ToArray());
		}

		/// <summary>
		/// The name of the user of a USRINFO row in the order sOrderField gives (a field list
		/// such as "SURNAME, FIRSTNAME, PREFIX" or Config.UserSortOrder): "Surname, Firstname
		/// Prefix" when it starts with SURNAME, else "Firstname Prefix Surname".
		/// </summary>
		public static string GetFullNameFromDataRow(App app, DataRow drUser, string sOrderField)
		{
			if (!DornenoGlobal.ConvertNullAndTrim(sOrderField).ToUpper().StartsWith("SURNAME"))
				return BuildFullName(drUser);
			string sSurname = DornenoGlobal.ConvertNullAndTrim(drUser["SURNAME"]);
			string sRest = (DornenoGlobal.ConvertNullAndTrim(drUser["FIRSTNAME"]) + " " + DornenoGlobal.ConvertNullAndTrim(drUser["PREFIX"])).Trim();
			if (sSurname.Length == 0)
				return sRest;
			return sRest.Length > 0 ? sSurname + ", " + sRest : sSurname;
		}

		/// <summary>
		/// An ITEM_APPLIES_TO list in its one form: |Name|#PROFILE|, the names as written (the
		/// item compares them with the user name as it is), each entry once, no empty entries;
		/// empty when it names nobody.
		/// </summary>
		public string NormalizeItemAppliesToValue(string sValue)
		{
			List<string> lstEntries = new List<string>();
			foreach (string sEntry in (sValue ?? string.Empty).Split('|'))
			{
				string sName = sEntry.Trim();
				if (sName.Length > 0 && !lstEntries.Exists(s => string.Compare(s, sName, true) == 0))
					lstEntries.Add(sName);
			}
			return lstEntries.Count > 0 ? "|" + string.Join("|", lstEntries.ToArray()) + "|" : string.Empty;
		}

		/// <summary>A variable of the user; empty when it is not set.</summary>
		public string GetUserVar(string sName)
		{
			return GetAppStatus("USERVAR", LEVEL_OWN, sName);
		}

		/// <summary>
		/// A state (APP_STATUS) of sKey and sName: at level 0 the user's own, at a higher level
		/// the one state of all users. sDefault when there is none.
		/// </summary>
		public string GetAppStatus(string sKey, int iLevel, string sName, string sDefault = "")
		{
			DataRow dr = GetAppStatusAsDataRow(sKey, iLevel, sName);
			return dr != null ? DornenoGlobal.ConvertNullAndTrim(dr["SESSION_VALUE"]) : sDefault;
		}

		/// <summary>The APP_STATUS row (USER_KEY: who set it, SESSION_VALUE) of a state; null when none.</summary>
		public DataRow GetAppStatusAsDataRow(string sKey, int iLevel, string sName)
		{
			return m_App.DataConn.SqlFirstRow(new SqlCommandParam { DbCommand = AppStatusCommand("SELECT USER_KEY, SESSION_VALUE FROM APP_STATUS", sKey, iLevel, sName, OwnUserKey(iLevel)) });
		}

		/// <summary>Sets a state (see GetAppStatus); the row keeps who set it.</summary>
		public void SetAppStatus(string sKey, int iLevel, string sName, string sValue)
		{
			m_App.DataConn.SqlExec(AppStatusCommand("DELETE FROM APP_STATUS", sKey, iLevel, sName, OwnUserKey(iLevel)));
			m_App.DataConn.SqlExec(m_App.SqlCommand("INSERT INTO APP_STATUS (USER_KEY, STATUS_KEY, STATUS_LEVEL, STATUS_NAME, SESSION_VALUE) VALUES ({0}, {1}, {2}, {3}, {4})",
				UserKey18, sKey, iLevel, sName, sValue));
		}

		/// <summary>Deletes a state; one of all users only when sUserName set it (empty: whoever did).</summary>
		public void DeleteAppStatus(string sKey, int iLevel, string sName, string sUserName)
		{
			string sUserKey = OwnUserKey(iLevel);
			if (iLevel != LEVEL_OWN && !string.IsNullOrEmpty(sUserName))
			{
				sUserKey = UserKey18FromItemKey(ItemKeyFromUserName(sUserName));
				if (sUserKey.Length == 0)
					return;
			}
			m_App.DataConn.SqlExec(AppStatusCommand("DELETE FROM APP_STATUS", sKey, iLevel, sName, sUserKey));
		}

		/// <summary>The user key that narrows the states of a level to the user's own: none for a higher level.</summary>
		private string OwnUserKey(int iLevel)
		{
			return iLevel == LEVEL_OWN ? UserKey18 : string.Empty;
		}

		/// <summary>A statement on the APP_STATUS rows of a state; sUserKey narrows it to a user when not empty.</summary>
		private IDbCommand AppStatusCommand(string sStatement, string sKey, int iLevel, string sName, string sUserKey)
		{
			if (sUserKey.Length > 0)
				return m_App.SqlCommand(sStatement + " WHERE STATUS_KEY = {0} AND STATUS_LEVEL = {1} AND STATUS_NAME = {2} AND USER_KEY = {3}", sKey, iLevel, sName, sUserKey);
			return m_App.SqlCommand(sStatement + " WHERE STATUS_KEY = {0} AND STATUS_LEVEL = {1} AND STATUS_NAME = {2}", sKey, iLevel, sName);
		}

		private bool HasRight(string sRight)
		{
			Load();
			return IsAdminUser() || m_sActionRights.IndexOf("|" + sRight.ToUpper() + "|") >= 0;
		}

		/// <summary>The USRINFO items of the user profiles the user belongs to (ITEM_KEY, TEXT1).</summary>
		private DataTable UserProfiles()
		{
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand("SELECT I.ITEM_KEY, I.TEXT1 FROM ITEMREL R, ITEM I WHERE R.CHILD_KEY = {0} AND R.PARENT_TYPE = 'USERPROFILE' AND R.ITEMREL_DELETED IS NULL AND I.ITEM_KEY = R.PARENT_KEY AND I.ITEM_DELETED IS NULL ORDER BY I.TEXT1",
				UserItemKey), ds, "ITEM");
			return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
		}

		private string ItemKeyFromUserName(string sUserName)
		{
			return m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND UPPER(TEXT7) = {0} AND ITEM_DELETED IS NULL",
				(sUserName ?? string.Empty).ToUpper()));
		}

		internal string UserKey18FromItemKey(string sItemKey)
		{
			if (sItemKey.Length == 0)
				return string.Empty;
			string sUserKey = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT USER_KEY FROM DORNENO_USER WHERE ITEM_KEY = {0}", sItemKey));
			if (sUserKey.Length == 0)
				sUserKey = sItemKey;
			return sUserKey.Length > 18 ? sUserKey.Substring(0, 18) : sUserKey;
		}

		private static string BuildFullName(DataRow dr)
		{
			string sName = string.Empty;
			foreach (string sPart in new string[] { "FIRSTNAME", "PREFIX", "SURNAME" })
			{
				string sValue = DornenoGlobal.ConvertNullAndTrim(dr[sPart]);
				if (sValue.Length > 0)
					sName = sName.Length > 0 ? sName + " " + sValue : sValue;
			}
			return sName;
		}

		/// <summary>Reads the user's item and DORNENO_USER row at the first question.</summary>
		private void Load()
		{
			if (m_bLoaded || m_App.DataConn == null)
				return;
			m_bLoaded = true;
			DataRow drItem = m_App.DataConn.SqlFirstRow(new SqlCommandParam
			{
				DbCommand = m_App.SqlCommand("SELECT ITEM_KEY, FIRSTNAME, PREFIX, SURNAME FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND UPPER(TEXT7) = {0} AND ITEM_DELETED IS NULL", UserName.ToUpper())
			});
			if (drItem == null)
				return;
			m_sUserItemKey = DornenoGlobal.ConvertNullAndTrim(drItem["ITEM_KEY"]);
			m_sFullName = BuildFullName(drItem);
			m_sUserKey18 = UserKey18FromItemKey(m_sUserItemKey);
			DataRow drUser = m_App.DataConn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT ADMIN_RIGHTS, ACTION_RIGHTS FROM DORNENO_USER WHERE ITEM_KEY = {0}", m_sUserItemKey) });
			if (drUser != null)
			{
				m_bAdminRights = DornenoGlobal.ConvertNullToBool(drUser["ADMIN_RIGHTS"]);
				m_sActionRights = "|" + DornenoGlobal.ConvertNullAndTrim(drUser["ACTION_RIGHTS"]).Trim('|').ToUpper() + "|";
			}
		}

		/// <summary>The user sUserName (not the user of the program).</summary>
		public DornenoUser(App app, string sUserName) : this(app)
		{
			UserName = sUserName ?? string.Empty;
		}


		/// <summary>
		/// The key of the container of the user's recent items: RECENT_&lt;user key18&gt;. The
		/// container (a CONTAINER below the user's item, or the root for a user without one) is
		/// made at the first question when it doesn't exist, so its links name their parent type.
		/// </summary>
		public string RecentContainerKey()
		{
			string sKey = "RECENT_" + ToUserKey18(UserName);
			if (!m_bRecentContainerMade)
			{
				if (m_App.DataConn.SqlFirstNum(m_App.SqlCommand("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY = {0}", sKey)) == 0)
				{
					Dorneno.GaltaNia.IGaltaNia container = m_App.GetItemOfType("CONTAINER");
					container.NewItem(UserItemKey.Length > 0 ? UserItemKey : "ROOT", "CONTAINER", sKey);
					container.ItemDataRow["TEXT1"] = m_App.LoadString("STR_M_RECENTITEMS");
					container.Commit();
				}
				m_bRecentContainerMade = true;
			}
			return sKey;
		}

		/// <summary>The user may start new items from the JoinNow pages (JOINNOWADDNEWITEM setting, default on).</summary>
		public bool JoinNowAllowToAddNewItem
		{
			get { return Config.Get("JOINNOWADDNEWITEM", "1") == "1"; }
		}
	}
}

namespace Dorneno.DornenoApp
{
	/// <summary>The part of the JoinNow site a user works in (JOINNOWAPPMODE setting).</summary>
	public enum JoinNowAppMode
	{
		None,
		CaseView,
		ReportsView,
		Supervisor

	}
}

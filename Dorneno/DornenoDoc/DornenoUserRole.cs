using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A user role: a USRROLE item (SUBJECT1 is its name). The users who have the role are the
	/// USRINFO items linked above it (ITEMREL: the user is the parent, the role the child).
	/// </summary>
	public class DornenoUserRole
	{
		private readonly App m_App;
		private readonly string m_sRoleKey;

		/// <summary>The user role with the item key sRoleKey.</summary>
		public DornenoUserRole(App app, string sRoleKey)
		{
			m_App = app;
			m_sRoleKey = sRoleKey ?? string.Empty;
		}

		/// <summary>
		/// The live users who have the role, as a DataSet with the table ITEM (their ITEM rows),
		/// that also meet the condition sFilterSql (SQL on ITEM columns; none when empty), by name.
		/// </summary>
		public DataSet GetUsersWithinRole(string sFilterSql)
		{
			IElsaRio db = m_App.DataConn;
			string sSql = "SELECT * FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND ITEM_DELETED IS NULL AND ITEM_KEY IN (SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {0}"
				+ " AND PARENT_TYPE = 'USRINFO' AND ITEMREL_DELETED IS NULL)";
			if (!string.IsNullOrEmpty(sFilterSql) && sFilterSql.Trim().Length > 0)
				sSql += " AND (" + sFilterSql.Replace("{", "{{").Replace("}", "}}") + ")";
			sSql += " ORDER BY SURNAME, FIRSTNAME";
			DataSet ds = new DataSet("ITEMS");
			db.SqlQuery(m_App.SqlCommand(sSql, m_sRoleKey), ds, "ITEM");
			return ds;
		}

		/// <summary>
		/// The live user roles that at least one live user has, as a DataSet with the table ITEM
		/// (ITEM_KEY, SUBJECT1), by name.
		/// </summary>
		public static DataSet GetUserRolesWithUsers(App app)
		{
			DataSet ds = new DataSet("ITEMS");
			app.DataConn.SqlQuery("SELECT R.ITEM_KEY, R.SUBJECT1 FROM ITEM R WHERE R.ITEMTYPE_KEY = 'USRROLE' AND R.ITEM_DELETED IS NULL AND EXISTS"
				+ " (SELECT 1 FROM ITEMREL L, ITEM U WHERE L.CHILD_KEY = R.ITEM_KEY AND L.PARENT_TYPE = 'USRINFO' AND L.ITEMREL_DELETED IS NULL"
				+ " AND U.ITEM_KEY = L.PARENT_KEY AND U.ITEM_DELETED IS NULL) ORDER BY R.SUBJECT1", ds, "ITEM");
			return ds;
		}

		/// <summary>The role name with each character that is not a letter, digit, space, '-' or '_' replaced by sReplacement.</summary>
		public static string ReplaceIllegalCharacters(string sName, string sReplacement)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			foreach (char c in sName ?? string.Empty)
			{
				if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
					sb.Append(c);
				else
					sb.Append(sReplacement);
			}
			return sb.ToString();
		}
	}
}

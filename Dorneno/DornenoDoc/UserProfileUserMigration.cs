using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Fills USERPROFILE_USER, the users of each user profile, from the links between user
	/// profile items and the items of users (ITEMREL, DORNENO_USER).
	/// </summary>
	public class UserProfileUserMigration
	{
		private const string LINKED_USERS = " FROM ITEMREL R, DORNENO_USER U WHERE R.CHILD_KEY = U.ITEM_KEY AND R.PARENT_TYPE = 'USERPROFILE' AND R.ITEMREL_DELETED IS NULL";

		private readonly App m_App;

		public UserProfileUserMigration(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// True while USERPROFILE_USER is empty and there are linked users to fill it with.
		/// </summary>
		public bool NeedsMigration()
		{
			return m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM USERPROFILE_USER") == 0
				&& m_App.DataConn.SqlFirstNum("SELECT COUNT(*)" + LINKED_USERS) > 0;
		}

		public void MigrateLinkedUserProfileValues()
		{
			m_App.DataConn.SqlExec("INSERT INTO USERPROFILE_USER (USERPROFILE_KEY, USER_KEY) SELECT DISTINCT R.PARENT_KEY, U.USER_KEY" + LINKED_USERS);
		}
	}
}

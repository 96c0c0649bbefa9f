using System;

namespace Dorneno.DornenoApp
{
	/// <summary>User role look-ups of an App: role keys by name, and the keys that role names make.</summary>
	public class UserRole
	{
		/// <summary>The key of a role found by its name is kept in the in-memory cache under this prefix and the name.</summary>
		private const string KEYFROMNAMECACHE = "UserRoleKeyFromName|";

		private readonly App m_App;

		public UserRole(App app)
		{
			m_App = app;
		}

		/// <summary>Forgets the cached key of the role named sUserRoleName.</summary>
		public void ClearUserRoleKeyFromNameCache(string sUserRoleName)
		{
			m_App.Cache.InMemoryCache.Remove(KEYFROMNAMECACHE + (sUserRoleName ?? string.Empty).ToUpper());
		}

		/// <summary>A role name in the form item keys use (see DornenoUser.ToUserKey18).</summary>
		public string ToUserRoleKey18(string sUserRoleName)
		{
			return DornenoDoc.DornenoUser.ToUserKey18(sUserRoleName);
		}
	}
}

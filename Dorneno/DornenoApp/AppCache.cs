using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Caching;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The caches of an App: values kept in memory while the program runs, and values that
	/// expire (the cache of System.Web, which also works outside a web site).
	/// </summary>
	public class AppCache
	{
		private readonly App m_App;

		public AppCache(App app)
		{
			m_App = app;
			Rights = new UserRightsCache(app);
		}

		public Hashtable InMemoryCache { get; } = Hashtable.Synchronized(new Hashtable());
		/// <summary>Texts kept while the program runs (e.g. the last scan container of a book).</summary>
		public ConcurrentDictionary<string, string> StaticCache { get; } = new ConcurrentDictionary<string, string>();

		/// <summary>Values that expire after a time or when not used for a time.</summary>
		public Cache ExpiringCache
		{
			get { return HttpRuntime.Cache; }
		}

		/// <summary>The rights of the user, read at once for many items.</summary>
		public UserRightsCache Rights { get; private set; }

		/// <summary>
		/// Forgets the cached values of the caches named in sCacheNames (NAME|NAME): those whose
		/// key starts with a name and holds the user name and the item type when these are given.
		/// </summary>
		public void CacheReset(string sCacheNames, string sUserName, string sItemType = "")
		{
			List<string> lstKeys = new List<string>();
			lock (InMemoryCache.SyncRoot)
			{
				foreach (object oKey in InMemoryCache.Keys)
					lstKeys.Add(oKey as string);
			}
			foreach (string sKey in lstKeys)
			{
				if (IsKeyOf(sKey, sCacheNames, sUserName, sItemType))
					InMemoryCache.Remove(sKey);
			}
			lstKeys.Clear();
			IDictionaryEnumerator cacheEntries = ExpiringCache.GetEnumerator();
			while (cacheEntries.MoveNext())
				lstKeys.Add(cacheEntries.Key as string);
			foreach (string sKey in lstKeys)
			{
				if (IsKeyOf(sKey, sCacheNames, sUserName, sItemType))
					ExpiringCache.Remove(sKey);
			}
		}

		/// <summary>The item type the cache of a book depends on: the type of the items it holds.</summary>
		public string CacheDependsItemType(string sContainerKey)
		{
			return m_App.Item.GetItemType2(sContainerKey);
		}

		private static bool IsKeyOf(string sKey, string sCacheNames, string sUserName, string sItemType)
		{
			if (sKey == null)
				return false;
			if (!string.IsNullOrEmpty(sUserName) && sKey.IndexOf(sUserName, StringComparison.OrdinalIgnoreCase) < 0)
				return false;
			if (!string.IsNullOrEmpty(sItemType) && sKey.IndexOf(sItemType, StringComparison.OrdinalIgnoreCase) < 0)
				return false;
			foreach (string sName in (sCacheNames ?? string.Empty).Split('|'))
			{
				if (sName.Length > 0 && sKey.StartsWith(sName, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>The names of the caches that depend on the book sContainerKey (see CacheReset): those kept under its key.</summary>
		public string CacheDepends(string sContainerKey)
		{
			return sContainerKey;
		}
	}

	/// <summary>
	/// The rights (ITEMRIGHT_KEY) the user holds on items through ITEMPROFILE_USER, for the
	/// user himself and for his user profiles.
	/// </summary>
	public class UserRightsCache
	{
		private readonly App m_App;

		public UserRightsCache(App app)
		{
			m_App = app;
		}

		/// <summary>The key of InMemoryCache that holds the user's rights (a Hashtable of item key to right keys).</summary>
		public string CacheKey
		{
			get { return "USERRIGHTS." + m_App.User.UserKey18; }
		}

		/// <summary>
		/// Reads all rights of the user at once into InMemoryCache (CacheKey): for each item the
		/// right keys, as RIGHT|RIGHT.
		/// </summary>
		public void CacheAllUserRights()
		{
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand("SELECT ITEM_KEY, ITEMRIGHT_KEY FROM ITEMPROFILE_USER WHERE USER_KEY = {0}"
				+ " OR USERPROFILE_KEY IN (SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {1} AND PARENT_TYPE = 'USERPROFILE' AND ITEMREL_DELETED IS NULL)",
				m_App.User.UserKey18, m_App.User.UserItemKey), ds, "ITEMPROFILE_USER");
			Hashtable htRights = new Hashtable();
			if (ds.Tables.Count > 0)
			{
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					string sItemKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
					string sRight = DornenoGlobal.ConvertNullAndTrim(dr["ITEMRIGHT_KEY"]);
					htRights[sItemKey] = htRights.Contains(sItemKey) ? htRights[sItemKey] + "|" + sRight : sRight;
				}
			}
			m_App.Cache.InMemoryCache[CacheKey] = htRights;
		}
	}

	/// <summary>
	/// What the trace log of an App writes about exceptions.
	/// </summary>
	public class DebugTraceLog
	{
		public bool LogExceptions { get; set; } = true;
		public bool LogExceptionStackTrace { get; set; } = true;
	}
}

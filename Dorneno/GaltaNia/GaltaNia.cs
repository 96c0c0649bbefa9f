using System;
using System.Data;
using System.Diagnostics;
using System.Web.Caching;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// An item. The item members are those of OGaltaNia; this class adds the statics that find,
	/// create and cache items, and the types that go with them.
	/// </summary>
	public partial class GaltaNia : OGaltaNia
	{
		/// <summary>Items in the expiring cache of an App are kept under this prefix and their key.</summary>
		private const string ITEMCACHEPREFIX = "GALTANIA.";

		/// <summary>How long an unused item stays in the expiring cache.</summary>
		private static readonly TimeSpan ItemCacheSlidingExpiration = new TimeSpan(0, 0, 15);

		public GaltaNia(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNia(string sItemKey) : base(sItemKey) { }
		public GaltaNia() { }

		public enum ItemRelIncludeRecords { Active, ActiveItems, Current, Deleted, DeletedAtCheckinInclusive }

		public enum ItemIncludeDeletedRecords { NonDeletedOnly, DeletedOnly, Exclude = NonDeletedOnly, idrExcludeDeleted = NonDeletedOnly }

		public enum IncludeItemFieldType { AllFields, AlwaysInBrowserAsShortcut, NoFields, SequenceAndSubject }

		public enum ItemVisibleState { NoState, IsVisible, IsNotVisible, Invisible = IsNotVisible, INVISIBLE = IsNotVisible }

		public enum AuditHistoryFormat { Report, SimpleInNewWindow }

		/// <summary>
		/// A relation type between a parent and a child item type (an ITEMREL type).
		/// </summary>
		public class RelTypeInfo
		{
			public string RelTypeKey { get; set; }
			public string ParentType { get; set; }
			public string ParentKey { get; set; }
			public string ChildType { get; set; }
			public string ChildKey { get; set; }
			public int PrimaryRel { get; set; }
		}

		/// <summary>
		/// A document related to an item, with the book it stands in.
		/// </summary>
		public struct RelatedDocument
		{
			public string BookName { get; set; }
			public string ItemKey { get; set; }
			public string Sequence { get; set; }
			public IGaltaNiaDocument DocumentItem { get; set; }
		}

		/// <summary>Makes the item objects by item type (ItemFactory).</summary>
		private static readonly IDornenoObjectFactory s_ItemFactory = new ItemFactory();

		/// <summary>
		/// A new item object of the class that handles the item type, without key or App. The
		/// item factory makes it; the types it doesn't know (it gives a plain OGaltaNia) are made
		/// here, a plain item (GaltaNia) when no class handles them.
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromType(string sItemType)
		{
			// Callers may name the type by its interface ("IGaltaNiaFolder"), as ItemFactory takes it.
			string sType = (sItemType ?? string.Empty).Trim();
			sType = (sType.StartsWith("IGaltaNia") ? sType.Substring(9) : sType).ToUpper();
			OGaltaNia item;
			switch (sType)
			{
				case "WORKFLOW":
					item = new GaltaNiaWorkFlow();
					break;
				case "WORKFLOWINSTANCE":
					item = new GaltaNiaWFInstance();
					break;
				case "ITEMREL_EXTENSION":
					item = new GaltaNiaRelExtension();
					break;
				case "CDECISION":
					item = new OGaltaNiaDecision();
					break;
				case "BLOB":
					item = new OGaltaNiaBlob();
					break;
				case "SCAN":
					item = new GaltaNiaScan();
					break;
				default:
					item = s_ItemFactory.CreateObject(sType) as OGaltaNia;
					if (item == null || item.GetType() == typeof(OGaltaNia))
						item = new GaltaNia();
					break;
			}
			// Without a key the object can't read its type, so it is given the one asked for.
			if (sType.Length > 0)
				item.ItemType = sType;
			return item;
		}

		/// <summary>
		/// As GetIGaltaNiaFromType, typed as the item class: a new item object of the class of the
		/// item type.
		/// </summary>
		public static GaltaNia GetItemFromType(string sItemType)
		{
			// The classes that don't derive from GaltaNia (selection, activity) give a plain item
			// of the type.
			GaltaNia item = GetIGaltaNiaFromType(sItemType) as GaltaNia;
			if (item == null)
			{
				item = new GaltaNia();
				if (!string.IsNullOrEmpty(sItemType))
					item.ItemType = sItemType.Trim().ToUpper();
			}
			return item;
		}

		/// <summary>
		/// A new item object for the item with key sItemKey. Its class follows sItemType, or the
		/// item type stored in ITEM when none is given.
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromKey(string sItemKey, App app, string sItemType = null)
		{
			if (string.IsNullOrEmpty(sItemType) && !string.IsNullOrEmpty(sItemKey) && app != null)
				sItemType = app.Item.GetItemType(sItemKey);
			IGaltaNia item = GetIGaltaNiaFromType(sItemType);
			item.ItemKey = sItemKey;
			item.Application = app;
			return item;
		}

		/// <summary>
		/// The same as GetIGaltaNiaFromKey: a new item object for the item with key sItemKey.
		/// </summary>
		public static IGaltaNia GetItemFromKey(string sItemKey, App app, string sItemType = null)
		{
			return GetIGaltaNiaFromKey(sItemKey, app, sItemType);
		}

		/// <summary>
		/// The item object for sItemKey from the expiring cache of the App, created and cached when
		/// it is not there (or is there as another item type). A cached item carries "cached" in
		/// its display context: changing its key afterwards is traced as unsafe.
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromExpiringCache(string sItemKey, App app, string sItemType = null)
		{
			if (string.IsNullOrEmpty(sItemKey) || app == null || app.Cache.ExpiringCache == null)
				return GetIGaltaNiaFromKey(sItemKey, app, sItemType);

			string sCacheKey = ITEMCACHEPREFIX + sItemKey;
			IGaltaNia item = app.Cache.ExpiringCache[sCacheKey] as IGaltaNia;
			if (item != null && string.Compare(item.ItemKey, sItemKey, true) == 0
				&& (string.IsNullOrEmpty(sItemType) || string.Compare(item.ItemType, sItemType, true) == 0))
			{
				return item;
			}

			item = GetIGaltaNiaFromKey(sItemKey, app, sItemType);
			item.DisplayContext["cached"] = true;
			try
			{
				app.Cache.ExpiringCache.Insert(sCacheKey, item, null, Cache.NoAbsoluteExpiration, ItemCacheSlidingExpiration);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return item;
		}

		/// <summary>
		/// A command for sSql in which {0} stands for the parameter that holds the key sKey.
		/// </summary>
		protected static IDbCommand KeyCommand(IElsaRio db, string sSql, string sKey)
		{
			return db.CreateCommand(string.Format(sSql, db.FormatParam("Key")),
				new CommandParameter { ParameterName = "Key", Value = sKey, DataType = DbDataType.String });
		}

		/// <summary>
		/// Drops the item object of sItemKey from the expiring cache of the App, so the next
		/// GetIGaltaNiaFromExpiringCache reads the item again.
		/// </summary>
		public static void RemoveIGaltaNiaFromExpiringCache(string sItemKey, App app)
		{
			if (string.IsNullOrEmpty(sItemKey) || app == null || app.Cache.ExpiringCache == null)
				return;
			app.Cache.ExpiringCache.Remove(ITEMCACHEPREFIX + sItemKey);
		}
	}
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;

[assembly: InternalsVisibleTo("Dorneno.Tests")]

namespace DuplicateZtcBooks
{
	/// <summary>
	/// Finds the ZTC books (CONTAINER items right under the ZTC root book) that share a name and
	/// removes all but one of each name. The ZTC mapping names books by the "itemkey" field of
	/// its entries, in the XML data of the books' metadata items (as App.Item.MappedInZtcDataSet
	/// reads it): the book kept is the first live one (oldest first) that the mapping names, else
	/// the first deleted one that it names (undeleted), else the oldest live one. The other live books of the name are removed, and the
	/// mapping entries that name them are pointed at the kept book.
	/// </summary>
	internal class ZtcBookDuplicates
	{
		private const string MAPPINGFIELD = "itemkey";

		private readonly App m_App;
		private readonly string m_sZtcRootBookKey;

		/// <summary>A book under the ZTC root, as read by Find.</summary>
		private class ZtcBook
		{
			public string Key;
			public string Name;
			public bool Deleted;
			public string MetaDataKey = string.Empty;
			public string CaseTypeVersionId = string.Empty;
			/// <summary>The book keys that the mapping entries of its metadata item name.</summary>
			public List<string> MappedKeys = new List<string>();
		}

		public ZtcBookDuplicates(App app, string sZtcRootBookKey)
		{
			m_App = app;
			m_sZtcRootBookKey = DornenoGlobal.ConvertNullAndTrim(sZtcRootBookKey);
			DuplicateSets = new List<DuplicatedBookKeys>();
		}

		/// <summary>What Find decided, one entry per duplicated name: what Remove does.</summary>
		public List<DuplicatedBookKeys> DuplicateSets { get; private set; }

		/// <summary>
		/// Reads the books under the ZTC root and decides, per name that more than one book has,
		/// which book is kept and which are removed (DuplicateSets). Gives one row per such name;
		/// none when there is no ZTC root book or no duplicate.
		/// </summary>
		public List<DuplicatedBooks> Find()
		{
			List<DuplicatedBooks> lstRows = new List<DuplicatedBooks>();
			DuplicateSets = new List<DuplicatedBookKeys>();
			if (m_sZtcRootBookKey.Length == 0)
			{
				Trace.WriteLine("No ZTC root book is set (ZTCROOTBOOKKEY): no ZTC books to check");
				return lstRows;
			}
			List<ZtcBook> lstBooks = ReadBooks();
			HashSet<string> hsMapped = new HashSet<string>(lstBooks.Where(b => !b.Deleted).SelectMany(b => b.MappedKeys), StringComparer.OrdinalIgnoreCase);
			foreach (IGrouping<string, ZtcBook> books in lstBooks.GroupBy(b => b.Name, StringComparer.Ordinal))
			{
				List<ZtcBook> lstLive = books.Where(b => !b.Deleted).ToList();
				if (lstLive.Count == 0)
					continue;
				ZtcBook keep = lstLive.FirstOrDefault(b => hsMapped.Contains(b.Key))
					?? books.FirstOrDefault(b => hsMapped.Contains(b.Key))
					?? lstLive[0];
				List<string> lstRemove = lstLive.Where(b => b != keep).Select(b => b.Key).ToList();
				if (lstRemove.Count == 0)
					continue;
				DuplicatedBookKeys keys = new DuplicatedBookKeys
				{
					BookKeyToKeep = keep.Key,
					BookKeyToRemove = lstRemove,
					dicKeysToRemoveFromMappingFiled = new Dictionary<string, string>(),
					CaseTypeVersionId = keep.CaseTypeVersionId.Length > 0 ? keep.CaseTypeVersionId
						: books.Select(b => b.CaseTypeVersionId).FirstOrDefault(s => s.Length > 0) ?? string.Empty
				};
				if (keep.Deleted)
					keys.sBookKeyToKeepForUndelete = keep.Key;
				// The metadata items of the books that stay whose mapping names a removed book, by
				// the metadata item's key (the value: a removed key it names).
				foreach (ZtcBook book in lstBooks.Where(b => !b.Deleted && !lstRemove.Contains(b.Key)))
				{
					string sNamed = book.MappedKeys.FirstOrDefault(s => lstRemove.Contains(s, StringComparer.OrdinalIgnoreCase));
					if (sNamed != null)
						keys.dicKeysToRemoveFromMappingFiled[book.MetaDataKey] = sNamed;
				}
				DuplicateSets.Add(keys);
				lstRows.Add(new DuplicatedBooks
				{
					Name = books.Key,
					DuplicatedCount = lstRemove.Count + 1,
					BookKeyToKeep = keep.Key,
					BookKeysToRemove = string.Join(", ", lstRemove)
				});
				Trace.WriteLine("Duplicate ZTC book '" + books.Key + "' (case type version " + keys.CaseTypeVersionId + "): keep " + keep.Key
					+ (keep.Deleted ? " (deleted: undelete)" : string.Empty) + ", remove " + string.Join(", ", lstRemove));
			}
			return lstRows;
		}

		/// <summary>
		/// Does what Find decided: undeletes a kept book that is deleted, points the mapping
		/// entries that name removed books at the kept book, deletes the removed books (as items,
		/// with their links) and resets the book cache. Gives the number of books deleted.
		/// </summary>
		public int Remove()
		{
			int iDeleted = 0;
			foreach (DuplicatedBookKeys keys in DuplicateSets)
			{
				if (keys.sBookKeyToKeepForUndelete.Length > 0)
				{
					GaltaNia.GetIGaltaNiaFromKey(keys.sBookKeyToKeepForUndelete, m_App, "CONTAINER").UndeleteItem();
					Trace.WriteLine("Undeleted ZTC book " + keys.sBookKeyToKeepForUndelete);
				}
				foreach (string sMetaDataKey in keys.dicKeysToRemoveFromMappingFiled.Keys)
					PointMappingAt(sMetaDataKey, keys.BookKeyToRemove, keys.BookKeyToKeep);
				foreach (string sKey in keys.BookKeyToRemove)
				{
					IGaltaNia book = GaltaNia.GetIGaltaNiaFromKey(sKey, m_App, "CONTAINER");
					book.DeleteItem();
					if (!GaltaNia.GetIGaltaNiaFromKey(sKey, m_App, "CONTAINER").Exists)
					{
						iDeleted++;
						Trace.WriteLine("Deleted ZTC book " + sKey + " (kept " + keys.BookKeyToKeep + ")");
					}
					else
					{
						Trace.WriteLine("ZTC book " + sKey + " could not be deleted", "ERROR");
					}
				}
				m_App.Cache.CacheReset("BOOK", "", m_App.Cache.CacheDependsItemType(keys.BookKeyToKeep));
			}
			DuplicateSets = new List<DuplicatedBookKeys>();
			return iDeleted;
		}

		/// <summary>
		/// The books right under the ZTC root, oldest first, with what their metadata items say:
		/// the case type version and, for live books, the book keys their mapping names.
		/// </summary>
		private List<ZtcBook> ReadBooks()
		{
			IElsaRio db = m_App.DataConn;
			DataSet ds = new DataSet();
			db.SqlQuery(db.CreateCommand("SELECT ITEM_KEY, TEXT1, ITEM_DELETED FROM ITEM WHERE IT_PARENT_KEY=" + db.FormatParam("Root")
				+ " AND ITEMTYPE_KEY='CONTAINER' ORDER BY ITEM_CREATED, ITEM_KEY",
				new CommandParameter { ParameterName = "Root", Value = m_sZtcRootBookKey, DataType = DbDataType.String }), ds, "ITEM");
			List<ZtcBook> lstBooks = new List<ZtcBook>();
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				ZtcBook book = new ZtcBook
				{
					Key = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]),
					Name = DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]),
					Deleted = dr["ITEM_DELETED"] != DBNull.Value
				};
				if (!book.Deleted)
					ReadMetaData(book);
				lstBooks.Add(book);
			}
			return lstBooks;
		}

		private void ReadMetaData(ZtcBook book)
		{
			IGaltaNiaContainer container = GaltaNia.GetIGaltaNiaFromKey(book.Key, m_App, "CONTAINER") as IGaltaNiaContainer;
			IGaltaNia metaData = container != null ? container.MetaDataItem : null;
			if (metaData == null)
				return;
			book.MetaDataKey = metaData.ItemKey;
			XmlDocument xmlDoc = LoadXml(metaData.XmlData);
			if (xmlDoc == null)
				return;
			XmlNode xnVersion = xmlDoc.SelectSingleNode("/xmldata/CaseType/VersionId");
			if (xnVersion != null)
				book.CaseTypeVersionId = xnVersion.InnerText.Trim();
			foreach (XmlNode xnField in MappingFields(xmlDoc))
				book.MappedKeys.Add(xnField.InnerText.Trim());
		}

		/// <summary>
		/// Sets every mapping entry in the XML data of the metadata item sMetaDataKey that names
		/// one of lstRemoved to sKeepKey.
		/// </summary>
		private void PointMappingAt(string sMetaDataKey, List<string> lstRemoved, string sKeepKey)
		{
			// Any item class of a metadata item derives from OGaltaNia, which can write its XML data.
			OGaltaNia metaData = (OGaltaNia)GaltaNia.GetIGaltaNiaFromKey(sMetaDataKey, m_App);
			XmlDocument xmlDoc = LoadXml(metaData.XmlData);
			if (xmlDoc == null)
				return;
			foreach (XmlNode xnField in MappingFields(xmlDoc))
			{
				if (lstRemoved.Contains(xnField.InnerText.Trim(), StringComparer.OrdinalIgnoreCase))
					xnField.InnerText = sKeepKey;
			}
			metaData.XmlData = xmlDoc.OuterXml;
			metaData.CommitMemo();
			// Books give their metadata item from the expiring item cache: the next reader must
			// see the new mapping.
			GaltaNia.RemoveIGaltaNiaFromExpiringCache(sMetaDataKey, m_App);
			Trace.WriteLine("ZTC mapping of " + sMetaDataKey + " points at " + sKeepKey + " instead of " + string.Join(", ", lstRemoved));
		}

		/// <summary>The mapping fields: the itemkey attributes and child elements of every element.</summary>
		private static List<XmlNode> MappingFields(XmlDocument xmlDoc)
		{
			List<XmlNode> lstFields = new List<XmlNode>();
			foreach (XmlElement xe in xmlDoc.GetElementsByTagName("*"))
			{
				lstFields.AddRange(xe.Attributes.Cast<XmlNode>().Where(xa => string.Compare(xa.LocalName, MAPPINGFIELD, true) == 0));
				lstFields.AddRange(xe.ChildNodes.OfType<XmlElement>().Where(xc => string.Compare(xc.LocalName, MAPPINGFIELD, true) == 0));
			}
			return lstFields;
		}

		private static XmlDocument LoadXml(string sXml)
		{
			if (DornenoGlobal.ConvertNullAndTrim(sXml).Length == 0)
				return null;
			XmlDocument xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.LoadXml(sXml);
				return xmlDoc;
			}
			catch (XmlException ex)
			{
				Trace.WriteLine(ex);
				return null;
			}
		}
	}
}

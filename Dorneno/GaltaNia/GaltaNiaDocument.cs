using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A document item: the item a case's files (BLOB children) belong to.
	/// </summary>
	public class GaltaNiaDocument : GaltaNia, IGaltaNiaDocument
	{
		public GaltaNiaDocument(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaDocument() { }

		/// <summary>A document in an exclusive document book belongs to the one folder of that book.</summary>
		public bool IsExclusiveDocumentItem
		{
			get { return Container != null && Container.IsExclusiveDocumentBook; }
		}

		/// <summary>Destroys the document with its files: their items and the files on disk.</summary>
		public override bool DestroyItem()
		{
			DestroyChildItemsOfType("BLOB");
			return base.DestroyItem();
		}

		/// <summary>The files of this document that are not deleted and not marked BOL1 (table "ITEM").</summary>
		public DataSet GetBlobItems()
		{
			return GetBlobItems(string.Empty);
		}

		/// <summary>
		/// The files of this document that are not deleted and not marked BOL1, and meet sCondition
		/// when one is given (an SQL condition on the ITEM columns, table "ITEM").
		/// </summary>
		public DataSet GetBlobItems(string sCondition)
		{
			DataSet dsBlobs = new DataSet();
			try
			{
				IElsaRio db = Application.DataConn;
				string sSql = "SELECT ITEM_KEY, IT_SEQUENCE, SUBJECT1, SUBJECT2, TEXT1, BOL9, TEXT8 FROM ITEM WHERE IT_PARENT_KEY={0}" +
					" AND ITEMTYPE_KEY='BLOB' AND (BOL1 IS NULL OR BOL1 <> 1) AND ITEM_DELETED IS NULL";
				if (!string.IsNullOrEmpty(sCondition))
					sSql += " AND (" + sCondition + ")";
				db.SqlQuery(KeyCommand(db, sSql + " ORDER BY IT_SEQUENCE", ItemKey), dsBlobs, "ITEM");
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
			return dsBlobs;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// A container item: a book. Its settings come from its own ITEM row: NUM1 holds the book
	/// properties (App.BookProperty flags), TEXT1 the title, TEXT2 the default folder book, TEXT3
	/// the default address book, TEXT4 the default contact book, BOL1 marks a placeholder book and BOL2 a book of a shared (ZTC)
	/// case type. Its book data item is the BOOKDATA child linked by CONTBOOKDATA, and its
	/// exclusive document books are the containers linked to it by FOLDEXCLDOCBOOK.
	/// </summary>
	public class GaltaNiaContainer : GaltaNia, IGaltaNiaContainer
	{
		/// <summary>Hierarchies deeper than this are taken as a loop in the data.</summary>
		private const int MAXHIERARCHYDEPTH = 64;

		private string m_sHierarchicalRootBookKey;
		private List<string> m_lstExclusiveDocumentBooks;
		private int m_iIsExclusiveDocumentBook = -1;
		private IGaltaNia m_diMetaDataBook;
		private bool m_bMetaDataBookRead;

		public GaltaNiaContainer(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaContainer() { }

		public override void Reset()
		{
			base.Reset();
			m_sHierarchicalRootBookKey = null;
			m_lstExclusiveDocumentBooks = null;
			m_iIsExclusiveDocumentBook = -1;
			m_diMetaDataBook = null;
			m_bMetaDataBookRead = false;
		}

		/// <summary>The book properties, from NUM1 of the container row; none when it doesn't exist.</summary>
		public override App.BookProperty BookProperties
		{
			get
			{
				if (!Exists)
					return App.BookProperty.None;
				return (App.BookProperty)DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM1"]);
			}
			set
			{
				if (Exists)
					ItemDataRow["NUM1"] = (int)value;
			}
		}

		public bool CheckBookProperty(App.BookProperty bpProperty)
		{
			return bpProperty != App.BookProperty.None && (BookProperties & bpProperty) == bpProperty;
		}

		public string Title
		{
			get { return RowText("TEXT1"); }
		}

		/// <summary>A book of decisions (book property DecisionBook).</summary>
		public bool IsDecisionBook
		{
			get { return CheckBookProperty(App.BookProperty.DecisionBook); }
		}

		public bool IsHierarchicalBook
		{
			get { return CheckBookProperty(App.BookProperty.Hierarchical); }
		}

		public bool DecisionMakingDocumentBook
		{
			get { return CheckBookProperty(App.BookProperty.DecisionBook); }
		}

		public bool IsPlaceHolderBook
		{
			get { return Exists && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL1"]); }
		}

		public bool ZTCSharedCaseType
		{
			get { return Exists && DornenoGlobal.ConvertNullToBool(ItemDataRow["BOL2"]); }
		}

		public string DefaultFolderBook
		{
			get { return RowText("TEXT2"); }
		}

		public string DefaultAddressBook
		{
			get { return RowText("TEXT3"); }
		}

		/// <summary>The book new contacts of this book go to (TEXT4); empty when none is set.</summary>
		public string DefaultContactBook
		{
			get { return RowText("TEXT4"); }
		}

		/// <summary>
		/// The top book of the hierarchy this book is in: the highest ancestor reached through
		/// parents that are hierarchical containers. The book itself when its parent is not.
		/// </summary>
		public string HierarchicalRootBookKey
		{
			get
			{
				if (m_sHierarchicalRootBookKey == null)
				{
					string sRootKey = ItemKey;
					try
					{
						IElsaRio db = Application.DataConn;
						for (int i = 0; i < MAXHIERARCHYDEPTH && sRootKey.Length > 0; i++)
						{
							DataRow drParent = db.SqlFirstRow(new SqlCommandParam { DbCommand = KeyCommand(db,
								"SELECT P.ITEM_KEY, P.NUM1 FROM ITEM I, ITEM P WHERE I.ITEM_KEY={0}" +
								" AND P.ITEM_KEY=I.IT_PARENT_KEY AND P.ITEMTYPE_KEY='CONTAINER' AND P.ITEM_DELETED IS NULL", sRootKey) });
							if (drParent == null)
								break;
							App.BookProperty bpParent = (App.BookProperty)DornenoGlobal.ConvertNullToInt32(drParent["NUM1"]);
							if ((bpParent & App.BookProperty.Hierarchical) != App.BookProperty.Hierarchical)
								break;
							sRootKey = DornenoGlobal.ConvertNullAndTrim(drParent["ITEM_KEY"]);
						}
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex);
					}
					m_sHierarchicalRootBookKey = sRootKey;
				}
				return m_sHierarchicalRootBookKey;
			}
		}

		/// <summary>
		/// The sub book chosen in the hierarchy of this book (display context
		/// "SelectedItemFromHierarchicalBook"); the book itself when none is chosen.
		/// </summary>
		public string HierarchicalSubBookSelected
		{
			get
			{
				string sSelected = DornenoGlobal.ConvertNullAndTrim(DisplayContext["SelectedItemFromHierarchicalBook"]);
				return sSelected.Length > 0 ? sSelected : ItemKey;
			}
		}

		/// <summary>The exclusive document books of this (folder) book: its FOLDEXCLDOCBOOK children.</summary>
		public List<string> ExclusiveDocumentBooks
		{
			get
			{
				if (m_lstExclusiveDocumentBooks == null)
				{
					string[] asKeys = GetRelItemKeys("CONTAINER", "FOLDEXCLDOCBOOK", true);
					m_lstExclusiveDocumentBooks = asKeys == null ? new List<string>() : new List<string>(asKeys);
				}
				return m_lstExclusiveDocumentBooks;
			}
		}

		/// <summary>
		/// True when this book, or the root of its hierarchy, is an exclusive document book of a
		/// folder book.
		/// </summary>
		public bool IsExclusiveDocumentBook
		{
			get
			{
				if (m_iIsExclusiveDocumentBook == -1)
				{
					m_iIsExclusiveDocumentBook = 0;
					try
					{
						string sBookKey = IsHierarchicalBook ? HierarchicalRootBookKey : ItemKey;
						IElsaRio db = Application.DataConn;
						string sParentKey = db.SqlFirstString(KeyCommand(db,
							"SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY={0} AND RELTYPE_KEY='FOLDEXCLDOCBOOK' AND ITEMREL_DELETED IS NULL", sBookKey));
						m_iIsExclusiveDocumentBook = sParentKey.Length > 0 ? 1 : 0;
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex);
					}
				}
				return m_iIsExclusiveDocumentBook == 1;
			}
		}

		/// <summary>
		/// The exclusive document book of this (folder) book that is not below another of its
		/// exclusive document books; null when it has none.
		/// </summary>
		public IGaltaNiaContainer RootExclusiveDocumentBook
		{
			get
			{
				List<string> lstBooks = ExclusiveDocumentBooks;
				foreach (string sBookKey in lstBooks)
				{
					IGaltaNiaContainer book = GetIGaltaNiaFromExpiringCache(sBookKey, Application, "CONTAINER") as IGaltaNiaContainer;
					if (book != null && book.Exists && !lstBooks.Contains(book.ParentItem))
						return book;
				}
				return null;
			}
		}

		/// <summary>The book data item of this book: its BOOKDATA child (CONTBOOKDATA); null when none.</summary>
		public IGaltaNia MetaDataBook
		{
			get
			{
				if (!m_bMetaDataBookRead)
				{
					m_bMetaDataBookRead = true;
					string[] asKeys = GetRelItemKeys("BOOKDATA", "CONTBOOKDATA", true);
					if (asKeys != null && asKeys.Length > 0)
						m_diMetaDataBook = GetIGaltaNiaFromExpiringCache(asKeys[0], Application, "BOOKDATA");
				}
				return m_diMetaDataBook;
			}
		}

		/// <summary>The item that holds the meta data values of this book: its book data item.</summary>
		public IGaltaNia MetaDataItem
		{
			get { return MetaDataBook; }
		}

		/// <summary>
		/// The partner customer keys of a shared case type, from a comma separated list: trimmed,
		/// without empty or repeated entries.
		/// </summary>
		public string GetParnerCustomerKey(string sKeys)
		{
			List<string> lstKeys = new List<string>();
			foreach (string sKey in (sKeys ?? string.Empty).Split(','))
			{
				string sTrimmed = sKey.Trim();
				if (sTrimmed.Length > 0 && !lstKeys.Contains(sTrimmed))
					lstKeys.Add(sTrimmed);
			}
			return string.Join(",", lstKeys);
		}

		/// <summary>
		/// Lets a book plug-in change or refuse the item about to be linked below it. A plain book
		/// takes every item as it is.
		/// </summary>
		public virtual bool PrepareChildItemForLink(ref string sKeyToLink)
		{
			return true;
		}

		/// <summary>
		/// Lets a book plug-in change or refuse the item about to be linked to sNodeParentKey. A
		/// plain book takes every item as it is.
		/// </summary>
		public virtual bool PrepareRelChildItemForLink(ref string sKeyToLink, string sNodeParentKey)
		{
			return true;
		}

		/// <summary>
		/// Fills ItemDataSet (table ITEM) with the items linked below the book sTableKey, as this
		/// book's FieldList (all fields when empty), Filter and OrderBy ask. A book plug-in that
		/// defines its items by its own query gives them instead.
		/// </summary>
		public virtual void SetRelatedItems(string sTableKey)
		{
			try
			{
				IElsaRio db = Application.DataConn;
				string sFields = DornenoGlobal.ConvertNullAndTrim(FieldList);
				if (sFields.Length == 0)
					sFields = "*";
				string sSql = "SELECT " + sFields + " FROM ITEM WHERE ITEM_DELETED IS NULL AND ITEM_KEY IN (SELECT CHILD_KEY FROM ITEMREL WHERE PARENT_KEY = {0}"
					+ " AND ITEMREL_DELETED IS NULL)";
				string sFilterSql = Filter.GetFilterSQL();
				if (sFilterSql.Length > 0)
					sSql += " AND " + sFilterSql.Replace("{", "{{").Replace("}", "}}");
				if (DornenoGlobal.ConvertNullAndTrim(OrderBy).Length > 0)
					sSql += " ORDER BY " + OrderBy;
				DataSet ds = new DataSet("ITEMS");
				db.SqlQuery(Application.SqlCommand(sSql, sTableKey), ds, "ITEM");
				ItemDataSet = ds;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private string RowText(string sField)
		{
			return Exists ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sField]) : string.Empty;
		}
	}
}

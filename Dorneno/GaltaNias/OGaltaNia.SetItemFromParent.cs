using System;

using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
	public partial class OGaltaNia : IGaltaNia
	{
		/// <summary>
		/// Determine main item key for a specific linked item type, which might be filled by the Application Library Settings
		/// </summary>
		/// <param name="sLinkedItemType">Linked Item Type</param>
		/// <returns>Main key for the Linked Item Type or and empty string</returns>
		public string MainLinkedItemKey(string sLinkedItemType)
		{
			// Returns an empty string whenever no match is found or sLinkedItemType is not FOLDER,
			// ADDRESS or CONTACT, so callers test Length rather than null.
			string	sFindValue;
			string	sMainKey = string.Empty;
			string	sBookCode = string.Empty;

			switch (sLinkedItemType) {
				case "FOLDER":
					string	sFolderField;
					string	sLinkField = FolderTableField(out sFolderField);

					// Both the link field and the folder field must be configured, otherwise no
					// folder lookup is attempted and the key stays empty.
					if ((sLinkField.Length > 0) && (sFolderField.Length > 0)) {
						// Item types other than DOCUMENT and FOLDER leave sBookCode empty, and
						// FindParentItem is still called with that empty code.
						switch (ItemType) {
							case "DOCUMENT":
								sBookCode = "FOLDERDOC1";
								break;
							case "FOLDER":
								sBookCode = "FOLDERFOLD";
								break;
						}

						// The value is read from this record's own link field and then matched
						// against the folder field of the parent folder.
						sFindValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow[sLinkField]);
						if (sFindValue.Length > 0) {
							sMainKey = m_App.Item.FindParentItem(ItemKey, "FOLDER", sBookCode,
								sFolderField + "=" + m_App.DataConn.SqlEncode(sFindValue));
						}
					}

					break;
				case "ADDRESS":
				case "CONTACT":
					sFindValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]);
					// The wildcard is appended before SqlEncode, so it lands inside the quoted
					// value and gives a prefix match.
					if (sFindValue.Length > 0) {		// Base on "Company" works for both ADDRESS & CONTACT
						switch (ItemType) {
							case "DOCUMENT":
								sBookCode = "ADDRESSDOC1";
								break;
							case "FOLDER":
								sBookCode = "ADDRESSFOLD";
								break;
							case "DSPITEM":
								sBookCode = "DSPADDRESS";
								break;
						}

						sMainKey = m_App.Item.FindParentItem(ItemKey, "ADDRESS", sBookCode,
							"COMPANY LIKE " + m_App.DataConn.SqlEncode(sFindValue + m_App.DataConn.SqlWildcard));
						// A CONTACT must sit below the ADDRESS found by company, so the surname
						// search is limited to that address's children.
						if ((sMainKey.Length > 0) && (string.Compare(sLinkedItemType, "CONTACT") == 0)) {
							sFindValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SURNAME"]);
							// With no surname, a contact found only by company would be ambiguous,
							// so the key is cleared, and the fallback below gets a chance to run.
							if (sFindValue.Length == 0) {
								sMainKey = string.Empty;
							} else {
								sMainKey = m_App.Item.FindChildItem(sMainKey, "CONTACT",
									"SURNAME LIKE " + m_App.DataConn.SqlEncode(sFindValue + m_App.DataConn.SqlWildcard), false);
							}
						}
					}

					// This fallback runs both when no company matched and when the surname search
					// below the address failed. It looks for a contact linked directly by surname.
					if ((sMainKey.Length == 0) && (string.Compare(sLinkedItemType, "CONTACT") == 0)) {
						sFindValue = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SURNAME"]);
						// Without AllowMultiConBook the fallback is skipped and CONTACT returns an
						// empty key.
						if (m_App.Config.AllowMultiConBook) {
							// CONTACTDOC2 is the default, so any item type not listed below,
							// including DOCUMENT, uses the document book.
							sBookCode = "CONTACTDOC2";
							switch(ItemType)
							{
								case "FOLDER":
									sBookCode = "CONTACTFOLD2";
									break;
								case "LBCATALOG":
									sBookCode = "CONTACTLBCAT";
									break;
								case "DSPITEM":
									sBookCode = "CONTACTDSP2";
									break;
							}

							// An empty surname gives a pattern that is only the wildcard, which
							// may match any linked contact.
							sMainKey = m_App.Item.FindParentItem(ItemKey, "CONTACT", sBookCode,
								"SURNAME LIKE " + m_App.DataConn.SqlEncode(sFindValue + m_App.DataConn.SqlWildcard));
						}
					}
					break;
			}

			return (sMainKey);
		}

		/// <summary>
		/// Get a reference for the actual item, which is filled by the Display preferences
		/// </summary>
		/// <returns>Reference for the actual item</returns>
		public string GetActItemReference()
		{
			return (GetActItemReference(false));
		}

		/// <summary>
		/// Get a reference for the actual item, which is filled by the Display preferences
		/// Can be determined by bSeqOrMarkFirst argument
		/// </summary>
		/// <param name="bSeqOrMarkFirst">Determines whether to show Mark Or Sequence first</param>
		/// <returns>Reference for the actual item</returns>
		public string GetActItemReference(bool bSeqOrMarkFirst)
		{
			// The cache key includes the flag, because the two orderings produce different texts
			// and must be stored separately.
			string	sActItemReference = DornenoGlobal.ConvertNullAndTrim(DisplayContext["ActItemReference-" + bSeqOrMarkFirst.ToString()]);
			// DisplayContext takes priority over the field. When the context has no value, the
			// field is cleared so that a reference built under earlier display settings is not
			// returned.
			if (sActItemReference.Length == 0) {
				if (m_sActItemReference.Length > 0) {
					m_sActItemReference = string.Empty;
				}
			} else {
				m_sActItemReference = sActItemReference;
			}

			if (m_sActItemReference.Length == 0) {
				string	sReference;
				// With bSeqOrMarkFirst true, the mark or sequence comes first, for example "00042
				// - Book" rather than "Book - 00042".
				string	sFormat = bSeqOrMarkFirst ? "{1} - {0}" : "{0} - {1}";
				string	sBookCode = ParentItem;
				// While an item is being moved in a hierarchical book, the book name is taken from
				// the row's stored parent key instead of ParentItem.
				if (DornenoGlobal.ConvertNullToBool(DisplayContext["MOVEITEM"]) && Container.IsHierarchicalBook) {
					sBookCode = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_PARENT_KEY"]);
				}
				// Folders that use marks show the plain book name and the mark. The hierarchical
				// full book name is not used in this case.
				if ((string.Compare(ItemType, "FOLDER") == 0) && Application.Config.UseMark) {
					sReference = string.Format(sFormat,
						Application.Item.BookName(sBookCode),
						DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MARK"]));
				} else {
					string	sShortReference;
					// The ToUpper here makes this switch case-insensitive, whereas the comparison
					// with FOLDER above is case-sensitive.
					switch(ItemType.ToUpper()) {
						case "BLOB":
							sShortReference = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SUBJECT2"]);
							break;
						case "ADDRESS":
							sShortReference = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]);
							break;
						case "CONTACT":
							sShortReference = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["SURNAME"]);
							break;
						default:
							sShortReference = DornenoGlobal.ConvertNullAndTrim(ItemDataRow["IT_SEQUENCE"]);
							// Padding the sequence to five characters keeps references aligned,
							// for example "42" becomes "   42".
							sShortReference = sShortReference.PadLeft(5);
							break;
					}

					string	sBookName = string.Empty;
					// Only hierarchical books get the full path name, which also depends on this
					// item's key.
					if ((ParentBookProperties & DornenoApp.App.BookProperty.bkIsNotHierarchicalBook) == DornenoApp.App.BookProperty.bkIsNotHierarchicalBook) {
						sBookName = Application.Item.BookName(sBookCode);
					} else {
						sBookName = Application.Item.FullBookName(sBookCode, ItemKey);
					}
					sReference = string.Format(sFormat, sBookName, sShortReference);
				}

				m_sActItemReference = sReference;
				// The result is written back to DisplayContext so that later calls with the same
				// flag reuse it.
				DisplayContext["ActItemReference-" + bSeqOrMarkFirst.ToString()] = sReference;
			}

			return (m_sActItemReference);
		}

		/// <summary>
		/// Set all items of the child type with the same parent as the current item
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		public virtual void SetItemFromParent(string sChildType)
		{
			// An empty relation type and -1 for both the start and the maximum count mean no
			// relation filter and no paging.
			SetItemFromParent(sChildType, "", -1, -1);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		/// <param name="iStartRecord">If iMaxRecords > 0, the records will start from iStartRecord</param>
		/// <param name="iMaxRecords">Maximum amount of records that will be queried</param>
		public virtual void SetItemFromParent(string sChildType, int iStartRecord, int iMaxRecords)
		{
			SetItemFromParent(sChildType, "", iStartRecord, iMaxRecords);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		/// <param name="sRelType">The relation type</param>
		public virtual void SetItemFromParent(string sChildType, string sRelType)
		{
			SetItemFromParent(sChildType, sRelType, -1, -1);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item, when specifying the IncludeDeletedRecords param
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		/// <param name="sRelType">The relation type</param>
		/// <param name="idrIncludeDeleted">Enum that specifies how to deal with the deleted records</param>
		public virtual void SetItemFromParent(string sChildType, string sRelType, GaltaNia.GaltaNia.ItemIncludeDeletedRecords idrIncludeDeleted)
		{
			SetItemFromParent(sChildType, sRelType, -1, -1, idrIncludeDeleted);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		/// <param name="sRelType">The relation type</param>
		/// <param name="iStartRecord">If iMaxRecords > 0, the records will start from iStartRecord</param>
		/// <param name="iMaxRecords">Maximum amount of records that will be queried</param>
		public virtual void SetItemFromParent(string sChildType, string sRelType, int iStartRecord, int iMaxRecords)
		{
			SetItemFromParent(sChildType, sRelType, iStartRecord, iMaxRecords, GaltaNia.GaltaNia.ItemIncludeDeletedRecords.idrExcludeDeleted);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		/// <param name="sRelType">The relation type</param>
		/// <param name="iStartRecord">If iMaxRecords > 0, the records will start from iStartRecord</param>
		/// <param name="iMaxRecords">Maximum amount of records that will be queried</param>
		/// <param name="idrIncludeDeleted">Enum that specifies how to deal with the deleted records</param>
		public virtual void SetItemFromParent(string sChildType, string sRelType, int iStartRecord, int iMaxRecords, GaltaNia.GaltaNia.ItemIncludeDeletedRecords idrIncludeDeleted)
		{
			// Passing true treats the related items as children of the current item's parent.
			SetItemFromRel(sChildType, sRelType, true, iStartRecord, iMaxRecords, idrIncludeDeleted);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item
		/// </summary>
		/// <param name="sChildType">Type of subitems</param>
		/// <param name="sRelType">The relation type</param>
		/// <param name="iStartRecord">If iMaxRecords > 0, the records will start from iStartRecord</param>
		/// <param name="iMaxRecords">Maximum amount of records that will be queried</param>
		/// <param name="idrIncludeDeleted">Enum that specifies how to deal with the deleted records</param>
		/// <param name="sTableAlias">The table alias of the relation table</param>
		public virtual void SetItemFromParent(string sChildType, string sRelType, int iStartRecord, int iMaxRecords, GaltaNia.GaltaNia.ItemIncludeDeletedRecords idrIncludeDeleted, string sTableAlias)
		{
			SetItemFromRel(sChildType, sRelType, true, iStartRecord, iMaxRecords, idrIncludeDeleted, sTableAlias);
		}

		/// <summary>
		/// Set subitems with the same parent as the current item
		/// </summary>
		/// <param name="sRelItemType">The related item type</param>
		/// <param name="sItemRelType">The relation type</param>
		/// <param name="bRelItemIsChild">Indicates whether the 'surrounding' item is part of a parent or child relation</param>
		/// <param name="iStartRecord">If iMaxRecords > 0, the records will start from iStartRecord</param>
		/// <param name="iMaxRecords">Maximum amount of records that will be queried</param>
		public virtual void SetItemFromRel(string sRelItemType, string sItemRelType, bool bRelItemIsChild, int iStartRecord, int iMaxRecords)
		{
			// An empty table alias and the exclusion of deleted records are the defaults for this
			// overload.
			SetItemFromRel(sRelItemType, sItemRelType, bRelItemIsChild, iStartRecord, iMaxRecords, GaltaNia.GaltaNia.ItemIncludeDeletedRecords.idrExcludeDeleted, "");
		}
	}
}

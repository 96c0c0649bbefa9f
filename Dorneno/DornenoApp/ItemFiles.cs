using System.Data;
using System.Xml;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// What Item gives the blob (file) items: the folders of books, the relation of files, OCR
	/// memo texts.
	/// </summary>
	public partial class Item
	{
		/// <summary>
		/// The folder (relative to DocRoot and ScanRoot) of the files of a book: its short name
		/// (SUBJECT1), or its key when it has none; characters no folder may have become '_'. For
		/// an item that is no book, the folder of the book it is in.
		/// </summary>
		public string GetFileFolderNameForBook(string sBookKey)
		{
			if (string.IsNullOrEmpty(sBookKey))
				return string.Empty;
			string sType = GetItemType(sBookKey);
			if (sType.Length > 0 && string.Compare(sType, "CONTAINER", true) != 0)
			{
				string sBook = GetParentContFromKey(sBookKey, sType);
				if (sBook.Length > 0)
					sBookKey = sBook;
			}
			string sName = QueryField("SUBJECT1", sBookKey);
			if (sName.Length == 0)
				sName = sBookKey.Trim();
			return DornenoGlobal.StripIlligalDirChars(sName);
		}

		/// <summary>The relation type of the files (BLOB) of an item type: the one of RELTYPE, else type + BLOB.</summary>
		public string GetBlobRelTypeKey(string sParentType)
		{
			string sRelType = GetRelType(sParentType, "BLOB");
			return sRelType.Length > 0 ? sRelType : (sParentType ?? string.Empty).Trim().ToUpper() + "BLOB";
		}

		/// <summary>The value of an ITEM column of an item, as QueryField; read from the database either way.</summary>
		public string QueryField(string sFieldName, string sItemKey, bool bCached)
		{
			return QueryField(sFieldName, sItemKey);
		}

		/// <summary>The default profile of an item type; empty when it has none.</summary>
		public string DefaultProfile(string sItemType, string sItemKey)
		{
			DataRow dr = ItemTypeRow(sItemType);
			return dr == null ? string.Empty : DornenoGlobal.ConvertNullAndTrim(dr["DEFAULT_PROFILE_KEY"]);
		}

		/// <summary>True when a memo text is a memo kept as XML.</summary>
		public bool IsValidXMLMemo(string sMemo)
		{
			return ParseMemoXml(sMemo) != null;
		}

		/// <summary>One part of a memo text (see GetMemoDataFromXml).</summary>
		public string GetMemoDataFromXmlText(string sMemo, MemoNode node)
		{
			if (node == MemoNode.MemoXml)
				return sMemo ?? string.Empty;
			XmlDocument xmlDoc = ParseMemoXml(sMemo);
			if (xmlDoc == null)
				return (node == MemoNode.MemoNote || node == MemoNode.PlainText) ? (sMemo ?? string.Empty) : string.Empty;
			XmlNode xn = xmlDoc.DocumentElement.SelectSingleNode(node.ToString().ToUpper());
			return xn == null ? string.Empty : (node == MemoNode.OcrNativeXml ? xn.InnerXml : xn.InnerText);
		}

		/// <summary>The note text of a memo text: the whole text, or the note part of a memo kept as XML.</summary>
		public string GetMemoText(string sMemo)
		{
			return GetMemoDataFromXmlText(sMemo, MemoNode.MemoNote);
		}
	}
}

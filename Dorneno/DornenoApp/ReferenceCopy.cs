using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>The item types that have reference copy settings of their own.</summary>
	public enum ReferenceCopyItems
	{
		Null,
		Document,
		Folder,
		Address,
		Contact,
		LBCatalog,
		MailMessage
	}

	/// <summary>
	/// What is copied along with an item of each type when a copy is made from a reference
	/// item: the global variable REFCOPY_NAME (e.g. REFCOPY_DOCUMENT) lists it.
	/// </summary>
	public class ReferenceCopy
	{
		private readonly Config m_Config;

		public ReferenceCopy(Config config)
		{
			m_Config = config;
		}

		public DornenoReferenceCopyItem this[ReferenceCopyItems item]
		{
			get { return GetReferenceCopyItem(item.ToString()); }
		}

		/// <summary>The settings of an item type (also of custom item types).</summary>
		public DornenoReferenceCopyItem GetReferenceCopyItem(string sItemType)
		{
			return new DornenoReferenceCopyItem(m_Config.GetGlobalVar("REFCOPY_" + sItemType.ToUpper()));
		}
	}
}

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The reference copy settings of one item type: a list of what is copied, e.g.
	/// |NOTES|ADDRESS|CONTACT|FOLDER|, holding item types and the words ACTIVITY, ATTACHMENTS,
	/// CATCHWORDS, DOCUMENT, MAILINGCODES, NOTES and ORIGINALDOCUMENTS.
	/// </summary>
	public class DornenoReferenceCopyItem
	{
		private readonly string m_sCopyList;

		public DornenoReferenceCopyItem(string sCopyList)
		{
			m_sCopyList = "|" + (sCopyList ?? string.Empty).Trim('|').ToUpper() + "|";
		}

		/// <summary>True when the related items of the item type (or the word) are copied.</summary>
		public bool CanCopy(string sItemType)
		{
			return m_sCopyList.IndexOf("|" + sItemType.ToUpper() + "|") >= 0;
		}

		public bool CanCopyActivities { get { return CanCopy("ACTIVITY"); } }
		public bool CanCopyAddresses { get { return CanCopy("ADDRESS"); } }
		public bool CanCopyAttachments { get { return CanCopy("ATTACHMENTS"); } }
		public bool CanCopyCatchwords { get { return CanCopy("CATCHWORDS"); } }
		public bool CanCopyDocuments { get { return CanCopy("DOCUMENT"); } }
		public bool CanCopyFolders { get { return CanCopy("FOLDER"); } }
		public bool CanCopyLBCatalog { get { return CanCopy("LBCATALOG"); } }
		public bool CanCopyMailingCodes { get { return CanCopy("MAILINGCODES"); } }
		public bool CanCopyNotes { get { return CanCopy("NOTES"); } }
		public bool CanCopyOriginalDocuments { get { return CanCopy("ORIGINALDOCUMENTS"); } }
	}
}

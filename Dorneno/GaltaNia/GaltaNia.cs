using System.Collections.Generic;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// An item. The item members are those of OGaltaNia; this class adds the statics that find,
	/// create and cache items, and the types that go with them.
	/// </summary>
	public partial class GaltaNia : OGaltaNia
	{
		public GaltaNia(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNia(string sItemKey) : base(sItemKey) { }
		public GaltaNia() { }

		public enum ItemRelIncludeRecords { Active, ActiveItems, Current, Deleted, DeletedAtCheckinInclusive }

		public enum ItemIncludeDeletedRecords { NonDeletedOnly, DeletedOnly, Exclude, idrExcludeDeleted = Exclude }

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
			public bool PrimaryRel { get; set; }
		}

		/// <summary>
		/// A document related to an item, with the book it stands in.
		/// </summary>
		public class RelatedDocument
		{
			public string BookName { get; set; }
			public string ItemKey { get; set; }
			public int Sequence { get; set; }
			public IGaltaNiaDocument DocumentItem { get; set; }
		}
	}

	/// <summary>
	/// A container item (book, folder).
	/// </summary>
	public class GaltaNiaContainer : GaltaNia, IGaltaNiaContainer
	{
		public GaltaNiaContainer(string sItemKey, App app) : base(sItemKey, app) { }
		public GaltaNiaContainer() { }
	}
}

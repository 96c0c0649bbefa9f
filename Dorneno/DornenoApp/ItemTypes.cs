namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The keys of the item types the program itself knows (ITEM.ITEMTYPE_KEY).
	/// </summary>
	public static class ItemTypes
	{
		public const string Activity = "ACTIVITY";
		public const string Address = "ADDRESS";
		public const string Blob = "BLOB";
		public const string Document = "DOCUMENT";
		public const string Scan = "SCAN";
	}

	/// <summary>
	/// Book properties that a container has besides those of App.BookProperty (the same NUM1
	/// flags of the container row).
	/// </summary>
	public static class ItemProperties
	{
		/// <summary>A book that lists the items of a workflow.</summary>
		public const App.BookProperty WorkFlowFolder = (App.BookProperty)2048;
		/// <summary>A book that shows the items of two books together.</summary>
		public const App.BookProperty UnionOfTwoBooks = (App.BookProperty)4096;
	}

	/// <summary>
	/// How a workflow link instance came to link its items.
	/// </summary>
	public enum LinkType
	{
		Automatic,
		Manual,
		Backwards
	}
}

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// What GetRelItemKeys lists: the relation, the filter and the order of the related items,
	/// and what each key carries with it. Without settings the active relations are listed.
	/// </summary>
	public class GetRelItemKeysParameters
	{
		public GetRelItemKeysParameters()
		{
			ItemFilterCondition = string.Empty;
			OrderBy = string.Empty;
			FilterKeys = string.Empty;
			RoleKey = string.Empty;
			BookNameOrSubjectFilter = string.Empty;
			IncludeRecords = GaltaNia.ItemRelIncludeRecords.Current;
		}

		/// <summary>A condition on the related item (alias I): "AND ..." or a condition that is ANDed.</summary>
		public string ItemFilterCondition { get; set; }

		/// <summary>The ORDER BY of the query; a bare ITEM column gets its alias (SEQUENCE.. the relation's).</summary>
		public string OrderBy { get; set; }

		/// <summary>A condition on the related key, written after it: "=key" or " IN (keys)" (SQL-encoded).</summary>
		public string FilterKeys { get; set; }

		/// <summary>Only relations with this role (or none); empty or ALL for every role.</summary>
		public string RoleKey { get; set; }

		/// <summary>Only items whose subject or book name contains this text, or whose sequence is this number.</summary>
		public string BookNameOrSubjectFilter { get; set; }

		/// <summary>Which relations: active, deleted, or deleted with the item.</summary>
		public GaltaNia.ItemRelIncludeRecords IncludeRecords { get; set; }

		/// <summary>Each key becomes "key|parentkey".</summary>
		public bool IncludeItemParent { get; set; }

		/// <summary>Each key becomes "bookname|sequence|key", and the keys are sorted.</summary>
		public bool IncludeBookNameAndSequence { get; set; }

		/// <summary>Each key gets "|" and the key of its relation extension.</summary>
		public bool IncludeItemRelExtensionKey { get; set; }

		/// <summary>The applies-to and archived conditions of the item type apply too.</summary>
		public bool ApplyStandardFilterConditions { get; set; }

		/// <summary>At most this many keys; 0 for all.</summary>
		public int MaxKeys { get; set; }

		/// <summary>A copy, which GetRelItemKeys may change without touching the caller's.</summary>
		public GetRelItemKeysParameters Clone()
		{
			return (GetRelItemKeysParameters)MemberwiseClone();
		}
	}

	public enum CanArchiveStatusCode { Cannot, Can, CanArchive = Can, CanArchive_IsArchived, CanButLinkedDocuments }

	/// <summary>
	/// An item from the item cache whose key or data set is changed: what is traced (not thrown)
	/// when a cached item is reused for something else.
	/// </summary>
	public class UnsafeCachedItemException : System.Exception
	{
		public UnsafeCachedItemException(object oItem)
			: base("Item " + ((oItem as IGaltaNia)?.ItemKey ?? string.Empty) + " from the item cache is changed; other users of the cached item see the change.")
		{
		}
	}
}

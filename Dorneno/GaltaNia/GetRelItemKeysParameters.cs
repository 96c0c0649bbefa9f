namespace Dorneno.GaltaNia
{
	/// <summary>
	/// What GetRelItemKeys lists: the relation, the filter and the order of the related items.
	/// </summary>
	public class GetRelItemKeysParameters
	{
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

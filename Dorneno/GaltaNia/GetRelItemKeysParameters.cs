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
	/// An item that is in the cache of another App, and can't be used with this one.
	/// </summary>
	public class UnsafeCachedItemException : System.Exception
	{
	}
}

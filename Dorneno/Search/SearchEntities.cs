namespace Dorneno.Search.Entities
{
	/// <summary>A search of books in the external search engine.</summary>
	public class BookSearchRequest
	{
	}

	/// <summary>What a book search found.</summary>
	public class BookSearchResult
	{
	}

	/// <summary>A filter of a search field.</summary>
	public class FilterOpEntity
	{
	}
}

using System.Collections.Generic;

// The requests and results of the external search engine service. Plain data: the service
// client (App.ExternalSearchEngineServiceClient) carries them.
namespace Dorneno.Search.Entities
{
	/// <summary>A text search: how its terms join.</summary>
	public class TextSearchRequest
	{
		public enum EnumAndOr { AND, OR }
	}

	/// <summary>A search of books in the external search engine.</summary>
	public class BookSearchRequest
	{
		/// <summary>The book searched in.</summary>
		public string BookKey { get; set; } = string.Empty;
		public string SearchPhrase { get; set; } = string.Empty;
		/// <summary>How the terms of the search phrase join.</summary>
		public TextSearchRequest.EnumAndOr FilterOperator { get; set; } = TextSearchRequest.EnumAndOr.AND;
		/// <summary>The filter conditions per field (lower-case field name).</summary>
		public Dictionary<string, Queue<FilterOpEntity>> FilterFields { get; set; } = new Dictionary<string, Queue<FilterOpEntity>>();
		public string OrderBy { get; set; } = string.Empty;
		public int Skip { get; set; }
		public int Take { get; set; }
		/// <summary>Search the hierarchy below FolderHierarchyPathKey instead of the book only.</summary>
		public bool SearchInHierarchyPath { get; set; }
		public string FolderHierarchyPathKey { get; set; } = string.Empty;
		/// <summary>The exclusive document books that the search may find documents in.</summary>
		public List<string> ExclusiveDocumentBookKeys { get; set; } = new List<string>();
		/// <summary>Search the items pending in the containers of the book.</summary>
		public bool SearchInPendingItemContainerKeys { get; set; }
		/// <summary>The character selection (first letter) of the pending items, lower case.</summary>
		public string PendingItemBookSelection { get; set; } = string.Empty;
	}

	/// <summary>What a book search found: a page of items and the number of all found.</summary>
	public class BookSearchResult
	{
		public List<IndexItemObject> SearchResult { get; set; } = new List<IndexItemObject>();
		public int TotalRecords { get; set; }
	}

	/// <summary>An item in the index of the external search engine.</summary>
	public class IndexItemObject
	{
		public string ItemKey { get; set; } = string.Empty;
		public string ItemType { get; set; } = string.Empty;
		/// <summary>Index the child items again too (e.g. when the owner changed).</summary>
		public bool IndexChildRecords { get; set; }
	}

	/// <summary>A filter condition of a search field: an operator and a value.</summary>
	public class FilterOpEntity
	{
		/// <summary>The comparison, e.g. "=", "&gt;=", "LIKE".</summary>
		public string Operator { get; set; } = "=";
		public string Value { get; set; } = string.Empty;
		/// <summary>How this condition joins the one before it.</summary>
		public TextSearchRequest.EnumAndOr AndOr { get; set; } = TextSearchRequest.EnumAndOr.AND;
	}
}

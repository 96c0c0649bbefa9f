using System.Diagnostics;
using Dorneno.Search.Entities;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Stand-in for the client of the external search engine service (there is no such service
	/// here): the index is not kept and a book search finds nothing, so the code that asks
	/// falls back to its own database search. It is only asked while the
	/// USEEXTERNALSEARCHENGINE setting is on.
	/// </summary>
	public class ExternalSearchEngineServiceClient
	{
		private readonly App m_App;

		public ExternalSearchEngineServiceClient(App app)
		{
			m_App = app;
		}

		public BookSearchResult BookSearch(BookSearchRequest request)
		{
			Trace.WriteLine("No external search engine: the book search finds nothing", "SEARCH");
			return new BookSearchResult();
		}

		public void AddOrUpdateItem(IndexItemObject item)
		{
			if (m_App.Config.IsProfiling)
				Trace.WriteLine("No external search engine: " + item.ItemKey + " is not indexed", "SEARCH");
		}

		public void DeleteItem(IndexItemObject item)
		{
			if (m_App.Config.IsProfiling)
				Trace.WriteLine("No external search engine: " + item.ItemKey + " is not in an index", "SEARCH");
		}
	}
}

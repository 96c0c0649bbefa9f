/*
 * Checks the user's recent list. Each visit records an item through OGaltaNiaRecentItem.NewItem,
 * and the recent container returns its items newest first, capped at ten and numbered 1 to 10.
 */
using System.Linq;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>The user's list of books and cases used last (RECENTITEM links of the recent container).</summary>
	[Collection("Database")]
	public class RecentItemTests
	{
		private readonly App m_App;

		public RecentItemTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private void Visit(string sItemKey)
		{
			// Loading the book's key as type RECENTITEM and calling NewItem records one visit of
			// that book.
			var recent = TestItems.Load<OGaltaNiaRecentItem>(m_App, sItemKey, "RECENTITEM");
			Assert.True(recent.NewItem());
		}

		private string[] RecentKeys()
		{
			var container = TestItems.Load<IGaltaNiaRecentContainer>(m_App, m_App.User.RecentContainerKey(), "RECENTCONTAINER");
			return container.RecentItems.Select(r => r.ItemKey).ToArray();
		}

		[Fact]
		public void PutsTheLastUsedFirstAndKeepsTheConfiguredNumber()
		{
			// MAXRECENTITEMS is not set: ten items are kept.
			var books = Enumerable.Range(1, 11).Select(i => TestItems.New<IGaltaNia>(m_App, "ROOT", "CONTAINER", "Recent " + i).ItemKey).ToArray();
			foreach (string sKey in books)
				Visit(sKey);
			// Eleven visits leave the last ten, newest first; books[0], visited first, is dropped.
			Assert.Equal(books.Reverse().Take(10).ToArray(), RecentKeys());

			Visit(books[5]);
			// Revisiting books[5] moves it to the front without adding a second entry, and
			// books[0] stays out.
			Assert.Equal(new[] { books[5], books[10], books[9], books[8], books[7], books[6], books[4], books[3], books[2], books[1] }, RecentKeys());
			// Positions are renumbered 1 to 10 after the move.
			Assert.Equal(Enumerable.Range(1, 10).ToArray(), TestItems.Load<IGaltaNiaRecentContainer>(m_App, m_App.User.RecentContainerKey(), "RECENTCONTAINER").RecentItems.Select(r => r.Position).ToArray());
		}
	}
}

/*
 * Checks that a DECISION finds its case through a FOLDERCDECISION link only when the decision
 * lives in a book flagged as a decision book.
 */
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>Decisions in a decision book, each made for one case (FOLDERCDECISION).</summary>
	[Collection("Database")]
	public class DecisionTests
	{
		private readonly App m_App;

		public DecisionTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private IGaltaNia NewBook(string sTitle, App.BookProperty properties)
		{
			var book = TestItems.New<IGaltaNia>(m_App, "ROOT", "CONTAINER", sTitle);
			// NUM1 holds the book's property flags as an integer.
			book.ItemDataRow["NUM1"] = (int)properties;
			book.Commit();
			return book;
		}

		[Fact]
		public void FindsTheCaseItDecidesOnlyInADecisionBook()
		{
			var cases = NewBook("Cases", App.BookProperty.None);
			var folder = TestItems.New<OGaltaNia>(m_App, cases.ItemKey, "FOLDER", "Permit 7");
			var decision = TestItems.New<IGaltaNia>(m_App, NewBook("Decisions", App.BookProperty.DecisionBook).ItemKey, "DECISION", "Granted");
			// The link runs from the folder down to the decision.
			folder.LinkItemByKey(decision.ItemKey, "FOLDERCDECISION", false);

			var loaded = TestItems.Load<OGaltaNiaDecision>(m_App, decision.ItemKey);
			Assert.Equal(folder.ItemKey, loaded.ExclusiveParentFolderItem.ItemKey);

			var elsewhere = TestItems.New<IGaltaNia>(m_App, NewBook("Letters", App.BookProperty.None).ItemKey, "DECISION", "Refused");
			// The same link type is used, but the decision's book lacks the DecisionBook flag, and
			// no case is returned.
			folder.LinkItemByKey(elsewhere.ItemKey, "FOLDERCDECISION", false);
			Assert.Null(TestItems.Load<OGaltaNiaDecision>(m_App, elsewhere.ItemKey).ExclusiveParentFolderItem);
		}
	}
}

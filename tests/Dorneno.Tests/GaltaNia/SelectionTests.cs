/*
 * Checks that a selection item is kept per user and per item type. Each test makes its own
 * container and items, then calls Start, which gives a new selection object bound to a registered
 * user's App. The asserts mostly read through a further Start, so they check what the stored
 * selection holds, not the first object's memory. The keys come back as one string, in the order
 * they were first added, joined by '|', with duplicates dropped.
 */
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>A user's selection of items: one per item type, in the user's containers.</summary>
	[Collection("Database")]
	public class SelectionTests
	{
		/// <summary>
		/// Built by TestItems.AppWithUser, so the selections belong to a user with a USRINFO item
		/// and administrator rights.
		/// </summary>
		private readonly App m_App;

		public SelectionTests(TestDatabase db)
		{
			m_App = TestItems.AppWithUser(db.App);
		}

		private OGaltaNiaSelection Start(string sItemType)
		{
			OGaltaNiaSelection selection = (OGaltaNiaSelection)GaltaNia.GaltaNia.GetIGaltaNiaFromType("SELECTION");
			selection.Application = m_App;
			// StartSelection must return a non-empty string for the test to go on.
			Assert.NotEqual(string.Empty, selection.StartSelection(sItemType));
			return selection;
		}

		[Fact]
		public void AddsRemovesAndClearsTheSelectedItems()
		{
			var book = TestItems.New<IGaltaNia>(m_App, "ROOT", "CONTAINER", "Selected");
			string sFirst = TestItems.New<IGaltaNia>(m_App, book.ItemKey, "DOCUMENT", "First").ItemKey;
			string sSecond = TestItems.New<IGaltaNia>(m_App, book.ItemKey, "DOCUMENT", "Second").ItemKey;

			var selection = Start("DOCUMENT");
			// Cleared first because this user's DOCUMENT selection stays in the shared database
			// from earlier tests.
			selection.ClearSelection();
			selection.AddToSelection(sFirst);
			selection.AddToSelection(sSecond);
			// Adding sFirst a second time is expected to change nothing. The list stays
			// "First|Second", in the order of first addition.
			selection.AddToSelection(sFirst);

			// The same selection is found again, with both items once.
			var again = Start("DOCUMENT");
			Assert.Equal(selection.ItemKey, again.ItemKey);
			Assert.Equal(sFirst + "|" + sSecond, again.SelectedKeysAsString);
			Assert.Equal(2, again.TotalItemsToLink);

			again.RemoveFromSelection(sFirst);
			Assert.Equal(sSecond, Start("DOCUMENT").SelectedKeysAsString);

			again.ClearSelection();
			Assert.Equal(0, again.SelectedKeys.Tables[0].Rows.Count);
			// An emptied selection reports -1 items to link, not 0.
			Assert.Equal(-1, again.TotalItemsToLink);
		}

		[Fact]
		public void KeepsASelectionPerItemType()
		{
			var book = TestItems.New<IGaltaNia>(m_App, "ROOT", "CONTAINER", "Per type");
			string sFolder = TestItems.New<IGaltaNia>(m_App, book.ItemKey, "FOLDER", "Case").ItemKey;

			var folders = Start("FOLDER");
			folders.ClearSelection();
			folders.AddToSelection(sFolder);

			// A FOLDER selection and a DOCUMENT selection are separate items, so their keys
			// differ.
			Assert.NotEqual(folders.ItemKey, Start("DOCUMENT").ItemKey);
			Assert.DoesNotContain(sFolder, Start("DOCUMENT").SelectedKeysAsString);
			Assert.Equal(sFolder, Start("FOLDER").SelectedKeysAsString);
		}
	}
}

/*
 * Exercises ZtcBookDuplicates on books under a fresh ZTC root. Find groups same-named child books,
 * and Remove deletes all but one of each group and returns how many it deleted. The tests expect a
 * book named in a case's metadata XML to be kept, even a deleted one, and mappings to removed
 * books to be pointed at the kept one. Each test makes its own root, so books left by other tests
 * in the shared database do not show up.
 */
using System.Linq;
using Dorneno.DornenoApp;
using DuplicateZtcBooks;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The find-and-remove of program 1, through the class its window uses, on books under a ZTC
	/// root book of the test database.
	/// </summary>
	[Collection("Database")]
	public class ZtcBookDuplicatesTests
	{
		private readonly App m_App;

		public ZtcBookDuplicatesTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private GaltaNias.OGaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			return TestItems.New<GaltaNias.OGaltaNia>(m_App, sParentKey, sItemType, sText);
		}

		private bool Exists(string sKey)
		{
			return GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, m_App).Exists;
		}

		/// <summary>A book under the root whose metadata item holds the XML data sXml.</summary>
		private GaltaNias.OGaltaNia NewMappedBook(string sRootKey, string sName, string sXml)
		{
			var book = NewItem(sRootKey, "CONTAINER", sName);
			var metaData = NewItem(book.ItemKey, "BOOKDATA", sName);
			metaData.XmlData = sXml;
			metaData.CommitMemo();
			book.LinkItemByKey(metaData.ItemKey, "CONTBOOKDATA", false);
			return book;
		}

		private void SetCreated(string sKey, string sDate)
		{
			// Writing ITEM_CREATED directly fixes which book counts as older, whatever order the
			// rows were inserted in.
			m_App.DataConn.SqlExec("UPDATE ITEM SET ITEM_CREATED='" + sDate + "' WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sKey));
		}

		[Fact]
		public void ListsTwoBooksOfOneNameAndRemovesOne()
		{
			string sRoot = NewItem("ROOT", "CONTAINER", "ZTC").ItemKey;
			var duplicates = new ZtcBookDuplicates(m_App, sRoot);
			Assert.Empty(duplicates.Find());

			var first = NewItem(sRoot, "CONTAINER", "Permit");
			var second = NewItem(sRoot, "CONTAINER", "Permit");
			var unique = NewItem(sRoot, "CONTAINER", "Complaint");

			var row = Assert.Single(duplicates.Find());
			Assert.Equal("Permit", row.Name);
			Assert.Equal(2, row.DuplicatedCount);
			// With neither book mapped, the test does not fix which one is kept, so the expected
			// removed key follows BookKeyToKeep.
			string sRemoved = row.BookKeyToKeep == first.ItemKey ? second.ItemKey : first.ItemKey;
			Assert.Equal(sRemoved, row.BookKeysToRemove);

			Assert.Equal(1, duplicates.Remove());
			Assert.True(Exists(row.BookKeyToKeep));
			Assert.False(Exists(sRemoved));
			Assert.True(Exists(unique.ItemKey));
			// A new instance reads the database again, so an empty result shows the removal was
			// stored.
			Assert.Empty(new ZtcBookDuplicates(m_App, sRoot).Find());
		}

		[Fact]
		public void KeepsTheMappedBookUndeletingItAndPointsTheMappingAtIt()
		{
			string sRoot = NewItem("ROOT", "CONTAINER", "ZTC mapped").ItemKey;
			var older = NewItem(sRoot, "CONTAINER", "Subsidy");
			var newer = NewItem(sRoot, "CONTAINER", "Subsidy");
			// Both Subsidy books are mapped, one in each case, and the test expects the one
			// created in 2020 to be kept.
			SetCreated(older.ItemKey, "2020-01-01");
			SetCreated(newer.ItemKey, "2021-01-01");
			var deletedMapped = NewItem(sRoot, "CONTAINER", "Objection");
			deletedMapped.DeleteItem();
			var liveUnmapped = NewItem(sRoot, "CONTAINER", "Objection");
			// Case A names its books in both forms the XML may use: an itemkey attribute and an
			// itemkey child element.
			var caseA = NewMappedBook(sRoot, "Case A", "<xmldata><CaseType><VersionId>A1</VersionId></CaseType><subcasetype itemkey=\"" + older.ItemKey
				+ "\"/><subcasetype><itemkey>" + deletedMapped.ItemKey + "</itemkey></subcasetype></xmldata>");
			var caseB = NewMappedBook(sRoot, "Case B", "<xmldata><subcasetype itemkey=\"" + newer.ItemKey + "\"/></xmldata>");

			var duplicates = new ZtcBookDuplicates(m_App, sRoot);
			Assert.Equal(2, duplicates.Find().Count);
			// One book of each name is removed: the newer Subsidy book and the live but unmapped
			// Objection book.
			Assert.Equal(2, duplicates.Remove());

			Assert.True(Exists(older.ItemKey));
			Assert.False(Exists(newer.ItemKey));
			// The deleted but mapped Objection book survives the removal and is no longer deleted.
			Assert.True(Exists(deletedMapped.ItemKey));
			Assert.False(Exists(liveUnmapped.ItemKey));
			// Case B's mapping, which named the removed newer book, now names the kept older one.
			Assert.True(m_App.Item.MappedInZtcDataSet("subcasetype", "itemkey", older.ItemKey, (GaltaNia.IGaltaNiaContainer)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(caseB.ItemKey, m_App), true));
			Assert.False(m_App.Item.MappedInZtcDataSet("subcasetype", "itemkey", newer.ItemKey, (GaltaNia.IGaltaNiaContainer)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(caseB.ItemKey, m_App), true));
			Assert.Empty(new ZtcBookDuplicates(m_App, sRoot).Find());
		}
	}
}

using System.Data;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The jobs of the item class, through GaltaNia's statics as callers reach items.
	/// </summary>
	[Collection("Database")]
	public class ItemTests
	{
		private readonly App m_App;

		public ItemTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private GaltaNias.OGaltaNia Load(string sItemKey)
		{
			return (GaltaNias.OGaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, m_App);
		}

		private GaltaNias.OGaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			GaltaNias.OGaltaNia item = (GaltaNias.OGaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
			item.Application = m_App;
			Assert.True(item.NewItem(sParentKey, sItemType));
			item.ItemDataRow["TEXT1"] = sText;
			item.Commit();
			return item;
		}

		[Fact]
		public void CreatesAnItemUnderAParentAndLoadsItByKey()
		{
			var book = NewItem("ROOT", "CONTAINER", "Letters");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Invoice 12");

			var loaded = Load(document.ItemKey);
			Assert.Equal("DOCUMENT", loaded.ItemType);
			Assert.Equal("Invoice 12", loaded.ItemDataRow["TEXT1"]);
			Assert.Equal(book.ItemKey, loaded.ItemDataRow["IT_PARENT_KEY"]);
			Assert.True(loaded.Exists);
		}
		[Fact]
		public void LinksAndUnlinksTwoItems()
		{
			var book = NewItem("ROOT", "CONTAINER", "Cases");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 1");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Letter");

			folder.LinkItemByKey(document.ItemKey, "FOLDERDOC1", false);
			Assert.Equal(new[] { document.ItemKey }, folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));
			Assert.Equal(new[] { folder.ItemKey }, document.GetRelItemKeys("FOLDER", "FOLDERDOC1", false));

			folder.UnlinkItemByKey(document.ItemKey, "FOLDERDOC1", false);
			Assert.Null(folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));
		}

		[Fact]
		public void MovesAnItemToAnotherBook()
		{
			var from = NewItem("ROOT", "CONTAINER", "Inbox");
			var to = NewItem("ROOT", "CONTAINER", "Archive");
			var document = NewItem(from.ItemKey, "DOCUMENT", "Memo");

			bool bRenumber = false;
			Assert.True(document.MoveItem(to.ItemKey, ref bRenumber));
			Assert.Equal(to.ItemKey, Load(document.ItemKey).ItemDataRow["IT_PARENT_KEY"]);
		}

		[Fact]
		public void DeletesUndeletesAndDestroysAnItemWithItsLinks()
		{
			var book = NewItem("ROOT", "CONTAINER", "Deletes");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 2");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Report");
			folder.LinkItemByKey(document.ItemKey, "FOLDERDOC1", false);

			document.DeleteItem();
			Assert.False(Load(document.ItemKey).Exists);
			Assert.Null(folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));

			document.UndeleteItem();
			Assert.True(Load(document.ItemKey).Exists);
			Assert.Equal(new[] { document.ItemKey }, folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));

			Assert.True(document.DestroyItem());
			Assert.Equal(0, m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(document.ItemKey)));
		}

		[Fact]
		public void KeepsTheMemoAndTheNotes()
		{
			var document = NewItem(NewItem("ROOT", "CONTAINER", "Memos").ItemKey, "DOCUMENT", "Minutes");
			document.Memo = "Discussed the budget";
			document.CommitMemo();
			document.AddNote("Call back on Monday", DornenoDoc.Note.enNoteType.UserNoteEntered);
			document.Commit();

			var loaded = Load(document.ItemKey);
			Assert.Equal("Discussed the budget", loaded.Memo);
			Assert.Equal("Call back on Monday", Assert.Single(loaded.ItemNotes).Text);
		}

		[Fact]
		public void ListsTheChildrenOfABook()
		{
			var book = NewItem("ROOT", "CONTAINER", "Children");
			NewItem(book.ItemKey, "DOCUMENT", "First");
			NewItem(book.ItemKey, "DOCUMENT", "Second");

			var list = Load(book.ItemKey);
			list.SetItemFromParent("DOCUMENT");
			Assert.Equal(2, list.ItemDataSet.Tables[0].Rows.Count);
			Assert.True(list.HasChildren("DOCUMENT"));
		}
		[Fact]
		public void ChangesFieldsAndCopiesThemToAnotherItem()
		{
			var book = NewItem("ROOT", "CONTAINER", "Changes");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Offer");
			document.ItemDataRow["TEXT2"] = "Accepted";
			document.Commit();
			Assert.Equal("Accepted", Load(document.ItemKey).ItemDataRow["TEXT2"]);

			var copy = NewItem(book.ItemKey, "DOCUMENT", "Copy of the offer");
			copy.CopyFieldsFromSource(document);
			Assert.Equal("Accepted", Load(copy.ItemKey).ItemDataRow["TEXT2"]);
		}

		[Fact]
		public void ArchivesAnItem()
		{
			var document = NewItem(NewItem("ROOT", "CONTAINER", "To archive").ItemKey, "DOCUMENT", "Old contract");
			Assert.Equal(CanArchiveStatusCode.CanArchive, document.CanArchive());
			Assert.True(document.Archive(true));
			document.Commit();
			Assert.Equal("1", m_App.DataConn.SqlFirstString("SELECT ARCHIVED FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(document.ItemKey)));
		}

		[Fact]
		public void GivesTheItemXmlAndABarcode()
		{
			var document = NewItem(NewItem("ROOT", "CONTAINER", "Xml").ItemKey, "DOCUMENT", "Statement");
			Assert.Contains("<TEXT1>Statement</TEXT1>", document.ItemXml);
			Assert.Matches("^Z[0-9A-F]+$", document.GenerateBarcode());
		}
	}
}

/*
 * Exercises the general item class against the shared test database, one behaviour per test. Items
 * are made through NewItem under a parent key, with ROOT as the top level, and read again through
 * Load, which goes through GetIGaltaNiaFromKey so assertions see what was stored. The tests cover
 * links and their direction, moves, deletion, lists, check-out, visibility, profile defaults and
 * hierarchical books. Several tests set up profiles, postponements or cache entries directly with
 * SQL or through the cache, and nothing shown removes those PROFILEFIELD or postponement rows
 * afterwards.
 */
using System.Linq;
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
			// Reads a new object by key each time, so changes made through another object show up.
			return (GaltaNias.OGaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, m_App);
		}

		private GaltaNias.OGaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			// The text argument lands in TEXT1, as the first test checks.
			return TestItems.New<GaltaNias.OGaltaNia>(m_App, sParentKey, sItemType, sText);
		}

		[Fact]
		public void CreatesAnItemUnderAParentAndLoadsItByKey()
		{
			var book = NewItem("ROOT", "CONTAINER", "Letters");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Invoice 12");

			var loaded = Load(document.ItemKey);
			Assert.Equal("DOCUMENT", loaded.ItemType);
			Assert.Equal("Invoice 12", loaded.ItemDataRow["TEXT1"]);
			// IT_PARENT_KEY holds the key of the item the new item was made under.
			Assert.Equal(book.ItemKey, loaded.ItemDataRow["IT_PARENT_KEY"]);
			Assert.True(loaded.Exists);
		}
		[Fact]
		public void LinksAndUnlinksTwoItems()
		{
			var book = NewItem("ROOT", "CONTAINER", "Cases");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 1");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Letter");

			// The false argument is passed unchanged to UnlinkItemByKey further down.
			folder.LinkItemByKey(document.ItemKey, "FOLDERDOC1", false);
			// The last argument of GetRelItemKeys picks the side of the relation: true reads from
			// the folder to the document, and false reads back from the document to the folder.
			Assert.Equal(new[] { document.ItemKey }, folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));
			Assert.Equal(new[] { folder.ItemKey }, document.GetRelItemKeys("FOLDER", "FOLDERDOC1", false));

			folder.UnlinkItemByKey(document.ItemKey, "FOLDERDOC1", false);
			// With no links left, GetRelItemKeys returns null rather than an empty array, so
			// callers must check for null.
			Assert.Null(folder.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));
		}

		[Fact]
		public void MovesAnItemToAnotherBook()
		{
			var from = NewItem("ROOT", "CONTAINER", "Inbox");
			var to = NewItem("ROOT", "CONTAINER", "Archive");
			var document = NewItem(from.ItemKey, "DOCUMENT", "Memo");

			bool bRenumber = false;
			// bRenumber starts false and is passed by reference, so MoveItem may change it.
			Assert.True(document.MoveItem(to.ItemKey, ref bRenumber));
			Assert.Equal(to.ItemKey, Load(document.ItemKey).ItemDataRow["IT_PARENT_KEY"]);
		}

		[Fact]
		public void AMoveRefusedByAnExclusiveDocumentBookLeavesTheNumbersOfBothBooks()
		{
			var from = NewItem("ROOT", "CONTAINER", "Incoming");
			var to = NewItem("ROOT", "CONTAINER", "Case documents");
			// The target book becomes the exclusive document book of a case book, and the current
			// user gets only the view right on it, so the move must be refused.
			NewItem("ROOT", "CONTAINER", "Cases").LinkItemByKey(to.ItemKey, "FOLDEXCLDOCBOOK", false);
			new DornenoDoc.DornenoRights(m_App).SetUserItemRights(m_App.User.UserName, to.ItemKey, DornenoDoc.DornenoRights.RIGHT_VIEW);
			var document = NewItem(from.ItemKey, "DOCUMENT", "Request");

			bool bRenumber = true;
			Assert.False(document.MoveItem(to.ItemKey, ref bRenumber));
			Assert.Equal(from.ItemKey, Load(document.ItemKey).ItemDataRow["IT_PARENT_KEY"]);
			// The sequence the document had in its first book must be unchanged by the refused
			// move. For example, a document numbered 1 leaves 2 as the next number there.
			long lSequence = DornenoDoc.DornenoGlobal.ConvertNullToInt64(document.ItemDataRow["IT_SEQUENCE"]);
			Assert.Equal(lSequence + 1, m_App.Lock.GetNewSequence(from.ItemKey, "DOCUMENT", m_App.User.UserName));
			// The target book must still hand out 1, so the refused move consumed no number from
			// it.
			Assert.Equal(1, m_App.Lock.GetNewSequence(to.ItemKey, "DOCUMENT", m_App.User.UserName));
		}

		[Fact]
		public void GivesTheChildrenOfAMovedCaseTheirNewBook()
		{
			var from = NewItem("ROOT", "CONTAINER", "Open cases");
			var to = NewItem("ROOT", "CONTAINER", "Closed cases");
			var folder = NewItem(from.ItemKey, "FOLDER", "Case 6");
			var tab = NewItem(folder.ItemKey, "TABS", "Letters");
			// A tab under a folder reports the book, not the folder, as its ContainerItemKey.
			Assert.Equal(from.ItemKey, Load(tab.ItemKey).ContainerItemKey);

			bool bRenumber = false;
			Assert.True(folder.MoveItem(to.ItemKey, ref bRenumber));
			// Moving the folder must also give its tab the new book.
			Assert.Equal(to.ItemKey, Load(tab.ItemKey).ContainerItemKey);
		}

		[Fact]
		public void MakesTheItemClassOfATypeNamedByItsInterface()
		{
			// An interface name is accepted in place of an item type and yields the FOLDER class.
			IGaltaNia folder = GaltaNia.GaltaNia.GetIGaltaNiaFromType("IGaltaNiaFolder");
			Assert.IsType<GaltaNias.OGaltaNiaFolder>(folder);
			Assert.Equal("FOLDER", folder.ItemType);
		}

		[Fact]
		public void RegistersAUserThatTheProgramThenKnows()
		{
			var user = (IGaltaNiaUser)GaltaNia.GaltaNia.GetIGaltaNiaFromType("USRINFO");
			user.Application = m_App;
			// Users are made under USERMENU, and TEXT7 holds the login that DornenoUser looks them
			// up by.
			Assert.True(user.NewItem("USERMENU", "USRINFO"));
			user.ItemDataRow["TEXT7"] = "anna";
			user.ItemDataRow["FIRSTNAME"] = "Anna";
			user.ItemDataRow["SURNAME"] = "Jansen";
			user.Commit();

			var anna = new DornenoDoc.DornenoUser(m_App, "anna");
			Assert.Equal(user.ItemKey, anna.UserItemKey);
			// FullName joins the first name and the surname with a space.
			Assert.Equal("Anna Jansen", anna.FullName);
		}

		[Fact]
		public void LinksBookDataToTheBookACallerGivesIt()
		{
			var book = NewItem("ROOT", "CONTAINER", "With data");
			var data = (IGaltaNiaBookData)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BOOKDATA");
			data.Application = m_App;
			// The book is set as MetaDataContainerItem before NewItem, and the book is then
			// expected to gain a CONTBOOKDATA link to the new data item.
			data.MetaDataContainerItem = (IGaltaNiaContainer)Load(book.ItemKey);
			Assert.True(data.NewItem(book.ItemKey, "BOOKDATA"));
			data.Commit();
			Assert.Equal(new[] { data.ItemKey }, book.GetRelItemKeys("BOOKDATA", "CONTBOOKDATA", true));
		}

		[Fact]
		public void DeletesUndeletesAndDestroysAnItemWithItsLinks()
		{
			var book = NewItem("ROOT", "CONTAINER", "Deletes");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 2");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Report");
			folder.LinkItemByKey(document.ItemKey, "FOLDERDOC1", false);

			// Deleting hides the item and also drops it from the folder's relation list.
			// Undeleting restores both.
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
			// The memo is stored by CommitMemo, while the note added afterwards is stored by
			// Commit.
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
			// SetItemFromParent fills table 0 of ItemDataSet with the book's children of the given
			// type.
			list.SetItemFromParent("DOCUMENT");
			Assert.Equal(2, list.ItemDataSet.Tables[0].Rows.Count);
			Assert.True(list.HasChildren("DOCUMENT"));
		}
		[Fact]
		public void LeavesDeletedAndUnlinkedItemsOutOfItsLists()
		{
			var book = NewItem("ROOT", "CONTAINER", "Without deleted");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 5");
			var kept = NewItem(book.ItemKey, "DOCUMENT", "Kept");
			var unlinked = NewItem(book.ItemKey, "DOCUMENT", "Unlinked");
			NewItem(book.ItemKey, "DOCUMENT", "Deleted").DeleteItem();
			folder.LinkItemByKey(kept.ItemKey, "FOLDERDOC1", false);
			folder.LinkItemByKey(unlinked.ItemKey, "FOLDERDOC1", false);
			folder.UnlinkItemByKey(unlinked.ItemKey, "FOLDERDOC1", false);

			var list = Load(book.ItemKey);
			list.SetItemFromParent("DOCUMENT", "", 0, 10);
			// Two rows are expected, "Kept" and "Unlinked": the deleted document is left out, and
			// unlinking removes only the relation, not the item from its book.
			Assert.Equal(2, list.ItemDataSet.Tables[0].Rows.Count);
			folder.SetItemFromRel("DOCUMENT", "FOLDERDOC1", true, 0, 10);
			// The relation list must hold only the document that is still linked.
			Assert.Equal(kept.ItemKey, Assert.Single(folder.ItemDataSet.Tables[0].Rows.Cast<DataRow>())["ITEM_KEY"]);
		}

		[Fact]
		public void ChangesFieldsAndCopiesThemToAnotherItem()
		{
			var book = NewItem("ROOT", "CONTAINER", "Changes");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Offer");
			document.ItemDataRow["TEXT2"] = "Accepted";
			document.Commit();
			Assert.Equal("Accepted", Load(document.ItemKey).ItemDataRow["TEXT2"]);
			// Committing the change must write exactly one Update row to DORNENO_AUDIT for this
			// key with the new value in its data.
			Assert.Equal(1, m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM DORNENO_AUDIT WHERE AUDIT_TYPE='Update' AND AUDIT_DATA LIKE '%Accepted%' AND KEY_REF=" + m_App.DataConn.SqlEncode(document.ItemKey)));

			var copy = NewItem(book.ItemKey, "DOCUMENT", "Copy of the offer");
			copy.CopyFieldsFromSource(document);
			// The copy is read back without a Commit of its own, so CopyFieldsFromSource is
			// expected to store the copied fields.
			Assert.Equal("Accepted", Load(copy.ItemKey).ItemDataRow["TEXT2"]);
		}

		[Fact]
		public void ArchivesAnItem()
		{
			var document = NewItem(NewItem("ROOT", "CONTAINER", "To archive").ItemKey, "DOCUMENT", "Old contract");
			// Archive(true) sets the flag on the object, and the Commit that follows writes "1" to
			// the ARCHIVED column.
			Assert.True(document.Archive(true));
			document.Commit();
			Assert.Equal("1", m_App.DataConn.SqlFirstString("SELECT ARCHIVED FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(document.ItemKey)));
		}

		[Fact]
		public void GivesTheItemXmlItsPrintAndABarcode()
		{
			var document = NewItem(NewItem("ROOT", "CONTAINER", "Xml").ItemKey, "DOCUMENT", "Statement");
			Assert.Contains("<TEXT1>Statement</TEXT1>", document.ItemXml);
			Assert.Contains("<td>Statement</td>", document.CreateItemPrintHTML());
			// The barcode is a "Z" followed by one or more upper-case hex digits.
			Assert.Matches("^Z[0-9A-F]+$", document.GenerateBarcode());
		}
		[Fact]
		public void ChecksADocumentOutAndIn()
		{
			// Check-out needs a current user, whose UserName CheckedOutBy is compared with.
			App app = TestItems.AppWithUser(m_App);
			GaltaNia.GaltaNia document = (GaltaNia.GaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromType("DOCUMENT");
			document.Application = app;
			document.NewItem(NewItem("ROOT", "CONTAINER", "Check outs").ItemKey, "DOCUMENT");
			document.Commit();
			Assert.Equal(App.CheckInOutStatus.Allowed, document.MayCheckInOutItem());

			// UpdateCheckInOutStatus returns an empty string when it succeeds. true checks out,
			// and false, further down, checks in.
			Assert.Equal(string.Empty, document.UpdateCheckInOutStatus(true));
			GaltaNia.GaltaNia checkedOut = (GaltaNia.GaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(document.ItemKey, app);
			Assert.Equal(app.User.UserName, checkedOut.CheckedOutBy);
			// Once checked out, the same user is told UserCheckedOut instead of Allowed.
			Assert.Equal(App.CheckInOutStatus.UserCheckedOut, checkedOut.MayCheckInOutItem());

			checkedOut.UpdateCheckInOutStatus(false);
			Assert.Equal(string.Empty, ((GaltaNia.GaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(document.ItemKey, app)).CheckedOutBy);
		}
		[Fact]
		public void HidesAndShowsAnItemThroughTheVisibleFieldOfItsBook()
		{
			// The profile VISIBLEBOOK shows BOL1 in the form and gives it the macro
			// SETINVISIBLE(OFF) as its default.
			m_App.DataConn.SqlExec("INSERT INTO PROFILEFIELD (PROFILE_KEY, FIELD, SHOW_IN_FORM, DEFAULT_VALUE, DEFAULT_IS_MACRO) VALUES ('VISIBLEBOOK', 'BOL1', '1', 'SETINVISIBLE(OFF)', '1')");
			var book = NewItem("ROOT", "CONTAINER", "Private letters");
			// ITEMPROFILE_KEY2 gives the book the profile whose fields apply to the items made in
			// it.
			book.ItemDataRow["ITEMPROFILE_KEY2"] = "VISIBLEBOOK";
			book.Commit();
			var document = NewItem(book.ItemKey, "DOCUMENT", "Personal");
			// The default macro of the visible field shows the new item.
			Assert.Equal(GaltaNia.GaltaNia.ItemVisibleState.IsVisible, Load(document.ItemKey).GetItemVisible());

			// Showing binds it to the user, who can then hide it again.
			Assert.True(document.SetItemVisible(true));
			Assert.True(Load(document.ItemKey).SetItemVisible(false));
			// Hiding through a reloaded object must be stored, as a further reload shows.
			Assert.Equal(GaltaNia.GaltaNia.ItemVisibleState.IsNotVisible, Load(document.ItemKey).GetItemVisible());
			Assert.True(Load(document.ItemKey).SetItemVisible(true));
			Assert.Equal(GaltaNia.GaltaNia.ItemVisibleState.IsVisible, Load(document.ItemKey).GetItemVisible());
		}
		[Fact]
		public void FindsTheAutomaticWorkflowOfABook()
		{
			var book = NewItem("ROOT", "CONTAINER", "With workflow");
			// A DEFAULTWORKFLOWSETTING child of the book carries the workflow name in its text,
			// and any document in that book must report that name.
			var setting = NewItem(book.ItemKey, "DEFAULTWORKFLOWSETTING", "WF-INVOICES");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Invoice 31");
			Assert.Equal("WF-INVOICES", document.GetAutomaticWorkflow());
		}
		[Fact]
		public void ReordersTheChildrenOfABook()
		{
			var book = NewItem("ROOT", "CONTAINER", "Order");
			var first = NewItem(book.ItemKey, "DOCUMENT", "First");
			var second = NewItem(book.ItemKey, "DOCUMENT", "Second");
			var third = NewItem(book.ItemKey, "DOCUMENT", "Third");

			// Moving the third document behind the first renumbers the children. Before: first 1,
			// second 2, third 3. After: first 1, third 2, second 3.
			Assert.True(book.MoveChildItems(new[] { third.ItemKey }, first.ItemKey, "DOCUMENT"));
			Assert.Equal(2, DornenoDoc.DornenoGlobal.ConvertNullToInt32(Load(third.ItemKey).ItemDataRow["IT_SEQUENCE"]));
			Assert.Equal(3, DornenoDoc.DornenoGlobal.ConvertNullToInt32(Load(second.ItemKey).ItemDataRow["IT_SEQUENCE"]));
		}

		[Fact]
		public void ListsAndCopiesRelatedItems()
		{
			var book = NewItem("ROOT", "CONTAINER", "Related");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 3");
			var document = NewItem(book.ItemKey, "DOCUMENT", "Decision");
			folder.LinkItemByKey(document.ItemKey, "FOLDERDOC1", false);

			folder.SetItemFromRel("DOCUMENT", "FOLDERDOC1", true, 0, 10);
			Assert.Equal(document.ItemKey, Assert.Single(folder.ItemDataSet.Tables[0].Rows.Cast<DataRow>())["ITEM_KEY"]);

			var copy = NewItem(book.ItemKey, "FOLDER", "Case 3, copy");
			// CopyRelatedItem must give the copy the same FOLDERDOC1 link to the document that the
			// folder has.
			Assert.True(copy.CopyRelatedItem(folder, "DOCUMENT"));
			Assert.Equal(new[] { document.ItemKey }, copy.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true));
		}

		[Fact]
		public void PlansTheLegalEndDateOfACase()
		{
			var book = NewItem("ROOT", "CONTAINER", "Permits");
			var bookData = NewItem(book.ItemKey, "BOOKDATA", "Permit terms");
			bookData.ItemDataRow["NUM1"] = 56;
			bookData.Commit();
			// The book data's NUM1 holds the term in days, and the CONTBOOKDATA link makes it the
			// book's data for the request below.
			book.LinkItemByKey(bookData.ItemKey, "CONTBOOKDATA", false);
			var request = NewItem(book.ItemKey, "FOLDER", "Permit request");
			// A postponement of 3 days and a workflow postponement of 5 days are both stored for
			// the request.
			m_App.DataConn.SqlExec("INSERT INTO POSTPONEMENT (ITEM_KEY, POSTPONED_DAYS) VALUES (" + m_App.DataConn.SqlEncode(request.ItemKey) + ", 3)");
			m_App.DataConn.SqlExec("INSERT INTO WORKFLOW_POSTPONEMENT (ITEM_KEY, POSTPONED_DAYS) VALUES (" + m_App.DataConn.SqlEncode(request.ItemKey) + ", 5)");

			request.ItemDataRow["DOCUMENT_DATE"] = new System.DateTime(2026, 3, 2);
			Assert.True(request.CalculatePlannedLegalEndDate(false));
			// DATE2 must be DOCUMENT_DATE plus 56 + 3 + 5 = 64 days.
			Assert.Equal(new System.DateTime(2026, 3, 2).AddDays(56 + 3 + 5), request.ItemDataRow["DATE2"]);
		}
		[Fact]
		public void ValidatesAndFillsFieldsByTheProfileOfTheBook()
		{
			// Each entry gives, in order, FIELD, DESCRIPTION, DEFAULT_VALUE, DEFAULT_IS_MACRO and
			// MANDATORY for the profile RULES.
			string[] aFields = {
				"'TEXT2', 'Reference', NULL, NULL, '1'",
				"'TEXT3', 'Author', '%USERNAME%', '1', NULL",
				"'NUM2', 'Total', '=NUM1*2', '1', NULL",
				"'TEXT4', 'Status', 'New', NULL, NULL" };
			foreach (string sField in aFields)
				m_App.DataConn.SqlExec("INSERT INTO PROFILEFIELD (PROFILE_KEY, SHOW_IN_FORM, FIELD, DESCRIPTION, DEFAULT_VALUE, DEFAULT_IS_MACRO, MANDATORY) VALUES ('RULES', '1', " + sField + ")");
			var book = NewItem("ROOT", "CONTAINER", "Orders");
			book.ItemDataRow["ITEMPROFILE_KEY2"] = "RULES";
			book.Commit();

			var order = NewItem(book.ItemKey, "DOCUMENT", "Order 1");
			// TEXT2 is mandatory and has no default, so validation names its description in the
			// message.
			Assert.Equal("Reference must be filled in", order.ValidateItem(DornenoDoc.DornenoProfile.ValidateItemFormat.Text));
			var loaded = Load(order.ItemKey);
			// The macro %USERNAME% fills TEXT3 with the current user's name, while TEXT4 takes its
			// default text as it stands.
			Assert.Equal(m_App.User.UserName, loaded.ItemDataRow["TEXT3"]);
			Assert.Equal("New", loaded.ItemDataRow["TEXT4"]);

			order.ItemDataRow["TEXT2"] = "R-1";
			order.ItemDataRow["NUM1"] = 21;
			order.Commit();
			Assert.Equal(string.Empty, order.ValidateItem(DornenoDoc.DornenoProfile.ValidateItemFormat.Text));
			// The macro =NUM1*2 yields 21 * 2 = 42 after the commit. The value is read back as a
			// decimal.
			Assert.Equal(42m, Load(order.ItemKey).ItemDataRow["NUM2"]);
		}

		[Fact]
		public void GivesTheSubBooksOfAHierarchicalBook()
		{
			var book = NewItem("ROOT", "CONTAINER", "Regions");
			// The book's NUM1 holds BookProperty flags, here both Hierarchical and
			// ViewBookAsHierarchy.
			book.ItemDataRow["NUM1"] = (int)(App.BookProperty.Hierarchical | App.BookProperty.ViewBookAsHierarchy);
			book.Commit();
			var north = NewItem(book.ItemKey, "CONTAINER", "North");
			var south = NewItem(book.ItemKey, "CONTAINER", "South");

			var hierarchy = Load(book.ItemKey);
			// A sub-book reports the top book of the hierarchy as its root.
			Assert.Equal(book.ItemKey, ((IGaltaNiaContainer)Load(north.ItemKey)).HierarchicalRootBookKey);
			hierarchy.Filter.AddFilter("TEXT1", "N*");
			string sKeys = hierarchy.GetHierarchicalBookKeys(string.Empty);
			Assert.Contains("'" + north.ItemKey + "'", sKeys);
			// South is expected too, although its name does not match the filter, so the filter
			// does not narrow this list. Each key appears in single quotes.
			Assert.Contains("'" + south.ItemKey + "'", sKeys);
		}
		[Fact]
		public void ResetsTheCachedListsOfItsBook()
		{
			var book = NewItem("ROOT", "CONTAINER", "Cached");
			// ITEMTYPE_KEY2 names the item type that the book lists.
			book.ItemDataRow["ITEMTYPE_KEY2"] = "DOCUMENT";
			book.Commit();
			var subBook = NewItem(book.ItemKey, "CONTAINER", "Listed");
			m_App.Cache.InMemoryCache["BOOK|DOCUMENT|list"] = "documents";
			m_App.Cache.InMemoryCache["BOOK|ADDRESS|list"] = "addresses";

			// CacheReset on the sub-book must clear the cached list for the type its parent book
			// names, DOCUMENT, and leave the ADDRESS list alone.
			subBook.CacheReset();
			Assert.Null(m_App.Cache.InMemoryCache["BOOK|DOCUMENT|list"]);
			Assert.Equal("addresses", m_App.Cache.InMemoryCache["BOOK|ADDRESS|list"]);
		}
		[Fact]
		public void SearchesTheSubBooksOfAHierarchicalBookByTheirBookData()
		{
			m_App.DataConn.SqlExec("INSERT INTO PROFILEFIELD (PROFILE_KEY, FIELD, SHOW_IN_LIST, DESCRIPTION) VALUES ('REGIONDATA', 'TEXT1', '1', 'Region')");
			var bookData = NewItem("ROOT", "CONTAINER", "Region data");
			bookData.ItemDataRow["ITEMPROFILE_KEY2"] = "REGIONDATA";
			// The profile REGIONDATA makes TEXT1 a list field. Every book's data item below is
			// made under this one container.
			bookData.Commit();
			System.Func<string, string, string, GaltaNias.OGaltaNia> book = (sParentKey, sName, sData) =>
			{
				var newBook = NewItem(sParentKey, "CONTAINER", sName);
				var data = (IGaltaNiaBookData)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BOOKDATA");
				data.Application = m_App;
				// Each new book is set as the MetaDataContainerItem of its data item before
				// NewItem, as in the single-book test above.
				data.MetaDataContainerItem = (IGaltaNiaContainer)Load(newBook.ItemKey);
				data.NewItem(bookData.ItemKey, "BOOKDATA");
				data.ItemDataRow["TEXT1"] = sData;
				data.Commit();
				return newBook;
			};
			var regions = book("ROOT", "Regions", "All regions");
			regions.ItemDataRow["NUM1"] = (int)(App.BookProperty.Hierarchical | App.BookProperty.ViewBookAsHierarchy);
			regions.Commit();
			book(regions.ItemKey, "North", "Northern region");
			book(regions.ItemKey, "South", "Southern region");

			var search = Load(regions.ItemKey);
			search.SearchSubBooks(0, 10, string.Empty);
			// Without a filter the search gives a single row, the top book "Regions".
			Assert.Equal("Regions", Assert.Single(search.ItemDataSet.Tables[0].Rows.Cast<DataRow>())["BOOKNAME"]);
			// The filtered search uses a freshly loaded object rather than the one already holding
			// the first result.
			search = Load(regions.ItemKey);
			search.Filter.AddFilter("TEXT1", "Northern*");
			search.SearchSubBooks(0, 10, string.Empty);
			// Filtering TEXT1 of the book data on "Northern*" must leave only the North book.
			Assert.Equal("North", Assert.Single(search.ItemDataSet.Tables[0].Rows.Cast<DataRow>())["BOOKNAME"]);
		}
	}
}

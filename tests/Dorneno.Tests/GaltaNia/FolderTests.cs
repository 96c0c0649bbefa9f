/*
 * Checks the case folder against a book whose BOOKDATA item holds case-type XML, from which the
 * folder reads its case type. Committing a processed folder sets RECEIVED_DATE from the source its
 * matching result names: a date field, the latest linked decision or a mapped property. Deleting a
 * folder also removes its tabs and the decisions only it links to, but keeps decisions another
 * case shares.
 */
using System;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The jobs of the case folder (FOLDER): its case type from the book's metadata item, the
	/// retention date set on commit, and deleting it with its tabs.
	/// </summary>
	[Collection("Database")]
	public class FolderTests
	{
		private readonly App m_App;

		public FolderTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private OGaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			return TestItems.New<OGaltaNia>(m_App, sParentKey, sItemType, sText);
		}

		private OGaltaNiaFolder Load(string sKey)
		{
			return (OGaltaNiaFolder)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, m_App);
		}

		/// <summary>A book whose metadata item (BOOKDATA, linked CONTBOOKDATA) holds the case type XML.</summary>
		private OGaltaNia NewCaseBook(string sCaseTypeXml)
		{
			var book = NewItem("ROOT", "CONTAINER", "Permits");
			// The BOOKDATA item is made through the type factory, committed and linked before
			// CommitMemo stores its XML.
			var bookData = (OGaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BOOKDATA");
			bookData.Application = m_App;
			Assert.True(bookData.NewItem(book.ItemKey, "BOOKDATA"));
			bookData.Commit();
			book.LinkItemByKey(bookData.ItemKey, "CONTBOOKDATA", false);
			bookData.XmlData = "<xmldata>" + sCaseTypeXml + "</xmldata>";
			bookData.CommitMemo();
			return book;
		}

		[Fact]
		public void SetsTheRetentionDateOfAProcessedCaseFromItsCaseType()
		{
			// Each Result pairs a description with a RetentionSource, and "Granted" is the result
			// this folder takes.
			var book = NewCaseBook("<CaseType VersionId=\"CT-7\"><Result Description=\"Granted\" RetentionSource=\"1\"/><Result Description=\"Refused\" RetentionSource=\"5\"/></CaseType>");
			var folder = (OGaltaNiaFolder)NewItem(book.ItemKey, "FOLDER", "Permit 12");

			folder = Load(folder.ItemKey);
			Assert.Equal("CT-7", folder.CaseType.VersionId);
			folder.ItemDataRow["DATE5"] = new DateTime(2020, 3, 4);
			// The lower-case "granted" still matches the "Granted" result.
			folder.ItemDataRow["DFUNCTION"] = "granted";
			folder.ItemDataRow["PROCESSED"] = "1";
			folder.Commit();

			// RECEIVED_DATE takes the 2020-03-04 value set in DATE5.
			Assert.Equal(new DateTime(2020, 3, 4), m_App.DataConn.SqlFirstRow("SELECT RECEIVED_DATE FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(folder.ItemKey))[0]);
		}

		[Fact]
		public void TakesTheRetentionDateFromTheLatestDecisionOrAMappedProperty()
		{
			const string PROPERTY = "0f8fad5b-d9cb-469f-a165-70867728950e";
			var book = NewCaseBook("<CaseType VersionId=\"CT-8\"><Property PropertyId=\"" + PROPERTY + "\" VersionId=\"P-1\" Name=\"Expiry\"/>"
				+ "<Result Description=\"Granted\" RetentionSource=\"2\"/><Result Description=\"Expired\" RetentionSource=\"" + PROPERTY + "\"/></CaseType>");
			// The mapping row ties case type CT-8 and version P-1 of the property to the folder
			// field DATE4, which the "Expired" result then reads.
			m_App.DataConn.SqlExec("INSERT INTO ZTC_FIELDMAPPING (CASETYPE_VERSION_ID, PROPERTY_ID, PROPERTY_VERSION_ID, FIELD_KEY) VALUES ('CT-8', '" + PROPERTY + "', 'P-1', 'DATE4')");
			var folder = NewItem(book.ItemKey, "FOLDER", "Permit 13");
			// Two decisions with start dates in DATE2, 2019-01-01 and 2021-06-01, are both linked
			// to the folder.
			foreach (DateTime dtStart in new[] { new DateTime(2019, 1, 1), new DateTime(2021, 6, 1) })
			{
				var decision = NewItem(book.ItemKey, "CDECISION", "Decision");
				decision.ItemDataRow["DATE2"] = dtStart;
				decision.Commit();
				folder.LinkItemByKey(decision.ItemKey, "FOLDERCDECISION", false);
			}

			var loaded = Load(folder.ItemKey);
			loaded.ItemDataRow["DFUNCTION"] = "Granted";
			// "J" marks the folder processed, as "1" did in the test before.
			loaded.ItemDataRow["PROCESSED"] = "J";
			loaded.ItemDataRow["DATE4"] = new DateTime(2030, 12, 31);
			loaded.Commit();
			// Of the two decisions, the later start date, 2021-06-01, becomes RECEIVED_DATE.
			Assert.Equal(new DateTime(2021, 6, 1), m_App.DataConn.SqlFirstRow("SELECT RECEIVED_DATE FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(folder.ItemKey))[0]);

			loaded = Load(folder.ItemKey);
			loaded.ItemDataRow["DFUNCTION"] = "Expired";
			loaded.Commit();
			// With the Expired result, the date comes through the mapping from DATE4: 2030-12-31.
			Assert.Equal(new DateTime(2030, 12, 31), m_App.DataConn.SqlFirstRow("SELECT RECEIVED_DATE FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(folder.ItemKey))[0]);
		}

		[Fact]
		public void DeletesACaseWithItsTabsAndItsOwnDecisions()
		{
			var book = NewItem("ROOT", "CONTAINER", "Cases");
			var folder = NewItem(book.ItemKey, "FOLDER", "Case 3");
			var other = NewItem(book.ItemKey, "FOLDER", "Case 4");
			var tab = NewItem(book.ItemKey, "TABS", "Correspondence");
			folder.LinkItemByKey(tab.ItemKey, "BTABS", false);
			var own = NewItem(book.ItemKey, "CDECISION", "Own decision");
			var shared = NewItem(book.ItemKey, "CDECISION", "Shared decision");
			// The own decision is linked only to this folder, while the shared one is also linked
			// to the other case.
			folder.LinkItemByKey(own.ItemKey, "FOLDERCDECISION", false);
			folder.LinkItemByKey(shared.ItemKey, "FOLDERCDECISION", false);
			other.LinkItemByKey(shared.ItemKey, "FOLDERCDECISION", false);

			Load(folder.ItemKey).DeleteItem();

			Assert.False(Load(folder.ItemKey).Exists);
			Assert.False(GaltaNia.GaltaNia.GetIGaltaNiaFromKey(tab.ItemKey, m_App).Exists);
			Assert.False(GaltaNia.GaltaNia.GetIGaltaNiaFromKey(own.ItemKey, m_App).Exists);
			// The shared decision survives, since another case still links to it.
			Assert.True(GaltaNia.GaltaNia.GetIGaltaNiaFromKey(shared.ItemKey, m_App).Exists);
		}
	}
}

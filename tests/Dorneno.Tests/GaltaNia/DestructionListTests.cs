/*
 * Drives a disposal list through its life cycle on the shared test database. A report definition
 * selects the dated cases of one book with their documents, and GenerateList writes the PDF.
 * Confirm makes a new confirmed list that links and archives them, and two distinct users approve
 * it. PerformDestruction then deletes the selected items and their stored files, while retained
 * cases survive; Cancel instead drops the links and unarchives.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using UglyToad.PdfPig;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The jobs of the disposal list (DESTRUCTIONLIST): its list of cases and their PDF from a
	/// report definition, confirming, approving, destroying and cancelling it.
	/// </summary>
	[Collection("Database")]
	public class DestructionListTests
	{
		private readonly App m_App;

		public DestructionListTests(TestDatabase db)
		{
			m_App = db.App;
		}

		private OGaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			return TestItems.New<OGaltaNia>(m_App, sParentKey, sItemType, sText);
		}

		private OGaltaNiaDestructionList Load(string sKey)
		{
			return (OGaltaNiaDestructionList)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, m_App);
		}

		private bool Exists(string sKey)
		{
			// Counts rows in ITEM, so this is false only once the row is gone from the table.
			return m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(sKey)) > 0;
		}

		private bool Archived(string sKey)
		{
			return GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, m_App).IsArchived;
		}

		private string[] Linked(string sListKey, string sRelType)
		{
			var ds = new System.Data.DataSet();
			m_App.DataConn.SqlQuery("SELECT CHILD_KEY FROM ITEMREL WHERE ITEMREL_DELETED IS NULL AND PARENT_KEY=" + m_App.DataConn.SqlEncode(sListKey)
				+ " AND RELTYPE_KEY=" + m_App.DataConn.SqlEncode(sRelType), ds, "ITEMREL");
			// Keys are trimmed and sorted, so they compare with an expected list whatever order
			// the query returns them in.
			return ds.Tables[0].Rows.Cast<System.Data.DataRow>().Select(dr => dr[0].ToString().Trim()).OrderBy(s => s).ToArray();
		}

		/// <summary>A book of three cases, two closed in 2001 (each with a document), one open.</summary>
		private OGaltaNia[] NewCases()
		{
			var book = NewItem("ROOT", "CONTAINER", "Old cases");
			var cases = new[] { NewItem(book.ItemKey, "FOLDER", "Case A"), NewItem(book.ItemKey, "FOLDER", "Case B"), NewItem(book.ItemKey, "FOLDER", "Case C") };
			// Only the first two cases get a 2001 date and a document; case C has no
			// RECEIVED_DATE, and the report filter leaves it out.
			for (int i = 0; i < 2; i++)
			{
				cases[i].ItemDataRow["RECEIVED_DATE"] = new DateTime(2001, 5, 1);
				cases[i].Commit();
				var document = NewItem(book.ItemKey, "DOCUMENT", "Letter " + i);
				cases[i].LinkItemByKey(document.ItemKey, "FOLDERDOC1", false);
			}
			return cases;
		}

		/// <summary>A new disposal list of the cases of the book whose retention date is before 2010.</summary>
		private OGaltaNiaDestructionList NewList(string sBookKey)
		{
			var list = (OGaltaNiaDestructionList)GaltaNia.GaltaNia.GetIGaltaNiaFromType("DESTRUCTIONLIST");
			list.Application = m_App;
			Assert.True(list.NewItem("DESTRUCTIONLISTS", "DESTRUCTIONLIST"));
			XmlDocument xd = new XmlDocument();
			// A FOLDER query over the given book with RECEIVED_DATE before 2010 holds a nested
			// DOCUMENT query that follows FOLDERDOC1, so the list names each case and its
			// documents.
			xd.LoadXml("<DornenoReport><Query ItemType=\"FOLDER\" Level=\"0\" Show=\"1\" Book=\"" + sBookKey + "\">"
				+ "<Filter Field=\"RECEIVED_DATE\" Operator=\"&lt;\" Value=\"2010-01-01\"/>"
				+ "<HeaderFont Size=\"10\" Name=\"Helvetica\" Italic=\"0\" Bold=\"1\"/><BodyFont Size=\"9\" Name=\"Helvetica\" Italic=\"0\" Bold=\"0\"/>"
				+ "<Fields><Field Name=\"TEXT1\" Show=\"1\" DisplayWidth=\"200\" Format=\"\" Label=\"Case\"/></Fields>"
				+ "<Query ItemType=\"DOCUMENT\" Level=\"1\" Show=\"1\" RelType=\"FOLDERDOC1\">"
				+ "<HeaderFont Size=\"10\" Name=\"Helvetica\" Italic=\"0\" Bold=\"1\"/><BodyFont Size=\"9\" Name=\"Helvetica\" Italic=\"0\" Bold=\"0\"/>"
				+ "<Fields><Field Name=\"TEXT1\" Show=\"1\" DisplayWidth=\"200\" Format=\"\" Label=\"Document\"/></Fields></Query>"
				+ "</Query></DornenoReport>");
			// FromXml reads the definition into the list's report before SaveToItem stores the
			// list.
			Assert.True(list.Report.FromXml(xd.DocumentElement));
			list.ListName = "Cases 2001";
			list.SelectionType = "FOLDER";
			Assert.True(list.SaveToItem());
			// Loaded again, so callers work on the stored state rather than on this in-memory
			// object.
			return Load(list.ItemKey);
		}

		private static string PdfText(string sFile)
		{
			using (PdfDocument pdf = PdfDocument.Open(sFile))
				return string.Join(" ", pdf.GetPages().Select(p => p.Text));
		}

		/// <summary>A confirmed list of the two closed cases of a new book.</summary>
		private OGaltaNiaDestructionList NewConfirmedList(out OGaltaNia[] cases)
		{
			cases = NewCases();
			var draft = NewList(cases[0].ParentItem);
			// GenerateList returns 0 when it succeeds here.
			Assert.Equal(0, draft.GenerateList());
			// Confirm returns the key of a new list item, not that of the draft.
			return Load(draft.Confirm());
		}

		[Fact]
		public void GeneratesTheListOfCasesAndItsPdf()
		{
			var cases = NewCases();
			var list = NewList(cases[0].ParentItem);

			Assert.Equal(0, list.GenerateList());

			string sText = PdfText(list.DestructionListPdf);
			Assert.Contains("Disposal list - Cases 2001", sText);
			Assert.Contains("Case A", sText);
			Assert.Contains("Case B", sText);
			Assert.Contains("Letter 1", sText);
			Assert.DoesNotContain("Case C", sText);
		}

		[Fact]
		public void ConfirmsTheListAsANewListThatSelectsAndArchivesTheCases()
		{
			var cases = NewCases();
			var draft = NewList(cases[0].ParentItem);
			Assert.Equal(0, draft.GenerateList());

			var list = Load(draft.Confirm());

			Assert.NotEqual(draft.ItemKey, list.ItemKey);
			Assert.Equal(ListStatus.Confirmed, list.Status);
			string[] documents = cases.Take(2).Select(c => c.GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true)[0]).ToArray();
			// The SELECTED links cover the two cases and each of their documents.
			Assert.Equal(cases.Take(2).Select(c => c.ItemKey).Concat(documents).OrderBy(s => s), Linked(list.ItemKey, "SELECTED"));
			Assert.True(Archived(cases[0].ItemKey));
			Assert.True(Archived(documents[1]));
			Assert.False(Archived(cases[2].ItemKey));
			Assert.True(File.Exists(list.DestructionListPdf));
			// The draft's PDF no longer exists once the confirmed list has its own.
			Assert.False(File.Exists(draft.DestructionListPdf));
		}

		[Fact]
		public void IsApprovedByTwoUsers()
		{
			OGaltaNia[] cases;
			var list = NewConfirmedList(out cases);

			// The first approval returns 1 but leaves the list Confirmed until a second, different
			// user approves.
			Assert.Equal(1, list.AuthenticateList("anna", ApprovalMethod.Approved));
			// The same user name in other letter case counts as the same approver: 0 is returned
			// and the status stays Confirmed.
			Assert.Equal(0, Load(list.ItemKey).AuthenticateList("ANNA", ApprovalMethod.Approved));
			Assert.Equal(ListStatus.Confirmed, Load(list.ItemKey).Status);
			Assert.Equal(1, Load(list.ItemKey).AuthenticateList("piet", ApprovalMethod.Approved));

			var loaded = Load(list.ItemKey);
			Assert.Equal(ListStatus.Authenticated, loaded.Status);
			// Approvers are joined with "|" in the order they approved.
			Assert.Equal("anna|piet", loaded.ApprovedBy);
			Assert.True(loaded.IsListAuthenticated());
		}

		[Fact]
		public void DestroysTheSelectedCasesAndKeepsTheRetainedOnes()
		{
			OGaltaNia[] cases;
			var list = NewConfirmedList(out cases);
			string sDestroyedDocument = cases[0].GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true)[0];
			string sKeptDocument = cases[1].GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true)[0];
			// Marking case B RETAINED and generating again splits the cases over two PDFs, a
			// destruction list and a retain list.
			list.UpdateDestructionList(cases[1].ItemKey, "RETAINED");
			Assert.Equal(0, Load(list.ItemKey).GenerateList());
			Assert.Contains("Retained items - Cases 2001", PdfText(list.RetainListPdf));
			Assert.Contains("Case B", PdfText(list.RetainListPdf));
			Assert.DoesNotContain("Case B", PdfText(list.DestructionListPdf));
			Assert.Contains("Case A", PdfText(list.DestructionListPdf));
			// Destruction is refused with -1 while the list has fewer than two approvals.
			Assert.Equal(-1, Load(list.ItemKey).PerformDestruction());
			list.AuthenticateList("anna", ApprovalMethod.Approved);
			Load(list.ItemKey).AuthenticateList("piet", ApprovalMethod.Approved);

			Assert.Equal(0, Load(list.ItemKey).PerformDestruction());

			Assert.False(Exists(cases[0].ItemKey));
			Assert.False(Exists(sDestroyedDocument));
			Assert.True(Exists(cases[1].ItemKey));
			Assert.True(Exists(sKeptDocument));
			// The retained case is also taken out of the archive.
			Assert.False(Archived(cases[1].ItemKey));
			var loaded = Load(list.ItemKey);
			Assert.Equal(ListStatus.Destroied, loaded.Status);
			Assert.Equal(DateTime.Today, loaded.DestructionDate.Date);
		}

		[Fact]
		public void DestroysTheFilesOfTheDestroyedDocuments()
		{
			var cases = NewCases();
			var blob = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			blob.Application = m_App;
			// The temporary folder is removed right after NewItem, yet the blob's file still
			// exists below, so the blob keeps its own copy.
			using (var tmp = new TempFolder())
				Assert.True(blob.NewItem(cases[0].GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true)[0], "BLOB", string.Empty, tmp.File("letter.txt", "an old letter")));
			string sFile = blob.GetFileName();
			Assert.True(File.Exists(sFile));
			var draft = NewList(cases[0].ParentItem);
			Assert.Equal(0, draft.GenerateList());
			var list = Load(draft.Confirm());
			list.AuthenticateList("anna", ApprovalMethod.Approved);
			Load(list.ItemKey).AuthenticateList("piet", ApprovalMethod.Approved);

			Assert.Equal(0, Load(list.ItemKey).PerformDestruction());

			Assert.False(Exists(blob.ItemKey));
			// Destruction removes the stored file along with the BLOB row.
			Assert.False(File.Exists(sFile));
		}

		[Fact]
		public void CancelsTheListAndFreesItsCases()
		{
			OGaltaNia[] cases;
			var list = NewConfirmedList(out cases);

			Load(list.ItemKey).Cancel();

			// Cancel drops every SELECTED link and takes the cases and their documents out of the
			// archive.
			Assert.Empty(Linked(list.ItemKey, "SELECTED"));
			Assert.False(Archived(cases[0].ItemKey));
			Assert.False(Archived(cases[1].GetRelItemKeys("DOCUMENT", "FOLDERDOC1", true)[0]));
		}
	}
}

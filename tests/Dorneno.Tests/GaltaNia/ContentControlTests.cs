/*
 * Builds small Word files with the Open XML SDK, one tagged content control per field, and checks
 * three paths between a document item and its blob's file. Commit writes the fields into the
 * controls, an edited control is read back into the item, and a DOCX is made from a DOTX template.
 * Each blob sits under a book whose new profile shows TEXT1 and DATE1 in its form.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// Word documents whose content controls (tags TEXT1, DATE1, ...) show the fields of their
	/// item: item to document on Commit, document to item, and new documents from a template.
	/// </summary>
	[Collection("Database")]
	public class ContentControlTests : IDisposable
	{
		private readonly App m_App;
		/// <summary>
		/// xUnit makes one instance per test, so each test gets its own temporary folder, removed
		/// in Dispose.
		/// </summary>
		private readonly TempFolder m_Temp = new TempFolder();

		public ContentControlTests(TestDatabase db)
		{
			m_App = db.App;
		}

		public void Dispose()
		{
			m_Temp.Dispose();
		}

		/// <summary>A Word file with a content control (holding "empty") for each tag.</summary>
		private string Word(string sName, WordprocessingDocumentType type, params string[] aTags)
		{
			string sFile = Path.Combine(m_Temp.Path, sName);
			using (WordprocessingDocument doc = WordprocessingDocument.Create(sFile, type))
			{
				// Each tag gets its own paragraph with an inline content control whose text starts
				// as "empty", so a changed text shows the control was written.
				doc.AddMainDocumentPart().Document = new Document(new Body(aTags.Select(sTag => new Paragraph(new SdtRun(
					new SdtProperties(new Tag { Val = sTag }), new SdtContentRun(new Run(new Text("empty"))))))));
			}
			return sFile;
		}

		private static string Control(string sFile, string sTag)
		{
			// Single throws if the tag is missing or appears twice, so a check fails rather than
			// reading the wrong control.
			using (WordprocessingDocument doc = WordprocessingDocument.Open(sFile, false))
				return doc.MainDocumentPart.Document.Descendants<SdtRun>().Single(s => s.SdtProperties.GetFirstChild<Tag>().Val == sTag).InnerText;
		}

		/// <summary>
		/// A new blob of a document in a new book whose form shows TEXT1 and DATE1: of the file
		/// sFile, or without a file.
		/// </summary>
		private OGaltaNiaBlob NewBlob(string sFile)
		{
			// A new profile key per call keeps the PROFILEFIELD rows of one test apart from those
			// of the others.
			string sProfile = "LETTER" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
			string sKey = m_App.DataConn.SqlEncode(sProfile);
			m_App.DataConn.SqlExec("INSERT INTO PROFILEFIELD (PROFILE_KEY, FIELD, SHOW_IN_FORM) VALUES (" + sKey + ", 'TEXT1', '1'), (" + sKey + ", 'DATE1', '1')");
			var book = TestItems.New<GaltaNia.GaltaNia>(m_App, "ROOT", "CONTAINER", "Content controls");
			book.ItemDataRow["ITEMPROFILE_KEY2"] = sProfile;
			book.Commit();
			var document = TestItems.New<GaltaNia.GaltaNia>(m_App, book.ItemKey, "DOCUMENT", "Letter");
			OGaltaNiaBlob blob = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			blob.Application = m_App;
			// Without a file the blob is made empty, as the template test needs; otherwise the
			// file is passed to NewItem.
			Assert.True(sFile == null ? blob.NewItem(document.ItemKey, "BLOB") : blob.NewItem(document.ItemKey, "BLOB", string.Empty, sFile));
			blob.Commit();
			return TestItems.Load<OGaltaNiaBlob>(m_App, blob.ItemKey);
		}

		[Fact]
		public void CommitPutsTheItemFieldsInTheContentControls()
		{
			OGaltaNiaBlob blob = NewBlob(Word("letter.docx", WordprocessingDocumentType.Document, "TEXT1", "DATE1"));
			var document = TestItems.Load<GaltaNia.GaltaNia>(m_App, blob.ParentItem);

			document.ItemDataRow["TEXT1"] = "Offer of March";
			document.ItemDataRow["DATE1"] = new DateTime(2024, 3, 5);
			document.Commit();

			Assert.Equal("Offer of March", Control(blob.GetFileName(), "TEXT1"));
			// The date is parsed back, so the check does not depend on the text format written
			// into the control.
			Assert.Equal(new DateTime(2024, 3, 5), DateTime.Parse(Control(blob.GetFileName(), "DATE1")));
		}

		[Fact]
		public void AChangedContentControlChangesTheItemField()
		{
			OGaltaNiaBlob blob = NewBlob(Word("letter.docx", WordprocessingDocumentType.Document, "TEXT1"));
			// The first Text element is the content of the only control, changed here outside the
			// application.
			using (WordprocessingDocument doc = WordprocessingDocument.Open(blob.GetFileName(), true))
				doc.MainDocumentPart.Document.Descendants<Text>().First().Text = "Answered letter";

			blob.UpdateParentItemFromContentControl(blob.GetFileName());

			Assert.Equal("Answered letter", TestItems.Load<GaltaNia.GaltaNia>(m_App, blob.ParentItem).ItemDataRow["TEXT1"]);
		}

		[Fact]
		public void ANewDocumentFromAWordTemplateHoldsTheItemFields()
		{
			var table = TestItems.New<GaltaNia.GaltaNia>(m_App, "ROOT", "CONTAINER", "Templates");
			OGaltaNiaBlob template = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			template.Application = m_App;
			Assert.True(template.NewItem(table.ItemKey, "BLOB", string.Empty, Word("letter.dotx", WordprocessingDocumentType.Template, "TEXT1")));
			OGaltaNiaBlob blob = NewBlob(null);

			string sFile, sDataSource;
			Assert.True(blob.CreateFileFromTemplate(template.ItemKey, out sFile, out sDataSource));

			string sMade = TestItems.Load<OGaltaNiaBlob>(m_App, blob.ItemKey).GetFileName();
			// The result is a DOCX of document type, not a copy of the template.
			Assert.Equal(".DOCX", Path.GetExtension(sMade).ToUpper());
			// "Letter" is the text the document item was made with in NewBlob.
			Assert.Equal("Letter", Control(sMade, "TEXT1"));
			using (WordprocessingDocument doc = WordprocessingDocument.Open(sMade, false))
				Assert.Equal(WordprocessingDocumentType.Document, doc.DocumentType);
		}
	}
}

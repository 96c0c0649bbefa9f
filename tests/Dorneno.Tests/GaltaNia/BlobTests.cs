/*
 * Exercises the file item against the shared test database, with each test building its own book
 * and document before attaching a file item. NewDocument makes the book and document, NewBlob
 * attaches a file to the document, and Load reads the item again by key, so assertions see stored
 * state rather than the object that made the change. Source files go into a temporary folder that
 * Dispose removes, and the scan tests first build multi-page TIFFs with Tiff. The disk-usage test
 * changes a private static settings collection of Config through reflection and must remove its
 * keys in finally, because that static collection outlives the test and later tests would see
 * them.
 */
using System;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using BitMiracle.LibTiff.Classic;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The jobs of the file item (BLOB): files on disk under DocRoot, scans as SCAN pages, their
	/// PDF, locks and files made from templates, as callers reach them through GaltaNia's statics.
	/// </summary>
	[Collection("Database")]
	public class BlobTests : IDisposable
	{
		private readonly App m_App;
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own temporary folder,
		/// removed again in Dispose.
		/// </summary>
		private readonly TempFolder m_Temp = new TempFolder();

		public BlobTests(TestDatabase db)
		{
			m_App = db.App;
		}

		public void Dispose()
		{
			m_Temp.Dispose();
		}

		private GaltaNia.GaltaNia NewItem(string sParentKey, string sItemType, string sText)
		{
			return TestItems.New<GaltaNia.GaltaNia>(m_App, sParentKey, sItemType, sText);
		}

		/// <summary>A document in a new book whose files go to the folder sBookFolder.</summary>
		private GaltaNia.GaltaNia NewDocument(string sBookFolder)
		{
			var book = NewItem("ROOT", "CONTAINER", "Files " + sBookFolder);
			// A random suffix of eight hex digits keeps the SUBJECT1 of each book distinct, for
			// example "store" followed by eight digits, so a rerun against the same database does
			// not meet a book from an earlier run.
			book.ItemDataRow["SUBJECT1"] = sBookFolder + Guid.NewGuid().ToString("N").Substring(0, 8);
			book.Commit();
			return NewItem(book.ItemKey, "DOCUMENT", "Letter");
		}

		private OGaltaNiaBlob NewBlob(string sDocumentKey, string sFile)
		{
			// The object from GetIGaltaNiaFromType has no application yet, so Application is set
			// before NewItem creates the item under the document with the given source file.
			OGaltaNiaBlob blob = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			blob.Application = m_App;
			// On failure the item's ErrorMessage becomes the assertion message.
			Assert.True(blob.NewItem(sDocumentKey, "BLOB", string.Empty, sFile), blob.ErrorMessage);
			return blob;
		}

		private OGaltaNiaBlob Load(string sKey)
		{
			// Every call reads the item again by key, which is why tests call Load after Update,
			// Lock or Unlock instead of reusing the object they changed.
			return (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, m_App);
		}

		/// <summary>A TIFF of iPages black and white pages (400 x 300, a black bar) at 100 dpi.</summary>
		private string Tiff(string sName, int iPages)
		{
			string sFile = Path.Combine(m_Temp.Path, sName);
			// Each page is 400 x 300 grey pixels at one byte each. With MINISBLACK, 0 is black and
			// 255 is white.
			using (Tiff tif = BitMiracle.LibTiff.Classic.Tiff.Open(sFile, "w"))
			{
				for (int iPage = 0; iPage < iPages; iPage++)
				{
					tif.SetField(TiffTag.IMAGEWIDTH, 400);
					tif.SetField(TiffTag.IMAGELENGTH, 300);
					tif.SetField(TiffTag.BITSPERSAMPLE, 8);
					tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
					tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
					tif.SetField(TiffTag.XRESOLUTION, 100.0);
					tif.SetField(TiffTag.YRESOLUTION, 100.0);
					tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
					tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
					// PAGENUMBER holds the page index and the page count, for example 1 and 3 for
					// the second of three pages.
					tif.SetField(TiffTag.PAGENUMBER, iPage, iPages);
					for (int y = 0; y < 300; y++)
					{
						byte[] abRow = Enumerable.Repeat((byte)255, 400).ToArray();
						// The black bar moves 30 rows down on each page, so pages differ. Page 0
						// covers rows 20 to 39 and page 2 covers rows 80 to 99, in columns 20 to
						// 319.
						if (y >= 20 + 30 * iPage && y < 40 + 30 * iPage)
							for (int x = 20; x < 320; x++)
								abRow[x] = 0;
						tif.WriteScanline(abRow, y);
					}
					// WriteDirectory closes the current page, so the next SetField starts a new
					// one. Without it every page would go into one directory.
					tif.WriteDirectory();
				}
			}
			return sFile;
		}

		[Fact]
		public void StoresAFileInADocumentAndReadsItBack()
		{
			var document = NewDocument("store");
			// The helper writes the text into a file of the temporary folder and returns its path.
			string sSource = m_Temp.File("offer.txt", "The offer of May.");

			var blob = Load(NewBlob(document.ItemKey, sSource).ItemKey);

			string sPath = blob.GetFileName();
			Assert.StartsWith(m_App.Config.DocRoot, sPath);
			Assert.Equal("The offer of May.", File.ReadAllText(sPath));
			Assert.True(blob.FileExists);
			// "The offer of May." has 17 characters at one byte each.
			Assert.Equal(17, blob.GetFileSize());
			// A two-second tolerance lets the stored date differ slightly from the file system's
			// time.
			Assert.Equal(File.GetLastWriteTime(sPath), blob.GetFileModifiedDate(), TimeSpan.FromSeconds(2));
			Assert.Equal(document.ItemKey, blob.ParentItem);
			// A base64 round trip must give back exactly the bytes of the source file.
			Assert.Equal(File.ReadAllBytes(sSource), Convert.FromBase64String(blob.GetFileAsBase64()));
		}

		[Fact]
		public void IndexesTheTextOfAPdfInTheMemo()
		{
			// minutes.pdf is read from the Data folder next to the test assembly.
			var blob = NewBlob(NewDocument("index").ItemKey, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "minutes.pdf"));

			// IndexingResult becomes the assertion message if indexing fails.
			Assert.True(blob.IndexContentsInMemoField(), blob.IndexingResult);
			Assert.Contains("Minutes of the budget meeting", Load(blob.ItemKey).Memo);
		}

		[Fact]
		public void StoresNewVersionsAndKeepsTheFirst()
		{
			var blob = NewBlob(NewDocument("versions").ItemKey, m_Temp.File("plan.txt", "May"));

			Assert.True(Load(blob.ItemKey).Update(m_Temp.File("plan2.txt", "June"), true));
			string sThird = m_Temp.File("plan3.txt", "Third");
			Assert.True(Load(blob.ItemKey).Update(sThird, true));
			Assert.True(File.Exists(sThird));		// the caller's own file stays

			var loaded = Load(blob.ItemKey);
			Assert.Equal("Third", File.ReadAllText(loaded.GetFileName()));
			// The file itself, then its versions (each stored content), newest first.
			DataTable versions = loaded.GetFileVersionDataSet().Tables[0];
			// One store and two updates leave three versions, "May", "June" and "Third". Because
			// the current file comes first, "Third" appears twice in the four rows.
			Assert.Equal(new[] { "Third", "Third", "June", "May" }, versions.Rows.Cast<DataRow>().Select(dr => File.ReadAllText(dr["FilePath"].ToString())));
		}

		[Fact]
		public void RefusesAnUpdateFromAnEmptyFileAndKeepsTheDocument()
		{
			var blob = NewBlob(NewDocument("refused").ItemKey, m_Temp.File("kept.txt", "kept"));

			// A file made with no content is empty. The update must fail, and the stored file must
			// keep its earlier content.
			Assert.False(Load(blob.ItemKey).Update(m_Temp.File("empty.txt"), true));

			var loaded = Load(blob.ItemKey);
			Assert.True(loaded.Exists);
			Assert.Equal("kept", File.ReadAllText(loaded.GetFileName()));
		}

		[Fact]
		public void RefusesAnUpdateOverTheDailyDiskUsage()
		{
			var blob = NewBlob(NewDocument("usage").ItemKey, m_Temp.File("small.txt", "May"));
			// The settings of a site that measures disk usage, with at most 1 MB a day.
			KeyValueConfigurationCollection settings = (KeyValueConfigurationCollection)typeof(Config).GetField("m_settings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			settings.Add("MEASUREDISKUSAGE", "1");
			settings.Add("MAXDAILYUSAGEMB", "1");
			try
			{
				// 1,100,000 bytes exceeds 1 MB whether a megabyte counts as 1,000,000 or 1,048,576
				// bytes.
				Assert.False(Load(blob.ItemKey).Update(m_Temp.File("large.txt", new string('x', 1100000)), true));
				// A small update passes under the same settings, which ties the refusal to the
				// size of the file.
				Assert.True(Load(blob.ItemKey).Update(m_Temp.File("june.txt", "June"), true));
			}
			finally
			{
				settings.Remove("MEASUREDISKUSAGE");
				settings.Remove("MAXDAILYUSAGEMB");
			}
		}

		[Fact]
		public void KeepsTheHashOfTheFileAtANewVersion()
		{
			var blob = NewBlob(NewDocument("hash").ItemKey, m_Temp.File("hash.txt", "one"));

			Assert.True(Load(blob.ItemKey).Update(m_Temp.File("hash2.txt", "two"), true));

			var loaded = Load(blob.ItemKey);
			// After the update, OldHash must equal the SHA256 hash of the file now stored, the
			// content "two".
			Assert.Equal(Dorneno.DornenoDoc.Encryption.GetFileHash("SHA256", loaded.GetFileName()), loaded.OldHash);
		}

		[Fact]
		public void LocksAndUnlocksAFile()
		{
			var document = NewDocument("locks");
			var blob = NewBlob(document.ItemKey, m_Temp.File("memo.txt", "x"));
			// The user item's TEXT7 holds the login that Lock and LockedBy use, while FIRSTNAME
			// and SURNAME give the name shown in the check-out alert.
			var anna = TestItems.New<IGaltaNiaUser>(m_App, "USERMENU", "USRINFO", "Anna");
			anna.ItemDataRow["TEXT7"] = "anna";
			anna.ItemDataRow["FIRSTNAME"] = "Anna";
			anna.ItemDataRow["SURNAME"] = "Jansen";
			anna.Commit();

			Assert.True(blob.Lock("anna", DateTime.Now));
			Assert.Equal("anna", Load(blob.ItemKey).LockedBy);
			Assert.Equal("memo.txt is checked out by Anna Jansen", document.GetCheckOutAlert().Trim());
			// While one login holds the lock, a second login is refused.
			Assert.False(Load(blob.ItemKey).Lock("piet", DateTime.Now));
			// Unlock by a login that does not hold the lock still returns true, yet the next line
			// shows that the lock stays.
			Assert.True(Load(blob.ItemKey).Unlock("piet"));
			Assert.Equal("anna", Load(blob.ItemKey).LockedBy);
			Assert.True(Load(blob.ItemKey).Unlock("anna"));
			Assert.Equal(string.Empty, Load(blob.ItemKey).LockedBy);

			// A lock keeps 18 characters of a longer user name; its user may still lock again.
			var annemarie = TestItems.New<IGaltaNiaUser>(m_App, "USERMENU", "USRINFO", "Annemarie");
			// This login has 20 characters, two more than a lock keeps.
			annemarie.ItemDataRow["TEXT7"] = "annemarie.vandenberg";
			annemarie.Commit();
			Assert.True(blob.Lock("annemarie.vandenberg", DateTime.Now));
			Assert.True(Load(blob.ItemKey).Lock("annemarie.vandenberg", DateTime.Now));
		}

		[Fact]
		public void AFileThatNamesAnotherIsCheckedOutWithIt()
		{
			// AppWithUser gives an application with a current user, whose UserName the check-out
			// is compared with.
			App app = TestItems.AppWithUser(m_App);
			var document = NewDocument("target");
			var target = NewBlob(document.ItemKey, m_Temp.File("target.txt", "target"));
			var symbolic = NewBlob(NewDocument("symbolic").ItemKey, m_Temp.File("link.txt", "link"));
			// Writing the target's key into ITEMTYPE_KEY2 makes this file item name the other one.
			symbolic.ItemDataRow["ITEMTYPE_KEY2"] = target.ItemKey;
			symbolic.Commit();

			// An empty string means the check-out of the target's document succeeded. The file
			// item in the other document that names the target must then be checked out by the
			// same user.
			Assert.Equal(string.Empty, ((GaltaNia.GaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(document.ItemKey, app)).UpdateCheckInOutStatus(true));
			Assert.Equal(app.User.UserName, GaltaNia.GaltaNia.GetIGaltaNiaFromKey(symbolic.ItemKey, app).CheckedOutBy);
		}

		[Fact]
		public void MovesAFileToAnotherBook()
		{
			var blob = NewBlob(NewDocument("movefrom").ItemKey, m_Temp.File("move.txt", "moved"));
			string sOldPath = blob.GetFileName();
			var target = NewDocument("moveto");

			bool bRenumber = false;
			// bRenumber is passed by reference, so MoveItem may change it.
			Assert.True(Load(blob.ItemKey).MoveItem(target.ItemKey, "DOCUMENT", "BLOB", ref bRenumber));

			string sNewPath = Load(blob.ItemKey).GetFileName();
			// The new path must contain the file folder that GetFileFolderNameForBook gives for
			// the target document's book.
			Assert.Contains(m_App.Item.GetFileFolderNameForBook(target.ItemDataRow["IT_PARENT_KEY"].ToString()), sNewPath);
			Assert.Equal("moved", File.ReadAllText(sNewPath));
			Assert.False(File.Exists(sOldPath));
		}

		[Fact]
		public void DeletesAndDestroysAFile()
		{
			var document = NewDocument("deletes");
			var blob = NewBlob(document.ItemKey, m_Temp.File("old.txt", "gone"));
			string sPath = blob.GetFileName();

			// DeleteItem takes the delete time as a SQL-formatted date. The lines below expect it
			// to remove both the item and its file on disk.
			Load(blob.ItemKey).DeleteItem(m_App.DataConn.DateToSql(DateTime.Now, true));
			Assert.False(Load(blob.ItemKey).Exists);
			Assert.False(File.Exists(sPath));

			var other = NewBlob(document.ItemKey, m_Temp.File("other.txt", "destroyed"));
			// DestroyItem must remove the row from ITEM entirely, not just mark the item deleted.
			Assert.True(Load(other.ItemKey).DestroyItem());
			Assert.Equal(0, m_App.DataConn.SqlFirstNum("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY = " + m_App.DataConn.SqlEncode(other.ItemKey)));
		}

		[Fact]
		public void StoresAScanAsPagesAndListsThem()
		{
			var document = NewDocument("scans");
			OGaltaNiaBlob blob = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			blob.Application = m_App;
			// The item is made without a source file and committed, so it has a stored key before
			// StoreScan adds pages to it.
			Assert.True(blob.NewItem(document.ItemKey, "BLOB"));
			blob.Commit();

			// StoreScan returns one key per page of the TIFF, three here.
			string[] keys = blob.StoreScan(Tiff("scan.tif", 3));

			Assert.Equal(3, keys.Length);
			IGaltaNiaScan[] pages = Load(blob.ItemKey).GetScanPages(false);
			// GetScanPages(false) must list the pages in the same order as the keys StoreScan
			// returned.
			Assert.Equal(keys, pages.Select(p => p.ItemKey).ToArray());
			Assert.Equal(3, Load(blob.ItemKey).GetTotalScanPages());
			string sPage = Path.Combine(m_Temp.Path, "page2.tif");
			// pages[1] is the second page. Its extracted TIFF keeps the 400-pixel width that Tiff
			// wrote.
			Assert.True(pages[1].ExtractTiff(sPage));
			using (Image img = Image.FromFile(sPage))
				Assert.Equal(400, img.Width);
		}

		[Fact]
		public void MakesThePdfOfAScan()
		{
			var document = NewDocument("pdfs");
			OGaltaNiaBlob blob = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			blob.Application = m_App;
			Assert.True(blob.NewItem(document.ItemKey, "BLOB"));
			blob.Commit();
			blob.StoreScan(Tiff("letter.tif", 2));
			string sTarget = Path.Combine(m_Temp.Path, "letter.pdf");

			string sPdf = Load(blob.ItemKey).ToPDF(sTarget);

			Assert.True(File.Exists(sPdf));
			byte[] abPdf = File.ReadAllBytes(sTarget);
			string sText = System.Text.Encoding.ASCII.GetString(abPdf);
			Assert.StartsWith("%PDF-", sText);
			// "/Type /Page" not followed by "s" matches each page object and skips the "/Pages"
			// tree node, so a two-page scan gives two matches.
			Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(sText, @"/Type\s*/Page[^s]").Count);
			Assert.True(Load(blob.ItemKey).ScanPdfExists);
		}

		[Fact]
		public void CreatesAFileFromATemplate()
		{
			var table = NewItem("ROOT", "CONTAINER", "Templates");
			// The template is a file item stored in a book of its own, not in a document.
			var template = NewBlob(table.ItemKey, m_Temp.File("letter.rtf", "template body"));
			var document = NewDocument("fromtemplate");
			OGaltaNiaBlob blob = (OGaltaNiaBlob)GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
			blob.Application = m_App;
			Assert.True(blob.NewItem(document.ItemKey, "BLOB"));
			blob.Commit();

			string sFile, sDataSource;
			// The out values give the made file and a data source file with the item's data.
			Assert.True(blob.CreateFileFromTemplate(template.ItemKey, out sFile, out sDataSource));

			var made = Load(blob.ItemKey);
			// The made file keeps the template's .rtf extension. Comparing in upper case ignores
			// the case of the extension.
			Assert.Equal(".RTF", Path.GetExtension(made.GetFileName()).ToUpper());
			// "Letter" is the text that NewDocument gives the document, so the data source is
			// expected to hold the document's own data.
			Assert.Contains("Letter", File.ReadAllText(sDataSource));
		}
	}
}

/*
 * Checks barcode reading during scan splitting. The test gives a new DOCUMENT item a generated
 * barcode, then writes a five-page TIFF with QR codes and CODE_39 barcodes. A watcher from
 * ScanningTests.Watcher processes it, using a BarcodeConfig that turns on QR codes and drops
 * barcodes that are not item barcodes. The DSI file written next to the output records, per page
 * number, the QR key or barcode found.
 */
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.Scanning;
using Xunit;
using ZXing;

namespace Dorneno.Tests
{
	/// <summary>
	/// QR codes and item barcodes read on scanned pages and checked against the items of the
	/// database.
	/// </summary>
	[Collection("Database")]
	public class ScanBarcodeTests
	{
		private readonly App m_App;

		public ScanBarcodeTests(TestDatabase db)
		{
			m_App = db.App;
		}

		[Fact]
		public void ReadsQrCodesAndItemBarcodesAndKeepsTheValidOnes()
		{
			GaltaNia.GaltaNia item = (GaltaNia.GaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromType("DOCUMENT");
			item.Application = m_App;
			Assert.True(item.NewItem("ROOT", "DOCUMENT"));
			item.Commit();
			// The generated barcode is written into the BARCODE column by SQL, so a scanned
			// barcode can be matched to this item.
			string sBarcode = item.GenerateBarcode();
			m_App.DataConn.SqlExec("UPDATE ITEM SET BARCODE=" + m_App.DataConn.SqlEncode(sBarcode) + " WHERE ITEM_KEY=" + m_App.DataConn.SqlEncode(item.ItemKey));

			using (TempFolder tmp = new TempFolder())
			{
				string sIn = Directory.CreateDirectory(Path.Combine(tmp.Path, "in")).FullName;
				string sOut = Path.Combine(tmp.Path, "out");
				ScanWatcher watcher = ScanningTests.Watcher(sIn, sOut, m_App);
				// QRCODES=1 reads QR codes. IGNORENONITEMBARCODES=1 drops barcodes that match no
				// item.
				watcher.BarcodeWatcherConfig = BarcodeConfig.Parse("INPUT=" + sIn + ";OUTPUT=" + sOut + ";QRCODES=1;IGNORENONITEMBARCODES=1");
				// The pages are: a text page, a QR code of the item key plus "|QR", the item's
				// barcode, a barcode of no item, and a QR code of an unknown key.
				ScanningTests.WriteTiff(Path.Combine(sIn, "scan.tif"),
					ScanningTests.Page(), ScanningTests.Page(item.ItemKey + "|QR", BarcodeFormat.QR_CODE), ScanningTests.Page(sBarcode),
					ScanningTests.Page("NOITEM1"), ScanningTests.Page("NOSUCHKEY|QR", BarcodeFormat.QR_CODE));
				watcher.LoopThroughDirectory(null, null);

				// The QR page starts a document; the unknown QR key starts none.
				Assert.True(File.Exists(Path.Combine(sOut, "scan_002.004")));
				// Page numbers in the DSI count from the document's first page. 001 is the QR
				// page, which is stored with its "|QR" suffix removed. 002 is the item barcode,
				// and 003 is empty because NOITEM1 was dropped.
				string sDsi = Path.Combine(sOut, "scan_002.DSI");
				Assert.Equal(item.ItemKey, DornenoFso.ReadIniFile(sDsi, "QRCODE", "001"));
				Assert.Equal(sBarcode, DornenoFso.ReadIniFile(sDsi, "BARCODE", "002"));
				Assert.Equal("", DornenoFso.ReadIniFile(sDsi, "BARCODE", "003"));
			}
		}
	}
}

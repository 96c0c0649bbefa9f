using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using BitMiracle.LibTiff.Classic;
using Dorneno.DornenoApp;
using Dorneno.DornenoImage;
using Dorneno.Scanning;
using PdfSharp.Drawing;
using Xunit;
using ZXing;

namespace Dorneno.Tests
{
	/// <summary>
	/// Scanned files dropped in a watched folder, crawled by a ScanWatcher of a ScanJobMonitor as
	/// the background service runs them (here the test ticks the watcher).
	/// </summary>
	// One collection with the barcode tests: the barcode settings of BarcodeImaging are static.
	[Collection("Database")]
	public class ScanningTests : IDisposable
	{
		/// <summary>
		/// Holds the in and out folders. The out folder is made by the watcher, not here.
		/// </summary>
		private readonly TempFolder m_tmp = new TempFolder();
		private readonly string m_sIn;
		private readonly string m_sOut;

		public ScanningTests()
		{
			m_sIn = Directory.CreateDirectory(Path.Combine(m_tmp.Path, "in")).FullName;
			m_sOut = Path.Combine(m_tmp.Path, "out");
		}

		public void Dispose()
		{
			m_tmp.Dispose();
		}

		internal static ScanWatcher Watcher(string sIn, string sOut, App app = null, string sSettings = "")
		{
			// The defaults are: one thread, no wait before a file is taken, and blank-page
			// complexity 2. sSettings has the form "Key=Value;Key=Value", and its entries override
			// or add to these.
			NameValueCollection nv = new NameValueCollection { { "ScanSingleThreaded", "1" }, { "ScanFileMonitorDelaySeconds", "0" }, { "ScanBlankPageComplexity", "2" } };
			foreach (string s in sSettings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
				nv[s.Split('=')[0]] = s.Split('=')[1];
			return new ScanWatcher { InputDirectory = sIn, OutputDirectory = sOut, ScanJobMonitor = new ScanJobMonitor(app, nv) };
		}

		/// <summary>A page with lines of text-like blocks, and a barcode when sCode is given.</summary>
		internal static Bitmap Page(string sCode = null, BarcodeFormat format = BarcodeFormat.CODE_39, bool bText = true)
		{
			// Text blocks fill rows y = 400 to 780 in steps of 20, which makes 20 rows. Each row
			// has 50 blocks of 8 by 6 pixels, at x = 100 to 688 in steps of 12.
			Bitmap bmp = new Bitmap(800, 1000, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(bmp))
			{
				g.Clear(Color.White);
				for (int y = 400; bText && y < 800; y += 20)
					for (int x = 100; x < 700; x += 12)
						g.FillRectangle(Brushes.Black, x, y, 8, 6);
				if (sCode != null)
				{
					// A QR code is drawn 250 by 250 and other formats 500 by 120, with a margin of
					// 10, at position (100, 100).
					var writer = new BarcodeWriter { Format = format, Options = new ZXing.Common.EncodingOptions { Width = format == BarcodeFormat.QR_CODE ? 250 : 500, Height = format == BarcodeFormat.QR_CODE ? 250 : 120, Margin = 10 } };
					using (Bitmap code = writer.Write(sCode))
						g.DrawImage(code, 100, 100, code.Width, code.Height);
				}
				g.FillRectangle(Brushes.Black, 50, 950, 1, 1);		// a speck
			}
			return bmp;
		}

		/// <summary>A multi-page 1 bit CCITT G4 TIFF, as a scanner writes it.</summary>
		internal static void WriteTiff(string sFile, params Bitmap[] pages)
		{
			using (Tiff tiff = Tiff.Open(sFile, "w"))
				foreach (Bitmap page in pages)
				{
					tiff.SetField(TiffTag.IMAGEWIDTH, page.Width);
					tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
					tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
					tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
					// With MINISWHITE, a set bit is black. A pixel whose red value is below 128
					// sets its bit.
					tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
					tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
					tiff.SetField(TiffTag.ROWSPERSTRIP, page.Height);
					tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
					// One bit per pixel, rounded up to whole bytes: 800 pixels take (800 + 7) / 8
					// = 100 bytes.
					byte[] abRow = new byte[(page.Width + 7) / 8];
					for (int y = 0; y < page.Height; y++)
					{
						Array.Clear(abRow, 0, abRow.Length);
						for (int x = 0; x < page.Width; x++)
							if (page.GetPixel(x, y).R < 128)
								abRow[x >> 3] |= (byte)(0x80 >> (x & 7));
						// Bits are packed from the most significant end. For example, x = 10 sets
						// byte 1 with mask 0x80 >> 2 = 0x20.
						tiff.WriteScanline(abRow, y);
					}
					// Ends this page's directory, so the next page starts a new one in the same
					// file.
					tiff.WriteDirectory();
					page.Dispose();
				}
		}

		private static void WritePdf(string sFile, params Bitmap[] pages)
		{
			using (var pdf = new PdfSharp.Pdf.PdfDocument())
			{
				foreach (Bitmap page in pages)
				{
					var pdfPage = pdf.AddPage();
					// A null entry leaves an empty PDF page with nothing drawn on it.
					if (page == null)
						continue;
					// The bitmap goes through PNG in memory and is drawn stretched over the whole
					// page.
					MemoryStream png = new MemoryStream();
					page.Save(png, ImageFormat.Png);
					using (XGraphics g = XGraphics.FromPdfPage(pdfPage))
						g.DrawImage(XImage.FromStream(png), 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
					page.Dispose();
				}
				pdf.Save(sFile);
			}
		}

		private string[] Output(string sPattern = "*")
		{
			// Gives an empty array when the out folder was never made. Names are sorted so asserts
			// can compare them in order.
			string[] aFiles = Directory.Exists(m_sOut) ? Directory.GetFiles(m_sOut, sPattern) : new string[0];
			Array.Sort(aFiles);
			return Array.ConvertAll(aFiles, Path.GetFileName);
		}

		private static int BitsPerPixel(string sFile)
		{
			// Bits per pixel is bits per sample times samples per pixel, so 1 for a bilevel page.
			using (Tiff tiff = Tiff.Open(sFile, "r"))
				return tiff.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt() * tiff.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
		}

		[Fact]
		public void SplitsATiffIntoDocumentsAtTheSeparatorPagesWithoutBlankPages()
		{
			// The pages are: text, a DORNENO separator with no text, a blank page, text, text. The
			// expected output is the first page as document 1 and the last two as document 2, with
			// the separator and the blank page dropped. The input file is expected to be removed.
			WriteTiff(Path.Combine(m_sIn, "scan.tif"), Page(), Page("DORNENO", bText: false), Page(bText: false), Page(), Page());
			Watcher(m_sIn, m_sOut).LoopThroughDirectory(null, null);

			Assert.Equal(new[] { "scan_001.001", "scan_002.001", "scan_002.002" }, Output());
			Assert.Equal(1, BitsPerPixel(Path.Combine(m_sOut, "scan_002.002")));
			Assert.False(File.Exists(Path.Combine(m_sIn, "scan.tif")));
		}

		[Fact]
		public void KeepsTheComplexityOfAPageAfterItsUnlock()
		{
			string sFile = Path.Combine(m_sIn, "page.tif");
			WriteTiff(sFile, Page());
			// The complexity measured while the page is locked must still be readable after
			// BitmapPageUnlock.
			var img = new Imaging { MaxEmptyPageComplexity = 2 };
			Assert.True(img.BitmapOpen(sFile, true, ColorType.BlackAndWhite));
			Assert.True(img.BitmapPageLock(0));
			Assert.False(img.BitmapIsEmptyPage);
			int iComplexity = img.BitmapComplexity;

			img.BitmapPageUnlock();

			Assert.NotEqual(0, iComplexity);
			Assert.Equal(iComplexity, img.BitmapComplexity);
			img.BitmapClose();
		}

		[Fact]
		public void SplitsAPdfIntoOnePdfPerPage()
		{
			// The pages are: text, text, a separator, an empty page, text. Document 1 gets two
			// pages and document 2 one, and each output file is a PDF of one page.
			WritePdf(Path.Combine(m_sIn, "scan.pdf"), Page(), Page(), Page("DORNENO", bText: false), null, Page());
			Watcher(m_sIn, m_sOut).LoopThroughDirectory(null, null);

			Assert.Equal(new[] { "scan_001.001", "scan_001.002", "scan_002.001" }, Output());
			using (var page = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(m_sOut, "scan_002.001")))
				Assert.Equal(1, page.NumberOfPages);
			Assert.False(File.Exists(Path.Combine(m_sIn, "scan.pdf")));
		}

		[Fact]
		public void SplitsAPdfAtASeparatorPageStoredAsJpeg2000()
		{
			// Text page, separator page (a JPXDecode image), text page.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "scan-jpx.pdf"), Path.Combine(m_sIn, "scan.pdf"));
			Watcher(m_sIn, m_sOut).LoopThroughDirectory(null, null);

			Assert.Equal(new[] { "scan_001.001", "scan_002.001" }, Output());
		}

		[Fact]
		public void TakesAFileOnlyWhenItHasNotChangedForTheDelay()
		{
			// With a 1 second delay, the file is taken only once it has stayed unchanged for that
			// long between two loops.
			ScanWatcher watcher = Watcher(m_sIn, m_sOut, sSettings: "ScanFileMonitorDelaySeconds=1");
			string sFile = Path.Combine(m_sIn, "scan.tif");
			WriteTiff(sFile, Page());
			watcher.LoopThroughDirectory(null, null);
			Thread.Sleep(1200);
			File.AppendAllText(sFile, " ");			// still being written
			watcher.LoopThroughDirectory(null, null);
			// The file changed after the first loop, so nothing is taken yet.
			Assert.Empty(Output());

			Thread.Sleep(1200);
			watcher.LoopThroughDirectory(null, null);
			Assert.Equal(new[] { "scan_001.001" }, Output());
		}

		[Fact]
		public void WaitsForThePageCountOfAnHpScannerJob()
		{
			string sHps = Path.Combine(m_sIn, "job.hps");
			// This job file has no pages= line yet, so its pages job.001 and job.002 must wait.
			File.WriteAllText(sHps, "[info]\r\nScannerModelName=HP Network ScanJet 5\r\n");
			WriteTiff(Path.Combine(m_sIn, "job.001"), Page());
			WriteTiff(Path.Combine(m_sIn, "job.002"), Page());
			// A second job file with pages=1 and its TIFF, both expected to stay in the input
			// folder.
			File.WriteAllText(Path.Combine(m_sIn, "other.hps"), "[info]\r\nScannerModelName=HP 9100C\r\npages=1\r\n");
			WriteTiff(Path.Combine(m_sIn, "other.tif"), Page());
			ScanWatcher watcher = Watcher(m_sIn, m_sOut);

			watcher.LoopThroughDirectory(null, null);
			Assert.Empty(Output());
			File.AppendAllText(sHps, "pages=2\r\n");
			watcher.LoopThroughDirectory(null, null);

			// Once pages=2 is present, the two page files become one document of two pages.
			Assert.Equal(new[] { "job_001.001", "job_001.002" }, Output());
			Assert.Equal(new[] { "other.hps", "other.tif" }, Array.ConvertAll(Directory.GetFiles(m_sIn), Path.GetFileName));
		}

		[Fact]
		public void ADsiFileCompletesTheBatchInTheWorkFolder()
		{
			string sWork = Path.Combine(m_tmp.Path, "work");
			ScanWatcher watcher = Watcher(m_sIn, m_sOut);
			// With a WORK folder, split files are held there until a DSI file with the same base
			// name arrives in the input folder.
			watcher.BarcodeWatcherConfig = BarcodeConfig.Parse("INPUT=" + m_sIn + ";OUTPUT=" + m_sOut + ";WORK=" + sWork);
			WriteTiff(Path.Combine(m_sIn, "batch.tif"), Page(), Page("DORNENO", bText: false), Page());
			watcher.LoopThroughDirectory(null, null);
			Assert.Equal(2, Directory.GetFiles(sWork, "batch_*").Length);
			Assert.Empty(Output());

			// The DSI file completes the batch. It and the held files move to the output folder,
			// leaving the work folder empty.
			File.WriteAllText(Path.Combine(m_sIn, "batch.DSI"), "[SCANNER]\r\nNAME=desk 2\r\n");
			watcher.LoopThroughDirectory(null, null);
			Assert.Equal(new[] { "batch.DSI", "batch_001.001", "batch_002.001" }, Output());
			Assert.Empty(Directory.GetFiles(sWork));
		}

		[Fact]
		public void CrawlsSubFoldersOneLevelDeepLessTheExcludedOnes()
		{
			foreach (string sDir in new[] { "Desk", "Skip", "Desk/Deeper" })
				WriteTiff(Path.Combine(Directory.CreateDirectory(Path.Combine(m_sIn, sDir)).FullName, "scan.tif"), Page());
			// The excluded names are separated by '|' and matched ignoring case, so "skip"
			// excludes Skip. Only one level below the input folder is crawled, so Desk/Deeper is
			// not, and the output keeps the subfolder name.
			ScanWatcher watcher = Watcher(m_sIn, m_sOut, sSettings: "ExcludedScansourceSubDirs=skip|other");
			watcher.IncludeSubDirectories = true;
			watcher.LoopThroughDirectory(null, null);

			Assert.True(File.Exists(Path.Combine(m_sOut, "Desk", "scan_001.001")));
			Assert.True(File.Exists(Path.Combine(m_sIn, "Skip", "scan.tif")));
			Assert.True(File.Exists(Path.Combine(m_sIn, "Desk", "Deeper", "scan.tif")));
		}
	}
}

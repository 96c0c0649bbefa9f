using System;
using System.Collections.Generic;
using System.IO;
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>
	/// The pages of one scanned file, written to the output folder as documents: a separator
	/// page (barcode DORNENO, sub separator DDIS2, or a QR code ending in "|QRS") starts a new
	/// document and is left out, as are empty pages; a page with a QR code ending in "|QR" starts
	/// a new document too. Document n of source "scan.tif" is written as the pages
	/// scan_00n.001, scan_00n.002, ..., with scan_00n.DSI beside them (an INI file: sections
	/// SUBSPLIT, BARCODE, QRCODE, FAXNAME; the keys are the page extensions) when there is
	/// something to tell.
	/// </summary>
	public class ScanJob
	{
		public delegate void CheckProgressEventHandler(ScanJob sj);

		/// <summary>Raised by CheckProgress, on every crawl of a job that waits (e.g. for its pages).</summary>
		public event CheckProgressEventHandler OnCheckProgress;

		private readonly List<ScanPage> m_pages = new List<ScanPage>();

		internal ScanJob(ScanJobMonitor sjm, string sSourceFile)
		{
			ScanJobMonitor = sjm;
			SourceFile = sSourceFile;
			DetectQRSplitterPages = sjm.DetectQRSplitterPages;
		}

		public ScanJobMonitor ScanJobMonitor { get; private set; }

		/// <summary>The scanned file the job was made for.</summary>
		public string SourceFile { get; private set; }

		public string OutputDirectory { get; set; }

		/// <summary>The fax the pages came from (for a fax watcher); written to the DSI.</summary>
		public string FaxName { get; set; }

		/// <summary>Null without barcode watcher: then only separator and QR codes are read.</summary>
		public BarcodeConfig BarcodeWatcherConfig { get; set; }

		/// <summary>No barcodes are read: the pages come out as one document (a fax).</summary>
		public bool SuppressProcessing { get; set; }

		/// <summary>QR codes are read on the pages when there is no barcode watcher.</summary>
		public bool DetectQRSplitterPages { get; set; }

		/// <summary>The PDF the pages come from; null for images.</summary>
		public DornenoPDFFile PdfFile { get; set; }

		public void CheckProgress()
		{
			if (OnCheckProgress != null)
				OnCheckProgress(this);
		}

		/// <summary>A new temp file name for a page image.</summary>
		public string GetTempFileName()
		{
			return DornenoTempFile.GetTempFileName(ScanJobMonitor.TempPath, ".dstmp");
		}

		/// <summary>A new page of the job, for source page iSourcePage (1 based).</summary>
		public ScanPage NewPage(int iSourcePage)
		{
			ScanPage page = new ScanPage();
			page.ScanJob = this;
			page.SourcePageNumber = iSourcePage;
			m_pages.Add(page);
			return page;
		}

		/// <summary>
		/// Reads the barcodes of the pages and writes them as documents to the output folder; the
		/// pages are let go. False when a page could not be written.
		/// </summary>
		public bool WriteDocuments()
		{
			bool bResult = true;
			// One job at a time: the barcode reader's settings are shared.
			lock (ScanJobMonitor.SyncRoot)
			{
				Directory.CreateDirectory(OutputDirectory);
				string sBase = Path.Combine(OutputDirectory, Path.GetFileNameWithoutExtension(SourceFile) + "_");
				int iDocument = 0;
				int iPage = 0;
				bool bNewDocument = true;
				bool bSubSplit = false;
				string sQRKey = string.Empty;

				foreach (ScanPage page in m_pages)
				{
					if (page.HasImage)
						page.ProcessPage(page.SourcePageNumber);
					string sQRCode = (page.Barcodes != null && Array.IndexOf(page.Barcodes, page.QRCodeKey) >= 0) ? page.QRCodeKey : string.Empty;

					if (page.IsSplitterBarcode || page.IsSubSplitterBarcode || sQRCode.EndsWith("|QRS"))
					{
						bNewDocument = true;
						bSubSplit = page.IsSubSplitterBarcode;
						sQRKey = sQRCode.Split('|')[0];
					}
					else if (!page.IsEmptyPage)
					{
						if (sQRCode.Length > 0)
						{
							bSubSplit &= bNewDocument;
							bNewDocument = true;
							sQRKey = sQRCode.Split('|')[0];
						}
						if (bNewDocument)
						{
							iDocument++;
							iPage = 0;
							bNewDocument = false;
						}
						iPage++;
						string sDocument = sBase + iDocument.ToString("000");
						string sKey = iPage.ToString("000");
						if (page.WritePage(sDocument + "." + sKey))
						{
							string sDsi = sDocument + ".DSI";
							WriteDsi(sDsi, "SUBSPLIT", sKey, bSubSplit ? "1" : string.Empty);
							WriteDsi(sDsi, "QRCODE", sKey, sQRKey);
							WriteDsi(sDsi, "FAXNAME", sKey, FaxName);
							if (page.Barcodes != null)
								WriteDsi(sDsi, "BARCODE", sKey, string.Join(";", Array.FindAll(page.Barcodes, s => s != page.QRCodeKey && s != "DORNENO" && s != "DDIS2")));
						}
						else
							bResult = false;
					}
					page.Dispose();
				}
				m_pages.Clear();
			}
			return bResult;
		}

		private static void WriteDsi(string sDsi, string sSection, string sKey, string sValue)
		{
			if (!string.IsNullOrEmpty(sValue))
				DornenoFso.WriteIniFile(sDsi, sSection, sKey, sValue);
		}
	}
}

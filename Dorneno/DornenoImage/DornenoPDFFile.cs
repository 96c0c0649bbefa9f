using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig.Content;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// A PDF file whose pages are taken out one by one or rotated (PDFsharp).
	/// </summary>
	public class DornenoPDFFile : IDisposable
	{
		private readonly string m_sFile;
		private PdfDocument m_pdf;

		public DornenoPDFFile(string sFile)
		{
			m_sFile = sFile;
		}

		/// <summary>SplitAllPdfPages writes the pages to the temp folder instead of beside the file.</summary>
		public bool SplitPdfInTempFolder { get; set; }

		private PdfDocument Pdf
		{
			get
			{
				if (m_pdf == null)
					m_pdf = PdfReader.Open(m_sFile, PdfDocumentOpenMode.Import);
				return m_pdf;
			}
		}

		public int PageCount
		{
			get { return Pdf.PageCount; }
		}

		/// <summary>Writes page iPage (1 based) as a PDF of its own.</summary>
		public bool ExtractAndSavePdfPage(int iPage, string sOutputFile)
		{
			if (iPage < 1 || iPage > Pdf.PageCount)
				return false;
			using (PdfDocument page = new PdfDocument())
			{
				page.AddPage(Pdf.Pages[iPage - 1]);
				page.Save(sOutputFile);
			}
			return true;
		}

		/// <summary>
		/// Splits the PDF into one file per page, named after it with the page number as extension
		/// (scan.pdf.1, scan.pdf.2, ...). Returns the paths separated by '|'.
		/// </summary>
		public string SplitAllPdfPages()
		{
			string sDirectory = SplitPdfInTempFolder ? Path.GetTempPath() : Path.GetDirectoryName(m_sFile);
			List<string> pages = new List<string>();
			for (int i = 1; i <= Pdf.PageCount; i++)
			{
				string sPage = Path.Combine(sDirectory, Path.GetFileName(m_sFile) + "." + i);
				if (ExtractAndSavePdfPage(i, sPage))
					pages.Add(sPage);
			}
			return string.Join("|", pages);
		}

		/// <summary>Writes the PDF to sOutput with page iPage (1 based) turned clockwise by iRotation degrees.</summary>
		public void RotatePage(int iPage, int iRotation, Stream sOutput)
		{
			ClosePdf();
			using (PdfDocument pdf = PdfReader.Open(m_sFile, PdfDocumentOpenMode.Modify))
			{
				PdfPage page = pdf.Pages[iPage - 1];
				page.Rotate = (((page.Rotate + iRotation) % 360) + 360) % 360;
				pdf.Save(sOutput, false);
			}
		}

		public void ClosePdf()
		{
			if (m_pdf != null)
				m_pdf.Dispose();
			m_pdf = null;
		}

		public void Dispose()
		{
			ClosePdf();
		}

		/// <summary>
		/// The first image of the first page of a PDF, which GetPdfPageContent could not decode, as
		/// a stream System.Drawing reads: the data of a JPEG (DCT) image as it is, whatever
		/// bColorImage says; other kinds (JBIG2 and JPEG 2000 through PdfPig's filter packages) as
		/// PNG. An image that can't be decoded at all is given as one black pixel, so that its
		/// page is never taken for blank. Null without image.
		/// </summary>
		public static MemoryStream ConvertUnsupportedPageImage(string sFile, bool bColorImage)
		{
			using (UglyToad.PdfPig.PdfDocument pdf = UglyToad.PdfPig.PdfDocument.Open(sFile, DornenoPDFGetContent.Options))
			{
				IPdfImage image = pdf.GetPage(1).GetImages().FirstOrDefault();
				if (image == null)
					return null;
				if (image.ImageDictionary.ToString().Contains("/DCTDecode"))
					return new MemoryStream(image.RawBytes.ToArray());
				byte[] abPng;
				if (image.TryGetPng(out abPng))
					return new MemoryStream(abPng);
				MemoryStream stream = new MemoryStream();
				using (System.Drawing.Bitmap dot = new System.Drawing.Bitmap(1, 1))
				{
					dot.SetPixel(0, 0, System.Drawing.Color.Black);
					dot.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
				}
				stream.Position = 0;
				return stream;
			}
		}
	}
}

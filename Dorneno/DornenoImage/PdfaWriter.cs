using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Writes the pages of a scan as a PDF file for archiving (PDFsharp; fonts embedded; not
	/// declared PDF/A, whose PDFsharp mode asks for a tagged structure): one page per scan page, the page
	/// image with its OCR text hidden under it (so the text can be searched and selected), header
	/// and footer text, a QR code, markings (rectangles) and sticky notes. A page may also be a
	/// PDF, whose first page is taken over as it is.
	/// </summary>
	public class PdfaWriter : IDisposable
	{
		/// <summary>The form of the OCR text of a page.</summary>
		public enum OcrTextType
		{
			/// <summary>Plain text.</summary>
			raw,
			/// <summary>XML of the OCR engine; its text is written.</summary>
			xml
		}

		/// <summary>Files are marked as being written by a file beside them with this extension.</summary>
		private const string CREATINGEXTENSION = ".creating";
		private const double MARGIN = 4;
		private const double HEADERFONTSIZE = 8;

		private readonly string m_sPdfFile;
		private PdfDocument m_Document;
		private PdfPage m_Page;
		private XGraphics m_Graphics;
		/// <summary>Points per pixel of the page image (1 for a PDF page).</summary>
		private double m_dScaleX = 1;
		private double m_dScaleY = 1;
		private bool m_bMarked;

		/// <summary>The name of the program that made the PDF (document info).</summary>
		public string Creator { get; set; }
		/// <summary>The text written at the top of each page that follows.</summary>
		public string PageHeaderText { get; set; }
		/// <summary>The text written at the bottom of each page that follows.</summary>
		public string PageFooterText { get; set; }
		/// <summary>The OCR text of the next page image; cleared with the page.</summary>
		public string PageOcrText { get; set; }
		public OcrTextType PageOcrTextType { get; set; }
		/// <summary>True when the current page was taken from a PDF (no image to set).</summary>
		public bool PageImageIsPdf { get; private set; }

		static PdfaWriter()
		{
			// No system fonts are needed: the fonts that come with PDFsharp are embedded.
			if (GlobalFontSettings.FontResolver == null)
				GlobalFontSettings.FontResolver = new EmbeddedFontResolver();
		}

		/// <summary>A writer of the PDF file sPdfFile (written by EndDocument).</summary>
		public PdfaWriter(string sPdfFile)
		{
			m_sPdfFile = sPdfFile;
			PageHeaderText = string.Empty;
			PageFooterText = string.Empty;
			PageOcrText = string.Empty;
		}

		/// <summary>
		/// True when another thread or process is writing sPdfFile: it has marked the file less
		/// than iSeconds ago. An older mark was left by a writer that stopped and is ignored.
		/// </summary>
		public static bool AlreadyCreatingPdf(string sPdfFile, int iSeconds)
		{
			if (string.IsNullOrEmpty(sPdfFile))
				return false;
			FileInfo fi = new FileInfo(sPdfFile + CREATINGEXTENSION);
			return fi.Exists && DateTime.Now.Subtract(fi.LastWriteTime).TotalSeconds < iSeconds;
		}

		/// <summary>Starts the document and marks the file as being written.</summary>
		public void BeginDocument()
		{
			try
			{
				using (new FileStream(m_sPdfFile + CREATINGEXTENSION, FileMode.Create, FileAccess.Write, FileShare.None)) { }
				m_bMarked = true;
			}
			catch (IOException) { }
			m_Document = new PdfDocument();
			m_Document.Info.Creator = Creator ?? string.Empty;
		}

		/// <summary>
		/// Starts a new page for the file sFile (a TIFF or other image, or a PDF). The page takes
		/// the size of the image at its resolution; of a PDF the first page is taken over, and
		/// PageImageIsPdf is set. False when the file can't be read.
		/// </summary>
		public bool NewPage(string sFile)
		{
			EndPage();
			PageImageIsPdf = false;
			try
			{
				if (IsPdf(sFile))
				{
					using (PdfDocument pdf = PdfReader.Open(sFile, PdfDocumentOpenMode.Import))
					{
						if (pdf.PageCount == 0)
							return false;
						m_Page = m_Document.AddPage(pdf.Pages[0]);
					}
					PageImageIsPdf = true;
					m_dScaleX = m_dScaleY = 1;
				}
				else
				{
					using (Image img = Image.FromFile(sFile))
					{
						m_dScaleX = 72.0 / Resolution(img.HorizontalResolution);
						m_dScaleY = 72.0 / Resolution(img.VerticalResolution);
						m_Page = m_Document.AddPage();
						m_Page.Width = XUnit.FromPoint(img.Width * m_dScaleX);
						m_Page.Height = XUnit.FromPoint(img.Height * m_dScaleY);
					}
				}
				m_Graphics = XGraphics.FromPdfPage(m_Page, XGraphicsPdfPageOptions.Append);
				return true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
		}

		/// <summary>
		/// Draws the image sFile over the whole page, with the OCR text (PageOcrText) under it.
		/// </summary>
		public bool SetPageImage(string sFile)
		{
			if (m_Graphics == null || PageImageIsPdf)
				return false;
			try
			{
				WriteOcrText();
				using (Image img = Image.FromFile(sFile))
				using (XImage ximg = ToXImage(img))
				{
					m_Graphics.DrawImage(ximg, 0, 0, m_Page.Width.Point, m_Page.Height.Point);
				}
				return true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
		}

		/// <summary>Draws the QR code qrImage in the top right corner of the page.</summary>
		public bool SetPageQRImage(Bitmap qrImage)
		{
			if (m_Graphics == null || qrImage == null)
				return false;
			try
			{
				double dSize = Math.Min(72, Math.Min(m_Page.Width.Point, m_Page.Height.Point) / 4);
				using (XImage ximg = ToXImage(qrImage))
				{
					m_Graphics.DrawImage(ximg, m_Page.Width.Point - dSize - MARGIN, MARGIN, dSize, dSize);
				}
				return true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
		}

		/// <summary>
		/// Draws a marking: a rectangle on the page, in pixels of the page image from its top left
		/// corner.
		/// </summary>
		public void AddRectangle(int iTop, int iLeft, int iWidth, int iHeight)
		{
			if (m_Graphics == null)
				return;
			m_Graphics.DrawRectangle(new XPen(XColors.Red, 2), iLeft * m_dScaleX, iTop * m_dScaleY, iWidth * m_dScaleX, iHeight * m_dScaleY);
		}

		/// <summary>
		/// Adds a sticky note (a text annotation) with sText at a point in pixels of the page image
		/// from its top left corner.
		/// </summary>
		public void AddStickyNote(string sText, int iTop, int iLeft)
		{
			if (m_Page == null)
				return;
			double x = iLeft * m_dScaleX;
			double y = m_Page.Height.Point - iTop * m_dScaleY;
			PdfTextAnnotation note = new PdfTextAnnotation(m_Document);
			note.Contents = sText ?? string.Empty;
			note.Icon = PdfTextAnnotationIcon.Note;
			note.Flags = PdfAnnotationFlags.Print;
			note.Rectangle = new PdfRectangle(new XPoint(x, y - 20), new XPoint(x + 20, y));
			m_Page.Annotations.Add(note);
		}

		/// <summary>Ends the current page; the OCR text is cleared for the next one.</summary>
		public void ClearPageImage()
		{
			EndPage();
			PageOcrText = string.Empty;
		}

		/// <summary>Ends the last page and writes the PDF file.</summary>
		public void EndDocument()
		{
			EndPage();
			if (m_Document == null)
				return;
			if (m_Document.PageCount > 0)
				m_Document.Save(m_sPdfFile);
			m_Document.Dispose();
			m_Document = null;
			Unmark();
		}

		public void Dispose()
		{
			if (m_Graphics != null)
			{
				m_Graphics.Dispose();
				m_Graphics = null;
			}
			if (m_Document != null)
			{
				m_Document.Dispose();
				m_Document = null;
			}
			Unmark();
		}

		/// <summary>Writes the header and footer and closes the drawing of the current page.</summary>
		private void EndPage()
		{
			if (m_Graphics == null)
				return;
			XFont font = new XFont("Arial", HEADERFONTSIZE);
			if (!string.IsNullOrEmpty(PageHeaderText))
				DrawTextLine(PageHeaderText, font, MARGIN);
			if (!string.IsNullOrEmpty(PageFooterText))
				DrawTextLine(PageFooterText, font, m_Page.Height.Point - MARGIN - font.GetHeight());
			m_Graphics.Dispose();
			m_Graphics = null;
		}

		private void DrawTextLine(string sText, XFont font, double y)
		{
			XSize size = m_Graphics.MeasureString(sText, font);
			XRect rect = new XRect(MARGIN, y, Math.Min(size.Width + 2, m_Page.Width.Point - 2 * MARGIN), font.GetHeight());
			m_Graphics.DrawRectangle(XBrushes.White, rect);
			m_Graphics.DrawString(sText, font, XBrushes.Black, rect, XStringFormats.TopLeft);
		}

		/// <summary>
		/// Writes the OCR text line by line over the page; the page image is drawn over it, so the
		/// text is not seen but can be found.
		/// </summary>
		private void WriteOcrText()
		{
			string sText = PageOcrText ?? string.Empty;
			if (PageOcrTextType == OcrTextType.xml && sText.Length > 0)
			{
				try
				{
					XmlDocument xml = new XmlDocument();
					xml.LoadXml(sText);
					sText = xml.DocumentElement.InnerText;
				}
				catch (XmlException) { }
			}
			if (sText.Trim().Length == 0)
				return;
			XFont font = new XFont("Arial", 10);
			double y = MARGIN;
			foreach (string sLine in sText.Replace("\r", string.Empty).Split('\n'))
			{
				if (y + font.GetHeight() > m_Page.Height.Point)
					break;
				if (sLine.Trim().Length > 0)
					m_Graphics.DrawString(sLine, font, XBrushes.Black, new XPoint(MARGIN, y + font.GetHeight()));
				y += font.GetHeight();
			}
		}

		private void Unmark()
		{
			if (!m_bMarked)
				return;
			m_bMarked = false;
			try
			{
				File.Delete(m_sPdfFile + CREATINGEXTENSION);
			}
			catch (IOException) { }
		}

		private static double Resolution(float f)
		{
			return f > 1 ? f : 96;
		}

		/// <summary>The image as PNG for PDFsharp, which reads no TIFF.</summary>
		private static XImage ToXImage(Image img)
		{
			MemoryStream ms = new MemoryStream();
			using (Bitmap bmp = new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb))
			{
				using (Graphics g = Graphics.FromImage(bmp))
					g.DrawImage(img, 0, 0, img.Width, img.Height);
				bmp.Save(ms, ImageFormat.Png);
			}
			ms.Position = 0;
			return XImage.FromStream(ms);
		}

		private static bool IsPdf(string sFile)
		{
			byte[] abHead = new byte[5];
			using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				if (fs.Read(abHead, 0, 5) < 5)
					return false;
			}
			return abHead[0] == '%' && abHead[1] == 'P' && abHead[2] == 'D' && abHead[3] == 'F' && abHead[4] == '-';
		}

		/// <summary>Every font family is the regular or bold face of the font that comes with PDFsharp.</summary>
		private class EmbeddedFontResolver : IFontResolver
		{
			public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
			{
				return new FontResolverInfo(isBold ? "SegoeWPBold" : "SegoeWP");
			}

			public byte[] GetFont(string faceName)
			{
				return faceName == "SegoeWPBold" ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
			}
		}
	}
}

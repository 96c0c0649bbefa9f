using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Dorneno.DornenoImage
{
	/// <summary>What GetPdfPageContent reads of a page.</summary>
	[Flags]
	public enum PdfContentType
	{
		Text = 1,
		Images = 2,
		Both = Text | Images
	}

	/// <summary>
	/// Reads the text and the images of a PDF page (PdfPig).
	/// </summary>
	public static class DornenoPDFGetContent
	{
		/// <summary>
		/// The text and the images of page iPage (1 based). An image that can't be decoded here
		/// (e.g. JPEG, JPEG 2000 or JBIG2 data) is a null entry. bColorImage tells whether an
		/// image has 8 bits per colour component. False when the page can't be read.
		/// </summary>
		public static bool GetPdfPageContent(string sFile, int iPage, PdfContentType contentType, out Image[] aImages, out StringBuilder sbText, out bool bColorImage)
		{
			aImages = null;
			sbText = null;
			bColorImage = false;
			using (PdfDocument pdf = PdfDocument.Open(sFile))
			{
				if (iPage < 1 || iPage > pdf.NumberOfPages)
					return false;
				Page page = pdf.GetPage(iPage);
				if ((contentType & PdfContentType.Text) != 0)
					sbText = new StringBuilder(page.Text);
				if ((contentType & PdfContentType.Images) != 0)
				{
					List<Image> images = new List<Image>();
					foreach (IPdfImage pdfImage in page.GetImages())
					{
						byte[] abPng;
						if (pdfImage.BitsPerComponent >= 8)
							bColorImage = true;
						images.Add(pdfImage.TryGetPng(out abPng) ? Image.FromStream(new MemoryStream(abPng)) : null);
					}
					aImages = images.ToArray();
				}
			}
			return true;
		}
	}
}

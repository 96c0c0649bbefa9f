using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Filters;
using UglyToad.PdfPig.Filters.Jbig2.PdfboxJbig2;
using UglyToad.PdfPig.Filters.Jpx.OpenJpeg;
using UglyToad.PdfPig.Tokens;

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
		/// <summary>PdfPig's filters, with the decoders of JBIG2 and JPEG 2000 images of PdfPig's filter packages.</summary>
		private sealed class ImageFilterProvider : IFilterProvider
		{
			private readonly IFilter m_jbig2 = new PdfboxJbig2DecodeFilter();
			private readonly IFilter m_jpx = new OpenJpegJpxDecodeFilter();

			public IReadOnlyList<IFilter> GetFilters(DictionaryToken dictionary) => WithImageDecoders(DefaultFilterProvider.Instance.GetFilters(dictionary));

			public IReadOnlyList<IFilter> GetNamedFilters(IReadOnlyList<NameToken> names) => WithImageDecoders(DefaultFilterProvider.Instance.GetNamedFilters(names));

			public IReadOnlyList<IFilter> GetAllFilters() => WithImageDecoders(DefaultFilterProvider.Instance.GetAllFilters());

			private IReadOnlyList<IFilter> WithImageDecoders(IReadOnlyList<IFilter> filters)
			{
				return filters.Select(f => f is Jbig2DecodeFilter ? m_jbig2 : f is JpxDecodeFilter ? m_jpx : f).ToList();
			}
		}

		/// <summary>The options with which the PDFs of scans are read.</summary>
		internal static readonly ParsingOptions Options = new ParsingOptions { FilterProvider = new ImageFilterProvider() };

		/// <summary>
		/// The text and the images of page iPage (1 based). An image that can't be decoded here
		/// (e.g. JPEG data) is a null entry. bColorImage tells whether an
		/// image has 8 bits per colour component. False when the page can't be read.
		/// </summary>
		public static bool GetPdfPageContent(string sFile, int iPage, PdfContentType contentType, out Image[] aImages, out StringBuilder sbText, out bool bColorImage)
		{
			aImages = null;
			sbText = null;
			bColorImage = false;
			using (PdfDocument pdf = PdfDocument.Open(sFile, Options))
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

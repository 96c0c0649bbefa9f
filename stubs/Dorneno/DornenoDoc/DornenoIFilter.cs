using System;
using System.Drawing;
using System.IO;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoImage;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Stand-in for the text extraction of Windows (IFilter, COM): plain text files give their
	/// text as it is, PDFs the text of their pages (DornenoPDFGetContent); other files give no text.
	/// </summary>
	public class DornenoIFilter
	{
		private static readonly string[] TextExtensions = { ".txt", ".csv", ".xml", ".htm", ".html", ".pdf" };

		/// <summary>True when the text of the file can be extracted.</summary>
		public bool IsParseable(string sPath)
		{
			return Array.IndexOf(TextExtensions, Path.GetExtension(sPath).ToLower()) >= 0;
		}

		/// <summary>The text of the file.</summary>
		public string Extract(string sPath)
		{
			if (!IsParseable(sPath))
				return string.Empty;
			if (Path.GetExtension(sPath).ToLower() != ".pdf")
				return File.ReadAllText(sPath);
			StringBuilder sbAll = new StringBuilder();
			Image[] aImages;
			StringBuilder sbPage;
			bool bColorImage;
			for (int iPage = 1; DornenoPDFGetContent.GetPdfPageContent(sPath, iPage, PdfContentType.Text, out aImages, out sbPage, out bColorImage); iPage++)
				sbAll.AppendLine(sbPage.ToString());
			return sbAll.ToString();
		}

		/// <summary>The text of a file of an unknown kind (through outside filters); none here.</summary>
		public string ExtractXFilter(App app, string sPath)
		{
			return string.Empty;
		}
	}
}

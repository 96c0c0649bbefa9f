using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>A PDF dropped in a watched folder: each page is written as a PDF of its own.</summary>
	internal class ScannedPdf : ScannedFile
	{
		public ScannedPdf(string sFileName) : base(sFileName)
		{
		}

		protected override bool AddPages(ScanJob job)
		{
			job.PdfFile = new DornenoPDFFile(m_sFileName);
			for (int i = 1; i <= job.PdfFile.PageCount; i++)
			{
				string sPage = DornenoTempFile.GetTempFileName(job.ScanJobMonitor.TempPath, ".pdf");
				job.PdfFile.ExtractAndSavePdfPage(i, sPage);
				job.NewPage(i).AddPageImageFile(sPage, 0);
			}
			return true;
		}
	}
}

using System.IO;
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>
	/// A PDF dropped in a watched folder: its pages become a scan job, each page a PDF of its
	/// own; the file is deleted when every page is written.
	/// </summary>
	internal class ScannedPdf
	{
		private readonly string m_sFileName;

		public ScannedPdf(string sFileName)
		{
			m_sFileName = sFileName;
		}

		public bool AddToJobMonitor(string sOutputDirectory, string sFaxName, ScanJobMonitor sjm, BarcodeConfig cfg)
		{
			ScanJob job = sjm.CreateScanJob(m_sFileName);
			job.OutputDirectory = sOutputDirectory;
			job.FaxName = sFaxName;
			job.SuppressProcessing = !string.IsNullOrEmpty(sFaxName);
			job.BarcodeWatcherConfig = cfg;
			job.PdfFile = new DornenoPDFFile(m_sFileName);
			bool bResult;
			try
			{
				for (int i = 1; i <= job.PdfFile.PageCount; i++)
				{
					string sPage = DornenoTempFile.GetTempFileName(sjm.TempPath, ".pdf");
					job.PdfFile.ExtractAndSavePdfPage(i, sPage);
					job.NewPage(i).AddPageImageFile(sPage, 0);
				}
				bResult = job.WriteDocuments();
			}
			finally
			{
				job.PdfFile.Dispose();
				sjm.FinishScanJob(job);
			}

			if (bResult)
				File.Delete(m_sFileName);
			return bResult;
		}
	}
}

using System.IO;

namespace Dorneno.Scanning
{
	/// <summary>
	/// A file dropped in a watched folder whose pages become a scan job, written to the output
	/// folder; the file is deleted when every page is written.
	/// </summary>
	internal abstract class ScannedFile
	{
		protected readonly string m_sFileName;

		protected ScannedFile(string sFileName)
		{
			m_sFileName = sFileName;
		}

		/// <summary>Adds the pages of the file to the job; false when it can't be read.</summary>
		protected abstract bool AddPages(ScanJob job);

		public bool AddToJobMonitor(string sOutputDirectory, string sFaxName, ScanJobMonitor sjm, BarcodeConfig cfg)
		{
			ScanJob job = sjm.CreateScanJob(m_sFileName);
			job.OutputDirectory = sOutputDirectory;
			job.FaxName = sFaxName;
			job.SuppressProcessing = !string.IsNullOrEmpty(sFaxName);
			job.BarcodeWatcherConfig = cfg;
			bool bResult;
			try
			{
				bResult = AddPages(job) && job.WriteDocuments();
			}
			finally
			{
				if (job.PdfFile != null)
					job.PdfFile.Dispose();
				sjm.FinishScanJob(job);
			}

			if (bResult)
				File.Delete(m_sFileName);
			return bResult;
		}
	}
}

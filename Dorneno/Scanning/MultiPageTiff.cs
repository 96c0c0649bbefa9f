using System.IO;
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>
	/// A (multi-page) TIFF dropped in a watched folder: its pages become a scan job, written to
	/// the output folder; the file is deleted when every page is written.
	/// </summary>
	internal class MultiPageTiff
	{
		private readonly string m_sFileName;

		public MultiPageTiff(string sFileName)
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
			bool bResult = false;

			Imaging img = new Imaging();
			sjm.SetImagingConfiguration(ref img);
			if (img.BitmapOpen(m_sFileName, true, ColorType.Undefined))
			{
				for (int i = 0; i < img.BitmapPageCount; i++)
					job.NewPage(i + 1).AddImage(img, i);
				img.BitmapClose();
				bResult = job.WriteDocuments();
			}
			sjm.FinishScanJob(job);

			if (bResult)
				File.Delete(m_sFileName);
			return bResult;
		}
	}
}

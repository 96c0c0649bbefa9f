/*
 * Opens the TIFF with the monitor's blank-page thresholds and adds frame i as job page i+1 (frame
 * 0 is page 1); returns false, adding no pages, when it won't open.
 */
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>A (multi-page) TIFF dropped in a watched folder.</summary>
	internal class MultiPageTiff : ScannedFile
	{
		public MultiPageTiff(string sFileName) : base(sFileName)
		{
		}

		protected override bool AddPages(ScanJob job)
		{
			Imaging img = new Imaging();
			job.ScanJobMonitor.SetImagingConfiguration(ref img);
			if (!img.BitmapOpen(m_sFileName, true, ColorType.Undefined))
				return false;
			for (int i = 0; i < img.BitmapPageCount; i++)
				job.NewPage(i + 1).AddImage(img, i);
			img.BitmapClose();
			return true;
		}
	}
}

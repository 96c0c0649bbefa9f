using System.IO;
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>
	/// A job of an HP network scanner: the scanner writes the pages beside the .hps file, with
	/// the page number as extension (scan.001, scan.002, ...), and then their count in the .hps
	/// file ([info] pages). When the count shows (or after the time-out: the pages that are
	/// there) the pages become a scan job, and the .hps file and the pages are deleted.
	/// </summary>
	internal class HP5Tiff : HPSFile
	{
		public HP5Tiff(string sHPSFile) : base(sHPSFile)
		{
		}

		protected override bool ProcessScanPages(ScanJob sj)
		{
			string sBase = Path.Combine(Path.GetDirectoryName(FileName), Path.GetFileNameWithoutExtension(FileName));
			bool bResult = false;
			try
			{
				Imaging img = new Imaging();
				sj.ScanJobMonitor.SetImagingConfiguration(ref img);
				for (int i = 1; Pages > 0 ? i <= Pages : File.Exists(sBase + "." + i.ToString("000")); i++)
				{
					if (img.BitmapOpen(sBase + "." + i.ToString("000"), true, ColorType.Undefined))
					{
						sj.NewPage(i).AddImage(img, 0);
						img.BitmapClose();
					}
				}
				bResult = sj.WriteDocuments();
				if (bResult)
				{
					for (int i = 1; File.Exists(sBase + "." + i.ToString("000")); i++)
						File.Delete(sBase + "." + i.ToString("000"));
					File.Delete(FileName);
				}
			}
			finally
			{
				sj.ScanJobMonitor.FinishScanJob(sj);
			}
			return bResult;
		}
	}
}

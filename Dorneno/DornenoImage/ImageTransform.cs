using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Image transformations on TIFF files, through Imaging (BitMiracle.LibTiff: the bit depth of
	/// a page is kept).
	/// </summary>
	public static class ImageTransform
	{
		/// <summary>
		/// Splits a (multipage) TIFF into one TIFF file per page, named after the source with the
		/// page number as extension (scan.tif.1, scan.tif.2, ...). An empty target directory means
		/// the folder of the source; a page above zero splits off that page only.
		/// Returns the file names including the directory path.
		/// </summary>
		public static string[] SplittTiff(string sTiffFile, string sTargetDir, int iPage)
		{
			return SplittTiffEx(sTiffFile, sTargetDir, iPage, 0);
		}

		/// <summary>
		/// As SplittTiff; a nonzero iConvertBWScan stores the pages as black and white (CCITT G4).
		/// </summary>
		public static string[] SplittTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan)
		{
			if (string.IsNullOrEmpty(sTargetDir))
				sTargetDir = Path.GetDirectoryName(sTiffFile);

			List<string> pages = new List<string>();
			Imaging img = new Imaging();
			if (!img.BitmapOpen(sTiffFile, true, ColorType.Undefined))
				throw new IOException("Not a TIFF file: " + sTiffFile);
			for (int i = 1; i <= img.BitmapPageCount; i++)
			{
				if ((iPage > 0 && i != iPage) || !img.BitmapPageLock(i - 1))
					continue;
				string sPageFile = Path.Combine(sTargetDir, Path.GetFileName(sTiffFile) + "." + i);
				if (iConvertBWScan != 0)
					using (System.Drawing.Bitmap page = img.BitmapGetPage(true))
						new Imaging().SaveWindowsBitmap(page, sPageFile, ColorType.BlackAndWhite, false);
				else
					img.BitmapSavePage(sPageFile, true);
				pages.Add(sPageFile);
			}
			img.BitmapClose();
			return pages.ToArray();
		}

		/// <summary>
		/// The colour type of a page file: PDF, BlackWhiteG4 (a 1 bit TIFF), Color (a JPEG
		/// compressed TIFF), FullColor (another TIFF); Undefined when it is neither PDF nor TIFF.
		/// </summary>
		public static ColorType GetColorType(string sFile)
		{
			byte[] abStart = new byte[4];
			using (FileStream fs = File.OpenRead(sFile))
				fs.Read(abStart, 0, 4);
			if (Encoding.ASCII.GetString(abStart) == "%PDF")
				return ColorType.PDF;
			Imaging img = new Imaging();
			if (abStart[0] != abStart[1] || (abStart[0] != 'I' && abStart[0] != 'M') || !img.BitmapOpen(sFile, true, ColorType.Undefined))
				return ColorType.Undefined;
			ColorType ct = ColorType.Undefined;
			if (img.BitmapPageLock(0))
				ct = img.BitmapPageGetBPP() == 1 ? ColorType.BlackWhiteG4 : (img.BitmapPageIsJpegCompressedTiff ? ColorType.Color : ColorType.FullColor);
			img.BitmapClose();
			return ct;
		}
	}
}

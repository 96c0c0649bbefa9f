using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Image transformations on TIFF files (System.Drawing; libgdiplus under Mono).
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
		/// As SplittTiff; a nonzero iConvertBWScan stores the pages as black and white (CCITT G4,
		/// through LibTiff: libgdiplus writes no G4).
		/// </summary>
		public static string[] SplittTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan)
		{
			if (string.IsNullOrEmpty(sTargetDir))
				sTargetDir = Path.GetDirectoryName(sTiffFile);

			List<string> pages = new List<string>();
			using (Image img = Image.FromFile(sTiffFile))
			{
				int iCount = img.GetFrameCount(FrameDimension.Page);
				for (int i = 1; i <= iCount; i++)
				{
					if (iPage > 0 && i != iPage)
						continue;
					img.SelectActiveFrame(FrameDimension.Page, i - 1);
					string sPageFile = Path.Combine(sTargetDir, Path.GetFileName(sTiffFile) + "." + i);
					if (iConvertBWScan != 0)
					{
						SaveBlackWhite(img, sPageFile);
					}
					else
					{
						// The page is copied first: saving the image itself would store the first page.
						using (Bitmap page = new Bitmap(img))
						{
							if (img.HorizontalResolution > 0 && img.VerticalResolution > 0)
								page.SetResolution(img.HorizontalResolution, img.VerticalResolution);
							page.Save(sPageFile, ImageFormat.Tiff);
						}
					}
					pages.Add(sPageFile);
				}
			}
			return pages.ToArray();
		}

		/// <summary>
		/// Stores the current page as a 1 bit CCITT G4 TIFF: pixels brighter than half are white.
		/// </summary>
		private static void SaveBlackWhite(Image img, string sFile)
		{
			using (Bitmap src = new Bitmap(img))
			using (Tiff tiff = Tiff.Open(sFile, "w"))
			{
				tiff.SetField(TiffTag.IMAGEWIDTH, src.Width);
				tiff.SetField(TiffTag.IMAGELENGTH, src.Height);
				tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
				tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
				tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
				tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
				tiff.SetField(TiffTag.ROWSPERSTRIP, src.Height);
				tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
				tiff.SetField(TiffTag.XRESOLUTION, img.HorizontalResolution);
				tiff.SetField(TiffTag.YRESOLUTION, img.VerticalResolution);
				byte[] abRow = new byte[(src.Width + 7) / 8];
				for (int y = 0; y < src.Height; y++)
				{
					Array.Clear(abRow, 0, abRow.Length);
					for (int x = 0; x < src.Width; x++)
					{
						if (src.GetPixel(x, y).GetBrightness() > 0.5f)
							abRow[x >> 3] |= (byte)(0x80 >> (x & 7));
					}
					tiff.WriteScanline(abRow, y);
				}
			}
		}
	}
}

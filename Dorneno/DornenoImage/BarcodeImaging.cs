using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZXing;
using ZXing.Common;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Reads barcodes on page images (ZXing.Net). The settings are set before each read.
	/// </summary>
	public static class BarcodeImaging
	{
		[Flags]
		public enum BarcodeType
		{
			Code39 = 1,
			QRCode = 2,
			All1DBarcodes = 4
		}

		/// <summary>How the images of a PDF page are read.</summary>
		public enum PdfReadingType
		{
			/// <summary>Every image on the page.</summary>
			AllImages,
			/// <summary>Only the first image (a scanned page has one).</summary>
			FirstImage
		}

		/// <summary>The kinds of barcode that are looked for.</summary>
		public static BarcodeType FullScanBarcodeTypes { get; set; }

		/// <summary>A quick read: the first barcode found is the only one read.</summary>
		public static bool QuickScan { get; set; }

		/// <summary>Single dark pixels (scanner specks) are taken out before reading.</summary>
		public static bool ImageDespeckle { get; set; }

		/// <summary>Reading in zones of the page: not configured here, the whole page is read.</summary>
		public static bool UseBarcodeZones { get; set; }

		public static PdfReadingType? PDFReadingType { get; set; }

		/// <summary>
		/// Adds the barcodes on the first page of an image file (TIFF, BMP, ...) or a PDF to
		/// alFound.
		/// </summary>
		public static void ScanFirstPage(ref ArrayList alFound, string sFile)
		{
			byte[] abStart = new byte[4];
			using (FileStream fs = File.OpenRead(sFile))
				fs.Read(abStart, 0, 4);
			if (Encoding.ASCII.GetString(abStart) == "%PDF")
			{
				Image[] aImages;
				StringBuilder sbText;
				bool bColorImage;
				if (!DornenoPDFGetContent.GetPdfPageContent(sFile, 1, PdfContentType.Images, out aImages, out sbText, out bColorImage))
					return;
				for (int i = 0; i < aImages.Length; i++)
				{
					if (i == 0 || PDFReadingType != PdfReadingType.FirstImage)
					{
						if (aImages[i] == null && i == 0)
						{
							MemoryStream stream = DornenoPDFFile.ConvertUnsupportedPageImage(sFile, bColorImage);
							aImages[i] = stream != null ? Image.FromStream(stream) : null;
						}
						if (aImages[i] != null)
							using (Bitmap bmp = new Bitmap(aImages[i]))
								FullScanPage(ref alFound, bmp, 20);
					}
					if (aImages[i] != null)
						aImages[i].Dispose();
				}
			}
			else if (abStart[0] == abStart[1] && (abStart[0] == 'I' || abStart[0] == 'M'))
			{
				// A TIFF: through LibTiff, which reads every bit depth and compression.
				Imaging img = new Imaging();
				if (img.BitmapOpen(sFile, true, ColorType.Undefined))
				{
					if (img.BitmapPageLock(0))
						using (Bitmap bmp = img.BitmapGetPage(true))
							FullScanPage(ref alFound, bmp, 20);
					img.BitmapClose();
				}
			}
			else
				using (Bitmap bmp = new Bitmap(sFile))
					FullScanPage(ref alFound, bmp, 20);
		}

		/// <summary>Adds the barcodes on a page image to alFound (each text once), at most iMaxBarcodes.</summary>
		public static void FullScanPage(ref ArrayList alFound, Bitmap bmp, int iMaxBarcodes)
		{
			int iWidth = bmp.Width;
			int iHeight = bmp.Height;
			byte[] abLuminance = new byte[iWidth * iHeight];
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			int[] aiRow = new int[iWidth];
			for (int y = 0; y < iHeight; y++)
			{
				Marshal.Copy(data.Scan0 + y * data.Stride, aiRow, 0, iWidth);
				for (int x = 0; x < iWidth; x++)
					abLuminance[y * iWidth + x] = Imaging.IsDark(aiRow[x]) ? (byte)0 : (byte)255;
			}
			bmp.UnlockBits(data);
			if (ImageDespeckle)
				Despeckle(abLuminance, iWidth, iHeight);

			List<BarcodeFormat> formats = new List<BarcodeFormat>();
			if ((FullScanBarcodeTypes & BarcodeType.All1DBarcodes) != 0)
				formats.Add(BarcodeFormat.All_1D);
			else if ((FullScanBarcodeTypes & BarcodeType.Code39) != 0)
				formats.Add(BarcodeFormat.CODE_39);
			if ((FullScanBarcodeTypes & BarcodeType.QRCode) != 0)
				formats.Add(BarcodeFormat.QR_CODE);

			BarcodeReaderGeneric reader = new BarcodeReaderGeneric();
			reader.Options = new DecodingOptions { PossibleFormats = formats, TryHarder = true };
			LuminanceSource source = new RGBLuminanceSource(abLuminance, iWidth, iHeight, RGBLuminanceSource.BitmapFormat.Gray8);
			Result[] results = QuickScan ? new[] { reader.Decode(source) } : reader.DecodeMultiple(source);
			if (results == null)
				return;
			foreach (Result result in results)
				if (result != null && alFound.Count < iMaxBarcodes && !alFound.Contains(result.Text))
					alFound.Add(result.Text);
		}

		/// <summary>Turns dark pixels without a dark neighbour white.</summary>
		private static void Despeckle(byte[] abLuminance, int iWidth, int iHeight)
		{
			byte[] abSource = (byte[])abLuminance.Clone();
			for (int y = 0; y < iHeight; y++)
				for (int x = 0; x < iWidth; x++)
				{
					if (abSource[y * iWidth + x] >= 128)
						continue;
					bool bNeighbour = false;
					for (int dy = -1; dy <= 1 && !bNeighbour; dy++)
						for (int dx = -1; dx <= 1 && !bNeighbour; dx++)
						{
							int nx = x + dx, ny = y + dy;
							bNeighbour = (dx != 0 || dy != 0) && nx >= 0 && ny >= 0 && nx < iWidth && ny < iHeight && abSource[ny * iWidth + nx] < 128;
						}
					if (!bNeighbour)
						abLuminance[y * iWidth + x] = 255;
				}
		}
	}
}

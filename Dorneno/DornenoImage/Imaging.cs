using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Page images: a (multi-page) TIFF opened with BitMiracle.LibTiff, which keeps the bit depth
	/// (System.Drawing under Mono reads 1 bit pages as 24 bit), or a Bitmap. One page at a time is
	/// locked: its pixels are held as ARGB, measured (complexity, empty page), rotated, handed out
	/// as a Bitmap or written as a TIFF page (1 bit pages CCITT G4).
	/// </summary>
	public class Imaging
	{
		private Tiff m_tiff;
		private int[] m_aiPixels;			// ARGB, top row first
		private int m_iWidth;
		private int m_iHeight;
		private int m_iBpp;
		private float m_fDpiX = 300;
		private float m_fDpiY = 300;
		private bool m_bJpeg;
		private bool m_bGray;
		private int m_iComplexity = -1;

		/// <summary>A 1 bit page with this complexity or less is empty; 0: none is.</summary>
		public int MaxEmptyPageComplexity { get; set; }

		/// <summary>A grey or colour page with this complexity or less is empty; 0: none is.</summary>
		public int MaxEmptyPageComplexityColor { get; set; }

		/// <summary>The pages of the open TIFF.</summary>
		public int BitmapPageCount { get { return m_tiff != null ? m_tiff.NumberOfDirectories() : (m_aiPixels != null ? 1 : 0); } }

		/// <summary>
		/// Opens a (multi-page) TIFF for reading. The colour type the caller knows of the file is
		/// not needed: each page tells its own.
		/// </summary>
		public bool BitmapOpen(string sFile, bool bReadOnly, ColorType ct)
		{
			BitmapClose();
			m_tiff = Tiff.Open(sFile, "r");
			return m_tiff != null;
		}

		/// <summary>Opens a Bitmap as the locked page.</summary>
		public bool BitmapOpen(Bitmap bmp)
		{
			BitmapClose();
			m_iComplexity = -1;
			if (bmp == null)
				return false;
			m_iWidth = bmp.Width;
			m_iHeight = bmp.Height;
			m_iBpp = Image.GetPixelFormatSize(bmp.PixelFormat);
			m_fDpiX = bmp.HorizontalResolution;
			m_fDpiY = bmp.VerticalResolution;
			m_aiPixels = new int[m_iWidth * m_iHeight];
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, m_iWidth, m_iHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			for (int y = 0; y < m_iHeight; y++)
				Marshal.Copy(data.Scan0 + y * data.Stride, m_aiPixels, y * m_iWidth, m_iWidth);
			bmp.UnlockBits(data);
			return true;
		}

		public void BitmapClose()
		{
			BitmapPageUnlock();
			if (m_tiff != null)
				m_tiff.Dispose();
			m_tiff = null;
		}

		/// <summary>Locks page iPage (0 based) of the open TIFF; false past the last page.</summary>
		public bool BitmapPageLock(int iPage)
		{
			BitmapPageUnlock();
			m_iComplexity = -1;
			if (m_tiff == null || iPage < 0 || iPage >= m_tiff.NumberOfDirectories() || !m_tiff.SetDirectory((short)iPage))
				return false;
			m_iWidth = m_tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
			m_iHeight = m_tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
			FieldValue[] bps = m_tiff.GetField(TiffTag.BITSPERSAMPLE);
			FieldValue[] spp = m_tiff.GetField(TiffTag.SAMPLESPERPIXEL);
			m_iBpp = (bps != null ? bps[0].ToInt() : 1) * (spp != null ? spp[0].ToInt() : 1);
			FieldValue[] xres = m_tiff.GetField(TiffTag.XRESOLUTION);
			FieldValue[] yres = m_tiff.GetField(TiffTag.YRESOLUTION);
			m_fDpiX = xres != null ? xres[0].ToFloat() : 300;
			m_fDpiY = yres != null ? yres[0].ToFloat() : m_fDpiX;
			FieldValue[] compression = m_tiff.GetField(TiffTag.COMPRESSION);
			Compression c = compression != null ? (Compression)compression[0].ToInt() : Compression.NONE;
			m_bJpeg = c == Compression.JPEG || c == Compression.OJPEG;
			FieldValue[] photometric = m_tiff.GetField(TiffTag.PHOTOMETRIC);
			m_bGray = m_iBpp == 8 && photometric != null && (Photometric)photometric[0].ToInt() <= Photometric.MINISBLACK;

			int[] aiRaster = new int[m_iWidth * m_iHeight];
			if (!m_tiff.ReadRGBAImageOriented(m_iWidth, m_iHeight, aiRaster, Orientation.TOPLEFT))
				return false;
			// LibTiff gives ABGR; the page is held as ARGB, as a 32 bit Bitmap has it.
			for (int i = 0; i < aiRaster.Length; i++)
			{
				int p = aiRaster[i];
				aiRaster[i] = (int)(((uint)Tiff.GetA(p) << 24) | ((uint)Tiff.GetR(p) << 16) | ((uint)Tiff.GetG(p) << 8) | (uint)Tiff.GetB(p));
			}
			m_aiPixels = aiRaster;
			return true;
		}

		/// <summary>Lets the locked page go; its complexity stays readable until the next page is held.</summary>
		public void BitmapPageUnlock()
		{
			m_aiPixels = null;
		}

		/// <summary>Bits per pixel of the locked page (1, 8, 24, ...).</summary>
		public int BitmapPageGetBPP()
		{
			return m_iBpp;
		}

		public bool BitmapPageIsJpegCompressedTiff
		{
			get { return m_aiPixels != null && m_bJpeg; }
		}

		/// <summary>
		/// How much the locked page holds: the changes between dark and light pixels along the
		/// rows, per 10000 pixels. A blank page gives 0, scanner specks a little, text much more.
		/// </summary>
		public int BitmapComplexity
		{
			get
			{
				if (m_iComplexity < 0 && m_aiPixels != null && m_aiPixels.Length > 0)
				{
					long lChanges = 0;
					for (int y = 0; y < m_iHeight; y++)
					{
						bool bDark = false;
						for (int x = 0; x < m_iWidth; x++)
						{
							bool b = IsDark(m_aiPixels[y * m_iWidth + x]);
							if (b != bDark)
								lChanges++;
							bDark = b;
						}
					}
					m_iComplexity = (int)(lChanges * 10000 / m_aiPixels.Length);
				}
				return Math.Max(m_iComplexity, 0);
			}
		}

		/// <summary>The locked page is empty: its complexity is at most the maximum for its bit depth.</summary>
		public bool BitmapIsEmptyPage
		{
			get
			{
				int iMax = m_iBpp <= 1 ? MaxEmptyPageComplexity : MaxEmptyPageComplexityColor;
				return m_aiPixels != null && iMax > 0 && BitmapComplexity <= iMax;
			}
		}

		/// <summary>Rotates the locked page clockwise by a multiple of 90 degrees (negative: counter clockwise).</summary>
		public bool BitmapPageRotate(int iDegrees)
		{
			iDegrees = ((iDegrees % 360) + 360) % 360;
			if (m_aiPixels == null || iDegrees % 90 != 0)
				return false;
			for (; iDegrees > 0; iDegrees -= 90)
			{
				int[] aiRotated = new int[m_aiPixels.Length];
				for (int y = 0; y < m_iHeight; y++)
					for (int x = 0; x < m_iWidth; x++)
						aiRotated[x * m_iHeight + (m_iHeight - 1 - y)] = m_aiPixels[y * m_iWidth + x];
				m_aiPixels = aiRotated;
				int iWidth = m_iWidth;
				m_iWidth = m_iHeight;
				m_iHeight = iWidth;
				float fDpi = m_fDpiX;
				m_fDpiX = m_fDpiY;
				m_fDpiY = fDpi;
			}
			return true;
		}

		/// <summary>
		/// The locked page as a new Bitmap: a 1 bit page stays 1 bit, unless bAsColor; other pages
		/// are 32 bit. Null when no page is locked.
		/// </summary>
		public Bitmap BitmapGetPage(bool bAsColor)
		{
			if (m_aiPixels == null)
				return null;
			Bitmap bmp;
			if (m_iBpp <= 1 && !bAsColor)
			{
				// Palette of a new 1 bit Bitmap: 0 black, 1 white.
				bmp = new Bitmap(m_iWidth, m_iHeight, PixelFormat.Format1bppIndexed);
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, m_iWidth, m_iHeight), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
				byte[] abRow = new byte[data.Stride];
				for (int y = 0; y < m_iHeight; y++)
				{
					PackRow(m_aiPixels, y * m_iWidth, m_iWidth, abRow, false);
					Marshal.Copy(abRow, 0, data.Scan0 + y * data.Stride, abRow.Length);
				}
				bmp.UnlockBits(data);
			}
			else
			{
				bmp = new Bitmap(m_iWidth, m_iHeight, PixelFormat.Format32bppArgb);
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, m_iWidth, m_iHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
				for (int y = 0; y < m_iHeight; y++)
					Marshal.Copy(m_aiPixels, y * m_iWidth, data.Scan0 + y * data.Stride, m_iWidth);
				bmp.UnlockBits(data);
			}
			bmp.SetResolution(m_fDpiX, m_fDpiY);
			return bmp;
		}

		/// <summary>
		/// Writes the locked page as a one page TIFF: 1 bit pages CCITT G4, grey pages 8 bit grey,
		/// others RGB; LZW, or JPEG when bKeepCompression and the page was JPEG compressed. Returns what was written;
		/// Invalid on failure.
		/// </summary>
		public ColorType BitmapSavePage(string sFile, bool bKeepCompression)
		{
			if (m_aiPixels == null)
				return ColorType.Invalid;
			ColorType ct = m_iBpp <= 1 ? ColorType.BlackWhiteG4 : (bKeepCompression && m_bJpeg ? ColorType.Color : ColorType.FullColor);
			return WriteTiff(sFile, m_aiPixels, m_iWidth, m_iHeight, m_fDpiX, m_fDpiY, ct, m_bGray) ? ct : ColorType.Invalid;
		}

		/// <summary>
		/// Writes a Bitmap as a one page TIFF: BlackAndWhite 1 bit CCITT G4 (pixels darker than
		/// half are black); others 8 bit grey when every pixel is grey, else RGB: Color or a JPEG
		/// compressed source JPEG, others LZW.
		/// </summary>
		public bool SaveWindowsBitmap(Bitmap bmp, string sFile, ColorType ct, bool bJpegCompressedTiff)
		{
			if (bmp == null || !BitmapOpen(bmp))
				return false;
			if (ct != ColorType.BlackAndWhite)
				ct = (ct == ColorType.Color || bJpegCompressedTiff) ? ColorType.Color : ColorType.FullColor;
			bool bGray = Array.TrueForAll(m_aiPixels, p => ((p >> 16) & 0xFF) == (p & 0xFF) && ((p >> 8) & 0xFF) == (p & 0xFF));
			bool bResult = WriteTiff(sFile, m_aiPixels, m_iWidth, m_iHeight, m_fDpiX, m_fDpiY, ct, bGray);
			BitmapClose();
			return bResult;
		}

		private static bool WriteTiff(string sFile, int[] aiPixels, int iWidth, int iHeight, float fDpiX, float fDpiY, ColorType ct, bool bGray)
		{
			using (Tiff tiff = Tiff.Open(sFile, "w"))
			{
				if (tiff == null)
					return false;
				bool bBlackWhite = ct == ColorType.BlackWhiteG4;
				tiff.SetField(TiffTag.IMAGEWIDTH, iWidth);
				tiff.SetField(TiffTag.IMAGELENGTH, iHeight);
				tiff.SetField(TiffTag.BITSPERSAMPLE, bBlackWhite ? 1 : 8);
				int iSamples = (bBlackWhite || bGray) ? 1 : 3;
				tiff.SetField(TiffTag.SAMPLESPERPIXEL, iSamples);
				tiff.SetField(TiffTag.PHOTOMETRIC, bBlackWhite ? Photometric.MINISWHITE : (bGray ? Photometric.MINISBLACK : Photometric.RGB));
				tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
				tiff.SetField(TiffTag.COMPRESSION, bBlackWhite ? Compression.CCITTFAX4 : (ct == ColorType.Color ? Compression.JPEG : Compression.LZW));
				tiff.SetField(TiffTag.ROWSPERSTRIP, bBlackWhite ? iHeight : 16);
				tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
				tiff.SetField(TiffTag.XRESOLUTION, fDpiX > 0 ? fDpiX : 300);
				tiff.SetField(TiffTag.YRESOLUTION, fDpiY > 0 ? fDpiY : 300);
				byte[] abRow = new byte[bBlackWhite ? (iWidth + 7) / 8 : iWidth * iSamples];
				for (int y = 0; y < iHeight; y++)
				{
					if (bBlackWhite)
						PackRow(aiPixels, y * iWidth, iWidth, abRow, true);
					else if (bGray)
						for (int x = 0; x < iWidth; x++)
							abRow[x] = (byte)((aiPixels[y * iWidth + x] >> 8) & 0xFF);
					else
						for (int x = 0; x < iWidth; x++)
						{
							int p = aiPixels[y * iWidth + x];
							abRow[x * 3] = (byte)(p >> 16);
							abRow[x * 3 + 1] = (byte)(p >> 8);
							abRow[x * 3 + 2] = (byte)p;
						}
					if (!tiff.WriteScanline(abRow, y))
						return false;
				}
				return tiff.WriteDirectory();
			}
		}

		/// <summary>Packs a row into bits: 1 for dark pixels when bDarkIsOne, else 1 for light ones.</summary>
		private static void PackRow(int[] aiPixels, int iStart, int iWidth, byte[] abRow, bool bDarkIsOne)
		{
			Array.Clear(abRow, 0, abRow.Length);
			for (int x = 0; x < iWidth; x++)
				if (IsDark(aiPixels[iStart + x]) == bDarkIsOne)
					abRow[x >> 3] |= (byte)(0x80 >> (x & 7));
		}

		/// <summary>A pixel darker than half (luminance below 128; transparent counts as white).</summary>
		internal static bool IsDark(int iArgb)
		{
			if (((iArgb >> 24) & 0xFF) < 128)
				return false;
			return ((iArgb >> 16) & 0xFF) * 299 + ((iArgb >> 8) & 0xFF) * 587 + (iArgb & 0xFF) * 114 < 128000;
		}

		/// <summary>Collects garbage of a generation, e.g. after a page image was let go.</summary>
		public static void GCCollect(int iGeneration, bool bForced, bool bBlocking, bool bCompacting)
		{
			GC.Collect(iGeneration, bForced ? GCCollectionMode.Forced : GCCollectionMode.Optimized, bBlocking, bCompacting);
		}

		/// <summary>The encoder of a MIME type (image/bmp, image/tiff, ...); null when there is none.</summary>
		public static ImageCodecInfo GetEncoderInfo(string sMimeType)
		{
			foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
				if (string.Compare(codec.MimeType, sMimeType, true) == 0)
					return codec;
			return null;
		}
	}
}

using System;
using System.IO;
using System.Text;

namespace Dorneno
{
	/// <summary>
	/// Reads the TIFF images stored in a scan container (.DSC). Each image is stored at its start
	/// position as a 100 character header followed by the TIFF data:
	/// "Dorneno Post tiff-file header " (30), colour type (1), book (25), sequence (6), page (4),
	/// file size (10), date (11) and time (9), padded to 100.
	/// </summary>
	public static class DornenoSecTiff
	{
		private const string HEADER = "Dorneno Post tiff-file header ";
		private const int HEADER_LENGTH = 100;

		/// <summary>
		/// Reads the header at iStartPos; null when there is none.
		/// </summary>
		private static string ReadHeader(FileStream fs, long lStartPos)
		{
			if (lStartPos < 0 || lStartPos + HEADER_LENGTH > fs.Length)
				return null;
			byte[] abHeader = new byte[HEADER_LENGTH];
			fs.Position = lStartPos;
			fs.Read(abHeader, 0, HEADER_LENGTH);
			string sHeader = Encoding.GetEncoding(1252).GetString(abHeader);
			return sHeader.StartsWith(HEADER) ? sHeader : null;
		}

		/// <summary>
		/// Writes the image at iStartPos to sTargetFile; nonzero on success.
		/// </summary>
		public static int ExtractTiff(string sDSCFilePath, int iStartPos, string sTargetFile)
		{
			using (FileStream fs = new FileStream(sDSCFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				string sHeader = ReadHeader(fs, iStartPos);
				long lSize;
				if (sHeader == null || !long.TryParse(sHeader.Substring(66, 10).Trim(), out lSize)
					|| lSize <= 0 || fs.Position + lSize > fs.Length)
					return 0;
				byte[] abTiff = new byte[lSize];
				fs.Read(abTiff, 0, abTiff.Length);
				File.WriteAllBytes(sTargetFile, abTiff);
				return 1;
			}
		}

		/// <summary>
		/// Makes the image at lStartPos, and every image after it, inaccessible by ending the
		/// container there.
		/// </summary>
		public static bool RemoveTiff(string sDSCFilePath, long lStartPos)
		{
			using (FileStream fs = new FileStream(sDSCFilePath, FileMode.Open, FileAccess.ReadWrite))
			{
				if (ReadHeader(fs, lStartPos) == null)
					return false;
				fs.SetLength(lStartPos);
				return true;
			}
		}

		/// <summary>
		/// The colour type in the header at iStartPos: 1 colour (C), 2 JPEG (J), 0 otherwise.
		/// </summary>
		public static long TiffType(string sDSCFilePath, int iStartPos)
		{
			using (FileStream fs = new FileStream(sDSCFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				string sHeader = ReadHeader(fs, iStartPos);
				switch (sHeader == null ? ' ' : char.ToUpper(sHeader[HEADER.Length]))
				{
					case 'C':
						return 1;
					case 'J':
						return 2;
					default:
						return 0;
				}
			}
		}
	}
}

using System;
using System.IO;

namespace Dorneno.DornenoSec
{
	/// <summary>
	/// Local file information that does not throw.
	/// </summary>
	public static class DornenoSecFile
	{
		/// <summary>
		/// The size of a local file in bytes; 0 when the file is missing or can't be read.
		/// </summary>
		public static long FileLength(string sPath)
		{
			try
			{
				FileInfo fi = new FileInfo(sPath);
				return fi.Exists ? fi.Length : 0;
			}
			catch
			{
				return 0;
			}
		}
	}
}

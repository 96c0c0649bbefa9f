using System;
using System.IO;

namespace Dorneno
{
	/// <summary>
	/// New, unused file names in a folder. The file is not made: callers write or move a file to
	/// the name.
	/// </summary>
	public static class DornenoTempFile
	{
		public static string GetTempFileName(string sDirectory)
		{
			return GetTempFileName(sDirectory, ".tmp");
		}

		/// <summary>A name with the extension sExtension (with its dot) in sDirectory.</summary>
		public static string GetTempFileName(string sDirectory, string sExtension)
		{
			if (string.IsNullOrEmpty(sDirectory))
				sDirectory = Path.GetTempPath();
			return Path.Combine(sDirectory, "DS" + Guid.NewGuid().ToString("N") + sExtension);
		}
	}
}

namespace System.IO
{
	/// <summary>
	/// New temp files in a given folder.
	/// </summary>
	public static class DornenoTempFile
	{
		/// <summary>A new empty file "tmp....tmp" in sFolder (made when missing); its path.</summary>
		public static string GetTempFileName(string sFolder)
		{
			return GetTempFileName(sFolder, ".tmp");
		}

		/// <summary>A new empty file in sFolder (made when missing) with the extension sExtension; its path.</summary>
		public static string GetTempFileName(string sFolder, string sExtension)
		{
			Directory.CreateDirectory(sFolder);
			if (!sExtension.StartsWith("."))
				sExtension = "." + sExtension;
			while (true)
			{
				string sPath = Path.Combine(sFolder, "tmp" + Guid.NewGuid().ToString("N").Substring(0, 12) + sExtension);
				try
				{
					new FileStream(sPath, FileMode.CreateNew, FileAccess.Write).Dispose();
					return sPath;
				}
				catch (IOException) when (File.Exists(sPath))
				{
					// Taken by another: try another name.
				}
			}
		}
	}
}

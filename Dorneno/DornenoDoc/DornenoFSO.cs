using System.IO;
using System.Text;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The file system functions of System.IO.DornenoFso under the name the DornenoDoc code uses.
	/// </summary>
	public abstract class DornenoFSO : System.IO.DornenoFso
	{
		/// <summary>
		/// Appends the TIFF file sTiffFile to the scan container sDSCFilePath (made with its
		/// folder when missing) after the header sTiffHeader (100 characters, see DornenoSecTiff);
		/// iStartPos is where the header starts, -1 when nothing was written.
		/// </summary>
		public static new void InsertTiff(string sDSCFilePath, string sTiffFile, string sTiffHeader, out int iStartPos)
		{
			iStartPos = -1;
			byte[] abTiff = File.ReadAllBytes(sTiffFile);
			byte[] abHeader = Encoding.GetEncoding(1252).GetBytes((sTiffHeader ?? string.Empty).PadRight(100).Substring(0, 100));
			string sFolder = Path.GetDirectoryName(sDSCFilePath);
			if (!string.IsNullOrEmpty(sFolder) && !Directory.Exists(sFolder))
				Directory.CreateDirectory(sFolder);
			using (FileStream fs = new FileStream(sDSCFilePath, FileMode.Append, FileAccess.Write, FileShare.Read))
			{
				long lStart = fs.Position;
				fs.Write(abHeader, 0, abHeader.Length);
				fs.Write(abTiff, 0, abTiff.Length);
				iStartPos = (int)lStart;
			}
		}

		/// <summary>
		/// True when the file can be opened for reading while others keep the share given, i.e.
		/// no other program holds it in a way that forbids that (as while it is still written).
		/// </summary>
		public static bool CanBeOpened(string sPath, FileShare fileShare)
		{
			try
			{
				using (new FileStream(sPath, FileMode.Open, FileAccess.Read, fileShare))
					return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (System.UnauthorizedAccessException)
			{
				return false;
			}
		}
	}
}

using System.IO;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The file system functions of System.IO.DornenoFso under the name the DornenoDoc code uses.
	/// </summary>
	public abstract class DornenoFSO : System.IO.DornenoFso
	{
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

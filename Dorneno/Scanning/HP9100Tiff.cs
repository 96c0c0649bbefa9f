using System.IO;

namespace Dorneno.Scanning
{
	/// <summary>
	/// Files of the HP 9100C digital sender: an .hps file of that model, and the TIFF of the
	/// same name beside it. The watchers leave them to the sender's own software.
	/// </summary>
	internal class HP9100Tiff : HPSFile
	{
		public HP9100Tiff(string sHPSFile) : base(sHPSFile)
		{
		}

		public static bool IsHP9100Hps(string sHPSFile)
		{
			return GetHPSType(sHPSFile) == HPSType.HP9100;
		}

		public static bool IsHP9100Tiff(string sTifFile)
		{
			return IsHP9100Hps(Path.ChangeExtension(sTifFile, ".hps"));
		}
	}
}

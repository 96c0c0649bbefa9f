// Stand-in for the remote file server (see Host.cs): the web methods that the project's client
// Dorneno.MireRia.DornenoFileServer.Service calls, on the files under Root. They do what the local
// branch of the same DornenoFso member does, through the project's own code where there is some.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Dorneno;
using Dorneno.DornenoImage;
using System.Web.Services;

namespace FileServer
{
	[WebService(Namespace = "http://services.example/webservices")]
	public class Service : WebService
	{
		/// <summary>The served folder. Remote paths are relative to it, with \ or / between names.</summary>
		public static string Root;

		private static string Map(string sPath)
		{
			return Path.Combine(Root, sPath.Replace('\\', '/').TrimStart('/'));
		}

		/// <summary>Names without their folder, as the client expects.</summary>
		private static string[] Names(string[] aPaths)
		{
			return aPaths.Select(Path.GetFileName).ToArray();
		}

		/// <summary>
		/// As the local DornenoFso.GetFiles, so a pattern may name sub folders ("2*\\*.tif"); the paths
		/// come back relative to the folder ("2024/p.tif").
		/// </summary>
		[WebMethod]
		public string[] Dir(string sDirectory, string sSearchPattern)
		{
			string sDir = Map(sDirectory);
			return DornenoFso.GetFiles(sDir, sSearchPattern).Select(s => s.Substring(sDir.Length).TrimStart('/')).ToArray();
		}

		[WebMethod]
		public string[] GetSubDir(string sDirectory) { return Names(Directory.GetDirectories(Map(sDirectory))); }

		[WebMethod]
		public byte[] GetFile(string sPath) { return File.ReadAllBytes(Map(sPath)); }

		[WebMethod]
		public void PutFile(string sPath, byte[] abData) { File.WriteAllBytes(Map(sPath), abData); }

		[WebMethod]
		public void MoveFile(string sSource, string sTarget, bool bOverWrite)
		{
			if (bOverWrite && File.Exists(Map(sTarget)))
				File.Delete(Map(sTarget));
			File.Move(Map(sSource), Map(sTarget));
		}

		/// <summary>True also when there was no such file.</summary>
		[WebMethod]
		public bool DeleteFile(string sPath)
		{
			File.Delete(Map(sPath));
			return true;
		}

		/// <summary>The local time of the last write as yyyyMMddHHmmss; empty when there is no such file.</summary>
		[WebMethod]
		public string GetTimeStamp(string sPath) { return File.Exists(Map(sPath)) ? File.GetLastWriteTime(Map(sPath)).ToString("yyyyMMddHHmmss") : ""; }

		[WebMethod]
		public bool FileExists(string sPath) { return File.Exists(Map(sPath)); }

		/// <summary>0 when there is no such file.</summary>
		[WebMethod]
		public long FileSize(string sPath) { return File.Exists(Map(sPath)) ? new FileInfo(Map(sPath)).Length : 0; }

		[WebMethod]
		public bool FolderExists(string sPath) { return Directory.Exists(Map(sPath)); }

		[WebMethod]
		public void CreateFolder(string sPath) { Directory.CreateDirectory(Map(sPath)); }

		[WebMethod]
		public void DeleteFolder(string sPath) { Directory.Delete(Map(sPath), true); }

		[WebMethod]
		public void CopyFile(string sSource, string sTarget, bool bOverWrite) { File.Copy(Map(sSource), Map(sTarget), bOverWrite); }

		/// <summary>The stamp is the local time of the last write as yyyyMMddHHmmss, as GetTimeStamp gives it.</summary>
		[WebMethod]
		public void SetTimeStamp(string sPath, string sTimeStamp)
		{
			File.SetLastWriteTime(Map(sPath), DateTime.ParseExact(sTimeStamp, "yyyyMMddHHmmss", CultureInfo.InvariantCulture));
		}

		/// <summary>A new empty file in the root, as Path.GetTempFileName makes one; its name.</summary>
		[WebMethod]
		public string GetServerTempFileName()
		{
			string sName = "tmp" + Guid.NewGuid().ToString("N") + ".tmp";
			File.Create(Map(sName)).Dispose();
			return sName;
		}

		[WebMethod]
		public void MoveDirectory(string sSource, string sTarget) { Directory.Move(Map(sSource), Map(sTarget)); }

		/// <summary>The pages, beside the TIFF, as paths relative to the root.</summary>
		[WebMethod]
		public string[] SplitTiff(string sTiffFile, string sTargetDir, int iPage)
		{
			return Names(ImageTransform.SplittTiff(Map(sTiffFile), Map(sTargetDir), iPage)).Select(s => Path.Combine(sTargetDir, s)).ToArray();
		}

		[WebMethod]
		public string[] SplitTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan)
		{
			return Names(ImageTransform.SplittTiffEx(Map(sTiffFile), Map(sTargetDir), iPage, iConvertBWScan)).Select(s => Path.Combine(sTargetDir, s)).ToArray();
		}

		[WebMethod]
		public bool RemoveTiff(string sDSCFilePath, long lStartPos) { return DornenoSecTiff.RemoveTiff(Map(sDSCFilePath), lStartPos); }

		/// <summary>The colour letter of the image's header: C colour, J JPEG, N another.</summary>
		[WebMethod]
		public string TiffColor(string sDSCFilePath, int iStartPos) { return "NCJ"[(int)DornenoSecTiff.TiffType(Map(sDSCFilePath), iStartPos)].ToString(); }

		/// <summary>By the rule of the local DornenoFso.GetEmailFiles; null as there after a failure.</summary>
		[WebMethod]
		public string[] GetEmailFiles(string sDirectory, string sSearchPattern, DateTime dtSendDate)
		{
			string[] aFiles = DornenoFso.GetEmailFiles(Map(sDirectory), sSearchPattern, dtSendDate);
			return aFiles == null ? null : Names(aFiles);
		}

		/// <summary>The files of the folder and of all folders under it.</summary>
		[WebMethod]
		public int CountFiles(string sDirectory) { return Directory.GetFiles(Map(sDirectory), "*", SearchOption.AllDirectories).Length; }
	}
}

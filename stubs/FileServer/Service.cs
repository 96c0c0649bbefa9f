// Stand-in for the remote file server (see Host.cs): the web methods that the project's client
// Dorneno.MireRia.DornenoFileServer.Service calls, on the files under Root.
using System.IO;
using System.Linq;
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

		[WebMethod]
		public string[] Dir(string sDirectory, string sSearchPattern) { return Names(Directory.GetFiles(Map(sDirectory), sSearchPattern)); }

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
	}
}

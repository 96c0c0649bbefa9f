using System;
using System.Diagnostics;
using System.IO;
using Dorneno.MireRia.DornenoFileServer;

namespace Dorneno
{
	/// <summary>
	/// Client of the remote file server that DornenoFso uses for SOAP\\ paths after
	/// DornenoFso.Activate: the web service at the path of the MireRia_DornenoFileServer_Service
	/// setting on ServerName (host[:port]; https when SecureWebSite), with UnlockCode as the header
	/// token. Paths are relative to the server's root. A server that does not answer fails the call
	/// after TIMEOUT.
	/// </summary>
	public class DornenoFileSystemOnServer
	{
		private const int TIMEOUT = 10000;
		private const string PREFIX = @"SOAP\\";

		private Service m_Service;

		public bool SecureWebSite { get; set; }
		public string ServerName { get; set; }
		public string UnlockCode { get; set; }

		/// <summary>
		/// The web service client, made at the first call.
		/// </summary>
		private Service Proxy
		{
			get
			{
				if (m_Service == null)
				{
					m_Service = new Service();
					m_Service.Url = (SecureWebSite ? "https://" : "http://") + ServerName + new Uri(m_Service.Url).AbsolutePath;
					m_Service.Timeout = TIMEOUT;
					m_Service.HeaderValue = new Header { Token = UnlockCode };
				}
				return m_Service;
			}
		}

		public void TearDown()
		{
			if (m_Service != null)
				m_Service.Dispose();
			m_Service = null;
		}

		public string[] Dir(string sDirectory, string sSearchPattern) { return Proxy.Dir(sDirectory, sSearchPattern); }
		public string[] GetSubDir(string sDirectory) { return Proxy.GetSubDir(sDirectory); }
		public void GetFile(string sRemoteFile, string sLocalFile) { File.WriteAllBytes(sLocalFile, Proxy.GetFile(sRemoteFile)); }
		public void PutFile(string sLocalFile, string sRemoteFile) { Proxy.PutFile(sRemoteFile, File.ReadAllBytes(sLocalFile)); }
		public void MoveFile(string sSource, string sTarget, bool bOverWrite) { Proxy.MoveFile(sSource, sTarget, bOverWrite); }
		public string GetTimeStamp(string sPath) { return Proxy.GetTimeStamp(sPath); }
		public bool FileExists(string sPath) { return Proxy.FileExists(sPath); }
		public long FileSize(string sPath) { return Proxy.FileSize(sPath); }
		public bool FolderExists(string sPath) { return Proxy.FolderExists(sPath); }
		public void CreateFolder(string sPath) { Proxy.CreateFolder(sPath); }
		public void DeleteFolder(string sPath) { Proxy.DeleteFolder(sPath); }

		/// <summary>
		/// False when the file could not be deleted, as for a local file; also when the server fails.
		/// </summary>
		public bool DeleteFile(string sPath)
		{
			try
			{
				return Proxy.DeleteFile(sPath);
			}
			catch (Exception exErr)
			{
				Trace.Write(exErr);
				return false;
			}
		}

		/// <summary>
		/// Reads the value from a local copy, by the rules of DornenoFso's INI functions; a missing
		/// file gives "".
		/// </summary>
		public string ReadIniFile(string sIniPath, string sSection, string sKeyName)
		{
			string sTemp = Path.GetTempFileName();
			try
			{
				if (FileExists(sIniPath))
					GetFile(sIniPath, sTemp);
				return DornenoFso.ReadIniFile(sTemp, sSection, sKeyName);
			}
			finally
			{
				File.Delete(sTemp);
			}
		}

		/// <summary>
		/// Writes the value into a local copy and puts it back; a missing file is made.
		/// </summary>
		public void WriteIniFile(string sIniPath, string sSection, string sKeyName, string sValue)
		{
			string sTemp = Path.GetTempFileName();
			try
			{
				if (FileExists(sIniPath))
					GetFile(sIniPath, sTemp);
				DornenoFso.WriteIniFile(sTemp, sSection, sKeyName, sValue);
				PutFile(sTemp, sIniPath);
			}
			finally
			{
				File.Delete(sTemp);
			}
		}

		public void CopyFile(string sSource, string sTarget, bool bOverWrite) { Proxy.CopyFile(sSource, sTarget, bOverWrite); }
		public void SetTimeStamp(string sPath, string sTimeStamp) { Proxy.SetTimeStamp(sPath, sTimeStamp); }
		public string GetServerTempFileName() { return Proxy.GetServerTempFileName(); }
		public void MoveDirectory(string sSource, string sTarget) { Proxy.MoveDirectory(sSource, sTarget); }
		public string[] SplitTiff(string sTiffFile, string sTargetDir, int iPage) { return Remote(Proxy.SplitTiff(sTiffFile, sTargetDir, iPage)); }
		public string[] SplitTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan) { return Remote(Proxy.SplitTiffEx(sTiffFile, sTargetDir, iPage, iConvertBWScan)); }
		public bool RemoveTiff(string sDSCFilePath, long lStartPos) { return Proxy.RemoveTiff(sDSCFilePath, lStartPos); }
		public string TiffColor(string sDSCFilePath, int iStartPos) { return Proxy.TiffColor(sDSCFilePath, iStartPos); }
		public string[] GetEmailFiles(string sDirectory, string sSearchPattern, DateTime dtSendDate) { return Proxy.GetEmailFiles(sDirectory, sSearchPattern, dtSendDate); }
		public int CountFiles(string sDirectory) { return Proxy.CountFiles(sDirectory); }

		/// <summary>
		/// DornenoFso hands the pages of SplitTiff on as they come: they get the prefix here, so
		/// that they are remote paths as the local pages are local ones.
		/// </summary>
		private static string[] Remote(string[] aPaths)
		{
			return aPaths == null ? null : Array.ConvertAll(aPaths, s => PREFIX + s);
		}
	}
}

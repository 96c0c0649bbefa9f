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
	/// after TIMEOUT. The calls for TIFF and DSC files, e-mail files, counting, temp names, copying on
	/// the server, setting a time stamp and moving a folder are not served: they throw
	/// NotSupportedException.
	/// </summary>
	public class DornenoFileSystemOnServer
	{
		private const int TIMEOUT = 10000;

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

		private static Exception NotServed()
		{
			return new NotSupportedException("The remote file server client does not serve this call.");
		}

		public void CopyFile(string sSource, string sTarget, bool bOverWrite) { throw NotServed(); }
		public void SetTimeStamp(string sPath, string sTimeStamp) { throw NotServed(); }
		public string GetServerTempFileName() { throw NotServed(); }
		public void MoveDirectory(string sSource, string sTarget) { throw NotServed(); }
		public string[] SplitTiff(string sTiffFile, string sTargetDir, int iPage) { throw NotServed(); }
		public string[] SplitTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan) { throw NotServed(); }
		public bool RemoveTiff(string sDSCFilePath, long lStartPos) { throw NotServed(); }
		public string TiffColor(string sDSCFilePath, int iStartPos) { throw NotServed(); }
		public string[] GetEmailFiles(string sDirectory, string sSearchPattern, DateTime dtSendDate) { throw NotServed(); }
		public int CountFiles(string sDirectory) { throw NotServed(); }
	}
}

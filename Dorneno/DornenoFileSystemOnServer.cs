using System;

namespace Dorneno
{
	/// <summary>
	/// Client of the remote file server that DornenoFso uses for SOAP\\ paths after
	/// DornenoFso.Activate. The web service calls are not written yet: each one throws
	/// NotSupportedException (the remote file-server job has its own issue).
	/// </summary>
	public class DornenoFileSystemOnServer
	{
		public bool SecureWebSite { get; set; }
		public string ServerName { get; set; }
		public string UnlockCode { get; set; }

		private static Exception NotConnected()
		{
			return new NotSupportedException("The remote file server client is not available.");
		}

		public void TearDown() { }
		public string[] Dir(string sDirectory, string sSearchPattern) { throw NotConnected(); }
		public string[] GetSubDir(string sDirectory) { throw NotConnected(); }
		public void CopyFile(string sSource, string sTarget, bool bOverWrite) { throw NotConnected(); }
		public void GetFile(string sRemoteFile, string sLocalFile) { throw NotConnected(); }
		public void PutFile(string sLocalFile, string sRemoteFile) { throw NotConnected(); }
		public void MoveFile(string sSource, string sTarget, bool bOverWrite) { throw NotConnected(); }
		public bool DeleteFile(string sPath) { throw NotConnected(); }
		public string GetTimeStamp(string sPath) { throw NotConnected(); }
		public void SetTimeStamp(string sPath, string sTimeStamp) { throw NotConnected(); }
		public string GetServerTempFileName() { throw NotConnected(); }
		public bool FileExists(string sPath) { throw NotConnected(); }
		public long FileSize(string sPath) { throw NotConnected(); }
		public bool FolderExists(string sPath) { throw NotConnected(); }
		public void CreateFolder(string sPath) { throw NotConnected(); }
		public void MoveDirectory(string sSource, string sTarget) { throw NotConnected(); }
		public void DeleteFolder(string sPath) { throw NotConnected(); }
		public string[] SplitTiff(string sTiffFile, string sTargetDir, int iPage) { throw NotConnected(); }
		public string[] SplitTiffEx(string sTiffFile, string sTargetDir, int iPage, int iConvertBWScan) { throw NotConnected(); }
		public bool RemoveTiff(string sDSCFilePath, long lStartPos) { throw NotConnected(); }
		public string TiffColor(string sDSCFilePath, int iStartPos) { throw NotConnected(); }
		public string[] GetEmailFiles(string sDirectory, string sSearchPattern, DateTime dtSendDate) { throw NotConnected(); }
		public int CountFiles(string sDirectory) { throw NotConnected(); }
		public string ReadIniFile(string sIniPath, string sSection, string sKeyName) { throw NotConnected(); }
		public void WriteIniFile(string sIniPath, string sSection, string sKeyName, string sValue) { throw NotConnected(); }
	}
}

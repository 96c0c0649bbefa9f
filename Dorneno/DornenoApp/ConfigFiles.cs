using System;
using System.IO;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;
using Dorneno.DornenoImage;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings of files (blob items), scans and their PDFs.
	/// </summary>
	public partial class Config
	{
		/// <summary>The folder of the scan containers (.DSC) and their PDFs (default: Scans under DocRoot).</summary>
		public string ScanRoot { get { return Get("SCANROOT", DornenoGlobal.AssemblePath(DocRoot, "Scans")); } }
		/// <summary>The folder of the templates (default: Templates under DocRoot).</summary>
		public string DotRoot { get { return Get("DOTROOT", DornenoGlobal.AssemblePath(DocRoot, "Templates")); } }
		/// <summary>The folder of the scanners' output, %USER% for the user name; its pages may have a .DSI file.</summary>
		public string ScanSource { get { return Get("SCANSOURCE"); } }
		/// <summary>The folder under DotRoot of each user's mail merge files.</summary>
		public string MergeDirName { get { return Get("MERGEDIRNAME", "Merge"); } }
		/// <summary>The language of users who have none (default: LANGUAGE).</summary>
		public string DefaultLanguage { get { return Get("DEFAULTLANGUAGE", Language); } }

		/// <summary>Files are removed from disk when their items are deleted (otherwise they stay).</summary>
		public bool DeleteFiles { get { return GetBool("DELETEFILES", true); } }
		/// <summary>Extensions that may not be stored, separated by ';' or ',' (".exe;.bat").</summary>
		public string DisallowedFileExtensions { get { return Get("DISALLOWEDFILEEXTENSIONS"); } }
		/// <summary>How a PDF of a file is named: the file's extension stays, joined by this to ".pdf".</summary>
		public string OriginalExtensionSeparator { get { return Get("ORIGINALEXTENSIONSEPARATOR", "."); } }
		/// <summary>ITEM columns that receive the size, the hash and the hash algorithm of a stored file (none when empty).</summary>
		public string FileSizeField { get { return Get("FILESIZEFIELD"); } }
		public string FileHashField { get { return Get("FILEHASHFIELD"); } }
		public string FileHashAlgorithmField { get { return Get("FILEHASHALGORITHMFIELD"); } }
		public string FileHashAlgorithm { get { return Get("FILEHASHALGORITHM", "SHA256"); } }
		/// <summary>The text of stored files goes into the item's memo at once (full-text search).</summary>
		public bool FullTextDirectUpdate { get { return GetBool("FULLTEXTDIRECTUPDATE"); } }
		/// <summary>Stored and removed bytes are counted per day (DAILY_USAGE).</summary>
		public bool MeasureDiskUsage { get { return GetBool("MEASUREDISKUSAGE"); } }
		/// <summary>Hours after which a file lock runs out (0: never).</summary>
		public int MaxFileLockTime { get { return GetInt("MAXFILELOCKTIME", 0); } }
		/// <summary>The field of a merged document that holds its merge status.</summary>
		public string ConnectMergeStatusField { get { return Get("CONNECTMERGESTATUSFIELD"); } }

		/// <summary>Files on a network share (\\server\...) are viewed from a local copy, up to this size.</summary>
		public bool FileViewerUseLocalCopyOfNetworkFile { get { return GetBool("FILEVIEWERUSELOCALCOPYOFNETWORKFILE"); } }
		public int FileViewerMaxFileSizeForLocalCopyKB { get { return GetInt("FILEVIEWERMAXFILESIZEFORLOCALCOPYKB", 10240); } }

		/// <summary>The PDF of a scan gets the scan header and footer and the QR code.</summary>
		public bool SetPdfInfo { get { return GetBool("SETPDFINFO", true); } }
		/// <summary>The text (with macros) at the top and bottom of the pages of a scan's PDF.</summary>
		public string ScanHeader { get { return Get("SCANHEADER"); } }
		public string ScanFooter { get { return Get("SCANFOOTER"); } }
		public bool ScanHeaderIsEmpty { get { return ScanHeader.Trim().Length == 0; } }
		public bool ScanFooterIsEmpty { get { return ScanFooter.Trim().Length == 0; } }
		/// <summary>The PDF of a scan is made anew each time, even when a newer one exists.</summary>
		public bool IgnoreCachedPdfFilesOfScans { get { return GetBool("IGNORECACHEDPDFFILESOFSCANS"); } }
		/// <summary>Pages of scans made into a PDF are kept (in ScanPages under TempPath).</summary>
		public bool KeepExtractedScanPages { get { return GetBool("KEEPEXTRACTEDSCANPAGES"); } }
		/// <summary>Scans of at most this many pages get OCR when made into a PDF (0: none).</summary>
		public int AutoOcrScanMaxPages { get { return GetInt("AUTOOCRSCANMAXPAGES", 0); } }
		/// <summary>Scan files are split into pages in the temp folder instead of beside them.</summary>
		public bool SplitTiffInTempFolder { get { return GetBool("SPLITTIFFINTEMPFOLDER"); } }
		/// <summary>PDFs are signed by the signing service.</summary>
		public bool SigningServiceEnabled { get { return GetBool("SIGNINGSERVICEENABLED"); } }

		/// <summary>Sets the PDF writer of scans: the program is named as the creator of the PDF.</summary>
		public void ConfigurePdfaWriter(PdfaWriter writer)
		{
			writer.Creator = m_App.AppId;
		}

		/// <summary>
		/// True when the templates of sFileName are filled on a client outside the program (the
		/// extensions of the setting EXTERNALTEMPLATEEXTENSIONS, ".xml;.odt").
		/// </summary>
		public bool IsExternalTemplate(string sFileName)
		{
			return HasExtensionOf(sFileName, Get("EXTERNALTEMPLATEEXTENSIONS"));
		}

		/// <summary>
		/// True when files of the template sFileName are made by a server-side generator (the
		/// extensions of the setting EXTERNALSERVERSIDETEMPLATEEXTENSIONS).
		/// </summary>
		public bool IsExternalServerSideTemplate(string sFileName)
		{
			return HasExtensionOf(sFileName, Get("EXTERNALSERVERSIDETEMPLATEEXTENSIONS"));
		}

		private static bool HasExtensionOf(string sFileName, string sExtensions)
		{
			string sExt = Path.GetExtension(sFileName ?? string.Empty);
			if (sExt.Length == 0)
				return false;
			foreach (string s in sExtensions.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (string.Compare(s.StartsWith(".") ? s : "." + s, sExt, true) == 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when sSubPath (relative to DocRoot) stays inside DocRoot: no rooted path and no
		/// ".." part.
		/// </summary>
		public bool IsAllowedSubPath(string sSubPath)
		{
			string s = (sSubPath ?? string.Empty).Replace('\\', '/');
			if (Path.IsPathRooted(s))
				return false;
			foreach (string sPart in s.Split('/'))
			{
				if (sPart == "..")
					return false;
			}
			return true;
		}

		/// <summary>A path relative to DocRoot becomes the full path; bUrl keeps '/' for a URL.</summary>
		public void ToFullDornenoPath(ref string sPath, bool bUrl)
		{
			if (string.IsNullOrEmpty(sPath) || Path.IsPathRooted(sPath.Replace('\\', '/')))
				return;
			sPath = bUrl ? DocRoot.TrimEnd('/') + "/" + sPath.Replace('\\', '/').TrimStart('/') : DornenoGlobal.AssemblePath(DocRoot, sPath);
		}

		/// <summary>
		/// The settings of the database file storage (bAlternative: its second location). They
		/// come from the storage plug-in (a class implementing IDbFileStorageConfig); none is part
		/// of this program, so DATABASEFILESTORAGEENABLED needs one.
		/// </summary>
		public IDbFileStorageConfig InitFileStorageConfig(bool bAlternative)
		{
			IDbFileStorageConfig cfg = DornenoObjectManager.InstantiatePluggableObject(typeof(IDbFileStorageConfig), "Init", m_App, bAlternative) as IDbFileStorageConfig;
			if (cfg == null)
				throw new NotSupportedException("DATABASEFILESTORAGEENABLED is set, but no database file storage plug-in is installed.");
			return cfg;
		}
	}
}

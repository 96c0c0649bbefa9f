using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The helpers of DornenoGlobal for files, paths and texts of the blob (file) items.
	/// </summary>
	public static partial class DornenoGlobal
	{
		/// <summary>What IsNumeric accepts besides plain digits.</summary>
		public enum IsNumericCheck
		{
			/// <summary>Digits only, with no decimal or group separator of any culture.</summary>
			NoLocalOrGlobale
		}

		/// <summary>
		/// The date of a timestamp in the form yyyyMMddHHmmss (TimestampString); DateTime.MinValue
		/// when it is no timestamp.
		/// </summary>
		public static DateTime TimestampToDate(string sTimestamp)
		{
			DateTime dt;
			string s = ConvertNullAndTrim(sTimestamp);
			if (s.Length > 14)
				s = s.Substring(0, 14);
			return DateTime.TryParseExact(s, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) ? dt : DateTime.MinValue;
		}

		/// <summary>True when sValue holds digits only (IsNumericCheck.NoLocalOrGlobale).</summary>
		public static bool IsNumeric(string sValue, IsNumericCheck check)
		{
			return !string.IsNullOrEmpty(sValue) && Regex.IsMatch(sValue, "^[0-9]+$");
		}

		/// <summary>
		/// sPath with the extension sExtension (".pdf") added after its own extension, joined by
		/// sSeparator instead of the dot of the own extension: "a.docx" gives "a.docx.pdf" with
		/// separator ".", "a_docx.pdf" with "_".
		/// </summary>
		public static string AppendExtension(string sPath, string sExtension, string sSeparator)
		{
			string sOwn = Path.GetExtension(sPath);
			if (sOwn.Length > 0 && !string.IsNullOrEmpty(sSeparator))
				sPath = sPath.Substring(0, sPath.Length - sOwn.Length) + sSeparator + sOwn.Substring(1);
			return sPath + sExtension;
		}

		/// <summary>A file name without the characters file systems don't allow (each becomes '_').</summary>
		public static string StripIlligalDirChars(string sFileName)
		{
			return StripIlligalDirChars(sFileName, "_", null, false);
		}

		/// <summary>Text for a URL query value.</summary>
		public static string UrlEncode(string sValue)
		{
			return HttpUtility.UrlEncode(sValue ?? string.Empty);
		}

		/// <summary>True when the folder exists, or could be made.</summary>
		public static bool CheckFilePath(string sDir)
		{
			if (string.IsNullOrEmpty(sDir))
				return false;
			try
			{
				if (!DornenoFso.DirectoryExists(sDir))
					DornenoFso.CreateDirectory(sDir);
				return DornenoFso.DirectoryExists(sDir);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Copies the stream source to target from the start of source; closes source with
		/// bCloseSource and target with bCloseTarget.
		/// </summary>
		public static void CopyStream(Stream source, Stream target, bool bCloseSource, bool bCloseTarget)
		{
			try
			{
				source.CopyTo(target);
			}
			finally
			{
				if (bCloseSource)
					source.Close();
				if (bCloseTarget)
					target.Close();
			}
		}

		/// <summary>
		/// The path of a new file sFileName in sTargetPath: a name that is taken gets a number,
		/// "letter.docx", "letter(1).docx", "letter(2).docx", ...
		/// </summary>
		public static string CorrectTargetFile(string sTargetPath, string sFileName)
		{
			string sFile = AssemblePath(sTargetPath, sFileName);
			string sName = Path.GetFileNameWithoutExtension(sFileName);
			string sExt = Path.GetExtension(sFileName);
			for (int i = 1; DornenoFso.FileExists(sFile); i++)
				sFile = AssemblePath(sTargetPath, sName + "(" + i + ")" + sExt);
			return sFile;
		}

		/// <summary>
		/// Unpacks the compressed (gzip) upload sCompressedFile to sTargetFile; false when it is
		/// no gzip file.
		/// </summary>
		public static bool ExtractFile(string sCompressedFile, string sTargetFile)
		{
			try
			{
				using (FileStream fsIn = new FileStream(sCompressedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (GZipStream gz = new GZipStream(fsIn, CompressionMode.Decompress))
				using (FileStream fsOut = new FileStream(sTargetFile, FileMode.Create, FileAccess.Write))
					gz.CopyTo(fsOut);
				return true;
			}
			catch (InvalidDataException)
			{
				return false;
			}
		}

		/// <summary>
		/// The name of a scan container (.DSC) for a book folder name: the folder path with its
		/// separators as '_', so all containers stand in the scan root.
		/// </summary>
		public static string GetDscName(string sShortPath)
		{
			return ConvertNullAndTrim(sShortPath).Replace('/', '_').Replace('\\', '_').Trim('_');
		}

		/// <summary>sFileName with the prefix sPrefix and '_' before it, unless it already starts so.</summary>
		public static string GetFileNameWithPrefix(string sPrefix, string sFileName)
		{
			if (string.IsNullOrEmpty(sPrefix) || sFileName.StartsWith(sPrefix + "_", StringComparison.OrdinalIgnoreCase))
				return sFileName;
			return sPrefix + "_" + sFileName;
		}

		/// <summary>True when the file starts as a PDF ("%PDF-").</summary>
		public static bool IsPDF(string sFile)
		{
			return FileStartsWith(sFile, "%PDF-");
		}

		/// <summary>True when the file starts as RTF ("{\rtf").</summary>
		public static bool IsRtf(string sFile)
		{
			return FileStartsWith(sFile, "{\\rtf");
		}

		private static bool FileStartsWith(string sFile, string sStart)
		{
			if (!File.Exists(sFile))
				return false;
			byte[] abHead = new byte[sStart.Length];
			using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				if (fs.Read(abHead, 0, abHead.Length) < abHead.Length)
					return false;
			}
			return Encoding.ASCII.GetString(abHead) == sStart;
		}

		/// <summary>sText without the characters XML can't hold.</summary>
		public static string StripInvalidXmlChars(string sText)
		{
			if (string.IsNullOrEmpty(sText))
				return string.Empty;
			StringBuilder sb = new StringBuilder(sText.Length);
			foreach (char c in sText)
			{
				if (c == '\t' || c == '\n' || c == '\r' || (c >= 0x20 && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD) || char.IsSurrogate(c))
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>sText without script: script and style elements, event attributes and javascript: links.</summary>
		public static string StripXSS(string sText)
		{
			if (string.IsNullOrEmpty(sText))
				return string.Empty;
			sText = Regex.Replace(sText, @"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			sText = Regex.Replace(sText, @"\son\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", string.Empty, RegexOptions.IgnoreCase);
			return Regex.Replace(sText, @"javascript\s*:", string.Empty, RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// The other IsValidContentControlFile, for the file of a live blob item (the BLOB whose
		/// file sFileName is, found by its name, SUBJECT2); false and a null blob when no blob has it.
		/// </summary>
		public static bool IsValidContentControlFile(string sFileName, App app, out IGaltaNiaBlob blob)
		{
			blob = null;
			DataSet ds = new DataSet();
			app.DataConn.SqlQuery(app.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'BLOB' AND ITEM_DELETED IS NULL AND "
				+ app.DataConn.UpperWhenNeeded("SUBJECT2") + " = {0}", Path.GetFileName(sFileName).ToUpper()), ds, "ITEM");
			foreach (DataRow dr in ds.Tables["ITEM"].Rows)
			{
				IGaltaNiaBlob candidate = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(dr["ITEM_KEY"].ToString(), app, "BLOB") as IGaltaNiaBlob;
				if (candidate != null && string.Compare(Path.GetFullPath(candidate.FileName), Path.GetFullPath(sFileName), StringComparison.Ordinal) == 0)
					blob = candidate;
			}
			return blob != null && IsValidContentControlFile(sFileName, app, blob);
		}
	}
}

using System;
using System.IO;
using System.Text;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Conversions and helpers used everywhere.
	/// </summary>
	public static class DornenoGlobal
	{
		public static string ConvertNullAndTrim(object oValue)
		{
			return oValue == null || oValue is DBNull ? string.Empty : oValue.ToString().Trim();
		}

		/// <summary>
		/// Numbers are rounded and kept within the range of Int32; null and other texts are 0.
		/// </summary>
		public static int ConvertNullToInt32(object oValue)
		{
			int iValue;
			if (oValue is IConvertible && !(oValue is string) && !(oValue is DBNull))
				return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(Convert.ToDecimal(oValue))));
			return int.TryParse(ConvertNullAndTrim(oValue), out iValue) ? iValue : 0;
		}

		public static DateTime ConvertNullToDate(object oValue)
		{
			DateTime dtValue;
			if (oValue is DateTime)
				return (DateTime)oValue;
			return DateTime.TryParse(ConvertNullAndTrim(oValue), out dtValue) ? dtValue : DateTime.MinValue;
		}

		/// <summary>
		/// True for true, nonzero numbers and the texts "1", "-1" and "true".
		/// </summary>
		public static bool ConvertNullToBool(object oValue)
		{
			if (oValue is bool)
				return (bool)oValue;
			string sValue = ConvertNullAndTrim(oValue);
			return sValue == "1" || sValue == "-1" || string.Compare(sValue, "true", true) == 0;
		}

		/// <summary>
		/// A date as yyyyMMddHHmmss.
		/// </summary>
		public static string TimestampString(DateTime date)
		{
			return date.ToString("yyyyMMddHHmmss");
		}

		public static string FirstUpper(string sText)
		{
			return string.IsNullOrEmpty(sText) ? sText : char.ToUpper(sText[0]) + sText.Substring(1);
		}

		/// <summary>
		/// Keeps only what may stand in a list of SQL names (letters, digits, '_', '.', ',' and
		/// spaces), so a name can't carry other SQL.
		/// </summary>
		public static string GetSafeSqlSymbolList(string sSymbols)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in sSymbols ?? string.Empty)
			{
				if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ',' || c == ' ')
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// True when the connection string names an ODBC data source (DSN=).
		/// </summary>
		public static bool IsDsnConnectionString(string sConnectionString)
		{
			string sUp = ";" + (sConnectionString ?? string.Empty).ToUpper().Replace(" ", "");
			return sUp.IndexOf(";DSN=") >= 0;
		}

		/// <summary>
		/// Joins a folder and a name, with the separator of this machine for every '\' and '/'.
		/// </summary>
		public static string AssemblePath(string sPath, string sName)
		{
			char[] aSeparators = { '\\', '/' };
			string sResult = Path.Combine(sPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar),
				sName.TrimStart(aSeparators).Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
			return sResult;
		}

		/// <summary>
		/// The encoding a text file declares with its byte order mark; ANSI (1252) without one.
		/// </summary>
		public static Encoding GetFileEncoding(string sPath)
		{
			byte[] abBom = new byte[3];
			using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				fs.Read(abBom, 0, 3);
			if (abBom[0] == 0xEF && abBom[1] == 0xBB && abBom[2] == 0xBF)
				return Encoding.UTF8;
			if (abBom[0] == 0xFF && abBom[1] == 0xFE)
				return Encoding.Unicode;
			if (abBom[0] == 0xFE && abBom[1] == 0xFF)
				return Encoding.BigEndianUnicode;
			return Encoding.GetEncoding(1252);
		}

		public static int StringBuilderIndexOf(StringBuilder sb, string sValue, int iStart, bool bIgnoreCase)
		{
			return sb.ToString().IndexOf(sValue, iStart, bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
		}

		/// <summary>
		/// Decrypts a credential of the Admin.ini (%UID%/%PWD%). Stand-in: the product's credential
		/// cipher is not part of this code, so encrypted credentials can't be used here.
		/// </summary>
		public static string DornenoDecrypt2(string sEncrypted)
		{
			throw new NotSupportedException("Encrypted credentials are not supported: put the user and password in the connect string.");
		}
	}
}

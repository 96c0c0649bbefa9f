// Stand-in members here (README "Stand-ins"): DornenoDecrypt2 (credential cipher) and SendCallToConvertToPdf (PDF conversion service).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using DocumentFormat.OpenXml.Packaging;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Conversions and helpers used everywhere. The conversions are extension methods too, so
	/// both DornenoGlobal.ConvertNullAndTrim(x) and x.ConvertNullAndTrim() work.
	/// </summary>
	public static partial class DornenoGlobal
	{
		/// <summary>
		/// How a key filter of GetFilterQueryFromKeyBatch stands in its statement: And and Sql
		/// put a filter of several batches in parentheses, so it can be joined with AND to other
		/// conditions; OR leaves the batches bare, joined by OR.
		/// </summary>
		public enum FilterQueryOperator { And, OR, Sql, OperatorIN = And }

		/// <summary>The files and folders of this machine (System.IO), as the e-mail sender reads and writes them.</summary>
		public static readonly DornenoFileSystem FileSystem = new DornenoFileSystem();

		public static string ConvertNullAndTrim(this object oValue)
		{
			return oValue == null || oValue is DBNull ? string.Empty : oValue.ToString().Trim();
		}

		/// <summary>
		/// Numbers are rounded and kept within the range of Int32; null and other texts are 0.
		/// </summary>
		public static int ConvertNullToInt32(this object oValue)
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
		public static bool ConvertNullToBool(this object oValue)
		{
			if (oValue is bool)
				return (bool)oValue;
			string sValue = ConvertNullAndTrim(oValue);
			return sValue == "1" || sValue == "-1" || string.Compare(sValue, "true", true) == 0;
		}

		/// <summary>
		/// A date as yyyyMMddHHmmss.
		/// </summary>
		public static string TimestampString(this DateTime date)
		{
			return date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The current time as yyyyMMddHHmmss.
		/// </summary>
		public static string TimestampString()
		{
			return TimestampString(DateTime.Now);
		}

		public static string FirstUpper(this string sText)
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

		/// <summary>
		/// Numbers are rounded and kept within the range of Int64; null and other texts are 0.
		/// </summary>
		public static long ConvertNullToInt64(this object oValue)
		{
			long lValue;
			if (oValue is IConvertible && !(oValue is string) && !(oValue is DBNull))
				return (long)Math.Max(long.MinValue, Math.Min(long.MaxValue, Math.Round(Convert.ToDecimal(oValue))));
			return long.TryParse(ConvertNullAndTrim(oValue), out lValue) ? lValue : 0;
		}

		/// <summary>
		/// A number as text without culture: "12.5" for 12.5000, "3" for 3; other values trimmed.
		/// </summary>
		public static string ConvertNumToStr(this object oValue)
		{
			if (oValue is IConvertible && !(oValue is string) && !(oValue is DBNull) && !(oValue is DateTime) && !(oValue is bool))
			{
				try
				{
					return Convert.ToDecimal(oValue).ToString("0.############", CultureInfo.InvariantCulture);
				}
				catch (OverflowException)
				{
					return Convert.ToDouble(oValue).ToString("R", CultureInfo.InvariantCulture);
				}
			}
			return ConvertNullAndTrim(oValue);
		}

		/// <summary>
		/// A text as a number: '.' or, when there is no '.', ',' is the decimal separator.
		/// Text that is no number gives 0.
		/// </summary>
		public static decimal ConvertStrToNum(string sValue)
		{
			decimal dValue;
			return TryParseNum(sValue, out dValue) ? dValue : 0;
		}

		public static bool IsNumeric(string sValue)
		{
			decimal dValue;
			return TryParseNum(sValue, out dValue);
		}

		private static bool TryParseNum(string sValue, out decimal dValue)
		{
			string sNum = ConvertNullAndTrim(sValue).Replace(" ", string.Empty);
			if (sNum.IndexOf('.') < 0)
				sNum = sNum.Replace(',', '.');
			return decimal.TryParse(sNum, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue);
		}

		/// <summary>
		/// A new key of 32 characters, unique everywhere.
		/// </summary>
		public static string DornenoGetUID()
		{
			return Guid.NewGuid().ToString("N").ToUpper();
		}

		/// <summary>
		/// True for the relation types that stand for an equivalence (their key holds EQUIV), such
		/// as two folders about the same case: their relations are kept in both directions.
		/// </summary>
		public static bool ItemRelShouldBeDuplicated(string sRelType)
		{
			return ConvertNullAndTrim(sRelType).ToUpper().IndexOf("EQUIV") >= 0;
		}

		/// <summary>
		/// Compares the first iLength characters of two texts, ignoring case (the whole texts
		/// when iLength is 0 or less), as string.Compare does.
		/// </summary>
		public static int CompareUptoLength(string sValue1, string sValue2, int iLength)
		{
			return CompareUptoLength(sValue1, sValue2, iLength, true);
		}

		/// <summary>
		/// Compares the first iLength characters of two texts (the whole texts when iLength is 0
		/// or less), as string.Compare does, ignoring case when bIgnoreCase.
		/// </summary>
		public static int CompareUptoLength(string sValue1, string sValue2, int iLength, bool bIgnoreCase)
		{
			sValue1 = sValue1 ?? string.Empty;
			sValue2 = sValue2 ?? string.Empty;
			if (iLength > 0)
			{
				if (sValue1.Length > iLength)
					sValue1 = sValue1.Substring(0, iLength);
				if (sValue2.Length > iLength)
					sValue2 = sValue2.Substring(0, iLength);
			}
			return string.Compare(sValue1, sValue2, bIgnoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture);
		}

		/// <summary>
		/// True when two texts are equal, ignoring case (null equals only null).
		/// </summary>
		public static bool ICEquals(this string sText, string sOther)
		{
			return string.Equals(sText, sOther, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when two texts differ, ignoring case.
		/// </summary>
		public static bool ICEqualsNot(this string sText, string sOther)
		{
			return !ICEquals(sText, sOther);
		}

		/// <summary>
		/// The filter "sField IN (keys)" for keys that are SQL-encoded already, in batches of at
		/// most iBatchSize keys joined by OR (Oracle allows 1000 values in a list), after sPrefix.
		/// No keys give a filter that is never true.
		/// </summary>
		public static string GetFilterQueryFromKeyBatch(this StringCollection keys, int iBatchSize, string sField, FilterQueryOperator fqOperator, string sPrefix)
		{
			List<string> lstKeys = new List<string>();
			foreach (string sKey in keys)
			{
				if (ConvertNullAndTrim(sKey).Length > 0)
					lstKeys.Add(sKey.Trim());
			}
			if (iBatchSize <= 0)
				iBatchSize = int.MaxValue;

			List<string> lstBatches = new List<string>();
			for (int i = 0; i < lstKeys.Count; i += iBatchSize)
			{
				int iCount = Math.Min(iBatchSize, lstKeys.Count - i);
				lstBatches.Add(sField + " IN (" + string.Join(",", lstKeys.GetRange(i, iCount).ToArray()) + ")");
			}

			string sFilter;
			if (lstBatches.Count == 0)
				sFilter = "1=0";
			else if (lstBatches.Count == 1 || fqOperator == FilterQueryOperator.OR)
				sFilter = string.Join(" OR ", lstBatches.ToArray());
			else
				sFilter = "(" + string.Join(" OR ", lstBatches.ToArray()) + ")";
			return (sPrefix ?? string.Empty) + sFilter;
		}

		/// <summary>
		/// As the other form, with the batch size that the database allows; bSqlEncode quotes
		/// keys that are not SQL-encoded yet.
		/// </summary>
		public static string GetFilterQueryFromKeyBatch(this List<string> keys, DbProvider dbType, bool bSqlEncode, string sField, FilterQueryOperator fqOperator, string sPrefix)
		{
			StringCollection coll = new StringCollection();
			foreach (string sKey in keys)
			{
				if (ConvertNullAndTrim(sKey).Length > 0)
					coll.Add(bSqlEncode ? SqlQuote(sKey.Trim()) : sKey);
			}
			int iBatchSize = (dbType == DbProvider.Oracle || dbType == DbProvider.OracleDA) ? 1000 : int.MaxValue;
			return GetFilterQueryFromKeyBatch(coll, iBatchSize, sField, fqOperator, sPrefix);
		}

		/// <summary>
		/// A text as an SQL string literal: quotes doubled, in single quotes.
		/// </summary>
		internal static string SqlQuote(string sValue)
		{
			return "'" + (sValue ?? string.Empty).Replace("'", "''") + "'";
		}

		/// <summary>
		/// Adds a field (or expression) to a comma-separated field list unless it is there.
		/// </summary>
		public static void AddFieldToFieldList(ref string sFieldList, string sField)
		{
			sField = ConvertNullAndTrim(sField);
			if (sField.Length == 0)
				return;
			if (ConvertNullAndTrim(sFieldList).Length == 0)
			{
				sFieldList = sField;
				return;
			}
			foreach (string sPresent in sFieldList.Split(','))
			{
				if (string.Compare(sPresent.Trim(), sField, true) == 0)
					return;
			}
			sFieldList = sFieldList + ", " + sField;
		}

		/// <summary>
		/// Adds a value to a list of values separated by sSeparator unless it is there.
		/// </summary>
		public static void AddStringToList(ref string sList, string sValue, string sSeparator)
		{
			if (string.IsNullOrEmpty(sValue))
				return;
			if (string.IsNullOrEmpty(sList))
			{
				sList = sValue;
				return;
			}
			foreach (string sPresent in sList.Split(new string[] { sSeparator }, StringSplitOptions.None))
			{
				if (string.Compare(sPresent.Trim(), sValue.Trim(), true) == 0)
					return;
			}
			sList = sList + sSeparator + sValue;
		}

		/// <summary>
		/// Puts a '|' at both ends of a non-empty list: "K1|K2" becomes "|K1|K2|".
		/// </summary>
		public static void AddPipeIfMissing(ref string sList)
		{
			if (string.IsNullOrEmpty(sList))
				return;
			if (!sList.StartsWith("|"))
				sList = "|" + sList;
			if (!sList.EndsWith("|"))
				sList = sList + "|";
		}

		public static string HtmlEncode(string sText)
		{
			return HttpUtility.HtmlEncode(sText ?? string.Empty);
		}

		/// <summary>
		/// Encodes a text for an XML attribute or element: &amp;, &lt;, &gt;, quotes and
		/// apostrophes become entities (null becomes empty).
		/// </summary>
		public static string XmlEncode(string sText)
		{
			return System.Security.SecurityElement.Escape(sText ?? string.Empty);
		}

		/// <summary>
		/// Decodes the entities of XML and HTML text (&amp;amp;, &amp;lt;, &amp;#39;, &amp;nbsp;, ...).
		/// </summary>
		public static string XmlDecode(this string sText)
		{
			return HttpUtility.HtmlDecode(sText ?? string.Empty);
		}

		/// <summary>
		/// Removes the HTML tags of a text; line breaks, paragraphs, divisions and list items end
		/// a line.
		/// </summary>
		public static string RemoveTags(this string sText)
		{
			string sResult = Regex.Replace(sText ?? string.Empty, @"<\s*br\s*/?\s*>|<\s*/\s*(p|div|li|tr|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
			sResult = Regex.Replace(sResult, @"<!--.*?-->", string.Empty, RegexOptions.Singleline);
			return Regex.Replace(sResult, @"<[^>]*>", string.Empty);
		}

		/// <summary>
		/// HTML as plain text: scripts and styles go, tags go, entities are decoded. With
		/// bLineBreaks, line breaks and block ends become new lines and the line breaks of the
		/// HTML source become spaces, as a browser shows them; without, the tags just go.
		/// </summary>
		public static string HTMLToText(string sHtml, bool bLineBreaks)
		{
			string sText = Regex.Replace(sHtml ?? string.Empty, @"<\s*(script|style)[^>]*>.*?<\s*/\s*\1\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (bLineBreaks)
			{
				sText = Regex.Replace(sText, @"\s*[\r\n]+\s*", " ");
				sText = RemoveTags(sText);
				sText = Regex.Replace(sText, @" *\n *", "\r\n");
			}
			else
			{
				sText = Regex.Replace(sText, @"<!--.*?-->", string.Empty, RegexOptions.Singleline);
				sText = Regex.Replace(sText, @"<[^>]*>", string.Empty);
			}
			return XmlDecode(sText).Replace('\u00A0', ' ').Trim();
		}

		/// <summary>
		/// Every end of line ("\r\n", "\r") as "\n".
		/// </summary>
		public static string NormalizeEndOfLine(this string sText)
		{
			return (sText ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
		}

		private static readonly Regex s_rxScript = new Regex(@"<\s*script\b|javascript\s*:|vbscript\s*:|<[^>]*\son\w+\s*=", RegexOptions.IgnoreCase);

		/// <summary>
		/// True when a text holds script: a script element, a javascript: or vbscript: link, or
		/// an event handler attribute (onclick=, ...). Texts that are encoded (&amp;lt;script)
		/// are read decoded, as a browser would show them after one decoding.
		/// </summary>
		public static bool RemoveScriptNeeded(ref string sText)
		{
			return sText != null && (s_rxScript.IsMatch(sText) || (sText.IndexOf('&') >= 0 && s_rxScript.IsMatch(XmlDecode(sText))));
		}

		/// <summary>
		/// RemoveScriptNeeded for a field value; values that are no text hold no script.
		/// </summary>
		public static bool RemoveScriptNeeded(ref object oValue)
		{
			string sText = oValue as string;
			return sText != null && RemoveScriptNeeded(ref sText);
		}

		/// <summary>
		/// Removes script from a text: script elements with their content, javascript: and
		/// vbscript: links and, in HTML (bHtml), event handler attributes.
		/// </summary>
		public static string RemoveScript(this string sText, bool bHtml = true)
		{
			if (string.IsNullOrEmpty(sText))
				return sText ?? string.Empty;
			string sResult = Regex.Replace(sText, @"<\s*script\b[^>]*>.*?<\s*/\s*script\s*>|<\s*script\b[^>]*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
			sResult = Regex.Replace(sResult, @"(javascript|vbscript)\s*:", string.Empty, RegexOptions.IgnoreCase);
			if (bHtml)
				sResult = Regex.Replace(sResult, @"(<[^>]*?)\s+on\w+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*)", "$1", RegexOptions.IgnoreCase);
			return sResult;
		}

		private static readonly Regex s_rxLinks = new Regex(@"<a\b[^>]*>.*?</a\s*>|<[^>]*>|\b(?:(?:https?|ftp)://|www\.)[^\s<>""']*[^\s<>""'.,;:!?)]", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		/// <summary>
		/// Makes links of the web addresses written as text in HTML; addresses inside tags or
		/// links stay as they are.
		/// </summary>
		public static string FixTextLinks(string sHtml)
		{
			return FixTextLinks(sHtml, string.Empty);
		}

		/// <summary>
		/// As FixTextLinks(string); the links open in the window sTarget when it is given.
		/// </summary>
		public static string FixTextLinks(string sHtml, string sTarget)
		{
			if (string.IsNullOrEmpty(sHtml))
				return sHtml ?? string.Empty;
			string sTargetAttribute = string.IsNullOrEmpty(sTarget) ? string.Empty : " target=\"" + sTarget + "\"";
			return s_rxLinks.Replace(sHtml, m =>
			{
				if (m.Value.StartsWith("<"))
					return m.Value;
				string sUrl = m.Value.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + m.Value : m.Value;
				return "<a href=\"" + sUrl + "\"" + sTargetAttribute + ">" + m.Value + "</a>";
			});
		}

		/// <summary>
		/// The CSS style of the default memo font, e.g. "font-family:Arial;font-size:10pt".
		/// </summary>
		public static string DefaultMemoFontStyle(string sFont, int iSize)
		{
			return "font-family:" + sFont + ";font-size:" + iSize.ToString(CultureInfo.InvariantCulture) + "pt";
		}

		/// <summary>
		/// Puts HTML in a block of the given font, so mail shows memo text as the program does.
		/// </summary>
		public static string AddDefaultFontToMemoHtml(string sHtml, string sFont, int iSize)
		{
			if (string.IsNullOrEmpty(sHtml))
				return sHtml ?? string.Empty;
			return "<div style=\"" + DefaultMemoFontStyle(sFont, iSize) + "\">" + sHtml + "</div>";
		}

		/// <summary>
		/// Keeps only letters, digits, '_', '-' and '.', as a key from a URL has.
		/// </summary>
		public static string SQLStrip(string sValue)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in sValue ?? string.Empty)
			{
				if (char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.')
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Joins a site address and a path with one '/'.
		/// </summary>
		public static string AssembleURL(string sBase, string sPath)
		{
			sBase = (sBase ?? string.Empty).Replace('\\', '/');
			sPath = (sPath ?? string.Empty).Replace('\\', '/');
			if (sBase.Length == 0)
				return sPath;
			if (sPath.Length == 0)
				return sBase;
			return sBase.TrimEnd('/') + "/" + sPath.TrimStart('/');
		}

		/// <summary>
		/// A file name without the characters no file system here or on Windows allows (and the
		/// extra ones given), each replaced by sReplace. Without bUnicode, accented letters lose
		/// their accents and other characters outside ASCII are replaced too. Spaces and dots at
		/// the end go.
		/// </summary>
		public static string StripIlligalDirChars(string sFileName, string sReplace, char[] acExtra, bool bUnicode)
		{
			string sIllegal = "\\/:*?\"<>|" + new string(Path.GetInvalidFileNameChars()) + new string(acExtra ?? new char[0]);
			string sName = sFileName ?? string.Empty;
			if (!bUnicode)
			{
				StringBuilder sbBase = new StringBuilder();
				foreach (char c in sName.Normalize(NormalizationForm.FormD))
				{
					if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
						sbBase.Append(c);
				}
				sName = sbBase.ToString().Normalize(NormalizationForm.FormC);
			}
			StringBuilder sb = new StringBuilder();
			foreach (char c in sName)
			{
				if (sIllegal.IndexOf(c) >= 0 || char.IsControl(c) || (!bUnicode && c > 127))
					sb.Append(sReplace);
				else
					sb.Append(c);
			}
			return sb.ToString().TrimEnd(' ', '.');
		}

		/// <summary>
		/// Every word with a capital first letter and the rest small: "JAN DE VRIES" becomes
		/// "Jan De Vries".
		/// </summary>
		public static string PCase(string sText)
		{
			return CultureInfo.CurrentCulture.TextInfo.ToTitleCase((sText ?? string.Empty).ToLower());
		}

		public static string GetAttributeValueFromNode(XmlNode node, string sAttribute, string sDefault)
		{
			if (node == null || node.Attributes == null || node.Attributes[sAttribute] == null)
				return sDefault;
			return node.Attributes[sAttribute].Value;
		}

		/// <summary>
		/// The item column of a profile field name: SEQUENCE is IT_SEQUENCE.
		/// </summary>
		public static string TranslateItemField(string sField)
		{
			string sColumn = ConvertNullAndTrim(sField).ToUpper();
			return sColumn == "SEQUENCE" ? "IT_SEQUENCE" : sColumn;
		}

		/// <summary>
		/// The column of the FUNCTION field: FUNCTION is a reserved word in IBM DB2, where the
		/// column is DFUNCTION.
		/// </summary>
		public static string GetCorrectFunctionFieldName(DbProvider dbType)
		{
			return dbType == DbProvider.IBMDB2 ? "DFUNCTION" : "FUNCTION";
		}

		/// <summary>
		/// A value in the type of the item column sFieldName: dates for DATE.. and ..._DATE
		/// columns, numbers for NUM.. and sequences, "1"/"0" for BOL.., text for the others.
		/// Empty values and values that don't convert are DBNull.
		/// </summary>
		public static object Parse(string sFieldName, object oValue)
		{
			string sField = ConvertNullAndTrim(sFieldName).ToUpper();
			if (oValue == null || oValue is DBNull || (oValue is string && ((string)oValue).Trim().Length == 0))
				return DBNull.Value;
			if (sField.StartsWith("DATE") || sField.EndsWith("_DATE") || sField == "ITEM_CREATED" || sField == "ITEM_DELETED")
			{
				DateTime dt = oValue is DateTime ? (DateTime)oValue : DornenoDate.StringToDate(oValue);
				return dt == DateTime.MinValue ? (object)DBNull.Value : dt;
			}
			if (sField.StartsWith("NUM") || sField == "IT_SEQUENCE" || sField == "SEQUENCE")
			{
				if (oValue is IConvertible && !(oValue is string) && !(oValue is DateTime))
					return Convert.ToDecimal(oValue);
				return IsNumeric(oValue.ToString()) ? (object)ConvertStrToNum(oValue.ToString()) : DBNull.Value;
			}
			if (sField.StartsWith("BOL"))
				return ConvertNullToBool(oValue) ? "1" : "0";
			return oValue is DateTime ? TimestampString((DateTime)oValue) : oValue.ToString();
		}

		/// <summary>
		/// A date from a text, in sFormat when given, else in the forms DornenoDate.StringToDate
		/// reads; DateTime.MinValue when the text is no date.
		/// </summary>
		public static DateTime StringToDate(this string sValue, string sFormat = null)
		{
			return string.IsNullOrEmpty(sFormat) ? DornenoDate.StringToDate(sValue) : DornenoDate.StringToDate(sValue, sFormat);
		}

		/// <summary>
		/// The tables of a data set as XML, without schema.
		/// </summary>
		public static string DatasetToXml(DataSet ds)
		{
			return ds == null ? string.Empty : ds.GetXml();
		}

		private static uint[] s_auCrcTable;

		/// <summary>
		/// The CRC-32 (IEEE 802.3, as zip uses) of the UTF-8 bytes of a text.
		/// </summary>
		public static uint DornenoCrc32(string sText)
		{
			if (s_auCrcTable == null)
			{
				uint[] auTable = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
					auTable[n] = c;
				}
				s_auCrcTable = auTable;
			}
			uint uCrc = 0xFFFFFFFF;
			foreach (byte b in Encoding.UTF8.GetBytes(sText ?? string.Empty))
				uCrc = s_auCrcTable[(uCrc ^ b) & 0xFF] ^ (uCrc >> 8);
			return uCrc ^ 0xFFFFFFFF;
		}

		/// <summary>
		/// Transforms XML with an XSL style sheet, given as text or as the path of its file.
		/// </summary>
		public static string XslTransform(string sXml, string sXsl)
		{
			XslCompiledTransform xslt = new XslCompiledTransform();
			if (sXsl.TrimStart().StartsWith("<"))
			{
				using (XmlReader xrXsl = XmlReader.Create(new StringReader(sXsl)))
					xslt.Load(xrXsl);
			}
			else
				xslt.Load(sXsl);
			using (XmlReader xrXml = XmlReader.Create(new StringReader(sXml)))
			using (StringWriter sw = new StringWriter())
			{
				xslt.Transform(xrXml, null, sw);
				return sw.ToString();
			}
		}

		/// <summary>
		/// Stores a copy of a file as a version file (in the file's folder tree); the file itself
		/// stays, also when it is the client's own file (bFromClient). The folder of the version is
		/// made when missing.
		/// </summary>
		public static void SendCallToCreateVersionFile(string sSourceFile, string sVersionFile, bool bOverwrite, bool bFromClient, App app)
		{
			string sFolder = Path.GetDirectoryName(sVersionFile);
			if (!string.IsNullOrEmpty(sFolder) && !DornenoFso.DirectoryExists(sFolder))
				DornenoFso.CreateDirectory(sFolder);
			DornenoFso.CopyFile(sSourceFile, sVersionFile, bOverwrite);
		}

		/// <summary>
		/// Asks the PDF conversion service for a PDF of a document; empty when it was asked, else
		/// why not. Stand-in: there is no PDF conversion service here, so the request is only
		/// traced and the answer says so.
		/// </summary>
		public static string SendCallToConvertToPdf(App app, string sItemKey, string sFileName, string sUserName, bool bSign, bool bOverwrite, bool bWait)
		{
			string sMessage = "PDF conversion of item " + sItemKey + " for " + sUserName + " not done: no PDF conversion service.";
			Trace.WriteLine(sMessage);
			return sMessage;
		}

		/// <summary>
		/// True when a file is a Word (Open XML) document (.docx, .docm, .dotx, .dotm) with named
		/// content controls that item data can fill.
		/// </summary>
		public static bool IsValidContentControlFile(string sFileName, App app, IGaltaNiaBlob blob)
		{
			if (DornenoTemplateFile.GetInstance(Path.GetExtension(sFileName), true) == null || !File.Exists(sFileName))
				return false;
			try
			{
				using (WordprocessingDocument doc = WordprocessingDocument.Open(sFileName, false))
					return DornenoOpenXmlContentControlTemplate.ContentControls(doc).Count > 0;
			}
			catch (Exception e) when (e is OpenXmlPackageException || e is IOException || e is FormatException)
			{
				Trace.WriteLine(sFileName + " is no Word document: " + e.Message);
				return false;
			}
		}

		/// <summary>A new attribute of xd with the value as text (dates as yyyy-MM-ddTHH:mm:ss).</summary>
		public static XmlAttribute CreateAttribute(ref XmlDocument xd, string sName, object oValue)
		{
			XmlAttribute xa = xd.CreateAttribute(sName);
			xa.Value = oValue is DateTime ? ((DateTime)oValue).ToString("s") : ConvertNullAndTrim(oValue);
			return xa;
		}

		/// <summary>A value as a double; 0 for null, DBNull and text that is no number.</summary>
		public static double ConvertNullToDouble(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return 0;
			if (oValue is IConvertible && !(oValue is string))
				return Convert.ToDouble(oValue);
			return (double)ConvertStrToNum(oValue.ToString());
		}

		/// <summary>
		/// Removes sValue from the list sList (items split by cSeparator), ignoring case, and the
		/// item at the same place from sPairedList.
		/// </summary>
		public static void RemoveStringFromPairedList(ref string sList, ref string sPairedList, string sValue, char cSeparator)
		{
			List<string> lst = new List<string>(sList.Split(cSeparator));
			List<string> lstPaired = new List<string>(sPairedList.Split(cSeparator));
			int i = lst.FindIndex(s => string.Compare(s.Trim(), sValue, true) == 0);
			if (i < 0)
				return;
			lst.RemoveAt(i);
			if (i < lstPaired.Count)
				lstPaired.RemoveAt(i);
			sList = string.Join(cSeparator.ToString(), lst);
			sPairedList = string.Join(cSeparator.ToString(), lstPaired);
		}

		/// <summary>CompareUptoLength of two values as text.</summary>
		public static int CompareUptoLength(object oValue1, object oValue2, int iLength, bool bIgnoreCase)
		{
			return CompareUptoLength(ConvertNullAndTrim(oValue1), ConvertNullAndTrim(oValue2), iLength, bIgnoreCase);
		}

		/// <summary>
		/// The image of a custom item type: sImageDir + sImageName when that file is in the web
		/// folder sWebRoot (the program's folder when empty), otherwise sDefaultImage.
		/// </summary>
		public static string GetCustomRootItemTypeImageName(string sImageDir, string sImageName, string sDefaultImage, string sWebRoot)
		{
			string sRoot = string.IsNullOrEmpty(sWebRoot) ? AppDomain.CurrentDomain.BaseDirectory : sWebRoot;
			return System.IO.File.Exists(AssemblePath(sRoot, sImageDir + sImageName)) ? sImageDir + sImageName : sDefaultImage;
		}
	}
}

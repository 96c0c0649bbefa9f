using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>Hashes of files.</summary>
	public static class Encryption
	{
		/// <summary>
		/// The hash of the file sPath as hexadecimal text, by the algorithm named (SHA256, SHA1,
		/// MD5, SHA512); empty when the file is missing.
		/// </summary>
		public static string GetFileHash(string sAlgorithm, string sPath)
		{
			if (string.IsNullOrEmpty(sPath) || !File.Exists(sPath))
				return string.Empty;
			using (HashAlgorithm hash = HashAlgorithm.Create(string.IsNullOrEmpty(sAlgorithm) ? "SHA256" : sAlgorithm) ?? SHA256.Create())
			using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash.ComputeHash(fs))
					sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}
	}

	/// <summary>The hash of the file of a blob item.</summary>
	public class FileHash
	{
		private readonly IGaltaNiaBlob m_Blob;

		public FileHash(IGaltaNiaBlob blob)
		{
			m_Blob = blob;
		}

		/// <summary>
		/// The hash of the blob's file (Config.FileHashAlgorithm); with bStored the hash kept in
		/// the item (Config.FileHashField) when there is one.
		/// </summary>
		public string GetHash(bool bStored)
		{
			App app = m_Blob.Application;
			if (bStored && app.Config.FileHashField.Length > 0)
			{
				string sStored = DornenoGlobal.ConvertNullAndTrim(m_Blob.ItemDataRow[app.Config.FileHashField]);
				if (sStored.Length > 0)
					return sStored;
			}
			return Encryption.GetFileHash(app.Config.FileHashAlgorithm, m_Blob.GetFileName());
		}
	}

	/// <summary>The document category of a file, for the audit of file changes.</summary>
	public static class DornenoDC
	{
		/// <summary>
		/// The category of the file of a blob: the type of the item it belongs to. No dossier
		/// types are kept here: trigger profile and dossier type stay empty.
		/// </summary>
		public static void GetFileInfoFromBlobKey(string sBlobKey, App app, out string sActionCategory, out string sTriggerProfile, out string sDossierTypeName, out int nDossierTypeID)
		{
			sActionCategory = app.Item.GetItemType(app.Item.GetItemParent(sBlobKey));
			sTriggerProfile = string.Empty;
			sDossierTypeName = string.Empty;
			nDossierTypeID = 0;
		}
	}

	/// <summary>The stages of a decision document (its TEXT5).</summary>
	public static class DecisionMakingStage
	{
		public const string Concept = "CONCEPT";
		public const string Besluitdefinitief = "BESLUITDEFINITIEF";
	}

	/// <summary>The web page the program serves, when it runs as a web site.</summary>
	public static class CommonWeb
	{
		/// <summary>The file name of the requested page in lower case ("viewfile.aspx"); empty outside a request.</summary>
		public static string WebPageName
		{
			get
			{
				HttpContext context = HttpContext.Current;
				return context == null ? string.Empty : Path.GetFileName(context.Request.FilePath).ToLower();
			}
		}
	}

	public partial class DornenoDate
	{
		/// <summary>
		/// A date as it is shown in the language sLanguage (EN, NL, DE, FR, ...): the date with
		/// bDate, the time (hours and minutes) with bTime.
		/// </summary>
		public static string DateFormat(DateTime date, bool bDate, bool bTime, string sLanguage)
		{
			CultureInfo culture;
			try
			{
				culture = CultureInfo.GetCultureInfo(string.IsNullOrEmpty(sLanguage) ? "en" : sLanguage.ToLower());
			}
			catch (CultureNotFoundException)
			{
				culture = CultureInfo.InvariantCulture;
			}
			string sFormat = (bDate ? culture.DateTimeFormat.ShortDatePattern : string.Empty)
				+ (bDate && bTime ? " " : string.Empty) + (bTime ? culture.DateTimeFormat.ShortTimePattern : string.Empty);
			return sFormat.Length == 0 ? string.Empty : date.ToString(sFormat, culture);
		}
	}

	public partial class DornenoUser
	{
		/// <summary>The 18 characters of a user name that file locks keep (the name itself when shorter).</summary>
		public static string ToUserKey18(string sUserName)
		{
			string s = (sUserName ?? string.Empty).Trim();
			return s.Length > 18 ? s.Substring(0, 18) : s;
		}

		/// <summary>The user name of a key made by ToUserKey18: the user whose name starts with it.</summary>
		public string FromUserKey18(string sUserKey18)
		{
			string sKey = (sUserKey18 ?? string.Empty).Trim();
			if (sKey.Length < 18)
				return sKey;
			string sName = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT TEXT7 FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND UPPER(TEXT7) LIKE {0} AND ITEM_DELETED IS NULL",
				sKey.ToUpper() + "%"));
			return sName.Length > 0 ? sName : sKey;
		}

		/// <summary>The language of the user sUserName; users have no language of their own here, so empty (the default applies).</summary>
		public string GetLanguage(string sUserName)
		{
			return string.Empty;
		}

		/// <summary>The key of the user's own blob (a picture or signature): AB_BLOB_ and the user key.</summary>
		public string UserBlobItemKey
		{
			get { return "AB_BLOB_" + UserKey18; }
		}
	}

	public static partial class DornenoObjectManager
	{

		/// <summary>
		/// Calls the static method sFunction of the plug-in class that implements interfaceType,
		/// with args; null when there is no plug-in.
		/// </summary>
		public static object InvokeStaticFunction(Type interfaceType, string sFunction, params object[] args)
		{
			object obj = InstantiatePluggableObject(interfaceType, (string)null);
			if (obj == null)
				return null;
			try
			{
				return obj.GetType().InvokeMember(sFunction, System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, null, args);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}
	}
}

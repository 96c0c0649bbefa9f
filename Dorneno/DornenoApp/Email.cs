// Stand-in member here (README "Stand-ins"): ProcessNotificationFile (nothing to prepare).
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// E-mail of an App. A mail is sent by writing it as a mail file (IXVIDEX form) into the
	/// outbox, DocRoot/email/outbox, from where the e-mail sender of the background service
	/// sends it.
	/// </summary>
	public partial class Email
	{
		/// <summary>What to send.</summary>
		public class SendEmailParameter
		{
			/// <summary>Addresses, separated by ';'.</summary>
			public string To { get; set; }
			public string Cc { get; set; }
			/// <summary>A copy goes to the sending user himself.</summary>
			public bool SendCopy { get; set; }
			public string Subject { get; set; }
			public string BodyText { get; set; }
			/// <summary>The body in HTML; sent instead of BodyText when there is one.</summary>
			public string HtmlBodyText { get; set; }
			/// <summary>
			/// The HTML body holds images. The outbox sender resolves the images of every HTML
			/// body, so this needs no mark in the mail file.
			/// </summary>
			public bool ResolveSendEmailImages { get; set; }
			/// <summary>The item the mail is about (DOCKEY of the mail file).</summary>
			public string ItemKey { get; set; }

			/// <summary>Empties all parts, ready for a new mail.</summary>
			public void Initialize()
			{
				To = Cc = Subject = BodyText = HtmlBodyText = ItemKey = string.Empty;
				SendCopy = false;
				ResolveSendEmailImages = false;
			}
		}

		private static readonly Regex m_rxEmailAddress = new Regex(@"^[^@\s<>;,""]+@[^@\s<>;,""]+\.[^@\s<>;,""]+$");

		private readonly App m_App;

		public Email(App app)
		{
			m_App = app;
		}

		/// <summary>True when sAddress is one e-mail address (name@domain.tld).</summary>
		public static bool ValidEmailAddress(string sAddress)
		{
			return !string.IsNullOrEmpty(sAddress) && m_rxEmailAddress.IsMatch(sAddress.Trim());
		}

		/// <summary>Puts the mail in the outbox; false when it has no receiver or can't be written.</summary>
		public bool SendEmail(SendEmailParameter emailParam)
		{
			if (string.IsNullOrEmpty(emailParam.To) && string.IsNullOrEmpty(emailParam.Cc))
				return false;
			try
			{
				string sOutbox = DornenoGlobal.AssemblePath(DornenoGlobal.AssemblePath(m_App.Config.DocRoot, "email"), "outbox");
				Directory.CreateDirectory(sOutbox);
				string sName = "mail" + Guid.NewGuid().ToString("N");
				string sFromAddress = UserEmailAddress();
				StringBuilder sbMail = new StringBuilder();
				sbMail.Append("ixvidex=").Append(sName).Append("\r\n");
				sbMail.Append("to=").Append(OneLine(emailParam.To)).Append("\r\n");
				if (!string.IsNullOrEmpty(emailParam.Cc))
					sbMail.Append("cc=").Append(OneLine(emailParam.Cc)).Append("\r\n");
				if (emailParam.SendCopy && sFromAddress.Length > 0)
					sbMail.Append("bcc=").Append(sFromAddress).Append("\r\n");
				if (sFromAddress.Length > 0)
					sbMail.Append("from=").Append(OneLine(m_App.User.FullName.Length > 0 ? m_App.User.FullName : m_App.User.UserName)).Append(" <").Append(sFromAddress).Append(">\r\n");
				else
					sbMail.Append("from=<DORNENOMAILBOX>\r\n");
				sbMail.Append("subject=").Append(OneLine(emailParam.Subject)).Append("\r\n");
				if (!string.IsNullOrEmpty(emailParam.ItemKey))
					sbMail.Append("dockey=").Append(emailParam.ItemKey).Append("\r\n");
				// An HTML body goes in a file of its own beside the mail file (htmlbody=; not .htm or
				// .html, which would be attached); the lines after body= are the text body.
				if (!string.IsNullOrEmpty(emailParam.HtmlBodyText))
				{
					File.WriteAllText(Path.Combine(sOutbox, sName + ".htmlbody"), emailParam.HtmlBodyText, Encoding.GetEncoding(1252));
					sbMail.Append("htmlbody=").Append(sName).Append(".htmlbody\r\n");
				}
				sbMail.Append("body=\r\n").Append(emailParam.BodyText ?? string.Empty);
				// Written under another name first, so that the sender never reads half a file.
				string sTemp = Path.Combine(sOutbox, sName + ".tmp");
				File.WriteAllText(sTemp, sbMail.ToString(), Encoding.GetEncoding(1252));
				File.Move(sTemp, Path.Combine(sOutbox, sName + ".txt"));
				return true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
		}

		/// <summary>
		/// The address that opens an item: with bFriendlyUrl that of the FRIENDLYURL setting (empty
		/// when it is not set), else Config.ItemPageFullUrl, the item key appended. bAsLink puts it
		/// in angle brackets (&lt;url&gt;), so that mail programs make a link of it; sHtmlText is
		/// the link in HTML, its text the item's display text when bWithDisplayText, else the URL.
		/// </summary>
		public string GetMailURLText(string sItemKey, bool bWithDisplayText, bool bAsLink, out string sHtmlText, bool bFriendlyUrl)
		{
			sHtmlText = string.Empty;
			string sBase = bFriendlyUrl ? Config.Get("FRIENDLYURL") : m_App.Config.ItemPageFullUrl;
			if (sBase.Length == 0 || string.IsNullOrEmpty(sItemKey))
				return string.Empty;
			string sUrl = sBase + sItemKey;
			sHtmlText = "<a href=\"" + HttpUtility.HtmlAttributeEncode(sUrl) + "\">" + HttpUtility.HtmlEncode(bWithDisplayText ? GetFriendlyUrlDisplayText(sItemKey) : sUrl) + "</a>";
			return bAsLink ? "<" + sUrl + ">" : sUrl;
		}

		/// <summary>The text a link to an item shows: its SUBJECT1, else its TEXT1, else its key.</summary>
		public string GetFriendlyUrlDisplayText(string sItemKey)
		{
			System.Data.DataRow dr = m_App.DataConn.SqlFirstRow(new SqlCommandParam { DbCommand = m_App.SqlCommand("SELECT SUBJECT1, TEXT1 FROM ITEM WHERE ITEM_KEY = {0}", sItemKey) });
			if (dr != null)
			{
				foreach (string sField in new string[] { "SUBJECT1", "TEXT1" })
				{
					string sText = DornenoGlobal.ConvertNullAndTrim(dr[sField]);
					if (sText.Length > 0)
						return sText;
				}
			}
			return sItemKey;
		}

		/// <summary>The SMTP server the outbox is sent through (SMTPSERVER setting: host or host:port); empty: none.</summary>
		public string SMTPServer()
		{
			return Config.Get("SMTPSERVER");
		}

		/// <summary>The user the SMTP server is logged on with (SMTPUSER setting); empty: no log-on.</summary>
		public string SMTPUser
		{
			get { return Config.Get("SMTPUSER"); }
		}

		public string SMTPPassword
		{
			get { return Config.Get("SMTPPASSWORD"); }
		}

		/// <summary>The seconds between two rounds of the background service over the outbox (EMAILINTERVAL setting).</summary>
		public int SendInterval
		{
			get { return Math.Max(1, DornenoGlobal.ConvertNullToInt32(Config.Get("EMAILINTERVAL", "30"))); }
		}

		/// <summary>Mail goes through the mail program of Windows (Simple MAPI; USEMAPI setting) instead of SMTP.</summary>
		public bool UseMAPI
		{
			get { return Config.Get("USEMAPI") == "1" || string.Compare(Config.Get("USEMAPI"), "true", true) == 0; }
		}

		/// <summary>
		/// The program's own sender, as "name" &lt;address&gt; (MAILBOXNAME and MAILBOX settings);
		/// mail files name it with from=&lt;DORNENOMAILBOX&gt;.
		/// </summary>
		public string DornenoMailboxFrom()
		{
			return "\"" + Config.Get("MAILBOXNAME", "Dorneno") + "\" <" + Config.Get("MAILBOX", "dorneno@localhost") + ">";
		}

		/// <summary>
		/// Prepares a mail file of the outbox before it is sent. Mail files need nothing here: a
		/// notification mail (sendnotificationstationary=1) gets its stationery when it is sent.
		/// </summary>
		public void ProcessNotificationFile(string sFile)
		{
		}

		/// <summary>
		/// The names a mail file may address instead of an e-mail address: the user names (TEXT7)
		/// of the users that have an address, as TEXT1, with the key of the user's item as ITEM_KEY.
		/// </summary>
		public DataTable GetAllEmailAddresses()
		{
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery(m_App.SqlCommand("SELECT TEXT7 AS TEXT1, ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND ITEM_DELETED IS NULL AND EMAIL1 IS NOT NULL"), ds, "ITEM");
			return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
		}

		/// <summary>The address of an entry written as SMTP:address; false for any other entry.</summary>
		public bool GetEmailIdFromSMTP(string sEntry, ref string sAddress)
		{
			if (sEntry == null || !sEntry.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase))
				return false;
			string sRest = sEntry.Substring(5).Trim();
			if (!ValidEmailAddress(sRest))
				return false;
			sAddress = sRest;
			return true;
		}

		/// <summary>
		/// The e-mail address an entry stands for: the address itself (also from "name &lt;address&gt;"),
		/// or the address (EMAIL1) of the item whose key it is; empty when none.
		/// </summary>
		public string GetSmtpFromEmailAddress(string sEntry)
		{
			string sValue = (sEntry ?? string.Empty).Trim();
			int iStart = sValue.LastIndexOf('<');
			if (iStart >= 0 && sValue.EndsWith(">"))
				sValue = sValue.Substring(iStart + 1, sValue.Length - iStart - 2).Trim();
			if (ValidEmailAddress(sValue))
				return sValue;
			if (sValue.Length == 0 || sValue.Length > 32)
				return string.Empty;
			return m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT EMAIL1 FROM ITEM WHERE ITEM_KEY = {0} AND ITEM_DELETED IS NULL", sValue)).Trim();
		}

		/// <summary>
		/// The contact (CONTACT item) and address (ADDRESS item) of an e-mail address: the contact
		/// with that address and the address it belongs to (ADRCON1); without such a contact, the
		/// address item with that address. Keys not found stay as they are.
		/// </summary>
		public void FindAddressFromEmail(string sEmail, ref string sAddressKey, ref string sContactKey)
		{
			string sContact = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'CONTACT' AND UPPER(EMAIL1) = {0} AND ITEM_DELETED IS NULL", sEmail.Trim().ToUpper()));
			if (sContact.Length > 0)
			{
				sContactKey = sContact;
				string sAddress = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT PARENT_KEY FROM ITEMREL WHERE CHILD_KEY = {0} AND RELTYPE_KEY = 'ADRCON1' AND ITEMREL_DELETED IS NULL", sContact));
				if (sAddress.Length > 0)
					sAddressKey = sAddress;
				return;
			}
			string sAddressItem = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'ADDRESS' AND UPPER(EMAIL1) = {0} AND ITEM_DELETED IS NULL", sEmail.Trim().ToUpper()));
			if (sAddressItem.Length > 0)
				sAddressKey = sAddressItem;
		}

		/// <summary>
		/// The key of the e-mail book of an address, the book its sent mail is kept in: made from
		/// the address, so it is known before the book exists (EnsureEmailBookExists makes it).
		/// </summary>
		public string EmailAddressKey(string sEmail)
		{
			using (MD5 md5 = MD5.Create())
			{
				byte[] abHash = md5.ComputeHash(Encoding.UTF8.GetBytes((sEmail ?? string.Empty).Trim().ToLower()));
				return "EMAILBOOK" + BitConverter.ToString(abHash).Replace("-", string.Empty).Substring(0, 23);
			}
		}

		/// <summary>Makes the e-mail book of an address (a book under the root, named by the address) when there is none.</summary>
		public void EnsureEmailBookExists(string sEmail)
		{
			string sBookKey = EmailAddressKey(sEmail);
			if (m_App.Item.GetItemType(sBookKey).Length > 0)
				return;
			Dorneno.GaltaNia.IGaltaNia book = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("CONTAINER");
			book.Application = m_App;
			book.NewItem("ROOT", "CONTAINER", sBookKey);
			book.ItemDataRow["TEXT1"] = "E-mail " + sEmail.Trim();
			book.ItemDataRow["ITEMTYPE_KEY2"] = "DOCUMENT";
			book.Commit();
		}

		/// <summary>
		/// True when the mail a user sends is to be kept as a document: the user with that address
		/// (USRINFO item) has the variable SAVESENTMAIL set to 1; without it, the SAVESENTMAIL
		/// global variable says.
		/// </summary>
		public bool SaveSentMail(string sFromEmail)
		{
			string sUserItemKey = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND UPPER(EMAIL1) = {0} AND ITEM_DELETED IS NULL", (sFromEmail ?? string.Empty).Trim().ToUpper()));
			if (sUserItemKey.Length > 0)
			{
				string sValue = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT SESSION_VALUE FROM APP_STATUS WHERE STATUS_KEY = 'USERVAR' AND STATUS_LEVEL = 0 AND STATUS_NAME = 'SAVESENTMAIL' AND USER_KEY = {0}",
					m_App.User.UserKey18FromItemKey(sUserItemKey)));
				if (sValue.Length > 0)
					return sValue == "1";
			}
			return m_App.Config.GetGlobalVar("SAVESENTMAIL", "0") == "1";
		}

		/// <summary>The e-mail address of the user (EMAIL1 of his item); empty when he has none.</summary>
		private string UserEmailAddress()
		{
			if (m_App.User.UserItemKey.Length == 0)
				return string.Empty;
			string sAddress = m_App.DataConn.SqlFirstString(m_App.SqlCommand("SELECT EMAIL1 FROM ITEM WHERE ITEM_KEY = {0}", m_App.User.UserItemKey));
			return ValidEmailAddress(sAddress) ? sAddress.Trim() : string.Empty;
		}

		/// <summary>A value for one line of the mail file.</summary>
		private static string OneLine(string sValue)
		{
			return (sValue ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
		}
	}
}

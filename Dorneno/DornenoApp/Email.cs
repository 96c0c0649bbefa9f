using System;
using System.IO;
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
				sbMail.Append("subject=").Append(OneLine(emailParam.Subject)).Append("\r\n");
				if (!string.IsNullOrEmpty(emailParam.ItemKey))
					sbMail.Append("dockey=").Append(emailParam.ItemKey).Append("\r\n");
				// An HTML body goes beside the mail file, which names it; everything after body= is
				// the plain text body.
				if (!string.IsNullOrEmpty(emailParam.HtmlBodyText))
				{
					File.WriteAllText(Path.Combine(sOutbox, sName + ".html"), emailParam.HtmlBodyText, Encoding.UTF8);
					sbMail.Append("htmlbody=").Append(sName).Append(".html\r\n");
				}
				sbMail.Append("body=").Append(emailParam.BodyText ?? string.Empty);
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

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace Dorneno.DornenoNetwork.Mime
{
	/// <summary>
	/// Builds the text of a MIME message (MimeKit does the work): the text and HTML body,
	/// attachments and the inline parts (RelatedAttachments) that the HTML body shows.
	/// </summary>
	public class MimeConstructor
	{
		/// <summary>The sender, as "name" &lt;address&gt; or an address.</summary>
		public string From { get; set; } = string.Empty;
		public string[] To { get; set; } = new string[0];
		public string[] Cc { get; set; } = new string[0];
		/// <summary>Hidden receivers: they are only in the SMTP envelope, never in the text.</summary>
		public string[] Bcc { get; set; } = new string[0];
		public string ReplyTo { get; set; } = string.Empty;
		public string Subject { get; set; } = string.Empty;
		/// <summary>The plain text body.</summary>
		public string Body { get; set; } = string.Empty;
		public string BodyHtml { get; set; } = string.Empty;
		public DateTime Date { get; set; } = DateTime.Now;
		/// <summary>1 high, 3 normal, 5 low (X-Priority).</summary>
		public int Priority { get; set; } = 3;
		/// <summary>The Message-ID, with or without its angle brackets.</summary>
		public string MessageID { get; set; } = string.Empty;
		public List<Attachment> Attachments { get; } = new List<Attachment>();
		/// <summary>Inline parts (by CID) of the HTML body.</summary>
		public List<Attachment> RelatedAttachments { get; } = new List<Attachment>();

		/// <summary>
		/// The message as text. Every part is encoded to 7 bit, so the text survives the ANSI
		/// code page that the caller turns it into.
		/// </summary>
		public string ConstructMime()
		{
			MimeMessage msg = new MimeMessage();
			msg.From.Add(InternetAddress.Parse(From));
			AddAddresses(msg.To, To);
			AddAddresses(msg.Cc, Cc);
			if (!string.IsNullOrEmpty(ReplyTo))
				msg.ReplyTo.AddRange(InternetAddressList.Parse(ReplyTo));
			msg.Subject = Subject ?? string.Empty;
			msg.Date = new DateTimeOffset(Date);
			if (Priority >= 1 && Priority <= 5)
				msg.XPriority = (XMessagePriority)Priority;
			string sId = (MessageID ?? string.Empty).Trim().TrimStart('<').TrimEnd('>');
			msg.MessageId = sId.Length > 0 ? sId : MimeUtils.GenerateMessageId();

			BodyBuilder bb = new BodyBuilder();
			if (!string.IsNullOrEmpty(Body))
				bb.TextBody = Body;
			if (!string.IsNullOrEmpty(BodyHtml))
				bb.HtmlBody = BodyHtml;
			foreach (Attachment a in Attachments)
			{
				MimeEntity part = bb.Attachments.Add(a.FileName, a.FileData);
				if (a.CID.Length > 0)
					part.ContentId = a.CID;
			}
			foreach (Attachment a in RelatedAttachments)
				bb.LinkedResources.Add(a.FileName, a.FileData).ContentId = a.CID;
			msg.Body = bb.ToMessageBody();
			msg.Prepare(EncodingConstraint.SevenBit);

			using (MemoryStream ms = new MemoryStream())
			{
				msg.WriteTo(ms);
				return Encoding.ASCII.GetString(ms.ToArray());
			}
		}

		private static void AddAddresses(InternetAddressList list, string[] asAddresses)
		{
			foreach (string sAddress in asAddresses ?? new string[0])
			{
				if (!string.IsNullOrWhiteSpace(sAddress))
					list.Add(InternetAddress.Parse(sAddress.Trim()));
			}
		}
	}
}

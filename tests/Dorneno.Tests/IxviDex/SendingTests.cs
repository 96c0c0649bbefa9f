/*
 * Checks the e-mail outbox by calling Sending.SendEmail directly. Mail files are written in
 * DocRoot/email/outbox, and a local SmtpSink listens on the SMTPSERVER address. Each test writes
 * key=value header lines, then "body=" followed by the body lines, and sometimes companion files.
 * It then asserts on what the sink received, what is left in the outbox, and what lands in the
 * failed folder. The constructor deletes the whole email folder, and it builds Sending before the
 * outbox exists. One case starts no server, to check the resend stamp.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.IxviDex;
using Dorneno.IxviDex.Mapi;
using MimeKit;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The e-mail outbox as the background service runs it: mail files in
	/// DocRoot/email/outbox, Sending.SendEmail, and the local SMTP server of the SMTPSERVER setting.
	/// </summary>
	[Collection("Database")]
	public class SendingTests : IDisposable
	{
		private readonly App m_App;
		private readonly string m_sEmail;
		private readonly string m_sOutbox;
		/// <summary>
		/// Disposed in Dispose after each test.
		/// </summary>
		private readonly Sending m_Sending;

		public SendingTests(TestDatabase db)
		{
			m_App = db.App;
			// The email folder is removed so the outbox, failed and stationary folders start empty
			// for every test.
			m_sEmail = Path.Combine(m_App.Config.DocRoot, "email");
			if (Directory.Exists(m_sEmail))
				Directory.Delete(m_sEmail, true);
			// Made before the outbox exists, so no folder watcher sends behind the test's back.
			m_Sending = new Sending(m_App);
			m_sOutbox = Directory.CreateDirectory(Path.Combine(m_sEmail, "outbox")).FullName;
		}

		public void Dispose()
		{
			m_Sending.Dispose();
		}

		private SmtpSink StartSmtpServer()
		{
			// The SMTPSERVER setting is a host:port string, which SmtpSink splits at ':'.
			return new SmtpSink(m_App.Email.SMTPServer());
		}

		/// <summary>Writes a file of the outbox (mail files with CRLF lines, as Windows writes them).</summary>
		private string Drop(string sName, params string[] asLines)
		{
			string sFile = Path.Combine(m_sOutbox, sName);
			// Code page 1252 stores é as a single byte. Every line, the last one too, ends in
			// CRLF.
			File.WriteAllText(sFile, string.Join("\r\n", asLines) + "\r\n", Encoding.GetEncoding(1252));
			return sFile;
		}

		private GaltaNias.OGaltaNia NewItem(string sParentKey, string sItemType, string sField, string sValue, string sEmail)
		{
			GaltaNias.OGaltaNia item = (GaltaNias.OGaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
			item.Application = m_App;
			Assert.True(item.NewItem(sParentKey, sItemType));
			item.ItemDataRow[sField] = sValue;
			item.ItemDataRow["EMAIL1"] = sEmail;
			item.Commit();
			return item;
		}

		/// <summary>A user (USRINFO item) with a user name and an address; its key.</summary>
		private string NewUser(string sUserName, string sEmail)
		{
			// The user name goes in TEXT7. A receiver written as that user name is expected to be
			// sent to the user's EMAIL1.
			var user = TestItems.New<GaltaNia.IGaltaNiaUser>(m_App, "USERMENU", "USRINFO", sUserName);
			user.ItemDataRow["TEXT7"] = sUserName;
			user.ItemDataRow["EMAIL1"] = sEmail;
			user.Commit();
			return user.ItemKey;
		}

		[Fact]
		public void SendsAMailFileToEveryReceiverAndEmptiesTheOutbox()
		{
			NewUser("pdekker", "piet@example.org");
			// "to" mixes a plain address with a user name, separated by ';'. Every line after
			// "body=" belongs to the body.
			Drop("mail0001.txt", "ixvidex=mail0001", "to=alice@example.org;pdekker", "cc=carol@example.org", "bcc=dave@example.org",
				"from=Jan Jansen <jan@example.org>", "subject=Minutes", "body=", "The minutes,", "with a caf\u00e9.");
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				MimeMessage msg = Assert.Single(smtp.Messages);
				// The envelope receivers are expected in the order to, cc, bcc, with the user name
				// resolved to its address.
				Assert.Equal(new[] { "alice@example.org", "piet@example.org", "carol@example.org", "dave@example.org" }, SmtpSink.Receivers(msg));
				Assert.Equal("\"Jan Jansen\" <jan@example.org>", msg.From.ToString());
				Assert.Equal("Minutes", msg.Subject);
				Assert.Equal("The minutes,\nwith a caf\u00e9.", msg.TextBody.Replace("\r\n", "\n").TrimEnd());
				// The bcc receiver is in the envelope but gets no Bcc header.
				Assert.Null(msg.Headers["Bcc"]);
				Assert.Empty(Directory.GetFiles(m_sOutbox));
			}
		}

		[Fact]
		public void SendsAnHtmlBodyAndAnAttachment()
		{
			// The htmlbody= line names this file by its name within the outbox.
			File.WriteAllText(Path.Combine(m_sOutbox, "mail0002.body"), "<html><body><p>The <b>report</b></p></body></html>");
			// The attachment bytes are compared unchanged after decoding below.
			File.WriteAllBytes(Path.Combine(m_sOutbox, "report.pdf"), new byte[] { 37, 80, 68, 70, 0, 255 });
			Drop("mail0002.txt", "ixvidex=mail0002", "to=alice@example.org", "from=jan@example.org", "subject=Report",
				"htmlbody=mail0002.body", "attachment=report.pdf", "body=", "The report");
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				MimeMessage msg = Assert.Single(smtp.Messages);
				Assert.Contains("<p>The <b>report</b></p>", msg.HtmlBody);
				// The "body=" text is still sent as the plain-text part next to the HTML.
				Assert.Equal("The report", msg.TextBody.TrimEnd());
				MimePart pdf = (MimePart)Assert.Single(msg.Attachments);
				Assert.Equal("report.pdf", pdf.FileName);
				using (MemoryStream ms = new MemoryStream())
				{
					pdf.Content.DecodeTo(ms);
					Assert.Equal(new byte[] { 37, 80, 68, 70, 0, 255 }, ms.ToArray());
				}
				Assert.Empty(Directory.GetFiles(m_sOutbox));
			}
		}

		[Fact]
		public void AnItemSentAsEMailGoesOutWithItsText()
		{
			var book = NewItem("ROOT", "CONTAINER", "SUBJECT1", "Mail", "");
			var document = NewItem(book.ItemKey, "DOCUMENT", "SUBJECT1", "Quotation 7", "");
			// SendAsEmail writes a mail file to the outbox; SendEmail below sends it. No sender is
			// given, so the test expects the default dorneno@localhost.
			Assert.True(document.SendAsEmail("alice@example.org", "", false, "Your case", "First line\r\nSecond line"));
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				MimeMessage msg = Assert.Single(smtp.Messages);
				Assert.Equal("alice@example.org", msg.To.Mailboxes.Single().Address);
				Assert.StartsWith("First line\nSecond line", msg.TextBody.Replace("\r\n", "\n"));
				Assert.Equal("dorneno@localhost", msg.From.Mailboxes.Single().Address);
			}
		}

		[Fact]
		public void TheStationeryAndItsImagesGoAlongAsInlineParts()
		{
			// The folder is spelled "stationary", as the code reads it. Its HTML has an image with
			// a relative src and a div with id "mail" where the body goes.
			string sStationery = Directory.CreateDirectory(Path.Combine(m_sEmail, "stationary", "default")).FullName;
			File.WriteAllText(Path.Combine(sStationery, "stationary.html"), "<html><head></head><body><img src=\"logo.png\"/><div id=\"mail\"></div></body></html>");
			File.WriteAllBytes(Path.Combine(sStationery, "logo.png"), new byte[] { 1, 2, 3 });
			Drop("mail0003.txt", "ixvidex=mail0003", "to=alice@example.org", "from=jan@example.org", "subject=Letter", "body=", "Dear Alice");
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				MimeMessage msg = Assert.Single(smtp.Messages);
				MimePart logo = (MimePart)Assert.Single(msg.BodyParts, p => p.ContentType.MediaType == "image");
				// The relative src is expected to be rewritten to the inline part's Content-ID.
				Assert.Contains("<img src=\"cid:" + logo.ContentId + "\"", msg.HtmlBody);
				Assert.Contains("<div id=\"mail\">Dear Alice</div>", msg.HtmlBody);
			}
		}

		[Fact]
		public void WhenTheServerCannotBeReachedTheFileStaysWithAResendStamp()
		{
			// No SmtpSink is started here, so sending cannot connect.
			Drop("mail0004.txt", "ixvidex=mail0004", "to=alice@example.org", "from=jan@example.org", "subject=Later", "body=", "Text");

			m_Sending.SendEmail();

			string sFile = Assert.Single(Directory.GetFiles(m_sOutbox));
			Assert.Equal("mail0004.txt", Path.GetFileName(sFile));
			string sStamp = File.ReadAllLines(sFile).Single(l => l.StartsWith("resendafter="));
			// Substring(12) skips "resendafter=", which is 12 characters. The stamp is expected
			// about an hour from now, checked within 59 to 61 minutes.
			DateTime dtResend = DateTime.ParseExact(sStamp.Substring(12), "yyyyMMddHHmmss", null);
			Assert.InRange(dtResend, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
			Assert.False(Directory.Exists(Path.Combine(m_sEmail, "failed")));
		}

		[Fact]
		public void AMailThatWaitsForTheServerKeepsTheImagesOfItsHtmlBody()
		{
			// With SendHTMLAttachmentAsBody set, the relattachment image must survive a failed
			// send so the retry can use it.
			m_Sending.SendHTMLAttachmentAsBody = true;
			string sImage = Path.Combine(m_sOutbox, "logo.png");
			File.WriteAllBytes(sImage, new byte[] { 1, 2, 3 });
			Drop("mail0008.txt", "ixvidex=mail0008", "to=alice@example.org", "from=jan@example.org", "subject=Later", "relattachment=logo.png", "body=", "Text");

			m_Sending.SendEmail();

			Assert.Contains("resendafter=", File.ReadAllText(Path.Combine(m_sOutbox, "mail0008.txt")));
			Assert.True(File.Exists(sImage));
		}

		[Theory]
		[InlineData("ixvidex")]
		[InlineData("IXVIDEX")]
		public void AFileThatCannotBeSentGoesToFailedWithItsReasonAndTheSenderGetsAReport(string sHeader)
		{
			// "nobody-known" is neither an address nor a known user name, so the message has no
			// receivers.
			Drop("mail0005.txt", sHeader + "=mail0005", "to=nobody-known", "from=Jan Jansen <jan@example.org>", "subject=Lost", "body=", "Text");
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				Assert.Empty(Directory.GetFiles(m_sOutbox));
				string sFailed = Assert.Single(Directory.GetFiles(Path.Combine(m_sEmail, "failed")));
				string[] asLines = File.ReadAllLines(sFailed);
				Assert.Equal(sHeader + "=mail0005", asLines[0]);
				Assert.Equal("failreason=The message has no receivers", asLines[1]);
				MimeMessage report = Assert.Single(smtp.Messages);
				// The error report goes back to the from address only.
				Assert.Equal(new[] { "jan@example.org" }, SmtpSink.Receivers(report));
				Assert.Equal("Fout bij verzending van e-mail 'Lost'", report.Subject);
			}
		}

		[Fact]
		public void AFileThatIsNotAMailFileIsLeftOut()
		{
			// Without an ixvidex= line the file is not treated as mail. It stays in the outbox,
			// nothing is sent, and no failed folder is made.
			string sFile = Drop("mail0006.txt", "to=alice@example.org", "subject=No header", "body=", "Text");
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				Assert.Empty(smtp.Messages);
				Assert.Equal(new[] { sFile }, Directory.GetFiles(m_sOutbox));
				Assert.False(Directory.Exists(Path.Combine(m_sEmail, "failed")));
			}
		}

		[Fact]
		public void TheSentMailIsKeptAsADocumentWithItsAttachmentWhenTheSenderAsksForIt()
		{
			string sUserKey = NewUser("mvos", "maria@example.org");
			// Sets the user variable SAVESENTMAIL to 1 for the sender. APP_STATUS is keyed by the
			// first 18 characters of the user's item key. INSERT IGNORE keeps a LINKEMAILADDRESS
			// row if one already exists.
			m_App.DataConn.SqlExec("INSERT INTO APP_STATUS (USER_KEY, STATUS_KEY, STATUS_LEVEL, STATUS_NAME, SESSION_VALUE) VALUES (" +
				m_App.DataConn.SqlEncode(sUserKey.Substring(0, 18)) + ", 'USERVAR', 0, 'SAVESENTMAIL', '1')");
			m_App.DataConn.SqlExec("INSERT IGNORE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('LINKEMAILADDRESS', '1')");
			GaltaNias.OGaltaNia book = NewItem("ROOT", "CONTAINER", "TEXT1", "Cases", "");
			GaltaNias.OGaltaNia folder = NewItem(book.ItemKey, "FOLDER", "TEXT1", "Case 7", "");
			// The address item's EMAIL1 equals the mail's "to", which is what the ADDRESSDOC1 link
			// is expected to come from.
			GaltaNias.OGaltaNia address = NewItem(book.ItemKey, "ADDRESS", "COMPANY", "Alice & Co", "info@alice.example.org");
			File.WriteAllText(Path.Combine(m_sOutbox, "notes.txt"), "notes");
			Drop("mail0007.txt", "ixvidex=mail0007", "to=info@alice.example.org", "cc=carol@example.org", "from=Maria Vos <maria@example.org>",
				"subject=Case 7", "dockey=" + folder.ItemKey, "attachment=notes.txt", "body=", "About case 7");
			using (SmtpSink smtp = StartSmtpServer())
			{
				m_Sending.SendEmail();

				Assert.Single(smtp.Messages);
				// The saved document is looked up under the item that EmailAddressKey returns for
				// the sender's address.
				string sBookKey = m_App.Email.EmailAddressKey("maria@example.org");
				GaltaNias.OGaltaNia document = (GaltaNias.OGaltaNia)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(
					m_App.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = " + m_App.DataConn.SqlEncode(sBookKey)), m_App);
				Assert.Equal("DOCUMENT", document.ItemType);
				Assert.Equal("Case 7", document.ItemDataRow["SUBJECT1"]);
				Assert.Equal("\"Maria Vos\" <maria@example.org>", document.ItemDataRow["EMAIL1"]);
				Assert.Equal("info@alice.example.org", document.ItemDataRow["EMAIL2"]);
				Assert.Equal("carol@example.org", document.ItemDataRow["EMAIL3"]);
				// The file name of a BLOB is its SUBJECT2 (notes(1).txt when the store has a notes.txt already).
				Assert.StartsWith("notes", m_App.DataConn.SqlFirstString("SELECT SUBJECT2 FROM ITEM WHERE ITEMTYPE_KEY = 'BLOB' AND IT_PARENT_KEY = " + m_App.DataConn.SqlEncode(document.ItemKey)));
				Assert.Equal(new[] { folder.ItemKey }, document.GetRelItemKeys("FOLDER", "FOLDERMAIL", false));
				// Each relation is expected to link exactly one item.
				Assert.Equal(new[] { address.ItemKey }, document.GetRelItemKeys("ADDRESS", "ADDRESSDOC1", false));
			}
		}

		[Fact]
		public void TheReplyToAnUnregisteredSenderIsSentWithItsImage()
		{
			// An incoming message from a sender who is not registered. SendDenyMessage answers it.
			Message received = new Message { Subject = "Question", MessageDate = new DateTime(2024, 3, 1, 9, 30, 0), TextMessage = "Can you help?" };
			using (SmtpSink smtp = StartSmtpServer())
			{
				new OutgoingMessage(m_App).SendDenyMessage("stranger@example.org", received);

				MimeMessage msg = Assert.Single(smtp.Messages);
				Assert.Equal(new[] { "stranger@example.org" }, SmtpSink.Receivers(msg));
				Assert.Equal("Niet geregistreerd: Question", msg.Subject);
				Assert.Contains(m_App.LoadString("EMAIL_NOTREGISTERED"), msg.TextBody);
				Assert.Contains("Can you help?", msg.TextBody);
				MimePart image = (MimePart)Assert.Single(msg.BodyParts, p => p.ContentType.MediaType == "image");
				// The reply carries one inline image with Content-ID EXCLAMATION, which its HTML
				// references as cid:EXCLAMATION.
				Assert.Equal("EXCLAMATION", image.ContentId);
				Assert.Contains("cid:EXCLAMATION", msg.HtmlBody);
			}
		}

		[Fact]
		public void InstallStationaryWritesTheNotificationImages()
		{
			// The six expected file names are sorted ordinally, so the comparison does not depend
			// on the file system's listing order.
			m_Sending.InstallStationary();

			string sFolder = Path.Combine(m_sEmail, "stationary", "notifications");
			Assert.Equal(new[] { "Dorneno_logo.png", "GotoNoti_EN.png", "GotoNoti_NL.png", "JOIN_EN.png", "JOIN_NL.png", "nophoto.png" },
				Directory.GetFiles(sFolder).Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal).ToArray());
		}
	}
}

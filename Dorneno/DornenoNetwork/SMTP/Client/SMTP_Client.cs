using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Dorneno.DornenoNetwork.SMTP.Client
{
	/// <summary>Why a message was not sent.</summary>
	public enum SMTP_ErrorType
	{
		/// <summary>Any other error.</summary>
		UnKnown,
		/// <summary>The server could not be reached, or the connection broke: worth a retry.</summary>
		SenderNotRegistered,
		/// <summary>The server refused the message for its size.</summary>
		DataTooBig,
		/// <summary>The server refused a receiver, or there is none.</summary>
		NoRecipients
	}

	/// <summary>An error of the SMTP client.</summary>
	public class SMTP_Error : EventArgs
	{
		public SMTP_Error(SMTP_ErrorType errorType, string sErrorText)
		{
			ErrorType = errorType;
			ErrorText = sErrorText;
		}

		public SMTP_ErrorType ErrorType { get; private set; }
		public string ErrorText { get; private set; }
	}

	/// <summary>How much of the message has been sent.</summary>
	public class PartOfMessage_EventArgs : EventArgs
	{
		public PartOfMessage_EventArgs(long lTotalSent)
		{
			TotalSent = lTotalSent;
		}

		public long TotalSent { get; private set; }
	}

	public delegate void SMTP_ErrorEventHandler(object sender, SMTP_Error e);

	public delegate void PartOfMessageEventHandler(object sender, PartOfMessage_EventArgs e);

	/// <summary>
	/// Sends a message text to its receivers through the SMTP server SmartHost ("host" or
	/// "host:port", with user and password when the server asks for them); MailKit does the work.
	/// Send returns false on failure, with LastError and LastErrorType set and the Error event
	/// raised. Direct delivery to each receiver's own server (no smart host) is not done here.
	/// </summary>
	public class SMTP_Client
	{
		public string SmartHost { get; set; } = string.Empty;
		public bool UseSmartHost { get; set; }
		public string SmtpUser { get; set; } = string.Empty;
		public string SmtpPassword { get; set; } = string.Empty;
		public string LastError { get; private set; } = string.Empty;
		public SMTP_ErrorType LastErrorType { get; private set; }

		public event SMTP_ErrorEventHandler Error;
		public event PartOfMessageEventHandler PartOfMessageIsSent;

		/// <summary>Sends the message in stream (MIME text) to asRecipients, with sFrom (empty: the From of the message) as the envelope sender.</summary>
		public bool Send(string[] asRecipients, string sFrom, Stream stream)
		{
			LastError = string.Empty;
			LastErrorType = SMTP_ErrorType.UnKnown;
			if (!UseSmartHost || string.IsNullOrEmpty(SmartHost))
				return Fail(SMTP_ErrorType.UnKnown, "No SMTP server is set: direct delivery is not supported");
			List<MailboxAddress> lstRecipients = new List<MailboxAddress>();
			foreach (string sRecipient in asRecipients)
			{
				if (!string.IsNullOrWhiteSpace(sRecipient))
					lstRecipients.Add(ParseMailbox(sRecipient));
			}
			if (lstRecipients.Count == 0)
				return Fail(SMTP_ErrorType.NoRecipients, "The message has no receivers");
			MimeMessage msg = MimeMessage.Load(stream);

			using (SmtpClient client = new SmtpClient())
			{
				try
				{
					string[] asHost = SmartHost.Split(':');
					client.Connect(asHost[0], asHost.Length > 1 ? int.Parse(asHost[1]) : 25, SecureSocketOptions.Auto);
				}
				catch (Exception ex) when (ex is SocketException || ex is IOException || ex is SslHandshakeException || ex is SmtpProtocolException || ex is TimeoutException)
				{
					return Fail(SMTP_ErrorType.SenderNotRegistered, "Connection to " + SmartHost + " failed: " + ex.Message);
				}
				try
				{
					if (!string.IsNullOrEmpty(SmtpUser))
						client.Authenticate(SmtpUser, SmtpPassword ?? string.Empty);
					client.Send(msg, string.IsNullOrWhiteSpace(sFrom) ? msg.From.Mailboxes.First() : ParseMailbox(sFrom), lstRecipients, default, PartOfMessageIsSent != null ? new Progress(this) : null);
					client.Disconnect(true);
					return true;
				}
				catch (SmtpCommandException ex)
				{
					if (ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
						return Fail(SMTP_ErrorType.NoRecipients, ex.Message + " (" + ex.Mailbox + ")");
					return Fail(ex.StatusCode == SmtpStatusCode.ExceededStorageAllocation ? SMTP_ErrorType.DataTooBig : SMTP_ErrorType.UnKnown, ex.Message);
				}
				catch (Exception ex) when (ex is IOException || ex is SmtpProtocolException || ex is SocketException)
				{
					return Fail(SMTP_ErrorType.SenderNotRegistered, "Connection to " + SmartHost + " broke: " + ex.Message);
				}
				catch (Exception ex)
				{
					return Fail(SMTP_ErrorType.UnKnown, ex.Message);
				}
			}
		}

		private static MailboxAddress ParseMailbox(string sAddress)
		{
			return MailboxAddress.Parse(sAddress.Trim());
		}

		private bool Fail(SMTP_ErrorType errorType, string sError)
		{
			LastError = sError;
			LastErrorType = errorType;
			Error?.Invoke(this, new SMTP_Error(errorType, sError));
			return false;
		}

		/// <summary>Passes MailKit's progress on as PartOfMessageIsSent.</summary>
		private class Progress : ITransferProgress
		{
			private readonly SMTP_Client m_Client;

			public Progress(SMTP_Client client)
			{
				m_Client = client;
			}

			public void Report(long lBytesTransferred, long lTotalSize)
			{
				Report(lBytesTransferred);
			}

			public void Report(long lBytesTransferred)
			{
				m_Client.PartOfMessageIsSent?.Invoke(m_Client, new PartOfMessage_EventArgs(lBytesTransferred));
			}
		}
	}
}

// Stand-in for Windows Simple MAPI (the mail program's own sending, through MAPI32.DLL), which
// does not exist here. SendNewMail sends nothing: it traces that and returns false. Message only
// holds the values it is given.
using System;
using System.Collections;
using System.Diagnostics;

namespace Dorneno.IxviDex.Mapi
{
	public static class Session
	{
		/// <summary>Sends nothing (no Simple MAPI here) and returns false.</summary>
		public static bool SendNewMail(string sSubject, string sText, string sTo, string sCc, string sBcc, string sAttachments, string sReplyTo)
		{
			Trace.WriteLine("Simple MAPI is not available here: the mail '" + sSubject + "' to " + sTo + " was not sent");
			return false;
		}
	}

	/// <summary>A received message.</summary>
	public class Message
	{
		public string Subject { get; set; } = string.Empty;
		public DateTime MessageDate { get; set; }
		public string TextMessage { get; set; } = string.Empty;
		/// <summary>Its attachments (Dorneno.DornenoNetwork.Mime.Attachment), or null.</summary>
		public IList Attachments { get; set; }
	}
}

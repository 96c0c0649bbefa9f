using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MimeKit;

namespace Dorneno.Tests
{
	/// <summary>
	/// A local SMTP server (Debian's python3-aiosmtpd) on the address of the SMTPSERVER setting,
	/// keeping what it receives in a mail folder; each message has its envelope receivers in X-RcptTo.
	/// </summary>
	public sealed class SmtpSink : IDisposable
	{
		private readonly TempFolder m_Folder = new TempFolder();
		private readonly Process m_Server;

		public SmtpSink(string sHostPort)
		{
			string[] asHost = sHostPort.Split(':');
			string sMaildir = Path.Combine(m_Folder.Path, "maildir");
			m_Server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l " + sHostPort + " -c aiosmtpd.handlers.Mailbox " + sMaildir) { UseShellExecute = false });
			for (int i = 0; i < 100; i++)
			{
				try
				{
					using (new TcpClient(asHost[0], int.Parse(asHost[1])))
						return;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
			throw new InvalidOperationException("The SMTP server did not start (python3-aiosmtpd installed?)");
		}

		/// <summary>The messages received so far.</summary>
		public List<MimeMessage> Messages
		{
			get
			{
				string sNew = Path.Combine(m_Folder.Path, "maildir", "new");
				if (!Directory.Exists(sNew))
					return new List<MimeMessage>();
				return Directory.GetFiles(sNew).OrderBy(File.GetLastWriteTimeUtc).Select(f => MimeMessage.Load(f)).ToList();
			}
		}

		public static string[] Receivers(MimeMessage msg)
		{
			return msg.Headers["X-RcptTo"].Split(',').Select(s => s.Trim()).ToArray();
		}

		public void Dispose()
		{
			m_Server.Kill();
			m_Server.WaitForExit();
			m_Folder.Dispose();
		}
	}
}

using System;
using System.IO;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.IxviDex;
using Mono.Unix;
using Mono.Unix.Native;

namespace Dorneno.BackgroundService
{
	/// <summary>
	/// The background service: sends the mail files of the outbox (DocRoot/email/outbox) as they
	/// come in and every EMAILINTERVAL seconds, and runs the scan watchers of the SCANWATCHERn
	/// settings, until SIGTERM or Ctrl+C stops it. Settings: DornenoBackgroundService.exe.config.
	/// </summary>
	internal static class Program
	{
		private static int Main()
		{
			App app = new App("DornenoBackgroundService");
			if (!app.Init())
			{
				Console.Error.WriteLine("No database: see the CONNECTSTRING setting and the trace above.");
				return 1;
			}
			Directory.CreateDirectory(Path.Combine(Path.Combine(app.Config.DocRoot, "email"), "outbox"));
			using (Sending sending = new Sending(app))
			using (ManualResetEvent stop = new ManualResetEvent(false))
			{
				sending.InstallStationary();
				// The timer: a round over the outbox, then a wait of EMAILINTERVAL seconds.
				Thread timer = new Thread(delegate ()
				{
					do
						sending.SendEmail();
					while (!stop.WaitOne(app.Email.SendInterval * 1000));
				});
				timer.Start();
				Dorneno.Scanning.ScanJobMonitor scanning = Dorneno.Scanning.ScanningStart.Start(app);
				Console.WriteLine("Sending the mail of " + Path.Combine(app.Config.DocRoot, "email/outbox") + "; SIGTERM or Ctrl+C stops.");
				UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
				stop.Set();
				scanning.Stop();
				scanning.Dispose();
				timer.Join();
			}
			app.Dispose();
			return 0;
		}
	}
}

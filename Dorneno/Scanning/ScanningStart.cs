using System.Collections.Specialized;
using Dorneno.DornenoApp;

namespace Dorneno.Scanning
{
	/// <summary>
	/// Starts the scanning of a program: a ScanJobMonitor with the settings of its config file
	/// and one ScanWatcher per setting SCANWATCHER1, SCANWATCHER2, ... (numbered from 1 without
	/// gaps), each "INPUT=folder;OUTPUT=folder;FAXNAME=name;SUBDIRS=1" (FAXNAME and SUBDIRS may
	/// be left out). The monitor's timer then drives the watchers until it is stopped.
	/// </summary>
	public static class ScanningStart
	{
		public static ScanJobMonitor Start(App app)
		{
			ScanJobMonitor sjm = new ScanJobMonitor(app);
			for (int i = 1; sjm.Configuration["SCANWATCHER" + i] != null; i++)
			{
				NameValueCollection nvWatcher = BarcodeConfig.ParseSettings(sjm.Configuration["SCANWATCHER" + i]);
				ScanWatcher watcher = new ScanWatcher();
				watcher.InputDirectory = nvWatcher["INPUT"] ?? string.Empty;
				watcher.OutputDirectory = nvWatcher["OUTPUT"] ?? string.Empty;
				watcher.FaxName = nvWatcher["FAXNAME"] ?? string.Empty;
				watcher.IncludeSubDirectories = nvWatcher["SUBDIRS"] == "1";
				watcher.ScanJobMonitor = sjm;
			}
			sjm.Start();
			return sjm;
		}
	}
}

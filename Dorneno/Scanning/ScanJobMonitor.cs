using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Timers;
using Dorneno.Configuration;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoImage;

namespace Dorneno.Scanning
{
	/// <summary>
	/// Runs the scan jobs of the ScanWatchers: its timer makes them crawl their folders, it
	/// holds the jobs that wait, completes batches and checks barcodes against the items of the
	/// database. Settings (the program's appSettings, names ignore case):
	/// ScanWatchIntervalSeconds (10), ScanFileMonitorDelaySeconds (30: how long a file must stay
	/// unchanged before it is taken), ScanBlankPageComplexity and ScanBlankPageComplexityColor
	/// (0: no page is blank; see Imaging.BitmapComplexity), DetectQRSplitterPages (0),
	/// ScanSingleThreaded (0: the timer drives the watchers), ScanTempPath (the App's temp path),
	/// ExcludedScansourceSubDirs ("|NAME|NAME|": sub folders that are not crawled).
	/// </summary>
	public class ScanJobMonitor : IDisposable
	{
		private readonly App m_App;
		private readonly NameValueCollection m_nvConfiguration;
		private readonly Timer m_tmrDirectoryWatch;
		private readonly ArrayList m_alJobs = ArrayList.Synchronized(new ArrayList());
		private readonly Hashtable m_htOutputDirectories = Hashtable.Synchronized(new Hashtable());	// input folder -> output folder of its jobs

		/// <summary>A monitor with the settings of the program's config file.</summary>
		public ScanJobMonitor(App app) : this(app, AppSettings.Read())
		{
		}

		/// <summary>A monitor with these settings; app (may be null) gives the database for barcode checks.</summary>
		public ScanJobMonitor(App app, NameValueCollection nvConfiguration)
		{
			m_App = app;
			m_nvConfiguration = nvConfiguration;
			m_tmrDirectoryWatch = new Timer(GetInt("ScanWatchIntervalSeconds", 10) * 1000.0);
			Assembly entry = Assembly.GetEntryAssembly();
			ProcessName = entry != null ? entry.GetName().Name : Process.GetCurrentProcess().ProcessName;
		}

		public NameValueCollection Configuration
		{
			get { return m_nvConfiguration; }
		}

		/// <summary>Ticks the watchers (see Start, Stop).</summary>
		public Timer DirectoryWatchTimer
		{
			get { return m_tmrDirectoryWatch; }
		}

		/// <summary>The watchers are not driven by the timer: the host calls their LoopThroughDirectory.</summary>
		public bool SingleThreaded
		{
			get { return GetInt("ScanSingleThreaded", 0) == 1; }
		}

		/// <summary>The program's name (DornenoBackgroundService leaves .DSI files alone).</summary>
		public string ProcessName { get; set; }

		public int ScanFileMonitorDelaySeconds
		{
			get { return GetInt("ScanFileMonitorDelaySeconds", 30); }
		}

		public int ScanBlankPageComplexity
		{
			get { return GetInt("ScanBlankPageComplexity", 0); }
		}

		public int ScanBlankPageComplexityColor
		{
			get { return GetInt("ScanBlankPageComplexityColor", 0); }
		}

		public bool DetectQRSplitterPages
		{
			get { return GetInt("DetectQRSplitterPages", 0) == 1; }
		}

		/// <summary>The folder of the page images while a job runs.</summary>
		public string TempPath
		{
			get { return m_nvConfiguration["ScanTempPath"] ?? (m_App != null ? m_App.Config.TempPath : Path.GetTempPath()); }
		}

		/// <summary>Held while a job reads its pages.</summary>
		internal object SyncRoot
		{
			get { return m_alJobs.SyncRoot; }
		}

		public void Start()
		{
			m_tmrDirectoryWatch.Start();
		}

		public void Stop()
		{
			m_tmrDirectoryWatch.Stop();
		}

		public void Dispose()
		{
			m_tmrDirectoryWatch.Dispose();
		}

		/// <summary>A new job for a scanned file; it is held until FinishScanJob.</summary>
		public ScanJob CreateScanJob(string sFile)
		{
			ScanJob job = new ScanJob(this, sFile);
			m_alJobs.Add(job);
			return job;
		}

		/// <summary>The job held for a scanned file; null when there is none.</summary>
		public ScanJob FindScanJob(string sFile)
		{
			lock (m_alJobs.SyncRoot)
				foreach (ScanJob job in m_alJobs)
					if (string.Compare(job.SourceFile, sFile, true) == 0)
						return job;
			return null;
		}

		/// <summary>The job is done (written or given up): it is no longer held.</summary>
		internal void FinishScanJob(ScanJob job)
		{
			m_alJobs.Remove(job);
			if (job.OutputDirectory != null)
				m_htOutputDirectories[Path.GetDirectoryName(job.SourceFile)] = job.OutputDirectory;
		}

		/// <summary>
		/// The scanner wrote sDsiFile last, after every file of its batch (the files of the same
		/// name in its folder). Once no job of the batch waits, the batch's documents go from the
		/// work folder to the output folder of the barcode config, and the .DSI file goes beside
		/// them (without barcode config: to the output folder of the folder's jobs; it stays
		/// while none is known).
		/// </summary>
		public void ScanBatchCompleted(string sDsiFile, BarcodeConfig cfg)
		{
			string sBatch = Path.GetFileNameWithoutExtension(sDsiFile);
			string sFolder = Path.GetDirectoryName(sDsiFile);
			lock (m_alJobs.SyncRoot)
				foreach (ScanJob job in m_alJobs)
					if (Path.GetDirectoryName(job.SourceFile) == sFolder && string.Compare(Path.GetFileNameWithoutExtension(job.SourceFile), sBatch, true) == 0)
						return;

			string sOutput = (cfg != null && cfg.OutputPath.Length > 0) ? cfg.OutputPath : (string)m_htOutputDirectories[sFolder];
			if (sOutput == null)
				return;
			Directory.CreateDirectory(sOutput);
			if (cfg != null && cfg.WorkPath.Length > 0 && cfg.WorkPath != cfg.OutputPath && Directory.Exists(cfg.WorkPath))
				foreach (string sFile in Directory.GetFiles(cfg.WorkPath, sBatch + "_*"))
					File.Move(sFile, Path.Combine(sOutput, Path.GetFileName(sFile)));
			string sTarget = Path.Combine(sOutput, Path.GetFileName(sDsiFile));
			if (File.Exists(sTarget))
				File.Delete(sTarget);
			File.Move(sDsiFile, sTarget);
		}

		/// <summary>Gives an Imaging the blank page thresholds.</summary>
		public void SetImagingConfiguration(ref Imaging img)
		{
			img.MaxEmptyPageComplexity = ScanBlankPageComplexity;
			img.MaxEmptyPageComplexityColor = ScanBlankPageComplexityColor;
		}

		/// <summary>
		/// The code is the barcode of an item in the database (with a barcode config), or the
		/// key or barcode of an item (without, as for the key in a QR code). False without database.
		/// </summary>
		public bool IsValidBarcode(string sBarcode, BarcodeConfig cfg)
		{
			if (m_App == null || m_App.DataConn == null || string.IsNullOrEmpty(sBarcode))
				return false;
			IElsaRio db = m_App.DataConn;
			string sSql = "SELECT COUNT(*) FROM ITEM WHERE BARCODE=" + db.FormatParam("Code");
			if (cfg == null)
				sSql += " OR ITEM_KEY=" + db.FormatParam("Code");
			return db.SqlFirstNum(db.CreateCommand(sSql, new CommandParameter { ParameterName = "Code", Value = sBarcode, DataType = DbDataType.String })) > 0;
		}

		private int GetInt(string sName, int iDefault)
		{
			int iValue;
			return int.TryParse(m_nvConfiguration[sName], out iValue) ? iValue : iDefault;
		}
	}
}

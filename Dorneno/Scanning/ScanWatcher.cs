/*
 * Scans an input directory each time the ScanJobMonitor's watch timer fires and passes the scan
 * files it finds to the monitor. Files are handled by type in a fixed order: TIFF, PDF, HPS, and
 * then DSI batch files. Within each type, files are sorted by ascending date. ProcessCrawlFiles
 * acts as a delay gate, so a file is not taken until MayProcessFile allows it. The file's record
 * is removed once a TIFF or PDF is accepted. When IncludeSubDirectories is set, the immediate
 * subdirectories are also scanned, except for excluded names.
 */
using System;
using Dorneno.FileComparers;
using System.IO;
using System.Timers;
using Dorneno.DornenoImage;
using System.Diagnostics;

namespace Dorneno.Scanning
{
	/// <summary>
	/// Summary description for ScanWatcher.
	/// </summary>
	public class ScanWatcher
	{
		string m_sInputDirectory = null;
		string m_sOutputDirectory = null;
		ScanJobMonitor m_sjmParent = null;
		bool m_bIncludeSubDirectories = false;
		/// <summary>
		/// Set for the length of a crawl so that a timer event arriving during that crawl returns
		/// at once instead of crawling in parallel.
		/// </summary>
		protected bool m_bProcessing = false;
		string m_sFaxName = string.Empty;
		/// <summary>
		/// Created lazily on the first MayProcessFile call and then kept, so its per-file records
		/// persist across timer ticks.
		/// </summary>
		ProcessCrawlFiles m_CrawlFiles = null;
		BarcodeConfig m_oBarcodeWatcherConfig = null;

		/// <summary>
		/// Watched directory.
		/// </summary>
		public string InputDirectory
		{
			get
			{
				return m_sInputDirectory;
			}
			set
			{
				m_sInputDirectory = value;
			}
		}
		
		public string OutputDirectory
		{
			get
			{
				return m_sOutputDirectory;
			}
			set
			{
				m_sOutputDirectory = value;				
			}
		}
		
		public ScanJobMonitor ScanJobMonitor
		{
			get
			{
				return m_sjmParent;
			}
			set
			{
				m_sjmParent = value;
				// Only a monitor that is not single-threaded drives this watcher through its
				// DirectoryWatchTimer. Otherwise LoopThroughDirectory must be called by other
				// code.
				if (!m_sjmParent.SingleThreaded)
					m_sjmParent.DirectoryWatchTimer.Elapsed += new ElapsedEventHandler(LoopThroughDirectory);
			}
		}

		public BarcodeConfig BarcodeWatcherConfig
		{
			get
			{
				return m_oBarcodeWatcherConfig;
			}
			set
			{
				m_oBarcodeWatcherConfig = value;

				// Empty paths in the config leave the current directories unchanged. A non-empty
				// OutputPath makes the watcher write to WorkPath.
				if (value != null)
				{
					if (value.InputPath.Length > 0)
						this.InputDirectory = value.InputPath;
					if (value.OutputPath.Length > 0)
						this.OutputDirectory = value.WorkPath;	// Use work path? will be moved after extracting pids, etc.
					this.IncludeSubDirectories = value.IncludeSubDirectories;
				}
			}
		}


		internal ProcessCrawlFiles CrawlFiles
		{
			get
			{
				return m_CrawlFiles;
			}
		}

		public bool IncludeSubDirectories
		{
			get
			{
				return m_bIncludeSubDirectories;
			}
			set
			{
				m_bIncludeSubDirectories = value;
			}
		}

		public string FaxName
		{
			get
			{
				return m_sFaxName;
			}
			set
			{
				m_sFaxName = value;
			}
		}


		//Loop through Directory every Elapsed() time
		public virtual void LoopThroughDirectory(Object sender, ElapsedEventArgs e)
		{
			try
			{
				if (m_bProcessing)
					return;

				m_bProcessing = true;
				CrawlDir(InputDirectory, string.Empty);
				// CrawlDir catches its own exceptions, so this reset is reached after every crawl
				// that starts.
				m_bProcessing = false;
			}
			catch(Exception ex)
			{
				Trace.Write(ex);
			}
		}


		bool CrawlDir(string sInputDirectory, string sRelativePath)
		{
			try
			{
				if (sInputDirectory.Length == 0)
					return false;

				// The %USER% placeholder is dropped and not replaced, so "C:\Scans\%USER%" becomes
				// "C:\Scans\".
				sInputDirectory = sInputDirectory.Replace("%USER%", string.Empty);

				if (DornenoFso.DirectoryExists(sInputDirectory))
				{
					string sOutputDirectory = this.OutputDirectory.Replace("%USER%", string.Empty);

					if (this.BarcodeWatcherConfig == null)
						// Barcode config can have a fixed output path
						sOutputDirectory = Path.Combine(sOutputDirectory, sRelativePath);

					// HP9100 TIFFs are skipped here. A TIFF whose AddToJobMonitor returns false
					// keeps its crawl record and is offered again on a later tick.
					string[] aFiles = DornenoFso.GetFiles(sInputDirectory, @"*.tif");
					if ((aFiles != null) && (aFiles.Length > 0))
					{
						Array.Sort(aFiles, new SortFilesByAscendingDate());

						for (int i=0; i<aFiles.Length; i++)
							if (MayProcessFile(aFiles[i]))
								if (!HP9100Tiff.IsHP9100Tiff(aFiles[i]))
									if (new MultiPageTiff(aFiles[i]).AddToJobMonitor(sOutputDirectory, this.FaxName, this.ScanJobMonitor, this.BarcodeWatcherConfig))
										RemoveCrawlFile(aFiles[i]);
					}

					aFiles = DornenoFso.GetFiles(sInputDirectory, @"*.pdf");
					if ((aFiles != null) && (aFiles.Length > 0))
					{
						Array.Sort(aFiles, new SortFilesByAscendingDate());

						for (int i=0; i<aFiles.Length; i++)
							if (MayProcessFile(aFiles[i]))
								if (new ScannedPdf(aFiles[i]).AddToJobMonitor(sOutputDirectory, this.FaxName, this.ScanJobMonitor, this.BarcodeWatcherConfig))
									RemoveCrawlFile(aFiles[i]);
					}

					// HPS files do not go through MayProcessFile. A file that already has a job
					// only triggers CheckProgress, and a new one becomes an HP5Tiff unless it is
					// an HP9100 HPS file.
					aFiles = DornenoFso.GetFiles(sInputDirectory, @"*.hps");
					if ((aFiles != null) && (aFiles.Length > 0))
					{
						Array.Sort(aFiles, new SortFilesByAscendingDate());

						for (int i=0; i<aFiles.Length; i++)
						{
							ScanJob job = this.ScanJobMonitor.FindScanJob(aFiles[i]);

							if (job == null)
							{
								if (!HP9100Tiff.IsHP9100Hps(aFiles[i]))
									new HP5Tiff(aFiles[i]).AddToJobMonitor(sOutputDirectory, this.ScanJobMonitor);
							}
							else
								job.CheckProgress();
						}
					}

					if (String.Compare(this.ScanJobMonitor.ProcessName, "DornenoBackgroundService", true) != 0)					// DornenoBackgroundService doesn't handle DSI files
					{
						aFiles = DornenoFso.GetFiles(sInputDirectory, @"*.DSI");
						if ((aFiles != null) && (aFiles.Length > 0))
						{
							Array.Sort(aFiles, new SortFilesByAscendingDate());

							foreach(string sFile in aFiles)
								if (MayProcessFile(sFile))
									this.ScanJobMonitor.ScanBatchCompleted(sFile, this.BarcodeWatcherConfig);
						}
					}

					// The empty relative path limits this to the top level, so subdirectories are
					// scanned only one level deep.
					if (this.IncludeSubDirectories && sRelativePath.Length == 0)		// Sub directories aren't recursively scanned, now.
					{
						string sExcludedSubDirs = m_sjmParent.Configuration["ExcludedScansourceSubDirs"];	// Substrings are separated by |
						if (sExcludedSubDirs == null)
							sExcludedSubDirs = string.Empty;

						sExcludedSubDirs = sExcludedSubDirs.ToUpper();
						
						// The list is wrapped in pipes for exact whole-name matching. For example,
						// "temp|old" becomes "|TEMP|OLD|", and a directory named "Old" matches
						// "|OLD|" and is skipped.
						if (sExcludedSubDirs.Length > 0)
						{
							if (!sExcludedSubDirs.StartsWith("|"))
								sExcludedSubDirs = "|" + sExcludedSubDirs;
							if (!sExcludedSubDirs.EndsWith("|"))
								sExcludedSubDirs += "|";
						}

						string[] aDirs = DornenoFso.GetDirectories(sInputDirectory, false);

						if ((aDirs != null) && (aDirs.Length > 0))
						{
							for (int i=0; i<aDirs.Length; i++)
							{
								string sDir = Path.GetFileName(aDirs[i]).ToUpper();

								if (sExcludedSubDirs.IndexOf("|" + sDir + "|") < 0)
									CrawlDir(Path.Combine(sInputDirectory, Path.GetFileName(aDirs[i])), Path.GetFileName(aDirs[i]));
							}
						}
					}

					return true;
				}
			}
			catch (Exception ex)
			{
				Trace.Write(ex);
			}

			// Reached when the input path is empty, the directory does not exist, or an exception
			// was caught.
			return false;
		}


		private bool MayProcessFile(string sFile)
		{
			if (m_CrawlFiles == null)
			{
				// Without a parent monitor, files must wait a 30-second delay.
				int iDelaySec = (m_sjmParent == null)? 30 : m_sjmParent.ScanFileMonitorDelaySeconds;

				m_CrawlFiles = new ProcessCrawlFiles(new TimeSpan(0, 0, iDelaySec));
			}

			return m_CrawlFiles.MayProcessFile(sFile);
		}


		private void RemoveCrawlFile(string sFile)
		{
			// Does nothing if MayProcessFile has never run, because no records exist yet.
			if (m_CrawlFiles != null)
				m_CrawlFiles.RemoveCrawlFile(sFile);
		}
	}
}

/*
 * Tracks one HPS scan description file, read as an INI file, until its scan is finished and its
 * pages can be handed to a ScanJob. Pages comes from the "info"/"pages" key. ScanningCompleted is
 * true once that count is positive or 60 seconds have passed since construction. AddToJobMonitor
 * processes the pages at once if scanning is already complete. Otherwise it subscribes to the
 * job's progress checks and processes the pages on the first check that finds scanning complete.
 * ProcessScanPages returns false here and is meant to be overridden.
 */
using System;
using System.IO;
using Dorneno.DornenoImage;
using Dorneno.Configuration;

namespace Dorneno.Scanning
{
	class HPSFile
	{
		string m_sFileName = string.Empty;
		HPSType m_HPSType = HPSType.None;
		int m_iPages = 0;
		DateTime m_dtStartTime = DateTime.Now;
		/// <summary>
		/// Static one-entry cache shared by all instances: the last file name GetHPSType read and
		/// the type it found.
		/// </summary>
		static string m_sLastGetHPSTypeFile = string.Empty;
		static HPSType m_LastGetHPSTypeResult = HPSType.None;

		protected enum HPSType
		{
			None = 0,
			HP5 = 1,
			HP9100 = 2,
			Other = 3
		}
		
		const int HPSTIMEOUT = 60;	// Seconds


		public HPSFile(string sFileName)
		{
			m_sFileName = sFileName;
			m_dtStartTime = DateTime.Now;
		}


		protected string FileName
		{
			get
			{
				return m_sFileName;
			}
		}

		protected HPSType FileType
		{
			get
			{
				if (m_HPSType == HPSType.None)
					m_HPSType = GetHPSType(FileName);

				return m_HPSType;
			}
		}


		public int Pages
		{
			get
			{
				// A missing or non-numeric "pages" value leaves the count at 0, so the file is
				// read again on the next call until a positive count such as "3" appears.
				if (m_iPages <= 0)
				{
					string sPages = DornenoFso.ReadIniFile(FileName, "info", "pages");

					if (sPages.Length > 0)
						try
						{
							m_iPages = Convert.ToInt32(sPages);
						}
						catch
						{
						}
				}

				return m_iPages;
			}
		}


		public bool ScanningCompleted
		{
			get
			{
				// Completion by timeout: with no page count written yet, a file watched for 61
				// seconds still counts as completed.
				if (Pages > 0 || DateTime.Now.Subtract(m_dtStartTime).TotalSeconds > HPSTIMEOUT)
					return true;
				else
					return false;
			}
		}


		public virtual bool AddToJobMonitor(string sOutputDirectory, ScanJobMonitor sjm)
		{
			ScanJob job = sjm.CreateScanJob(FileName);
			job.OutputDirectory = sOutputDirectory;

			if (ScanningCompleted)
				return ProcessScanPages(job);
			else
			{
				job.OnCheckProgress += new ScanJob.CheckProgressEventHandler(OnCheckProgress);
				return true;
			}
		}


		private void OnCheckProgress(ScanJob sj)
		{
			if (ScanningCompleted)
				ProcessScanPages(sj);
		}


		protected virtual bool ProcessScanPages(ScanJob sj)
		{
			return false;
		}


		protected static HPSType GetHPSType(string sHPSFile)
		{
			// The comparison ignores case, so only a different file name causes the INI file to be
			// read again.
			if (String.Compare(sHPSFile, m_sLastGetHPSTypeFile, true) != 0)
			{
				m_LastGetHPSTypeResult = HPSType.None;

				string sHPSScannerName = DornenoFso.ReadIniFile(sHPSFile, "info", "ScannerModelName").ToUpper();
				if (sHPSScannerName != null)
				{
					switch(sHPSScannerName)
					{
						case "HP NETWORK SCANJET 5":
						m_LastGetHPSTypeResult = HPSType.HP5;
						break;

						case "HP 9100C":
						m_LastGetHPSTypeResult = HPSType.HP9100;
						break;
					}
				}

				// An unknown model name yields Other if the file exists, and None if it does not.
				if (m_LastGetHPSTypeResult == HPSType.None && DornenoFso.FileExists(sHPSFile))
					m_LastGetHPSTypeResult = HPSType.Other;
			}

			return m_LastGetHPSTypeResult;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;

namespace Dorneno.Scanning
{
	/// <summary>
	/// Holds files back while they may still be written: a file may be processed once its size
	/// and time stamp have not changed for the delay.
	/// </summary>
	internal class ProcessCrawlFiles
	{
		private class CrawlFile
		{
			public long Length;
			public DateTime LastWriteTimeUtc;
			public DateTime StableSince;
		}

		private readonly TimeSpan m_tsDelay;
		private readonly Dictionary<string, CrawlFile> m_dictFiles = new Dictionary<string, CrawlFile>();

		public ProcessCrawlFiles(TimeSpan tsDelay)
		{
			m_tsDelay = tsDelay;
		}

		public bool MayProcessFile(string sFile)
		{
			FileInfo fi = new FileInfo(sFile);
			if (!fi.Exists)
				return false;
			lock (m_dictFiles)
			{
				CrawlFile cf;
				if (!m_dictFiles.TryGetValue(sFile, out cf) || cf.Length != fi.Length || cf.LastWriteTimeUtc != fi.LastWriteTimeUtc)
				{
					if (cf == null)
						foreach (string sKnown in new List<string>(m_dictFiles.Keys))
							if (!File.Exists(sKnown))
								m_dictFiles.Remove(sKnown);		// went away another way
					m_dictFiles[sFile] = cf = new CrawlFile { Length = fi.Length, LastWriteTimeUtc = fi.LastWriteTimeUtc, StableSince = DateTime.UtcNow };
				}
				return DateTime.UtcNow - cf.StableSince >= m_tsDelay;
			}
		}

		public void RemoveCrawlFile(string sFile)
		{
			lock (m_dictFiles)
				m_dictFiles.Remove(sFile);
		}
	}
}

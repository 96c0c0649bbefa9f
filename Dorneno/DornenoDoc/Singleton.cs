using System;
using System.IO;
using System.Threading;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	public enum SingletonTask
	{
		DatabaseUpgrade,
		EmailSending
	}

	/// <summary>
	/// Lets only one process at a time run a task: the holder keeps a lock file of the task in the
	/// temp folder. A lock that was not updated for LOCK_EXPIRES is taken over, so a crashed
	/// holder blocks no one for long.
	/// </summary>
	public class Singleton : IDisposable
	{
		private static readonly TimeSpan LOCK_EXPIRES = TimeSpan.FromMinutes(5);

		private readonly string m_sLockFile;
		private FileStream m_fsLock;

		public Singleton(App app, SingletonTask task)
		{
			string sFolder = app != null ? app.Config.TempPath : Path.GetTempPath();
			m_sLockFile = Path.Combine(sFolder, "Dorneno." + task + ".lock");
		}

		/// <summary>
		/// Waits up to iSeconds for the lock; true when this object holds it.
		/// </summary>
		public bool Acquire(int iSeconds)
		{
			DateTime dtUntil = DateTime.UtcNow.AddSeconds(iSeconds);
			while (m_fsLock == null)
			{
				try
				{
					if (File.Exists(m_sLockFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(m_sLockFile) > LOCK_EXPIRES)
						File.Delete(m_sLockFile);
					m_fsLock = new FileStream(m_sLockFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
				}
				catch (IOException)
				{
					if (DateTime.UtcNow >= dtUntil)
						return false;
					Thread.Sleep(250);
				}
			}
			return true;
		}

		/// <summary>
		/// Tells that the holder is still at work, so the lock does not expire.
		/// </summary>
		public void Update()
		{
			if (m_fsLock != null)
				File.SetLastWriteTimeUtc(m_sLockFile, DateTime.UtcNow);
		}

		public void Dispose()
		{
			if (m_fsLock != null)
			{
				m_fsLock.Dispose();
				m_fsLock = null;
				File.Delete(m_sLockFile);
			}
		}
	}
}

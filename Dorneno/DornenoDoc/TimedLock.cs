using System;
using System.Threading;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// A lock (Monitor) that gives up with a TimeoutException instead of waiting for ever.
	/// </summary>
	public struct TimedLock : IDisposable
	{
		private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(30);
		private readonly object m_oTarget;

		private TimedLock(object oTarget)
		{
			m_oTarget = oTarget;
		}

		public static TimedLock Lock(object oTarget)
		{
			if (!Monitor.TryEnter(oTarget, TIMEOUT))
				throw new TimeoutException("Timeout waiting for lock");
			return new TimedLock(oTarget);
		}

		public void Dispose()
		{
			Monitor.Exit(m_oTarget);
		}
	}
}

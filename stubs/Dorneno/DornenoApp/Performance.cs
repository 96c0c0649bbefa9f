using System;
using System.Diagnostics;
using Dorneno.DornenoDoc.PerformanceCounters;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Stand-in for the Windows performance counters of the program (there are none under Mono):
	/// what would be counted is written to the trace while the ISPROFILING setting is on.
	/// </summary>
	public class Performance
	{
		private readonly App m_App;

		public Performance(App app)
		{
			m_App = app;
		}

		public void IncrementPerformanceCounter(DornenoPerformanceCounterType counterType)
		{
			if (m_App.Config.IsProfiling)
				Trace.WriteLine(counterType + " +1", "PERFORMANCE");
		}

		public void SubmitTimespanToPerformanceCounter(DornenoPerformanceCounterType counterType, TimeSpan tsTime)
		{
			if (m_App.Config.IsProfiling)
				Trace.WriteLine(counterType + " " + tsTime.TotalMilliseconds + " ms", "PERFORMANCE");
		}
	}
}

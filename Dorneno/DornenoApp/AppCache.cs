using System.Collections;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The caches of an App: values kept in memory while the program runs.
	/// </summary>
	public class AppCache
	{
		public Hashtable InMemoryCache { get; } = Hashtable.Synchronized(new Hashtable());
		public Hashtable StaticCache { get; } = Hashtable.Synchronized(new Hashtable());
	}

	/// <summary>
	/// What the trace log of an App writes about exceptions.
	/// </summary>
	public class DebugTraceLog
	{
		public bool LogExceptions { get; set; } = true;
		public bool LogExceptionStackTrace { get; set; } = true;
	}
}

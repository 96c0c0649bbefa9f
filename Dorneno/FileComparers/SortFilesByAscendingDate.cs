/*
 * Orders file paths oldest first by comparing their last write times, which DornenoFso reads from
 * the local disk or, for prefixed paths, from the server.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace Dorneno.FileComparers
{
	/// <summary>
	/// Sorts file paths by their last write time, oldest first.
	/// </summary>
	public class SortFilesByAscendingDate : IComparer
	{
		public SortFilesByAscendingDate()
		{

		}
		#region IComparer Members

		public int Compare(object x, object y)
		{
			try
			{
				if(x is string && y is string )
				{
					DateTime dtX = DornenoFso.GetLastWriteTime((string)x);
					TimeSpan tsCompForDate = dtX.Subtract(DornenoFso.GetLastWriteTime((string)y));
					// Math.Sign reduces the time difference to -1, 0 or 1; if x was written 90
					// seconds after y, the result is 1.
					return Math.Sign(tsCompForDate.TotalSeconds);
				}
			}
			catch(Exception exErr)
			{
				Trace.Write(exErr);
			}

			// Arguments that are not strings, and any failure while reading a time, count as
			// equal.
			return 0;
		}
		#endregion
	}
}

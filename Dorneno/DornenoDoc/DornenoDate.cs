using System;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Date texts in the forms databases read.
	/// </summary>
	public class DornenoDate
	{
		public static string IsoDateTime(DateTime date)
		{
			return IsoDateTime(date, true);
		}

		/// <summary>
		/// yyyy-MM-dd HH:mm:ss, or yyyy-MM-dd without the time.
		/// </summary>
		public static string IsoDateTime(DateTime date, bool bUseTime)
		{
			return date.ToString(bUseTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}

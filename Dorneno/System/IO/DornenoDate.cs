/*
 * Parses a date and time either from a fixed 14-digit string or from six pipe-separated numbers,
 * and exposes the result as a DateTime.
 */
using System;


namespace System.IO
{
	/// <summary>
	/// Parses a date given as yyyyMMddHHmmss or as pipe-separated parts.
	/// </summary>
	public class DornenoDATE
	{
		int year;
		int month;
		int day;
		int hour;
		int minutes;
		int seconds;

		/// <summary>
		/// Only this field is read back, through Value; the separate integer parts are not exposed.
		/// </summary>
		DateTime date_value;

		public DornenoDATE(string sStringDate)
		{
            int date_len = sStringDate.Length;
			// A length of exactly 14 selects the fixed-width form: four digits for the year, then
			// two each for month, day, hour, minute and second.
			if(date_len.Equals(14))
			{
				year = Convert.ToInt16(sStringDate.Substring(0,4));
				month = Convert.ToInt16(sStringDate.Substring(4,2));
				day = Convert.ToInt16(sStringDate.Substring(6,2));
				hour = Convert.ToInt16(sStringDate.Substring(8,2));
				minutes = Convert.ToInt16(sStringDate.Substring(10,2));
				seconds = Convert.ToInt16(sStringDate.Substring(12,2));

				date_value = new System.DateTime(year,month,day,hour,minutes,seconds,0);
			}
			else
			{
				// Any other length is split on '|' and read as year, month, day, hour, minute,
				// second; fewer than six parts throw IndexOutOfRangeException, and extra parts are
				// ignored.
				string [] date_parts = sStringDate.Split(new char[] {'|'} );

				year = Convert.ToInt16(date_parts[0]);
				month = Convert.ToInt16(date_parts[1]);
				day = Convert.ToInt16(date_parts[2]);
				hour = Convert.ToInt16(date_parts[3]);
				minutes = Convert.ToInt16(date_parts[4]);
				seconds = Convert.ToInt16(date_parts[5]);

				// Out-of-range values, such as month 13, make the DateTime constructor throw, so
				// the constructor only returns for a valid date.
				date_value = new System.DateTime(year,month,day,hour,minutes,seconds,0);
			}
		}
		/// <summary>
		/// Gets the date as a standard .Net DateTime object
		/// </summary>
		public System.DateTime Value
		{
			get
			{
				return date_value;
			}
		}
	}
}

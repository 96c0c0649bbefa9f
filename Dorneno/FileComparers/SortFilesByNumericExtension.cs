/*
 * Orders file paths by their extension, comparing the values as integers when both extensions are
 * all digits and as case-insensitive text otherwise.
 */
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace Dorneno.FileComparers
{
	/// <summary>
	/// Sorts file paths by their extension, numerically when both extensions are numbers.
	/// </summary>
	public class SortFilesByNumericExtension : IComparer
	{
		private static readonly Regex m_reNumber = new Regex( @"^\d+$", RegexOptions.Compiled );
		#region IComparer Members

		int IComparer.Compare(object x, object y)
		{
			int iRetVal = 0;
			try
			{
				if(x is string && y is string )
				{
					string strX = (string)x;
					string strY = (string)y;

					// Substring(1) drops the leading dot; a path with no extension makes this
					// throw, and the empty catch then returns 0.
					strX = Path.GetExtension(strX).Substring(1);
					strY = Path.GetExtension(strY).Substring(1);

					Match matchX = m_reNumber.Match( strX );
					Match matchY = m_reNumber.Match( strY );
					if( matchX.Success && matchY.Success )
					{
						// Numeric order puts "9" before "10", where text order would not; a digit
						// run too large for Int32 throws and yields 0.
						iRetVal = Int32.Parse( matchX.Value ) - Int32.Parse( matchY.Value );
					}
					else
					{
						iRetVal = string.Compare(strX, strY, true);
					}
				}
			}
			catch
			{}

			return iRetVal;
		}


		#endregion
	}
}

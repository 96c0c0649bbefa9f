/*
 * Orders file paths by the text in the file name before its first digit run, then by that run's
 * integer value, so numbered pages sort in natural order.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace Dorneno.FileComparers
{
	/// <summary>
	/// Sorts file paths by the text before the first number in the file name,
	/// then by the value of that number.
	/// </summary>
	public class SortFilesByNumericName : IComparer
	{
		/// <summary>
		/// Unanchored, so Match finds the first run of digits anywhere in the name.
		/// </summary>
		private static readonly Regex m_reNumber = new Regex( @"\d+", RegexOptions.Compiled );

		public SortFilesByNumericName ()
		{
		}


		#region IComparer Members

		public int Compare(object x, object y)
		{
			int iRetVal = 0;

			try
			{
				if(x is string && y is string )
				{
					string strX = Path.GetFileNameWithoutExtension((string)x);
					string strY = Path.GetFileNameWithoutExtension((string)y);

					Match matchX = m_reNumber.Match( strX );
					Match matchY = m_reNumber.Match( strY );
					if( matchX.Success && matchY.Success )
					{
						// Prefixes compare case-insensitively; for "Page2" and "page10" both
						// prefixes are "page", so they tie.
						iRetVal = String.Compare( strX.Substring(0, matchX.Index), strY.Substring(0, matchY.Index), true );
						if( iRetVal == 0 )
						{
							// For the tie above, 2 - 10 = -8, so "Page2" sorts before "page10".
							iRetVal = Int32.Parse( matchX.Value ) - Int32.Parse( matchY.Value );
						}
					}
					else
					{
						// If either name has no digits, the whole names are compared as
						// case-insensitive text.
						iRetVal = String.Compare( strX, strY, true );
					}

				}
			}
			catch( Exception ex )
			{
				Trace.Write( ex );
			}

			return iRetVal;
		}

		#endregion
	}
}

/*
 * Sorts small arrays with the three file comparers and checks the order each gives: by last write
 * time, by numeric extension, and by name prefix then trailing number.
 */
using System;
using System.IO;
using Dorneno.FileComparers;
using Xunit;

namespace Dorneno.Tests
{
	public class FileComparersTests
	{
		[Fact]
		public void AscendingDateSortsOldestFirst()
		{
			using (TempFolder tmp = new TempFolder())
			{
				string sNew = tmp.File("a.tif"), sOld = tmp.File("b.tif");
				// The write time is pushed back an hour, so b.tif is the older file although it
				// was made second.
				File.SetLastWriteTime(sOld, DateTime.Now.AddHours(-1));
				string[] aFiles = { sNew, sOld };
				Array.Sort(aFiles, new SortFilesByAscendingDate());
				Assert.Equal(new[] { sOld, sNew }, aFiles);
			}
		}

		[Fact]
		public void NumericExtensionSortsByNumberThenText()
		{
			string[] aFiles = { "scan.tif.10", "scan.tif.2", "x.b", "x.A" };
			Array.Sort(aFiles, new SortFilesByNumericExtension());
			Assert.Equal(new[] { "scan.tif.2", "scan.tif.10", "x.A", "x.b" }, new[] { aFiles[0], aFiles[1], aFiles[2], aFiles[3] });
		}

		[Fact]
		public void NumericNameSortsByPrefixThenNumber()
		{
			string[] aFiles = { "/s/page10.tif", "/s/Page2.tif", "/s/abc9.tif" };
			Array.Sort(aFiles, new SortFilesByNumericName());
			// "abc9" before "Page2" shows the prefix is compared without regard to case, and
			// "Page2" before "page10" shows the trailing numbers are compared as values.
			Assert.Equal(new[] { "/s/abc9.tif", "/s/Page2.tif", "/s/page10.tif" }, aFiles);
		}
	}
}

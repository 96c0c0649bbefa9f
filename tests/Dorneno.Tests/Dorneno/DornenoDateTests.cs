/*
 * Checks that DornenoDATE reads the same moment from a packed fourteen-digit string and from a
 * pipe-separated one, and which exception each kind of bad input raises.
 */
using System;
using System.IO;
using Xunit;

namespace Dorneno.Tests
{
	public class DornenoDateTests
	{
		[Fact]
		public void ParsesBothForms()
		{
			Assert.Equal(new DateTime(2024, 3, 9, 14, 5, 7), new DornenoDATE("20240309140507").Value);
			Assert.Equal(new DateTime(2024, 3, 9, 14, 5, 7), new DornenoDATE("2024|3|9|14|5|7").Value);
		}

		[Fact]
		public void BadDatesThrow()
		{
			Assert.Throws<ArgumentOutOfRangeException>(() => new DornenoDATE("20241332000000"));
			Assert.Throws<IndexOutOfRangeException>(() => new DornenoDATE("2024|3|9"));
			Assert.Throws<FormatException>(() => new DornenoDATE("2024|x|9|1|1|1"));
		}
	}
}

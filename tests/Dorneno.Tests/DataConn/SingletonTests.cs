/*
 * Checks that two Singleton objects for the same task exclude each other.
 */
using Dorneno.DornenoDoc;
using Xunit;

namespace Dorneno.Tests
{
	public class SingletonTests
	{
		[Fact]
		public void OnlyOneHolderAtATime()
		{
			using (Singleton first = new Singleton(null, SingletonTask.EmailSending))
			using (Singleton second = new Singleton(null, SingletonTask.EmailSending))
			{
				Assert.True(first.Acquire(0));
				Assert.False(second.Acquire(1));
				// Disposing the holder frees the task for the waiting one.
				first.Dispose();
				Assert.True(second.Acquire(0));
			}
		}
	}
}

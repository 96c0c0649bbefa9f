/*
 * Checks that App.Init, run by TestDatabase on an empty database, brings it to the target version.
 * A second start on that database must also succeed.
 */
using Dorneno.DornenoApp;
using Xunit;

namespace Dorneno.Tests
{
	[Collection("Database")]
	public class StartTests
	{
		private readonly TestDatabase m_db;

		public StartTests(TestDatabase db)
		{
			m_db = db;
		}

		[Fact]
		public void InitBringsANewDatabaseUpToTheTargetVersion()
		{
			Assert.True(m_db.Initialized);
			Assert.StartsWith("5.2.", m_db.Db.TargetDatabaseVersion);
			Assert.Equal(m_db.Db.TargetDatabaseVersion, m_db.Db.CurrentDatabaseVersion);
			// An upgrade request on an up-to-date database returns 1.
			Assert.Equal(1, m_db.Db.UpgradeDbVersion());
			Assert.True(new App("second start").Init());
		}
	}
}

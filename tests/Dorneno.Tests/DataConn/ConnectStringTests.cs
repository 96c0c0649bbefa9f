/*
 * Checks how DefaultDb reads connect strings. TranslateAdminConnect splits an ODBC or OLE DB
 * string into database type, server, database, user, password and port. IsMatchingConnectString
 * compares another string with the one given to InitDb.
 */
using Dorneno.DataConn;
using Xunit;

namespace Dorneno.Tests
{
	public class ConnectStringTests
	{
		[Fact]
		public void TranslatesAdminConnectStrings()
		{
			string sDbType, sServer, sDatabase, sUser, sPassword, sPort;
			// A MySQL ODBC driver gives the type MYSQL and all six parts, port included.
			DefaultDb.TranslateAdminConnect("DRIVER={MySQL ODBC};SERVER=db1;DATABASE=docs;USER ID=Ann;PASSWORD=Pw;PORT=3307", out sDbType, out sServer, out sDatabase, out sUser, out sPassword, out sPort);
			Assert.Equal(new[] { "MYSQL", "db1", "docs", "Ann", "Pw", "3307" }, new[] { sDbType, sServer, sDatabase, sUser, sPassword, sPort });

			DefaultDb.TranslateAdminConnect("Provider=SQLOLEDB;Server=sql1;Database=docs;UID=bob;PWD=x", out sDbType, out sServer, out sDatabase, out sUser, out sPassword, out sPort);
			// The port is not compared here, so this test does not fix what it is for SQL Server.
			Assert.Equal(new[] { "SQLSERVER", "sql1", "docs", "bob", "x" }, new[] { sDbType, sServer, sDatabase, sUser, sPassword });

			DefaultDb.TranslateAdminConnect("Provider=OraOLEDB.Oracle;Data Source=ORCL;User ID=scott;Password=tiger", out sDbType, out sServer, out sDatabase, out sUser, out sPassword, out sPort);
			// For Oracle, Data Source lands in the database slot and the server stays empty.
			Assert.Equal(new[] { "ORACLE", "", "ORCL", "scott", "tiger" }, new[] { sDbType, sServer, sDatabase, sUser, sPassword });

			DefaultDb.TranslateAdminConnect("DBQ=c:\\a.mdb", out sDbType, out sServer, out sDatabase, out sUser, out sPassword, out sPort);
			// A string with none of the recognised driver or provider keys leaves the type empty.
			Assert.Equal("", sDbType);
		}

		[Fact]
		public void MatchesTheConnectStringOfTheConnection()
		{
			DefaultDb db = new DefaultDb();
			// No App is needed to set the connect string that later strings are matched against.
			db.InitDb(null, "DRIVER={MySQL};SERVER=db1;DATABASE=Docs;USER=ann;PASSWORD=pw;", "", "");
			// Server and database match regardless of case, while user and password play no part.
			// A different server, or an Oracle string naming the same database, does not match.
			Assert.True(db.IsMatchingConnectString("DRIVER={MySQL};SERVER=DB1;DATABASE=docs;USER=other;PASSWORD=x;"));
			Assert.False(db.IsMatchingConnectString("DRIVER={MySQL};SERVER=db2;DATABASE=docs;USER=ann;PASSWORD=pw;"));
			Assert.False(db.IsMatchingConnectString("Provider=OraOLEDB.Oracle;Data Source=Docs;User ID=bob;Password=pw"));
		}
	}
}

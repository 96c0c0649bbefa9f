/*
 * Runs DefaultDb against the live MySQL test database set up by TestDatabase. It covers connection
 * checks, SQL with literal and bound values, MySQL text encoding, blob and memo columns, schema
 * queries, the undo log, index hints and full-text search. Each test that writes makes its own
 * ITEM row under a fresh key, so tests do not read each other's rows.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Dorneno.DataConn;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// Every class in the Database collection shares one TestDatabase instance, and xUnit does not
	/// run them in parallel with each other.
	/// </summary>
	[Collection("Database")]
	public class DefaultDbTests
	{
		private readonly TestDatabase m_test;
		private DefaultDb Db { get { return m_test.Db; } }

		public DefaultDbTests(TestDatabase test)
		{
			m_test = test;
		}

		/// <summary>
		/// Inserts an ITEM row of type TEST under a random upper-case 32-hex key, with the given
		/// text, NUM1 12.5 and a fixed DATE1. It asserts that exactly one row was written and
		/// returns the key.
		/// </summary>
		private string NewItem(string sText)
		{
			string sKey = Guid.NewGuid().ToString("N").ToUpper();
			Assert.Equal(1, Db.SqlExec("INSERT INTO ITEM (ITEM_KEY, ITEMTYPE_KEY, ITEM_CREATED, TEXT1, NUM1, DATE1) VALUES (" + Db.SqlEncode(sKey) + ", 'TEST', NOW(), "
				+ Db.SqlEncode(sText) + ", " + Db.SqlEncode((object)12.5m) + ", " + Db.SqlEncode((object)new DateTime(2024, 2, 29, 13, 14, 15)) + ")"));
			return sKey;
		}

		[Fact]
		public void ConnectsAndReportsAWrongPassword()
		{
			Assert.True(Db.ValidConnection());
			Assert.False(Db.ConnectionProblem);

			DefaultDb wrong = new DefaultDb();
			// The replace only changes the password if the configured string contains that exact
			// text. The failed connection then reports the server's access-denied message.
			wrong.InitDb(m_test.App, m_test.App.Config.ConnectString.Replace("PASSWORD=dorneno", "PASSWORD=wrong"), "", "");
			Assert.False(wrong.ValidConnection());
			Assert.Contains("Access denied", wrong.DatabaseConnectionErrorMessage);
		}

		[Fact]
		public void RunsSqlWithParameters()
		{
			// The quote, backslash and percent sign check that SqlEncode escapes them and the text
			// reads back unchanged.
			string sKey = NewItem("O'Brien \\ 50%");
			string sWhere = " FROM ITEM WHERE ITEM_KEY=" + Db.SqlEncode(sKey);

			Assert.Equal("O'Brien \\ 50%", Db.SqlFirstString("SELECT TEXT1" + sWhere));
			// 12.5 reads back as 12, so SqlFirstNum yields a whole number.
			Assert.Equal(12, Db.SqlFirstNum("SELECT NUM1" + sWhere));
			Assert.Equal(new DateTime(2024, 2, 29, 13, 14, 15), Db.SqlFirstDate("SELECT DATE1" + sWhere));
			Assert.Equal("TEST", Db.SqlFirstRow("SELECT *" + sWhere)["ITEMTYPE_KEY"]);
			Assert.Equal(1, Db.GetDataTable("SELECT ITEM_KEY" + sWhere + " AND NUM1 > " + Db.SqlEncode((object)12), Index.NONE, "T").Rows.Count);

			string sSql = "SELECT TEXT1 FROM ITEM WHERE";
			CommandParameterCollection cmdParams = null;
			// cmdParams starts null and is created through the ref parameter. Each condition uses
			// the alias prefix and a parameter named after the column, and the second call is
			// joined with AND.
			Assert.True(Db.AddParamToSqlStatement(ref sSql, ref cmdParams, "ITEM_KEY", "I", "ITEM", sKey, DbDataType.String));
			Assert.True(Db.AddParamToSqlStatement(ref sSql, ref cmdParams, SqlOp.AND, "DATE1", "I", "ITEM", new DateTime(2024, 2, 29, 13, 14, 15), DbDataType.Date));
			Assert.Equal("SELECT TEXT1 FROM ITEM WHERE I.ITEM_KEY=@Item_key AND I.DATE1=@Date1", sSql);
			DataSet ds = new DataSet();
			Db.SqlQuery(ds, "ITEM", new SqlCommandParam { Sql = sSql.Replace("FROM ITEM", "FROM ITEM I"), CmdParams = cmdParams });
			Assert.Equal("O'Brien \\ 50%", ds.Tables["ITEM"].Rows[0]["TEXT1"]);

			// Text inside a quoted literal that looks like the @DT form written by DateToSql comes
			// back untouched.
			Assert.Equal("@N(5) @DT20240229131415", Db.SqlFirstString("SELECT '@N(5) @DT20240229131415'"));
			Assert.Equal(1, Db.SqlExec("DELETE" + sWhere));
			// A failing statement returns -1 instead of throwing.
			Assert.Equal(-1, Db.SqlExec("DELETE FROM NO_SUCH_TABLE"));
			// A query with no row gives an empty string.
			Assert.Equal("", Db.SqlFirstString("SELECT TEXT1" + sWhere));
		}

		[Fact]
		public void WritesMySqlText()
		{
			// An empty string becomes NULL. A quote is doubled and a backslash is doubled.
			Assert.Equal("NULL", Db.SqlEncode(""));
			Assert.Equal("'a''b\\\\c'", Db.SqlEncode("a'b\\c"));
			Assert.Equal("'2024-02-29 13:14:15'", Db.DateToSqlRaw(new DateTime(2024, 2, 29, 13, 14, 15), true, DbProvider.MySql));
			// DateToSql writes a marker rather than a MySQL literal. The query below shows it is
			// accepted when run.
			Assert.Equal("@DT20240229131415", Db.DateToSql(new DateTime(2024, 2, 29, 13, 14, 15), true));

			string sKey = NewItem("x");
			// SUBJECT1 is null in the new row, so IsNull supplies "-". TEXT1 "x" matches LIKE 'X%'
			// because the comparison ignores case, giving "Ax-".
			string sSql = "SELECT 'A' " + Db.SqlConcat + " TEXT1 " + Db.SqlConcat + " " + Db.IsNull("SUBJECT1", "-", true)
				+ " FROM ITEM WHERE ITEM_KEY=" + Db.SqlEncode(sKey) + " AND DATE1 = " + Db.DateToSql(new DateTime(2024, 2, 29, 13, 14, 15), true)
				+ " AND TEXT1 LIKE " + Db.SqlEncode(Db.EncodeLikeCondition("X") + Db.SqlWildcard);
			Assert.Equal("Ax-", Db.SqlFirstString(sSql));
		}

		[Fact]
		public void WritesAndReadsBlobsAndMemos()
		{
			string sKey = NewItem("memo");
			// The line break and non-ASCII characters must survive the memo round trip.
			Db.UpdateBlobColumn("ITEM", "ITEM_KEY", sKey, "line 1\r\nlíne 2 €", "MEMO");
			Assert.Equal("line 1\r\nlíne 2 €", Db.GetBlobColumn("ITEM", "ITEM_KEY", sKey, "MEMO"));

			Db.SqlExec("CREATE TABLE IF NOT EXISTS TEST_BLOB (BLOB_KEY CHAR(32) NOT NULL PRIMARY KEY, DATA LONGBLOB)");
			byte[] abData = Encoding.Unicode.GetBytes("bytes");
			Db.UpdateBlobColumn("TEST_BLOB", "BLOB_KEY", sKey, abData, "DATA", "");
			byte[] abRead;
			// With the flag set, the read returns the raw bytes and also a string equal to the
			// UTF-16 text they came from.
			Assert.Equal("bytes", Db.GetBlobColumn("TEST_BLOB", "BLOB_KEY", sKey, "DATA", "", true, out abRead));
			Assert.Equal(abData, abRead);
			// An update for a key that has no row, even with an always-true extra condition, must
			// not create the row.
			Db.UpdateBlobColumn("TEST_BLOB", "BLOB_KEY", "MISSING", abData, "DATA", "1=1");
			Assert.Equal(0, Db.SqlFirstNum("SELECT COUNT(*) FROM TEST_BLOB WHERE BLOB_KEY='MISSING'"));
		}

		[Fact]
		public void InspectsTheSchema()
		{
			Assert.True(Db.TableExists("ITEM"));
			Assert.True(Db.ItemColumnExists("SUBJECT1"));
			Assert.True(Db.ColumnExists("PARENT_KEY", "ITEMREL", "ITEMREL_KEY"));
			Assert.False(Db.ItemRelColumnExists("NO_SUCH_COLUMN"));
			Assert.True(Db.IndexExists(Index.ITEM_IDX1));
			Assert.Contains("SUBJECT1", Db.GetItemFields());
			Assert.Equal(255, Db.GetColumnSizeInDatabase("ITEM", "TEXT1"));
			// An empty result means no expected index is missing.
			Assert.Equal("", Db.VerifyIndexes());
		}

		[Fact]
		public void WritesTheUndoLog()
		{
			string sFile = Path.GetTempFileName();
			Assert.True(Db.StartUndoTransaction());
			// A second start while one is open returns false and leaves the first running.
			Assert.False(Db.StartUndoTransaction());
			Db.AppendUndoTransaction("DELETE FROM ITEM WHERE ITEM_KEY='A'");
			Db.AppendUndoTransaction("UPDATE ITEM SET TEXT1='B';");
			Db.EndUndoTransaction(sFile);
			Assert.False(Db.UndoTransactionInProgress);
			// The log lists statements in reverse order, each ending in exactly one semicolon and
			// a newline. A statement that already had its semicolon does not get a second one.
			Assert.Equal("UPDATE ITEM SET TEXT1='B';" + Environment.NewLine + "DELETE FROM ITEM WHERE ITEM_KEY='A';" + Environment.NewLine, File.ReadAllText(sFile));
			File.Delete(sFile);
		}

		[Fact]
		public void HintsIndexesAndSearchesFullText()
		{
			// The hint goes after the alias, and the trailing semicolon is dropped.
			Assert.Equal("SELECT * FROM ITEM I USE INDEX (ITEM_IDX1) WHERE IT_PARENT_KEY='X'",
				Db.AddIndexHint("SELECT * FROM ITEM I WHERE IT_PARENT_KEY='X';", Index.ITEM_IDX1, "I"));
			// With the string overload, the hint follows the bare ITEM in the table list.
			Assert.Equal("SELECT * FROM ITEMREL R, ITEM USE INDEX (ITEM_IDX1) WHERE 1=1", Db.AddIndexHint("SELECT * FROM ITEMREL R, ITEM WHERE 1=1", "ITEM_IDX1"));
			// Index.None and non-SELECT statements come back unchanged.
			Assert.Equal("SELECT * FROM ITEM", Db.AddIndexHint("SELECT * FROM ITEM", Index.None));
			Assert.Equal("DELETE FROM ITEM", Db.AddIndexHint("DELETE FROM ITEM", Index.ITEM_IDX1));
			// The ROOT item exists in the fresh database once Init has run, so the hinted query
			// still executes and counts it.
			Assert.Equal(1, Db.SqlFirstNum(Db.AddIndexHint("SELECT COUNT(*) FROM ITEM WHERE ITEM_KEY='ROOT'", Index.ITEM_IDX1)));

			Assert.True(Db.FullTextEnabled);
			string sKey = NewItem("fulltext");
			Db.SqlExec("UPDATE ITEM SET SUBJECT1='quarterly tax report' WHERE ITEM_KEY=" + Db.SqlEncode(sKey));
			DataSet ds = new DataSet();
			Db.SqlQuery(Db.GetFulltextQuery("quarter%|report", "ITEM_KEY", "AND", "", ""), ds, "FT");
			// Assert.Single requires exactly one hit: only this item has that subject in the fresh
			// database.
			Assert.Equal(sKey, Assert.Single(ds.Tables["FT"].Rows.Cast<DataRow>())["ITEM_KEY"]);
		}
	}
}

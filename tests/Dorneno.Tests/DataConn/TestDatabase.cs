using System;
using Dorneno.DataConn;
using Dorneno.DornenoApp;
using MySql.Data.MySqlClient;
using Xunit;

namespace Dorneno.Tests
{
	/// <summary>
	/// The test database of App.config, made anew for the test run and brought up to date by
	/// App.Init, as a program starts.
	/// </summary>
	public sealed class TestDatabase
	{
		public readonly App App;
		public readonly bool Initialized;

		public TestDatabase()
		{
			App = new App("Dorneno.Tests");
			string sServer = "", sDatabase = "", sUser = "", sPassword = "", sPort = "";
			DefaultDb.TranslateMySqlOdbcConnectionString(App.Config.ConnectString, ref sServer, ref sDatabase, ref sUser, ref sPassword, ref sPort);
			using (MySqlConnection conn = new MySqlConnection("SERVER=" + sServer + ";USER ID=" + sUser + ";PASSWORD=" + sPassword))
			{
				conn.Open();
				new MySqlCommand("DROP DATABASE IF EXISTS " + sDatabase + "; CREATE DATABASE " + sDatabase, conn).ExecuteNonQuery();
			}
			Initialized = App.Init();
		}

		public DefaultDb Db
		{
			get { return (DefaultDb)App.DataConn; }
		}
	}

	[CollectionDefinition("Database")]
	public class DatabaseCollection : ICollectionFixture<TestDatabase>
	{
	}
}

using System;

namespace Dorneno.DornenoDoc.Orm
{
	public enum DbContext
	{
		CONTEXT_CORE,
		CONTEXT_CONNECT
	}

	public enum NhibernateDbProvider
	{
		MSSQL,
		MYSQL,
		ORACLE
	}

	/// <summary>
	/// SQL dialects by database version, as the DATABASEVERSION setting names them.
	/// </summary>
	public enum NhibernateDialect
	{
		Default,
		MsSql2005,
		MsSql2008,
		MsSql2012,
		MySql5,
		Oracle10g
	}

	public interface IDbSession : IDisposable
	{
	}

	/// <summary>
	/// The ORM session of a database and context.
	/// </summary>
	public class DbSession : IDbSession
	{
		public DbSession(string sConnectionString, NhibernateDbProvider dbProvider, DbContext dbContext, NhibernateDialect dialect)
		{
			ConnectionString = sConnectionString;
			DbProvider = dbProvider;
			Context = dbContext;
			Dialect = dialect;
		}

		public string ConnectionString { get; private set; }
		public NhibernateDbProvider DbProvider { get; private set; }
		public DbContext Context { get; private set; }
		public NhibernateDialect Dialect { get; private set; }

		public void Dispose()
		{
		}
	}
}

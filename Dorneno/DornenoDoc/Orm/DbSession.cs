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
		private readonly string m_sConnectionString;
		private readonly NhibernateDbProvider m_dbProvider;
		private readonly DbContext m_dbContext;
		private readonly NhibernateDialect m_dialect;

		public DbSession(string sConnectionString, NhibernateDbProvider dbProvider, DbContext dbContext, NhibernateDialect dialect)
		{
			m_sConnectionString = sConnectionString;
			m_dbProvider = dbProvider;
			m_dbContext = dbContext;
			m_dialect = dialect;
		}

		public void Dispose()
		{
		}
	}
}

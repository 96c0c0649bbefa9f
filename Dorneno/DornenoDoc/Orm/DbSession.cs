using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using Dorneno.DornenoDoc.Orm.Model;
using MySql.Data.MySqlClient;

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

	/// <summary>
	/// The ORM of a database: the ITEM and ITEMREL rows as entities.
	/// </summary>
	public interface IDbSession : IDisposable
	{
		ItemRepository Item { get; }
		ItemRelRepository ItemRel { get; }
		EntityConverter EntityConverter { get; }
	}

	/// <summary>
	/// The ORM session of a database and context: small repositories over ITEM and ITEMREL
	/// that run their SQL on a connection of their own (DefaultDb hands the session only its
	/// connection string).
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
			Item = new ItemRepository(this);
			ItemRel = new ItemRelRepository(this);
			EntityConverter = new EntityConverter();
		}

		public ItemRepository Item { get; private set; }
		public ItemRelRepository ItemRel { get; private set; }
		public EntityConverter EntityConverter { get; private set; }

		/// <summary>The marker of a parameter in SQL ("@P0", or ":P0" on Oracle).</summary>
		internal string Param(int i)
		{
			return (m_dbProvider == NhibernateDbProvider.ORACLE ? ":P" : "@P") + i;
		}

		private IDbConnection OpenConnection()
		{
			IDbConnection conn;
			switch (m_dbProvider)
			{
				case NhibernateDbProvider.MSSQL:
					conn = new SqlConnection(m_sConnectionString);
					break;
				case NhibernateDbProvider.ORACLE:
#pragma warning disable 618
					conn = new System.Data.OracleClient.OracleConnection(m_sConnectionString);
#pragma warning restore 618
					break;
				default:
					conn = new MySqlConnection(m_sConnectionString);
					break;
			}
			conn.Open();
			return conn;
		}

		private static IDbCommand CreateCommand(IDbConnection conn, string sSql, IList<object> lstValues)
		{
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandText = sSql;
			for (int i = 0; i < lstValues.Count; i++)
			{
				IDbDataParameter param = cmd.CreateParameter();
				param.ParameterName = "P" + i;
				param.Value = lstValues[i] ?? DBNull.Value;
				cmd.Parameters.Add(param);
			}
			return cmd;
		}

		/// <summary>The rows of a query with parameters (Param(0), Param(1), ... in sSql).</summary>
		internal DataTable Query(string sSql, IList<object> lstValues)
		{
			using (IDbConnection conn = OpenConnection())
			using (IDbCommand cmd = CreateCommand(conn, sSql, lstValues))
			using (IDataReader reader = cmd.ExecuteReader())
			{
				DataTable dt = new DataTable();
				dt.Load(reader);
				return dt;
			}
		}

		/// <summary>Runs a statement with parameters; the number of rows it changed.</summary>
		internal int Execute(string sSql, IList<object> lstValues)
		{
			using (IDbConnection conn = OpenConnection())
			using (IDbCommand cmd = CreateCommand(conn, sSql, lstValues))
			{
				return cmd.ExecuteNonQuery();
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>The ITEM rows as Model.Item entities.</summary>
	public class ItemRepository
	{
		private readonly DbSession m_session;
		private string[] m_asColumns;

		internal ItemRepository(DbSession session)
		{
			m_session = session;
		}

		/// <summary>The columns of ITEM (upper case).</summary>
		private string[] Columns
		{
			get
			{
				if (m_asColumns == null)
					m_asColumns = m_session.Query("SELECT * FROM ITEM WHERE 1 = 0", new object[0]).Columns.Cast<DataColumn>().Select(c => c.ColumnName.ToUpper()).ToArray();
				return m_asColumns;
			}
		}

		/// <summary>
		/// The item with the key, deleted or not; null when there is none. bMutable gives an
		/// entity that Update may write back; bForUpdate also locks its row (within a
		/// transaction of the connection, so not here).
		/// </summary>
		public Model.Item GetById(string sItemKey, bool bForUpdate, bool bMutable)
		{
			DataTable dt = m_session.Query("SELECT * FROM ITEM WHERE ITEM_KEY = " + m_session.Param(0), new object[] { sItemKey });
			if (dt.Rows.Count == 0)
				return null;
			Model.Item item = new Model.Item();
			foreach (DataColumn col in dt.Columns)
				item[col.ColumnName] = dt.Rows[0][col];
			item.IsMutable = bMutable;
			return item;
		}

		/// <summary>Makes an entity one that Update may write back.</summary>
		public void SetMutable(Model.Item item)
		{
			if (item != null)
				item.IsMutable = true;
		}

		/// <summary>Inserts the item with the ITEM columns it has values for.</summary>
		public void Add(Model.Item item)
		{
			string[] asColumns = item.Columns.Where(c => Columns.Contains(c.ToUpper())).ToArray();
			List<object> lstValues = asColumns.Select(c => item[c]).ToList();
			m_session.Execute("INSERT INTO ITEM (" + string.Join(", ", asColumns) + ") VALUES (" +
				string.Join(", ", asColumns.Select((c, i) => m_session.Param(i))) + ")", lstValues);
		}

		/// <summary>
		/// Writes the ITEM columns of a mutable item back to its row; false when there is no
		/// such row.
		/// </summary>
		public bool Update(Model.Item item)
		{
			if (!item.IsMutable)
				throw new InvalidOperationException("Item " + item.ItemKey + " was not read to be changed");
			string[] asColumns = item.Columns.Where(c => Columns.Contains(c.ToUpper()) && string.Compare(c, "ITEM_KEY", true) != 0).ToArray();
			if (asColumns.Length == 0)
				return false;
			List<object> lstValues = asColumns.Select(c => item[c]).ToList();
			lstValues.Add(item.ItemKey);
			return m_session.Execute("UPDATE ITEM SET " + string.Join(", ", asColumns.Select((c, i) => c + " = " + m_session.Param(i))) +
				" WHERE ITEM_KEY = " + m_session.Param(asColumns.Length), lstValues) > 0;
		}
	}

	/// <summary>The ITEMREL rows as Model.ItemRel entities.</summary>
	public class ItemRelRepository
	{
		private static readonly Dictionary<string, string> m_dicColumns = new Dictionary<string, string>
		{
			{ "ParentKey", "PARENT_KEY" }, { "ChildKey", "CHILD_KEY" }, { "ParentType", "PARENT_TYPE" },
			{ "Sequence", "SEQUENCE" }, { "ItemRelDeleted", "ITEMREL_DELETED" }
		};

		private readonly DbSession m_session;

		internal ItemRelRepository(DbSession session)
		{
			m_session = session;
		}

		/// <summary>
		/// The relations that meet a condition made of comparisons of their properties with
		/// values (==, !=, null), joined with &amp;&amp; and ||.
		/// </summary>
		public IEnumerable<ItemRel> Query(Expression<Func<ItemRel, bool>> condition)
		{
			List<object> lstValues = new List<object>();
			string sWhere = ToSql(condition.Body, condition.Parameters[0], lstValues);
			DataTable dt = m_session.Query("SELECT * FROM ITEMREL WHERE " + sWhere, lstValues);
			List<ItemRel> lstRels = new List<ItemRel>();
			foreach (DataRow dr in dt.Rows)
			{
				ItemRel rel = new ItemRel();
				foreach (DataColumn col in dt.Columns)
					rel[col.ColumnName] = dr[col];
				lstRels.Add(rel);
			}
			return lstRels;
		}

		private string ToSql(Expression expr, ParameterExpression param, List<object> lstValues)
		{
			BinaryExpression bin = expr as BinaryExpression;
			if (bin == null)
				throw new NotSupportedException("Condition not supported: " + expr);
			switch (bin.NodeType)
			{
				case ExpressionType.AndAlso:
					return "(" + ToSql(bin.Left, param, lstValues) + " AND " + ToSql(bin.Right, param, lstValues) + ")";
				case ExpressionType.OrElse:
					return "(" + ToSql(bin.Left, param, lstValues) + " OR " + ToSql(bin.Right, param, lstValues) + ")";
				case ExpressionType.Equal:
				case ExpressionType.NotEqual:
					bool bEqual = bin.NodeType == ExpressionType.Equal;
					string sColumn = ColumnOf(bin.Left, param);
					Expression exprValue = bin.Right;
					if (sColumn == null)
					{
						sColumn = ColumnOf(bin.Right, param);
						exprValue = bin.Left;
					}
					if (sColumn == null)
						throw new NotSupportedException("Condition not supported: " + expr);
					object oValue = Expression.Lambda(exprValue).Compile().DynamicInvoke();
					if (oValue == null)
						return sColumn + (bEqual ? " IS NULL" : " IS NOT NULL");
					lstValues.Add(oValue);
					return sColumn + (bEqual ? " = " : " <> ") + m_session.Param(lstValues.Count - 1);
				default:
					throw new NotSupportedException("Condition not supported: " + expr);
			}
		}

		/// <summary>The column of a property of the parameter (through a conversion); null for anything else.</summary>
		private static string ColumnOf(Expression expr, ParameterExpression param)
		{
			while (expr.NodeType == ExpressionType.Convert)
				expr = ((UnaryExpression)expr).Operand;
			MemberExpression member = expr as MemberExpression;
			string sColumn;
			if (member != null && member.Expression == param && m_dicColumns.TryGetValue(member.Member.Name, out sColumn))
				return sColumn;
			return null;
		}
	}

	/// <summary>Copies the values of entities to data rows and back, column by column.</summary>
	public class EntityConverter
	{
		/// <summary>
		/// A new row of the table with the values of the entity; columns the table lacks are
		/// added first (typed by their value).
		/// </summary>
		public DataRow ToDataRow(Entity entity, DataTable dt)
		{
			foreach (string sColumn in entity.Columns)
			{
				if (!dt.Columns.Contains(sColumn))
				{
					object oValue = entity[sColumn];
					dt.Columns.Add(sColumn, oValue == null ? typeof(string) : oValue.GetType());
				}
			}
			DataRow dr = dt.NewRow();
			foreach (string sColumn in entity.Columns)
				dr[sColumn] = entity[sColumn] ?? DBNull.Value;
			return dr;
		}

		/// <summary>Sets the values of the entity from the columns of the row.</summary>
		public void DataRowToObject(Entity entity, DataRow dr)
		{
			foreach (DataColumn col in dr.Table.Columns)
				entity[col.ColumnName] = dr[col];
		}
	}
}

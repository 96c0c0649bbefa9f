/*
 * Named, typed values for SQL commands, kept in the order they were added; the connection's
 * CreateCommand and AddParamToSqlStatement take them.
 */
using System.Collections.Generic;

namespace Dorneno.DornenoApp.Db
{
	/// <summary>
	/// Key has the same value as String, so the two cannot be told apart once stored.
	/// </summary>
	public enum DbDataType
	{
		String,
		Unicode,
		Numeric,
		Date,
		/// <summary>An item key (CHAR).</summary>
		Key = String
	}

	public enum SqlOp
	{
		NO_OP,
		AND,
		OR,
		/// <summary>
		/// Comparisons treat EqualsAnd and AND as one value.
		/// </summary>
		EqualsAnd = AND
	}

	public class CommandParameter
	{
		public string ParameterName { get; set; }
		public DbDataType DataType { get; set; }
		public object Value { get; set; }
	}

	public class CommandParameterCollection
	{
		private readonly List<CommandParameter> m_lstParams = new List<CommandParameter>();

		public int Count
		{
			get { return m_lstParams.Count; }
		}

		/// <summary>
		/// An index outside 0 to Count-1 throws ArgumentOutOfRangeException, as List does.
		/// </summary>
		public CommandParameter this[int i]
		{
			get { return m_lstParams[i]; }
		}

		public void Add(CommandParameter param)
		{
			m_lstParams.Add(param);
		}

		/// <summary>
		/// Adds a parameter for a column of sTableName.
		/// </summary>
		public void Add(string sParameterName, object oValue, DbDataType dataType, string sTableName)
		{
			Add(new CommandParameter { ParameterName = sParameterName, Value = oValue, DataType = dataType });
		}
	}
}

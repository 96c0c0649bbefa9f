using System;
using System.Data;
using System.Globalization;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Turns the value markup that DefaultDb writes into SQL (@N(number) for numbers, @DT followed
	/// by yyyyMMddHHmmss for dates) into command parameters.
	/// </summary>
	public static class DornenoParseSql
	{
		/// <summary>
		/// Returns a command on dbConnection for sSql, whose markup outside string literals is
		/// replaced by parameters. Past the vendor's maximum number of parameters (when it has one)
		/// values are written into the SQL. sSql is set to the resulting text.
		/// </summary>
		public static IDbCommand ParseParams(IDornenoDatabaseConnection conn, IDbConnection dbConnection, ref string sSql)
		{
			IDbCommand cmd = dbConnection.CreateCommand();
			if (!conn.DisableSqlParameterParsing && sSql.IndexOf('@') >= 0)
			{
				StringBuilder sb = new StringBuilder();
				bool bInLiteral = false;
				int iParams = 0;
				for (int i = 0; i < sSql.Length; i++)
				{
					char c = sSql[i];
					if (c == '\'')
						bInLiteral = !bInLiteral;

					CommandParameter param = bInLiteral ? null : ReadMarkup(sSql, ref i);
					if (param == null)
					{
						sb.Append(c);
					}
					else if (conn.MaxParameterCount > 0 && iParams >= conn.MaxParameterCount)
					{
						sb.Append(param.Value is DateTime ? conn.DateToSql((DateTime)param.Value, true) : ((decimal)param.Value).ToString(CultureInfo.InvariantCulture));
					}
					else
					{
						param.ParameterName = conn.ParameterChar + "P" + (++iParams);
						conn.AddParameter(cmd, param);
						sb.Append(param.ParameterName);
					}
				}
				sSql = sb.ToString();
			}
			cmd.CommandText = sSql;
			return cmd;
		}

		/// <summary>
		/// The value of the markup at i, with i moved to its last character; null when there is
		/// no markup at i.
		/// </summary>
		private static CommandParameter ReadMarkup(string sSql, ref int i)
		{
			if (string.CompareOrdinal(sSql, i, "@N(", 0, 3) == 0)
			{
				int iEnd = sSql.IndexOf(')', i);
				decimal dValue;
				if (iEnd > 0 && decimal.TryParse(sSql.Substring(i + 3, iEnd - i - 3), NumberStyles.Number, CultureInfo.InvariantCulture, out dValue))
				{
					i = iEnd;
					return new CommandParameter { Value = dValue, DataType = DbDataType.Numeric };
				}
			}
			else if (string.CompareOrdinal(sSql, i, "@DT", 0, 3) == 0)
			{
				DateTime dtValue;
				if (i + 17 <= sSql.Length && DateTime.TryParseExact(sSql.Substring(i + 3, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtValue))
				{
					i += 16;
					return new CommandParameter { Value = dtValue, DataType = DbDataType.Date };
				}
			}
			return null;
		}
	}
}

// Compile-only stand-in for the Oracle drivers, because no Oracle server or driver can be had here:
// the unmanaged one (Oracle.DataAccess, in Stubs) and, built from this same file with MANAGED, the
// managed one (Oracle.ManagedDataAccess). It has only the members that DornenoOracleLob,
// DornenoOracleDALob and DefaultDb call. Opening a connection, running a command and reading a row
// throw NotSupportedException; the other members only hold the values they are given.
using System;
using System.Collections.Generic;
using System.Data;

#if MANAGED
namespace Oracle.ManagedDataAccess.Client
#else
namespace Oracle.DataAccess.Client
#endif
{
	public enum OracleDbType
	{
		Blob,
		Char,
		Clob,
		Int32,
		Long,
		LongRaw,
		NClob,
		Varchar2
	}

	public class OracleConnection : IDisposable
	{
		private readonly string m_sConnectionString;

		public OracleConnection(string connectionString)
		{
			m_sConnectionString = connectionString;
		}

		public void Open()
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public OracleCommand CreateCommand()
		{
			return new OracleCommand();
		}

		public void Dispose()
		{
		}
	}

	public class OracleCommand : IDisposable
	{
		private readonly OracleParameterCollection m_Parameters = new OracleParameterCollection();

		public CommandType CommandType { get; set; }

		public string CommandText { get; set; }

		public bool AddToStatementCache { get; set; }

		public int InitialLOBFetchSize { get; set; }

		public int InitialLONGFetchSize { get; set; }

		public OracleParameterCollection Parameters
		{
			get { return m_Parameters; }
		}

		public OracleDataReader ExecuteReader(CommandBehavior behavior)
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public int ExecuteNonQuery()
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public void Dispose()
		{
		}
	}

	public class OracleParameterCollection
	{
		private readonly List<OracleParameter> m_Parameters = new List<OracleParameter>();

		public void Add(OracleParameter parameter)
		{
			m_Parameters.Add(parameter);
		}
	}

	public class OracleParameter : IDisposable
	{
		private readonly string m_sParameterName;

		public OracleParameter(string parameterName, object obj)
		{
			m_sParameterName = parameterName;
			Value = obj;
		}

		public OracleParameter(string parameterName, OracleDbType oraType)
		{
			m_sParameterName = parameterName;
			OracleDbType = oraType;
		}

		public OracleDbType OracleDbType { get; set; }

		public ParameterDirection Direction { get; set; }

		public object Value { get; set; }

		public void Dispose()
		{
		}
	}

	public class OracleDataReader : IDisposable
	{
		private OracleDataReader()
		{
		}

		public bool HasRows
		{
			get { throw new NotSupportedException("No Oracle client is available here"); }
		}

		public bool Read()
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public Types.OracleClob GetOracleClob(int i)
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public Type GetProviderSpecificFieldType(int i)
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public Types.OracleBlob GetOracleBlob(int i)
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public Types.OracleBinary GetOracleBinary(int i)
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public Types.OracleString GetOracleString(int i)
		{
			throw new NotSupportedException("No Oracle client is available here");
		}

		public void Dispose()
		{
		}
	}
}

#if MANAGED
namespace Oracle.ManagedDataAccess.Types
#else
namespace Oracle.DataAccess.Types
#endif
{
	public class OracleClob
	{
		private readonly string m_sValue;

		public OracleClob(string value)
		{
			m_sValue = value;
		}

		public bool IsNull
		{
			get { return m_sValue == null; }
		}

		public string Value
		{
			get { return m_sValue; }
		}
	}

	public class OracleBlob
	{
		private readonly byte[] m_btValue;

		public OracleBlob(byte[] value)
		{
			m_btValue = value;
		}

		public bool IsNull
		{
			get { return m_btValue == null; }
		}

		public byte[] Value
		{
			get { return m_btValue; }
		}
	}

	public struct OracleBinary
	{
		private readonly byte[] m_btValue;

		public OracleBinary(byte[] value)
		{
			m_btValue = value;
		}

		public bool IsNull
		{
			get { return m_btValue == null; }
		}

		public byte[] Value
		{
			get { return m_btValue; }
		}
	}

	public struct OracleString
	{
		private readonly string m_sValue;

		public OracleString(string value)
		{
			m_sValue = value;
		}

		public bool IsNull
		{
			get { return m_sValue == null; }
		}

		public string Value
		{
			get { return m_sValue; }
		}
	}
}

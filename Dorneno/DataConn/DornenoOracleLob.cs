/*
 * Performs the same LOB reads and keyed upserts through the unmanaged Oracle.DataAccess provider,
 * taking column types as System.Data.OracleClient.OracleType values and mapping them to
 * OracleDbType only where needed. Each call builds its connection string from DefaultDb plus fixed
 * tuning attributes, opens a new OracleConnection and disposes it before returning. Reads return
 * the value from column ordinal 1 of the first row and fall back to an empty string or null on no
 * row, a DB null or any exception. Writes go through UpdateOracleLobInternal, which probes for the
 * row through DefaultDb, inserts it when missing, then binds the value into a generated UPDATE.
 */
using System;
using System.Data;
using OracleType = System.Data.OracleClient.OracleType;
using Dorneno.DornenoApp;
using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;
using System.Diagnostics;

namespace Dorneno.DataConn
{
    public class DornenoOracleLob
    {
        private DefaultDb m_dbConnection;
        private App m_App;
        /// <summary>
        /// Applied to the read commands and the UPDATE, and also passed along with the insert
        /// through SqlCommandParam.
        /// </summary>
        private bool m_bUseStatementCache;

        /// <summary>
        /// -1 until GetODPNetConnectionString first runs, then fixed at 0 or 1 for the life of the
        /// instance.
        /// </summary>
        private int m_iNeedsConnectionValidation = -1;

        public DornenoOracleLob(DefaultDb dbConnection, App app, bool bUseStatementCache)
        {
            this.m_dbConnection = dbConnection;

            m_App = app;

            m_bUseStatementCache = bUseStatementCache;
        }

        /// <summary>
        /// otColumnType only chooses between OracleClob for Clob and NClob and OracleString for
        /// every other type; there is no byte-decoding branch, so any other type, Blob included,
        /// goes through GetOracleString. The value comes from column ordinal 1; the first
        /// select-list item is never read.
        /// </summary>
        public string FetchOracleString(string sSelectStatement, OracleType otColumnType)
        {
            try
            {
                using (OracleConnection odpConn = new OracleConnection(GetODPNetConnectionString()))
                {
                    odpConn.Open();

                    using (OracleCommand odpCommand = odpConn.CreateCommand())
                    {
                        odpCommand.CommandType = CommandType.Text;
                        odpCommand.CommandText = sSelectStatement;
                        odpCommand.AddToStatementCache = m_bUseStatementCache;
                        // With a zero LOB fetch size only the locator comes with the row, and
                        // oLob.Value reads the content while the connection is still open.
                        odpCommand.InitialLOBFetchSize = 0;

                        using (OracleDataReader odpIDataReader = odpCommand.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess))
                        {
                            // HasRows, not Read's return value, guards the fetch, so an empty
                            // result returns string.Empty.
                            odpIDataReader.Read();
                            if (odpIDataReader.HasRows)
                            {
                                if (otColumnType == OracleType.Clob || otColumnType == OracleType.NClob)
                                {
                                    OracleClob oLob = odpIDataReader.GetOracleClob(1);
                                    if (oLob.IsNull == false)
                                    {
                                        return oLob.Value;
                                    }
                                }
                                else
                                {
                                    OracleString oString = odpIDataReader.GetOracleString(1);
                                    if (oString.IsNull == false)
                                    {
                                        return oString.Value;
                                    }
                                }
                            }
                        } // using
                    } // using
                }
            }
            catch (Exception e)
            {
                // Only the exception is traced, without the SQL text, before string.Empty is
                // returned.
                Trace.WriteLine(e);
            }

            return string.Empty;
        }

        /// <summary>
        /// Add attributes to connection string used by ODP.Net
        /// Self Tuning - Configures whether ODP.NET provider should perform self-tuning. 
        /// SelfTuningInterval - Configures the interval in seconds between two ODP.NET self-tuning sessions.    
        /// SelfTuningRequestInterval - Configures the number of calls performed by the ODP.NET provider to OCI methods before self-tuning session will be started.
        /// </summary>
        /// <returns></returns>
        private string GetODPNetConnectionString()
        {
            // Only necessary for BugF20151632 - Incorrect JavaScript DOM query results
            // When setting and getting for attribute values the underlying OCI automatically does "self tuning" if connection does not validates: code 40
            // But it does produce an error message in log file
            if (m_iNeedsConnectionValidation < 0)
            {
                // Evaluated once per instance; AppId is upper-cased so the match ignores case, and
                // only that one id enables validation.
                var sAppId = m_App.AppId.ToUpper();
                if (sAppId == "ZTC SYNC SERVICE")
                {
                    m_iNeedsConnectionValidation = 1;
                }
                else
                {
                    m_iNeedsConnectionValidation = 0;
                }
            }

            // The attributes are concatenated onto DefaultDb's string with no separator, so it
            // must already end in a semicolon. Self tuning is always disabled.
            string odpConn = m_dbConnection.ConnectionString;
            odpConn += "Self Tuning=false;" + (m_iNeedsConnectionValidation == 1 ? "Validate Connection=true;" : "");

            return odpConn;
        }

        /// Code swiped from: http://download.oracle.com/docs/cd/B28359_01/win.111/b28375/featOraCommand.htm#i1010947

        // Fetch bytes from the database as byte[]
        public byte[] FetchOracleBlob(string sSelectStatement)
        {
            // Returns the raw bytes from column ordinal 1 of the first row, or null when there is
            // no row, the value is DB null or anything throws.
            try
            {
                using (OracleConnection oConn = new OracleConnection(GetODPNetConnectionString()))
                {
                    oConn.Open();

                    using (OracleCommand oCommand = oConn.CreateCommand())
                    {
                        oCommand.CommandType = CommandType.Text;
                        oCommand.CommandText = sSelectStatement;
                        oCommand.AddToStatementCache = m_bUseStatementCache;
                        oCommand.InitialLOBFetchSize = 0;
                        // -1 fetches entire LONG and LONG RAW values with the row, while LOBs
                        // still arrive as locators because of the zero fetch size.
                        oCommand.InitialLONGFetchSize = -1;

                        using (OracleDataReader oReader = oCommand.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess))
                        {
                            oReader.Read();
                            if (oReader.HasRows)
                            {
                                // The provider type at run time picks the accessor: a BLOB column
                                // goes through OracleBlob, whose Value reads the whole LOB, and
                                // any other type, such as RAW or LONG RAW, through OracleBinary.
                                if (oReader.GetProviderSpecificFieldType(1) == typeof(OracleBlob))
                                {
                                    OracleBlob oBlob = oReader.GetOracleBlob(1);
                                    if (oBlob.IsNull == false)
                                    {
                                        return oBlob.Value;
                                    }
                                }
                                else
                                {
                                    OracleBinary oBinary = oReader.GetOracleBinary(1);

                                    if (oBinary.IsNull == false)
                                    {
                                        return oBinary.Value;
                                    }
                                }
                            }
                        } // using
                    } // using
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return null;
        }

        /// <summary>
        /// Null or empty text becomes DBNull, which clears the column. LongVarChar columns are
        /// refused with false before any database work.
        /// </summary>
        public bool UpdateOracleLob(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sSelectStatement, string sInsertStatement, OracleType otBlobColumnType)
        {
            object oBlobData;
            if ((sBlobData != null) && (sBlobData.Length > 0))
            {
                oBlobData = sBlobData;
            }
            else
            {
                oBlobData = DBNull.Value;
            }

            // Not possible to update strings with a lenght larger then 4000 characters using OracleCommand.ExecuteNonQuery
            // using the ODPNet dll 2.102
            // And also inserting null values with ODPNet 2.102 has been proven to be very flaky!
            if (otBlobColumnType.Equals(OracleType.LongVarChar))
            {
                return false;
            }

            // The name lobvalue must match the :lobvalue placeholder built in
            // UpdateOracleLobInternal; the parameter is disposed once that call returns.
            using (OracleParameter opLobParam = new OracleParameter("lobvalue", (object)oBlobData))
            {
                // Only Clob and NClob get an explicit OracleDbType; every other OracleType leaves
                // the type ODP.NET inferred from the value.
                if (otBlobColumnType == OracleType.Clob)
                {
                    opLobParam.OracleDbType = OracleDbType.Clob;
                }
                else if (otBlobColumnType == OracleType.NClob)
                {
                    opLobParam.OracleDbType = OracleDbType.NClob;
                }
                opLobParam.Value = oBlobData;

                return UpdateOracleLobInternal(sTable, sKeyField, sKeyValue, opLobParam, sBlobColumnName, sSelectStatement, sInsertStatement);
            }
        }

        /// <summary>
        /// Binary overload: a null or empty array stores DBNull, and the binding type is left for
        /// ODP.NET to infer.
        /// </summary>
        public bool UpdateOracleLob(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sSelectStatement, string sInsertStatement)
        {
            object oBlobData;
            if ((btBlobData != null) && (btBlobData.Length > 0))
            {
                oBlobData = btBlobData;
            }
            else
            {
                oBlobData = DBNull.Value;
            }

            using (OracleParameter opLobParam = new OracleParameter("lobvalue", oBlobData))
            {
                return UpdateOracleLobInternal(sTable, sKeyField, sKeyValue, opLobParam, sBlobColumnName, sSelectStatement, sInsertStatement);
            }
        }

        /// <summary>
        /// Upsert: probes with sSelectStatement minus the LOB column, runs sInsertStatement when
        /// the probe returns nothing, then updates the LOB in the row matched by the
        /// comma-separated keys. True means the UPDATE ran without throwing, not that a row
        /// changed.
        /// </summary>
        private bool UpdateOracleLobInternal(string sTable, string sKeyField, string sKeyValue, OracleParameter opLobParam, string sBlobColumnName, string sSelectStatement, string sInsertStatement)
        {
            try
            {
                // For example, "SELECT KEY, BODY FROM DOCS WHERE KEY = 'A'" with column BODY
                // becomes "SELECT KEY FROM DOCS WHERE KEY = 'A'". A column written without the
                // comma-space prefix stays in the probe.
                sSelectStatement = sSelectStatement.Replace(", " + sBlobColumnName, string.Empty);
                string sResult = m_dbConnection.SqlFirstString(sSelectStatement);
                bool bExists = sResult.Length > 0;

                using (OracleConnection odpConn = new OracleConnection(GetODPNetConnectionString()))
                {
                    odpConn.Open();

                    // The insert goes through DefaultDb with the same statement-cache setting, and
                    // it must come before the UPDATE, which changes nothing when the row is
                    // absent.
                    if (!bExists)
                    {
                        m_dbConnection.SqlExec(new SqlCommandParam() { Sql = sInsertStatement, AddStatementToCache = m_bUseStatementCache });
                    }

                    using (OracleCommand odpCommand = odpConn.CreateCommand())
                    {
                        odpCommand.CommandType = CommandType.Text;
                        // lobvalue goes in first so that it lines up with the first placeholder
                        // when ODP.NET binds by position, followed by keyvalue0 onward in text
                        // order.
                        odpCommand.Parameters.Add(opLobParam);

                        string sSQLText = string.Format("UPDATE {0} SET {1} = :lobvalue WHERE ", sTable, sBlobColumnName);

                        // For example, "USER_KEY,NAME" with "u1,x" yields WHERE USER_KEY =
                        // :keyvalue0 AND NAME = :keyvalue1, binding Char "u1" and Varchar2 "x". A
                        // shorter value list throws on arrKeyValue[i] and ends as false, and
                        // spaces after commas are kept in both names and values.
                        string[] arrKeyField = sKeyField.Split(',');
                        string[] arrKeyValue = sKeyValue.Split(',');

                        for (int i = 0; i < arrKeyField.Length; i++)
                        {
                            if (i > 0) sSQLText += " AND ";

                            sSQLText += arrKeyField[i] + " = :keyvalue" + i;

                            OracleDbType oType;

                            // Upper-casing makes the name match case-insensitive; key columns not
                            // listed bind as Varchar2.
                            switch (arrKeyField[i].ToUpper())
                            {
                                case "THUMB_TYPE":
                                    oType = OracleDbType.Int32;
                                    break;

                                case "USER_KEY":
                                    oType = OracleDbType.Char;
                                    break;

                                default:
                                    oType = OracleDbType.Varchar2;
                                    break;
                            }

                            OracleParameter opKeyParam = new OracleParameter("keyvalue" + i, oType);
                            opKeyParam.Direction = ParameterDirection.Input;
                            opKeyParam.Value = arrKeyValue[i];
                            odpCommand.Parameters.Add(opKeyParam);
                        }

                        odpCommand.CommandText = sSQLText;
                        odpCommand.AddToStatementCache = m_bUseStatementCache;
                        // The affected-row count is ignored, so an UPDATE matching no row still
                        // leads to true.
                        odpCommand.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // The full exception is traced, and false tells the caller that the probe, insert
                // or update did not complete.
                Trace.WriteLine(e);
            }

            return false;
        }
    }
}

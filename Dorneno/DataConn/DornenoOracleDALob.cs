/*
 * Reads and writes single LOB, binary or string values in Oracle through the managed ODP.NET
 * driver, opening a new connection for every call from a string built on the shared DefaultDb
 * connection string. Reads run a caller-supplied SELECT and take the value from column ordinal 1
 * of the first row; any failure is traced and turned into an empty string or null. Writes go
 * through the two UpdateOracleLob overloads, which wrap the value in a parameter named lobvalue
 * and pass it to UpdateOracleLobInternal. That method checks through DefaultDb whether the row
 * exists, runs the caller's INSERT when it does not, then issues a keyed UPDATE that binds the
 * value. The only state kept between calls is the cached connection-validation decision.
 */
using System;
using System.Data;
using Dorneno.DornenoApp;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using System.Diagnostics;

namespace Dorneno.DataConn
{
    public class DornenoOracleDALob
    {
        /// <summary>
        /// Supplies the base connection string plus the SqlFirstString and SqlExec calls used for
        /// the existence probe and the insert; the OracleConnection objects opened in this class
        /// are separate from it.
        /// </summary>
        private DefaultDb m_dbConnection;
        private App m_App;
        /// <summary>
        /// Copied into AddToStatementCache on every command this class creates.
        /// </summary>
        private bool m_bUseStatementCache;

        /// <summary>
        /// Tri-state cache: -1 means not yet decided, then 0 or 1 once GetODPNetConnectionString
        /// has looked at the AppId, so the check runs at most once per instance.
        /// </summary>
        private int m_iNeedsConnectionValidation = -1;

        /// <summary>
        /// No connection is opened here; each public method opens and disposes its own.
        /// </summary>
        public DornenoOracleDALob(DefaultDb dbConnection, App app, bool bUseStatementCache)
        {
            this.m_dbConnection = dbConnection;

            m_App = app;

            m_bUseStatementCache = bUseStatementCache;
        }
        
        /// <summary>
        /// Returns the value in column ordinal 1, the second select-list item, of the first row, so
        /// sSelectStatement must put the wanted column there; column 0 is never read. otColumnType
        /// picks the accessor: CLOB and NCLOB through OracleClob, BLOB and LONG RAW as decoded
        /// bytes, anything else through OracleString. No row, a DB null and any exception all yield
        /// string.Empty, so callers cannot tell them apart.
        /// </summary>
        public string FetchOracleString(string sSelectStatement, OracleDbType otColumnType)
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
                        // Zero makes the reader return only the LOB locator; the content is read
                        // when oLob.Value is accessed, while the connection is still open.
                        odpCommand.InitialLOBFetchSize = 0;

                        using (var odpReader = odpCommand.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess))
                        {
                            // The return value of Read is ignored and HasRows is tested instead,
                            // so an empty result falls through to string.Empty.
                            odpReader.Read();
                            if (odpReader.HasRows)
                            {
                                if (otColumnType == OracleDbType.Clob || otColumnType == OracleDbType.NClob)
                                {
                                    OracleClob oLob = odpReader.GetOracleClob(1);
                                    if (oLob.IsNull == false)
                                    {
                                        return oLob.Value;
                                    }
                                }
                                else if (otColumnType == OracleDbType.Blob || otColumnType == OracleDbType.LongRaw)
                                {
                                    // The bytes are decoded as UTF-16 little-endian: bytes 41 00
                                    // 42 00 00 00 give "AB\0", and the Replace leaves "AB". Every
                                    // NUL character is dropped, not only a trailing one.
                                    OracleBinary oBinary = odpReader.GetOracleBinary(1);
                                    if (oBinary.IsNull == false)
                                    {
                                        // Chr(0) has to be removed in the string: there seems to a nul-byte at the end of the string!!
                                        return System.Text.Encoding.Unicode.GetString(oBinary.Value).Replace("\0", "");
                                    }
                                }
                                else
                                {
                                    OracleString oString = odpReader.GetOracleString(1);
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
                // The SQL text is logged after the message under the ERROR category, and execution
                // continues to the empty-string return.
                Trace.WriteLine(e.Message + " \r\n" + sSelectStatement, "ERROR");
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
                // Decided on the first call only; upper-casing AppId makes the comparison
                // case-insensitive, and only that one id turns validation on.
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

            // Both attributes are appended directly to DefaultDb's string with no separator, so
            // that string must already end with a semicolon. Self tuning is always switched off;
            // Validate Connection is added only when the cached flag is 1.
            string odpConn = m_dbConnection.ConnectionString;
            odpConn += "Self Tuning=false;" + (m_iNeedsConnectionValidation == 1 ? "Validate Connection=true;" : "");

            return odpConn;
        }

        /// Code swiped from: http://download.oracle.com/docs/cd/B28359_01/win.111/b28375/featOraCommand.htm#i1010947

        // Fetch bytes from the database as byte[]
        public byte[] FetchOracleBlob(string sSelectStatement)
        {
            // Like FetchOracleString it reads column ordinal 1 of the first row, here always
            // through OracleBinary. It returns null for no row, a DB null or any exception.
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
                        // -1 makes ODP.NET fetch the whole LONG or LONG RAW value with the row,
                        // while LOB columns still arrive as locators because of the zero above.
                        oCommand.InitialLONGFetchSize = -1;

                        using (OracleDataReader oAdapter = oCommand.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SingleRow | CommandBehavior.SequentialAccess))
                        {
                            oAdapter.Read();
                            if (oAdapter.HasRows)
                            {
                                OracleBinary oBinary = oAdapter.GetOracleBinary(1);

                                if (oBinary.IsNull == false)
                                {
                                    return oBinary.Value;
                                }
                            }
                        } // using
                    } // using
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message + " \r\n" + sSelectStatement, "ERROR");
            }

            return null;
        }

        /// <summary>
        /// Wraps a text value for UpdateOracleLobInternal. Null or empty text is stored as DBNull,
        /// so writing "" clears the column. For a Long column nothing is written and false is
        /// returned at once, which the caller cannot distinguish from a failed write.
        /// </summary>
        public bool UpdateOracleLob(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sSelectStatement, string sInsertStatement, OracleDbType otBlobColumnType)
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
            if (otBlobColumnType.Equals(OracleDbType.Long))
            {
                return false;
            }

            // The name lobvalue must stay in step with the :lobvalue placeholder built in
            // UpdateOracleLobInternal; the using block disposes the parameter once that call
            // returns.
            using (OracleParameter opLobParam = new OracleParameter("lobvalue", oBlobData))
            {
                // The caller's column type replaces the type inferred from the constructor value,
                // so for example a CLOB column gets a CLOB binding.
                opLobParam.OracleDbType = otBlobColumnType;
                opLobParam.Value = oBlobData;

                return UpdateOracleLobInternal(sTable, sKeyField, sKeyValue, opLobParam, sBlobColumnName, sSelectStatement, sInsertStatement);
            }
        }

        /// <summary>
        /// Binary overload: a null or empty array becomes DBNull, and no OracleDbType is set, so
        /// the binding type is whatever ODP.NET infers from the byte array or DBNull.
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
        /// Upserts one LOB value. sKeyField and sKeyValue are parallel comma-separated lists;
        /// sSelectStatement only tests whether the row exists, and sInsertStatement runs only when
        /// it does not. Returns true once the UPDATE executes without throwing, even if it matched
        /// no row; any exception is traced and gives false.
        /// </summary>
        private bool UpdateOracleLobInternal(string sTable, string sKeyField, string sKeyValue, OracleParameter opLobParam, string sBlobColumnName, string sSelectStatement, string sInsertStatement)
        {
            try
            {
                // Removes the LOB column from the probe when it appears as ", " plus its name:
                // "SELECT ID, DOC FROM T WHERE ID = 7" with column DOC becomes "SELECT ID FROM T
                // WHERE ID = 7". The row counts as present only when SqlFirstString returns a
                // non-empty string.
                sSelectStatement = sSelectStatement.Replace(", " + sBlobColumnName, string.Empty);
                string sResult = m_dbConnection.SqlFirstString(sSelectStatement);
                bool bExists = (sResult.Length > 0);

                using (OracleConnection odpConn = new OracleConnection(GetODPNetConnectionString()))
                {
                    odpConn.Open();

                    // The insert must run before the UPDATE below, because an UPDATE alone changes
                    // nothing when the row is absent; it goes through m_dbConnection, not odpConn.
                    if (!bExists)
                    {
                        m_dbConnection.SqlExec(sInsertStatement);
                    }

                    using (OracleCommand odpCommand = odpConn.CreateCommand())
                    {
                        odpCommand.CommandType = CommandType.Text;
                        // lobvalue is added before the key parameters so that it lines up with the
                        // first placeholder in the text when ODP.NET binds by position.
                        odpCommand.Parameters.Add(opLobParam);
                        odpCommand.AddToStatementCache = m_bUseStatementCache;

                        // Table and column names are formatted directly into the SQL; only the LOB
                        // value and the key values are bound as parameters.
                        string sSQLText = string.Format("UPDATE {0} SET {1} = :lobvalue WHERE ", sTable, sBlobColumnName);

                        // Fields and values are paired by position without trimming. For example,
                        // "DOC_ID,THUMB_TYPE" with "42,1" gives WHERE DOC_ID = :keyvalue0 AND
                        // THUMB_TYPE = :keyvalue1, bound as Varchar2 "42" and Int32 "1". Fewer
                        // values than fields throws on arrKeyValue[i] and ends as false; extra
                        // values are ignored.
                        string[] arrKeyField = sKeyField.Split(',');
                        string[] arrKeyValue = sKeyValue.Split(',');

                        for (int i = 0; i < arrKeyField.Length; i++)
                        {
                            if (i > 0) sSQLText += " AND ";

                            sSQLText += arrKeyField[i] + " = :keyvalue" + i;

                            OracleDbType oType;

                            // Key types are chosen by column name, matched case-insensitively;
                            // every other key column binds as Varchar2.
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

                        // The affected-row count is not checked, so an UPDATE that matches nothing
                        // still returns true.
                        odpCommand.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return false;
        }
    }
}

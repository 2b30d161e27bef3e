/*
 * SqlConn holds one SQL Server connection, built from ConnectionData or, when that is empty, from
 * a configuration connection string, and reopened by dbConnect whenever it is not open. SqlStmt
 * runs each statement under a lock on its SqlConn and sends any parameters that Add queued. For a
 * SELECT or EXEC it copies every row into memory before the lock is released. Callers read the
 * current row with the fetch methods and move on with dbSkip; DoSQL already places them on the
 * first row. DoSQL and dbConnect write errors to the connection's MessLog, when one is set, and
 * return false instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace NorleRio
{
    /// <summary>
    /// SQL Server sibling of NorleRio.Oracle.SqlConn: one connection, opened on demand from
    /// ConnectionData or from a named connectionStrings entry.
    /// </summary>
    public class SqlConn
    {
        private SqlConnection connDb;
        /// <summary>
        /// Used as is when set; when empty, dbConnect fills it from the configuration and keeps it.
        /// </summary>
        public string ConnectionData = string.Empty;
        public MessLog Mess;
        /// <summary>
        /// Seconds; applied to every command run through this connection, including those of its
        /// SqlStmt objects.
        /// </summary>
        public int defTimeOut = 120;

        /// <summary>
        /// Name, or part of a name, of a connectionStrings entry; empty means DbConnectionString in
        /// GetConnectionString.
        /// </summary>
        string ConfigStr = string.Empty;

        public SqlConn(string connStr)
        {
            ConfigStr = connStr;
        }

        public SqlConn()
        {
        }

        public SqlConn(SqlConnection cDb)
        {
            // A connection passed in is used as given: dbConnect opens it when needed and Close
            // disposes it.
            connDb = cDb;
        }

        internal SqlConnection dbConnection { get { return connDb; } }

        public bool dbConnect()
        {
            try
            {
                // The connection object is built once and kept; later calls only reopen it when
                // its state is not Open.
                if (connDb == null)
                {
                    if (ConnectionData.Length == 0)
                        ConnectionData = GetConnectionString(ConfigStr);
                    connDb = new SqlConnection(ConnectionData);
                }
                if (connDb.State != ConnectionState.Open)
                    connDb.Open();
            }
            catch (Exception ex)
            {
                if (Mess != null) Mess.Flush("dbConnect: " + ex.Message);
            }
            // Reports the actual state, so a failure caught above gives false; with no Mess set,
            // the failure leaves no trace.
            return connDb != null && connDb.State == ConnectionState.Open;
        }

        public void Close()
        {
            if (connDb != null)
            {
                connDb.Close();
                connDb.Dispose();
                // Cleared so the next dbConnect builds a new connection from ConnectionData, which
                // keeps the string resolved earlier.
                connDb = null;
            }
        }

        /// <summary>
        /// Lower-case column name to data type name, read from the metadata of an empty result.
        /// </summary>
        public Dictionary<string, string> TableLayout(string Table)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            if (!dbConnect())
                return retVal;
            using (SqlCommand cmd = connDb.CreateCommand())
            {
                // WHERE 1 = 0 returns no rows but the full column metadata; Table goes into the
                // text as given.
                cmd.CommandText = string.Format("SELECT * FROM {0} WHERE 1 = 0", Table);
                cmd.CommandTimeout = defTimeOut;
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    for (int i = 0; i < rdr.FieldCount; i++)
                        retVal[rdr.GetName(i).ToLower()] = rdr.GetDataTypeName(i).ToLower();
                }
            }
            return retVal;
        }

        private string GetConnectionString(string ConnectName)
        {
            if (ConnectName.Length == 0)
                ConnectName = "DbConnectionString";
            var s = ConfigurationManager.ConnectionStrings[ConnectName];
            if (s == null)
            {
                // With no exact match, the first entry whose name contains ConnectName is taken,
                // in configuration order, so "Main" would match "MainDb". If nothing matches, the
                // result is an empty string, and the connection built from it fails to open.
                for (int i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++)
                {
                    if (ConfigurationManager.ConnectionStrings[i].Name.Contains(ConnectName))
                    {
                        s = ConfigurationManager.ConnectionStrings[i];
                        break;
                    }
                }
            }
            return s != null ? s.ConnectionString : string.Empty;
        }
    }

    /// <summary>
    /// SQL Server sibling of NorleRio.Oracle.SqlStmt. A query's rows are read in full when it
    /// runs, so several statements can share one connection; dbSkip moves to the next row.
    /// </summary>
    public class SqlStmt
    {
        private SqlConn fParent;
        /// <summary>
        /// Lower-case column names of the last query; a name's index in this list is its index into
        /// each row array.
        /// </summary>
        private List<string> frdrFields = new List<string>();
        private List<object[]> rows = new List<object[]>();
        /// <summary>
        /// -1 before the first dbSkip; equal to rows.Count once past the last row.
        /// </summary>
        private int rowNdx = -1;
        /// <summary>
        /// Holds the parameters for the next statement only; DoSql clears them whether it succeeds
        /// or fails.
        /// </summary>
        private Hashtable SQLParams = new Hashtable();
        public delegate void TimeOverEventHandler(object sender, double totSecs, string func, string cmd);
        /// <summary>
        /// Shared by all SqlStmt instances and raised after each successful statement; any
        /// exception from a handler is swallowed.
        /// </summary>
        public static event TimeOverEventHandler TimeOverEvent;
        private int RowsAffected = 0;

        public SqlStmt(SqlConn conn)
        {
            fParent = conn;
        }

        private bool DoSql(string selectStr, bool select)
        {
            // Drops the previous result first, so after a failed or non-query statement, ofetch
            // returns null.
            rdrClose();
            RowsAffected = 0;
            try
            {
                // Timing starts before the lock, so the reported seconds include the wait for
                // other statements on the same connection.
                TimeSpan ts = new TimeSpan(DateTime.Now.Ticks);
                // The statements of one SqlConn take turns: workers share the alternate and oracle connections.
                lock (fParent)
                {
                    if (!fParent.dbConnect())
                        throw (new Exception("Not Connected to DataSource!"));
                    using (SqlCommand cmd = fParent.dbConnection.CreateCommand())
                    {
                        cmd.CommandText = selectStr;
                        cmd.CommandTimeout = fParent.defTimeOut;
                        foreach (DictionaryEntry de in SQLParams)
                            cmd.Parameters.AddWithValue((string)de.Key, de.Value);
                        SQLParams.Clear();
                        // All rows are copied while the lock is held, so the reader is closed
                        // before another statement uses the connection.
                        if (select)
                        {
                            using (SqlDataReader rdr = cmd.ExecuteReader())
                            {
                                for (int i = 0; i < rdr.FieldCount; i++)
                                    frdrFields.Add(rdr.GetName(i).ToLower());
                                while (rdr.Read())
                                {
                                    object[] row = new object[rdr.FieldCount];
                                    rdr.GetValues(row);
                                    rows.Add(row);
                                }
                            }
                        }
                        else
                        {
                            RowsAffected = cmd.ExecuteNonQuery();
                        }
                    }
                }
                try
                {
                    if (TimeOverEvent != null) TimeOverEvent(this, new TimeSpan(DateTime.Now.Ticks).Subtract(ts).TotalSeconds, "DoSQL", selectStr);
                }
                catch
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                SQLParams.Clear();
                if (fParent.Mess != null)
                {
                    fParent.Mess.Flush("SQL Error - " + selectStr);
                    fParent.Mess.Flush("            " + ex.Message);
                }
                rdrClose();
                return false;
            }
        }

        public bool DoSQL(string selectStr)
        {
            // Only text that begins with SELECT or EXEC is read as rows; anything else, including
            // a WITH query or text with leading spaces, runs as ExecuteNonQuery.
            bool select = selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || selectStr.StartsWith("EXEC", StringComparison.CurrentCultureIgnoreCase);
            if (!DoSql(selectStr, select))
                return false;
            // For a query, true means at least one row exists and the first row is current. For
            // other statements, true means at least one row changed, so an UPDATE that matches
            // nothing returns false even though it ran.
            return select ? dbSkip() : RowsAffected > 0;
        }

        public bool DoSQLFormat(string selectStr, params object[] args)
        {
            // The arguments are formatted into the SQL text itself, unlike Add, which sends them
            // as command parameters.
            return DoSQL(string.Format(selectStr, args));
        }

        public bool dbSkip()
        {
            // Stops at rows.Count, so further calls past the end keep returning false.
            if (rowNdx < rows.Count)
                rowNdx++;
            return rowNdx < rows.Count;
        }

        /// <summary>
        /// The value is sent as the command parameter @field of the next DoSQL, and the helper's
        /// column refers to that parameter.
        /// </summary>
        public void Add(SqlHelper helper, string field, object data)
        {
            // A second Add of the same field before DoSQL replaces the earlier value.
            SQLParams["@" + field] = data;
            helper.Add(field, "@" + field, false);
        }

        internal object ofetch(string field)
        {
            int column = frdrFields.IndexOf(field.ToLower());
            // An unknown column or no current row gives null, which the typed fetch methods pass
            // on to myConvert.
            if (column < 0 || rowNdx < 0 || rowNdx >= rows.Count)
                return null;
            return rows[rowNdx][column];
        }

        public string fetch(string field)
        {
            return myConvert.ToString(ofetch(field)).TrimEnd();
        }

        public double dfetch(string field)
        {
            return myConvert.ToDouble(ofetch(field));
        }

        public bool tfetch(string field)
        {
            return ifetch(field) != 0;
        }

        public int ifetch(string field)
        {
            return myConvert.ToInt32(ofetch(field));
        }

        public DateTime dtfetch(string field)
        {
            return myConvert.ToDateTime(ofetch(field));
        }

        private void rdrClose()
        {
            frdrFields.Clear();
            rows.Clear();
            rowNdx = -1;
        }

        public void Close()
        {
            rdrClose();
        }
    }
}

/*
 * Wraps an Oracle connection and the statements that use it. SqlConn resolves a connection string
 * from configuration, opens the connection and holds at most one read-committed transaction. It
 * builds catalog restriction arrays from the provider's "Restrictions" collection to list tables,
 * views, columns and indexes, and it tracks the SqlStmt objects bound to it. SqlStmt runs SQL text
 * on its parent's connection, either keeping a reader open for row-by-row fetch by column name or
 * recording RowsAffected for a non-query, and it joins the parent's open transaction. Most errors
 * are caught, stored in LastError and sent to the parent's Mess log instead of being thrown.
 * myEncoder turns strings into Base64 ciphertext and back, using a key and IV derived from fixed
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Collections;

namespace NorleRio.Oracle
{
    /// <summary>
    /// Owns one OracleConnection; closing it first closes every statement registered through
    /// AddStmt.
    /// </summary>
    public class SqlConn
	{
        /// <summary>
        /// Null until dbConnect or the OracleConnection constructor sets it; Close disposes it and
        /// resets it to null, so a later dbConnect builds a new connection from ConnectionData.
        /// </summary>
        private OracleConnection connDb;
        /// <summary>
        /// The open transaction, or null; InTransaction tests this field, and SqlStmt.DoSql
        /// attaches it to every command it runs.
        /// </summary>
        private OracleTransaction trans;
        /// <summary>
        /// Resolved connection string; once it is non-empty, dbConnect with an empty argument
        /// reuses it instead of looking up ConfigStr again.
        /// </summary>
        public string ConnectionData = string.Empty;
        public MessLog Mess;
        /// <summary>
        /// Seconds copied into CommandTimeout by SqlStmt.DoSql; SqlStmt.cmdTimeOut reads and writes
        /// this same field, so every statement on the connection shares one value.
        /// </summary>
        public int defTimeOut = 120;
        public string LastError = string.Empty;

        /// <summary>
        /// Configuration entry name passed to the constructor; read only when dbConnect gets an
        /// empty string and ConnectionData is still empty.
        /// </summary>
        string ConfigStr = string.Empty;
        /// <summary>
        /// Statements registered by SqlStmt constructors; RemoveStmt leaves null holes that AddStmt
        /// fills again, so repeated open and close does not grow the list.
        /// </summary>
        List<SqlStmt> stmts = new List<SqlStmt>();
        /// <summary>
        /// Names are lowercase because SetupRestrictions lowercases the provider's values before
        /// comparing; this pair serves table and view listings, and the detail pair below serves
        /// column and index lookups.
        /// </summary>
        private static string[] fCollectionNames = new string[] { "tables", "views" };
        private static string[] fRestrictionNames = new string[] { "owner", "table_schema", "table_schem", "databasename" };
        private static string[] fDetailCollectionNames = new string[] { "columns", "indexcolumns", "indexes" };
        private static string[] fDetailRestrictionNames = new string[] { "table", "tablename", "table_name" };
        /// <summary>
        /// One collection's restriction slots in position order: each slot is null except the
        /// matched restriction name, which sits at its RestrictionNumber position.
        /// </summary>
        private class schemaLayout
        {
            public string schemaName;
            public ArrayList Restrictions;
        };
        /// <summary>
        /// Built lazily by GetRestrictions on first use; an empty list means it has not been built
        /// yet.
        /// </summary>
        List<schemaLayout> SchemaGet = new List<schemaLayout>();

        public SqlConn(string connStr)
        {
            ConfigStr = connStr;
        }

        public SqlConn()
        {
        }

        public OracleConnection dbConnection { get { return connDb; } }

        /// <summary>
        /// Commits any open transaction first, so a second call commits the work of the first.
        /// Without a connection nothing starts and InTransaction stays false; a failure to begin is
        /// only logged.
        /// </summary>
        public void StartTransaction()
		{
            EndTransaction();
            if (connDb != null)
			{
                try
                {
                    trans = connDb.BeginTransaction(IsolationLevel.ReadCommitted);
                }
                catch (Exception Er)
                {
                    if (Mess != null) Mess.Flush("StartTransaction: " + Er.Message);
                }
			}
		}

		/// <summary>
		/// Always commits and never rolls back. A commit failure goes to LastError and the log, and
		/// the transaction is disposed and cleared either way, so InTransaction is false
		/// afterwards.
		/// </summary>
		public void EndTransaction()
		{
			if ( trans != null)
			{
				try 
				{
					trans.Commit();
				}
                catch (Exception Er)
                {
                    LastError = Er.Message;
                    if (Mess != null) Mess.Flush("EndTransaction: " + Er.Message);
				}
                finally
                {
                    trans.Dispose();
                }

				trans = null;
			}
		}

		public bool InTransaction()
		{
			return (trans != null);
		}

        public OracleTransaction GetTransaction()
		{
			return trans;
		}

		/// <summary>
		/// Fills the first null slot left by RemoveStmt, or appends when there is none.
		/// </summary>
		public void AddStmt(SqlStmt stmt) 
		{
			bool Stored = false;

			for ( int i = 0; i < stmts.Count; i++)
			{
				if (stmts[i] == null)
				{
					stmts[i] = stmt;
					Stored = true;
					break;
				}
			}

			if (!Stored) stmts.Add(stmt);
		}

		/// <summary>
		/// Matches by reference and clears only the first match; the slot is set to null rather
		/// than removed, so the other entries keep their positions.
		/// </summary>
		public void RemoveStmt(SqlStmt stmt) 
		{
			for ( int i = 0; i < stmts.Count; i++)
			{
				if (stmts[i] == stmt)
				{
					stmts[i] = null;
					return;
				}
			}
		}

        /// <summary>
        /// Builds a connection only when none exists. A non-empty argument is always resolved anew;
        /// an empty one reuses ConnectionData, or resolves ConfigStr if that is empty. For example,
        /// dbConnect("") with both empty ends in GetConnectionString looking up
        /// "DbConnectionString". Once a connection object exists, the argument is ignored and only
        /// a closed connection is reopened. Returns true only when the connection ends up open;
        /// failures land in LastError.
        /// </summary>
        public bool dbConnect(string configString)
		{
            if (connDb == null)
            {
                try
                {
                    if (configString.Length == 0)
                    {
                        if (ConnectionData.Length == 0)
                        {
                            ConnectionData = GetConnectionString(ConfigStr);
                        }
                    }
                    else
                    {
                        ConnectionData = GetConnectionString(configString);
                    }

                    connDb = new OracleConnection(ConnectionData);
                    connDb.Open();
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    if (Mess != null) Mess.Flush("dbConnect: " + ex.Message);
                }
            }
            else
            {
                try
                {
                    if (connDb.State != ConnectionState.Open)
                    {
                        connDb.Open();
                    }
                }
                catch (Exception ex1)
                {
                    LastError = ex1.Message;
                    if (Mess != null) Mess.Flush("dbConnect: " + ex1.Message);
                }
            }
            // If Open failed after the constructor succeeded, connDb stays non-null but closed, so
            // the next call retries Open in the else branch with the same string.
            bool retVal = false;
            if (connDb != null)
                retVal = (connDb.State == ConnectionState.Open);

            return retVal;
        }
        public bool dbConnect()
        {
            return dbConnect("");
        }

        public bool Connected()
		{
            return connDb != null && connDb.State == ConnectionState.Open;
		}

        /// <summary>
        /// Statements are closed with Remove false: RemoveStmt writes into stmts through its
        /// indexer, which would break the enumeration below. The list is then cleared, so a later
        /// Close will not reach these statements. After Close, dbConnect can build a new connection
        /// from ConnectionData.
        /// </summary>
        public void Close()
		{
			EndTransaction();

			foreach ( SqlStmt stmt in stmts)
			{
				if (stmt != null)
					stmt.Close(false);
			}
			stmts.Clear();

            if (connDb != null)
			{
                connDb.Close();
                connDb.Dispose();
                connDb = null;
			}
		}

		/// <summary>
		/// Drops everything up to the first dot and then all square brackets; for example,
		/// "[dbo].[Orders]" has its dot at index 5, giving "[Orders]" and then "Orders". A dot at
		/// index 0 is kept, because only i &gt; 0 strips.
		/// </summary>
		public string FixUpTable(string tableName)
		{
			string table = tableName;

			int i = table.IndexOf(".");
			if ( i > 0)
				table = table.Substring(i+1);

			table = table.Replace("[","").Replace("]","");

			return table;
		}

        /// <summary>
        /// Case-insensitive match on schemaName, for use with List.FindIndex.
        /// </summary>
        static Predicate<schemaLayout> ByName(string name)
        {
            return delegate(schemaLayout sl) { return string.Compare(sl.schemaName, name, true) == 0; };
        }

        /// <summary>
        /// Reads the provider's Restrictions table on the open connection. For each row whose
        /// collection is in one of the two lists and whose restriction name is in that list's
        /// partner, it records the name at its 1-based position. For example, CollectionName
        /// "Columns", RestrictionName "Table" and RestrictionNumber 2 give the layout "columns" the
        /// slots [null, "table"].
        /// </summary>
        public void SetupRestrictions()
        {
            SchemaGet.Clear();
            DataTable dt = dbConnection.GetSchema("Restrictions");
            if (dt != null)
            {
                List<string> restrictions = new List<string>(fRestrictionNames);
                List<string> collections = new List<string>(fCollectionNames);
                List<string> drestrictions = new List<string>(fDetailRestrictionNames);
                List<string> dcollections = new List<string>(fDetailCollectionNames);
                foreach (DataRow dr in dt.Rows)
                {
                    myDataRow mdr = new myDataRow();
                    mdr.DataRow = dr;
                    
                    string CollectionName = mdr.fetch("CollectionName").ToLower();
                    // Pass 0 checks the table/view lists and pass 1 the column/index lists. The
                    // loop stops at the first list holding the collection, and a row with an
                    // unwanted restriction name is skipped.
                    for (int i = 0; i < 2; i++)
                    {
                        List<string> colList;
                        List<string> restList;
                        if (i == 0)
                        {
                            colList = collections;
                            restList = restrictions;
                        }
                        else
                        {
                            colList = dcollections;
                            restList = drestrictions;
                        }
                        if (colList.Contains(CollectionName) )
                        {
                            string rn = mdr.fetch("RestrictionName").ToLower();
                            if (!restList.Contains(rn))
                                break;

                            int p = SchemaGet.FindIndex(ByName(CollectionName));
                            if (p < 0)
                            {
                                schemaLayout sl = new schemaLayout();
                                sl.schemaName = CollectionName;
                                sl.Restrictions = new ArrayList();
                                SchemaGet.Add(sl);
                                p = SchemaGet.FindIndex(ByName(CollectionName));
                            }
                            // RestrictionNumber counts from 1, so n-1 nulls are appended before
                            // the name.
                            int n = mdr.ifetch("RestrictionNumber");
                            n--;
                            for (int j = 0; j < n; j++)
                            {
                                SchemaGet[p].Restrictions.Add(null);
                            }

                            SchemaGet[p].Restrictions.Add(rn);
                            break;
                        }
                    }
                }
                dt = null;
            }
        }

        /// <summary>
        /// Same lookup as the overload below, with the replaced restriction name discarded.
        /// </summary>
        private string[] GetRestrictions(  ref string sname, string rest)
        {
            string rname = string.Empty;
            return GetRestrictions(ref sname, rest, ref rname);
        }
        /// <summary>
        /// Copies the layout for sname, so the stored one keeps its names. It reports the last
        /// slot's name through rname and puts rest in that slot. For example, layout ["owner"] with
        /// rest "APP" returns ["APP"] and sets rname to "owner". An unknown collection or an empty
        /// layout gives an empty array. IndexColumns falls back to Indexes and changes sname
        /// through ref, so the caller queries that collection instead.
        /// </summary>
        private string[] GetRestrictions(ref string sname, string rest, ref string rname)
        {
            if (SchemaGet.Count == 0)
                SetupRestrictions();

            string[] retVal = new string[] { };
            rname = string.Empty;
            int i = SchemaGet.FindIndex(ByName(sname));
            if (i < 0 && sname == "IndexColumns")
            {
                sname = "Indexes";
                i = SchemaGet.FindIndex(ByName(sname));
            }
            if (i >= 0)
            {
                ArrayList al = new ArrayList(SchemaGet[i].Restrictions);
                if (al.Count > 0)
                {
                    // The last slot is never null, because SetupRestrictions appends the name
                    // after the padding.
                    rname = al[al.Count-1].ToString();
                    al[al.Count - 1] = rest;
                    retVal = (string[])al.ToArray(typeof(string));
                }
            }
            return retVal;
        }

        public string[] GetTableNames()
        {
            return GetTableNames(false, string.Empty, false);
        }
        public string[] GetTableNames(bool view)
        {
            return GetTableNames(view, string.Empty, false);
        }
        public string[] GetTableNames(string owner)
        {
            return GetTableNames(false, owner, false);
        }
        public string[] GetTableNames(bool view, string owner)
        {
            return GetTableNames(view, owner, false);
        }

        /// <summary>
        /// Connects if needed and uses owner as the value of the last restriction. When all is set,
        /// or no layout exists, the collection is read unfiltered; a filtered query with no rows
        /// also falls back to the unfiltered read. With all, each name gets the value of column rn
        /// as a prefix, so "APP" and ORDERS give "APP.ORDERS". An error stops the loop, and the
        /// names gathered so far are returned with LastError set.
        /// </summary>
        public string[] GetTableNames(bool view, string owner, bool all)
        {
            List<string> retVal = new List<string>();
            try
            {

                if (!Connected())
                    dbConnect();

                DataTable dt = null;
                string srest = view ? "Views" : "Tables";
                string rn = string.Empty;
                // Called even when all is set, so that rn names the column used for the prefix.
                string[] restrictions = GetRestrictions(ref srest, owner, ref rn);
                if (all || restrictions.Length == 0)
                {
                    dt = dbConnection.GetSchema(srest);
                }
                else
                {
                    dt = dbConnection.GetSchema(srest, restrictions);
                    if (dt.Rows.Count == 0)
                        dt = dbConnection.GetSchema(srest);
                }
                string prefix;
                myDataRow row = new myDataRow();
                foreach (DataRow dr in dt.Rows)
                {
                    row.DataRow = dr;
                    if (all)
                    {
                        prefix = row.sfetch(rn);
                        if (prefix.Length > 0)
                            prefix += "."; 
                    }
                    else
                        prefix = string.Empty;
                    string tname = "TABLE_NAME";
                    if ( view )
                        tname = "VIEW_NAME";

                    retVal.Add(prefix + row.sfetch(tname));
                }
                dt = null;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Uses a fixed two-slot restriction with the table name in uppercase, not a layout from
        /// SchemaGet. Returns the first column of the first matching row, or an empty string. It
        /// does not connect first, so the connection must already be open.
        /// </summary>
        public string GetOwner(string tableName)
        {
            string retVal = string.Empty;
            string[] restrictions = new string[] { null, tableName.ToUpper() };
            DataTable dt = dbConnection.GetSchema("Tables", restrictions);
            if (dt.Rows.Count > 0)
            {
                if (!Convert.IsDBNull(dt.Rows[0][0]))
                {
                    retVal = myConvert.ToString(dt.Rows[0][0]);
                }
            }
            return retVal;
        }

        public DataTable GetSchema(string tableName)
        {
            return GetSchema(tableName, false);
        }

        /// <summary>
        /// Same column or index listing as GetSchema, converted row by row into string arrays by
        /// myConvert.
        /// </summary>
        public string[][] GetSchemasa(string tableName)
        {
            return myConvert.DataTableToStringArray(GetSchema(tableName));
        }
        public string[][] GetSchemasa(string tableName, bool index)
        {
            return myConvert.DataTableToStringArray(GetSchema(tableName, index));
        }

        /// <summary>
        /// Parses ConnectionData with the generic builder and returns the value under a key that
        /// reads "user id" or "uid" in any case; returns an empty string if neither is present.
        /// </summary>
        private string GetUser()
        {
            DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
            csb.ConnectionString = ConnectionData;
            foreach (string k in csb.Keys)
            {
                if (k.ToLower() == "user id" || k.ToLower() == "uid")
                    return (string)csb[k];
            }
            return string.Empty;
        }
        /// <summary>
        /// Strips owner and brackets from the table name and uses it as the last restriction of
        /// Columns or IndexColumns, which falls back to Indexes. With no layout, the table stays
        /// empty. For indexes that return no rows, the second-to-last slot gets the table's owner
        /// from GetOwner and Indexes is queried again; for example, [null, "ORDERS"] becomes
        /// ["APP", "ORDERS"]. Any other error is logged under "FieldList" and an empty table is
        /// returned.
        /// </summary>
        public DataTable GetSchema(string tableName, bool index)
        {
            DataTable retVal = new DataTable();
            try
            {
                if (!Connected())
                    dbConnect();

                tableName = FixUpTable(tableName);

                string sname = index ? "IndexColumns" : "Columns";
                string[] restrictions = GetRestrictions(ref sname, tableName);
                if (restrictions.Length > 0)
                {
                    retVal = dbConnection.GetSchema(sname, restrictions);
                }

                if (index && retVal.Rows.Count == 0)
                {
                    if (restrictions.Length > 1)
                    {
                        string owner = GetOwner(tableName);
                        if (owner.Length > 0)
                        {
                            restrictions[restrictions.Length - 2] = owner;
                            retVal = dbConnection.GetSchema("Indexes", restrictions);
                        }
                    }
                }

                try
                {
                    if (retVal.Columns.Contains("ORDINAL_POSITION"))
                    {
                        if (index)
                            retVal.DefaultView.Sort = "INDEX_NAME,ORDINAL_POSITION";
                        else
                            retVal.DefaultView.Sort = "ORDINAL_POSITION";
                        
                        // ToTable copies the sorted view, so callers that walk Rows see the sort
                        // order; if sorting fails, the table is returned unsorted.
                        retVal = retVal.DefaultView.ToTable();
                    }
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                if (Mess != null) Mess.Flush("FieldList: " + ex.Message);
                retVal = new DataTable();
            }

            return retVal;
        }

        /// <summary>
        /// Maps lowercase column names to lowercase data types. A duplicate name makes
        /// Dictionary.Add throw, and the empty catch then ends the loop, keeping the entries added
        /// so far.
        /// </summary>
        public Dictionary<string, string> TableLayout(string Table)
        {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            DataTable dt = GetSchema(Table);
            try
            {
                foreach (DataRow drow in dt.Rows)
                {
                    retVal.Add(drow["COLUMN_NAME"].ToString().ToLower(), drow["DATA_TYPE"].ToString().ToLower());
                }
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Lowercase column names in ORDINAL_POSITION order; an error ends the list early.
        /// </summary>
        public string[] FieldList(string Table)
        {
            List<string> retVal = new List<string>();
            DataTable dt = GetSchema(Table);
            try
            {
                foreach (DataRow drow in dt.Rows)
                {
                    retVal.Add(drow["COLUMN_NAME"].ToString().ToLower());
                }
            }
            catch
            {
            }
            return retVal.ToArray();
        }
        /// <summary>
        /// Case-insensitive name match; GetSchema returns an empty table on error, so a failed
        /// lookup yields false.
        /// </summary>
        public bool FieldExist(string Table, string Field)
        {
            bool retVal = false;
            DataTable dt = GetSchema(Table);
            myDataRow r = new myDataRow();
            foreach (DataRow drow in dt.Rows)
            {
                r.DataRow = drow;
                if (r.sfetch("COLUMN_NAME").ToLower() == Field.ToLower())
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        private string GetConnectionString()
        {
            return GetConnectionString(string.Empty);
        }
        /// <summary>
        /// An empty name means "DbConnectionString". An exact match in ConfigurationManager wins.
        /// Otherwise the first entry in the exe configuration whose name contains the given text
        /// (case-sensitive) is used, then the first such entry in ConfigurationManager. For
        /// example, "Main" finds "MainDb" when no entry is named "Main" exactly. Returns an empty
        /// string when nothing matches.
        /// </summary>
        private string GetConnectionString(string ConnectName)
        {
            if (ConnectName.Length == 0)
                ConnectName = "DbConnectionString";
            var s = ConfigurationManager.ConnectionStrings[ConnectName];
            if (s == null)
            {
                Configuration conf = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                for (int i = 0; i < conf.ConnectionStrings.ConnectionStrings.Count; i++)
                {
                    if (conf.ConnectionStrings.ConnectionStrings[i].Name.Contains(ConnectName))
                    {
                        s = conf.ConnectionStrings.ConnectionStrings[i];
                        break;
                    }
                }
                if (s == null)
                {
                    for (int i = 0; i < ConfigurationManager.ConnectionStrings.Count; i++)
                    {
                        if (ConfigurationManager.ConnectionStrings[i].Name.Contains(ConnectName))
                        {
                            s = ConfigurationManager.ConnectionStrings[i];
                            break;
                        }
                    }
                }
            }

            if (s != null)
                return s.ConnectionString;

            return string.Empty;
        }

        /// <summary>
        /// Wraps an existing connection with ConnectionData left empty; Close still closes and
        /// disposes the connection passed in.
        /// </summary>
        public SqlConn(OracleConnection cDb)
        {
            connDb = cDb;
        }
	}

    /// <summary>
    /// Runs SQL on its parent's connection through one command object and at most one open reader;
    /// it registers itself with the parent on construction.
    /// </summary>
    public class SqlStmt
    {
        /// <summary>
        /// Created on demand by DoSql; rdrClose, cmdAbort and Close dispose it, and the next DoSql
        /// then creates a new one.
        /// </summary>
        private OracleCommand cmd;
        private OracleDataReader rdr;
        private SqlConn fParent;

        private ArrayList ParamKeys = new ArrayList();

        /// <summary>
        /// Name-to-value pairs that the next DoSql copies onto the command and then clears; the
        /// Params setter replaces the whole table.
        /// </summary>
        private Hashtable SQLParams = new Hashtable();
        public delegate void TimeOverEventHandler(object sender, double totSecs, string func, string cmd);
        /// <summary>
        /// Static, so one subscription receives timings from every statement: elapsed seconds,
        /// "DoSQL" or "dbSkip", and the SQL text.
        /// </summary>
        public static event TimeOverEventHandler TimeOverEvent;
        public string LastError = string.Empty;
        /// <summary>
        /// Lowercase column names of the current reader, built on first lookup and cleared by
        /// rdrClose, so each new reader gets its own list.
        /// </summary>
        private List<string> frdrFields = new List<string>();

        /// <summary>
        /// Uses a SqlConn it does not own; Close never closes this parent.
        /// </summary>
        public SqlStmt(SqlConn conn)
        {
            fParent = conn;
            fParent.AddStmt(this);
        }


        public Hashtable Params
        {
            get
            {
                return SQLParams;
            }
            set
            {
                SQLParams = value;
            }
        }

        public bool Connected()
        {
            return fParent.dbConnection != null && fParent.dbConnection.State == ConnectionState.Open;
        }

        public OracleDataReader Reader
        {
            get
            {
                return rdr;
            }
        }

        /// <summary>
        /// Load reads the reader to its end, so the rows are no longer available to dbSkip
        /// afterwards.
        /// </summary>
        public DataTable DoSQLdt(string selectStr)
        {
            DataTable dt = new DataTable();
            // A statement that returns no rows, or fails (see LastError), leaves the table empty.
            OracleDataReader reader = DoSQLnr(selectStr);
            if (reader != null)
                dt.Load(reader);

            return dt;
        }
        /// <summary>
        /// Reader mode depends only on a leading "SELECT" or "EXEC" in any case. Text such as "
        /// select 1" with a leading space takes the non-query path and returns null.
        /// </summary>
        public OracleDataReader DoSQLnr(string selectStr)
        {
            return DoSql(selectStr, selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || selectStr.StartsWith("EXEC", StringComparison.CurrentCultureIgnoreCase));
        }
        /// <summary>
        /// In reader mode it advances to the first row, so fetch works at once, and returns whether
        /// a row exists. For a non-query it returns true only when at least one row was affected.
        /// </summary>
        public bool DoSQL(string selectStr, bool select)
        {
            DoSql(selectStr, select);
            if (rdr != null)
                return dbSkip();
            else
                return !select && RowsAffected > 0;
        }

        public bool DoSQL(string selectStr)
        {
            return DoSQL(selectStr, selectStr.StartsWith("SELECT", StringComparison.CurrentCultureIgnoreCase) || selectStr.StartsWith("EXEC", StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Builds the text with string.Format, so literal braces in selectStr must be doubled.
        /// </summary>
        public bool DoSQLFormat(string selectStr, params object[] args)
        {
            return DoSQL(string.Format(selectStr, args));
        }

        static string ParseKeys(string select, ArrayList keys)
        {
            keys.Clear();
            int p = -1;
            string key = string.Empty;
            int e;
            while(true)
            {
                try
                {
                    p = select.IndexOf("@", p + 1);
                    if (p >= 0)
                    {
                        e = p + 1;
                        while (e < select.Length)
                        {
                            if ((select[e] < 'A' && (select[e] < '0' || select[e] > '9')) || select[e] > 'z' || (select[e] != '_' && select[e] > 'Z' && select[e] < 'a'))
                            {
                                break;
                            }
                            e++;
                        }
                        key = select.Substring(p, e - p);
                        keys.Add(key);
                    }
                    else
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }
            }
            string newSelect = select;
            try
            {
                ArrayList keysCopy = new ArrayList(keys);
                while(keysCopy.Count > 0)
                {
                    int length = 0;
                    int index = 0;
                    for (int j = 0; j < keysCopy.Count; j++)
                    {
                        int l = keysCopy[j].ToString().Length;
                        if (l > length)
                        {
                            length = l;
                            index = j;
                        }
                    }
                    // Replace is ordinal and replaces every occurrence, so a repeated key is fully
                    // handled on its first pass, and its later passes change nothing.
                    newSelect = newSelect.Replace(keysCopy[index].ToString(), "?");
                    keysCopy.RemoveAt(index);
                }
            }
            catch
            {
            }
            for (int i = 0; i < keys.Count; i++)
            {
                keys[i] = keys[i].ToString().ToLower();
            }
            return newSelect;
        }

        /// <summary>
        /// Clears LastError, closes any open reader, connects the parent, and creates the command
        /// if needed. It then sets the text and transaction, copies the pending parameters, sets
        /// the timeout and executes. Any failure is logged with the SQL text, stored in LastError,
        /// and leaves rdr null.
        /// </summary>
        private OracleDataReader DoSql(string selectStr, bool select)
        {
            try
            {
                TimeSpan ts = new TimeSpan(DateTime.Now.Ticks);

                LastError = string.Empty;
                // rdrClose disposes cmd only when a reader was open, so after a non-query the same
                // command object is reused.
                rdrClose();

                // Calls SqlConn.dbConnect directly, so this connects even for statements that do
                // not own their parent.
                fParent.dbConnect();

                if (cmd == null && fParent.dbConnection != null)
                    cmd = fParent.dbConnection.CreateCommand();

                if (cmd != null)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = selectStr;

                    if (fParent.InTransaction())
                        cmd.Transaction = fParent.GetTransaction();

                    if (SQLParams.Count > 0)
                    {
                        foreach (DictionaryEntry de in SQLParams)
                        {
                            cmd.Parameters.Add(new OracleParameter((string)de.Key, de.Value));
                        }
                        // Cleared before execution, so parameters are dropped even when execution
                        // fails; they survive only a failure to get a command.
                        SQLParams.Clear();
                    }

                    cmd.CommandTimeout = fParent.defTimeOut;
                    RowsAffected = 0;
                    if (select)
                    {
                        rdr = cmd.ExecuteReader();
                    }
                    else
                    {
                        RowsAffected = cmd.ExecuteNonQuery();
                        rdr = null;
                    }
                    try
                    {
                        // The start time was taken before connecting, so the elapsed time includes
                        // connection setup; exceptions from handlers are ignored.
                        if (TimeOverEvent != null) TimeOverEvent(this, new TimeSpan(DateTime.Now.Ticks).Subtract(ts).TotalSeconds, "DoSQL", selectStr);
                    }
                    catch
                    {
                    }
                }
                else
                    throw (new Exception("Not Connected to DataSource!"));
            }
            catch (Exception ex)
            {
                if (fParent.Mess != null)
                {
                    fParent.Mess.Flush("SQL Error - " + selectStr);
                    fParent.Mess.Flush("            " + ex.Message);
                }

                LastError = ex.Message;
                rdrClose();
            }

            return rdr;
        }

        /// <summary>
        /// Reads Params as alternating name, value pairs; an odd trailing element is ignored, so
        /// [":id", 5, ":name"] adds only ":id" = 5.
        /// </summary>
        public bool DoSQL(string selectStr, ArrayList Params)
        {
            if (Params != null)
            {
                for (int i = 0; i + 1 < Params.Count; i += 2)
                {
                    Add(Params[i], Params[i + 1]);
                }
            }

            return DoSQL(selectStr);
        }
        /// <summary>
        /// Doubles single quotes for use inside a SQL literal: "O'Neil" becomes "O''Neil".
        /// </summary>
        public string FixQuote(string s)
        {
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Returns false when there is no reader, at the end of the rows, or on a read error. Here
        /// an exception from a TimeOverEvent handler also makes it return false.
        /// </summary>
        public bool dbSkip()
        {
            if (rdr != null)
            {
                try
                {
                    TimeSpan ts = new TimeSpan(DateTime.Now.Ticks);

                    bool retval = rdr.Read();

                    if (TimeOverEvent != null) TimeOverEvent(this, new TimeSpan(DateTime.Now.Ticks).Subtract(ts).TotalSeconds, "dbSkip", cmd.CommandText);

                    return retval;
                }
                catch (Exception ex)
                {
                    if (fParent.Mess != null) fParent.Mess.Flush("dbSkip() Exception - " + ex.Message);
                    LastError = ex.Message;
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Hashtable.Add throws on a name already pending or on a null name; the exception is not
        /// caught here.
        /// </summary>
        public void Add(object field, object data)
        {
            SQLParams.Add(field, data);
        }
        public Hashtable SqlParameters
        {
            get
            {
                return SQLParams;
            }
        }

        public void Clear()
        {
            SQLParams.Clear();
        }

        /// <summary>
        /// Returns null for a column outside the reader's field count or on a read failure; DBNull
        /// passes through unchanged, which IsNull relies on.
        /// </summary>
        public object ofetch(int column)
        {
            object retVal;
            if (rdrColumn(column))
            {
                try
                {
                    retVal = rdr[column];
                }
                catch
                {
                    retVal = null;
                }
            }
            else
                return null;

            return retVal;
        }

        /// <summary>
        /// Looks the name up without regard to case; an unknown name or no reader gives null, and
        /// duplicate column names resolve to the first one.
        /// </summary>
        public object ofetch(string field)
        {
            int column = rdrFieldToColumn(field);
            object retVal;
            if (column >= 0)
            {
                try
                {
                    retVal = rdr[column];
                }
                catch
                {
                    retVal = null;
                }
            }
            else
                return null;

            return retVal;
        }

        /// <summary>
        /// Trailing whitespace is trimmed from the converted text.
        /// </summary>
        public string fetch(string field)
        {
            return myConvert.ToString(ofetch(field)).TrimEnd();
        }

        public bool bfetch(string field)
        {
            return myConvert.ToBoolean(ofetch(field));
        }

        public double dfetch(string field)
        {
            return myConvert.ToDouble(ofetch(field));
        }
        /// <summary>
        /// Any value that myConvert turns into a non-zero integer counts as true.
        /// </summary>
        public bool tfetch(string field)
        {
            return ifetch(field) != 0;
        }

        public int ifetch(string field)
        {
            return myConvert.ToInt32(ofetch(field));
        }

        public Int64 lfetch(string field)
        {
            return myConvert.ToInt64(ofetch(field));
        }

        public DateTime dtfetch(string field)
        {
            return myConvert.ToDateTime(ofetch(field));
        }

        public byte[] btfetch(string field)
        {
            return myConvert.ToByteArray(ofetch(field));
        }

        public bool IsNull(string field)
        {
            return ofetch(field) is DBNull;
        }

        public bool nullDate(string field)
        {
            return dtfetch(field) == DateTime.MinValue;
        }

        /// <summary>
        /// Cancels and disposes the command but leaves the reader set; a later rdrClose or DoSql
        /// closes it.
        /// </summary>
        public void cmdAbort()
        {
            if (cmd != null)
            {
                try
                {
                    cmd.Cancel();
                }
                catch
                {
                }
                cmd.Dispose();
                cmd = null;
            }
        }

        /// <summary>
        /// Cancels and disposes the command before closing the reader, ignoring errors from both;
        /// the field cache is cleared even when no reader is open.
        /// </summary>
        public void rdrClose()
        {
            if (rdr != null)
            {
                if (cmd != null)
                {
                    try
                    {
                        cmd.Cancel();
                    }
                    catch
                    {
                    }
                    cmd.Dispose();
                    cmd = null;
                }
                if (!rdr.IsClosed)
                {
                    try
                    {
                        rdr.Close();
                    }
                    catch
                    {
                    }
                }
                rdr = null;
            }
            frdrFields.Clear();
        }

        /// <summary>
        /// Uses the first column of each schema-table row, lowercased; with no reader or no fields
        /// the list stays empty and is tried again on the next call.
        /// </summary>
        private void rdrGetFieldList()
        {
            try
            {
                if (frdrFields.Count < 1 && rdr != null)
                {
                    DataTable dt = rdr.GetSchemaTable();
                    if (dt != null)
                        foreach (DataRow dr in dt.Rows)
                            frdrFields.Add(dr[0].ToString().ToLower());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns -1 when no reader is open or the name is not found.
        /// </summary>
        public int rdrFieldToColumn(string field)
        {
            rdrGetFieldList();
            return frdrFields.IndexOf(field.ToLower());
        }

        public bool rdrColumn(int c)
        {
            rdrGetFieldList();
            return (c >= 0 && c < frdrFields.Count);
        }

        public string[] rdrFields()
        {
            rdrGetFieldList();
            return frdrFields.ToArray();
        }


        /// <summary>
        /// The DataType text of each result column, or an empty array when there is no reader or an
        /// error occurs.
        /// </summary>
        public string[] rdrTypes()
        {
            List<string> retVal = new List<string>();
            try
            {
                if (rdr != null)
                {
                    DataTable dtschema = rdr.GetSchemaTable();
                    if (dtschema != null)
                    {
                        myDataRow row = new myDataRow();
                        foreach (DataRow dr in dtschema.Rows)
                        {
                            row.DataRow = dr;
                            retVal.Add(row.fetch("DataType"));
                        }
                    }
                }
            }
            catch
            {
            }
            return retVal.ToArray();
        }

        /// <summary>
        /// The reader's whole schema table as string rows; empty when there is no reader or an
        /// error occurs.
        /// </summary>
        public string[][] rdrGetStructure()
        {
            string[][] retVal = new string[][] { };
            try
            {
                if (rdr != null)
                {
                    DataTable dtschema = rdr.GetSchemaTable();
                    retVal = myConvert.DataTableToStringArray(dtschema);
                }
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Remove also unregisters the statement from the parent, and for a statement that built
        /// its own SqlConn it closes that connection too.
        /// </summary>
        public void Close(bool Remove)
        {
            rdrClose();

            if (cmd != null)
            {
                cmd.Dispose();
                cmd = null;
            }

            if (Remove) fParent.RemoveStmt(this);

            // SqlConn.Close closes its statements with Remove false; closing it again from here
            // would call back and forth without end.
            if (createdSqlConn && Remove)
            {
                fParent.Close();
            }
        }

        public void Close()
        {
            Close(true);
        }

        public SqlConn Conn
        {
            get
            {
                return fParent;
            }
        }

        /// <summary>
        /// True only for the constructors that build their own SqlConn from configuration; the
        /// OracleConnection constructor leaves it false, so the wrapped connection stays with the
        /// caller.
        /// </summary>
        bool createdSqlConn = false;

        /// <summary>
        /// No connection is opened here; the first DoSql or dbConnect resolves configString.
        /// </summary>
        public SqlStmt(string configString)
        {
            fParent = new SqlConn(configString);
            fParent.AddStmt(this);
            createdSqlConn = true;
        }

        /// <summary>
        /// With an empty name, the parent later resolves the "DbConnectionString" entry.
        /// </summary>
        public SqlStmt()
        {
            fParent = new SqlConn(string.Empty);
            fParent.AddStmt(this);
            createdSqlConn = true;
        }

        public SqlStmt(OracleConnection connDb)
        {
            fParent = new SqlConn(connDb);
            fParent.AddStmt(this);
        }
        public OracleConnection dbConnection
        {
            get
            {
                return fParent.dbConnection;
            }
        }

        /// <summary>
        /// Returns false without touching a parent it does not own, even if that parent is open;
        /// DoSql still connects such a parent itself.
        /// </summary>
        public bool dbConnect(string configString)
        {
            if (createdSqlConn)
            {
                return fParent.dbConnect(configString);
            }
            else
                return false;
        }
        public bool dbConnect()
        {
            return dbConnect(string.Empty);
        }
        public string ConnectionData
        {
            get
            {
                return fParent.ConnectionData;
            }
            set
            {
                fParent.ConnectionData = value;
            }
        }
        public MessLog Mess
        {
            get
            {
                return fParent.Mess;
            }
            set 
            {
                fParent.Mess = value;
            }
        }
        public int cmdTimeOut
        {
            get
            {
                return fParent.defTimeOut;
            }
            set 
            {
                fParent.defTimeOut = value;
            }
        }
        /// <summary>
        /// Reset to 0 before each execution and set only by the non-query path; reader mode leaves
        /// it 0.
        /// </summary>
        public int RowsAffected = 0;
    }
}

namespace NorleRio
{
    /// <summary>
    /// Encrypt and Decrypt derive the same key and IV from fixed values on every call, so equal
    /// input always gives equal output. On any failure each returns its input unchanged.
    /// </summary>
    public static class myEncoder
    {
        private static string _password = "PLACEHOLDER_PASSWORD";
        private static string _salt = "PLACEHOLDER_SALT";
        public static string Encrypt(string s)
        {
            string retVal = s;
            try
            {
                // The salt text is turned into bytes as UTF-16, and Rfc2898DeriveBytes runs with
                // its default iteration count.
                var key = new System.Security.Cryptography.Rfc2898DeriveBytes(_password, System.Text.Encoding.Unicode.GetBytes(_salt));
                var rm = new System.Security.Cryptography.RijndaelManaged();
                // RijndaelManaged defaults to a 256-bit key and 128-bit block, and >> 3 converts
                // bits to bytes, giving 32 key bytes and then 16 IV bytes. Successive GetBytes
                // calls continue the same stream, so the key and IV differ.
                var keyBytes = key.GetBytes(rm.KeySize >> 3);
                var ivBytes = key.GetBytes(rm.BlockSize >> 3);
                var encr = rm.CreateEncryptor(keyBytes, ivBytes);
                using (var memStream = new System.IO.MemoryStream())
                {
                    using (var crStream = new System.Security.Cryptography.CryptoStream(memStream, encr, System.Security.Cryptography.CryptoStreamMode.Write))
                    {
                        using (var cryptoStreamWriter = new System.IO.StreamWriter(crStream, System.Text.Encoding.Unicode))
                        {
                            cryptoStreamWriter.Write(s);
                        }
                    }
                    // Read only after the writer and CryptoStream are disposed, which flushes the
                    // final padded block into memStream.
                    retVal = Convert.ToBase64String(memStream.ToArray());
                }
            }
            catch
            {
            }
            return retVal;
        }
        /// <summary>
        /// Reverses Encrypt; input that is not Base64, or not valid ciphertext under this key,
        /// throws inside the try and comes back unchanged.
        /// </summary>
        public static string Decrypt(string s)
        {
            string retVal = s;
            try
            {
                System.Security.Cryptography.Rfc2898DeriveBytes key = new System.Security.Cryptography.Rfc2898DeriveBytes(_password, System.Text.Encoding.Unicode.GetBytes(_salt));
                var rm = new System.Security.Cryptography.RijndaelManaged();
                var keyBytes = key.GetBytes(rm.KeySize >> 3);
                var ivBytes = key.GetBytes(rm.BlockSize >> 3);
                var decr = rm.CreateDecryptor(keyBytes, ivBytes);
                using (var memStream = new System.IO.MemoryStream(Convert.FromBase64String(s)))
                {
                    using (var crStream = new System.Security.Cryptography.CryptoStream(memStream, decr, System.Security.Cryptography.CryptoStreamMode.Read))
                    {
                        using (var cryptoStreamReader = new System.IO.StreamReader(crStream, System.Text.Encoding.Unicode))
                        {
                            retVal = cryptoStreamReader.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
            }
            return retVal;
        }
    }
}

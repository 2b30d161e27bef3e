/*
 * Builds SQL Server INSERT and UPDATE text from column/value pairs, and reads fields back by name
 * from such a pending row or from a statement's current row. SqlHelper keeps three parallel lists,
 * one entry per column. Put and Change write those lists, and FindIndex looks names up without
 * regard to case. BuildInsert and BuildUpdate render each entry through SqlValue. StmtHelper
 * routes each read to SqlHelper.Value when Sql is set, otherwise to Stmt, then applies myConvert's
 * lenient conversions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorleRio
{
    /// <summary>
    /// Collects column/value pairs and builds INSERT and UPDATE statements from them. A column
    /// added twice keeps its first value; Change replaces it. Strings are quoted with '' doubled,
    /// bools are 1/0, numbers use the invariant culture and dates are 'yyyy-MM-dd HH:mm:ss.fff'.
    /// </summary>
    public class SqlHelper
    {
        public enum dbType { SqlServer }

        private const string DATEFORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// fields, values and quoted share one index per column, so every write must touch all
        /// three together.
        /// </summary>
        private List<string> fields = new List<string>();
        private List<object> values = new List<object>();
        private List<bool> quoted = new List<bool>();

        /// <summary>SQL Server is the only database it builds for.</summary>
        public SqlHelper(dbType type)
        {
        }

        public void Add(string field, object value)
        {
            Put(field, value, true);
        }

        /// <summary>
        /// With quote false the text goes into the SQL as it stands, e.g. a number or getdate().
        /// </summary>
        public void Add(string field, string text, bool quote)
        {
            Put(field, text, quote);
        }

        private void Put(string field, object value, bool quote)
        {
            // The lookup ignores case, so adding "Name" after "NAME" is silently dropped.
            if (FindIndex(field) >= 0)
                return;
            fields.Add(field);
            values.Add(value);
            quoted.Add(quote);
        }

        public void AddNow(string field)
        {
            Add(field, "getdate()", false);
        }

        public void Change(string field, object value)
        {
            int i = FindIndex(field);
            if (i < 0)
            {
                Add(field, value);
            }
            else
            {
                values[i] = value;
                // Change always marks the entry quoted, so a column set by AddNow and then changed
                // to a DateTime renders through timeStamp instead of getdate().
                quoted[i] = true;
            }
        }

        public void Clear()
        {
            fields.Clear();
            values.Clear();
            quoted.Clear();
        }

        public bool AnyQuery()
        {
            return fields.Count > 0;
        }

        public int FindIndex(string field)
        {
            return fields.FindIndex(delegate(string f) { return string.Compare(f, field, true) == 0; });
        }

        internal object Value(string field)
        {
            int i = FindIndex(field);
            // For an unquoted entry this returns the raw SQL text, such as "getdate()", rather
            // than a value.
            return i < 0 ? null : values[i];
        }

        public string BuildInsert(string insert)
        {
            List<string> vals = new List<string>();
            for (int i = 0; i < fields.Count; i++)
                vals.Add(SqlValue(i));
            // Fields a and b holding 1 and "x" give "INSERT INTO T (a, b) VALUES (1, 'x')";
            // AnyQuery tells whether there is any column to build.
            return string.Format("{0} ({1}) VALUES ({2})", insert, string.Join(", ", fields.ToArray()), string.Join(", ", vals.ToArray()));
        }

        public string BuildUpdate(string update, string where)
        {
            List<string> sets = new List<string>();
            for (int i = 0; i < fields.Count; i++)
                sets.Add(fields[i] + " = " + SqlValue(i));
            // where is appended verbatim after a space, so it must carry its own WHERE keyword; an
            // empty string leaves no condition.
            return string.Format("{0} SET {1} {2}", update, string.Join(", ", sets.ToArray()), where);
        }

        public string BuildCmd(string table, bool insert, string where)
        {
            return insert ? BuildInsert("INSERT INTO " + table) : BuildUpdate("UPDATE " + table, where);
        }

        public static string timeStamp(DateTime dt)
        {
            return "'" + dt.ToString(DATEFORMAT, CultureInfo.InvariantCulture) + "'";
        }

        private string SqlValue(int i)
        {
            object v = values[i];
            // Unquoted entries only come from the string overload of Add, so the cast holds.
            if (!quoted[i])
                return (string)v;
            if (v == null)
                return "NULL";
            // bool is tested before the general numeric fallback, so true renders as 1, not True.
            if (v is bool)
                return (bool)v ? "1" : "0";
            if (v is DateTime)
                return timeStamp((DateTime)v);
            if (v is string || v is char)
                return "'" + v.ToString().Replace("'", "''") + "'";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reads fields by name from a built row (Sql) when one is set, otherwise from the current row
    /// of a statement (Stmt).
    /// </summary>
    public class StmtHelper
    {
        public SqlHelper Sql { get; set; }
        public SqlStmt Stmt { get; set; }

        public StmtHelper(SqlHelper sql, SqlStmt stmt)
        {
            Sql = sql;
            Stmt = stmt;
        }

        private object ofetch(string field)
        {
            // A set Sql takes priority over Stmt; a field missing from Sql yields null, which the
            // fetch methods turn into "", 0 or MinValue.
            return Sql != null ? Sql.Value(field) : Stmt.ofetch(field);
        }

        public string fetch(string field)
        {
            return myConvert.ToString(ofetch(field)).TrimEnd();
        }

        public int ifetch(string field)
        {
            return myConvert.ToInt32(ofetch(field));
        }

        public double dfetch(string field)
        {
            return myConvert.ToDouble(ofetch(field));
        }

        public bool tfetch(string field)
        {
            // This goes through int parsing, so "1" gives true but the text "true" gives false.
            return ifetch(field) != 0;
        }

        public DateTime dtfetch(string field)
        {
            return myConvert.ToDateTime(ofetch(field));
        }
    }
}

/*
 * myDataRow wraps a DataRow with fetchers that return null or a default for a missing column and
 * pass the cell to myConvert. myConvert turns loosely typed values, including DBNull, strings,
 * chars, bools, doubles and DateTimes, into a target type and returns a caller default instead of
 * throwing. DateTimes map to whole milliseconds since DateTime.MinValue as a double and to minutes
 * as an int or long. ToDateTime maps a double or an int back the same way. dtfetch first bends the
 * format through FormatCheck so its AM/PM marker and seconds match the text before an exact parse.
 */
namespace NorleRio
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;

    public class myDataRow
    {
        private DataRow dr;
        /// <summary>
        /// Lowercased column names. This list is filled once, while it is empty; assigning DataRow
        /// afterwards does not refresh it.
        /// </summary>
        private List<string> fdrFields = new List<string>();

        public myDataRow()
        {
        }

        public myDataRow(DataRow pdr)
        {
            this.dr = pdr;
        }

        public DataRow DataRow
        {
            get
            {
                return this.dr;
            }
            set
            {
                this.dr = value;
            }
        }

        public bool ColumnExists(string field)
        {
            bool exists = false;
            if ((this.dr != null) && (this.dr.Table != null))
            {
                exists = this.dr.Table.Columns.Contains(field);
            }
            return exists;
        }

        public bool ColumnExists(int col)
        {
            bool exists = false;
            if (((col >= 0) && (this.dr != null)) && (this.dr.Table != null))
            {
                exists = this.dr.Table.Columns.Count > col;
            }
            return exists;
        }

        /// <summary>
        /// Returns null when there is no row, no table or no such column. A database null comes
        /// back as DBNull.Value, which the myConvert methods turn into their default.
        /// </summary>
        public object ofetch(string field)
        {
            if (this.ColumnExists(field))
            {
                return this.dr[field];
            }
            return null;
        }

        public object ofetch(int dc)
        {
            if (this.ColumnExists(dc))
            {
                return this.dr[dc];
            }
            return null;
        }

        public string fetch(int dc)
        {
            // TrimEnd with no characters given strips trailing white space, which fixed-width CHAR
            // columns pad with.
            return myConvert.ToString(this.ofetch(dc)).TrimEnd();
        }

        public string fetch(string dn)
        {
            return myConvert.ToString(this.ofetch(dn)).TrimEnd();
        }

        public string sfetch(string dn)
        {
            return this.fetch(dn);
        }

        /// <summary>
        /// Goes through myConvert.ToBoolean, so a text cell of "1" or "Y" gives false, while a
        /// numeric 1 gives true.
        /// </summary>
        public bool bfetch(string dn)
        {
            return myConvert.ToBoolean(this.ofetch(dn));
        }

        public double dfetch(string dn)
        {
            return myConvert.ToDouble(this.ofetch(dn));
        }

        /// <summary>
        /// Succeeds only when the cell already holds a boxed double. A decimal, float or numeric
        /// text returns false with d at 0, whereas dfetch(string) would convert them.
        /// </summary>
        public bool dfetch(string dn, out double d)
        {
            d = 0.0;
            bool fetched = false;
            try
            {
                object o = this.ofetch(dn);
                if ((o != null) && (o is double))
                {
                    d = (double)o;
                    fetched = true;
                }
            }
            catch
            {
                fetched = false;
            }
            return fetched;
        }

        public int ifetch(int dc)
        {
            return myConvert.ToInt32(this.ofetch(dc));
        }

        public int ifetch(string dn)
        {
            return myConvert.ToInt32(this.ofetch(dn));
        }

        /// <summary>
        /// Calls Convert.ToInt32 directly, so 2.5 gives 2 by rounding half to even. A DBNull cell,
        /// bad text or an overflow throws inside the call and yields false with i at 0.
        /// </summary>
        public bool ifetch(string dn, out int i)
        {
            i = 0;
            bool fetched = false;
            try
            {
                object o = this.ofetch(dn);
                if (o != null)
                {
                    i = Convert.ToInt32(o);
                    fetched = true;
                }
            }
            catch
            {
                fetched = false;
            }
            return fetched;
        }

        /// <summary>
        /// Removes every occurrence of each character of chars: RemoveChars("a-b c", "- ") gives
        /// "abc", and an empty chars returns s unchanged.
        /// </summary>
        public static string RemoveChars(string s, string chars)
        {
            string text = s;
            for (int i = 0; i < chars.Length; i++)
            {
                text = text.Replace(chars.Substring(i, 1), string.Empty);
            }
            return text;
        }

        /// <summary>
        /// Counts occurrences through the drop in length: CountChars(":", "12:30:45") is 8 - 6 = 2.
        /// A longer ch counts occurrences times its length, and an empty ch makes Replace throw
        /// ArgumentException.
        /// </summary>
        public static int CountChars(string ch, string s)
        {
            return (s.Length - s.Replace(ch, string.Empty).Length);
        }

        /// <summary>
        /// Bends a DateTime format to the shape of the text s. If the format has tt but the text
        /// has no AM or PM, tt is removed and 12-hour hh/h become HH/H; if the text has AM or PM
        /// but the format has no tt, " tt" is added and HH/H become hh/h. On any error, the format
        /// as adjusted so far is returned.
        /// </summary>
        private string FormatCheck(string s, string pfmt)
        {
            string fmt = pfmt;
            try
            {
                bool hasAmPm = s.Contains("AM") || s.Contains("PM");
                if (fmt.Contains("tt"))
                {
                    if (!hasAmPm)
                    {
                        string amPm = " tt";
                        if (!fmt.Contains(amPm))
                        {
                            amPm = "tt";
                        }
                        fmt = fmt.Replace(amPm, string.Empty).Replace("hh:", "HH:").Replace("h:", "H:");
                    }
                }
                else if (hasAmPm)
                {
                    fmt = fmt + " tt";
                    fmt = fmt.Replace("HH:", "hh:").Replace("H:", "h:");
                }
                // When the colon counts differ, seconds are dropped from or added to the format.
                // For example, "HH:mm" against "14:30:05" has 1 colon against 2, and with no space
                // the insert point is the end, giving "HH:mm:s". Likewise, "hh:mm:ss tt" against
                // "2:30 PM" loses ":ss" and becomes "hh:mm tt".
                int fmtColons = CountChars(":", fmt);
                int textColons = CountChars(":", s);
                if (fmtColons != textColons)
                {
                    int lastColon = fmt.LastIndexOf(":");
                    int secondsAt = fmt.LastIndexOf(" ");
                    // Seconds go after the last colon only when that colon is not followed by a
                    // space, as in "HH:mm tt"; otherwise they go at the end.
                    if (lastColon > secondsAt)
                    {
                        secondsAt = fmt.Length;
                    }
                    if (fmtColons > textColons)
                    {
                        string seconds = ":ss";
                        if (!fmt.Contains(seconds))
                        {
                            seconds = ":s";
                        }
                        fmt = fmt.Replace(seconds, string.Empty);
                    }
                    else
                    {
                        fmt = fmt.Substring(0, secondsAt) + ":s" + fmt.Substring(secondsAt);
                    }
                }
            }
            catch
            {
            }
            return fmt;
        }

        public DateTime dtfetch(string dn)
        {
            return myConvert.ToDateTime(this.ofetch(dn));
        }

        /// <summary>
        /// True means only that nothing threw. A missing column or text that does not match the
        /// format still returns true, with dt at DateTime.MinValue, because StrToDate reports
        /// failure by that value.
        /// </summary>
        public bool dtfetch(string dn, string fmt, out DateTime dt)
        {
            dt = DateTime.MinValue;
            bool fetched = false;
            try
            {
                string s = this.sfetch(dn);
                fmt = this.FormatCheck(s, fmt);
                dt = myConvert.StrToDate(s, fmt.TrimEnd());
                fetched = true;
            }
            catch
            {
                fetched = false;
            }
            return fetched;
        }

        private void drGetFieldList()
        {
            try
            {
                if ((this.fdrFields.Count < 1) && (this.dr != null))
                {
                    DataTable table = this.dr.Table;
                    if (table != null)
                    {
                        foreach (DataColumn column in table.Columns)
                        {
                            this.fdrFields.Add(column.ColumnName.ToLower());
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lookup is case-insensitive because both sides are lowercased; it returns -1 for an
        /// unknown name.
        /// </summary>
        public int drFieldToColumn(string field)
        {
            this.drGetFieldList();
            return this.fdrFields.IndexOf(field.ToLower());
        }

        /// <summary>
        /// True when c is a valid index into the cached column list.
        /// </summary>
        public bool drColumn(int c)
        {
            this.drGetFieldList();
            return ((c >= 0) && (c < this.fdrFields.Count));
        }
    }

    public static class myConvert
    {
        public static string ToString(object o)
        {
            return ToString(o, string.Empty);
        }

        /// <summary>
        /// Null and DBNull give def. Numbers are formatted in the current culture, so 1.5 can come
        /// out as "1,5".
        /// </summary>
        public static string ToString(object o, string def)
        {
            try
            {
                if ((o == null) || (o is DBNull))
                {
                    return def;
                }
                return Convert.ToString(o);
            }
            catch
            {
                return def;
            }
        }

        public static bool ToBoolean(object o)
        {
            return ToBoolean(o, false);
        }

        /// <summary>
        /// bool.TryParse accepts only "True" or "False", in any case and with surrounding white
        /// space. "1", "yes" and every single char therefore give def, while a number goes through
        /// Convert.ToBoolean, where any nonzero value is true.
        /// </summary>
        public static bool ToBoolean(object o, bool def)
        {
            try
            {
                if ((o == null) || (o is DBNull))
                {
                    return def;
                }
                if ((o is string) || (o is char))
                {
                    bool value;
                    if (!bool.TryParse((o is char) ? ((char)o).ToString() : ((string)o), out value))
                    {
                        value = def;
                    }
                    return value;
                }
                // A DateTime returns def explicitly.
                if (!(o is DateTime))
                {
                    return Convert.ToBoolean(o);
                }
                return def;
            }
            catch
            {
                return def;
            }
        }

        public static double ToDouble(object o)
        {
            return ToDouble(o, 0.0);
        }

        /// <summary>
        /// Text is parsed in the current culture, and unparsable text gives def. A char goes
        /// through the same parse, so '7' gives 7.0.
        /// </summary>
        public static double ToDouble(object o, double def)
        {
            try
            {
                if ((o == null) || (o is DBNull))
                {
                    return def;
                }
                if ((o is string) || (o is char))
                {
                    double value;
                    if (!double.TryParse((o is char) ? ((char)o).ToString() : ((string)o), out value))
                    {
                        value = def;
                    }
                    return value;
                }
                if (o is DateTime)
                {
                    // Counts whole milliseconds since DateTime.MinValue, dropping sub-millisecond
                    // ticks; ToDateTime turns the double back with AddMilliseconds.
                    return ((DateTime)o).Ticks / TimeSpan.TicksPerMillisecond;
                }
                return Convert.ToDouble(o);
            }
            catch
            {
                return def;
            }
        }

        public static int ToInt(object o)
        {
            return ToInt32(o, 0);
        }

        public static int ToInt(object o, int def)
        {
            return ToInt32(o, def);
        }

        public static int ToInt32(object o)
        {
            return ToInt32(o, 0);
        }

        /// <summary>
        /// Text must be a whole number in range: "12.5" or "99999999999" gives def, with no
        /// rounding. A bool gives 1 or 0. Other numbers go through Convert.ToInt32, which rounds
        /// half to even, so 3.5 gives 4 and 2.5 gives 2.
        /// </summary>
        public static int ToInt32(object o, int def)
        {
            try
            {
                if ((o == null) || (o is DBNull))
                {
                    return def;
                }
                if ((o is string) || (o is char))
                {
                    int value;
                    if (!int.TryParse((o is char) ? ((char)o).ToString() : ((string)o), out value))
                    {
                        value = def;
                    }
                    return value;
                }
                if (o is bool)
                {
                    return ((bool)o ? 1 : 0);
                }
                if (o is DateTime)
                {
                    // Minutes since DateTime.MinValue; ToDateTime with an int reverses this with
                    // AddMinutes.
                    return (int)(((DateTime)o).Ticks / TimeSpan.TicksPerMinute);
                }
                if (o is double)
                {
                    // Only doubles are clamped: 3e9 gives int.MaxValue. NaN fails both tests, so
                    // Convert throws OverflowException and def is returned.
                    if ((double)o >= int.MaxValue)
                    {
                        return int.MaxValue;
                    }
                    if ((double)o <= int.MinValue)
                    {
                        return int.MinValue;
                    }
                }
                return Convert.ToInt32(o);
            }
            catch
            {
                return def;
            }
        }

        public static long ToInt64(object o)
        {
            return ToInt64(o, 0L);
        }

        /// <summary>
        /// Same rules as ToInt32, with long limits.
        /// </summary>
        public static long ToInt64(object o, long def)
        {
            try
            {
                if ((o == null) || (o is DBNull))
                {
                    return def;
                }
                if ((o is string) || (o is char))
                {
                    long value;
                    if (!long.TryParse((o is char) ? ((char)o).ToString() : ((string)o), out value))
                    {
                        value = def;
                    }
                    return value;
                }
                if (o is bool)
                {
                    return (bool)o ? 1 : 0;
                }
                if (o is DateTime)
                {
                    return ((DateTime)o).Ticks / TimeSpan.TicksPerMinute;
                }
                if (o is double)
                {
                    if ((double)o >= long.MaxValue)
                    {
                        return long.MaxValue;
                    }
                    if ((double)o <= long.MinValue)
                    {
                        return long.MinValue;
                    }
                }
                return Convert.ToInt64(o);
            }
            catch
            {
                return def;
            }
        }

        public static DateTime ToDateTime(object o)
        {
            return ToDateTime(o, DateTime.MinValue, string.Empty);
        }

        public static DateTime ToDateTime(object o, DateTime def)
        {
            return ToDateTime(o, def, string.Empty);
        }

        /// <summary>
        /// With no fmt, the text is parsed loosely in the current culture. With fmt, it must match
        /// exactly, where NoCurrentDateDefault gives a time-only format the date of
        /// DateTime.MinValue instead of today's, and AllowWhiteSpaces tolerates extra spaces. A
        /// double counts milliseconds and an int counts minutes from DateTime.MinValue; any other
        /// type, long included, gives def.
        /// </summary>
        public static DateTime ToDateTime(object o, DateTime def, string fmt)
        {
            try
            {
                if ((o == null) || (o is DBNull))
                {
                    return def;
                }
                DateTime time;
                if (o is string)
                {
                    if (string.IsNullOrEmpty(fmt))
                    {
                        if (!DateTime.TryParse((string)o, out time))
                        {
                            time = def;
                        }
                    }
                    else if (!DateTime.TryParseExact((string)o, fmt, null, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AllowWhiteSpaces, out time))
                    {
                        time = def;
                    }
                    return time;
                }
                if (o is double)
                {
                    return DateTime.MinValue.AddMilliseconds((double)o);
                }
                if (o is int)
                {
                    return DateTime.MinValue.AddMinutes((int)o);
                }
                if (o is DateTime)
                {
                    return (DateTime)o;
                }
                return def;
            }
            catch
            {
                return def;
            }
        }

        /// <summary>
        /// Combines date's day with a time of day read from text in the forms HHmm or HHmmss, with
        /// or without colons. "930" is zero-padded to "0930" and gives 09:30, while "9:30:15" loses
        /// its two colons, switches the format to HHmmss, pads to "093015" and gives 09:30:15. Text
        /// that fails to parse gives midnight, since MinValue's TimeOfDay is zero.
        /// </summary>
        public static DateTime ToTime(string time, DateTime date)
        {
            string fmt = "HHmm";
            if (time.Contains(":"))
            {
                int length = time.Length;
                time = time.Replace(":", "");
                if ((length - time.Length) > 1)
                {
                    fmt = fmt + "ss";
                }
            }
            int width = fmt.Length;
            if (time.Length > width)
            {
                // Longer text keeps only its last width digits.
                time = time.Substring(time.Length - width);
            }
            else
            {
                time = (new string('0', width) + time).Substring(time.Length);
            }
            return (date.Date + ToDateTime(time, DateTime.MinValue, fmt).TimeOfDay);
        }

        /// <summary>
        /// Any value that is not a byte[] makes the cast throw, which yields null, as does DBNull.
        /// </summary>
        public static byte[] ToByteArray(object o)
        {
            try
            {
                if (o != null)
                {
                    return (byte[])o;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        public static int StrToIntDef(string s, int def)
        {
            return ToInt32(s, def);
        }

        public static double StrToFloatDef(string s, double def)
        {
            return ToDouble(s, def);
        }

        public static DateTime StrToDate(string s)
        {
            return ToDateTime(s, DateTime.MinValue, string.Empty);
        }

        public static DateTime StrToDate(string s, string fmt)
        {
            return ToDateTime(s, DateTime.MinValue, fmt);
        }

        /// <summary>
        /// Uppercase hex, two characters per byte: {0x0A, 0xFF} gives "0AFF", and an empty array
        /// gives an empty string.
        /// </summary>
        public static string ByteArrayToString(byte[] abData)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder(abData.Length * 2);
            for (int i = 0; i < abData.Length; i++)
            {
                builder.AppendFormat("{0:X2}", abData[i]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Row 0 holds the column names, and each later row holds one string per column in the same
        /// order. DBNull cells become empty strings through DBNull.ToString, and a null table gives
        /// an empty array with no header.
        /// </summary>
        public static string[][] DataTableToStringArray(DataTable dt)
        {
            List<string[]> rows = new List<string[]>();
            if (dt != null)
            {
                List<string> columns = new List<string>();
                foreach (DataColumn column in dt.Columns)
                {
                    columns.Add(column.ColumnName);
                }
                rows.Add(columns.ToArray());
                List<string> cells = new List<string>();
                foreach (DataRow row in dt.Rows)
                {
                    cells.Clear();
                    foreach (string columnName in columns)
                    {
                        try
                        {
                            if (row[columnName] != null)
                            {
                                try
                                {
                                    cells.Add(row[columnName].ToString());
                                    continue;
                                }
                                catch (Exception exception)
                                {
                                    // A cell whose ToString throws holds the exception message in
                                    // place of its value.
                                    cells.Add(exception.Message);
                                    continue;
                                }
                            }
                            cells.Add(string.Empty);
                        }
                        catch
                        {
                        }
                    }
                    // cells is reused, so ToArray is needed to copy each row before the next
                    // Clear.
                    rows.Add(cells.ToArray());
                }
            }
            return rows.ToArray();
        }
    }
}

/*
 * Calls two library helpers directly. ExportCSV writes a DataTable as quoted CSV and signals a
 * failed write by returning an empty name. dtfetch parses a date cell even when the pattern's hour
 * style does not match the text.
 */
using System;
using System.Data;
using System.IO;
using NorleRio;
using Xunit;

namespace VelvaTor.Tests
{
    /// <summary>Library calls that the service does not make itself.</summary>
    public class LibraryTests
    {
        [Fact]
        public void ExportCSV_QuotesFieldsAndReportsAFailedWrite()
        {
            DataTable t = new DataTable();
            t.Columns.Add("name");
            t.Columns.Add("note");
            t.Rows.Add("a,b", "say \"hi\"");
            // A fresh directory for each run keeps the export apart, and the finally block removes
            // it with its contents.
            string dir = Path.Combine(Path.GetTempPath(), "velvator-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string name = Export.ExportCSV(t, dir);
                Assert.Equal(new[] { "name,note", "\"a,b\",\"say \"\"hi\"\"\"" }, File.ReadAllLines(Path.Combine(dir, name)));
                // The missing subdirectory is never created, so the write fails and the call must
                // return an empty string rather than throw.
                Assert.Equal(string.Empty, Export.ExportCSV(t, Path.Combine(dir, "missing")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DateFetchTurnsTheHourPatternToTheText()
        {
            DataTable t = new DataTable();
            t.Columns.Add("d");
            DateTime dt;
            // A 12-hour pattern with tt is given 24-hour text here, and the next call does the
            // reverse; both must give 14:30.
            new myDataRow(t.Rows.Add("15/01/26 14:30")).dtfetch("d", "dd/MM/yy hh:mm tt", out dt);
            Assert.Equal(new DateTime(2026, 1, 15, 14, 30, 0), dt);
            new myDataRow(t.Rows.Add("15/01/26 02:30 PM")).dtfetch("d", "dd/MM/yy HH:mm", out dt);
            Assert.Equal(new DateTime(2026, 1, 15, 14, 30, 0), dt);
        }
    }
}

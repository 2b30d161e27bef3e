using System;
using System.Linq;
using System.IO;

namespace NorleRio
{
    public static class Export
    {
        /// <summary>
        /// This method takes the data table and converts it to CSV
        /// 
        /// We assume the data is valid.
        /// 
        /// We also want to put it in a file and return the file name.
        /// 
        /// The name is taken from a fresh random file name, with a .csv extension. A field that
        /// holds a comma, quote or line break is quoted, its quotes doubled. When the file cannot
        /// be written the name returned is empty.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="aPath"></param>
        /// <returns></returns>
        public static string ExportCSV(System.Data.DataTable data,
                string aPath)
        {
            // Only the random name is used; no file is made for it.
            string tmpFile = Path.GetRandomFileName();

            if (!aPath.EndsWith("\\"))
            {
                aPath += "\\";
            }

            // Only the bare name with a .csv extension is returned, so callers must join it with
            // aPath themselves.
            string csvFile = Path.GetFileNameWithoutExtension(tmpFile) + ".csv";

            try
            {
                // aPath already ends in a backslash, so this path has a doubled separator, for
                // example "C:\out\\tmpA1B2.csv"; Windows treats it as a single one.
                if (myFile.Exists(aPath + "\\" + csvFile))
                {
                    myFile.Delete(aPath + "\\" + csvFile);
                }

                using (FileStream aStream =
                        new FileStream(aPath + "\\" + csvFile, FileMode.OpenOrCreate))
                {
                    using (StreamWriter sw = new StreamWriter(aStream))
                    {
                        string line = string.Empty;

                        for (int i = 0; i < data.Columns.Count; i++)
                        {
                            if (i > 0)
                            {
                                line += ",";
                            }

                            line += Field(data.Columns[i].ColumnName);
                        }

                        sw.WriteLine(line);

                        foreach (System.Data.DataRow dr in data.Rows)
                        {
                            line = string.Empty;
                            for (int i = 0; i < data.Columns.Count; i++)
                            {
                                if (i > 0)
                                {
                                    line += ",";
                                }
                                // A DBNull value becomes an empty field.
                                line = line + Field(dr[i]);
                            }
                            sw.WriteLine(line);
                        }
                    }
                }
            }
            catch
            {
                csvFile = string.Empty;
            }
            return csvFile;
        }

        private static string Field(object value)
        {
            string s = value.ToString();
            return s.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}

/*
 * Buffers timestamped lines in memory and appends them to a log file when Flush is called or when
 * the buffer reaches maxItems. Each constructor only sets the flags and then calls startMessL,
 * which resolves the path, picks the file to write and queues a start line. With OnePerDay, the
 * file name carries a day number: 1 to 7 by weekday, or 1 to 31 by day of month with FullMonth.
 * Files are therefore reused after a week or a month, and OverWrite clears a file when its day
 * comes round again. iFlush compares today's number with LDayOfWeek to switch files.
 */
namespace NorleRio
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Reflection;

    public class MessLog : ArrayList
    {
        /// <summary>
        /// Time with milliseconds comes first, then day, month and two-digit year.
        /// </summary>
        private const string DATEFORMAT = "HH:mm:ss.fff dd/MM/yy";
        private string fLogFileName;
        private string fLogPath;
        /// <summary>
        /// Add flushes the whole buffer once Count reaches this value; zero or less turns the
        /// automatic flush off.
        /// </summary>
        public int maxItems = 250;
        private bool noStartMsg;
        private string OpenFile;
        private bool OverWrite;
        private bool OnePerDay;
        private bool FullMonth;
        /// <summary>
        /// Day number of the file now open. It is -1 until GetDtFileName first sets it, and iFlush
        /// compares it with today's number.
        /// </summary>
        private int LDayOfWeek = -1;
        /// <summary>
        /// When true, the next write puts a version line before the buffered lines.
        /// </summary>
        private bool AddVersion = true;

        public MessLog(string FileName)
        {
            fLogFileName = FileName;
            OverWrite = true;
            OnePerDay = true;
            FullMonth = false;
            noStartMsg = false;
            startMessL();
        }

        public MessLog(string FileName, bool noLeadMsg)
        {
            fLogFileName = FileName;
            OverWrite = true;
            OnePerDay = true;
            FullMonth = false;
            noStartMsg = noLeadMsg;
            startMessL();
        }

        public MessLog(string FileName, bool OverWr, bool OnePD, bool KeepMonth)
        {
            fLogFileName = FileName;
            FullMonth = KeepMonth;
            OverWrite = OverWr;
            OnePerDay = OnePD;
            noStartMsg = false;
            startMessL();
        }

        public MessLog(string FileName, bool OverWr, bool OnePD, bool KeepMonth, bool noLeadMsg)
        {
            fLogFileName = FileName;
            FullMonth = KeepMonth;
            OverWrite = OverWr;
            OnePerDay = OnePD;
            noStartMsg = noLeadMsg;
            startMessL();
        }

        /// <summary>
        /// Appends text to the last buffered line without a new timestamp and returns Count, not
        /// that line's index. On an empty buffer, mess is stored as its own untimestamped line and
        /// 0 is returned. This method never triggers the maxItems flush.
        /// </summary>
        public int AddToLast(string mess)
        {
            int retVal = base.Count;
            if (base.Count > 0)
            {
                try
                {
                    this[base.Count - 1] = this[base.Count - 1] + mess;
                }
                catch
                {
                }
            }
            else
            {
                retVal = base.Add(mess);
            }
            return retVal;
        }

        public override int Add(object mess)
        {
            int index = 0;
            try
            {
                index = base.Add(DateTime.Now.ToString(DATEFORMAT) + " - " + mess);
            }
            catch
            {
            }
            // With maxItems 250, the 250th Add writes all 250 lines, empties the buffer and
            // returns 0.
            if ((this.maxItems > 0) && (base.Count >= this.maxItems))
            {
                this.iFlush("");
                index = 0;
            }
            return index;
        }

        /// <summary>
        /// Sets LDayOfWeek as a side effect. DayOfWeek counts Sunday as 0, so the +1 gives Sunday 1
        /// through Saturday 7: app.log on a Wednesday becomes app4.log, and with FullMonth on the
        /// 15th it becomes app15.log.
        /// </summary>
        public string GetDtFileName()
        {
            string extension = Path.GetExtension(fLogFileName);
            if (FullMonth)
            {
                this.LDayOfWeek = DateTime.Now.Day;
            }
            else
            {
                this.LDayOfWeek = ((int)DateTime.Now.DayOfWeek) + 1;
            }
            return (this.fLogPath + @"\" + Path.GetFileNameWithoutExtension(fLogFileName) + this.LDayOfWeek.ToString() + extension);
        }

        /// <summary>
        /// msg is a composite format string, so a stray brace in it throws FormatException before
        /// iFlush runs.
        /// </summary>
        public void Flush(string msg, params object[] args)
        {
            this.iFlush(string.Format(msg, args));
        }

        public void Flush(string msg)
        {
            this.iFlush(msg);
        }

        public void Flush()
        {
            this.iFlush("");
        }

        /// <summary>
        /// Every exception is swallowed. The buffer is cleared only after the lines were written,
        /// so a failed write keeps them for the next flush.
        /// </summary>
        private void iFlush(string msg)
        {
            try
            {
                if (msg.Length > 0)
                {
                    try
                    {
                        base.Add(DateTime.Now.ToString(DATEFORMAT) + " - " + msg);
                    }
                    catch
                    {
                    }
                }
                if (base.Count > 0)
                {
                    int dayOfWeek;
                    if (this.OnePerDay)
                    {
                        if (this.FullMonth)
                        {
                            dayOfWeek = DateTime.Now.Day;
                        }
                        else
                        {
                            dayOfWeek = ((int)DateTime.Now.DayOfWeek) + 1;
                        }
                        // A changed day number switches OpenFile. With OverWrite, that file's old
                        // content is deleted and a version line is queued; without it, lines are
                        // appended to what the file already holds.
                        if (this.LDayOfWeek != dayOfWeek)
                        {
                            this.OpenFile = this.GetDtFileName();
                            if (this.OverWrite)
                            {
                                if (myFile.Exists(this.OpenFile))
                                {
                                    myFile.Delete(this.OpenFile);
                                }
                                this.AddVersion = !noStartMsg;
                            }
                        }
                    }
                    try
                    {
                        using (FileStream stream = new FileStream(this.OpenFile, FileMode.OpenOrCreate))
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                // OpenOrCreate starts at offset 0, so without this seek new lines
                                // would overwrite the start of an existing file.
                                stream.Seek(0L, SeekOrigin.End);
                                if (this.AddVersion)
                                {
                                    try
                                    {
                                        // GetExecutingAssembly is the assembly containing MessLog,
                                        // so this is that library's version.
                                        writer.WriteLine(".....................  Version - " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                                    }
                                    catch
                                    {
                                    }
                                    this.AddVersion = false;
                                }
                                for (int i = 0; i < base.Count; i++)
                                {
                                    writer.WriteLine(base[i]);
                                }
                                this.Clear();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        public static string ApplicationPath()
        {
            string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
            int index = codeBase.LastIndexOf("/");
            if (index >= 0)
            {
                codeBase = codeBase.Replace('/', '\\');
            }
            if (codeBase.ToLower().StartsWith("file:"))
            {
                codeBase = codeBase.Substring(5);
                index = codeBase.IndexOf(":");
                if (index >= 0)
                {
                    // index - 1 keeps the drive letter in front of the colon and drops the
                    // backslashes left from the URI's slashes.
                    codeBase = codeBase.Substring(index - 1);
                }
            }
            index = codeBase.LastIndexOf(@"\");
            if (index == -1)
            {
                codeBase = "";
            }
            else
            {
                codeBase = codeBase.Remove(index + 1, (codeBase.Length - index) - 1);
            }
            if (codeBase.ToLower().EndsWith(@"\bin\"))
            {
                codeBase = codeBase.Substring(0, codeBase.Length - 4);
            }
            return codeBase;
        }
        private void startMessL()
        {
            if (this.fLogFileName.Length == 0)
            {
                this.fLogFileName = "Messages.log";
            }
            // A name that neither starts with a backslash nor has a colon as its second character
            // is treated as relative and placed under ApplicationPath.
            if (!this.fLogFileName.StartsWith(@"\") && !(this.fLogFileName.Substring(1, 1) == ":"))
            {
                this.fLogFileName = ApplicationPath() + this.fLogFileName;
            }
            this.fLogFileName = Path.GetFullPath(this.fLogFileName);
            this.fLogPath = Path.GetDirectoryName(this.fLogFileName);
            if (this.OnePerDay)
            {
                this.OpenFile = this.GetDtFileName();
                // GetDtFileName has set today's number, so the first flush sees no day change: a
                // file of this number left from an earlier week or month is deleted here.
                if (this.OverWrite && myFile.Exists(this.OpenFile) && File.GetLastWriteTime(this.OpenFile).Date != DateTime.Today)
                {
                    myFile.Delete(this.OpenFile);
                }
            }
            else
            {
                this.OpenFile = this.fLogFileName;
                if (this.OverWrite && myFile.Exists(this.OpenFile))
                {
                    myFile.Delete(this.OpenFile);
                }
            }
            // Errors here are ignored, and a directory that still does not exist only shows up as
            // flushes that write nothing.
            try
            {
                if (!myDirectory.Exists(Path.GetDirectoryName(this.OpenFile)))
                {
                    myDirectory.Create(Path.GetDirectoryName(this.OpenFile));
                }
            }
            catch
            {
            }
            if (!this.noStartMsg)
            {
                // The start line goes through Add, so it is timestamped and counts toward
                // maxItems.
                this.Add("Start Log");
            }
            this.AddVersion = !this.noStartMsg;
        }

        /// <summary>
        /// Writes any lines still buffered, adding End Log unless start messages are off. It runs
        /// only when the garbage collector finalizes the object, so call Flush to write lines at a
        /// known point.
        /// </summary>
        ~MessLog()
        {
            if (!this.noStartMsg)
            {
                this.Flush("End Log");
            }
            else
            {
                this.Flush();
            }
        }
    }
}

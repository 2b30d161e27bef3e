using System;
using System.IO;

namespace NorleRio
{
    /// <summary>
    /// Base for a daily statistics log; subclasses supply the header and one data line for each
    /// Save.
    /// </summary>
    public abstract class StatLog
    {
        private string fLogFileName;
        private string fLogPath;
        private string fOpenFile;

        protected abstract void WriteDataLine(TextWriter tw);
        protected abstract void WriteHeader(TextWriter tw);

        public StatLog(string FileName)
        {
            fLogFileName = Path.GetFullPath(FileName);
            fLogPath = Path.GetDirectoryName(fLogFileName);
            // Creates the log's directory but does not create the file, which is first made by
            // Save together with its header.
            fOpenFile = GetDtFileName();
            // GetDtFileName has set today's number, so the first Save sees no day change: a file
            // of this number left from an earlier week is deleted here.
            if (myFile.Exists(fOpenFile) && File.GetLastWriteTime(fOpenFile).Date != DateTime.Today)
            {
                myFile.Delete(fOpenFile);
            }
            try
            {
                if (!myDirectory.Exists(Path.GetDirectoryName(fOpenFile)))
                {
                    myDirectory.Create(Path.GetDirectoryName(fOpenFile));
                }
            }
            catch
            {
            }
        }

        private int LDayOfWeek;

        private string GetDtFileName()
        {
            string Extension = Path.GetExtension(fLogFileName);
            // DayOfWeek runs from Sunday = 0, so the suffix runs 1 to 7. For "stats.csv" on a
            // Monday this gives "stats2.csv", and the same file is reused every Monday.
            LDayOfWeek = (int)DateTime.Now.DayOfWeek + 1;
            return String.Format("{0}\\{1}{2}{3}",
                    fLogPath,
                    Path.GetFileNameWithoutExtension(fLogFileName),
                    LDayOfWeek,
                    Extension);
        }

        /// <summary>
        /// The object should lock its own object.
        /// 
        /// We rely upon Synchronized to do much of the hard thread 
        /// </summary>
        public void Save()
        {
            int CurDayOfWeek = (int)DateTime.Now.DayOfWeek + 1;
            TextWriter tw = null;

            // On the first Save of a new day, last week's file for this weekday is deleted, so its
            // header is written again and old rows are dropped. A restart on the same day keeps
            // the file it finds and appends to it.
            if (LDayOfWeek != CurDayOfWeek)
            {
                fOpenFile = GetDtFileName();
                if (myFile.Exists(fOpenFile))
                {
                    myFile.Delete(fOpenFile);
                }
            }

            try
            {
                if (File.Exists(fOpenFile))
                {
                    // Synchronized only serialises writes through this one writer. Each Save opens
                    // its own writer, so it does not guard against two Saves running at the same
                    // time.
                    tw = TextWriter.Synchronized(File.AppendText(fOpenFile));
                }
                else
                {
                    tw = TextWriter.Synchronized(File.CreateText(fOpenFile));
                    WriteHeader(tw);
                }
            }
            catch
            {
            }

            // Stays null if the file could not be opened, and then this interval's data line is
            // not written at all.
            if (tw != null)
            {
                // It's already locked, as it's a synchronised object.
                // We don't care. Just log it
                try
                {
                    WriteDataLine(tw);
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        tw.Close();
                    }
                    catch
                    {
                    }
                }
            }

        }


    }
}

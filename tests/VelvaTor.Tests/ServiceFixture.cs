using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorleRio;
using Xunit;

namespace VelvaTor.Tests
{
    /// <summary>
    /// What a real run has, as the README start command sets it up: the SQL Server stand-in with
    /// db/ and the test seed, a queue folder, and the service for TCUST through stubs/ServiceHost,
    /// from a copy of the build with MaxSQLRunTime 0.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Code = "TCUST";
        public readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Each fixture gets its own temporary folder, so the queues, logs and database files of
        /// separate runs never meet.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "velvator-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly DateTime Started;
        readonly Process sqlServer, service;

        public ServiceFixture()
        {
            string root = Path.GetFullPath(Path.Combine(Build, ".."));
            // The variable is set before any process starts, so both the child processes and this
            // process's own queue sends inherit the same queue folder.
            Environment.SetEnvironmentVariable("FILEQUEUE_DIR", Path.Combine(Folder, "queues"));
            CopyService(Folder, Port);
            string data = Path.Combine(Folder, "data");
            // TNODIR's database has a spreader_activity without the heading column (degrees).
            string noDir = Path.Combine(Folder, "seed-nodir.sql");
            // Given after the customer script for tnodir, this drops the degrees column, which S1d
            // relies on.
            File.WriteAllText(noDir, "ALTER TABLE spreader_activity DROP COLUMN degrees;");
            sqlServer = Mono(Build, "SqlServer.exe", string.Format(
                "{0} {1} main={2}/db/main.sql main={3} tcust={2}/db/customer.sql tcust={4} talt={2}/db/customer.sql talt={5} tora={2}/db/customer.sql tnodir={2}/db/customer.sql tnodir={6}",
                Port, data, root, Seed("seed-main.sql"), Seed("seed-cust.sql"), Seed("seed-alt.sql"), noDir));
            // Waits up to 100 × 100 ms = 10 s for the file of tnodir, the last database named in
            // the arguments, then 500 ms more.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(data, "tnodir.db")); i++) Thread.Sleep(100);
            Thread.Sleep(500);
            // last week's log and statistics of this weekday, which the service must start afresh
            Directory.CreateDirectory(Path.Combine(Folder, "log"));
            foreach (string ext in new[] { "log", "csv" })
            {
                // A stale line in today's log and csv, with the file dated a week back, lets S1
                // check that the service starts these files afresh instead of appending.
                File.WriteAllText(LogFile(Folder, Code, ext), "stale line\n");
                File.SetLastWriteTime(LogFile(Folder, Code, ext), DateTime.Now.AddDays(-7));
            }
            Started = DateTime.Now;
            service = StartService(Folder, Code);
            // Tests may send packets only after this line appears, because the listener is not
            // running before it.
            WaitLog(Folder, Code, "Started MQueue Listen Thread for " + Code, 1);
        }

        public void Dispose()
        {
            try { Stop(service); }
            finally { sqlServer.Kill(); }
            // Folder + "-down" is created only by S1e, so the Exists check skips it when that test
            // did not run.
            foreach (string dir in new[] { Folder, Folder + "-down" })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        string Seed(string name)
        {
            string path = Path.Combine(Folder, name);
            // The seed copies in the build folder hold the {PORT} placeholder, which is replaced
            // here with the fixture's port.
            File.WriteAllText(path, File.ReadAllText(Path.Combine(Build, name)).Replace("{PORT}", Port.ToString()));
            return path;
        }

        /// <summary>The service's files in a folder of their own, its MainConn on the given port.</summary>
        public void CopyService(string folder, int mainPort)
        {
            Directory.CreateDirectory(folder);
            foreach (string f in new[] { "VelvaTor.exe", "ServiceHost.exe", "Mono.Messaging.RabbitMQ.dll" })
                File.Copy(Path.Combine(Build, f), Path.Combine(folder, f), true);
            // Points the main connection string at mainPort and turns the value 30 into 0. S4
            // expects the slow SQL log line because of this.
            File.WriteAllText(Path.Combine(folder, "VelvaTor.exe.config"), File.ReadAllText(Path.Combine(Build, "VelvaTor.exe.config"))
                .Replace("127.0.0.1,1433", "127.0.0.1," + mainPort).Replace("<value>30</value>", "<value>0</value>"));
        }

        public static Process Mono(string folder, string exe, string args)
        {
            // MONO_IOMAP=all makes Mono ignore case and accept backslashes in file paths.
            ProcessStartInfo si = new ProcessStartInfo("mono", "--debug " + exe + " " + args);
            si.WorkingDirectory = folder;
            si.UseShellExecute = false;
            si.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(si);
        }

        public Process StartService(string folder, string code)
        {
            return Mono(folder, "ServiceHost.exe", code + " " + Path.Combine(folder, "VelvaTor.exe"));
        }

        /// <summary>SIGTERM, as the service host's user stops it.</summary>
        public static void Stop(Process p)
        {
            // kill -TERM mirrors a user stopping the host. If the service isn't gone after 30 s,
            // it is killed so nothing is left running, and the assert then fails the test.
            Process.Start("kill", "-TERM " + p.Id).WaitForExit();
            bool stopped = p.WaitForExit(30000);
            if (!stopped) p.Kill();
            Assert.True(stopped, "the service did not stop");
        }

        public static string LogFile(string folder, string code, string ext = "log")
        {
            // The weekday number runs 1 to 7 from Sunday. For example, TCUST on a Wednesday gives
            // log/PickTCUST4.log.
            return Path.Combine(folder, "log", string.Format("Pick{0}{1}.{2}", code, (int)DateTime.Now.DayOfWeek + 1, ext));
        }

        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return string.Empty;
            // Opening with ReadWrite and Delete sharing lets the test read while the service still
            // holds the file open for writing. A missing file reads as empty.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader r = new StreamReader(fs))
                return r.ReadToEnd();
        }

        public static int Count(string text, string part)
        {
            int n = 0;
            // Counts matches that don't overlap: searching resumes after each match, so "aaa" has
            // one "aa".
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + part.Length)) n++;
            return n;
        }

        public static void WaitLog(string folder, string code, string text, int count, int seconds = 30)
        {
            string log = LogFile(folder, code);
            // Polls every 100 ms until the count is reached. On timeout it fails and shows the
            // whole log so the cause can be seen.
            for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(100))
                if (Count(ReadShared(log), text) >= count) return;
            Assert.True(false, string.Format("'{0}' not logged {1} times:\n{2}", text, count, ReadShared(log)));
        }

        public string Log { get { return ReadShared(LogFile(Folder, Code)); } }

        /// <summary>Puts a packet on a customer's queue as the device gateway does.</summary>
        public static void Send(string code, int dev, byte vers, char letter, byte[] payload, byte headerByte4 = 0)
        {
            TCPPacketBuffer b = new TCPPacketBuffer();
            b.DevId = dev;
            b.Vers = vers;
            // The letter goes in Data[0], headerByte4 in Data[4], and the payload starts at
            // Data[5], so DataLength is 5 bytes more than the payload.
            b.Data[0] = (byte)letter;
            b.Data[4] = headerByte4;
            Array.Copy(payload, 0, b.Data, 5, payload.Length);
            b.DataLength = 5 + payload.Length;
            using (MessageQueue q = new MessageQueue(string.Format(".\\private$\\{0}", code)))
            {
                q.Formatter = new XmlMessageFormatter(new Type[] { typeof(TCPPacketBuffer) });
                q.Send(b);
            }
        }

        /// <summary>Sends a packet to TCUST and waits until the service has processed it.</summary>
        public void Run(int dev, byte vers, char letter, byte[] payload, byte headerByte4 = 0)
        {
            // Run assumes the service writes "HC {dev} Cmd {letter}" once for each packet it
            // processes. Counting it before sending lets the same device and letter be sent again
            // and still wait for the new line.
            string done = string.Format("HC {0} Cmd {1}", dev, letter);
            int before = Count(Log, done);
            Send(Code, dev, vers, letter, payload, headerByte4);
            WaitLog(Folder, Code, done, before + 1);
        }

        public List<Dictionary<string, object>> Rows(string sql, string db = "tcust")
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            using (SqlConnection c = new SqlConnection(string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};User ID=sa;Password=sa", Port, db)))
            {
                c.Open();
                using (SqlCommand cmd = new SqlCommand(sql, c))
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Column names are matched case-insensitively, and DBNull becomes null, so
                        // tests can compare the values directly.
                        Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        public Dictionary<string, object> Row(string sql, string db = "tcust")
        {
            List<Dictionary<string, object>> rows = Rows(sql, db);
            // Fails when the query returns zero rows or more than one, showing the count and the
            // SQL.
            Assert.True(rows.Count == 1, string.Format("{0} rows for {1}", rows.Count, sql));
            return rows[0];
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for the collection and shares it among its test classes,
    /// whose tests run one after another.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>Builds a packet payload in the byte layout that Process's Save methods read.</summary>
    public class Pkt
    {
        readonly List<byte> b = new List<byte>();

        public Pkt Bytes(params byte[] v) { b.AddRange(v); return this; }
        /// <summary>
        /// Six bytes: year − 2000, then month, day, hour, minute and second.
        /// </summary>
        public Pkt Date(DateTime d) { return Bytes((byte)(d.Year - 2000), (byte)d.Month, (byte)d.Day, (byte)d.Hour, (byte)d.Minute, (byte)d.Second); }
        public Pkt Time(DateTime d) { return Bytes((byte)d.Hour, (byte)d.Minute, (byte)d.Second); }
        /// <summary>
        /// BitConverter writes multi-byte values in the machine's byte order.
        /// </summary>
        public Pkt I32(int v) { return Bytes(BitConverter.GetBytes(v)); }
        public Pkt U32(uint v) { return Bytes(BitConverter.GetBytes(v)); }
        public Pkt I16(short v) { return Bytes(BitConverter.GetBytes(v)); }
        public Pkt U16(ushort v) { return Bytes(BitConverter.GetBytes(v)); }
        public Pkt F32(float v) { return Bytes(BitConverter.GetBytes(v)); }
        public Pkt Ascii(string s) { return Bytes(Encoding.ASCII.GetBytes(s)); }
        /// <summary>
        /// Latitude and longitude become integers in units of 1e-7 degrees. For example, 45.2
        /// becomes 452000000.
        /// </summary>
        public Pkt Pos(double lat, double lon) { return I32((int)Math.Round(lat * 1e7)).I32((int)Math.Round(lon * 1e7)); }
        public Pkt Zeros(int n) { return Bytes(new byte[n]); }

        /// <summary>
        /// The 19 bytes that the spreader packets start with: date, position, heading/3, speed,
        /// plow/wing/tow bits, air and road temperature in half degrees.
        /// </summary>
        public Pkt Spreader(DateTime d, byte status = 0x01)
        {
            // 6 date bytes + 8 position bytes + 5 bytes = 19 bytes.
            return Date(d).Pos(45.25, -73.75).Bytes(30, 40, status, 0xEC, 0xF6);
        }

        /// <summary>A part of a C (multi) packet: length, letter, version, payload.</summary>
        public Pkt Part(char letter, byte vers, byte[] payload)
        {
            // The length byte counts the letter and the version as well: a 10-byte payload gives
            // 12.
            return Bytes((byte)(payload.Length + 2), (byte)letter, vers).Bytes(payload);
        }

        public byte[] ToArray() { return b.ToArray(); }
        public static implicit operator byte[](Pkt p) { return p.ToArray(); }
    }
}

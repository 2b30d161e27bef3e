/*
 * Checks the service's own jobs through the shared fixture: start, including its error paths,
 * stopping with a packet in flight, per-minute statistics, the slow SQL line, and queue pickup
 * under load. Some tests start extra copies of the service for other customer codes (NOPE, TNODIR,
 * TSTOP) in the fixture's folder or in a "-down" copy. Each test stops its own extra copy before
 * it finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Threading;
using Xunit;

namespace VelvaTor.Tests
{
    /// <summary>The service's own jobs: start, stop, statistics, slow SQL and queue pickup.</summary>
    [Collection("service")]
    public class ServiceTests
    {
        readonly ServiceFixture fx;
        public ServiceTests(ServiceFixture fixture) { fx = fixture; }

        /// <summary>
        /// Builds a payload with one fix: a count byte of 1, the date, a position at the given
        /// latitude and two 16-bit values.
        /// </summary>
        static byte[] Gps(DateTime d, double lat)
        {
            return new Pkt().Bytes(1).Date(d).Pos(lat, -73.5).I16(1000).I16(90);
        }

        [Fact]
        public void S1_StartReadsTheCustomerAndConfiguresItsConnections()
        {
            string log = fx.Log;
            Assert.Contains("Oracle connection configured", log);
            Assert.Contains("Alternate cust TALT connection configured", log);
            Assert.Contains("Started MQueue Listen Thread for TCUST", log);
            // The fixture wrote "stale line" before starting the service. Its absence shows the
            // service started today's log afresh.
            Assert.DoesNotContain("stale line", log);
        }

        [Fact]
        public void S1e_StartErrorPaths()
        {
            Process p = fx.StartService(fx.Folder, "NOPE");
            ServiceFixture.WaitLog(fx.Folder, "NOPE", "Cannot find customer code in main database: NOPE", 1);
            ServiceFixture.Stop(p);

            string down = fx.Folder + "-down";
            fx.CopyService(down, 9);
            p = fx.StartService(down, ServiceFixture.Code);
            ServiceFixture.WaitLog(down, ServiceFixture.Code, "Error connecting to main database!", 1);
            ServiceFixture.Stop(p);

            // Run with no arguments, the service is expected to exit by itself within 30 s and
            // leave a log named for the code BAD1.
            p = ServiceFixture.Mono(fx.Folder, "VelvaTor.exe", "");
            Assert.True(p.WaitForExit(30000));
            Assert.True(File.Exists(ServiceFixture.LogFile(fx.Folder, "BAD1")));
        }

        [Fact]
        public void S1d_ALoneSpreaderReadingLeavesOutTheHeadingThatTheTableLacks()
        {
            Process p = fx.StartService(fx.Folder, "TNODIR");
            ServiceFixture.WaitLog(fx.Folder, "TNODIR", "Started MQueue Listen Thread for TNODIR", 1);
            // The tnodir database lacks the degrees column, so storing this packet works only if
            // the insert leaves the heading out.
            ServiceFixture.Send("TNODIR", 115, 1, 'M', PacketTests.Parker());
            ServiceFixture.WaitLog(fx.Folder, "TNODIR", "HC 115 Cmd M", 1);
            ServiceFixture.Stop(p);
            Assert.Single(fx.Rows("SELECT * FROM spreader_activity WHERE hand_code = 115", "tnodir"));
        }

        [Fact]
        public void S2_StopLetsThePacketInFlightFinish()
        {
            Process p = fx.StartService(fx.Folder, "TSTOP");
            ServiceFixture.WaitLog(fx.Folder, "TSTOP", "Started MQueue Listen Thread for TSTOP", 1);
            ServiceFixture.Send("TSTOP", 140, 3, 'G', Gps(new DateTime(2026, 1, 15, 7, 0, 0), 45.1));
            string queue = Path.Combine(fx.Folder, "queues", "private__tstop");
            // Waits up to 300 × 20 ms = 6 s for the queue folder to empty, so the stop arrives
            // after pickup and while the packet may still be processing.
            for (int i = 0; i < 300 && Directory.GetFiles(queue).Length > 0; i++) Thread.Sleep(20);
            ServiceFixture.Stop(p);
            // Exit code 0 and the stored row show that the stop let the packet finish.
            Assert.Equal(0, p.ExitCode);
            Assert.Contains("HC 140 Cmd G", ServiceFixture.ReadShared(ServiceFixture.LogFile(fx.Folder, "TSTOP")));
            Assert.Single(fx.Rows("SELECT * FROM messagein WHERE hand_code = 140"));
        }

        [Fact]
        public void S3_StatisticsRowEveryMinute()
        {
            string csv = ServiceFixture.LogFile(fx.Folder, ServiceFixture.Code, "csv");
            // The first statistics row comes about a minute after start, so this waits up to 100 s
            // from Started for the csv to hold anything.
            for (DateTime until = fx.Started.AddSeconds(100); DateTime.Now < until && ServiceFixture.ReadShared(csv).Length == 0; )
                Thread.Sleep(500);
            string[] lines = ServiceFixture.ReadShared(csv).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Time,Mesg Pop,Thread Busy,Thread Queued,Thread Max Time,Thread Max Count", lines[0].Trim());
            // The data row must have one field for each of the six header columns.
            Assert.Equal(6, lines[1].Split(',').Length);
        }

        [Fact]
        public void S4_SlowSqlIsLogged()
        {
            // Expected because the fixture's copied config sets the time limit to 0.
            Assert.Contains("***TIME OVER*** Thread:", fx.Log);
        }

        [Fact]
        public void S5_BusyDeviceUnreadableBodyAndTrucksAtOnce()
        {
            ServiceFixture.Send(ServiceFixture.Code, 103, 3, 'G', Gps(new DateTime(2026, 1, 15, 9, 0, 0), 45.1));
            // The second fix differs in time and latitude, so both packets are expected as rows
            // even though they are sent together.
            ServiceFixture.Send(ServiceFixture.Code, 103, 3, 'G', Gps(new DateTime(2026, 1, 15, 9, 0, 10), 45.2));
            ServiceFixture.WaitLog(fx.Folder, ServiceFixture.Code, "HC 103 Cmd G", 2);
            Assert.Equal(2, fx.Rows("SELECT * FROM messagein WHERE hand_code = 103").Count);

            int before = ServiceFixture.Count(fx.Log, "WARNING! Message destroyed");
            using (MessageQueue q = new MessageQueue(".\\private$\\" + ServiceFixture.Code))
            {
                q.Formatter = new XmlMessageFormatter(new[] { typeof(string) });
                // A plain string is not a TCPPacketBuffer. The service is expected to drop it with
                // a warning and keep running.
                q.Send("not a packet");
            }
            ServiceFixture.WaitLog(fx.Folder, ServiceFixture.Code, "WARNING! Message destroyed", before + 1);

            // four trucks at once: the workers share the alternate and oracle connections
            DateTime t = new DateTime(2026, 1, 15, 10, 0, 0);
            for (int hc = 141; hc <= 144; hc++)
                ServiceFixture.Send(ServiceFixture.Code, hc, 3, 'G', new Pkt().Bytes(3).Date(t).Pos(45.1, -73.5).I16(1000).I16(90)
                    .Time(t.AddSeconds(10)).Pos(45.2, -73.5).I16(1000).I16(90).Time(t.AddSeconds(20)).Pos(45.3, -73.5).I16(1000).I16(90));
            for (int hc = 141; hc <= 144; hc++)
                ServiceFixture.WaitLog(fx.Folder, ServiceFixture.Code, "HC " + hc + " Cmd G", 1);
            foreach (string db in new[] { "tcust", "talt", "tora" })
                Assert.Equal(12, fx.Rows("SELECT * FROM messagein WHERE hand_code BETWEEN 141 AND 144", db).Count);
        }
    }
}

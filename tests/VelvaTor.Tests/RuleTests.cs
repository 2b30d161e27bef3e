/*
 * Checks three storage rules for packets, using the shared running service: a repeated GPS fix is
 * stored only once, spreader readings are stored as differences from the previous reading, and a
 * sudden counter jump is held back until the next reading. Each test sends packets with fx.Run,
 * which waits for the service's log line, and then queries the tcust database. Each test uses its
 * own hand code, so rows left by other tests in the shared database don't affect its counts.
 */
using System;
using System.Linq;
using Xunit;

namespace VelvaTor.Tests
{
    /// <summary>Rules that the packet jobs rest on, through the running service.</summary>
    [Collection("service")]
    public class RuleTests
    {
        readonly ServiceFixture fx;
        public RuleTests(ServiceFixture fixture) { fx = fixture; }

        [Fact]
        public void GpsFixSentTwiceIsStoredOnce()
        {
            byte[] fix = new Pkt().Bytes(1).Date(PacketTests.D(15, 0, 0)).Pos(45.2, -73.2).I16(500).I16(45);
            // The same byte array is sent twice, so the second packet matches the first in every
            // field.
            fx.Run(102, 3, 'G', fix);
            fx.Run(102, 3, 'G', fix);
            Assert.Single(fx.Rows("SELECT * FROM messagein WHERE hand_code = 102"));
            Assert.Contains("HC 102 Error, Duplicate GPS row", fx.Log);
        }

        [Fact]
        public void SpreaderDiffsAgainstThePreviousReadingAndZeroOnAReset()
        {
            fx.Run(133, 2, 'W', PacketTests.CS230(PacketTests.D(15, 0, 0), 1000, 500));
            fx.Run(133, 2, 'W', PacketTests.CS230(PacketTests.D(15, 1, 0), 1035, 800));
            // 20 is below the previous 1035, which the test treats as a counter reset: both diffs
            // for this reading are expected to be 0, not negative.
            fx.Run(133, 2, 'W', PacketTests.CS230(PacketTests.D(15, 2, 0), 20, 50));
            var rows = fx.Rows("SELECT * FROM spreader_activity WHERE hand_code = 133 ORDER BY rdate");
            // The first reading has nothing before it and gives a distance diff of 0. The next
            // reading is 35 above it, and the test expects that as 3.5. The dry amount diffs are
            // 500, then 800 − 500 = 300, then 0 on the reset.
            Assert.Equal(new[] { 0.0, 3.5, 0.0 }, rows.Select(r => Math.Round(Convert.ToDouble(r["spread_distance_diff"]), 6)).ToArray());
            Assert.Equal(new[] { 500.0, 300.0, 0.0 }, rows.Select(r => Convert.ToDouble(r["amount_dry_diff"])).ToArray());
            var gps = fx.Row("SELECT * FROM spreader_gps WHERE hand_code = 133 and rdate = '2026-01-15 15:01:00'");
            Assert.Equal(3.5, Convert.ToDouble(gps["spread_distance_diff"]), 6);
        }

        [Fact]
        public void CounterJumpIsHeldBackAndWrittenRepairedWithTheNextReading()
        {
            fx.Run(134, 1, 'X', PacketTests.CS440(PacketTests.D(15, 0, 0), 100));
            fx.Run(134, 1, 'X', PacketTests.CS440(PacketTests.D(15, 1, 0), 200));
            // The jump from 100 to 200 is not written yet, so only the first reading has a row.
            Assert.Single(fx.Rows("SELECT * FROM spreader_activity WHERE hand_code = 134"));
            fx.Run(134, 1, 'X', PacketTests.CS440(PacketTests.D(15, 2, 0), 101));
            var rows = fx.Rows("SELECT * FROM spreader_activity WHERE hand_code = 134 ORDER BY rdate");
            // 101 follows 100 closely, so the held-back 200 is expected to be written repaired as
            // 100, next to the new 101.
            Assert.Equal(new[] { 100.0, 100.0, 101.0 }, rows.Select(r => Convert.ToDouble(r["distance"])).ToArray());
        }
    }
}

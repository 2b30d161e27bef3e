/*
 * Feeds the service one packet for each command letter through the shared fixture and reads back
 * the rows it writes. Each test builds a body with Pkt's chained field writers and passes it to
 * fx.Run with a hand code, a version and the letter. It then queries the tables with fx.Row and
 * fx.Rows, some of them on the "talt" or "tora" connection. Several tests send a second packet for
 * the same hand code and check how the first rows change. Every test in the "service" collection
 * shares one ServiceFixture, so each test uses hand codes that no other test uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VelvaTor.Tests
{
    /// <summary>One test for each packet letter, checking the rows and values that it writes.</summary>
    [Collection("service")]
    public class PacketTests
    {
        /// <summary>
        /// xUnit injects this fixture, and the same instance serves the whole collection, so rows
        /// one test writes stay in the database for the others.
        /// </summary>
        readonly ServiceFixture fx;
        public PacketTests(ServiceFixture fixture) { fx = fixture; }

        /// <summary>
        /// Builds a time on one fixed day, so tests vary only the clock time.
        /// </summary>
        internal static DateTime D(int h, int m, int s) { return new DateTime(2026, 1, 15, h, m, s); }
        /// <summary>
        /// Assert.Equal on two objects also compares the boxed types, so fractional or mixed-type
        /// columns are converted to double first. The integer asserts elsewhere need their columns
        /// boxed as int, and spn as long.
        /// </summary>
        static double N(object v) { return Convert.ToDouble(v); }

        /// <summary>
        /// Reads the spreader_activity summary of one hand code, which each spreader test checks
        /// beside its own device table.
        /// </summary>
        Dictionary<string, object> Activity(int hc)
        {
            return fx.Row("SELECT * FROM spreader_activity WHERE hand_code = " + hc);
        }

        /// <summary>
        /// Builds the semicolon-separated F text with 45 fields, all "0" except those set below.
        /// Counting from 0, field 1 is read back as spread_id, 5 as mode, 7 as width, 28 as
        /// err_codes and 41 as pave_temp.
        /// </summary>
        internal static string Falk()
        {
            string[] it = Enumerable.Repeat("0", 45).ToArray();
            it[1] = "FALK01"; it[5] = "2"; it[7] = "6.5"; it[8] = "S"; it[9] = "120"; it[17] = "1";
            it[28] = "E00"; it[40] = "-4"; it[41] = "-2.5";
            return string.Join(";", it);
        }

        [Fact]
        public void L_ModemLogin()
        {
            // One tab-separated line holds the IMEI, the modem version and the firmware version,
            // in that order.
            fx.Run(131, 1, 'L', new Pkt().Ascii("356938035643809\tMODEM-2.1\tFW-4.2"));
            var h = fx.Row("SELECT * FROM handheld WHERE hand_code = 131");
            Assert.True((bool)h["online_flag"]);
            Assert.Equal("356938035643809", h["imei"]);
            Assert.Equal("MODEM-2.1", h["modem_version"]);
            Assert.Equal("FW-4.2", h["firmware_version"]);
            // The login also writes the unit number to Login_DCD and copies the firmware version
            // to the handheld table on the "talt" connection.
            Assert.Equal("U131", fx.Row("SELECT * FROM Login_DCD WHERE hand_code = 131")["unit_num"]);
            Assert.Equal("FW-4.2", fx.Row("SELECT * FROM handheld WHERE hand_code = 131", "talt")["firmware_version"]);
        }

        [Fact]
        public void G_GpsFixes()
        {
            DateTime t = DateTime.Now.AddMinutes(-10);
            t = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
            // two fixes: a stop starts (0x4000) with the plough down (0x0400), then ends (0x2000) 111 m on
            fx.Run(101, 3, 'G', new Pkt().Bytes(2)
                .Date(t).Pos(45.5, -73.5).I16(1000).I16(0x4000 | 0x0400 | 90)
                .Time(t.AddSeconds(30)).Pos(45.501, -73.5).I16(0).I16(0x2000 | 0x0400 | 90));
            // Ordering by rdate puts the stop-start fix first.
            var fixes = fx.Rows("SELECT * FROM messagein WHERE hand_code = 101 ORDER BY rdate");
            Assert.Equal(2, fixes.Count);
            Assert.Equal(45.5, N(fixes[0]["latitude"]), 6);
            // The raw 1000 in the first fix comes back as speed 36, the same as in the RFID test.
            Assert.Equal(36, fixes[0]["speed"]);
            Assert.Equal(90, fixes[0]["degrees"]);
            Assert.True((bool)fixes[0]["plow"]);
            Assert.Equal("U101", fixes[0]["unit_num"]);
            // The second fix is 0.001° of latitude north at the same longitude, about 111 m.
            // gps_odom stores it whole, while the handheld odometer and the vehicle's gps_odom
            // hold 0.111.
            Assert.Equal(111, fixes[1]["gps_odom"]);
            var h = fx.Row("SELECT * FROM handheld WHERE hand_code = 101");
            Assert.Equal(45.501, N(h["last_lat"]), 6);
            Assert.Equal(0.111, N(h["odometer"]), 6);
            Assert.Equal(0.111, N(fx.Row("SELECT gps_odom FROM vehicles WHERE hand_code = 101")["gps_odom"]), 6);
            Assert.True((bool)fx.Row("SELECT * FROM iostatus WHERE hand_code = 101")["obrazo_plow"]);
            // The type 3 event's duration is the 30 s between the two fix times.
            Assert.Equal(30.0, N(fx.Row("SELECT * FROM vpmevents WHERE hand_code = 101 and event_type = 3")["duration"]));
            // Both fixes are copied to spreader_gps, flagged 0 here; the Epoke test shows a row
            // flagged true.
            Assert.Equal(2, fx.Rows("SELECT * FROM spreader_gps WHERE hand_code = 101 and spreader_flag = 0").Count);
            // The "talt" copy of messagein has its own unit number, ALT101, and "tora" gets both
            // fixes.
            Assert.Equal("ALT101", fx.Rows("SELECT * FROM messagein WHERE hand_code = 101", "talt")[0]["unit_num"]);
            Assert.Equal(2, fx.Rows("SELECT * FROM messagein WHERE hand_code = 101", "tora").Count);

            // a truck standing still: the same position twice is 0 m on
            fx.Run(136, 3, 'G', new Pkt().Bytes(2).Date(t).Pos(45.47, -73.5).I16(0).I16(90)
                .Time(t.AddSeconds(30)).Pos(45.47, -73.5).I16(0).I16(90));
            // Both rows must read 0. Unit 136 sends nothing else, so the first fix has no earlier
            // position of its own to measure from.
            Assert.Equal(new object[] { 0, 0 }, fx.Rows("SELECT gps_odom FROM messagein WHERE hand_code = 136 ORDER BY rdate").Select(r => r["gps_odom"]).ToArray());
        }

        [Fact]
        public void h_IridiumGps()
        {
            // header byte 4: one historical fix, version 1; the payload starts two bytes later
            fx.Run(105, 1, 'h', new Pkt().Zeros(2).Date(D(9, 0, 0)).Pos(46.0, -72.0).Bytes(0x34)
                .Bytes(30).Pos(46.01, -72.0).Bytes(0x22), 0x11);
            // One h packet gives two satgps rows: the dated fix and the historical one.
            var rows = fx.Rows("SELECT * FROM satgps WHERE hand_code = 105 ORDER BY rdate");
            Assert.Equal(2, rows.Count);
            Assert.Equal(24, rows[0]["speed"]);
            Assert.Equal(90, rows[0]["degrees"]);
            // The historical fix has no Date field in the packet, but it is expected one minute
            // after the first fix.
            Assert.Equal(D(9, 1, 0), rows[1]["rdate"]);
            Assert.Equal(45, rows[1]["degrees"]);
            Assert.Equal("U105", rows[1]["unit_num"]);
        }

        [Fact]
        public void E_EpokeSpreader()
        {
            // The first two fields carry the date and the time, read back as rdate 10:30.
            string[] it = {
                "*120260115", "103000", "45.1", "-73.2", "1", "3", "-2.5", "-1.5", "SPR1", "", "12.5", "30",
                "1", "0", "1", "0", "0", "0", "0", "20", "0", "25", "0", "150", "0", "30", "6", "0", "1",
                "2", "-2.5", "0.787", "-1.277", "0", "-1.5", "0.5", "80", "3", "1", "140", "28" };
            fx.Run(106, 2, 'E', new Pkt().Ascii(string.Join(";", it)));
            var a = Activity(106);
            Assert.Equal("SPR1", a["spreader"]);
            Assert.Equal(12.5, N(a["distance"]));
            Assert.Equal(D(10, 30, 0), a["rdate"]);
            Assert.Equal("U106", a["unit_num"]);
            // Stanley rule: dose 20 x width 8 = 160, 25 % of it as brine of density 1.25 and 20 % salt
            Assert.Equal(2, a["rate_mode"]);
            // The expected numbers come from 160: 25 % is 40, which leaves 120 dry. 40 / 1.25
            // gives 32 of brine, and 20 % of 40 gives 8 of salt.
            Assert.Equal(120.0, N(a["dry_rate"]), 6);
            Assert.Equal(32.0, N(a["brine_qty"]), 6);
            Assert.Equal(8.0, N(a["salt_in_brine"]), 6);
            var io = fx.Row("SELECT * FROM iostatus WHERE hand_code = 106");
            // The E packet also sets the tow input and the rate mode on iostatus, and flags the
            // spreader_gps row true.
            Assert.True((bool)io["obrazo_tow"]);
            Assert.Equal(2, io["rate_mode"]);
            Assert.True((bool)fx.Row("SELECT * FROM spreader_gps WHERE hand_code = 106")["spreader_flag"]);
        }

        [Fact]
        public void F_FalkSpreader()
        {
            fx.Run(107, 1, 'F', new Pkt().Spreader(D(11, 0, 0)).Ascii(Falk()));
            var f = fx.Row("SELECT * FROM falkdata WHERE hand_code = 107");
            Assert.Equal("FALK01", f["spread_id"]);
            Assert.Equal(2, f["mode"]);
            Assert.Equal(6.5, N(f["width"]));
            Assert.True((bool)f["blast_bit"]);
            Assert.Equal("E00", f["err_codes"]);
            Assert.Equal(-2.5, N(f["pave_temp"]));
            Assert.Equal(-10.0, N(f["temp_air"]));
        }

        /// <summary>
        /// Builds an X body in which only the trip distance varies; it is written as a raw U16 and
        /// read back unscaled, so 50 gives tripsprddst 50 and distance 50.
        /// </summary>
        internal static byte[] CS440(DateTime d, ushort dist)
        {
            return new Pkt().Spreader(d).U16(5).U16(0x0001).U16(0).U16(100).U16(0).U16(0)
                .U16(120).U16(200).U16(30).U16(200).Zeros(4).Zeros(22).Bytes(0, 1, 0, 0, 0, 0).U16(0)
                .U16(dist).U16(10).U16(400).U16(20).U16(0).Bytes(1, 0x01)
                .Ascii("TRUCK00108").Zeros(2).Ascii("DRIVER01").Bytes(0);
        }

        [Fact]
        public void X_CS440Spreader()
        {
            fx.Run(108, 1, 'X', CS440(D(11, 0, 0), 50));
            var c = fx.Row("SELECT * FROM cs440data WHERE hand_code = 108");
            Assert.Equal(50.0, N(c["tripsprddst"]));
            Assert.Equal(12.0, N(c["actspnset"]));
            Assert.Equal("TRUCK00108", c["truckid"]);
            var a = Activity(108);
            // spreader_activity records this controller as type 2; each spreader test checks its
            // own type number.
            Assert.Equal(2, a["spreader_type"]);
            Assert.Equal(50.0, N(a["distance"]));
            Assert.Equal(200.0, N(a["dose_dry"]));
            Assert.True((bool)a["start_prewet"]);
            Assert.True((bool)a["dose_max_dry"]);
            Assert.Equal(5, a["material_dry"]);
            Assert.Equal(400.0, N(a["amount_dry_mat2"]));
        }

        [Fact]
        public void J_DorveTixSpreaderAndItsTowUnit()
        {
            // One J packet carries both the truck's spreader and its tow unit; the rows for hand
            // code 110 come from this packet alone. Most fields are 32-bit floats.
            Pkt p = new Pkt().Spreader(D(12, 0, 0)).Bytes(1, (byte)'Y', 0x15)
                .F32(250).F32(0).F32(180)
                .F32(10.5f).F32(0).F32(0).F32(0).F32(7.5f).Zeros(12)
                .F32(0).F32(0).F32(0).F32(0).F32(0).Zeros(12)
                .F32(15)
                .F32(0.75f).F32(0).F32(0).F32(0).Zeros(8).F32(0.25f).Zeros(4)
                .F32(0).F32(0).F32(0).F32(0).F32(0).Zeros(12)
                .F32(250).F32(0).F32(0).F32(0).F32(0).F32(0).Bytes(0, 0);
            fx.Run(109, 5, 'J', p);
            var d = fx.Row("SELECT * FROM djohndata WHERE hand_code = 109");
            Assert.Equal(250.0, N(d["granrate"]));
            Assert.Equal(10.5, N(d["gran_dist1"]));
            Assert.Equal(7.5, N(d["gran_dist5"]));
            var a = Activity(109);
            Assert.Equal(4, a["spreader_type"]);
            Assert.Equal(10.5, N(a["distance"]));
            Assert.Equal(250.0, N(a["dose_dry"]));
            Assert.Equal(750.0, N(a["amount_dry"]));
            Assert.True((bool)a["start_spread_dry"]);
            // The tow unit gets its own djohndata and activity rows under hand code 110 with unit
            // number TP110, though nothing is sent as 110.
            var tow = fx.Row("SELECT * FROM djohndata WHERE hand_code = 110");
            Assert.Equal(180.0, N(tow["granrate"]));
            Assert.Equal(7.5, N(tow["gran_dist1"]));
            Assert.Equal("TP110", tow["unit_num"]);
            var towActivity = Activity(110);
            Assert.Equal(7.5, N(towActivity["distance"]));
            Assert.Equal("TP110", towActivity["unit_num"]);
        }

        [Fact]
        public void D_AceSpreader()
        {
            fx.Run(111, 1, 'D', new Pkt().Spreader(D(12, 0, 0)).Bytes(1, 2, 3, 4, 5, 6).Zeros(8)
                .U16(300).U16(0).U16(250).U16(80).Bytes(0x02, 1, 0).U16(4000).I16(-25).I16(-30).U16(0).Bytes(0)
                .I32(1234).I32(500).I32(40).I32(99999));
            var ace = fx.Row("SELECT * FROM acedata WHERE hand_code = 111");
            // The six bytes 1 to 6 become the hex text 010203040506, which is used both as cont_id
            // and as the activity's spreader.
            Assert.Equal("010203040506", ace["cont_id"]);
            // The raw 250 comes back as prewet_rate 25, and 1234 as dist_trip 123.4.
            Assert.Equal(25.0, N(ace["prewet_rate"]));
            Assert.Equal(123.4, N(ace["dist_trip"]), 6);
            var a = Activity(111);
            Assert.Equal(8, a["spreader_type"]);
            Assert.Equal("010203040506", a["spreader"]);
            Assert.Equal(5, a["material_dry"]);
            // ACE rule: brine per 100 of dry, salt without the density
            Assert.Equal(2, a["rate_mode"]);
            Assert.Equal(300.0, N(a["dry_rate"]));
            Assert.Equal(25.0, N(a["wet_rate"]));
            // The asserted 60 of brine and 15 of salt add up to 300 × 25 / 100 = 75.
            Assert.Equal(60.0, N(a["brine_qty"]), 6);
            Assert.Equal(15.0, N(a["salt_in_brine"]), 6);
        }

        /// <summary>
        /// distTot goes into the comma-separated Force text as its eighth field; all other fields
        /// are fixed.
        /// </summary>
        internal static byte[] Force(DateTime d, string distTot)
        {
            return new Pkt().Spreader(d).U16(1).Ascii("7,x,x,S,A,M,35.5," + distTot +
                ",SALT,250,0,1500,3,20,80,0,0,LANE,-3,-5,0,0,0,0,0,N,BRINE,N");
        }

        [Fact]
        public void f_ForceSpreader()
        {
            fx.Run(112, 1, 'f', Force(D(12, 0, 0), "100.2"));
            var f = fx.Row("SELECT * FROM forcedata WHERE hand_code = 112");
            Assert.Equal("S", f["spread_stat"]);
            Assert.Equal(100.2, N(f["dist_tot"]), 6);
            Assert.Equal("BRINE", f["prewet_name"]);
            Assert.Equal("N", f["liquid_loop"]);
            var a = Activity(112);
            Assert.Equal(7, a["spreader_type"]);
            Assert.Equal(250.0, N(a["dose_dry"]));
            Assert.Equal(3.0, N(a["width_dry"]));
            // No field in the text is a date, so the service fills idate itself; only its presence
            // is checked.
            Assert.NotNull(a["idate"]);
            Assert.True((bool)a["start_prewet"]);
            Assert.Equal(1, a["material_dry"]);
            Assert.True((bool)a["left_spinner"]);
            Assert.False((bool)a["right_spinner"]);
        }

        [Fact]
        public void c_CirusSpreader()
        {
            // The 32-bit 5000 comes back as gran_trip 500, which also becomes amount_dry_mat1, and
            // the float 35 becomes the distance.
            fx.Run(113, 1, 'c', new Pkt().Spreader(D(12, 0, 0)).Bytes(0x02 | 0x04)
                .F32(220).F32(9).F32(30).F32(0).U32(5000).U32(600).U32(0).Bytes(1, 2, 0)
                .F32(40).F32(35).F32(0).F32(30).F32(0).Ascii("AUTO").Bytes(0));
            var c = fx.Row("SELECT * FROM cirusdata WHERE hand_code = 113");
            Assert.Equal(500.0, N(c["gran_trip"]));
            Assert.Equal("AUTO", c["mode"]);
            var a = Activity(113);
            Assert.Equal(11, a["spreader_type"]);
            Assert.Equal(35.0, N(a["distance"]));
            Assert.Equal(220.0, N(a["dose_dry"]));
            Assert.Equal(500.0, N(a["amount_dry_mat1"]));
            Assert.True((bool)a["start_prewet"]);
        }

        /// <summary>
        /// dist10 is the distance in tenths, so 125 gives 12.5. qty1 is the first 32-bit quantity
        /// and becomes amount_dry.
        /// </summary>
        internal static byte[] CS230(DateTime d, ushort dist10, int qty1)
        {
            return new Pkt().Spreader(d).U16(dist10).U16(180).U16(175).U16(70).Bytes(2, 0, 0, 0, 1, 0)
                .I32(qty1).I32(0).I32(0).I32(0);
        }

        [Fact]
        public void W_Compu230Spreader()
        {
            fx.Run(114, 2, 'W', CS230(D(12, 0, 0), 125, 500));
            var c = fx.Row("SELECT * FROM cs230data WHERE hand_code = 114");
            Assert.Equal(180.0, N(c["sel_rate"]));
            Assert.Equal(12.5, N(c["distance"]));
            var a = Activity(114);
            // CS230 rows are type 1 with rate_mode 1, and dry_rate keeps the selected rate of 180
            // unchanged.
            Assert.Equal(1, a["spreader_type"]);
            Assert.Equal(1, a["rate_mode"]);
            Assert.Equal(180.0, N(a["dry_rate"]));
            Assert.Equal(500.0, N(a["amount_dry"]));
            Assert.Equal(7.0, N(a["width_dry"]));
        }

        internal static byte[] Parker()
        {
            return new Pkt().Spreader(D(12, 0, 0)).U16(250).Bytes(0x10, 35, 38, 3).U16(8000).U16(1000).U16(500).U16(20);
        }

        [Fact]
        public void M_ParkerSpreader()
        {
            fx.Run(115, 1, 'M', Parker());
            var p = fx.Row("SELECT * FROM parkerdata WHERE hand_code = 115");
            Assert.Equal(200.0, N(p["dry_rate"]));
            Assert.True((bool)p["controller"]);
            Assert.Equal(-5, p["sp_temp_air"]);
            var a = Activity(115);
            Assert.Equal(10, a["spreader_type"]);
            Assert.Equal(1, a["rate_mode"]);
            Assert.Equal(200.0, N(a["dry_rate"]));
            Assert.Equal(500.0, N(a["amount_dry"]));
            Assert.Equal(3, a["material_dry"]);
        }

        [Fact]
        public void U_ObrazoSpreader()
        {
            // Unlike the other controllers, the U body starts with Date and a float position, not
            // Spreader().
            fx.Run(116, 1, 'U', new Pkt().Date(D(12, 0, 0)).F32(45.25f).F32(-73.75f).Bytes(10, 20, 0, 1)
                .F32(55.5f).U16(500).F32(1000).F32(100));
            var d = fx.Row("SELECT * FROM dmtdata WHERE hand_code = 116");
            Assert.Equal(55.5, N(d["distance"]));
            Assert.Equal(500.0, N(d["last_dist"]));
            var a = Activity(116);
            Assert.Equal(12, a["spreader_type"]);
            // 100 spread over the last 500 m: the first dose_dry, not the second
            Assert.Equal(200.0, N(a["dose_dry"]));
            Assert.Equal(1, a["rate_mode"]);
            Assert.Equal(7.0, N(a["width_dry"]));
        }

        [Fact]
        public void C_MultiMessageWithSchmidtAndFalk()
        {
            byte[] schmidt = new Pkt().Spreader(D(13, 0, 0)).Bytes(60).U16(100).Bytes(1, 1, 0, 2)
                .U16(1300).U16(0).U16(1200).U16(150).U16(0).U16(40).Bytes(40, 30, 2, 30, 0x01, 70).U16(25)
                .I32(100000).I32(50000).I32(600).I32(90).I32(1234);
            byte[] falk = new Pkt().Spreader(D(13, 0, 5)).Ascii(Falk());
            fx.Run(117, 1, 'C', new Pkt().Part('Y', 1, schmidt).Part('F', 1, falk));
            // The log line counts the parts and lists their letters in the order they were sent.
            Assert.Contains("Processed 2 msgs, types 'YF'", fx.Log);
            var s = fx.Row("SELECT * FROM schmidtdata WHERE hand_code = 117");
            Assert.Equal(15.0, N(s["dosage1"]));
            Assert.Equal(2, s["work_mode"]);
            var a = Activity(117);
            Assert.Equal(5, a["spreader_type"]);
            // For Schmidt, the activity's spreader is the unit number.
            Assert.Equal("U117", a["spreader"]);
            Assert.Equal(90, a["degrees"]);
            // Schmidt rule: (15 + 4) x 7.5 dry, prewet 4 x 7 as brine of density 1.25 with 20 % salt
            Assert.Equal(2, a["rate_mode"]);
            // (15 + 4) × 7.5 = 142.5. The prewet 4 × 7 = 28 gives 28 / 1.25 = 22.4 of brine and 28
            // × 0.2 = 5.6 of salt.
            Assert.Equal(142.5, N(a["dry_rate"]), 6);
            Assert.Equal(28.0, N(a["wet_rate"]), 6);
            Assert.Equal(22.4, N(a["brine_qty"]), 6);
            Assert.Equal(5.6, N(a["salt_in_brine"]), 6);
            Assert.Equal("FALK01", fx.Row("SELECT * FROM falkdata WHERE hand_code = 117")["spread_id"]);
        }

        /// <summary>
        /// Builds a V body: float position, a 16-bit field, date, event type, a 32-bit odometer, a
        /// 16-bit threshold, the float value and a trailing zero.
        /// </summary>
        static byte[] Vpm(DateTime d, short eventType, float value)
        {
            return new Pkt().F32(45.0f).F32(-73.0f).I16(180).Date(d).I16(eventType).I32(12345).I16(1).F32(value).I32(0);
        }

        [Fact]
        public void V_VpmEvent20SetsTheInputAndAnIdlingEvent()
        {
            fx.Run(118, 1, 'V', Vpm(D(14, 0, 0), 20, 1));
            var e = fx.Row("SELECT * FROM vpmevents WHERE hand_code = 118 and event_type = 20");
            Assert.Equal(12345.0, N(e["odometer"]));
            Assert.Equal(1, e["threshold"]);
            Assert.Equal("U118", e["unit_num"]);
            // Event 20 also turns input_1 on in iostatus and adds exactly one type 9 event.
            Assert.True((bool)fx.Row("SELECT * FROM iostatus WHERE hand_code = 118")["input_1"]);
            Assert.Single(fx.Rows("SELECT * FROM vpmevents WHERE hand_code = 118 and event_type = 9"));
        }

        [Fact]
        public void v_VpmUpdate()
        {
            fx.Run(119, 1, 'V', Vpm(D(14, 0, 0), 5, 2));
            // The v carries the same date and event type 5 as the V sent first. Its span, end
            // position, end heading and value are read back on that event.
            fx.Run(119, 1, 'v', new Pkt().Date(D(14, 0, 0)).I16(5).I32(600).F32(45.5f).F32(-73.5f).I16(90).I16(2).F32(3.5f));
            var e = fx.Row("SELECT * FROM vpmevents WHERE hand_code = 119");
            Assert.Equal(600.0, N(e["duration"]));
            Assert.Equal(45.5, N(e["elatitude"]));
            Assert.Equal(90, e["edegrees"]);
            Assert.Equal(3.5, N(e["value"]));
        }

        [Fact]
        public void i_Image()
        {
            // Any bytes serve as the picture; the test only checks that they are stored and read
            // back byte for byte.
            byte[] picture = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46 };
            fx.Run(121, 1, 'i', new Pkt().U16(121).Bytes(3).Date(D(14, 0, 0)).Pos(45.0, -73.0).Bytes(30, 50)
                .I32(picture.Length).Bytes(picture));
            var e = fx.Row("SELECT * FROM img_events WHERE hand_code = 121");
            Assert.Equal(3, e["evt_type"]);
            // The photo row links to its event through event_id, which holds the event's id.
            Assert.Equal(picture, (byte[])fx.Row("SELECT * FROM img_photos WHERE event_id = " + e["id"])["pic_image"]);
        }

        [Fact]
        public void Q_RwisAndItsResend()
        {
            // Both Q packets open with the same header bytes, so the resend has the same position
            // and time.
            byte[] head = new Pkt().F32(45.0f).F32(-73.0f).I16(0).Date(D(14, 0, 0));
            // A count byte of 3 is followed by three channels. Each is a 16-bit number, a type
            // byte and then a 2, 2 or 4 byte value; the resend uses an 8-byte double.
            fx.Run(122, 1, 'Q', new Pkt().Bytes(head).Bytes(3).I16(1).Bytes(2).U16(500)
                .I16(2).Bytes(3).I16(-40).I16(3).Bytes(6).F32(2.5f));
            var h = fx.Row("SELECT * FROM RWIS_Header WHERE hand_code = 122");
            var data = fx.Rows("SELECT * FROM RWIS_Data WHERE rwis_id = " + h["id"] + " ORDER BY chan");
            Assert.Equal(new[] { 500.0, -40.0, 2.5 }, data.Select(r => N(r["value"])).ToArray());

            fx.Run(122, 1, 'Q', new Pkt().Bytes(head).Bytes(1).I16(9).Bytes(7).Bytes(BitConverter.GetBytes(7.25)));
            // The resend keeps the header's id, and the only data row read under it is channel 9
            // with 7.25.
            Assert.Equal(h["id"], fx.Row("SELECT * FROM RWIS_Header WHERE hand_code = 122")["id"]);
            var resent = fx.Row("SELECT * FROM RWIS_Data WHERE rwis_id = " + h["id"]);
            Assert.Equal(9, resent["chan"]);
            Assert.Equal(7.25, N(resent["value"]));
        }

        [Fact]
        public void P_DeviceParameters()
        {
            // A zero byte comes first, followed by tab-separated name=value pairs.
            fx.Run(123, 1, 'P', new Pkt().Bytes(0).Ascii("spread=on\trate=12"));
            var p = fx.Rows("SELECT * FROM deviceparams WHERE hand_code = 123 ORDER BY id");
            // The service stores an idate row ahead of the sent pairs, in id order.
            Assert.Equal(new[] { "idate", "spread", "rate" }, p.Select(r => (string)r["name"]).ToArray());
            Assert.Equal("12", p[2]["value"]);
            Assert.Equal(4, fx.Row("SELECT * FROM handheld WHERE hand_code = 123")["paramrequest"]);
        }

        /// <summary>
        /// Builds an RFID body: time, position, two 16-bit fields, a ten-character reader name
        /// padded with five zero bytes, a tag count, and one 32-bit id for each tag.
        /// </summary>
        static byte[] Rfid(params int[] tags)
        {
            Pkt p = new Pkt().Date(D(14, 0, 0)).Pos(45.0, -73.0).I16(45).I16(1000).Ascii("READER-124").Zeros(5).Bytes((byte)tags.Length);
            foreach (int t in tags) p.I32(t);
            return p;
        }

        [Fact]
        public void R_RfidInsertThenUpdateOfTheSameDate()
        {
            fx.Run(124, 1, 'R', Rfid(111, 222));
            var r = fx.Row("SELECT * FROM rfiddata WHERE hand_code = 124");
            Assert.Equal(2, r["tag_cnt"]);
            Assert.Equal(222, r["tag_id2"]);
            Assert.Equal(36.0, N(r["speed"]));
            // The reader name is stored with its zero padding.
            Assert.Equal("READER-124\0\0\0\0\0", r["unit_name"]);
            // This read has the same time as the first, and the row then holds one tag, 333.
            fx.Run(124, 1, 'R', Rfid(333));
            r = fx.Row("SELECT * FROM rfiddata WHERE hand_code = 124");
            Assert.Equal(1, r["tag_cnt"]);
            Assert.Equal(333, r["tag_id1"]);
        }

        [Fact]
        public void B_EngineData()
        {
            // The raw fields are scaled: the first 16-bit value, 3200, comes back as avgrpm 800.
            fx.Run(125, 1, 'B', new Pkt().Date(D(14, 0, 0)).Pos(45.0, -73.0).Bytes(10, 50, 0x00)
                .U16(3200).U16(2800).U16(4000).Bytes(50, 40, 60).Bytes(190, 180, 200).Bytes(80, 70, 90)
                .U16(272).U16(100).U16(65535).Zeros(6).U32(2000).U32(10000));
            var e = fx.Row("SELECT * FROM enginein WHERE hand_code = 125");
            Assert.Equal(800.0, N(e["avgrpm"]));
            Assert.Equal(40.0, N(e["avgoilp"]));
            Assert.Equal(20.0, N(e["ambtemp"]), 6);
            Assert.Equal(100.0, N(e["enghours"]));
            Assert.Equal(5000.0, N(e["odom"]));
            // The engine odometer of 5000 is also copied to vehicles.ecm_odom.
            Assert.Equal(5000.0, N(fx.Row("SELECT * FROM vehicles WHERE hand_code = 125")["ecm_odom"]));
            Assert.NotNull(fx.Row("SELECT * FROM handheld WHERE hand_code = 125")["last_ecm_odom"]);

            // version 8 adds status bits and the idle time in tenths of a second
            fx.Run(125, 8, 'B', new Pkt().Date(D(14, 5, 0)).Pos(45.0, -73.0).Bytes(10, 50, 0x00)
                .U16(3200).U16(2800).U16(4000).Bytes(50, 40, 60).Bytes(190, 180, 200).Bytes(80, 70, 90)
                .U16(272).U16(100).U16(65535).Zeros(6).Zeros(8).U32(2000).U32(10000)
                .Bytes(255, 0, 0).U16(0).Bytes(0).U32(uint.MaxValue).U32(uint.MaxValue).U32(uint.MaxValue).U16(0).U16(125));
            // The rdate filter picks the version 8 row, five minutes after the first, where 125
            // tenths give 12.5.
            Assert.Equal(12.5, N(fx.Row("SELECT * FROM enginein WHERE hand_code = 125 and rdate = '2026-01-15 14:05:00'")["idle_secs"]));
        }

        /// <summary>
        /// Builds a DTC body: time, position, two bytes and a code count, then for each code two
        /// bytes, a 32-bit SPN and two more bytes.
        /// </summary>
        static byte[] Dtc(DateTime d, params uint[] spns)
        {
            Pkt p = new Pkt().Date(d).Pos(45.0, -73.0).Bytes(10, 50, (byte)spns.Length);
            foreach (uint spn in spns) p.Bytes(1, 0).U32(spn).Bytes(3, 1);
            return p;
        }

        [Fact]
        public void T_TroubleCodesOpenedThenClosedAndDeleted()
        {
            fx.Run(126, 1, 'T', Dtc(D(14, 0, 0), 100, 200));
            // Each new code writes a dtcdata row with found = 1 and an open event with off_bit 0.
            Assert.Equal(2, fx.Rows("SELECT * FROM dtcdata WHERE hand_code = 126 and found = 1").Count);
            Assert.Equal(2, fx.Rows("SELECT * FROM dtcevents WHERE hand_code = 126 and off_bit = 0").Count);
            // The later packet lists only 100, so the event for 200 is closed with off_bit 1 and
            // only 100 stays in dtcdata.
            fx.Run(126, 1, 'T', Dtc(D(14, 5, 0), 100));
            // spn comes back as a 64-bit value, hence 100L; a boxed int would not equal it.
            Assert.Equal(100L, fx.Row("SELECT * FROM dtcdata WHERE hand_code = 126")["spn"]);
            Assert.Equal(200L, fx.Row("SELECT * FROM dtcevents WHERE hand_code = 126 and off_bit = 1")["jbus_spn"]);
        }

        /// <summary>
        /// Builds a scale body in which only the first gross weight varies; the second pair is
        /// fixed at 2000 and 300.
        /// </summary>
        static byte[] Scale(int grossV)
        {
            return new Pkt().Date(D(14, 0, 0)).Pos(45.0, -73.0).Bytes(10, 50).Ascii("K")
                .Bytes(1).I32(grossV).I32(200).Bytes(1).I32(2000).I32(300).Zeros(27);
        }

        [Fact]
        public void K_ScaleAndItsResend()
        {
            fx.Run(127, 1, 'K', Scale(1000));
            var s = fx.Row("SELECT * FROM scaledata WHERE hand_code = 127");
            Assert.Equal(1000, s["gross_v"]);
            Assert.Equal(300, s["tare_a"]);
            var h = fx.Row("SELECT * FROM handheld WHERE hand_code = 127");
            // Each handheld axle total is a gross plus the value after it: 1000 + 200 = 1200 and
            // 2000 + 300 = 2300.
            Assert.Equal(1200, h["axle_v"]);
            Assert.Equal(2300, h["axle_a"]);
            // The resend has the same time, so the stored gross becomes 1100 and the axle total
            // 1300.
            fx.Run(127, 1, 'K', Scale(1100));
            Assert.Equal(1100, fx.Row("SELECT * FROM scaledata WHERE hand_code = 127")["gross_v"]);
            Assert.Equal(1300, fx.Row("SELECT * FROM handheld WHERE hand_code = 127")["axle_v"]);
        }

        [Fact]
        public void I_Checklist()
        {
            // One Y or N letter per item; the version 2 passed to Run is stored in vers.
            fx.Run(128, 2, 'I', new Pkt().Date(D(14, 0, 0)).Ascii("YYNYNYNY"));
            var c = fx.Row("SELECT * FROM checklist WHERE hand_code = 128");
            Assert.Equal("N", c["gps"]);
            Assert.Equal("Y", c["ecm"]);
            Assert.Equal(2, c["vers"]);
            Assert.Equal("U128", c["unit_num"]);
        }

        [Fact]
        public void N_ErrorLog()
        {
            // After the two speed bytes come the error code 7 and then its 16-bit value 300.
            fx.Run(129, 1, 'N', new Pkt().Date(D(14, 0, 0)).Pos(45.0, -73.0).Bytes(10, 50, 7).U16(300));
            var e = fx.Row("SELECT * FROM errorlog WHERE hand_code = 129");
            Assert.Equal(7, e["err_code"]);
            Assert.Equal(300, e["err_value"]);
            Assert.Equal(45.0, N(e["latitude"]));
        }

        static byte[] DriverLogin(DateTime d)
        {
            // The six key bytes are stored as uppercase hex, 0A1B2C3D4E5F.
            return new Pkt().Date(d).Pos(45.0, -73.0).Bytes(10, 50).Bytes(0x0A, 0x1B, 0x2C, 0x3D, 0x4E, 0x5F);
        }

        [Fact]
        public void O_DriverLogin()
        {
            fx.Run(130, 1, 'O', DriverLogin(D(6, 0, 0)));
            var d = fx.Row("SELECT * FROM DriverId WHERE hand_code = 130");
            Assert.Equal("0A1B2C3D4E5F", d["ibutton_code"]);
            Assert.Equal("E-7", d["employee_num"]);
            Assert.Equal(D(6, 0, 0), d["indate"]);
        }

        [Fact]
        public void o_DriverLogout()
        {
            fx.Run(135, 1, 'O', DriverLogin(D(6, 0, 0)));
            // The logout uses a hand code of its own and fills outdate on the row that its login
            // opened.
            fx.Run(135, 1, 'o', new Pkt().Date(D(14, 0, 0)));
            Assert.Equal(D(14, 0, 0), fx.Row("SELECT * FROM DriverId WHERE hand_code = 135")["outdate"]);
        }

        [Fact]
        public void UnknownCommandWritesNothing()
        {
            // An unknown letter is logged with its hand code and letter, and not even a handheld
            // row is written.
            fx.Run(132, 1, 'Z', new Pkt().Zeros(10));
            Assert.Contains("HC 132 Error, Unknown Command Z", fx.Log);
            Assert.Empty(fx.Rows("SELECT * FROM handheld WHERE hand_code = 132"));
        }
    }
}

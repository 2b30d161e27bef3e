/*
 * Turns CS440 controller readings for one handheld into rows for the shared spreader table. It
 * keeps the last two readings so that a jump in a running total can be repaired once the next
 * reading arrives. The constructor seeds that two-slot history from the database. Each CheckData
 * call then repairs and writes the held reading if it was flagged, writes the new reading if it is
 * clean, and shifts the history. WriteData maps raw fields and bit flags to the table's columns
 * and hands them to CopySpreader.UpdateSpreader.
 */
using System;

namespace NorleRio
{
    class CS440Logic : DataLogic
    {
        /// <summary>
        /// Widens the jump limits used by HasErrors. The field starts false and can only be set
        /// after construction, so the constructor's own HasErrors calls always use the tight
        /// limits.
        /// </summary>
        public bool IgnoreMaxCheck = false;

        /// <summary>
        /// Slot 0 holds the newest reading already seen and slot 1 the one before it. Every
        /// constructor branch fills both slots, so CheckData can index them directly.
        /// </summary>
        private CS440Data[] cs440Data = new CS440Data[2];
        /// <summary>
        /// Bits kept in a reading's errors field, one for each running total whose change from the
        /// previous reading failed CheckValue.
        /// </summary>
        private const int DIST_ERR = (1 << 0);
        private const int GRAN_TOT_ERR = (1 << 1);
        private const int LIQUID_TOT_ERR = (1 << 2);
        public CS440Logic(SqlStmt stmt, StmtHelper sql)
        {
            hand_code = sql.ifetch("hand_code");
            // Fetches the two newest stored readings for this handheld that are older than the
            // incoming record, newest first, skipping rows with a null logarsset.
            bool valid = stmt.DoSQLFormat("SELECT TOP 2 * FROM cs440data WHERE hand_code = {0} and rdate < {1} and logarsset is not null ORDER BY rdate DESC", hand_code, SqlHelper.timeStamp(sql.dtfetch("rdate")));
            if (valid)
            {
                cs440Data[0] = new CS440Data(new StmtHelper(null, stmt));
                // Checked against the record now in slot 0, which at this point is itself; the
                // older record below is checked against this newer one.
                HasErrors(cs440Data[0]);
                valid = stmt.dbSkip();
                if (valid)
                {
                    cs440Data[1] = new CS440Data(new StmtHelper(null, stmt));
                    HasErrors(cs440Data[1]);
                }
                else
                {
                    cs440Data[1] = cs440Data[0];           //if first record then second is first is second
                }
            }
            else
            {
                // With no stored history, the incoming record itself seeds both slots.
                cs440Data[0] = new CS440Data(sql);
                cs440Data[1] = cs440Data[0];           //if first record then second is first is second

            }
        }

        private bool IsErrorBitSet(uint bit)
        {

            // Only the held reading in slot 0 is tested, because that is the reading CheckData
            // repairs.
            return ((cs440Data[0].errors & bit) == 0) ? false : true;
        }

        /// <summary>
        /// Compares each running total of csd with the reading in slot 0 through the base
        /// CheckValue and sets one bit per failure. Limits are 5 for distance and liquid and 500
        /// for granular, or 9999 and 50000 when IgnoreMaxCheck is set. Returns true when any bit is
        /// set.
        /// </summary>
        public bool HasErrors(CS440Data csd)
        {
            csd.errors = 0;
            if (CheckValue(csd.tripsprddst, cs440Data[0].tripsprddst, IgnoreMaxCheck ? 9999 : 5))
                csd.errors |= DIST_ERR;

            if (CheckValue(csd.tripsprdqty, cs440Data[0].tripsprdqty, IgnoreMaxCheck ? 50000 : 500))
                csd.errors |= GRAN_TOT_ERR;

            if (CheckValue(csd.tripsprdvol, cs440Data[0].tripsprdvol, IgnoreMaxCheck ? 9999 : 5))
                csd.errors |= LIQUID_TOT_ERR;

            return (csd.errors != 0);
        }

        public override void CheckData(StmtHelper stmt, SqlStmt wstmt)
        {
            CS440Data csd = new CS440Data(stmt);

            // A distance of 255 drops the record entirely: nothing is written and the history is
            // left unchanged.
            if (csd.tripsprddst != 255)    //keep out bad data
            {
                // A zero event number replaces slot 0 without writing or shifting, so such a
                // record never becomes the older neighbour in slot 1.
                if (csd.evtNum != 0)               //don't copy first record. its garbage
                {
                    // The held reading was flagged when it arrived. Now that its successor exists,
                    // each flagged total is passed with the new value and with slots 0 and 1 by
                    // reference, so DataValidator can rewrite the stored values from both
                    // neighbours.
                    if (cs440Data[0].errors != 0)
                    {
                        if (IsErrorBitSet(DIST_ERR))
                        {
                            DataValidator(csd.tripsprddst, ref cs440Data[0].tripsprddst, ref cs440Data[1].tripsprddst, 5);
                        }

                        if (IsErrorBitSet(GRAN_TOT_ERR))
                        {
                            DataValidator(csd.tripsprdqty, ref cs440Data[0].tripsprdqty, ref cs440Data[1].tripsprdqty, 500);
                        }

                        if (IsErrorBitSet(LIQUID_TOT_ERR))
                        {
                            DataValidator(csd.tripsprdvol, ref cs440Data[0].tripsprdvol, ref cs440Data[1].tripsprdvol, 5);
                        }

                        // The flags are cleared before writing, so the row that is written and the
                        // history no longer carry them.
                        cs440Data[0].errors = 0;
                        WriteData(cs440Data[0], wstmt);
                    }
                    // A flagged new reading is not written now; it waits in slot 0 for the next
                    // call to repair it. A clean reading is written at once, after any repaired
                    // predecessor.
                    if (!HasErrors(csd))
                    {
                        WriteData(csd, wstmt);
                    }
                    // Shifts the history: the held reading becomes the older neighbour, and the
                    // new reading takes slot 0 below.
                    cs440Data[1] = cs440Data[0];
                }
                cs440Data[0] = csd;
            }
        }
        public void WriteData(CS440Data csd, SqlStmt wstmt)
        {
            // One column set serves two statements in turn: the optional handheld temperature
            // update and the spreader row.
            SqlHelper dstmt = new SqlHelper(SqlHelper.dbType.SqlServer);
            int material = 0;

            double atemp = csd.temp_air;
            double rtemp = csd.temp_road;
            // When both temperature fields are zero, the high bytes of mode and status are read as
            // signed bytes. They are used only if both are non-zero and not both -1. A negative
            // byte becomes 128 plus its value, so 0xF6 (-10) gives 118, while 0x19 gives 25.
            if (atemp == 0 && rtemp == 0)
            {
                unchecked
                {
                    sbyte atemp1;
                    sbyte rtemp1;
                    atemp1 = (sbyte)((csd.mode >> 8) & 0xff);
                    rtemp1 = (sbyte)((csd.status >> 8) & 0xff);
                    if (atemp1 != 0 && rtemp1 != 0 && ((atemp1 != -1) || rtemp1 != -1))
                    {
                        if (atemp1 < 0)
                            atemp = 128 + atemp1;
                        else
                            atemp = atemp1;
                        if (rtemp1 < 0)
                            rtemp = 128 + rtemp1;
                        else
                            rtemp = rtemp1;
                        // The recovered temperatures and the reading time are also stored on the
                        // handheld row.
                        dstmt.Add("temp_air", atemp);
                        dstmt.Add("temp_road", rtemp);
                        dstmt.Add("temp_date", csd.rdate);
                        wstmt.DoSQL(dstmt.BuildUpdate("UPDATE handheld", String.Format("WHERE hand_code = {0}", csd.hand_code)));
                    }
                }
            }
            // Clear drops the temperature update's columns so they do not carry over into the
            // spreader row.
            dstmt.Clear();
            dstmt.Add("rdate", csd.rdate);
            dstmt.Add("distance", csd.tripsprddst);
            dstmt.Add("speed", csd.speed);
            // Bit 5 of mode chooses liquid; for readings with extended data, liqset being above
            // zero decides instead.
            bool isLiquid = ((csd.mode & (1 << 5)) != 0) ? true : false; // bit 5 set = starting liquid
            if (csd.extData) isLiquid = csd.liqset > 0;

            // Status bit 2 set zeroes all three start flags. Otherwise dry and liquid exclude each
            // other, and prewet is on only for dry spreading with a positive actwetset.
            if ((csd.status & (1 << 2)) != 0)                            //down do calc
            {
                dstmt.Add("start_spread_dry", 0);
                dstmt.Add("start_spread_liq", 0);
                dstmt.Add("start_prewet", 0);
            }
            else
            {
                dstmt.Add("start_spread_dry", (isLiquid ? false : true));
                dstmt.Add("start_spread_liq", (isLiquid ? true : false));
                if (isLiquid)
                    dstmt.Add("start_prewet", false);
                else
                    dstmt.Add("start_prewet", (csd.actwetset > 0) ? true : false);
            }

            dstmt.Add("start_plow", 0); //unknown
            dstmt.Add("start_other", 0); //unknown
            dstmt.Add("angle_dry", 0); //unchanged
            dstmt.Add("angle_liq", 0); //unchanged
            dstmt.Add("dose_dry", csd.actarsset);
            // Status bit 0 sets the maximum dry dose flag.
            dstmt.Add("dose_max_dry", ((csd.status & (1 << 0)) != 0) ? true : false);
            dstmt.Add("amount_dry", csd.tripsprdqty);
            // Without extended data, actwetset and tripsprdvol feed the liquid columns when
            // spreading liquid and the prewet columns when spreading dry.
            if (isLiquid)
            {
                if (csd.extData)
                {
                    dstmt.Add("dose_liq", csd.liqset);
                    dstmt.Add("amount_liq", csd.trptotalliq);
                }
                else
                {
                    dstmt.Add("dose_liq", csd.actwetset);
                    dstmt.Add("amount_liq", csd.tripsprdvol);
                }

                dstmt.Add("dose_prewet", 0);
                dstmt.Add("amount_prewet", 0);
            }
            else
            {
                // The amount_liq added here is followed by a second amount_liq of 0 below; the
                // helper keeps a column's first value, so this one is stored.
                if (csd.extData && csd.trptotalliq > 0)
                    dstmt.Add("amount_liq", csd.trptotalliq);

                dstmt.Add("dose_prewet", csd.actwetset);
                dstmt.Add("dose_liq", 0);
                dstmt.Add("amount_prewet", csd.tripsprdvol);
                dstmt.Add("amount_liq", 0);
            }
            dstmt.Add("width_dry", csd.actspnset);
            dstmt.Add("width_liq", 0);

            dstmt.Add("alarm_status", csd.logerror);

            // The low two bits of curmaterials pick the dry material code and which per-material
            // amount gets the granular total: 0 gives code 0 into mat1, 1 gives 5 into mat2, 2
            // gives 2 into mat1, and 3 gives 6 into mat2. Bits 2 and 3 become material_liq, so
            // curmaterials 14 (binary 1110) gives dry code 2 and liquid 3.
            switch (csd.curmaterials & 3)
            {
                case 1:
                    material = 5;
                    dstmt.Add("amount_dry_mat2", csd.tripsprdqty);
                    break;
                case 2:
                    material = 2;  //mat1 = liquid dla
                    dstmt.Add("amount_dry_mat1", csd.tripsprdqty);
                    break;
                case 3:
                    material = 6;  //mat2 = mix
                    dstmt.Add("amount_dry_mat2", csd.tripsprdqty);
                    break;
                default:
                    dstmt.Add("amount_dry_mat1", csd.tripsprdqty);
                    break;
            }
            dstmt.Add("material_dry", material);
            dstmt.Add("material_liq", ((csd.curmaterials >> 2) & 3)); //two bits

            dstmt.Add("latitude", csd.latitude);
            dstmt.Add("longitude", csd.longitude);
            dstmt.Add("degrees", csd.degrees);
            dstmt.Add("alarm_status", 0);       //no error status for now

            dstmt.Add("temp_air", atemp);
            dstmt.Add("temp_road", rtemp);
            dstmt.Add("friction", -1); //unknown
            dstmt.Add("humidity", -1);
            dstmt.Add("residual_salt", -1);
            dstmt.Add("gps_status", 0);    //no error status for now
            dstmt.Add("real_amount_dry", 0);
            dstmt.Add("real_amount_wet", 0);
            dstmt.AddNow("idate");

            dstmt.Add("obrazo_plow", csd.obrazo_plow);
            dstmt.Add("obrazo_wing", csd.obrazo_wing);
            dstmt.Add("obrazo_tow", csd.obrazo_tow);
            dstmt.Add("hand_code", csd.hand_code);
            dstmt.Add("unit_num", csd.unit_num);
            dstmt.Add("spreader_type", 2);
            // The filled column set is wrapped in a StmtHelper and passed with the handheld code
            // and reading time. spreader_type 2 sets these rows apart from ForceLogic's 7 and
            // CirusLogic's 11.
            CopySpreader.UpdateSpreader(new StmtHelper(dstmt, null), wstmt, csd.hand_code, csd.rdate);
        }
    }
}

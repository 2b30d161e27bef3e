/*
 * Converts readings from two more controller kinds, Force and Cirus, into rows for the shared
 * spreader table; each class keeps the last two readings of one handheld. The constructor seeds
 * that history from the database. HasErrors flags running totals whose change from the previous
 * reading fails CheckValue. CheckData holds a flagged reading until its successor arrives, lets
 * the base DataValidator repair it from both neighbours and then writes it. Totals are not
 * compared across a change of material, and no repair happens when either history slot marks such
 * a change.
 */
using System;
using System.Xml.Xsl;
using System.Data.OleDb;
using System.Data.Common;
using System.Xml.XPath;

namespace NorleRio
{
    class ForceLogic : DataLogic
    {
        /// <summary>
        /// Slot 0 is the newest reading seen and slot 1 the one before; the constructor fills both
        /// in every branch.
        /// </summary>
        private ForceData[] forceData = new ForceData[2];
        /// <summary>
        /// Bits of a reading's errors field, one for each running total that failed CheckValue.
        /// </summary>
        private const int DIST_ERR = (1 << 0);
        private const int GRAN_TOT_ERR = (1 << 1);
        private const int PREWET_TOT_ERR = (1 << 2);
        private const int LIQUID_TOT_ERR = (1 << 3);
        public ForceLogic(SqlStmt stmt, StmtHelper sql)
        {
            hand_code = sql.ifetch("hand_code");
            // Fetches the newest two stored readings for this handheld that are older than the
            // incoming record. Only rows with a non-empty spread_stat are returned, matching the
            // filter CheckData applies to new records.
            bool valid = stmt.DoSQLFormat("SELECT TOP 2 * FROM forcedata WHERE hand_code = {0} and rdate < {1} and LEN(spread_stat) > 0 ORDER BY rdate DESC", hand_code, SqlHelper.timeStamp(sql.dtfetch("rdate")));
            if (valid)
            {
                forceData[0] = new ForceData(new StmtHelper(null, stmt));
                HasErrors(forceData[0]);
                valid = stmt.dbSkip();
                if (valid)
                {
                    forceData[1] = new ForceData(new StmtHelper(null, stmt));
                    HasErrors(forceData[1]);
                }
                else
                {
                    forceData[1] = forceData[0];           //if first record then second is first is second
                }
            }
            else
            {
                // With no history, the incoming record seeds both slots.
                forceData[0] = new ForceData(sql);
                forceData[1] = forceData[0];           //if first record then second is first is second
            }
        }

        private bool IsErrorBitSet(uint bit)
        {

            return ((forceData[0].errors & bit) == 0) ? false : true;
        }

        /// <summary>
        /// A new granular or prewet material name sets matChange and skips the checks. The checks
        /// are also skipped when the previous reading was itself a material change, so totals are
        /// compared only between two readings of the same material when the earlier one was not a
        /// change. Every limit is 5.
        /// </summary>
        public bool HasErrors(ForceData fd)
        {
            fd.errors = 0;
            if (fd.gran_name != forceData[0].gran_name || fd.prewet_name != forceData[0].prewet_name)
            {
                fd.matChange = true;
            }
            else
            {
                if (!forceData[0].matChange)
                {
                    if (CheckValue(fd.dist_tot, forceData[0].dist_tot, 5))
                        fd.errors |= DIST_ERR;

                    if (CheckValue(fd.gran_tot, forceData[0].gran_tot, 5))
                        fd.errors |= GRAN_TOT_ERR;

                    if (CheckValue(fd.prewet_tot, forceData[0].prewet_tot, 5))
                        fd.errors |= PREWET_TOT_ERR;

                    if (CheckValue(fd.liquid_tot, forceData[0].liquid_tot, 5))
                        fd.errors |= LIQUID_TOT_ERR;
                }
            }

            return (fd.errors != 0);
        }

        public override void CheckData(StmtHelper stmt, SqlStmt wstmt)
        {
            ForceData fd = new ForceData(stmt);

            // Records with an empty spread_stat are dropped without touching the history.
            if (fd.spread_stat != String.Empty)         //skip other data
            {
                // Repairs the held reading only when neither slot marks a material change and the
                // new reading keeps the same material names, so its totals follow on from both
                // neighbours. Each flagged total is passed with slots 0 and 1 by reference so
                // DataValidator can rewrite them.
                if (forceData[0].errors != 0 && !forceData[0].matChange && !forceData[1].matChange
                    && fd.gran_name == forceData[0].gran_name && fd.prewet_name == forceData[0].prewet_name)
                {
                    if (IsErrorBitSet(DIST_ERR))
                    {
                        DataValidator(fd.dist_tot, ref forceData[0].dist_tot, ref forceData[1].dist_tot, 5);
                    }

                    if (IsErrorBitSet(GRAN_TOT_ERR))
                    {
                        DataValidator(fd.gran_tot, ref forceData[0].gran_tot, ref forceData[1].gran_tot, 5);
                    }

                    if (IsErrorBitSet(PREWET_TOT_ERR))
                    {
                        DataValidator(fd.prewet_tot, ref forceData[0].prewet_tot, ref forceData[1].prewet_tot, 5);
                    }

                    if (IsErrorBitSet(LIQUID_TOT_ERR))
                    {
                        DataValidator(fd.liquid_tot, ref forceData[0].liquid_tot, ref forceData[1].liquid_tot, 5);
                    }

                    // Flags are cleared before the held reading is written.
                    forceData[0].errors = 0;
                    WriteData(forceData[0], wstmt);
                }
                // A flagged reading waits in slot 0 for the next call, while a clean one is
                // written now. A flagged held reading that fails the repair condition above is
                // shifted out without being written.
                if (!HasErrors(fd))
                {
                    WriteData(fd, wstmt);
                }
                // Shifts the history for the next call.
                forceData[1] = forceData[0];
                forceData[0] = fd;
            }
        }
        public void WriteData(ForceData fd, SqlStmt wstmt)
        {
            SqlHelper dstmt = new SqlHelper(SqlHelper.dbType.SqlServer);
            dstmt.Clear();
            // A spinner flag is on when its aux_inp bit is clear: bit 0 for right, bit 1 for left.
            // So aux_inp 2 gives right on and left off.
            dstmt.Add("right_spinner", ((fd.aux_inp & 1) == 0));
            dstmt.Add("left_spinner", ((fd.aux_inp & 2) == 0));
            dstmt.Add("spreader", fd.cont_id);
            dstmt.Add("rdate", fd.rdate);
            dstmt.Add("trip_distance", fd.dist_tot);
            dstmt.Add("speed", fd.speed);
            dstmt.Add("temp_air", fd.temp_air);
            dstmt.Add("temp_road", fd.temp_road);
            // A spread_stat of S or B means spreading. Each start flag also needs a positive rate
            // for its material, and only B sets the maximum dose flag.
            bool isSpreading = (fd.spread_stat == "S" || fd.spread_stat == "B") ? true : false;
            bool hasGranRate = fd.gran_rate > 0 ? true : false;
            bool hasLiqRate = fd.liquid_rate > 0 ? true : false;
            bool hasPrewetRate = fd.prewet_rate > 0 ? true : false;
            dstmt.Add("start_spread_dry", (isSpreading && hasGranRate));
            dstmt.Add("start_spread_liq", (isSpreading && hasLiqRate));
            dstmt.Add("start_prewet", (isSpreading && hasPrewetRate));
            dstmt.Add("start_plow", 0);
            dstmt.Add("start_other", 0);
            dstmt.Add("angle_dry", 0);
            dstmt.Add("angle_liq", 0);
            dstmt.Add("dose_dry", fd.gran_rate);
            dstmt.Add("dose_prewet", fd.prewet_rate);
            dstmt.Add("dose_liq", fd.liquid_rate);
            dstmt.Add("dose_max_dry", fd.spread_stat == "B" ? true : false);
            dstmt.Add("amount_dry", fd.gran_tot);
            dstmt.Add("amount_liq", fd.liquid_tot);
            dstmt.Add("amount_prewet", fd.prewet_tot);
            dstmt.Add("width_dry", fd.spinner_set);
            // width_liq carries the material-change marker as 1 or 0.
            dstmt.Add("width_liq", fd.matChange ? 1 : 0);
            dstmt.Add("alarm_status", fd.err_stat);

            int material = 1;
            dstmt.Add("distance", fd.dist_tot);
            dstmt.Add("distance_liq", fd.dist_tot);
            double v1 = 0;
            double v2 = 0;

            // The material comes from the granular name, ignoring case: a name containing SAND
            // gives code 5 and fills mat2. A name containing DLA gives 2, and any other name keeps
            // 1; both of these fill mat1. The chosen material's distance is dist_tot only while
            // spreading granular at a positive rate; the other distance stays 0.
            if (fd.gran_name.ToUpper().Contains("SAND"))
            {
                material = 5;
                dstmt.Add("amount_dry_mat2", fd.gran_tot);
                if (isSpreading && hasGranRate) v2 = fd.dist_tot;
            }
            else
            {
                if (fd.gran_name.ToUpper().Contains("DLA"))
                {
                    material = 2;
                }
                dstmt.Add("amount_dry_mat1", fd.gran_tot);
                if (isSpreading && hasGranRate) v1 = fd.dist_tot;
            }
            dstmt.Add("distance_mat1", v1);
            dstmt.Add("distance_mat2", v2);
            dstmt.Add("material_dry", material);
            dstmt.Add("material_liq", 0);

            dstmt.Add("latitude", fd.latitude);
            dstmt.Add("longitude", fd.longitude);
            dstmt.Add("degrees", fd.degrees);
            dstmt.Add("friction", -1);          //unknown for Force
            dstmt.Add("humidity", -1);
            dstmt.Add("residual_salt", -1);
            dstmt.Add("gps_status", 0);    //no error status for now
            dstmt.Add("real_amount_dry", 0);
            dstmt.Add("real_amount_wet", 0);

            dstmt.Add("obrazo_plow", fd.obrazo_plow);
            dstmt.Add("obrazo_wing", fd.obrazo_wing);
            dstmt.Add("obrazo_tow", fd.obrazo_tow);
            dstmt.Add("hand_code", fd.hand_code);
            dstmt.Add("unit_num", fd.unit_num);
            // spreader_type 7 sets these rows apart from CS440's 2 and Cirus's 11.
            dstmt.Add("spreader_type", 7);
            CopySpreader.UpdateSpreader(new StmtHelper(dstmt, null), wstmt, fd.hand_code, fd.rdate);
        }

    }

    class CirusLogic : DataLogic
    {
        /// <summary>
        /// Same two-slot history as ForceLogic: slot 0 newest, slot 1 older, both filled by the
        /// constructor.
        /// </summary>
        private CirusData[] cirusData = new CirusData[2];
        private const int DIST_ERR = (1 << 0);
        private const int GRAN_TOT_ERR = (1 << 1);
        private const int PREWET_TOT_ERR = (1 << 2);
        private const int LIQUID_TOT_ERR = (1 << 3);
        public CirusLogic(SqlStmt stmt, StmtHelper sql)
        {
            hand_code = sql.ifetch("hand_code");
            // This query has no row filter besides handheld and time, and CheckData likewise keeps
            // every record.
            bool valid = stmt.DoSQLFormat("SELECT TOP 2 * FROM cirusdata WHERE hand_code = {0} and rdate < {1} ORDER BY rdate DESC", hand_code, SqlHelper.timeStamp(sql.dtfetch("rdate")));
            if (valid)
            {
                cirusData[0] = new CirusData(new StmtHelper(null,stmt));
                HasErrors(cirusData[0]);
                valid = stmt.dbSkip();
                if (valid)
                {
                    cirusData[1] = new CirusData(new StmtHelper(null,stmt));
                    HasErrors(cirusData[1]);
                }
                else
                {
                    cirusData[1] = cirusData[0];           //if first record then second is first is second
                }
            }
            else
            {
                cirusData[0] = new CirusData(sql);
                cirusData[1] = cirusData[0];

            }
        }

        private bool IsErrorBitSet(uint bit)
        {

            return ((cirusData[0].errors & bit) == 0) ? false : true;
        }

        /// <summary>
        /// A material change is any difference in granular, prewet or wet type. The three distances
        /// share DIST_ERR, so a jump in any one of them sets the same bit. Each limit is 5.
        /// </summary>
        public bool HasErrors(CirusData sd)
        {
            sd.errors = 0;
            if (sd.gran_type != cirusData[0].gran_type || sd.prewet_type != cirusData[0].prewet_type || sd.wet_type != cirusData[0].wet_type)
            {
                sd.matChange = true;
            }
            else
            {
                if (!cirusData[0].matChange)
                {
                    if (CheckValue(sd.veh_dist, cirusData[0].veh_dist, 5))
                        sd.errors |= DIST_ERR;

                    if (CheckValue(sd.prewet_dist, cirusData[0].prewet_dist, 5))
                        sd.errors |= DIST_ERR;

                    if (CheckValue(sd.wet_dist, cirusData[0].wet_dist, 5))
                        sd.errors |= DIST_ERR;

                    if (CheckValue(sd.gran_trip, cirusData[0].gran_trip, 5))
                        sd.errors |= GRAN_TOT_ERR;

                    if (CheckValue(sd.prewet_trip, cirusData[0].prewet_trip, 5))
                        sd.errors |= PREWET_TOT_ERR;

                    if (CheckValue(sd.wet_trip, cirusData[0].wet_trip, 5))
                        sd.errors |= LIQUID_TOT_ERR;
                }
            }
            return (sd.errors != 0);
        }

        public override void CheckData(StmtHelper stmt, SqlStmt wstmt)
        {
            CirusData fd = new CirusData(stmt);

            // Every incoming record takes part. Repair needs the same conditions as in ForceLogic,
            // with all three material types unchanged.
            if (cirusData[0].errors != 0 && !cirusData[0].matChange && !cirusData[1].matChange
                && fd.gran_type == cirusData[0].gran_type && fd.prewet_type == cirusData[0].prewet_type
                && fd.wet_type == cirusData[0].wet_type)
            {
                // Because the distances share one bit, all three are revalidated when any one of
                // them was flagged.
                if (IsErrorBitSet(DIST_ERR))
                {
                    DataValidator(fd.veh_dist, ref cirusData[0].veh_dist, ref cirusData[1].veh_dist, 5);
                    DataValidator(fd.prewet_dist, ref cirusData[0].prewet_dist, ref cirusData[1].prewet_dist, 5);
                    DataValidator(fd.wet_dist, ref cirusData[0].wet_dist, ref cirusData[1].wet_dist, 5);
                }

                if (IsErrorBitSet(GRAN_TOT_ERR))
                {
                    DataValidator(fd.gran_trip, ref cirusData[0].gran_trip, ref cirusData[1].gran_trip, 5);
                }

                if (IsErrorBitSet(PREWET_TOT_ERR))
                {
                    DataValidator(fd.prewet_trip, ref cirusData[0].prewet_trip, ref cirusData[1].prewet_trip, 5);
                }

                if (IsErrorBitSet(LIQUID_TOT_ERR))
                {
                    DataValidator(fd.wet_trip, ref cirusData[0].wet_trip, ref cirusData[1].wet_trip, 5);
                }

                cirusData[0].errors = 0;
                WriteData(cirusData[0], wstmt);
            }
            if (!HasErrors(fd))
            {
                WriteData(fd, wstmt);
            }
            // The history shifts on every call.
            cirusData[1] = cirusData[0];
            cirusData[0] = fd;
        }
        public void WriteData(CirusData fd, SqlStmt wstmt)
        {
            SqlHelper dstmt = new SqlHelper(SqlHelper.dbType.SqlServer);
            dstmt.Clear();
            dstmt.Add("spreader", String.Empty);
            dstmt.Add("rdate", fd.rdate);
            dstmt.Add("trip_distance", fd.veh_dist);
            dstmt.Add("speed", fd.speed);
            dstmt.Add("temp_air", fd.temp_air);
            dstmt.Add("temp_road", fd.temp_road);
            // Each start flag needs both its on flag and a positive rate; dla_on together with
            // wet_rate counts as liquid spreading.
            bool hasGran = fd.gran_on && fd.gran_rate > 0;
            bool hasDLA = fd.dla_on && fd.wet_rate > 0;
            bool hasPrewet = fd.prewet_on && fd.prewet_rate > 0;
            dstmt.Add("start_spread_dry", (hasGran));
            dstmt.Add("start_spread_liq", (hasDLA));
            dstmt.Add("start_prewet", (hasPrewet));
            dstmt.Add("start_plow", 0);
            dstmt.Add("start_other", 0);
            dstmt.Add("angle_dry", 0);
            dstmt.Add("angle_liq", 0);
            dstmt.Add("dose_dry", fd.gran_rate);
            dstmt.Add("dose_prewet", fd.prewet_rate);
            dstmt.Add("dose_liq", fd.wet_rate);
            dstmt.Add("dose_max_dry", fd.blast_on);
            dstmt.Add("amount_dry", fd.gran_trip);
            dstmt.Add("amount_liq", fd.wet_trip);
            dstmt.Add("amount_prewet", fd.prewet_trip);
            dstmt.Add("width_dry", fd.spin_rate);
            dstmt.Add("width_liq", fd.matChange ? 1 : 0);
            // A non-empty err_mess becomes alarm 1, and an empty one becomes 0.
            dstmt.Add("alarm_status", fd.err_mess.Length == 0 ? 0 : 1);

            // The material is always 1: the granular total goes to mat1, its distance is dry_dist
            // only while granular spreading is on, and the mat2 distance stays 0.
            int material = 1;
            dstmt.Add("distance", fd.dry_dist);
            dstmt.Add("distance_liq", fd.wet_dist);
            double v1 = 0;
            double v2 = 0;

            dstmt.Add("amount_dry_mat1", fd.gran_trip);
            if (hasGran) v1 = fd.dry_dist;

            dstmt.Add("distance_mat1", v1);
            dstmt.Add("distance_mat2", v2);
            dstmt.Add("material_dry", material);
            dstmt.Add("material_liq", 0);

            dstmt.Add("latitude", fd.latitude);
            dstmt.Add("longitude", fd.longitude);
            dstmt.Add("degrees", fd.degrees);
            dstmt.Add("friction", -1);
            dstmt.Add("humidity", -1);
            dstmt.Add("residual_salt", -1);
            dstmt.Add("gps_status", 0);    //no error status for now
            dstmt.Add("real_amount_dry", 0);
            dstmt.Add("real_amount_wet", 0);

            dstmt.Add("obrazo_plow", fd.obrazo_plow);
            dstmt.Add("obrazo_wing", fd.obrazo_wing);
            dstmt.Add("obrazo_tow", fd.obrazo_tow);
            dstmt.Add("hand_code", fd.hand_code);
            dstmt.Add("unit_num", fd.unit_num);
            // spreader_type 11 marks rows from this controller kind.
            dstmt.Add("spreader_type", 11);
            CopySpreader.UpdateSpreader(new StmtHelper(dstmt, null), wstmt, fd.hand_code, fd.rdate);
        }

    }
}

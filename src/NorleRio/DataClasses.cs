/*
 * Defines row snapshots for several spreader data feeds, each filled column by column from a
 * StmtHelper row, plus a delta-checking base class and one logic class that turns successive
 * DorveTix rows into spreader records. DorveTixLogic keeps a two-slot history of the same
 * hand_code, with the newest row in slot 0 and the one before it in slot 1, seeded in its
 * constructor from up to eight earlier djohndata rows. Each CheckData call flags counters in the
 * incoming row that went backwards or jumped. It then repairs and writes a row flagged on the
 * previous call, writes the new row if it is clean and shifts the history. WriteData works out
 * which of four dry and four liquid positions is active, keeps that state in the handheld table
 * and passes the assembled columns to CopySpreader.UpdateSpreader.
 */
using System;

#region TableClasses


namespace NorleRio
{
    #region TableClasses



    /// <summary>
    /// Holds one spreader record as settable properties whose names match many of the column keys
    /// WriteData adds below, such as dose_dry, amount_liq and material_dry.
    /// </summary>
    class SpreaderData
    {
        /// <summary>
        /// spreader_type of each brand. 2, 4, 7 and 11 are written as literals by CS440Logic,
        /// DorveTixLogic, ForceLogic and CirusLogic; the Epoke packet writes none, so it is Stanley.
        /// </summary>
        public enum Treatment { Stanley = 0, CS230 = 1, Boss = 3, Schmidt = 5, TSoft = 6, ACE = 8, StreetTeam = 9, Parker = 10, OBRAZO = 12, StreetTrax = 13 }

        public DateTime rdate { get; set; }
        public int hand_code { get; set; }
        public string unit_num { get; set; }
        public double trip_distance { get; set; }
        public double distance { get; set; }
        public double distance_liq { get; set; }
        public double distance_mat1 { get; set; }
        public double distance_mat2 { get; set; }
        public double trip_distance_diff { get; set; }
        public double spread_distance_diff { get; set; }
        public double spread_distance_diff_liq { get; set; }
        public double spread_distance_diff_mat1 { get; set; }
        public double spread_distance_diff_mat2 { get; set; }
        public bool start_spread_dry { get; set; }
        public bool start_spread_liq { get; set; }
        public bool start_prewet { get; set; }
        public double dose_dry { get; set; }
        public double dose_liq { get; set; }
        public double dose_prewet { get; set; }
        public bool dose_max_dry { get; set; }
        public double amount_dry_diff { get; set; }
        public double amount_dry_diff_mat1 { get; set; }
        public double amount_dry_diff_mat2 { get; set; }
        public double amount_blast_dry_diff { get; set; }
        public double amount_blast_liq_diff { get; set; }
        public double amount_liq_diff { get; set; }
        public double amount_prewet_diff { get; set; }
        public double amount_dry { get; set; }
        public double amount_dry_mat1 { get; set; }
        public double amount_dry_mat2 { get; set; }
        public double amount_liq { get; set; }
        public double amount_prewet { get; set; }
        public double amount_blast_dry { get; set; }
        public double amount_blast_liq { get; set; }
        public double width_dry { get; set; }
        public double width_liq { get; set; }
        public int material_dry { get; set; }
        public int material_liq { get; set; }
        public int alarm_status { get; set; }
        public int spreader_type { get; set; }
        public double dry_rate { get; set; }
        public double wet_rate { get; set; }
        public int rate_mode { get; set; }
        public bool left_spinner { get; set; }
        public bool right_spinner { get; set; }
    }

    /// <summary>
    /// One row of ForceData columns; the constructor only runs Fill, so Fill can also be called
    /// again to load another row into the same object.
    /// </summary>
    class ForceData
    {
        public DateTime rdate;
        public int hand_code;
        public string unit_num;
        public double latitude;
        public double longitude;
        public int degrees;
        public double speed;
        public double temp_air;
        public double temp_road;
        public bool obrazo_plow;
        public bool obrazo_wing;
        public bool obrazo_tow;
        public string spread_stat;
        public int aux_inp;
        public string cont_id;
        public double dist_tot;
        public double gran_rate;
        public double prewet_rate;
        public double liquid_rate;
        public double gran_tot;
        public double liquid_tot;
        public double prewet_tot;
        public double spinner_set;
        public int err_stat;
        public string gran_name;
        public string prewet_name;
        public uint errors;
        public bool matChange;

        public ForceData(StmtHelper sql)
        {
            Fill(sql);
        }

        /// <summary>
        /// Copies each column of the current row into the field of the same name, except
        /// spinner_set, which reads the spin_set column.
        /// </summary>
        public void Fill(StmtHelper sql)
        {
            rdate = sql.dtfetch("rdate");
            hand_code = sql.ifetch("hand_code");
            unit_num = sql.fetch("unit_num");
            latitude = sql.dfetch("latitude");
            longitude = sql.dfetch("longitude");
            degrees = sql.ifetch("degrees");
            // speed comes through ifetch, so it holds a whole number even though the field is a
            // double.
            speed = sql.ifetch("speed");
            temp_air = sql.dfetch("temp_air");
            temp_road = sql.dfetch("temp_road");
            obrazo_plow = sql.tfetch("obrazo_plow");
            obrazo_wing = sql.tfetch("obrazo_wing");
            obrazo_tow = sql.tfetch("obrazo_tow");
            spread_stat = sql.fetch("spread_stat");
            aux_inp = sql.ifetch("aux_inp");
            cont_id = sql.fetch("cont_id");
            dist_tot = sql.dfetch("dist_tot");
            // A zero total distance is stored as 0.1, so dist_tot is never exactly zero after
            // Fill; any other value, negative included, passes through unchanged.
            if (dist_tot == 0.0) dist_tot = .1;
            gran_rate = sql.dfetch("gran_rate");
            prewet_rate = sql.dfetch("prewet_rate");
            liquid_rate = sql.dfetch("liquid_rate");
            gran_tot = sql.dfetch("gran_tot");
            liquid_tot = sql.dfetch("liquid_tot");
            prewet_tot = sql.dfetch("prewet_tot");
            spinner_set = sql.dfetch("spin_set");
            err_stat = sql.ifetch("err_stat");
            gran_name = sql.fetch("gran_name");
            prewet_name = sql.fetch("prewet_name");
            // errors and matChange are not columns; Fill resets both for every row loaded.
            errors = 0x00;
            matChange = false;
        }
    }

    /// <summary>
    /// One row of CirusData columns, loaded the same way as ForceData through the constructor or a
    /// repeat call to Fill.
    /// </summary>
    class CirusData
    {
        public DateTime rdate;
        public int hand_code;
        public string unit_num;
        public double latitude;
        public double longitude;
        public int degrees;
        public double speed;
        public double temp_air;
        public double temp_road;
        public bool obrazo_plow;
        public bool obrazo_wing;
        public bool obrazo_tow;
        public bool auto_speed;
        public bool gran_on;
        public bool prewet_on;
        public bool dla_on;
        public bool blast_on;
        public double gran_rate;
        public double spin_rate;
        public double prewet_rate;
        public double wet_rate;
        public int gran_type;
        public int prewet_type;
        public int wet_type;
        public double gran_trip;
        public double prewet_trip;
        public double wet_trip;
        public int granType;
        public int prewetType;
        public int wetType;
        public double veh_dist;
        public double dry_dist;
        public double lane_dist;
        public double prewet_dist;
        public double wet_dist;
        public string mode;
        public string err_mess;
        public uint errors;
        public bool matChange;

        public CirusData(StmtHelper sql) { Fill(sql); }

        /// <summary>
        /// Column names follow the field names except spin_rate, which reads the spinner_rate
        /// column.
        /// </summary>
        public void Fill(StmtHelper sql)
        {
            rdate = sql.dtfetch("rdate");
            hand_code = sql.ifetch("hand_code");
            unit_num = sql.fetch("unit_num");
            latitude = sql.dfetch("latitude");
            longitude = sql.dfetch("longitude");
            degrees = sql.ifetch("degrees");
            speed = sql.ifetch("speed");
            temp_air = sql.dfetch("temp_air");
            temp_road = sql.dfetch("temp_road");
            obrazo_plow = sql.tfetch("obrazo_plow");
            obrazo_wing = sql.tfetch("obrazo_wing");
            obrazo_tow = sql.tfetch("obrazo_tow");
            auto_speed = sql.tfetch("auto_speed");
            gran_on = sql.tfetch("gran_on");
            prewet_on = sql.tfetch("prewet_on");
            dla_on = sql.tfetch("dla_on");
            blast_on = sql.tfetch("blast_on");
            gran_rate = sql.dfetch("gran_rate");
            prewet_rate = sql.dfetch("prewet_rate");
            wet_rate = sql.dfetch("wet_rate");
            spin_rate = sql.dfetch("spinner_rate");
            gran_type = sql.ifetch("gran_type");
            prewet_type = sql.ifetch("prewet_type");
            wet_type = sql.ifetch("wet_type");
            gran_trip = sql.dfetch("gran_trip");
            wet_trip = sql.dfetch("wet_trip");
            prewet_trip = sql.dfetch("prewet_trip");
            veh_dist = sql.dfetch("veh_dist");
            dry_dist = sql.dfetch("dry_dist");
            lane_dist = sql.dfetch("lane_dist");
            prewet_dist = sql.dfetch("prewet_dist");
            wet_dist = sql.dfetch("wet_dist");
            err_mess = sql.fetch("err_mess");
            errors = 0x00;
            matChange = false;
        }
    } // class CirusData


    /// <summary>
    /// One row of CS440Data columns, loaded through the constructor or a repeat call to Fill.
    /// </summary>
    class CS440Data
    {
        public DateTime rdate;
        public int hand_code;
        public string unit_num;
        public double latitude;
        public double longitude;
        public int degrees;
        public double speed;
        public double temp_air;
        public double temp_road;
        public bool obrazo_plow;
        public bool obrazo_wing;
        public bool obrazo_tow;
        public int evtNum;
        public bool extData;
        public int status;
        public int mode;
        public int curmaterials;
        public double actwetset;
        public double actarsset;
        public double tripsprddst;
        public double tripsprdqty;
        public double tripsprdvol;
        public int logerror;
        public double actspnset;
        public double trptotalliq;
        public double liqset;
        public uint errors;

        public CS440Data(StmtHelper sql) { Fill(sql); }

        /// <summary>
        /// evtNum reads the evt_num column and extData reads extdata; errors is reset to 0 for each
        /// row.
        /// </summary>
        public void Fill(StmtHelper sql)
        {
            rdate = sql.dtfetch("rdate");
            hand_code = sql.ifetch("hand_code");
            unit_num = sql.fetch("unit_num");
            latitude = sql.dfetch("latitude");
            longitude = sql.dfetch("longitude");
            degrees = sql.ifetch("degrees");
            speed = sql.ifetch("speed");
            temp_air = sql.dfetch("temp_air");
            temp_road = sql.dfetch("temp_road");
            obrazo_plow = sql.tfetch("obrazo_plow");
            obrazo_wing = sql.tfetch("obrazo_wing");
            obrazo_tow = sql.tfetch("obrazo_tow");
            evtNum = sql.ifetch("evt_num");
            status = sql.ifetch("status");
            mode = sql.ifetch("mode");
            curmaterials = sql.ifetch("curmaterials");
            actwetset = sql.dfetch("actwetset");
            actarsset = sql.dfetch("actarsset");
            actspnset = sql.dfetch("actspnset");
            tripsprddst = sql.dfetch("tripsprddst");
            tripsprdvol = sql.dfetch("tripsprdvol");
            tripsprdqty = sql.dfetch("tripsprdqty");
            logerror = sql.ifetch("logerror");
            extData = sql.tfetch("extdata");
            trptotalliq = sql.dfetch("trptotalliq");
            liqset = sql.dfetch("liqset");
            errors = 0x00;
        }
    } // class CS440Data


    /// <summary>
    /// One DorveTix row, holding four-slot counter arrays with one slot per spreader position, six
    /// rate slots and an errors bit mask that DorveTixLogic sets.
    /// </summary>
    class DorveTixData
    {
        public DateTime rdate;
        public int hand_code;
        public string unit_num;
        public double latitude;
        public double longitude;
        public int degrees;
        public int speed;
        public double temp_air;
        public double temp_road;
        public bool obrazo_plow;
        public bool obrazo_wing;
        public bool obrazo_tow;
        public int mastersw;
        public double granrate;
        public double liquidrate;
        public double trip_dist;
        public double[] gran_dist;
        public double[] liquid_dist;
        public double[] gran_amt;
        public double[] liquid_amt;
        public double[] liquid_blast;
        public double[] gran_blast;
        public int vers;
        public bool gran_sw_on;
        public bool liquid_sw_on;
        public double[] rate;
        public string uofm;
        public uint errors;
        #region Public Methods



        /// <summary>
        /// Arrays are sized here, and Fill loops over their Length, so changing a size changes how
        /// many numbered columns Fill reads (gran_dist1 to gran_dist4 at size 4); rate is filled by
        /// fixed indexes 0 to 5 instead.
        /// </summary>
        public DorveTixData()
        {
            gran_dist = new double[4];
            liquid_dist = new double[4];
            gran_amt = new double[4];
            liquid_amt = new double[4];
            gran_blast = new double[4];
            liquid_blast = new double[4];
            rate = new double[6];
        }

        /// <summary>
        /// this() runs first, so the arrays exist before Fill writes into them.
        /// </summary>
        public DorveTixData(StmtHelper sql)
            : this()
        {
            Fill(sql);
        }

        /// <summary>
        /// uofm is read for every row; the constructor and CheckData in DorveTixLogic only take a
        /// row into history when it is Y or N.
        /// </summary>
        public void Fill(StmtHelper sql)
        {
            rdate = sql.dtfetch("rdate");
            hand_code = sql.ifetch("hand_code");
            unit_num = sql.fetch("unit_num");
            uofm = sql.fetch("uofm");
            latitude = sql.dfetch("latitude");
            longitude = sql.dfetch("longitude");
            degrees = sql.ifetch("degrees");
            speed = sql.ifetch("speed");
            temp_air = sql.dfetch("temp_air");
            temp_road = sql.dfetch("temp_road");
            obrazo_plow = sql.tfetch("obrazo_plow");
            obrazo_wing = sql.tfetch("obrazo_wing");
            obrazo_tow = sql.tfetch("obrazo_tow");
            mastersw = sql.ifetch("mastersw");
            granrate = sql.dfetch("granrate");
            liquidrate = sql.dfetch("liquidrate");
            trip_dist = sql.dfetch("tripdist");
            // A zero trip distance is stored as 0.1, the same rule ForceData applies to dist_tot.
            if (trip_dist == 0.0) trip_dist = .1;
            int i;
            // Column names come from a format with a one-based suffix: index 0 reads gran_dist1
            // and index 3 reads gran_dist4.
            for (i = 0; i < gran_dist.Length; ++i)
                gran_dist[i] = sql.dfetch("gran_dist{0}", i + 1);
            for (i = 0; i < liquid_dist.Length; ++i)
                liquid_dist[i] = sql.dfetch("liquid_dist{0}", i + 1);
            for (i = 0; i < gran_amt.Length; ++i)
                gran_amt[i] = sql.dfetch("gran_amt{0}", i + 1);
            for (i = 0; i < liquid_amt.Length; ++i)
                liquid_amt[i] = sql.dfetch("liquid_amt{0}", i + 1);
            for (i = 0; i < gran_blast.Length; ++i)
                gran_blast[i] = sql.dfetch("gran_blast{0}", i + 1);
            for (i = 0; i < liquid_blast.Length; ++i)
                liquid_blast[i] = sql.dfetch("liquid_blast{0}", i + 1);
            vers = sql.ifetch("vers");
            gran_sw_on = sql.tfetch("gran_sw_on");
            liquid_sw_on = sql.tfetch("liquid_sw_on");
            // Slots 4 and 5 take rate_other and rate_unknown, and slots 0 to 3 take rate_1 to
            // rate_4; WriteData scans all six to set oldvers and picks a slot by position or
            // handheld parameter.
            rate[4] = sql.dfetch("rate_other");
            rate[5] = sql.dfetch("rate_unknown");
            for (i = 0; i < 4; ++i)
                rate[i] = sql.dfetch("rate_{0}", i + 1);
            errors = 0x00;
        }

        #endregion
    } //The END of the DorveTixData Class
    #endregion TableClasses

    #region DataLogic Classes
    /// <summary>
    /// Base for per-brand logic: hand_code names the unit, CheckValue and CheckValues flag counters
    /// that fell or jumped, DataValidator pulls a suspect stored value back to the one before it,
    /// and CheckData is the per-row hook subclasses override.
    /// </summary>
    class DataLogic
    {
        public int hand_code;
        #region Public Methods

        /// <summary>
        /// Works index by index on three readings of the same counters: oldValues is the oldest,
        /// prevValues the next and newValues the latest. Only prevValues is written, in place, so
        /// the caller's stored record sees the change. prevValues and oldValues must be at least as
        /// long as newValues.
        /// </summary>
        public virtual void DataValidator(double[] newValues, ref double[] prevValues, ref double[] oldValues, double maxDelta)
        {
            for (int i = 0; i < newValues.Length; ++i)
            {
                // The rules below use only these three steps. Second-rule example with maxDelta 5:
                // old 10, prev 8, new 14 gives prevDelta -2 and deltaO 4, inside 0 to 10, so prev
                // becomes 10; with new 21 deltaO is 11 and prev stays 8.
                double prevDelta = prevValues[i] - oldValues[i];
                double deltaN = newValues[i] - prevValues[i];
                double deltaO = newValues[i] - oldValues[i];

                // Example with maxDelta 5: old 10, prev 20, new 12 gives prevDelta 10 and deltaN
                // -8, so prev becomes 10; with new 25 deltaN is 5 and prev stays 20.
                if (prevDelta >= maxDelta)
                {
                    // If the newest reading is at or above prev, the large jump from old to prev
                    // is accepted and nothing changes.
                    if (deltaN < 0.0)
                        // There is a significant delta between the two 'old' values, and the new value
                        // is less than the latest 'old' one.  Calculate a valid value between the two
                        // 'old' values, relative to the new value  For instance:
                        //
                        //	    7590:3	7590:2		7590:1		7641
                        //	--------|------------------|-------------*
                        //
                        //	7590:1 is the prevValues array and 7641 the newValues array.
                        prevValues[i] = oldValues[i];
                }
                else if (prevDelta < 0.0 && deltaO >= 0.0 && deltaO < maxDelta * 2)
                    // Normally the 'old' values should be increasing, if not
                    // but there are others within a 'reasonable' delta range, replace
                    // the odd value with the lower value, relative to the new value.
                    // So if we have:
                    //		7634:1	7590:1		7641
                    //	--------|------------------
                    // The end result will be:
                    //		7590:1	7590:1		7641
                    //	--------|------------------
                    prevValues[i] = oldValues[i];
            }
        }

        /// <summary>
        /// Applies the same two rules to one counter; both values are ref, but only prevValue is
        /// written, so a caller passing a field such as trip_dist has that field updated directly.
        /// </summary>
        public virtual void DataValidator(double newValue, ref double prevValue, ref double oldValue, double maxDelta)
        {
            // At the boundaries, prevDelta equal to maxDelta counts as a large jump, while deltaO
            // equal to twice maxDelta falls outside the second rule.
            double prevDelta = prevValue - oldValue;
            double deltaN = newValue - prevValue;
            double deltaO = newValue - oldValue;

            if (prevDelta >= maxDelta)
            {
                if (deltaN < 0.0)
                    // There is a significant delta between the two 'old' values, and the new value
                    // is less than the latest 'old' one.  Calculate a valid value between the two
                    // 'old' values, relative to the new value  For instance:
                    //
                    //	    7590:3	7590:2		7590:1		7641
                    //	--------|------------------|-------------*
                    //
                    //	7590:1 is the prevValues array and 7641 the newValues array.
                    prevValue = oldValue;
            }
            else if (prevDelta < 0.0 && deltaO >= 0.0 && deltaO < (maxDelta * 2))
                // Normally the 'old' values should be increasing, if not
                // but there are others within a 'reasonable' delta range, replace
                // the odd value with the lower value, relative to the new value.
                // So if we have:
                //		7634:1	7590:1		7641
                //	--------|------------------
                // The end result will be:
                //		7590:1	7590:1		7641
                //	--------|------------------
                prevValue = oldValue;
        }

        /// <summary>
        /// Returns true when the counter went backwards or rose by maxDelta or more, so only a rise
        /// from 0 up to just under maxDelta passes. With maxDelta 5 and prev 100: 100 and 104.9
        /// pass, while 105 and 99 fail.
        /// </summary>
        public virtual bool CheckValue(double newValue, double prevValue, double maxDelta)
        {
            bool hasErrors = false;
            // Simple deltas between the two values for comparison.
            double deltaR = newValue - prevValue;

            // If the new value is less than the old, or the delta is greater than the max
            // time delta, there are likely problems.
            if (deltaR < 0.0 || deltaR >= maxDelta)
                hasErrors = true;

            return hasErrors;
        }

        /// <summary>
        /// Applies the CheckValue test to each index and stops at the first failure, so the result
        /// says only that some position failed, not which one. An empty newValues gives false, and
        /// prevValues must be at least as long as newValues.
        /// </summary>
        public virtual bool CheckValues(double[] newValues, double[] prevValues, double maxDelta)
        {
            bool hasErrors = false;

            for (int i = 0; i < newValues.Length; ++i)
            {
                // Simple deltas between the two values for comparison.
                double deltaN = newValues[i] - prevValues[i];

                // If the new value is less than the old, or the delta is greater than the max
                // time delta, there are likely problems.
                if (deltaN < 0.0 || deltaN >= maxDelta)
                {
                    hasErrors = true;
                    break;
                }
            }

            return hasErrors;
        }

        /// <summary>
        /// Does nothing here; DorveTixLogic overrides it to validate and write each incoming row.
        /// </summary>
        public virtual void CheckData(StmtHelper stmt, SqlStmt wstmt) { }
        #endregion

    }
    #endregion
}
#endregion DataLogic Classes

#region DorveTixLogic Class
namespace NorleRio
{
    /// <summary>
    /// Keeps the last two accepted DorveTix rows of one hand_code and turns each new row into a
    /// spreader record through WriteData.
    /// </summary>
    class DorveTixLogic : DataLogic
    {
        #region Public Methods

        /// <summary>
        /// Bit flags for DorveTixData.errors, one per counter group; they combine, so gran_dist and
        /// trip_dist failing together give 1 | 16 = 17.
        /// </summary>
        private const int GRAN_DIST_ERR = 1;
        private const int LIQUID_DIST_ERR = 2;
        private const int GRAN_AMT_ERR = 4;
        private const int LIQUID_AMT_ERR = 8;
        private const int TRIP_DIST_ERR = 16;
        private const int BLAST_AMT_ERR = 32;

        /// <summary>
        /// Slot 0 holds the latest row taken into history and slot 1 the one before; both slots can
        /// refer to the same object, which makes every delta between them zero.
        /// </summary>
        readonly DorveTixData[] dorvetixData = new DorveTixData[2];

        /// <summary>
        /// Seeds the history from earlier rows of the same hand_code so the first CheckData call
        /// has a previous reading; from sql only hand_code and rdate are used unless no earlier row
        /// exists.
        /// </summary>
        public DorveTixLogic(SqlStmt stmt, StmtHelper sql)
        {
            hand_code = sql.ifetch("hand_code");

            // Check to see if we have some previous data first by checking
            // the last 8 entries for good data.
            bool more = stmt.DoSQLFormat("SELECT TOP 8 * FROM djohndata WHERE hand_code = {0} and rdate < {1} ORDER BY rdate DESC",
                hand_code, SqlHelper.timeStamp(sql.dtfetch("rdate")));

            // If so, scan the records
            if (more)
            {
                // Walks the rows newest first. Slot 0 is overwritten by every row read, even one
                // whose uofm is neither Y nor N, so if no row qualifies, slot 0 ends up holding
                // the oldest row read.
                for (; more; more = stmt.dbSkip())
                {
                    // Snarf the record
                    dorvetixData[0] = new DorveTixData(new StmtHelper(null, stmt));

                    // Check to see if it's meaningful
                    if (dorvetixData[0].uofm == "Y" || dorvetixData[0].uofm == "N")
                    {
                        // Good, check for errors
                        HasErrors(dorvetixData[0]);
                        // After the newest qualifying row, the scan continues to the next
                        // qualifying row for slot 1, and its HasErrors call compares that older
                        // row against the newer row in slot 0.
                        more = stmt.dbSkip();
                        while (more)
                        {
                            // Now the secondary value
                            dorvetixData[1] = new DorveTixData(new StmtHelper(null, stmt));
                            if (dorvetixData[1].uofm == "Y" || dorvetixData[1].uofm == "N")
                            {
                                HasErrors(dorvetixData[1]);
                                break;
                            }
                            more = stmt.dbSkip();
                        }
                        // Leaving here with more still true means two qualifying rows were found,
                        // which keeps the two slots separate below.
                        break;
                    }
                }
                // more is false when the rows ran out before a second qualifying row turned up;
                // slot 1 then shares slot 0's object.
                if (!more)
                    dorvetixData[1] = dorvetixData[0];
            }
            else
            {
                // With no earlier rows, both slots share one object built from the incoming row.
                dorvetixData[0] = new DorveTixData(sql);
                dorvetixData[1] = dorvetixData[0];
            }
        }

        /// <summary>
        /// Check the error bit in the last set of DorveTixData information.
        /// </summary>
        /// <param name="bit"></param>
        /// <returns></returns>
        bool IsErrorBitSet(uint bit) { return ((dorvetixData[0].errors & (bit)) != 0); }

        /// <summary>
        /// Returns true if any bit was set and leaves the mask in dj.errors, where CheckData and
        /// IsErrorBitSet read it. The same limit of 5.0 applies to distances and amounts alike: a
        /// gran_dist slot moving from 100 to 103 passes, while a move to 106 sets bit 1.
        /// </summary>
        public bool HasErrors(DorveTixData dj)
        {
            // Errors are recomputed from zero against dorvetixData[0], so calling this before
            // dorvetixData[0] is replaced compares the record with itself, and every delta is zero.
            dj.errors = 0;

            // Each bit set here marks a counter group that went backwards or jumped by 5.0 or more
            // since dorvetixData[0]; liquid_blast has no bit of its own.
            if (CheckValues(dj.gran_dist, dorvetixData[0].gran_dist, 5.0))
                dj.errors |= GRAN_DIST_ERR;

            if (CheckValues(dj.liquid_dist, dorvetixData[0].liquid_dist, 5.0))
                dj.errors |= LIQUID_DIST_ERR;

            if (CheckValues(dj.gran_amt, dorvetixData[0].gran_amt, 5.0))
                dj.errors |= GRAN_AMT_ERR;

            if (CheckValues(dj.liquid_amt, dorvetixData[0].liquid_amt, 5.0))
                dj.errors |= LIQUID_AMT_ERR;

            if (CheckValues(dj.gran_blast, dorvetixData[0].gran_blast, 5.0))
                dj.errors |= BLAST_AMT_ERR;

            if (CheckValue(dj.trip_dist, dorvetixData[0].trip_dist, 5.0))
                dj.errors |= TRIP_DIST_ERR;
            if (dj.errors != 0)
                return true;
            return false;
        }

        /// <summary>
        /// Rows whose uofm is neither Y nor N are ignored and leave the history untouched.
        /// Otherwise a flagged slot 0 is repaired and written first, the new row is written against
        /// slot 0 if HasErrors finds nothing, and the history shifts so the new row becomes slot 0
        /// whether or not it was written.
        /// </summary>
        public override void CheckData(StmtHelper stmt, SqlStmt wstmt)
        {
            #region Check John Deere data for errors

            DorveTixData dj = new DorveTixData(stmt);

            // Support custom svc. files that are not certified.
            if (dj.uofm == "Y" || dj.uofm == "N")
            {
                // A rate of exactly 8859.0 is replaced by the previous row's rate; the test is
                // exact, so 8859.01 passes through unchanged.
                if (dj.granrate == 8859.0)
                    dj.granrate = dorvetixData[0].granrate;

                if (dj.liquidrate == 8859.0)
                    dj.liquidrate = dorvetixData[0].liquidrate;

                // Slot 0's bits were set by HasErrors when that row arrived on the previous call.
                // Each flagged group goes to DataValidator with the new row as the newest reading,
                // slot 0 as the value to repair and slot 1 as the older reading, so slot 0's
                // values are changed in place.
                if (dorvetixData[0].errors != 0)
                {
                    if (IsErrorBitSet(GRAN_DIST_ERR))
                        DataValidator(dj.gran_dist, ref dorvetixData[0].gran_dist, ref dorvetixData[1].gran_dist, 5.0);
                    if (IsErrorBitSet(LIQUID_DIST_ERR))
                        DataValidator(dj.liquid_dist, ref dorvetixData[0].liquid_dist, ref dorvetixData[1].liquid_dist, 5.0);
                    if (IsErrorBitSet(GRAN_AMT_ERR))
                        DataValidator(dj.gran_amt, ref dorvetixData[0].gran_amt, ref dorvetixData[1].gran_amt, 5.0);
                    if (IsErrorBitSet(LIQUID_AMT_ERR))
                        DataValidator(dj.liquid_amt, ref dorvetixData[0].liquid_amt, ref dorvetixData[1].liquid_amt, 5.0);
                    if (IsErrorBitSet(BLAST_AMT_ERR))
                        DataValidator(dj.gran_blast, ref dorvetixData[0].gran_blast, ref dorvetixData[1].gran_blast, 5.0);
                    if (IsErrorBitSet(TRIP_DIST_ERR))
                        DataValidator(dj.trip_dist, ref dorvetixData[0].trip_dist, ref dorvetixData[1].trip_dist, 5.0);

                    // The bits are cleared and slot 0 is written against slot 1 whether or not
                    // DataValidator changed anything, so a flagged row is written one call after
                    // it arrived.
                    dorvetixData[0].errors = 0;
                    WriteData(dorvetixData[1], dorvetixData[0], wstmt);
                }
                // A record with errors is never written when it arrives. It becomes dorvetixData[0]
                // and is either repaired and written on the next call or dropped by the validator.
                if (!HasErrors(dj)) WriteData(dorvetixData[0], dj, wstmt);
                // The shift must follow the write. WriteData compares dorvetixData[0] as the previous
                // reading with dj as the new one.
                dorvetixData[1] = dorvetixData[0];
                // dj enters history with its errors mask intact, and the next call's IsErrorBitSet
                // reads that mask.
                dorvetixData[0] = dj;
            }
            #endregion Check John Deere data for errors
        }

        /// <summary>
        /// Builds one spreader record from dj, using lastDj as the earlier reading to find the
        /// active dry and liquid positions, then saves that state to handheld and passes the record
        /// to CopySpreader.UpdateSpreader. dj's granrate and liquidrate are changed along the way,
        /// and dj may still be held in the history afterwards.
        /// </summary>
        public void WriteData(DorveTixData lastDj, DorveTixData dj, SqlStmt wstmt)
        {
            bool oldvers = false;

            // check out if we've a legacy system.
            if (dj.vers >= 2)
            {
                oldvers = true;
                for (int i = 0; i < 6; ++i)
                {
                    if (dj.rate[i] > 0.0)
                    {
                        oldvers = false;
                        break;
                    }
                }
            }
            // Reads this hand_code's state as saved by the previous WriteData call at the end of
            // this method.
            wstmt.DoSQLFormat(
                "SELECT gran_on, liquid_on, last_dry, last_liquid, last_spread_id FROM handheld WHERE hand_code = {0}",
                dj.hand_code);

            // last_dry and last_liquid index straight into the four-slot arrays, so stored values
            // outside 0 to 3 make the lookups below throw IndexOutOfRangeException.
            int lastDry = wstmt.ifetch("last_dry");
            int lastLiquid = wstmt.ifetch("last_liquid");
            bool gran_on = wstmt.tfetch("gran_on");
            bool liquid_on = wstmt.tfetch("liquid_on");

            // determine last dry spreader position, before and after changed
            if (lastDj.gran_dist[lastDry] == dj.gran_dist[lastDry])
            {
                // The stored dry position did not move, so the first other position whose distance
                // grew by more than 0 and less than 20 becomes active with gran_on true. For
                // example, with lastDry 0, old {100, 50, 0, 0} and new {100, 53, 0, 0}, index 1
                // grew by 3 and lastDry becomes 1. If none qualifies, lastDry stays and gran_on is
                // false.
                for (int i = 0; i < 4; ++i)
                {
                    if (i != lastDry)
                    {
                        double delta = dj.gran_dist[i] - lastDj.gran_dist[i];
                        gran_on = (delta > 0.0 && delta < 20.0);
                        if (gran_on)
                        {
                            lastDry = i;
                            break;
                        }
                    }
                }
            }
            else
            {
                // The stored position moved, so it stays active, and gran_on is true only if its
                // distance rose; a drop such as 100 to 90 sets gran_on false without changing the
                // position.
                double delta = dj.gran_dist[lastDry];
                gran_on = (delta > lastDj.gran_dist[lastDry]);
            }

            // determine last liquid spreader position, before and after changed
            if (lastDj.liquid_dist[lastLiquid] == dj.liquid_dist[lastLiquid])
            {
                // Applies the same search to the liquid positions, with the same window of more
                // than 0 and less than 20.
                for (int i = 0; i < 4; ++i)
                {
                    if (i != lastLiquid)
                    {
                        double delta = dj.liquid_dist[i] - lastDj.liquid_dist[i];
                        liquid_on = (delta > 0.0 && delta < 20.0);
                        if (liquid_on)
                        {
                            lastLiquid = i;
                            break;
                        }
                    }
                }
            }
            else
            {
                double delta = dj.liquid_dist[lastLiquid];
                liquid_on = (delta > lastDj.liquid_dist[lastLiquid]);
            }

            // hlp collects the spreader record as column name and value pairs.
            SqlHelper hlp = new SqlHelper(SqlHelper.dbType.SqlServer);
            hlp.Clear();
            hlp.Add("spreader", String.Empty);
            hlp.Add("rdate", dj.rdate);


            bool wetOnly;

            // hcparam supplies the per-handheld values used below: WetRateNdx, PrewetRateNdx and
            // MaxSaltRate.
            HCParameters hcparam = CopySpreader.GetHCParameters(wstmt, dj.hand_code);

            // [#]  Check to see if Hi-Spec's sending material support or not.
            if (dj.vers >= 2 && !oldvers)
                wetOnly = dj.liquid_sw_on && !dj.gran_sw_on;
            else
                wetOnly = liquid_on && !gran_on;

            // wetOnly picks which counter becomes the record's distance: rows with rate data use
            // the controller's switch flags, and other rows use the on states derived above.
            if (wetOnly)
            {
                hlp.Add("distance", dj.liquid_dist[lastLiquid]);
                hlp.Add("distance_liq", dj.liquid_dist[lastLiquid]);
                hlp.Add("distance_mat1", 0);
                hlp.Add("distance_mat2", 0);
            }
            else
            {
                // Dry records report the active dry position's distance; position 0 goes to mat1
                // and positions 1 to 3 go to mat2.
                hlp.Add("distance", dj.gran_dist[lastDry]);

                // Support Dupe/Dual.
                if (lastDry > 0)
                {
                    hlp.Add("distance_mat2", dj.gran_dist[lastDry]);
                    hlp.Add("distance_mat1", 0);
                }
                else
                {
                    hlp.Add("distance_mat1", dj.gran_dist[lastDry]);
                    hlp.Add("distance_mat2", 0);
                }

                hlp.Add("distance_liq", 0);
            }

            hlp.Add("trip_distance", dj.trip_dist);
            hlp.Add("speed", dj.speed);

            // With the master switch off, all three start flags are false whatever the switches or
            // derived on states say.
            if (dj.mastersw == 0)
            {
                hlp.Add("start_spread_dry", false);
                hlp.Add("start_spread_liq", false);
                hlp.Add("start_prewet", false);
            }
            else
            {
                // With rate data, dry alone marks dry, liquid alone marks liquid, and both
                // together mark dry with prewet but not liquid.
                if (dj.vers >= 2 && !oldvers)
                {
                    hlp.Add("start_spread_dry", dj.gran_sw_on);
                    hlp.Add("start_spread_liq", !dj.gran_sw_on && dj.liquid_sw_on);
                    hlp.Add("start_prewet", dj.gran_sw_on && dj.liquid_sw_on);
                }
                else
                {
                    // The legacy path applies the same mapping to the derived on states: liquid
                    // counts as prewet when dry is on, and as liquid only when dry is off.
                    hlp.Add("start_spread_dry", gran_on);
                    hlp.Add("start_spread_liq", (gran_on) ? false : liquid_on);
                    hlp.Add("start_prewet", (!gran_on) ? false : liquid_on);
                }
            }
            // The plow, other and angle columns are written as constant zero.
            hlp.Add("start_plow", 0);
            hlp.Add("start_other", 0);
            hlp.Add("angle_dry", 0);
            hlp.Add("angle_liq", 0);

            bool AMJExporterData = false;

            if (dj.vers >= 2)
            {
                // Rows above version 2 without rate data have their rates rescaled by fixed
                // factors with 0.05 added, so a granrate of 0.2 becomes 297.63183. A version 2 row
                // without rate data keeps its rates as read.
                if (oldvers && dj.vers > 2)
                {
                    dj.granrate = dj.granrate * 1487.90915 + .05;
                    dj.liquidrate = dj.liquidrate * 8346.5 + .05;
                }

                // Rows with rate data take their doses from the rate slots instead of from
                // granrate and liquidrate, and AMJExporterData makes the legacy block below skip
                // them.
                if (!oldvers)
                {
                    AMJExporterData = true;
                    if (dj.liquid_sw_on && !dj.gran_sw_on)
                    {
                        // In the liquid-only case the liquid dose is rate[WetRateNdx], a
                        // zero-based index into the six slots, and every dry column is zero.
                        dj.liquidrate = dj.rate[hcparam.WetRateNdx];
                        dj.granrate = 0.0;

                        hlp.Add("dose_dry", 0);
                        hlp.Add("dose_prewet", 0);
                        hlp.Add("dose_liq", dj.liquidrate);
                        hlp.Add("amount_prewet", 0);
                        hlp.Add("amount_dry", 0);
                        hlp.Add("amount_dry_mat1", 0);
                        hlp.Add("amount_dry_mat2", 0);
                        hlp.Add("amount_blast_dry", 0);
                        hlp.Add("amount_liq", dj.liquid_amt[lastLiquid]);
                        hlp.Add("amount_blast_liq", dj.liquid_blast[lastLiquid]);
                    }
                    else
                    {
                        // The dry dose comes from the slot matching the active dry position, so
                        // lastDry 1 uses rate[1].
                        dj.granrate = dj.rate[lastDry];
                        hlp.Add("dose_dry", dj.granrate);
                        if (dj.liquid_sw_on)
                        {
                            // The prewet slot is chosen in this order: the handheld's
                            // PrewetRateNdx when it is zero or more (zero-based), then the
                            // customer's DorvetixPrewetNdx when it is positive (one-based, so 3
                            // means rate[2]), then rate[3] for liquid positions 1 to 3 or rate[2]
                            // for position 0.
                            if (hcparam.PrewetRateNdx >= 0)
                                dj.liquidrate = dj.rate[hcparam.PrewetRateNdx];
                            else if (CopySpreader.customerData.DorvetixPrewetNdx > 0)
                                dj.liquidrate = dj.rate[CopySpreader.customerData.DorvetixPrewetNdx - 1];
                            else
                                dj.liquidrate = (lastLiquid > 0) ? dj.rate[3] : dj.rate[2];
                            hlp.Add("dose_prewet", dj.liquidrate);
                        }
                        else
                        {
                            dj.liquidrate = 0.0;
                            hlp.Add("dose_prewet", 0);
                        }
                        hlp.Add("dose_liq", 0);

                        // Dry amounts are multiplied by 1000 while liquid amounts are written as
                        // read, so a gran_amt of 1.25 is written as 1250.
                        hlp.Add("amount_dry", dj.gran_amt[lastDry] * 1000);
                        // Support Dupe/Dual.
                        if (lastDry > 0)
                        {
                            hlp.Add("amount_dry_mat2", dj.gran_amt[lastDry] * 1000);
                            hlp.Add("amount_dry_mat1", 0);
                        }
                        else
                        {
                            hlp.Add("amount_dry_mat1", dj.gran_amt[lastDry] * 1000);
                            hlp.Add("amount_dry_mat2", 0);
                        }
                        hlp.Add("amount_blast_dry", dj.gran_blast[lastDry] * 1000);

                        if (dj.liquid_sw_on)
                            hlp.Add("amount_prewet", dj.liquid_amt[lastLiquid]);
                        else
                            hlp.Add("amount_prewet", 0);
                        hlp.Add("amount_liq", 0);
                        hlp.Add("amount_blast_liq", 0);
                    }
                }

            }

            // Handles rows below version 2 and rows of version 2 or later without rate data, using
            // the derived on states and granrate and liquidrate as read or rescaled above.
            if (!AMJExporterData)
            {
                if (liquid_on && !gran_on)
                {
                    hlp.Add("dose_dry", 0);
                    hlp.Add("dose_prewet", 0);
                    hlp.Add("dose_liq", dj.liquidrate);
                    hlp.Add("amount_prewet", 0);
                    hlp.Add("amount_dry", 0);
                    hlp.Add("amount_dry_mat1", 0);
                    hlp.Add("amount_dry_mat2", 0);
                    hlp.Add("amount_blast_dry", 0);
                    hlp.Add("amount_liq", dj.liquid_amt[lastLiquid]);
                    hlp.Add("amount_blast_liq", dj.liquid_blast[lastLiquid]);
                }
                else
                {
                    // In this branch the prewet dose and amount come from the liquid fields even
                    // when liquid_on is false.
                    hlp.Add("dose_dry", dj.granrate);
                    hlp.Add("dose_prewet", dj.liquidrate);
                    hlp.Add("dose_liq", 0);
                    hlp.Add("amount_dry", dj.gran_amt[lastDry] * 1000);
                    // Support Dupe/Dual.
                    if (lastDry > 0)
                    {
                        hlp.Add("amount_dry_mat2", dj.gran_amt[lastDry] * 1000);
                        hlp.Add("amount_dry_mat1", 0);
                    }
                    else
                    {
                        hlp.Add("amount_dry_mat1", dj.gran_amt[lastDry] * 1000);
                        hlp.Add("amount_dry_mat2", 0);
                    }
                    hlp.Add("amount_blast_dry", dj.gran_blast[lastDry] * 1000);
                    hlp.Add("amount_prewet", dj.liquid_amt[lastLiquid]);
                    hlp.Add("amount_liq", 0);
                    hlp.Add("amount_blast_liq", 0);
                }
            }
            hlp.Add("dose_max_dry", false);
            hlp.Add("width_dry", 0);
            hlp.Add("width_liq", 0);
            int materialDry;
            // materialDry is 5 when the dry rate is above the handheld's MaxSaltRate and below
            // 1000, and otherwise the active dry position. With MaxSaltRate 400, a granrate of 500
            // gives 5, while 1200 or 300 gives lastDry.
            if (dj.granrate > hcparam.MaxSaltRate && dj.granrate < 1000.0)
                materialDry = 5;
            else
                materialDry = lastDry;
            hlp.Add("material_dry", materialDry);
            hlp.Add("material_liq", lastLiquid);
            hlp.Add("latitude", dj.latitude);
            hlp.Add("longitude", dj.longitude);
            hlp.Add("degrees", dj.degrees);
            hlp.Add("alarm_status", 0);
            hlp.Add("temp_air", dj.temp_air);
            hlp.Add("temp_road", dj.temp_road);
            // Columns with no source in this row are written as -1 for friction, humidity and
            // residual salt, and as 0 for the GPS status and real amounts.
            hlp.Add("friction", -1);
            hlp.Add("humidity", -1);
            hlp.Add("residual_salt", -1);
            hlp.Add("gps_status", 0);
            hlp.Add("real_amount_dry", 0);
            hlp.Add("real_amount_wet", 0);
            hlp.Add("obrazo_plow", dj.obrazo_plow);
            hlp.Add("obrazo_wing", dj.obrazo_wing);
            hlp.Add("obrazo_tow", dj.obrazo_tow);
            hlp.Add("hand_code", dj.hand_code);
            hlp.Add("unit_num", dj.unit_num);
            hlp.Add("spreader_type", 4);			// HI-SPEC

            // Saves the positions and on flags found above, so the next call for this hand_code
            // starts its search from them; the rowlock hint asks SQL Server for row-level locks on
            // this update.
            SqlHelper hlp2 = new SqlHelper(SqlHelper.dbType.SqlServer);
            hlp2.Add("last_dry", lastDry);
            hlp2.Add("last_liquid", lastLiquid);
            hlp2.Add("gran_on", gran_on);
            hlp2.Add("liquid_on", liquid_on);
            string SQLStr = hlp2.BuildUpdate("UPDATE handheld with (rowlock)", "WHERE hand_code = {0}");
            wstmt.DoSQLFormat(SQLStr, dj.hand_code);
            // The assembled columns are wrapped in a StmtHelper over hlp and handed to
            // CopySpreader.UpdateSpreader with the hand_code and reading time.
            StmtHelper sql = new StmtHelper(hlp, null);
            CopySpreader.UpdateSpreader(sql, wstmt, dj.hand_code, dj.rdate);
        }
        #endregion
    }
}
#endregion

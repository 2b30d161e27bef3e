/*
 * Turns raw controller readings from several spreader types into one common set of columns and
 * writes them to the iostatus, spreader_activity and spreader_gps tables. Some Copy methods map a
 * reading themselves into a SqlHelper row and pass it to UpdateSpreader. Others hand the reading
 * to a per-hand-code logic object that is kept in a static list, created on first sight and reused
 * afterwards. UpdateSpreader derives dry, wet and brine rates by spreader type, then calls
 * UpdateSpreaderGPSData, which diffs the new counters against the cached SpreaderData for that
 * hand code before replacing it. All state is static and shared by every caller, and the
 * diff-and-replace step runs under LockIt.
 */
using System;

namespace NorleRio
{
    class CopySpreader
    {		
        /// <summary>
        /// Holds one SpreaderData per hand code with the counters and flags of the last stored
        /// reading; UpdateSpreaderGPSData subtracts it from each new reading. GetSpreaderData adds
        /// entries, and nothing in this class removes them.
        /// </summary>
        static private TList<SpreaderData> spreaderData = new TList<SpreaderData>();		

		/// <summary>
		/// Each of these lists holds per-hand-code logic objects for one family of controllers. An
		/// entry is created on a hand code's first reading and found again by hand code on later
		/// readings, so any state kept inside it carries over between calls.
		/// </summary>
		private static TList<DataLogic> dorvetixLogicList = new TList<DataLogic>();
		private static TList<ForceLogic> forceLogicList = new TList<ForceLogic>();
		private static TList<CS440Logic> cs440LogicList = new TList<CS440Logic>();
		private static TList<CirusLogic> cirusLogicList = new TList<CirusLogic>();

		/// <summary>
		/// Write lock taken around computing diffs against the cached SpreaderData and building the
		/// spreader_gps row. The database writes that follow run after the lock is released.
		/// </summary>
		private static readonly System.Threading.ReaderWriterLockSlim LockIt = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Searched by hand code in GetHCParameters; a match skips the database query for that
        /// vehicle.
        /// </summary>
        private static TList<HCParameters> hcParameters = new TList<HCParameters>();

		/// <summary>
		/// When true, every hand-built row gets a degrees column from the reading; when false, the
		/// column is left out of the insert or update altogether.
		/// </summary>
		public static bool SpreaderDirectionOn = true;

		/// <summary>
		/// UpdateSpreaderGPSData reads SpreadGPSFlag from this to decide whether a spreader_gps row
		/// is written for a spreader reading.
		/// </summary>
		public static CustomerSpecificParameters customerData;

		/// <summary>
		/// Converts Fahrenheit to Celsius, for example 212 gives (212 - 32) * 5 / 9.0 = 100 and 32
		/// gives 0.
		/// </summary>
		private static double FtoC( double f )
		{
			return ( f - 32 ) * 5 / 9.0;
		}

		/// <summary>
		/// ignoreMaxCheck is only applied when the logic object for this hand code is first
		/// created; later calls with a different value leave the stored setting as it was.
		/// </summary>
		public static void CopyCS440( StmtHelper stmt, SqlStmt wstmt, bool ignoreMaxCheck )
		{
			int handCode = stmt.ifetch( "hand_code" );
			CS440Logic currentLogic = cs440LogicList.Find( delegate( CS440Logic x ) { return x.hand_code == handCode; } );
			if ( currentLogic == null )
			{
				currentLogic = new CS440Logic( wstmt, stmt );
				currentLogic.IgnoreMaxCheck = ignoreMaxCheck;
				cs440LogicList.Add( currentLogic );
			}

			currentLogic.CheckData( stmt, wstmt );
		}

		/// <summary>
		/// Same as the three-argument form with ignoreMaxCheck false, which only matters on a hand
		/// code's first reading.
		/// </summary>
		public static void CopyCS440( StmtHelper stmt, SqlStmt wstmt )
		{
			CopyCS440( stmt, wstmt, false );
		}

		public static void CopySchmidt( StmtHelper stmt, SqlStmt wstmt )
		{
			int workMode = stmt.ifetch( "work_mode" );

			// Built before the standby check, so it is discarded when the method returns early.
			SqlHelper sql = new SqlHelper( SqlHelper.dbType.SqlServer );

			// Work modes 224 and 33 return before any row is built, so such a reading causes no
			// iostatus or spreader_activity write at all.
			if ( workMode == 224 || workMode == 33 ) // standby
			{
				return;
			}

			int hc = stmt.ifetch( "hand_code" );
			DateTime rdm = stmt.dtfetch( "rdate" );

			sql.Clear();
			sql.Add( "spreader", stmt.fetch( "unit_num" ) );
			sql.Add( "rdate", rdm );
			sql.Add( "distance", stmt.dfetch( "spread_dist" ) );
			sql.Add( "speed", stmt.dfetch( "speed" ) );
			// Mode 0 clears all three start flags. Otherwise modes 2 and 3 set the dry flag, modes
			// 4 and 5 set the liquid flag, and any other mode, such as 1, leaves all three false.
			if ( workMode == 0 ) // off
			{
				sql.Add( "start_spread_dry", 0 );
				sql.Add( "start_spread_liq", 0 );
				sql.Add( "start_prewet", 0 );
			} else {
				sql.Add( "start_spread_dry", workMode == 2 || workMode == 3 ); // forward or backward
				sql.Add( "start_spread_liq", workMode == 4 || workMode == 5 ); // forward or backward
				// Prewet is reported only while spreading dry and dosage3 is above zero; for
				// example mode 2 with dosage3 = 0 gives dry true and prewet false.
				sql.Add( "start_prewet", ( workMode == 2 || workMode == 3 ) && stmt.dfetch( "dosage3" ) > 0 ); // forward or backward
			}
			sql.Add( "start_plow", 0 );
			sql.Add( "start_other", 0 );
			sql.Add( "angle_dry", 0 );
			sql.Add( "angle_liq", 0 );
			sql.Add( "dose_dry", stmt.dfetch( "dosage1" ) );
            sql.Add("dose_prewet", stmt.dfetch("dosage3"));
			sql.Add( "dose_liq", 0);
			// dose_max_dry carries the blast flag as a boolean, not a rate.
			sql.Add( "dose_max_dry", stmt.tfetch( "blast" ) );
			sql.Add( "amount_dry", stmt.dfetch( "tot_dry" ) );
			sql.Add( "amount_liq", 0);
            sql.Add("amount_prewet", stmt.dfetch("tot_liquid"));
			// The dry width is the sum of both sides, for example 3.5 + 3.5 gives 7.0.
			sql.Add( "width_dry", stmt.dfetch( "spread_width1" ) + stmt.dfetch( "spread_width2" ) );
			sql.Add( "width_liq", 0 );
			sql.Add( "material_dry", stmt.ifetch( "material1" ) );
			sql.Add( "material_liq", stmt.ifetch( "material3" ) );
			sql.Add( "latitude", stmt.dfetch( "latitude" ) );
			sql.Add( "longitude", stmt.dfetch( "longitude" ) );
			if ( SpreaderDirectionOn ) 
			{
				sql.Add( "degrees", stmt.ifetch( "degrees" ) );
			}
			sql.Add( "alarm_status", 0 );			
			sql.Add( "temp_air", stmt.dfetch( "temp_air" ) );
			sql.Add( "temp_road", stmt.dfetch( "temp_road" ) );
			// friction, humidity and residual_salt are fixed at -1 rather than read from the
			// reading; the same holds in every hand-built row below.
			sql.Add( "friction", -1 );
			sql.Add( "humidity",-1 );
			sql.Add( "residual_salt", -1 );
			sql.Add( "gps_status", 0 );
            sql.Add("real_amount_dry", 0);
            sql.Add("real_amount_wet", 0);
			sql.AddNow( "idate" );

			sql.Add( "obrazo_plow", stmt.tfetch( "obrazo_plow" ) );
			sql.Add( "obrazo_wing", stmt.tfetch( "obrazo_wing" ) );
			sql.Add( "obrazo_tow", stmt.tfetch( "obrazo_tow" ) );
			
			sql.Add( "hand_code", hc );
			sql.Add( "unit_num", stmt.fetch( "unit_num" ) );
			// spreader_type picks the case in UpdateSpreader's switch that turns dose_dry and
			// dose_prewet into dry_rate, wet_rate and brine figures.
			sql.Add( "spreader_type", (int)SpreaderData.Treatment.Schmidt );

			// Wrapping the row as StmtHelper(sql, null) makes UpdateSpreader take its Sql path:
			// the derived rates and GPS diffs are added to this same helper before it is inserted
			// into spreader_activity.
			UpdateSpreader( new StmtHelper( sql, null ), wstmt, hc, rdm );
		}

		public static void CopyDorveTix( StmtHelper stmt, SqlStmt wstmt )
		{
			int handCode = stmt.ifetch( "hand_code" );
			// The cast assumes every entry in dorvetixLogicList is a DorveTixLogic. Any other DataLogic
			// with a matching hand code would throw InvalidCastException here.
			DorveTixLogic currentLogic = (DorveTixLogic)dorvetixLogicList.Find( delegate( DataLogic x ) { return x.hand_code == handCode; } );
			// The first reading for a hand code builds the logic object from it, and CheckData
			// still runs for that same reading.
			if ( currentLogic == null )
			{
				currentLogic = new DorveTixLogic( wstmt, stmt  );

				dorvetixLogicList.Add( currentLogic );
			}

			currentLogic.CheckData( stmt, wstmt );
		}

		/// <summary>
		/// Reverses the first four bytes of buf in place, then reads them with BitConverter in host
		/// byte order. On a little-endian host, bytes 00 00 01 02 become 02 01 00 00 and read as
		/// 258. The caller's array is left byte-swapped.
		/// </summary>
		private static UInt32 GetUInt32BigEndian( byte[] buf )
		{
			UInt32 u = 0;
			try 
			{
				byte b = buf[0];
				buf[0] = buf[3];
				buf[3] = b;
				b = buf[1];
				buf[1] = buf[2];
				buf[2] = b;
				// Any exception, such as a null buffer or one shorter than four bytes, is
				// swallowed, and the method then returns 0.
				u = System.BitConverter.ToUInt32( buf, 0 );
			}
			catch
			{
			}

			return u;
		}

		public static void CopyCS230( StmtHelper stmt, SqlStmt wstmt )
		{
			int hc = stmt.ifetch( "hand_code" );
			DateTime rdm = stmt.dtfetch( "rdate" );

			SqlHelper sql = new SqlHelper( SqlHelper.dbType.SqlServer );

			sql.Clear();
			sql.Add( "spreader", "" );
			sql.Add( "rdate", rdm );
			sql.Add( "distance", stmt.dfetch( "distance" ) );
			sql.Add( "speed", stmt.dfetch( "speed" ) );
			// Counts as spreading dry only when not paused and sel_rate is nonzero; this feed
			// never reports liquid or prewet.
			if ( stmt.tfetch( "pause" ) || stmt.dfetch( "sel_rate" ) == 0 )
			{
				sql.Add( "start_spread_dry", 0 );
				sql.Add( "start_spread_liq", 0 );
				sql.Add( "start_prewet", 0 );
			} else {
				sql.Add( "start_spread_dry", true );
				sql.Add( "start_spread_liq", false );
				sql.Add( "start_prewet", false );
			}
			sql.Add( "start_plow", 0 );
			sql.Add( "start_other", 0 );
			sql.Add( "angle_dry", 0 );
			sql.Add( "angle_liq", 0 );
			sql.Add( "dose_dry", stmt.dfetch( "sel_rate" ) );
			sql.Add( "dose_prewet", 0 );
			sql.Add( "dose_liq", 0 );
			sql.Add( "dose_max_dry", stmt.tfetch( "blast" ) );
			// The dry amount is the sum of both quantity counters, for example 120 + 30 gives 150.
			sql.Add( "amount_dry", stmt.dfetch( "qty_1" ) + stmt.dfetch( "qty_2" ) );
			sql.Add( "amount_liq", 0 );
			sql.Add( "amount_prewet", 0 );
			sql.Add( "width_dry", stmt.dfetch("spread") );
			sql.Add( "width_liq", 0 );
			sql.Add( "material_dry", stmt.ifetch("material") );
			sql.Add( "material_liq", 0 );
			sql.Add( "latitude", stmt.dfetch( "latitude" ) );
			sql.Add( "longitude", stmt.dfetch( "longitude" ) );
			if ( SpreaderDirectionOn ) 
			{
				sql.Add( "degrees", stmt.ifetch( "degrees" ) );
			}

			sql.Add( "alarm_status", 0);						
			sql.Add( "temp_air", stmt.dfetch("temp_air" ) );
			sql.Add( "temp_road", stmt.dfetch("temp_road" ) );
			sql.Add( "friction", -1  );
			sql.Add( "humidity", -1 );
			sql.Add( "residual_salt", -1);
			sql.Add( "gps_status", 0 );
			sql.Add( "real_amount_dry",0 );
			sql.Add( "real_amount_wet",0 );
			sql.AddNow( "idate" );

			sql.Add( "obrazo_plow", stmt.tfetch("obrazo_plow") );
			sql.Add( "obrazo_wing", stmt.tfetch( "obrazo_wing" ) );
			sql.Add( "obrazo_tow", stmt.tfetch( "obrazo_tow" ) );
			
			sql.Add( "hand_code", hc );
			sql.Add( "unit_num", stmt.fetch( "unit_num" ) );
			sql.Add( "spreader_type", (int)SpreaderData.Treatment.CS230 );

			UpdateSpreader( new StmtHelper( sql, null ),  wstmt, hc, rdm);
		}

		public static void CopyParker( StmtHelper stmt, SqlStmt wstmt )
		{
			int hc = stmt.ifetch( "hand_code" );
			DateTime rdm = stmt.dtfetch( "rdate" );

			SqlHelper sql = new SqlHelper( SqlHelper.dbType.SqlServer );

			sql.Clear();
			sql.Add( "spreader", "" );
			sql.Add( "rdate", rdm );
			sql.Add( "distance", stmt.dfetch( "distance" ) );
			sql.Add( "speed", stmt.dfetch( "speed" ) );
			// Spreading needs the controller flag set and no pause; either condition alone clears
			// all three start flags.
			if ( stmt.tfetch( "pause" ) || !stmt.tfetch( "controller" ) )
			{
				sql.Add( "start_spread_dry", 0 );
				sql.Add( "start_spread_liq", 0 );
				sql.Add( "start_prewet", 0 );
			} 
			else 
			{
				sql.Add( "start_spread_dry", true );
				sql.Add( "start_spread_liq", false );
				sql.Add( "start_prewet", false );
			}
			sql.Add( "start_plow", 0 );
			sql.Add( "start_other", 0 );
			sql.Add( "angle_dry", 0 );
			sql.Add( "angle_liq", 0 );
			sql.Add( "dose_dry", stmt.dfetch( "dry_rate" ) );
			sql.Add( "dose_prewet", 0 );
			sql.Add( "dose_liq", 0 );
			sql.Add( "dose_max_dry", stmt.tfetch( "blast" ) );
			sql.Add( "amount_dry", stmt.dfetch( "dry_accum" ) );
			sql.Add( "amount_liq", 0 );
			sql.Add( "amount_prewet", 0 );
			sql.Add( "width_dry", 0 );
			sql.Add( "width_liq", 0 );
			sql.Add( "material_dry", stmt.ifetch( "mat_type" ) );
			sql.Add( "material_liq", 0 );
			sql.Add( "latitude", stmt.dfetch( "latitude" ) );
			sql.Add( "longitude", stmt.dfetch( "longitude" ) );
			if ( SpreaderDirectionOn ) 
			{
				sql.Add( "degrees", stmt.ifetch( "degrees" ) );
			}

			sql.Add( "alarm_status", 0);						
			sql.Add( "temp_air", stmt.dfetch("temp_air" ) );
			sql.Add( "temp_road", stmt.dfetch("temp_road" ) );
			sql.Add( "friction", -1  );
			sql.Add( "humidity", -1 );
			sql.Add( "residual_salt", -1);
			sql.Add( "gps_status", 0 );
			sql.Add( "real_amount_dry",0 );
			sql.Add( "real_amount_wet",0 );
			sql.AddNow( "idate" );

			sql.Add( "obrazo_plow", stmt.tfetch("obrazo_plow") );
			sql.Add( "obrazo_wing", stmt.tfetch( "obrazo_wing" ) );
			sql.Add( "obrazo_tow", stmt.tfetch( "obrazo_tow" ) );
			
			sql.Add( "hand_code", hc );
			sql.Add( "unit_num", stmt.fetch( "unit_num" ) );
			sql.Add( "spreader_type", (int)SpreaderData.Treatment.Parker );

			UpdateSpreader( new StmtHelper( sql, null ),  wstmt, hc, rdm);
		} 
		
		public static void CopyOBRAZO( StmtHelper stmt, SqlStmt wstmt )
		{
			int hc = stmt.ifetch( "hand_code" );
			DateTime rdm = stmt.dtfetch( "rdate" );

			SqlHelper sql = new SqlHelper( SqlHelper.dbType.SqlServer );
			sql.Clear();
			sql.Add( "spreader", "" );
			sql.Add( "rdate", rdm );
			sql.Add( "distance", stmt.dfetch( "distance" ) );
			sql.Add( "speed", stmt.dfetch( "speed" ) );

			// Only dry spreading is ever reported, and it follows spread_flag directly.
			if ( stmt.tfetch( "spread_flag" ) )
			{
				sql.Add( "start_spread_dry", true );
				sql.Add( "start_spread_liq", false );
				sql.Add( "start_prewet", false );
			} else {
				sql.Add( "start_spread_dry", false );
				sql.Add( "start_spread_liq", false );
				sql.Add( "start_prewet", false );
			}
			sql.Add( "start_plow", 0 );
			sql.Add( "start_other", 0 );
			sql.Add( "angle_dry", 0 );
			sql.Add( "angle_liq", 0 );
			// The rate is last_amount per last_dist / 1000. For example 50 over 2000 gives 50 / 2
			// = 25. When last_dist is zero or negative, the placeholder 999.99 is kept to avoid
			// dividing by zero.
			double drate= 999.99;
			if(stmt.dfetch("last_dist")>0)
				drate = stmt.dfetch("last_amount")/(stmt.dfetch("last_dist")/1000);
			sql.Add( "dose_dry",  drate);
			// A second "dose_dry" is added after the computed rate. SqlHelper keeps a column's
			// first value, so the computed rate is the one in the row.
			sql.Add( "dose_dry", stmt.dfetch( "sel_rate" ) );
			sql.Add( "dose_prewet", 0 );
			sql.Add( "dose_liq", 0 );
			sql.Add( "dose_max_dry", false );
			sql.Add( "amount_dry", stmt.dfetch( "amount" ) );
			sql.Add( "amount_liq", 0 );
			sql.Add( "amount_prewet", 0 );
            // Width, material, temperatures and the plow, wing and tow flags are fixed values here
            // instead of being read from the reading.
            sql.Add("width_dry", 7.0);
			sql.Add( "width_liq", 0 );
			sql.Add( "material_dry", 3 );
			sql.Add( "material_liq", 0 );
			sql.Add( "latitude", stmt.dfetch( "latitude" ) );
			sql.Add( "longitude", stmt.dfetch( "longitude" ) );
			if ( SpreaderDirectionOn ) 
			{
				sql.Add( "degrees", stmt.ifetch( "degrees" ) );
			}

			sql.Add( "alarm_status", 0);						
			sql.Add( "temp_air", 0 );
			sql.Add( "temp_road", 0);
			sql.Add( "friction", -1  );
			sql.Add( "humidity", -1 );
			sql.Add( "residual_salt", -1);
			sql.Add( "gps_status", 0 );
			sql.Add( "real_amount_dry",0 );
			sql.Add( "real_amount_wet",0 );
			sql.AddNow( "idate" );

			sql.Add( "obrazo_plow", false) ;
			sql.Add( "obrazo_wing", false );
			sql.Add( "obrazo_tow", false );
			
			sql.Add( "hand_code", hc );
			sql.Add( "unit_num", stmt.fetch( "unit_num" ) );
			sql.Add( "spreader_type", (int)SpreaderData.Treatment.OBRAZO );

			UpdateSpreader( new StmtHelper( sql, null ),  wstmt, hc, rdm );
		}

		public static void CopyACE( StmtHelper stmt, SqlStmt wstmt )
		{
			int hc = stmt.ifetch( "hand_code" );
			DateTime rdm = stmt.dtfetch( "rdate" );

			SqlHelper sql = new SqlHelper( SqlHelper.dbType.SqlServer );

			sql.Clear();
			// The spreader column takes the controller id, where other feeds store an empty string
			// or the unit number.
			sql.Add( "spreader", stmt.fetch( "cont_id" ) );
			sql.Add( "rdate", rdm );
			sql.Add( "distance", stmt.dfetch( "dist_trip" ) );
			sql.Add( "speed", stmt.dfetch( "speed" ) );

			// Dry spreading needs solid_pause off and a positive spread_rate; prewet below follows
			// the same rule with liquid_pause and prewet_rate.
			sql.Add( "start_spread_dry", ( ( !stmt.tfetch( "solid_pause" ) ) &&
				( stmt.dfetch( "spread_rate" ) > 0 ) ) );

			sql.Add( "start_spread_liq", 0 );

			sql.Add( "start_prewet", ( ( !stmt.tfetch( "liquid_pause" ) ) &&
				( stmt.dfetch( "prewet_rate" ) > 0 ) ) );

			sql.Add( "start_plow", 0 );
			sql.Add( "start_other", 0 );
			sql.Add( "angle_dry", 0 );
			sql.Add( "angle_liq", 0 );

			sql.Add( "dose_dry", stmt.dfetch( "spread_rate" ) );
			sql.Add( "dose_prewet", stmt.dfetch( "prewet_rate" ) );
			sql.Add( "dose_liq", 0 );
			sql.Add( "dose_max_dry", stmt.tfetch( "blast" ) );
			sql.Add( "amount_dry", stmt.dfetch( "solid_trip" ) );
			sql.Add( "amount_liq", 0 );
			sql.Add( "amount_prewet", stmt.dfetch( "liquid_trip" ) );
			sql.Add( "width_dry", stmt.dfetch( "spinner_width" ) );
			sql.Add( "width_liq", 0 );

			int material = stmt.ifetch( "mat_type" );
			// Only the low four bits are tested. mat_type 18 (0x12) gives 18 & 15 = 2 and is
			// stored as 5, while mat_type 3 is stored unchanged as 3.
			if ( ( material & 15 ) == 2 )
			{
				sql.Add( "material_dry", 5 );	// 5 is Bulk Salt
			}
			else
			{
				sql.Add( "material_dry", material );
			}
			
			sql.Add( "material_liq", 0 );
			sql.Add( "latitude", stmt.dfetch( "latitude" ) );
			sql.Add( "longitude", stmt.dfetch( "longitude" ) );
			if ( SpreaderDirectionOn ) 
			{
				sql.Add( "degrees", stmt.ifetch( "degrees" ) );
			}

			sql.Add( "alarm_status", 0);						
			sql.Add( "temp_air", stmt.dfetch("temp_air") );
			sql.Add( "temp_road", stmt.dfetch("temp_road") );
			sql.Add( "friction", -1  );
			sql.Add( "humidity", -1 );
			sql.Add( "residual_salt", -1);
			sql.Add( "gps_status", 0 );
            sql.Add("real_amount_dry", 0);
            sql.Add("real_amount_wet", 0);
			sql.AddNow( "idate" );

			sql.Add( "obrazo_plow", stmt.tfetch("obrazo_plow") );
			sql.Add( "obrazo_wing", stmt.tfetch( "obrazo_wing" ) );
			sql.Add( "obrazo_tow", stmt.tfetch( "obrazo_tow" ) );
			
			sql.Add( "hand_code", hc );
			sql.Add( "unit_num", stmt.fetch( "unit_num" ) );
			sql.Add( "spreader_type", (int)SpreaderData.Treatment.ACE );

			UpdateSpreader( new StmtHelper( sql, null ),  wstmt, hc, rdm);
		}

		public static void CopyCirus( StmtHelper stmt, SqlStmt wstmt )
		{
			int handCode = stmt.ifetch( "hand_code" );
			// Same per-hand-code lookup as the other logic lists; CheckData does all the work for
			// both new and existing objects.
			CirusLogic currentLogic = cirusLogicList.Find( delegate( CirusLogic x ) { return x.hand_code == handCode; } );
			if ( currentLogic == null )
			{
				currentLogic = new CirusLogic(wstmt, stmt );
				cirusLogicList.Add( currentLogic );
			}

			currentLogic.CheckData( stmt, wstmt );
		}

		public static void CopyForce( StmtHelper stmt, SqlStmt wstmt )
		{
			int handCode = stmt.ifetch( "hand_code" );
			// Same per-hand-code lookup as the other logic lists; CheckData does all the work for
			// both new and existing objects.
			ForceLogic currentLogic = forceLogicList.Find( delegate( ForceLogic x ) { return x.hand_code == handCode; } );
			if ( currentLogic == null )
			{
				currentLogic = new ForceLogic( wstmt, stmt );
				forceLogicList.Add( currentLogic );
			}

			currentLogic.CheckData(  stmt, wstmt );
		}

		/// <summary>
		/// Reads the vehicle's distribution-center settings and rate indexes by hand code,
		/// substitutes a default for each value that is unset or out of range, and returns a new
		/// HCParameters. The result is not added to hcParameters here.
		/// </summary>
		public static HCParameters GetHCParameters( SqlStmt stmt, int handcode ) 
        {
			HCParameters hc = hcParameters.Find( delegate( HCParameters x ) { return x.HandCode == handcode; } );

            if ( hc == null )
			{
				// The LEFT JOINs keep the vehicle row even when its fleet or distribution center
				// is missing. The hand code is formatted into the text as an integer.
				stmt.DoSQL( string.Format( "SELECT d.brine_density, d.per_sodium, d.def_dry_width, d.max_salt_rate, v.wet_rate_ndx, v.prewet_rate_ndx " +
					"FROM vehicles as v " +
					"LEFT JOIN fleet AS f ON v.fleet=f.id " +
					"LEFT JOIN distribution_center AS d ON f.distribution_id = d.id " +
					"WHERE v.hand_code = {0}", handcode ) );

				double bd = stmt.dfetch( "brine_density" );
				// Brine density and sodium percent default when zero or negative, to 1.2 and 25,
				// since UpdateSpreader multiplies and divides by both.
				if ( bd <= 0 )
				{
					bd = 1.2;
				}
				double ps = stmt.dfetch( "per_sodium" );
				if ( ps <= 0 )
				{
					ps = 25;
				}
				double dw = stmt.dfetch( "def_dry_width" );
				// Only an exact zero width is replaced by 7.0; a negative value such as -1 is
				// kept, and UpdateSpreader then uses the reading's own width_dry.
				if ( dw == 0 )
				{
					dw = 7.0;
				}

				int ms = stmt.ifetch( "max_salt_rate" );
				if ( ms <= 0 )
				{
					ms = 400;
				}

				// Both indexes are turned zero-based by subtracting 1. A stored wet index of 0
				// becomes -1 and is replaced by 5, while the prewet index gets no default, so 0
				// stays -1.
				int wc = stmt.ifetch( "wet_rate_ndx" ) - 1;
				if ( wc < 0 )
				{
					wc = 5;
				}
				int pc = stmt.ifetch( "prewet_rate_ndx" ) - 1;
				hc = new HCParameters( handcode, bd, ps, dw, ms, wc, pc );
			}

			return hc;
		}

		/// <summary>
		/// Adds derived rate columns to a reading and stores it. stmtHelper either wraps a freshly
		/// built row (Sql set) or a positioned statement (Sql null), in which case the
		/// spreader_activity row at handcode and d is selected first. Rates go to iostatus by hand
		/// code and to spreader_activity by hand code and rdate, inserting first and updating on
		/// failure.
		/// </summary>
		public static void UpdateSpreader( StmtHelper stmtHelper, SqlStmt stmt, int handcode, DateTime d)
		{ 
			// An Sql helper whose AnyQuery() is false ends the call before any parameter lookup or
			// write.
			if ( stmtHelper.Sql != null )
			{
				if ( !stmtHelper.Sql.AnyQuery() )
				{
					return;
				}
			}

            // Fetched before the branch on spreader type because several formulas use brine
            // density, sodium percent or dry width.
            HCParameters ch = GetHCParameters( stmt, handcode );

			SqlHelper sqli = new SqlHelper( SqlHelper.dbType.SqlServer );
			bool update = true;

            SqlHelper sqld;
            // On this path update takes the result of the SELECT, and a false result skips all
            // further work. sqld starts empty, so only the derived rate columns are written back
            // to spreader_activity.
            if ( stmtHelper.Sql == null )
            {
				update = stmtHelper.Stmt.DoSQL( String.Format("SELECT * FROM spreader_activity WHERE hand_code = {0} and rdate = {{ts '{1}'}}",handcode,d.ToString("yyyy-MM-dd HH:mm:ss")));
                 sqld = new SqlHelper( SqlHelper.dbType.SqlServer );
			}	
			else
            {
                sqld = stmtHelper.Sql;
            }

            if (update)
            {
				// The start flags go only to iostatus; sqld already has them when it came from a
				// Copy method.
				sqli.Add("start_spread_dry", stmtHelper.tfetch("start_spread_dry"));
				sqli.Add("start_prewet", stmtHelper.tfetch("start_prewet"));
				sqli.Add("start_spread_liq", stmtHelper.tfetch("start_spread_liq"));

				double brine_qty = 0.0;
				double salt_in_brine = 0.0;
				double dry_rate = 0.0;
				double wet_rate = 0.0;

				// rateMode is 0 for none, 1 for dry only, 2 for dry with prewet and 3 for liquid
				// only. A spreader type with no case below keeps every rate at 0 and rateMode 0.
				int rateMode = 0;

				double amountWetRate;
				switch ( stmtHelper.ifetch("spreader_type") )
				{
					
					case (int)SpreaderData.Treatment.Stanley:
						// Dry rate is dose times width, taking the width from the vehicle settings
						// unless DryWidth is -1. For example dose 10, width 7 and prewet 20 % give
						// 70, brine 20 * 70 / 100 / 1.2 = 11.67, salt 11.67 * 25 / 100 * 1.2 =
						// 3.5, and dry_rate 70 * 80 / 100 = 56.
						if ( ch.DryWidth == -1 )
						{
							amountWetRate = stmtHelper.dfetch( "dose_dry" ) * stmtHelper.dfetch( "width_dry" );
						}
						else
						{
							amountWetRate = stmtHelper.dfetch( "dose_dry" ) * ch.DryWidth;
						}
						wet_rate = stmtHelper.dfetch( "dose_liq" ) * stmtHelper.dfetch( "width_liq" );
						if ( stmtHelper.tfetch("start_prewet") && stmtHelper.tfetch("start_spread_dry") && amountWetRate  > 0)
						{
							rateMode = 2;
							brine_qty = stmtHelper.dfetch("dose_prewet") * amountWetRate/100 / ch.BrineDensity;
							salt_in_brine = brine_qty * ch.PercentSodium / 100 * ch.BrineDensity;
							dry_rate = amountWetRate * (100 - stmtHelper.dfetch("dose_prewet"))/100;
						}
						else if (stmtHelper.tfetch("start_spread_dry") && amountWetRate  > 0 )
						{
							rateMode = 1;
							dry_rate = amountWetRate;
						}
						else if ( stmtHelper.tfetch("start_spread_liq") && wet_rate > 0) 
						{
							rateMode = 3;
						}
						break;
					
					// Only dry mode is possible; brine and wet rate stay 0 whatever the flags say.
					case (int)SpreaderData.Treatment.CS230:
						dry_rate = stmtHelper.dfetch( "dose_dry" ); 
                        brine_qty = 0; 
                        salt_in_brine = 0; 
                        wet_rate = 0; 
                        if ( stmtHelper.tfetch( "start_spread_dry" ) && dry_rate > 0 ) 
                            rateMode = 1;  
						break;
					
					case (int)SpreaderData.Treatment.Boss:
                        dry_rate = stmtHelper.dfetch( "dose_dry" ); 
                        if ( stmtHelper.tfetch( "start_prewet" ) && dry_rate > 0 )
                        {
                            rateMode = 2; 
                            wet_rate = stmtHelper.dfetch( "dose_prewet" ); 
                            // Brine is dry_rate / 1000 times the prewet dose; for example 200 and
                            // 30 give 6, and salt_in_brine 6 * 25 / 100 * 1.2 = 1.8. The same
                            // formula is used in the three similar cases below.
                            brine_qty = dry_rate/1000.0 * wet_rate; 
                            salt_in_brine = brine_qty * ch.PercentSodium /100 * ch.BrineDensity;
                        }
                        else if ( stmtHelper.tfetch( "start_spread_dry" ) && dry_rate > 0 ) 
                            rateMode = 1; 
                        else if ( stmtHelper.tfetch( "start_spread_liq" ) && stmtHelper.dfetch( "dose_liq" ) > 0 ) 
                        { 
                            rateMode = 3; 
                            wet_rate = stmtHelper.dfetch( "dose_liq" ); 
                        }
						break;
					
                    case (int)SpreaderData.Treatment.Schmidt: 
                        // Both doses are summed and scaled by 7.5, and the prewet dose by 7. For
                        // example doses 20 and 10 give dry_rate 225 and wet_rate 70, brine 70 /
                        // 1.2 = 58.33, and salt 58.33 * 25 / 100 * 1.2 = 17.5.
                        dry_rate = ( stmtHelper.dfetch( "dose_dry" ) + stmtHelper.dfetch( "dose_prewet" ) ) * 7.5; 
                        if ( stmtHelper.tfetch( "start_prewet" ) && dry_rate > 0 )
                        {
                            rateMode = 2;
                            wet_rate = stmtHelper.dfetch( "dose_prewet" ) * 7;
                            brine_qty = wet_rate / ch.BrineDensity;
                            salt_in_brine = brine_qty * ch.PercentSodium /100 * ch.BrineDensity;
                        }
                        else if (stmtHelper.tfetch("start_spread_dry") && dry_rate > 0 )
                            rateMode = 1;
						break;
					
					case (int)SpreaderData.Treatment.TSoft:
						dry_rate = stmtHelper.dfetch( "dose_dry" ); 
						if (stmtHelper.tfetch("start_prewet") && dry_rate  > 0 ) 
						{ 
							rateMode = 2;
                            wet_rate = stmtHelper.dfetch("dose_prewet");
							brine_qty = dry_rate/1000.0 * wet_rate; 
							salt_in_brine = brine_qty * ch.PercentSodium /100 * ch.BrineDensity;
						}
						else if ( stmtHelper.tfetch("start_spread_dry") && dry_rate > 0 ) 
                             rateMode = 1; 
						else if (stmtHelper.tfetch("start_spread_liq") && stmtHelper.dfetch( "dose_liq") > 0 ) 
						{ 
							rateMode = 3; 
							wet_rate = stmtHelper.dfetch("dose_liq"); 
						}
						break;
					
					case (int)SpreaderData.Treatment.ACE:
                        dry_rate = stmtHelper.dfetch( "dose_dry" ); 
                        if (stmtHelper.tfetch("start_prewet") && dry_rate  > 0 ) 
                        { 
                            rateMode = 2;
                            wet_rate = stmtHelper.dfetch("dose_prewet");
							// Brine divides by density and salt does not multiply by it, so for
							// dry 200, wet 10 and density 1.2, brine is 20 / 1.2 = 16.67 and salt
							// 20 * 25 / 100 = 5.
							brine_qty = ( dry_rate/100 ) * wet_rate * ( 1/ch.BrineDensity ); 
							salt_in_brine = dry_rate/100 * wet_rate * ch.PercentSodium / 100;
						}
						else if ( stmtHelper.tfetch("start_spread_dry") && dry_rate > 0 ) 
                            rateMode = 1; 
						break;

				    case (int)SpreaderData.Treatment.StreetTeam:
                        dry_rate = stmtHelper.dfetch( "dose_dry" ); 
                        if ( stmtHelper.tfetch( "start_prewet" ) && dry_rate > 0 )
                        {
                            rateMode = 2;
                            wet_rate = stmtHelper.dfetch( "dose_prewet" );
                            brine_qty = dry_rate/1000.0 * wet_rate; 
                            salt_in_brine = brine_qty * ch.PercentSodium /100 * ch.BrineDensity;
                        }
                        else if ( stmtHelper.tfetch( "start_spread_dry" ) && dry_rate > 0 ) 
                            rateMode = 1; 
                        else if ( stmtHelper.tfetch( "start_spread_liq" ) && stmtHelper.dfetch( "dose_liq" ) > 0 ) 
                        { 
                            rateMode = 3; 
                            wet_rate = stmtHelper.dfetch( "dose_liq" ); 
                        }
						break;

					case (int)SpreaderData.Treatment.Parker:
						dry_rate = stmtHelper.dfetch( "dose_dry" ); 
						brine_qty = 0; 
						salt_in_brine = 0; 
						wet_rate = 0;
						if ( stmtHelper.tfetch( "start_prewet" ) && dry_rate > 0 )
						{
							rateMode = 2; 
							wet_rate = stmtHelper.dfetch( "dose_prewet" ); 
							// The prewet dose is used as the brine quantity as it stands, without
							// scaling by the dry rate.
							brine_qty = stmtHelper.dfetch( "dose_prewet" ); 
							salt_in_brine = brine_qty * ch.PercentSodium /100 * ch.BrineDensity;
						}
						else if ( stmtHelper.tfetch( "start_spread_dry" ) && dry_rate > 0 ) 
							rateMode = 1; 
						break;

					case (int)SpreaderData.Treatment.OBRAZO:
						dry_rate = stmtHelper.dfetch( "dose_dry" ); brine_qty = 0; salt_in_brine = 0; wet_rate = 0;
						// Dry mode is set whenever spreading is flagged, even at a zero or
						// placeholder rate, unlike the other cases.
						if ( stmtHelper.tfetch( "start_spread_dry" ) ) 
						{
							rateMode = 1; 
						}
						break;

                    case (int)SpreaderData.Treatment.StreetTrax:
						dry_rate = stmtHelper.dfetch( "dose_dry" ); 
						if ( stmtHelper.tfetch("start_prewet") && dry_rate  > 0 ) 
						{ 
							rateMode = 2;
                            wet_rate = stmtHelper.dfetch("dose_prewet");
							brine_qty = dry_rate/1000.0 * wet_rate; 
							salt_in_brine = brine_qty * ch.PercentSodium /100 * ch.BrineDensity;
						}
						else if ( stmtHelper.tfetch("start_spread_dry") && dry_rate > 0 ) 
							rateMode = 1; 
						else if (stmtHelper.tfetch("start_spread_liq") && stmtHelper.dfetch( "dose_liq") > 0 ) 
						{ 
							rateMode = 3; 
							wet_rate = stmtHelper.dfetch("dose_liq"); 
						}
						break;
					
					
				}
				// Each derived value goes to both the iostatus row (sqli) and the activity row
				// (sqld).
				sqli.Add( "brine_qty", brine_qty );
				sqld.Add( "brine_qty", brine_qty );

				sqli.Add( "salt_in_brine", salt_in_brine );				
				sqld.Add( "salt_in_brine", salt_in_brine );

				sqli.Add( "dry_rate", dry_rate );
				sqld.Add( "dry_rate", dry_rate );
				
				sqli.Add( "wet_rate", wet_rate );
				sqld.Add( "wet_rate", wet_rate );

				sqli.Add( "rate_mode", rateMode );
				sqld.Add( "rate_mode", rateMode );

				string whereClause = String.Format( "WHERE hand_code = {0}", handcode );

				// The update is tried first; if DoSQL returns false, hand_code is added and the
				// row inserted. hand_code is only needed for the insert, because the update's
				// WHERE already keys on it.
				if ( !stmt.DoSQL( sqli.BuildUpdate( "UPDATE iostatus with (rowlock)",  whereClause ) ) )
				{
					sqli.Add( "hand_code", handcode );
					stmt.DoSQL( sqli.BuildInsert( "INSERT INTO iostatus" ) );				
				}
				// The GPS diffs must be computed before the activity insert. UpdateSpreaderGPSData
				// also adds the *_diff columns to sqld, so they are stored in spreader_activity.
				// A reread row got its diffs when it was written; the empty sqld has no counters
				// to diff, so the vehicle's baseline is left as it is.
				if ( stmtHelper.Sql != null )
					UpdateSpreaderGPSData( stmt, sqld, handcode );

				// The ODBC {ts '...'} escape is written with doubled braces for String.Format.
				// Seconds precision drops fractions, so two readings in the same second share one
				// row.
				whereClause = String.Format( "WHERE hand_code = {0} and rdate = {{ts '{1}'}}",handcode,d.ToString("yyyy-MM-dd HH:mm:ss"));
				string insertCmd = sqld.BuildInsert("INSERT INTO spreader_activity");

				// An insert that fails falls back to updating the row at this hand code and rdate,
				// adding idate first if the row did not already have it.
				if ( ! stmt.DoSQL(insertCmd)) 
				{
                    if (sqld.FindIndex("idate") == -1) 
                    {
                        sqld.AddNow("idate");
                    }
					string updateCmd = sqld.BuildUpdate( "UPDATE spreader_activity with (rowlock)", whereClause );
					stmt.DoSQL( updateCmd );
				}
			}
		}

		/// <summary>
		/// Copies every stored column of a reading into the cached state, replacing the baseline
		/// that the next reading is diffed against. The *_diff fields are not touched.
		/// </summary>
		private static void FillSpreaderData( SpreaderData fnd, StmtHelper stmt )
		{
			fnd.rdate = stmt.dtfetch( "rdate" );
			fnd.unit_num = stmt.fetch( "unit_num" );
			
			fnd.start_spread_dry = stmt.tfetch( "start_spread_dry" );
			fnd.start_spread_liq = stmt.tfetch( "start_spread_liq" );
			fnd.start_prewet = stmt.tfetch( "start_prewet" );
			
			fnd.dose_dry = stmt.dfetch( "dose_dry" );
			fnd.dose_liq = stmt.dfetch( "dose_liq" );			
			fnd.dose_prewet = stmt.dfetch( "dose_prewet" );
			fnd.dose_max_dry = stmt.tfetch( "dose_max_dry" );

			fnd.trip_distance = stmt.dfetch( "trip_distance" );
			fnd.distance = stmt.dfetch( "distance" );
			fnd.distance_liq = stmt.dfetch( "distance_liq" );
			fnd.distance_mat1 = stmt.dfetch( "distance_mat1" );
			fnd.distance_mat2 = stmt.dfetch( "distance_mat2" );
			
			fnd.amount_dry = stmt.dfetch( "amount_dry" );
			fnd.amount_dry_mat1 = stmt.dfetch( "amount_dry_mat1" );
			fnd.amount_dry_mat2 = stmt.dfetch( "amount_dry_mat2" );
			fnd.amount_liq = stmt.dfetch( "amount_liq" );
			fnd.amount_prewet = stmt.dfetch( "amount_prewet" );
			fnd.amount_blast_dry = stmt.dfetch( "amount_blast_dry" );
			fnd.amount_blast_liq = stmt.dfetch( "amount_blast_liq" );

			fnd.width_dry = stmt.dfetch( "width_dry" );
			fnd.width_liq = stmt.dfetch( "width_liq" );
			
			fnd.material_dry = stmt.ifetch( "material_dry" );
			fnd.material_liq = stmt.ifetch( "material_liq" );

			fnd.alarm_status = stmt.ifetch( "alarm_status" );
			fnd.spreader_type = stmt.ifetch( "spreader_type" );
			fnd.dry_rate = stmt.dfetch( "dry_rate" );
			fnd.wet_rate = stmt.dfetch( "wet_rate" );
			fnd.rate_mode = stmt.ifetch( "rate_mode" );

			fnd.left_spinner = stmt.tfetch( "left_spinner" );
			fnd.right_spinner = stmt.tfetch( "right_spinner" );
		}

		/// <summary>
		/// Returns the cached SpreaderData for a hand code, creating it on the first call. The
		/// entry is added to spreaderData either way, so the database is read at most once per hand
		/// code.
		/// </summary>
		public static SpreaderData GetSpreaderData( SqlStmt stmt, int hc )
		{
			SpreaderData fnd = spreaderData.Find( delegate( SpreaderData x ) { return x.hand_code == hc; } );

			if ( fnd == null )
			{
				fnd = new SpreaderData();
				fnd.hand_code  = hc;

				// The latest spreader_activity row, by highest id, becomes the baseline so
				// counters read after a restart diff against the last stored values.
				if ( stmt.DoSQLFormat( "SELECT TOP 1 * FROM spreader_activity WHERE hand_code = {0} ORDER BY id DESC", hc ) )
				{
					StmtHelper stmtHelper = new StmtHelper( null, stmt );
					FillSpreaderData( fnd, stmtHelper );
					// The diffs are cleared so the reread baseline carries no delta into a
					// spreader_gps row built from it.
					fnd.trip_distance_diff = 0;
					fnd.spread_distance_diff = 0;
					fnd.spread_distance_diff_liq = 0;
					fnd.spread_distance_diff_mat1 = 0;
					fnd.spread_distance_diff_mat2 = 0;
					fnd.amount_dry_diff = 0;
					fnd.amount_dry_diff_mat1 = 0;
					fnd.amount_dry_diff_mat2 = 0;
					fnd.amount_liq_diff = 0;
					fnd.amount_prewet_diff = 0;
					fnd.amount_blast_dry_diff = 0;
					fnd.amount_blast_liq_diff = 0;
					spreaderData.Add( fnd );
				}
				else
				{
					// With no history, a freshly constructed SpreaderData with only hand_code set
					// becomes the baseline.
					spreaderData.Add( fnd );
				}
			}

			return fnd;
		}
		
		/// <summary>
		/// spreaderFlag true means a spreader reading: the rdate, diffs and obrazo_* flags come
		/// from the stored state. False means a plain GPS point: the rdate and odometer come from
		/// the reading, the diffs are 0, and plow/wing/tow come from the plain columns.
		/// </summary>
		public static SqlHelper BuildSpreaderData( SpreaderData sd, StmtHelper sql, bool spreaderFlag )
		{
			// Column order differs between the branches: rdate and odometer are added before
			// unit_num for GPS points and after it for spreader readings.
			SqlHelper sqlSp = new SqlHelper( SqlHelper.dbType.SqlServer );
			sqlSp.Add( "spreader_flag", spreaderFlag );
			sqlSp.Add( "speed", sql.dfetch( "speed" ) );
			sqlSp.Add( "latitude", sql.dfetch( "latitude" ) );
			sqlSp.Add( "longitude", sql.dfetch( "longitude" ) );
			sqlSp.Add( "degrees", sql.dfetch( "degrees" ) );
			sqlSp.Add( "temp_air", sql.dfetch( "temp_air" ) );
			sqlSp.Add( "temp_road", sql.dfetch( "temp_road" ) );

			// Spreader rows carry obrazo_* columns; plain GPS points name them plow, wing and tow.
			sqlSp.Add( "obrazo_plow", spreaderFlag ? sql.tfetch( "obrazo_plow" ) : sql.tfetch( "plow" ) );
			sqlSp.Add( "obrazo_wing", spreaderFlag ? sql.tfetch( "obrazo_wing" ) : sql.tfetch( "wing" ) );
			sqlSp.Add( "obrazo_tow", spreaderFlag ? sql.tfetch( "obrazo_tow" ) : sql.tfetch( "tow" ) );
			sqlSp.AddNow( "idate" );

			sqlSp.Add( "hand_code", sd.hand_code );
			if ( !spreaderFlag )
			{
				sqlSp.Add( "rdate", sql.dtfetch( "rdate" ) );
				sqlSp.Add( "odometer", sql.dfetch( "odometer" ) );
			}

			// unit_num is always written as an empty string, whatever the reading holds.
			sqlSp.Add( "unit_num", string.Empty );
			
			if ( spreaderFlag )
			{
				sqlSp.Add( "rdate", sd.rdate );
				// Spreader rows take rdate from the cached state, which FillSpreaderData has just
				// set to this reading's rdate, and store odometer as 0.
				sqlSp.Add( "odometer", 0 );
				sqlSp.Add( "trip_distance_diff", sd.trip_distance_diff );
				sqlSp.Add( "spread_distance_diff", sd.spread_distance_diff );
				sqlSp.Add( "spread_distance_diff_liq", sd.spread_distance_diff_liq );
				sqlSp.Add( "spread_distance_diff_mat1", sd.spread_distance_diff_mat1 );
				sqlSp.Add( "spread_distance_diff_mat2", sd.spread_distance_diff_mat2 );
			
				sqlSp.Add( "amount_dry_diff", sd.amount_dry_diff );
				sqlSp.Add( "amount_dry_diff_mat1", sd.amount_dry_diff_mat1 );
				sqlSp.Add( "amount_dry_diff_mat2", sd.amount_dry_diff_mat2 );
				sqlSp.Add( "amount_liq_diff", sd.amount_liq_diff );
				sqlSp.Add( "amount_prewet_diff", sd.amount_prewet_diff );
				sqlSp.Add( "amount_blast_dry_diff", sd.amount_blast_dry_diff );
				sqlSp.Add( "amount_blast_liq_diff", sd.amount_blast_liq_diff );
			}
			else
			{
				sqlSp.Add( "trip_distance_diff", 0 );
				sqlSp.Add( "spread_distance_diff", 0 );
				sqlSp.Add( "spread_distance_diff_liq", 0 );
				sqlSp.Add( "spread_distance_diff_mat1", 0 );
				sqlSp.Add( "spread_distance_diff_mat2", 0 );

				sqlSp.Add( "amount_dry_diff", 0 );
				sqlSp.Add( "amount_dry_diff_mat1", 0 );
				sqlSp.Add( "amount_dry_diff_mat2", 0 );
				sqlSp.Add( "amount_liq_diff", 0 );
				sqlSp.Add( "amount_prewet_diff", 0 );
				sqlSp.Add( "amount_blast_dry_diff", 0 );
				sqlSp.Add( "amount_blast_liq_diff", 0 );
			}

			// The spreading state after the diffs comes from the cached state in both branches, so
			// a GPS point repeats the last spreader reading's flags, doses and rates.
			sqlSp.Add( "start_spread_dry", sd.start_spread_dry );
			sqlSp.Add( "start_spread_liq", sd.start_spread_liq );
			sqlSp.Add( "start_prewet", sd.start_prewet );
			sqlSp.Add( "dose_dry", sd.dose_dry );
			sqlSp.Add( "dose_liq", sd.dose_liq );
			sqlSp.Add( "dose_prewet", sd.dose_prewet );
			sqlSp.Add( "dose_max_dry", sd.dose_max_dry );
			sqlSp.Add( "width_dry", sd.width_dry );
			sqlSp.Add( "width_liq", sd.width_liq );
			sqlSp.Add( "material_dry", sd.material_dry );
			sqlSp.Add( "material_liq", sd.material_liq );
			sqlSp.Add( "alarm_status", sd.alarm_status );
			sqlSp.Add( "spreader_type", sd.spreader_type );
			sqlSp.Add( "dry_rate", sd.dry_rate );
			sqlSp.Add( "wet_rate", sd.wet_rate );
			sqlSp.Add( "rate_mode", sd.rate_mode );

			sqlSp.Add( "left_spinner", sd.left_spinner );
			sqlSp.Add( "right_spinner", sd.right_spinner );
			return sqlSp;
		}

		/// <summary>
		/// Computes how far each counter moved since the cached baseline, stores the deltas in both
		/// the cache and sqlSp, then makes this reading the new baseline. Deltas outside a
		/// plausible range become 0. A spreader_gps row is written when customerData allows it.
		/// </summary>
		public static void UpdateSpreaderGPSData( SqlStmt stmt, SqlHelper sqlSp, int hc )
		{
			// Looked up before the lock is taken; creating the entry may query spreader_activity.
			SpreaderData sd = GetSpreaderData( stmt, hc );
			SqlHelper sqlSpG = null;

			LockIt.EnterWriteLock();
			try
			{
				StmtHelper sdh = new StmtHelper( sqlSp, null );
				double tripDist = 0;
				double spreadDist = 0;
				double spreadDistLiq = 0;
				double spreadDistMat1 = 0;
				double spreadDistMat2 = 0;
				double amountDry = 0;
				double amountDryMat1 = 0;
				double amountDryMat2 = 0;
				double amountLiq = 0;
				double amountPrewet = 0;
				double amountBlastDry = 0;
				double amountBlastLiq = 0;

				// Trip distance has no positive-baseline guard. With baseline 0 a first reading of
				// 5 gives 5, while 50 fails the 10 limit and gives 0.
				tripDist = sdh.dfetch( "trip_distance" ) - sd.trip_distance;
				// sanity check
				if ( tripDist < 0 || tripDist > 10.0 )
				{
					tripDist = 0;
				}

				bool skipSpreadCalc = false;
				// For this type, switching between rate modes 2 and 3 in either direction skips
				// every spread-distance and amount diff for this reading.
				if ( sd.spreader_type == (int)SpreaderData.Treatment.TSoft ) 
				{
					skipSpreadCalc = ( ( sd.rate_mode == 3 && sdh.ifetch( "rate_mode" ) == 2 ) || 
										( sd.rate_mode == 2 && sdh.ifetch( "rate_mode" ) == 3 ) );
				}

				// For this type, a nonzero cached liquid width skips the same diffs. Each check
				// applies to one type only, so neither overrides the other.
				if ( sd.spreader_type == (int)SpreaderData.Treatment.StreetTeam ) 
				{
					skipSpreadCalc = ( sd.width_liq != 0 );
				}

				if ( !skipSpreadCalc )
				{
					// Spread distances are diffed only when both new and baseline values are
					// positive. For example 120.4 to 120.9 gives 0.5, and a counter reset to 3.2
					// gives a negative value and becomes 0.
					if ( sdh.dfetch( "distance" ) > 0  && sd.distance > 0)
					{
						spreadDist = sdh.dfetch( "distance" ) - sd.distance;
						// sanity check
						if ( spreadDist < 0 || spreadDist > 10.0 )
						{
							spreadDist = 0;
						}
					}

					if ( sdh.dfetch( "distance_liq" ) > 0 && sd.distance_liq > 0 )
					{
						spreadDistLiq = sdh.dfetch( "distance_liq" ) - sd.distance_liq;
						// sanity check
						if ( spreadDistLiq < 0 || spreadDistLiq > 10.0 )
						{
							spreadDistLiq = 0;
						}
					}

					if ( sdh.dfetch( "distance_mat1" ) > 0 && sd.distance_mat1 > 0 )
					{
						spreadDistMat1 = sdh.dfetch( "distance_mat1" ) - sd.distance_mat1;
						// sanity check
						if ( spreadDistMat1 < 0 || spreadDistMat1 > 10.0 )
						{
							spreadDistMat1 = 0;
						}
					}

					if ( sdh.dfetch( "distance_mat2" ) > 0 && sd.distance_mat2 > 0 )
					{
						spreadDistMat2 = sdh.dfetch( "distance_mat2" ) - sd.distance_mat2;
						// sanity check
						if ( spreadDistMat2 < 0 || spreadDistMat2 > 10.0 )
						{
							spreadDistMat2 = 0;
						}
					}

					// For the StreetTeam type, amounts are diffed only when the dry material is
					// unchanged, so a material switch reports no amount for that reading.
					if ( sd.spreader_type != (int)SpreaderData.Treatment.StreetTeam || 
						sd.material_dry == sdh.ifetch("material_dry") )
                    {
                        amountDry = sdh.dfetch( "amount_dry" ) - sd.amount_dry;
                        // sanity check
                        if ( amountDry < 0 || amountDry > 2000 )
                        {
                            amountDry = 0;
                        }

                        amountDryMat1 = sdh.dfetch( "amount_dry_mat1" ) - sd.amount_dry_mat1;
                        // sanity check
                        if ( amountDryMat1 < 0 || amountDryMat1 > 2000 )
                        {
                            amountDryMat1 = 0;
                        }

                        amountDryMat2 = sdh.dfetch( "amount_dry_mat2" ) - sd.amount_dry_mat2;
                        // sanity check
                        if ( amountDryMat2 < 0 || amountDryMat2 > 2000 )
                        {
                            amountDryMat2 = 0;
                        }

                        amountBlastDry = sdh.dfetch( "amount_blast_dry" ) - sd.amount_blast_dry;
                        // sanity check
                        if ( amountBlastDry < 0 || amountBlastDry > 2000 )
                        {
                            amountBlastDry = 0;
                        }

                        // Liquid and prewet amounts need the same nonzero rate mode in both
                        // readings. Mode 3 diffs amount_liq, and modes 1 or 2 diff amount_prewet.
                        if ( sd.rate_mode == sdh.ifetch( "rate_mode" ) && sd.rate_mode != 0 )
                        {
                            if ( sd.rate_mode == 3 ) // liq spread
                            {
								amountLiq = sdh.dfetch( "amount_liq" ) - sd.amount_liq;
								// sanity check
								if ( amountLiq < 0 || amountLiq > 200 )
								{
									amountLiq = 0;
								}
                            }
                            else
                            {
                                amountPrewet = sdh.dfetch( "amount_prewet" ) - sd.amount_prewet;
                                // sanity check
                                if ( amountPrewet < 0 || amountPrewet > 100 )
                                {
                                    amountPrewet = 0;
                                }
                            }

                            amountBlastLiq = sdh.dfetch( "amount_blast_liq" ) - sd.amount_blast_liq;
                            // sanity check
                            if ( amountBlastLiq < 0 || amountBlastLiq > 100 )
                            {
                                amountBlastLiq = 0;
                            }
                        }
                    }
				}

				// The deltas go into the cache so BuildSpreaderData can copy them, and into sqlSp
				// so spreader_activity stores them.
				sd.trip_distance_diff = tripDist;
				sd.spread_distance_diff = spreadDist;
				sd.spread_distance_diff_liq = spreadDistLiq;
				sd.spread_distance_diff_mat1 = spreadDistMat1;
				sd.spread_distance_diff_mat2 = spreadDistMat2;
				sd.amount_dry_diff = amountDry;
				sd.amount_dry_diff_mat1 = amountDryMat1;
				sd.amount_dry_diff_mat2 = amountDryMat2;
				sd.amount_liq_diff = amountLiq;
				sd.amount_prewet_diff = amountPrewet;
				sd.amount_blast_dry_diff = amountBlastDry;
				sd.amount_blast_liq_diff = amountBlastLiq;

				sqlSp.Add( "trip_distance_diff", tripDist );
				sqlSp.Add( "spread_distance_diff", spreadDist );
				sqlSp.Add( "spread_distance_diff_liq", spreadDistLiq);
				sqlSp.Add( "spread_distance_diff_mat1", spreadDistMat1 );
				sqlSp.Add( "spread_distance_diff_mat2", spreadDistMat2 );
				sqlSp.Add( "amount_dry_diff", amountDry );
				sqlSp.Add( "amount_dry_diff_mat1", amountDryMat1 );
				sqlSp.Add( "amount_dry_diff_mat2", amountDryMat2 );
				sqlSp.Add( "amount_liq_diff", amountLiq );
				sqlSp.Add( "amount_prewet_diff", amountPrewet );
				sqlSp.Add( "amount_blast_dry_diff", amountBlastDry );
				sqlSp.Add( "amount_blast_liq_diff", amountBlastLiq );

				// Must follow the diff steps, because it overwrites the baseline counters they
				// subtract from.
				FillSpreaderData( sd, sdh );

				// Built while the lock is still held so it reads a consistent cached state; the
				// insert runs after release.
				if ( customerData.SpreadGPSFlag )
				{
					sqlSpG = BuildSpreaderData( sd, sdh, true );
				}
			}
			finally
			{
				LockIt.ExitWriteLock();
			}

			if ( sqlSpG != null )
			{
				// A failed insert falls back to an update keyed on the new cached rdate, which
				// this reading's FillSpreaderData just set.
				if ( !stmt.DoSQL( sqlSpG.BuildInsert( "INSERT INTO spreader_gps") ))
				{
					string whereClause = String.Format( "WHERE hand_code = {0} and rdate = {{ts '{1}'}}", sd.hand_code, sd.rdate.ToString( "yyyy-MM-dd HH:mm:ss" ) );
					
					stmt.DoSQL( sqlSpG.BuildUpdate( "UPDATE spreader_gps", whereClause ) );
				}
			}
		}

		/// <summary>
		/// Stores a plain GPS point that repeats the last spreader state for the hand code, with
		/// zero diffs. The cached baseline is read but not changed.
		/// </summary>
		public static void CreateSpreaderGPSData( SqlStmt stmt, StmtHelper stmtHelper, int hc, DateTime dt ) 
        {
			SpreaderData sd = GetSpreaderData( stmt, hc );
			SqlHelper sqlSpG = null;

			LockIt.EnterWriteLock();
			try
			{
				// Only the row build needs the lock; GetSpreaderData and the SQL run outside it.
				sqlSpG = BuildSpreaderData( sd, stmtHelper, false );
			}
			finally
			{
				LockIt.ExitWriteLock();
			}

			if (sqlSpG != null) 
			{
				if ( stmtHelper.Stmt != null )
				{
					// When the reading comes from a statement, an existing spreader_gps row at hc
					// and dt is looked up first, and BuildCmd then builds an insert or an update
					// depending on the result.
					string whereClause = string.Format( "WHERE hand_code = {0} and rdate = {1}", hc, SqlHelper.timeStamp( dt ) );
					bool insert = !stmt.DoSQLFormat( "SELECT id FROM spreader_gps {0}", whereClause );
					string cmdStr = sqlSpG.BuildCmd( "spreader_gps", insert, whereClause );
					stmt.DoSQL( cmdStr);
				}
				else
				{
					// For a hand-built reading the row is inserted with no existence check.
					stmt.DoSQL( sqlSpG.BuildInsert( "INSERT INTO spreader_gps" ) );
				}
			}
		}
	}
}

/*
 * Decodes telemetry packets from field devices and writes them to database tables. ProcessPacket
 * is the entry point. It opens a connection for the packet, reads the command byte at offset 0,
 * and passes the buffer and a payload offset to one Save* routine, or to MultiMessage, which walks
 * several length-prefixed sub-messages through the same routines. Each Save* routine moves a
 * cursor through the payload with the Get* readers and collects columns in a SqlHelper. It then
 * runs inserts, updates or upserts, usually after CheckHandheld and a GetUnitNum lookup. The
 * routines share the per-call mConn, the optional dConn and mHandler.oraConn copy targets, and
 * handler-wide lists, flags and counters in mHandler and Global.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Runtime.InteropServices;
using NorleRio;

namespace VelvaTor
{
/// <summary>
/// Holds one packet at a time. ProcessPacket replaces mConn on every call, and all private routines
/// below read and write through that connection.
/// </summary>
class Process
{
	/// <summary>
	/// Database wrapper built fresh in ProcessPacket around a new SqlConnection. It is only valid
	/// during that call, because the finally block closes the underlying connection.
	/// </summary>
	private SqlConn mConn;
	/// <summary>
	/// Set true at the start of ProcessPacket and false as the last step of its finally block.
	/// Volatile, so other threads reading it see the current value without locking.
	/// </summary>
	public volatile bool InUse;
	/// <summary>
	/// Used to open a new SqlConnection for every packet. Nothing here keeps a connection open
	/// between packets.
	/// </summary>
	public string ConnectionString;

	public MessLog Mess;
	/// <summary>
	/// Optional second connection. When it is non-null and the device's handheld row has dup_flag
	/// set, GPS, spreader and login data are also written there.
	/// </summary>
	public SqlConn dConn;
	/// <summary>
	/// Owner that supplies shared per-handler state: gpsInfo cache, oraConn, unit and spreader
	/// flags, the busy counter and the completion events signalled by ProcessPacket.
	/// </summary>
	public Handler mHandler;

	// Convert degrees to radians
	private Double deg2rad(Double deg)
	{
		return (deg * Math.PI / 180.0);
	}

	// Convert radians to degrees
	private Double rad2deg(Double rad)
	{
		return (rad / Math.PI * 180.0);
	}

	// Calculate distance between two given points.
	// The distance calculated is between center points of the locations.
	// No building, terrain, or transportation network info is taken into account
	// when you use this method.
	private Double distance(Double lat1, Double lon1, Double lat2, Double lon2,
	                        char uofm)
	{
		Double theta, dist;
		theta = lon1 - lon2;
		// Spherical law of cosines: the cosine of the central angle between the two points, built
		// from both latitudes and the longitude difference theta.
		dist = Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2)) +
		       Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) *
		       Math.Cos(deg2rad(theta));
		// Rounding can take the same position a hair above 1, where Acos gives NaN.
		dist = Math.Acos(Math.Min(dist, 1.0));
		dist = rad2deg(dist);
		// Converts the angle in degrees to statute miles (60 nautical miles per degree, 1.1515
		// miles per nautical mile). Example: two points one degree of latitude apart give 69.09
		// miles, which becomes about 111.19 with 'K' (kilometres) or 60.0 with 'N'. Any other unit
		// letter returns miles.
		dist = dist * 60.0 * 1.1515;
		if (uofm == 'K')
			dist *= 1.609344;
		else if (uofm == 'N')
			dist *= 0.8684;
		return (dist);
	}



	/// <summary>
	/// Formats len bytes starting at pos as an upper-case hex literal. Example: bytes 0x1A, 0x02
	/// give "0x1A02". The caller must keep pos + len within the array, because there is no range
	/// check.
	/// </summary>
	private String GetImage(byte[] b, int pos, int len)
	{
		StringBuilder stmp = new StringBuilder(len * 2 + 2);
		stmp.Append("0x");
		for (int i = pos; i < len + pos; i++)
			stmp.AppendFormat("{0:X2}", b[i]);
		return stmp.ToString();
	}

	/// <summary>
	/// Looks up one vehicles row by hand code. It returns unit_num, with empty string and false/0
	/// defaults when no row matches. The tow hand code and tow unit number are only read when the
	/// row's dj_tow_dup flag is true, so towHc stays 0 for ordinary vehicles, and SaveDorvetixData
	/// uses that 0 to skip its second row.
	/// </summary>
	private string GetUnitNum(SqlStmt stmt, int devId, out bool obdii_diesel, out int towHc, out string towUnitNum, out string userName)
	{
		obdii_diesel = false;
		towHc = 0;
		towUnitNum = string.Empty;
		userName = string.Empty;
		string unitNum = "";

		// The statement passed in is left positioned on this row. Callers that pass their own stmt
		// reuse it afterwards for unrelated SQL, so the vehicle row must be fetched before that.
		if (stmt.DoSQL(String.Format("SELECT unit_num, obdii_diesel, dj_tow_dup, tow_hand_code, tow_plow_unit, user_name FROM vehicles with (nolock) WHERE hand_code = {0}", devId))) {
			unitNum = stmt.fetch("unit_num");
			obdii_diesel = stmt.tfetch("obdii_diesel");
			userName = stmt.fetch("user_name");
			if (stmt.tfetch("dj_tow_dup")) {
				towHc = stmt.ifetch("tow_hand_code");
				towUnitNum = stmt.fetch("tow_plow_unit");
			}
		}
		return unitNum;
	}

    /// <summary>
    /// Convenience overloads that take the device id from the packet and drop the out values the
    /// caller does not need. All of them end in the int-based lookup above.
    /// </summary>
    private string GetUnitNum(SqlStmt stmt, TCPPacketBuffer b, out bool obdii_diesel, out int towHc, out string towUnitNum)
    {
        string userName;
        return GetUnitNum(stmt, b.DevId, out obdii_diesel, out towHc, out towUnitNum, out userName);
    }

    private string GetUnitNum(SqlStmt stmt, TCPPacketBuffer b, out bool obdii_diesel, out int towHc, out string towUnitNum, out string userName)
    {
        return GetUnitNum(stmt, b.DevId, out obdii_diesel, out towHc, out towUnitNum, out userName);
    }

	private string GetUnitNum(SqlStmt stmt, TCPPacketBuffer b, out bool obdii_diesel)
	{
		int towHc;
		string towUnitNum;
		string userName;
		return GetUnitNum(stmt, b.DevId, out obdii_diesel, out towHc, out towUnitNum, out userName);
	}

	private string GetUnitNum(SqlStmt stmt, TCPPacketBuffer b)
	{
		bool obdii_diesel;
		return GetUnitNum(stmt, b, out obdii_diesel);
	}

	/// <summary>
	/// Unlike the string-returning overloads, this one returns the open statement, positioned on
	/// the joined vehicles and vehicle_type row. Callers read further columns from it (gps_odom,
	/// engine_input, vehicle) and must Close it themselves.
	/// </summary>
	private SqlStmt GetUnitNum(TCPPacketBuffer b, out string unitNum, out bool obdii_diesel, out string userName)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		obdii_diesel = false;
		unitNum = string.Empty;
		userName = string.Empty;
		if (stmt.DoSQL(String.Format("SELECT * FROM vehicles, vehicle_type with (nolock) WHERE vehicles.hand_code = {0} and vehicles.type = vehicle_type.type", b.DevId))) {
			unitNum = stmt.fetch("unit_num");
			userName = stmt.fetch("user_name");
			obdii_diesel = stmt.tfetch("obdii_diesel");
		}
		return stmt;
	}

	/// <summary>
	/// Same joined lookup, exposing tow_hand_code. The returned statement stays open and belongs to
	/// the caller.
	/// </summary>
	private SqlStmt GetUnitNum(TCPPacketBuffer b, out string unitNum, out int towHandcode)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		towHandcode = 0;
		unitNum = string.Empty;
		if (stmt.DoSQL(String.Format("SELECT * FROM vehicles, vehicle_type with (nolock) WHERE vehicles.hand_code = {0} and vehicles.type = vehicle_type.type", b.DevId))) {
			unitNum = stmt.fetch("unit_num");
			towHandcode = stmt.ifetch("tow_hand_code");
		}
		return stmt;
	}

	/// <summary>
	/// Joined lookup used by SaveECMData for odometer scaling. When no row is found the caller gets
	/// factor 0.005 and selector 4 rather than zeros, so ConvertOdom still scales and odom4 is
	/// still the chosen odometer.
	/// </summary>
	private SqlStmt GetUnitNum(TCPPacketBuffer b, out string unitNum, out bool obdii_diesel, out double odomFact, out int odomSelect)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		obdii_diesel = false;
		unitNum = string.Empty;
		odomFact = 0.005;
		odomSelect = 4;
		if (stmt.DoSQL(String.Format("SELECT * FROM vehicles, vehicle_type with (nolock) WHERE vehicles.hand_code = {0} and vehicles.type = vehicle_type.type", b.DevId))) {
			unitNum = stmt.fetch("unit_num");
			obdii_diesel = stmt.tfetch("obdii_diesel");
			odomFact = stmt.dfetch("odom_fact");
			odomSelect = stmt.ifetch("odom_select");
		}

		return stmt;
	}

	/// <summary>
	/// Discards the diesel flag. Used by the GPS and satellite-position savers, which then read
	/// gps_odom and engine_input from the returned statement.
	/// </summary>
	private SqlStmt GetUnitNum(TCPPacketBuffer b, out string unitNum, out string userName)
	{
		bool obdii_diesel;
		return GetUnitNum(b, out unitNum, out obdii_diesel, out userName);
	}


	/// <summary>
	/// Every fixed-width reader below follows one pattern. It reads at p with BitConverter in
	/// machine byte order, returns 0 if the read fails (for example past the end of the buffer),
	/// and still advances p by the type's size so later fields stay at their fixed offsets.
	/// </summary>
	private int GetInt32(byte[] buf, ref int p)
	{
		int retVal = 0;
		try {
			retVal = BitConverter.ToInt32(buf, p);
		} catch {
		}
		// Marshal.SizeOf of an int is 4, so the cursor moves 4 bytes whether or not the read
		// succeeded.
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	private uint GetUInt32(byte[] buf, ref int p)
	{
		uint retVal = 0;
		try {
			retVal = BitConverter.ToUInt32(buf, p);
		} catch {
		}
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	/// <summary>
	/// Reads a big-endian 32-bit value by reversing the four bytes in place and then reading
	/// little-endian. The packet buffer is changed as a side effect, so the same bytes read a
	/// second time give a different result. Example: bytes 00 00 01 02 become 02 01 00 00 and read
	/// as 258.
	/// </summary>
	private uint GetUInt32BigEndian(byte[] buf, ref int p)
	{
		uint retVal = 0;
		try {
			//change first byte for lsb msb.
			byte swap = buf[p];
			buf[p] = buf[p + 3];
			buf[p + 3] = swap;
			//change second byte for msb next to lsb.
			swap = buf[p + 1];
			buf[p + 1] = buf[p + 2];
			buf[p + 2] = swap;

			retVal = BitConverter.ToUInt32(buf, p);
		} catch {
		}
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	private short GetShort(byte[] buf, ref int p)
	{
		short retVal = 0;
		try {
			retVal = BitConverter.ToInt16(buf, p);
		} catch {
		}
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	private UInt16 GetUInt16(byte[] buf, ref int p)
	{
		UInt16 retVal = 0;
		try {
			retVal = BitConverter.ToUInt16(buf, p);
		} catch {
		}
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	private float GetFloat(byte[] buf, ref int p)
	{
		float retVal = 0;
		try {
			retVal = BitConverter.ToSingle(buf, p);
		} catch {
		}
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	/// <summary>
	/// Returns a one-character ASCII string. There is no try block, so a position past the buffer
	/// throws instead of yielding a default.
	/// </summary>
	private String GetChar(byte[] buf, ref int p)
	{
		String retVal = Encoding.ASCII.GetString(buf, p, 1);
		p += 1;
		return retVal;
	}



	/// <summary>
	/// Same read as GetUInt16: a little-endian 16-bit unsigned value, 0 on failure, cursor plus 2.
	/// </summary>
	private UInt16 GetWord(byte[] buf, ref int p)
	{
		UInt16 retVal = 0;
		try {
			retVal = BitConverter.ToUInt16(buf, p);
		} catch {
		}
		p += Marshal.SizeOf(retVal);
		return retVal;
	}

	/// <summary>
	/// Bit 0 is the least significant bit of b[start]. The position is not advanced, so callers
	/// read several bits from one byte and then step past it themselves.
	/// </summary>
	private bool GetBoolBit(byte[] b, int start, int bit)
	{
		return ((b[start] & (1 << bit)) != 0);
	}

	/// <summary>
	/// Parses text as an integer and treats only positive values as true. "0", negatives and
	/// non-numeric text (which makes Convert throw) all give false.
	/// </summary>
	private bool ValToBool(string val)
	{
		bool retVal = false;
		try {
			retVal = Convert.ToInt32(val) > 0;
		} catch {
		}
		return retVal;
	}

	/// <summary>
	/// Try to encode the DateTime from the stream
	/// </summary>
	private DateTime TryToEncode(byte[] data, ref int p)
	{
		// Six bytes in order year-2000, month, day, hour, minute, second. Example: a year byte of
		// n gives year 2000 + n. An impossible combination such as month 0 returns
		// DateTime.MinValue silently, and the cursor always moves 6 bytes.
		DateTime dt = DateTime.MinValue;
		try {
			dt = new DateTime(data[p] + 2000, data[p + 1], data[p + 2],
			                  data[p + 3], data[p + 4], data[p + 5]);
		} catch {
		}
		p += 6;
		return dt;
	}

	/// <summary>
	/// Same six-byte layout as TryToEncode, but a bad date is logged. If the buffer ends early, p
	/// has only moved past the bytes actually read.
	/// </summary>
	private DateTime MyEncodeDate(byte[] buf, ref int p)
	{
		DateTime dt = DateTime.MinValue;
		try {
			int year = buf[p++] + 2000;
			int month = buf[p++];
			int day = buf[p++];
			// Only the low five bits of the hour byte are used (0–31), so flag bits above them do
			// not affect the time.
			int hour = buf[p++] & 0x1f;
			int minute = buf[p++];
			int second = buf[p++];
			dt = new DateTime(year, month, day, hour, minute, second);
		} catch {
			Global.messLog.Flush("Warning! Bad date");
		}
		return dt;
	}

	/// <summary>
	/// Keeps the calendar date of dt and replaces the time with three bytes: hour (low five bits),
	/// minute, second. It returns MinValue and logs on an invalid time. Day rollover is left to the
	/// caller.
	/// </summary>
	private DateTime MyEncodeTime(DateTime dt, byte[] buf, ref int p)
	{
		DateTime dt2 = DateTime.MinValue;
		try {
			int hour = buf[p++] & 0x1f;
			int minute = buf[p++];
			int second = buf[p++];
			dt2 = new DateTime(dt.Year, dt.Month, dt.Day, hour, minute, second);
		} catch {
			Global.messLog.Flush("Warning! Bad time");
		}

		return dt2;
	}

	/// <summary>
	/// Closes the newest open event of this type for the device. It selects the newest row from the
	/// last day, and only if its duration is still 0 it writes end position and heading, duration
	/// as seconds from the start rdate to pdate, and resets mail_sent. Example: start 10:00:00,
	/// pdate 10:05:30 gives 330.
	/// </summary>
	private void UpdateEvent(TCPPacketBuffer b, int eventType, Double lat,
	                         Double lon, int deg, DateTime pdate)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		// Get most recent event
		if (stmt.DoSQL(string.Format("SELECT TOP 1 * FROM vpmevents with (nolock) WHERE hand_code = {0} and event_type = {1}" + 
		                             " and rdate >= getdate() - 1 ORDER BY id DESC", b.DevId, eventType)) &&
		    stmt.ifetch("duration") == 0) {
			int eventId = stmt.ifetch("id");
			double duration;
			// Both times are turned into tick spans so that their difference in seconds can be
			// taken directly. A pdate earlier than rdate gives a negative duration.
			TimeSpan diff = TimeSpan.FromTicks(pdate.Ticks);
			duration = diff.Subtract(TimeSpan.FromTicks(stmt.dtfetch("rdate").Ticks)).TotalSeconds;
			helper.Add("elatitude", lat);
			helper.Add("elongitude", lon);
			helper.Add("edegrees", deg);
			helper.Add("duration", duration);
			helper.Add("mail_sent", false);
			stmt.DoSQL(helper.BuildUpdate("UPDATE vpmevents with (rowlock)", String.Format("WHERE id = {0}", eventId)));
		}
		stmt.Close();
	}

	/// <summary>
	/// Opens an event while avoiding duplicates. If the newest event of this type in the last day
	/// is still open (duration 0), a new one is only started once the device has moved at least 0.2
	/// km. In that case the old one is closed first. If the newest event is already closed, or none
	/// exists, a new one is added at once.
	/// </summary>
	private void AddTimedEvent(TCPPacketBuffer b, int eventType, Double lat, Double lon, int deg, DateTime pdate)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		try {
			// Get most recent event
			if (stmt.DoSQL(string.Format("SELECT TOP 1 * FROM vpmevents with (nolock) WHERE hand_code = {0} and event_type = {1}" +
			                             " and rdate >= getdate() - 1 ORDER BY id DESC", b.DevId, eventType))) {
				if (stmt.ifetch("duration") == 0) {
					Double lat1 = stmt.dfetch("latitude");
					Double lon1 = stmt.dfetch("longitude");
					// Add new event only if distance >= 0.2 kilometer
					Double dist = distance(lat1, lon1, lat, lon, 'K');
					// Below 0.2 km nothing is written, so the existing open event keeps its
					// original start point.
					if (dist >= 0.2) {
						UpdateEvent(b, eventType, lat, lon, deg, pdate);
						AddManualEvent(b, eventType, lat, lon, deg, pdate);
					}
				} else {
					AddManualEvent(b, eventType, lat, lon, deg, pdate);
				}
			} else {
				AddManualEvent(b, eventType, lat, lon, deg, pdate);
			}
		} finally {
			stmt.Close();
		}
	}

	/// <summary>
	/// Inserts an open event row (duration 0, counters 0) tagged with the vehicle's unit number.
	/// Dates with a year of 2000 or less, or 2080 or more, are rejected and logged instead of
	/// stored.
	/// </summary>
	private void AddManualEvent(TCPPacketBuffer b, int eventType, Double lat, Double lon, int deg, DateTime pdate)
	{
		if (pdate.Year <= 2000 || pdate.Year >= 2080) {
			Global.AddError(b, "Bad date in AddManualEvent()");
		} else {
			SqlStmt stmt = new SqlStmt(mConn);
			string unitNum = GetUnitNum(stmt, b);
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
			helper.Add("hand_code", b.DevId);
			helper.Add("latitude", lat);
			helper.Add("longitude", lon);
			helper.Add("degrees", deg);
			helper.Add("rdate", pdate);
			helper.AddNow("idate");
			helper.Add("event_type", eventType);
			helper.Add("odometer", 0);
			helper.Add("threshold", 0);
			helper.Add("value", 0);
			helper.Add("duration", 0);
			helper.Add("mail_sent", 0);
			helper.Add("unit_num", unitNum);
			stmt.DoSQL(helper.BuildInsert("INSERT INTO vpmevents"));
			stmt.Close();
		}
	}

	/// <summary>
	/// Writes one diagnostic trouble code occurrence into dtcevents with position, time and lamp
	/// and flash bits. offBit marks a code that is no longer reported. An occurrence count of 255
	/// switches the code to the lettered format below instead of the spn/fmi/occurrence columns.
	/// </summary>
	private void AddDTCEvent(TCPPacketBuffer b, bool offBit, Double lat,
	                         Double lon, int deg, DateTime pdate, UInt32 spn, byte fmi, byte cnt,
	                         byte lampBits, byte flashBits)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		string unitNum = GetUnitNum(stmt, b);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		helper.Add("hand_code", b.DevId);
		helper.Add("latitude", lat);
		helper.Add("longitude", lon);
		helper.Add("degrees", deg);
		helper.Add("rdate", pdate);
		helper.AddNow("idate");
		helper.Add("off_bit", offBit);
		helper.Add("unit_num", unitNum);
		// Bits 14–15 of spn pick the letter and the low 14 bits become four hex digits. Example:
		// spn 0x4123 gives letter index 1 ("C") and remainder 0x0123, so the code is "C0123". In
		// this case fmi is stored as obd_ecu.
		if (cnt == 255) {
			helper.Add("bus_type", 1);
			String[] canid = { "P", "C", "B", "U" };
			UInt32 canType = (spn >> 14) & 3;
			string obdCode = string.Format("{0}{1:X4}", canid[canType], (spn % 0x4000));
			helper.Add("obd_code", obdCode);
			helper.Add("obd_ecu", fmi);
		} else {
			helper.Add("bus_type", 0);
			helper.Add("jbus_spn", spn);
			helper.Add("jbus_fmi", fmi);
			helper.Add("jbus_occ", cnt);
		}
		helper.Add("lamp_bits", lampBits);
		helper.Add("flash_bits", flashBits);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO dtcevents"));
		stmt.Close();
	}



	/// <summary>
	/// Parses a semicolon-separated text record. It strips 0x7F and carriage-return characters,
	/// checks the date/time and field count, maps fields to spreader columns, updates iostatus, and
	/// hands the row to CopySpreader.UpdateSpreader. The row is also inserted into
	/// spreader_activity on dConn when the device has dup_flag. An invalid record is only logged.
	/// </summary>
	private void SaveEpokeData(TCPPacketBuffer b, int p, int len)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);

		string unitNum = GetUnitNum(stmt, b);
		char EPOKEASTXDELETE = (char)0x7f;
		string epokeStr = Encoding.ASCII.GetString(b.Data, p,
		                                          len).Replace(EPOKEASTXDELETE.ToString(), "");
		char MERKERCR = (char)0x0d;
		epokeStr = epokeStr.Replace(MERKERCR.ToString(), "");
		string[] items = epokeStr.Split(';');
		Global.AddMess(b, string.Format("Epoke Cnt {0} Len {1} String: {2}", items.Length, len, epokeStr));
		// verify correct data length, at least date, time, and enough fields
		bool success = items[0].Length >= 8 && items[1].Length == 6;
		string type = "  ";
		if (success) {
			type = items[0].Substring(0, 2);
			// The first two characters of field 0 select the layout. Ordinary records need at
			// least 37 fields, while "*2" records, which omit the trailing seven measurements,
			// need at least 34.
			success = items.Length > 36 || ((type == "*2") && items.Length > 33);
		}
		if (success) {
			// The date is parsed positionally: the year from characters 0–3, the month from 4–5
			// and the day from 6–7, then hour, minute and second in pairs from the time field.
			string ebuf = items[0].Substring(items[0].Length - 8, 8);
			string tbuf = items[1];
			DateTime pdate = new DateTime(Global.atoi(ebuf.Substring(0, 4)),
			                              Global.atoi(ebuf.Substring(4, 2)), Global.atoi(ebuf.Substring(6, 2)),
			                              Global.atoi(tbuf.Substring(0, 2)), Global.atoi(tbuf.Substring(2, 2)),
			                              Global.atoi(tbuf.Substring(4, 2)));
			helper.Add("rdate", pdate);
			// For a handheld whose firmware_version is exactly "3.7a", position and temperature
			// fields are written as 0 instead of being parsed. Their field slots are still
			// consumed by the fixed index j.
			bool fw37 = (hStmt.fetch("firmware_version") == "3.7a");
			if (fw37) {
				helper.Add("latitude", 0);
				helper.Add("longitude", 0);
			} else {
				helper.Add("latitude", Global.atod(items[2]));
				double longitude = Global.atod(items[3]);
				if (longitude >= 100) longitude -= longitude;
				helper.Add("longitude", longitude);
			}
			helper.Add("obrazo_plow", (Global.atoi(items[4]) != 0 ));
			// Field 5 is a bit set. Bit 0 is wing, bit 1 is tow, and from version 3 the bits above
			// 3 carry degrees. Example: "35" is 0x23, so wing and tow are true and degrees is 2.
			int outputs = Global.atoi(items[5]);
			helper.Add("obrazo_wing", (outputs & 1) != 0);
			helper.Add("obrazo_tow", (outputs & 2) != 0);
			if (b.Vers > 2) {
				int degrees = outputs >> 4;
				helper.Add("degrees", degrees);
			}
			UpdateIOStatus(b, "obrazo_plow", (Global.atoi(items[4]) != 0),
			               "obrazo_wing", ((outputs & 1) != 0),
			               "obrazo_tow", ((outputs & 2) != 0));
			int j;
			// With version above 1 or the handler's EpokeSpecial flag, fields 6–7 hold
			// temperatures and the spreader field is at index 8. Otherwise it is at index 6. Every
			// later field is read relative to j.
			if (b.Vers > 1 || mHandler.EpokeSpecial) {
				if (fw37) {
					helper.Add("temp_air", 0);
					helper.Add("temp_road", 0);
				} else {
					helper.Add("temp_air", items[6], false);
					// A road temperature written as "value,degrees" is split. The second part
					// overrides degrees and only the first part is stored as temp_road.
					if (items[7].Contains(",")) {
						string[] temperatures = items[7].Split(',');
						helper.Add("degrees", temperatures[1]);
						items[7] = temperatures[0];
					}
					helper.Add("temp_road", items[7], false);
				}
				j = 8;
			} else
				j = 6;
			// The field after the spreader value is skipped (j += 2), so distance is read two
			// places after the spreader field.
			string spreader = items[j];
			j += 2;
			helper.Add("spreader", spreader);
			helper.Add("distance", items[j++], false);
			helper.Add("speed", items[j++], false);
			helper.Add("start_spread_dry", ValToBool(items[j++]));
			helper.Add("start_spread_liq", ValToBool(items[j++]));
			helper.Add("start_prewet", ValToBool(items[j++]));
			helper.Add("start_plow", ValToBool(items[j++]));
			helper.Add("start_other", ValToBool(items[j++]));
			helper.Add("angle_dry", items[j++], false);
			helper.Add("angle_liq", items[j++], false);
			helper.Add("dose_dry", items[j++], false);
			helper.Add("dose_liq", items[j++], false);
			helper.Add("dose_prewet", items[j++], false);
			helper.Add("dose_max_dry", items[j++], false);
			helper.Add("amount_dry", items[j++], false);
			helper.Add("amount_liq", items[j++], false);
			helper.Add("amount_prewet", items[j++], false);
			helper.Add("width_dry", items[j++], false);
			helper.Add("width_liq", items[j++], false);
			helper.Add("material_dry", items[j++], false);
			// Version 1 records with exactly 37 fields have no material_liq or alarm field, so
			// both are stored as 0. Trace: j starts at 6, material_dry is field 26, and
			// real_amount_wet ends at field 36, the last one.
			if (items.Length == 37 && b.Vers == 1) {
				helper.Add("material_liq", 0);
				helper.Add("temp_air", items[j++], false);
				// The device's own coordinates arrive in radians and are stored in degrees.
				// Example: 0.7854 becomes about 45.0.
				double epokeLat = rad2deg(Global.atod(items[j++]));
				helper.Add("epoke_latitude", epokeLat);
				double epokeLon = rad2deg(Global.atod(items[j++]));
				helper.Add("epoke_longitude", epokeLon);
				helper.Add("alarm_status", 0);
				helper.Add("temp_road", items[j++], false);
				helper.Add("friction", items[j++], false);
				helper.Add("humidity", items[j++], false);
				helper.Add("residual_salt", items[j++], false);
				helper.Add("gps_status", items[j++], false);
				helper.Add("real_amount_dry", items[j++], false);
				helper.Add("real_amount_wet", items[j++], false);
			} else {
				helper.Add("material_liq", items[j++], false);
				helper.Add("temp_air", items[j++], false);
				double epokeLat = rad2deg(Global.atod(items[j++]));
				helper.Add("epoke_latitude", epokeLat);
				double epokeLon = rad2deg(Global.atod(items[j++]));
				helper.Add("epoke_longitude", epokeLon);
				helper.Add("alarm_status", items[j++], false);
				if (type != "*2") {
					helper.Add("temp_road", items[j++], false);
					helper.Add("friction", items[j++], false);
					helper.Add("humidity", items[j++], false);
					helper.Add("residual_salt", items[j++], false);
					helper.Add("gps_status", items[j++], false);
					helper.Add("real_amount_dry", items[j++], false);
					helper.Add("real_amount_wet", items[j++], false);
				}
			}
			helper.AddNow("idate");
			helper.Add("unit_num", unitNum);
			helper.Add("hand_code", b.DevId);
			// The collected columns are handed on as a StmtHelper. The row for this record is
			// written by CopySpreader.UpdateSpreader rather than by an insert in this method.
			StmtHelper sendSql = new StmtHelper(helper, null);
			CopySpreader.UpdateSpreader(sendSql, stmt, b.DevId, pdate);
			// The copy on dConn is sent with the unit number as known on that database, looked up
			// there by hand code.
			if (dConn != null && hStmt.tfetch("dup_flag")) {
				SqlStmt dStmt = new SqlStmt(dConn);
				helper.Change("unit_num", GetUnitNum(dStmt, b));
				dStmt.DoSQL(sendSql.Sql.BuildInsert("INSERT INTO spreader_activity"));
				dStmt.Close();
			}
		} else
			Global.AddError(b, string.Format("Invalid Data String {0}", epokeStr));
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Reinterprets the byte as signed and halves it, giving −64.0 to 63.5 in 0.5 steps. Example:
	/// 0xF6 is −10, which gives −5.0.
	/// </summary>
	private Double TempConvert(byte b)
	{
		sbyte sb = (sbyte)b;
		double retVal = sb * 5.0 / 10.0;
		return retVal;
	}

	/// <summary>
	/// Logs len bytes from offset p as hex, 16 per message line. A zero length logs nothing.
	/// </summary>
	private void HexDump(TCPPacketBuffer b, int p, int len)
	{
		int i = 0;
		while (i < len) {
			StringBuilder strDump = new StringBuilder();
			for (int k = 0; i < len && k < 16; i++, k++)
				strDump.Append(string.Format("{0:X2} ", b.Data[p + i]));
			if (strDump.Length > 0)
				Global.AddMess(b, strDump.ToString());
		}
	}

	/// <summary>
	/// Decodes a fixed binary record. It reads the common header (time, position, heading, speed,
	/// status bits, two temperatures) and then counters whose layout depends on the extended-status
	/// flag. It inserts into cs440data and then passes the same columns to CopySpreader.CopyCS440.
	/// Skipped bytes keep every later field at its fixed offset.
	/// </summary>
	private void SaveCompuData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		// Coordinates are signed 32-bit integers scaled by 10^7. Example: 423456789 becomes
		// 42.3456789, and a negative raw value gives a southern or western coordinate.
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		// One byte of heading times 3. Example: 60 gives 180. The largest byte gives 765, so no
		// range is enforced.
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		helper.Add("evt_num", GetWord(b.Data, ref p));
		UInt16 tmod = GetWord(b.Data, ref p);
		// Bit 0x80 of the status word selects the extended layout, but only for version 2 and
		// above. Version 1 always uses the short layout, even with the bit set.
		bool extStat = ((tmod & 0x80) == 0x80) && b.Vers > 1;
		helper.Add("status", tmod);
		helper.Add("mode", GetWord(b.Data, ref p));
		helper.Add("spn_rpm", GetWord(b.Data, ref p));
		helper.Add("app_act", GetWord(b.Data, ref p));
		helper.Add("liq_act", GetWord(b.Data, ref p));
		helper.Add("extdata", extStat);
		// Extended layout: several words from the short layout are replaced or reordered, with
		// skipped 1–3 byte gaps. Any change here must keep the total width the same, or truckid
		// and all later fields shift.
		if (extStat) {
			helper.Add("actspnset", GetWord(b.Data, ref p) / 10.0);
			helper.Add("actarsset", GetWord(b.Data, ref p));
			helper.Add("actwetset", GetWord(b.Data, ref p));
			helper.Add("logliquidset", GetWord(b.Data, ref p));
			p += 2;
			p += 2;
			helper.Add("logtotaltime", GetWord(b.Data, ref p));
			p += 2;
			helper.Add("logblasttime", GetWord(b.Data, ref p));
			helper.Add("logpausetime", GetWord(b.Data, ref p));
			helper.Add("logtotaldist", GetWord(b.Data, ref p) / 10.0);
			p += 2;
			helper.Add("logblastdist", GetWord(b.Data, ref p) / 10.0);
			helper.Add("logpausedist", GetWord(b.Data, ref p) / 10.0);
			helper.Add("logtotalsolid", GetWord(b.Data, ref p));
			helper.Add("logblastsolid", GetWord(b.Data, ref p));
			helper.Add("logtotalliquid", GetWord(b.Data, ref p) / 10.0);
			p += 2;
			p++;
			helper.Add("logindex", b.Data[p++]);
			p++;
			helper.Add("logblastnum", b.Data[p++]);
			helper.Add("tripsprdvol", GetWord(b.Data, ref p));
			p += 3;
			helper.Add("logctrl", b.Data[p++]);
			p += 2;
			helper.Add("tripsprdqty", GetWord(b.Data, ref p));
			helper.Add("curgate", b.Data[p++]);
			helper.Add("curmaterials", b.Data[p++]);
		} else {
			helper.Add("actspnset", GetWord(b.Data, ref p) / 10.0);
			helper.Add("actarsset", GetWord(b.Data, ref p));
			helper.Add("actwetset", GetWord(b.Data, ref p));
			helper.Add("logarsset", GetWord(b.Data, ref p));
			p += 2;
			p += 2;
			helper.Add("logtotaltime", GetWord(b.Data, ref p));
			helper.Add("logblasttime", GetWord(b.Data, ref p));
			helper.Add("logpausetime", GetWord(b.Data, ref p));
			helper.Add("logtotaldist", GetWord(b.Data, ref p) / 10.0);
			helper.Add("logblastdist", GetWord(b.Data, ref p) / 10.0);
			helper.Add("logpausedist", GetWord(b.Data, ref p) / 10.0);
			helper.Add("logtotalsolid", GetWord(b.Data, ref p));
			helper.Add("logblastsolid", GetWord(b.Data, ref p));
			helper.Add("logtotalliquid", GetWord(b.Data, ref p) / 10.0);
			helper.Add("logliquidset", GetWord(b.Data, ref p));
			helper.Add("logspinset", GetWord(b.Data, ref p));
			p++;
			helper.Add("logindex", b.Data[p++]);
			p++;
			helper.Add("logblastnum", b.Data[p++]);
			helper.Add("loggate", b.Data[p++]);
			helper.Add("logctrl", b.Data[p++]);
			helper.Add("liquidset", GetWord(b.Data, ref p));
			helper.Add("tripsprddst", GetWord(b.Data, ref p));
			helper.Add("tripsprdtm", GetWord(b.Data, ref p));
			helper.Add("tripsprdqty", GetWord(b.Data, ref p));
			helper.Add("tripsprdvol", GetWord(b.Data, ref p));
			helper.Add("logtotaldeice", GetWord(b.Data, ref p) / 10.0);
			helper.Add("curgate", b.Data[p++]);
			helper.Add("curmaterials", b.Data[p++]);
		}
		// Both layouts end in a 10-byte truck id, 2 skipped bytes, an 8-byte driver id and one
		// error byte that fills both logerror and lasterror.
		helper.Add("truckid", Encoding.ASCII.GetString(b.Data, p, 10));
		p += 10;
		p += 2;
		helper.Add("driverid", Encoding.ASCII.GetString(b.Data, p, 8));
		p += 8;
		helper.Add("logerror", b.Data[p]);
		helper.Add("lasterror", b.Data[p++]);
		// The extended layout carries trip totals after the error byte, where the short layout has
		// already read similar values inside its block.
		if (extStat) {
			p += 3;
			helper.Add("tripsprddst", GetWord(b.Data, ref p));
			helper.Add("tripsprdtm", GetWord(b.Data, ref p));
			helper.Add("trptotalliq", GetWord(b.Data, ref p));
			helper.Add("joyout", GetWord(b.Data, ref p));
			p += 2;
			helper.Add("liqset", GetWord(b.Data, ref p));
		}
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		// The insert and the copy use the same collected columns. The copy runs even if the insert
		// returned false.
		stmt.DoSQL(helper.BuildInsert("INSERT INTO cs440data"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyCS440(sendSql, stmt);
		stmt.Close();
		hStmt.Close();
	}

	/// <summary>
	/// Decodes len ASCII bytes and removes every CR and LF anywhere in the text, not just at the
	/// end.
	/// </summary>
	private String FixString(byte[] b, int pos, int len)
	{
		string s = Encoding.ASCII.GetString(b, pos,	len);
		s = s.Replace("\r", "");
		s = s.Replace("\n", "");
		return s;
	}

	/// <summary>
	/// Decodes a versioned binary spreader record into djohndata. Version 4 adds channels 3 and 4,
	/// and version 5 adds a fifth channel and tow rates. When the vehicle is configured for tow
	/// duplication (towHc &gt; 0, version 5 and above), a second row is built in dHelper from the
	/// fifth channel and bits 4–5 of the outputs byte, and inserted under the tow hand code.
	/// </summary>
	private void SaveDorvetixData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlHelper dHelper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		bool obdii_diesel;
		int towHc;
		string unitNumTow;
		// The tow hand code and tow unit number are only non-zero or non-empty when the vehicle
		// row has dj_tow_dup set.
		string unitNum = GetUnitNum(stmt, b, out obdii_diesel, out towHc, out unitNumTow);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		int degrees = b.Data[p++] * 3;
		helper.Add("degrees", degrees);
		byte speed = b.Data[p++];
		helper.Add("speed", (int)speed);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		Double tempAir = TempConvert(b.Data[p++]);
		Double tempRoad = TempConvert(b.Data[p++]);
		helper.Add("temp_air", tempAir);
		helper.Add("temp_road", tempRoad);
		byte mastersw = b.Data[p++];
		helper.Add("mastersw", (int)mastersw);
		// One raw byte taken as a character for the unit-of-measure column.
		char uofm = (char)b.Data[p++];
		string sUofm = uofm.ToString();
		helper.Add("uofm", sUofm.Substring(0, 1));
		byte outputs = b.Data[p++];
		helper.Add("gran_on", (outputs & 0x01) != 0);
		helper.Add("liquid_on", (outputs & 0x02) != 0);
		if (b.Vers > 1) {
			helper.Add("vers", (int)b.Vers);
			helper.Add("gran_sw_on", (outputs & 0x04) != 0);
			helper.Add("liquid_sw_on", (outputs & 0x08) != 0);
		}
		// Versions below 5 carry fixed 10-byte blocks that are skipped: 40 bytes, or 80 from
		// version 4. Example: version 4 moves p forward 80 before the rate floats.
		if (b.Vers < 5) {
			p += 10;
			p += 10;
			if (b.Vers >= 4) {
				p += 10;
				p += 10;
			}
			p += 10;
			p += 10;
			if (b.Vers >= 4) {
				p += 10;
				p += 10;
			}
		}
		helper.Add("granrate", GetFloat(b.Data, ref p));
		helper.Add("liquidrate", GetFloat(b.Data, ref p));
		if (b.Vers >= 5) {
			float towRate = GetFloat(b.Data, ref p);
			helper.Add("towrate", towRate);
			// The main row keeps the raw towrate even when it is 0. Only the tow row's granrate
			// gets 130 in place of a zero rate.
			if (towRate == 0)
				towRate = 130;
			float towLRate = 0;
			if (b.Vers >= 6) {
				towLRate = GetFloat(b.Data, ref p);
				helper.Add("towlrate", towLRate);
			}
			// The tow device's iostatus mirrors the main device's plow, wing and tow bits. The tow
			// row copies position, temperatures and switch state but uses outputs bits 0x10/0x20
			// for its on flags.
			if (towHc > 0) {
				UpdateIOStatus(towHc, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
				dHelper.Add("granrate", towRate);
				dHelper.Add("liquidrate", towLRate);
				dHelper.Add("vers", (int)b.Vers);
				dHelper.Add("gran_sw_on", (outputs & 0x10) != 0);
				dHelper.Add("liquid_sw_on", (outputs & 0x20) != 0);
				dHelper.Add("rdate", pdate);
				dHelper.Add("latitude", lat);
				dHelper.Add("longitude", lon);
				dHelper.Add("degrees", degrees);
				dHelper.Add("speed", (int)speed);
				dHelper.Add("obrazo_plow", (status & 0x01) != 0);
				dHelper.Add("obrazo_wing", (status & 0x02) != 0);
				dHelper.Add("obrazo_tow", (status & 0x04) != 0);
				dHelper.Add("temp_air", tempAir);
				dHelper.Add("temp_road", tempRoad);
				dHelper.Add("mastersw", (int)mastersw);
				dHelper.Add("uofm", sUofm.Substring(0, 1));
				dHelper.Add("gran_on", (outputs & 0x10) != 0);
				dHelper.Add("liquid_on", (outputs & 0x20) != 0);
			}
		}
		helper.Add("gran_dist1", GetFloat(b.Data, ref p));
		helper.Add("gran_dist2", GetFloat(b.Data, ref p));
		if (b.Vers >= 4) {
			helper.Add("gran_dist3", GetFloat(b.Data, ref p));
			helper.Add("gran_dist4", GetFloat(b.Data, ref p));
		}
		// The fifth granular distance becomes the tow row's only granular distance, with its other
		// channels zeroed. The 12 bytes after it are skipped.
		if (b.Vers >= 5) {
			float dist5 = GetFloat(b.Data, ref p);
			helper.Add("gran_dist5", dist5);
			if (towHc > 0) {
				dHelper.Add("gran_dist1", dist5);
				dHelper.Add("gran_dist2", 0);
				dHelper.Add("liquid_dist1", 0);
				dHelper.Add("liquid_dist2", 0);
			}
			p += 12;
		}
		helper.Add("liquid_dist1", GetFloat(b.Data, ref p));
		helper.Add("liquid_dist2", GetFloat(b.Data, ref p));
		if (b.Vers >= 4) {
			helper.Add("liquid_dist3", GetFloat(b.Data, ref p));
			helper.Add("liquid_dist4", GetFloat(b.Data, ref p));
		}
		if (b.Vers >= 5) {
			helper.Add("liquid_dist5", GetFloat(b.Data, ref p));
			p += 12;
		}
		float dist = GetFloat(b.Data, ref p);
		helper.Add("tripdist", dist);
		helper.Add("gran_amt1", GetFloat(b.Data, ref p));
		helper.Add("gran_amt2", GetFloat(b.Data, ref p));
		if (b.Vers >= 4) {
			helper.Add("gran_amt3", GetFloat(b.Data, ref p));
			helper.Add("gran_amt4", GetFloat(b.Data, ref p));
		}
		// In version 5 and above, 8 bytes sit before the fifth granular amount and 4 after it.
		// Both are skipped to reach the liquid amounts.
		if (b.Vers >= 5) {
			p += 8;
			float amt5 = GetFloat(b.Data, ref p);
			helper.Add("gran_amt5", amt5);
			if (towHc > 0) {
				dHelper.Add("gran_amt1", amt5);
				dHelper.Add("gran_amt2", 0);
				dHelper.Add("liquid_amt1", 0);
				dHelper.Add("liquid_amt2", 0);
			}
			p += 4;
		}
		helper.Add("liquid_amt1", GetFloat(b.Data, ref p));
		helper.Add("liquid_amt2", GetFloat(b.Data, ref p));
		if (b.Vers >= 4) {
			helper.Add("liquid_amt3", GetFloat(b.Data, ref p));
			helper.Add("liquid_amt4", GetFloat(b.Data, ref p));
		}
		if (b.Vers >= 5) {
			helper.Add("liquid_amt5", GetFloat(b.Data, ref p));
			p += 12;
		}
		// Blast totals exist only below version 5. From version 5 the rates follow the amounts
		// directly.
		if (b.Vers < 5) {
			helper.Add("gran_blast1", GetFloat(b.Data, ref p));
			helper.Add("gran_blast2", GetFloat(b.Data, ref p));
			if (b.Vers >= 4) {
				helper.Add("gran_blast3", GetFloat(b.Data, ref p));
				helper.Add("gran_blast4", GetFloat(b.Data, ref p));
			}
			helper.Add("liquid_blast1", GetFloat(b.Data, ref p));
			helper.Add("liquid_blast2", GetFloat(b.Data, ref p));
			if (b.Vers >= 4) {
				helper.Add("liquid_blast3", GetFloat(b.Data, ref p));
				helper.Add("liquid_blast4", GetFloat(b.Data, ref p));
			}
		}
		if (b.Vers > 1) {
			Double rate1, rate2, rate3, rate4, rate5, rate6;
			rate1 = GetFloat(b.Data, ref p);
			rate2 = GetFloat(b.Data, ref p);
			rate3 = GetFloat(b.Data, ref p);
			rate4 = GetFloat(b.Data, ref p);
			rate5 = GetFloat(b.Data, ref p);
			rate6 = GetFloat(b.Data, ref p);
			helper.Add("rate_1", rate1);
			helper.Add("rate_2", rate2);
			helper.Add("rate_3", rate3);
			helper.Add("rate_4", rate4);
			helper.Add("rate_other", rate5);
			helper.Add("rate_unknown", rate6);
			helper.Add("mat_ndx", (int)b.Data[p++]);
			// Length-prefixed ASCII: the byte at p gives the count and the text starts at p + 1. A
			// zero length leaves alarm_mess unset.
			if (b.Data[p] != 0) {
				helper.Add("alarm_mess", Encoding.ASCII.GetString(b.Data, p + 1, (int)b.Data[p]));
			}
		}
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO djohndata"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyDorveTix(sendSql, stmt);
		// The tow row is inserted and copied separately, with its own unit number and hand code,
		// after the main row.
		if (towHc > 0) {
			dHelper.AddNow("idate");
			dHelper.Add("unit_num", unitNumTow);
			dHelper.Add("hand_code", towHc);
			stmt.DoSQL(dHelper.BuildInsert("INSERT INTO djohndata"));
			sendSql = new StmtHelper(dHelper, null);
			CopySpreader.CopyDorveTix(sendSql, stmt);
		}
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Upper-case hex of len bytes, advancing p. Example: 0x12, 0xAB gives "12AB".
	/// </summary>
	private string HexToString(byte[] b, ref int p, int len)
	{
		string retVal = "";
		for (int i = 0; i < len; i++)
			retVal += string.Format("{0:X2}", b[p++]);
		return retVal;
	}

	/// <summary>
	/// Decodes a fixed binary spreader record: common header, hex ids, rates, mode and error bits,
	/// sensor words and trip counters. It inserts into acedata and then passes the columns to
	/// CopySpreader.CopyACE.
	/// </summary>
	private void SaveACEData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		helper.Add("cont_id", HexToString(b.Data, ref p, 6));
		helper.Add("op_id", HexToString(b.Data, ref p, 8));
		helper.Add("spread_rate", GetUInt16(b.Data, ref p));
		helper.Add("blast_rate", GetUInt16(b.Data, ref p));
		helper.Add("prewet_rate", GetUInt16(b.Data, ref p) / 10.0);
		helper.Add("spinner_width", GetUInt16(b.Data, ref p) / 10.0);
		// The low five bits give material type (0–31) and bit 5 gives spread mode.
		byte codeByte = b.Data[p++];
		helper.Add("mat_type", codeByte & 0x1F);
		helper.Add("spread_mode", (codeByte & 0x20) != 0);
		helper.Add("event_type", (int)(b.Data[p++]));
		helper.Add("error_bits", (int)b.Data[p++]);
		helper.Add("veh_speed", GetUInt16(b.Data, ref p) / 100.0);
		helper.Add("pave_temp", GetShort(b.Data, ref p) / 10.0);
		helper.Add("air_temp", GetShort(b.Data, ref p) / 10.0);
		helper.Add("inputs", GetUInt16(b.Data, ref p));
		// Bits 0–2 are pause and blast flags, and the upper four bits are the system state.
		// Example: 0x35 gives solid pause true, blast true and state 3.
		codeByte = b.Data[p++];
		helper.Add("solid_pause", (codeByte & 0x01) != 0);
		helper.Add("liquid_pause", (codeByte & 0x02) != 0);
		helper.Add("blast", (codeByte & 0x04) != 0);
		helper.Add("sys_state", codeByte >> 4);
		helper.Add("dist_trip", GetInt32(b.Data, ref p) / 10.0);
		helper.Add("solid_trip", GetInt32(b.Data, ref p));
		helper.Add("liquid_trip", GetInt32(b.Data, ref p));
		helper.Add("dist_serv", GetInt32(b.Data, ref p) / 10.0);
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO acedata"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyACE(sendSql, stmt);
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Decodes a fixed binary spreader record with float rates and distances, a 4-character mode
	/// and an optional length-prefixed error text. It inserts into cirusdata and passes the columns
	/// to CopySpreader.CopyCirus.
	/// </summary>
	private void SaveCirusData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		byte mode = b.Data[p++];
		helper.Add("auto_speed", (mode & 0x01) != 0);
		helper.Add("gran_on", (mode & 0x02) != 0);
		helper.Add("prewet_on", (mode & 0x04) != 0);
		helper.Add("dla_on", (mode & 0x08) != 0);
		helper.Add("blast_on", (mode & 0x10) != 0);
		helper.Add("gran_rate", GetFloat(b.Data, ref p));
		helper.Add("spinner_rate", GetFloat(b.Data, ref p));
		helper.Add("prewet_rate", GetFloat(b.Data, ref p));
		helper.Add("wet_rate", GetFloat(b.Data, ref p));
		// Unsigned integer division, so tenths are truncated. Example: 1234 becomes 123.
		helper.Add("gran_trip", GetUInt32(b.Data, ref p) / 10);
		helper.Add("prewet_trip", GetUInt32(b.Data, ref p) / 10);
		helper.Add("wet_trip", GetUInt32(b.Data, ref p) / 10);
		helper.Add("gran_type", b.Data[p++]);
		helper.Add("prewet_type", b.Data[p++]);
		helper.Add("wet_type", b.Data[p++]);
		helper.Add("veh_dist", GetFloat(b.Data, ref p));
		helper.Add("dry_dist", GetFloat(b.Data, ref p));
		helper.Add("lane_dist", GetFloat(b.Data, ref p));
		helper.Add("prewet_dist", GetFloat(b.Data, ref p));
		helper.Add("wet_dist", GetFloat(b.Data, ref p));
		helper.Add("mode", Encoding.ASCII.GetString(b.Data, p, 4));
		p += 4;
		// The text length is in the byte at p and the characters follow it. Zero means no error
		// message.
		if (b.Data[p] > 0) {
			helper.Add("err_mess", Encoding.ASCII.GetString(b.Data, p + 1, b.Data[p]));
		}
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO cirusdata"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyCirus(sendSql, stmt);
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// After the common binary header and one aux-input word, the rest of the record is
	/// comma-separated text. len is an end offset, not a length: callers pass len + p − 2 or the
	/// whole DataLength.
	/// </summary>
	private void SaveForceData(TCPPacketBuffer b, int p, int len)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		UInt16 auxInp = GetUInt16(b.Data, ref p);
		Global.AddMess(b, string.Format("Force Aux_inp = {0}", auxInp));
		helper.Add("aux_inp", (int)auxInp);
		// Everything from p to the end offset is decoded as text, so the end offset must not
		// exceed the buffer.
		string txt = Encoding.ASCII.GetString(b.Data, p, len - p);
		Global.AddMess(b, "Force Str: " + txt);
		string[] items = txt.Split(',');
		// At least 27 fields are needed because field 26 is the last required one. A 28th field,
		// if present, fills liquid_loop. Shorter records are only logged.
		if (items.Length >= 27) {
			helper.Add("event_id", Global.atoi(items[0]));
			// Text fields are cut to fixed maximum lengths (1–5 characters) before storage.
			helper.Add("spread_stat", MaxLength(items[3], 2));
			helper.Add("gran_mode", MaxLength(items[4], 1));
			helper.Add("units", MaxLength(items[5], 1));
			helper.Add("veh_speed", Global.atod(items[6]));
			helper.Add("dist_tot", Global.atod(items[7]));
			helper.Add("gran_name", MaxLength(items[8], 5));
			helper.Add("gran_rate", Global.atod(items[9]));
			helper.Add("spin_comp", Global.atod(items[10]));
			helper.Add("gran_tot", Global.atod(items[11]));
			helper.Add("spin_set", Global.atod(items[12]));
			helper.Add("prewet_rate", Global.atod(items[13]));
			helper.Add("prewet_tot", Global.atod(items[14]));
			helper.Add("liquid_rate", Global.atod(items[15]));
			helper.Add("liquid_tot", Global.atod(items[16]));
			helper.Add("lane_sw", MaxLength(items[17], 4));
			helper.Add("pave_temp", Global.atod(items[18]));
			helper.Add("air_temp", Global.atod(items[19]));
			helper.Add("err_stat", Global.atod(items[23]));
			helper.Add("prewet_loop", MaxLength(items[25], 1));
			helper.Add("prewet_name", MaxLength(items[26], 5));
			if (items.Length > 27) {
				helper.Add("liquid_loop", MaxLength(items[27], 1));
			}
			helper.AddNow("idate");
			helper.Add("unit_num", unitNum);
			helper.Add("hand_code", b.DevId);
			stmt.DoSQL(helper.BuildInsert("INSERT INTO forcedata"));
			StmtHelper sendSql = new StmtHelper(helper, null);
			CopySpreader.CopyForce(sendSql, stmt);
		} else
			Global.AddError(b, string.Format("Invalid length of data {0} from Force spreader!!", items.Length));
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Truncates to at most len characters. Shorter strings are returned unchanged.
	/// </summary>
	private string MaxLength(string s, int len)
	{
		int oldLen = s.Length;
		if (oldLen > len)
			return s.Substring(0, len);
		else
			return s;
	}

	/// <summary>
	/// Binary common header followed by semicolon-separated text up to the end offset len. Fields
	/// are picked by fixed index up to 41, so the record must carry at least 42 fields. The row
	/// goes only into falkdata, with no CopySpreader call.
	/// </summary>
	private void SaveFalkData(TCPPacketBuffer b, int p, int len)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		// len is an end offset here as well, so len − p is the text length.
		string txt = Encoding.ASCII.GetString(b.Data, p, len - p);
		string[] items = txt.Split(';');
		helper.Add("spread_id", MaxLength(items[1], 20));
		helper.Add("mode", Global.atoi(items[5]));
		helper.Add("sym_set", MaxLength(items[8], 1));
		helper.Add("width", Global.atod(items[7]));
		helper.Add("solid_set", Global.atod(items[9]));
		helper.Add("solid_rate1", Global.atod(items[12]));
		helper.Add("solid_rate2", Global.atod(items[13]));
		helper.Add("brine_g", Global.atod(items[14]));
		helper.Add("brine_ml", Global.atod(items[15]));
		helper.Add("brine_perc", Global.atod(items[16]));
		helper.Add("blast_bit", (Global.atoi(items[17]) != 0));
		helper.Add("solid_trip1", Global.atod(items[18]));
		helper.Add("solid_trip2", Global.atod(items[19]));
		helper.Add("liquid_trip_l", Global.atod(items[20]));
		helper.Add("liquid_trip_kg", Global.atod(items[21]));
		helper.Add("dist_serv", Global.atod(items[22]));
		helper.Add("hrs_serv", Global.atod(items[23]));
		helper.Add("dist_total", Global.atod(items[24]));
		helper.Add("hrs_total", Global.atod(items[25]));
		helper.Add("veh_spd", Global.atod(items[26]));
		helper.Add("spread_error", (Global.atoi(items[27]) != 0));
		helper.Add("err_codes", MaxLength(items[28], 20));
		helper.Add("solid_type1", Global.atoi(items[34]));
		helper.Add("solid_type2", Global.atoi(items[35]));
		helper.Add("liquid_type", Global.atoi(items[36]));
		helper.Add("pave_temp", Global.atod(items[41]));
		helper.Add("air_temp", Global.atod(items[40]));
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO falkdata"));
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Decodes a fixed binary record into cs230data and copies it through CopySpreader.CopyCS230.
	/// Version 1 differs in two places: distance comes from the handheld row's odometer, and
	/// quantities are big-endian.
	/// </summary>
	private void SaveCompu230Data(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		// Version 2 and above sends distance in tenths. Example: 125 becomes 12.5.
		if (b.Vers > 1) {
			helper.Add("distance", GetWord(b.Data, ref p) / 10.0);
		} else {
			helper.Add("distance", hStmt.dfetch("odometer"));
		}
		helper.Add("sel_rate", GetWord(b.Data, ref p));
		helper.Add("app_act", GetWord(b.Data, ref p));
		helper.Add("spread", GetWord(b.Data, ref p) / 10.0);
		helper.Add("material", b.Data[p++]);
		helper.Add("blast", b.Data[p++] != 0);
		helper.Add("pause", b.Data[p++] != 0);
		helper.Add("err_code", b.Data[p++]);
		helper.Add("mode", b.Data[p++]);
		// One reserved byte before the quantity counters.
		p++;
		// Version 1 quantities use GetUInt32BigEndian, which reorders the bytes inside b.Data as
		// it reads.
		if (b.Vers > 1) {
			helper.Add("qty_1", GetInt32(b.Data, ref p));
			helper.Add("qty_2", GetInt32(b.Data, ref p));
			helper.Add("qty_3", GetInt32(b.Data, ref p));
			helper.Add("qty_4", GetInt32(b.Data, ref p));
		} else {
			helper.Add("qty_1", GetUInt32BigEndian(b.Data, ref p));
			helper.Add("qty_2", GetUInt32BigEndian(b.Data, ref p));
			helper.Add("qty_3", GetUInt32BigEndian(b.Data, ref p));
			helper.Add("qty_4", GetUInt32BigEndian(b.Data, ref p));
		}
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO cs230data"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyCS230(sendSql, stmt);
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Decodes a fixed binary spreader record with scaled rates and accumulators into parkerdata,
	/// and copies it through CopySpreader.CopyParker.
	/// </summary>
	private void SaveParkerData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		helper.Add("distance", GetWord(b.Data, ref p) / 10.0);
		// Three two-bit fields, each true only when exactly its low bit is set. Example: 0x15
		// gives blast (01), pause (01 in bits 2–3) and controller (01 in bits 4–5) all true, while
		// 0x03 gives blast false.
		byte status2 = b.Data[p++];
		helper.Add("blast", ((status2 & 0x03) == 0x01));
		helper.Add("pause", ((status2 & 0x0c) == 0x04));
		helper.Add("controller", ((status2 & 0x30) == 0x10));
		// Spreader temperatures are stored as byte minus 40. Example: 65 becomes 25.
		helper.Add("sp_temp_air", b.Data[p++] - 40);
		helper.Add("sp_temp_road", b.Data[p++] - 40);
		helper.Add("mat_type", b.Data[p++]);
		helper.Add("dry_rate", GetWord(b.Data, ref p) * 0.025);
		helper.Add("dry_accum", GetWord(b.Data, ref p) * 0.5);
		helper.Add("wet_rate", GetWord(b.Data, ref p) * 0.002);
		helper.Add("wet_accum", GetWord(b.Data, ref p) * 0.5);
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO parkerdata"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyParker(sendSql, stmt);
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Short binary record with float coordinates (no 10^7 scaling), one skipped byte, spread flag
	/// and distance and amount values. It inserts into dmtdata and copies through
	/// CopySpreader.CopyOBRAZO.
	/// </summary>
	private void SaveOBRAZOSpreadData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		helper.Add("latitude", GetFloat(b.Data, ref p));
		helper.Add("longitude", GetFloat(b.Data, ref p));
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		p++;
		helper.Add("spread_flag", (int)b.Data[p++]);
		helper.Add("distance", GetFloat(b.Data, ref p));
		helper.Add("last_dist", GetWord(b.Data, ref p));
		helper.Add("amount", GetFloat(b.Data, ref p));
		helper.Add("last_amount", GetFloat(b.Data, ref p));
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO dmtdata"));
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopyOBRAZO(sendSql, stmt);
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Decodes a fixed binary spreader record into schmidtdata, including one flag byte split into
	/// seven booleans. It copies through CopySpreader.CopySchmidt.
	/// </summary>
	private void SaveSchmidtData(TCPPacketBuffer b, int p, int len)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		byte status = b.Data[p++];
		helper.Add("obrazo_plow", (status & 0x01) != 0);
		helper.Add("obrazo_wing", (status & 0x02) != 0);
		helper.Add("obrazo_tow", (status & 0x04) != 0);
		UpdateIOStatus(b, "obrazo_plow", ((status & 0x01) != 0), "obrazo_wing", ((status & 0x02) != 0), "obrazo_tow", ((status & 0x04) != 0));
		helper.Add("temp_air", TempConvert(b.Data[p++]));
		helper.Add("temp_road", TempConvert(b.Data[p++]));
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		helper.Add("max_speed", (int)b.Data[p++]);
		helper.Add("adj_dosage", GetWord(b.Data, ref p) / 10.0);
		helper.Add("com_part", (int)b.Data[p++]);
		helper.Add("material1", (int)b.Data[p++]);
		helper.Add("material2", (int)b.Data[p++]);
		helper.Add("material3", (int)b.Data[p++]);
		helper.Add("density1", (int)GetWord(b.Data, ref p));
		helper.Add("density2", (int)GetWord(b.Data, ref p));
		helper.Add("density3", (int)GetWord(b.Data, ref p));
		helper.Add("dosage1", GetWord(b.Data, ref p) / 10.0);
		helper.Add("dosage2", GetWord(b.Data, ref p) / 10.0);
		helper.Add("dosage3", GetWord(b.Data, ref p) / 10.0);
		helper.Add("spread_width1", b.Data[p++] / 10.0);
		helper.Add("spread_width2", b.Data[p++] / 10.0);
		helper.Add("work_mode", (int)b.Data[p++]);
		helper.Add("per_liquid", (int)b.Data[p++]);
		// Bits 0–6 of the same byte are read in turn, and then p is moved past it.
		helper.Add("blast", GetBoolBit(b.Data, p, 0));
		helper.Add("vibrator", GetBoolBit(b.Data, p, 1));
		helper.Add("spread_err", GetBoolBit(b.Data, p, 2));
		helper.Add("combi", GetBoolBit(b.Data, p, 3));
		helper.Add("plough1", GetBoolBit(b.Data, p, 4));
		helper.Add("plough2", GetBoolBit(b.Data, p, 5));
		helper.Add("plough3", GetBoolBit(b.Data, p, 6));
		p++;
		helper.Add("per_salt", (int)b.Data[p++]);
		helper.Add("temp_road_s", GetWord(b.Data, ref p) / 10.0);
		// Distances are 32-bit values divided by 1000. Example: 12345 becomes 12.345.
		helper.Add("tot_dist", GetInt32(b.Data, ref p) / 1000.0);
		helper.Add("spread_dist", GetInt32(b.Data, ref p) / 1000.0);
		helper.Add("tot_dry", GetInt32(b.Data, ref p));
		helper.Add("tot_liquid", GetInt32(b.Data, ref p));
		helper.Add("tot_hours", GetInt32(b.Data, ref p) / 10.0);
		string cmd = helper.BuildInsert("INSERT INTO schmidtdata");
		stmt.DoSQL(cmd);
		StmtHelper sendSql = new StmtHelper(helper, null);
		CopySpreader.CopySchmidt(sendSql, stmt);
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Upsert of the device's iostatus row with last_date set to now. When the UPDATE call returns
	/// false, an INSERT of the same columns follows, which creates the row on first use. A null
	/// column name leaves that column out.
	/// </summary>
	private void UpdateIOStatus(int devId, string column0, bool value0, string column1, bool value1, string column2, bool value2)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		try
		{
			helper.Add("hand_code", devId);
			helper.AddNow("last_date");
			helper.Add(column0, value0);
			if (column1 != null)
				helper.Add(column1, value1);
			if (column2 != null)
				helper.Add(column2, value2);
			if (!stmt.DoSQL(helper.BuildUpdate("UPDATE iostatus with (rowlock)", String.Format("WHERE hand_code = {0}", devId))))
				stmt.DoSQL(helper.BuildInsert("INSERT INTO iostatus"));
		} finally
		{
			stmt.Close();
		}
	}

	private void UpdateIOStatus(TCPPacketBuffer b, string column0, bool value0, string column1, bool value1, string column2, bool value2)
	{
		UpdateIOStatus(b.DevId, column0, value0, column1, value1, column2, value2);
	}

	/// <summary>
	/// Writes input_1 to input_8 from the low eight bits, bit 0 going to input_1. Example: 0x05
	/// sets input_1 and input_3 true and the rest false.
	/// </summary>
	private void UpdateIOStatus(TCPPacketBuffer b, int currIOStatus)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		try
		{
			helper.Add("hand_code", b.DevId);
			helper.AddNow("last_date");
			int ioBit = 1;
			for (int input = 1; input <= 8; input++, ioBit <<= 1)
				helper.Add(string.Format("input_{0}", input), (currIOStatus & ioBit) != 0);
			if (!stmt.DoSQL(helper.BuildUpdate("UPDATE iostatus with (rowlock)", String.Format("WHERE hand_code = {0}", b.DevId))))
				stmt.DoSQL(helper.BuildInsert("INSERT INTO iostatus"));
		} finally
		{
			stmt.Close();
		}
	}

	/// <summary>
	/// Narrower forms that pass null for the unused columns, so only the named flags are written.
	/// </summary>
	private void UpdateIOStatus(TCPPacketBuffer b, string column0, bool value0, string column1, bool value1)
	{
		UpdateIOStatus(b, column0, value0, column1, value1, null, false);
	}

	private void UpdateIOStatus(TCPPacketBuffer b, string column0, bool value0)
	{
		UpdateIOStatus(b, column0, value0, null, false, null, false);
	}

	/// <summary>
	/// Starts or closes the type 9 event when the changed input is the one named in the vehicle
	/// type's engine_input. The comparison is against the lower-cased setting, for example
	/// "input_3". True starts a timed event and false closes the open one.
	/// </summary>
	private void ProcessIdlingEvent(TCPPacketBuffer b, string column, bool value,
	                                double lat, double lon, int deg, DateTime pdate)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		stmt.DoSQL(string.Format("SELECT * FROM vehicles, vehicle_type WHERE vehicles.hand_code = {0}" +
		                         " and vehicles.type = vehicle_type.type", b.DevId));
		if (stmt.fetch("engine_input").ToLower() == column) {
			if (value)
				AddTimedEvent(b, 9, lat, lon, deg, pdate);
			else
				UpdateEvent(b, 9, lat, lon, deg, pdate);
		}
		stmt.Close();
	}

	/// <summary>
	/// Stores one event record (float position, heading, time, type, odometer, threshold, value,
	/// duration) in vpmevents. Type 20 records also drive iostatus and idling events.
	/// </summary>
	private void SaveVPMData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		string unitNum = GetUnitNum(stmt, b);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		helper.Add("hand_code", b.DevId);
		float lat = GetFloat(b.Data, ref p);
		helper.Add("latitude", lat);
		float lon = GetFloat(b.Data, ref p);
		helper.Add("longitude", lon);
		int deg = GetShort(b.Data, ref p);
		helper.Add("degrees", deg);
		DateTime pdate = TryToEncode(b.Data, ref p);
		// A year below 2000 or above 2080 is replaced by the current UTC time, so the record is
		// still stored.
		if (pdate.Year < 2000 || pdate.Year > 2080) {
			Global.AddError(b, "Warning! Bad date in SaveVPMData()");
			pdate = DateTime.UtcNow;
		}
		helper.Add("rdate", pdate);
		helper.AddNow("idate");
		Int16 eventType = GetShort(b.Data, ref p);
		helper.Add("event_type", eventType);
		helper.Add("odometer", GetInt32(b.Data, ref p));
		Int16 threshold = GetShort(b.Data, ref p);
		helper.Add("threshold", threshold);
		Single value = GetFloat(b.Data, ref p);
		helper.Add("value", value);
		helper.Add("duration", GetInt32(b.Data, ref p));
		helper.Add("mail_sent", 0);
		helper.Add("unit_num", unitNum);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO vpmevents"));
		// For type 20 the float value names the input and a non-zero threshold means on. Example:
		// value 3, threshold 1 sets input_3 true and, if input_3 is the vehicle's engine input,
		// starts an idling event.
		if (eventType == 20) {
			UpdateIOStatus(b, string.Format("input_{0}", value), (threshold != 0));
			ProcessIdlingEvent(b, string.Format("input_{0}", value), (threshold != 0),
			                   lat, lon, deg, pdate);
		}
		stmt.Close();
	}

	/// <summary>
	/// Stores a picture. An event row with position and time goes to img_events, then the image
	/// bytes go to img_photos keyed by the new event id. A record already present for the same hand
	/// code and rdate is logged as duplicate and not stored.
	/// </summary>
	private void SaveImageData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		// The hand code stored with the image comes from the payload's first two bytes, not from
		// b.DevId.
		int hc = GetUInt16(b.Data, ref p);
		bool obdii_diesel;
		GetUnitNum(stmt, b, out obdii_diesel);
		helper.Add("hand_code", hc);
		helper.Add("evt_type", (int)b.Data[p++]);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		helper.AddNow("idate");
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		helper.Add("degrees", b.Data[p++] * 3);
		helper.Add("speed", (int)b.Data[p++]);
		int len = GetInt32(b.Data, ref p);
		// The declared image length must fit in the bytes remaining after p, otherwise nothing is
		// stored.
		if (len < 0 || len > b.DataLength - p) {
			Global.AddError(b, string.Format("Bad image length {0}", len));
		} else if (!stmt.DoSQLFormat("SELECT id FROM img_events with (nolock) WHERE hand_code = {0} and rdate = {{ts '{1}'}}", hc, pdate.ToString("yyyy-MM-dd HH:mm:ss"))) {
			stmt.DoSQL(helper.BuildInsert("INSERT INTO img_events"));
			// The new event id is read back with IDENT_CURRENT on img_events and becomes the photo
			// row's foreign key.
			stmt.DoSQL("SELECT IDENT_CURRENT('img_events') as temp");
			int eventId = stmt.ifetch("temp");
			helper.Clear();
			helper.Add("event_id", eventId);
			byte[] picImage = new byte[len];
			Array.Copy(b.Data, p, picImage, 0, len);
			stmt.Add(helper, "pic_image", picImage);
			stmt.DoSQL(helper.BuildInsert("INSERT INTO img_photos"));
		} else		{
			Global.AddError(b, "Duplicate record Img_Events");
		}
		hStmt.Close();
		stmt.Close();
	} //  private void SaveImageData(...)

	/// <summary>
	/// Stores a header (position and time) in RWIS_Header and then one RWIS_Data row per channel
	/// reading. A header already present for the same rdate and hand code is reused.
	/// </summary>
	private void SaveRWISData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		string unitNum = GetUnitNum(stmt, b);
		helper.Add("hand_code", b.DevId);
		float lat = GetFloat(b.Data, ref p);
		helper.Add("latitude", lat);
		float lon = GetFloat(b.Data, ref p);
		helper.Add("longitude", lon);
		int deg = GetShort(b.Data, ref p);
		helper.Add("degrees", deg);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		helper.AddNow("idate");
		string sql = string.Format("SELECT id FROM RWIS_Header with (nolock) WHERE rdate={{ts '{0}'}} and hand_code={1}", pdate.ToString("yyyy-MM-dd HH:mm:ss"), b.DevId);
		bool dup = stmt.DoSQL(sql);
		int hdrId;
		// On a repeat header, its old readings are deleted and the header updated, so the stored
		// readings always match the latest packet.
		if (dup) {
			hdrId = stmt.ifetch("id");
			stmt.DoSQLFormat("DELETE FROM RWIS_Data WHERE rwis_id = {0}", hdrId);
			stmt.DoSQLFormat(helper.BuildUpdate("UPDATE RWIS_Header with (rowlock)", "WHERE id = {0}"), hdrId);
		} else {
			stmt.DoSQL(helper.BuildInsert("INSERT INTO RWIS_Header"));
			stmt.DoSQL("SELECT IDENT_CURRENT('RWIS_Header') as temp");
			hdrId = stmt.ifetch("temp");
		}
		// A count byte is followed by records of a 2-byte channel, a 1-byte data type and a value
		// whose width depends on that type.
		int count = b.Data[p++];
		for (int i = 0; i < count; i++) {
			helper.Clear();
			helper.Add("rwis_id", hdrId);
			helper.Add("chan", GetShort(b.Data, ref p));
			Double val = 0;
			int valSize = 0;
			byte dataType = b.Data[p++];
			helper.Add("data_type", dataType);
			switch (dataType) {
			case (byte)DataRecord.DataTypes.Bit:
			case (byte)DataRecord.DataTypes.UInt8:
				val = b.Data[p];
				valSize = 1;
				break;
			case (byte)DataRecord.DataTypes.UInt16:
				val = BitConverter.ToUInt16(b.Data, p);
				valSize = 2;
				break;
			case (byte)DataRecord.DataTypes.Int16:
				val = BitConverter.ToInt16(b.Data, p);
				valSize = 2;
				break;
			case (byte)DataRecord.DataTypes.UInt32:
				val = BitConverter.ToUInt32(b.Data, p);
				valSize = 4;
				break;
			case (byte)DataRecord.DataTypes.Int32:
				val = BitConverter.ToInt32(b.Data, p);
				valSize = 4;
				break;
			case (byte)DataRecord.DataTypes.Real:
				val = BitConverter.ToSingle(b.Data, p);
				valSize = 4;
				break;
			case (byte)DataRecord.DataTypes.Double:
				val = BitConverter.ToDouble(b.Data, p);
				valSize = 8;
				break;
			}
			// An unrecognised data type stores value 0 and advances 0 bytes, so the next record is
			// read from the first byte of the unknown value.
			helper.Add("value", val);
			p += valSize;
			stmt.DoSQL(helper.BuildInsert("INSERT INTO RWIS_Data"));
		}
		stmt.Close();
	} //  private void SaveRWISData(...)

	/// <summary>
	/// Updates the event matching time, hand code and type with end position, duration, threshold
	/// and value, and resets mail_sent. If nothing matches, no row is changed.
	/// </summary>
	private void SaveVPMUpdate(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		DateTime pdate = TryToEncode(b.Data, ref p);
		int eventType = GetShort(b.Data, ref p);
		helper.Add("duration", GetInt32(b.Data, ref p));
		helper.Add("elatitude", GetFloat(b.Data, ref p));
		helper.Add("elongitude", GetFloat(b.Data, ref p));
		helper.Add("edegrees", GetShort(b.Data, ref p));
		helper.Add("threshold", GetShort(b.Data, ref p));
		helper.Add("value", GetFloat(b.Data, ref p));
		helper.Add("mail_sent", false);
		stmt.DoSQL(helper.BuildUpdate("UPDATE vpmevents with (rowlock)", string.Format("WHERE rdate={{ts '{0}'}} and hand_code={1} and event_type={2}", pdate.ToString("yyyy-MM-dd HH:mm:ss"), b.DevId, eventType)));
		stmt.Close();
	}

	/// <summary>
	/// Eight single-character status flags stored as one checklist row together with the message
	/// version.
	/// </summary>
	private void SaveCheckListData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		string unitNum = GetUnitNum(stmt, b);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		helper.Add("hand_code", b.DevId);
		helper.Add("vers", (int)b.Vers);
		DateTime pdate = TryToEncode(b.Data, ref p);
		helper.Add("rdate", pdate);
		helper.Add("modem", GetChar(b.Data, ref p));
		helper.Add("temp", GetChar(b.Data, ref p));
		helper.Add("gps", GetChar(b.Data, ref p));
		helper.Add("plow", GetChar(b.Data, ref p));
		helper.Add("wing", GetChar(b.Data, ref p));
		helper.Add("tow", GetChar(b.Data, ref p));
		helper.Add("spreader", GetChar(b.Data, ref p));
		helper.Add("ecm", GetChar(b.Data, ref p));
		helper.AddNow("idate");
		helper.Add("unit_num", unitNum);
		stmt.DoSQL(helper.BuildInsert("INSERT INTO checklist"));
		stmt.Close();
	}

	/// <summary>
	/// Returns an open statement positioned on the device's handheld row, creating the row first
	/// with created and commissioned set to now if it is absent. The caller owns the statement and
	/// must Close it.
	/// </summary>
	private SqlStmt CheckHandheld(TCPPacketBuffer b)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		if (!stmt.DoSQL(string.Format("SELECT * FROM handheld with (nolock) WHERE hand_code = {0}", b.DevId))) {
			SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
			DateTime dt = DateTime.UtcNow;
			helper.Add("created", dt);
			helper.Add("hand_code", b.DevId);
			helper.Add("commissioned", dt);
			string cmd = helper.BuildInsert("INSERT INTO handheld");
			stmt.DoSQL(cmd);
			stmt.DoSQL(String.Format("SELECT * FROM handheld with (nolock) WHERE hand_code = {0}", b.DevId));
		}
		return stmt;
	}

	/// <summary>
	/// Decodes a batch of GPS fixes. Each fix is inserted into messagein, with optional copies to
	/// dConn and mHandler.oraConn. Events, iostatus and the running distance odometer are updated
	/// along the way, and the last fix is written to the handheld row and the odometer to the
	/// vehicles row.
	/// </summary>
	private void SaveGPSData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		SqlStmt idStmt = new SqlStmt(mConn);
		bool outputsPresent = false;
		string unitNum, userName;
		SqlStmt vStmt = GetUnitNum(b, out unitNum, out userName);
		// Running odometer, loaded from the vehicle row. Distances from stored fixes are added to
		// it and it is written back after the loop.
		double odom = vStmt.dfetch("gps_odom");
		bool cellInfo = false;
		int cellStrength = 0;
		bool cellService = false, cellRoam = false;
		SqlStmt cStmt = null, oStmt = null;
		// Copy statements exist only when their targets are configured. cStmt depends on dConn and
		// the handheld dup_flag, and oStmt on mHandler.oraConn.
		if (dConn != null && hStmt.tfetch("dup_flag"))
			cStmt = new SqlStmt(dConn);
		if (mHandler.oraConn != null)
			oStmt = new SqlStmt(mHandler.oraConn);
		// Last temperatures stored on the handheld row. They fill in for fixes without their own
		// temperatures when they were taken less than 5 minutes before the fix.
		double tempAir = hStmt.dfetch("temp_air");
		double tempRoad = hStmt.dfetch("temp_road");
		DateTime hTempDate = hStmt.dtfetch("temp_date");
		double lat = 0, lon = 0, sspeed = 0;
		int speed = 0;
		int degrees = 0;
		DateTime pdate = DateTime.MinValue;
		bool spdAddsTemp = false;
		bool idleIncluded = false;
		bool distIncluded = false;
		bool patchIncluded = false;

		int times;
		// From version 3 a header byte gives per-fix option flags and the fix count. Example: 0xA4
		// turns on temperatures (bit 7) and distance (bit 5) and gives 4 fixes. Older versions
		// always carry 6 fixes.
		if (b.Vers > 2) {
			int nib = b.Data[p++];
			spdAddsTemp = ((nib & 0x80) != 0);
			idleIncluded = ((nib & 0x40) != 0);
			distIncluded = ((nib & 0x20) != 0);
			times = nib & 0x1F;
		}  else {
			times = 6;
		}

		// Current inputs from iostatus as a bit mask (input_1 in bit 0). idleIncluded fixes are
		// compared against this value.
		outputsPresent = idStmt.DoSQL(string.Format("SELECT * FROM iostatus with (nolock) WHERE hand_code = {0}", b.DevId));
		int currIOStatus = 0;
		if (outputsPresent) {
			int ioBit = 1;
			for (int input = 1; input <= 8; input++, ioBit <<= 1)
				if (idStmt.tfetch(string.Format("input_{0}", input)))
					currIOStatus |= ioBit;
		}
		
		// Only the first fix carries a full date. Each later fix carries only a time and inherits
		// the previous fix's date.
		for (int i = 0; i < times; i++) {
			helper.Clear();
			helper.AddNow("idate");
			helper.Add("hand_code", b.DevId);
			if (i == 0)
				pdate = MyEncodeDate(b.Data, ref p);
			else {
				// A raw hour byte lower than the previous hour means midnight has passed, so a day
				// is added. Example: previous 23:59:50, next hour byte 0 gives the following day
				// at 00:xx.
				bool wrap = (b.Data[p] < pdate.Hour);
				pdate = MyEncodeTime(pdate, b.Data, ref p);
				if (wrap)
					pdate = pdate.AddDays(1);
			}
			helper.Add("rdate", pdate);
			lat = GetInt32(b.Data, ref p) / 10000000.0;
			helper.Add("latitude", lat);
			lon = GetInt32(b.Data, ref p) / 10000000.0;
			helper.Add("longitude", lon);
			// The raw speed is scaled, then +0.5 and the int cast round to the nearest whole
			// number. Example for the metric branch: raw 1264 gives 45.504 + 0.5, which becomes
			// 46.
			if (mHandler.ImperialUnits) {
				sspeed = GetShort(b.Data, ref p) * 0.0223694 + 0.5;
			} else {
				sspeed = GetShort(b.Data, ref p) * 36.0 / 1000.0 + 0.5;
			}
			speed = (int)sspeed;
			helper.Add("speed", speed);
			// Low 10 bits are the heading (0–1023). Bits 10–12 are plow, wing and tow, bit 13
			// closes events, bit 14 opens one, and bit 15 announces an extra voltage word.
			int bits = GetShort(b.Data, ref p);
			degrees = bits;
			if (b.Vers > 1) {
				helper.Add("plow", (bits & 0x0400) != 0);
				helper.Add("wing", (bits & 0x0800) != 0);
				helper.Add("tow", (bits & 0x1000) != 0);
				// Only the last fix of the batch updates iostatus, so the stored flags reflect the
				// newest state.
				if (i == (times - 1))
					UpdateIOStatus(b, "obrazo_plow", ((bits & 0x0400) != 0), "obrazo_wing", ((bits & 0x0800) != 0), "obrazo_tow", ((bits & 0x1000) != 0));
				// Bit 13 closes any open event of type 3 and type 9. Bit 14 opens a type 3 event
				// and marks later fixes for the idling check.
				if ((bits & 0x2000) != 0) {
					UpdateEvent(b, 3, lat, lon, bits & 0x03ff, pdate);
					UpdateEvent(b, 9, lat, lon, bits & 0x03ff, pdate);
				}
				if ((bits & 0x4000) != 0)
				{
					AddTimedEvent(b, 3, lat, lon, bits & 0x03ff, pdate);
					patchIncluded = true;
				}
				if ((bits & 0x8000) != 0) {
					helper.Add("vehicle_voltage", GetShort(b.Data, ref p) / 100.0);
				}
			}
			helper.Add("degrees", bits & 0x03ff);
			helper.Add("unit_num", unitNum);
			helper.Add("user_name", userName);
			Int16 gpsOdom = 0;
			// With no distance in the packet, the distance in metres is computed from the previous
			// fix in the handler-wide gpsInfo cache, which is then moved to this fix. A device's
			// first fix only seeds the cache and gets 0.
			if (distIncluded) {
				gpsOdom = GetShort(b.Data, ref p);
				helper.Add("gps_odom", (int)gpsOdom);
			} else {
				TList<GPSInfo> gl = mHandler.gpsInfo;
				GPSInfo g = gl.Find(x => x.HandCode == b.DevId);
				int dist;
				if (g != null) {
					dist = (int)(distance(g.Latitude, g.Longitude, lat, lon, 'K') * 1000.0);
					// Example: fixes 0.001 degree of latitude apart give 0.11119 km, stored as 111
					// m. Anything over 3000 m is stored as 0.
					if (dist > 3000) dist = 0; // Get rid of bad distance messages, impossibly long distance for a GPS data message.
					g.Latitude = lat;
					g.Longitude = lon;
				} else {
					mHandler.gpsInfo.Add(new GPSInfo(b.DevId, lat, lon));
					dist = 0;
				}
				helper.Add("gps_odom", dist);
				gpsOdom = (short)dist;
			}
			int cellIdleTime = 0;
			// From version 5 a cell word follows: signal strength in bits 0–6, service in bit 7,
			// roaming in bit 8. Example: 0x01A5 gives strength 37 with service and roaming both
			// true.
			if (b.Vers > 4) {
				UInt16 tmp = GetUInt16(b.Data, ref p);
				cellInfo = true;
				cellStrength = (tmp & 127);
				cellService = ((tmp & 128) != 0);
				cellRoam = ((tmp & 256) != 0);
				helper.Add("cell_info", cellInfo);
				helper.Add("cell_strength", cellStrength);
				helper.Add("cell_service", cellService);
				helper.Add("cell_roam", cellRoam);
				if (b.Vers > 6) {
					cellIdleTime = b.Data[p++];
					helper.Add("idle_time", cellIdleTime);
				}
                if (b.Vers > 7) {
                    // Each dilution byte is divided by 5. Example: 12 becomes 2.4.
                    helper.Add("pdop", b.Data[p++] / 5.0);
                    helper.Add("hdop", b.Data[p++] / 5.0);
                }
			}
			double outsideTemp = 0;
			double roadTemp = 0;
			// Any fix less than 5 minutes after the handheld temperature time counts as recent,
			// including fixes earlier than that time, since the difference is then negative.
			bool recentTemp = (pdate.Subtract(hTempDate).TotalMinutes < 5);
			if (spdAddsTemp) {
				outsideTemp = TempConvert(b.Data[p++]);
				roadTemp = TempConvert(b.Data[p++]);
				// Packet temperatures of exactly 0 and 0 are treated as absent, so recent handheld
				// values take their place.
				if ((outsideTemp == 0) && (roadTemp == 0)) {
					if (tempAir != 0 || tempRoad != 0) {
						if (recentTemp) {
							outsideTemp = tempAir;
							roadTemp = tempRoad;
						}
					}
				}
			} else {
				if (tempAir != 0 || tempRoad != 0) {					
					if (recentTemp) {
						outsideTemp = tempAir;
						roadTemp = tempRoad;
					} 
				}
			}
			helper.Add("temp_air", outsideTemp);
			helper.Add("temp_road", roadTemp);
			int currIOStatus2 = 0;
			// An io byte per fix replaces the stored inputs. iostatus is rewritten whenever it
			// differs from the value read before the loop, which is not updated inside it.
			if (idleIncluded) {
				currIOStatus2 = b.Data[p++];
				// when idling status change
				if (currIOStatus != currIOStatus2) UpdateIOStatus(b, currIOStatus2);
			} else if (outputsPresent) {
				currIOStatus2 = currIOStatus;
			}
			helper.Add("io_status", currIOStatus2);

			//1. Update and send stopped event.
			if (patchIncluded)
			{
				Global.messLog.Flush(String.Format("Stopped event handcode {0}", b.DevId));
				string idlingOption = vStmt.fetch("engine_input").ToLower();
				if (idlingOption != "") {
					// The last character of the engine_input setting selects one input bit.
					// Example: "input_3" gives 1 << (3 − 1) = 4, matching bit 2 of the io byte, so
					// a set engine input opens an idling event.
					int ecmMask = (1 << (Global.atoi(idlingOption.Substring(idlingOption.Length - 1))) - 1);
					Global.messLog.Flush(String.Format("HandCode {0} IO {1} Msk {2}", b.DevId, currIOStatus2, ecmMask));
					if ((ecmMask & currIOStatus2) != 0) {
						AddTimedEvent(b, 9, lat, lon, bits & 0x03ff, pdate);
					}
				}
			}
			// A fix is stored only with a year from 2001 to 2079 and a speed under 200. Other
			// fixes are only logged, but they still count as the last fix for the handheld update
			// after the loop.
			if (pdate.Year > 2000 && pdate.Year < 2080 && speed < 200) {
				try {
					string table = "MessageIn";
					if (stmt.DoSQL(helper.BuildInsert("INSERT INTO messagein"))) {
						// Only successfully inserted fixes add to the odometer. Metres become
						// miles (× 0.000621371) or kilometres (÷ 1000). Example: 500 m adds 0.31
						// or 0.5.
						if (gpsOdom > 0) {
							if (mHandler.ImperialUnits) {
								odom += (gpsOdom * 0.000621371);
							} else {
								odom += gpsOdom / 1000.0;
							}
						}
					} else {
						// A failed insert is treated as a duplicate. Any idle seconds in this fix
						// are then added to the existing row rather than lost.
						Global.AddError(b, "Duplicate GPS row");
                        if (cellIdleTime > 0) {
                            stmt.DoSQLFormat("UPDATE messagein with (rowlock) SET idle_time = IsNull(idle_time, 0) + {2} WHERE hand_code = {0} and rdate = {1}",
                                             b.DevId, SqlHelper.timeStamp(pdate), cellIdleTime);
                            Global.AddMess(b, string.Format("Updated idle_time with {0} secs", cellIdleTime));
                        }
					}
					if(CopySpreader.customerData.SpreadGPSFlag) {
						try {
							CopySpreader.CreateSpreaderGPSData(stmt, new StmtHelper(helper, null), b.DevId, pdate);
						} catch(Exception ex) {
							Global.AddException(ex, b, "CreateSpreaderGPSDATA()");
						}
					}
					// The dConn copy uses the unit number known on that database and the same
					// column set.
					if (dConn != null && hStmt.tfetch("dup_flag")) {
						string whereStr = "";
						helper.Change("unit_num", GetUnitNum(cStmt, b));
						string cmdStr = helper.BuildCmd(table, true, whereStr);
						cStmt.DoSQL(cmdStr);
					}
					if (oStmt != null) {
						// The mHandler.oraConn copy is written only if no row with this time and
						// hand code exists there, with unit_num looked up in that database's
						// vehicles table.
						if (!oStmt.DoSQLFormat("SELECT id FROM messagein WHERE rdate={0} and hand_code={1}", SqlHelper.timeStamp(pdate), b.DevId)) {
							// lookup unit_num
							string oUnitNum = string.Empty;
							if (oStmt.DoSQLFormat("SELECT unit_num FROM vehicles WHERE hand_code = {0}", b.DevId))
								oUnitNum = oStmt.fetch("unit_num");
							helper.Change("unit_num", oUnitNum);
							string cmdStr = helper.BuildInsert("INSERT INTO messagein");
							oStmt.DoSQL(cmdStr);
						}
					}
				} catch {
					Global.messLog.Flush(string.Format("#{0} HC {1} Failed format of SQL string in GPSData",
					                                   b.Index, b.DevId));
				}
			} else {
				Global.AddError(b, string.Format("bad GPS record yr {0} speed {1}", pdate.Year, speed));
			}
		}
		// Handheld and vehicle summaries come from the last decoded fix. With a fix count of 0
		// they receive position 0 and DateTime.MinValue.
		helper.Clear();
		helper.Add("last_lat", lat);
		helper.Add("last_long", lon);
		helper.Add("last_date", pdate);
		helper.Add("speed", speed);
		helper.Add("degrees", degrees);
		helper.Add("odometer", odom);
		helper.Add("cell_info", cellInfo);
		helper.Add("cell_strength", cellStrength);
		helper.Add("cell_service", cellService);
		helper.Add("cell_roam", cellRoam);
		String s = helper.BuildUpdate("UPDATE handheld with (rowlock)", String.Format("WHERE hand_code = {0}", b.DevId));
		stmt.DoSQL(s);
		SqlHelper h2 = new SqlHelper(SqlHelper.dbType.SqlServer);
		h2.Add("gps_odom", odom);
		// The odometer, now including this batch, is stored on the vehicle row. It is the starting
		// value for the next GPS batch.
		string s2 = string.Format(h2.BuildUpdate("UPDATE vehicles with (rowlock)", "WHERE hand_code = {0}"), b.DevId);
		stmt.DoSQL(s2);
		if (dConn != null && hStmt.tfetch("dup_flag")) {
			cStmt.DoSQL(s);
			cStmt.Close();
		}
		if (oStmt != null) {
			oStmt.DoSQL(helper.BuildUpdate("UPDATE handheld", String.Format("WHERE hand_code = {0}", b.DevId)));
			oStmt.Close();
		}
		vStmt.Close();
		hStmt.Close();
		stmt.Close();
		idStmt.Close();
	}

	/// <summary>
	/// Decodes a compact position batch into satgps. There is one full fix with a date, then a
	/// count of follow-on fixes, each timed as an offset from the previous one. Version and count
	/// are taken from the byte just before p.
	/// </summary>
	private void SaveHectoData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		SqlStmt idStmt = new SqlStmt(mConn);
		string unitNum, userName;
		SqlStmt vStmt = GetUnitNum(b, out unitNum, out userName);
		double lat = 0, lon = 0, sspeed = 0;
		int speed = 0;
		int degrees = 0;
		DateTime pdate = DateTime.MinValue;

		helper.Clear();
		helper.AddNow("idate");
		helper.Add("hand_code", b.DevId);
		// Low nibble of the byte before the payload becomes the version, and the high nibble is
		// the number of extra fixes (0–15). Example: 0x32 gives version 2 and 3 extra fixes.
		b.Vers = (byte)(b.Data[p - 1] & 0x0f);
		int times = b.Data[p - 1] >> 4;
		p += 2;
		pdate = MyEncodeDate(b.Data, ref p);
		helper.Add("rdate", pdate);
		lat = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("latitude", lat);
		lon = GetInt32(b.Data, ref p) / 10000000.0;
		helper.Add("longitude", lon);
		// Speed is the high nibble times 8 and heading the low nibble times 22.5, truncated.
		// Example: 0x53 gives speed 40 and heading 67.
		sspeed = ((b.Data[p] >> 4) * 8.0);
		speed = (int)sspeed;
		helper.Add("speed", speed);
		degrees = (int)((b.Data[p++] & 0x0f) * 22.5);
		helper.Add("degrees", degrees);
		helper.Add("unit_num", unitNum);
		helper.Add("user_name", userName);


		Global.AddMess(b, string.Format("Iridium GPS Count {0}", times));
		try {
			// this is the immediate packet (should send back ACK)
			if (!stmt.DoSQL(helper.BuildInsert("INSERT INTO satgps")))
				Global.AddError(b, "Duplicate Iridium GPS row");
			// this is the array of historical packets packed into the SBD
			for (int i = 0; i < times; i++) {
				helper.Clear();
				helper.AddNow("idate");
				helper.Add("hand_code", b.DevId);
				// Each follow-on fix is a byte of two-second steps after the previous fix.
				// Example: 15 adds 30 seconds.
				pdate = pdate.AddSeconds(b.Data[p++] * 2);
				helper.Add("rdate", pdate);
				lat = GetInt32(b.Data, ref p) / 10000000.0;
				helper.Add("latitude", lat);
				lon = GetInt32(b.Data, ref p) / 10000000.0;
				helper.Add("longitude", lon);
				sspeed = ((b.Data[p] >> 4) * 8.0);
				speed = (int)sspeed;
				helper.Add("speed", speed);
				degrees = (int)((b.Data[p++] & 0x0f) * 22.5);
				helper.Add("degrees", degrees);
				helper.Add("unit_num", unitNum);
				helper.Add("user_name", userName);
				if (!stmt.DoSQL(helper.BuildInsert("INSERT INTO satgps")))
					Global.AddError(b, "Duplicate Iridium GPS row");
			}
		} catch {
			Global.messLog.Flush(string.Format("#{0} HC {1} Failed format of SQL string in GPSData",
			                                   b.Index, b.DevId));
		}
		vStmt.Close();
		hStmt.Close();
		stmt.Close();
		idStmt.Close();
	}

	/// <summary>
	/// Stores up to 12 RFID tag ids with time, position and a 15-character unit name. An existing
	/// row for the same time and hand code is updated rather than duplicated.
	/// </summary>
	private void SaveRFIDData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		double lat = 0.0, lon = 0.0, sspeed = 0.0;
		int degrees = 0;
		helper.Add("hand_code", b.DevId);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		helper.Add("rdate", pdate);
		helper.AddNow("idate");
		lat = GetInt32(b.Data, ref p) / 10000000.0;
		lon = GetInt32(b.Data, ref p) / 10000000.0;
		degrees = GetShort(b.Data, ref p);
		sspeed = (int)(GetShort(b.Data, ref p) * 36.0 / 1000.0 + 0.5);
		// A zero latitude means no fix, so position, speed and heading fall back to the last
		// values on the handheld row.
		if (lat == 0.0) {
			lat = hStmt.dfetch("last_lat");
			lon = hStmt.dfetch("last_long");
			sspeed = hStmt.dfetch("speed");
			degrees = hStmt.ifetch("degrees");
		}
		helper.Add("latitude", lat);
		helper.Add("longitude", lon);
		helper.Add("speed", sspeed);
		helper.Add("degrees", degrees & 0x03ff);
		helper.Add("unit_num", unitNum);
		helper.Add("unit_name", Encoding.ASCII.GetString(b.Data, p, 15));
		p += 15;
		int cnt = b.Data[p++];
		// Counts above 12 are capped, and only the first 12 tag ids are read.
		if (cnt > 12) cnt = 12;
		helper.Add("tag_cnt", cnt);
		for (int i = 1; i <= cnt; i++) {
			string fieldName = string.Format("tag_id{0}", i);
			helper.Add(fieldName, GetInt32(b.Data, ref p));
		}
		try {
			string sql = string.Format("SELECT id FROM rfiddata with (nolock) WHERE rdate={{ts '{0}'}} and hand_code={1}", pdate.ToString("yyyy-MM-dd HH:mm:ss"), b.DevId);
			bool dup = stmt.DoSQL(sql);
			string table;
			string whereStr;
			// The same columns are written either as a new row or against the matched id,
			// depending on whether the lookup found one.
			if (dup) {
				table = "rfiddata with (rowlock)";
				whereStr = string.Format("WHERE id={0}", stmt.ifetch("id"));
			} else {
				table = "rfiddata";
				whereStr = "";
			}
			string cmdStr = helper.BuildCmd(table, !dup, whereStr);
			stmt.DoSQL(cmdStr);
		} catch {
			Global.messLog.Flush(string.Format("#{0} HC {1} Failed format of SQL string in RFIDData",
			                                   b.Index, b.DevId));
		}
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Keeps dtcdata in step with the codes the device reports now, using mark and sweep. All of
	/// the device's codes are marked not found, and each reported code is marked found and inserted
	/// or updated. Codes left unmarked are logged as off events and deleted. A new code or a
	/// changed occurrence count is logged in dtcevents.
	/// </summary>
	private void SaveDTCData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		int degrees = b.Data[p++] * 3;
		int speed = b.Data[p++];
		if (lat == 0.0) {
			lat = hStmt.dfetch("last_lat");
			lon = hStmt.dfetch("last_long");
			degrees = hStmt.ifetch("degrees");
		}
		byte numCodes = b.Data[p++];
		// Clears the found flag before the loop. Any code not reported in this packet keeps found
		// = 0 and is removed below.
		stmt.DoSQLFormat("UPDATE dtcdata SET found = 0 WHERE hand_code = {0}", b.DevId);
		for (int i = 0; i < numCodes; i++) {
			helper.Clear();
			byte lampbits;
			lampbits = b.Data[p++];
			byte flashbits;
			flashbits = b.Data[p++];
			UInt32 spn;
			spn = GetUInt32(b.Data, ref p);
			byte fmi;
			fmi = b.Data[p++];
			byte occur;
			occur = b.Data[p++];
			string where = string.Format(" WHERE hand_code = {0} and spn = {1} and fmi = {2}", b.DevId, spn, fmi);
			if (stmt.DoSQLFormat("SELECT * FROM dtcdata with (nolock) {0}", where)) {
				helper.Add("found", true);
				helper.Add("lamp_bits", lampbits);
				helper.Add("flash_bits", flashbits);
				helper.Add("rdate", pdate);
				// An event is logged only when the occurrence count changes. Repeating a code with
				// the same count just refreshes its time and lamp bits.
				if (stmt.ifetch("cnt") != occur) {
					helper.Add("cnt", occur);
					AddDTCEvent(b, false, lat, lon, degrees, pdate, spn, fmi, occur,
					            lampbits, flashbits);
				}
				stmt.DoSQL(helper.BuildUpdate("UPDATE dtcdata", where));
			} else {
				AddDTCEvent(b, false, lat, lon, degrees, pdate, spn, fmi, occur,
				            lampbits, flashbits);
				helper.Add("hand_code", b.DevId);
				helper.Add("unit_num", unitNum);
				helper.Add("rdate", pdate);
				helper.AddNow("idate");
				helper.Add("lamp_bits", lampbits);
				helper.Add("flash_bits", flashbits);
				helper.Add("spn", spn);
				helper.Add("fmi", fmi);
				helper.Add("cnt", occur);
				helper.Add("found", true);
				stmt.DoSQL(helper.BuildInsert("INSERT INTO dtcdata"));
			}
		}

		// Sweep: each code no longer reported gets an off event with its stored values, and then
		// all of them are deleted in one statement.
		bool dup = stmt.DoSQLFormat("SELECT * FROM dtcdata with (nolock) WHERE hand_code = {0} and found = 0", b.DevId);
		List<string> ids = new List<string>();
		while (dup) {
			AddDTCEvent(b, true, lat, lon, degrees, pdate, (UInt32)(stmt.ifetch("spn")), (byte)(stmt.ifetch("fmi")), (byte)(stmt.ifetch("cnt")),
			            (byte)(stmt.ifetch("lamp_Bits")), (byte)(stmt.ifetch("flash_Bits")));
			ids.Add(stmt.fetch("id"));
			dup = stmt.dbSkip();
		}
		if (ids.Count > 0) {
			stmt.DoSQLFormat("DELETE FROM dtcdata WHERE id in ({0})", string.Join(",", ids.ToArray()));
		}
		ids.Clear();
		Global.AddMess(b, string.Format("Processed {0} DTC records", numCodes));
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Stores a weigh record with five axle groups (status, gross and tare for each) in scaledata.
	/// The handheld row gets each group's status and gross + tare.
	/// </summary>
	private void SaveScaleData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlHelper eHelper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		Double lat = GetInt32(b.Data, ref p) / 10000000.0;
		Double lon = GetInt32(b.Data, ref p) / 10000000.0;
		int degrees = b.Data[p++] * 3;
		Double speed = b.Data[p++];
		if (lat == 0.0) {
			lat = hStmt.dfetch("last_lat");
			lon = hStmt.dfetch("last_long");
			speed = hStmt.dfetch("speed");
			degrees = hStmt.ifetch("degrees");
		}
		helper.Add("rdate", pdate);
		helper.AddNow("idate");
		helper.Add("latitude", lat);
		helper.Add("longitude", lon);
		helper.Add("speed", speed);
		helper.Add("degrees", degrees);
		helper.Add("unit_num", unitNum);
		helper.Add("hand_code", b.DevId);
		string uofm = Encoding.ASCII.GetString(b.Data, p, 1);
		p++;
		helper.Add("uofm", uofm);

		// Only the first five letters are used, giving column suffixes v, a, b, d and c in that
		// order.
		string cs = "vabdce";
		for (int i = 0; i < 5; i++) {
			byte status = b.Data[p++];
			string field = string.Format("status_{0}", cs[i]);
			helper.Add(field, (int)status);
			eHelper.Add(field, (int)status);
			int gross = GetInt32(b.Data, ref p);
			helper.Add(string.Format("gross_{0}", cs[i]), gross);
			int tare = GetInt32(b.Data, ref p);
			helper.Add(string.Format("tare_{0}", cs[i]), tare);
			// Handheld axle value is gross plus tare. Example: 12000 and 3000 give 15000.
			eHelper.Add(string.Format("axle_{0}", cs[i]), (gross + tare));
		}
		try {
			// The duplicate check matches rdate including milliseconds.
			string sql = string.Format("SELECT id FROM scaledata with (nolock) WHERE rdate={{ts '{0}'}} and hand_code={1}", pdate.ToString("yyyy-MM-dd HH:mm:ss.fff"), b.DevId);
			bool dup = stmt.DoSQL(sql);
			string table;
			string whereStr;
			if (dup) {
				table = "scaledata with (rowlock)";
				whereStr = string.Format("WHERE id={0}", stmt.ifetch("id"));
			} else {
				table = "scaledata";
				whereStr = "";
			}
			string cmdStr = helper.BuildCmd(table, !dup, whereStr);
			stmt.DoSQL(cmdStr);
			string scmd = eHelper.BuildUpdate("UPDATE handheld with (rowlock)", String.Format("WHERE hand_code = {0}", b.DevId));
			stmt.DoSQL(scmd);
		} catch {
			Global.messLog.Flush(string.Format("#{0} HC {1} Failed format of SQL string in SaveScaleData",
			                                   b.Index, b.DevId));
		}
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Fahrenheit to Celsius. Example: 212 gives 100 and 32 gives 0.
	/// </summary>
	private double FtoC(double degf)
	{
		return (5.0/9.0) * (degf - 32.0);
	}

	/// <summary>
	/// Stores an error code and a 16-bit value with time and position in errorlog. The position is
	/// written only when latitude is non-zero.
	/// </summary>
	private void SaveErrorLogData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		double sspeed = 0;
		int degrees = 0;

		helper.Add("hand_code", b.DevId);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		// A year of 2226 (year byte 226) is treated as no time from the device, and the current
		// time is stored instead.
		if (pdate.Year == 2226) {
			Global.AddMess(b, "Warning! Error log data without GPS data!");
			helper.AddNow("rdate");
		} else
			helper.Add("rdate", pdate);
		helper.AddNow("idate");
		Double lat2 = GetInt32(b.Data, ref p) / 10000000.0;
		Double lon2 = GetInt32(b.Data, ref p) / 10000000.0;
		degrees = b.Data[p++] * 3;
		sspeed = b.Data[p++];

		if (lat2 != 0) {
			helper.Add("latitude", lat2);
			helper.Add("longitude", lon2);
			helper.Add("speed", sspeed);
			helper.Add("degrees", degrees);
		}
		helper.Add("unit_num", unitNum);
		helper.Add("err_code", b.Data[p++]);
		helper.Add("err_value", GetUInt16(b.Data, ref p));
		stmt.DoSQL(helper.BuildInsert("INSERT INTO errorlog"));
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Sets the logout time on the device's newest DriverId row (largest id). Year 2226 again means
	/// the current time is used.
	/// </summary>
	private void SaveDriverLogout(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		if (pdate.Year == 2226)
			helper.AddNow("outdate");
		else
			helper.Add("outdate", pdate);
		stmt.DoSQLFormat(helper.BuildUpdate("UPDATE DriverId with (rowlock)", "WHERE id = (SELECT MAX(id) FROM DriverId WHERE hand_code = {0})"), b.DevId);
		stmt.Close();
	}

	/// <summary>
	/// Records a driver login with time, position (falling back to the handheld row when latitude
	/// is 0) and a 6-byte key code. The employee number is looked up by that code, and an existing
	/// row for the same login time is updated.
	/// </summary>
	private void SaveDriverLogin(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		string unitNum = GetUnitNum(stmt, b);
		double sspeed = 0;
		int degrees = 0;
		helper.Add("hand_code", b.DevId);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		if (pdate.Year == 2226) {
			Global.AddMess(b, "Warning! Error driver data without GPS data!");
			helper.AddNow("indate");
		} else
			helper.Add("indate", pdate);
		helper.AddNow("idate");
		Double lat2 = GetInt32(b.Data, ref p) / 10000000.0;
		Double lon2 = GetInt32(b.Data, ref p) / 10000000.0;
		degrees = b.Data[p++] * 3;
		sspeed = b.Data[p++];

		if (lat2 == 0) {
			lat2 = hStmt.dfetch("last_lat");
			lon2 = hStmt.dfetch("last_long");
			sspeed = hStmt.dfetch("speed");
			degrees = hStmt.ifetch("degrees");
		}
		helper.Add("latitude", lat2);
		helper.Add("longitude", lon2);
		helper.Add("speed", sspeed);
		helper.Add("degrees", degrees);
		helper.Add("unit_num", unitNum);
		// The key code is the 6 bytes at p, converted to text by myConvert.ByteArrayToString.
		byte[] ibutton = new byte[6];
		Array.Copy(b.Data, p, ibutton, 0, 6);
		string code = myConvert.ByteArrayToString(ibutton);
		helper.Add("ibutton_code", code);
		// Single quotes are doubled before the code is placed inside the quoted SQL literal.
		if (stmt.DoSQLFormat("SELECT employee_num FROM employee WHERE ibutton_code = '{0}'", (code ?? string.Empty).Replace("'", "''")))
			helper.Add("employee_num", stmt.fetch("employee_num"));
		try {
			string sql = string.Format("SELECT id FROM DriverId with (nolock) WHERE indate={{ts '{0}'}} and hand_code={1}", pdate.ToString("yyyy-MM-dd HH:mm:ss.fff"), b.DevId);
			bool dup = stmt.DoSQL(sql);
			string table;
			string whereStr;
			if (dup) {
				table = "DriverId with (rowlock)";
				whereStr = string.Format("WHERE id={0}", stmt.ifetch("id"));
			} else {
				table = "DriverId";
				whereStr = "";
			}
			string cmdStr = helper.BuildCmd(table, !dup, whereStr);
			stmt.DoSQL(cmdStr);
		} catch {
			Global.messLog.Flush(string.Format("#{0} HC {1} Failed format of SQL string in SaveDriverId",
			                                   b.Index, b.DevId));
		}
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Scales a raw odometer by the vehicle's factor, or leaves it unscaled when the factor is 0.
	/// Example: 200000 × 0.005 gives 1000.
	/// </summary>
	private double ConvertOdom(UInt32 rawOdom, double odomFact)
	{
		double val = rawOdom;
		if (odomFact != 0) {
			val = (rawOdom * odomFact);
		} else {
			val = (rawOdom * 1);
		}
		return val;
	}
	
	/// <summary>
	/// Decodes a versioned engine summary into enginein (upserted by time and hand code). It covers
	/// min, avg and max groups for rpm, speed, coolant and oil pressure, fuel figures chosen by
	/// dataValid bits and version, hours and several odometers. The odometer chosen by odomSelect
	/// is written to the vehicles row.
	/// </summary>
	private void SaveECMData(TCPPacketBuffer b, int p)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlHelper dHelper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlStmt hStmt = CheckHandheld(b);
		bool obdiidiesel;
		string unitNum;
		double odomFact;
		int odomSelect;
		// The returned vehicle statement stays open until the end. It supplies gps_odom and the
		// vehicle key for the final vehicles update.
		SqlStmt vStmt = GetUnitNum(b, out unitNum, out obdiidiesel, out odomFact, out odomSelect);
		double sspeed = 0;
		int degrees = 0;
		helper.Add("hand_code", b.DevId);
		DateTime pdate = DateTime.MinValue;
		pdate = MyEncodeDate(b.Data, ref p);
		if (pdate.Year == 2226) {
			Global.AddMess(b, "Warning! Modem only ECM data without GPS data!");
			helper.AddNow("rdate");
		} else
			helper.Add("rdate", pdate);
		helper.AddNow("idate");
		Double lat2 = GetInt32(b.Data, ref p) / 10000000.0;
		Double lon2 = GetInt32(b.Data, ref p) / 10000000.0;
		degrees = b.Data[p++] * 3;
		sspeed = b.Data[p++];

		helper.Add("latitude", lat2);
		helper.Add("longitude", lon2);
		helper.Add("speed", sspeed);
		helper.Add("degrees", degrees);
		helper.Add("unit_num", unitNum);
		byte dataValid = b.Data[p++];
		UInt16 avgValue = GetUInt16(b.Data, ref p);
		// A raw average rpm of 65535 marks the group invalid and its 4-byte min and max are
		// skipped. Otherwise each value is a quarter rpm. Example: 3200 gives 800.
		if (avgValue == 65535) { // invalid
			helper.Add("rpm_valid", false);
			p += 4; // skip remaining 4 bytes
		} else {
			helper.Add("rpm_valid", true);
			helper.Add("avgrpm", avgValue * 0.25);
			UInt16 minValue = GetUInt16(b.Data, ref p);
			// An invalid minimum becomes 0, and an invalid maximum takes the minimum's value.
			if (minValue == 65535) minValue = 0;
			helper.Add("minrpm", minValue * 0.25);
			UInt16 maxValue = GetUInt16(b.Data, ref p);
			if (maxValue == 65535) maxValue = minValue;
			helper.Add("maxrpm", maxValue * 0.25);
		}
		// For each one-byte group, 255 in the average byte marks it invalid and the two following
		// bytes are skipped.
		byte svalue = b.Data[p++];
		if (svalue == 255) {
			helper.Add("spd_valid", false);
			p += 2;
		} else {
			helper.Add("spd_valid", true);
			helper.Add("avgspd", (svalue * 0.804672));
			helper.Add("minspd", (b.Data[p++] * 0.804672));
			helper.Add("maxspd", (b.Data[p++] * 0.804672));
		}
		svalue = b.Data[p++];
		if (svalue == 255) {
			helper.Add("cool_valid", false);
			p += 2;
		} else {
			helper.Add("cool_valid", true);
			helper.Add("avgcool", FtoC(svalue));
			helper.Add("mincool", FtoC(b.Data[p++]));
			helper.Add("maxcool", FtoC(b.Data[p++]));
		}
		svalue = b.Data[p++];
		if (svalue == 255) {
			helper.Add("oilp_valid", false);
			p += 2;
		} else {
			helper.Add("oilp_valid", true);
			// dataValid bit 0x10 picks the oil pressure scale: 0.580152 per unit when set, 0.5
			// otherwise.
			if ((dataValid & 0x10) != 0) {
				helper.Add("avgoilp", (svalue * 0.580152));
				helper.Add("minoilp", (b.Data[p++] * 0.580152));
				helper.Add("maxoilp", (b.Data[p++] * 0.580152));
			} else {
				helper.Add("avgoilp", (svalue * 0.5));
				helper.Add("minoilp", (b.Data[p++] * 0.5));
				helper.Add("maxoilp", (b.Data[p++] * 0.5));
			}
		}
		// Ambient temperature is raw minus 40 when dataValid bit 0 is set. Otherwise raw
		// quarter-degree Fahrenheit is converted. Example: 320 gives 80 °F, which is 26.7 °C.
		if ((dataValid & 0x01) != 0)
			helper.Add("ambtemp", (GetUInt16(b.Data, ref p) - 40));
		else
			helper.Add("ambtemp", FtoC(GetUInt16(b.Data, ref p) * 0.25));
		Double value = GetUInt16(b.Data, ref p);

		// With dataValid bit 0x20 the raw word is stored as is. Otherwise it is scaled by
		// 0.4731764725, and results of 999 or more are stored as 0.
		if ((dataValid & 0x20) != 0)
			helper.Add("tripused", value);
		else {
			value = value * 0.4731764725;
			if (value < 999)
				helper.Add("tripused", value);
			else
				helper.Add("tripused", 0);
		}

		UInt16 fuelRate = GetUInt16(b.Data, ref p);
		UInt16 fuelCount, minFuelRate, maxFuelRate;
		Double fuelUsed, fuelUsed2;
		// A fuel rate of 65535, or a vehicle flagged obdii_diesel, skips the 6-byte rate block.
		// Fuel is then taken from the MAF values further down when dataValid bit 0 is set.
		if (fuelRate == 65535 || obdiidiesel) { // invalid
			p += 6; // skip remaining 6 bytes
			if ((dataValid & 0x20) != 0)
				helper.Add("fuelused", value / 1000.0);
		} else {
			helper.Add("raw_frate", fuelRate);
			helper.Add("frate_valid", true);
			fuelCount = GetUInt16(b.Data, ref p);   // Used if Register method
			helper.Add("fuel_cnts", fuelCount);
			minFuelRate = GetUInt16(b.Data, ref p);
			helper.Add("raw_min_frate", minFuelRate);
			maxFuelRate = GetUInt16(b.Data, ref p);
			helper.Add("raw_max_frate", maxFuelRate);
			if ((dataValid & 0x01) != 0) { // J1508/OBD2 method
				if ((dataValid & 0x20) != 0) { // fuel flow
					helper.Add("avgfrate", fuelRate);
					fuelUsed = value / 1000;
					helper.Add("fuelused", fuelUsed);
					Global.messLog.Flush(string.Format("FRate Fuel used {1}", fuelCount, fuelUsed));
					helper.Add("minfrate", minFuelRate);
					helper.Add("maxfrate", maxFuelRate);
				} else { // fuel flowrate in Gallons
					helper.Add("avgfrate", fuelRate / 5115.4371);
					fuelUsed = (fuelRate / 5115.4371 * 60.0);
					Global.messLog.Flush(string.Format("FRate Fuel counts {0} used {1}", fuelCount, fuelUsed));
					helper.Add("fuelused", fuelUsed);
					helper.Add("minfrate", minFuelRate / 5115.4371);
					helper.Add("maxfrate", maxFuelRate / 5115.4371);
				}
			} else { // J1939 method
				// With dataValid bit 0 clear, the rate is scaled by 0.059147059, and fuel used is
				// rate × 2 × 0.0295735296 ÷ 60. Example: raw 600 gives 35.49 and 0.59.
				helper.Add("avgfrate", fuelRate * 0.059147059);
				fuelUsed2 = ((fuelRate * 2) * 0.0295735296 / 60);
				Global.messLog.Flush(string.Format("JBus Fuel counts {0} used {1}", fuelCount, fuelUsed2));
				helper.Add("fuelused", fuelUsed2);
				helper.Add("minfrate", minFuelRate * 0.059147059);
				helper.Add("maxfrate", maxFuelRate * 0.059147059);
			}
		}
		UInt16 mafRate = 65535;
		UInt16 mafMin = 0;
		UInt16 mafMax = 0;
		UInt16 mafFuelRate = 0;
		// MAF words exist from version 2. Below that mafRate stays 65535, which later counts as no
		// MAF data.
		if (b.Vers > 1) {
			mafRate = GetUInt16(b.Data, ref p);
			mafFuelRate = GetUInt16(b.Data, ref p);
			mafMin = GetUInt16(b.Data, ref p);
			mafMax = GetUInt16(b.Data, ref p);
		}
		// All ones marks hours invalid. Otherwise each unit is 0.05 hour. Example: 20000 gives
		// 1000.
		UInt32 totalHours = GetUInt32(b.Data, ref p);
		if (totalHours == 0xffffffff) { // invalid
			helper.Add("enghours_valid", false);
		}
		else {
			helper.Add("enghours_valid", true);
			helper.Add("enghours", (totalHours * 0.05));
	  }
		UInt32 totalDistance = GetUInt32(b.Data, ref p);
		if (totalDistance == 0xffffffff) { // invalid
			helper.Add("odom_valid", false);
		} else {
			helper.Add("odom_valid", true);
		}
		// gps_odom is copied from the vehicle row, the running total kept by SaveGPSData.
		helper.Add("gps_odom", vStmt.dfetch("gps_odom"));
		double avgLoad = 100;
		// Engine load is optional from version 3. avgLoad stays 100 when absent or invalid, so the
		// diesel MAF scaling below leaves rates unchanged.
		if (b.Vers > 2) {
			UInt16 loadVal = b.Data[p++];
			if (loadVal == 255) { // invalid
				helper.Add("load_valid", false);
				p += 2; // skip remaining 2 bytes
			} else {
				avgLoad = loadVal;
				helper.Add("load_valid", true);
				helper.Add("avgload", avgLoad);
				helper.Add("minload", b.Data[p++]);
				helper.Add("maxload", b.Data[p++]);
			}
		}
		if (b.Vers > 3) {
			double gpsDist;
			gpsDist = ((double)GetUInt16(b.Data, ref p) / 1000);
			helper.Add("gps_dist", gpsDist);
		} else {
			// Before version 4 the GPS distance is the growth of the vehicle's gps_odom since the
			// last engine record, kept in handheld.last_ecm_odom. Values below 0 or above 20 are
			// stored as 0.
			double gpsDist = vStmt.dfetch("gps_odom") - hStmt.dfetch("last_ecm_odom");
			if (gpsDist < 0 || gpsDist > 20) gpsDist = 0;
			helper.Add("gps_dist", gpsDist);
			stmt.DoSQLFormat("UPDATE handheld with (rowlock) SET last_ecm_odom = {0} WHERE hand_code = {1}",
				vStmt.dfetch("gps_odom"), b.DevId);
		}
		byte dataFlag = 0;
		if (b.Vers > 4) {
			dataFlag = b.Data[p++];	
			helper.Add("data_flag", dataFlag);
		}
		Double tmpOdom = 0;
		// Versions 6 and 7 add further odometers. Whichever one odomSelect names (2, 3 or 4, or 1
		// for the main odometer below) becomes tmpOdom. All-ones values are skipped.
		if(b.Vers > 5) {
			UInt32 hrOdom = GetUInt32(b.Data, ref p);
			if(hrOdom != 0xffffffff) {
				if(odomSelect == 2) {
					tmpOdom = ConvertOdom(hrOdom, odomFact);
				}
				helper.Add("hr_odom", ConvertOdom(hrOdom, odomFact));
			}
		}
		if(b.Vers > 6) {
			UInt32 odom3 = GetUInt32(b.Data, ref p);
			if(odom3 != 0xffffffff) {
				if(odomSelect == 3) {
					tmpOdom = ConvertOdom(odom3, odomFact);
				}
				helper.Add("odom3", ConvertOdom(odom3, odomFact));
			}
			UInt32 odom4 = GetUInt32(b.Data, ref p);
			if(odom4 != 0xffffffff) {
				if(odomSelect == 4) {
					tmpOdom = ConvertOdom(odom4, odomFact);
				}
				helper.Add("odom4", ConvertOdom(odom4, odomFact));
			}
		}
		if(b.Vers > 7) {
			UInt16 statBits = GetUInt16(b.Data, ref p);
			helper.Add("status_bits", statBits);
			Double idleSecs = GetUInt16(b.Data, ref p) / 10.0;
			helper.Add("idle_secs", idleSecs);
		}
		// The main odometer is read earlier but stored here, so selector 1 is checked last.
		if (totalDistance != 0xffffffff) {
			if (odomSelect == 1) {
				tmpOdom = ConvertOdom(totalDistance, odomFact);
			}
			helper.Add("odom", ConvertOdom(totalDistance, odomFact));
		}
		// Only a positive chosen odometer updates the vehicle's ecm_odom and last_ecm_odom, so a
		// missing or zero reading keeps the previous value.
		if(tmpOdom > 0) {
			dHelper.Add("ecm_odom", tmpOdom);
			dHelper.AddNow("last_ecm_odom");
		}	
		// When the direct fuel rate was unusable and dataValid bit 0 is set, MAF data decides:
		// 65535 marks the rate invalid, otherwise rates are mafRate ÷ 1083.36.
		if ((dataValid & 0x01) != 0) { // J1508/OBD2 fuel used in gallons
			if(fuelRate == 65535 || obdiidiesel) {
				if(mafRate == 65535) {
					helper.Add("frate_valid", false);
					if((dataValid & 0x20) == 0) {
						helper.Add("fuelused", 0);
					}
				} else {
					helper.Add("frate_valid", true);
					Double avgFRate;
					Double minFRate;
					Double maxFRate;
					avgFRate = mafRate / 1083.36;
					minFRate = mafMin / 1083.36;
					maxFRate = mafMax / 1083.36;
					// For obdii_diesel vehicles the MAF rates are scaled by the load percentage.
					// Example: avgLoad 50 halves each, and fuelused is the average rate × 0.06.
					if (obdiidiesel) {
						avgFRate = (avgLoad * avgFRate) / 100;
						minFRate = (avgLoad * minFRate) / 100;
						maxFRate = (avgLoad * maxFRate) / 100;
					}
					helper.Add("avgfrate", avgFRate);
					helper.Add("minfrate", minFRate);
					helper.Add("maxfrate", maxFRate);
					fuelUsed = avgFRate * 0.06;
					Global.messLog.Flush(string.Format("MAF FFL {0} Count {1} used {2}", avgFRate, mafFuelRate, fuelUsed));
					helper.Add("fuelused", fuelUsed);
				}
			}
		} else if(fuelRate == 65535) {
			helper.Add("fuelused", 0);
		}
		// The vehicle update runs only when an odometer was chosen above, keyed by the vehicle
		// row's id column.
		if (dHelper.AnyQuery()) {
			stmt.DoSQLFormat(dHelper.BuildUpdate("UPDATE vehicles with (rowlock)", "WHERE vehicle = {0}"),
				vStmt.ifetch("vehicle"));
		}
		// Upsert: a row with the same millisecond-precision time and hand code is updated,
		// otherwise a new row is inserted.
		try {
			string sql = string.Format("SELECT id FROM enginein with (nolock) WHERE rdate={{ts '{0}'}} and hand_code={1}", pdate.ToString("yyyy-MM-dd HH:mm:ss.fff"), b.DevId);
			bool dup = stmt.DoSQL(sql);
			string table;
			string whereStr;
			if (dup) {
				table = "enginein with (rowlock)";
				whereStr = string.Format("WHERE id={0}", stmt.ifetch("id"));
			} else {
				table = "enginein";
				whereStr = "";
			}
			string cmdStr = helper.BuildCmd(table, !dup, whereStr);
			stmt.DoSQL(cmdStr);
		} catch {
			Global.messLog.Flush(string.Format("#{0} HC {1} Failed format of SQL string in SaveECMData",
			                                   b.Index, b.DevId));
		}
		vStmt.Close();
		hStmt.Close();
		stmt.Close();
	}

	/// <summary>
	/// Stores a tab-separated list of name=value settings in deviceparams. A message containing
	/// "spread" first deletes the device's old settings, adds an idate entry and sets paramrequest
	/// to 4, or to 0 if "ipset" is also present. In every other case paramrequest is set to 0.
	/// </summary>
	private void GetParams(TCPPacketBuffer b, int p, int len)
	{
		SqlStmt stmt = new SqlStmt(mConn);
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		string s = System.Text.Encoding.ASCII.GetString(b.Data, p, len);
		Global.AddMess(b, string.Format("Param Data {0}", s));
		int reqValue = 0;
		if (s.Contains("spread")) {
			stmt.DoSQL(string.Format("DELETE FROM deviceparams WHERE hand_code = {0}", b.DevId));
			helper.Clear();
			helper.Add("hand_code", b.DevId);
			helper.Add("name", "idate");
			helper.Add("value", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			stmt.DoSQL(helper.BuildInsert("INSERT INTO deviceparams"));
			reqValue = 4;
			if (s.Contains("ipset"))  reqValue = 0; // clear paramrequest.
		}
		// Pairs without '=' are logged and skipped. Text after the first '=' is stored whole as
		// the value, even if it contains more '=' signs.
		string[] items = s.Split('\t');
		for (int i = 0; i < items.Length; i++) {
			helper.Clear();
			helper.Add("hand_code", b.DevId);
			int pos = items[i].IndexOf('=');
			if (pos >= 0) {
				helper.Add("name", items[i].Substring(0, pos));
				helper.Add("value", items[i].Substring(pos + 1));
				stmt.DoSQL(helper.BuildInsert("INSERT INTO deviceparams"));
			} else {
				Global.AddError(b, string.Format("Param pair ndx {0} data {1} len {2}", i, items[i], items[i].Length));
			}
		}
		helper.Clear();
		// Runs for every message, so a message without "spread" still resets paramrequest to 0.
		stmt.DoSQL(string.Format("UPDATE handheld with (rowlock) SET paramrequest = {1} WHERE hand_code = {0}", b.DevId, reqValue));
		stmt.Close();
	}

	/// <summary>
	/// Handles a device login. The tab-separated payload gives IMEI, modem version and firmware
	/// version ("unknown" when absent). A Login_DCD row is logged, the handheld row is updated or
	/// created as online, and the row is also created on dConn for devices with dup_flag.
	/// </summary>
	private void Login(TCPPacketBuffer b, int p)
	{
		SqlHelper helper = new SqlHelper(SqlHelper.dbType.SqlServer);
		SqlHelper cHelper = new SqlHelper(SqlHelper.dbType.SqlServer);
		DateTime dt;
		dt = DateTime.UtcNow;
		helper.Add("log_date", dt);
		helper.Add("online_flag", true);
		string s = System.Text.Encoding.ASCII.GetString(b.Data, p, b.DataLength - p);
		string[] items = s.Split('\t');
		string imei = items[0];
		string modemVersion = "unknown";
		if (items.Length > 1)
			modemVersion = items[1];
		helper.Add("modem_version", modemVersion);
		string firmwareVersion = "unknown";
		if (items.Length > 2)
			firmwareVersion = items[2];
		helper.Add("firmware_version", firmwareVersion);
		helper.Add("imei", imei);
		SqlStmt stmt = new SqlStmt(mConn);
		cHelper.Add("idate", dt);
		cHelper.Add("hand_code", b.DevId);
		// The unit number is looked up before the handheld query, because that query reuses stmt
		// and replaces the vehicle row.
		cHelper.Add("unit_num", GetUnitNum(stmt, b));
		stmt.DoSQL(cHelper.BuildInsert("INSERT INTO Login_DCD"));
		string sql;
		if (!stmt.DoSQL(string.Format("SELECT * FROM handheld with (nolock) WHERE hand_code = {0}", b.DevId))) {
			helper.Add("created", dt);
			helper.Add("hand_code", b.DevId);
			helper.Add("commissioned", dt);
			sql = helper.BuildInsert("INSERT INTO handheld");
		} else {
			// The update statement is built before the extra columns for dConn are added, so the
			// main update never carries created or commissioned.
			sql = helper.BuildUpdate("UPDATE handheld with (rowlock)", string.Format("WHERE hand_code = {0}", b.DevId));
			if (dConn != null && stmt.tfetch("dup_flag")) {
				SqlStmt dStmt = new SqlStmt(dConn);
				if (!dStmt.DoSQL(string.Format("SELECT * FROM handheld with (nolock) WHERE hand_code = {0}", b.DevId))) {
					helper.Add("created", dt);
					helper.Add("commissioned", dt);
					helper.Add("hand_code", b.DevId);
					dStmt.DoSQL(helper.BuildInsert("INSERT INTO handheld"));
				}
				dStmt.Close();
			}
		}
		stmt.DoSQL(sql);
		stmt.Close();
	}

	/// <summary>
	/// Walks the sub-messages packed after a 5-byte header. Each one has a length byte, an id byte
	/// (bit 7 flags the newer length form, the low 7 bits are the id) and a version byte. Each is
	/// sent to the same routine as a single packet, until the data ends or an id is unknown.
	/// </summary>
	private void MultiMessage(TCPPacketBuffer b)
	{
		int p = 5;
		bool success = true;
		string msgNames = "";
		int msgCount = 0;
		// The loop stops 4 bytes before DataLength, and after the first unknown id, because
		// without a known handler the message's length cannot be trusted.
		while (p < (b.DataLength - 4) && success != false) {
			int len = b.Data[p++];
			bool multiVers = (b.Data[p] & 0x80) != 0;
			// Newer sub-messages count two fewer bytes, so both forms end up with the same len
			// value for the routines below.
			if (multiVers) len -= 2;
			Char msgId = (Char)(b.Data[p++] & 0x7f);
			b.Vers = b.Data[p++];
			msgNames += msgId;
			// Copies the handler's direction flag into the static CopySpreader before each
			// sub-message.
			CopySpreader.SpreaderDirectionOn = mHandler.SpreaderDirectionOn;

			switch (msgId) {
			case Global.GPS_CMD:
				SaveGPSData(b, p);
				break;
			case Global.HECTO_CMD:
				SaveHectoData(b, p);
				break;
			case Global.EPOKE_CMD:
				// Handlers that take an end offset get len + p − 2, while those that take a byte
				// count get len − 2.
				SaveEpokeData(b, p, len - 2);
				break;
			case Global.FALK_CMD:
				SaveFalkData(b, p, len + p - 2);
				break;
			case Global.COMPU_CMD:
				SaveCompuData(b, p);
				break;
			case Global.DORVETIX_CMD:
				SaveDorvetixData(b, p);
				break;
			case Global.ACE_CMD:
				SaveACEData(b, p);
				break;
			case Global.FORCE_DATA:
				SaveForceData(b, p, len + p - 2);
				break;
			case Global.CIRUS_CMD:
				SaveCirusData(b, p);
				break;
			case Global.COMPU230_CMD:
				SaveCompu230Data(b, p);
				break;
			case Global.PARKER_CMD:
				SaveParkerData(b, p);
				break;
			case Global.OBRAZO_SPREAD_CMD:
				SaveOBRAZOSpreadData(b, p);
				break;
			case Global.VPM_DATA:
				SaveVPMData(b, p);
				break;
			case Global.IMG_CMD:
				SaveImageData(b, p);
				break;
			case Global.RWIS_CMD:
				SaveRWISData(b, p);
				break;
			case Global.VPM_UPDATE:
				SaveVPMUpdate(b, p);
				break;
			case Global.SCHMIDT_CMD:
				SaveSchmidtData(b, p, len + p - 2);
				break;
			case Global.PARAM_CMD:
				// Parameter text starts one byte earlier here than in other sub-messages, at the
				// version byte's position, and its length is len − 1.
				GetParams(b, p - 1, len - 1);
				break;
			case Global.RFID_CMD:
				SaveRFIDData(b, p);
				break;
			case Global.ECM_DATA:
				SaveECMData(b, p);
				break;
			case Global.DTC_CMD:
				SaveDTCData(b, p);
				break;
			case Global.SCALE_CMD:
				SaveScaleData(b, p);
				break;
			case Global.CHECKLIST_DATA:
				SaveCheckListData(b, p);
				break;
			case Global.ERRLOG_CMD:
				SaveErrorLogData(b, p);
				break;
			case Global.DRIVER_LOGIN_CMD:
				SaveDriverLogin(b, p);
				break;
			case Global.DRIVER_LOGOUT_CMD:
				SaveDriverLogout(b, p);
				break;
			case Global.LOGIN_CMD:
				Login(b, p);
				break;
			default:
				Global.AddError(b, string.Format("Unknown Multi Command: {0}", msgId));
				success = false;
				break;
			}
			//Length in multi-packet accounts for the payload bytes only, not the
			//length byte or the message identifier.
			if(multiVers) {
				p += len;
			} else {
				p += len - 2;
			}
			// Both length forms move p by the same number of bytes past the version byte. Example:
			// a raw length byte of 20 at offset 5 puts the payload at 8 and the next sub-message
			// at 26.
			msgCount++;
		}
		SqlStmt mStmt = new SqlStmt(mConn);
		// A summary of ids and count is logged with the unit number, using a separate statement
		// that is closed right after.
		Global.AddMess(b, string.Format("Processed {0} msgs, types '{1}', unit {2}", msgCount, msgNames, GetUnitNum(mStmt, b)));
		mStmt.Close();
	}

	/// <summary>
	/// Thread entry point for one packet, taking it as object. It creates and owns the packet's
	/// SqlConnection, runs the handler for the first byte, and always releases the connection and
	/// device id and updates the shared busy counters and events, even after an exception.
	/// </summary>
	public void ProcessPacket(object o)
	{
		Interlocked.Increment(ref Global.statLog.thread_queued);
		TCPPacketBuffer b = (TCPPacketBuffer)o;
		SqlConnection conn = new SqlConnection(ConnectionString);
		try {
			InUse = true;
			mConn = new SqlConn(conn);
			mConn.Mess = Mess;
			// Command timeout for every statement on this connection.
			mConn.defTimeOut = 1200;
			b.lastDate = DateTime.UtcNow;
			// Single packets carry their payload from offset 5. PARAM_CMD text starts at offset 6.
			char cmd = (char)b.Data[0];
			switch (cmd) {
			case Global.MULTI_CMD:
				MultiMessage(b);
				break;
			case Global.LOGIN_CMD:
				Login(b, 5);
				break;
			case Global.GPS_CMD:
				SaveGPSData(b, 5);
				break;
			case Global.HECTO_CMD:
				SaveHectoData(b, 5);
				break;
			case Global.EPOKE_CMD:
				SaveEpokeData(b, 5, b.DataLength - 5);
				break;
			case Global.FALK_CMD:
				SaveFalkData(b, 5, b.DataLength);
				break;
			case Global.COMPU_CMD:
				SaveCompuData(b, 5);
				break;
			case Global.DORVETIX_CMD:
				SaveDorvetixData(b, 5);
				break;
			case Global.ACE_CMD:
				SaveACEData(b, 5);
				break;
			case Global.FORCE_DATA:
				SaveForceData(b, 5, b.DataLength);
				break;
			case Global.CIRUS_CMD:
				SaveCirusData(b, 5);
				break;
			case Global.COMPU230_CMD:
				SaveCompu230Data(b, 5);
				break;
			case Global.PARKER_CMD:
				SaveParkerData(b, 5);
				break;
			case Global.OBRAZO_SPREAD_CMD:
				SaveOBRAZOSpreadData(b, 5);
				break;
			case Global.VPM_DATA:
				SaveVPMData(b, 5);
				break;
			case Global.IMG_CMD:
				SaveImageData(b, 5);
				break;
			case Global.RWIS_CMD:
				SaveRWISData(b, 5);
				break;
			case Global.VPM_UPDATE:
				SaveVPMUpdate(b, 5);
				break;
			case Global.PARAM_CMD:
				GetParams(b, 6, b.DataLength - 6);
				break;
			case Global.RFID_CMD:
				SaveRFIDData(b, 5);
				break;
			case Global.ECM_DATA:
				SaveECMData(b, 5);
				break;
			case Global.DTC_CMD:
				SaveDTCData(b, 5);
				break;
			case Global.SCALE_CMD:
				SaveScaleData(b, 5);
				break;
			case Global.CHECKLIST_DATA:
				SaveCheckListData(b, 5);
				break;
			case Global.ERRLOG_CMD:
				SaveErrorLogData(b, 5);
				break;
			case Global.DRIVER_LOGIN_CMD:
				SaveDriverLogin(b, 5);
				break;
			case Global.DRIVER_LOGOUT_CMD:
				SaveDriverLogout(b, 5);
				break;
			default:
				Global.AddError(b, string.Format("Unknown Command {0}", cmd));
				break;
			}
			Global.AddMess(b, string.Format("Cmd {0}", cmd));
		} catch (Exception ex) {
			Global.AddException(ex, b, "ProcessPacket()");
			// A transport-level SQL error sets the handler's shutdown flag instead of only being
			// logged.
			if (ex.Message.Contains("transport-level error")) {
				Global.AddMess(b, "Transport Error detected. Check SQL server status. Shutting down Handler now!");
				mHandler.ShutDownFlag = true;
			}
		} finally {
			// The connection is closed and disposed here, so the mConn created for this packet is
			// unusable afterwards.
			conn.Close();
			conn.Dispose();
			conn = null;
			// Removing the device id from idList lets the next packet for this device be
			// scheduled.
			mHandler.idList.RemoveSafely(b.DevId);
			// Interlocked because several packet threads change numBusy. The thread that brings it
			// to zero signals doneAllEvent.
			if (Interlocked.Decrement(ref mHandler.numBusy) == 0)
				mHandler.doneAllEvent.Set();
			Interlocked.Exchange(ref Global.statLog.thread_busy, mHandler.numBusy);
			try {
				// Time since the start of processing (b.lastDate was set to now). It replaces the
				// stored maximum only when larger.
				TimeSpan ts = DateTime.UtcNow.Subtract(b.lastDate);
                int ms = (int)ts.TotalMilliseconds;
				if (ms > Global.statLog.thread_max_time) Interlocked.Exchange(ref Global.statLog.thread_max_time, ms);
			} catch {
			}
			// doneOneEvent is signalled after every packet, and InUse is cleared last.
			mHandler.doneOneEvent.Set();
			InUse = false;
		}
	}
}
}

-- A customer database: every table and column that the service reads or writes.
CREATE TABLE handheld (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL UNIQUE, created datetime, commissioned datetime, log_date datetime, online_flag bit, imei varchar(30),
    modem_version varchar(50), firmware_version varchar(50), dup_flag bit NOT NULL DEFAULT 0, paramrequest int,
    last_lat float, last_long float, last_date datetime, speed float, degrees int, odometer float,
    cell_info bit, cell_strength int, cell_service bit, cell_roam bit, temp_air float, temp_road float, temp_date datetime,
    gran_on bit, liquid_on bit, last_dry int, last_liquid int, last_spread_id int, last_ecm_odom float,
    status_v int, status_a int, status_b int, status_d int, status_c int, status_e int,
    axle_v int, axle_a int, axle_b int, axle_d int, axle_c int, axle_e int
);

CREATE TABLE vehicle_type (
    id int IDENTITY(1,1) PRIMARY KEY,
    type int NOT NULL, engine_input varchar(20), odom_fact float, odom_select int
);

CREATE TABLE distribution_center (
    id int IDENTITY(1,1) PRIMARY KEY,
    name varchar(50), brine_density float, per_sodium float, def_dry_width float, max_salt_rate int
);

CREATE TABLE fleet (
    id int IDENTITY(1,1) PRIMARY KEY,
    name varchar(50), distribution_id int
);

CREATE TABLE vehicles (
    vehicle int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, unit_num varchar(20), user_name varchar(50), type int, fleet int,
    obdii_diesel bit NOT NULL DEFAULT 0, dj_tow_dup bit NOT NULL DEFAULT 0, tow_hand_code int, tow_plow_unit varchar(20),
    gps_odom float, ecm_odom float, last_ecm_odom datetime, wet_rate_ndx int, prewet_rate_ndx int
);

CREATE TABLE employee (
    id int IDENTITY(1,1) PRIMARY KEY,
    employee_num varchar(20), name varchar(50), ibutton_code varchar(20)
);

CREATE TABLE iostatus (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, last_date datetime, obrazo_plow bit, obrazo_wing bit, obrazo_tow bit,
    input_1 bit, input_2 bit, input_3 bit, input_4 bit, input_5 bit, input_6 bit, input_7 bit, input_8 bit,
    start_spread_dry bit, start_spread_liq bit, start_prewet bit, brine_qty float, salt_in_brine float, dry_rate float, wet_rate float, rate_mode int
);

CREATE TABLE messagein (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime NOT NULL, idate datetime, latitude float, longitude float, speed int, degrees int,
    plow bit, wing bit, tow bit, vehicle_voltage float, unit_num varchar(20), user_name varchar(50), gps_odom int,
    cell_info bit, cell_strength int, cell_service bit, cell_roam bit, idle_time int, pdop float, hdop float,
    temp_air float, temp_road float, io_status int,
    CONSTRAINT uq_messagein UNIQUE (hand_code, rdate)
);

CREATE TABLE satgps (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime NOT NULL, idate datetime, latitude float, longitude float, speed int, degrees int,
    unit_num varchar(20), user_name varchar(50),
    CONSTRAINT uq_satgps UNIQUE (hand_code, rdate)
);

CREATE TABLE spreader_activity (
    id int IDENTITY(1,1) PRIMARY KEY,
    spreader varchar(20), rdate datetime, distance float, distance_liq float, distance_mat1 float, distance_mat2 float, trip_distance float, speed float,
    start_spread_dry bit, start_spread_liq bit, start_prewet bit, start_plow bit, start_other bit, angle_dry float, angle_liq float,
    dose_dry float, dose_liq float, dose_prewet float, dose_max_dry bit,
    amount_dry float, amount_dry_mat1 float, amount_dry_mat2 float, amount_liq float, amount_prewet float, amount_blast_dry float, amount_blast_liq float,
    width_dry float, width_liq float, material_dry int, material_liq int, latitude float, longitude float, degrees int, alarm_status int,
    temp_air float, temp_road float, friction float, humidity float, residual_salt float, gps_status int, real_amount_dry float, real_amount_wet float,
    epoke_latitude float, epoke_longitude float, left_spinner bit, right_spinner bit, obrazo_plow bit, obrazo_wing bit, obrazo_tow bit,
    spreader_type int, brine_qty float, salt_in_brine float, dry_rate float, wet_rate float, rate_mode int,
    trip_distance_diff float, spread_distance_diff float, spread_distance_diff_liq float, spread_distance_diff_mat1 float, spread_distance_diff_mat2 float,
    amount_dry_diff float, amount_dry_diff_mat1 float, amount_dry_diff_mat2 float, amount_liq_diff float, amount_prewet_diff float,
    amount_blast_dry_diff float, amount_blast_liq_diff float,
    idate datetime DEFAULT (getdate()), unit_num varchar(20), hand_code int NOT NULL,
    CONSTRAINT uq_spreader_activity UNIQUE (hand_code, rdate)
);

CREATE TABLE spreader_gps (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime NOT NULL, idate datetime, unit_num varchar(20), spreader_flag bit, odometer float,
    latitude float, longitude float, degrees int, speed float, obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    trip_distance_diff float, spread_distance_diff float, spread_distance_diff_liq float, spread_distance_diff_mat1 float, spread_distance_diff_mat2 float,
    amount_dry_diff float, amount_dry_diff_mat1 float, amount_dry_diff_mat2 float, amount_liq_diff float, amount_prewet_diff float,
    amount_blast_dry_diff float, amount_blast_liq_diff float,
    start_spread_dry bit, start_spread_liq bit, start_prewet bit, dose_dry float, dose_liq float, dose_prewet float, dose_max_dry bit,
    width_dry float, width_liq float, material_dry int, material_liq int, alarm_status int, spreader_type int,
    dry_rate float, wet_rate float, rate_mode int, left_spinner bit, right_spinner bit,
    CONSTRAINT uq_spreader_gps UNIQUE (hand_code, rdate)
);

CREATE TABLE vpmevents (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, event_type int, odometer float, threshold int,
    value float, duration float, mail_sent bit, unit_num varchar(20), elatitude float, elongitude float, edegrees int
);

CREATE TABLE dtcdata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, unit_num varchar(20), rdate datetime, idate datetime, lamp_bits int, flash_bits int,
    spn bigint, fmi int, cnt int, found bit
);

CREATE TABLE dtcevents (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, off_bit bit, unit_num varchar(20), bus_type int,
    obd_code varchar(10), obd_ecu int, jbus_spn bigint, jbus_fmi int, jbus_occ int, lamp_bits int, flash_bits int
);

CREATE TABLE deviceparams (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, name varchar(50), value varchar(255)
);

CREATE TABLE Login_DCD (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, idate datetime, unit_num varchar(20)
);

CREATE TABLE checklist (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, vers int, rdate datetime, idate datetime, unit_num varchar(20),
    modem char(1), temp char(1), gps char(1), plow char(1), wing char(1), tow char(1), spreader char(1), ecm char(1)
);

CREATE TABLE errorlog (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, unit_num varchar(20), err_code int, err_value int
);

CREATE TABLE DriverId (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, indate datetime, outdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, unit_num varchar(20),
    ibutton_code varchar(20), employee_num varchar(20)
);

CREATE TABLE enginein (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, unit_num varchar(20),
    rpm_valid bit, avgrpm float, minrpm float, maxrpm float, spd_valid bit, avgspd float, minspd float, maxspd float,
    cool_valid bit, avgcool float, mincool float, maxcool float, oilp_valid bit, avgoilp float, minoilp float, maxoilp float,
    ambtemp float, tripused float, fuelused float, raw_frate int, frate_valid bit, fuel_cnts int, raw_min_frate int, raw_max_frate int,
    avgfrate float, minfrate float, maxfrate float, enghours_valid bit, enghours float, odom_valid bit, odom float, gps_odom float,
    load_valid bit, avgload float, minload float, maxload float, gps_dist float, data_flag int, hr_odom float, odom3 float, odom4 float,
    status_bits int, idle_secs float
);

CREATE TABLE img_events (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, evt_type int, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float
);

CREATE TABLE img_photos (
    id int IDENTITY(1,1) PRIMARY KEY,
    event_id int NOT NULL, pic_image varbinary(max)
);

CREATE TABLE RWIS_Header (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float
);

CREATE TABLE RWIS_Data (
    id int IDENTITY(1,1) PRIMARY KEY,
    rwis_id int NOT NULL, chan int, data_type int, value float
);

CREATE TABLE rfiddata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, unit_num varchar(20), unit_name varchar(15), tag_cnt int,
    tag_id1 int, tag_id2 int, tag_id3 int, tag_id4 int, tag_id5 int, tag_id6 int, tag_id7 int, tag_id8 int, tag_id9 int, tag_id10 int, tag_id11 int, tag_id12 int
);

CREATE TABLE scaledata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, latitude float, longitude float, degrees int, speed float, unit_num varchar(20), uofm char(1),
    status_v int, status_a int, status_b int, status_d int, status_c int, status_e int,
    gross_v int, gross_a int, gross_b int, gross_d int, gross_c int, gross_e int,
    tare_v int, tare_a int, tare_b int, tare_d int, tare_c int, tare_e int
);

CREATE TABLE falkdata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    spread_id varchar(20), mode int, sym_set char(1), width float, solid_set float, solid_rate1 float, solid_rate2 float,
    brine_g float, brine_ml float, brine_perc float, blast_bit bit, solid_trip1 float, solid_trip2 float, liquid_trip_l float,
    liquid_trip_kg float, dist_serv float, hrs_serv float, dist_total float, hrs_total float, veh_spd float, spread_error bit,
    err_codes varchar(20), solid_type1 int, solid_type2 int, liquid_type int, pave_temp float, air_temp float
);

CREATE TABLE cs440data (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    evt_num int, status int, mode int, spn_rpm int, app_act int, liq_act int, extdata bit, actspnset float,
    actarsset float, actwetset float, logarsset float, logliquidset float, logspinset float, logtotaltime int, logblasttime int,
    logpausetime int, logtotaldist float, logblastdist float, logpausedist float, logtotalsolid int, logblastsolid int,
    logtotalliquid float, logtotaldeice float, logindex int, logblastnum int, loggate int, logctrl int, liquidset int,
    tripsprddst float, tripsprdtm int, tripsprdqty float, tripsprdvol float, curgate int, curmaterials int, truckid varchar(10),
    driverid varchar(8), logerror int, lasterror int, trptotalliq float, joyout int, liqset float
);

CREATE TABLE cs230data (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    distance float, sel_rate float, app_act int, spread float, material int, blast bit, pause bit, err_code int,
    mode int, qty_1 bigint, qty_2 bigint, qty_3 bigint, qty_4 bigint
);

CREATE TABLE djohndata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    mastersw int, uofm char(1), gran_on bit, liquid_on bit, vers int, gran_sw_on bit, liquid_sw_on bit,
    granrate float, liquidrate float, towrate float, towlrate float, tripdist float,
    gran_dist1 float, gran_dist2 float, gran_dist3 float, gran_dist4 float, gran_dist5 float,
    liquid_dist1 float, liquid_dist2 float, liquid_dist3 float, liquid_dist4 float, liquid_dist5 float,
    gran_amt1 float, gran_amt2 float, gran_amt3 float, gran_amt4 float, gran_amt5 float,
    liquid_amt1 float, liquid_amt2 float, liquid_amt3 float, liquid_amt4 float, liquid_amt5 float,
    gran_blast1 float, gran_blast2 float, gran_blast3 float, gran_blast4 float,
    liquid_blast1 float, liquid_blast2 float, liquid_blast3 float, liquid_blast4 float,
    rate_1 float, rate_2 float, rate_3 float, rate_4 float, rate_other float, rate_unknown float, mat_ndx int, alarm_mess varchar(255)
);

CREATE TABLE acedata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    cont_id varchar(12), op_id varchar(16), spread_rate float, blast_rate float, prewet_rate float,
    spinner_width float, mat_type int, spread_mode bit, event_type int, error_bits int, veh_speed float, pave_temp float,
    air_temp float, inputs int, solid_pause bit, liquid_pause bit, blast bit, sys_state int, dist_trip float, solid_trip float,
    liquid_trip float, dist_serv float
);

CREATE TABLE forcedata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    aux_inp int, event_id int, spread_stat varchar(2), gran_mode char(1), units char(1), veh_speed float,
    dist_tot float, gran_name varchar(5), gran_rate float, spin_comp float, gran_tot float, spin_set float, prewet_rate float,
    prewet_tot float, liquid_rate float, liquid_tot float, lane_sw varchar(4), pave_temp float, air_temp float, err_stat float,
    prewet_loop char(1), prewet_name varchar(5), liquid_loop char(1)
);

CREATE TABLE cirusdata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    auto_speed bit, gran_on bit, prewet_on bit, dla_on bit, blast_on bit, gran_rate float, spinner_rate float,
    prewet_rate float, wet_rate float, gran_trip float, prewet_trip float, wet_trip float, gran_type int, prewet_type int,
    wet_type int, veh_dist float, dry_dist float, lane_dist float, prewet_dist float, wet_dist float, mode varchar(4),
    err_mess varchar(255)
);

CREATE TABLE parkerdata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    distance float, blast bit, pause bit, controller bit, sp_temp_air int, sp_temp_road int, mat_type int,
    dry_rate float, dry_accum float, wet_rate float, wet_accum float
);

CREATE TABLE dmtdata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    spread_flag int, distance float, last_dist float, amount float, last_amount float
);

CREATE TABLE schmidtdata (
    id int IDENTITY(1,1) PRIMARY KEY,
    hand_code int NOT NULL, rdate datetime, idate datetime, unit_num varchar(20), latitude float, longitude float, degrees int, speed float,
    obrazo_plow bit, obrazo_wing bit, obrazo_tow bit, temp_air float, temp_road float,
    max_speed int, adj_dosage float, com_part int, material1 int, material2 int, material3 int,
    density1 int, density2 int, density3 int, dosage1 float, dosage2 float, dosage3 float, spread_width1 float,
    spread_width2 float, work_mode int, per_liquid int, blast bit, vibrator bit, spread_err bit, combi bit, plough1 bit,
    plough2 bit, plough3 bit, per_salt int, temp_road_s float, tot_dist float, spread_dist float, tot_dry float,
    tot_liquid float, tot_hours float
);

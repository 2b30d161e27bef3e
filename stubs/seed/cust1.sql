-- Seed of customer CUST1's database: a distribution center, fleet, vehicle type, three trucks
-- (1002 tows the plough of 1003) and one driver with an iButton.
INSERT INTO distribution_center (name, brine_density, per_sodium, def_dry_width, max_salt_rate) VALUES ('North', 1.2, 23, 7, 400);
INSERT INTO fleet (name, distribution_id) VALUES ('Plows', 1);
INSERT INTO vehicle_type (type, engine_input, odom_fact, odom_select) VALUES (1, 'input_1', 0.005, 1);
INSERT INTO vehicles (hand_code, unit_num, user_name, type, fleet, gps_odom) VALUES (1001, 'T-101', 'north', 1, 1, 0);
INSERT INTO vehicles (hand_code, unit_num, user_name, type, fleet, gps_odom, dj_tow_dup, tow_hand_code, tow_plow_unit) VALUES (1002, 'T-102', 'north', 1, 1, 0, 1, 1003, 'TP-103');
INSERT INTO vehicles (hand_code, unit_num, user_name, type, fleet, gps_odom) VALUES (1003, 'TP-103', 'north', 1, 1, 0);
INSERT INTO handheld (hand_code, created, commissioned, dup_flag) VALUES (1001, '2026-01-05 08:00:00.000', '2026-01-05 08:00:00.000', 1);
INSERT INTO employee (employee_num, name, ibutton_code) VALUES ('E-17', 'Kim Driver', '0A1B2C3D4E5F');

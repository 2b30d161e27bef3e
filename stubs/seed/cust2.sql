-- Seed of the alternate customer CUST2's database (copies of CUST1's handheld 1001 land here).
INSERT INTO vehicles (hand_code, unit_num, user_name, type, fleet, gps_odom) VALUES (1001, 'ALT-101', 'alt', 1, 1, 0);

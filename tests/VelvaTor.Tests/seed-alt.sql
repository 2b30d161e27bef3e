-- Test seed of the alternate customer's database.
INSERT INTO vehicles (hand_code, unit_num, type, fleet) VALUES (101, 'ALT101', 1, 1);

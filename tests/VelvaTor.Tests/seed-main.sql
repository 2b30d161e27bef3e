-- Test seed of the main database; {PORT} is the SQL Server stand-in's port of the test run.
INSERT INTO customer (cust_code, spread_gps_flag, connectionStrings, oracle_conn, alt_cust_code)
VALUES ('TCUST', 1, 'Data Source=127.0.0.1,{PORT};Initial Catalog=tcust;User ID=sa;Password=sa',
        'Data Source=127.0.0.1,{PORT};Initial Catalog=tora;User ID=sa;Password=sa', 'TALT');
INSERT INTO customer (cust_code, connectionStrings) VALUES ('TALT', 'Data Source=127.0.0.1,{PORT};Initial Catalog=talt;User ID=sa;Password=sa');
INSERT INTO customer (cust_code, connectionStrings) VALUES ('TNODIR', 'Data Source=127.0.0.1,{PORT};Initial Catalog=tnodir;User ID=sa;Password=sa');
INSERT INTO customer (cust_code, connectionStrings) VALUES ('TSTOP', 'Data Source=127.0.0.1,{PORT};Initial Catalog=tcust;User ID=sa;Password=sa');

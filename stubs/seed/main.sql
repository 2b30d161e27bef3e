-- Seed of the main database for a run: customer CUST1 (spreader GPS on) with an alternate customer
-- CUST2 and an oracle_conn database, all on the SQL Server stand-in at 127.0.0.1.
INSERT INTO customer (cust_code, spread_gps_flag, connectionStrings, oracle_conn, alt_cust_code)
VALUES ('CUST1', 1, 'Data Source=127.0.0.1,1433;Initial Catalog=cust1;User ID=sa;Password=sa',
        'Data Source=127.0.0.1,1433;Initial Catalog=ora;User ID=sa;Password=sa', 'CUST2');
INSERT INTO customer (cust_code, connectionStrings)
VALUES ('CUST2', 'Data Source=127.0.0.1,1433;Initial Catalog=cust2;User ID=sa;Password=sa');

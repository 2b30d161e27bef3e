-- The main database: one row per customer, read by the service at start (SvcPickup.OnStart).
CREATE TABLE customer (
    id int IDENTITY(1,1) PRIMARY KEY,
    cust_code varchar(20) NOT NULL UNIQUE,
    epoke_special bit NOT NULL DEFAULT 0,
    imperial_units bit NOT NULL DEFAULT 0,
    spread_gps_flag bit NOT NULL DEFAULT 0,
    dorvetix_prewet_ndx int NOT NULL DEFAULT 0,
    connectionStrings varchar(500) NOT NULL,
    oracle_conn varchar(500) NOT NULL DEFAULT '',
    alt_cust_code varchar(20) NOT NULL DEFAULT ''
);

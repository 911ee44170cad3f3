-- Stand-in for SQL Server's built-ins that the product's SQL relies on: GETDATE() and the int-to-datetime conversion.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp AS $$
    SELECT CAST(clock_timestamp() AS timestamp)
$$ LANGUAGE sql;

-- SQL Server converts an int into a datetime as days since 1900-01-01 (BLInDepot writes sure_date = 0).
CREATE OR REPLACE FUNCTION dbo.int_to_datetime(integer) RETURNS timestamp AS $$
    SELECT CAST('1900-01-01' AS timestamp) + $1 * INTERVAL '1 day'
$$ LANGUAGE sql;

CREATE CAST (integer AS timestamp) WITH FUNCTION dbo.int_to_datetime(integer) AS ASSIGNMENT;

-- Stand-in for SQL Server's built-in GETDATE(), which the product's SQL calls.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp AS $$
    SELECT CAST(clock_timestamp() AS timestamp)
$$ LANGUAGE sql;

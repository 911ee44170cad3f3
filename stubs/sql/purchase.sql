-- Stand-in for the purchase system's side of the order sync (PostHelper.cs): the calls it received.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE dbo.s_datasync (
    api varchar(100) NOT NULL,
    bill_id varchar(50),
    sync_date timestamp
);

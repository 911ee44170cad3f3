-- Stand-in for the platform's power database (DbPower): the styles and depots each user has picked on another screen.
CREATE SCHEMA IF NOT EXISTS dbo;

CREATE TABLE dbo.s_selectstyle (
    user_id varchar(50) NOT NULL,
    style_id varchar(50) NOT NULL,
    PRIMARY KEY (user_id, style_id)
);

CREATE TABLE dbo.s_selectdepot (
    user_id varchar(50) NOT NULL,
    depot_id varchar(50) NOT NULL,
    PRIMARY KEY (user_id, depot_id)
);

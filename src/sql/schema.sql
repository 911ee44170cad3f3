-- The tables the jobs read and write (PostgreSQL stands in for SQL Server; see README).
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo;

-- Ids made by the database: '1' and 18 digits; self.NewId makes '2' and 18 digits, so the two never meet.
CREATE SEQUENCE newid_seq;
CREATE FUNCTION func_newid() RETURNS varchar(50) AS $$
    SELECT CONCAT('1', LPAD(CAST(nextval('dbo.newid_seq') AS varchar), 18, '0'))
$$ LANGUAGE sql;

-- System: bill numbers (DASystemFormBill) and system parameters (self.SystemParams)
CREATE TABLE s_formbill (
    bill_id varchar(50) NOT NULL,
    form_type int NOT NULL,
    code varchar(50) NOT NULL,
    user_id varchar(50),
    cr_date timestamp,
    PRIMARY KEY (bill_id, form_type)
);

CREATE TABLE s_sysparam (
    id varchar(50) PRIMARY KEY,
    value varchar(200)
);

-- Master data: styles, colours, sizes and the SKUs (b_clothing) of a style
CREATE TABLE b_style (
    id varchar(50) PRIMARY KEY,
    styleid varchar(50) NOT NULL,
    s_name varchar(200),
    s_help varchar(200),
    supplier_id varchar(50),
    brand_id varchar(50),
    year_id varchar(50),
    season_id varchar(50),
    xl_id varchar(50),
    j_cost numeric(18,2) DEFAULT 0,
    j_price numeric(18,2) DEFAULT 0
);

CREATE TABLE b_color (
    id varchar(50) PRIMARY KEY,
    colorid varchar(50) NOT NULL,
    c_name varchar(100)
);

CREATE TABLE b_size (
    id varchar(50) PRIMARY KEY,
    sizeid varchar(50) NOT NULL,
    size_order int DEFAULT 0
);

CREATE TABLE b_clothing (
    id varchar(50) PRIMARY KEY,
    style_id varchar(50) NOT NULL,
    color_id varchar(50) NOT NULL,
    size_id varchar(50) NOT NULL
);

-- Arrival notice
CREATE TABLE u_indepotplan (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    states int DEFAULT 0,
    bill int DEFAULT 0,
    cz_id varchar(50),
    cz_code varchar(50),
    selltype varchar(50),
    salestype varchar(50),
    d_type int DEFAULT 0,
    merchant_id varchar(50),
    depot_id varchar(50),
    supplier_id varchar(50),
    set_date timestamp,
    get_date timestamp,
    check_id timestamp,
    comment varchar(500),
    print int DEFAULT 0,
    sfver timestamp,
    sfuser varchar(50),
    sfuser_name varchar(50),
    chk_sure int DEFAULT 0,
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_comment varchar(500),
    nums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

-- Goods receipt
CREATE TABLE u_indepot (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    states int DEFAULT 0,
    bill int DEFAULT 0,
    cz_id varchar(50),
    cz_code varchar(50),
    selltype varchar(50),
    salestype varchar(50),
    d_type int DEFAULT 0,
    merchant_id varchar(50),
    depot_id varchar(50),
    supplier_id varchar(50),
    set_date timestamp,
    get_date timestamp,
    chg_date timestamp,
    chg_users varchar(50),
    comment varchar(500),
    chk_sure int DEFAULT 0,
    chk_chksure int DEFAULT 0,
    sure int DEFAULT 0,
    is_zero int DEFAULT 0,
    sure_date timestamp,
    users varchar(50),
    usertxt varchar(50),
    nums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_indepotstyle (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    boxid varchar(50),
    style_id varchar(50),
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0,
    nums int DEFAULT 0,
    j_price numeric(18,2) DEFAULT 0,
    j_cost numeric(18,2) DEFAULT 0,
    comment varchar(500)
);

CREATE TABLE u_indepotsub (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    style_code varchar(50) NOT NULL,
    clothing_id varchar(50),
    nums int DEFAULT 0,
    j_cost numeric(18,2) DEFAULT 0,
    j_price numeric(18,2) DEFAULT 0,
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0,
    comment varchar(500)
);

CREATE TABLE u_indepotplanstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_indepotplansub (LIKE u_indepotsub INCLUDING ALL);

-- Return to factory
CREATE TABLE u_outdepot (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    states int DEFAULT 0,
    bill int DEFAULT 0,
    cz_id varchar(50),
    cz_code varchar(50),
    selltype varchar(50),
    salestype varchar(50),
    d_type int DEFAULT 0,
    merchant_id varchar(50),
    depot_id varchar(50),
    supplier_id varchar(50),
    set_date timestamp,
    get_date timestamp,
    make timestamp,
    mdate timestamp,
    comment varchar(500),
    chk_sure int DEFAULT 0,
    sure int DEFAULT 0,
    sure_date timestamp,
    fh int DEFAULT 0,
    fhdate timestamp,
    fh_with varchar(50),
    fs int DEFAULT 0,
    with_guid varchar(50),
    with_name varchar(50),
    nums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_outdepotstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_outdepotsub (LIKE u_indepotsub INCLUDING ALL);

-- Shipment
CREATE TABLE u_sell (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    states int DEFAULT 0,
    d_type int DEFAULT 0,
    comment varchar(500),
    setmerchant_id varchar(50),
    setdepot_id varchar(50),
    depot_id varchar(50),
    merchant_id varchar(50),
    set_date timestamp,
    send_date timestamp,
    recv_date timestamp,
    set_text varchar(500),
    chk_sure int DEFAULT 0,
    sure int DEFAULT 0,
    send_sure int DEFAULT 0,
    recv_sure int DEFAULT 0,
    fh int DEFAULT 0,
    nums int DEFAULT 0,
    boxes int DEFAULT 0,
    j_amount numeric(18,2) DEFAULT 0,
    x_amount numeric(18,2) DEFAULT 0,
    s_amount numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    cr_date timestamp,
    cr_user varchar(50),
    cr_name varchar(50)
);

CREATE TABLE u_sellstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_sellsub (LIKE u_indepotsub INCLUDING ALL);
ALTER TABLE u_sellsub ADD style_id varchar(50);

-- Customer-return receipt
CREATE TABLE u_outrecipient (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    merchant_id varchar(50),
    depot_id varchar(50),
    setmerchant_id varchar(50),
    setdepot_id varchar(50),
    set_date timestamp,
    comment varchar(500),
    chk_sure int DEFAULT 0,
    sure int DEFAULT 0,
    sure_date timestamp,
    fh int DEFAULT 0,
    nums int DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_outrecipientstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_outrecipientsub (LIKE u_indepotsub INCLUDING ALL);

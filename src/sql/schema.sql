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

CREATE TABLE s_log (
    user_name varchar(50),
    menu_id int,
    log_type int,
    bill_id varchar(50),
    bill_code varchar(50),
    log_date timestamp,
    text1 varchar(500),
    text2 varchar(500)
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

CREATE TABLE b_depot (
    id varchar(50) PRIMARY KEY,
    merchant_id varchar(50),
    d_name varchar(100)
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

-- Stock: quantity per depot and SKU, changed only by posting; the date up to which a depot's books are locked
CREATE TABLE b_stock (
    depot_id varchar(50) NOT NULL,
    clothing_id varchar(50) NOT NULL,
    nums int DEFAULT 0,
    PRIMARY KEY (depot_id, clothing_id)
);

CREATE TABLE b_depotlock (
    depot_id varchar(50) PRIMARY KEY,
    lock_date timestamp NOT NULL
);

-- Box codes of bills
CREATE TABLE u_tmbox (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    boxcode varchar(50)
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
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    chk_chksure int DEFAULT 0,
    sure int DEFAULT 0,
    is_zero int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_comment varchar(500),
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
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_comment varchar(500),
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
-- Goods receipt module: tail-goods styles, sell prices, price-edit log, stock adjustment

-- Styles made by the tail-goods flows (DAInDepot.GenerateStyle); st_sup_stycode is read by the receipt's cross report
ALTER TABLE b_style ADD st_sup_stycode varchar(50);
ALTER TABLE b_style ADD st_buyer varchar(50);
ALTER TABLE b_style ADD st_dl varchar(50);
ALTER TABLE b_style ADD is_branch int DEFAULT 0;
ALTER TABLE b_style ADD comment varchar(500);
ALTER TABLE b_style ADD cr_user varchar(50);
ALTER TABLE b_style ADD cr_date timestamp;

-- The sell price of a style (DAInDepot.UpdatePrice; BLInDepot.cs:742)
CREATE TABLE b_style_sellprice (
    style_id varchar(50) PRIMARY KEY,
    s_price numeric(18,2) DEFAULT 0,
    up_date timestamp,
    up_user varchar(50)
);

-- Arrival notice: the columns InsertIndepotPlan / InsertIndepotPlanSty write (BLInDepot.cs:812-841).
-- is_fh is a timestamp because the caller writes self.GetDate into it.
ALTER TABLE u_indepotplan ADD date timestamp;
ALTER TABLE u_indepotplan ADD chk_chksure int DEFAULT 0;
ALTER TABLE u_indepotplan ADD is_zero int DEFAULT 0;
ALTER TABLE u_indepotplan ADD is_fh timestamp;
ALTER TABLE u_indepotplan ADD users varchar(50);
ALTER TABLE u_indepotplan ADD usertxt varchar(50);
ALTER TABLE u_indepotplanstyle ADD f_x_price numeric(18,2) DEFAULT 0;

-- Price edits at review of a goods receipt (DAInDepot.insertEdit, update_u_finan_price); styleid = the style line's id
CREATE TABLE u_indepot_finan_price (
    id varchar(50) PRIMARY KEY,
    log_id varchar(50) NOT NULL,
    code varchar(50),
    styleid varchar(50),
    f_x_price numeric(18,2) DEFAULT 0,
    f_discount numeric(18,4) DEFAULT 1,
    f_s_price numeric(18,2) DEFAULT 0,
    f_nums int DEFAULT 0,
    f_log_x_price numeric(18,2) DEFAULT 0,
    f_log_discount numeric(18,4) DEFAULT 1,
    f_log_s_price numeric(18,2) DEFAULT 0,
    u_date timestamp,
    u_user varchar(50)
);

-- Stock adjustment (DAInDepot.GenerateInventoryChange, DAWH.AddInventoryMain; posted by DSInventory.Sure)
CREATE TABLE u_inventory (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    states int DEFAULT 0,
    set_text varchar(500),
    d_type int DEFAULT 0,
    flag int DEFAULT 0,
    merchant_id varchar(50),
    depot_id varchar(50),
    set_date timestamp,
    inv_date timestamp,
    comment varchar(500),
    chk_sure int DEFAULT 0,
    chk_date timestamp,
    chk_user varchar(50),
    chk_name varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_name varchar(50),
    sure_comment varchar(500),
    up_date timestamp,
    up_user varchar(50),
    up_name varchar(50),
    cr_name varchar(50),
    cr_date timestamp,
    nums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_inventorystyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_inventorysub (LIKE u_indepotsub INCLUDING ALL);

-- Goods receipt: the seat of a style line (the cross report's seatid)
ALTER TABLE u_indepotstyle ADD seatid varchar(50);

-- Production order; get_date of a style line is its arrival date (DAMake.edit_date)
CREATE TABLE u_make (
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
    add_date timestamp,
    edit_date timestamp,
    edit_user varchar(50),
    comment varchar(500),
    "print" int DEFAULT 0,
    chk_sure int DEFAULT 0,
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_username varchar(50),
    sure_comment varchar(500),
    nums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_makestyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_makesub (LIKE u_indepotsub INCLUDING ALL);
ALTER TABLE u_makestyle ADD get_date timestamp;
-- Style attributes of the order's cross report (BLMakeFields.cs:74-77)
ALTER TABLE b_style ADD st_sup_stycard varchar(50);
ALTER TABLE b_style ADD st_diamond varchar(50);
ALTER TABLE b_style ADD st_plating varchar(50);

-- The colours and the sizes of a style (BLStyleMatching.dpSaveSub)
CREATE TABLE b_stylesubc (
    style_id varchar(50) NOT NULL,
    color_id varchar(50) NOT NULL,
    PRIMARY KEY (style_id, color_id)
);

CREATE TABLE b_stylesubs (
    style_id varchar(50) NOT NULL,
    size_id varchar(50) NOT NULL,
    PRIMARY KEY (style_id, size_id)
);

-- Product plan (DSPlan.Add writes the header)
CREATE TABLE u_plan (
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
    create_date timestamp,
    comment varchar(500),
    mod_time timestamp,
    mod_user varchar(50),
    mod_user_name varchar(50),
    chk_sure int DEFAULT 0,
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_comment varchar(500),
    nums int DEFAULT 0,
    sums numeric(18,2) DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_planstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_plansub (LIKE u_indepotsub INCLUDING ALL);
ALTER TABLE u_plansub ADD y_nums int DEFAULT 0;

-- Cutting order: its quantity is znums; cz_id is the production order it was made from
CREATE TABLE u_plansked (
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
    b_date timestamp,
    comment varchar(500),
    create_date timestamp,
    create_userid varchar(50),
    create_user varchar(50),
    upt_date timestamp,
    upt_user varchar(50),
    assess_type int DEFAULT 0,
    bi_type int DEFAULT 0,
    chk_sure int DEFAULT 0,
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_comment varchar(500),
    znums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_planskedstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_planskedsub (LIKE u_indepotsub INCLUDING ALL);

-- Links from a bill (bill_id, from_type) to the bills of to_type made from it; nums counts them
CREATE TABLE s_formref (
    id varchar(50) PRIMARY KEY,
    ref_type int DEFAULT 0,
    bill_id varchar(50) NOT NULL,
    from_type int NOT NULL,
    to_type int NOT NULL,
    nums int DEFAULT 0
);

-- Return notice: its quantity is znums; cz_id is the production order it was made from
CREATE TABLE u_outdepotplan (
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
    make_date timestamp,
    make_user_name varchar(50),
    comment varchar(500),
    chk_sure int DEFAULT 0,
    chk_date timestamp,
    chk_user varchar(50),
    chk_comment varchar(500),
    sure int DEFAULT 0,
    sure_date timestamp,
    sure_user varchar(50),
    sure_user_name varchar(50),
    sure_comment varchar(500),
    znums int DEFAULT 0,
    xpsums numeric(18,2) DEFAULT 0,
    spsums numeric(18,2) DEFAULT 0,
    jpsums numeric(18,2) DEFAULT 0,
    jcsums numeric(18,2) DEFAULT 0
);

CREATE TABLE u_outdepotplanstyle (LIKE u_indepotstyle INCLUDING ALL);
CREATE TABLE u_outdepotplansub (LIKE u_indepotsub INCLUDING ALL);

-- Price edits at review of a return slip (DAOutDepot.insertEdit, update_u_finan_price); x_price … are the new prices, log_ the old
CREATE TABLE u_outdepot_finan_price (
    id varchar(50) PRIMARY KEY,
    self_guid varchar(50) NOT NULL,
    code varchar(50),
    outdepotstyle_id varchar(50),
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0,
    nums int DEFAULT 0,
    log_x_price numeric(18,2) DEFAULT 0,
    log_discount numeric(18,4) DEFAULT 1,
    log_s_price numeric(18,2) DEFAULT 0,
    fydate timestamp,
    fy_with varchar(50)
);

-- Tail goods (DAWH): the depot's code (depotid) and type (d_type 1: a branch company's depot, GetAllFGS);
-- oldflag 1 once a branch has priced the style (BLSellstyPricetj.AddSellPricefixSty)
ALTER TABLE b_depot ADD depotid varchar(50);
ALTER TABLE b_depot ADD d_type int DEFAULT 0;
ALTER TABLE b_style ADD oldflag int DEFAULT 0;

-- Boxes of an HQ shipment; d_type: 0 to send, 1 sent, 2 received
CREATE TABLE u_stylebox (
    id varchar(50) PRIMARY KEY,
    states int DEFAULT 0,
    boxid varchar(50),
    d_type int DEFAULT 0,
    comment varchar(500),
    suppliername varchar(100),
    setdepot_id varchar(50),
    depot_id varchar(50),
    send_date timestamp,
    recv_date timestamp,
    cr_name varchar(50),
    cr_date timestamp
);

CREATE TABLE u_styleboxsub (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    style_id varchar(50),
    clothing_id varchar(50),
    nums int DEFAULT 0
);

-- A branch's follow-price bill (BLWH.BranchZJDJ, DAWH.BranchDJ): its depots and its style × colour prices
CREATE TABLE u_retailpricefollow (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    states int DEFAULT 0,
    d_type int DEFAULT 0,
    set_date timestamp,
    set_text varchar(500),
    merchant_id varchar(50),
    cr_name varchar(50),
    cr_date timestamp,
    chk_sure int DEFAULT 0,
    chk_user varchar(50),
    chk_name varchar(50),
    chk_date timestamp,
    sure int DEFAULT 0,
    sure_user varchar(50),
    sure_name varchar(50),
    sure_date timestamp
);

CREATE TABLE u_retailpricefollowdpt (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    depot_id varchar(50)
);

-- style_id is text: BLWH.cs:1088-1091 inserts the parameter @style_id into it and compares it with a column, which
-- PostgreSQL does as text; the two agree only when the column is text too.
CREATE TABLE u_retailpricefollowsub (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    style_id text,
    color_id varchar(50),
    j_price numeric(18,2) DEFAULT 0,
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0
);

-- The price of a style's colour at a depot (d_type 1: the branch's retail price)
CREATE TABLE s_followpricestyc (
    d_type int NOT NULL,
    depot_id varchar(50) NOT NULL,
    style_id varchar(50) NOT NULL,
    color_id varchar(50) NOT NULL,
    begdate timestamp,
    enddate timestamp,
    j_price numeric(18,2) DEFAULT 0,
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0,
    code varchar(50),
    cr_date timestamp,
    cr_name varchar(50),
    update_date timestamp,
    PRIMARY KEY (d_type, depot_id, style_id, color_id)
);

-- A branch's colour-split bill (DAWH.BranchDJ) and its style × colour lines
CREATE TABLE u_pricebreak (
    id varchar(50) PRIMARY KEY,
    code varchar(50),
    merchant_id varchar(50),
    set_date timestamp,
    cr_user varchar(50),
    cr_name varchar(50)
);

CREATE TABLE u_pricebreaksub (
    id varchar(50) PRIMARY KEY,
    code varchar(50) NOT NULL,
    style_id varchar(50),
    color_id varchar(50),
    x_price numeric(18,2) DEFAULT 0
);

-- A branch's current price of a style's colour (from its newest follow-price bill, code: the bill's id) and their history
CREATE TABLE b_price (
    merchant_id varchar(50) NOT NULL,
    style_id varchar(50) NOT NULL,
    color_id varchar(50) NOT NULL,
    j_price numeric(18,2) DEFAULT 0,
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0,
    code varchar(50),
    up_date timestamp,
    PRIMARY KEY (merchant_id, style_id, color_id)
);

CREATE TABLE b_price_his (
    merchant_id varchar(50),
    style_id varchar(50),
    color_id varchar(50),
    j_price numeric(18,2) DEFAULT 0,
    x_price numeric(18,2) DEFAULT 0,
    discount numeric(18,4) DEFAULT 1,
    s_price numeric(18,2) DEFAULT 0,
    code varchar(50),
    his_date timestamp
);
